/*
 * Holds the mutable header of a register file: a last write time, cloud contact data, sequence
 * counters, a first position, nested environment and statistics objects, and a dictionary of
 * BitArrayEx values keyed by int. Every setter and counter method changes state and then calls
 * InvalidateSignature, while GetHashPart hands the ten hashed fields to the SignedBase machinery
 * one part at a time. Serialize writes two magic bytes, the file hash signature, the scalars, the
 * environment, the statistics and the dictionary in that order, and Deserialize reads them back in
 * exactly the same sequence. Deserialize assigns fields directly, so it bypasses the setters and
 * their InvalidateSignature calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Universal.Common.Collections;
using Universal.Common.Serialization;
using Universal.Crypto;

namespace MELTARO.DALDEVEX.FileLayer.V3
{
    /// <summary>
    /// Main Data Type for Register/Dynamic File Header in File Format Version 3
    /// </summary>
    [Obsolete]
    public class DynamicFileHeaderV3 : SignedBase, IDynamicFilePropertiesV3
    {
        public const int MaxLength = 400000;
        #region Fields

        /// <summary>
        /// Not one of the hashed parts in GetHashPart, and its setter does not call
        /// InvalidateSignature; it is serialized right after the magic bytes.
        /// </summary>
        public string FileHashSignature
        {
            get; set;
        }
        private DateTimeOffset _registerLastWrite;
        private DateTimeOffset? _lastCloudContact;
        private TimeSpan? _currentCloudOffset;
        private int _lastAddedSequenceNumber;
        private int _lastValidatedSequenceNumber;
        private long _firstPosition;
        private int _firstHashingLeafEnd;
        private IDictionary<int, BitArrayEx> _fiscalNumberGenerationHistory;

        private RegisterEnvironmentV3 _environment = new RegisterEnvironmentV3();
        /// <summary>
        /// Starts with zero totals, so a new header reports GrandTotal 0 and no transactions until
        /// an Increase method runs.
        /// </summary>
        private RegisterStatisticsV3 _registerStatistics = new RegisterStatisticsV3
        {
            GrandTotal = 0.0M,
            GrandTotalTransactions = 0,
            LocalTotalTransactions = 0,
            CloudTotalTransactions = 0
        };
        #endregion //Fields

        #region constructor and initialization
        /// <summary>
        /// Both sequence numbers start at -1, meaning nothing added or validated yet: TotalEntries
        /// is then -1 + 1 = 0 and LocalEntries is -1 - (-1) = 0.
        /// </summary>
        public DynamicFileHeaderV3()
        {
            _lastAddedSequenceNumber = -1;
            _lastValidatedSequenceNumber = -1;
        }

        #endregion //constructor and initialization

        #region Property

        public DateTimeOffset RegisterLastWrite
        {
            get => _registerLastWrite;
            set
            {
                _registerLastWrite = value;
                InvalidateSignature();
            }
        }

        public TimeSpan? CurrentCloudOffset
        {
            get => _currentCloudOffset;
            set
            {
                _currentCloudOffset = value;
                InvalidateSignature();
            }
        }

        public DateTimeOffset? LastCloudContact
        {
            get => _lastCloudContact;
            set
            {
                _lastCloudContact = value;
                InvalidateSignature();
            }
        }

        public int LastAddedSequenceNumber
        {
            get => _lastAddedSequenceNumber;
            set
            {
                _lastAddedSequenceNumber = value;
                InvalidateSignature();
            }
        }

        public int LastValidatedSequenceNumber
        {
            get => _lastValidatedSequenceNumber;
            set
            {
                _lastValidatedSequenceNumber = value;
                InvalidateSignature();
            }
        }

        public int FirstHashingLeafEnd
        {
            get => _firstHashingLeafEnd;
            set
            {
                _firstHashingLeafEnd = value;
                InvalidateSignature();
            }
        }

        /// <summary>
        /// Entries added but not yet validated, e.g. last added 9 and last validated 6 give 3; the
        /// result goes negative if the validated number is above the added one.
        /// </summary>
        public int LocalEntries => _lastAddedSequenceNumber - _lastValidatedSequenceNumber;
        /// <summary>
        /// Sequence numbers are zero-based, so a last added number of 9 means 10 entries.
        /// </summary>
        public int TotalEntries => _lastAddedSequenceNumber + 1;

        public long FirstPosition
        {
            get => _firstPosition;
            set
            {
                _firstPosition = value;
                InvalidateSignature();
            }
        }

        /// <summary>
        /// Returns a fresh copy on each call, so edits to it never reach the header's statistics,
        /// which change only through the Increase and Decrease methods.
        /// </summary>
        public RegisterStatisticsV3 StatisticsCopy => new RegisterStatisticsV3(_registerStatistics);

        public decimal GrandTotal => _registerStatistics.GrandTotal;

        public RegisterEnvironmentV3 Environment
        {
            get => _environment;
            set
            {
                _environment = value;
                InvalidateSignature();
            }
        }

        public IDictionary<int, BitArrayEx> FiscalNumberGenerationHistory
        {
            get => _fiscalNumberGenerationHistory;
            set
            {
                _fiscalNumberGenerationHistory = value;
                InvalidateSignature();
            }
        }

        /// <summary>
        /// Forwards the interface member to the signature string inherited from SignedBase.
        /// </summary>
        string IDynamicFilePropertiesV3.HashSignatureString => base.HashSignatureString;
        #endregion //Property

        #region method

        /// <summary>
        /// Adds the amount whatever its sign and counts one transaction; e.g. a total of 10.50 plus
        /// 2.25 gives 12.75 and the transaction count rises by one.
        /// </summary>
        public void IncreaseGrandTotals(decimal value)
        {
            _registerStatistics.GrandTotal += value;
            _registerStatistics.GrandTotalTransactions += 1;

            InvalidateSignature();
        }

        public void IncreaseLocalTotals()
        {
            _registerStatistics.LocalTotalTransactions += 1;

            InvalidateSignature();
        }

        public void IncreaseCloudTotals()
        {
            _registerStatistics.CloudTotalTransactions += 1;

            InvalidateSignature();
        }

        /// <summary>
        /// Has no lower bound, so calling it when the local count is 0 leaves it at -1.
        /// </summary>
        public void DecreaseLocalTotals()
        {
            _registerStatistics.LocalTotalTransactions -= 1;

            InvalidateSignature();
        }
        #endregion //method



        #region Signature Handling

        /// <summary>
        /// Matches cases 0 through 9 in GetHashPart; any other index throws
        /// InvalidOperationException.
        /// </summary>
        protected override int? HashParts => 10;

        protected override IEnumerable<byte> GetHashPart(int i)
        {
            switch (i)
            {
                case 0:
                    // The non-nullable write time is cast to nullable so it goes through the same
                    // nullable ByteConvert as LastCloudContact.
                    return ((DateTimeOffset?)_registerLastWrite).ByteConvert();
                case 1:
                    return _lastCloudContact.ByteConvert();
                case 2:
                    return _currentCloudOffset.ByteConvert();
                case 3:
                    // The int and long counters are widened to decimal? before conversion, so all
                    // numeric parts use one byte encoding.
                    return ((decimal?) _lastAddedSequenceNumber).ByteConvert();
                case 4:
                    return ((decimal?) _lastValidatedSequenceNumber).ByteConvert();
                case 5:
                    return ((decimal?) _firstPosition).ByteConvert();
                case 6:
                    return ((decimal?) _firstHashingLeafEnd).ByteConvert();
                case 7:
                    // Nested objects contribute their signature strings rather than their raw
                    // fields.
                    return _environment.HashSignatureString.ByteConvert();
                case 8:
                    return _registerStatistics.HashSignatureString.ByteConvert();
                case 9:
                    // The dictionary is hashed in the same serialized form that Serialize writes,
                    // built in a temporary MemoryStream.
                    var ms = new MemoryStream();
                    ms.WriteDictionary(_fiscalNumberGenerationHistory);
                    return ms.ToArray();

                default:
                    throw new InvalidOperationException("not allowed");
            }
        }

        #endregion //Signature Handling

        #region Serialization

        public void Serialize(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));

            // MagicBytes
            stream.WriteByte(MagicBytes.DynamicFileHeaderV31);
            // The two magic bytes mark a header record; Deserialize rejects the stream unless both
            // match in this order.
            stream.WriteByte(MagicBytes.DynamicFileHeaderV32);

            // FileHashSignature
            stream.WriteClass(FileHashSignature);

            // writedata
            stream.WriteDateTimeOffset(_registerLastWrite);
            // The scalars follow in a fixed order that Deserialize mirrors field by field, so
            // moving or inserting one changes the file layout.
            stream.Write(_lastCloudContact);
            stream.Write(_currentCloudOffset);
            stream.WriteStruct(_lastAddedSequenceNumber);
            stream.WriteStruct(_lastValidatedSequenceNumber);
            stream.WriteStruct(_firstPosition);
            stream.WriteStruct(_firstHashingLeafEnd);

            // Environment
            _environment.Serialize(stream);
            // Statistics
            _registerStatistics.Serialize(stream);

            // Dictionary
            stream.WriteDictionary(_fiscalNumberGenerationHistory);
        }

        public static DynamicFileHeaderV3 Deserialize(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));

            // MagicBytes
            var c0 = stream.ReadByte();

            // ReadByte returns -1 at the end of the stream, so a negative value means the stream
            // ended before the header; the number in each message tells which of the four checks
            // failed.
            if (c0 < 0)
            {
                throw new InvalidOperationException("Magic Bytes expected #0");
            }
            if (c0 != MagicBytes.DynamicFileHeaderV31)
            {
                throw new InvalidOperationException("Magic Bytes expected #1");
            }
            var c1 = stream.ReadByte();
            if (c1 < 0)
            {
                throw new InvalidOperationException("Magic Bytes expected #2");
            }
            if (c1 != MagicBytes.DynamicFileHeaderV32)
            {
                throw new InvalidOperationException("Magic Bytes expected #3");
            }

            // The fields below are assigned directly, not through the setters, so loading values
            // does not call InvalidateSignature.
            var registerHeader = new DynamicFileHeaderV3();

            registerHeader.FileHashSignature = stream.ReadClass<string>();

            // readdata
            registerHeader._registerLastWrite = stream.Read<DateTimeOffset>();
            registerHeader._lastCloudContact = stream.Read<DateTimeOffset?>();
            registerHeader._currentCloudOffset = stream.Read<TimeSpan?>();
            registerHeader._lastAddedSequenceNumber = stream.Read<int>();
            registerHeader._lastValidatedSequenceNumber = stream.Read<int>();
            registerHeader._firstPosition = stream.Read<long>();
            registerHeader._firstHashingLeafEnd = stream.Read<int>();

            // Environment
            registerHeader._environment = RegisterEnvironmentV3.Deserialize(stream);
            // Statistics
            registerHeader._registerStatistics = RegisterStatisticsV3.Deserialize(stream);

            // Dictionary
            registerHeader._fiscalNumberGenerationHistory = stream.ReadDictionary<int, BitArrayEx>();

            // The stream is left positioned just after the last byte of the dictionary.
            return registerHeader;
        }
        #endregion //Serialization
    }
}
