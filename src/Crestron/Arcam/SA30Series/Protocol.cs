/*
 * Drives zone 1 of an Arcam AV receiver as a Crestron AV receiver driver, delegating all device
 * traffic to an AVRCS instance rather than the base transport. Initialize creates that instance,
 * wires four feedback callbacks and opens a TCP connection on port 50000. Incoming joins are
 * turned into the base class's DeConstruct calls, volume events and connection changes, while the
 * public overrides translate user actions into AVRCS command calls with fixed zone and command
 * strings. Two lookup tables map enum source values to the device's source names, and a volume
 * scale sits between the 0–100 user range and MaxVolume.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.DeviceTypes.RADAVReceiver;

namespace Janus.Crestron.Arcam.SA30Series
{
    internal class Protocol : AAVReceiverProtocol
    {
        /// <summary>
        /// Shared by every instance; tagged with the AVRCS type name, so its output is grouped with
        /// AVRCS messages.
        /// </summary>
        protected static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(AVRCS).FullName);

        public AVRCS instance;
        protected string _ipAddress;
        /// <summary>
        /// Holds two scaled zone volumes, indexed zone-1, so index 0 is zone 1 and index 1 is zone
        /// 2.
        /// </summary>
        protected uint[] _volume;
        /// <summary>
        /// Latest mute state from digital feedback; analogFeedbackProc copies it into each Volume
        /// event so volume updates carry the current mute flag.
        /// </summary>
        protected bool _mute;

        /// <summary>
        /// Maps the numeric source values to the device's source names; the names are appended to
        /// "ZONE 1 " when selecting an input and searched in reverse when feedback names a source.
        /// </summary>
        protected readonly Dictionary<AudioConnections, string> audioSourceLookup =
            new Dictionary<AudioConnections, string>
        {
            { (AudioConnections)1800, ("PVR") },
            { (AudioConnections)1801, ("USB") },
            { (AudioConnections)1802, ("BD") },
            { (AudioConnections)1803, ("SAT") },
            { (AudioConnections)1804, ("AV") },
            { (AudioConnections)1805, ("GAME") },
            { (AudioConnections)1806, ("STB") },
            { (AudioConnections)1807, ("ARC") },
            { (AudioConnections)1808, ("CD") },
            { (AudioConnections)1809, ("AUX") },
            { (AudioConnections)1810, ("NET") },
            { (AudioConnections)1811, ("PHONO") }
        };


        /// <summary>
        /// Holds only the sources with video; a connection missing from this table makes
        /// SetVideoInput log an error and send nothing.
        /// </summary>
        protected readonly Dictionary<VideoConnections, string> videoSourceLookup =
            new Dictionary<VideoConnections, string>
        {
            { (VideoConnections)1800, ("PVR") },
            { (VideoConnections)1802, ("BD") },
            { (VideoConnections)1803, ("SAT") },
            { (VideoConnections)1804, ("AV") },
            { (VideoConnections)1805, ("GAME") },
            { (VideoConnections)1806, ("STB") }
        };

        public Protocol(global::Crestron.RAD.Common.Transports.TcpTransport transport, byte id, string ipAddress)
            : base(transport, id)
        {
            // The base-class transport is stopped here because the device link is opened
            // separately by AVRCS in Initialize.
            transport.Stop();
            _ipAddress = ipAddress;
        }

        public override void Dispose()
        {
            base.Dispose();
            DBG.d("HOME Dispose");

            instance.Dispose();
        }

        public override void Initialize(object driverData)
        {
            base.Initialize(driverData);
            _volume = new uint[2];
            // The callbacks are assigned before CreateTCPConnection, so feedback raised once the
            // connection opens already reaches the handlers below.
            instance = new AVRCS();
            instance.DigitalOutCallbackFn = digitalFeedbackProc;
            instance.AnalogOutCallbackFn = analogFeedbackProc;
            instance.StrOutCallbackFn = stringFeedbackProc;
            instance.StrOutArrayCallbackFn = stringArrayProc;
            // Crestron Home polls only source, volume, mute and power.
            instance.limitPoll = (int)AVRCS.PollMode.HOME;
            instance.CreateTCPConnection(_ipAddress, 50000);
            // Sets the default upper bound for volume scaling; the "Max Volume" user attribute can
            // later replace it.
            MaxVolume = 99;
        }

        /// <summary>
        /// Mute and power joins act only on value 1, so a 0 on a join is ignored and the opposite
        /// join carries the change. The connected join forwards both states to ConnectionChanged.
        /// </summary>
        private void digitalFeedbackProc(ushort type, ushort value)
        {
            DBG.d("digitalFeedbackProc - Type : " + type + " - Value : " + value);
            switch (type)
            {
                case (ushort)AVRCS.DigitalJoin.ZONE1_MUTE_IS_OFF:
                    if (value == 1)
                    {
                        DeConstructMute("Z1MOFF");
                        _mute = false;
                    }
                    break;
                case (ushort)AVRCS.DigitalJoin.ZONE1_MUTE_IS_ON:

                    if (value == 1)
                    {
                        DeConstructMute("Z1MON");
                        _mute = true;
                    }
                    break;
                case (ushort)AVRCS.DigitalJoin.UNIT_IS_ON:
                    if (value == 1)
                        DeConstructPower("ON");
                    break;
                case (ushort)AVRCS.DigitalJoin.UNIT_IS_OFF:
                    if (value == 1)
                        DeConstructPower("OFF");                    break;
                case (ushort)AVRCS.DigitalJoin.CONNECTED:
                    if (value == 1)
                    {
                        DBG.d("Connected is True");

                        ConnectionChanged(true);
                    }
                    else
                    {
                        DBG.d("Connected is false");
                        ConnectionChanged(false);
                    }
                    break;
                default:
                    DBG.d("nothing proccessed");
                    break;
            }
        }

        private void analogFeedbackProc(ushort type, ushort value)
        {
            switch (type)
            {
                case (ushort)AVRCS.AnalogJoin.ZONE1_VOLUME:
                    // The raw device value is passed unscaled; for example, 45 becomes "Z1V45".
                    // The same raw value is also sent as VolumeIs.
                    DeConstructVolume("Z1V" + value);
                    Volume newVolume = new Volume();
                    newVolume.MuteIsOn = _mute;
                    newVolume.VolumeIs = value;


                    FireEvent(AvrStateObjects.Volume, newVolume);
                    break;
            }
        }
        private void stringFeedbackProc(ushort type, global::Crestron.SimplSharp.SimplSharpString value)
        {
            switch (type)
            {
                case (ushort)AVRCS.SerialJoin.ZONE1_CURRENT_SOURCE:
                    // Prefixes the zone-1 input tag; for example, a source of "BD" is reported as
                    // "Z1IBD".
                    DeConstructInput("Z1I" + value);

                    break;
            }
        }
        private void stringArrayProc(ushort type, ushort idx, global::Crestron.SimplSharp.SimplSharpString value)
        {
        }


        private void OnBusyFeedback(UInt16 value)
        {
            if (EnableLogging)
            {
                Log("FEEDBACK --> OnBusyFeedback, value ====> " + value);
            }
        }

        private void OnZonePowerFeedback(int zone, bool powerOn)
        {
            // Only zone 1 is reported to the base class; other zones are logged and dropped.
            string pwrOn = powerOn ? "ON" : "OFF";

            if (EnableLogging)
            {
                Log("FEEDBACK --> OnZonePowerFeedback, zone: " + zone + " power: " + powerOn);
            }
            if (zone == 1)
            {
                DeConstructPower(pwrOn);
            }
        }
        private void OnZoneMuteFeedback(int zone, bool muted)
        {

            if (EnableLogging)
            {
                Log("FEEDBACK --> OnZoneMuteFeedback, zone: " + zone + " power: " + muted);
                Log("FEEDBACK --> OnZoneMuteFeedback, Volume ====> " + _volume[zone]);
            }
            string mute = muted ? "ON" : "OFF";

            if (zone == 1)
                DeConstructMute(mute);
        }
        private void OnZoneSourceFeedback(int zone, string value)
        {
            if (EnableLogging)
            {
                Log("FEEDBACK --> OnSourceFeedback, zone: " + zone + " source: " + value);
            }
            // Does a reverse lookup by name. "BD" matches 1802 in both tables, so it reports both
            // an audio and a video input, while "USB" appears only in the audio table. A missing
            // name yields a default pair whose key is the enum's zero value.
            var audioResult = audioSourceLookup.FirstOrDefault(x => x.Value.Equals(value));
            var audioSource = audioResult.Key;

            var videoResult = videoSourceLookup.FirstOrDefault(x => x.Value.Equals(value));
            var videoSource = videoResult.Key;

            if (zone == 1)
            {
                if (audioSource != AudioConnections.None)
                {
                    DeConstructAudioInput(value);
                }

                if (videoSource != VideoConnections.None)
                {
                    DeConstructInput(value);
                }
            }
        }
        private void OnZoneVolumeFeedback(int zone, ushort value)
        {
            if (EnableLogging)
            {
                Log("FEEDBACK --> OnZoneVolumeFeedback, zone: " + zone + " volume: " + value);
            }
            // Converts the device value into the 0–99 range using MaxVolume as the device maximum;
            // with MaxVolume 99, a value of 50 stays 50. Zones outside 1 and 2 are not stored.
            uint newVolume = (uint)Math.Ceiling(Scale(value, 0, MaxVolume, 0, 99));

            if ((zone > 0) && (zone - 1 < _volume.Length))
            {
                _volume[zone - 1] = newVolume;
                if (zone == 1)
                {
                    DeConstructVolume(value.ToString());
                }
            }
        }

        public override void Mute()
        {
            // Sends a toggle; MuteOn and MuteOff send explicit states.
            instance.fnMute(1, "ZONE 1 MUTE TOGGLE");
        }

        public override void MuteOn()
        {
            Log("MuteOn");
            instance.fnMute(1, "ZONE 1 MUTE ON");
        }

        public override void MuteOff()
        {
            Log("MuteOff");
            instance.fnMute(1, "ZONE 1 MUTE OFF");
        }

        public override void PowerOn()
        {
            instance.fnPower(1, "ON");
        }
        public override void PowerOff()
        {
            instance.fnPower(1, "OFF");
        }
        /// <summary>
        /// Only the four arrow directions send a command; any other value sends nothing.
        /// </summary>
        public override void PressArrowKey(ArrowDirections direction)
        {
            switch (direction)
            {
                case (ArrowDirections.Up):
                    instance.fnRC5Command(1, "NAVIGATE UP");
                    break;
                case (ArrowDirections.Down):
                    instance.fnRC5Command(1, "NAVIGATE DOWN");
                    break;
                case (ArrowDirections.Left):
                    instance.fnRC5Command(1, "NAVIGATE LEFT");
                    break;
                case (ArrowDirections.Right):
                    instance.fnRC5Command(1, "NAVIGATE RIGHT");
                    break;
            }
        }
        public override void Menu()
        {
            instance.fnRC5Command(1, "MENU");
        }
        public override void Home()
        {
            instance.fnRC5Command(1, "HOME");
        }
        public override void SetVolume(uint volume)
        {
            // Maps the 0–100 user value onto 0–MaxVolume and rounds up. For example, 50 with
            // MaxVolume 99 gives 49.5, which becomes 50. The unscaled value is then stored as both
            // the ramping and current level.
            ushort newVolume = (ushort)Math.Ceiling(Scale(volume, 0, 100, 0, MaxVolume));


            instance.fnSetVolume(1, newVolume);

            this.UnscaledRampingVolumeIs = volume;
            this.UnscaledVolumeIs = volume;
        }
        public override void PressVolumeUp()
        {
            instance.fnVolumeInc(1, "UP");
        }
        public override void PressVolumeDown()
        {
            instance.fnVolumeInc(1, "DOWN");
        }
        public override void ReleaseVolume()
        {

        }
        public override void SetVideoInput(VideoConnections videoConnection)
        {
            DBG.d("SetVideoInput : " + videoConnection);
            if (EnableLogging)
            {
                Log("FEEDBACK --> SetVideoInput, value ====> " + videoConnection);
            }
            // An unknown connection throws KeyNotFoundException from the indexer; the exception is
            // caught and logged, and no command is sent.
            try
            {
                DBG.d("SetVideoInput : " + videoSourceLookup[videoConnection]);
                instance.fnSetInput(1, "ZONE 1 " + videoSourceLookup[videoConnection]);
            }
            catch (KeyNotFoundException)
            {
                DBG.d("SetVideoInput : " + videoConnection);

                Log("SetVideoInput - Invalid Video Connection = " + videoConnection);
            }
        }

        public override void SetAudioInput(AudioConnections audioConnection)
        {
            DBG.d("SetAudioInput : " + audioConnection);
            if (EnableLogging)
            {
                Log("FEEDBACK --> SetAudioInput, value ====> " + audioConnection);
            }
            try
            {
                DBG.d("SetAudioInput : " + audioSourceLookup[audioConnection]);
                instance.fnSetInput(1, "ZONE 1 " + audioSourceLookup[audioConnection]);
            }
            catch (KeyNotFoundException)
            {
                Log("SetAudioInput - Invalid Audio Connection = " + audioConnection);
            }
        }
        public override void SetUserAttribute(string attributeId, string attributeValue)
        {
            Log("attributeId" + attributeId);
            // A null or empty value returns before any attribute is handled.
            if (string.IsNullOrEmpty(attributeValue))
            {
                if (EnableLogging)
                    Log("User attribute value was null or empty");
                return;
            }

            switch (attributeId)
            {
                case ("Max Volume"):
                    try
                    {
                        // The attribute is read as an offset from 20. For example, 15 gives
                        // 20-15=5 and MaxVolume 95, while 20 gives 100. A non-numeric value logs
                        // the error, yet the "has been set" message below still runs.
                        uint incomingMaxVolume = uint.Parse(attributeValue);
                        uint constAttrMax = 20;
                        uint calcMaxVolume = constAttrMax - incomingMaxVolume;
                        MaxVolume = 100 - calcMaxVolume;
                    }
                    catch (FormatException)
                    {
                        Log("Error Setting Max Volume with : " + attributeValue);
                    }
                    if (EnableLogging)
                    {
                        Log("Max Volume Key has been set : " + attributeValue);
                    }
                    break;
                case ("Support"):
                    // Passes the attribute text straight to the AVRCS console command handler.
                    instance.ConsoleCommand(attributeValue);
                    break;
                default:
                    break;
            }

        }

        public override void SetUserAttribute(string attributeId, bool attributeValue)
        {

        }

        #region -- INTERNAL --

        public void UpdateMaxVolume(uint value)
        {

            // Assigns only when the value differs from the current MaxVolume.
            if (value != MaxVolume)
            {

                MaxVolume = value;
            }
        }

        /// <summary>
        /// Scales a 0–100 value linearly onto outputMin–outputMax. Math.Round uses
        /// round-half-to-even by default, so 50 onto 0–99 gives 49.5, which becomes 50.
        /// </summary>
        internal uint ConvertVolumeToUint(double value, uint outputMin, uint outputMax)
        {
            double returnValue = 0;
            uint value_MIN = 0;
            uint value_MAX = 100;

            returnValue =
            Math.Round((value - value_MIN) * (outputMax - outputMin) / (value_MAX - value_MIN) + outputMin);

            return (uint)returnValue;
        }

        /// <summary>
        /// Linear rescale. For example, raw 50 from 0–100 onto 0–99 gives 50 × 0.99 = 49.5; callers
        /// round this up with Math.Ceiling.
        /// </summary>
        public static float Scale(float raw, float rawMin, float rawMax, float scaledMin, float scaledMax)
        {
            float raw_range = rawMax - rawMin;
            float scaled_range = scaledMax - scaledMin;
            return (raw - rawMin) * (scaled_range / raw_range) + scaledMin;
        }

        internal global::Crestron.RAD.Common.BasicDriver.ValidatedRxData DriverValidateResponse(string buffer,
            global::Crestron.RAD.Common.Enums.CommonCommandGroupType commandGroup)
        {
            // Returns a result flagged false with empty data for every buffer, so this path
            // accepts no responses; device state arrives through the AVRCS callbacks instead.
            return new global::Crestron.RAD.Common.BasicDriver.ValidatedRxData(false, string.Empty);
        }

        internal void doConnect()
        {
            // The instance exists only after Initialize; before that, this and the two methods
            // below log an error and do nothing.
            if (instance == null)
            {
                DBG.e("Attempt to connect before Initialize called");
                return;
            }
            instance.Connect();
        }

        internal void doDisconnect()
        {
            if (instance == null)
            {
                DBG.e("Attempt to disconnect before Initialize called");
                return;
            }
            instance.Disconnect();
        }

        internal void doReconnect()
        {
            if (instance == null)
            {
                DBG.e("Attempt to reconnect before Initialize called");
                return;
            }
            instance.Reconnect();
        }

        #endregion -- INTERNAL --
    }
}
