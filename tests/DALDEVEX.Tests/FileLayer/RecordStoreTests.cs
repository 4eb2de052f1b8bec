/*
 * Drives a FileContainer through its record API with the V7 static and dynamic headers wrapped
 * behind the container's header interfaces, and two mirror files in a fresh temp directory. Every
 * test opens a store through Reopen, which calls ReadFromFile and returns the HealthCode, then
 * writes records, disposes the store and reopens it to check what survived on disk. Between runs
 * the tests shrink MaxFileSize to force the ring to wrap, damage one or both mirrors, or change
 * the configured Version. They then check the reported health and which records can still be read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MELTARO.DALDEVEX.FileLayer;
using MELTARO.DALDEVEX.FileLayer.BaseContainer;
using MELTARO.DALDEVEX.FileLayer.V7;
using Xunit;

namespace DALDEVEX.Tests.FileLayer
{
    /// <summary>
    /// A record store as the Register builds it: FileContainer with the V7 headers as static and dynamic header.
    /// </summary>
    public class RecordStoreTests : IDisposable
    {
        /// <summary>
        /// Adapts StaticFileHeaderV7 to IStaticFileHeader; the container sees only the Data bytes,
        /// which pass through the shared serializer in both directions.
        /// </summary>
        class StaticHeader : IStaticFileHeader
        {
            /// <summary>
            /// One serializer instance serves all StaticHeader objects; its two length limits come
            /// from the V7 header types, not from the Configurator.
            /// </summary>
            static readonly FileHeaderSerializer<StaticFileHeaderV7, DynamicFileHeaderV7> Serializer =
                new FileHeaderSerializer<StaticFileHeaderV7, DynamicFileHeaderV7>(StaticFileHeaderV7.MaxLength, DynamicFileHeaderV7.MaxLength);

            public StaticFileHeaderV7 Header = new StaticFileHeaderV7 { RegisterNumber = "12345678901", RegisterInit = new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero) };

            public bool IsInitialized => Header != null;
            public byte[] CompanyPublicCertificate => Header.CompanyPublicCertificate;
            public string RegisterNumber => Header.RegisterNumber;

            public byte[] Data
            {
                // Each read of Data serializes the current Header afresh, so changes to Header
                // show up in the next write.
                get { var ms = new MemoryStream(); Serializer.Serialize(ms, Header); return ms.ToArray(); }
                // Assigning Data replaces Header with a newly deserialized object instead of
                // updating the old one.
                set { Header = Serializer.DeserializeStatic(new MemoryStream(value)); }
            }
        }

        /// <summary>
        /// Adapts DynamicFileHeaderV7 to IDynamicFileHeader; like StaticHeader, it exposes the
        /// header only as serialized Data bytes.
        /// </summary>
        class DynamicHeader : IDynamicFileHeader
        {
            public DynamicFileHeaderV7 Header = new DynamicFileHeaderV7();
            /// <summary>
            /// Raised only through NotifyChanged, which no test here calls.
            /// </summary>
            public event Action DataChanged;
            public bool IsInitialized => Header != null;

            public byte[] Data
            {
                get { var ms = new MemoryStream(); Header.Serialize(ms); return ms.ToArray(); }
                set { Header = DynamicFileHeaderV7.Deserialize(new MemoryStream(value)); }
            }

            public void NotifyChanged() => DataChanged?.Invoke();
            /// <summary>
            /// Suspend, resume and rollback do nothing, so a raised DataChanged reaches subscribers
            /// at once and no earlier state can be restored.
            /// </summary>
            public void SuspendDataChange(bool autoResetOnDataRead, bool keepCopyOnCurrentState) { }
            public void ResumeDataChange(bool fireIfMissed, bool fireForced) { }
            public void RollbackDataChange() { }
        }

        /// <summary>
        /// Settings the container reads when it opens the files: mirror paths, size limits, header
        /// sizes, format version and the header adapters.
        /// </summary>
        class Configurator : IFileHandlingConfigurator
        {
            public string[] Files;
            public IEnumerable<string> DataFileNames => Files;
            public FileAttributes GetExtraFileAttribute(int index) => FileAttributes.Normal;
            public int MaxFileSize { get; set; }
            public uint StaticHeaderMaxLength => 4000;
            public uint DynamicHeaderMaxLength => 4000;
            /// <summary>
            /// Written with the files; WrongVersion_IsReported opens the same files expecting 9 to
            /// get VersionMismatch.
            /// </summary>
            public uint Version { get; set; } = 8;
            public bool UseInternalFileHeader => true;
            public IFileDetailManager FileDetailsManager => null;
            /// <summary>
            /// Each Configurator owns its own header adapters, so a store built from another
            /// Configurator starts with fresh header objects.
            /// </summary>
            public IStaticFileHeader StaticHeaderManager { get; } = new StaticHeader();
            public IDynamicFileHeader DynamicHeaderManager { get; } = new DynamicHeader();
        }

        /// <summary>
        /// FileContainer is used through a subclass that adds only the constructor.
        /// </summary>
        class Store : FileContainer
        {
            public Store(IFileHandlingConfigurator c) : base(c) { }
        }

        /// <summary>
        /// A new GUID per test instance gives each test its own directory, which Dispose deletes
        /// with everything in it.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "fl-store-" + Guid.NewGuid().ToString("N"));
        readonly Configurator _config;
        /// <summary>
        /// Bytes before the record area: the two 4000-byte header limits of the Configurator plus
        /// further fixed bytes. Tests add it to MaxFileSize to size the record area and use it to
        /// reach a byte past the headers.
        /// </summary>
        const int HeaderSpace = 2 + 4000 + 51 + 4000;

        public RecordStoreTests()
        {
            Directory.CreateDirectory(_dir);
            _config = new Configurator { Files = new[] { Path.Combine(_dir, "reg1.dat"), Path.Combine(_dir, "reg2.dat") }, MaxFileSize = 1000000 };
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        static byte[] B(string s) => Encoding.UTF8.GetBytes(s);

        /// <summary>
        /// Each call builds a new Store on the same files, so it stands for a restart; health is
        /// the result of ReadFromFile(false).
        /// </summary>
        Store Reopen(out HealthCode health, Configurator config = null)
        {
            var store = new Store(config ?? _config);
            health = store.ReadFromFile(false);
            return store;
        }

        [Fact]
        public void AddGetCommit_RestartReadsBothMirrorsHealthy()
        {
            HealthCode health;
            using (var store = Reopen(out health))
            {
                Assert.Equal(HealthCode.Healthy, health);
                for (var i = 0; i < 3; i++)
                {
                    // Each record carries three byte arrays, read back later through GetFileData1,
                    // GetFileData2 and GetFileData3; sequence numbers start at 0 and grow by one
                    // per record.
                    var op = store.AddRecord(B("pub" + i), B("data" + i), B("bin" + i));
                    Assert.Equal(RecordOperation.Reasons.Added, op.Reason);
                    Assert.Equal((uint)i, op.SequenceNumber);
                }
                // Commits must follow sequence order: after 0 and 1 only 2 may be committed, so
                // repeating 0 throws and record 2 stays uncommitted.
                store.Commit(0);
                store.Commit(1);
                Assert.Throws<InvalidOperationException>(() => store.Commit(0)); // only the next one may be committed
                Assert.Equal(3u, store.RecordCount);
                Assert.Equal(1u, store.NotCommittedCount);
            }
            // Disposing the store leaves both mirror files on disk.
            Assert.True(_config.Files.All(File.Exists));

            using (var store = Reopen(out health))
            {
                Assert.Equal(HealthCode.Healthy, health);
                Assert.Equal(3u, store.RecordCount);
                Assert.Equal(1u, store.NotCommittedCount);
                // After the restart the data of committed and uncommitted records alike is read
                // back from the files.
                Assert.Equal("data1", Encoding.UTF8.GetString(store.GetRecord(1).GetFileData2()));
                Assert.Equal("bin2", Encoding.UTF8.GetString(store.GetRecord(2).GetFileData3()));
            }
            // both healthy mirrors stay in place
            Assert.True(_config.Files.All(File.Exists));
            // No .bak file appears when both mirrors read as healthy.
            Assert.Empty(Directory.GetFiles(_dir, "*.bak"));
        }

        [Fact]
        public void WrapsWhenFull_AndReadsBackAfterRestart()
        {
            // Leaves 1000 bytes for records, less than 40 records of 20 to 59 random bytes plus
            // their names need, so the ring has to wrap.
            _config.MaxFileSize = HeaderSpace + 1000;
            // A fixed seed makes the payload sizes, and so the wrap point, the same on every run.
            var rnd = new Random(7);
            HealthCode health;
            using (var store = Reopen(out health))
            {
                for (uint i = 0; i < 40; i++)
                {
                    var payload = new byte[rnd.Next(20, 60)];
                    rnd.NextBytes(payload);
                    var op = store.AddRecord(B("p" + i), payload, null);
                    Assert.Equal(RecordOperation.Reasons.Added, op.Reason);
                    // Each record is committed right after it is added, so the ring may overwrite
                    // it later.
                    store.Commit(i);
                }
                Assert.True(store.GetRecord(0) == null, "the oldest records are dropped when the ring wraps");
                // Wrapping reuses space instead of growing the file past MaxFileSize.
                Assert.True(new FileInfo(_config.Files[0]).Length <= _config.MaxFileSize);
            }

            using (var store = Reopen(out health))
            {
                Assert.Equal(HealthCode.Healthy, health);
                // RecordCount still reports 40 although the oldest records have been dropped.
                Assert.Equal(40u, store.RecordCount);
                Assert.Equal("p39", Encoding.UTF8.GetString(store.GetRecord(39).GetFileData1()));
                // Left uncommitted so the next reopen checks that uncommitted state survives in a
                // wrapped file.
                store.AddRecord(B("p40"), new byte[50], null);
            }
            using (var store = Reopen(out health))
            {
                Assert.Equal(HealthCode.Healthy, health);
                Assert.Equal(1u, store.NotCommittedCount);
                Assert.Equal("p40", Encoding.UTF8.GetString(store.GetRecord(40).GetFileData1()));
            }
        }

        [Fact]
        public void WrapDroppingEveryRecord_ReadsBackAfterRestart()
        {
            // Five 40-byte records are written and committed; the 280-byte record below takes
            // almost the whole 300-byte area, so adding it has to drop every earlier one.
            _config.MaxFileSize = HeaderSpace + 300;
            HealthCode health;
            using (var store = Reopen(out health))
            {
                for (uint i = 0; i < 5; i++)
                {
                    store.AddRecord(new byte[40], null, null);
                    store.Commit(i);
                }
                Assert.Equal(RecordOperation.Reasons.Added, store.AddRecord(new byte[280], null, null).Reason);
            }
            using (var store = Reopen(out health))
            {
                Assert.Equal(HealthCode.Healthy, health);
                // Record 5 reads back at full length after the restart, so the wrap left the file
                // readable.
                Assert.Equal(280, store.GetRecord(5).GetFileData1().Length);
            }
        }

        [Fact]
        public void FullOfUncommittedRecords_RefusesToOverwrite()
        {
            // 200 bytes of record space do not hold two 100-byte records, so the second add needs
            // the space of the first.
            _config.MaxFileSize = HeaderSpace + 200;
            HealthCode health;
            using (var store = Reopen(out health))
            {
                var op = store.AddRecord(new byte[100], null, null);
                Assert.Equal(RecordOperation.Reasons.Added, op.Reason);
                op = store.AddRecord(new byte[100], null, null);
                // Record 0 is not committed yet, so the store refuses to overwrite it and reports
                // this reason instead of adding.
                Assert.Equal(RecordOperation.Reasons.InterferesWithNotKillableEntry, op.Reason);
                // Once committed, record 0 may be dropped, and the same add now succeeds.
                store.Commit(0);
                op = store.AddRecord(new byte[100], null, null);
                Assert.Equal(RecordOperation.Reasons.Added, op.Reason);
            }
        }

        [Fact]
        public void RecordAboveMaxRecordSize_IsRefused()
        {
            HealthCode health;
            using (var store = Reopen(out health))
            {
                // The limit applies to a record's data together: 60 bytes alone pass, while 60
                // plus 60 gives 120 and is refused without adding a record.
                store.MaxRecordSize = 100;
                Assert.Equal(RecordOperation.Reasons.Added, store.AddRecord(new byte[60], null, null).Reason);
                Assert.NotEqual(RecordOperation.Reasons.Added, store.AddRecord(new byte[60], new byte[60], null).Reason);
                Assert.Equal(1u, store.RecordCount);
            }
        }

        [Fact]
        public void DamagedMirror_IsSetAsideAndTheHealthyCopyUsed()
        {
            HealthCode health;
            using (var store = Reopen(out health))
            {
                store.AddRecord(B("public"), B("secret"), null);
                store.AddRecord(B("public2"), B("secret2"), null);
            }
            var damaged = File.ReadAllBytes(_config.Files[1]);
            // Flipping all bits of one byte past the headers damages only the second mirror.
            damaged[HeaderSpace + 20] ^= 0xFF;
            File.WriteAllBytes(_config.Files[1], damaged);

            using (var store = Reopen(out health))
            {
                // One healthy mirror is enough: the store reports Healthy and reads record 0 from
                // the first file.
                Assert.Equal(HealthCode.Healthy, health);
                Assert.Equal("secret", Encoding.UTF8.GetString(store.GetRecord(0).GetFileData2()));
            }
            // The damaged mirror is renamed with a .bak suffix rather than deleted.
            Assert.True(File.Exists(_config.Files[1] + ".bak"));

            // the next write rewrites the missing mirror
            using (var store = Reopen(out health))
                store.AddRecord(B("public3"), null, null);
            // The write through the reopened store recreates the second mirror, so deleting the
            // first file next still leaves a full copy.
            Assert.True(File.Exists(_config.Files[1]));
            File.Delete(_config.Files[0]);
            using (var store = Reopen(out health))
            {
                Assert.Equal(HealthCode.Healthy, health);
                // Three records: the two written before the damage plus the one written after it,
                // all read from the recreated mirror.
                Assert.Equal(3u, store.RecordCount);
            }

            // with both copies damaged the store is dead
            File.WriteAllBytes(_config.Files[0], damaged);
            // Both files now hold the damaged bytes, so no healthy copy remains and ReadFromFile
            // reports FileSignature.
            File.WriteAllBytes(_config.Files[1], damaged);
            using (var store = Reopen(out health))
                Assert.Equal(HealthCode.FileSignature, health);
        }

        [Fact]
        public void WrongVersion_IsReported()
        {
            HealthCode health;
            using (var store = Reopen(out health))
                store.AddRecord(B("x"), null, null);

            // Same files and size; only the expected version differs from the 8 the files were
            // written with.
            var other = new Configurator { Files = _config.Files, MaxFileSize = _config.MaxFileSize, Version = 9 };
            using (var store = Reopen(out health, other))
                Assert.Equal(HealthCode.VersionMismatch, health);
        }
    }
}
