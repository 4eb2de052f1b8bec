using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Xml.Serialization;
using Universal.Common;
using Universal.Common.Collections;
using Universal.Common.Interfaces;
using Universal.Common.Logging;
using Universal.Common.Serialization;
using Universal.Common.Serialization.Json;
using Universal.Common.Streams;
using Xunit;

namespace DALDEVEX.Tests.Universal
{
    public class CommonTests
    {
        [Fact]
        public void BinarySerializationRoundTrip()
        {
            var dto = new DateTimeOffset(2024, 5, 6, 7, 8, 9, TimeSpan.FromHours(2));
            var bits = new BitArrayEx();
            bits.Set(3, true);
            // A high index far from the low one; CountSet == 2 shows no bit in between is set by
            // the round trip.
            bits.Set(393039, true);
            var ms = new MemoryStream();
            ms.WriteStruct(42);
            // Written as DateTimeOffset and read back as DateTimeOffset?, so both forms share one
            // encoding.
            ms.Write<DateTimeOffset>(dto);
            // A null through Write<decimal> reads back through Read<decimal?> as null.
            ms.Write<decimal>(null);
            ms.WriteClass("Grüße");
            ms.WriteClass(new byte[] { 1, 2, 3 });
            // A null class value round-trips through ReadClass.
            ms.WriteClass<string>(null);
            ms.WriteDictionary<uint, BitArrayEx>(new Dictionary<uint, BitArrayEx> { { 7u, bits } });
            ms.WriteDictionary<string, int?>(new Dictionary<string, int?> { { "a", 5 }, { "b", null } });
            ms.Position = 0;

            Assert.Equal(42, ms.Read<int>());
            Assert.Equal(dto, ms.Read<DateTimeOffset?>());
            Assert.Null(ms.Read<decimal?>());
            Assert.Equal("Grüße", ms.Read<string>());
            Assert.Equal(new byte[] { 1, 2, 3 }, ms.Read<byte[]>());
            Assert.Null(ms.ReadClass<string>());
            var back = ms.ReadDictionary<uint, BitArrayEx>()[7u];
            Assert.True(back.Get(3) && back.Get(393039) && !back.Get(4));
            Assert.Equal(2, back.CountSet());
            var nullables = ms.ReadDictionary<string, int?>();
            Assert.Equal(5, nullables["a"]);
            Assert.Null(nullables["b"]);
            // Every byte written has been read; no reader leaves or overruns bytes.
            Assert.Equal(ms.Length, ms.Position);

            // a stream that hands out one byte per read
            var trickle = new TrickleStream(ms.ToArray());
            // Read may return fewer bytes than asked, so the readers must loop until the full
            // value is in.
            Assert.Equal(42, trickle.Read<int>());
            Assert.Equal(dto, trickle.Read<DateTimeOffset?>());
        }

        private class TrickleStream : MemoryStream
        {
            public TrickleStream(byte[] buffer) : base(buffer)
            {
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                // Never more than one byte per call.
                return base.Read(buffer, offset, Math.Min(count, 1));
            }
        }

        [Fact]
        public void BinarySerializationRejectsInvalidInput()
        {
            // Read<T> reaches the nullable readers through reflection
            Assert.IsType<InvalidOperationException>(Assert.Throws<System.Reflection.TargetInvocationException>(() => new MemoryStream(new byte[] { 7 }).Read<int?>()).InnerException);
            // An empty stream cannot hold a string.
            Assert.IsType<InvalidOperationException>(Assert.Throws<System.Reflection.TargetInvocationException>(() => new MemoryStream(new byte[0]).Read<string>()).InnerException);
            // The dictionary and plain struct readers throw InvalidOperationException directly,
            // without the reflection wrapper.
            Assert.Throws<InvalidOperationException>(() => new MemoryStream(new byte[] { 255, 9 }).ReadDictionary<int, int>());
            // Two bytes are too few for an int.
            Assert.Throws<InvalidOperationException>(() => new MemoryStream(new byte[] { 1, 2 }).Read<int>());
            // WriteStruct refuses a reference type, and a struct type it has no writer for throws
            // NotImplementedException.
            Assert.Throws<InvalidOperationException>(() => new MemoryStream().WriteStruct("x"));
            Assert.Throws<NotImplementedException>(() => new MemoryStream().WriteStruct(1.5));
        }

        [Fact]
        public void NormalizerRoundTrip()
        {
            var dto = new DateTimeOffset(2024, 1, 2, 3, 4, 5, TimeSpan.FromHours(1));
            // Normalize2(null) and Normalize((byte[])null) both read back as null through
            // DeNormalizeByteArray.
            string s = Normalizer.Normalize("7", false) + Normalizer.Normalize("two\nlines") + Normalizer.Normalize(12)
                       + Normalizer.Normalize((int?)null) + Normalizer.Normalize((int?)5) + Normalizer.Normalize(dto)
                       + Normalizer.Normalize2(new byte[] { 9, 8 }) + Normalizer.Normalize2(null)
                       + Normalizer.Normalize((byte[])null) + Normalizer.Normalize(3);
            int i = 0;
            // Read back with the same flag it was written with.
            Assert.Equal("7", Normalizer.DeNormalize(s, ref i, false));
            Assert.Equal("two\nlines", Normalizer.DeNormalize(s, ref i));
            Assert.Equal(12, Normalizer.DeNormalizeInt32(s, ref i));
            Assert.Null(Normalizer.DeNormalizeNullableInt32(s, ref i));
            Assert.Equal(5, Normalizer.DeNormalizeNullableInt32(s, ref i));
            Assert.Equal(dto, Normalizer.DeNormalizeDateTimeOffset(s, ref i));
            Assert.Equal(new byte[] { 9, 8 }, Normalizer.DeNormalizeByteArray(s, ref i));
            Assert.Null(Normalizer.DeNormalizeByteArray(s, ref i));
            Assert.Null(Normalizer.DeNormalizeByteArray(s, ref i));
            Assert.Equal(3, Normalizer.DeNormalizeInt32(s, ref i));
            // The fields are self-delimiting: after the last one the index is at the end of the
            // string.
            Assert.Equal(s.Length, i);

            // With the flag false a newline in the value is refused.
            Assert.Throws<ArgumentException>(() => Normalizer.Normalize("a\nb", false));
            int j = 0;
            // A bare number not made by Normalize is rejected.
            Assert.Throws<ArgumentException>(() => Normalizer.DeNormalizeInt32("12", ref j));
        }

        [Fact]
        public void CommandLineSerializerOrdersEscapesAndSkips()
        {
            var values = new Dictionary<string, object>
            {
                { "T", 12.50m }, { "TXT", "a \"b\"" }, { "D", new DateTimeOffset(2024, 3, 4, 5, 6, 7, 890, TimeSpan.FromHours(1)) },
                { "^SQ", 5 }, { "SECRET", "x" }, { "EMPTY", "" }, { "NONE", null }
            };
            // Ordered keys come first (D, then T); the rest follow in insertion order. The ^ is
            // dropped from ^SQ, SECRET is left out, empty and null values are skipped.
            var order = new Dictionary<string, int?> { { "D", 1 }, { "T", 2 } };
            var sw = new StringWriter();
            CommandLineSerializer.Serialize(sw, new[] { "TRA" }, order, new Collection<string> { "SECRET" }, values);
            // Milliseconds are cut off, the decimal keeps its scale 12.50, and a value with a
            // space is quoted with inner quotes escaped.
            Assert.Equal("TRA D=2024-03-04T05:06:07+01:00 T=12.50 TXT=\"a \\\"b\\\"\" SQ=5", sw.ToString());
        }

        [Fact]
        public void JsonObjectsFollowEachOtherOnOneStream()
        {
            var control = new Dictionary<string, object> { { "SQ", 5 }, { "GT", 12.50m }, { "TXT", "a\"b\\c\nd ä" } };
            var dto = new DateTimeOffset(2024, 3, 4, 5, 6, 7, TimeSpan.FromHours(1));
            var pub = new Dictionary<string, object> { { "RT", dto }, { "MODE", DayOfWeek.Friday }, { "BIG", 5000000000L }, { "N", null } };
            var bin = new Dictionary<string, byte[]> { { "BINARY", new byte[] { 0, 255, 7 } } };
            var ms = new MemoryStream();
            // A byte before the JSON shows the writer starts at the stream's current position.
            ms.WriteByte(0x55);
            // CloseOutput false keeps the MemoryStream open after the writer is disposed.
            using (var w = new StreamWriterEx(ms) { CloseOutput = false })
            {
                JsonSerializer.Serialize(w, control);
                JsonSerializer.Serialize(w, pub);
                JsonSerializer.Serialize(w, bin);
                JsonSerializer.Serialize(w, new Dictionary<string, object>());
            }
            long written = ms.Position;
            Assert.Equal(0x7B, ms.ToArray()[1]); // no byte order mark
            // A byte after the JSON; the reader must stop at the end of the last object and leave
            // it unread.
            ms.WriteByte(0x66);
            ms.Position = 1;
            Dictionary<string, object> c, p, l;
            Dictionary<string, byte[]> b;
            using (var r = new StreamReaderEx(ms))
            {
                c = JsonSerializer.Deserialize(r);
                p = JsonSerializer.Deserialize(r);
                // byte[] values need DeserializeBinary.
                b = JsonSerializer.DeserializeBinary(r);
                l = JsonSerializer.Deserialize(r);
            }
            Assert.Equal(written, ms.Position); // nothing read ahead
            Assert.Equal(5, c.GetValue<int?>("SQ", null));
            Assert.Equal(12.50m, c.GetValue("GT", 0m));
            Assert.Equal("a\"b\\c\nd ä", c.GetValue<string>("TXT", null));
            Assert.Equal(dto, p.GetValue("RT", DateTimeOffset.MinValue));
            Assert.Equal(DayOfWeek.Friday, p.GetValue("MODE", DayOfWeek.Monday));
            Assert.Equal(5000000000L, p.GetValue("BIG", 0L));
            // A null value gives the default, as a missing key does.
            Assert.Equal(-1, p.GetValue("N", -1));
            Assert.Equal("x", p.GetValue("MISSING", "x"));
            Assert.Equal(new byte[] { 0, 255, 7 }, b["BINARY"]);
            Assert.Empty(l);
        }

        [Fact]
        public void JsonReaderRejectsBrokenInput()
        {
            // A top-level array, an unclosed object and a bare word are each refused.
            Assert.Throws<FormatException>(() => JsonSerializer.Deserialize(new StringReader("[1]")));
            Assert.Throws<FormatException>(() => JsonSerializer.Deserialize(new StringReader("{\"a\":1")));
            Assert.Throws<FormatException>(() => JsonSerializer.Deserialize(new StringReader("{\"a\":xyz}")));
        }

        public class Holder
        {
            public SerializableDictionary<string, int> Map { get; set; }
            public SerializableList<string> Items { get; set; }
            /// <summary>
            /// Comes after the collections so the test shows their reading does not consume the
            /// next element.
            /// </summary>
            public string After { get; set; }
        }

        [Fact]
        public void SafeXmlSerializerWithSerializableDictionaryAndList()
        {
            var h = new Holder
            {
                Map = new SerializableDictionary<string, int> { { "a", 1 }, { "b", 0 } },
                Items = new SerializableList<string> { "x", null, "y" },
                After = "end"
            };
            var ser = new SafeXmlSerializer(typeof(Holder)) { IndentOutput = true };
            var ms = new MemoryStream();
            ser.Serialize(ms, h);
            ms.Position = 0;
            var back = (Holder)ser.Deserialize(ms);
            Assert.Equal(1, back.Map["a"]);
            Assert.Equal(0, back.Map["b"]);
            Assert.Equal(new[] { "x", null, "y" }, back.Items);
            Assert.Equal("end", back.After);
        }

        private class ListTarget : LogTarget
        {
            public readonly List<string> Lines = new List<string>();
            public bool Disposed;

            public ListTarget() : base(LogTargetType.Custom)
            {
            }

            public override void Log(string message, string errorCode, LogSeverity severity)
            {
                // LogCache flushes from its own thread, so adds are locked.
                lock (Lines)
                {
                    Lines.Add(severity + " " + errorCode + " " + message);
                }
            }

            protected override void DisposeManaged()
            {
                Disposed = true;
            }
        }

        [Fact]
        public void LoggerWithLogCacheSuppressesRepeats()
        {
            var target = new ListTarget();
            var logger = new Logger(true);
            // The cache holds repeats back for 200 ms before flushing them.
            logger.AddLogTarget(new LogCache(10, TimeSpan.FromMilliseconds(200), target));
            for (int i = 0; i < 3; i++)
            {
                logger.LogWarning("W1", "disk low");
            }
            // Of three identical warnings only the first passes at once.
            Assert.Equal(new[] { "Warning W1 disk low" }, target.Lines);
            // after the cooldown the repeats are flushed
            Assert.True(SpinWait.SpinUntil(() => { lock (target.Lines) return target.Lines.Count == 2; }, 60000));
            // The count includes the first occurrence: three calls give "3 times".
            Assert.Equal("Warning W1 disk low (occured 3 times)", target.Lines.Last());
            logger.LogWarning("W1", "disk low"); // once more after the flush
            logger.LogError("E1", "failed");
            // Disposing the logger passes the later entries through and disposes the target behind
            // the cache.
            logger.Dispose();
            Assert.Equal(new[] { "Warning W1 disk low", "Error E1 failed" }, target.Lines.Skip(2));
            Assert.True(target.Disposed);
            Assert.Throws<ArgumentNullException>(() => new LogCache(1, TimeSpan.Zero, null));

            // a disposed cache is let go (its flush loop ends)
            var weak = DisposedLogCache();
            // Collects repeatedly until the cache is gone; fails if anything still holds it.
            Assert.True(SpinWait.SpinUntil(() => { GC.Collect(); GC.WaitForPendingFinalizers(); return !weak.IsAlive; }, 10000));
        }

        /// <summary>
        /// Not inlined, so no local reference to the cache stays in the test's frame and keeps it
        /// alive.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static WeakReference DisposedLogCache()
        {
            var cache = new LogCache(10, TimeSpan.FromSeconds(1), new ListTarget());
            cache.Dispose();
            return new WeakReference(cache);
        }

        private class CountingThread : ManagableThread
        {
            /// <summary>
            /// Volatile so the worker loop sees the stop set from another thread.
            /// </summary>
            private volatile bool _stop;
            public int Rounds;

            public override void DoWork()
            {
                while (!_stop)
                {
                    Rounds++;
                    Thread.Sleep(1);
                }
            }

            public override void RequestStop()
            {
                _stop = true;
            }
        }

        [Fact]
        public void ManagableThreadRunsUntilStopped()
        {
            var worker = new CountingThread();
            var t = worker.StartNewWorkerThread();
            Thread.Sleep(50);
            worker.RequestStop();
            worker.WaitUntilStopped();
            Assert.False(t.IsAlive);
            Assert.True(worker.Rounds > 0);

            // a worker that is done at once
            var quick = new CountingThread();
            // Stop is requested before start, so DoWork returns at once; 200 starts then must not
            // hang. Task.Run with a timeout turns a hang into a failure.
            quick.RequestStop();
            var starts = System.Threading.Tasks.Task.Run(() => { for (int i = 0; i < 200; i++) quick.StartNewWorkerThread().Join(); });
            Assert.True(starts.Wait(20000));
        }

        [Fact]
        public void NetworkFindsFreePort()
        {
            // Port 0 lets the OS pick a port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                int used = ((IPEndPoint)listener.LocalEndpoint).Port;
                Assert.False(Network.IsFreePort(used, IPAddress.Loopback));
                // The used port as start gives a different one in the dynamic range 49152–65535; a
                // free port as start is returned as is.
                int free = Network.FindFreeDynamicPort(IPAddress.Loopback, used);
                Assert.NotEqual(used, free);
                Assert.InRange(free, 49152, 65535);
                Assert.Equal(free, Network.FindFreeDynamicPort(IPAddress.Loopback, free));
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void ActiveConnectedWhileAStreamBridgeReadsTellsOnlyAClosedPeer()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // NoDelay sends each byte on its own, so the bridge reads while ActiveConnected is
            // asked.
            using (var peer = new TcpClient(AddressFamily.InterNetwork) { NoDelay = true })
            {
                peer.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                using (var client = listener.AcceptTcpClient())
                using (var bridge = new StreamBridge(client.GetStream(), Stream.Null))
                {
                    // Stopping the listener leaves the accepted connection open.
                    listener.Stop();
                    bridge.Start();
                    var sender = new Thread(() => { for (int i = 0; i < 20000; i++) peer.GetStream().WriteByte(1); });
                    sender.Start();
                    bool alwaysConnected = true;
                    while (sender.IsAlive)
                    {
                        // ActiveConnected must never report false while the bridge reads
                        // concurrently.
                        alwaysConnected &= client.ActiveConnected();
                    }
                    Assert.True(alwaysConnected);
                    peer.Close();
                    // Up to 5 s for the closed peer to be noticed.
                    for (int i = 0; i < 50 && client.ActiveConnected(); i++) Thread.Sleep(100);
                    Assert.False(client.ActiveConnected());
                }
            }
        }

        [Fact]
        public void StreamBridgeForwardsWhatItReadsAfterDispose()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (var peer = new TcpClient(AddressFamily.InterNetwork))
            {
                peer.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                using (var client = listener.AcceptTcpClient())
                {
                    listener.Stop();
                    var copy = new MemoryStream();
                    var bridge = new StreamBridge(client.GetStream(), copy);
                    bridge.Start();
                    Thread.Sleep(200); // the pump waits in Read
                    // Data arriving after Dispose is still copied by the read that was waiting.
                    bridge.Dispose();
                    peer.GetStream().Write(new byte[] { 1, 2, 3 }, 0, 3);
                    Assert.True(SpinWait.SpinUntil(() => copy.Length == 3, 5000));
                }
            }
        }

        [Fact]
        public void ProcessExecuterCollectsOutputAndExitCode()
        {
            // Needs /bin/sh.
            var ok = new ProcessExecuter("/bin/sh", "-c \"echo hello\"");
            Assert.Equal(0, ok.ExecuteProcess(false).ExitCode);
            Assert.Equal("hello", ok.StandardOut.Trim());
            Assert.Equal("", ok.StandardErr);

            var failing = new ProcessExecuter("/bin/sh", "-c \"echo oops >&2; exit 3\"");
            failing.ExecuteProcessNotElevated();
            // After a failing run StandardErr starts with the exit code line, then what the
            // process wrote to stderr.
            Assert.Equal("Exit code: 3\r\noops\n", failing.StandardErr);
        }

        private class FakeClock : IClock
        {
            public int SystemStartupTicks { get; set; }
            public DateTimeOffset Now { get; set; }

            public void Stop()
            {
            }
        }

        [Fact]
        public void ReferencedTimeFollowsReferenceAcrossTickWrap()
        {
            // Startup ticks just below int.MaxValue, so a later value wraps around.
            var clock = new FakeClock { SystemStartupTicks = int.MaxValue - 500, Now = new DateTimeOffset(2024, 7, 1, 10, 0, 0, 250, TimeSpan.Zero) };
            var rt = new ReferencedTime();
            rt.SetLocalClock(clock);
            Assert.False(rt.Coordinated);
            // summer time in Vienna: UTC+2, milliseconds cut off
            Assert.Equal(new DateTimeOffset(2024, 7, 1, 12, 0, 0, TimeSpan.FromHours(2)), rt.RoundedNow);

            var reference = new DateTimeOffset(2024, 1, 15, 8, 0, 0, TimeSpan.Zero);
            // Returns local time minus reference time.
            Assert.Equal(clock.Now - reference, rt.SetReferenceTime(reference));
            clock.SystemStartupTicks = int.MinValue + 999; // 1500 ms later, across the wrap of TickCount
            var now = rt.RoundedNow;
            Assert.True(rt.Coordinated);
            // int.MinValue + 999 − (int.MaxValue − 500) wraps to 1500 ms; 08:00:00 UTC + 1.5 s =
            // 08:00:01.5, cut to 08:00:01, shown as 09:00:01 at winter UTC+1.
            Assert.Equal(new DateTimeOffset(2024, 1, 15, 9, 0, 1, TimeSpan.FromHours(1)), now);
            Assert.Equal(TimeSpan.FromHours(1), now.Offset);

            // An unknown zone id is refused.
            Assert.Throws<ArgumentException>(() => rt.SetRegisterTimezone("No/Such_Zone"));
            Assert.Throws<ArgumentNullException>(() => rt.SetLocalClock(null));
        }

        [Fact]
        public void OperationHoursCalendarFromXml()
        {
            var cal = new OperationHoursCalendar(
                new[] { new OperationHours { DayOfWeek = DayOfWeek.Monday, FromTime = TimeSpan.FromHours(8), ToTime = TimeSpan.FromHours(17) } },
                new[] { new OperationHoursRefining { FromTime = new DateTime(2024, 12, 23), ToTime = new DateTime(2024, 12, 24) } },
                null);
            var back = OperationHoursCalendar.FromXmlString(cal.ToXmlString());
            // 16 Dec 2024 is a Monday inside 8–17.
            Assert.True(back.IsWithinOperationHours(new DateTime(2024, 12, 16, 9, 0, 0)));
            Assert.False(back.IsWithinOperationHours(new DateTime(2024, 12, 16, 18, 0, 0)));
            // A Monday, but the refining range 23–24 Dec takes it out.
            Assert.False(back.IsWithinOperationHours(new DateTime(2024, 12, 23, 9, 0, 0))); // closed
            Assert.False(back.IsWithinOperationHours(new DateTime(2024, 12, 17, 9, 0, 0))); // Tuesday
            // No XML gives no calendar.
            Assert.Null(OperationHoursCalendar.FromXmlString(null));
        }
    }
}
