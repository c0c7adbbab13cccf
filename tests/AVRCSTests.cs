/*
 * Drives AVRCS through the calls a SIMPL+ module makes (fnPower, fnSetVolume, fnMute and the rest)
 * against the amplifier that SimplHost runs. Each test checks two things: the join values AVRCS
 * reports, keyed by names such as "D2", "A1" and "S4", and the frames or stored values the
 * amplifier records. Replies arrive on other threads, so most checks wait on a join or a condition
 * instead of asserting at once. The only immediate asserts are on joins that the calls themselves
 * set. Every test builds its own host. Values written into host.Amp before Connect are the ones
 * the first poll reads back.
 */
using System;
using System.Linq;
using System.Threading;
using Janus.Crestron.Arcam.SA30Series;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The SIMPL# module's calls, through AVRCS as SIMPL+ joins it, against the amplifier stand-in.
    /// </summary>
    public class AVRCSTests
    {
        [Fact]
        public void ConnectsOverTcpAndRefusesAMalformedAddress()
        {
            using (SimplHost host = new SimplHost())
            {
                // Connect is called here, after the using line, so the second host below can try
                // its own address instead.
                host.Connect();
                host.WaitJoin("D1", "1");
                Assert.Equal(1, host.Amp.Connections);
            }
            using (SimplHost host = new SimplHost())
            {
                // An address with five dotted parts must leave the amplifier with no connection
                // and must never set an S2 join.
                host.Avrcs.CreateTCPConnection("127.0.0.1.5", (ushort)host.Amp.Port);
                // A missing connection can't be waited for, so the test sleeps long enough for any
                // attempt to show up before asserting none did.
                Thread.Sleep(300);
                Assert.Equal(0, host.Amp.Connections);
                Assert.False(host.Joins.ContainsKey("S2"));
            }
        }

        [Fact]
        public void ReconnectsWhenTheAmplifierComesBack()
        {
            using (SimplHost host = new SimplHost().Connect())
            {
                // The test makes no call to AVRCS between Stop and Start, so bringing S2 and D1
                // back is up to AVRCS on its own.
                host.Amp.Stop();
                host.WaitJoin("S2", "DISCONNECTED");
                host.WaitJoin("D1", "0");
                host.Amp.Start();
                host.WaitJoin("S2", "CONNECTED");
                host.WaitJoin("D1", "1");
            }
        }

        [Fact]
        public void PollsAndReportsTheState()
        {
            using (SimplHost host = new SimplHost())
            {
                // These are set before Connect so the first poll returns them instead of the
                // amplifier's defaults.
                host.Amp[1, 0x3B] = new byte[] { 0x83 };
                host.Amp[1, 0x37] = new byte[] { 3 };
                host.Amp[1, 0x0F] = new byte[] { 1 };
                host.Connect();
                host.WaitJoin("D3", "1");
                host.WaitJoin("D2", "0");
                host.WaitJoin("D37", "1");
                host.WaitJoin("S4", "CD");
                host.WaitJoin("D17", "1");
                host.WaitJoin("A10", "3");
                host.WaitJoin("S28", "EQ3");
                host.WaitJoin("A14", "1");
                host.WaitJoin("D59", "1");
                host.WaitJoin("S3", "1.5");
                host.WaitJoin("A1", "30");
                host.WaitJoin("S6", "30%");
                host.WaitJoin("A5", "9");
                host.WaitJoin("S23", "-3");
            }
        }

        [Fact]
        public void LimitPollAsksOnlyForWhatItAllows()
        {
            // With the limit passed to Connect, 1.5 s of polling must carry no frame with one
            // code/value pair and at least one frame with the other.
            using (SimplHost host = new SimplHost().Connect(1))
            {
                host.WaitJoin("D2", "0");
                Thread.Sleep(1500);
                Assert.Equal(0, host.Sent(0x04, 0xF1));
                Assert.True(host.Sent(0x0D, 0xF0) > 0);
            }
            using (SimplHost host = new SimplHost())
            {
                // limitPoll is set before the connection is made, and with this value the
                // amplifier must receive nothing at all once connected.
                host.Avrcs.limitPoll = 2;
                host.Avrcs.CreateTCPConnection("127.0.0.1", (ushort)host.Amp.Port);
                host.WaitJoin("S2", "CONNECTED");
                Thread.Sleep(1500);
                Assert.Empty(host.Amp.Received());
            }
        }

        [Fact]
        public void Power()
        {
            using (SimplHost host = new SimplHost().Connect())
            {
                // ON and then TOGGLE must flip the amplifier's stored value from 1 to 0. D2 and D3
                // are the joins awaited after each step.
                host.Avrcs.fnPower(1, "ON");
                host.WaitJoin("D2", "1");
                Assert.Equal(1, host.AmpValue(0x00));
                host.Avrcs.fnPower(1, "TOGGLE");
                host.WaitJoin("D3", "1");
                Assert.Equal(0, host.AmpValue(0x00));
            }
        }

        [Fact]
        public void VolumeSetInRangeAndStepped()
        {
            using (SimplHost host = new SimplHost().Connect())
            {
                // 150 must never be sent. 40 sets A1 during the call, with no wait, while the S6
                // percentage arrives later.
                host.Avrcs.fnSetVolume(1, 150);
                host.Avrcs.fnSetVolume(1, 40);
                Assert.Equal("40", host.Joins["A1"]);
                host.WaitJoin("S6", "40%");
                Assert.Equal(0, host.Sent(0x0D, 150));
                // One UP step must take the stored value from 40 to 41.
                host.Avrcs.fnVolumeInc(1, "UP");
                Wait.For(() => host.AmpValue(0x0D) == 41);
            }
        }

        [Fact]
        public void Mute()
        {
            using (SimplHost host = new SimplHost().Connect())
            {
                host.WaitJoin("D37", "1");
                // An explicit ON, then TOGGLE before the next poll, unmutes.
                host.Avrcs.fnMute(1, "ZONE 1 MUTE ON");
                host.Avrcs.fnMute(1, "ZONE 1 MUTE TOGGLE");
                // D37 still reads "1" straight after the pair, and both commands must reach the
                // amplifier as two matching frames.
                Assert.Equal("1", host.Joins["D37"]);
                Wait.For(() => host.Sent(0x08, 0x10) == 2 && host.AmpValue(0x0E) == 0x01);
                // From that state a toggle sets D36 during the call. OFF then sets D37 during its
                // call. The stored value follows each one.
                host.Avrcs.fnMute(1, "ZONE 1 MUTE TOGGLE");
                Assert.Equal("1", host.Joins["D36"]);
                Wait.For(() => host.AmpValue(0x0E) == 0x00);
                host.Avrcs.fnMute(1, "ZONE 1 MUTE OFF");
                Assert.Equal("1", host.Joins["D37"]);
                Wait.For(() => host.AmpValue(0x0E) == 0x01);
                // Zone 2 is separate: its toggle changes the value stored for zone 2 only.
                host.Avrcs.fnMute(2, "ZONE 2 MUTE TOGGLE");
                Wait.For(() => host.Amp[2, 0x0E][0] == 0x00);
            }
        }

        [Fact]
        public void SourcePowersOnAndIsSentAgainUntilReported()
        {
            using (SimplHost host = new SimplHost().Connect())
            {
                host.WaitJoin("D3", "1");
                bool moved = false;
                // The moved flag limits the amplifier's change of source to the first matching BD
                // frame, so later resends are not undone.
                host.Amp.Trace += line =>
                {
                    // The amplifier moves itself to CD once, right after the BD key.
                    if (!moved && line == ">> 21 01 08 00 02 10 62 0D")
                    {
                        moved = true;
                        host.Amp[1, 0x1D] = new byte[] { 0x06 };
                    }
                };
                // Choosing BD must power the amplifier on. S4 must end on BD even though the
                // amplifier moved itself away, and exactly one frame with the counted pair must be
                // sent.
                host.Avrcs.fnSetInput(1, "ZONE 1 BD");
                host.WaitJoin("S4", "BD");
                host.WaitJoin("D16", "1");
                Assert.Equal(1, host.AmpValue(0x00));
                Assert.Equal(1, host.Sent(0x1D, 0x07));
            }
        }

        [Fact]
        public void Balance()
        {
            using (SimplHost host = new SimplHost().Connect())
            {
                host.WaitJoin("A5", "12");
                // S23 is set during the call. A5 only follows the amplifier's reply.
                host.Avrcs.fnSetBalance(10);
                Assert.Equal("-2", host.Joins["S23"]);
                // A5 comes back once the reply is handled; fnBalanceInc is ignored until then.
                host.Joins.TryRemove("A5", out _);
                host.WaitJoin("A5", "10");
                Wait.For(() => host.AmpValue(0x3B) == 0x82);
                // A single UP step must move the stored value from 0x82 to 0x81 and A5 from 10 to
                // 11.
                host.Avrcs.fnBalanceInc("UP");
                Wait.For(() => host.AmpValue(0x3B) == 0x81);
                host.WaitJoin("A5", "11");
            }
        }

        [Fact]
        public void RoomEqAutoShutdownAndDacFilter()
        {
            using (SimplHost host = new SimplHost().Connect())
            {
                // S28 is set during fnSetRoomEqMode. The three stored values and A14 follow once
                // the amplifier has handled the frames.
                host.Avrcs.fnSetRoomEqMode(2);
                host.Avrcs.fnAutoShutdown(3);
                host.Avrcs.fnDacFilter(4);
                Assert.Equal("EQ2", host.Joins["S28"]);
                Wait.For(() => host.AmpValue(0x37) == 2 && host.AmpValue(0x58) == 3 && host.AmpValue(0x61) == 4);
                host.WaitJoin("A14", "3");
            }
        }

        [Fact]
        public void Rc5Keys()
        {
            using (SimplHost host = new SimplHost().Connect())
            {
                host.Avrcs.fnRC5Command(1, "NAVIGATE UP");
                host.Avrcs.fnModeRC5Command(1, "DIRECT MODE ON");
                Wait.For(() => host.Sent(0x08, 0x10) == 2 && host.AmpValue(0x0F) == 1 && host.Sent(0x11, 0xF0) == 1);
                // Besides the counted frames, one frame for the navigate key must match these
                // bytes exactly.
                Assert.Contains(host.Amp.Received(), f => f.SequenceEqual(new byte[] { 0x21, 1, 0x08, 2, 0x10, 0x56, 0x0D }));
            }
        }

        [Fact]
        public void RadioPresets()
        {
            using (SimplHost host = new SimplHost().Connect())
            {
                // The listing is counted by the third byte of each received frame: 48 such frames
                // must arrive, along with one frame storing preset 5.
                host.Avrcs.fnRadioPreset(5);
                host.Avrcs.fnGetPresets();
                Wait.For(() => host.Amp.Received().Count(f => f[2] == 0x1B) == 48);
                Assert.Equal(1, host.Sent(0x15, 5));
            }
        }

        [Fact]
        public void NetworkPlayback()
        {
            using (SimplHost host = new SimplHost())
            {
                // The seeded value is the source the first poll reports. The first metadata join
                // gets a 15 s wait because the metadata comes only after that poll.
                host.Amp[1, 0x1D] = new byte[] { 0x0B };
                host.Connect();
                host.WaitJoin("S8", "Blue in Green", 15000);
                host.WaitJoin("S10", "Miles Davis");
                host.WaitJoin("S9", "Kind of Blue");
                host.WaitJoin("S11", "Roon Ready");
                host.WaitJoin("S12", "44.1kHz");
                host.WaitJoin("S13", "FLAC");
                host.WaitJoin("D42", "1");
            }
        }

        [Fact]
        public void RawCommand()
        {
            using (SimplHost host = new SimplHost().Connect())
            {
                // Each argument is a one-char string carrying a raw byte. 0x14 is 20, so a stored
                // value of 20 shows the byte reached the amplifier unchanged.
                host.Avrcs.queueCommand(1, "\x0D", "\x14", "RAW");
                Wait.For(() => host.AmpValue(0x0D) == 20);
            }
        }

        [Fact]
        public void DebugConsoleTurnsLoggingOn()
        {
            using SimplHost host = new SimplHost();
            AVRCS avrcs = host.Avrcs;
            Assert.Contains("Debugging has been enabled", Wait.Printed(() => avrcs.ConsoleCommand("debug on")));
            // fnSetVolume runs inside the same capture as debug off, yet only the "debug level
            // off" line may be printed.
            Assert.Equal("debug level off\n", Wait.Printed(() =>
            {
                avrcs.ConsoleCommand("debug off");
                avrcs.fnSetVolume(1, 10);
            }));
            avrcs.ConsoleCommand("debug e");
        }

        [Fact]
        public void DisposeClosesTheLink()
        {
            // There is no using block here: Avrcs.Dispose alone must close the link. The amplifier
            // is disposed by hand afterwards.
            SimplHost host = new SimplHost().Connect();
            host.Avrcs.Dispose();
            host.WaitJoin("S2", "DISCONNECTED");
            Wait.For(() => host.Amp.Connections == 0);
            host.Amp.Dispose();
        }
    }
}
