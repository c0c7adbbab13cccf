// The hosts' part, and no more: SIMPL+ (modes avrcs and serial) or Crestron Home (modes receiver
// and extension) making the driver, then one call a line from standard input, e.g.
// `fnSetVolume 1 40`. Every callback or event prints one line.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Crestron.SimplSharp;
using Janus.Crestron.Arcam.SA30Series;

namespace Example
{
    /// <summary>
    /// Runs one driver chosen by the first argument, then passes each line of standard input to it
    /// until input ends.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Every mode uses this one port on the given address: the driver's TCP connection, the
        /// serial socket and the Crestron Home Initialize calls.
        /// </summary>
        private const int PORT = 50000;
        private static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug("example");

        private static int Main(string[] args)
        {
            // A missing mode becomes the empty string, which falls to the usage message, and a
            // missing address becomes the loopback address.
            string mode = (args.Length > 0) ? args[0] : "";
            string address = (args.Length > 1) ? args[1] : "127.0.0.1";
            object target;

            switch (mode)
            {
                case "avrcs":
                    AVRCS avrcs = NewAVRCS();
                    avrcs.CreateTCPConnection(address, PORT);
                    target = avrcs;
                    break;
                case "serial":
                    target = NewSerialAVRCS(address);
                    break;
                case "receiver":
                    AvReceiverTcp receiver = new AvReceiverTcp();
                    receiver.EnableLogging = true;
                    receiver.StateChange += (name, value) => Console.WriteLine("event " + name + " = " + value);
                    // IPAddress.Parse throws on a malformed address, and this happens before the
                    // read loop's try, so the exception is not caught here.
                    receiver.Initialize(IPAddress.Parse(address), PORT);
                    receiver.Connect();
                    target = receiver;
                    break;
                case "extension":
                    AVRExtensionTcp extension = new AVRExtensionTcp();
                    extension.Committed += (key, value) => Console.WriteLine(key + " = " + value);
                    extension.Initialize(IPAddress.Parse(address), PORT);
                    target = extension;
                    break;
                default:
                    Console.WriteLine("usage: Example avrcs|serial|receiver|extension [address]");
                    return 1;
            }

            string line;
            // ReadLine returns null only when standard input ends, which ends the loop; a blank
            // line gives no words and is skipped.
            while ((line = Console.ReadLine()) != null)
            {
                List<string> words = Split(line);
                if (words.Count == 0)
                {
                    continue;
                }
                try
                {
                    // Split has already removed quotes and escapes, so the joined parameter uses
                    // single spaces; for example the line `x a "b c"` becomes Command("x", { "a b
                    // c" }).
                    if (target is AVRExtensionTcp)
                    {
                        // A UI command carries the rest of the line as its one parameter.
                        ((AVRExtensionTcp)target).Command(words[0], new[] { string.Join(" ", words.Skip(1)) });
                    }
                    else
                    {
                        // Every other target takes the first word as a public member name and the
                        // remaining words as its arguments, which Call converts through
                        // reflection.
                        Call(target, words[0], words.Skip(1).ToArray());
                    }
                }
                catch (Exception e)
                {
                    // MethodInfo.Invoke wraps an exception thrown inside the called method in a
                    // TargetInvocationException, so the inner message is the useful one; other
                    // exceptions show their own message.
                    Console.WriteLine("error: " + (e.InnerException ?? e).Message);
                }
            }
            ((IDisposable)target).Dispose();
            return 0;
        }

        /// <summary>
        /// Every output callback prints its join and value, and string outputs pass through
        /// SafeString so control bytes appear as \xHH; NewSerialAVRCS later wraps the string
        /// callback.
        /// </summary>
        private static AVRCS NewAVRCS()
        {
            AVRCS avrcs = new AVRCS();
            avrcs.DigitalOutCallbackFn = (join, value) => Console.WriteLine("digital " + join + " = " + value);
            avrcs.AnalogOutCallbackFn = (join, value) => Console.WriteLine("analog " + join + " = " + value);
            avrcs.StrOutCallbackFn = (join, text) => Console.WriteLine("serial " + join + " = " + DBG.SafeString(text.ToString()));
            avrcs.StrOutArrayCallbackFn = (join, index, text) => Console.WriteLine("serial " + join + "[" + index + "] = " + DBG.SafeString(text.ToString()));
            return avrcs;
        }

        /// <summary>
        /// SIMPL+ with a serial port that is a TCP connection to the amplifier: serial join 1 goes
        /// out on the socket, and what the socket gives goes to SetSerialRx.
        /// </summary>
        private static AVRCS NewSerialAVRCS(string address)
        {
            // The socket is opened before the driver exists, so a refused connection throws here,
            // outside the read loop's try.
            TcpClient port = new TcpClient(address, PORT);
            NetworkStream stream = port.GetStream();
            AVRCS avrcs = NewAVRCS();
            // The replacement calls this printing callback first, so every string output is still
            // printed and only the SERIAL_TX join also goes to the socket.
            AVRCS.StringParamDelegate print = avrcs.StrOutCallbackFn;
            avrcs.StrOutCallbackFn = (join, text) =>
            {
                print(join, text);
                if (join == (ushort)AVRCS.SerialJoin.SERIAL_TX)
                {
                    // Latin-1 maps each char from 0 to 255 to one byte and back, so the text
                    // carries raw bytes unchanged in both directions.
                    byte[] data = Encoding.Latin1.GetBytes(text.ToString());
                    stream.Write(data, 0, data.Length);
                }
            };
            // A background thread does not keep the process alive once Main returns; Read blocks
            // until data arrives and returns 0 when the peer closes, which ends the loop.
            new Thread(() =>
            {
                byte[] buffer = new byte[1024];
                int count;
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Chunks are passed on exactly as TCP delivers them, so one protocol message
                    // may be split across calls, or several may arrive in one call.
                    avrcs.SetSerialRx(Encoding.Latin1.GetString(buffer, 0, count));
                }
            }) { IsBackground = true }.Start();
            // Called only after the send wrapper is set and the receive thread is running.
            avrcs.CreateSerialConnection();
            return avrcs;
        }

        /// <summary>
        /// Splits a line at spaces; double quotes keep words together and C# escapes such as \xF0
        /// are allowed.
        /// </summary>
        private static List<string> Split(string line)
        {
            // The first alternative captures the inside of a quoted run and the second captures
            // any run of non-space characters. For example, `a "b c" \x41` gives a, b c and A. An
            // unclosed quote is matched by the second alternative with the quote kept.
            return Regex.Matches(line, "\"([^\"]*)\"|(\\S+)")
                .Select(m => Regex.Unescape(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value))
                .ToList();
        }

        /// <summary>
        /// Calls the public method of that name whose parameters the words convert to, or sets the
        /// public field of that name.
        /// </summary>
        private static void Call(object target, string name, string[] words)
        {
            // Overloads are tried in GetMethods order, and only public methods are found. The
            // first one whose parameter count matches and whose words all convert is invoked, and
            // the rest are skipped.
            foreach (MethodInfo method in target.GetType().GetMethods().Where(m => m.Name == name))
            {
                ParameterInfo[] parameters = method.GetParameters();
                object[] values;
                if (parameters.Length == words.Length && TryConvert(words, parameters.Select(p => p.ParameterType).ToArray(), out values))
                {
                    object result = method.Invoke(target, values);
                    if (method.ReturnType != typeof(void))
                    {
                        // A null result concatenates as empty text after "returned".
                        Console.WriteLine(name + " returned " + result);
                    }
                    return;
                }
            }

            // Fields are tried only when no method accepted the words, and a field takes exactly
            // one word; GetField finds public fields only.
            FieldInfo field = target.GetType().GetField(name);
            object[] fieldValue;
            if (field != null && words.Length == 1 && TryConvert(words, new[] { field.FieldType }, out fieldValue))
            {
                field.SetValue(target, fieldValue[0]);
                return;
            }
            Console.WriteLine("no " + name + " taking " + words.Length + " argument(s)");
        }

        /// <summary>
        /// Conversion is all or nothing: the first conversion that throws makes the result false,
        /// leaving values partly filled. Enum names ignore case. For a ushort parameter, "40" gives
        /// 40, while "-1" or "70000" overflow and fail the match.
        /// </summary>
        private static bool TryConvert(string[] words, Type[] types, out object[] values)
        {
            values = new object[words.Length];
            try
            {
                for (int i = 0; i < words.Length; i++)
                {
                    if (types[i] == typeof(SimplSharpString))
                    {
                        // A string source cannot reach SimplSharpString through
                        // Convert.ChangeType, so the type's own cast from string is used.
                        values[i] = (SimplSharpString)words[i];
                    }
                    else if (types[i].IsEnum)
                    {
                        values[i] = Enum.Parse(types[i], words[i], true);
                    }
                    else
                    {
                        values[i] = Convert.ChangeType(words[i], types[i]);
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
