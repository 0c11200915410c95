// Starts the SQL Server stand-in: SqlServerStub.exe [port] [competition.json].
using System;
using System.Threading;

namespace Stubs
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 14330;
            new TdsServer(new OnlineAkDatabase(args.Length > 1 ? args[1] : Competition.DefaultPath), port).Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1,{0}", port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
