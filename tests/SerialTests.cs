using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// AVRCS over SIMPL+'s serial port, and the framing rules of its message handler, with the
    /// test as the amplifier on the other end of the port.
    /// </summary>
    public class SerialTests
    {
        private static SimplHost Serial()
        {
            SimplHost host = new SimplHost();
            host.Avrcs.CreateSerialConnection();
            host.WaitJoin("S2", "CONNECTED");
            return host;
        }

        [Fact]
        public void FramesGoOutOnSerialJoinOneAndRepliesComeBackThroughSetSerialRx()
        {
            using (SimplHost host = Serial())
            {
                host.WaitJoin("S1", "!\x01\x1D\x01\xF0\r");
                host.Avrcs.SetSerialRx("!\x01\x1D\x00\x01\x07\r");
                host.WaitJoin("S4", "BD");
                host.WaitJoin("S1", "!\x01\x0D\x01\xF0\r");
            }
        }

        [Fact]
        public void RepliesAreFramedWhateverWayTheyArrive()
        {
            using (SimplHost host = Serial())
            {
                // A frame split across reads, after text that precedes its '!'.
                host.Avrcs.SetSerialRx("noise!\x01\x1D\x00");
                host.Avrcs.SetSerialRx("\x01\x07\r");
                host.WaitJoin("S4", "BD");

                // A frame with a bad terminator is skipped, the one after it read.
                host.Avrcs.SetSerialRx("!\x01\x0E\x00\x01\x00X!\x01\x0F\x00\x01\x01\r");
                host.WaitJoin("D59", "1");
                Assert.False(host.Joins.ContainsKey("D36"));

                // Answer codes 0x83 and 0x85 carry no state.
                host.Avrcs.SetSerialRx("!\x01\x0E\x83\x01\x00\r!\x01\x0E\x85\x01\x00\r!\x01\x0F\x00\x01\x00\r");
                host.WaitJoin("D60", "1");
                Assert.False(host.Joins.ContainsKey("D36"));
            }
        }

        [Fact]
        public void HigherPriorityGoesFirst()
        {
            using (SimplHost host = Serial())
            {
                host.WaitJoin("S1", "!\x01\x1D\x01\xF0\r");
                host.Avrcs.queueCommand(1, "\x77", "\x01", "LOW", -1);
                host.Avrcs.queueCommand(1, "\x78", "\x01", "HIGH", 1);
                host.Avrcs.SetSerialRx("!\x01\x1D\x00\x01\x07\r");
                host.WaitJoin("S1", "!\x01\x78\x01\x01\r");
                for (int i = 0; i < 9; i++)
                {
                    string last = host.SerialTx.Last();
                    host.Avrcs.SetSerialRx("!\x01" + last[2] + "\x00\x01\x00\r");
                    Wait.For(() => host.SerialTx.Last() != last);
                }
                Assert.Equal("!\x01\x77\x01\x01\r", host.SerialTx.Last());
            }
        }
    }
}
