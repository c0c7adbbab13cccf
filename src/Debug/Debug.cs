using System;
using System.Text;
using Crestron.SimplSharp;

namespace Janus.Debug
{
    /// <summary>
    /// Per-class logger. Lines go to the Crestron console, prefixed with the class name and the
    /// channel when one is given. Only errors and ConsoleOut are printed until a console command
    /// such as "debug on" sets the level.
    /// </summary>
    public class Debug
    {
        private const int VERBOSE = 0;
        private const int DEBUG = 1;
        private const int INFO = 2;
        private const int WARNING = 3;
        private const int ERROR = 4;
        private const int OFF = 5;

        private static int _level = ERROR;

        private string _name;

        public Debug(string name)
        {
            _name = name;
        }

        public void v(string msg, string channel = null) { print(VERBOSE, msg, channel); }
        public void d(string msg, string channel = null) { print(DEBUG, msg, channel); }
        public void i(string msg, string channel = null) { print(INFO, msg, channel); }
        public void w(string msg, string channel = null) { print(WARNING, msg, channel); }
        public void e(string msg, string channel = null) { print(ERROR, msg, channel); }

        /// <summary>
        /// Prints data as hex after the prefix, at debug level.
        /// </summary>
        public void dbin(string prefix, byte[] data, string channel = null)
        {
            if (_level <= DEBUG)
            {
                print(DEBUG, prefix + " " + hexify(data), channel);
            }
        }

        private void print(int level, string msg, string channel)
        {
            if (level >= _level)
            {
                ConsoleOut("[" + _name + (channel == null ? "" : " " + channel) + "] " + msg);
            }
        }

        /// <summary>
        /// Returns text with control and non-ASCII characters written as \xHH, e.g. "\x0D".
        /// </summary>
        public string SafeString(string text)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in text ?? "")
            {
                if (c < 0x20 || c > 0x7E)
                {
                    sb.Append("\\x" + ((int)c).ToString("X2"));
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the bytes as space separated hex pairs, e.g. "21 01 0D".
        /// </summary>
        public static string hexify(byte[] data)
        {
            return BitConverter.ToString(data).Replace('-', ' ');
        }

        /// <summary>
        /// Prints a line whatever the level.
        /// </summary>
        public static void ConsoleOut(string msg)
        {
            CrestronConsole.PrintLine(msg);
        }

        /// <summary>
        /// Takes the words of a console line that starts with "debug": "on" prints from debug level
        /// up, "off" prints nothing, and "v", "d", "i", "w" or "e" prints from that level up.
        /// </summary>
        public static void ConsoleCommand(string[] words)
        {
            string arg = (words.Length > 1) ? words[1].ToLower() : "on";
            int level = "vdiwe".IndexOf(arg.Length == 1 ? arg[0] : '?');
            if (arg == "on")
            {
                level = DEBUG;
            }
            else if (arg == "off")
            {
                level = OFF;
            }

            if (level < 0)
            {
                ConsoleOut("debug on|off|v|d|i|w|e");
                return;
            }
            _level = level;
            ConsoleOut("debug level " + arg);
        }
    }
}
