using System;
using System.Linq;
using Crestron.SimplSharp;
using Janus.Debug;
using Janus.Comms;
using Janus.Timer;

namespace Janus.MessageHandler
{
    /* *** NOTES ON CHARACTER SPACING ***
     * 
     * The MessageHandler will send a message one character at a time, delaying each character 
     *      until it receives a echo from the device.
     *      
     * This is because, unfortunately some devices can not handle a stream of characters with only very small gaps. 
     * 
     * Character Spacing Details:
     *      - Initialize(comms, serialecho, characterSpacing) should be called with characterSpacing true to use this mechanism
     *      - this mechanism requires that the device has serial echo enabled.
     *      - ECHO_CHAR_CONNECTION_TIMEOUT - is the number of milliseconds to wait before resending the character
     *      - _characterSpacing true or false - use the extra mechanism
     *                           
     * 
     * */
        
    internal class MessageHandler : MessageHandlerBase
    {
        protected static readonly Debug.Debug DBG = new Debug.Debug(typeof(MessageHandler).FullName);

        protected int ECHO_CHAR_CONNECTION_TIMEOUT;
        protected int SPACING_CHAR_CONNECTION_RETRY = 1;

        // state info for character spacing
        private string _inputBuffer = null;
        private bool _hasSerialEcho = false;
        private bool _characterSpacing = false;
        private string _spacedData = null;
        private AsyncTimer _echoTimer = null;
        private int _spacedTimeout = 0;
        private int _spacedRetry = 0;
        private char _spacedChar = '\x00';       
        private CommsInterface _comms;

        public MessageHandler()
            : base()
        {
        }
        
        public virtual void Initialize(CommsInterface comms)
        {
            DBG.d("Initialized message handler");
            Initialize();
            if (null != _comms)
            {
                _comms.onConnectionStatusChanged -= new ConnectionStatusChangedEventHandler(OnConnectionStatusChanged);
                _comms.onReceivedFromNetwork -= new ReceivedFromNetworkEventHandler(OnReceivedFromNetwork);
                _comms.Disconnect();
            }
            _comms = comms;
            _comms.onConnectionStatusChanged += new ConnectionStatusChangedEventHandler(OnConnectionStatusChanged);
            _comms.onReceivedFromNetwork += new ReceivedFromNetworkEventHandler(OnReceivedFromNetwork);
        }
        
        public void Initialize(CommsInterface comms, bool serialecho, bool characterSpacing)
        {
            Initialize(comms);

            _hasSerialEcho = serialecho;
            _characterSpacing = characterSpacing;
        }

        protected virtual string OnHandleSpecialCaseInput(string inputBuffer, MessageItem lastSent)
        {
            return null;
        }
         
        protected virtual string OnHandleInput(string inputBuffer, MessageItem lastSent, out bool more, out bool async)
        {
            more = false;
            async = false;
            return "";
        }

        protected virtual string OnHandleInputOnClose(string inputBuffer, MessageItem lastSent, out bool retryLastSent)
        {
            retryLastSent = false;
            return null;
        }

        /// <summary>
        /// The queue timer starts here only without character spacing; with spacing it is started
        /// inside the spaced branch.
        /// </summary>
        protected override void SendToNetwork(MessageItem msg)
        {
            //Start timer if required
            if (msg.InhibitTimer == false && !_characterSpacing)
            {
                StartQueueTimer(msg.Timeout, msg.Retries);
            }

            if (msg.Message.GetType() == typeof(Byte[]))
            {
                DBG.dbin("COMMS > ", (Byte[])msg.Message, "COMMS");
                _comms.SendData((Byte[])msg.Message);
            }
            else if (msg.Message is HTTPMsg)
            {
                DBG.d("COMMS > Use of MessageHandler for HTTP[S] is deprecated", "COMMS");
                ExtendedCommsInterface http = (_comms as ExtendedCommsInterface);
                // Assumes the comms object also implements ExtendedCommsInterface; otherwise http
                // is null and this call throws.
                http.SendData(msg.Message);
            }
            else
            {
                //character spacing support
                if (!_characterSpacing)
                {
                    Byte[] bData = ENCODING.GetBytes(msg.Message.ToString().ToCharArray());
                    DBG.dbin("COMMS > ", bData, "COMMS");
                    _comms.SendData(bData);
                }
                else
                {
                    //we need to start the echoTimer
                    string data = msg.Message.ToString();

                    // we start our queue timer now as we need to time the complete transmit of the message
                    StartQueueTimer(msg.Timeout, msg.Retries);

                    // Start our echo timer now as we let the message 
                    // take as long as it needs to be trasmitted
                    StartEchoTimer();

                    //Get Char 0 and send the char
                    _spacedChar = data[0];
                    Byte[] bData = ENCODING.GetBytes(_spacedChar.ToString().ToCharArray());
                    DBG.dbin("COMMS > ", bData, "COMMS");
                    _comms.SendData(bData);

                    //store the rest of the data
                    _spacedData = data.Substring(1);
                    //Then store the information for future resend operations
                    _spacedTimeout = msg.Timeout;
                    _spacedRetry = msg.Retries;
                }
            }
        }

        protected override void _connect()
        {
            _inputBuffer = "";
            _comms.Connect();
        }

        protected override void _disconnect()
        {
            if (_echoTimer != null)
            {
                _echoTimer.Stop();
            }
            _comms.Disconnect();
        }

        /// <summary>
        /// On disconnect, lets the subclass handle leftover input; if it returns null the last
        /// message is always retried, and messages waiting in the retry list go back onto the queue
        /// so they are sent after reconnect.
        /// </summary>
        protected override void OnConnectionStatusChanged(bool connected)
        {
            if (!connected)
            {
                StopEchoTimer();
                MessageItem lastSent = _currentMessage;
                bool retryLastSent;
                var newInputBuffer = OnHandleInputOnClose(_inputBuffer, lastSent, out retryLastSent);
                if (newInputBuffer == null)
                {
                    retryLastSent = true;
                }
                else
                {
                    _inputBuffer = newInputBuffer;
                }
                
                if (_currentMessage != null)
                {
                    _currentMessage = null;

                    if (retryLastSent)
                    {
                        //dump pipe back into mail queue
                        while (_lstRetry.Count > 0)
                        {
                            MessageItem messageItem = _lstRetry.First();
                            _lstRetry.RemoveAt(0);
                            try
                            {
                                _messagesLock.Lock();
                                messageItem.markAsQueued();
                                _lstMessages.Add(messageItem);
                            }
                            finally
                            {
                                _messagesLock.Unlock();
                            }
                        }
                    }

                }
            }
            base.OnConnectionStatusChanged(connected);
        }

        /// <summary>
        /// Adds received text to _inputBuffer and has the subclass consume replies until it returns
        /// null. The next message is sent only if a reply was handled for the message still
        /// current, or if handling threw.
        /// </summary>
        protected void OnReceivedFromNetwork(Byte[] rxData)
        {
            MessageItem lastSent = _currentMessage;
            DBG.dbin("COMMS < ", rxData, "COMMS");
            _inputBuffer += ENCODING.GetString(rxData, 0, rxData.Length);
            DBG.v("OnReceivedFromNetwork inputBuffer = " + _inputBuffer, "INPUT_BUFFER");
            
            // processing for character spacing
            if (_hasSerialEcho && _characterSpacing) {
                StopEchoTimer();
                SendNextSpacedChar();
            }

            var newInputBuf = OnHandleSpecialCaseInput(_inputBuffer, lastSent);
            if (newInputBuf != null)
            {
                _inputBuffer = newInputBuf;
                DBG.v("_onReceivedFromNetwork special case, inputBuffer = " + _inputBuffer, "INPUT_BUFFER");
            }

            //Start processing _inputBuffer
            if (_inputBuffer.Length > 0)
            {
                //DMPS
                bool handled = false;
                bool processComplete = true;
                MessageItem lastSentForCurCmd = _currentMessage; // DMPS
                newInputBuf = _inputBuffer; //DMPS
                while (newInputBuf != null)
                {
                    bool more = false;
                    bool moreToCome = false;
                    bool async = false;
                    try
                    {
                        // The whole buffer is passed each time; the returned remainder replaces it
                        // and the loop stops on null.
                        newInputBuf = OnHandleInput(_inputBuffer, lastSent, out more, out async);
                        moreToCome = more; //DMPS
                        if (newInputBuf == null)
                        {
                            DBG.d("_onReceivedFromNetwork nothing more to process (handled = " + handled + ", moreComing = " + more + ")");
                        }
                        else
                        {
                            if (!async && !handled)
                            {
                                handled = !moreToCome;  //DMPS
                            }

                            _inputBuffer = newInputBuf;
                            DBG.d("_onReceivedFromNetwork complete message, handled = " + handled + " more = " + moreToCome + " async = " + async + " input len = " + (_inputBuffer == null ? 0 : _inputBuffer.Length) + " inputBuffer = " + _inputBuffer);
                        }
                    }
                    catch (Exception exc)
                    {
                        DBG.e("Exception in OnReceivedFromNetwork: " + exc.ToString());
                        _inputBuffer = "";
                        newInputBuf = null;
                        processComplete = false; //DMPS

                    }
                }

                //If we have a complete reply, send next message
                if (!processComplete || (handled && _currentMessage == lastSentForCurCmd)) //DMPS
                {
                    if (!DelayNextMessage())
                    {
                        SendNextMessage();
                    }
                }
            }
        }

        #region Character spacing

        /* *** NOTES ON CHARACTER SPACING ***
        *
        * ** This relates to any 'spaced' character wait timeouts, NOT the main pipe timeout (_timer) **
        * 
        * On character echo this event will fire. We will stop the timer, 
        *   and send the next character IF we have one
        */
        private void StartEchoTimer()
        {
            // A zero or negative timeout turns off echo resends completely.
            if (ECHO_CHAR_CONNECTION_TIMEOUT > 0)
            {
                StopEchoTimer();
                _echoTimer = new AsyncTimer("EchoTimer");
                _echoTimer.Callback = new TimerCallback(EchoTimeOut);
                _echoTimer.CreateTimer(ECHO_CHAR_CONNECTION_TIMEOUT);
            }
        }

        /// <summary>
        /// No echo arrived in time, so the same character is sent again and the timer restarted,
        /// while the message's retries last.
        /// </summary>
        private void EchoTimeOut(AsyncTimer firedBy)
        {
            if (_spacedRetry-- <= 0)
            {
                return;
            }
            //We know we have a character that needs resend... until we get the echo..
            StartEchoTimer();
            Byte[] bData = ENCODING.GetBytes(_spacedChar.ToString().ToCharArray());
            _comms.SendData(bData);
        }

        private void StopEchoTimer()
        {
            if (_echoTimer != null)
            {
                _echoTimer.Stop();
            }
        }

        /// <summary>
        /// Send the next char via comms and start the timer to wait for
        /// the next echo 
        /// </summary>
        private void SendNextSpacedChar()
        {
            DBG.d("_sendNextSpacedChar ");
            if (this._spacedData != null && this._spacedData.Length > 0)
            {
                this._spacedChar = this._spacedData[0];
                this._spacedData = this._spacedData.Substring(1);
                // No timer for the last character, so its echo is not waited on.
                if (this._spacedData != "")
                {
                    this.StartEchoTimer();
                }
                Byte[] bData = ENCODING.GetBytes(this._spacedChar.ToString().ToCharArray());
                this._comms.SendData(bData);
            }
        }

        #endregion
    }
}
