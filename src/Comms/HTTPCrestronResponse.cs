/*
 * Wraps a Crestron client response for the comms layer. The constructor copies the status code,
 * uses the first header line as the status message, and fills the inherited Headers collection;
 * body bytes and body string are read from the wrapped response on each call rather than stored.
 */
using Janus.Debug;
using Crestron.SimplSharp.Net.Http;

namespace Janus.Comms
{
    /**
 * A HTTP response via a Crestron httpClient.
 */
    class HTTPCrestronResponse : HTTPCommsResponse
    {

        protected PrintDebug _debug;
        protected ICrestronClientResponse _httpResp;

        /**
         * Wrap the given response
         */
        public HTTPCrestronResponse(PrintDebug debug, HTTPCommsRequest req, ICrestronClientResponse httpResp)
            : base(req)
        {
            this._debug = debug;
            this._httpResp = httpResp;
            StatusCode = httpResp.Code;
            StatusMessage = httpResp.FirstHeader;
            httpResp.GetHeaders(Headers);
        }

        /**
         * @inherit
         */
        public override byte[] getBytes()
        {
            return _httpResp.ContentBytes;
        }

        public override string getBody()
        {
            return _httpResp.ContentString;
        }
    }
}
