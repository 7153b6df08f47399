/*
 * Runs a TCP command server in front of a MotfController. Start runs ListenerTask on the thread
 * pool and waits up to one second for it to signal readiness. The listener serves one client at a
 * time: CommunicateWithClient gathers newline-terminated ASCII requests through ReadWithRetry, and
 * the shared CommandParser checks each one against the command table. The request is then
 * dispatched by name to a method that calls the controller, and exactly one "OK …" or "ERROR …"
 * line is written back. Stop cancels the token that the accept wait observes; the controller is
 * created and initialized in the constructors and shut down on Dispose.
 */
using NLog;

using RAYLASE.SPICE3;
using RAYLASE.SPICE3.ClientLib;

using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RAYLASE.SPICE3Apps.EndlessMotf
{
    public class Server : IDisposable
    {
        /// <summary>
        /// The assembly version, returned by the "version?" command.
        /// </summary>
        private static readonly Version _version = Assembly.GetExecutingAssembly().GetName().Version;
        /// <summary>
        /// The listener binds this port on the IPv6 wildcard address with dual-stack enabled, so
        /// IPv4 clients can also connect.
        /// </summary>
        private static readonly int _port = 49375;
        /// <summary>
        /// Applied to each client stream. A read that times out raises an IOException, which
        /// ReadWithRetry swallows while it keeps the bytes gathered so far and goes on reading.
        /// </summary>
        private static readonly int _readTimeout = 10000; // [ms]
        /// <summary>
        /// Each request is complete only when its last received byte is this character, and every
        /// response ends with it.
        /// </summary>
        private static readonly char _eomCharacter = '\n';

        /// <summary>
        /// Internal so that ConvertList can read the context the controller stored for the
        /// converted list.
        /// </summary>
        internal MotfController _controller;

        public bool IsRunning => _listenerTask != null && !_listenerTask.IsCompleted;

        private readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The parser lowercases the first token before it looks it up, so names here must be
        /// lowercase to ever match. For example, "ConvertList 3 7" becomes "convertlist", and its
        /// spec "ii" requires both arguments to parse as integers.
        /// </summary>
        private readonly CommandParser _parser = new(new (string, string)[]{
            ("version?", ""), // format: nothing

            ("getspeedscalelimit", ""),
            ("setspeedscalelimit", "dd"), // format: min-double, max-double

            ("convertlist", "ii"),  // format: source-int, target-int
            ("deletelist", "i"),   // format: target-int

            ("clear", ""),
            ("execute", "i"), // format: target-int
            ("abort", ""),

            ("forceex", ""), // for error handling tests
        });

        /// <summary>
        /// Replaced in Start and set to null in Stop; the listener loop ends once it is null or
        /// cancelled.
        /// </summary>
        private CancellationTokenSource _cts = new();
        /// <summary>
        /// Set by the listener just before each accept wait, so Start can return once the socket is
        /// listening.
        /// </summary>
        private ManualResetEvent _listenerReady;
        private Task _listenerTask;

        /// <summary>
        /// Uses the given card address instead of the controller's default; Init creates the API
        /// client and registers the error and list-done callbacks.
        /// </summary>
        internal Server(string cardIP)
        {
            _controller = new() { CardIP = cardIP };
            _controller.Init();
        }

        public Server()
        {
            _controller = new();
            _controller.Init();
        }

        #region System Methods
        public void Dispose()
        {
            // This releases only the controller (abort, thread stop, disconnect); the listener
            // task is ended by Stop.
            _controller?.Dispose();
            _controller = null;
        }
        #endregion

        #region Command Methods
        /// <summary>
        /// For example, detail "speed 0.5" becomes "OK speed 0.5\n"; an empty detail gives "OK \n".
        /// </summary>
        private static string ToGoodResponse(string detail) => ("OK " + detail + _eomCharacter);
        private static string ToErrorResponse(Exception ex)
        {
            // The stack trace is taken from the outermost exception before the loop walks into
            // inner ones. Its newlines become '|' so the reply stays a single line.
            string stackTrace = ex.StackTrace.Replace(Environment.NewLine, "|");
            // Messages of the whole inner-exception chain are joined with '|'; "forceex" yields
            // Message="Forcing an exception|Bad argument".
            StringBuilder message = new StringBuilder("ERROR Message=\"");
            while (true)
            {
                message.Append(ex.Message);
                if (ex.InnerException is null)
                {
                    break;
                }
                else
                {
                    message.Append('|');
                    ex = ex.InnerException;
                }
            }

            message.Append("\" Stacktrace=\"");
            message.Append(stackTrace);
            message.Append("\"" + _eomCharacter);
            return message.ToString();
        }

        private string GetVersion() => ToGoodResponse(_version.ToString() ?? "");

        private string DeleteList()
        {
            int targetID = _parser.GetIntegerAt(0);
            _controller.DeleteList(targetID);
            return ToGoodResponse("");
        }

        private string Clear()
        {
            _controller.Clear();
            return ToGoodResponse("");
        }

        private string ConvertList()
        {
            int sourceID = _parser.GetIntegerAt(0);
            int targetID = _parser.GetIntegerAt(1);
            _controller.ConvertList(sourceID, targetID);
            // The context was stored under targetID by ConvertList just above; the reply reports
            // the belt speed that the transformer computed for that list.
            var context = _controller._contextsByIds[targetID];
            return ToGoodResponse($"speed {context.MatchingBeltSpeed}");
        }

        private string ExecuteList()
        {
            int targetID = _parser.GetIntegerAt(0);
            // Throws unless MOTF is in continuous mode and the list was converted first; the
            // exception returns to the client as an ERROR line.
            _controller.Start(targetID);
            return ToGoodResponse("");
        }

        private string Abort()
        {
            _controller.Stop();
            return ToGoodResponse("");
        }

        private static string ForceException()
        {
            var inner = new ArgumentException("Bad argument");
            throw new InvalidOperationException("Forcing an exception", inner);
        }
        #endregion

        #region MOTF Command Methods
        private string GetSpeedScaleLimit()
        {
            return ToGoodResponse($"{_controller.MinSpeedScale}, {_controller.MaxSpeedScale}");
        }

        private string SetSpeedScaleLimit()
        {
            double minSpeedScale = _parser.GetDoubleAt(0);
            double maxSpeedScale = _parser.GetDoubleAt(1);
            double previousMinSpeedScale = _controller.MinSpeedScale;
            // Min is set first, so an illegal min throws before either limit changes.
            _controller.MinSpeedScale = minSpeedScale;
            try
            {
                _controller.MaxSpeedScale = maxSpeedScale;
            }
            catch
            {
                _controller.MinSpeedScale = previousMinSpeedScale; // an illegal upper bound leaves both limits as they were
                throw;
            }
            return ToGoodResponse("");
        }
        #endregion

        #region Communication
        private void LogCommunication(string direction, byte[] message, int count)
        {
            if (_logger.IsEnabled(LogLevel.Debug))
            {
                // Runs only when debug logging is enabled, so the decoding cost is skipped
                // otherwise.
                var logMessage = direction + ": " + Encoding.Default.GetString(message, 0, count);
                _logger.Debug(logMessage);
            }
        }

        /// <summary>
        /// Reads until we get the eom-sign. This prevents the overhead of decoding/parsing a package until we
        /// fully received it. Also, there may be a maximum size on how much data can be read at once.
        /// </summary>
        /// <returns>Returns the number of bytes received if everything went 'okay'</returns>
        private int ReadWithRetry(NetworkStream stream, byte[] rxBuffer)
        {
            // Counts bytes gathered across several reads into rxBuffer until the newest chunk ends
            // with the eom character.
            int bytesInBuffer = 0;
            while (stream.Socket.Connected)
            {
                try
                {
                    int spaceRemaining = rxBuffer.Length - bytesInBuffer;
                    if (spaceRemaining <= 0)
                    {
                        // This ArgumentException is caught by the general handler below, which
                        // logs it and resets the buffer. A request longer than 256 bytes without
                        // an eom is therefore discarded and reading continues.
                        throw new ArgumentException($"Command exceeds size of RX buffer. Already received {bytesInBuffer}bytes.");
                    }

                    int count = stream.Read(rxBuffer, bytesInBuffer, spaceRemaining);
                    // A zero-byte read means the peer closed. The ConnectionReset raised here is
                    // rethrown below and ends CommunicateWithClient without logging an error.
                    if (count <= 0)
                    {
                        // This is the indication, that the client is disconnecting.
                        throw new SocketException((int)SocketError.ConnectionReset);
                    }
                    bytesInBuffer += count;

                    if (rxBuffer[bytesInBuffer - 1] == _eomCharacter) // End-of-Message
                        break;
                }
                catch (System.IO.IOException ex)
                {
                    // Check if the underlying socket has been closed.
                    var socketException = ex.InnerException as SocketException;
                    if (socketException != null)
                    {
                        // Only shutdown or disconnect codes end the read; timeouts and other
                        // socket errors inside an IOException are ignored and the loop reads
                        // again.
                        if (socketException.SocketErrorCode == SocketError.Shutdown ||
                            socketException.SocketErrorCode == SocketError.Disconnecting)
                        {
                            // The socket has been closed.
                            throw;
                        }
                    }
                }
                catch (SocketException)
                {
                    // The client has closed the socket. Retrow.
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Unexpected error while reading from Socket.");
                    bytesInBuffer = 0;
                    /* keep waiting... */
                }
            }

            // For example, "abort\n" is 6 bytes and returns 5. If the socket drops with an empty
            // buffer this returns -1, which the caller skips.
            return bytesInBuffer - 1;        // trim off eom-character
        }

        private void CommunicateWithClient(TcpClient tcpClient)
        {
            using NetworkStream netStream = tcpClient.GetStream();
            netStream.ReadTimeout = _readTimeout;
            byte[] rxBuffer = new byte[256];
            try
            {
                while (netStream.Socket.Connected)
                {
                    // A bare "\n" gives a count of 0, so it is skipped and no reply is sent.
                    int count = ReadWithRetry(netStream, rxBuffer);
                    if (count <= 0)
                    {
                        continue;
                    }

                    LogCommunication("RX", rxBuffer, count);

                    string response = "NOK"; // got some exception (e.g. ArgumentException, FormatException, NullReferenceException...)
                    try
                    {
                        /* Format the received text and convert it into parameters to be processed */
                        _parser.Parse(rxBuffer, count);

                        // Validate has already rejected names outside the command table, so the
                        // default arm only fires if this switch and the table drift apart.
                        response = _parser.Command switch
                        {
                            "version?" => GetVersion(),
                            "getspeedscalelimit" => GetSpeedScaleLimit(),
                            "setspeedscalelimit" => SetSpeedScaleLimit(),
                            "convertlist" => ConvertList(),
                            "deletelist" => DeleteList(),
                            "clear" => Clear(),
                            "execute" => ExecuteList(),
                            "abort" => Abort(),
                            "forceex" => ForceException(),
                            _ => throw new ArgumentException("{command} no command found"),
                        };
                    }
                    catch (Exception ex)
                    {
                        response = ToErrorResponse(ex);
                    }
                    finally
                    {
                        // ASCII encoding replaces any non-ASCII character in a message with '?'.
                        byte[] byteArray = Encoding.ASCII.GetBytes(response);
                        netStream.Write(byteArray, 0, byteArray.Length);
                        LogCommunication("TX", byteArray, byteArray.Length);
                    }
                }
            }
            catch (SocketException ex) // A SocketException has been thrown
            {
                // Other socket errors propagate to ListenerTask, whose outer catch logs them and
                // stops the listener entirely.
                if (ex.SocketErrorCode == SocketError.ConnectionReset ||
                    ex.SocketErrorCode == SocketError.Disconnecting)
                {
                    // Client disconnecting is fine. This is a faster alternative than retry and timeout while reading
                    return;
                }
                else
                {
                    throw;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Unexpected exception while communicating with client.");
            }
        }

        private void ListenerTask()
        {
            TcpListener listener = new(IPAddress.IPv6Any, _port);
            listener.Server.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, false);
            // Linger is disabled with a zero timeout, so closing a connection discards unsent data
            // at once.
            listener.Server.LingerState = new LingerOption(enable: false, 0);

            _logger.Info("Starting the server.");
            // This call sits outside the try block: if it fails (for example, the port is in use),
            // the task faults before signalling ready, and Start sees the fault after its wait
            // times out.
            listener.Start(/*backlog*/10);

            try
            {
                // Cancellation is only seen while waiting to accept; while a client is connected,
                // the loop continues until that client disconnects.
                while (_cts != null && !_cts.Token.IsCancellationRequested)
                {
                    var acceptTask = listener.AcceptTcpClientAsync();
                    try
                    {
                        _listenerReady.Set();   // so we can give clients some time after the socket was setup
                        // Wait throws OperationCanceledException when Stop cancels the token,
                        // which is caught below and ends the loop.
                        acceptTask.Wait(_cts.Token);
                        if (acceptTask.IsCanceled)
                        {
                            break;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        break;  // quit server
                    }

                    using TcpClient tcpClient = acceptTask.Result ?? throw new NotConnectedException();
                    // Captured before the session, so the client's address can still be logged
                    // after the connection closes.
                    EndPoint newClient = tcpClient.Client.RemoteEndPoint;
                    _logger.Info($"Opened connection from {newClient}");
                    CommunicateWithClient(tcpClient);
                    _logger.Info($"Closed connection from {newClient}");
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Unexpected exception in the Listener Task.");
            }
            finally
            {
                // Cleanup
                _logger.Info("Shutting down server.");
                listener.Stop();
            }
        }
        #endregion

        public void Start()
        {
            if (IsRunning)
            {
                throw new InvalidOperationException("Server is already running!");
            }

            // A fresh token source and ready event are created for each run, since Stop disposes
            // the previous ones.
            _cts = new();
            _listenerReady = new ManualResetEvent(false);
            _listenerTask = Task.Run(() => ListenerTask());

            // Allow enough time for the listener task to setup the socket
            _listenerReady.WaitOne(millisecondsTimeout: 1000);
            // WaitOne gives up after one second without reporting whether the listener became
            // ready; only a faulted task is turned into an exception here.
            if (_listenerTask.IsFaulted)
            {
                _listenerTask.GetAwaiter().GetResult();   // e.g. the port is in use: rethrows why the socket could not be set up
            }
        }

        public void Stop()
        {
            _cts?.Cancel();
            // If a client is still connected, this wait can return after three seconds while the
            // listener task is still running.
            _listenerTask?.Wait(millisecondsTimeout: 3000);

            _cts?.Dispose();
            _cts = null;
            _listenerReady?.Dispose();
            _listenerTask = null;
        }
    }
}
