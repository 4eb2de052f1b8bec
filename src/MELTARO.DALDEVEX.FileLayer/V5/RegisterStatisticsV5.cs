/*
 * Holds a register's running grand total and three transaction counters, with conversions from the
 * V3 and V4 forms and a copy constructor. Each setter calls InvalidateSignature after storing its
 * value, while the constructors and Deserialize assign fields directly. HashData and Serialize
 * both emit the total, then the grand, cloud and local transaction counts. Deserialize checks two
 * marker bytes and then reads the values back in that same order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Universal.Common.Serialization;
using MELTARO.DALDEVEX.FileLayer.V4;
using MELTARO.DALDEVEX.FileLayer.V3;
using Universal.Crypto;

namespace MELTARO.DALDEVEX.FileLayer.V5
{
    [Obsolete]
    public class RegisterStatisticsV5 : SignedBase
    {
        private decimal _grandTotal = default(decimal);
        private int _grandTotalTransactions;
        private int _cloudTotalTransactions;
        private int _localTotalTransactions;

        public RegisterStatisticsV5() { }

        /// <summary>
        /// Copies the four values from a V3 statistics object; the V4 constructor below does the
        /// same, and neither one calls InvalidateSignature.
        /// </summary>
        public RegisterStatisticsV5(RegisterStatisticsV3 registerStatistics)
        {
            this._grandTotal = registerStatistics.GrandTotal;
            this._grandTotalTransactions = registerStatistics.GrandTotalTransactions;
            this._cloudTotalTransactions = registerStatistics.CloudTotalTransactions;
            this._localTotalTransactions = registerStatistics.LocalTotalTransactions;
        }

        public RegisterStatisticsV5(RegisterStatisticsV5 registerStatistics)
        {
            this._grandTotal = registerStatistics._grandTotal;
            this._grandTotalTransactions = registerStatistics._grandTotalTransactions;
            this._cloudTotalTransactions = registerStatistics._cloudTotalTransactions;
            this._localTotalTransactions = registerStatistics._localTotalTransactions;
        }

        public RegisterStatisticsV5(RegisterStatisticsV4 registerStatistics)
        {
            this._grandTotal = registerStatistics.GrandTotal;
            this._grandTotalTransactions = registerStatistics.GrandTotalTransactions;
            this._cloudTotalTransactions = registerStatistics.CloudTotalTransactions;
            this._localTotalTransactions = registerStatistics.LocalTotalTransactions;
        }

        public decimal GrandTotal
        {
            get { return _grandTotal; }
            set { _grandTotal = value; InvalidateSignature(); }
        }

        public int LocalTotalTransactions
        {
            get { return _localTotalTransactions; }
            set { _localTotalTransactions = value; InvalidateSignature();}
        }

        public int CloudTotalTransactions
        {
            get { return _cloudTotalTransactions; }
            set { _cloudTotalTransactions = value; InvalidateSignature(); }
        }

        public int GrandTotalTransactions
        {
            get { return _grandTotalTransactions; }
            set { _grandTotalTransactions = value; InvalidateSignature(); }
        }

        /// <summary>
        /// Every value, including the three counts, is widened to decimal? before conversion, so
        /// each count is converted the same way as the total. The order total, grand, cloud, local
        /// fixes the produced bytes.
        /// </summary>
        protected override byte[] HashData
        {
            get
            {
                List<byte> data = new List<byte>();
                data.AddRange(Utils.ByteConvert((decimal?)_grandTotal));
                data.AddRange(Utils.ByteConvert((decimal?)GrandTotalTransactions));
                data.AddRange(Utils.ByteConvert((decimal?)CloudTotalTransactions));
                data.AddRange(Utils.ByteConvert((decimal?)LocalTotalTransactions));
                return data.ToArray();
            }
        }

        /// <summary>
        /// The writer uses WriteDecimal and WriteInteger, while Deserialize reads with
        /// Utils.Read&lt;decimal&gt; and Utils.Read&lt;int&gt;. The two sides must keep agreeing on
        /// both format and order.
        /// </summary>
        public void Serialize(Stream stream)
        {
            stream.WriteByte(MagicBytes.RegisterStatisticsV41);
            stream.WriteByte(MagicBytes.RegisterStatisticsV42);
            Utils.WriteDecimal(stream, _grandTotal);
            Utils.WriteInteger(stream, _grandTotalTransactions);
            Utils.WriteInteger(stream, _cloudTotalTransactions);
            Utils.WriteInteger(stream, _localTotalTransactions);
        }

        public static RegisterStatisticsV5 Deserialize(Stream stream)
        {
            // End of stream (-1) and a wrong marker byte throw with different messages, so the
            // kind of failure shows in the message.
            Int32 tmp = stream.ReadByte();
            if (tmp < 0)
                throw new InvalidOperationException("Magic Bytes expected #0");
            if (tmp != MagicBytes.RegisterStatisticsV41)
                throw new InvalidOperationException("Magic Bytes expected #1");
            tmp = stream.ReadByte();
            if (tmp < 0)
                throw new InvalidOperationException("Magic Bytes expected #2");
            if (tmp != MagicBytes.RegisterStatisticsV42)
                throw new InvalidOperationException("Magic Bytes expected #3");
            RegisterStatisticsV5 rv = new RegisterStatisticsV5
            {
                _grandTotal = Utils.Read<decimal>(stream),
                _grandTotalTransactions = Utils.Read<int>(stream),
                _cloudTotalTransactions = Utils.Read<int>(stream),
                _localTotalTransactions = Utils.Read<int>(stream)
            };
            return rv;
        }
    }
}
