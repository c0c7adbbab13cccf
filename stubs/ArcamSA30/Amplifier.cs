// Stand-in for the Arcam SA30 amplifier's IP control (TCP port 50000), not a rebuild of the device.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace ArcamSA30
{
    /// <summary>Serves the SA30 binary frame protocol over TCP and keeps a small per-zone state table.</summary>
    public class Amplifier : IDisposable
    {
        private static readonly Dictionary<byte, byte[]> Initial = new Dictionary<byte, byte[]>
        {
            [0x00] = new byte[] { 0x00 }, [0x04] = new byte[] { 1, 5 }, [0x08] = new byte[] { 0x10, 0x00 },
            [0x0D] = new byte[] { 30 }, [0x0E] = new byte[] { 0x01 }, [0x0F] = new byte[] { 0x00 },
            [0x10] = new byte[] { 0x01 }, [0x11] = new byte[] { 0x01 }, [0x15] = new byte[] { 0x01 },
            [0x1B] = new byte[] { 0x01 }, [0x1C] = new byte[] { 0x02 }, [0x1D] = new byte[] { 0x06 },
            [0x25] = new byte[] { 0x00 }, [0x37] = new byte[] { 0x00 }, [0x3B] = new byte[] { 0x00 },
            [0x58] = new byte[] { 0x01 }, [0x61] = new byte[] { 0x00 }, [0x64] = new byte[] { 0xF0 },
        };

        private static readonly Dictionary<byte, string> NowPlaying = new Dictionary<byte, string>
        {
            [0xF0] = "Blue in Green", [0xF1] = "Miles Davis", [0xF2] = "Kind of Blue",
            [0xF3] = "Roon Ready", [0xF4] = "44.1kHz", [0xF5] = "FLAC",
        };

        private static readonly Dictionary<byte, byte> SourceKeys = new Dictionary<byte, byte>
        {
            [0x75] = 0x01, [0x63] = 0x02, [0x60] = 0x03, [0x5E] = 0x04, [0x64] = 0x05, [0x76] = 0x06,
            [0x62] = 0x07, [0x1B] = 0x08, [0x61] = 0x09, [0x5C] = 0x0B, [0x5D] = 0x0C, [0x7D] = 0x0D,
        };

        private readonly object gate = new object();
        private readonly Dictionary<byte, Dictionary<byte, byte[]>> zones = new Dictionary<byte, Dictionary<byte, byte[]>>();
        private readonly List<byte[]> received = new List<byte[]>();
        private readonly List<TcpClient> clients = new List<TcpClient>();
        private readonly IPAddress address;
        private TcpListener listener;

        /// <summary>Creates the stand-in; it does not listen until <see cref="Start"/>. Port 0 means any free port.</summary>
        public Amplifier(string address, int port)
        {
            this.address = IPAddress.Parse(address);
            Port = port;
        }

        /// <summary>Raised with one line per frame in (&lt;&lt;) and out (&gt;&gt;), and on client connect/disconnect.</summary>
        public event Action<string> Trace;

        /// <summary>The port listened on (the real one once started).</summary>
        public int Port { get; private set; }

        /// <summary>Number of client connections open now.</summary>
        public int Connections { get { lock (gate) { return clients.Count; } } }

        /// <summary>Copy of the stored value for (zone, cc); null for an unknown cc. Setting an unknown cc throws.</summary>
        public byte[] this[byte zone, byte cc]
        {
            get { lock (gate) { return Table(zone).TryGetValue(cc, out byte[] v) ? (byte[])v.Clone() : null; } }
            set
            {
                lock (gate)
                {
                    if (!Initial.ContainsKey(cc)) throw new ArgumentOutOfRangeException(nameof(cc));
                    Table(zone)[cc] = (byte[])value.Clone();
                }
            }
        }

        /// <summary>Starts listening and accepting any number of clients.</summary>
        public void Start()
        {
            var l = new TcpListener(address, Port);
            l.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            l.Start();
            Port = ((IPEndPoint)l.LocalEndpoint).Port;
            lock (gate) { listener = l; }
            Task.Run(() => Accept(l));
        }

        /// <summary>Stops listening and closes every open client connection.</summary>
        public void Stop()
        {
            lock (gate)
            {
                listener?.Stop();
                listener = null;
                foreach (TcpClient c in clients)
                {
                    try { c.Client.Shutdown(SocketShutdown.Both); } catch (Exception) { }
                    c.Close();
                }
                clients.Clear();
            }
        }

        /// <summary>Stops the stand-in.</summary>
        public void Dispose() => Stop();

        /// <summary>Snapshot of every complete request frame received so far, in order.</summary>
        public byte[][] Received()
        {
            lock (gate) { return received.Select(f => (byte[])f.Clone()).ToArray(); }
        }

        private void Accept(TcpListener l)
        {
            while (true)
            {
                TcpClient c;
                try { c = l.AcceptTcpClient(); } catch (Exception) { return; }
                lock (gate)
                {
                    if (listener != l) { c.Close(); return; }
                    clients.Add(c);
                }
                Task.Run(() => Serve(c));
            }
        }

        private void Serve(TcpClient c)
        {
            string who = c.Client.RemoteEndPoint?.ToString();
            Trace?.Invoke("client connected " + who);
            var buf = new List<byte>();
            var chunk = new byte[1024];
            try
            {
                NetworkStream s = c.GetStream();
                int n;
                while ((n = s.Read(chunk, 0, chunk.Length)) > 0)
                {
                    buf.AddRange(chunk.Take(n));
                    while (buf.Count > 0)
                    {
                        int start = buf.IndexOf(0x21);
                        if (start < 0) { buf.Clear(); break; }
                        buf.RemoveRange(0, start);
                        if (buf.Count < 4 || buf.Count < 5 + buf[3]) break;
                        int end = 4 + buf[3];
                        if (buf[end] != 0x0D) { buf.RemoveAt(0); continue; }
                        byte[] frame = buf.GetRange(0, end + 1).ToArray();
                        buf.RemoveRange(0, end + 1);
                        lock (gate) { received.Add(frame); }
                        Trace?.Invoke("<< " + Hex(frame));
                        byte[] answer = Answer(frame);
                        s.Write(answer, 0, answer.Length);
                        Trace?.Invoke(">> " + Hex(answer));
                    }
                }
            }
            catch (Exception) { }
            lock (gate) { clients.Remove(c); }
            c.Close();
            Trace?.Invoke("client disconnected " + who);
        }

        private byte[] Answer(byte[] frame)
        {
            byte zone = frame[1], cc = frame[2];
            byte[] data = frame.Skip(4).Take(frame[3]).ToArray();
            lock (gate)
            {
                Dictionary<byte, byte[]> t = Table(zone);
                if (!t.ContainsKey(cc)) return Frame(zone, cc, 0x83, new byte[0]);
                if (data.Length == 1 && data[0] >= 0xF0 && data[0] <= 0xF5)
                {
                    if (cc == 0x04) return Frame(zone, cc, 0x00, new[] { data[0], t[cc][0], t[cc][1] });
                    if (cc == 0x64) return Frame(zone, cc, 0x00, new[] { data[0] }.Concat(Encoding.ASCII.GetBytes(NowPlaying[data[0]])).ToArray());
                    return Frame(zone, cc, 0x00, t[cc]);
                }
                if (cc == 0x08 && data.Length == 2 && data[0] == 0x10) Rc5(t, data[1]);
                else t[cc] = data;
                return Frame(zone, cc, 0x00, data);
            }
        }

        private static void Rc5(Dictionary<byte, byte[]> t, byte key)
        {
            int vol = t[0x0D].Length > 0 ? t[0x0D][0] : 0;
            switch (key)
            {
                case 0x7B: t[0x00] = new byte[] { 1 }; break;
                case 0x7C: t[0x00] = new byte[] { 0 }; break;
                case 0x1A: t[0x0E] = new byte[] { 0x00 }; break;
                case 0x78: t[0x0E] = new byte[] { 0x01 }; break;
                case 0x10: t[0x0D] = new[] { (byte)Math.Min(99, vol + 1) }; break;
                case 0x11: t[0x0D] = new[] { (byte)Math.Max(0, Math.Min(99, vol - 1)) }; break;
                case 0x4E: t[0x0F] = new byte[] { 1 }; break;
                case 0x4F: t[0x0F] = new byte[] { 0 }; break;
                default:
                    if (SourceKeys.TryGetValue(key, out byte src)) t[0x1D] = new[] { src };
                    break;
            }
        }

        private Dictionary<byte, byte[]> Table(byte zone)
        {
            if (!zones.TryGetValue(zone, out Dictionary<byte, byte[]> t))
            {
                t = Initial.ToDictionary(kv => kv.Key, kv => (byte[])kv.Value.Clone());
                zones[zone] = t;
            }
            return t;
        }

        private static byte[] Frame(byte zone, byte cc, byte ac, byte[] data) =>
            new byte[] { 0x21, zone, cc, ac, (byte)data.Length }.Concat(data).Concat(new byte[] { 0x0D }).ToArray();

        private static string Hex(byte[] bytes) => BitConverter.ToString(bytes).Replace('-', ' ');
    }
}
