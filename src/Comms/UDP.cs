/*
 * Wraps a Crestron UDPServer as a Socket. ConnectTo replaces any earlier server, enables the new
 * one, arms a receive loop that raises RX per datagram and raises CONNECTED. Sends report their
 * byte count through TX, either at once or from the send callback. Disconnect disables the server
 * and raises DISCONNECTED.
 */
using Janus.Debug;
using System.Linq;

using Crestron.SimplSharp.CrestronSockets;


namespace Janus.Comms
{
	/// <summary>
	/// UDP wrapper over a UDPServer. CONNECTED is raised as soon as it is enabled, because UDP has
	/// no handshake.
	/// </summary>
	sealed class UDP : Socket
	{
		static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug( typeof(UDP).FullName );

		public UDP() { }

		UDPServer _client;


		public void Dispose()
		{
			// Disconnect raises DISCONNECTED before the server is freed, even when none exists.
			Disconnect();
			if (_client != null)
			{
				_client.Dispose();
			}
		}


		public bool IsConnected
		{
			get
			{
				return _client != null && _client.ServerStatus == global::Crestron.SimplSharp.CrestronSockets.SocketStatus.SOCKET_STATUS_CONNECTED;
			}
		}

		public int Port
		{
			get
			{
				if( _client != null ) {
					return _client.PortNumber;
				}
				return 0;
			}
		}

		public string RemoteAddress
		{
			get
			{
				if( _client != null ) {
					return _client.AddressToAcceptConnectionFrom;
				}
				return "0.0.0.0";
			}
		}

		public string LocalAddress
		{
			get
			{
				if( _client != null ) {
					// The sender of the last datagram received, not a local address.
					return _client.IPAddressLastMessageReceivedFrom;
				}
				return "0.0.0.0";
			}
		}

		#region Crestron UDP Support Functions

		private void SetLocalEndPoint()
		{
		}
		#endregion

		public override void ConnectTo(string host, int port, int bufferSize)
		{
			DBG.d("Connect to: " + host + ":" + port + " with a buffer of: " + bufferSize + " bytes");

			// Each call replaces the previous server, which is disposed first.
			if (_client != null)
			{
				_client.Dispose();
			}
			_client = new UDPServer(host, port, bufferSize);
			SocketErrorCodes result = _client.EnableUDPServer();
			// On failure the new, unenabled server stays in _client with no receive armed and no
			// status event raised.
			if (result != SocketErrorCodes.SOCKET_OK)
			{
				DBG.e("UDP Error: " + result.ToString());
				return;
			}
			// Armed before CONNECTED is raised, so a receive is pending by the time listeners
			// react.
			_client.ReceiveDataAsync(_onCrestronSocketReceive);

			Raise_SocketStatusChange(this, Socket.J_SocketStatus.CONNECTED);
		}

		public override void ConnectTo(string host, int port)
		{
			ConnectTo(host, port, Socket.DEFAULT_BUFFERSIZE);
		}

		public override void Disconnect()
		{
			DBG.d("Disconnecting: " + RemoteAddress + ":" + Port);
			if (_client != null)
			{
				// The server is disabled but kept, so Port and addresses still read from it.
				_client.DisableUDPServer();
			}
			Raise_SocketStatusChange(this, Socket.J_SocketStatus.DISCONNECTED);
		}
		#region Send/Receive

		public override void SendData(byte[] theData)
		{
			int numBytesSent = 0;
			// TX reports the full length only on SOCKET_OK, and 0 otherwise.
			SocketErrorCodes result = _client.SendData(theData, theData.Length);
			if (result == SocketErrorCodes.SOCKET_OK)
			{
				numBytesSent = theData.Length;
			}
			else 
			{
				DBG.e ("UDP Error: " + result.ToString ());
			}
			DBG.d("Synchronous sent " + numBytesSent + " bytes");
			Raise_TX(this, numBytesSent);
		}

		public override void SendDataASync(byte[] theData)
		{
			bool ok = true;
			DBG.d("Attempting asynchronous send of " + theData.Length + " bytes");
			// Accepted sends report their count later through _onCrestronSocketSend; only a
			// rejected one raises TX here, with 0.
			SocketErrorCodes result = _client.SendDataAsync(theData, theData.Length, _onCrestronSocketSend);
			// A broadcast result is treated as success.
			if (result != SocketErrorCodes.SOCKET_OK && SocketErrorCodes.SOCKET_CONNECTION_IS_BROADCAST != result )
			{
				ok = false;
				DBG.w( "Asynchronous send failed "+result );
			}
			if (!ok)
			{
				DBG.w("Asynchronous send failed");
				Raise_TX(this, 0);
			}
		}

		#endregion

		#region Callbacks from Crestron lowlevel socket code

		void _onCrestronSocketReceive(UDPServer myUDPClient, int numberOfBytesReceived)
		{
			if (numberOfBytesReceived > 0)
			{
				// Take copies just this datagram's bytes into a new array, so listeners don't
				// share the server's reused buffer.
				byte[] data = myUDPClient.IncomingDataBuffer.Take(numberOfBytesReceived).ToArray();

				Raise_RX(this, data);

				// Setup for more data...
				myUDPClient.ReceiveDataAsync(_onCrestronSocketReceive);
			}
		}

		void _onCrestronSocketSend(UDPServer myUDPClient, int numberOfBytesSent)
		{
			DBG.d("Asynchronous sent " + numberOfBytesSent + " bytes");
			Raise_TX(this, numberOfBytesSent);
		}

		#endregion


		public override string ToString()
		{
			if (IsConnected)
			{
				// Shows the last sender, then the accepted host and port.
				return LocalAddress + " is connected to " + RemoteAddress + ":" + Port;
			}
			else
			{
				return "Not Connected";
			}
		}
	}
}
