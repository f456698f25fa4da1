/*
 * Records one audit entry. The procedure takes a user id, a user name, a program name, a program
 * description and an action description. It strips bold tags and the [[danger]], [[success]],
 * [[info]] and [[warning]] markers from the description, stamps the entry with the server time,
 * the workstation value and a new GUID, and inserts one row into ACMAUDI10 through cursor 0. The
 * helper class supplies that cursor's SQL and binds its eight parameters. Callers run it inline
 * through execute or on a thread-pool thread through executeSubmit, and both paths end in cleanup.
 */
using System;
using System.Data;
using System.Threading;
using GeneXus.Application;
using GeneXus.Data;
using GeneXus.Data.NTier;
using GeneXus.Procedure;
using GeneXus.Utils;
namespace GeneXus.Programs
{
	public class apract_guardar_auditoria : GXProcedure
	{
		/// <summary>
		/// Builds its own context and sets IsMain, so cleanup also closes the connections;
		/// executeSubmit uses this constructor for its worker instance.
		/// </summary>
		public apract_guardar_auditoria( )
		{
			context = new GxContext( );
			DataStoreUtil.LoadDataStores( context);
			dsAFPrivado = context.GetDataStore("AFPrivado");
			dsDefault = context.GetDataStore("Default");
			IsMain = true;
			context.SetDefaultTheme("TemaAdminLTE");
		}

		/// <summary>
		/// Reuses the caller's context with IsMain false, so cleanup commits but leaves the
		/// caller's connections open.
		/// </summary>
		public apract_guardar_auditoria( IGxContext context )
		{
			this.context = context;
			IsMain = false;
			dsAFPrivado = context.GetDataStore("AFPrivado");
			dsDefault = context.GetDataStore("Default");
		}

		public void release( )
		{
		}

		public void execute( string aP0_AActUsu ,
							 string aP1_AActUsuNom ,
							 string aP2_AActPgmNom ,
							 string aP3_AActPgmDes ,
							 string aP4_AActDes )
		{
			this.AV12AActUsu = aP0_AActUsu;
			this.AV13AActUsuNom = aP1_AActUsuNom;
			this.AV9AActPgmNom = aP2_AActPgmNom;
			this.AV10AActPgmDes = aP3_AActPgmDes;
			this.AV11AActDes = aP4_AActDes;
			// initialize resets only the row fields and creates pr_default, so the AV inputs set
			// above survive it, and it must run before executePrivate uses the cursor.
			initialize();
			executePrivate();
		}

		public void executeSubmit( string aP0_AActUsu ,
								   string aP1_AActUsuNom ,
								   string aP2_AActPgmNom ,
								   string aP3_AActPgmDes ,
								   string aP4_AActDes )
		{
			apract_guardar_auditoria objapract_guardar_auditoria;
			objapract_guardar_auditoria = new apract_guardar_auditoria();
			objapract_guardar_auditoria.AV12AActUsu = aP0_AActUsu;
			objapract_guardar_auditoria.AV13AActUsuNom = aP1_AActUsuNom;
			objapract_guardar_auditoria.AV9AActPgmNom = aP2_AActPgmNom;
			objapract_guardar_auditoria.AV10AActPgmDes = aP3_AActPgmDes;
			objapract_guardar_auditoria.AV11AActDes = aP4_AActDes;
			// The new instance owns a fresh context, so the submit settings of the current context
			// are copied into it before it runs.
			objapract_guardar_auditoria.context.SetSubmitInitialConfig(context);
			objapract_guardar_auditoria.initialize();
			// Returns before the insert happens, so the caller never sees Gx_err or Gx_emsg from
			// this run.
			ThreadPool.QueueUserWorkItem( PropagateCulture(new WaitCallback( executePrivateCatch )),objapract_guardar_auditoria);
		}

		void executePrivateCatch( object stateInfo )
		{
			try
			{
				((apract_guardar_auditoria)stateInfo).executePrivate();
			}
			catch ( Exception e )
			{
				GXUtil.SaveToEventLog("Design", e);
				// The exception is logged, then rethrown on the pool thread rather than reaching
				// the submitter.
				throw;
			}
		}

		void executePrivate( )
		{
			GxAActDes = AV11AActDes;
			// Each marker is removed exactly as written, so "<B>Saved</B> [[success]]" becomes
			// "Saved " with the space kept.
			GxAActDes = StringUtil.StringReplace( GxAActDes, "<B>", "");
			GxAActDes = StringUtil.StringReplace( GxAActDes, "</B>", "");
			GxAActDes = StringUtil.StringReplace( GxAActDes, "[[danger]]", "");
			GxAActDes = StringUtil.StringReplace( GxAActDes, "[[success]]", "");
			GxAActDes = StringUtil.StringReplace( GxAActDes, "[[info]]", "");
			GxAActDes = StringUtil.StringReplace( GxAActDes, "[[warning]]", "");
			A12AActFchHor = DateTimeUtil.ServerNow( context, pr_default);
			A159AActUsu = AV12AActUsu;
			A160AActUsuNom = AV13AActUsuNom;
			A158AActPgmNom = AV9AActPgmNom;
			A156AActIP = GXUtil.WrkSt( context);
			A157AActPgmDes = AV10AActPgmDes;
			A155AActDes = GxAActDes;
			A11AActGUID = Guid.NewGuid();
			/* Using cursor P000M2 */
			pr_default.execute(0, new Object[] {A12AActFchHor, A159AActUsu, A160AActUsuNom, A156AActIP, A158AActPgmNom, A157AActPgmDes, A155AActDes, A11AActGUID});
			pr_default.close(0);
			// Tells the smart cache that ACMAUDI10 changed, so cached results for that table are
			// treated as stale.
			dsDefault.SmartCacheProvider.SetUpdated("ACMAUDI10");
			// Status 1 from the insert becomes Gx_err 1 with the GXM_noupdate message, and any
			// other status clears the error.
			if ( pr_default.getStatus(0) == 1 )
			{
				context.Gx_err = 1;
				Gx_emsg = context.GetMessage( "GXM_noupdate", "");
			}
			else
			{
				context.Gx_err = 0;
				Gx_emsg = "";
			}
			cleanup();
		}

		public override void cleanup( )
		{
			// The insert is committed here, at the end of every run of executePrivate.
			context.CommitDataStores("pract_guardar_auditoria",pr_default);
			CloseOpenCursors();
			if ( IsMain )
			{
				context.CloseConnections();
			}
			exitApplication();
		}

		protected void CloseOpenCursors( )
		{
		}

		public override void initialize( )
		{
			GxAActDes = "";
			A12AActFchHor = DateTime.MinValue;
			A159AActUsu = "";
			A160AActUsuNom = "";
			A158AActPgmNom = "";
			A156AActIP = "";
			A157AActPgmDes = "";
			A155AActDes = "";
			A11AActGUID = Guid.Empty;
			Gx_emsg = "";
			pr_default = new DataStoreProvider(context, new apract_guardar_auditoria__default(),
				new Object[][] {
				new Object[] {
				}
			}
			);
			context.Gx_err = 0;
		}

		private string Gx_emsg ;
		private DateTime A12AActFchHor ;
		private string AV12AActUsu ;
		private string AV13AActUsuNom ;
		private string AV9AActPgmNom ;
		private string AV10AActPgmDes ;
		private string AV11AActDes ;
		private string GxAActDes ;
		private string A159AActUsu ;
		private string A160AActUsuNom ;
		private string A158AActPgmNom ;
		private string A156AActIP ;
		private string A157AActPgmDes ;
		private string A155AActDes ;
		private Guid A11AActGUID ;
		private IGxDataStore dsAFPrivado ;
		private IGxDataStore dsDefault ;
		private IDataStoreProvider pr_default ;
	}

	public class apract_guardar_auditoria__default : DataStoreHelperBase, IDataStoreHelper
	{
		public void getResults( int cursor ,
								IFieldGetter rslt ,
								Object[] buf )
		{
		}

		public void setParameters( int cursor ,
								   IFieldSetter stmt ,
								   Object[] parms )
		{
			switch ( cursor )
			{
				case 0 :
					// Positions 1 to 8 follow the order of the parameter definitions in prmP000M2.
					stmt.SetParameterDatetime(1, (DateTime)parms[0]);
					stmt.SetParameter(2, (string)parms[1]);
					stmt.SetParameter(3, (string)parms[2]);
					stmt.SetParameter(4, (string)parms[3]);
					stmt.SetParameter(5, (string)parms[4]);
					stmt.SetParameter(6, (string)parms[5]);
					stmt.SetParameter(7, (string)parms[6]);
					stmt.SetParameter(8, (Guid)parms[7]);
					break;
			}
		}

		public CursorDef[] getCursors( )
		{
			cursorDefinitions();
			return def;
		}

		private static CursorDef[] def;
		private void cursorDefinitions( )
		{
			// def is static, so the cursor table is built once and then shared by every instance.
			if ( def == null )
			 {
				 Object[] prmP000M2 ;
				 // The lengths give the column sizes: 40 for the user and the IP, 140 for the user
				 // name, 100 for the program name, and 800 for both descriptions.
				 prmP000M2 = new Object[] {
				 new Object[] {"@AActFchHor",SqlDbType.DateTime,10,8} ,
				 new Object[] {"@AActUsu",SqlDbType.NVarChar,40,0} ,
				 new Object[] {"@AActUsuNom",SqlDbType.NVarChar,140,0} ,
				 new Object[] {"@AActIP",SqlDbType.NVarChar,40,0} ,
				 new Object[] {"@AActPgmNom",SqlDbType.NVarChar,100,0} ,
				 new Object[] {"@AActPgmDes",SqlDbType.NVarChar,800,0} ,
				 new Object[] {"@AActDes",SqlDbType.NVarChar,800,0} ,
				 new Object[] {"@AActGUID",SqlDbType.UniqueIdentifier,4,0}
				 };
				 def = new CursorDef[] {
					   new CursorDef("P000M2", "INSERT INTO [ACMAUDI10]([AActFchHor], [AActUsu], [AActUsuNom], [AActIP], [AActPgmNom], [AActPgmDes], [AActDes], [AActGUID]) VALUES(@AActFchHor, @AActUsu, @AActUsuNom, @AActIP, @AActPgmNom, @AActPgmDes, @AActDes, @AActGUID)", GxErrorMask.GX_NOMASK, prmP000M2)
			 };
			}
		}
	}

}
