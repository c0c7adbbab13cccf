/*
 * Abstract base for SA30 series receiver drivers that forwards Connect, Disconnect and Reconnect
 * to the matching do methods on ReceiverProtocol cast to Protocol; subclasses supply Initialize.
 */
namespace Janus.Crestron.Arcam.SA30Series
{
	using System;

	using global::Crestron.RAD.Common.Enums;
	using global::Crestron.RAD.Common.BasicDriver;
	using global::Crestron.RAD.DeviceTypes.RADAVReceiver;
	using global::Crestron.RAD.Common.Interfaces;
	using global::Crestron.RAD.Common;
	using global::Crestron.SimplSharp;

	public abstract class AvReceiver : ABasicAVReceiver, ITcp, ISerial, IDisposable
	{
		#region Events

        /// <summary>
        /// Exposes the inherited Port through the explicit ITcp member.
        /// </summary>
        int global::Crestron.RAD.Common.Interfaces.ITcp.Port => Port;

        #endregion

        #region Interface Functions
        public abstract void Initialize(IPAddress address, int port);

		/// <summary>
		/// The cast throws InvalidCastException if ReceiverProtocol is not a Protocol.
		/// </summary>
		public override void Connect()
		{
			((Protocol)ReceiverProtocol).doConnect();
		}

		public override void Disconnect()
		{
            ((Protocol)ReceiverProtocol).doDisconnect();
		}

		public override void Reconnect()
		{
            ((Protocol)ReceiverProtocol).doReconnect();
        }
        #endregion
    }
}
