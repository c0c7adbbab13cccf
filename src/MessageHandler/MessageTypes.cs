using System;

using Janus.Timer;

using System.Collections.Concurrent;

using Crestron.SimplSharp;

using Janus.Debug;

namespace Janus.MessageHandler
{
    /// <summary>
    /// Delegate for storing events that occur due to a timeout, specifically used so an enqueuer can perform its on timeout procedure
    /// </summary>
    /// <param name="msg">The MessageItem that timed out</param>
    internal delegate void MessageTimedOutDelegate(MessageItem msg);

    /// <summary>
    /// An enumeration that stores tag type for block flagging
    /// BlockStart indicates the start of a new block
    /// BlockEnd indicates the end of the last block
    /// InBlock indicates that we are completing a block that was started (adding to structure)
    /// None is actually error code, but this is considered highly unusual
    /// </summary>
    internal enum BlockTagsType { SINGLE, BLOCKSTART, BLOCKEND, INBLOCK, NONE };
}
