// Stand-in for the Arcam SA30 amplifier's IP control (TCP port 50000), not a rebuild of the device.
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace ArcamSA30
{
    /// <summary>Console start: dotnet run -- [port] [address].</summary>
    public static class Program
    {
        /// <summary>Runs the stand-in until Ctrl+C or SIGTERM.</summary>
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 50000;
            string address = args.Length > 1 ? args[1] : "127.0.0.1";
            var stop = new ManualResetEventSlim();
            using (var amp = new Amplifier(address, port))
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); }))
            {
                amp.Trace += line => Console.WriteLine(line);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                AppDomain.CurrentDomain.ProcessExit += (s, e) => { amp.Stop(); stop.Set(); };
                amp.Start();
                Console.WriteLine("Arcam SA30 stand-in listening on " + address + ":" + amp.Port);
                stop.Wait();
            }
        }
    }
}
