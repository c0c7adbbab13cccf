using Crestron.SimplSharp.CrestronSockets;

namespace Janus.Comms
{
	/// <summary>
	/// The TLS twin of TCPSocketClient: the same client over a SecureTCPClient.
	/// </summary>
	class SSLSocketClient : TCPSocketClient
	{
		protected override TCPClient NewClient(string host, int port, int bufferSize)
		{
			return new SecureTCPClient(host, port, bufferSize);
		}
	}
}
