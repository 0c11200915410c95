/*
 * Sends result frames to a running TestService and checks what arrives. That covers the rankings
 * stored in Stubs.Ak2Server per camera id, the rows forwarded over UDP to the remote and board
 * ports, and raw buffers from the UDP forwarder. Row and Thousands build the fixed-width payloads.
 * SendAndWaitForRanking snapshots a camera's ranking, sends, and polls until a different ranking
 * object appears, so it returns only after the service has stored the result.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using WelmeTia.Omega.Data.Infrastructure.ResultMarks;
using Xunit;

namespace PritaRel.Omega.Data.Tests
{
    public class ResultsTests
    {
        private static byte[] Row(string place, string bib, string lane, string mark)
        {
            // Place in 3, bib in 5, lane in 2 and mark in 12 characters, right-aligned: Row("1",
            // "101", "1", "10.21") gives "  1  101 1       10.21".
            return Omega.Frame("DVRCC", place.PadLeft(3) + bib.PadLeft(5) + lane.PadLeft(2) + mark.PadLeft(12));
        }

        private static byte[] Thousands(string place, string thousands)
        {
            // Place in 3, eight blanks where bib and lane would be, then the thousandths in 5,
            // such as ".352".
            return Omega.Frame("DVRCF", place.PadLeft(3) + new string(' ', 8) + thousands.PadLeft(5));
        }

        private static Stubs.Ranking SendAndWaitForRanking(byte[] frames, string cameraId)
        {
            var before = Stands.Ak2.GetRanking(cameraId);
            using (var client = Omega.Connect())
            {
                Omega.Send(client, frames);
                // Compared by reference, so a ranking with equal values still counts as new; the
                // wait gives up after five seconds.
                Assert.True(Omega.WaitFor(() => Stands.Ak2.GetRanking(cameraId) != before));
            }

            return Stands.Ak2.GetRanking(cameraId);
        }

        private static string Rows(Stubs.Ranking ranking)
        {
            return string.Join(" ", ranking.Rows.Select(r => string.Format("{0}/{1}/{2}/{3}", r.Order, r.Bib, r.Track, r.Result)));
        }

        [Fact]
        public void ResultsFramesReachAk2AsEachCamerasRanking()
        {
            Assert.NotNull(Stands.Ak2);
            using (TestService.Start(xml => { }))
            {
                // Two events in one buffer. Event 101 gets thousandths for place 2, a DVRCS for
                // bib 102 that matches no row, and a wind frame.
                var frames = Omega.Frames(Omega.Frame("DVRDC"), Omega.Frame("DVSNR", "  101"),
                    Row("1", "101", "1", "10.21"), Row("2", "103", "3", "10.35"), Row("3", "104", "4", "10.50"),
                    Thousands("2", ".352"), Omega.Frame("DVRCS", "  102 2"), Omega.Frame("DVRWM", "+1,2 m/s"),
                    Omega.Frame("DVSNR", "  102"), Row("1", "201", "5", "52.10"), Row("2", "202", "6", "53.12"), Omega.Frame("DVRFC"));

                var first = SendAndWaitForRanking(frames, "101");
                Assert.True(Omega.WaitFor(() => Stands.Ak2.GetRanking("102") != null));

                // Place 2's 10.35 with .352 becomes 10.352.
                Assert.Equal("1/101/1/10.21 2/103/3/10.352 3/104/4/10.50", Rows(first));
                // "+1,2 m/s" is stored as 1.2.
                Assert.Equal("1.2", first.Wind);
                Assert.Equal("1/201/5/52.10 2/202/6/53.12", Rows(Stands.Ak2.GetRanking("102")));
                // Event 102 had no wind frame, so the earlier value is not carried over.
                Assert.Null(Stands.Ak2.GetRanking("102").Wind);
            }
        }

        [Fact]
        public void ThousandsNearTheNextSecondAreCarriedBackAndAMarkWithThousandsKeepsItsOwn()
        {
            Assert.NotNull(Stands.Ak2);
            using (TestService.Start(xml => { }))
            {
                var ranking = SendAndWaitForRanking(Omega.Frames(Omega.Frame("DVRDC"), Omega.Frame("DVSNR", "101"),
                    Row("1", "101", "1", "10.00"), Row("2", "103", "3", "10.123"), Thousands("1", ".995"), Thousands("2", ".456"),
                    Omega.Frame("DVRFC")), "101");

                // 10.00 with .995 becomes 9.995, one second less, because the thousandths are near
                // the next second. 10.123 already has thousandths and ignores .456.
                Assert.Equal("1/101/1/9.995 2/103/3/10.123", Rows(ranking));
                Assert.Null(ranking.Wind);
            }
        }

        [Fact]
        public void AMarkWithoutItsFractionIsNoTime()
        {
            // Without a fraction the text is rejected as a mark.
            Assert.Throws<ArgumentException>(() => OnlineTime.Parse("1:05"));
        }

        [Fact]
        public void TestEventIdentificationReplacesTheReceivedOne()
        {
            Assert.NotNull(Stands.Ak2);
            // The frames name event 101, yet the ranking is stored under 102.
            using (TestService.Start(xml => xml.Set("appSettings", "testEventIdentification", "102")))
            {
                var ranking = SendAndWaitForRanking(Omega.Frames(Omega.Frame("DVRDC"), Omega.Frame("DVSNR", "101"),
                    Row("1", "201", "5", "51.00"), Omega.Frame("DVRFC")), "102");

                Assert.Equal("1/201/5/51.00", Rows(ranking));
            }
        }

        /// <summary>
        /// Enables forwarding to the remote listener on 7111 and to the board on 7112.
        /// </summary>
        private static readonly Action<System.Xml.Linq.XDocument> SendRemote = xml =>
        {
            xml.Set("sendRemote", "IsEnabled", "true");
            xml.Set("sendRemote", "RemotePort", "7111");
            xml.Set("remoteBoard", "IsEnabled", "true");
            xml.Set("remoteBoard", "RemotePort", "7112");
        };

        [Fact]
        public void ProcessedResultsAreReadBackFromAk2AndSentToRemoteAndBoard()
        {
            Assert.NotNull(Stands.Ak2);
            using (var remote = Omega.Listen(7111))
            using (var board = Omega.Listen(7112))
            using (TestService.Start(SendRemote))
            using (var client = Omega.Connect())
            {
                Omega.Send(client, Omega.Frames(Omega.Frame("DVRDC"), Omega.Frame("DVSNR", "101"),
                    Row("1", "101", "1", "10.21"), Row("2", "104", "4", "10.50"), Omega.Frame("DVRFC")));

                var datagram = Omega.Receive(remote);
                var rows = Encoding.UTF8.GetString(datagram, 9, datagram.Length - 10);
                // Remote datagram layout: 0x02, the text length as an Int32 at byte 1, the
                // time-table id 10001 at byte 5, the UTF-8 rows, then 0x03.
                Assert.Equal(0x02, datagram[0]);
                Assert.Equal(datagram.Length - 10, BitConverter.ToInt32(datagram, 1));
                Assert.Equal(10001, BitConverter.ToInt32(datagram, 5));
                Assert.Equal(0x03, datagram[datagram.Length - 1]);
                // The rows are read back from Ak2, each ending in a newline, with the mark
                // repeated near the end and a three-letter code last.
                Assert.Equal("501\t1\t101\tUSK Praha\tJan\tNovak\t1\t\t10.21\t\t\t\t\t\t\t\t\t\t\t\t10.21\tCZE\t\n" +
                             "504\t2\t104\tAK Bratislava\tTomas\tDvorak\t4\t\t10.50\t\t\t\t\t\t\t\t\t\t\t\t10.50\tSVK\t\n", rows);

                var boardDatagram = Omega.Receive(board);
                Assert.Equal("\u0002501\t1\t101\tUSK Praha\tJan\tNovak\t1\t\t10.21\t\t\t\t\t\tCZE\t\n" +
                             "504\t2\t104\tAK Bratislava\tTomas\tDvorak\t4\t\t10.50\t\t\t\t\t\tSVK\t\n\u0003", Encoding.UTF8.GetString(boardDatagram));
            }
        }

        [Fact]
        public void ForwardedRowsCarryTheirStatusSkipZeroMarksAndNeedAnAnswerOf200()
        {
            Assert.NotNull(Stands.Ak2);
            using (var remote = Omega.Listen(7111))
            using (TestService.Start(SendRemote))
            using (var client = Omega.Connect())
            {
                // Event 101 has a placed row, a DNS row without a place and a 0.00 row; event 999
                // follows.
                Omega.Send(client, Omega.Frames(Omega.Frame("DVRDC"), Omega.Frame("DVSNR", "101"),
                    Row("1", "101", "1", "10.21"), Row("", "103", "3", "DNS"), Row("", "104", "4", "0.00"),
                    Omega.Frame("DVSNR", "999"), Row("1", "101", "1", "10.21"), Omega.Frame("DVRFC")));

                var datagram = Omega.Receive(remote);
                var rows = Encoding.UTF8.GetString(datagram, 9, datagram.Length - 10).Split('\n');
                // Two rows plus the empty piece after the last newline, so the 0.00 row is not
                // forwarded.
                Assert.Equal(3, rows.Length);
                Assert.StartsWith("501\t1\t101\t", rows[0]);
                Assert.StartsWith("503\t\t103\tDukla Praha\tPetr\tSvoboda\t3\t\tDNS\t", rows[1]);
                // The status also appears in column 18.
                Assert.Equal("DNS", rows[1].Split('\t')[18]);

                // A shorter wait shows that no datagram is sent for event 999.
                remote.Client.ReceiveTimeout = 1000;
                Assert.Throws<SocketException>(() => Omega.Receive(remote));
                // Event 999 got no ranking in Ak2 either.
                Assert.Null(Stands.Ak2.GetRanking("999"));
            }
        }

        [Fact]
        public void EveryReceivedBufferIsForwardedUnchanged()
        {
            using (var forwarded = Omega.Listen(7113))
            using (TestService.Start(xml =>
            {
                // Turns the forwarder on and points its configured endpoint at this test's port.
                xml.Root.Element("udpForwarder").SetAttributeValue("isEnabled", "true");
                xml.Root.Element("udpForwarder").Element("endpoint").SetAttributeValue("port", "7113");
            }))
            using (var client = Omega.Connect())
            {
                var buffer = Omega.Frames(Omega.Frame("DVXXX", "anything"), Encoding.ASCII.GetBytes("tail"));
                Omega.Send(client, buffer);

                // An unknown frame type followed by bytes that form no frame still arrives byte
                // for byte.
                Assert.Equal(buffer, Omega.Receive(forwarded));
            }
        }
    }
}
