/*
 * Carries length-prefixed binary frames over one TCP connection, moving the bytes as Latin-1
 * strings. After ConnecttoBusinessServer, the session, workspace-list and connect-to-workspace
 * calls each send a request and read one reply directly with Receive. Once StartAsyncRcvThread
 * runs, a background loop reads every frame with ReceiveXML and splits header from payload. Query
 * replies go back to SendRequestToAZDBServer through syncMsg and syncRxDone, and message frames go
 * to a consumer through the outOfBandData handshake. A health thread signals sockError when the
 * peer closes. Callers block on ManualResetEvents set by the callbacks, and the shared buffers and
 * events allow one exchange in flight at a time.
 */
using System;
using log4net;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.Text;
using System.Linq;

namespace Bravilio.ixreRio.ABE.Resource.Utilities
    {
    /// <summary>
    /// One instance owns one socket; its fields are shared by the calling thread, the socket
    /// callbacks, the receive thread and the health thread, coordinated through the
    /// ManualResetEvents below.
    /// </summary>
    public class AsynchronousClient
        {
        #region Constants
        /// <summary>
        /// Version pair written into the session negotiation request.
        /// </summary>
        private const UInt32 MajorVersion = 380;
        private const UInt32 MinorVersion = 0;
        /// <summary>
        /// Header length of response frames (job type Job_AZResponse); the first read in ReceiveXML
        /// asks for this plus the length prefix.
        /// </summary>
        private const Int32 RespHdrLen = (11 * sizeof(UInt32) + sizeof(Byte));          // 45
        /// <summary>
        /// Header length of message frames (job type Job_AZMessages); it is shorter than
        /// RespHdrLen, so the first read of such a frame already holds some payload.
        /// </summary>
        private const Int32 MsgHdrLen = (7 * sizeof(UInt32) + 3);                       // 31

        /// <summary>
        /// Fixed TCP port StartClient connects to on the resolved host.
        /// </summary>
        private const Int32 port = 2231;

        #endregion

        #region Private Data
        /// <summary>
        /// Header sequence number, post-incremented by every request this class builds.
        /// </summary>
        private UInt32 SeqNum = 0;
        /// <summary>
        /// Written into the body of each query by SendRequestToAZDBServer, starting at 1 and
        /// incremented after each write.
        /// </summary>
        private UInt32 ServerSeqNum = 1;
        /// <summary>
        /// Counts completed exchanges; read only by debug logging.
        /// </summary>
        private UInt32 pktNum = 0;
        /// <summary>
        /// Retry counter kept for callers; this class only logs it when nonzero.
        /// </summary>
        private Int32 num_of_attempts = 0;

        private Thread rcvThread;
        private Thread socketHealthThread;

        /// <summary>
        /// Set by ConnectCallback whether or not the connect worked, so StartClient returns after a
        /// failed connect too.
        /// </summary>
        private ManualResetEvent connectDone = new ManualResetEvent(false);
        private ManualResetEvent sendDone = new ManualResetEvent(false);
        /// <summary>
        /// Signals that a whole frame was read by Receive or ReceiveXML; each reader resets it
        /// before starting and waits on it afterwards.
        /// </summary>
        private ManualResetEvent receiveDone = new ManualResetEvent(false);
        /// <summary>
        /// Releases SendRequestToAZDBServer once the receive thread has handled the reply to its
        /// query.
        /// </summary>
        private ManualResetEvent syncRxDone = new ManualResetEvent(false);
        /// <summary>
        /// The receive thread sets outOfBandData, then blocks on rcvOutOfBandData until the
        /// consumer calls SetRcvOutOfBandData, so CommandText is not overwritten by the next frame
        /// before it is read.
        /// </summary>
        private ManualResetEvent outOfBandData = new ManualResetEvent(false);
        private ManualResetEvent rcvOutOfBandData = new ManualResetEvent(false);
        /// <summary>
        /// Set by the health thread when the peer has closed or the socket is not connected; stays
        /// set until ResetSocketError.
        /// </summary>
        private ManualResetEvent sockError = new ManualResetEvent(false);
        /// <summary>
        /// True from just before a query is sent until the receive thread hands back its reply or
        /// its failure.
        /// </summary>
        private bool syncMsg = false;

        private Socket client;
        /// <summary>
        /// Payload bytes of the frame being assembled by ReceiveCallbackXML; global_index is the
        /// next write position.
        /// </summary>
        private byte[] global_data;
        private int global_index = 0;
        /// <summary>
        /// Last complete frame from ReceiveXML, split into payload bytes here and header chars in
        /// respHdr; ProcessRespFromAZDBServer joins them again.
        /// </summary>
        private byte[] response_data;
        /// <summary>
        /// Reply body from Receive for the direct request methods; empty when the peer closed or
        /// the callback failed.
        /// </summary>
        private string response = String.Empty;
        private string respHdr = String.Empty;
        /// <summary>
        /// Accumulator for Receive, cleared when each Receive starts and after each exchange.
        /// </summary>
        public StringBuilder globalSb = new StringBuilder();
        /// <summary>
        /// Header chars of the frame being read by ReceiveXML.
        /// </summary>
        public StringBuilder hdr = new StringBuilder();
        public int payloadLen = 0;
        /// <summary>
        /// Code of the last frame processed by the receive thread; SendRequestToAZDBServer returns
        /// it.
        /// </summary>
        public UInt32 errCode = 0;
        private string serviceMethod;
        private string commandText;
        private bool sendEventsToWorkspace;
        private string responseText;
        private bool receivedOnSock;
        // Latin-1 maps each byte to one char and back, so binary fields survive the round trip.
        public System.Text.Encoding enc = Encoding.GetEncoding(28591);

        private string dataServiceCall = null;
        private string serviceName = null;
        #endregion

        #region ResetEvents

        /// <summary>
        /// outOfBandData is manual-reset, so the consumer resets it after each wait or the next
        /// WaitOnOutOfBandData returns at once.
        /// </summary>
        public void ResetOutOfBandData()
            {
            outOfBandData.Reset();
            }

        public void WaitOnOutOfBandData()
            {
            outOfBandData.WaitOne();
            }

        /// <summary>
        /// Lets the receive thread move on to the next frame once the consumer has taken the
        /// current message.
        /// </summary>
        public void SetRcvOutOfBandData()
            {
            rcvOutOfBandData.Set();
            }

        public void ResetSocketError()
            {
            sockError.Reset();
            }

        public void WaitOnSocketError()
            {
            sockError.WaitOne();
            }

        public void SetSocketError()
            {
            sockError.Set();
            }
        #endregion

        #region attempts to try in an event socket gets hung
        public void UpdateNumOfAttempts()
            {
            num_of_attempts++;
            }

        public void ClearNumOfAttempts()
            {
            num_of_attempts = 0;
            }

        public int GetNumOfAttempts()
            {
            return num_of_attempts;
            }
        #endregion
        #region logging
        private static readonly ILog logger = LogManager.GetLogger(typeof(AsynchronousClient));
        #endregion

        #region Properties

        public string DataServiceCall
            {
            get { return dataServiceCall; }
            set { dataServiceCall = value; }
            }

        public string ServiceName
            {
            get { return serviceName; }
            set { serviceName = value; }
            }


        public string ServiceMethod
            {
            get { return serviceMethod; }
            set { serviceMethod = value; }
            }


        /// <summary>
        /// Filled from message frames and from query replies by ProcessResponseFromAZDBServer.
        /// </summary>
        public string CommandText
            {
            get { return commandText; }
            set { commandText = value; }
            }


        public bool SendEventsToWorkspace
            {
            get { return sendEventsToWorkspace; }
            set { sendEventsToWorkspace = value; }
            }


        /// <summary>
        /// Set from the ConnectToWorkspace reply or a query reply, and set to null when a query
        /// fails.
        /// </summary>
        public string ResponseText
            {
            get { return responseText; }
            set { responseText = value; }
            }


        public bool ReceivedOnSock
            {
            get { return receivedOnSock; }
            set { receivedOnSock = value; }
            }

        #endregion

        #region Methods
        /// <summary>
        /// Resolves the name, connects to the first IPv4 address on port, and blocks until
        /// ConnectCallback signals.
        /// </summary>
        private void StartClient(String ServerName)
            {
            // Connect to a remote device.
            try
                {
                // Establish the remote endpoint for the socket.
                IPHostEntry ipHostInfo = Dns.GetHostEntry(ServerName);
                IPAddress ipAddress = null;
                // The first IPv4 entry in the DNS list wins; other address families are passed
                // over.
                foreach (var ip in ipHostInfo.AddressList)
                    {
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                        {
                        ipAddress = ip;
                        break;
                        }
                    }
                IPEndPoint remoteEP = new IPEndPoint(ipAddress, port);

                // Create a TCP/IP socket.
                client = new Socket(ipAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                // Blocking mode makes the peek in CheckSocketHealth wait for data instead of
                // failing.
                client.Blocking = true;
                // Connect to the remote endpoint.
                client.BeginConnect(remoteEP,
                    new AsyncCallback(ConnectCallback), client);
                connectDone.WaitOne();

                }
            catch (Exception e)
                {
                Console.WriteLine(e.ToString());
                throw;
                }
            }

        /// <summary>
        /// Callback routine in response to invoking BeginConnect.
        /// </summary>
        private void ConnectCallback(IAsyncResult ar)
            {
            try
                {
                // Retrieve the socket from the state object.
                Socket client = (Socket)ar.AsyncState;

                // Complete the connection.
                client.EndConnect(ar);

                Console.WriteLine("Socket connected to {0}", client.RemoteEndPoint.ToString());
                logger.Debug("Socket connected to " + client.RemoteEndPoint.ToString());
                // Signal that the connection has been made.
                connectDone.Set();
                }
            catch (Exception e)
                {
                Console.WriteLine(e.ToString());
                // Set on failure too, so StartClient does not wait forever; the socket stays
                // unconnected and later use of it fails.
                connectDone.Set();
                }
            }

        /// <summary>
        /// Starts reading one frame for the direct request methods: it clears globalSb and asks for
        /// just the length prefix, leaving ReceiveCallback to read the rest.
        /// </summary>
        private void Receive(Socket clientSock, bool readPktLen)
            {
            try
                {
                // Create the state object.
                StateObject state = new StateObject();
                state.workSocket = clientSock;
                Array.Clear(state.buffer, 0, StateObject.BufferSize);

                globalSb.Clear();

                // pktLen 0 tells ReceiveCallback that the coming chunk starts with the length
                // prefix.
                state.pktLen = 0;
                // Begin receiving the data from the remote device.
                clientSock.BeginReceive(state.buffer, 0, StateObject.SizeOfDataLen, 0,
                    new AsyncCallback(ReceiveCallback), state);
                }
            catch (Exception e)
                {
                Console.WriteLine(e.ToString());
                throw;
                }
            }

        /// <summary>
        /// Reads the UInt32 prefix (in BitConverter's machine byte order) into pktLen. It then
        /// appends each later chunk to globalSb as Latin-1 chars, never past pktLen chars, and
        /// re-arms itself until the whole body is held.
        /// </summary>
        private void ReceiveCallback(IAsyncResult ar)
            {
            try
                {
                // Retrieve the state object and the client socket 
                // from the asynchronous state object.
                StateObject state = (StateObject)ar.AsyncState;
                Socket clientSock = state.workSocket;
                int bytesRead = clientSock.EndReceive(ar);
                long bytesToRead = 0;
                if (bytesRead > 0)
                    {
                    if (state.pktLen == 0)
                        {
                        state.pktLen = (BitConverter.ToUInt32(state.buffer, 0));
                        // The first request asks only for the prefix, so body bytes are appended
                        // here only if more came with it.
                        if (bytesRead > StateObject.SizeOfDataLen && globalSb.Length < state.pktLen)
                            globalSb.Append(enc.GetString(state.buffer, StateObject.SizeOfDataLen, bytesRead - StateObject.SizeOfDataLen));
                        }
                    else
                        {
                        if (globalSb.Length < state.pktLen)
                            {
                            if (globalSb.Length + bytesRead <= state.pktLen)
                                {
                                globalSb.Append(enc.GetString(state.buffer, 0, bytesRead));
                                }
                            else
                                {
                                // A chunk longer than what is left is cut: with pktLen 100 and 90
                                // chars held, a 15-byte chunk adds only 10.
                                UInt32 len = state.pktLen - (UInt32)globalSb.Length;
                                globalSb.Append(enc.GetString(state.buffer, 0, (int)len));

                                }
                            }
                        }
                    }
                else
                    {
                    // The server closed the connection: nothing more comes, so the caller gets an
                    // empty response, and a further receive on the closed socket fails.
                    response = String.Empty;
                    clientSock.Close();
                    receiveDone.Set();
                    return;
                    }


                if (globalSb.Length < state.pktLen)
                    {
                    // Continue reading if we didn't receive it all
                    bytesToRead = (state.pktLen - globalSb.Length);
                    Array.Clear(state.buffer, 0, StateObject.BufferSize);
                    // Each re-read asks for at most the remainder: with pktLen 100 and 40 chars
                    // held it asks for 60, or for a whole buffer when the rest exceeds BufferSize.
                    if (bytesToRead <= StateObject.BufferSize)
                        {
                        clientSock.BeginReceive(state.buffer, 0, (int)bytesToRead, 0,
                                    new AsyncCallback(ReceiveCallback), state);
                        }
                    else
                        {
                        clientSock.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0,
                        new AsyncCallback(ReceiveCallback), state);
                        }
                    }
                else
                    {
                    // response then carries the body without the prefix.
                    if (globalSb.Length >= 1)
                        {
                        // All the data has been read from the server.
                        response = String.Empty;
                        response = globalSb.ToString();
                        logger.Debug("data len :" + state.pktLen + " length of Response :" + response.Length + " total received :" + globalSb.Length + " in pkt :" + pktNum);
                        //  globalSb contains all buffer to be processed.
                        // Signal that all bytes have been received.
                        receiveDone.Set();
                        }
                    }
                }
            catch (Exception e)
                {
                // On failure the waiter is released with an empty response rather than left
                // blocked.
                Console.WriteLine(e.ToString());
                response = String.Empty;
                receiveDone.Set();
                }
            }

        /// <summary>
        /// Starts reading one frame for the receive thread; asking for the prefix plus RespHdrLen
        /// bytes covers either header type, so ReceiveCallbackXML can split the header off the
        /// first chunk.
        /// </summary>
        private void ReceiveXML(Socket clientSock, bool readPktLen)
            {
            try
                {
                // Create the state object.
                StateObject state = new StateObject();
                state.workSocket = clientSock;
                Array.Clear(state.buffer, 0, StateObject.BufferSize);

                globalSb.Clear();
                hdr.Clear();

                state.pktLen = 0;
                state.lastbytesread = 0;
                // Begin receiving the data from the remote device.
                clientSock.BeginReceive(state.buffer, 0, RespHdrLen + StateObject.SizeOfDataLen, 0,
                    new AsyncCallback(ReceiveCallbackXML), state);
                }
            catch (Exception e)
                {
                Console.WriteLine(e.ToString());
                }
            }

        /// <summary>
        /// On the first chunk it reads pktLen and the job-type byte after the prefix, keeps the
        /// matching header in hdr, sizes global_data to pktLen minus the header and copies any
        /// payload that came along. Later chunks are copied whole into global_data. Example: a
        /// response frame with pktLen 1045 gives a 45-char hdr, a 1000-byte global_data, no payload
        /// yet and 1000 bytes still to read.
        /// </summary>
        private void ReceiveCallbackXML(IAsyncResult ar)
            {
            try
                {
                int bytesToRead = 0;
                int hdr_len = 0;
                int payload_len = 0;
                UInt64 actual_data_len;
                
                // Retrieve the state object and the client socket 
                // from the asynchronous state object.
                StateObject state = (StateObject)ar.AsyncState;
                Socket clientSock = state.workSocket;
                int bytesRead = clientSock.EndReceive(ar);

                if (bytesRead > 0)
                    {
                    if (state.pktLen == 0)
                        {
                        global_index = 0;
                        state.pktLen = (BitConverter.ToUInt32(state.buffer, 0));

                        // The first chunk is used only if it holds the prefix and a full response
                        // header and does not run past the frame.
                        if (bytesRead >= (RespHdrLen + StateObject.SizeOfDataLen) && (UInt32)bytesRead <= state.pktLen + StateObject.SizeOfDataLen)
                            {
                            // Header length follows the job type: a message frame with pktLen 131
                            // keeps 31 header chars, and the 14 bytes after them in this read are
                            // payload.
                            if (state.buffer[StateObject.SizeOfDataLen] == (byte)OhMessageHeader.JobType.Job_AZMessages)
                                {
                                hdr.Append(enc.GetString(state.buffer, StateObject.SizeOfDataLen, MsgHdrLen));
                                hdr_len = MsgHdrLen;
                                payload_len = bytesRead - (hdr_len + StateObject.SizeOfDataLen);
                                }
                            else if (state.buffer[StateObject.SizeOfDataLen] == (byte)OhMessageHeader.JobType.Job_AZResponse)
                                {
                                hdr.Append(enc.GetString(state.buffer, StateObject.SizeOfDataLen, RespHdrLen));
                                hdr_len = RespHdrLen;
                                payload_len = bytesRead - (hdr_len + StateObject.SizeOfDataLen);
                                }
                            else
                                {
                                // Any other job type leaves hdr empty, so later chunks are not
                                // copied and the frame ends with an empty respHdr, which the
                                // receive thread skips.
                                bytesToRead = (int)(state.pktLen + StateObject.SizeOfDataLen) - bytesRead;
                                }


                            //Remove 0x08 
                            actual_data_len = state.pktLen - (UInt64)hdr.Length;
                            // global_index was just zeroed, so this allocates a fresh buffer for
                            // each frame.
                            if (global_index == 0)
                                {
                                global_data = new byte[actual_data_len];
                                Array.Clear(global_data, 0, (int)actual_data_len);
                                }
                            // In the message example this copies 14 bytes from just after the
                            // header into global_data[0] and moves global_index to 14.
                            if ((payload_len > 0) && (global_index + hdr.Length <= state.pktLen - payload_len))
                                {
                                Array.ConstrainedCopy(state.buffer, StateObject.SizeOfDataLen + hdr.Length, global_data, global_index, payload_len);

                                global_index = global_index + payload_len;
                                }

                            // Counted over the whole frame including the prefix: for the 131-byte
                            // message frame read as prefix plus 45 bytes, 86 remain.
                            bytesToRead = (int)(state.pktLen + StateObject.SizeOfDataLen) - bytesRead;
                            }
                        }
                    else
                        {
                        // A later chunk is appended only while it fits and a header was found; the
                        // rest is then recomputed, e.g. 1000 payload bytes wanted and 600 held
                        // gives 400 next.
                        if ((bytesRead + global_index + hdr.Length <= state.pktLen) && (hdr.Length != 0))
                            {
                            Array.ConstrainedCopy(state.buffer, 0, global_data, global_index, bytesRead);
                            global_index = global_index + bytesRead;
                            if (((UInt32)(global_index + hdr.Length) < state.pktLen))
                                {
                                bytesToRead = (int)(state.pktLen - global_index - hdr.Length);
                                }
                            }
                        }

                    if (bytesToRead > 0)
                        {
                        // Continue reading if we didn't receive it all
                        Array.Clear(state.buffer, 0, StateObject.BufferSize);

                        // Each re-read is capped at BufferSize, so a larger remainder takes
                        // several callbacks.
                        if (bytesToRead <= StateObject.BufferSize)
                            {
                            clientSock.BeginReceive(state.buffer, 0, bytesToRead, 0,
                                        new AsyncCallback(ReceiveCallbackXML), state);
                            }
                        else
                            {
                            clientSock.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0,
                            new AsyncCallback(ReceiveCallbackXML), state);
                            }
                        }
                    else
                        {
                        // Since global_data is sized as pktLen minus the header, the first test
                        // holds once nothing more is wanted; the header and a copy of the payload
                        // are then published and the receive thread is released.
                        if ((global_data.Length + hdr.Length == state.pktLen) || (global_data.Length + hdr.Length == state.pktLen + 1))
                            {
                            response_data = new byte[global_data.Length];
                            Array.Clear(response_data, 0, global_data.Length);
                            respHdr = String.Empty;
                            global_data.CopyTo(response_data, 0);
                            respHdr = hdr.ToString();
                            logger.Debug("data len :" + state.pktLen + " length of Response :" + response_data.Length + " total received :" + (hdr.Length + global_data.Length) + " in pkt :" + pktNum);

                            receiveDone.Set();
                            }
                        }
                    }
                }
            catch (Exception e)
                {
                Console.WriteLine(e.ToString());
                }
            }

        /// <summary>
        /// Copies the frame into an array and starts the send; callers reset sendDone before and
        /// wait on it after, and SendCallback sets it on success or failure.
        /// </summary>
        private void Send(Socket clientSock, List<byte> data)
            {
            var bytes = new byte[data.Count()];
            data.CopyTo(bytes);
            // Begin sending the data to the remote device.
            clientSock.BeginSend(bytes, 0, bytes.Length, 0,
                new AsyncCallback(SendCallback), clientSock);
            }
        private void SendCallback(IAsyncResult ar)
            {
            try
                {
                // Retrieve the socket from the state object.
                Socket client = (Socket)ar.AsyncState;

                // Complete sending the data to the remote device.
                int bytesSent = client.EndSend(ar);
                Console.WriteLine("Sent {0} bytes to server.", bytesSent);

                logger.Debug("Bytes sent to server: " + bytesSent);
                // Signal that all bytes have been sent.
                sendDone.Set();
                }
            catch (Exception e)
                {
                Console.WriteLine(e.ToString());
                sendDone.Set();
                }
            }

        /// <summary>
        /// Blocks until the connect attempt ends; every request needs this first.
        /// </summary>
        public void ConnecttoBusinessServer(String ServerName)
            {
            Console.WriteLine("trying to connect to the broker: {0}", ServerName);
            logger.Debug("trying to connect to the broker: " + ServerName);
            StartClient(ServerName);
            }

        /// <summary>
        /// After this, the direct request methods, which read with Receive, would contend with this
        /// loop for the socket and for receiveDone.
        /// </summary>
        public void StartAsyncRcvThread()
            {
            Console.WriteLine("Starting the async rcv thread");
            logger.Debug("Starting the async rcv thread");
            rcvThread = new Thread(ReceiveTcpPackets);
            rcvThread.Start();
            }

        /// <summary>
        /// Runs until its thread is aborted, reading a frame, decoding it and routing it to the
        /// waiting query sender or to the out-of-band consumer. unsafe lets it pass the address of
        /// waitOnJobType.
        /// </summary>
        public unsafe void ReceiveTcpPackets()
            {
            bool loop = true;
            unsafe
                {
                while (loop)
                    {
                    try
                        {
                        receiveDone.Reset();
                        ReceiveXML(client, false);
                        receiveDone.WaitOne();
                        // Frames with no header, such as those of an unknown job type, are
                        // skipped.
                        if (respHdr.Length == 0)
                            {
                            Thread.Sleep(10);
                            continue;
                            }
                        OhMessageHeader.JobType waitOnJobType;
                        // The job type written back picks the route: Job_AZSendQuery for a query
                        // reply, Job_AZMessages for a server message.
                        errCode = ProcessRespFromAZDBServer(&waitOnJobType);

                        if (errCode == 0)
                            {
                            if (syncMsg == true)
                                {
                                // The reply to the pending query: state is cleared and
                                // SendRequestToAZDBServer wakes and returns errCode.
                                if (waitOnJobType == OhMessageHeader.JobType.Job_AZSendQuery)
                                    {
                                    globalSb.Clear();
                                    pktNum++;
                                    syncMsg = false;
                                    syncRxDone.Set();


                                    }
                                else if (waitOnJobType == OhMessageHeader.JobType.Job_AZMessages)
                                    {
                                    // A message frame that arrives while a query waits is not
                                    // passed to the out-of-band consumer; the loop keeps waiting
                                    // for the reply.
                                    continue;
                                    }
                                }
                            else
                                {
                                if ((errCode == 0) && waitOnJobType == OhMessageHeader.JobType.Job_AZMessages)
                                    {
                                    // rcvOutOfBandData is reset before outOfBandData is set, so
                                    // only an acknowledgement for this message releases the wait.
                                    rcvOutOfBandData.Reset();
                                    outOfBandData.Set();
                                    rcvOutOfBandData.WaitOne();
                                    }

                                }

                            logger.Debug("Received with no error job type:" + waitOnJobType + " and msg type :" + syncMsg);
                            Thread.Sleep(10);
                            }
                        else if (syncMsg == true && waitOnJobType != OhMessageHeader.JobType.Job_AZMessages)
                            {
                            // The query failed: its sender gets the error code and no reply text.
                            ResponseText = null;
                            syncMsg = false;
                            syncRxDone.Set();
                            }

                        }
                    catch (Exception e)
                        {
                        // Exceptions are logged and the loop reads the next frame.
                        logger.Debug("Exception processing async messages from AZDBServer. " + e);
                        }
                    }
                }

            }
        #endregion

        #region Networks Health Check
        public void StartAsyncCheckSocketHealthThread()
            {
            logger.Debug("Starting the socket health thread");
            socketHealthThread = new Thread(CheckSocketHealth);
            socketHealthThread.Start();
            }

        /// <summary>
        /// Checks that the socket is writable and error-free, then peeks one byte. A zero-byte peek
        /// means the peer closed, so it sets sockError and sleeps 30 seconds, as it also does when
        /// the socket is not connected. After a peek that returns data it sleeps 3 seconds.
        /// </summary>
        public void CheckSocketHealth()
            {
            bool loop = true;
            while (loop)
                {
                try
                    {
                    if (client.Connected)
                        {
                        if (client.Poll(0, SelectMode.SelectWrite) && !client.Poll(0, SelectMode.SelectError))
                            {
                            byte[] peekBuffer = new byte[1];
                            // The socket is blocking, so this waits for a byte or the close;
                            // SocketFlags.Peek leaves the data for ReceiveXML.
                            if (client.Receive(peekBuffer, SocketFlags.Peek) == 0)
                                {
                                SetSocketError();
                                Thread.Sleep(30 * 1000);
                                continue;
                                }
                            else
                                {
                                Thread.Sleep(3 * 1000);
                                continue;
                                }
                            }
                        }
                    else
                        {
                        SetSocketError();
                        Thread.Sleep(30 * 1000);
                        continue;
                        }
                    }
                catch (Exception e)
                    {
                    logger.Debug("Exception processing error on socket " + e);
                    }
                }
            }
        #endregion

        #region Core Asynchronous classes
        /// <summary>
        /// Closes the socket and aborts whichever background threads were started.
        /// </summary>
        public void Disconnect()
            {
            client.Shutdown(SocketShutdown.Both);
            client.Close();
            if (rcvThread != null)
                rcvThread.Abort();
            if (socketHealthThread != null)
                socketHealthThread.Abort();
            }

        /// <summary>
        /// Sends a list-workspace request for Username and reads the reply with Receive, so it must
        /// run while the receive thread is not reading. Returns null if the reply is empty or not a
        /// matching response.
        /// </summary>
        public Array ListWorkspacesByUser(String Username)
            {
            Array wsList = null;

            Serializer ser = new Serializer();
            OhMessageHeader header = new OhMessageHeader();
            header.jobType = OhMessageHeader.JobType.Job_AZBrkReq_ListWorkspace;
            header.seqNum = SeqNum++;

            ser.pushback(header);
            ser.Write(Username);
            Int32 totalLen = ser.GetBuffer().Count();

            ser.AppendLen(totalLen);
            sendDone.Reset();
            Send(client, ser.GetBuffer());
            sendDone.WaitOne();

            UInt32 size;
            UInt32 offset = 0;
            UInt32 actLen;
            receiveDone.Reset();
            Receive(client, false);
            receiveDone.WaitOne();
            actLen = (UInt32)response.Length;
            // Latin-1 turns each char back into the byte it came from, so data_response holds the
            // body as received.
            byte[] data_response = enc.GetBytes(response);
            offset = 0;
            // size is the whole length, so the loop runs once for a non-empty reply and not at all
            // for an empty one; e.g. 120 chars give one pass at offset 0.
            while (offset < actLen)
                {
                size = actLen;
                var data_mesg = new Byte[size];

                Array.ConstrainedCopy(data_response, (int)offset, data_mesg, 0, (int)size);
                wsList = ProcessResponseForListWorkspace(data_mesg, size);
                offset += size;
                }

            globalSb.Clear();
            pktNum++;

            return wsList;
            }

        /// <summary>
        /// Peeks the job type at data[0]. For a Job_AZResponse it reads two UInt32 fields and a
        /// job-type byte, and returns the array only when that byte is Job_AZBrkReq_ListWorkspace,
        /// else null. data must hold at least one byte.
        /// </summary>
        public unsafe Array ProcessResponseForListWorkspace(Byte[] data, uint data_len)
            {
            Array ws = null;
            Byte first = data[0];

            Deserializer deser = new Deserializer();
            OhMessageHeader.JobType jobtype = Deserializer.PeekJobType(&first, data_len);
            if (jobtype == OhMessageHeader.JobType.Job_AZResponse)
                {
                deser.Init(data, data_len);
                UInt32 headerLength;
                deser.Read(&headerLength);
                UInt32 seq_number;
                deser.Read(&seq_number);
                OhMessageHeader.JobType jType;
                deser.Read((byte*)&jType);
                if (jType == OhMessageHeader.JobType.Job_AZBrkReq_ListWorkspace)
                    {
                    ws = deser.Read();

                    }
                }
            return ws;
            }

        /// <summary>
        /// Unlike Disconnect, leaves the receive and health threads running.
        /// </summary>
        public void Close()
            {
            //This should come in handy for soft disconnect of the client without 
            // disturbing the connection object. The need might come later.
            client.Shutdown(SocketShutdown.Both);
            client.Close();

            }

        /// <summary>
        /// Sends the version pair and returns the string from the reply, or null if the reply is
        /// empty or of another type; it reads with Receive, so it belongs before the receive thread
        /// starts.
        /// </summary>
        public String NegotiationSessionWithBroker()
            {
            Serializer ser = new Serializer();
            OhMessageHeader header = new OhMessageHeader();
            header.jobType = OhMessageHeader.JobType.Job_AZBrkReq_NegotiateSession;
            header.seqNum = SeqNum++;
            ser.pushback(header);

            ser.Write(MajorVersion);
            ser.Write(MinorVersion);
            Int32 totalLen = ser.GetBuffer().Count();
            ser.AppendLen(totalLen);
            sendDone.Reset();
            Send(client, ser.GetBuffer());
            sendDone.WaitOne();

            UInt32 size;
            UInt32 offset = 0;
            UInt32 actLen;
            response = String.Empty;
            receiveDone.Reset();
            Receive(client, false);
            receiveDone.WaitOne();

            actLen = (UInt32)response.Length;
            byte[] data_response = enc.GetBytes(response);
            String userToken = null;
            offset = 0;
            while (offset < actLen)
                {
                size = actLen;
                var data_mesg = new Byte[size];

                Array.ConstrainedCopy(data_response, (int)offset, data_mesg, 0, (int)size);
                userToken = ProcessResponseForUserToken(data_mesg, size);
                offset += size;
                }

            globalSb.Clear();
            pktNum++;

            return userToken;
            }

        public unsafe String ProcessResponseForUserToken(Byte[] data, uint data_len)
            {
            String userToken = null;
            String tokenText = null;
            Byte first = data[0];
            Deserializer deser = new Deserializer();
            UInt32 firstValue, secondValue;
            OhMessageHeader.JobType jobType = Deserializer.PeekJobType(&first, data_len);
            if (jobType == OhMessageHeader.JobType.Job_AZResponse)
                {
                deser.Init(data, data_len);
                UInt32 headerLength;
                deser.Read(&headerLength);
                UInt32 seq_number;
                deser.Read(&seq_number);
                OhMessageHeader.JobType status;
                deser.Read((byte*)&status);
                if (status == OhMessageHeader.JobType.Job_AZBrkReq_NegotiateSession)
                    {
                    // These two values are read only to reach the string that follows them.
                    deser.Read(&firstValue);
                    deser.Read(&secondValue);
                    userToken = deser.Read(tokenText);
                    }
                }
            return userToken;
            }

        /// <summary>
        /// Sends the five strings and returns 0 or the code from the reply, or 1 for a reply of the
        /// wrong type; ResponseText gets the reply text.
        /// </summary>
        public uint ConnectToWorkspace(String application, String userName, String sEncryptPassword, String bsName, String moniker)
            {
            uint errCode = 0;

            Serializer ser = new Serializer();
            OhMessageHeader header = new OhMessageHeader();
            header.jobType = OhMessageHeader.JobType.Job_AZBrkReq_ConnectToWorkspace;
            header.seqNum = SeqNum++;
            ser.pushback(header);

            // Wire order is userName, application, password, bsName, moniker, which differs from
            // the parameter order.
            ser.WriteAZWString(userName);
            ser.WriteAZWString(application);
            ser.WriteAZWString(sEncryptPassword);
            ser.WriteAZWString(bsName);
            ser.WriteAZWString(moniker);
            int totalLen = ser.GetBuffer().Count();
            ser.AppendLen(totalLen);
            sendDone.Reset();
            Send(client, ser.GetBuffer());
            sendDone.WaitOne();

            UInt32 size;
            UInt32 offset = 0;
            UInt32 actLen;
            response = String.Empty;

            // Empty responses are read past, so this ends only with a non-empty reply or an
            // exception from Receive.
            do
                {
                receiveDone.Reset();
                Receive(client, false);
                receiveDone.WaitOne();
                }
            while (response.Length == 0);

            actLen = (UInt32)response.Length;

            byte[] data_response = enc.GetBytes(response);
            offset = 0;

            while (offset < actLen)
                {
                size = actLen;
                var data_mesg = new Byte[size];

                Array.ConstrainedCopy(data_response, (int)offset, data_mesg, 0, (int)size);
                errCode = ProcessResponseForConnectToWorkspace(data_mesg, size);

                offset += size;
                }

            globalSb.Clear();
            pktNum++;

            return errCode;
            }

        public unsafe uint ProcessResponseForConnectToWorkspace(Byte[] data, uint data_len)
            {
            string responseText = null;
            Byte first = data[0];
            Deserializer deser = new Deserializer();
            UInt32 headerLength;
            // Starting at 1 makes a reply that is not a Job_AZResponse return 1. Otherwise the
            // reply's second UInt32 is returned when the following byte is
            // Job_AZBrkReq_ConnectToWorkspace, and 1 when it is not.
            UInt32 Error=1;
            Byte status=0;
            OhMessageHeader.JobType jobType = Deserializer.PeekJobType(&first, data_len);
            if (jobType == OhMessageHeader.JobType.Job_AZResponse)
                {
                deser.Init(data, data_len);
                deser.Read(&headerLength);
                deser.Read(&Error);
                deser.Read(&status);
                if(status ==(Byte) OhMessageHeader.JobType.Job_AZBrkReq_ConnectToWorkspace)
                { 
                ResponseText = deser.Read(responseText);
                }
                else
                {
                Error = 1;
                return Error;
                }
                }
            
            return Error;
            }

        /// <summary>
        /// Sends a query and blocks until the receive thread handles its reply, then returns the
        /// errCode field that thread set; StartAsyncRcvThread must be running, or nothing ends the
        /// wait.
        /// </summary>
        public uint SendRequestToAZDBServer(String ServiceName, String ServiceMethod, String CommandText, bool cmdFlag)
        {
            Serializer ser = new Serializer();
            OhMessageHeader header = new OhMessageHeader();
            header.jobType = OhMessageHeader.JobType.Job_AZSendQuery;
            header.seqNum = SeqNum++;
            ser.pushback(header);
            // The body is ServerSeqNum followed by the three strings.
            ser.Write(ServerSeqNum);
            ServerSeqNum++;
            ser.WriteAZWString(ServiceName);
            ser.WriteAZWString(ServiceMethod);
            ser.WriteAZWString(CommandText);
            int totalLen = ser.GetBuffer().Count();
            ser.AppendLen(totalLen);

            // syncMsg and syncRxDone are prepared before the send, so a reply that comes back at
            // once is still routed to this call.
            syncMsg = true;
            syncRxDone.Reset();
            sendDone.Reset();
            Send(client, ser.GetBuffer());
            sendDone.WaitOne();

            syncRxDone.WaitOne();

            if (num_of_attempts != 0)
                {
                logger.Debug("invalid response try again " + num_of_attempts);
                }

            return errCode;
        }
        //Strings are stored as unicode but here we are interested in ascii,
        //so a predefined function does this conversion.
        public unsafe uint ProcessRespFromAZDBServer(OhMessageHeader.JobType *jobType)
            {
            // Rebuilds a full message by putting the header bytes (respHdr back through Latin-1)
            // before the payload and decoding it. The code is returned and stored in errCode, and
            // the job type goes to *jobType. A frame with no payload returns 1 without setting
            // either.
            OhMessageHeader.JobType waitOnJobType = OhMessageHeader.JobType.Job_AZSendQuery;
            UInt32 actLen = 0;
            UInt32 offset = 0;
            UInt32 errCode = 0;
            UInt32 pkt_Len = (UInt32)response_data.Length;
            UInt32 hdr_Len = (UInt32)respHdr.Length;
            byte[] data_response = enc.GetBytes(respHdr);

            if (pkt_Len != 0)
                {
                logger.Debug("len of Resp :" + pkt_Len + " in pkt :" + pktNum + " actual :" + response_data.Length);
                }
            else if (hdr_Len == 0)
                {
                errCode = 1;
                return errCode;
                }
            else
                {
                errCode = 1;
                return errCode;
                }

            UInt32 size;
            offset = 0;
            // Runs once: a 45-char header and 1000 payload bytes make one 1045-byte buffer with
            // the header at 0 and the payload from 45.
            while (offset < (pkt_Len + hdr_Len))
                {
                actLen = pkt_Len + hdr_Len;
                var data_mesg = new Byte[actLen];
                Array.ConstrainedCopy(data_response, (int)offset, data_mesg, 0, (int)hdr_Len);
                Array.ConstrainedCopy(response_data, (int)offset, data_mesg, (int)hdr_Len, (int)pkt_Len);
                errCode = ProcessResponseFromAZDBServer(data_mesg, actLen, &waitOnJobType);
                offset += actLen;
                }

            *jobType = waitOnJobType;
            this.errCode = errCode;
            return errCode;
            }

        /// <summary>
        /// Decodes a full message and reports its job type through jType. A message frame sets
        /// CommandText and returns its second UInt32. A response whose job-type byte is
        /// Job_AZSendQuery sets ResponseText and CommandText, returns 0 and reports
        /// Job_AZSendQuery, so ReceiveTcpPackets treats it as the query reply; any other response
        /// returns 1 and stays Job_AZResponse.
        /// </summary>
        public unsafe uint ProcessResponseFromAZDBServer(Byte[] data, uint data_len,
            OhMessageHeader.JobType *jType)
            {
            Byte first = data[0];
            UInt32 headerLength = 0;
            UInt32 errorCode = 0;
            Deserializer deser = new Deserializer();
            OhMessageHeader.JobType jobtype = Deserializer.PeekJobType(&first, data_len);
            *jType = jobtype;
            String cmdText = String.Empty;

            if (jobtype == OhMessageHeader.JobType.Job_AZMessages)
                {
                deser.Init(data, data_len);
                deser.Read(&headerLength);
                deser.Read(&errorCode);
                CommandText = deser.Read(cmdText);
                return errorCode;
                }
            else if (jobtype == OhMessageHeader.JobType.Job_AZResponse)
                {
                deser.Init(data, data_len);
                deser.Read(&headerLength);
                deser.Read(&errorCode);
                OhMessageHeader.JobType status;
                deser.Read((byte*)&status);
                if (status == OhMessageHeader.JobType.Job_AZSendQuery)
                    {
                    ResponseText = deser.ReadAZXML();
                    errorCode = 0;
                    *jType = status;
                    CommandText = deser.ReadAZXML();
                    }
                else
                    {
                    errorCode = 1;
                    }

                }

            return errorCode;
            }
        #endregion
        }
    }
