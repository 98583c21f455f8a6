// Stand-in for SQL Server, not SQL Server.
// dotnet run --project stubs/SqlServerStandIn -- <port> <user> <password> <database file>
using System;
using System.Threading;

namespace SqlServerStandIn
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length != 4)
			{
				Console.Error.WriteLine("usage: SqlServerStandIn <port> <user> <password> <database file>");
				return 2;
			}
			TdsServer server = new TdsServer(int.Parse(args[0]), args[1], args[2], args[3]);
			server.Start();
			Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + server.Port);
			Thread.Sleep(Timeout.Infinite);
			return 0;
		}
	}
}
