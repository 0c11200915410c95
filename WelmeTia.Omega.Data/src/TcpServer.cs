/*
 * Runs a TCP server that accepts clients and hands each burst of received bytes to the message
 * receiver, then writes back the byte arrays it returns. Start creates the client set, the
 * listener, a background accept thread and a periodic check-alive timer; each accepted client is
 * then read on a thread-pool thread. The shared client set governs how long each connection is
 * served: a reader continues only while the server is listening, the set exists, and its client is
 * still in the set. So when the timer drops a dead connection, or Stop discards the set, that
 * reader ends. Dispose calls Stop and then makes the instance unusable.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using WelmeTia.Omega.Data.Infrastructure.Interfaces;
using WelmeTia.Omega.Data.Protocol;
using WelmeTia.Omega.Data.Utils;
using LogManager = log4net.LogManager;

namespace WelmeTia.Omega.Data
{
    public sealed class TcpServer : IDisposable
    {
        /// <summary>
        /// _isListening is an int rather than a bool so that Interlocked.Exchange can set it
        /// atomically across threads.
        /// </summary>
        private const int IntTrue = 1;
        private const int IntFalse = 0;

        private static readonly log4net.ILog Log = LogManager.GetLogger(typeof (TcpServer));
        private readonly IConfiguration _configuration;
        private readonly IMessageReceiver _messageReceiver;
        /// <summary>
        /// The number of milliseconds a reader sleeps when no data is waiting, read once from
        /// configuration.
        /// </summary>
        private readonly int _readDelay;

        private TcpListener _tcpListener;
        private Thread _tcpListenerThread;
        private int _isListening;

        private bool _disposed;
        /// <summary>
        /// Used as a concurrent set, since the bool values are never read. It is null before Start
        /// and after Stop, and readers and the timer both check for that.
        /// </summary>
        private ConcurrentDictionary<TcpClient, bool> _tcpClients;
        private Timer _checkAliveTimer;

        public bool IsListening
        {
            get
            {
                if (_disposed)
                {
                    throw new ObjectDisposedException(typeof (TcpServer).FullName);
                }

                return _isListening == IntTrue;
            }
        }

        public TcpServer(IConfiguration configuration, IMessageReceiver messageReceiver)
        {
            if (configuration == null)
            {
                throw new ArgumentNullException("configuration");
            }

            // Port 0 passes this check; TcpListener then lets the system choose the port.
            if (configuration.TcpListenPort < 0)
            {
                throw new ArgumentOutOfRangeException("configuration.TcpListenPort");
            }

            if (messageReceiver == null)
            {
                throw new ArgumentNullException("messageReceiver");
            }

            _configuration = configuration;
            _messageReceiver = messageReceiver;
            _readDelay = configuration.TcpReadDelay;
        }

        public void Start()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(typeof (TcpServer).FullName);
            }

            // The flag is set before the accept thread starts, because that thread's loop runs
            // only while the flag is set.
            Interlocked.Exchange(ref _isListening, IntTrue);

            _tcpClients = new ConcurrentDictionary<TcpClient, bool>();
            _tcpListener = new TcpListener(IPAddress.Any, _configuration.TcpListenPort);
            _tcpListenerThread = new Thread(ListenForTcpConnections) { IsBackground = true };
            // The first tick and the repeat interval both use CheckAlivePeriod.
            _checkAliveTimer = new Timer(OnCheckAliveTick, null, _configuration.CheckAlivePeriod,
                _configuration.CheckAlivePeriod);

            _tcpListenerThread.Start();

            Log.InfoFormat("TCP server is now listening on port {0}", _configuration.TcpListenPort);
        }

        /// <summary>
        /// It is safe to call this without a prior Start, because every resource is null-checked
        /// before it is released.
        /// </summary>
        public void Stop()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(typeof (TcpServer).FullName);
            }

            // The flag is cleared first, so the accept loop and the readers stop at their next
            // check.
            Interlocked.Exchange(ref _isListening, IntFalse);

            DisposeAllResources();

            Log.Info("TCP server has stopped listening");
        }

        public void Dispose()
        {
            if (!_disposed)
            {
                // Stop must run before _disposed is set, because Stop throws once the flag is
                // true.
                Stop();
                _disposed = true;
            }
        }

        /// <summary>
        /// AcceptTcpClient blocks, so the flag is rechecked only after a connection arrives.
        /// Stopping the listener unblocks the call with a SocketException. An Interrupted error
        /// code is logged as a warning and ends the thread; any other code is rethrown on this
        /// background thread.
        /// </summary>
        private void ListenForTcpConnections()
        {
            _tcpListener.Start();

            try
            {
                while (_isListening == IntTrue)
                {
                    var tcpClient = _tcpListener.AcceptTcpClient();
                    // The set is shared with reader threads and the timer, so it is a concurrent one.
                    _tcpClients.TryAdd(tcpClient, true);

                    Console.WriteLine("Got TCP connection from {0}. There is now {1} clients connected.", TcpCheckAliveUtil.GetRemoteEndPoint(tcpClient), _tcpClients.Count);
                    Log.InfoFormat("Got TCP connection from {0} There is now {1} clients connected.",
                        TcpCheckAliveUtil.GetRemoteEndPoint(tcpClient), _tcpClients.Count);
                    Console.WriteLine("Client list:\n {0}", string.Join("\n", _tcpClients.Keys.Select(c => string.Format("{0} - {1}", TcpCheckAliveUtil.GetRemoteEndPoint(c), c.Connected))));

                    // Each client gets its own thread-pool worker, so reading one client does not
                    // hold up accepting the next.
                    ThreadPool.QueueUserWorkItem(StartReadingMessagesFromClient, tcpClient);
                }
            }
            catch (SocketException exception)
            {
                if (exception.SocketErrorCode == SocketError.Interrupted)
                {
                    Log.Warn("TCP Listener war interrupted", exception);
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// The using block disposes the stream when reading ends normally, for example after the
        /// timer has removed the client. On an exception, the client is closed and removed from the
        /// set instead.
        /// </summary>
        private void StartReadingMessagesFromClient(object state)
        {
            var tcpClient = (TcpClient) state;
            var ipEndPoint = TcpCheckAliveUtil.GetRemoteEndPoint(tcpClient);

            Log.InfoFormat("Starting reading messages from client {0}", ipEndPoint);
            Console.WriteLine("Starting reading messages from client {0}", ipEndPoint);
            try
            {
                using (var stream = tcpClient.GetStream())
                {
                    ReadMessagesFromClient(tcpClient, ipEndPoint, stream);
                }
            }
            catch (Exception exception)
            {
                Log.Error(string.Format("TCP client {0} has failed, no more messages will be received. Disposing...",
                    ipEndPoint), exception);

                DisposeTcpClient(tcpClient);
                _tcpClients.TryRemove(tcpClient, out _);
            }
        }

        private void ReadMessagesFromClient(TcpClient tcpClient, IPEndPoint ipEndPoint, NetworkStream stream)
        {
            // The buffer is sized to the socket's receive buffer. messageData collects one message
            // across several reads and is cleared after each message.
            var buffer = new byte[tcpClient.ReceiveBufferSize];
            var messageData = new List<byte>();

            // Any of these three conditions failing ends the reader: Stop clears the flag and
            // nulls the set, and the timer removes the client's key.
            while (_isListening == IntTrue && _tcpClients != null && _tcpClients.ContainsKey(tcpClient))
            {
                // if there is no data available, let the thread sleep for a little while
                if (!stream.DataAvailable)
                {
                    Thread.Sleep(_readDelay);
                    continue;
                }

                // Pushes the client's address onto the log4net context, so every log line written
                // inside this block carries it.
                using (log4net.NDC.Push(tcpClient.Client.RemoteEndPoint.ToString()))
                {
                    try
                    {
                        // read incoming stream into byte arrary. 
                        int received;
                        // One message ends when no further bytes are waiting after a read, so its
                        // boundary depends on how the bytes arrive. A Read that returns 0 also
                        // ends the loop.
                        while ((received = stream.Read(buffer, 0, buffer.Length)) != 0)
                        {
                            // build message data as the message might exceed the buffer size
                            messageData.AddRange(received == buffer.Length ? buffer : buffer.Take(received));
                                // won't read from stream if there is no data available

                            if (!stream.DataAvailable)
                            {
                                break;
                            }
                        }

                        var requestBytes = messageData.ToArray();

                        Console.WriteLine("Received {0} bytes", requestBytes.Length);

                        if (_configuration.LogReceivedMessages)
                        {
                            Log.InfoFormat("Received data {0}", Encoding.ASCII.GetString(requestBytes));
                        }

                        // A null response writes nothing. Otherwise the arrays are written in
                        // order on the same stream, and null entries are skipped.
                        var respond = _messageReceiver.ReceiveAndRespond(requestBytes);
                        if (respond != null)
                        {
                            if (_configuration.LogResponseMessages)
                            {
                                Log.InfoFormat("Responding with {0}", Encoding.ASCII.GetString(ArrayUtil.Merge(respond)));
                            }

                            foreach (var data in respond)
                            {
                                if (data != null)
                                {
                                    stream.Write(data, 0, data.Length);
                                }
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        // An error is logged and the loop carries on with the same client. The
                        // finally block keeps a failed message's bytes from being joined onto the
                        // next message.
                        Log.Error("Failed to receive or respond", exception);
                    }
                    finally
                    {
                        messageData.Clear();
                    }
                }
            }

            Log.InfoFormat("Stopped receiving messages from {0}", ipEndPoint);
        }

        /// <summary>
        /// The timer is disposed first. Then every client is closed and the set is dropped, the
        /// listener is stopped so the blocked accept call returns, and Join waits for the accept
        /// thread to exit.
        /// </summary>
        private void DisposeAllResources()
        {
            try
            {
                if (_checkAliveTimer != null)
                {
                    _checkAliveTimer.Dispose();
                }
            }
            catch (Exception exception)
            {
                Log.Error("Failed to dispose check alive timer", exception);
            }

            DisposeAllTcpClients();

            // Setting the set to null also ends any reader loop still running and makes later
            // timer ticks return at once, since both check for null.
            _tcpClients = null;
            // Both are null when the server was never started or is already stopped.
            _tcpListener?.Stop();
            _tcpListenerThread?.Join();

            _tcpListener = null;
            _tcpListenerThread = null;
        }

        private void DisposeAllTcpClients()
        {
            if (_tcpClients == null)
            {
                return;
            }

            // The keys are copied first so that the set can change while the clients are being
            // closed.
            var tcpClients = _tcpClients.Keys.ToArray();

            foreach (var client in tcpClients)
            {
                DisposeTcpClient(client);
            }
        }

        /// <summary>
        /// Closing the client ends its connection. A failure to close is logged and rethrown, which
        /// stops DisposeAllTcpClients before it reaches the remaining clients.
        /// </summary>
        private void DisposeTcpClient(TcpClient client)
        {
            if (client != null)
            {
                // A client whose stream is already disposed has a closed socket, whose remote end
                // point is logged as null.
                var ipEndPoint = TcpCheckAliveUtil.GetRemoteEndPoint(client);
                try
                {
                    Log.InfoFormat("Disposing TCP Client {0}", ipEndPoint);
                    client.Close();
                }
                catch (Exception exception)
                {
                    Log.Error(string.Format("Failed to dispose TCP Client {0}", ipEndPoint), exception);
                    throw;
                }
            }
        }

        /// <summary>
        /// Looks up each client by its local and remote end points in the system's table of active
        /// TCP connections. A client with no matching entry, or in any state other than
        /// Established, is removed from the set. That ends its reader loop, and the reader then
        /// disposes the stream.
        /// </summary>
        private void OnCheckAliveTick(object state)
        {
            if (_tcpClients == null)
            {
                return;
            }

            Log.InfoFormat("Check alive timer tick. There are {0} TCP Clients", _tcpClients.Count);
            if (_tcpClients != null && _tcpClients.Count == 0)
            {
                return;
            }

            try
            {
                // this trick is used to get around the 'collection was modified while iterating' error
                var tcpClients = _tcpClients.Keys.ToArray();
                foreach (var tcpClient in tcpClients)
                {
                    var tcpClientState = TcpCheckAliveUtil.GetTcpConnectionState(tcpClient);
                    if (!tcpClientState.HasValue)
                    {
                        var unknownEndPoint = TcpCheckAliveUtil.GetRemoteEndPoint(tcpClient);
                        Log.WarnFormat("Unknown state for TCP Client {0}. Closing connection...",
                            unknownEndPoint);

                        _tcpClients.TryRemove(tcpClient, out _);

                        continue;
                    }

                    if (tcpClientState != TcpState.Established)
                    {
                        var disconnectedEndPoint = (IPEndPoint) tcpClient.Client.RemoteEndPoint;
                        Log.WarnFormat(
                            "TCP Client {0} has disconected. Connection state is '{1}'. Closing connection...",
                            disconnectedEndPoint, tcpClientState);

                        _tcpClients.TryRemove(tcpClient, out _);
                    }
                }
            }
            catch (Exception exception)
            {
                Log.Error("Check alive tick failed", exception);
            }
        }
    }
}
