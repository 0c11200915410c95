/*
 * Unit tests for DefaultMessageParser and DefaultMessageReceiver, run without sockets. The parser
 * test feeds a buffer whose last frame lacks its end byte. The receiver test registers three
 * recording processors and an observer that always throws. It then checks which processor each
 * buffer reaches and how the returned ResponseMessages are framed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using WelmeTia.Omega.Data.Infrastructure.Configuration;
using WelmeTia.Omega.Data.Infrastructure.Enumerations;
using WelmeTia.Omega.Data.Infrastructure.Interfaces;
using WelmeTia.Omega.Data.Infrastructure.Models;
using WelmeTia.Omega.Data.Receiving;
using Xunit;

namespace PritaRel.Omega.Data.Tests
{
    public class ReceivingTests
    {
        [Fact]
        public void ParserSplitsFramesGivesNullForNoPayloadAndDropsAnUnterminatedLastFrame()
        {
            var buffer = Omega.Frames(Omega.Frame("DVSNR", "  42"), Omega.Frame("DVRFC"), Encoding.ASCII.GetBytes("\u0001\u0013DVRCC\u0002  1"));

            var messages = new DefaultMessageParser().ParseMessages(buffer).ToArray();

            Assert.Equal(new[] { "DVSNR", "DVRFC" }, messages.Select(m => m.Type));
            Assert.Equal("  42", messages[0].Payload);
            Assert.Null(messages[1].Payload);
        }

        /// <summary>
        /// Records every batch it is given and returns its fixed answer, or null when built without
        /// one.
        /// </summary>
        private class Processor : IMessageProcessor
        {
            public Processor(OsvRequestType requestType, params ResponseMessage[] answer)
            {
                RequestType = requestType;
                Answer = answer;
            }

            public OsvRequestType RequestType { get; }
            public ResponseMessage[] Answer { get; }
            public List<ReceivedMessage> Received { get; } = new List<ReceivedMessage>();

            public IEnumerable<ResponseMessage> ProcessMessages(IEnumerable<ReceivedMessage> messages)
            {
                Received.AddRange(messages);
                return Answer.Length == 0 ? null : Answer;
            }
        }

        /// <summary>
        /// Throws on every buffer; the assertions below still hold with it registered.
        /// </summary>
        private class FailingObserver : IMessageObserver
        {
            public void Observe(byte[] messageBytes)
            {
                throw new System.Net.Sockets.SocketException();
            }
        }

        [Fact]
        public void ReceiverPicksTheProcessorByRequestAndFramesItsAnswer()
        {
            var results = new Processor(OsvRequestType.Results);
            var program = new Processor(OsvRequestType.ProgramOfCompetition, new ResponseMessage("HTPNR", "     2"), null, new ResponseMessage("HTPET", null));
            var startList = new Processor(OsvRequestType.StartList, new ResponseMessage("HTSET", null));
            var receiver = new DefaultMessageReceiver(new DefaultMessageParser(), new IMessageProcessor[] { results, program, startList }, DefaultConfiguration.Load(),
                new IMessageObserver[] { new FailingObserver() });

            // A buffer starting with DVRDC goes whole to the results processor, DVHRP included.
            // Its null answer makes the receiver return null.
            Assert.Null(receiver.ReceiveAndRespond(Omega.Frames(Omega.Frame("DVRDC"), Omega.Frame("DVSNR", "1"), Omega.Frame("DVHRP"))));
            Assert.Equal(3, results.Received.Count);
            Assert.Empty(program.Received);

            var answer = receiver.ReceiveAndRespond(Omega.Frame("DVHRP")).Select(Encoding.ASCII.GetString).ToArray();
            Assert.Equal(new[] { "\u0001\u0013HTPNR\u0002     2\u0004", "\u0001\u0013HTPET\u0002\u0004" }, answer);

            // The start-list processor gets the DVHRS frame and its single answer is framed.
            Assert.Single(receiver.ReceiveAndRespond(Omega.Frame("DVHRS", "5")));
            Assert.Single(startList.Received);
            // DVSNR alone gets no answer.
            Assert.Null(receiver.ReceiveAndRespond(Omega.Frame("DVSNR", "1")));
        }
    }
}
