/*
 * Holds register counters as a signable object: a decimal grand total and integer counts of all,
 * cloud and local transactions. Setters call InvalidateSignature after each change, and HashData
 * turns the counters into a byte sequence for the signing base class. Serialize and Deserialize
 * store the counters in binary behind two marker bytes in one fixed order. Constructors copy an
 * existing V6 object or convert a V3, V4 or V5 object by reading the same four values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using Universal.Common;
using Universal.Common.Serialization;
using Universal.Crypto;

namespace MELTARO.DALDEVEX.FileLayer.V6 {
    [Obsolete]
    public class RegisterStatisticsV6 : SignedBase
    {
        private decimal _grandTotal;
        private int _grandTotalTransactions;
        private int _cloudTotalTransactions;
        private int _localTotalTransactions;
        
        public RegisterStatisticsV6() { }
        /// <summary>
        /// The copy constructor assigns the fields directly, so InvalidateSignature is not invoked
        /// on the new instance.
        /// </summary>
        public RegisterStatisticsV6(RegisterStatisticsV6 registerStatistics) {
            if (registerStatistics == null) {
                throw new ArgumentNullException("registerStatistics");
            }

            _grandTotal = registerStatistics._grandTotal;
            _grandTotalTransactions = registerStatistics._grandTotalTransactions;
            _cloudTotalTransactions = registerStatistics._cloudTotalTransactions;
            _localTotalTransactions = registerStatistics._localTotalTransactions;
        }

        /// <summary>
        /// The V3, V5 and V4 sources all expose the same four counters, which map one-to-one onto
        /// the fields.
        /// </summary>
        public RegisterStatisticsV6(MELTARO.DALDEVEX.FileLayer.V3.RegisterStatisticsV3 registerStatistics) {
            if (registerStatistics == null) {
                throw new ArgumentNullException("registerStatistics");
            }

            _grandTotal = registerStatistics.GrandTotal;
            _grandTotalTransactions = registerStatistics.GrandTotalTransactions;
            _cloudTotalTransactions = registerStatistics.CloudTotalTransactions;
            _localTotalTransactions = registerStatistics.LocalTotalTransactions;
        }

      
        public RegisterStatisticsV6(MELTARO.DALDEVEX.FileLayer.V5.RegisterStatisticsV5 registerStatistics) {
            if (registerStatistics == null) {
                throw new ArgumentNullException("registerStatistics");
            }

            _grandTotal = registerStatistics.GrandTotal;
            _grandTotalTransactions = registerStatistics.GrandTotalTransactions;
            _cloudTotalTransactions = registerStatistics.CloudTotalTransactions;
            _localTotalTransactions = registerStatistics.LocalTotalTransactions;
        }

        public RegisterStatisticsV6(MELTARO.DALDEVEX.FileLayer.V4.RegisterStatisticsV4 registerStatistics) {
            if (registerStatistics == null) {
                throw new ArgumentNullException("registerStatistics");
            }

            _grandTotal = registerStatistics.GrandTotal;
            _grandTotalTransactions = registerStatistics.GrandTotalTransactions;
            _cloudTotalTransactions = registerStatistics.CloudTotalTransactions;
            _localTotalTransactions = registerStatistics.LocalTotalTransactions;
        }

        /// <summary>
        /// Like the three count setters below, this stores the value and then calls
        /// InvalidateSignature.
        /// </summary>
        public decimal GrandTotal {
            get { return _grandTotal; }
            set { _grandTotal = value; InvalidateSignature(); }
        }

        /// <summary>
        /// Gets or sets the local total transactions.
        /// </summary>
        public int LocalTotalTransactions {
            get { return _localTotalTransactions; }
            set { _localTotalTransactions = value; InvalidateSignature(); }
        }

        /// <summary>
        /// Gets or sets the cloud total transactions.
        /// </summary>
        public int CloudTotalTransactions {
            get { return _cloudTotalTransactions; }
            set { _cloudTotalTransactions = value; InvalidateSignature(); }
        }

        public int GrandTotalTransactions {
            get { return _grandTotalTransactions; }
            set { _grandTotalTransactions = value; InvalidateSignature(); }
        }

        /// <summary>
        /// Bytes for the base class's hashing, in the order grand total, then the grand, cloud and
        /// local transaction counts. The three int counts are widened to decimal so all four parts
        /// go through the same decimal conversion. The counts are read through their properties,
        /// which return the same fields.
        /// </summary>
        protected override byte[] HashData {
            get {
                var fields = new List<byte>();
                
                fields.AddRange(Universal.Common.Serialization.Utils.ByteConvert(_grandTotal));
                fields.AddRange(Universal.Common.Serialization.Utils.ByteConvert((decimal)GrandTotalTransactions));
                fields.AddRange(Universal.Common.Serialization.Utils.ByteConvert((decimal)CloudTotalTransactions));
                fields.AddRange(Universal.Common.Serialization.Utils.ByteConvert((decimal)LocalTotalTransactions));
                return fields.ToArray();
            }
        }

        #region Serializer
        /// <summary>
        /// Writes the marker bytes, then the decimal total and three ints. Deserialize reads them
        /// back with Read&lt;decimal&gt; and Read&lt;int&gt; in this order, so both sides must
        /// change together.
        /// </summary>
        public void Serialize(Stream stream) {
            if (stream == null) {
                throw new ArgumentNullException("stream");
            }

            stream.WriteByte(MagicBytes.RegisterStatisticsV41);
            stream.WriteByte(MagicBytes.RegisterStatisticsV42);

            stream.WriteDecimal(_grandTotal);
            stream.WriteInteger(_grandTotalTransactions);
            stream.WriteInteger(_cloudTotalTransactions);
            stream.WriteInteger(_localTotalTransactions);
        }

        public static RegisterStatisticsV6 Deserialize(Stream stream) {
            if (stream == null) {
                throw new ArgumentNullException("stream");
            }

            // End of stream (negative ReadByte) and a mismatching marker are told apart by
            // messages #0/#2 and #1/#3; either one aborts before any counter is read.
            var magic = stream.ReadByte();
            if (magic < 0) {
                throw new InvalidOperationException("Magic Bytes expected #0");
            }
            if (magic != MagicBytes.RegisterStatisticsV41) {
                throw new InvalidOperationException("Magic Bytes expected #1");
            }

            magic = stream.ReadByte();
            if (magic < 0) {
                throw new InvalidOperationException("Magic Bytes expected #2");
            }
            if (magic != MagicBytes.RegisterStatisticsV42) {
                throw new InvalidOperationException("Magic Bytes expected #3");
            }

            // Assigns the fields directly in serialized order, bypassing the setters and their
            // InvalidateSignature calls.
            var rvalue = new RegisterStatisticsV6 {
                _grandTotal = stream.Read<decimal>(),
                _grandTotalTransactions = stream.Read<int>(),
                _cloudTotalTransactions = stream.Read<int>(),
                _localTotalTransactions = stream.Read<int>()
            };
            return rvalue;
        }
        #endregion
    }
}
