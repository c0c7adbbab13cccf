/*
 * Wraps the Crestron HTTP client behind small interfaces and adapts it to the HTTPCommsRequest and
 * HTTPCommsResponse base types. HTTPCrestronRequest turns an HTTPReq into a client request when it
 * is constructed, setting the URL, method, body, credentials and headers. send sets the client
 * timeout, dispatches synchronously and wraps the reply in HTTPCrestronResponse. That response
 * copies the status code, first header and headers at construction, but reads the body from the
 * wrapped response only when asked.
 */
using System;
using System.Collections.Generic;
using Crestron.SimplSharp;
using Crestron.SimplSharpPro;
using System.Net.NetworkInformation;
using Janus.Comms;
using Janus.Debug;

namespace Janus.Comms
{
    internal interface HTTPResp
    {
        HTTPReq Request { get; }
        int StatusCode { get; }
        string StatusMessage { get; }
        Dictionary<string, string> Headers { get; }

        byte[] getBytes();
        string getBody();
    }
    internal interface ICrestronClientRequest
    {
        global::Crestron.SimplSharp.Net.Http.UrlParser Url { get; set; }
        string RequestType { set; }
        byte[] ContentBytes { set; }
        string ContentString { set; }
        string ContentType { set; }
        void SetHeaderValue(string key, string value);
    }

    internal interface ICrestronClientResponse
    {
        int Code { get; }
        string FirstHeader { get; }
        byte[] ContentBytes { get; }
        string ContentString { get; }
        void GetHeaders(Dictionary<string, string> outHeaders);
    }
    internal interface ICrestronClient
    {
        string UserName { set; }
        string Password { set; }
        String UserAgent { set; }
        Boolean KeepAlive { set; }
        String Accept { set; }       
        int Timeout { set; }
        Boolean TimeoutEnabled { set; }
        ICrestronClientRequest NewRequest();
        ICrestronClientResponse Dispatch(ICrestronClientRequest request);
    }
}

namespace Janus.Comms
{
    internal class HTTPCrestronResponse : HTTPCommsResponse
    {
        protected PrintDebug _debug;
        protected ICrestronClientResponse _httpResp;

       
        public HTTPCrestronResponse(PrintDebug debug, HTTPCommsRequest req, ICrestronClientResponse httpResp) : base(req)
        {
            _debug = debug;
            _httpResp = httpResp;
            StatusCode = httpResp.Code;
            StatusMessage = httpResp.FirstHeader;
            // Fills the inherited Headers dictionary in place rather than replacing it.
            httpResp.GetHeaders(Headers);

        }

        
        /// <summary>
        /// The body is not cached here; each call reads it from the wrapped Crestron response.
        /// </summary>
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

namespace Janus.Comms
{
    internal class HTTPCrestronRequest : HTTPCommsRequest
    {
        PrintDebug _debug;
        ICrestronClient _client;
        ICrestronClientRequest _request;

        /// <summary>
        /// User agent, keep-alive, accept, timeout and credentials are set on the shared client,
        /// not on the request, so they carry over to later requests on the same client. Credentials
        /// are set only when both are given and no Authorization header exists; otherwise they are
        /// cleared, so an explicit header wins.
        /// </summary>
        public HTTPCrestronRequest(PrintDebug debug, string username, string password, ICrestronClient client, HTTPReq request) : base(request)
        {
            _debug = debug;
            _client = client;

            client.TimeoutEnabled = true;
			_request = client.NewRequest ();
			_request.Url = new global::Crestron.SimplSharp.Net.Http.UrlParser (request.Url);
            _debug("HTTPCrestronRequest - Parsed URL = " + _request.Url);
            _request.RequestType = request.Method;

            // Raw bytes take precedence over Body; if both are null, no content is set.
            if (request.Bytes != null)
            {
                _request.ContentBytes = request.Bytes;
            }
            else if (request.Body != null)
            {
				_request.ContentString = request.Body;
            }
            //Username/Password
            if (username != null && password != null && !request.Headers.ContainsKey("Authorization"))
            {
                _client.UserName = username;
                _client.Password = password;
            }
            else
            {
                _client.UserName = null;
                _client.Password = null;
            }
			//Headers      
            _debug("Request headers:");
            foreach (KeyValuePair<string, string> headerKvp in request.Headers)
            {
                _debug("Adding header: " + headerKvp.Key + ": " + headerKvp.Value);
                // These four headers also set typed client or request properties, but every
                // header, these included, is still passed to SetHeaderValue. KeepAlive becomes
                // true only for the exact text "true".
                if (headerKvp.Key == "User-Agent")
                {
                    _client.UserAgent = headerKvp.Value;
                }else 
                if (headerKvp.Key == "Content-Type")
                {
                    _request.ContentType = headerKvp.Value;

                }
                else if (headerKvp.Key == "KeepAlive")
                {
                    _client.KeepAlive = (headerKvp.Value == "true");
                }
                else if (headerKvp.Key == "Accept")
                {
                    _client.Accept = headerKvp.Value;
                }
				_request.SetHeaderValue(headerKvp.Key, headerKvp.Value);

            }
        }

        /// <summary>
        /// Converts milliseconds to seconds, rounding to nearest: 2500 gives 3 and 1499 gives 1. A
        /// timeout of zero or less uses 60 seconds. Dispatch blocks until the reply arrives.
        /// </summary>
        public override HTTPCommsResponse send(int timeout)
        {
            if (timeout > 0)
            {
                _client.Timeout = (timeout + 500) / 1000;
            }
            else
            {
                _client.Timeout = 60;
            }
	      ICrestronClientResponse resp = _client.Dispatch (_request);

          
            return new HTTPCrestronResponse(_debug, this, resp);
        }
    
    }

   }
