/*
 * Declares the callback delegates and transport contracts used by the Janus communication code.
 * CommsInterface covers a raw byte stream that reports connection changes and received bytes
 * through events. ExtendedCommsInterface adds sending arbitrary message objects, and SocketClient
 * adds address details, socket events and explicit ConnectTo calls. HttpCommsInterface is
 * request-based and reports replies and HTTP errors through separate events. The ICrestronClient
 * trio models building a request, filling it through setters and dispatching it to obtain a
 * response.
 */
using System.Collections.Generic;

namespace Janus.Comms
{
    internal delegate void ConnectionStatusChangedEventHandler (bool isConnected);
    internal delegate void ReceivedFromNetworkEventHandler (byte[] data);
    internal delegate void ReceivedFromHTTPEventHandler (HTTPResp response);
    internal delegate void ErrorFromHTTPEventHandler (HTTPReq request, int statusCode, string content);
    internal delegate void StringParamDelegate(global::Crestron.SimplSharp.SimplSharpString str);
    internal delegate void PrintDebug(string str);

    /// <summary>
    /// Byte-stream transport contract: callers Connect, push bytes with SendData, and learn of link
    /// changes and incoming bytes only through the two events.
    /// </summary>
    internal interface CommsInterface {
        
        void Connect ();
        void Disconnect ();
        bool IsConnected { get; }
        void SendData(byte[] data);
        event ConnectionStatusChangedEventHandler onConnectionStatusChanged;
        event ReceivedFromNetworkEventHandler onReceivedFromNetwork;
    }
}

namespace Janus.Comms
{
    internal interface ExtendedCommsInterface : CommsInterface {
        void SendData(object msg);
    }
}

namespace Janus.Comms
{
    /// <summary>
    /// Unlike CommsInterface, data goes out as whole HTTPReq objects with a per-call timeout, and
    /// results come back asynchronously through onReceivedFromServer or, for failures,
    /// onReceivedHttpError with the status code and body.
    /// </summary>
    internal interface HttpCommsInterface {
        void Connect();
        void Disconnect();
        bool IsConnected { get; }
        void SendRequest(HTTPReq request, int timeout);
        event ConnectionStatusChangedEventHandler onConnectionStatusChanged;
        event ReceivedFromHTTPEventHandler onReceivedFromServer;
        event ErrorFromHTTPEventHandler onReceivedHttpError;
    }
}

namespace Janus.Comms
{
    internal interface HTTPResp {
        HTTPReq Request { get; }
        int StatusCode { get; }
        string StatusMessage { get; }
        Dictionary<string, string> Headers { get; }
        /// <summary>
        /// Both accessors expose the same response body, once as raw bytes and once as text.
        /// </summary>
        byte[] getBytes();
        string getBody();    
    }

    internal interface IServerRequestHandler { void HandleResponse(string response); }
}

namespace Janus.Comms
{
    internal interface SocketClient : CommsInterface
    {
        int Port { get; }
        string RemoteAddress { get; }
        string LocalAddress { get; }
        event Socket.J_SocketStatusChangeEventHandler SocketStatusChange;
        event Socket.J_SocketRXEventHandler DataRX;
        event Socket.J_SocketTXEventHandler DataTX;
        void SendDataASync (byte[] theData);
        void ConnectTo(string host, int port, int bufferSize);
        void ConnectTo(string host, int port);
    }
}

namespace Janus.Comms
{

    /// <summary>
    /// Client settings are write-only, so they can be configured but not read back through this
    /// interface.
    /// </summary>
    internal interface ICrestronClient
    {
        string UserName { set; }
        string Password { set; }
        string UserAgent { set; }
        bool KeepAlive { set; }
        string Accept { set; }
        int Timeout { set; }
        bool TimeoutEnabled { set; }


        ICrestronClientRequest NewRequest();
        /// <summary>
        /// Takes a request built with NewRequest and filled through the ICrestronClientRequest
        /// setters, and returns the reply as an ICrestronClientResponse.
        /// </summary>
        ICrestronClientResponse Dispatch(ICrestronClientRequest request);
    }
}

namespace Janus.Comms
{
    internal interface ICrestronClientRequest
    {
        global::Crestron.SimplSharp.Net.Http.UrlParser Url { get; set; }
        string RequestType { set; }
        byte[] ContentBytes { set; }
        string ContentString { set; }
        string ContentType { set; }

        void SetHeaderValue(string key, string value);
    }
}

namespace Janus.Comms
{
    internal interface ICrestronClientResponse
    {
        int Code { get; }
        string FirstHeader { get; }
        byte[] ContentBytes { get; }
        string ContentString { get; }

        /// <summary>
        /// Copies the response headers into a dictionary supplied by the caller.
        /// </summary>
        void GetHeaders(Dictionary<string, string> outHeaders);
    }
}
