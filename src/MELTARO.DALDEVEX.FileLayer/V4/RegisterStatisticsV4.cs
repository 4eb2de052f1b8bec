/*
 * Keeps a register's running totals, a decimal grand total and three transaction counters, as a
 * SignedBase object whose hash input and stream form both follow one field order. Setters
 * invalidate the signature, while the constructors and Deserialize fill the fields directly.
 * Serialize writes two magic bytes followed by the four values, and Deserialize checks those bytes
 * before reading the values back in the same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using Universal.Common.Serialization;

namespace MELTARO.DALDEVEX.FileLayer.V4
{
    [Obsolete]
    public class RegisterStatisticsV4 : Universal.Crypto.SignedBase
    {
        #region privat members
        /// <summary>
        /// Grand total
        /// </summary>
        private decimal _grandTotal;

        /// <summary>
        ///     Total number of transactions
        /// </summary>
        private int _grandTotalTransactions;

        /// <summary>
        ///     Total number of cloud transactions
        /// </summary>
        private int _cloudTotalTransactions;

        /// <summary>
        ///     Total number of local transactions
        /// </summary>
        private int _localTotalTransactions; 
        #endregion

        #region constructors

        public RegisterStatisticsV4()
        {
            //empty
        }

        /// <summary>
        /// Takes the four totals from a V3 statistics object unchanged.
        /// </summary>
        public RegisterStatisticsV4(MELTARO.DALDEVEX.FileLayer.V3.RegisterStatisticsV3 registerStatistics)
        {
            _grandTotal = registerStatistics.GrandTotal;
            _grandTotalTransactions = registerStatistics.GrandTotalTransactions;
            _cloudTotalTransactions = registerStatistics.CloudTotalTransactions;
            _localTotalTransactions = registerStatistics.LocalTotalTransactions;
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="registerStatistics">Statistics to copy</param>
        public RegisterStatisticsV4(RegisterStatisticsV4 registerStatistics)
        {
            // Copies only the four totals; whatever the SignedBase part holds is not copied here.
            _grandTotal = registerStatistics._grandTotal;
            _grandTotalTransactions = registerStatistics._grandTotalTransactions;
            _cloudTotalTransactions = registerStatistics._cloudTotalTransactions;
            _localTotalTransactions = registerStatistics._localTotalTransactions;
        }
        #endregion

        #region R/W-Properties

        /// <summary>
        /// Grand total
        /// </summary>
        public decimal GrandTotal
        {
            get { return _grandTotal; }
            // Every setter stores the value and then calls InvalidateSignature. Nothing here keeps
            // GrandTotalTransactions equal to the sum of the cloud and local counts; each is set
            // on its own.
            set { _grandTotal = value; InvalidateSignature(); }
        }

        /// <summary>
        /// Number of local transactions
        /// </summary>
        public int LocalTotalTransactions
        {
            get { return _localTotalTransactions; }
            set { _localTotalTransactions = value; InvalidateSignature(); }
        }

        /// <summary>
        /// Number of cloud transactions
        /// </summary>
        public int CloudTotalTransactions
        {
            get { return _cloudTotalTransactions; }
            set { _cloudTotalTransactions = value; InvalidateSignature(); }
        }

        /// <summary>
        /// Total number of transactions
        /// </summary>
        public int GrandTotalTransactions
        {
            get { return _grandTotalTransactions; }
            set { _grandTotalTransactions = value; InvalidateSignature(); }
        }
        #endregion


        #region signature overhead

        /// <summary>
        /// Hash input is the grand total followed by the grand, cloud and local transaction counts,
        /// each count widened to decimal, so every part goes through the decimal ByteConvert
        /// overload. The counts are read through getters that return the fields unchanged.
        /// Reordering the parts or changing a conversion alters the hashed bytes.
        /// </summary>
        protected override byte[] HashData
        {
            get
            {
                List<byte> b = new List<byte>();

                b.AddRange(Universal.Common.Serialization.Utils.ByteConvert(_grandTotal));

                b.AddRange(Universal.Common.Serialization.Utils.ByteConvert((decimal)GrandTotalTransactions));

                b.AddRange(Universal.Common.Serialization.Utils.ByteConvert((decimal)CloudTotalTransactions));

                b.AddRange(Universal.Common.Serialization.Utils.ByteConvert((decimal)LocalTotalTransactions));
                return b.ToArray();
            }
        }
        #endregion


        #region  Serialization-Deserialization
        public void Serialize(System.IO.Stream stream)
        {
            stream.WriteByte(MagicBytes.RegisterStatisticsV41);
            stream.WriteByte(MagicBytes.RegisterStatisticsV42);
            // Uses WriteDecimal and WriteInteger, while Deserialize reads with Read<decimal> and
            // Read<int>. The two sides must stay paired type by type and in this order.
            Universal.Common.Serialization.Utils.WriteDecimal(stream, _grandTotal);
            Universal.Common.Serialization.Utils.WriteInteger(stream, _grandTotalTransactions);
            Universal.Common.Serialization.Utils.WriteInteger(stream, _cloudTotalTransactions);
            Universal.Common.Serialization.Utils.WriteInteger(stream, _localTotalTransactions);
        }

        public static RegisterStatisticsV4 Deserialize(System.IO.Stream stream)
        {
            // End of stream gives -1 and yields #0 or #2; a wrong value yields #1 or #3.
            int b = stream.ReadByte();
            if (b < 0)
                throw new System.InvalidOperationException("Magic Bytes expected #0");
            if (b != MagicBytes.RegisterStatisticsV41)
                throw new System.InvalidOperationException("Magic Bytes expected #1");

            b = stream.ReadByte();
            if (b < 0)
                throw new System.InvalidOperationException("Magic Bytes expected #2");
            if (b != MagicBytes.RegisterStatisticsV42)
                throw new System.InvalidOperationException("Magic Bytes expected #3");

            // Reads run top to bottom as written, matching the write order, and set the fields
            // without calling InvalidateSignature.
            RegisterStatisticsV4 registerStatistics = new RegisterStatisticsV4()
            {
                _grandTotal = Universal.Common.Serialization.Utils.Read<decimal>(stream),
                _grandTotalTransactions = Universal.Common.Serialization.Utils.Read<int>(stream),
                _cloudTotalTransactions = Universal.Common.Serialization.Utils.Read<int>(stream),
                _localTotalTransactions = Universal.Common.Serialization.Utils.Read<int>(stream),
            };
            return registerStatistics;
        }
        #endregion
    }
}
