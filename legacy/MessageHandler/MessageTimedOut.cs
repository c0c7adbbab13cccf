/*
 * Declares the callback used when a message item times out.
 */
namespace Janus.MessageHandler {
	internal delegate void MessageTimedOutDelegate(MessageItem msg);
}
