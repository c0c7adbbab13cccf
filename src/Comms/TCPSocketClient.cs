/*
 * Adapts a Crestron TCPClient to the Socket, SocketClient and CommsInterface contracts. Initialise
 * only stores host, port and buffer size; the first Connect creates the client through NewClient,
 * subscribes to its status changes and starts an asynchronous connect, while later calls reconnect
 * that same client. The status callback maps Crestron states to J_SocketStatus, notifies both the
 * base events and onConnectionStatusChanged, and on connection starts a receive loop that re-arms
 * itself after every non-empty read. Sends report their byte counts through Raise_TX, either
 * immediately or from the asynchronous send callback.
 */
using System;
using Janus.Debug;
using System.Linq;

using Crestron.SimplSharp.CrestronSockets;

namespace Janus.Comms
{
	class TCPSocketClient : Socket, SocketClient, CommsInterface
	{
		static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug( typeof(TCPSocketClient).FullName );

        public event ConnectionStatusChangedEventHandler onConnectionStatusChanged;
		public event ReceivedFromNetworkEventHandler onReceivedFromNetwork;

		public TCPSocketClient() { }

		/// <summary>
		/// Stays null until the first connect; after that the same instance is reused for every
		/// reconnect until Dispose.
		/// </summary>
		TCPClient _client;

		string _host;
		int _port;
		int _bufferSize;

        public void Initialise(string host, int port, int bufferSize)
        {
            _host = host;
            _port = port;
            _bufferSize = bufferSize;
        }

        /**
         * Disconnect and free the real TCPClient object.
         */
        public void Dispose()
		{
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
				return _client != null && _client.ClientStatus == global::Crestron.SimplSharp.CrestronSockets.SocketStatus.SOCKET_STATUS_CONNECTED;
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
					return _client.AddressClientConnectedTo;
				}
				return "0.0.0.0";
			}
		}

		public string LocalAddress
		{
			get
			{
				// Sadly the 3 series does not have the concept of a "local" IP
				return "1.2.3.4";
			}
		}

		#region Connect/Disconnect

		public void Connect()
		{
            // Initialise must run first, since the stored host, port and buffer size are what
            // create the client.
            if (_client == null)
            {
                ConnectTo(_host, _port, _bufferSize);
            }
            else
            {
                // The empty callback means connection results arrive only through the
                // SocketStatusChange handler.
                _client.ConnectToServerAsync((t) => { });
            }
        }

		/**
		 * This creates a real TCPClient object.
		 */
		public override void ConnectTo(string host, int port, int bufferSize)
		{
			DBG.d("Connect to: " + host + ":" + port + " with a buffer of: " + bufferSize + " bytes");

			// The arguments only take effect on the first call; once a client exists, later calls
			// reconnect it whatever host or port is passed.
			if (_client == null)
			{
				_client = NewClient(host, port, bufferSize);

				// Subscribing only when the client is created keeps the handler from being
				// attached more than once.
				_client.SocketStatusChange += new TCPClientSocketStatusChangeEventHandler(_onCrestronSocketChange);

				_client.ConnectToServerAsync((t) => { });
			}
			else
			{
				_client.ConnectToServerAsync((t) => { });
			}
		}

		/// <summary>
		/// Makes the client that ConnectTo connects; SSLSocketClient makes a TLS one.
		/// </summary>
		protected virtual TCPClient NewClient(string host, int port, int bufferSize)
		{
			return new TCPClient(host, port, bufferSize);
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
				_client.DisconnectFromServer();
			}
			// Listeners are told of the disconnect straight away, even when no client was ever
			// created.
			Raise_SocketStatusChange(this, Socket.J_SocketStatus.DISCONNECTED);
            if (onConnectionStatusChanged != null)
            {
                onConnectionStatusChanged(false);
            }
        }
		#endregion


		#region Send/Receive
		public override void SendData(byte[] theData)
		{
			int numBytesSent = 0;
			DBG.d("Attempting synchronous send of " + theData.Length + " bytes");
			SocketErrorCodes result = _client.SendData(theData, theData.Length);
			// Reports either the full length or 0; a failed send never reports a partial count.
			if (result == SocketErrorCodes.SOCKET_OK)
			{
				numBytesSent = theData.Length;
			}
			DBG.d("Synchronous sent " + numBytesSent + " bytes");
			Raise_TX(this, numBytesSent);
		}

		public override void SendDataASync(byte[] theData)
		{
			bool ok = true;
			DBG.d("Attempting asynchronous send of " + theData.Length + " bytes");
			SocketErrorCodes result = _client.SendDataAsync(theData, theData.Length, _onCrestronSocketSend);
			// On success the byte count is reported later by _onCrestronSocketSend, so only
			// failure reports 0 here.
			if (result != SocketErrorCodes.SOCKET_OK)
			{
				ok = false;
			}
			if (!ok)
			{
				DBG.d("Asynchronous send failed");
				Raise_TX(this, 0);
			}
		}

		#endregion

		#region Callbacks from Crestron lowlevel socket code

		void _onCrestronSocketChange(TCPClient myTCPClient, SocketStatus clientSocketStatus)
		{
            bool connected = false;
            DBG.d("_onCrestronSocketChange() - " + clientSocketStatus);
			J_SocketStatus jstatus;
			switch (clientSocketStatus)
			{
				case SocketStatus.SOCKET_STATUS_CONNECTED:
					jstatus = J_SocketStatus.CONNECTED;
                    connected = true;
                    break;
				// A failed connect is reported as CONNECTING rather than DISCONNECTED; every
				// status other than these two becomes DISCONNECTED.
				case SocketStatus.SOCKET_STATUS_CONNECT_FAILED:
					jstatus = J_SocketStatus.CONNECTING;
					break;
				default:
					jstatus = J_SocketStatus.DISCONNECTED;
					break;
			}
			Raise_SocketStatusChange(this, jstatus);

            if (onConnectionStatusChanged != null)
            {
                onConnectionStatusChanged(connected);
            }

			// If we are connected, start receiving data
			if (J_SocketStatus.CONNECTED == jstatus)
			{
				// The receive loop starts only here, so no data is read before the connection is
				// up.
				_client.ReceiveDataAsync(_onCrestronSocketReceive);
			}
		}


		void _onCrestronSocketReceive(TCPClient myTCPClient, int numberOfBytesReceived)
		{
			// A zero count ends the loop, because no new ReceiveDataAsync is issued until the next
			// CONNECTED status.
			if (numberOfBytesReceived > 0)
			{
                DBG.d("_onCrestronSocketReceive() - " + numberOfBytesReceived);

				// Copies just the received bytes, e.g. 5 bytes received gives a 5-byte array
				// regardless of the buffer size.
				byte[] data = myTCPClient.IncomingDataBuffer.Take(numberOfBytesReceived).ToArray();

				try
				{
					Raise_RX(this, data);

					if (onReceivedFromNetwork != null)
                    {
                        onReceivedFromNetwork(data);
                    }

				}
				catch (Exception e)
				{
					// Listener exceptions are logged and swallowed so the receive below is still
					// re-armed.
					DBG.e("Raise ex: " + e.ToString());
				}

				// Setup for more data...
				myTCPClient.ReceiveDataAsync(_onCrestronSocketReceive);
			}
		}

		void _onCrestronSocketSend(TCPClient myTCPClient, int numberOfBytesSent)
		{
			DBG.d("Asynchronous sent " + numberOfBytesSent + " bytes");
			Raise_TX(this, numberOfBytesSent);
		}

		#endregion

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
	}
}
