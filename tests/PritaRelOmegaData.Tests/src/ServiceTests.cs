/*
 * Runs the data service end to end under xUnit and checks it through TCP clients built by the
 * Omega helpers, the written settings file, a machine-wide logs folder and the service log. Each
 * fact disposes the service or server it starts, so port 7010 is free again for the next one.
 */
using System;
using System.IO;
using System.Net.Sockets;
using WelmeTia.Omega.Data;
using WelmeTia.Omega.Data.Infrastructure.Configuration;
using WelmeTia.Omega.Data.Infrastructure.Interfaces;
using WelmeTia.Omega.Data.Receiving;
using Xunit;

namespace PritaRel.Omega.Data.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// Machine-wide folder that a starting service prunes. The first fact plants its own files
        /// here and deletes the one the service keeps.
        /// </summary>
        private static readonly string LogsFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "On line system", "PritaRel", "OmegaData", "Logs");

        [Fact]
        public void FirstStartSeedsSettingsListensAndClearsOldLogsResumeAndStopFollowTheListener()
        {
            Directory.CreateDirectory(LogsFolder);
            var oldLog = Path.Combine(LogsFolder, "old.log");
            var newLog = Path.Combine(LogsFolder, "new.log");
            File.WriteAllText(oldLog, "old");
            // Backdated by 31 days, this file must be deleted on start, while a file written just
            // now must be kept.
            File.SetLastWriteTime(oldLog, DateTime.Now.AddDays(-31));
            File.WriteAllText(newLog, "new");

            // Unlike the lambda passed elsewhere, null here leads to the next assertion that the
            // written settings equal the default settings exactly.
            var service = TestService.Start(null);
            try
            {
                Assert.Equal(File.ReadAllText(TestService.DefaultConfigPath), File.ReadAllText(TestService.ConfigPath));
                // A successful connect shows the listener is up; the using block closes the
                // connection at once.
                using (Omega.Connect(7010)) { }
                Assert.False(File.Exists(oldLog));
                Assert.True(File.Exists(newLog));

                Assert.True(service.CanHandlePowerEvent);
                Assert.True(service.Resume());
                // After Resume the listener must still accept connections.
                using (Omega.Connect(7010)) { }
            }
            finally
            {
                service.Dispose();
                File.Delete(newLog);
            }

            // Once the service is disposed, a connect to the same port must fail.
            Assert.Throws<SocketException>(() => Omega.Connect(7010, 0));
        }

        [Fact]
        public void TcpServerIsDisposedWhenNeverStartedOrAlreadyStopped()
        {
            var configuration = DefaultConfiguration.Load();
            var receiver = new DefaultMessageReceiver(new DefaultMessageParser(), new IMessageProcessor[0], configuration);
            // Disposing a server that was never started must not throw.
            new TcpServer(configuration, receiver).Dispose();

            var server = new TcpServer(configuration, receiver);
            server.Start();
            server.Stop();
            server.Dispose();
            // Dispose after Stop must still mark the server disposed.
            Assert.Throws<ObjectDisposedException>(() => server.IsListening);
        }

        [Fact]
        public void CheckAliveDropsADisconnectedClientAndKeepsReadingALiveOne()
        {
            using (TestService.Start(xml => { }))
            using (var live = Omega.Connect())
            {
                var gone = Omega.Connect();
                var goneEndPoint = gone.Client.LocalEndPoint.ToString();
                Omega.Send(gone, Omega.Frame("DVXXX", "before"));
                // Waiting for the payload in the log ensures the service was reading this client
                // before it closes.
                Assert.True(Omega.WaitFor(() => Log.Has("before")));
                gone.Close();

                Assert.True(Omega.WaitFor(() => Log.Has("Stopped receiving messages from " + goneEndPoint)));

                // A client that resets its connection is dropped too, whether its reading fails or
                // the check-alive tick finds it gone.
                var reset = Omega.Connect();
                var resetEndPoint = reset.Client.LocalEndPoint.ToString();
                Assert.True(Omega.WaitFor(() => Log.Has("Starting reading messages from client " + resetEndPoint)));
                // A zero linger timeout makes Close reset the connection instead of shutting it
                // down gracefully.
                reset.LingerState = new LingerOption(true, 0);
                Omega.Send(reset, Omega.Frame("DVXXX", "reset"));
                reset.Close();
                // Timing decides whether a failed read or the check-alive tick notices the reset,
                // so either log line passes.
                Assert.True(Omega.WaitFor(() => Log.Has("TCP client " + resetEndPoint + " has failed") || Log.Has("Stopped receiving messages from " + resetEndPoint)));
                Omega.Send(live, Omega.Frame("DVXXX", "still here"));
                Assert.True(Omega.WaitFor(() => Log.Has("still here")));
                Assert.False(Log.Has("Stopped receiving messages from " + live.Client.LocalEndPoint));
            }
        }

        [Fact]
        public void FramesThatFormNoRequestGetNoAnswerAndAreLogged()
        {
            using (TestService.Start(xml => { }))
            using (var client = Omega.Connect())
            {
                // Together these two frames form no request, so no reply is expected.
                Omega.Send(client, Omega.Frames(Omega.Frame("DVRCC", "  1  101 1       10.21"), Omega.Frame("DVRFC")));

                Assert.Empty(Omega.Read(client, "none", 700));
                Assert.True(Log.Has("Unable to find out request type"));
            }
        }
    }
}
