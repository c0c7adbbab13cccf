/*
 * Tests MessageHandler's send queue, retries, heartbeat link checks and character-by-character
 * sending over a J_SerialPort. Sent text is captured through the port's transmit delegate, and
 * received text is passed in with SimplRxSerialMessage. Two handler subclasses change timing and
 * input handling: one shortens the heartbeat period and can stop answering heartbeats, and the
 * other ignores echoes so that only the echo and retry rules advance the send.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Janus.Comms;
using Janus.MessageHandler;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The message handler's queue and link rules, over a J_SerialPort whose sent text the test
    /// records and whose received text the test hands in.
    /// </summary>
    public class MessageHandlerTests
    {
        /// <summary>
        /// Uses a 100-unit ping period and a retry count of 2 so link failures show up within a
        /// short test.
        /// </summary>
        private class FastHandler : MessageHandler
        {
            public int Heartbeats;
            public bool Alive = true;

            public FastHandler()
            {
                PING_TIME_PERIOD = 100;
                CONNECTION_RETRY = 2;
            }

            /// <summary>
            /// Counts each heartbeat and answers it at once while Alive is true; clearing Alive
            /// makes the heartbeats go unanswered.
            /// </summary>
            protected override void OnSendHeartbeat()
            {
                Heartbeats++;
                if (Alive)
                {
                    HeartbeatReceived();
                }
            }
        }

        /// <summary>
        /// A device's handler: the echoes it gets are not replies.
        /// </summary>
        private class EchoHandler : MessageHandler
        {
            public EchoHandler(int echoTimeout = 0)
            {
                ECHO_CHAR_CONNECTION_TIMEOUT = echoTimeout;
            }

            /// <summary>
            /// Returning null with async set means an echo is never accepted as a reply, so the
            /// message stays pending until its timeout.
            /// </summary>
            protected override string OnHandleInput(string inputBuffer, MessageItem lastSent, out bool more, out bool async)
            {
                more = false;
                async = true;
                return null;
            }
        }

        private readonly ConcurrentQueue<string> _sent = new ConcurrentQueue<string>();
        private readonly J_SerialPort _port = new J_SerialPort();

        private T Open<T>(T handler) where T : MessageHandler
        {
            // The delegate is set before Initialize and OpenComms so the first text sent is
            // recorded too.
            _port.SerialTxDelegate = text => _sent.Enqueue(text.ToString());
            handler.Initialize(_port);
            handler.OpenComms();
            return handler;
        }

        private static MessageItem Item(string message, int timeout, int retries)
        {
            return new MessageItem(message, message, BlockTagsType.SINGLE, timeout, retries, 0);
        }

        [Fact]
        public void UnansweredMessageIsSentAgainThenDropped()
        {
            MessageHandler handler = Open(new MessageHandler());
            handler.AddMessage(Item("A", 100, 2));
            handler.AddMessage(Item("B", 5000, 0));
            // A is sent once and then retried twice, 1 + 2 = 3 times, before it is dropped and B
            // is sent: four sends in all.
            Wait.For(() => _sent.Count == 4);
            Assert.Equal(new[] { "A", "A", "A", "B" }, _sent.ToArray());
            handler.Dispose();
        }

        [Fact]
        public void MessageAwaitingReplyIsSentAgainAfterTheLinkDrops()
        {
            MessageHandler handler = Open(new MessageHandler());
            handler.AddMessage(Item("A", 5000, 0));
            // Dropping the link while A awaits a reply makes the handler reopen the port and send
            // A again.
            _port.Disconnect();
            Wait.For(() => _sent.Count == 2);
            Assert.True(_port.IsConnected);
            Assert.Equal(new[] { "A", "A" }, _sent.ToArray());
            handler.Dispose();
        }

        [Fact]
        public void LinkWithoutHeartbeatIsDroppedAndReopened()
        {
            FastHandler handler = new FastHandler();
            ConcurrentQueue<int> states = new ConcurrentQueue<int>();
            handler.onConnectStateChanged += (newState, oldState) => states.Enqueue(newState);
            Open(handler);
            // With a 100 period, 500 leaves time for at least three heartbeats.
            Thread.Sleep(500);
            Assert.True(handler.Heartbeats >= 3);
            Assert.Equal(new[] { 1, short.MaxValue }, states.ToArray());

            handler.Alive = false;
            // Unanswered heartbeats drop the link and reopen it, which repeats the same pair of
            // states.
            Wait.For(() => states.Count == 4);
            Assert.Equal(new[] { 1, short.MaxValue, 1, short.MaxValue }, states.ToArray());
            handler.CloseComms();
            Assert.Equal(0, states.Last());
        }

        [Fact]
        public void CharacterSpacingSendsTheNextCharacterOnTheEchoOfTheLast()
        {
            MessageHandler handler = new EchoHandler();
            _port.SerialTxDelegate = text => _sent.Enqueue(text.ToString());
            handler.Initialize(_port, true, true);
            handler.OpenComms();
            handler.AddMessage(Item("ABC", 5000, 0));
            Thread.Sleep(100);
            Assert.Equal(new[] { "A" }, _sent.ToArray());
            // Each echo sends the next character during the same call, so the assert below needs
            // no wait.
            _port.SimplRxSerialMessage("A");
            _port.SimplRxSerialMessage("B");
            Assert.Equal(new[] { "A", "B", "C" }, _sent.ToArray());
            handler.Dispose();
        }

        [Fact]
        public void CharacterSpacingResendsAnUnechoedCharacterWhileTheRetriesLast()
        {
            MessageHandler handler = new EchoHandler(50);
            _port.SerialTxDelegate = text => _sent.Enqueue(text.ToString());
            handler.Initialize(_port, true, true);
            handler.OpenComms();
            handler.AddMessage(Item("ABC", 5000, 2));
            Wait.For(() => _sent.Count == 3);
            // The extra sleep shows that nothing is sent after the third A: B is never reached
            // once the two retries run out.
            Thread.Sleep(300);
            Assert.Equal(new[] { "A", "A", "A" }, _sent.ToArray());
            handler.Dispose();
        }
    }
}
