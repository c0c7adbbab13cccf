/*
 * Sends queued messages for an AV receiver controller and parses its framed replies, passing each
 * decoded reply to the owning AVRCS. A reply is '!', then zone, command code, answer code and data
 * length, then the data and '\r', so a frame is data length plus 6 characters. OnHandleInput takes
 * at most one frame per call. A reply whose command code matches the last sent message completes
 * it, and any other reply is treated as unsolicited. A one-second poll timer, restarted by
 * SendNextPoll, calls the parent's Poll.
 */
using Janus.Timer;
using System;
using Janus.MessageHandler;
using Janus.Debug;

namespace Janus.Crestron.Arcam.SA30Series
{
    internal class AVRMsgHandler : MessageHandler.MessageHandler
    {
        protected static readonly Debug.Debug DBG = new Debug.Debug(typeof(AVRMsgHandler).FullName);

        public const int LOW_PRIORITY = -1;
        public const int STANDARD_PRIORITY = 0;
        public const int HIGH_PRIORITY = 1;

        private AVRCS _parent;
        private AsyncTimer _pollTimer;

        public AVRMsgHandler(AVRCS parent)
            : base()
        {
            _parent = parent;
            // Sets a 3000 ms timeout, 2 retries and a 10000 ms heartbeat period, all of them
            // fields of the base handler.
            CONNECTION_TIMEOUT = 3000;
            CONNECTION_RETRY = 2;
            PING_TIME_PERIOD = 10000;
            ENCODING = BYTE_ENCODING;
            _pollTimer = new AsyncTimer("Poll");
            _pollTimer.Callback = new TimerCallback(PollTimeOut);
        }

        internal void SendMessage(MessageItem messageItem)
        {
            AddMessage(messageItem);
        }

        protected override void SendNextPoll()
        {
            // Each call restarts the one-second delay before the next poll.
            _pollTimer.Stop();
            _pollTimer.CreateTimer(1000);
        }

        private void PollTimeOut(AsyncTimer firedBy)
        {
            DBG.i("_pollTimeOut()");
            _pollTimer.Stop();
            _parent.Poll();
        }

        // Process packet
        protected void processPacket(String packet, Janus.MessageHandler.MessageItem lastSent)
        {
            // For example, "!", zone, cc, acn, 0x02, d1, d2 and "\r" make 8 characters. The data
            // is the 2 characters from index 5, and Length-6 leaves out the '\r'.
            char[] processData = packet.ToCharArray();

            byte zone = Convert.ToByte(processData[1]);    // zone number
            byte cc = Convert.ToByte(processData[2]);      // cc command code
            byte acn = Convert.ToByte(processData[3]);     // arcam answer code
            byte dataLength = Convert.ToByte(processData[4]);  // length of block
            String data = packet.Substring(5, packet.Length - 6); // data block

            // Answer codes 0x85 and 0x83 are only logged as command errors. They neither count as
            // a heartbeat nor reach the parent.
            if (acn != 0x85 && acn != 0x83)
            {
                HeartbeatReceived();
                _parent.OnCompleteMessageReceived(zone, cc, data, (lastSent == null || lastSent.Tag == null) ? "" : lastSent.Tag);
            }
            else
            {
                //throw code error message
                DBG.dbin("Command Error ", System.Text.Encoding.ASCII.GetBytes(packet));
            }
        }

        protected override string OnHandleInput(string inputBuffer, MessageItem lastSent, out bool more, out bool async)
        {
            more = false;
            // With no message outstanding, any reply is unsolicited.
            async = (lastSent == null);

            DBG.v("OnHandleInput inputBuffer  - " + DBG.SafeString(inputBuffer));

            String data = inputBuffer;
            // Resolve protocol
            while (data.Length > 0)
            {
                int startOfBlock = data.IndexOf('!');
                //didn't find a one byte code

                if (startOfBlock < 0)
                {
                    // With no '!' at all, everything buffered is discarded.
                    data = "";
                    async = true;
                }
                else
                {
                    // Not complete so bail
                    if (data.Length <= (startOfBlock + 4))
                    {
                        data = null;
                        break;
                    }

                    //Good chance we have the whole block - is there enough data to read the datalength?
                    Byte dataLength = Convert.ToByte(data[startOfBlock + 4]);
                    // For example, a '!' at index 0 with data length 2 needs 8 characters, so with
                    // 7 buffered it waits for more.
                    if ((startOfBlock + dataLength + 6) > data.Length)
                    {
                        data = null;
                        break;
                    }
                    else
                    {

                        if (data[startOfBlock + dataLength + 5] != '\r') // +6-1 = 5 
                        {
                            DBG.w("Invalid message: " + DBG.SafeString(data.Substring(startOfBlock, dataLength + 6)));
                            // A frame without '\r' where one is expected is skipped by one
                            // character past its '!', and the search resumes.
                            data = data.Substring(startOfBlock + 1);
                        }
                        else
                        {
                            DBG.v("dataLength :: " + dataLength);
                            String processData = data.Substring(startOfBlock, dataLength + 6);
                            DBG.v("processData :: " + DBG.SafeString(processData));

                            // The command code at index 2 of the reply is compared with index 2 of
                            // the last sent message's text to pair request and reply.
                            if (lastSent != null && processData[2] == lastSent.Message.ToString()[2])
                            {
                                NetworkResponseReceived();
                                processPacket(processData, lastSent);
                            }
                            else
                            {
                                processPacket(processData, null);
                                async = true;
                            }
                            // Characters before the '!' are dropped along with the frame. The
                            // break leaves any further frames for the next call.
                            data = data.Substring(startOfBlock + dataLength + 6);
                            break;
                        }
                    }
                }
            }

            // Returns null when nothing was consumed or the frame is incomplete, which tells the
            // caller's loop to stop.
            if (data == null || data.Length == inputBuffer.Length)
            {
                return null;
            }
            return data;
        }

        protected override void OnSendHeartbeat()
        {
            DBG.i("onSendHeartbeat() called");
            _parent.SendHeartbeat();
        }

        protected override void Disconnect(bool discardRetryQueue)
        {
            // Always discards the retry queue, whatever argument is passed.
            base.Disconnect(true);
        }
    }
}
