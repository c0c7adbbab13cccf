// Stand-in for the Crestron Home (RAD) driver framework's AV receiver parts, which no package
// registry serves. It is not the host: it only lets the driver run, and reports what the driver
// tells it through ABasicAVReceiver.StateChange, which the example prints.
using System;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Transports;

namespace Crestron.RAD.Common.Enums
{
    /// <summary>
    /// Audio inputs; drivers use their own numbers (1800 and up).
    /// </summary>
    public enum AudioConnections
    {
        None = 0
    }

    /// <summary>
    /// Video inputs; drivers use their own numbers (1800 and up).
    /// </summary>
    public enum VideoConnections
    {
        None = 0
    }

    public enum ArrowDirections
    {
        Up,
        Down,
        Left,
        Right
    }

    public enum AvrStateObjects
    {
        Volume
    }

    public enum CommonCommandGroupType
    {
        Unknown
    }
}

namespace Crestron.RAD.Common.Interfaces
{
    /// <summary>
    /// A driver reached over TCP/IP.
    /// </summary>
    public interface ITcp
    {
        int Port { get; }
        void Initialize(SimplSharp.IPAddress ipAddress, int port);
    }

    /// <summary>
    /// A driver that can be reached over a serial port.
    /// </summary>
    public interface ISerial
    {
    }
}

namespace Crestron.RAD.Common.Transports
{
    /// <summary>
    /// The framework's TCP transport; this stand-in opens nothing.
    /// </summary>
    public class TcpTransport
    {
        public void Stop()
        {
        }
    }
}

namespace Crestron.RAD.Common.BasicDriver
{
    /// <summary>
    /// Settings a response validator is built with.
    /// </summary>
    public class DataValidation
    {
    }

    /// <summary>
    /// A response as a validator judged it.
    /// </summary>
    public class ValidatedRxData
    {
        public ValidatedRxData(bool ready, string data)
        {
        }
    }

    /// <summary>
    /// Judges whether received text is a whole response.
    /// </summary>
    public abstract class ResponseValidation
    {
        protected ResponseValidation(byte id, DataValidation dataValidation)
        {
        }

        public byte Id { get; set; }
        public DataValidation DataValidation { get; set; }

        public abstract ValidatedRxData ValidateResponse(string response, CommonCommandGroupType commandGroup);
    }
}

namespace Crestron.RAD.DeviceTypes.RADAVReceiver
{
    /// <summary>
    /// Volume state a driver reports.
    /// </summary>
    public class Volume
    {
        public bool MuteIsOn { get; set; }
        public uint VolumeIs { get; set; }

        public override string ToString()
        {
            return "volume " + VolumeIs + (MuteIsOn ? " muted" : "");
        }
    }

    /// <summary>
    /// The protocol half of an AV receiver driver: the host's calls arrive here, and what the
    /// driver reports goes out as StateChange (name, value).
    /// </summary>
    public abstract class AAVReceiverProtocol
    {
        private uint _maxVolume;
        private uint _unscaledVolume;
        private uint _unscaledRampingVolume;

        protected AAVReceiverProtocol(TcpTransport transport, byte id)
        {
        }

        /// <summary>
        /// Raised with what the driver reported, e.g. ("Power", "ON").
        /// </summary>
        public event Action<string, object> StateChange;

        public ResponseValidation ResponseValidation { get; set; }
        public bool EnableLogging { get; set; }

        public uint MaxVolume
        {
            get { return _maxVolume; }
            set { _maxVolume = value; Report("MaxVolume", value); }
        }

        public uint UnscaledVolumeIs
        {
            get { return _unscaledVolume; }
            set { _unscaledVolume = value; Report("UnscaledVolume", value); }
        }

        public uint UnscaledRampingVolumeIs
        {
            get { return _unscaledRampingVolume; }
            set { _unscaledRampingVolume = value; Report("UnscaledRampingVolume", value); }
        }

        private void Report(string name, object value)
        {
            Action<string, object> handler = StateChange;
            if (handler != null)
            {
                handler(name, value);
            }
        }

        public virtual void Initialize(object driverData)
        {
        }

        public virtual void Dispose()
        {
        }

        protected void DeConstructPower(string response) { Report("Power", response); }
        protected void DeConstructMute(string response) { Report("Mute", response); }
        protected void DeConstructVolume(string response) { Report("Volume", response); }
        protected void DeConstructInput(string response) { Report("Input", response); }
        protected void DeConstructAudioInput(string response) { Report("AudioInput", response); }
        protected void FireEvent(AvrStateObjects stateObject, object value) { Report(stateObject.ToString(), value); }
        protected void ConnectionChanged(bool connected) { Report("Connected", connected); }
        protected void Log(string message) { Report("Log", message); }

        public abstract void PowerOn();
        public abstract void PowerOff();
        public abstract void MuteOn();
        public abstract void MuteOff();
        public abstract void Mute();
        public abstract void SetVolume(uint volume);
        public abstract void PressVolumeUp();
        public abstract void PressVolumeDown();
        public abstract void ReleaseVolume();
        public abstract void SetVideoInput(VideoConnections videoConnection);
        public abstract void SetAudioInput(AudioConnections audioConnection);
        public abstract void PressArrowKey(ArrowDirections direction);
        public abstract void Menu();
        public abstract void Home();
        public abstract void SetUserAttribute(string attributeId, string attributeValue);
        public abstract void SetUserAttribute(string attributeId, bool attributeValue);
    }

    /// <summary>
    /// The driver class Crestron Home loads: the host calls these, and they go on to the protocol.
    /// </summary>
    public abstract class ABasicAVReceiver : IDisposable
    {
        private AAVReceiverProtocol _protocol;

        /// <summary>
        /// Raised with what the protocol reported, e.g. ("Power", "ON").
        /// </summary>
        public event Action<string, object> StateChange;

        /// <summary>
        /// Handed on to the protocol when it is set.
        /// </summary>
        public bool EnableLogging { get; set; }

        public AAVReceiverProtocol ReceiverProtocol
        {
            get { return _protocol; }
            protected set
            {
                _protocol = value;
                _protocol.EnableLogging = EnableLogging;
                _protocol.StateChange += (name, state) =>
                {
                    Action<string, object> handler = StateChange;
                    if (handler != null)
                    {
                        handler(name, state);
                    }
                };
            }
        }

        public byte Id { get; set; }
        public int Port { get; protected set; }

        public abstract void Connect();
        public abstract void Disconnect();
        public abstract void Reconnect();

        public void PowerOn() { ReceiverProtocol.PowerOn(); }
        public void PowerOff() { ReceiverProtocol.PowerOff(); }
        public void MuteOn() { ReceiverProtocol.MuteOn(); }
        public void MuteOff() { ReceiverProtocol.MuteOff(); }
        public void Mute() { ReceiverProtocol.Mute(); }
        public void SetVolume(uint volume) { ReceiverProtocol.SetVolume(volume); }
        public void PressVolumeUp() { ReceiverProtocol.PressVolumeUp(); }
        public void PressVolumeDown() { ReceiverProtocol.PressVolumeDown(); }
        public void ReleaseVolume() { ReceiverProtocol.ReleaseVolume(); }
        public void SetVideoInput(VideoConnections videoConnection) { ReceiverProtocol.SetVideoInput(videoConnection); }
        public void SetAudioInput(AudioConnections audioConnection) { ReceiverProtocol.SetAudioInput(audioConnection); }
        public void PressArrowKey(ArrowDirections direction) { ReceiverProtocol.PressArrowKey(direction); }
        public void Menu() { ReceiverProtocol.Menu(); }
        public void Home() { ReceiverProtocol.Home(); }
        public void SetUserAttribute(string attributeId, string attributeValue) { ReceiverProtocol.SetUserAttribute(attributeId, attributeValue); }
        public void SetUserAttribute(string attributeId, bool attributeValue) { ReceiverProtocol.SetUserAttribute(attributeId, attributeValue); }

        public virtual void Dispose()
        {
            if (ReceiverProtocol != null)
            {
                ReceiverProtocol.Dispose();
            }
        }
    }
}
