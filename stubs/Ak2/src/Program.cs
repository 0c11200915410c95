// Starts the AK2 web service stand-in: Ak2Stub.exe [port] [competition.json].
using System;
using System.Threading;

namespace Stubs
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            new Ak2Server(args.Length > 1 ? args[1] : Competition.DefaultPath, port).Start();
            Console.WriteLine("AK2 stand-in listening on http://127.0.0.1:{0}/api", port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
