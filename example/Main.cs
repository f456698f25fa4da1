// The host's part: dotnet run --project example -- USER NAME PROGRAM PROGRAMDESC DESCRIPTION [submit]
using System;
using System.IO;
using System.Threading;
using GeneXus.Application;
using GeneXus.Data;
using GeneXus.Programs;

GxContext context = new GxContext();
DataStoreUtil.LoadDataStores(context);
context.GetDataStore("Default").Command(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "ACMAUDI10.sql"))).ExecuteNonQuery();
context.CommitDataStores("example", null);
if ( args.Length > 5 && args[5] == "submit" )
{
	// executeSubmit returns before the row is written: wait, at most ten seconds, for its work item.
	long done = ThreadPool.CompletedWorkItemCount;
	new apract_guardar_auditoria(context).executeSubmit(args[0], args[1], args[2], args[3], args[4]);
	SpinWait.SpinUntil(() => ThreadPool.CompletedWorkItemCount > done, 10000);
}
else
{
	new apract_guardar_auditoria(context).execute(args[0], args[1], args[2], args[3], args[4]);
}
Console.WriteLine("Gx_err: " + context.Gx_err);
context.CloseConnections();
