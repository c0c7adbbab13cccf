/*
 * These members define the shared contract for socket clients. Subclasses connect, disconnect and
 * send through the abstract members, then report link state, received bytes and sent byte counts
 * by calling the protected Raise methods, which forward them to subscribers of the three events.
 * Each event passes the socket first, so one handler can serve several sockets.
 */
namespace Janus.Comms
{
    /// <summary>
    /// Base of the socket wrappers: the link state, received and sent events they raise, and the
    /// connect and send calls they implement.
    /// </summary>
    internal abstract class Socket
    {
        public const int DEFAULT_BUFFERSIZE = 4096;

        /// <summary>
        /// NOT_CONNECTED is the same state as DISCONNECTED.
        /// </summary>
        public enum J_SocketStatus
        {
            CONNECTED,
            CONNECTING,
            DISCONNECTED,
            /// <summary>
            /// This alias shares DISCONNECTED's value, so a switch cannot use both as case labels,
            /// and ToString may show either name.
            /// </summary>
            NOT_CONNECTED = DISCONNECTED
        }

        public delegate void J_SocketStatusChangeEventHandler(Socket j_Socket, J_SocketStatus status);
        public delegate void J_SocketRXEventHandler(Socket j_Socket, byte[] data);
        public delegate void J_SocketTXEventHandler(Socket j_Socket, int numberOfBytes);

        public event J_SocketStatusChangeEventHandler SocketStatusChange;
        public event J_SocketRXEventHandler DataRX;
        public event J_SocketTXEventHandler DataTX;

        protected void Raise_SocketStatusChange(Socket j_Socket, J_SocketStatus status)
        {
            // Copying the delegate first means a handler removed on another thread between the
            // null test and the call cannot leave a null to invoke.
            J_SocketStatusChangeEventHandler handler = SocketStatusChange;
            if (handler != null)
            {
                handler(j_Socket, status);
            }
        }

        protected void Raise_RX(Socket j_Socket, byte[] data)
        {
            J_SocketRXEventHandler handler = DataRX;
            if (handler != null)
            {
                handler(j_Socket, data);
            }
        }

        protected void Raise_TX(Socket j_Socket, int numberOfBytes)
        {
            J_SocketTXEventHandler handler = DataTX;
            if (handler != null)
            {
                handler(j_Socket, numberOfBytes);
            }
        }

        public abstract void ConnectTo(string host, int port);
        public abstract void ConnectTo(string host, int port, int bufferSize);
        public abstract void Disconnect();
        public abstract void SendData(byte[] data);
        public abstract void SendDataASync(byte[] data);
    }
}
