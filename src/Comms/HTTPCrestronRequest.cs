/*
 * Builds a Crestron HTTP request from a request definition and sends it through the client it is
 * given. The constructor copies the URL, method and body into a new client request, decides
 * whether the client carries credentials, and routes a few headers to client or request properties
 * while still setting every header on the request. send sets the client timeout, dispatches the
 * request and wraps the reply in an HTTPCrestronResponse linked back to this request.
 */
using System.Collections.Generic;
using Janus.Debug;
using Janus.Utils;
using Crestron.SimplSharp.Net.Http;

namespace Janus.Comms
{

    /**
 * An HTTP request over a Crestron HttpClient.
 */
    class HTTPCrestronRequest : HTTPCommsRequest
    {

        /**
         * Create a request for the given request definition
         */
        public HTTPCrestronRequest(PrintDebug debug, string username, string password, ICrestronClient client, HTTPReq request) : base(request)
        {
            this._debug = debug;
            this._client = client;

            client.TimeoutEnabled = true;
            _request = client.NewRequest();
            _request.Url = new UrlParser(request.Url);
            _debug.Invoke("HTTPCrestronRequest - Parsed URL = " + _request.Url);
            _request.RequestType = request.Method;
            // Raw bytes take precedence over the body string; when both are null no content is
            // set.
            if (request.Bytes != null)
            {
                _request.ContentBytes = request.Bytes;
            }
            else if (request.Body != null)
            {
                _request.ContentString = request.Body;
            }

            // Has the request explicitly overridden the username/password
            if (username != null && password != null && !request.Headers.ContainsKey("Authorization"))
            {
                // Credentials go on the client only when both are supplied and no Authorization
                // header is present, so an explicit header is never competing with client-level
                // authentication.
                _client.UserName = username;
                _client.Password = password;
            }
            else
            {
                // Clearing them matters because the values live on the client, so a previous
                // request on the same client would otherwise leave its credentials in place.
                _client.UserName = null;
                _client.Password = null;
            }

            // headers in http are case-insensitive for some reason and HttpCient trys to make some insert a first line so we need set certain headers via the HTTPCLient properties
            _debug.Invoke("Request headers:");
            foreach (KeyValuePair<string, string> header in request.Headers)
            {
                _debug.Invoke("Adding header: " + header.Key + ": " + header.Value);
                // Matching is exact and case-sensitive, so a header named "user-agent" skips these
                // properties and is only set through SetHeaderValue below.
                if (header.Key == "User-Agent")
                {
                    client.UserAgent = header.Value;
                }
                else if (header.Key == "Content-Type")
                {
                    _request.ContentType = header.Value;
                }
                else if (header.Key == "KeepAlive")
                {
                    // Only the exact string "true" enables keep-alive; any other value, including
                    // "True", turns it off.
                    client.KeepAlive = header.Value == "true";
                }
                else if (header.Key == "Accept")
                {
                    client.Accept = header.Value;
                }

                // Every header, including the four handled above, is also set directly on the
                // request.
                _request.SetHeaderValue(header.Key, header.Value);
            }
        }

        /**
         * @inherit
         */
        public override HTTPCommsResponse send(int timeout)
        {
            if (timeout > 0)
            {
                // Divides by 1000 with half-up rounding: 1500 gives 2, 1499 gives 1.
                _client.Timeout = (timeout + 500) / 1000;
            }
            else
            {
                // Zero or negative timeouts fall back to 60.
                _client.Timeout = 60;
            }
            ICrestronClientResponse response = _client.Dispatch(_request);

            return new HTTPCrestronResponse(_debug, this, response);
        }

        private PrintDebug _debug;
        private ICrestronClient _client;
        private ICrestronClientRequest _request;
    }
}
