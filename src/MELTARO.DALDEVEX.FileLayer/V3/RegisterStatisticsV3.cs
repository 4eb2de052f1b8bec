/*
 * Keeps four running register statistics, a decimal grand total and counts of all, cloud and local
 * transactions, as a SignedBase whose HashData covers all four. Each property setter calls
 * InvalidateSignature after changing its field. Serialize writes two magic bytes followed by the
 * total and the three counts, and Deserialize checks the same magic bytes before reading the
 * values back in the same order, setting the fields directly through an object initializer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Universal.Common.Serialization;
using Universal.Crypto;

namespace MELTARO.DALDEVEX.FileLayer.V3
{

    /// <summary>
    /// Data Type for Register Statistics In File Format Version 3
    /// </summary>
    public class RegisterStatisticsV3 : SignedBase
    {
        private decimal _grandTotal = 0; //the summary of all sales transactions after successful local or cloud validation of each single transaction

        private int _grandTotalTransactions = 0;
        private int _cloudTotalTransactions = 0;
        /// <summary>
        /// All counts start at zero, so a new instance reports no transactions.
        /// </summary>
        private int _localTotalTransactions = 0;

        public RegisterStatisticsV3()
        {
        }

        /// <summary>
        /// Copies all four values field by field, so the new instance shares no state with the
        /// source; a null argument throws NullReferenceException at the first field access.
        /// </summary>
        public RegisterStatisticsV3(RegisterStatisticsV3 registerStatistics)
        {
            _grandTotal = registerStatistics._grandTotal;
            _grandTotalTransactions = registerStatistics._grandTotalTransactions;
            _cloudTotalTransactions = registerStatistics._cloudTotalTransactions;
            _localTotalTransactions = registerStatistics._localTotalTransactions;
        }

        #region Properties

        /// <summary>
        /// the summary of all sales transactions after successful local or cloud validation of each single transaction
        /// </summary>
        public decimal GrandTotal
        {
            get => _grandTotal;
            set
            {
                _grandTotal = value;
                InvalidateSignature();
            }
        }

        public int LocalTotalTransactions
        {
            get => _localTotalTransactions;
            set
            {
                _localTotalTransactions = value;
                InvalidateSignature();
            }
        }

        public int CloudTotalTransactions
        {
            get => _cloudTotalTransactions;
            set
            {
                _cloudTotalTransactions = value;
                InvalidateSignature();
            }
        }

        public int GrandTotalTransactions
        {
            get => _grandTotalTransactions;
            set
            {
                _grandTotalTransactions = value;
                InvalidateSignature();
            }
        }
        #endregion

        #region Signature Handling
        /// <summary>
        /// Builds the hash input as four decimal? byte conversions in the order total, all, cloud,
        /// local, which is also the serialized order; the counts are read through their properties,
        /// which return the same fields.
        /// </summary>
        protected override byte[] HashData
        {
            get
            {
                var dataChunks = new List<byte>();
                dataChunks.AddRange(((decimal?)_grandTotal).ByteConvert());
                dataChunks.AddRange(((decimal?)GrandTotalTransactions).ByteConvert());
                dataChunks.AddRange(((decimal?)CloudTotalTransactions).ByteConvert());
                dataChunks.AddRange(((decimal?)LocalTotalTransactions).ByteConvert());

                return dataChunks.ToArray();
            }
        }
        #endregion

        #region Serialization

        /// <summary>
        /// No null check here, so a null stream fails at the first WriteByte.
        /// </summary>
        public void Serialize(Stream stream)
        {
            // MagicBytes
            stream.WriteByte(MagicBytes.RegisterStatisticsV31);
            stream.WriteByte(MagicBytes.RegisterStatisticsV32);

            // writedata
            stream.WriteDecimal(_grandTotal);
            stream.WriteInteger(_grandTotalTransactions);
            stream.WriteInteger(_cloudTotalTransactions);
            stream.WriteInteger(_localTotalTransactions);
        }

        public static RegisterStatisticsV3 Deserialize(Stream stream)
        {
            // MagicBytes
            var c0 = stream.ReadByte();

            // A negative byte means the stream ended; the number in the message identifies which
            // of the four magic byte checks failed.
            if (c0 < 0)
            {
                throw new InvalidOperationException($"Magic Bytes expected #0");
            }
            if (c0 != MagicBytes.RegisterStatisticsV31)
            {
                throw new InvalidOperationException($"Magic Bytes expected #1");
            }
            var c1 = stream.ReadByte();
            if (c1 < 0)
            {
                throw new InvalidOperationException($"Magic Bytes expected #2");
            }
            if (c1 != MagicBytes.RegisterStatisticsV32)
            {
                throw new InvalidOperationException($"Magic Bytes expected #3");
            }

            // The initializer runs its reads top to bottom, so the values come back in the order
            // Serialize wrote them; setting the fields directly skips the InvalidateSignature
            // calls in the setters.
            var registerStatistics = new RegisterStatisticsV3
            {
                _grandTotal = stream.Read<decimal>(),
                _grandTotalTransactions = stream.Read<int>(),
                _cloudTotalTransactions = stream.Read<int>(),
                _localTotalTransactions = stream.Read<int>(),
            };
            return registerStatistics;
        }
        #endregion //Serialization
    }
}
