// Stand-in for the Crestron SIMPL# SDK's sockets (CrestronSockets): it does real network work over
// System.Net.Sockets on this machine. Events and callbacks may come from background threads.
namespace Crestron.SimplSharp.CrestronSockets
{
    // Inside the namespace so System.Net.IPAddress wins over Crestron.SimplSharp.IPAddress.
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Security;
    using System.Net.Sockets;
    using System.Threading.Tasks;

    /// <summary>State of a TCP client or UDP server (CONNECTED means enabled for UDP).</summary>
    public enum SocketStatus
    {
        SOCKET_STATUS_NO_CONNECT, SOCKET_STATUS_WAITING, SOCKET_STATUS_CONNECTED,
        SOCKET_STATUS_CONNECT_FAILED, SOCKET_STATUS_BROKEN_REMOTE,
    }

    /// <summary>Result of a socket call. SOCKET_INVALID_STATE: the UDP socket could not be set up.</summary>
    public enum SocketErrorCodes
    {
        SOCKET_OK, SOCKET_NOT_CONNECTED, SOCKET_CONNECTION_IN_PROGRESS, SOCKET_CONNECTION_IS_BROADCAST, SOCKET_INVALID_STATE,
    }

    /// <summary>Raised when a TCP client's status changes.</summary>
    public delegate void TCPClientSocketStatusChangeEventHandler(TCPClient client, SocketStatus status);
    /// <summary>Called when a connect attempt has finished, after the status event.</summary>
    public delegate void TCPClientConnectCallback(TCPClient client);
    /// <summary>Called when an asynchronous send has finished (0 bytes on failure).</summary>
    public delegate void TCPClientSendCallback(TCPClient client, int numberOfBytesSent);
    /// <summary>Called when a read has finished; 0 means the connection was lost.</summary>
    public delegate void TCPClientReceiveCallback(TCPClient client, int numberOfBytesReceived);
    /// <summary>Called when an asynchronous UDP send has finished (0 bytes on failure).</summary>
    public delegate void UDPServerSendCallback(UDPServer server, int numberOfBytesSent);
    /// <summary>Called when a datagram has arrived; 0 means receiving failed.</summary>
    public delegate void UDPServerReceiveCallback(UDPServer server, int numberOfBytesReceived);

    /// <summary>TCP client for one host and port; can connect again after a disconnect or failure.</summary>
    public class TCPClient : IDisposable
    {
        private readonly object _lock = new object();
        private readonly object _writeLock = new object();
        private TcpClient _tcp;
        private Stream _stream;
        private int _generation;   // bumped whenever a connection ends, so stale work reports nothing
        private bool _reading;
        private Task _sendChain = Task.CompletedTask;

        /// <summary>Creates a client for host:port with a receive buffer of bufferSize bytes.</summary>
        public TCPClient(string host, int port, int bufferSize)
        {
            AddressClientConnectedTo = host;
            PortNumber = port;
            IncomingDataBuffer = new byte[bufferSize];
        }

        /// <summary>Raised on every status change (never while a lock is held).</summary>
        public event TCPClientSocketStatusChangeEventHandler SocketStatusChange;
        /// <summary>Current status.</summary>
        public SocketStatus ClientStatus { get; private set; } = SocketStatus.SOCKET_STATUS_NO_CONNECT;
        /// <summary>Remote port.</summary>
        public int PortNumber { get; }
        /// <summary>Remote host as given to the constructor.</summary>
        public string AddressClientConnectedTo { get; }
        /// <summary>Receive buffer; each read stores its bytes at the start.</summary>
        public byte[] IncomingDataBuffer { get; }

        /// <summary>Turns the connected NetworkStream into the stream used for reading and writing.</summary>
        protected virtual Task<Stream> WrapStreamAsync(NetworkStream stream) => Task.FromResult<Stream>(stream);

        /// <summary>Starts connecting in the background; raises CONNECTED or CONNECT_FAILED, then calls the callback.</summary>
        public SocketErrorCodes ConnectToServerAsync(TCPClientConnectCallback callback)
        {
            TcpClient tcp;
            int gen;
            lock (_lock)
            {
                if (ClientStatus == SocketStatus.SOCKET_STATUS_CONNECTED || ClientStatus == SocketStatus.SOCKET_STATUS_WAITING)
                {
                    return SocketErrorCodes.SOCKET_CONNECTION_IN_PROGRESS;
                }
                CloseLocked();
                _tcp = tcp = new TcpClient();
                gen = ++_generation;
                ClientStatus = SocketStatus.SOCKET_STATUS_WAITING;
            }
            Task.Run(async () =>
            {
                Stream stream;
                try
                {
                    await tcp.ConnectAsync(AddressClientConnectedTo, PortNumber).ConfigureAwait(false);
                    stream = await WrapStreamAsync(tcp.GetStream()).ConfigureAwait(false);
                }
                catch (Exception) { stream = null; }
                SocketStatus result = stream != null ? SocketStatus.SOCKET_STATUS_CONNECTED : SocketStatus.SOCKET_STATUS_CONNECT_FAILED;
                lock (_lock)
                {
                    if (gen != _generation) { stream?.Dispose(); return; }   // disconnected meanwhile
                    if (stream == null) { CloseLocked(); } else { _stream = stream; }
                    ClientStatus = result;
                }
                SocketStatusChange?.Invoke(this, result);
                callback?.Invoke(this);
            });
            return SocketErrorCodes.SOCKET_OK;
        }

        /// <summary>Arms one background read into IncomingDataBuffer; on loss raises BROKEN_REMOTE and calls back with 0.</summary>
        public SocketErrorCodes ReceiveDataAsync(TCPClientReceiveCallback callback)
        {
            Stream stream;
            int gen;
            lock (_lock)
            {
                if (ClientStatus != SocketStatus.SOCKET_STATUS_CONNECTED) { return SocketErrorCodes.SOCKET_NOT_CONNECTED; }
                if (_reading) { return SocketErrorCodes.SOCKET_CONNECTION_IN_PROGRESS; }
                _reading = true;
                stream = _stream;
                gen = _generation;
            }
            Task.Run(async () =>
            {
                int n;
                try { n = await stream.ReadAsync(IncomingDataBuffer, 0, IncomingDataBuffer.Length).ConfigureAwait(false); }
                catch (Exception) { n = 0; }
                lock (_lock)
                {
                    if (gen != _generation) { return; }   // stale read, or we disconnected locally
                    _reading = false;
                    if (n <= 0) { _generation++; CloseLocked(); ClientStatus = SocketStatus.SOCKET_STATUS_BROKEN_REMOTE; }
                }
                if (n <= 0) { SocketStatusChange?.Invoke(this, SocketStatus.SOCKET_STATUS_BROKEN_REMOTE); }
                callback?.Invoke(this, Math.Max(n, 0));
            });
            return SocketErrorCodes.SOCKET_OK;
        }

        /// <summary>Closes the connection; raises NO_CONNECT if it was connected or connecting.</summary>
        public SocketErrorCodes DisconnectFromServer()
        {
            bool wasActive;
            lock (_lock)
            {
                wasActive = ClientStatus == SocketStatus.SOCKET_STATUS_CONNECTED || ClientStatus == SocketStatus.SOCKET_STATUS_WAITING;
                _generation++;
                CloseLocked();
                if (wasActive) { ClientStatus = SocketStatus.SOCKET_STATUS_NO_CONNECT; }
            }
            if (wasActive) { SocketStatusChange?.Invoke(this, SocketStatus.SOCKET_STATUS_NO_CONNECT); }
            return SocketErrorCodes.SOCKET_OK;
        }

        /// <summary>Writes count bytes synchronously.</summary>
        public SocketErrorCodes SendData(byte[] data, int count)
        {
            Stream stream;
            lock (_lock) { stream = ClientStatus == SocketStatus.SOCKET_STATUS_CONNECTED ? _stream : null; }
            return stream != null && Write(stream, data, count) ? SocketErrorCodes.SOCKET_OK : SocketErrorCodes.SOCKET_NOT_CONNECTED;
        }

        /// <summary>Writes count bytes in the background (in call order), then calls back with the count sent.</summary>
        public SocketErrorCodes SendDataAsync(byte[] data, int count, TCPClientSendCallback callback)
        {
            byte[] copy = data.AsSpan(0, count).ToArray();
            lock (_lock)
            {
                if (ClientStatus != SocketStatus.SOCKET_STATUS_CONNECTED) { return SocketErrorCodes.SOCKET_NOT_CONNECTED; }
                Stream stream = _stream;
                _sendChain = _sendChain.ContinueWith(_ => callback?.Invoke(this, Write(stream, copy, count) ? count : 0), TaskScheduler.Default);
            }
            return SocketErrorCodes.SOCKET_OK;
        }

        /// <summary>Disconnects.</summary>
        public void Dispose() => DisconnectFromServer();

        private bool Write(Stream stream, byte[] data, int count)
        {
            try { lock (_writeLock) { stream.Write(data, 0, count); stream.Flush(); } return true; }
            catch (Exception) { return false; }
        }

        private void CloseLocked()
        {
            try { _stream?.Dispose(); } catch (Exception) { }
            _tcp?.Dispose();
            _stream = null;
            _tcp = null;
            _reading = false;
        }
    }

    /// <summary>TCPClient over TLS; accepts any server certificate (test servers use self-signed ones).</summary>
    public class SecureTCPClient : TCPClient
    {
        /// <summary>Creates a TLS client for host:port with a receive buffer of bufferSize bytes.</summary>
        public SecureTCPClient(string host, int port, int bufferSize) : base(host, port, bufferSize)
        {
        }

        /// <summary>Wraps the stream in an SslStream authenticated as client to the host name.</summary>
        protected override async Task<Stream> WrapStreamAsync(NetworkStream stream)
        {
            SslStream ssl = new SslStream(stream, false, (sender, certificate, chain, errors) => true);
            await ssl.AuthenticateAsClientAsync(AddressClientConnectedTo).ConfigureAwait(false);
            return ssl;
        }
    }

    /// <summary>UDP endpoint bound to 0.0.0.0:port (SO_REUSEADDR) that talks to host:port.</summary>
    public class UDPServer : IDisposable
    {
        private readonly object _lock = new object();
        private Socket _socket;
        private IPEndPoint _peer;
        private int _generation;
        private Task _sendChain = Task.CompletedTask;

        /// <summary>Creates a server for peer host; port is both the local and the peer port.</summary>
        public UDPServer(string host, int port, int bufferSize)
        {
            AddressToAcceptConnectionFrom = host;
            PortNumber = port;
            IncomingDataBuffer = new byte[bufferSize];
        }

        /// <summary>CONNECTED while enabled, otherwise NO_CONNECT.</summary>
        public SocketStatus ServerStatus { get; private set; } = SocketStatus.SOCKET_STATUS_NO_CONNECT;
        /// <summary>Local port and peer port.</summary>
        public int PortNumber { get; }
        /// <summary>Peer address to send to.</summary>
        public string AddressToAcceptConnectionFrom { get; }
        /// <summary>Source address of the last datagram received.</summary>
        public string IPAddressLastMessageReceivedFrom { get; private set; } = "";
        /// <summary>Receive buffer; each datagram is stored at the start.</summary>
        public byte[] IncomingDataBuffer { get; }

        /// <summary>Binds 0.0.0.0:port with SO_REUSEADDR.</summary>
        public SocketErrorCodes EnableUDPServer()
        {
            lock (_lock)
            {
                if (_socket != null) { return SocketErrorCodes.SOCKET_OK; }
                Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                try
                {
                    _peer = new IPEndPoint(IPAddress.Parse(AddressToAcceptConnectionFrom), PortNumber);
                    s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    s.Bind(new IPEndPoint(IPAddress.Any, PortNumber));
                }
                catch (Exception) { s.Dispose(); return SocketErrorCodes.SOCKET_INVALID_STATE; }
                _socket = s;
                _generation++;
                ServerStatus = SocketStatus.SOCKET_STATUS_CONNECTED;
                return SocketErrorCodes.SOCKET_OK;
            }
        }

        /// <summary>Closes the socket; a pending receive then reports nothing.</summary>
        public SocketErrorCodes DisableUDPServer()
        {
            lock (_lock)
            {
                _generation++;
                _socket?.Dispose();
                _socket = null;
                ServerStatus = SocketStatus.SOCKET_STATUS_NO_CONNECT;
            }
            return SocketErrorCodes.SOCKET_OK;
        }

        /// <summary>Arms one background receive of a datagram into IncomingDataBuffer.</summary>
        public SocketErrorCodes ReceiveDataAsync(UDPServerReceiveCallback callback)
        {
            Socket s;
            int gen;
            lock (_lock)
            {
                if (_socket == null) { return SocketErrorCodes.SOCKET_NOT_CONNECTED; }
                s = _socket;
                gen = _generation;
            }
            Task.Run(async () =>
            {
                int n;
                try
                {
                    SocketReceiveFromResult r = await s.ReceiveFromAsync(new ArraySegment<byte>(IncomingDataBuffer), SocketFlags.None, new IPEndPoint(IPAddress.Any, 0)).ConfigureAwait(false);
                    IPAddressLastMessageReceivedFrom = ((IPEndPoint)r.RemoteEndPoint).Address.ToString();
                    n = r.ReceivedBytes;
                }
                catch (Exception) { n = 0; }
                lock (_lock) { if (gen != _generation) { return; } }   // disabled meanwhile
                callback?.Invoke(this, n);
            });
            return SocketErrorCodes.SOCKET_OK;
        }

        /// <summary>Sends count bytes to host:port synchronously.</summary>
        public SocketErrorCodes SendData(byte[] data, int count)
        {
            Socket s;
            lock (_lock) { s = _socket; }
            return s != null && Send(s, data, count) ? SocketErrorCodes.SOCKET_OK : SocketErrorCodes.SOCKET_NOT_CONNECTED;
        }

        /// <summary>Sends count bytes to host:port in the background (in call order), then calls back with the count sent.</summary>
        public SocketErrorCodes SendDataAsync(byte[] data, int count, UDPServerSendCallback callback)
        {
            byte[] copy = data.AsSpan(0, count).ToArray();
            lock (_lock)
            {
                if (_socket == null) { return SocketErrorCodes.SOCKET_NOT_CONNECTED; }
                Socket s = _socket;
                _sendChain = _sendChain.ContinueWith(_ => callback?.Invoke(this, Send(s, copy, count) ? count : 0), TaskScheduler.Default);
            }
            return SocketErrorCodes.SOCKET_OK;
        }

        /// <summary>Disables the server.</summary>
        public void Dispose() => DisableUDPServer();

        private bool Send(Socket s, byte[] data, int count)
        {
            try { s.SendTo(data, 0, count, SocketFlags.None, _peer); return true; }
            catch (Exception) { return false; }
        }
    }
}
