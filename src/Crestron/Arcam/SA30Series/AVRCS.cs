/*
 * Drives an audio amplifier over TCP or a serial link, turning SIMPL control calls into framed
 * command strings and turning the replies into join feedback. The public fn methods build frames
 * with createCommand and queue them through sendToQueue on an AVRMsgHandler. Replies come back
 * through OnCompleteMessageReceived, which sends each command code to a handle method; those
 * methods update cached state and raise the digital, analog and serial callbacks. Volume and
 * balance readings are held back by timers and published only when a timer fires. Source changes
 * are checked against a target and resent until the unit reports that source. The
 * _levelRequestPending flags stop repeated level steps while a level reply is still outstanding.
 */
using System;
using System.Collections.Generic;

using System.Text.RegularExpressions; // For regular expressions

using Crestron.SimplSharp;    // For Basic SIMPL#Pro classes

using Janus.Crestron.Arcam.SA30Series;
using Janus.MessageHandler;
using Janus.Timer;
using Janus.Comms;
using Janus.Debug;

namespace Janus.Crestron.Arcam.SA30Series
{
    /// <summary>
    /// Needs one of CreateTCPConnection or CreateSerialConnection before commands can reach a link.
    /// Dispose stops its timers and releases the message handler and the socket.
    /// </summary>
    public class AVRCS : IDisposable
    {
        /// <summary>
        /// One shared debug channel for every instance, named after the class's full type name.
        /// </summary>
        protected static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(AVRCS).FullName);

        /// <summary>
        /// Maps each command name from SIMPL to the two-character data field of an RC5 command
        /// (code 0x08). fnRC5Command and fnMute look names up here, so any name not listed throws
        /// KeyNotFoundException. The zone 1 and zone 2 mute entries hold the same data; the zone
        /// goes in the frame header.
        /// </summary>
        private Dictionary<string, string> RC5_DATA = new Dictionary<string, string>()
        {
            { "ZONE 1 ON", "\x10\x7B" },
            { "ZONE 1 OFF", "\x10\x7C" },
            { "ZONE 1 PHONO", "\x10\x75" },
            { "ZONE 1 AUX", "\x10\x63" },
            { "ZONE 1 NET", "\x10\x5C" },
            { "ZONE 1 USB", "\x10\x5D" },
            { "ZONE 1 AV", "\x10\x5E" },
            { "ZONE 1 SAT", "\x10\x1B" },
            { "ZONE 1 PVR", "\x10\x60" },
            { "ZONE 1 GAME", "\x10\x61" },
            { "ZONE 1 BD", "\x10\x62" },
            { "ZONE 1 CD", "\x10\x76" },
            { "ZONE 1 STB", "\x10\x64" },
            { "ZONE 1 ARC", "\x10\x7D" },
            { "VOLUME UP", "\x10\x10" },
            { "VOLUME DOWN", "\x10\x11" },
            { "ZONE 1 MUTE ON", "\x10\x1A" },
            { "ZONE 1 MUTE OFF", "\x10\x78" },
            { "ZONE 2 MUTE ON", "\x10\x1A" },
            { "ZONE 2 MUTE OFF", "\x10\x78" },
            { "PLAY", "\x10\x35" },
            { "PAUSE", "\x10\x30" },
            { "STOP", "\x10\x36" },
            { "REWIND", "\x10\x79" },
            { "FAST FORWARD", "\x10\x34" },
            { "SKIP BACK", "\x10\x21" },
            { "SKIP FORWARD", "\x10\x0B" },
            { "SHUFFLE", "\x10\x4C" },
            { "REPEAT", "\x10\x31" },
            { "DIRECT MODE ON", "\x10\x4E" },
            { "DIRECT MODE OFF", "\x10\x4F" },
            { "UNIT DISPLAY OFF", "\x10\x1F" },
            { "UNIT DISPLAY LOW", "\x10\x22" },
            { "UNIT DISPLAY HIGH", "\x10\x23" },
            { "NAVIGATE UP", "\x10\x56" },
            { "NAVIGATE DOWN", "\x10\x55" },
            { "NAVIGATE RIGHT", "\x10\x50" },
            { "NAVIGATE LEFT", "\x10\x51" },
            { "OK", "\x10\x57" },
            { "MENU", "\x10\x52" },
            { "HOME", "\x10\x2B" },
        };

        /// <summary>
        /// Analog join numbers passed as the first argument of AnalogOutCallbackFn.
        /// </summary>
        public enum AnalogJoin : ushort
        {
            ZONE1_VOLUME = 1,
            BALANCE = 5,            // Used to select a balance level
            ROOM_EQ_MODE = 10,      // Used to select a room eq mode
            AUTO_SHUTDOWN = 14,     // Used to select auto shutdown mode
        };

        /// <summary>
        /// Serial join numbers passed as the first argument of StrOutCallbackFn. Join 1 carries the
        /// outgoing serial bytes when the serial link is used.
        /// </summary>
        public enum SerialJoin : ushort
        {
            SERIAL_TX = 1,
            CONNECTION_STATUS = 2,
            SOFTWARE_VERSION = 3,           // Used on a keypad
            ZONE1_CURRENT_SOURCE = 4,       // Used on a keypad
            ZONE1_VOLUME_TXT = 6,           // Used on a keypad
            NET_TITLE = 8,                  // Used on a keypad
            NET_ALBUM = 9,                  // Used on a keypad
            NET_ARTIST = 10,                // Used on a keypad
            NET_APPLICATION = 11,           // Used on a keypad
            NET_SAMPLE_RATE = 12,           // Used on a keypad
            NET_AUDIO_ENCODER = 13,         // Used on a keypad
            BALANCE_TXT = 23,               // Used on a keypad
            ROOM_EQ_TXT = 28,               // Used on a keypad
        };

        /// <summary>
        /// Digital join numbers for DigitalOutCallbackFn. Most states come as ON/OFF pairs, and the
        /// code always drives both joins of a pair in opposite directions.
        /// </summary>
        public enum DigitalJoin : ushort
        {
            CONNECTED = 1,
            UNIT_IS_ON = 2,
            UNIT_IS_OFF = 3,
            ZONE1_IS_ON = 4,
            ZONE1_IS_OFF = 5,
            ZONE1_IS_PHONO = 8,
            ZONE1_IS_AUX = 9,
            ZONE1_IS_NET = 10,
            ZONE1_IS_USB = 11,
            ZONE1_IS_AV = 12,
            ZONE1_IS_SAT = 13,
            ZONE1_IS_PVR = 14,
            ZONE1_IS_GAME = 15,
            ZONE1_IS_BD = 16,
            ZONE1_IS_CD = 17,
            ZONE1_IS_STB = 18,
            ZONE1_IS_ARC = 19,
            ZONE1_MUTE_IS_ON = 36,
            ZONE1_MUTE_IS_OFF = 37,
            STOPPED = 40,
            TRANSITIONING = 41,
            PLAYING = 42,
            PAUSED = 43,
            DIRECT_MODE_IS_ON = 59,
            DIRECT_MODE_IS_OFF = 60,
        };

        /// <summary>
        /// handleSourceFB walks this table to drive exactly one source join high, namely the join
        /// whose key equals the decoded source name. Every other join in the table is driven low.
        /// </summary>
        Dictionary<string, DigitalJoin> ZONE_1_SOURCE_FB = new Dictionary<string, DigitalJoin>()
        {
            { "ZONE 1 PHONO", DigitalJoin.ZONE1_IS_PHONO },
            { "ZONE 1 AUX", DigitalJoin.ZONE1_IS_AUX },
            { "ZONE 1 PVR", DigitalJoin.ZONE1_IS_PVR },
            { "ZONE 1 AV", DigitalJoin.ZONE1_IS_AV },
            { "ZONE 1 STB", DigitalJoin.ZONE1_IS_STB },
            { "ZONE 1 CD", DigitalJoin.ZONE1_IS_CD },
            { "ZONE 1 BD", DigitalJoin.ZONE1_IS_BD },
            { "ZONE 1 SAT", DigitalJoin.ZONE1_IS_SAT },
            { "ZONE 1 GAME", DigitalJoin.ZONE1_IS_GAME },
            { "ZONE 1 NET", DigitalJoin.ZONE1_IS_NET },
            { "ZONE 1 USB", DigitalJoin.ZONE1_IS_USB },
            { "ZONE 1 ARC", DigitalJoin.ZONE1_IS_ARC },
        };

        /// <summary>
        /// Gives the one-byte source code (command 0x1D) for each source name. It is the reverse of
        /// the switch in handleSourceFB, and _onZone1ResendSource uses it to resend the target
        /// source.
        /// </summary>
        Dictionary<string, string> ZONE_1_SOURCE_DATA = new Dictionary<string, string>()
        {
            { "ZONE 1 PHONO", "\x01" },
            { "ZONE 1 AUX", "\x02" },
            { "ZONE 1 PVR", "\x03" },
            { "ZONE 1 AV", "\x04" },
            { "ZONE 1 STB", "\x05" },
            { "ZONE 1 CD", "\x06" },
            { "ZONE 1 BD", "\x07" },
            { "ZONE 1 SAT", "\x08" },
            { "ZONE 1 GAME", "\x09" },
            { "ZONE 1 NET", "\x0B" },
            { "ZONE 1 USB", "\x0C" },
            { "ZONE 1 ARC", "\x0D" },
        };

        /// <summary>
        /// Set by the constructor and replaced by each Create...Connection call. Connect,
        /// Disconnect, Reconnect and Dispose act on whichever handler was created last.
        /// </summary>
        AVRMsgHandler _msgHandlerNew;
        SimplSharpString _strMessage = "";

        /// <summary>
        /// Outgoing callbacks are set by the SIMPL+ side and are called without a null check. Each
        /// one must be assigned before a connection is created or any fn method runs.
        /// </summary>
        public delegate void StringParamDelegate(ushort value, SimplSharpString str);
        public StringParamDelegate StrOutCallbackFn { get; set; } // delegate used by Tx in SIMPL+

        public delegate void StringArrayParamDelegate(ushort value, ushort value2, SimplSharpString str);
        public StringArrayParamDelegate StrOutArrayCallbackFn { get; set; } // delegate used by Tx in SIMPL+

        public delegate void Digital_TwoIntParamDelegate(ushort value, ushort value2);
        public Digital_TwoIntParamDelegate DigitalOutCallbackFn { get; set; } // delegate used by Tx in SIMPL+

        public delegate void Analog_TwoIntParamDelegate(ushort value, ushort value2);
        public Analog_TwoIntParamDelegate AnalogOutCallbackFn { get; set; } // delegate used by Tx in SIMPL+

        /// <summary>
        /// Set only by CreateTCPConnection, so it stays null on the serial path, and Dispose checks
        /// for that.
        /// </summary>
        private TCPSocketClient comms;
        private bool disposed = false;

        /// <summary>
        /// Hooks the four timers to their handlers once. The handler made here is replaced when a
        /// connection is created.
        /// </summary>
        public AVRCS()
        {
            _msgHandlerNew = new AVRMsgHandler(this);
            _zone1SourceTimer.Callback = new TimerCallback(_onZone1ResendSource);
            _netPollTimer.Callback = new TimerCallback(_onSendNetStatus);
            _volZone1Timer.Callback = new TimerCallback(_onSendZone1VolFB);
            _balanceTimer.Callback = new TimerCallback(_onSendBalanceFB);
        }

        /// <summary>
        /// Sends the serial port's outgoing bytes to SIMPL on serial join 1 (SERIAL_TX).
        /// </summary>
        private void serialOut(SimplSharpString strMessage)
        {
            StrOutCallbackFn(1, strMessage);
        }

        J_SerialPort _serialPort;

        /// <summary>
        /// Feeds bytes received by SIMPL into the serial port. _serialPort is null until
        /// CreateSerialConnection runs.
        /// </summary>
        public void SetSerialRx(string msg)
        {
            _serialPort.SimplRxSerialMessage(msg);
        }

        /// <summary>
        /// Starts as null, meaning unknown. The first CONNECTED event is always reported, but
        /// DISCONNECTED is only reported after a connection was seen, so a failed first attempt
        /// sends no DISCONNECTED text.
        /// </summary>
        bool? _connected = null;

        private void SendConnStatus(string connStatus, ushort connState)
        {
            StrOutCallbackFn((ushort)SerialJoin.CONNECTION_STATUS, connStatus);
            DigitalOutCallbackFn((ushort)DigitalJoin.CONNECTED, connState);
        }

        /// <summary>
        /// The handler reports short.MaxValue for connected, and any other value counts as
        /// disconnected. Callbacks fire only when the reported state flips. A fresh connection also
        /// clears pending level flags, so increments are not blocked by replies lost on the old
        /// link.
        /// </summary>
        private void ConnectionStateChanged(int newState, int oldState)
        {
            if (newState == short.MaxValue)
            {
                DBG.d("CONNECTED");

                if (_connected != true)
                {
                    _connected = true;
                    SendConnStatus("CONNECTED", 1);
                }
                _levelRequestPending.Clear();
            }
            else
            {
                DBG.d("DISCONNECTED");

                if (_connected == true)
                {
                    _connected = false;
                    SendConnStatus("DISCONNECTED", 0);
                }
            }
        }

        /// <summary>
        /// Sends each parsed reply to its handler by command code, and ignores codes not listed.
        /// Room EQ and auto standby read data[0], so those replies must carry at least one data
        /// byte.
        /// </summary>
        internal void OnCompleteMessageReceived(ushort zone, byte commandCode, string data, string tag)
        {
            switch (commandCode)
            {
                case 0x00: // Query Power State
                    handlePowerFB(zone, data);
                    break;
                case 0x04: // Query Software version 1
                    handleSoftwareVerFB(data);
                    break;
                case 0x0D: // Volume 0 - 99
                    handleVolumeFB(zone, data);
                    break;
                case 0x0E: // Mute 0 - 1
                    handleMuteFB(zone, data);
                    break;
                case 0x0F: // Direct mode
                    handleDirectModeFB(data);
                    break;
                case 0x25: // heartbeat
                    handleHeartbeat();
                    break;
                case 0x37: // Room EQ Mode
                    handleRoomEqFB(data[0]);
                    break;
                case 0x3B: // Balance
                    handleBalanceFB(data);
                    break;
                case 0x64: // Now Playing
                    handleNowPlayingFB(data, tag);
                    break;
                case 0x58: // Auto Standby
                    handleAutoShutdownFB(data[0]);
                    break;
                case 0x1C:
                    handleTransportStatus(data);
                    break;
                case 0x1D: // Query source
                    handleSourceFB(zone, data);
                    break;
            }
        }

        /// <summary>
        /// Splits the command on spaces. If the first word contains "debug" in any case, all the
        /// words go to the debug module; for example "Debug on" passes ["Debug", "on"]. An empty
        /// command gives [""] and does nothing.
        /// </summary>
        public void ConsoleCommand(SimplSharpString cmd)
        {
            string[] strCmd = cmd.ToString().Split(' ');
            if (strCmd[0].ToLower().Contains("debug"))
            {
                Janus.Debug.Debug.ConsoleCommand(strCmd);
                DBG.d("Debugging has been enabled");
            }
        }

        /// <summary>
        /// Cached device state, updated both when commands are sent and when feedback arrives. The
        /// toggle and increment methods work from these values. The value 65535 marks room EQ and
        /// auto shutdown as not yet known. A balance of 6 is on the 0–24 UI scale, where 12 is the
        /// centre.
        /// </summary>
        bool _z1PowerOn = false;
        ushort _masterVol1 = 0;
        ushort _masterVol2 = 0;
        bool _z1MuteState = false;
        bool _z2MuteState = false;
        ushort _balanceLevel = 6;
        ushort _roomEqMode = 65535;
        ushort _autoShutdown = 65535;

        /// <summary>
        /// Source names such as "ZONE 1 NET". _zone1TargetSource stays non-empty from fnSetInput
        /// until feedback reports the same source.
        /// </summary>
        string _zone1CurrentSource = "";
        string _zone2CurrentSource = "";
        string _zone1TargetSource = "";

        /// <summary>
        /// Keys are "VOL"+zone and "BALANCE1". A key is present from the moment a level is sent
        /// until its reply, a heartbeat reply or a reconnection. fnVolumeInc and fnBalanceInc do
        /// nothing while their key is present.
        /// </summary>
        Dictionary<string, bool> _levelRequestPending = new Dictionary<string, bool>();

        /// <summary>
        /// Each message is tagged so the reply can be matched, and uses BlockTagsType.SINGLE. The
        /// arguments 3000 and 2 go to MessageItem unchanged.
        /// </summary>
        private void sendToQueue(string cmd, string tag, int priority)
        {
            DBG.dbin("sendToQueue", System.Text.Encoding.ASCII.GetBytes(cmd));
            DBG.d("sendToQueue " + Janus.Debug.Debug.hexify(System.Text.Encoding.ASCII.GetBytes(cmd)));
            _msgHandlerNew.AddMessage(new MessageItem(cmd, tag, BlockTagsType.SINGLE, 3000, 2, priority));
        }

        /// <summary>
        /// Counts Poll calls. The remainder decides which queries go out on each call, so the full
        /// set is spread over a 12-call cycle.
        /// </summary>
        int _pollState = 0;
        public int limitPoll = 0; // 0 = no restrictions, 1 = limit mute/vol polling, 2 = stop all polling

        /// <summary>
        /// The first call (_pollState 0) queues every query at priority 0. Later calls queue only
        /// the queries whose slot matches, at priority -1. For example, call 6 asks for the source,
        /// 7 for volume, 8 for mute and 15 for power, since 15 % 12 = 3. HOME sends only these
        /// four, FULL adds auto shutdown, balance, firmware, room EQ and direct mode, and EXTENSION
        /// sends nothing. The counter moves on in every mode.
        /// </summary>
        internal void Poll()
        {
            int priority = (_pollState == 0) ? 0 : -1;

            if (limitPoll != (int)PollMode.EXTENSION)
            {
                if (limitPoll == (int)PollMode.HOME)
                {
                    if (_pollState == 0 || _pollState % 6 == 0) queueCommand(1, "\x1D", "\xf0", "REQUEST_CURRENT_SOURCE_ZONE1", priority);
                    if (_pollState == 0 || _pollState % 6 == 1) queueCommand(1, "\x0D", "\xf0", "REQUEST_VOLUME_ZONE1", priority);
                    if (_pollState == 0 || _pollState % 6 == 2) queueCommand(1, "\x0E", "\xf0", "REQUEST_MUTE_ZONE1", priority);
                    if (_pollState == 0 || _pollState % 12 == 3) queueCommand(1, "\x00", "\xf0", "REQUEST_POWER_ZONE1", priority);
                }
                else
                {
                    if (_pollState == 0 || _pollState % 6 == 0) queueCommand(1, "\x1D", "\xf0", "REQUEST_CURRENT_SOURCE_ZONE1", priority);
                    if (_pollState == 0 || _pollState % 6 == 1) queueCommand(1, "\x0D", "\xf0", "REQUEST_VOLUME_ZONE1", priority);
                    if (_pollState == 0 || _pollState % 6 == 2) queueCommand(1, "\x0E", "\xf0", "REQUEST_MUTE_ZONE1", priority);
                    if (_pollState == 0 || _pollState % 12 == 3) queueCommand(1, "\x00", "\xf0", "REQUEST_POWER_ZONE1", priority);
                    if (_pollState == 0 || _pollState % 12 == 4) queueCommand(1, "X", "\xf0", "REQUEST_AUTOSHUTDOWN_ZONE1", priority);
                    if (_pollState == 0 || _pollState % 12 == 5) queueCommand(1, ";", "\xf0", "REQUEST_BALANCE_ZONE1", priority);
                    if (_pollState == 0 || _pollState % 12 == 9) queueCommand(1, "\x04", "\xf1", "REQUEST_FW_VERSION", priority);
                    if (_pollState == 0 || _pollState % 12 == 10) queueCommand(1, "7", "\xf0", "REQUEST_ROOMEQ_ZONE1", priority);
                    if (_pollState == 0 || _pollState % 12 == 11) queueCommand(1, "\x0F", "\xf0", "REQUEST_DIRECT_MODE", priority);
                }
            }
            _pollState++;
        }

        /// <summary>
        /// Queued at priority -1. Its reply (code 0x25) clears the pending level flags.
        /// </summary>
        internal void SendHeartbeat()
        {
            queueCommand(1, "%", "\xf0", "HEARTBEAT", -1);
        }

        /// <summary>
        /// The device answered, so any level reply still missing is treated as lost and increments
        /// are allowed again.
        /// </summary>
        private void handleHeartbeat()
        {
            _levelRequestPending.Clear();
        }

        /// <summary>
        /// Builds the frame "!" + zone + command code + data length + data + CR. For example,
        /// volume 40 on zone 1 gives '!', 0x01, 0x0D, 0x01, 0x28, 0x0D. Each of zone and length is
        /// one char, so values above 255 do not fit in one byte.
        /// </summary>
        private string createCommand(ushort zone, string commandCode, string data)
        {
            return "!" + (char)zone + commandCode + (char)data.Length + data + "\x0D";
        }

        public void queueCommand(ushort zone, string commandCode, string data, string tag) => queueCommand(zone, commandCode, data, tag, 0);

        /// <summary>
        /// Queries send a single data byte in the 0xF0–0xF5 range in place of a value. The
        /// _onSendNetStatus, Poll and handleNowPlayingFB methods depend on that byte.
        /// </summary>
        public void queueCommand(ushort zone, string commandCode, string data, string tag, int priority)
        {
            sendToQueue(createCommand(zone, commandCode, data), tag, priority);
        }

        /// <summary>
        /// RC5 commands use command code 0x08 with the two-character RC5_DATA value as data, at
        /// priority 0.
        /// </summary>
        private void queueRC5Command(ushort zone, string data, string tag)
        {
            sendToQueue(createCommand(zone, "\x08", data), tag, 0);
        }

        /// <summary>
        /// The command text also serves as the message tag. A name not in RC5_DATA throws before
        /// anything is queued.
        /// </summary>
        public void fnRC5Command(ushort zone, SimplSharpString command)
        {
            string cmd = command.ToString();
            string data = RC5_DATA[cmd];

            queueRC5Command(zone, data, cmd);
        }

        /// <summary>
        /// Modes 1–5 are sent as given. Any value of 0 or above 5 becomes 0, and that 0 is both
        /// sent and published on the AUTO_SHUTDOWN analog join.
        /// </summary>
        public void fnAutoShutdown(ushort mode)
        {
            if (mode == 0 || mode > 5)
            {
                mode = 0;
                _autoShutdown = 0;
            }
            else
            {
                _autoShutdown = mode;
            }

            queueCommand(1, "X", ((char)mode).ToString(), "AUTO_SHUTDOWN");

            AnalogOutCallbackFn((ushort)AnalogJoin.AUTO_SHUTDOWN, _autoShutdown);
        }

        /// <summary>
        /// Modes 1–6 are sent and anything else becomes 0. No feedback is raised and no state is
        /// cached.
        /// </summary>
        public void fnDacFilter(ushort mode)
        {
            if (mode == 0 || mode > 6)
            {
                mode = 0;
            }

            queueCommand(1, "a", ((char)mode).ToString(), "DAC_FILTER");
        }

        /// <summary>
        /// Queues 48 separate queries, one for each preset from 1 to 48. Each query carries its own
        /// tag, PRESET_RECALL_n, so the replies can be told apart.
        /// </summary>
        public void fnGetPresets() // 1 - 48 presets
        {
            for (int count = 1; count <= 48; count++)
            {
                string tag = "PRESET_RECALL_" + count;
                queueCommand(1, "\x1B", ((char)count).ToString(), tag);
            }
        }

        /// <summary>
        /// The preset number goes out as one char, so only 0–255 fits in one byte.
        /// </summary>
        public void fnRadioPreset(int preset)
        {
            queueCommand(1, "\x15", ((char)preset).ToString(), "PRESET_RECALL");
        }

        /// <summary>
        /// Any action other than "UP" is checked as a step down. For example, current 0, min 0 and
        /// increment 1 with "DOWN" gives -1 &lt; 0, so the result is false.
        /// </summary>
        private bool valueCheck(string action, int current, int max, int min, int increment)
        {
            if (action == "UP")
            {
                if ((current + increment) <= max)
                {
                    return true;
                }
            }
            else
            {
                if ((current - increment) >= min)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Inclusive range test used by fnSetVolume and fnSetBalance.
        /// </summary>
        private bool valueCheck(int value, int max, int min)
        {
            if (value <= max && value >= min)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Values of limitPoll. Poll compares against them and handleSourceFB starts net polling
        /// only in FULL.
        /// </summary>
        public enum PollMode : int
        {
            FULL = 0,
            HOME,
            EXTENSION,
        }

        /// <summary>
        /// The volume range 0–99 is sent as the raw byte value, with no offset.
        /// </summary>
        public enum Volume : int
        {
            MIN = 0,
            MAX = 99,
            INCREMENT = 1,
            OFFSET = 0,
        }

        /// <summary>
        /// The UI range is 0–24, and OFFSET 12 is the centre. Device balance = UI value − 12, so UI
        /// 9 means −3 and UI 24 means +12.
        /// </summary>
        public enum Balance : int
        {
            MIN = 0,
            MAX = 24,
            INCREMENT = 1,
            OFFSET = 12,
        }

        public enum DecodeMode : int
        {
            STEREO = 1,
            MULTI_CHANNEL = 2,
            DOLBY_SURROUND = 3,
            NEO_6_CINEMA = 4,
            NEO_6_MUSIC = 5,
            FIVE_SEVEN_CH_STEREO = 6,
            DTS_NEURAL_X = 7,
            RESERVED = 8,
            DTS_VIRTUAL_X = 9,
            DOLBY_VIRTUAL_HEIGHT = 10,
            AURO_NATIVE = 11,
            AURO_MATIC_3D = 12,
            AURO_2D = 13,
        }

        /// <summary>
        /// Always addresses zone 1 at priority 1, whatever zone is passed. TOGGLE uses _z1PowerOn,
        /// which only power feedback sets, so it acts on the last reported state.
        /// </summary>
        public void fnPower(ushort zone, SimplSharpString command)
        {
            string data = command.ToString();

            switch (data)
            {
                case "ON":
                    queueCommand(1, "\x00", "\x01", "POWER_ZONE1", 1);
                    break;
                case "OFF":
                    queueCommand(1, "\x00", "\x00", "POWER_ZONE1", 1);
                    break;
                case "TOGGLE":
                    if (_z1PowerOn == true)
                    {
                        queueCommand(1, "\x00", "\x00", "POWER_ZONE1", 1);
                    }
                    else
                    {
                        queueCommand(1, "\x00", "\x01", "POWER_ZONE1", 1);
                    }
                    break;
                default:
                    DBG.d("Unknown power command: " + data);
                    break;
            }
        }

        /// <summary>
        /// For zone 1 a power-on is queued first when the unit is reported off, then the RC5 input
        /// command. It then records the target and queries the source, and handleSourceFB keeps
        /// resending until the target is confirmed. The command must be a source name from
        /// ZONE_1_SOURCE_DATA, or a later resend lookup throws.
        /// </summary>
        public void fnSetInput(ushort zone, SimplSharpString command)
        {
            if (zone == 1)
            {
                if (_z1PowerOn == false)
                {
                    fnPower(1, "ON");
                }
            }

            fnRC5Command(zone, command);

            // query source to confirm
            if (zone == 1)
            {
                _zone1TargetSource = command.ToString();
                queueCommand(1, "\x1D", "\xf0", "REQUEST_CURRENT_SOURCE_ZONE1");
            }
        }

        /// <summary>
        /// Out-of-range values, including wrapped ones from fnVolumeInc, are only logged. A valid
        /// value sets the pending flag, queues it at priority 1 and, for zone 1, publishes it at
        /// once. The text here has no "%", but the delayed feedback adds one.
        /// </summary>
        public void fnSetVolume(ushort zone, ushort volume)
        {
            if (valueCheck(volume, (int)Volume.MAX, (int)Volume.MIN))
            {
                string vol = ((char)volume).ToString();
                _levelRequestPending["VOL" + zone] = true;
                queueCommand(zone, "\x0D", vol, "VOLUME CHANGE" + zone.ToString(), 1);

                if (zone == 1)
                {
                    _masterVol1 = volume;
                    AnalogOutCallbackFn((ushort)(AnalogJoin.ZONE1_VOLUME), _masterVol1);
                    StrOutCallbackFn((ushort)(SerialJoin.ZONE1_VOLUME_TXT), _masterVol1.ToString());
                }
            }
            else
            {
                Janus.Debug.Debug.ConsoleOut("fnSetVolume : Out of range");
            }
        }

        /// <summary>
        /// Steps by one from the cached level. At 0, "DOWN" wraps the ushort to 65535, and
        /// fnSetVolume then rejects it, so nothing is sent. Any action other than UP or DOWN
        /// resends the current level.
        /// </summary>
        public void fnVolumeInc(ushort zone, SimplSharpString action)
        {
            if (_levelRequestPending.ContainsKey("VOL" + zone))
            {
                return;
            }

            ushort vol = (zone == 1) ? _masterVol1 : _masterVol2;

            if (action.ToString() == "UP")
                vol++;
            else if (action.ToString() == "DOWN")
                vol--;

            fnSetVolume(zone, vol);
        }

        /// <summary>
        /// Toggle names become explicit ON or OFF names based on the cached state, and any other
        /// name is passed through as given. The RC5 command goes out before feedback, and zone 1
        /// joins are set straight away from the request. Zone 2 only updates its cache.
        /// </summary>
        public void fnMute(ushort zone, SimplSharpString action)
        {
            string rc5Command = action.ToString();

            switch (rc5Command)
            {
                case "ZONE 1 MUTE TOGGLE":
                    if (_z1MuteState == false)
                    {
                        rc5Command = "ZONE 1 MUTE ON";
                        _z1MuteState = true;
                    }
                    else
                    {
                        rc5Command = "ZONE 1 MUTE OFF";
                        _z1MuteState = false;
                    }
                    break;
                case "ZONE 2 MUTE TOGGLE":
                    if (_z2MuteState == false)
                    {
                        rc5Command = "ZONE 2 MUTE ON";
                        _z2MuteState = true;
                    }
                    else
                    {
                        rc5Command = "ZONE 2 MUTE OFF";
                        _z2MuteState = false;
                    }
                    break;
            }

            queueRC5Command(zone, RC5_DATA[rc5Command], "MUTE" + zone);

            if (rc5Command == "ZONE 1 MUTE ON")
            {
                _z1MuteState = true;
                DigitalOutCallbackFn((ushort)DigitalJoin.ZONE1_MUTE_IS_ON, 1);
                DigitalOutCallbackFn((ushort)DigitalJoin.ZONE1_MUTE_IS_OFF, 0);
            }
            else if (rc5Command == "ZONE 1 MUTE OFF")
            {
                _z1MuteState = false;
                DigitalOutCallbackFn((ushort)DigitalJoin.ZONE1_MUTE_IS_ON, 0);
                DigitalOutCallbackFn((ushort)DigitalJoin.ZONE1_MUTE_IS_OFF, 1);
            }
        }

        /// <summary>
        /// Turns the UI value into a signed device byte. Non-negative offsets are sent as is. A
        /// negative offset n is sent as 128 − n, so UI 9 → −3 → 131, the same form scale()
        /// reverses. The published text is the signed offset, here "-3".
        /// </summary>
        public void fnSetBalance(ushort level)
        {
            if (valueCheck(level, (int)Balance.MAX, (int)Balance.MIN))
            {
                string level2 = "";
                int offsetLevel = level - (int)Balance.OFFSET;

                if (offsetLevel >= 0)
                {
                    level2 = ((char)offsetLevel).ToString();
                }
                else if (offsetLevel < 0)
                {
                    level2 = ((char)(128 - offsetLevel)).ToString();
                }

                _balanceLevel = level;
                _levelRequestPending["BALANCE1"] = true;
                queueCommand(1, ";", level2, "BALANCE");

                AnalogOutCallbackFn((ushort)(AnalogJoin.BALANCE), level);
                StrOutCallbackFn((ushort)(SerialJoin.BALANCE_TXT), offsetLevel.ToString());
            }
            else
            {
                Janus.Debug.Debug.ConsoleOut("fnSetBalance : Out of range");
            }
        }

        /// <summary>
        /// Steps the cached 0–24 balance by one. At 0, "DOWN" wraps to 65535 and fnSetBalance
        /// rejects it. The pending flag blocks new steps until feedback arrives.
        /// </summary>
        public void fnBalanceInc(SimplSharpString action)
        {
            if (_levelRequestPending.ContainsKey("BALANCE1"))
            {
                return;
            }

            ushort data = _balanceLevel;

            if (action.ToString() == "UP")
                data++;
            else if (action.ToString() == "DOWN")
                data--;

            fnSetBalance(data);
        }

        /// <summary>
        /// Modes 1–6 are kept and anything else is sent as 0. Text feedback is "OFF" for 0 and "EQ"
        /// plus the number otherwise, for example "EQ3".
        /// </summary>
        public void fnSetRoomEqMode(ushort mode)
        {
            if (mode == 0 || mode > 6)
            {
                mode = 0;
                _roomEqMode = 0;
            }
            else
            {
                _roomEqMode = mode;
            }

            queueCommand(1, "7", ((char)mode).ToString(), "ROOMEQ");

            AnalogOutCallbackFn((ushort)AnalogJoin.ROOM_EQ_MODE, _roomEqMode);
            StrOutCallbackFn((ushort)SerialJoin.ROOM_EQ_TXT, (_roomEqMode == 0) ? "OFF" : "EQ" + _roomEqMode);
        }

        /// <summary>
        /// Sends the RC5 mode command, then queues two follow-up queries with codes 0x10 and 0x11.
        /// </summary>
        public void fnModeRC5Command(ushort zone, SimplSharpString command)
        {
            fnRC5Command(zone, command);
            queueCommand(1, "\x10", "\xf0", "GET_2CH_MODE");
            queueCommand(1, "\x11", "\xf0", "GET_MCH_MODE");
        }

        /// <summary>
        /// Only zone 1 data of 0x00 or 0x01 changes _z1PowerOn. The UNIT_IS_ON/OFF pair is still
        /// redrawn from the cached value for any zone or data.
        /// </summary>
        private void handlePowerFB(ushort zone, string data)
        {
            if (zone == 1)
            {
                switch (data)
                {
                    case "\x00":
                        _z1PowerOn = false;
                        break;
                    case "\x01":
                        _z1PowerOn = true;
                        break;
                }
            }

            if (_z1PowerOn == false)
            {
                DigitalOutCallbackFn((ushort)DigitalJoin.UNIT_IS_OFF, 1);
                DigitalOutCallbackFn((ushort)DigitalJoin.UNIT_IS_ON, 0);
            }
            else
            {
                DigitalOutCallbackFn((ushort)DigitalJoin.UNIT_IS_ON, 1);
                DigitalOutCallbackFn((ushort)DigitalJoin.UNIT_IS_OFF, 0);
            }
        }

        #region handle sw stuff

        /// <summary>
        /// Reads bytes 1 and 2 as major and minor, for example 0x02 and 0x05 give "2.5". The reply
        /// needs at least three data bytes.
        /// </summary>
        private void handleSoftwareVerFB(string data)
        {
            int major = System.Convert.ToByte(data[1]);
            int minor = System.Convert.ToByte(data[2]);
            string ver = major.ToString() + "." + minor.ToString();
            StrOutCallbackFn((ushort)SerialJoin.SOFTWARE_VERSION, ver);
        }

        #endregion

        /// <summary>
        /// Decodes the source byte for zone 1. An unknown byte leaves the source empty, which
        /// clears every source join and the label.
        /// </summary>
        private void handleSourceFB(ushort zone, string data)
        {
            DBG.d("handleSourceFB: " + zone + " data " + data);
            string source = "";
            bool sendPoll = false;
            string cleanLabel = "";

            if (zone == 1)
            {
                switch (data)
                {
                    case "\x01":
                        source = "ZONE 1 PHONO";
                        break;
                    case "\x02":
                        source = "ZONE 1 AUX";
                        break;
                    case "\x03":
                        source = "ZONE 1 PVR";
                        break;
                    case "\x04":
                        source = "ZONE 1 AV";
                        break;
                    case "\x05":
                        source = "ZONE 1 STB";
                        break;
                    case "\x06":
                        source = "ZONE 1 CD";
                        break;
                    case "\x07":
                        source = "ZONE 1 BD";
                        break;
                    case "\x08":
                        source = "ZONE 1 SAT";
                        break;
                    case "\x09":
                        source = "ZONE 1 GAME";
                        break;
                    case "\x0B":
                        source = "ZONE 1 NET";
                        break;
                    case "\x0C":
                        source = "ZONE 1 USB";
                        break;
                    case "\x0D":
                        source = "ZONE 1 ARC";
                        break;
                }
                DBG.d("Source feedback: " + source);

                // confirms the source target to feedback as some functions within the device seem to be able to change the source automatically.
                if (_zone1TargetSource != "")
                {
                    // While a target is pending, a different reported source restarts the retry
                    // timer. A match clears the target and stops the timer, which ends the resend
                    // loop.
                    if (_zone1TargetSource != source)
                    {
                        _zone1SourceTimer.Stop();
                        _zone1SourceTimer.CreateTimerWithRepeat(1000, 2000);
                    }
                    else
                    {
                        _zone1TargetSource = "";
                        _zone1SourceTimer.Stop();
                    }
                }

                // Strips the zone prefix for display, so "ZONE 1 NET" becomes "NET".
                cleanLabel = source.Replace("ZONE 1 ", "");
                StrOutCallbackFn((ushort)SerialJoin.ZONE1_CURRENT_SOURCE, cleanLabel);

                foreach (KeyValuePair<string, DigitalJoin> joins in ZONE_1_SOURCE_FB)
                {
                    ushort val = (ushort)((source == joins.Key) ? 1 : 0);
                    DigitalOutCallbackFn((ushort)joins.Value, val);
                }

                // sendPoll is set only when the source actually changes, so the net poll timer is
                // not re-armed on every repeated report.
                if (_zone1CurrentSource != source)
                {
                    sendPoll = true;
                    _zone1CurrentSource = source;
                }
            }

            // set a timer to start queuing net poll requests.
            if (sendPoll && limitPoll == (int)PollMode.FULL)
            {
                // The check uses substrings, so any source name containing "NET" starts the
                // repeating now-playing poll. Any other source stops it.
                if (_zone1CurrentSource.Contains("NET") || _zone2CurrentSource.Contains("NET"))
                {
                    _netPollTimer.CreateTimerWithRepeat(5000, 10000);
                }
                else
                {
                    _netPollTimer.Stop();
                }
            }
        }

        AsyncTimer _zone1SourceTimer = new AsyncTimer("ZONE1_SOURCE");
        /// <summary>
        /// Stops itself so that each retry happens once. It resends the target source code directly
        /// (0x1D with data) and queries again, and the next feedback decides whether to retry.
        /// _zone1TargetSource must be a key of ZONE_1_SOURCE_DATA here.
        /// </summary>
        private void _onZone1ResendSource(AsyncTimer firedBy)
        {
            _zone1SourceTimer.Stop();
            DBG.d("resend target source: " + _zone1TargetSource);
            string data = ZONE_1_SOURCE_DATA[_zone1TargetSource];
            queueCommand(1, "\x1D", data, "RESEND_SOURCE_ZONE1", 0);
            queueCommand(1, "\x1D", "\xf0", "REQUEST_CURRENT_SOURCE_ZONE1");
        }

        AsyncTimer _netPollTimer = new AsyncTimer("NET_POLL");
        /// <summary>
        /// The six data bytes 0xF0–0xF5 pick the now-playing field. The tags match the names
        /// handleNowPlayingFB looks for. The transport query is answered through
        /// handleTransportStatus.
        /// </summary>
        private void _onSendNetStatus(AsyncTimer firedBy)
        {
            queueCommand(1, "d", "\xf0", "NET TITLE");
            queueCommand(1, "d", "\xf1", "NET ARTIST");
            queueCommand(1, "d", "\xf2", "NET ALBUM");
            queueCommand(1, "d", "\xf3", "NET APPLICATION");
            queueCommand(1, "d", "\xf4", "NET SAMPLE RATE");
            queueCommand(1, "d", "\xf5", "NET AUDIO ENCODER");
            queueCommand(1, "\x1C", "\xf0", "TRANSPORT REQUEST");
        }

        AsyncTimer _volZone1Timer = new AsyncTimer("VOL_ZONE1");

        ushort _masterVol1FB;
        /// <summary>
        /// Any volume reply clears the pending flag for its zone. For zone 1 the reading is stored
        /// and the timer restarted, so only the value held when the timer finally fires is
        /// published.
        /// </summary>
        private void handleVolumeFB(ushort zone, string data)
        {
            _levelRequestPending.Remove("VOL" + zone);

            if (zone == 1)
            {
                _masterVol1FB = System.Convert.ToByte(data[0]);
                _volZone1Timer.Stop();
                _volZone1Timer.CreateTimer(2000);
            }
        }

        /// <summary>
        /// Publishes the delayed reading, with "%" on the text, and copies it into _masterVol1, so
        /// later increments start from the device value.
        /// </summary>
        private void _onSendZone1VolFB(AsyncTimer firedBy)
        {
            _volZone1Timer.Stop();
            StrOutCallbackFn((ushort)SerialJoin.ZONE1_VOLUME_TXT, _masterVol1FB.ToString() + "%");
            _masterVol1 = _masterVol1FB;
            AnalogOutCallbackFn((ushort)AnalogJoin.ZONE1_VOLUME, _masterVol1FB);
        }

        /// <summary>
        /// For zone 1, data 0x00 drives ZONE1_MUTE_IS_ON high and sets the cache true, while 0x01
        /// does the reverse. Other data and other zones are ignored.
        /// </summary>
        private void handleMuteFB(ushort zone, string data)
        {
            if (zone == 1)
            {
                switch (data)
                {
                    case "\x00":
                        DigitalOutCallbackFn((ushort)DigitalJoin.ZONE1_MUTE_IS_ON, 1);
                        DigitalOutCallbackFn((ushort)DigitalJoin.ZONE1_MUTE_IS_OFF, 0);
                        _z1MuteState = true;
                        break;
                    case "\x01":
                        DigitalOutCallbackFn((ushort)DigitalJoin.ZONE1_MUTE_IS_ON, 0);
                        DigitalOutCallbackFn((ushort)DigitalJoin.ZONE1_MUTE_IS_OFF, 1);
                        _z1MuteState = false;
                        break;
                }
            }
        }

        /// <summary>
        /// Data 0x00 drives DIRECT_MODE_IS_OFF high and 0x01 drives DIRECT_MODE_IS_ON high. Other
        /// values leave both joins unchanged.
        /// </summary>
        private void handleDirectModeFB(string data)
        {
            switch (data)
            {
                case "\x00":
                    DigitalOutCallbackFn((ushort)DigitalJoin.DIRECT_MODE_IS_ON, 0);
                    DigitalOutCallbackFn((ushort)DigitalJoin.DIRECT_MODE_IS_OFF, 1);
                    break;
                case "\x01":
                    DigitalOutCallbackFn((ushort)DigitalJoin.DIRECT_MODE_IS_ON, 1);
                    DigitalOutCallbackFn((ushort)DigitalJoin.DIRECT_MODE_IS_OFF, 0);
                    break;
            }
        }

        /// <summary>
        /// Takes the char's numeric value. Anything above 6 is shown as 0 ("OFF"), matching the
        /// range that fnSetRoomEqMode sends.
        /// </summary>
        private void handleRoomEqFB(char mode)
        {
            DBG.d("handleRoomEqFB: " + mode);
            _roomEqMode = System.Convert.ToUInt16(mode);
            if (_roomEqMode > 6)
            {
                _roomEqMode = 0;
            }

            AnalogOutCallbackFn((ushort)AnalogJoin.ROOM_EQ_MODE, _roomEqMode);
            StrOutCallbackFn((ushort)SerialJoin.ROOM_EQ_TXT, (_roomEqMode == 0) ? "OFF" : "EQ" + _roomEqMode);
        }

        /// <summary>
        /// Values above 5 are shown as 0, matching the range that fnAutoShutdown sends.
        /// </summary>
        private void handleAutoShutdownFB(char mode)
        {
            DBG.d("handleAutoShutdownFB: " + mode);
            _autoShutdown = System.Convert.ToUInt16(mode);
            if (_autoShutdown > 5)
            {
                _autoShutdown = 0;
            }

            AnalogOutCallbackFn((ushort)AnalogJoin.AUTO_SHUTDOWN, _autoShutdown);
        }

        /// <summary>
        /// Reverses the encoding used in fnSetBalance. Values above 128 become negative, so 131 →
        /// −3, while values up to and including 128 keep their value.
        /// </summary>
        private Int16 scale(ushort val)
        {
            Int16 result;

            if (val > 128)
            {
                result = (Int16)((val - 128) * -1);
            }
            else
            {
                result = (Int16)val;
            }

            return result;
        }

        AsyncTimer _balanceTimer = new AsyncTimer("BALANCE");

        ushort _balanceFB;

        /// <summary>
        /// Decodes the first data byte as signed balance. Values within ±12 are moved to the 0–24
        /// UI scale (−3 → 9) and published later by the timer. Values out of range are logged and
        /// dropped. The pending flag is cleared in both cases.
        /// </summary>
        private void handleBalanceFB(string bytes)
        {
            byte levelByte = System.Convert.ToByte(bytes[0]);
            char lvl = bytes[0];
            DBG.d(String.Format("handleBalanceFB {0} length {1}", levelByte, bytes.Length));
            ushort levelp = System.Convert.ToUInt16(lvl);

            DBG.d("handleBalanceFB: " + levelp);

            Int16 level = scale(levelp);

            DBG.d("handleBalance level: " + level);

            if (level <= (int)Balance.OFFSET && level >= -(int)Balance.OFFSET)
            {
                _balanceFB = (ushort)(level + (int)Balance.OFFSET);
                DBG.d("handleBalanceFB1: " + _balanceFB);
                _balanceTimer.Stop();
                _balanceTimer.CreateTimer(2000);
            }
            else
            {
                DBG.d("balance out of range " + level);
            }

            _levelRequestPending.Remove("BALANCE1");
        }

        /// <summary>
        /// Copies the delayed reading into _balanceLevel, so fnBalanceInc steps from the device
        /// value. The text shows the signed offset, so 9 gives "-3".
        /// </summary>
        private void _onSendBalanceFB(AsyncTimer firedBy)
        {
            DBG.d("FB BalanceFB: " + _balanceFB);
            _balanceLevel = _balanceFB;
            DBG.d("FB balance LEVEL: " + _balanceLevel);
            StrOutCallbackFn((ushort)SerialJoin.BALANCE_TXT, (_balanceLevel - (int)Balance.OFFSET).ToString());
            AnalogOutCallbackFn((ushort)AnalogJoin.BALANCE, _balanceLevel);
        }

        /// <summary>
        /// A leading 0xF0–0xF5 byte is treated as a field code and removed. If the tag is empty,
        /// that code takes its place. For example, data "\xF1Song" with no tag shows "Song" on
        /// NET_ARTIST. Empty data gives code 0 and nothing is stripped.
        /// </summary>
        private void handleNowPlayingFB(string data, string tag)
        {
            byte code = (data.Length > 0) ? System.Convert.ToByte(data[0]) : (byte)0;
            if (code >= 0xf0 && code <= 0xf5)
            {
                data = data.Substring(1);
                if (tag == null || tag.Length == 0)
                {
                    // if tag was lost, use the code byte to guess the poll command.
                    tag = ((char)code).ToString();
                }
            }

            switch (tag)
            {
                case "NET TITLE":
                case "\xf0":
                    StrOutCallbackFn((ushort)SerialJoin.NET_TITLE, data);
                    break;
                case "NET ARTIST":
                case "\xf1":
                    StrOutCallbackFn((ushort)SerialJoin.NET_ARTIST, data);
                    break;
                case "NET ALBUM":
                case "\xf2":
                    StrOutCallbackFn((ushort)SerialJoin.NET_ALBUM, data);
                    break;
                case "NET APPLICATION":
                case "\xf3":
                    StrOutCallbackFn((ushort)SerialJoin.NET_APPLICATION, data);
                    break;
                case "NET SAMPLE RATE":
                case "\xf4":
                    StrOutCallbackFn((ushort)SerialJoin.NET_SAMPLE_RATE, data);
                    break;
                case "NET AUDIO ENCODER":
                case "\xf5":
                    StrOutCallbackFn((ushort)SerialJoin.NET_AUDIO_ENCODER, data);
                    break;
                default:
                    DBG.d("Unknown NP feedback: " + data);
                    break;
            }
        }

        /// <summary>
        /// Values 0x00–0x03 each drive exactly one of STOPPED, TRANSITIONING, PLAYING and PAUSED
        /// high, and the others low. Any other value leaves all four unchanged.
        /// </summary>
        private void handleTransportStatus(string data)
        {
            switch (data)
            {
                case "\x00":
                    DigitalOutCallbackFn((ushort)DigitalJoin.STOPPED, 1);
                    DigitalOutCallbackFn((ushort)DigitalJoin.TRANSITIONING, 0);
                    DigitalOutCallbackFn((ushort)DigitalJoin.PLAYING, 0);
                    DigitalOutCallbackFn((ushort)DigitalJoin.PAUSED, 0);
                    break;
                case "\x01":
                    DigitalOutCallbackFn((ushort)DigitalJoin.STOPPED, 0);
                    DigitalOutCallbackFn((ushort)DigitalJoin.TRANSITIONING, 1);
                    DigitalOutCallbackFn((ushort)DigitalJoin.PLAYING, 0);
                    DigitalOutCallbackFn((ushort)DigitalJoin.PAUSED, 0);
                    break;
                case "\x02":
                    DigitalOutCallbackFn((ushort)DigitalJoin.STOPPED, 0);
                    DigitalOutCallbackFn((ushort)DigitalJoin.TRANSITIONING, 0);
                    DigitalOutCallbackFn((ushort)DigitalJoin.PLAYING, 1);
                    DigitalOutCallbackFn((ushort)DigitalJoin.PAUSED, 0);
                    break;
                case "\x03":
                    DigitalOutCallbackFn((ushort)DigitalJoin.STOPPED, 0);
                    DigitalOutCallbackFn((ushort)DigitalJoin.TRANSITIONING, 0);
                    DigitalOutCallbackFn((ushort)DigitalJoin.PLAYING, 0);
                    DigitalOutCallbackFn((ushort)DigitalJoin.PAUSED, 1);
                    break;
            }
        }

        // Caters for SIMPL. Must use Simpl Tcp Client, and still provide comms methods for SIMPL
        public void CreateTCPConnection(string Ip_Address, ushort Port)
        {
            if (!validateIPv4Address(Ip_Address))
            {
                DBG.d("CreateTCPConnection, Bad address passed as argument - " + Ip_Address);
                return;
            }

            DBG.i("CreateTCPConnection,  " + Ip_Address + " port = " + Port);

            comms = new TCPSocketClient();
            comms.Initialise(Ip_Address, Port, 32000);

            // Replaces the handler and subscribes to its connection events before Initialize and
            // OpenComms, so the first state change is caught. Poll then queues the full initial
            // query set at once.
            _msgHandlerNew = new AVRMsgHandler(this);
            _msgHandlerNew.onConnectStateChanged += new MessageHandlerBase.ConnectStateChangedEventHandler(ConnectionStateChanged);
            _msgHandlerNew.Initialize(comms);

            _msgHandlerNew.OpenComms();

            Poll();
        }

        // Caters for generic IP and serial comms with MessageHandlerNew
        public void CreateSerialConnection()
        {
            // Outgoing bytes leave through serialOut to SIMPL, and incoming bytes arrive through
            // SetSerialRx. Both need this port to exist.
            _serialPort = new J_SerialPort();
            _serialPort.SerialTxDelegate = new Janus.Comms.StringParamDelegate(serialOut);
            DBG.d("Serial connection created");

            _msgHandlerNew = new AVRMsgHandler(this);
            _msgHandlerNew.onConnectStateChanged += new MessageHandlerBase.ConnectStateChangedEventHandler(ConnectionStateChanged);
            _msgHandlerNew.Initialize(_serialPort);

            _msgHandlerNew.OpenComms();
            Poll();
        }

        /// <summary>
        /// Opens the link of the connection created last; Protocol.doConnect calls it.
        /// </summary>
        public void Connect()
        {
            _msgHandlerNew.OpenComms();
        }

        /// <summary>
        /// Closes the link of the current handler but keeps the handler, so Connect can reopen it.
        /// </summary>
        public void Disconnect()
        {
            _msgHandlerNew.CloseComms();
        }

        /// <summary>
        /// Closes and reopens on the same handler, in that order.
        /// </summary>
        public void Reconnect()
        {
            _msgHandlerNew.CloseComms();
            _msgHandlerNew.OpenComms();
        }

        // Validate IPv4 address
        private bool validateIPv4Address(string address)
        {
            // Matches one to three digits in each of four dot-separated groups, from the start to
            // the end of the string.
            Regex validIpv4 = new Regex(@"^\d{1,3}(\.\d{1,3}){3}$");
            return validIpv4.Match(address).Success;
        }

        // dispose bits

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposed flag makes repeat calls do nothing. It stops the source-retry and net-poll
        /// timers, then closes and disposes the handler, and disposes the socket only if the TCP
        /// path created one.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed == false)
            {
                _zone1SourceTimer.Stop();
                _netPollTimer.Stop();

                if (_msgHandlerNew != null)
                {
                    _msgHandlerNew.CloseComms();
                    _msgHandlerNew.Dispose();
                }

                if (comms != null)
                {
                    comms.Dispose();
                }

                disposed = true;
            }
        }
    }
}
