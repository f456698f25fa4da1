// Stand-in for the GeneXus runtime that src/ uses: only the members it calls. Its data stores
// are SQLite databases through Microsoft.Data.Sqlite, named in appsettings.json.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading;
using GeneXus.Application;
using GeneXus.Data;
using GeneXus.Data.NTier;
using Microsoft.Data.Sqlite;

namespace GeneXus.Procedure
{
	public abstract class GXProcedure
	{
		protected IGxContext context;
		protected bool IsMain;

		public abstract void initialize( );

		public abstract void cleanup( );

		// The host owns the process, so there is nothing to end here.
		protected void exitApplication( )
		{
		}

		// The work item runs under the caller's cultures.
		protected WaitCallback PropagateCulture( WaitCallback callback )
		{
			CultureInfo culture = CultureInfo.CurrentCulture;
			CultureInfo uiCulture = CultureInfo.CurrentUICulture;
			return state =>
			{
				CultureInfo.CurrentCulture = culture;
				CultureInfo.CurrentUICulture = uiCulture;
				callback(state);
			};
		}
	}
}

namespace GeneXus.Application
{
	public interface IGxContext
	{
		int Gx_err { get; set; }
		IGxDataStore GetDataStore( string name );
		void SetDefaultTheme( string theme );
		void SetSubmitInitialConfig( IGxContext context );
		string GetMessage( string id, string language );
		void CommitDataStores( string name, IDataStoreProvider provider );
		void CloseConnections( );
	}

	public class GxContext : IGxContext
	{
		public Dictionary<string, IGxDataStore> DataStores = new Dictionary<string, IGxDataStore>();
		string theme;

		public int Gx_err { get; set; }

		public IGxDataStore GetDataStore( string name )
		{
			return DataStores[name];
		}

		public void SetDefaultTheme( string theme )
		{
			this.theme = theme;
		}

		public void SetSubmitInitialConfig( IGxContext context )
		{
			theme = ((GxContext)context).theme;
		}

		public string GetMessage( string id, string language )
		{
			return id == "GXM_noupdate" ? "The row could not be stored." : id;
		}

		public void CommitDataStores( string name, IDataStoreProvider provider )
		{
			foreach ( IGxDataStore store in DataStores.Values )
				store.Commit();
		}

		public void CloseConnections( )
		{
			foreach ( IGxDataStore store in DataStores.Values )
				store.Close();
		}
	}
}

namespace GeneXus.Data
{
	public static class DataStoreUtil
	{
		// appsettings.json beside the program maps each data store's name to its connection string.
		public static void LoadDataStores( IGxContext context )
		{
			using JsonDocument settings = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")));
			foreach ( JsonProperty store in settings.RootElement.GetProperty("DataStores").EnumerateObject() )
				((GxContext)context).DataStores[store.Name] = new GxDataStore(store.Value.GetString());
		}
	}

	public interface IGxDataStore
	{
		GxSmartCacheProvider SmartCacheProvider { get; }
		SqliteCommand Command( string sql );
		void Commit( );
		void Close( );
	}

	public class GxDataStore : IGxDataStore
	{
		SqliteConnection connection;
		SqliteTransaction transaction;

		public GxDataStore( string connectionString )
		{
			connection = new SqliteConnection(connectionString);
		}

		public GxSmartCacheProvider SmartCacheProvider { get; } = new GxSmartCacheProvider();

		// The connection opens, and a transaction begins, on the first use after a commit. Beginning
		// it at once would hold the file's write lock and keep other contexts from writing.
		public SqliteCommand Command( string sql )
		{
			if ( connection.State != ConnectionState.Open )
				connection.Open();
			transaction ??= connection.BeginTransaction();
			return new SqliteCommand(sql, connection, transaction);
		}

		public void Commit( )
		{
			transaction?.Commit();
			transaction = null;
		}

		public void Close( )
		{
			connection.Close();
			transaction = null;
		}
	}

	public class GxSmartCacheProvider
	{
		public Dictionary<string, DateTime> Updated = new Dictionary<string, DateTime>();

		public void SetUpdated( string table )
		{
			Updated[table] = DateTime.Now;
		}
	}
}

namespace GeneXus.Data.NTier
{
	public enum GxErrorMask
	{
		GX_NOMASK
	}

	public class CursorDef
	{
		public string Statement;
		public Object[] Parameters;

		public CursorDef( string name, string statement, GxErrorMask mask, Object[] parameters )
		{
			Statement = statement;
			Parameters = parameters;
		}
	}

	public interface IFieldGetter
	{
	}

	public interface IFieldSetter
	{
		void SetParameter( int index, string value );
		void SetParameter( int index, Guid value );
		void SetParameterDatetime( int index, DateTime value );
	}

	public interface IDataStoreHelper
	{
		CursorDef[] getCursors( );
		void getResults( int cursor, IFieldGetter rslt, Object[] buf );
		void setParameters( int cursor, IFieldSetter stmt, Object[] parms );
	}

	public class DataStoreHelperBase
	{
	}

	public interface IDataStoreProvider
	{
		void execute( int cursor, Object[] parms );
		void close( int cursor );
		int getStatus( int cursor );
	}

	// Runs the helper's cursors on the context's "Default" data store.
	public class DataStoreProvider : IDataStoreProvider
	{
		IGxContext context;
		IDataStoreHelper helper;
		CursorDef[] cursors;
		SqliteCommand[] commands;
		int[] status;

		public DataStoreProvider( IGxContext context, IDataStoreHelper helper, Object[][] buffers )
		{
			this.context = context;
			this.helper = helper;
			cursors = helper.getCursors();
			commands = new SqliteCommand[cursors.Length];
			status = new int[cursors.Length];
		}

		// Status 1 when the database refuses the row as a duplicate or for a constraint, else 0.
		public void execute( int cursor, Object[] parms )
		{
			commands[cursor] = context.GetDataStore("Default").Command(cursors[cursor].Statement);
			helper.setParameters(cursor, new FieldSetter(commands[cursor], cursors[cursor].Parameters), parms);
			try
			{
				commands[cursor].ExecuteNonQuery();
				status[cursor] = 0;
			}
			catch ( SqliteException e ) when ( e.SqliteErrorCode == 19 )
			{
				status[cursor] = 1;
			}
		}

		public void close( int cursor )
		{
			commands[cursor]?.Dispose();
			commands[cursor] = null;
		}

		public int getStatus( int cursor )
		{
			return status[cursor];
		}
	}

	// Each declaration is {name, type, size, scale}. Only text is capped to its size.
	class FieldSetter : IFieldSetter
	{
		SqliteCommand command;
		Object[] declarations;

		public FieldSetter( SqliteCommand command, Object[] declarations )
		{
			this.command = command;
			this.declarations = declarations;
		}

		void Set( int index, Object value )
		{
			command.Parameters.AddWithValue((string)((Object[])declarations[index - 1])[0], value);
		}

		public void SetParameter( int index, string value )
		{
			int size = (int)((Object[])declarations[index - 1])[2];
			Set(index, value.Length > size ? value.Substring(0, size) : value);
		}

		public void SetParameter( int index, Guid value )
		{
			Set(index, value.ToString());
		}

		public void SetParameterDatetime( int index, DateTime value )
		{
			Set(index, value);
		}
	}
}

namespace GeneXus.Utils
{
	public static class StringUtil
	{
		public static string StringReplace( string text, string oldText, string newText )
		{
			return text.Replace(oldText, newText);
		}
	}

	public static class DateTimeUtil
	{
		// The Default data store's clock, in local time, to the second.
		public static DateTime ServerNow( IGxContext context, IDataStoreProvider provider )
		{
			using SqliteCommand command = context.GetDataStore("Default").Command("SELECT datetime('now', 'localtime')");
			return DateTime.Parse((string)command.ExecuteScalar(), CultureInfo.InvariantCulture);
		}
	}

	public static class GXUtil
	{
		public static void SaveToEventLog( string source, Exception e )
		{
			Console.Error.WriteLine(source + ": " + e);
		}

		// No web request is at hand, so the workstation is this machine.
		public static string WrkSt( IGxContext context )
		{
			return Environment.MachineName;
		}
	}
}
