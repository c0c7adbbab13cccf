using System.Text;

namespace Janus.Comms
{
    /// <summary>
    /// The serial port of a SIMPL+ module: bytes sent go out through SerialTxDelegate as a string
    /// of one char a byte, and the text SIMPL+ received comes back through SimplRxSerialMessage as
    /// received bytes. Connect and Disconnect only report the link.
    /// </summary>
    internal class J_SerialPort : CommsInterface
    {
        protected static readonly Debug.Debug DBG = new Debug.Debug(typeof(J_SerialPort).FullName);

        public event ConnectionStatusChangedEventHandler onConnectionStatusChanged;
        public event ReceivedFromNetworkEventHandler onReceivedFromNetwork;

        public StringParamDelegate SerialTxDelegate { get; set; }

        public bool IsConnected { get; private set; }

        public void Connect()
        {
            SetConnected(true);
        }

        public void Disconnect()
        {
            SetConnected(false);
        }

        private void SetConnected(bool connected)
        {
            DBG.d("Serial port connected: " + connected);
            IsConnected = connected;
            if (onConnectionStatusChanged != null)
            {
                onConnectionStatusChanged(connected);
            }
        }

        public void SendData(byte[] data)
        {
            SerialTxDelegate(Encoding.Latin1.GetString(data));
        }

        public void SimplRxSerialMessage(string msg)
        {
            if (onReceivedFromNetwork != null)
            {
                onReceivedFromNetwork(Encoding.Latin1.GetBytes(msg));
            }
        }
    }
}
