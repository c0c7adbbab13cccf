using System.Collections.Generic;

namespace Janus.Comms
{
    /// <summary>
    /// An HTTP request: the body is either the string Body or the raw Bytes.
    /// </summary>
    internal class HTTPReq
    {
        public string Url { get; set; }
        public string Method { get; set; }
        public string Body { get; set; }
        public byte[] Bytes { get; set; }
        public Dictionary<string, string> Headers { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// An HTTP request made ready for one client; send dispatches it and waits for its response.
    /// </summary>
    internal abstract class HTTPCommsRequest
    {
        protected HTTPCommsRequest(HTTPReq request)
        {
            Request = request;
        }

        public HTTPReq Request { get; private set; }

        /// <summary>
        /// timeout is in milliseconds.
        /// </summary>
        public abstract HTTPCommsResponse send(int timeout);
    }

    /// <summary>
    /// The response to an HTTPCommsRequest; the subclass sets the status and fills Headers.
    /// </summary>
    internal abstract class HTTPCommsResponse : HTTPResp
    {
        protected HTTPCommsResponse(HTTPCommsRequest request)
        {
            Request = request.Request;
            Headers = new Dictionary<string, string>();
        }

        public HTTPReq Request { get; private set; }
        public int StatusCode { get; protected set; }
        public string StatusMessage { get; protected set; }
        public Dictionary<string, string> Headers { get; private set; }

        public abstract byte[] getBytes();
        public abstract string getBody();
    }

    /// <summary>
    /// A queued message that the message handler hands to an ExtendedCommsInterface to send as an
    /// HTTP request.
    /// </summary>
    internal class HTTPMsg
    {
    }
}
