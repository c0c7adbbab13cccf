/*
 * Defines the delegates and interfaces shared by comms objects, and a TCP client that wraps the
 * Crestron TCPClient. Initialise only stores host, port and buffer size. Connect builds the
 * Crestron client on first use and starts an asynchronous connect, with results arriving through
 * the socket status handler. That handler raises the base Socket status event and
 * onConnectionStatusChanged, and on connect it starts a receive loop that re-arms itself after
 * each chunk. Sends report the bytes written through Raise_TX.
 */
using System;
using System.Linq;
using Crestron.SimplSharp;
using Crestron.SimplSharpPro;
using System.Net.NetworkInformation;
using Janus.Comms;
using Janus.Debug;


namespace Janus.Comms
{
	internal delegate void ConnectionStatusChangedEventHandler(bool isConnected);
	internal delegate void ReceivedFromHTTPEventHandler(HTTPResp response);
	/// <summary>
	/// Carries the failing request with its HTTP status code and body text, so handlers can tell
	/// which request failed.
	/// </summary>
	internal delegate void ErrorFromHTTPEventHandler(HTTPReq request, int statusCode, string content);
	internal delegate void PrintDebug(string str);
	internal delegate void ReceivedFromNetworkEventHandler(byte[] data);
	#region Interfaces
	/// <summary>
	/// This interface is exto unify the diferences between different kind of comms objects.
	/// It also allows them to work asycronously.
	/// </summary>
	internal interface CommsInterface
	{
		void Connect();
		void Disconnect();
		bool IsConnected { get; }
		void SendData(byte[] data);

		event ConnectionStatusChangedEventHandler onConnectionStatusChanged;
		event ReceivedFromNetworkEventHandler onReceivedFromNetwork;
	}

	internal interface ExtendedCommsInterface : CommsInterface {
		/// <summary>
		/// Adds an overload that takes a message object as well as the raw byte array from
		/// CommsInterface.
		/// </summary>
		void SendData(object msg);
	}

	/// <summary>
	/// Works by request and response rather than by byte stream, and reports HTTP errors through a
	/// separate event.
	/// </summary>
	internal interface HttpCommsInterface
	{
		void Connect();
		void Disconnect();
		bool IsConnected { get; }
		void SendRequest(HTTPReq request, int timeout);

		event ConnectionStatusChangedEventHandler onConnectionStatusChanged;
		event ReceivedFromHTTPEventHandler onReceivedFromServer;
		event ErrorFromHTTPEventHandler onReceivedHttpError;
	}

	internal interface IServerRequestHandler
	{
		void HandleResponse(string response);
	}

	internal interface SocketClient : CommsInterface
	{
		int Port { get; }
		string RemoteAddress { get; }
		string LocalAddress { get; }

		event Socket.J_SocketStatusChangeEventHandler SocketStatusChange;
		event Socket.J_SocketRXEventHandler DataRX;
		event Socket.J_SocketTXEventHandler DataTX;

		void SendDataASync(byte[] theData);
		void ConnectTo(string host, int port, int bufferSize);
		void ConnectTo(string host, int port);
	}
	#endregion
}

//*****************************************************************************
// IP Client
//  - wraps TCPClient
//  - notifications
//     - Connecting
//     - Connected
//     - Disconnected
//     - DataRX(byte[])
//     - DataTX(uint)
//*****************************************************************************
namespace Janus.Comms {
	/// <summary>
	/// The Crestron client is created once and then reused for every later connect and send.
	/// </summary>
	internal sealed class TCPSocketClient : Socket, SocketClient, CommsInterface {
		/// <summary>
		/// Null until the first ConnectTo; once it exists, ConnectTo ignores its host, port and
		/// buffer arguments and only restarts the asynchronous connect.
		/// </summary>
		private global::Crestron.SimplSharp.CrestronSockets.TCPClient _client;

		private string _host;
		private int _port;
		private int _bufferSize;

		#region CommsInterface Members
		public event ConnectionStatusChangedEventHandler onConnectionStatusChanged;
		public event ReceivedFromNetworkEventHandler onReceivedFromNetwork;
		#endregion

		#region SocketClient Members
		public TCPSocketClient() {
		}

		/// <summary>
		/// Stores values only; it neither connects nor changes an existing client, so Connect must
		/// follow.
		/// </summary>
		public void Initialise(String host, int port, int bufferSize) {
			_host = host;
			_port = port;
			_bufferSize = bufferSize;
		}

		/// <summary>
		/// Disconnect runs first, so listeners receive a disconnected notification even if no
		/// connection was ever made.
		/// </summary>
		public void Dispose() {
			Disconnect();
			if (_client != null) {
				_client.Dispose ();
			}
		}

		public bool IsConnected {
			get {
				// Only SOCKET_STATUS_CONNECTED counts; a client still waiting to connect reports
				// false.
				return (_client != null && _client.ClientStatus == global::Crestron.SimplSharp.CrestronSockets.SocketStatus.SOCKET_STATUS_CONNECTED);
			}
		}

		public int Port {
			get {
				if (_client != null)
				{
					return _client.PortNumber;
				}
				return 0;
			}
		}

		public string RemoteAddress {
			get {
				if (_client != null)
				{
					return _client.AddressClientConnectedTo;
				}
				return "0.0.0.0";
			}
		}

		public string LocalAddress {
			get {
				return "1.2.3.4";
			}
		}
		public void Connect()
		{
			if (_client == null) {
				ConnectTo (_host, _port, _bufferSize);
			} else {
				// The completion callback is empty because the outcome is reported through
				// _onCrestronSocketChange.
				_client.ConnectToServerAsync ((t) => { });
			}
		}

		public override void ConnectTo(string host, int port, int bufferSize)
		{
			DBG.d("Connect to: " + host + ":" + port + " with a buffer of: " + bufferSize + " bytes");
			if (_client == null) {
				_client = new global::Crestron.SimplSharp.CrestronSockets.TCPClient(host, port, bufferSize);
				// Subscribed only when the client is created, so repeated connects do not attach
				// the handler more than once.
				_client.SocketStatusChange += _onCrestronSocketChange;

				_client.ConnectToServerAsync((t) => { });
			} else {
				_client.ConnectToServerAsync((t) => { });
			}
		}
		public override void ConnectTo(string host, int port) {
			// DEFAULT_BUFFERSIZE comes from the Socket base class.
			ConnectTo(host, port, DEFAULT_BUFFERSIZE);
		}

		public override void Disconnect()
		{
			DBG.d("Disconnecting: " + RemoteAddress + ":" + Port);
			if (_client != null) {
				_client.DisconnectFromServer();
			}
			// Both notifications are raised directly, whether or not a client exists, without
			// waiting for a Crestron status callback.
			Raise_SocketStatusChange(this, J_SocketStatus.DISCONNECTED);
			if (onConnectionStatusChanged != null) { onConnectionStatusChanged(false); };
		}

		/// <summary>
		/// Needs a client from an earlier connect, because _client is used without a null check. A
		/// 12-byte send that returns SOCKET_OK reports 12 through Raise_TX; any other result
		/// reports 0.
		/// </summary>
		public override void SendData(byte[] theData)
		{
			int numBytesSent = 0;
			DBG.d("Attempting synchronous send of " + theData.Length + " bytes");
			global::Crestron.SimplSharp.CrestronSockets.SocketErrorCodes result = _client.SendData(theData, theData.Length);
			if (result == global::Crestron.SimplSharp.CrestronSockets.SocketErrorCodes.SOCKET_OK)
			{
				numBytesSent = theData.Length;
			}
			DBG.d("Synchronous sent " + numBytesSent + " bytes");
			Raise_TX(this, numBytesSent);

		}

		/// <summary>
		/// Success is reported later by _onCrestronSocketSend with the real byte count; if the send
		/// cannot be queued, 0 is reported at once.
		/// </summary>
		public override void SendDataASync(byte[] theData)
		{
			bool success = true;
			DBG.d("Attempting asynchronous send of " + theData.Length + " bytes");
			global::Crestron.SimplSharp.CrestronSockets.SocketErrorCodes result = _client.SendDataAsync(theData, theData.Length, _onCrestronSocketSend);
			if (result != global::Crestron.SimplSharp.CrestronSockets.SocketErrorCodes.SOCKET_OK)
			{
				// Socket error
				success = false;
			}
			if (!success)
			{
				DBG.d("Asynchronous send failed");
				Raise_TX(this, 0);
			}
		}
		#endregion

		#region Private Callback Methods
		/// <summary>
		/// Maps CONNECTED to CONNECTED and WAITING to CONNECTING, and every other status to
		/// DISCONNECTED. onConnectionStatusChanged gets true only for CONNECTED, so CONNECTING
		/// reports false.
		/// </summary>
		private void _onCrestronSocketChange(global::Crestron.SimplSharp.CrestronSockets.TCPClient myTCPClient, global::Crestron.SimplSharp.CrestronSockets.SocketStatus clientSocketStatus)
		{
			bool isConnected = false;
			DBG.d("_onCrestronSocketChange() - " + clientSocketStatus);
			J_SocketStatus result;
			switch (clientSocketStatus)
			{
				case global::Crestron.SimplSharp.CrestronSockets.SocketStatus.SOCKET_STATUS_CONNECTED:
					result = J_SocketStatus.CONNECTED;
					isConnected = true;
					break;
				case global::Crestron.SimplSharp.CrestronSockets.SocketStatus.SOCKET_STATUS_WAITING:
					result = J_SocketStatus.CONNECTING;
					break;
				default:
					result = J_SocketStatus.DISCONNECTED;
					break;
			}
			Raise_SocketStatusChange(this, result);
			if (onConnectionStatusChanged != null) { onConnectionStatusChanged(isConnected); };
			// Arms the first receive for each connection; _onCrestronSocketReceive keeps the loop
			// going after that.
			if (J_SocketStatus.CONNECTED == result)
			{
				// We train the FPD for this now! This is the only way we're going to get data back!
				_client.ReceiveDataAsync(_onCrestronSocketReceive);
			}
		}

		/// <summary>
		/// A count of zero or less skips the re-arm, so reception stops until the next CONNECTED
		/// status arms it again.
		/// </summary>
		private void _onCrestronSocketReceive(global::Crestron.SimplSharp.CrestronSockets.TCPClient myTCPClient, int numberOfBytesReceived)
		{
			if (numberOfBytesReceived > 0)
			{
				DBG.d("_onCrestronSocketReceive() - " + numberOfBytesReceived);
				// Copies only the bytes just received from the shared buffer. For example, 5 bytes
				// give a 5-element array that the next receive cannot overwrite.
				byte[] data = myTCPClient.IncomingDataBuffer.Take(numberOfBytesReceived).ToArray();
				// Catches subscriber exceptions so that a failing handler cannot prevent the
				// re-arm below.
				try {
					Raise_RX(this, data);
					if (onReceivedFromNetwork != null) { onReceivedFromNetwork (data); }
				} catch (Exception e) {
					DBG.e ("Raise ex: " + e.ToString ());
				}
				myTCPClient.ReceiveDataAsync(_onCrestronSocketReceive);
			}

		}

		private void _onCrestronSocketSend(global::Crestron.SimplSharp.CrestronSockets.TCPClient myTCPClient, int numberOfBytesSent)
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

		/// <summary>
		/// One logger shared by all instances, tagged with the class's full name.
		/// </summary>
		private static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(TCPSocketClient).FullName);


	}
}
