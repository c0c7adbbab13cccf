using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Transports;
using Crestron.RAD.Drivers.AVReceivers;
using Crestron.SimplSharp;

namespace Janus.Crestron.Arcam.SA30Series
{
    /// <summary>
    /// The AV receiver driver Crestron Home loads for the SA30 series over IP.
    /// </summary>
    public class AvReceiverTcp : AvReceiver
    {
        protected static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(AvReceiverTcp).FullName);

        /// <summary>
        /// Makes the protocol, which connects the engine to address (on the amplifier's port).
        /// </summary>
        public override void Initialize(IPAddress address, int port)
        {
            DBG.i("Initialize " + address + ":" + port);
            Port = port;
            Protocol protocol = new Protocol(new TcpTransport(), Id, address.ToString());
            protocol.ResponseValidation = new DelimiterValidator(Id, new DataValidation());
            ReceiverProtocol = protocol;
            protocol.Initialize(null);
        }
    }
}
