/*
 * Wraps a Crestron UDPServer as a Socket. ConnectTo builds and enables a server for one host and
 * port, arms an asynchronous receive loop that raises RX with each datagram's bytes, and then
 * raises CONNECTED. Sends go out synchronously or asynchronously and report their byte count
 * through TX. Disconnect disables the server and raises DISCONNECTED, and Dispose does that and
 * then frees the server.
 */
using System;
using System.Linq;

using Crestron.SimplSharp;
using Crestron.SimplSharpPro;

using System.Net.NetworkInformation;
using Janus.Comms;
using Janus.Debug;

namespace Janus.Comms {
	/// <summary>
	/// UDP link built on UDPServer; connected means the server is enabled.
	/// </summary>
	internal sealed class UDP : Socket {
		private global::Crestron.SimplSharp.CrestronSockets.UDPServer _client;

		#region SocketClient Members

		public UDP() {

		}

		public void Dispose() {
			// Disconnect runs first, so DISCONNECTED is raised even when no server was ever made.
			Disconnect ();
			if (this._client != null) {
				this._client.Dispose ();
			}
		}

		public bool IsConnected {
			get { 
				// Reads live from the server rather than tracking the CONNECTED and DISCONNECTED
				// events raised here.
				return (_client != null && _client.ServerStatus == global::Crestron.SimplSharp.CrestronSockets.SocketStatus.SOCKET_STATUS_CONNECTED);
			}
		}
		
		public int Port
		{
			get {
				if (_client != null)
				{
					return _client.PortNumber;
				}
				return 0;
			}
		}
		
		public string RemoteAddress
		{
			get {
				if (_client != null)
				{
					// This is the host given to ConnectTo, the address the server accepts
					// datagrams from.
					return _client.AddressToAcceptConnectionFrom;
				}
				return "0.0.0.0";
			}
		}
		
		public string LocalAddress
		{
            get
            {
                if (_client != null)
                {
                    // Despite the name, this is the sender of the last datagram received, not a
                    // local interface address.
                    return _client.IPAddressLastMessageReceivedFrom;
                }
                return "0.0.0.0";
            }
		}

        void SetLocalEndPoint()
        {

        }

		/// <summary>
		/// Each call makes a new server, disposing the previous one first.
		/// </summary>
		public override void ConnectTo(string host, int port, int bufferSize)
		{
			DBG.d("Connect to: " + host + ":" + port + " with a buffer of: " + bufferSize + " bytes");
			if (_client != null) {
				_client.Dispose ();
			}
			_client = new global::Crestron.SimplSharp.CrestronSockets.UDPServer(host, port, bufferSize);
			global::Crestron.SimplSharp.CrestronSockets.SocketErrorCodes result = _client.EnableUDPServer();
			// On a failed enable the new server stays in _client, but no receive is armed and no
			// status event is raised.
			if (result != global::Crestron.SimplSharp.CrestronSockets.SocketErrorCodes.SOCKET_OK) {
				DBG.e ("UDP Error: " + result.ToString ());
				return;
			}
            
            // Armed before CONNECTED is raised, so a receive is already pending when listeners
            // react to the status change.
            _client.ReceiveDataAsync(_onCrestronSocketReceive);

			// Reported connected straight away, since UDP has no handshake.
			Raise_SocketStatusChange(this, J_SocketStatus.CONNECTED);
		}
		public override void ConnectTo(string host, int port) {
			ConnectTo(host, port, DEFAULT_BUFFERSIZE);
		}
		public override void Disconnect()
		{
			DBG.d("Disconnecting: " + RemoteAddress + ":" + Port);
           if (_client != null) {
               _client.DisableUDPServer();
           }

            Raise_SocketStatusChange(this, J_SocketStatus.DISCONNECTED);
		}
	  	public override void SendData(byte[] theData)
		{
			int numBytesSent = 0;
			// TX carries the full length on SOCKET_OK and 0 on any other result.
			global::Crestron.SimplSharp.CrestronSockets.SocketErrorCodes result = _client.SendData(theData, theData.Length);
			if (result == global::Crestron.SimplSharp.CrestronSockets.SocketErrorCodes.SOCKET_OK) {
				numBytesSent = theData.Length;
			} else {
				DBG.e ("UDP Error: " + result.ToString ());
			}
			DBG.d("Synchronous sent " + numBytesSent + " bytes");
			Raise_TX(this, numBytesSent);
		}

		public override void SendDataASync(byte[] theData)
		{
			bool success = true;
			DBG.d("Attempting asynchronous send of " + theData.Length + " bytes");
			// An accepted send reports its count later through _onCrestronSocketSend; only a
			// rejected send raises TX here, with 0.
			global::Crestron.SimplSharp.CrestronSockets.SocketErrorCodes result = _client.SendDataAsync(theData, theData.Length, _onCrestronSocketSend);
            // ERROR_ADDRESSINUSE is treated as success here, the same as SOCKET_OK.
            if (result != global::Crestron.SimplSharp.CrestronSockets.SocketErrorCodes.SOCKET_OK && global::Crestron.SimplSharp.CrestronSockets.SocketErrorCodes.ERROR_ADDRESSINUSE != result)
			{
				// Socket error
                success = false;
                DBG.w("Asynchronous send failed " + result);
			}
			if (!success)
			{
                DBG.w("Asynchronous send failed");
				Raise_TX(this, 0);
			}
		}
		#endregion


		#region Private Callback Methods
        /// <summary>
        /// The copy and re-arm follow the same rules as the TCP receive; a count of 0 ends the
        /// loop.
        /// </summary>
        private void _onCrestronSocketReceive(global::Crestron.SimplSharp.CrestronSockets.UDPServer myUDPClient, int numberOfBytesReceived)
		{
			if (numberOfBytesReceived > 0)
			{		
				// Take copies only this datagram's bytes into a new array, so listeners never hold
				// the server's shared incoming buffer.
				byte[] data = myUDPClient.IncomingDataBuffer.Take(numberOfBytesReceived).ToArray();
				Raise_RX(this, data);
                // Re-armed only after the RX handlers return, so a handler that blocks delays the
                // next receive.
                myUDPClient.ReceiveDataAsync(_onCrestronSocketReceive);
			}

		}

        private void _onCrestronSocketSend(global::Crestron.SimplSharp.CrestronSockets.UDPServer myUDPClient, int numberOfBytesSent)
		{
			DBG.d("Asynchronous sent " + numberOfBytesSent + " bytes");
			Raise_TX(this, numberOfBytesSent);
		}
		#endregion

		public override String ToString()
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

		private static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(UDP).FullName);

	}
}
