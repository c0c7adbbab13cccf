/*
 * Runs a client WebSocket over either a plain or an SSL socket client, chosen by the SSL flag.
 * ConnectTo sizes the receive buffers and attaches the pre_negotiated handlers. Once the socket
 * connects, those handlers send an HTTP upgrade request, and on a 101 reply they swap themselves
 * for RX, TX and ConnectionChange. RX appends raw bytes to RXBuffer, and AddDataToSecondBuffer
 * cuts out whole frames, joins fragments through secondaryBuffer, answers pings, raises pongs and
 * hands complete data payloads to listeners. Outgoing data is wrapped by ToWebSocketPacket as
 * masked text frames and sent asynchronously.
 */
using System;
using System.Collections.Generic;
using Crestron.SimplSharp;
using Janus.Utils;

namespace Janus.Comms
{
	/// <summary>
	/// Status and data are reported both through the inherited Raise_ methods and through the
	/// CommsInterface events. onConnectionStatusChanged sees true only after the upgrade succeeds,
	/// and false on loss or on a refused upgrade.
	/// </summary>
	internal class WebSocket : Socket, CommsInterface

	{
        protected static readonly Debug.Debug DBG = new Debug.Debug(typeof(WebSocket).FullName);

        public event ConnectionStatusChangedEventHandler onConnectionStatusChanged;
        public event ReceivedFromNetworkEventHandler onReceivedFromNetwork;

        /// <summary>
        /// Both clients exist from construction, and TcpClient picks one of them on each access.
        /// </summary>
        private TCPSocketClient tcpClient;
        private SSLSocketClient sslClient;
        /// <summary>
        /// Extra header lines are appended to the upgrade request in insertion order.
        /// Dictionary.Add throws on a duplicate key, so each header name can be added once.
        /// </summary>
        private Dictionary<string, string> customUpgradeHeaders;

        /// <summary>
        /// Holds raw bytes received after the upgrade that do not yet form a whole frame, and
        /// posInBuffer counts how many are valid. It is allocated in ConnectTo at bufferSize, which
        /// limits the largest frame that can be parsed.
        /// </summary>
        private byte[] RXBuffer;
        /// <summary>
        /// Holds the unmasked payloads of data frames whose FIN bit is clear until a final frame
        /// arrives. posInSecondaryBuffer is its fill count.
        /// </summary>
        private byte[] secondaryBuffer;
        private byte[] fullyParsedData;

        private int posInBuffer;
        private int posInSecondaryBuffer;

        /// <summary>
        /// These are set by Initialise and read only by Connect.
        /// </summary>
        private string _host;
        private string _path;
        private int _port;
        private int _bufferSize;
        private bool _ssl;

        public WebSocket()
            : base()
        {
            this.tcpClient = new TCPSocketClient();
            this.sslClient = new SSLSocketClient();
            this.customUpgradeHeaders = new Dictionary<string, string>();
        }

        /// <summary>
        /// Selects the SSL client for every later TcpClient access. Keep it unchanged from
        /// ConnectTo until the connection closes, because handlers are attached to and detached
        /// from whichever client it selects at that moment.
        /// </summary>
        public bool SSL
        {
            get { return _ssl; }
            set { _ssl = value; }

        }

        /// <summary>
        /// Headers must be added before the socket connects, since they are read only when the
        /// upgrade request is built.
        /// </summary>
        internal void addCustomUpgradeHeader(string key, string value)
        {
            customUpgradeHeaders.Add(key, value);
        }

        /// <summary>
        /// This is re-evaluated on each use and is never null, as both clients are created in the
        /// constructor and not reassigned.
        /// </summary>
        private SocketClient TcpClient
        {
            get
            {
                if (_ssl)
                {
                    return this.sslClient;
                }
                return this.tcpClient;
            }
        }

        public delegate void J_WebSocketOnPongEventHandler(Socket j_Socket);

        /// <summary>
        /// Subscribers are added and removed under J_WebSocketOnPongEventHandler_Lock. The same
        /// lock is held while a received pong frame invokes _OnPong, so the subscriber list cannot
        /// change mid-dispatch.
        /// </summary>
        public event J_WebSocketOnPongEventHandler OnPong
        {
            add
            {
                try
                {
                    J_WebSocketOnPongEventHandler_Lock.Lock();
                    this._OnPong += value;
                }
                finally
                {
                    J_WebSocketOnPongEventHandler_Lock.Unlock();
                }
            }
            remove
            {
                try
                {
                    J_WebSocketOnPongEventHandler_Lock.Lock();
                    this._OnPong -= value;
                }
                finally
                {
                    J_WebSocketOnPongEventHandler_Lock.Unlock();
                }
            }
        }

        private event J_WebSocketOnPongEventHandler _OnPong;

        /// <summary>
        /// This is the request target used in the upgrade line. ConnectTo sets it, and Connect
        /// feeds it from _path.
        /// </summary>
        private String Path = "";

        private Sync J_WebSocketOnPongEventHandler_Lock = new Sync();

        #region Override Socket

        /// <summary>
        /// Reflects only the underlying client's state, so it can be true while the upgrade reply
        /// is still pending.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return (TcpClient != null && TcpClient.IsConnected);
            }
        }

        public int Port
        {
            get
            {
                if (TcpClient != null)
                {
                    return TcpClient.Port;
                }
                return 0;
            }
        }

        public string RemoteAddress
        {
            get
            {
                if (TcpClient != null)
                {
                    return TcpClient.RemoteAddress;
                }
                return "0.0.0.0";
            }
        }

        public string LocalAddress
        {
            get
            {
                if (TcpClient != null)
                {
                    return TcpClient.LocalAddress;
                }
                return "0.0.0.0";
            }
        }

        /// <summary>
        /// Stores the target for a later Connect. It opens nothing and does not check its
        /// arguments.
        /// </summary>
        public void Initialise(string host, int port, int bufferSize, string Path)
        {
            DBG.i("Initialise ip = " + host + " port = " + port);
            _host = host;
            _port = port;
            _bufferSize = bufferSize;
            _path = Path;
        }

        #endregion

        #region Events
        /// <summary>
        /// Accumulates the ASCII upgrade reply across reads until the blank line that ends the
        /// headers arrives.
        /// </summary>
        private string pre_negotiated_buffer = "";

        private void pre_negotiated_ConnectionChange(Socket j_Socket, Socket.J_SocketStatus clientSocketStatus)
        {
            DBG.d("Pre negotiated ConnectionChange: " + clientSocketStatus);

            // Once the socket is up, the upgrade request is sent. CONNECTED is not passed on yet,
            // because the link counts as connected only after the 101 reply.
            if (J_SocketStatus.CONNECTED == clientSocketStatus)
            {
                String upgradeRequest = "GET " + Path + " HTTP/1.1\r\n";
                upgradeRequest += "Host: " + RemoteAddress + ":" + Port + "\r\n";
                upgradeRequest += "Upgrade: websocket\r\n";
                upgradeRequest += "Connection: Upgrade\r\n";

                // Key must be 16 bytes, base 64 encoded.  Will spew if bad.  
                Byte[] nonce = new Byte[16];
                // Draws a fresh nonce for each attempt. Its 16 bytes encode to a 24-character
                // Base64 key.
                var random = new Random();
                for (int i = 0; i < 16; ++i)
                {
                    nonce[i] = (Byte)random.Next(0, 256);
                }

                upgradeRequest += "Sec-WebSocket-Key: " + System.Convert.ToBase64String(nonce) + "\r\n";
                upgradeRequest += "Origin: null\r\n";
                upgradeRequest += "Sec-WebSocket-Version: 13\r\n";

                foreach (var header in customUpgradeHeaders)
                {
                    upgradeRequest += header.Key + ": " + header.Value + "\r\n";
                }

                upgradeRequest += "Cache-Control: no cache\r\n";
                upgradeRequest += "\r\n";
                DBG.v("Upgrade Request: \r\n" + upgradeRequest);

                // Clears stale frame bytes from an earlier connection before any frame can arrive.
                // It relies on ConnectTo having allocated RXBuffer.
                Array.Clear(this.RXBuffer, 0, this.RXBuffer.Length);
                TcpClient.SendData(System.Text.Encoding.ASCII.GetBytes(upgradeRequest));
            }
            else
            {
                // Other states are passed straight on. On NOT_CONNECTED the pre-upgrade handlers
                // are detached, so a later ConnectTo does not stack a second set.
                Raise_SocketStatusChange(this, clientSocketStatus);
                if (J_SocketStatus.NOT_CONNECTED == clientSocketStatus)
                {
                    if (null != onConnectionStatusChanged)
                    {
                        onConnectionStatusChanged(false);
                    }
                    // Removing with a new delegate works because delegates compare equal by target
                    // and method.
                    TcpClient.SocketStatusChange -= new J_SocketStatusChangeEventHandler(pre_negotiated_ConnectionChange);
                    TcpClient.DataRX -= new J_SocketRXEventHandler(pre_negotiated_RX);
                    TcpClient.DataTX -= new J_SocketTXEventHandler(pre_negotiated_TX);
                }
            }
        }

        byte[] headerBytes = new byte[36];

        /// <summary>
        /// Decides the upgrade once the full header block is buffered. A reply starting with the
        /// 101 status line switches to the framed handlers, and anything else disconnects and
        /// reports false. The text buffer is emptied either way, so a retry starts fresh.
        /// </summary>
        private void pre_negotiated_RX(Socket j_Socket, Byte[] theData)
        {
            //lets just happily read and extent our buffer
            pre_negotiated_buffer += System.Text.Encoding.ASCII.GetString(theData, 0, theData.Length);

            //Now lets see if we have the whole header in there yet...
            if (pre_negotiated_buffer.Contains("\r\n\r\n"))
            {
                DBG.v("Upgrade Response: \r\n" + pre_negotiated_buffer);
                // The status line must sit at index 0, so any leading bytes count as a refusal.
                if (0 == pre_negotiated_buffer.IndexOf("HTTP/1.1 101 Switching Protocols"))
                {
                    //Success
                    TcpClient.SocketStatusChange -= new J_SocketStatusChangeEventHandler(pre_negotiated_ConnectionChange);
                    // Detaching before attaching leaves one handler set on the client, so later
                    // bytes go to RX rather than to this text parser.
                    TcpClient.DataRX -= new J_SocketRXEventHandler(pre_negotiated_RX);
                    TcpClient.DataTX -= new J_SocketTXEventHandler(pre_negotiated_TX);

                    TcpClient.SocketStatusChange += new J_SocketStatusChangeEventHandler(ConnectionChange);
                    TcpClient.DataRX += new J_SocketRXEventHandler(RX);
                    TcpClient.DataTX += new J_SocketTXEventHandler(TX);

                    // CONNECTED is raised only here, after the handshake has succeeded.
                    Raise_SocketStatusChange(this, J_SocketStatus.CONNECTED);
                    if (null != onConnectionStatusChanged)
                    {
                        onConnectionStatusChanged(true);
                    }
                }
                else
                {
                    //Invalid response code!
                    TcpClient.SocketStatusChange -= new J_SocketStatusChangeEventHandler(pre_negotiated_ConnectionChange);
                    TcpClient.DataRX -= new J_SocketRXEventHandler(pre_negotiated_RX);
                    TcpClient.DataTX -= new J_SocketTXEventHandler(pre_negotiated_TX);
                    TcpClient.Disconnect();
                    // DISCONNECTED is raised directly, because the pre-upgrade status handler was
                    // detached above and will not see the close.
                    Raise_SocketStatusChange(this, J_SocketStatus.DISCONNECTED);
                    if (null != onConnectionStatusChanged)
                    {
                        onConnectionStatusChanged(false);
                    }
                }
                pre_negotiated_buffer = "";
            }
        }

        private void pre_negotiated_TX(Socket j_Socket, int numberOfBytes)
        {
            DBG.d("Sent: " + numberOfBytes);
        }

        /// <summary>
        /// After the upgrade: on loss, detach every handler of both phases so the next ConnectTo
        /// starts clean.
        /// </summary>
        private void ConnectionChange(Socket j_Socket, Socket.J_SocketStatus clientSocketStatus)
        {
            DBG.d("ConnectionChange: " + clientSocketStatus);

            Raise_SocketStatusChange(this, clientSocketStatus);
            if (J_SocketStatus.NOT_CONNECTED == clientSocketStatus)
            {
                if (null != onConnectionStatusChanged)
                {
                    onConnectionStatusChanged(false);
                }
                TcpClient.DataRX -= new J_SocketRXEventHandler(RX);
                TcpClient.DataTX -= new J_SocketTXEventHandler(TX);
                TcpClient.SocketStatusChange -= new J_SocketStatusChangeEventHandler(ConnectionChange);

                // The pre-upgrade handlers are removed too. Removing a handler that is not
                // attached has no effect.
                TcpClient.SocketStatusChange -= new J_SocketStatusChangeEventHandler(pre_negotiated_ConnectionChange);
                TcpClient.DataRX -= new J_SocketRXEventHandler(pre_negotiated_RX);
                TcpClient.DataTX -= new J_SocketTXEventHandler(pre_negotiated_TX);
            }
        }

        /// <summary>
        /// Appends each read to RXBuffer and then parses it. If a read would overrun the buffer,
        /// Array.Copy throws before copying and the connection is dropped. Empty reads are ignored.
        /// </summary>
        private void RX(Socket j_Socket, Byte[] theData)
        {
            if (theData.Length > 0)
            {
                DBG.d("Received: " + theData.Length + " bytes");
                // http://tools.ietf.org/html/rfc6455
                try
                {
                    Array.Copy(theData, 0, this.RXBuffer, posInBuffer, theData.Length);
                    posInBuffer += theData.Length;
                    //We've now filled both the primary and the secondary buffer at a certain level.... parse this data

                    AddDataToSecondBuffer();

                    DBG.v("Bytes in buffer: " + posInBuffer);
                }
                catch (Exception e)
                {
                    DBG.e("Exception doing copy: " + e.ToString());
                    TcpClient.Disconnect();
                }
            }
        }
        /// <summary>
        /// Only post-upgrade sends reach Raise_TX. The upgrade request's byte count is only logged,
        /// by pre_negotiated_TX.
        /// </summary>
        private void TX(Socket j_Socket, int numberOfBytes)
        {
            DBG.d("Sent: " + numberOfBytes + " bytes");

            Raise_TX(this, numberOfBytes);
        }
        #endregion

        /// <summary>
        /// Builds one final, masked text frame. For example, 5 bytes give 0x81, 0x85, four mask
        /// bytes and the 5 masked bytes, 11 in all. 300 bytes give 0x81, 0xFE, 0x01, 0x2C, the mask
        /// and the data, 308 in all. Payloads over 65535 bytes yield an empty array.
        /// </summary>
        private byte[] ToWebSocketPacket(byte[] theData)
        {
            byte[] mask = new byte[4];
            byte[] lengthBytes;

            if (theData.Length < 126)
            {
                lengthBytes = new byte[1];
                // The 0x80 sets the MASK bit, which is carried by every frame built here.
                lengthBytes[0] = (byte)(0x80 | (theData.Length));
            }
            else if (theData.Length <= 0xffff)
            {
                lengthBytes = new byte[3];
                lengthBytes[0] = (0x80 | 126);
                lengthBytes[1] = (byte)(theData.Length >> 8);
                lengthBytes[2] = (byte)(theData.Length & 0xff);
            }
            else
            {
                return new byte[0];
            }

            var random = new Random();
            for (int i = 0; i < 4; ++i)
            {
                mask[i] = (Byte)random.Next(0, 256);
            }

            byte[] packet = new byte[1 + lengthBytes.Length + 4 + theData.Length];
            //FIN = 1, Reserved = 000, opcode = 0001 (text frame)
            packet[0] = 0x81;
            int index = 1;

            for (int i = 0; i < lengthBytes.Length; ++i)
            {
                packet[index] = lengthBytes[i];
                ++index;
            }

            for (int i = 0; i < mask.Length; ++i)
            {
                packet[index] = mask[i];
                ++index;
            }

            for (int i = 0; i < theData.Length; ++i)
            {
                // Byte i is XORed with mask byte i mod 4, so byte 5 uses mask[1].
                packet[index] = (byte)(theData[i] ^ mask[(i % 4)]);
                ++index;
            }
            return packet;
        }

        /// <summary>
        /// Parses as many whole frames from the front of RXBuffer as it holds, looping through
        /// reprocess after each one. A partial frame is left in place for the next RX call. A frame
        /// that could never fit resets both buffers and disconnects.
        /// </summary>
        private void AddDataToSecondBuffer()
        {
            byte[] OutputBuffer = new byte[0];
            bool isMasked = false;
            bool reprocess = false;
            int payloadLength = -1;
            int payloadOffset = 0;

            do
            {
                reprocess = false;
                if (0 != posInBuffer)
                {
                    // The high nibble is FIN plus the three reserved bits. Only 0x0 or 0x8, with
                    // the reserved bits clear, pass; any other value disconnects.
                    if (0x0 != ((RXBuffer[0] >> 4) & 0xF) && 8 != ((RXBuffer[0] >> 4) & 0xF))
                    {
                        //We don't have a fin flag.  Needs to be fully implemented to deal with packet re-combining
                        //Set an error and return
                        TcpClient.Disconnect();
                    }

                    // Length decoding needs at least two bytes. With fewer, payloadLength stays -1
                    // and the whole-frame test below keeps waiting.
                    if (posInBuffer >= 2)
                    {
                        if (0x80 == (RXBuffer[1] & 0x80))
                        {
                            isMasked = true;
                        }

                        // The 7-bit length is the length itself below 126. A value of 126 means a
                        // 16-bit length follows, and 127 means a 64-bit one.
                        payloadLength = RXBuffer[1] & 0x7F;

                        if (payloadLength < 126)
                        {
                            payloadOffset = 2;
                        }
                        else if (126 == payloadLength)
                        {
                            // For example, bytes 0x81 0x7E 0x01 0x2C give length 300, with data
                            // from offset 4.
                            if (posInBuffer >= 4)
                            {
                                payloadLength = RXBuffer[2] << 8;
                                payloadLength += RXBuffer[3];
                                payloadOffset = 4;
                            }
                        }
                        else if (127 == payloadLength)
                        {
                            if (posInBuffer >= (8 + 2))
                            {
                                long extendedLength = 0;
                                for (int b = 2; b <= 9; ++b)
                                {
                                    extendedLength = (extendedLength << 8) | RXBuffer[b];
                                }

                                // A value with the top bit set reads as negative. Such a value, or
                                // one longer than RXBuffer, is rejected before the cast to int.
                                if (extendedLength < 0 || extendedLength > RXBuffer.Length)
                                {
                                    DBG.e("Frame length out of range: " + extendedLength);
                                    posInBuffer = 0;
                                    posInSecondaryBuffer = 0;
                                    TcpClient.Disconnect();
                                    return;
                                }

                                payloadLength = (int)extendedLength;

                                payloadOffset = 10;
                            }
                        }
                    }

                    // A masked frame has four mask bytes between the length and the payload.
                    if (isMasked)
                    {
                        payloadOffset = payloadOffset + 4;
                    }

                    // For example, with a 1024-byte buffer and offset 4, a 1021-byte payload is
                    // rejected, since 1025 bytes could never be buffered.
                    if (payloadLength > RXBuffer.Length - payloadOffset)
                    {
                        //Frame can never fit in the receive buffer
                        DBG.e("Frame length exceeds buffer: " + payloadLength);
                        posInBuffer = 0;
                        posInSecondaryBuffer = 0;
                        TcpClient.Disconnect();
                        return;
                    }

                    // Waits until the header and the whole payload are buffered. For example, 0x81
                    // 0x05 plus five bytes needs posInBuffer of at least 7.
                    if (-1 != payloadLength && posInBuffer >= (payloadLength + payloadOffset))
                    {
                        byte[] MaskBytes = new byte[4];
                        if (isMasked)
                        {
                            // The mask is the four bytes just before the payload. When the frame
                            // is unmasked, MaskBytes stays zero, and XOR with zero leaves the data
                            // unchanged.
                            MaskBytes[0] = RXBuffer[payloadOffset - 4];
                            MaskBytes[1] = RXBuffer[payloadOffset - 3];
                            MaskBytes[2] = RXBuffer[payloadOffset - 2];
                            MaskBytes[3] = RXBuffer[payloadOffset - 1];
                        }

                        int opCode = RXBuffer[0] & 0x0F;
                        switch (opCode)
                        {
                            // Continuation, text and binary frames are handled alike, and the
                            // opcode of a fragmented message is not kept.
                            case 0x00:
                            case 0x01:
                            case 0x02:
                                //Data Frames
                                long idx = 0;

                                // With FIN set, the output is the stored fragments followed by
                                // this payload, and the fragment store is then emptied.
                                if (0x80 == (RXBuffer[0] & 0x80))
                                {
                                    //Check for fin bit, if we're not the final packet in a series, dump it to the secondary buffer
                                    OutputBuffer = new byte[posInSecondaryBuffer + payloadLength];
                                    if (0 != posInSecondaryBuffer)
                                    {
                                        for (idx = 0; idx < posInSecondaryBuffer; ++idx)
                                        {
                                            OutputBuffer[idx] = secondaryBuffer[idx];
                                        }
                                    }

                                    // The payload lands after the stored fragments. For example, 7
                                    // stored bytes and a 2-byte final frame give a 9-byte output,
                                    // with the new bytes at indexes 7 and 8.
                                    long i = payloadOffset;
                                    long j = idx;
                                    long ctr = 0;
                                    while (i < (payloadLength + payloadOffset))
                                    {
                                        OutputBuffer[j] = RXBuffer[i];
                                        if (isMasked)
                                        {
                                            OutputBuffer[j] = (byte)(OutputBuffer[j] ^ MaskBytes[ctr % 4]);
                                        }

                                        ++i;
                                        ++j;
                                        ++ctr;
                                    }
                                    if (0 != posInSecondaryBuffer)
                                    {
                                        posInSecondaryBuffer = 0;
                                    }
                                }
                                else
                                {
                                    //We've got to save off this data receive
                                    long x = payloadOffset;
                                    long ctr = 0;
                                    // Non-final fragments are appended unmasked, and copying stops
                                    // once secondaryBuffer is full.
                                    while (x < (payloadLength + payloadOffset) && posInSecondaryBuffer < this.secondaryBuffer.Length)
                                    {
                                        this.secondaryBuffer[posInSecondaryBuffer] = this.RXBuffer[x];
                                        if (isMasked)
                                        {
                                            this.secondaryBuffer[posInSecondaryBuffer] = (byte)(secondaryBuffer[posInSecondaryBuffer] ^ MaskBytes[ctr % 4]);
                                        }
                                        ++x;
                                        ++posInSecondaryBuffer;
                                        ++ctr;
                                    }
                                }
                                break;
                            // A close frame disconnects the socket, and nothing is delivered.
                            case 0x08:
                                //Close Frame
                                TcpClient.Disconnect();
                                OutputBuffer = new byte[0];
                                break;
                            case 0x09:
                                //Ping: the pong carries the ping's payload
                                OutputBuffer = new byte[payloadLength];
                                for (int p = 0; p < payloadLength; ++p)
                                {
                                    OutputBuffer[p] = (byte)(RXBuffer[payloadOffset + p] ^ MaskBytes[p % 4]);
                                }
                                byte[] PingData = ToWebSocketPacket(OutputBuffer);
                                // Overwrites the text-frame first byte with 0x8A, which is FIN
                                // plus the pong opcode. The payload stays masked as
                                // ToWebSocketPacket built it.
                                PingData[0] = 0x8A;
                                TcpClient.SendDataASync(PingData);
                                OutputBuffer = new byte[0];
                                break;
                            case 0x0A:
                                //Pong
                                try
                                {
                                    this.J_WebSocketOnPongEventHandler_Lock.Lock();
                                    if (this._OnPong != null)
                                    {
                                        this._OnPong(this);
                                    }
                                }
                                finally
                                {
                                    this.J_WebSocketOnPongEventHandler_Lock.Unlock();
                                }
                                OutputBuffer = new byte[0];
                                break;
                        }

                        //Adjust remainder of payload
                        int remainderStartedAt = payloadLength + payloadOffset;
                        // Moves any bytes after this frame to the front. For example, 10 bytes
                        // buffered and a 7-byte frame leave 3 bytes at index 0, posInBuffer at 3,
                        // and another pass.
                        Array.Copy(RXBuffer, remainderStartedAt, RXBuffer, 0, posInBuffer - remainderStartedAt);
                        posInBuffer -= remainderStartedAt;

                        if (0 != posInBuffer)
                        {
                            //parse it again
                            reprocess = true;
                        }
                    }
                }

                // Only complete data payloads reach listeners. Control frames and stored fragments
                // leave OutputBuffer empty.
                if (0 != OutputBuffer.Length)
                {
                    Raise_RX(this, OutputBuffer);
                    if (null != onReceivedFromNetwork)
                    {
                        onReceivedFromNetwork(OutputBuffer);

                    }

                    fullyParsedData = new byte[0];
                }
                OutputBuffer = new byte[0];
            }
            while (reprocess);
        }

        #region CommsInterface

        /// <summary>
        /// Uses the values stored by Initialise, which must run first.
        /// </summary>
        public void Connect()
        {
            ConnectTo(_host, _port, _bufferSize, _path);
        }

        /// <summary>
        /// Each call allocates new buffers of bufferSize, discarding unparsed bytes and stored
        /// fragments. It attaches the pre-upgrade handlers before connecting, so the CONNECTED
        /// event cannot be missed.
        /// </summary>
        public void ConnectTo(string host, int port, int bufferSize, string path)
        {

            Path = path;
            DBG.d("Connect to: " + host + ":" + port + " with a buffer of: " + bufferSize + " bytes");
            this.RXBuffer = new byte[bufferSize];
            this.secondaryBuffer = new byte[bufferSize];
            posInSecondaryBuffer = posInBuffer = 0;

            TcpClient.SocketStatusChange += new J_SocketStatusChangeEventHandler(pre_negotiated_ConnectionChange);
            TcpClient.DataRX += new J_SocketRXEventHandler(pre_negotiated_RX);
            TcpClient.DataTX += new J_SocketTXEventHandler(pre_negotiated_TX);

            //then actually connect.
            TcpClient.ConnectTo(host, port, bufferSize);
        }

        /// <summary>
        /// Uses the inherited DEFAULT_BUFFERSIZE for the buffer size.
        /// </summary>
        public void ConnectTo(string host, int port, string path)
        {
            ConnectTo(host, port, DEFAULT_BUFFERSIZE, path);
        }

		/// <summary>
		/// The base overloads without a path are refused, because the upgrade request needs one.
		/// </summary>
		public override void ConnectTo(string host, int port) { throw new NotImplementedException("WebSocket requires you also provide a path to connect to on upgrade"); }

		public override void ConnectTo(string host, int port, int bufferSize) { throw new NotImplementedException("WebSocket requires you also provide a path to connect to on upgrade"); }
        
		/// <summary>
		/// Disconnects only a connected client, but the partial upgrade reply is discarded either
		/// way.
		/// </summary>
		public override void Disconnect()
        {
            DBG.i("Disconnecting: " + RemoteAddress + ":" + Port);
            pre_negotiated_buffer = "";
            if (IsConnected)
            {
                TcpClient.Disconnect();
            }
        }

        /// <summary>
        /// Logs the payload as ASCII, then sends it framed and asynchronously, exactly as
        /// SendDataASync does.
        /// </summary>
        public override void SendData(byte[] theData)
        {
            DBG.d("To Send:" + System.Text.Encoding.ASCII.GetString(theData, 0, theData.Length));
            TcpClient.SendDataASync(ToWebSocketPacket(theData));
        }

        public override void SendDataASync(byte[] theData)
        {
            TcpClient.SendDataASync(ToWebSocketPacket(theData));
        }

        /// <summary>
        /// Builds a text frame for the four bytes of "PING", then changes its first byte to 0x89,
        /// which is FIN plus the ping opcode.
        /// </summary>
        public void SendPing()
        {
            byte[] theData = ToWebSocketPacket(System.Text.Encoding.ASCII.GetBytes("PING"));
            theData[0] = 0x89;
            TcpClient.SendDataASync(theData);
        }

        public override string ToString()
        {
            if (IsConnected)
            {
                return LocalAddress + " is connected to " + RemoteAddress + ":" + Port;
            }
            else
            {
                return "Not Connected";
            }
        }

        #endregion
    }
}
