using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Crestron.SimplSharp.Net.Http;
using Janus.Comms;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The Janus comms parts no driver path uses: WebSocket (plain and TLS), UDP and the HTTP
    /// request over a caller's client, on loopback.
    /// </summary>
    public class CommsTests
    {
        /// <summary>
        /// Every payload here is ASCII text, so converting between bytes and strings gives back the
        /// same text both ways.
        /// </summary>
        private static readonly Encoding ASCII = Encoding.ASCII;

        /// <summary>
        /// The server end of one websocket: answers the upgrade, then writes and reads raw frames.
        /// </summary>
        private class WebSocketPeer
        {
            /// <summary>
            /// Port 0 lets the system pick a free port, and Port reads the chosen one back once the
            /// listener has started.
            /// </summary>
            private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
            private Stream _stream;
            public string Upgrade = "";

            public WebSocketPeer()
            {
                _listener.Start();
            }

            public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

            /// <summary>
            /// Takes the next connection and reads its upgrade request; answers it if upgrade.
            /// </summary>
            public void Accept(bool tls, bool upgrade = true)
            {
                // Cleared first so that a second Accept on the same peer holds only the new
                // request.
                Upgrade = "";
                _stream = _listener.AcceptTcpClient().GetStream();
                // The TLS layer wraps the stream before any reading, so the upgrade request below
                // is read as plain text.
                if (tls)
                {
                    SslStream ssl = new SslStream(_stream);
                    ssl.AuthenticateAsServer(Certificate());
                    _stream = ssl;
                }
                // Reading one byte at a time up to the blank line that ends the HTTP headers
                // leaves any frame bytes that follow unread in the stream.
                while (!Upgrade.EndsWith("\r\n\r\n"))
                {
                    Upgrade += (char)_stream.ReadByte();
                }
                // Passing false sends no reply, which leaves the client connected over TCP but
                // never upgraded.
                if (upgrade)
                {
                    // The reply has no Sec-WebSocket-Accept header, and the tests still expect the
                    // client to report connected on it.
                    Write(ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n\r\n"));
                }
            }

            public void Drop()
            {
                // Disposing the stream closes the connection from the server end, and the client
                // sees this as a loss.
                _stream.Dispose();
            }

            public void Write(params byte[] bytes)
            {
                _stream.Write(bytes, 0, bytes.Length);
            }

            /// <summary>
            /// Reads a short masked frame: its first byte, then the unmasked payload.
            /// </summary>
            public string ReadFrame(out byte first)
            {
                first = (byte)_stream.ReadByte();
                // This only handles payloads under 126 bytes. The low seven bits of the second
                // byte are the length, and the high bit is the mask flag that client frames carry.
                // For "hello" the byte reads 0x85, and 0x85 & 0x7F gives 5.
                int length = _stream.ReadByte() & 0x7F;
                byte[] mask = new byte[4];
                _stream.ReadExactly(mask, 0, 4);
                byte[] payload = new byte[length];
                _stream.ReadExactly(payload, 0, length);
                // Each payload byte is XORed with the mask byte at position i mod 4. This undoes
                // the client's masking.
                for (int i = 0; i < length; i++)
                {
                    payload[i] ^= mask[i % 4];
                }
                return ASCII.GetString(payload);
            }

            /// <summary>
            /// Builds a self-signed CN=localhost certificate valid from one day before now to one
            /// day after. Exporting it as PKCS#12 and loading it again gives a certificate with its
            /// private key attached, which AuthenticateAsServer uses.
            /// </summary>
            private static X509Certificate2 Certificate()
            {
                using (RSA rsa = RSA.Create(2048))
                {
                    CertificateRequest request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
                    return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
                }
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void WebSocketUpgradesFramesPingsAndCloses(bool tls)
        {
            WebSocketPeer peer = new WebSocketPeer();
            WebSocket socket = new WebSocket();
            ConcurrentQueue<string> received = new ConcurrentQueue<string>();
            bool? connected = null;
            int pongs = 0;
            socket.onReceivedFromNetwork += data => received.Enqueue(ASCII.GetString(data));
            socket.onConnectionStatusChanged += state => connected = state;
            socket.OnPong += s => pongs++;
            socket.SSL = tls;
            socket.Initialise("127.0.0.1", peer.Port, 4096, "/chat");
            socket.Connect();
            // Accept blocks until the client's connection arrives, so Connect has to be called
            // first.
            peer.Accept(tls);
            Wait.For(() => connected == true);
            Assert.StartsWith("GET /chat HTTP/1.1\r\n", peer.Upgrade);
            Assert.Contains("Upgrade: websocket\r\n", peer.Upgrade);
            // The key is 16 random bytes in Base64: 24 characters, of which the last two are "=="
            // padding.
            Assert.Matches("Sec-WebSocket-Key: [A-Za-z0-9+/]{22}==\r\n", peer.Upgrade);

            byte first;
            socket.SendData(ASCII.GetBytes("hello"));
            Assert.Equal("hello", peer.ReadFrame(out first));
            // 0x81 is the FIN bit plus the text opcode.
            Assert.Equal(0x81, first);

            // The first frame is a whole text message. The next two are a text fragment without
            // FIN (0x01) and a continuation with FIN (0x80). Joining the fragments must give
            // exactly two messages, "hi" and "abcd".
            peer.Write(0x81, 2, (byte)'h', (byte)'i');
            peer.Write(0x01, 2, (byte)'a', (byte)'b');
            peer.Write(0x80, 2, (byte)'c', (byte)'d');
            Wait.For(() => received.Count == 2);
            Assert.Equal(new[] { "hi", "abcd" }, received.ToArray());

            // A ping (0x89) with no payload must be answered with a pong (0x8A). The pong then
            // sent to the client must raise OnPong once.
            peer.Write(0x89, 0);
            peer.ReadFrame(out first);
            Assert.Equal(0x8A, first);
            peer.Write(0x8A, 0);
            Wait.For(() => pongs == 1);

            // A close frame (0x88) must drive the reported state to false.
            peer.Write(0x88, 0);
            Wait.For(() => connected == false);
        }

        /// <summary>
        /// A link lost before or after the upgrade, with nobody on onConnectionStatusChanged, is
        /// connected again with one set of handlers: a frame in is raised once.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void WebSocketConnectsAgainAfterALoss(bool upgraded)
        {
            WebSocketPeer peer = new WebSocketPeer();
            WebSocket socket = new WebSocket();
            ConcurrentQueue<string> received = new ConcurrentQueue<string>();
            int connected = 0, disconnected = 0;
            // This test listens on DataRX and SocketStatusChange instead of the handlers used
            // above.
            socket.DataRX += (s, data) => received.Enqueue(ASCII.GetString(data));
            socket.SocketStatusChange += (s, state) =>
            {
                if (state == Janus.Comms.Socket.J_SocketStatus.CONNECTED) connected++; else disconnected++;
            };
            socket.Initialise("127.0.0.1", peer.Port, 4096, "/chat");
            socket.Connect();
            peer.Accept(false, upgraded);
            // Without the upgrade the CONNECTED count must stay at zero.
            Wait.For(() => connected == (upgraded ? 1 : 0));
            peer.Drop();
            Wait.For(() => disconnected > 0);
            // The pause lets the loss finish being handled before Connect is called again.
            System.Threading.Thread.Sleep(100);

            socket.Connect();
            peer.Accept(false);
            Wait.For(() => connected == (upgraded ? 2 : 1));
            peer.Write(0x81, 2, (byte)'h', (byte)'i');
            Wait.For(() => received.Count > 0);
            // The pause after the first frame gives a second copy time to arrive, which the
            // one-element assert would then catch.
            System.Threading.Thread.Sleep(100);
            Assert.Equal(new[] { "hi" }, received.ToArray());
        }

        [Fact]
        public void UdpSendsAndReceivesDatagrams()
        {
            using (UdpClient peer = new UdpClient())
            {
                peer.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                peer.Client.Bind(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0));
                peer.Client.ReceiveTimeout = 5000;
                int port = ((IPEndPoint)peer.Client.LocalEndPoint).Port;

                UDP udp = new UDP();
                ConcurrentQueue<string> received = new ConcurrentQueue<string>();
                udp.DataRX += (socket, data) => received.Enqueue(ASCII.GetString(data));
                udp.ConnectTo("127.0.0.2", port);
                Assert.True(udp.IsConnected);

                udp.SendData(ASCII.GetBytes("ping"));
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                Assert.Equal("ping", ASCII.GetString(peer.Receive(ref from)));
                peer.Send(ASCII.GetBytes("pong"), 4, new IPEndPoint(IPAddress.Loopback, port));
                Wait.For(() => received.Contains("pong"));
                udp.Dispose();
            }
        }

        /// <summary>
        /// A port held by another socket is not reported connected; connecting again frees the
        /// port the last server held.
        /// </summary>
        [Fact]
        public void UdpReportsABusyPortAndFreesThePortOnReconnect()
        {
            UDP udp = new UDP();
            int connected = 0;
            udp.SocketStatusChange += (s, state) => connected += state == Janus.Comms.Socket.J_SocketStatus.CONNECTED ? 1 : 0;
            int port;
            using (UdpClient busy = new UdpClient(0))
            {
                port = ((IPEndPoint)busy.Client.LocalEndPoint).Port;
                // The port is held by busy at this point, so this connect must raise no CONNECTED.
                udp.ConnectTo("127.0.0.1", port);
                Assert.Equal(0, connected);
            }

            udp.ConnectTo("127.0.0.1", port);
            // Both calls must report CONNECTED, so the second connect must first free the port the
            // first one bound.
            udp.ConnectTo("127.0.0.1", port);
            Assert.Equal(2, connected);
            udp.Disconnect();
            // Binding a new socket to the port throws unless Disconnect released it.
            new UdpClient(port).Dispose();
        }

        /// <summary>
        /// The caller's HTTP client: keeps what it was set to and answers every request.
        /// </summary>
        private class Client : ICrestronClient, ICrestronClientRequest, ICrestronClientResponse
        {
            public readonly Dictionary<string, string> RequestHeaders = new Dictionary<string, string>();

            public string UserName { get; set; }
            public string Password { get; set; }
            public string UserAgent { get; set; }
            public bool KeepAlive { get; set; }
            public string Accept { get; set; }
            public int Timeout { get; set; }
            public bool TimeoutEnabled { get; set; }
            public UrlParser Url { get; set; }
            public string RequestType { get; set; }
            public byte[] SentBytes;
            public string SentString;
            /// <summary>
            /// These setters are explicit interface members because the request side writes the
            /// body here, while the public ContentBytes and ContentString read back the fixed
            /// response.
            /// </summary>
            byte[] ICrestronClientRequest.ContentBytes { set { SentBytes = value; } }
            string ICrestronClientRequest.ContentString { set { SentString = value; } }
            public string ContentType { get; set; }
            public int Code { get { return 201; } }
            public string FirstHeader { get { return "HTTP/1.1 201 Created"; } }
            public byte[] ContentBytes { get { return ASCII.GetBytes("done"); } }
            public string ContentString { get { return "done"; } }

            public ICrestronClientRequest NewRequest() { return this; }
            public ICrestronClientResponse Dispatch(ICrestronClientRequest request) { return this; }
            public void SetHeaderValue(string key, string value) { RequestHeaders[key] = value; }
            public void GetHeaders(Dictionary<string, string> outHeaders) { outHeaders["Server"] = "test"; }
        }

        [Fact]
        public void HttpRequestGoesThroughTheCallersClient()
        {
            Client client = new Client();
            HTTPReq req = new HTTPReq { Url = "http://127.0.0.1/api", Method = "POST", Body = "{}" };
            req.Headers["User-Agent"] = "janus";
            req.Headers["Content-Type"] = "application/json";
            req.Headers["KeepAlive"] = "true";
            req.Headers["Accept"] = "*/*";
            req.Headers["X-Id"] = "7";
            // The constructor alone has to set up the client, because the asserts below run before
            // send.
            HTTPCrestronRequest request = new HTTPCrestronRequest(line => { }, "user", "secret", client, req);

            Assert.Equal("http://127.0.0.1/api", client.Url.ToString());
            Assert.Equal("POST", client.RequestType);
            Assert.Equal("{}", client.SentString);
            Assert.Equal("user", client.UserName);
            Assert.Equal("secret", client.Password);
            Assert.Equal("janus", client.UserAgent);
            Assert.Equal("application/json", client.ContentType);
            Assert.True(client.KeepAlive);
            Assert.Equal("*/*", client.Accept);
            // The five headers given end up as five entries passed through SetHeaderValue.
            Assert.Equal(5, client.RequestHeaders.Count);

            // Timeouts are given in milliseconds and set in seconds, rounded to nearest. 1499
            // gives 1, 1500 gives 2, and 0 gives the 60 s default.
            HTTPCommsResponse response = request.send(1499);
            Assert.Equal(1, client.Timeout);
            Assert.True(client.TimeoutEnabled);
            Assert.Equal(201, response.StatusCode);
            Assert.Equal("HTTP/1.1 201 Created", response.StatusMessage);
            Assert.Equal("test", response.Headers["Server"]);
            Assert.Equal("done", response.getBody());
            Assert.Same(req, response.Request);
            request.send(1500);
            Assert.Equal(2, client.Timeout);
            request.send(0);
            Assert.Equal(60, client.Timeout);

            // This request reuses the client. Bytes must win over Body. With an Authorization
            // header, UserName and Password must be set back to null, even though "user" and
            // "secret" are passed in.
            HTTPReq bytes = new HTTPReq { Url = "http://127.0.0.1/raw", Method = "PUT", Body = "ignored", Bytes = new byte[] { 1, 2 } };
            bytes.Headers["Authorization"] = "Bearer t";
            new HTTPCrestronRequest(line => { }, "user", "secret", client, bytes);
            Assert.Equal(new byte[] { 1, 2 }, client.SentBytes);
            Assert.Null(client.UserName);
            Assert.Null(client.Password);
        }
    }
}
