namespace Janus.MessageHandler
{
    /// <summary>
    /// A message waiting in, or sent from, the message handler's queue. Retries counts down as the
    /// message is sent again for want of a reply.
    /// </summary>
    internal class MessageItem
    {
        private int _queuedRetries;

        public MessageItem(object message, string tag, BlockTagsType block, int timeout, int retries, int priority)
        {
            Message = message;
            Tag = tag;
            Timeout = timeout;
            Retries = retries;
            Priority = priority;
            _queuedRetries = retries;
        }

        public object Message { get; private set; }
        public string Tag { get; private set; }
        public int Timeout { get; private set; }
        public int Retries { get; set; }
        public int Priority { get; private set; }
        public bool InhibitTimer { get; set; }

        /// <summary>
        /// Called when the message goes back into the queue; it gets its retries again.
        /// </summary>
        public void markAsQueued()
        {
            Retries = _queuedRetries;
        }
    }
}
