/*
 * Runs the service in-process and gives tests the means to talk to it. TestService.Start writes
 * the per-machine settings file and calls OnStart; Dispose calls OnStop and deletes that file. In
 * between, tests open TCP connections with Omega.Connect, send concatenated frames and parse the
 * answers, or listen for UDP datagrams. Log captures what the service logs, and Stands starts the
 * Stubs servers once per process. Parallel runs are off because every test shares these fixed
 * ports, one settings path and one static log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using log4net.Appender;
using log4net.Config;
using WelmeTia.Omega.Data.Infrastructure.Models;
using WelmeTia.Omega.Data.Receiving;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PritaRel.Omega.Data.Tests
{
    /// <summary>
    /// The service as mono-service drives it: OnStart, OnPowerEvent and OnStop, over the
    /// per-machine settings file that the test writes first.
    /// </summary>
    internal sealed class TestService : Service.Service, IDisposable
    {
        /// <summary>
        /// Written into TcpListenPort by Start and used as the default port of Connect, so the two
        /// always agree.
        /// </summary>
        public const int Port = 7110;

        public static readonly string ProgramDataFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Example Vendor", "PritaRel", "OmegaData");

        public static readonly string ConfigPath = Path.Combine(ProgramDataFolder, "Configuration.config");

        public static readonly string DefaultConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DefaultConfig.config");

        /// <summary>Starts with the default settings, test ports and any changes; null means a first run with no file.</summary>
        public static TestService Start(Action<XDocument> change)
        {
            // Cleared first so that Log.Has only sees messages from this run of the service.
            Log.Clear();
            // A leftover file is removed so that a null change really starts with no settings
            // file.
            if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
            if (change != null)
            {
                var xml = XDocument.Load(DefaultConfigPath);
                // Pins the listen port, timings and Ak2 port to what the Omega helpers and Stands
                // use; 5081 is the port Stands gives the Ak2 server.
                xml.Set("appSettings", "TcpListenPort", Port.ToString());
                xml.Set("appSettings", "TcpReadDelay", "20");
                xml.Set("appSettings", "CheckAlivePeriod", "300");
                xml.Set("appSettings", "ak2Port", "5081");
                // The change runs after these values, so a test can override any of them.
                change(xml);
                Directory.CreateDirectory(ProgramDataFolder);
                xml.Save(ConfigPath);
            }

            var service = new TestService();
            service.OnStart(new string[0]);
            return service;
        }

        public bool Resume()
        {
            return OnPowerEvent(PowerBroadcastStatus.ResumeSuspend);
        }

        public new void Dispose()
        {
            // The service is stopped before its settings file is removed.
            OnStop();
            File.Delete(ConfigPath);
        }
    }

    internal static class Omega
    {
        public static void Set(this XDocument xml, string section, string key, string value)
        {
            // Finds the one entry of the section whose key attribute equals key, compared
            // case-sensitively, and sets its value attribute. Single throws when no entry or more
            // than one matches, so a misspelled key fails the test instead of adding a setting.
            xml.Root.Element(section).Elements().Single(e => (string)e.Attribute("key") == key).SetAttributeValue("value", value);
        }

        public static byte[] Frame(string type, string payload = null)
        {
            return Encoding.ASCII.GetBytes("\u0001\u0013" + type + "\u0002" + payload + "\u0004");
        }

        public static byte[] Frames(params byte[][] frames)
        {
            // Joins frames in order so that several requests go out in a single write.
            return frames.SelectMany(f => f).ToArray();
        }

        /// <summary>The listener binds on its own thread after Start returns, so a refused connection is tried again for a while.</summary>
        public static TcpClient Connect(int port = TestService.Port, int timeoutMs = 3000)
        {
            var watch = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    // The filter retries a refused connection only until timeoutMs has passed;
                    // after that the SocketException reaches the caller.
                    return new TcpClient("127.0.0.1", port);
                }
                catch (SocketException) when (watch.ElapsedMilliseconds < timeoutMs)
                {
                    Thread.Sleep(20);
                }
            }
        }

        public static void Send(TcpClient client, byte[] data)
        {
            client.GetStream().Write(data, 0, data.Length);
        }

        /// <summary>Reads answer frames until one of type lastType arrives, or the time runs out.</summary>
        public static List<ReceivedMessage> Read(TcpClient client, string lastType, int timeoutMs = 5000)
        {
            var received = new List<byte>();
            var messages = new List<ReceivedMessage>();
            var stream = client.GetStream();
            var watch = Stopwatch.StartNew();
            // Stops once a message of lastType has been parsed or the time is up, then returns
            // whatever was parsed, which may be nothing.
            while (watch.ElapsedMilliseconds < timeoutMs && !messages.Any(m => m.Type == lastType))
            {
                if (!stream.DataAvailable)
                {
                    Thread.Sleep(10);
                    continue;
                }

                var buffer = new byte[4096];
                received.AddRange(buffer.Take(stream.Read(buffer, 0, buffer.Length)));
                // The whole accumulated buffer is parsed again after every read, because a frame
                // can arrive split over two reads. The parser drops an unterminated last frame, so
                // that frame shows up once its end has arrived.
                messages = new DefaultMessageParser().ParseMessages(received.ToArray()).ToList();
            }

            return messages;
        }

        public static List<ReceivedMessage> Exchange(byte[] request, string lastType)
        {
            using (var client = Connect())
            {
                Send(client, request);
                return Read(client, lastType);
            }
        }

        public static bool WaitFor(Func<bool> condition, int timeoutMs = 5000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs) return false;
                Thread.Sleep(20);
            }

            return true;
        }

        public static UdpClient Listen(int port)
        {
            var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            // Receive throws a SocketException after five seconds instead of blocking, which tests
            // use to show that nothing arrived.
            udp.Client.ReceiveTimeout = 5000;
            return udp;
        }

        public static byte[] Receive(UdpClient udp)
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            return udp.Receive(ref from);
        }
    }

    /// <summary>What the service logs, kept in memory.</summary>
    internal static class Log
    {
        private static readonly MemoryAppender Appender = new MemoryAppender();

        static Log()
        {
            // Runs once, on the first use of Log, and sends log4net output to the in-memory
            // appender for the rest of the process.
            BasicConfigurator.Configure(Appender);
        }

        public static void Clear()
        {
            Appender.Clear();
        }

        public static bool Has(string text)
        {
            return Appender.GetEvents().Any(e => e.RenderedMessage.Contains(text));
        }
    }
}

namespace PritaRel.Omega.Data.Tests
{
    /// <summary>The stand-ins from stubs/, started once on the test ports.</summary>
    internal static class Stands
    {
        private static readonly string Competition = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "competition.json");

        /// <summary>
        /// Lazy starts each server on first access and keeps it for the whole process. Tests touch
        /// Stands.Ak2 or Stands.Sql before starting the service, so the server is already
        /// listening.
        /// </summary>
        private static readonly Lazy<Stubs.Ak2Server> Ak2Server = new Lazy<Stubs.Ak2Server>(() =>
        {
            var server = new Stubs.Ak2Server(Competition, 5081);
            server.Start();
            return server;
        });

        public static Stubs.Ak2Server Ak2
        {
            get { return Ak2Server.Value; }
        }

        private static readonly Lazy<Stubs.TdsServer> SqlServer = new Lazy<Stubs.TdsServer>(() =>
        {
            // 14331 is the port in the app config's connection string, and both servers read the
            // same competition.json.
            var server = new Stubs.TdsServer(new Stubs.OnlineAkDatabase(Competition), 14331);
            server.Start();
            return server;
        });

        public static Stubs.TdsServer Sql
        {
            get { return SqlServer.Value; }
        }
    }
}
