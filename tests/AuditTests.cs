/*
 * These xUnit tests run apract_guardar_auditoria against the data stores from appsettings.json and
 * read the results back from audit.db on a separate connection. The constructor loads the stores
 * into a fresh context and applies the ACMAUDI10.sql schema, and Dispose closes the context's
 * connections. The tests cover repeated calls, a run without a context, a submitted run, capped
 * values and a row the database refuses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using GeneXus.Application;
using GeneXus.Data;
using Microsoft.Data.Sqlite;
using Xunit;

namespace GeneXus.Programs.Tests
{
	// Through the procedure as a caller joins it, against the shipped schema and settings. Each test
	// finds its own rows by a user of its own.
	public class AuditTests : IDisposable
	{
		GxContext context = new GxContext();

		public AuditTests( )
		{
			DataStoreUtil.LoadDataStores(context);
			// The schema runs on Query's own connection, so no transaction of the context is left
			// open by it.
			Query(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "ACMAUDI10.sql")));
		}

		public void Dispose( )
		{
			context.CloseConnections();
		}

		// On a connection of its own, so only committed rows are seen.
		static List<string[]> Query( string sql, string user = "" )
		{
			using SqliteConnection connection = new SqliteConnection("Data Source=audit.db;Default Timeout=2");
			connection.Open();
			using SqliteCommand command = new SqliteCommand(sql, connection);
			// Every statement is bound to @u, with an empty string by default, whether it uses the
			// name or not.
			command.Parameters.AddWithValue("@u", user);
			using SqliteDataReader reader = command.ExecuteReader();
			List<string[]> rows = new List<string[]>();
			while ( reader.Read() )
			{
				string[] row = new string[reader.FieldCount];
				for ( int i = 0; i < row.Length; i++ )
					row[i] = reader.GetString(i);
				rows.Add(row);
			}
			return rows;
		}

		static List<string[]> Rows( string user )
		{
			return Query("SELECT AActFchHor, AActUsu, AActUsuNom, AActIP, AActPgmNom, AActPgmDes, AActDes, AActGUID FROM ACMAUDI10 WHERE AActUsu = @u", user);
		}

		static string NewUser( )
		{
			return Guid.NewGuid().ToString("N");
		}

		[Fact]
		public void ExecuteThroughCallersContextCommitsOneRowEachCall( )
		{
			string user = NewUser();
			// The stored time is cut to the second, so a row written at 10:00:00.7 reads back as
			// 10:00:00. Starting one second early keeps it in range.
			DateTime start = DateTime.Now.AddSeconds(-1);
			for ( int i = 0; i < 2; i++ )
			{
				new apract_guardar_auditoria(context).execute(user, "John Doe", "wpclients", "Clients", "[[danger]]Saved <B>row</B>[[success]][[info]][[warning]]");
				Assert.Equal(0, context.Gx_err);
			}
			List<string[]> rows = Rows(user);
			Assert.Equal(2, rows.Count);
			foreach ( string[] row in rows )
			{
				Assert.InRange(DateTime.ParseExact(row[0], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), start, DateTime.Now);
				// The bracketed tags and the <B> markup are expected to be gone, leaving "Saved
				// row".
				Assert.Equal(new[] { user, "John Doe", Environment.MachineName, "wpclients", "Clients", "Saved row" }, row[1..7]);
			}
			// Each call must store a GUID of its own.
			Assert.NotEqual(Guid.Parse(rows[0][7]), Guid.Parse(rows[1][7]));
		}

		[Fact]
		public void ExecuteAsMainInstanceCommitsTheRow( )
		{
			string user = NewUser();
			new apract_guardar_auditoria().execute(user, "Jane Roe", "wpusers", "Users", "Deleted");
			Assert.Single(Rows(user));
		}

		[Fact]
		public void ExecuteSubmitWritesTheRowWhileTheCallersConnectionIsOpen( )
		{
			// This first call opens the context's connection before the submit runs.
			new apract_guardar_auditoria(context).execute(NewUser(), "Jane Roe", "wpusers", "Users", "Opened");
			string user = NewUser();
			new apract_guardar_auditoria(context).executeSubmit(user, "Jane Roe", "wpusers", "Users", "Submitted");
			// The test polls up to 100 times at 100 ms, about ten seconds in all.
			for ( int i = 0; i < 100 && Rows(user).Count == 0; i++ )
				Thread.Sleep(100);
			Assert.Equal(new[] { user, "Jane Roe", Environment.MachineName, "wpusers", "Users", "Submitted" }, Assert.Single(Rows(user))[1..7]);
		}

		[Fact]
		public void ValuesLongerThanTheirDeclaredSizeAreCapped( )
		{
			// 32 hex characters plus 18 give 50, which the lookup expects cut to 40.
			string user = NewUser() + new string('x', 18);
			new apract_guardar_auditoria(context).execute(user, "Jane Roe", "wpusers", "Users", "Renamed");
			Assert.Single(Rows(user.Substring(0, 40)));
		}

		[Fact]
		public void RefusedRowSetsGxErrCommitsAndLetsTheContextGoOn( )
		{
			// RAISE(ABORT) is reported as SQLite error 19, which the provider turns into status 1.
			Query("CREATE TRIGGER IF NOT EXISTS refuse BEFORE INSERT ON ACMAUDI10 WHEN NEW.AActUsu LIKE 'refused%' BEGIN SELECT RAISE(ABORT, 'refused'); END");
			string refused = "refused" + NewUser();
			new apract_guardar_auditoria(context).execute(refused, "Jane Roe", "wpusers", "Users", "Refused");
			Assert.Equal(1, context.Gx_err);
			// Another connection can write only when the procedure's commit has run.
			Query("DROP TRIGGER refuse");
			Assert.Empty(Rows(refused));
			string user = NewUser();
			new apract_guardar_auditoria(context).execute(user, "Jane Roe", "wpusers", "Users", "Accepted");
			Assert.Equal(0, context.Gx_err);
			Assert.Single(Rows(user));
		}
	}
}
