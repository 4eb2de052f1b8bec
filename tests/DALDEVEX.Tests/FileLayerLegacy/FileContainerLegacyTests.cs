/*
 * Exercises the FileContainerV3 to V7 classes through their dictionary-based detail API. Each test
 * adds sale entries described by a parameter dictionary, validates them by sequence number,
 * reopens the container, and checks the dynamic properties, duplicate lookup and decrypted
 * entries. Entries are encrypted with keys kept in a separate key file, so reading them back needs
 * GetDecryption with the register number from Init. Older containers write a file that V7 then
 * reads and upgrades. Other tests shrink MaxFileSize to force the ring to wrap, damage one mirror,
 * write an unknown version byte, or create a communication certificate in the current user's
 * store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using MELTARO.DALDEVEX.FileLayer;
using MELTARO.DALDEVEX.FileLayer.V3;
using MELTARO.DALDEVEX.FileLayer.V4;
using MELTARO.DALDEVEX.FileLayer.V5;
using MELTARO.DALDEVEX.FileLayer.V6;
using MELTARO.DALDEVEX.FileLayer.V7;
using Universal.Common.Collections;
using Universal.Crypto;
using Xunit;

namespace DALDEVEX.Tests.FileLayerLegacy
{
#pragma warning disable CS0618 // the legacy containers are obsolete by design
    public class FileContainerLegacyTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "daldevex-legacy-" + Guid.NewGuid().ToString("N"));

        public FileContainerLegacyTests()
        {
            Directory.CreateDirectory(_dir);
        }

        /// <summary>
        /// Attributes are reset to Normal first so that attributes set on the files, such as
        /// read-only, do not stop Directory.Delete.
        /// </summary>
        public void Dispose()
        {
            foreach (var f in Directory.GetFiles(_dir))
                File.SetAttributes(f, FileAttributes.Normal);
            Directory.Delete(_dir, true);
        }

        private string PathOf(string name)
        {
            return Path.Combine(_dir, name);
        }

        /// <summary>
        /// Passed to ReadFromFile when a register is created; its "RN" value becomes the register
        /// number, "R1", which GetDecryption and the certificate subject use later.
        /// </summary>
        private static readonly Dictionary<string, object> Init = new Dictionary<string, object> { { "RN", "R1" } };

        /// <summary>
        /// Builds one sale entry; the tests read "TN" back after decryption, find entries by "CI"
        /// and "TN" through DupeTransactionEntry, and see "T" summed into the grand total.
        /// </summary>
        private static Dictionary<string, object> Sale(string tn, decimal total)
        {
            return new Dictionary<string, object> { { "^ET", 1 }, { "CI", "C1" }, { "TN", tn }, { "T", total } };
        }

        /// <summary>
        /// Files are added before the key file, in the given order, and nothing is read until the
        /// caller runs ReadFromFile.
        /// </summary>
        private static FileContainerV7 OpenV7(string keyFile, params string[] files)
        {
            var fc = new FileContainerV7();
            foreach (var f in files)
                fc.AddFile(f);
            fc.AddKeyFile(keyFile);
            return fc;
        }

        [Fact]
        public void V7_AddsEntriesWithKeys_ValidatesAndReadsThemBackAfterReopen()
        {
            TimeSpan throttling;
            byte[] key;
            using (var fc = OpenV7(PathOf("keys.xml"), PathOf("reg.dat")))
            {
                Assert.Equal(HealthCode.Healthy, fc.ReadFromFile(Init));
                // The first add returns two sequence numbers and hands out a key, while the sale
                // itself sits at 1, as DupeTransactionEntry shows next.
                Assert.Equal(new uint[] { 0, 1 }, fc.AddDetailEntry(Sale("1", 10.5m), null, null, new byte[] { 1, 2, 3 }, false, out throttling, out key));
                Assert.NotNull(key);
                Assert.Equal(1u, fc.DupeTransactionEntry("C1", "1").SequenceNumber);
                // A later add without a binary returns a single sequence number.
                Assert.Equal(new uint[] { 2 }, fc.AddDetailEntry(Sale("2", 2m), null, null, null, false, out throttling, out key));
                // Validation must go in order, so 1 cannot be validated before 0.
                Assert.Throws<InvalidOperationException>(() => fc.Validate(1, DateTimeOffset.Now));
                fc.Validate(0, DateTimeOffset.Now);
                fc.Validate(1, DateTimeOffset.Now);
            }

            using (var fc = OpenV7(PathOf("keys.xml"), PathOf("reg.dat")))
            {
                Assert.Equal(HealthCode.Healthy, fc.ReadFromFile(null));
                Assert.Equal(1u, fc.DynamicProperties.LastValidatedSequenceNumber);
                Assert.Equal(2u, fc.DynamicProperties.LastAddedSequenceNumber);
                // The totals of both sales, 10.5 plus 2, are kept in the file and read back as
                // 12.5.
                Assert.Equal(12.5m, fc.DynamicProperties.StatisticsCopy.GrandTotal);
                Assert.Equal("R1", fc.StaticProperties.RegisterNumber);
                Assert.Equal(2u, fc.DupeTransactionEntry("C1", "2").SequenceNumber);
                // After the reopen the sale "2" is still found as a duplicate, while "1" is not.
                Assert.Null(fc.DupeTransactionEntry("C1", "1"));

                var detail = fc.GetDetail(1);
                // The engine is chosen from the register number and the sequence number; a second
                // engine is fetched for the binary below.
                var engine = fc.GetDecryption("R1", 0, 1);
                var parameters = detail.GetDecryptedParametersCloned(engine);
                Assert.Equal("1", parameters["TN"]);
                Assert.Equal(new byte[] { 1, 2, 3 }, detail.GetDecryptedBinary(fc.GetDecryption("R1", 0, 1)));
                // Only sequence numbers 0 to 2 exist, so 3 gives null.
                Assert.Null(fc.GetDetail(3));
            }
        }

        /// <summary>
        /// Shared setup for every container version: one data file, the key file, and a new
        /// register created from Init.
        /// </summary>
        private void Prepare<TDetail>(FileContainerBase<TDetail> fc) where TDetail : ContainerDetailBase
        {
            fc.AddFile(PathOf("reg.dat"));
            fc.AddKeyFile(PathOf("keys.xml"));
            Assert.Equal(HealthCode.Healthy, fc.ReadFromFile(Init));
        }

        private void WriteWithOldContainer(int version)
        {
            TimeSpan throttling;
            byte[] key;
            // V3 and V4 get the type under "ET", while V5 and V6 are given Sale, which uses "^ET".
            var old = new Dictionary<string, object> { { "ET", 1 }, { "CI", "C1" }, { "TN", "7" }, { "T", 3m } };
            switch (version)
            {
                case 3:
                    using (var fc = new FileContainerV3())
                    {
                        Prepare(fc);
                        fc.AddDetailEntry(old, null, null, false, out throttling);
                        fc.Validate(0, DateTimeOffset.Now);
                    }
                    break;
                case 4:
                    using (var fc = new FileContainerV4())
                    {
                        Prepare(fc);
                        fc.AddDetailEntry(old, null, null, null, false, out throttling, out key);
                        fc.Validate(0, DateTimeOffset.Now);
                    }
                    break;
                case 5:
                    using (var fc = new FileContainerV5())
                    {
                        Prepare(fc);
                        fc.AddDetailEntry(Sale("7", 3m), null, null, null, false, out throttling, out key);
                        fc.Validate(0, DateTimeOffset.Now);
                    }
                    break;
                default:
                    using (var fc = new FileContainerV6())
                    {
                        Prepare(fc);
                        fc.AddDetailEntry(Sale("7", 3m), null, null, null, false, out throttling, out key);
                        fc.Validate(0, DateTimeOffset.Now);
                    }
                    break;
            }
            // Byte 1 of the file holds the version of the container that wrote it; the same byte
            // is checked for 7 after the V7 upgrade.
            Assert.Equal(version, File.ReadAllBytes(PathOf("reg.dat"))[1]);
        }

        [Theory]
        [InlineData(3)]
        [InlineData(4)]
        [InlineData(5)]
        [InlineData(6)]
        public void V7_ReadsAndUpgradesAFileWrittenByAnOlderContainer(int version)
        {
            TimeSpan throttling;
            byte[] key;
            WriteWithOldContainer(version);

            using (var fc = OpenV7(PathOf("keys.xml"), PathOf("reg.dat")))
            {
                Assert.Equal(HealthCode.Healthy, fc.ReadFromFile(null));
                Assert.Equal(0u, fc.DynamicProperties.LastValidatedSequenceNumber);
                // Sequence numbers differ between versions, so the entry is found through
                // LastAddedSequenceNumber instead of a fixed number.
                var sq = fc.DynamicProperties.LastAddedSequenceNumber.Value;
                var parameters = fc.GetDetail(sq).GetDecryptedParametersCloned(fc.GetDecryption("R1", 0, sq));
                Assert.Equal("7", parameters["TN"]);
                // Adding an entry makes V7 write the file, after which byte 1 reads 7.
                fc.AddDetailEntry(Sale("8", 1m), null, null, null, false, out throttling, out key);
            }
            Assert.Equal(7, File.ReadAllBytes(PathOf("reg.dat"))[1]);

            using (var fc = OpenV7(PathOf("keys.xml"), PathOf("reg.dat")))
            {
                Assert.Equal(HealthCode.Healthy, fc.ReadFromFile(null));
                // The old sale of 3 plus the new sale of 1 give a grand total of 4, so the old
                // statistics were carried over.
                Assert.Equal(4m, fc.DynamicProperties.StatisticsCopy.GrandTotal);
            }
        }

        [Fact]
        public void V7_RingWrapsOverValidatedEntries()
        {
            TimeSpan throttling;
            byte[] key;
            using (var fc = OpenV7(PathOf("keys.xml"), PathOf("reg.dat")))
            {
                Assert.Equal(HealthCode.Healthy, fc.ReadFromFile(Init));
                // 1500 bytes beyond the headers hold only a few entries with 100-byte binaries, so
                // twelve adds wrap the ring; the same limit is set again after the reopen below.
                fc.MaxFileSize = StaticAndDynamicHeaderSize + 1500;
                for (uint i = 0; i < 12; i++)
                {
                    var sq = fc.AddDetailEntry(Sale(i.ToString(), 1m), null, null, new byte[100], false, out throttling, out key);
                    Assert.NotNull(sq);
                    foreach (var s in sq)
                        fc.Validate(s, DateTimeOffset.Now);
                }
                // SQ 1, the first sale, has been overwritten by the wrap.
                Assert.Null(fc.GetDetail(1));
            }

            using (var fc = OpenV7(PathOf("keys.xml"), PathOf("reg.dat")))
            {
                Assert.Equal(HealthCode.Healthy, fc.ReadFromFile(null));
                fc.MaxFileSize = StaticAndDynamicHeaderSize + 1500;
                // As in the first test, SQ 0 is the extra entry of the first add and sale i sits
                // at SQ i+1, so SQ 12 holds TN "11".
                var parameters = fc.GetDetail(12).GetDecryptedParametersCloned(fc.GetDecryption("R1", 0, 12));
                Assert.Equal("11", parameters["TN"]);
                // entries not validated yet are never overwritten: the full ring refuses
                var tries = 0;
                // The loop ends when AddDetailEntry returns null because only unvalidated entries
                // are left to overwrite; the 20-try bound ends the test if null never comes.
                while (fc.AddDetailEntry(Sale("x", 1m), null, null, new byte[100], false, out throttling, out key) != null)
                    Assert.True(++tries < 20);
                // Nothing was validated in the loop, so LastValidatedSequenceNumber stays at the
                // last sale.
                Assert.Equal(12u, fc.DynamicProperties.LastValidatedSequenceNumber);
            }
        }

        /// <summary>
        /// Size before the first entry: two leading bytes, of which byte 1 holds the version, plus
        /// both V7 header limits.
        /// </summary>
        private const int StaticAndDynamicHeaderSize = 2 + StaticFileHeaderV7.MaxLength + DynamicFileHeaderV7.MaxLength;

        [Fact]
        public void V7_RewriteKeepsAnEntryThatEndsAtTheMaximumFileSize()
        {
            TimeSpan throttling;
            byte[] key;
            using (var fc = OpenV7(PathOf("keys.xml"), PathOf("reg.dat")))
            {
                Assert.Equal(HealthCode.Healthy, fc.ReadFromFile(Init));
                fc.AddDetailEntry(Sale("1", 1m), null, null, null, false, out throttling, out key);
                // Adding 1 to the last position of entry 1 sets the limit where, per the test
                // name, the entry ends, so Rewrite has no byte to spare and must still keep the
                // entry.
                fc.MaxFileSize = StaticAndDynamicHeaderSize + (int)fc.GetDetail(1).LastPosition + 1;
                fc.Rewrite();
            }
            using (var fc = OpenV7(PathOf("keys.xml"), PathOf("reg.dat")))
            {
                Assert.Equal(HealthCode.Healthy, fc.ReadFromFile(null));
                Assert.Equal("1", fc.GetDetail(1).GetDecryptedParametersCloned(fc.GetDecryption("R1", 0, 1))["TN"]);
            }
        }

        [Fact]
        public void DetailV5_KeyInfoBinaryDecryptsAndVerifyKeepsLengthAndSignature()
        {
            TimeSpan throttling;
            byte[] key;
            // 40 distinct bytes make any truncation or reordering in the round trip visible.
            var packed = Enumerable.Range(1, 40).Select(i => (byte)i).ToArray();
            using (var fc = new FileContainerV6())
            {
                Prepare(fc);
                // A key-info entry carries its data as the binary; Last takes the highest sequence
                // number returned for this add.
                var sq = fc.AddDetailEntry(new Dictionary<string, object> { { "^ET", ContainerDetailTypeConstants.KeyInfoDetail } },
                    null, null, packed, false, out throttling, out key).Last();
                Assert.Equal(packed, fc.GetDetail(sq).GetDecryptedBinary(fc.GetDecryption("R1", 0, sq)));
            }

            var detail = new ContainerDetailV5();
            detail.AddParameter("^ET", 1, null);
            detail.AddParameter("^RT", DateTimeOffset.Now, null);
            detail.AddParameter("D", "2026-12-11", null);
            // Sealing with no engine still produces a signature.
            detail.Seal((EncryptionEngine)null);
            Assert.NotNull(detail.HashSignatureString);
            Assert.True(detail.Verify()); // takes the old text date as a number
            // SerializedLength is computed without writing and must equal the bytes Serialize
            // actually writes.
            var length = detail.SerializedLength;
            var ms = new MemoryStream();
            detail.Serialize(ms);
            Assert.Equal(ms.Length, length);
            // Deserializing the written bytes without an engine yields the same signature as the
            // sealed original.
            Assert.Equal(ContainerDetailV5.Deserialize(new MemoryStream(ms.ToArray()), null).HashSignatureString, detail.HashSignatureString);
        }

        [Fact]
        public void LegacyHeaders_FollowTheirChanges()
        {
            var dyn = new DynamicFileHeaderV3 { FiscalNumberGenerationHistory = new Dictionary<int, BitArrayEx>() };
            var signature = dyn.HashSignatureString;
            // Replacing the dictionary must change the signature, so the signature follows the
            // current property value.
            dyn.FiscalNumberGenerationHistory = new Dictionary<int, BitArrayEx> { { 1, new BitArrayEx() } };
            Assert.NotEqual(signature, dyn.HashSignatureString);

            // Creates a new company certificate for the given common name, valid from a day ago
            // for a year, and keeps only its raw bytes.
            Func<string, byte[]> certificate = cn => CertificateManager.CreateCompanyCertificate(null, cn, "MELTARO", DateTime.UtcNow.AddDays(-1),
                DateTime.UtcNow.AddYears(1), null, false, CertificateManager.SupportedKeyLength.OneThousand, null).RawData;
            var second = certificate("Company B");
            var stat = new StaticFileHeaderV5 { CompanyPublicCertificate = certificate("Company A") };
            Assert.NotNull(stat.CompanyPublic);
            stat.CompanyPublicCertificate = second;
            // CompanyPublic must follow the current certificate: after the swap its modulus equals
            // that of the second certificate's public key.
            Assert.Equal(((RSACryptoServiceProvider)new X509Certificate2(second).PublicKey.Key).ExportParameters(false).Modulus,
                stat.CompanyPublic.ExportParameters(false).Modulus);
        }

        [Fact]
        public void DamagedMirrorIsRenamedAndHealthyOneUsed_UnknownVersionIsAMismatch()
        {
            TimeSpan throttling;
            byte[] key;
            using (var fc = OpenV7(PathOf("keys.xml"), PathOf("a.dat"), PathOf("b.dat")))
            {
                Assert.Equal(HealthCode.Healthy, fc.ReadFromFile(Init));
                fc.AddDetailEntry(Sale("1", 1m), null, null, null, false, out throttling, out key);
            }
            foreach (var f in new[] { "a.dat", "b.dat" })
                File.SetAttributes(PathOf(f), FileAttributes.Normal);
            var bytes = File.ReadAllBytes(PathOf("b.dat"));
            // One flipped byte past the headers damages only b.dat.
            bytes[StaticAndDynamicHeaderSize + 20] ^= 0xFF;
            File.WriteAllBytes(PathOf("b.dat"), bytes);

            using (var fc = OpenV7(PathOf("keys.xml"), PathOf("b.dat")))
                Assert.NotEqual(HealthCode.Healthy, fc.ReadFromFile(null));
            using (var fc = OpenV7(PathOf("keys.xml"), PathOf("a.dat"), PathOf("b.dat")))
            {
                // With a.dat intact the pair reads as Healthy, and the entry added before the
                // damage is still there.
                Assert.Equal(HealthCode.Healthy, fc.ReadFromFile(null));
                Assert.Equal(1u, fc.DynamicProperties.LastAddedSequenceNumber);
            }
            Assert.True(File.Exists(PathOf("b.dat.bak")));

            // Byte 1 holds 9, a version none of these containers writes, so reading reports
            // VersionMismatch.
            File.WriteAllBytes(PathOf("c.dat"), new byte[] { 0, 9, 1, 2, 3 });
            using (var fc = OpenV7(PathOf("keys.xml"), PathOf("c.dat")))
                Assert.Equal(HealthCode.VersionMismatch, fc.ReadFromFile(null));
        }

        [Fact]
        public void CommunicationCertificateIsSignedByTheMasterAndValidNow()
        {
            using (var fc = new FileContainerV7())
            {
                // The certificate is created in the current user's personal store and removed
                // right away so the test leaves nothing behind there.
                var cert = fc.CreateCommunicationCertificate(Init, StoreName.My, StoreLocation.CurrentUser);
                var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);
                store.Remove(cert);
                store.Close();

                // The subject carries the register number "R1" from Init.
                Assert.Equal("O=DALDEVEX, CN=R1", cert.Subject);
                Assert.Contains("CN=DALDEVEX Stand-in Master", cert.Issuer);
                Assert.True(cert.HasPrivateKey);
                // The certificate must stay valid for more than nine years from now.
                Assert.True(cert.NotAfter > DateTime.Now.AddYears(9));
            }
        }
    }
#pragma warning restore CS0618
}
