/*
 * Covers the V7 container detail and its keys. A detail gets parameters, is sealed with AES-CCM
 * under a data key that PeriodKeys derives for its sequence number, with an IV from that same
 * number, and is then serialized, read back and decrypted. The key tests check the HMAC chain
 * between data keys and a key file round trip, and the last test checks duplicate lookups. Seal
 * fixes the detail, so parameters must be added before it.
 */
using System;
using System.IO;
using System.Text;
using MELTARO.DALDEVEX.Common.Crypto;
using MELTARO.DALDEVEX.FileLayer;
using MELTARO.DALDEVEX.FileLayer.V7;
using Universal.Crypto;
using Xunit;
using SequenceNumberIV = MELTARO.DALDEVEX.FileLayer.SequenceNumberIV;

namespace DALDEVEX.Tests.FileLayer
{
    public class DetailAndKeyTests
    {
        const string Rn = "12345678901";
        /// <summary>
        /// Every key in these tests is filed under this one period.
        /// </summary>
        const uint Period = 202612;

        /// <summary>
        /// One random key for the register, starting at firstSq; data keys for later sequence
        /// numbers are derived from it.
        /// </summary>
        static PeriodKeys NewKeys(uint firstSq)
        {
            var keys = new PeriodKeys();
            keys.AddKey(Period, PeriodKeys.GenerateRandomKey(Rn, EncryptionStandardV4.Ccm1, firstSq));
            return keys;
        }

        /// <summary>
        /// The ^ET, ^SQ and ^RT entries become entry type, sequence number and receipt time; CI, TN
        /// and FN are optional so duplicate checks can leave them out.
        /// </summary>
        static ContainerDetailV7 Transaction(int sq, string ci, string tn, string fn)
        {
            var d = new ContainerDetailV7();
            d.AddParameter("^ET", 1, null);
            d.AddParameter("^SQ", sq, null);
            d.AddParameter("^RT", new DateTimeOffset(2026, 12, 11, 10, 0, 0, TimeSpan.Zero), null);
            d.AddParameter("T", 12.50m, null);
            if (ci != null) d.AddParameter("CI", ci, null);
            if (tn != null) d.AddParameter("TN", tn, null);
            if (fn != null) d.AddParameter("FN", fn, null);
            return d;
        }

        [Fact]
        public void DetailV7_SealedEncryptedAndDecryptedWithPeriodKeys()
        {
            var keys = NewKeys(0);
            const int sq = 5;
            var dataKey = keys.GetKeyDetails(Rn, Period, sq);
            // A data key is 32 bytes.
            Assert.Equal(32, dataKey.Length);

            var detail = Transaction(sq, "K1", "42", "FN-1");
            // Both the IV and the key depend on sq, so decryption must use the same sequence
            // number.
            detail.Seal(new EncryptionEngineV7 { IVGenerator = new SequenceNumberIV(new Sha256Hasher(), sq), Encrypter = new SymmetricAesCcmCrypter(dataKey, 64) });
            Assert.True(detail.IsSealed);
            // A sealed detail rejects further parameters.
            Assert.Throws<InvalidOperationException>(() => detail.AddParameter("X", 1, null));

            var ms = new MemoryStream();
            detail.Serialize(ms);
            Assert.Equal(ms.Length, detail.SerializedLength);
            // The total does not show up as plain text in the output, so T is stored encrypted.
            Assert.DoesNotContain("12.5", Encoding.UTF8.GetString(ms.ToArray()));

            ms.Position = 0;
            // When the expected sequence number differs, Deserialize gives null and moves the
            // stream back to where it started.
            Assert.Null(ContainerDetailV7.Deserialize(ms, sq + 1, true)); // another SQ expected
            Assert.Equal(0, ms.Position);
            var read = ContainerDetailV7.Deserialize(ms, sq, true);
            // SerializedLength counts the length prefix, so it matches the whole stream.
            Assert.Equal(ms.Length, read.SerializedLength); // length prefix included
            Assert.Equal(sq, read.SequenceNumber);
            Assert.Equal(1, read.EntryType);
            Assert.Equal(detail.HashSignatureString, read.HashSignatureString);

            var decryption = new DecryptionEngineV7 { IVGenerator = new SequenceNumberIV(new Sha256Hasher(), sq), Decrypter = new SymmetricAesCcmCrypter(keys.GetKeyDetails(Rn, Period, sq), 64) };
            var plain = read.GetDecryptedParametersCloned(decryption);
            Assert.Equal(12.50m, Convert.ToDecimal(plain["T"]));
            Assert.Equal("42", plain["TN"].ToString());
            Assert.Equal("FN-1", plain["FN"].ToString());
            Assert.Equal(12.50m, read.Total);

            // the key of another SQ does not open it
            var wrong = new DecryptionEngineV7 { IVGenerator = new SequenceNumberIV(new Sha256Hasher(), sq), Decrypter = new SymmetricAesCcmCrypter(keys.GetKeyDetails(Rn, Period, sq + 1), 64) };
            // A fresh copy is read so the earlier decryption has no effect on this attempt.
            var again = ContainerDetailV7.Deserialize(new MemoryStream(ms.ToArray()), sq, true);
            Assert.ThrowsAny<Exception>(() => again.GetDecryptedParametersCloned(wrong));
        }

        [Fact]
        public void PeriodKeys_KeyChainAndKeyFileRoundTrip()
        {
            // The chain starts at sequence number 10.
            var key = PeriodKeys.GenerateRandomKey(Rn, EncryptionStandardV4.Ccm1, 10);
            var keys = new PeriodKeys();
            keys.AddKey(Period, key);

            // data key (n+1) = HMAC-SHA256(period modifier, data key (n))
            var k11 = keys.GetKeyDetails(Rn, Period, 11);
            var k13 = keys.GetKeyDetails(Rn, Period, 13);
            var hmac = new HmacSha256Hasher(key.PeriodModifier);
            // Two HMAC steps lead from the key for 11 to the key for 13.
            Assert.Equal(hmac.ComputeHash(hmac.ComputeHash(k11)), k13);
            // An unknown register number or period gives null rather than a key.
            Assert.Null(keys.GetKeyDetails("99999999999", Period, 11));
            Assert.Null(keys.GetKeyDetails(Rn, Period + 1, 11));

            var file = new MemoryStream();
            keys.Serialize(file);
            file.Position = 0;
            var loaded = new PeriodKeys();
            loaded.Deserialize(file);
            Assert.Equal(k13, loaded.GetKeyDetails(Rn, Period, 13));
            Assert.Equal(k11, loaded.GetKeyDetails(Rn, 0, 11)); // period 0: the first period that knows the SQ

            // Clear removes all periods, so no key can be found afterwards.
            loaded.Clear();
            Assert.Null(loaded.GetKeyDetails(Rn, Period, 13));
        }

        [Fact]
        public void DuplicateChecker_FindsTransactionsAndAttachments()
        {
            var checker = new DuplicateChecker<ContainerDetailV7>();
            checker.AddTransaction(Transaction(1, "K1", "42", "FN-1"));
            checker.AddTransaction(Transaction(2, "K2", null, "FN-2"));

            // A transaction is found either by CI and TN together or by FN alone.
            Assert.Equal(1u, checker.CheckTransaction("K1", "42", null).SequenceNumber);
            Assert.Equal(2u, checker.CheckTransaction(null, null, "FN-2").SequenceNumber);
            // Nothing matches when CI is known but TN and FN both differ.
            Assert.Null(checker.CheckTransaction("K1", "43", "FN-3"));
            // a stored transaction without TN is no duplicate of one with TN
            Assert.Null(checker.CheckTransaction("K2", "7", null));

            var att = new ContainerDetailV7();
            // Entry type 3 is filed as an attachment, which is found by FN together with AT.
            att.AddParameter("^ET", 3, null);
            att.AddParameter("^SQ", 3, null);
            att.AddParameter("FN", "FN-1", null);
            att.AddParameter("AT", 2, null);
            checker.AddAttachment(att);
            Assert.Equal(3u, checker.CheckAttachment("FN-1", 2).SequenceNumber);
            Assert.Null(checker.CheckAttachment("FN-1", 5));
            Assert.Null(checker.CheckAttachment("FN-9", 2));
        }
    }
}
