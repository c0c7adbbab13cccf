/*
 * Lets tests play SIMPL+ against the AVRCS driver. SimplHost routes the driver's output callbacks
 * into a join map keyed by type letter and number, records serial join 1 frames, and starts an
 * Amplifier on loopback. Connect opens the driver's TCP connection to that amplifier and blocks
 * until S2 reads CONNECTED. Tests then poll joins or amplifier state through Wait.For, which fails
 * the test on timeout. Tests in the assembly run one at a time, and Wait.Printed swaps the
 * process-wide Console.Out while its action runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ArcamSA30;
using Janus.Crestron.Arcam.SA30Series;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// SIMPL+'s part in a test: an AVRCS whose callbacks keep the last value of each join
    /// ("D1", "A5", "S4" …) and every frame put on serial join 1, with an amplifier stand-in.
    /// </summary>
    internal class SimplHost : IDisposable
    {
        public readonly ConcurrentDictionary<string, string> Joins = new ConcurrentDictionary<string, string>();
        public readonly ConcurrentQueue<string> SerialTx = new ConcurrentQueue<string>();
        public readonly AVRCS Avrcs = new AVRCS();
        public readonly Amplifier Amp;

        public SimplHost(int port = 0)
        {
            Avrcs.DigitalOutCallbackFn = (join, value) => Joins["D" + join] = value.ToString();
            Avrcs.AnalogOutCallbackFn = (join, value) => Joins["A" + join] = value.ToString();
            Avrcs.StrOutCallbackFn = (join, text) =>
            {
                Joins["S" + join] = text.ToString();
                // Joins keeps only the latest value per join, so every join 1 frame is also queued
                // here to keep the full send order.
                if (join == 1)
                {
                    SerialTx.Enqueue(text.ToString());
                }
            };
            Amp = new Amplifier("127.0.0.1", port);
            Amp.Start();
        }

        public SimplHost Connect(int limitPoll = 0)
        {
            Avrcs.limitPoll = limitPoll;
            Avrcs.CreateTCPConnection("127.0.0.1", (ushort)Amp.Port);
            Wait.For(() => Joins.GetValueOrDefault("S2") == "CONNECTED");
            return this;
        }

        public void WaitJoin(string join, string value, int ms = 10000)
        {
            Wait.For(() => Joins.GetValueOrDefault(join) == value, ms, join + " = " + value);
        }

        public byte AmpValue(byte cc)
        {
            return Amp[1, cc][0];
        }

        /// <summary>
        /// The number of frames the amplifier received with this command code and first data byte.
        /// </summary>
        public int Sent(byte cc, byte data)
        {
            // In a request such as ! 01 1D 01 F0 CR, byte 2 is the command code 0x1D, byte 3 the
            // length and byte 4 the first data byte 0xF0.
            return Amp.Received().Count(f => f[2] == cc && f[4] == data);
        }

        public void Dispose()
        {
            Avrcs.Dispose();
            Amp.Dispose();
        }
    }

    internal static class Wait
    {
        /// <summary>
        /// Returns what the action printed on the console.
        /// </summary>
        public static string Printed(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                // Restored in finally so an action that throws does not leave later output
                // redirected.
                Console.SetOut(console);
            }
            return output.ToString();
        }

        public static void For(Func<bool> condition, int ms = 10000, string what = "condition")
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (!condition())
            {
                // The condition is checked before the deadline, so a last true check still passes;
                // at 20 ms per miss, the default 10000 ms allows about 500 checks.
                Assert.True(DateTime.Now < end, "timed out waiting for " + what);
                Thread.Sleep(20);
            }
        }
    }
}
