using System.Collections.Generic;
using System.Text;
using Janus.Timer;
using Janus.Utils;

namespace Janus.MessageHandler
{
    /// <summary>
    /// Message queue and link manager. Messages are sent one at a time, highest priority first and
    /// in order of arrival within a priority; a message with no reply within its timeout is sent
    /// again while it has retries, then dropped. The link is opened by OpenComms and kept open: a
    /// connect that has not succeeded within CONNECTION_TIMEOUT is tried again, a link that drops
    /// is reopened, and a link with no heartbeat for CONNECTION_RETRY ping periods is dropped.
    /// </summary>
    internal abstract class MessageHandlerBase
    {
        private static readonly Debug.Debug DBG = new Debug.Debug(typeof(MessageHandlerBase).FullName);

        /// <summary>
        /// newState is 0 when closed, the attempt number while connecting and short.MaxValue once
        /// connected.
        /// </summary>
        public delegate void ConnectStateChangedEventHandler(int newState, int oldState);
        public event ConnectStateChangedEventHandler onConnectStateChanged;

        private const int CONNECTED = short.MaxValue;

        protected int CONNECTION_TIMEOUT = 5000;
        protected int CONNECTION_RETRY = 3;
        protected int PING_TIME_PERIOD = 30000;
        protected Encoding ENCODING = Encoding.ASCII;
        /// <summary>
        /// One byte a char, 0-255.
        /// </summary>
        protected static readonly Encoding BYTE_ENCODING = Encoding.Latin1;

        protected List<MessageItem> _lstMessages = new List<MessageItem>();
        protected List<MessageItem> _lstRetry = new List<MessageItem>();
        protected Sync _messagesLock = new Sync();
        protected MessageItem _currentMessage;

        private AsyncTimer _queueTimer = new AsyncTimer("Queue");
        private AsyncTimer _connectTimer = new AsyncTimer("Connect");
        private AsyncTimer _pingTimer = new AsyncTimer("Ping");
        private bool _open;
        private bool _awaitingReply;
        private int _connectState;
        private int _attempt;
        private int _retriesLeft;
        private int _silentPeriods;

        protected MessageHandlerBase()
        {
            _queueTimer.Callback = new TimerCallback(QueueTimeOut);
            _connectTimer.Callback = new TimerCallback(ConnectTimeOut);
            _pingTimer.Callback = new TimerCallback(PingTimeOut);
        }

        protected abstract void SendToNetwork(MessageItem msg);
        protected abstract void _connect();
        protected abstract void _disconnect();

        /// <summary>
        /// Empties the queue.
        /// </summary>
        public void Initialize()
        {
            try
            {
                _messagesLock.Lock();
                _lstMessages.Clear();
                _lstRetry.Clear();
                _currentMessage = null;
                _awaitingReply = false;
            }
            finally
            {
                _messagesLock.Unlock();
            }
        }

        public void OpenComms()
        {
            if (!_open)
            {
                _open = true;
                StartConnect();
            }
        }

        public void CloseComms()
        {
            if (_open)
            {
                _open = false;
                StopTimers();
                _disconnect();
                SetConnectState(0);
            }
        }

        public virtual void Dispose()
        {
            _open = false;
            StopTimers();
        }

        public void AddMessage(MessageItem msg)
        {
            bool sendNow;
            try
            {
                _messagesLock.Lock();
                _lstMessages.Add(msg);
                sendNow = !_awaitingReply && _connectState == CONNECTED;
            }
            finally
            {
                _messagesLock.Unlock();
            }

            if (sendNow)
            {
                SendNextMessage();
            }
        }

        /// <summary>
        /// Sends the first message of the highest priority, or asks for a poll when none waits.
        /// </summary>
        protected void SendNextMessage()
        {
            MessageItem next = null;
            try
            {
                _messagesLock.Lock();
                if (_connectState != CONNECTED)
                {
                    return;
                }
                foreach (MessageItem msg in _lstMessages)
                {
                    if (next == null || msg.Priority > next.Priority)
                    {
                        next = msg;
                    }
                }
                _currentMessage = next;
                _awaitingReply = (next != null);
                if (next != null)
                {
                    _lstMessages.Remove(next);
                    _lstRetry.Add(next);
                }
            }
            finally
            {
                _messagesLock.Unlock();
            }

            if (next != null)
            {
                SendToNetwork(next);
            }
            else
            {
                SendNextPoll();
            }
        }

        protected virtual void SendNextPoll()
        {
        }

        protected virtual bool DelayNextMessage()
        {
            return false;
        }

        /// <summary>
        /// Waits timeout ms for the reply to the current message; retries is how often it may be
        /// sent again.
        /// </summary>
        protected void StartQueueTimer(int timeout, int retries)
        {
            _retriesLeft = retries;
            _queueTimer.CreateTimer(timeout);
        }

        /// <summary>
        /// The current message has its reply.
        /// </summary>
        protected void NetworkResponseReceived()
        {
            _queueTimer.Stop();
            try
            {
                _messagesLock.Lock();
                _lstRetry.Remove(_currentMessage);
                _awaitingReply = false;
            }
            finally
            {
                _messagesLock.Unlock();
            }
        }

        private void QueueTimeOut(AsyncTimer firedBy)
        {
            MessageItem msg = _currentMessage;
            if (msg == null)
            {
                return;
            }

            if (_retriesLeft > 0)
            {
                DBG.w("No reply, sending again: " + msg.Tag);
                msg.Retries = _retriesLeft - 1;
                SendToNetwork(msg);
            }
            else
            {
                DBG.w("No reply, dropped: " + msg.Tag);
                try
                {
                    _messagesLock.Lock();
                    _lstRetry.Remove(msg);
                }
                finally
                {
                    _messagesLock.Unlock();
                }
                SendNextMessage();
            }
        }

        #region Link

        private void StartConnect()
        {
            _attempt++;
            SetConnectState(_attempt);
            _connectTimer.CreateTimer(CONNECTION_TIMEOUT);
            _connect();
        }

        private void ConnectTimeOut(AsyncTimer firedBy)
        {
            if (_open && _connectState != CONNECTED)
            {
                DBG.w("Connect attempt " + _attempt + " timed out");
                _disconnect();
                StartConnect();
            }
        }

        private void SetConnectState(int newState)
        {
            int oldState = _connectState;
            if (newState != oldState)
            {
                _connectState = newState;
                ConnectStateChangedEventHandler handler = onConnectStateChanged;
                if (handler != null)
                {
                    handler(newState, oldState);
                }
            }
        }

        private void StopTimers()
        {
            _connectTimer.Stop();
            _pingTimer.Stop();
            _queueTimer.Stop();
        }

        /// <summary>
        /// Connected: sends what waits. Dropped: reconnects while open.
        /// </summary>
        protected virtual void OnConnectionStatusChanged(bool connected)
        {
            if (connected)
            {
                if (_open && _connectState != CONNECTED)
                {
                    _connectTimer.Stop();
                    _attempt = 0;
                    _silentPeriods = 0;
                    SetConnectState(CONNECTED);
                    _pingTimer.CreateTimerWithRepeat(PING_TIME_PERIOD, PING_TIME_PERIOD);
                    SendNextMessage();
                }
            }
            else if (_connectState == CONNECTED)
            {
                DBG.w("Link dropped");
                StopTimers();
                _awaitingReply = false;
                if (_open)
                {
                    StartConnect();
                }
                else
                {
                    SetConnectState(0);
                }
            }
        }

        private void PingTimeOut(AsyncTimer firedBy)
        {
            if (_connectState != CONNECTED)
            {
                return;
            }
            if (_silentPeriods >= CONNECTION_RETRY)
            {
                DBG.w("No heartbeat for " + _silentPeriods + " periods");
                Disconnect(false);
                return;
            }
            _silentPeriods++;
            OnSendHeartbeat();
        }

        protected virtual void OnSendHeartbeat()
        {
        }

        /// <summary>
        /// The link is alive.
        /// </summary>
        protected void HeartbeatReceived()
        {
            _silentPeriods = 0;
        }

        /// <summary>
        /// Drops the link, which is then reopened; the messages awaiting a reply are forgotten when
        /// discardRetryQueue is set, else they go back into the queue.
        /// </summary>
        protected virtual void Disconnect(bool discardRetryQueue)
        {
            if (discardRetryQueue)
            {
                try
                {
                    _messagesLock.Lock();
                    _lstRetry.Clear();
                }
                finally
                {
                    _messagesLock.Unlock();
                }
            }
            _disconnect();
        }

        #endregion
    }
}
