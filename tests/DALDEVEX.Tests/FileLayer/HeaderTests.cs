/*
 * Exercises the V7 header types on their own, without a file container. Each test builds a header,
 * serializes it to a MemoryStream, reads it back and compares HashSignatureBytes, so a matching
 * signature stands for an equal header. The environment test also checks which ENVCHANGE_ warnings
 * IsPlausibleChange reports between an older and a current snapshot. The statistics and
 * dynamic-header tests then corrupt one serialized byte to show that Deserialize throws
 * InvalidOperationException instead of returning a damaged object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MELTARO.DALDEVEX.FileLayer;
using MELTARO.DALDEVEX.FileLayer.V7;
using Universal.Common.Collections;
using Xunit;

namespace DALDEVEX.Tests.FileLayer
{
    public class HeaderTests
    {
        [Fact]
        public void RegisterEnvironmentV7_ReadFromThisMachineAndPlausibilityWarnings()
        {
            // ReadCurrentEnvironment samples the running machine, so only values that Environment
            // itself exposes can be compared exactly here.
            var current = RegisterEnvironmentV7.ReadCurrentEnvironment();
            Assert.Equal(Environment.MachineName, current.MachineName);
            Assert.Equal(Environment.ProcessorCount, current.ProcessorCount);
            Assert.False(string.IsNullOrEmpty(current.OsVersion));

            var ms = new MemoryStream();
            current.Serialize(ms);
            ms.Position = 0;
            var copy = RegisterEnvironmentV7.Deserialize(ms);
            Assert.Equal(current.HashSignatureBytes, copy.HashSignatureBytes);

            // the same machine a moment later: nothing to warn about
            Assert.Empty(RegisterEnvironmentV7.IsPlausibleChange(copy, current, false));

            // The copy constructor starts from the current snapshot, and the initializer moves the
            // timestamp back eight days and replaces the disk, CPU and OS ids; with true as the
            // third argument, all four kinds of change are expected in one result.
            var old = new RegisterEnvironmentV7(current)
            {
                LocalSystemTimeStamp = current.LocalSystemTimeStamp.AddDays(-8),
                DiskId = "other-disk",
                ProcessorId = "other-cpu",
                OsVersion = "other-os",
            };
            var initial = RegisterEnvironmentV7.IsPlausibleChange(old, current, true);
            Assert.Contains("ENVCHANGE_POWEROFF", initial.Keys);
            Assert.Contains("ENVCHANGE_HARDDISK", initial.Keys);
            Assert.Contains("ENVCHANGE_CPU", initial.Keys);
            Assert.Contains("ENVCHANGE_OS", initial.Keys);

            // Only StartupTime differs here, so a restart must be reported even with the third
            // argument false.
            var restarted = new RegisterEnvironmentV7(current) { StartupTime = current.StartupTime + 100000 };
            Assert.Contains("ENVCHANGE_RESTART", RegisterEnvironmentV7.IsPlausibleChange(restarted, current, false).Keys);

            // A timestamp five minutes behind the current one must be flagged as a system-time
            // change.
            var skewed = new RegisterEnvironmentV7(current) { LocalSystemTimeStamp = current.LocalSystemTimeStamp.AddMinutes(-5) };
            Assert.Contains("ENVCHANGE_SYSTIME", RegisterEnvironmentV7.IsPlausibleChange(skewed, current, false).Keys);
        }

        [Fact]
        public void RegisterStatistics_CountAndSerialize()
        {
            var header = new DynamicFileHeaderV7();
            // Grand totals add signed amounts: 10.5 plus -0.5 gives 10, while the transaction
            // count still counts both calls as 2.
            header.IncreaseGrandTotals(10.5m);
            header.IncreaseGrandTotals(-0.5m);
            // Local totals go up twice and down once, ending at 1, independent of the single cloud
            // increase.
            header.IncreaseLocalTotals();
            header.IncreaseLocalTotals();
            header.IncreaseCloudTotals();
            header.DecreaseLocalTotals();

            var stats = header.StatisticsCopy;
            Assert.Equal(10m, header.GrandTotal);
            Assert.Equal(2, stats.GrandTotalTransactions);
            Assert.Equal(1, stats.LocalTotalTransactions);
            Assert.Equal(1, stats.CloudTotalTransactions);

            var ms = new MemoryStream();
            stats.Serialize(ms);
            ms.Position = 0;
            var read = RegisterStatisticsV7.Deserialize(ms);
            Assert.Equal(10m, read.GrandTotal);
            Assert.Equal(stats.HashSignatureBytes, read.HashSignatureBytes);

            var bad = ms.ToArray();
            // Zeroing the first serialized byte must make Deserialize throw rather than yield
            // statistics with a different signature.
            bad[0] = 0;
            Assert.Throws<InvalidOperationException>(() => RegisterStatisticsV7.Deserialize(new MemoryStream(bad)));
        }

        [Fact]
        public void StaticAndDynamicHeaderV7_RoundTrip()
        {
            // Both maximum lengths are given to the serializer, but only the static header goes
            // through it; the dynamic header below uses its own Serialize and Deserialize.
            var serializer = new FileHeaderSerializer<StaticFileHeaderV7, DynamicFileHeaderV7>(StaticFileHeaderV7.MaxLength, DynamicFileHeaderV7.MaxLength);
            var stat = new StaticFileHeaderV7
            {
                RegisterNumber = "12345678901",
                RegisterInit = new DateTimeOffset(2026, 12, 11, 1, 2, 3, TimeSpan.FromHours(1)),
                MaxDaysBack = 30,
                CiPattern = "^K[0-9]+$",
                CommCertificateThumbprint = "AB12",
                CompanyPublicCertificate = new byte[] { 1, 2, 3 },
            };
            // the static header sits in a zero-padded region of the file
            var region = new byte[StaticFileHeaderV7.MaxLength];
            var xml = new MemoryStream();
            serializer.Serialize(xml, stat);
            xml.ToArray().CopyTo(region, 0);
            // Reading the whole zero-padded region checks that DeserializeStatic copes with the
            // trailing zeros after the serialized data.
            var readStatic = serializer.DeserializeStatic(new MemoryStream(region));
            Assert.Equal(stat.HashSignatureBytes, readStatic.HashSignatureBytes);
            // RegisterInit is compared on its own because its non-zero UTC offset has to survive
            // the round trip.
            Assert.Equal(stat.RegisterInit, readStatic.RegisterInit);

            var dyn = new DynamicFileHeaderV7
            {
                FileHashSignature = "CAFE",
                RegisterLastWrite = new DateTimeOffset(2026, 12, 11, 1, 2, 3, TimeSpan.Zero),
                LastCloudContact = new DateTimeOffset(2026, 12, 10, 1, 2, 3, TimeSpan.Zero),
                LastAddedSequenceNumber = 0,
                FirstPosition = 1234,
                FiscalNumberGenerationHistory = new Dictionary<uint, BitArrayEx> { { 1, new BitArrayEx() } },
                EncryptionInformation = new Dictionary<uint, byte[]> { { 202612, new byte[] { 9, 8 } } },
            };
            // Setting one bit gives the history real content, so the round trip below shows that
            // BitArrayEx bits are stored and restored.
            dyn.FiscalNumberGenerationHistory[1].Set(5, true);
            Assert.Equal(1u, dyn.LocalEntries); // SQ 0 added, nothing validated yet
            Assert.Equal(1u, dyn.TotalEntries);

            var ms = new MemoryStream();
            dyn.Serialize(ms);
            ms.Position = 0;
            var readDyn = DynamicFileHeaderV7.Deserialize(ms);
            Assert.Equal(dyn.HashSignatureBytes, readDyn.HashSignatureBytes);
            Assert.Equal("CAFE", readDyn.FileHashSignature);
            // LastValidatedSequenceNumber was never set, so it must come back as null rather than
            // zero.
            Assert.Null(readDyn.LastValidatedSequenceNumber);
            Assert.True(readDyn.FiscalNumberGenerationHistory[1].Get(5));
            Assert.Equal(new byte[] { 9, 8 }, readDyn.EncryptionInformation[202612]);

            var bad = ms.ToArray();
            // Zeroing the second serialized byte instead of the first must also make Deserialize
            // throw.
            bad[1] = 0;
            Assert.Throws<InvalidOperationException>(() => DynamicFileHeaderV7.Deserialize(new MemoryStream(bad)));
        }
    }
}
