using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using DRARONIX;
using TALNOLIO_SDK_Common.Model;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DRARONIX.Tests
{
    /// <summary>
    /// Resets the uFCoder stand-in for each test and records the events a host receives.
    /// </summary>
    public abstract class DriverTest : IDisposable
    {
        protected const uint Classic = 3510304802, Nano = 3510108194, NanoOnline = 3510174242, Xl = 3527082018;
        protected static readonly byte[] Uid = { 0x04, 0xA2, 0x1F, 0x3C, 0x5D, 0x6E, 0x80 };
        protected readonly NfcApiUfr Api = new NfcApiUfr();
        protected readonly List<Tag> Read = new List<Tag>();
        protected int Removed, WriteErrors;
        protected List<NfcDevice> Devices;

        protected DriverTest()
        {
            uFCoder.Reset();
            NfcApiUfr.ufrNanoOnlinePort = null;
            Api.OnTagRead += (sender, e) => { lock (Read) Read.Add(e.Tag); };
            Api.OnTagRemoved += (sender, e) => Interlocked.Increment(ref Removed);
            Api.OnErrorWhileTagWriting += (sender, e) => WriteErrors++;
        }

        /// <summary>
        /// Attaches a Nano holding a tag, starts monitoring it and waits for the tag's first read.
        /// </summary>
        protected (SimReader reader, SimTag tag) MonitorNano(DLOGIC_CARD_TYPE type = DLOGIC_CARD_TYPE.DL_NTAG_213)
        {
            var reader = uFCoder.AttachReader(Nano, "N1");
            var tag = uFCoder.PutTag(reader, new SimTag(type, Uid));
            Start(Api.GetAllReaders());
            Assert(WaitFor(() => Read.Count == 1));
            return (reader, tag);
        }

        /// <summary>
        /// Starts monitoring off the test's synchronization context, which would otherwise wait for
        /// the polling worker to end before the test is disposed and stops it.
        /// </summary>
        protected bool Start(List<NfcDevice> devices)
        {
            var context = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
            try
            {
                var started = Api.StartMonitoring(devices);
                Devices = devices;
                return started;
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(context);
            }
        }

        /// <summary>
        /// Takes the tag off and puts it back, as a user does, and returns what the driver then reads.
        /// </summary>
        protected Tag ReadBack(SimReader reader)
        {
            var (removed, read) = (Removed, Read.Count);
            var tag = uFCoder.RemoveTag(reader);
            Assert(WaitFor(() => Removed > removed));
            uFCoder.PutTag(reader, tag);
            Assert(WaitFor(() => Read.Count > read));
            lock (Read) return Read.Last();
        }

        protected static bool WaitFor(Func<bool> condition, int milliseconds = 5000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < milliseconds)
            {
                Thread.Sleep(20);
            }
            return condition();
        }

        private static void Assert(bool condition)
        {
            Xunit.Assert.True(condition, "the driver raised no event in time");
        }

        public void Dispose()
        {
            if (Devices != null)
            {
                Api.StopMonitoring(Devices);
            }
        }
    }
}
