/*
 * A TCP client that connects asynchronously to one fixed endpoint and retries every
 * connectInterval milliseconds until a connection succeeds. It sends raw byte arrays and reads
 * back frames made of a 4-byte length prefix followed by that many payload bytes, passing each
 * payload to the Parser. Connect starts an attempt, and OnConnectParallelCB either retries or
 * completes it and starts OnReceived, which re-arms itself after every chunk. Receive and send
 * errors route to CloseConnection. The shared inRecovery flag makes IsSocketConnected report
 * false, makes Disconnect do nothing, and makes the next Connect build a new socket.
 */
using System;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using NLog;
using Buffering;

namespace SecureManagement
{
    internal class SocketClient
    {
        public delegate void ConnectionStatusHandler(ConnectionStatus status);

        private static Logger logger;

        static SocketClient()
        {
            logger = LogManager.GetCurrentClassLogger();
        }

        public event ConnectionStatusHandler StatusChanged;
        /// <summary>
        /// Handlers run synchronously on the calling thread, which is often a socket callback
        /// thread.
        /// </summary>
        public void NotifyStatus(ConnectionStatus e)
        {
            if (this.StatusChanged != null)
                this.StatusChanged(e);
        }

        /// <summary>
        /// Milliseconds, used both as the pause before a connect retry and as the longest time Send
        /// waits for a connection.
        /// </summary>
        private int connectInterval;

        /// <summary>
        /// Guards only the start of each send, so two threads never call BeginSend at the same
        /// moment.
        /// </summary>
        private object connectedLockObject;
        private Socket socket;
        private IPAddress ipAddress;
        private IPEndPoint endPoint;
        private int Port;
        /// <summary>
        /// Set after a failed connect attempt or by CloseConnection, and cleared only after
        /// EndConnect succeeds.
        /// </summary>
        private bool inRecovery;
        /// <summary>
        /// When true, Connect does nothing and CloseConnection skips Shutdown.
        /// </summary>
        private bool isDisposing;
        private Parser parser;

        public bool IsDisposing
        {
            get { return isDisposing; }
            set { isDisposing = value; }
        }

        /// <summary>
        /// The socket is created here but not connected; a call to Connect or Send is needed to
        /// open it.
        /// </summary>
        public SocketClient(IPAddress ipAddress, int port, int connectInterval, Parser parser)
        {
            this.connectedLockObject = new object();
            this.ipAddress = ipAddress;
            this.Port = port;
            this.connectInterval = connectInterval;
            this.endPoint = new IPEndPoint(ipAddress, Port);
            CreateSocket();
            this.parser = parser;
        }

        /// <summary>
        /// Poll waits up to 200 microseconds for each mode.
        /// </summary>
        public bool IsSocketConnected()
        {
            if (this.socket == null)
                return false;

            if (inRecovery)
                return false;

            // Readable and writable with nothing available means the peer has closed, because a
            // read would return zero bytes.
            if (this.socket.Poll(200, SelectMode.SelectRead) && this.socket.Poll(200, SelectMode.SelectWrite) && this.socket.Available == 0)
                return false;

            return this.socket.Connected;
        }

        private void CreateSocket()
        {
            // Disconnect returns early when the old socket is null, not connected or in recovery,
            // so the old socket is simply replaced.
            Disconnect();
            try
            {
                SocketPermission oPermission = new SocketPermission(NetworkAccess.Connect, TransportType.Tcp, "", SocketPermission.AllPorts);
                oPermission.Demand();

                this.socket = new Socket(this.endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                // NoDelay disables Nagle's algorithm so small frames go out at once instead of
                // being batched.
                this.socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
                this.socket.NoDelay = true;
            }
            catch (SocketException ex)
            {
                // On failure the field keeps its previous value, which may be null.
                logger.Error(ex.Message, ex.TargetSite + " - socket creation failed");
            }
        }

        /// <summary>
        /// Returns at once; the outcome is handled in OnConnectParallelCB on a pool thread.
        /// </summary>
        public void Connect()
        {
            if (this.IsSocketConnected())
                return;

            if (isDisposing)
                return;

            NotifyStatus(ConnectionStatus.Connecting);

            // A closed or nulled socket cannot connect again, so a new one is built first.
            if (inRecovery)
                CreateSocket();

            // The socket itself is passed as state, so the callback works on this instance even if
            // the field is later replaced.
            AsyncCallback connectCb = new AsyncCallback(OnConnectParallelCB);

            // Start an asynchronous connection attempt.
            socket.BeginConnect(this.endPoint, connectCb, this.socket);
        }

        private void OnConnectParallelCB(IAsyncResult ar)
        {           
            try
            {
                Socket client = (Socket)ar.AsyncState;
                
                // A failed attempt blocks this pool thread for connectInterval, closes the socket
                // and starts another attempt. This repeats until a connect succeeds or IsDisposing
                // is set.
                if (client.Connected == false)
                {
                    logger.Debug("Exception OnConnectParallelCB waiting for reconnections " + connectInterval + " ms");
                    Thread.Sleep(connectInterval);

                    // The refused socket is closed, not reused: Connect makes a fresh one while inRecovery.
                    inRecovery = true;
                    client.Close();
                    Connect();
                    return;                 
                }

                // Complete the connection.
                client.EndConnect(ar);

                // Cleared before the check because IsSocketConnected reports false while
                // inRecovery is set.
                inRecovery = false;
                if (this.IsSocketConnected() && inRecovery == false)
                {
                    NotifyStatus(ConnectionStatus.Connected);
                    logger.Debug("Client connected to " + ((IPEndPoint)client.RemoteEndPoint).Address + ":" + ((IPEndPoint)client.RemoteEndPoint).Port.ToString() + ".");

                    StartReceive();
                }
            }
            catch (System.Net.Sockets.SocketException se)
            {
                // Closing resets the state, so the next Connect rebuilds the socket.
                if (se.SocketErrorCode == SocketError.IsConnected)
                    CloseConnection();

                logger.Debug("Socket exception " + se.Message);
            }
    
            catch (System.Exception e)
            {
                logger.Fatal(e);
            }

        }

        public void Send(byte[] data)
        {
            if (this.IsSocketConnected() == false)
            {
                // The wait ends once connected or after connectInterval ms, and the send is
                // started either way.
                Connect();
                // Connect only starts the attempt: wait for it, so the data is not sent on an unconnected socket.
                SpinWait.SpinUntil(this.IsSocketConnected, connectInterval);
            }

            // Begin sending the data to the remote device.
            logger.Trace("Sending packet : " + data.Length + " bytes");
            AsyncCallback toWrite = new AsyncCallback(OnWriteCB);

            // we do this, so no 2 threads simultaneously
            // send over the socket.
            object toLockOn = this.connectedLockObject;
            bool toLockOnIsTaken = false;

            try
            {
                System.Threading.Monitor.Enter(toLockOn, ref toLockOnIsTaken);
                // Only the start of the send is under the lock; completion runs later in
                // OnWriteCB.
                socket.BeginSend(data, 0, data.Length, SocketFlags.None,
                                  toWrite, socket);
            }
            finally
            {
                if (toLockOnIsTaken)
                    System.Threading.Monitor.Exit(toLockOn);
            }
        }

        private void OnWriteCB(IAsyncResult ar)
        {
            try
            {
                // Retrieve the socket from the state object.
                Socket socket1 = (Socket)ar.AsyncState;

                // Complete sending the data to the remote device.
                int bytesSent = socket1.EndSend(ar);
                logger.Trace(bytesSent + " bytes sent");

            }
            catch (SocketException ex)
            {
                // Only a reset connection is closed; other socket errors are logged and the socket
                // stays as it is.
                if (ex.SocketErrorCode == SocketError.ConnectionReset)
                    CloseConnection();
                logger.Debug("Port: " + ex.Message + " - socket error");
            }

            catch (System.Exception e)
            {
                logger.Fatal(e);
            }            
            
        }


        public void StartReceive()
        {
            try
            {
                // Each connection gets a fresh framing state, and the size of its Buffer sets how
                // much one receive can read.
                BufferedWriter state = new BufferedWriter();
                state.Context = socket;
                AsyncCallback receiveCallback = new AsyncCallback(OnReceived);
                socket.BeginReceive(state.Buffer, 0, state.Buffer.Length, SocketFlags.None,
                    receiveCallback, state);

            }
            catch (SocketException ex)
            {
                if (ex.SocketErrorCode == SocketError.ConnectionReset)
                    CloseConnection();
                logger.Debug("Port: " + ex.Message + " - socket error");
            }

            catch (System.Exception e)
            {
                logger.Fatal(e);
            }  

        }

        /// <summary>
        /// A single chunk may hold part of a prefix, several whole frames or part of a payload. For
        /// example, 10 bytes whose first 4 encode length 3 are handled as follows: the prefix is
        /// taken and the 3-byte payload is parsed (index 7), then the last 3 bytes start a new
        /// prefix. Because 3 is less than 4, the receive is re-armed, and the next chunk supplies
        /// the missing prefix byte.
        /// </summary>
        public void OnReceived(IAsyncResult ar)
        {
            try
            {
                // Retrieve the state object and the handler socket
                // from the asynchronous state object.
                BufferedWriter state = (BufferedWriter)ar.AsyncState;

                Socket handler = (Socket)state.Context;

                SocketError error;

                int bytesRead = handler.EndReceive(ar, out error);

                // Any error reported by EndReceive ends the connection.
                if (error != SocketError.Success)
                {
                    logger.Debug("Socket Exception" + error.ToString());
                    CloseConnection();
                    return;
                }


                // Zero bytes means the peer closed its side gracefully.
                if (bytesRead <= 0)
                {
                    logger.Debug("Socket Exception" + error.ToString());
                    CloseConnection();
                    return;
                }


                // index is the offset of the next unconsumed byte in Buffer, and bytesRead is how
                // many unconsumed bytes remain.
                int index = 0;
                while (bytesRead > 0)
                {
                    int moreToRead = 0;
                    if (state.IsReady == false)
                    {
                        // Part of the prefix came in an earlier chunk, so only enough bytes are
                        // taken to make 4.
                        if (state.Stream.Length > 0)
                        {
                            moreToRead = Math.Min(4 - (int)state.Stream.Length, bytesRead);
                            state.Stream.Write(state.Buffer, index, moreToRead);
                            bytesRead = bytesRead - moreToRead;
                            index = index + moreToRead;
                        }
                        else
                        {
                            if (bytesRead >= 4)
                            {
                                state.Stream.Write(state.Buffer, index, 4);
                                bytesRead = bytesRead - 4;
                                index = index + 4;
                            }
                            else
                            {
                                state.Stream.Write(state.Buffer, index, bytesRead);
                                index += bytesRead;
                                bytesRead = 0;
                            }
                        }

                        if (state.Stream.Length == 4)
                        {
                            // BitConverter decodes the prefix in the machine's byte order, and the
                            // stream is then emptied so it can hold the payload.
                            state.MessageLength = BitConverter.ToInt32(state.Stream.GetBuffer(), 0);
                            // A negative length cannot be framed, so the connection is closed.
                            if (state.MessageLength < 0)
                            {
                                logger.Debug("Invalid message length " + state.MessageLength);
                                CloseConnection();
                                return;
                            }
                            state.IsReady = true;

                            state.Stream.Position = 0;
                            state.Stream.SetLength(0);
                        }
                        else
                        {
                            // The prefix is still incomplete, so one more receive is armed and the
                            // loop stops. Each path arms at most one receive, so only one is
                            // pending at a time.
                            handler.BeginReceive(state.Buffer, 0, state.Buffer.Length, SocketFlags.None,
                                new AsyncCallback(OnReceived), state);
                            break;
                        }
                    }

                    // The rest of the payload is in this chunk. A length of 0 gives an empty array
                    // to the parser.
                    if (state.Stream.Length + bytesRead >= state.MessageLength)
                    {
                        moreToRead = state.MessageLength - (int)state.Stream.Length;
                        state.Stream.Write(state.Buffer, index, moreToRead);

                        logger.Trace("All Bytes Received" + state.MessageLength);

                        // Serializes ParseReceivedData calls made on this parser object.
                        lock (parser)
                        {
                            parser.ParseReceivedData(state.Stream.ToArray());
                        }
                        index += moreToRead;
                        bytesRead = bytesRead - moreToRead;
                        state.Stream.Position = 0;
                        state.Stream.SetLength(0);
                        state.IsReady = false;
                        state.MessageLength = 0;
                        // A new receive is armed only when the chunk is fully consumed; otherwise
                        // the loop goes on to the next frame in the same chunk.
                        if (bytesRead == 0)
                        {
                            handler.BeginReceive(state.Buffer, 0, state.Buffer.Length, SocketFlags.None, new AsyncCallback(OnReceived), state);
                        }                        
                    }
                    else
                    {
                        // Only part of the payload has arrived, so it is kept in the stream until
                        // later chunks complete it.
                        state.Stream.Write(state.Buffer, index, bytesRead);
                        handler.BeginReceive(state.Buffer, 0, state.Buffer.Length, SocketFlags.None,
                                new AsyncCallback(OnReceived), state);
                        bytesRead = 0;
                    }
                }                
            }

            catch (SocketException ex)
            {
                // Only a reset connection is closed here; other receive errors are logged and no
                // new receive is armed.
                if (ex.SocketErrorCode == SocketError.ConnectionReset)
                    CloseConnection();

                logger.Debug("Port: " + ex.Message + " - receive failed");
            }

            catch (System.Exception e)
            {
                logger.Fatal(e);
            }            
        }

        /// <summary>
        /// A graceful shutdown that neither sets inRecovery nor raises a status event.
        /// </summary>
        public void Disconnect()
        {
            if (this.socket == null)
                return;

            if (this.socket.Connected == false)
                return;

            if (inRecovery)
                return;

            this.socket.Shutdown(SocketShutdown.Both);
            // Passing true lets the socket be reused after disconnecting.
            this.socket.BeginDisconnect(true, new AsyncCallback(OnDisconnectCB), this.socket);
        }

        private void OnDisconnectCB(IAsyncResult ar)
        {
            try
            {
                Socket client = (Socket)ar.AsyncState;
                client.EndDisconnect(ar);

                if (client.Connected == false)
                    logger.Debug("Client disconnected.");
            }
            catch (SocketException se)
            {
                // If the graceful disconnect fails, the connection is torn down hard instead.
                logger.Error(se.TargetSite + ": " + se.Message);
                CloseConnection();
            }
            catch (System.Exception e)
            {
                logger.Fatal(e);
            }
        }

        /// <summary>
        /// Locks on the socket object itself, not on connectedLockObject, so it does not wait for a
        /// send that is starting. Repeated calls are harmless: after the first, inRecovery or the
        /// null field makes later calls return.
        /// </summary>
        public void CloseConnection()
        {
            // Yes I know, never use locks for multiple sockets.
            // however, in this case we only an instance of the socket at any given time, so there should be no deadlock.
            Socket toLockOn = this.socket;
            if (toLockOn == null)
                return;

            bool toLockOnIsTaken = false;
            try
            {
                System.Threading.Monitor.Enter(toLockOn, ref toLockOnIsTaken);
                // lock is taken
                if (inRecovery)
                    return;

                if (this.socket == null)
                    return;

                // Set before closing so other threads see the connection as down, and the next
                // Connect rebuilds the socket.
                inRecovery = true;

                try
                {
                    if (!(isDisposing))
                    {
                        this.socket.Shutdown(SocketShutdown.Both);
                    }
                }
                catch (System.Exception)
                {
                    // the socket may already be unusable; it is closed below anyway.
                }

                this.socket.Close();
                // After this, IsSocketConnected returns false, and Connect must create a new
                // socket.
                this.socket = null;

                logger.Debug("Client disconnected from server.");

                // Raised while the lock is still held, so handlers run inside it.
                this.NotifyStatus(SecureManagement.ConnectionStatus.DisconnectedByServer);
            }
            finally
            {
                // Only give up the lock if you actually acquired it
                if (toLockOnIsTaken)
                    System.Threading.Monitor.Exit(toLockOn);
            }
        }

    }
}
