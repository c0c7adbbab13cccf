// Stand-in for Crestron's SIMPL# SDK (Crestron.SimplSharp), which no package registry serves:
// the few basic types the driver calls, on plain .NET.
using System;
using System.Threading;

namespace Crestron.SimplSharp
{
    /// <summary>
    /// A string handed between SIMPL+ and SIMPL#; every char holds one byte (0-255).
    /// </summary>
    public class SimplSharpString
    {
        private readonly string _value;

        public SimplSharpString(string value)
        {
            _value = value ?? "";
        }

        public static implicit operator SimplSharpString(string value)
        {
            return new SimplSharpString(value);
        }

        public override string ToString()
        {
            return _value;
        }
    }

    /// <summary>
    /// A re-entrant lock.
    /// </summary>
    public class CCriticalSection
    {
        private readonly object _lock = new object();

        public void Enter()
        {
            Monitor.Enter(_lock);
        }

        public void Leave()
        {
            Monitor.Exit(_lock);
        }
    }

    /// <summary>
    /// The controller's console: lines go to standard output.
    /// </summary>
    public static class CrestronConsole
    {
        public static void PrintLine(string message)
        {
            Console.WriteLine(message);
        }
    }

    /// <summary>
    /// The controller's error log: entries go to the console.
    /// </summary>
    public static class ErrorLog
    {
        public static void Warn(string message)
        {
            CrestronConsole.PrintLine("Warning: " + message);
        }
    }

    /// <summary>
    /// An IP address as Crestron Home hands it to a driver.
    /// </summary>
    public class IPAddress
    {
        private readonly System.Net.IPAddress _address;

        private IPAddress(System.Net.IPAddress address)
        {
            _address = address;
        }

        public static IPAddress Parse(string address)
        {
            return new IPAddress(System.Net.IPAddress.Parse(address));
        }

        public override string ToString()
        {
            return _address.ToString();
        }
    }
}

namespace Crestron.SimplSharp.Net.Http
{
    /// <summary>
    /// A parsed absolute URL.
    /// </summary>
    public class UrlParser
    {
        private readonly Uri _url;

        public UrlParser(string url)
        {
            _url = new Uri(url);
        }

        public override string ToString()
        {
            return _url.ToString();
        }
    }
}
