using System.Collections.Concurrent;
using System.Linq;
using ArcamSA30;
using Crestron.SimplSharp;
using Crestron.RAD.Common.Enums;
using Janus.Crestron.Arcam.SA30Series;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The Crestron Home drivers as the host loads them, against the amplifier stand-in on its
    /// fixed port.
    /// </summary>
    public class CrestronHomeTests
    {
        /// <summary>
        /// Driver threads enqueue here while the test thread polls it, so a concurrent queue is
        /// used; entries are never removed, so any earlier event still satisfies a later wait.
        /// </summary>
        private readonly ConcurrentQueue<string> _events = new ConcurrentQueue<string>();

        private void WaitEvent(string text)
        {
            // The 10000 limit and the text are passed to Wait.For, so a missing event ends the
            // wait with that text.
            Wait.For(() => _events.Contains(text), 10000, text);
        }

        private AvReceiverTcp Receiver()
        {
            AvReceiverTcp receiver = new AvReceiverTcp();
            // Subscribing before Initialize is needed, or the "Connected = True" event could fire
            // before anyone listens.
            receiver.StateChange += (name, value) => _events.Enqueue(name + " = " + value);
            receiver.Initialize(IPAddress.Parse("127.0.0.1"), 50000);
            WaitEvent("Connected = True");
            return receiver;
        }

        [Fact]
        public void ReceiverDriverCommandsAndFeedback()
        {
            using (Amplifier amp = new Amplifier("127.0.0.1", 50000))
            {
                amp.Start();
                using (AvReceiverTcp receiver = Receiver())
                {
                    receiver.PowerOn();
                    WaitEvent("Power = ON");
                    receiver.MuteOn();
                    WaitEvent("Mute = Z1MON");
                    receiver.SetVolume(50);
                    WaitEvent("Volume = Z1V50");
                    receiver.SetVideoInput((VideoConnections)1802);
                    WaitEvent("Input = Z1IBD");
                    // The server's stored bytes must agree with the volume, mute and input
                    // commands sent above; polling covers the delay before they arrive.
                    Wait.For(() => amp[1, 0x0D][0] == 50 && amp[1, 0x0E][0] == 0 && amp[1, 0x00][0] == 1);
                    receiver.PressArrowKey(ArrowDirections.Up);
                    // The arrow key changes no reported state, so the check is on the raw frames
                    // the server received.
                    Wait.For(() => amp.Received().Any(f => f[2] == 0x08 && f[5] == 0x56));

                    // After Disconnect the server's connection count must drop to 0, and Reconnect
                    // must bring it back to exactly 1.
                    receiver.Disconnect();
                    WaitEvent("Connected = False");
                    Wait.For(() => amp.Connections == 0);
                    receiver.Reconnect();
                    Wait.For(() => amp.Connections == 1);
                }
            }
        }

        [Fact]
        public void ReceiverUserAttributesAndUnknownInput()
        {
            using (Amplifier amp = new Amplifier("127.0.0.1", 50000))
            {
                amp.Start();
                using (AvReceiverTcp receiver = Receiver())
                {
                    receiver.SetUserAttribute("Max Volume", "15");
                    // An empty value must restore the default, so the assert expects 95 and not
                    // the 15 set just before.
                    receiver.SetUserAttribute("Max Volume", "");
                    Assert.Equal(95u, receiver.ReceiverProtocol.MaxVolume);
                    Assert.Contains("Debugging has been enabled", Wait.Printed(() => receiver.SetUserAttribute("Support", "debug on")));
                    receiver.SetUserAttribute("Support", "debug e");
                    receiver.SetVolume(50);
                    // In this test a requested volume of 50 is expected to be stored as 48, unlike
                    // the 50 in the previous test.
                    Wait.For(() => amp[1, 0x0D][0] == 48);

                    receiver.SetVideoInput((VideoConnections)1801);
                    // An unknown video connection is only reported through a Log event.
                    WaitEvent("Log = SetVideoInput - Invalid Video Connection = 1801");
                    receiver.SetAudioInput((AudioConnections)1801);
                    Wait.For(() => amp[1, 0x1D][0] == 0x0C);
                    // Exactly one frame with 0x08 as its third byte was received, and the input
                    // attempts above must not add another.
                    Assert.Equal(1, amp.Received().Count(f => f[2] == 0x08));
                }
            }
        }

        [Fact]
        public void ExtensionListsPresetsAndSetsRoomEq()
        {
            using (Amplifier amp = new Amplifier("127.0.0.1", 50000))
            {
                amp.Start();
                using (AVRExtensionTcp extension = new AVRExtensionTcp())
                {
                    extension.Committed += (key, value) => _events.Enqueue(key + " = " + value);
                    extension.Initialize(IPAddress.Parse("127.0.0.1"), 50000);
                    // The preset list is committed before "Connected = True", so the waits are in
                    // that order.
                    WaitEvent("eqButtonSource = [Off, EQ 1, EQ 2, EQ 3, EQ 4, EQ 5, EQ 6]");
                    WaitEvent("Connected = True");

                    extension.Command("eqItemSelected", new[] { "EQ 2" });
                    WaitEvent("eqButtonsLabel = EQ 2");
                    WaitEvent("titlestate = EQ 2");
                    Wait.For(() => amp[1, 0x37][0] == 2);

                    // "EQ 9" is not in the list; the count of two 0x37 frames below shows it sent
                    // nothing.
                    extension.Command("eqItemSelected", new[] { "EQ 9" });
                    extension.Command("eqItemSelected", new[] { "Off" });
                    WaitEvent("eqButtonsLabel = Off");
                    Wait.For(() => amp[1, 0x37][0] == 0);
                    Assert.Equal(2, amp.Received().Count(f => f[2] == 0x37));
                }
            }
        }
    }
}
