// Starts the SQL Server stand-in (not SQL Server):
//   dotnet run --project stubs/SqlServer -- [--port N] <database file> [script ...]
// The scripts run only when the database file is new. The port is 1433 unless told.
using SqlServerStandIn;

int first = args.Length > 1 && args[0] == "--port" ? 2 : 0;
var server = new Server(args[first], first > 0 ? int.Parse(args[1]) : 1433, args[(first + 1)..]);
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{server.Port}");
Thread.Sleep(Timeout.Infinite);
