using System;
using System.IO;
using System.Collections.Generic;
using Universal.Crypto;
using Universal.Common;
using Universal.Common.Serialization;
using Universal.Common.Collections;

namespace MELTARO.DALDEVEX.FileLayer.V5
{
	[Obsolete]
	public class DynamicFileHeaderV5 : SignedBase, IDynamicFilePropertiesV5
	{
		public const int MaxLength = 400000;

		#region Data members

		/// <summary>The timestamp of last write.</summary>
		/// <remarks>This is managed by the hash signature.</remarks>
		private DateTimeOffset _registerLastWrite;

		/// <summary>The timestamp when the last time the server was contacted the last time.</summary>
		private DateTimeOffset? _lastCloudContact;

		/// <summary>Current cloud offset that needs to be added to the local timestamp to obtain the cloud timestamp.</summary>
		/// <remarks>This is managed by the hash signature.</remarks>
		private TimeSpan? _currentCloudOffset;

		/// <summary>The current last sequence number.</summary>
		/// <remarks>Use of the public property LocalEntries and TotalEntries is preferred since it will do null-checks.</remarks>
		private uint? _lastAddedSequenceNumber;

		/// <summary>The current last validated sequence number.</summary>
		/// <remarks>Use of the public property LocalEntries and TotalEntries is preferred since it will do null-checks.</remarks>
		private uint? _lastValidatedSequenceNumber;
        
		/// <summary>The first position of a signature block.</summary>
		/// <remarks>This is managed by the hash signature.</remarks>
		private long _firstPosition;

		/// <summary>
		/// This is the unsigned form of the first hashing leaf end. Null means not set; V3
		/// migration maps negative values to null.
		/// </summary>
		private uint? _firstHashingLeafEndU;

		/// <summary>
		/// Dictionary of fiscal number generation history. Key using <see cref="MELTARO.DALDEVEX.FileLayer.V5.FiscalNumberSeriesTypeV5"/>.
		/// </summary>
		private IDictionary<uint, BitArrayEx> _fiscalNumberGenerationHistory;

		/// <summary>
		/// Dictionary containing initial key vectors.
		/// </summary>
		/// <value>
		/// Initial key vector of CTR encryption counter.
		/// </value>
		private IDictionary<uint, byte[]> _encryptionInformation;
		#endregion

		public string FileHashSignature { get; set; }

		#region SignatureBase members

		protected override int? HashParts
		{
			get
			{
				// This must equal the number of cases in GetHashPart (0 to 10). Higher indexes
				// throw.
				return 11; // Members that need to be covered by hash signature.
			}
		}

		/// <summary>
		/// The environment and statistics enter the hash only through their own signature strings,
		/// not their raw fields.
		/// </summary>
		protected override IEnumerable<byte> GetHashPart(int i)
		{
			switch (i)
			{
				case 0:
					// The non-nullable timestamp is converted as DateTimeOffset? so it shares the
					// encoding of part 1.
					return Utils.ByteConvert<DateTimeOffset?>(_registerLastWrite);
				case 1:
					return Utils.ByteConvert(_lastCloudContact);
				case 2:
					return Utils.ByteConvert(_currentCloudOffset);
				case 3:
					// Sequence numbers and positions all go through decimal?, so null and set
					// values use one encoding.
					return Utils.ByteConvert<decimal?>(_lastAddedSequenceNumber);
				case 4:
					return Utils.ByteConvert<decimal?>(_lastValidatedSequenceNumber);
				case 5:
					return Utils.ByteConvert<decimal?>(_firstPosition);
				case 6:
					return Utils.ByteConvert<decimal?>(_firstHashingLeafEndU);
				case 7:
					return Utils.ByteConvert(_environment.HashSignatureString);
				case 8:
					return Utils.ByteConvert(_registerStatistics.HashSignatureString);
				case 9:
					var historyStream = new MemoryStream(); // need to copy this since we cannot specify at what position of an array to start.
					Utils.WriteDictionary(historyStream, _fiscalNumberGenerationHistory);
					return historyStream.ToArray();
				case 10:
					var encryptionStream = new MemoryStream();
					Utils.WriteDictionary(encryptionStream, _encryptionInformation);
					return encryptionStream.ToArray();
				default:
					throw new InvalidOperationException("not allowed");
			}
		}

		#endregion

		#region Data information

		private RegisterEnvironmentV5 _environment = new RegisterEnvironmentV5();

		private RegisterStatisticsV5 _registerStatistics = new RegisterStatisticsV5() { GrandTotal = 0.0M, GrandTotalTransactions = 0, LocalTotalTransactions = 0, CloudTotalTransactions = 0 };

		#endregion

		#region Initialization and Copy Constructor

		/// <summary>
		/// The dictionaries stay null here. InitHeaders and Deserialize assign them.
		/// </summary>
		public DynamicFileHeaderV5()
		{
			_lastAddedSequenceNumber = null;
			_lastValidatedSequenceNumber = null;
		} // constructor.

		// Migration constructors.

		public DynamicFileHeaderV5(V3.DynamicFileHeaderV3 dv3)
		{
			// V3 uses negative sequence numbers and leaf ends for "none"; these become null below.
			// Encryption information always starts empty.
			if (dv3 == null)
				throw new ArgumentNullException("dv3");

			_fiscalNumberGenerationHistory = new Dictionary<uint, BitArrayEx>();
			if (dv3.FiscalNumberGenerationHistory != null)
			{
				// create new objects and make sure that the elements are not shared accross objects.
				foreach (var item in dv3.FiscalNumberGenerationHistory)
				{
					// A new BitArrayEx is built from the compact form, so the migrated history
					// shares no bit arrays with the V3 header.
					_fiscalNumberGenerationHistory[(uint)item.Key] = new BitArrayEx(item.Value.CompactRepresentation);
				}
			}
			_encryptionInformation = new Dictionary<uint, byte[]>();

			_registerLastWrite = dv3.RegisterLastWrite;
			_lastCloudContact = dv3.LastCloudContact;
			_currentCloudOffset = dv3.CurrentCloudOffset;
			_lastAddedSequenceNumber = dv3.LastAddedSequenceNumber >= 0 ? (uint?)dv3.LastAddedSequenceNumber : null;
			_lastValidatedSequenceNumber = dv3.LastValidatedSequenceNumber >= 0 ? (uint?)dv3.LastValidatedSequenceNumber : null;
			_firstPosition = dv3.FirstPosition;
			_firstHashingLeafEndU = dv3.FirstHashingLeafEnd >= 0 ? (uint?)dv3.FirstHashingLeafEnd : null;
			_environment = new RegisterEnvironmentV5(dv3.Environment);
			_registerStatistics = new RegisterStatisticsV5(dv3.StatisticsCopy);
			FileHashSignature = dv3.FileHashSignature;
		} // constructor.

		public DynamicFileHeaderV5(V4.DynamicFileHeaderV4 dv4)
		{
			if (dv4 == null)
				throw new ArgumentNullException("dv4");

			// Unlike the V3 path, only the dictionary is new here; the BitArrayEx and byte[]
			// values are the same objects as in the V4 header. A null V4 history leaves this field
			// null.
			if (dv4.FiscalNumberGenerationHistory != null) _fiscalNumberGenerationHistory = new Dictionary<uint, BitArrayEx>(dv4.FiscalNumberGenerationHistory);
			_encryptionInformation = dv4.EncryptionInformation == null ? new Dictionary<uint, byte[]>() : new Dictionary<uint, byte[]>(dv4.EncryptionInformation);

			_registerLastWrite = dv4.RegisterLastWrite;
			_lastCloudContact = dv4.LastCloudContact;
			_currentCloudOffset = dv4.CurrentCloudOffset;
			_lastAddedSequenceNumber = dv4.LastAddedSequenceNumber;
			_lastValidatedSequenceNumber = dv4.LastValidatedSequenceNumber;
			_firstPosition = dv4.FirstPosition;
			_firstHashingLeafEndU = dv4.FirstHashingLeafEnd;
			_environment = new RegisterEnvironmentV5(dv4.Environment);
			_registerStatistics = new RegisterStatisticsV5(dv4.StatisticsCopy);
			FileHashSignature = dv4.FileHashSignature;
		} // constructor.

		#endregion

		#region Properties

		/// <summary>Gets or sets the timestamp of the last write.</summary>
		public DateTimeOffset RegisterLastWrite
		{
			get
			{
				return _registerLastWrite;
			}
			set
			{
				_registerLastWrite = value;
				InvalidateSignature();
			}
		} // property.

		public TimeSpan? CurrentCloudOffset
		{
			get
			{
				return _currentCloudOffset;
			}
			set
			{
				_currentCloudOffset = value;
				InvalidateSignature();
			}
		} // property.

		#region Cloud Upload and Control Data

		public DateTimeOffset? LastCloudContact
		{
			get
			{
				return _lastCloudContact;
			}
			set
			{
				_lastCloudContact = value;
				InvalidateSignature();
			}
		} // property.

		public uint? LastAddedSequenceNumber
		{
			get
			{
				return _lastAddedSequenceNumber;
			}
			set
			{
				_lastAddedSequenceNumber = value;
				InvalidateSignature();
			}
		} // property.

		public uint? LastValidatedSequenceNumber
		{
			get
			{
				return _lastValidatedSequenceNumber;
			}
			set
			{
				_lastValidatedSequenceNumber = value;
				InvalidateSignature();
			}
		} // property.

        public uint? FirstHashingLeafEnd
        {
            get
            {
                return _firstHashingLeafEndU;
            }
            set
            {
                _firstHashingLeafEndU = value;
                InvalidateSignature();
            }
        } // property.
        
		/// <summary>
		/// If both numbers are set, this is added minus validated: added 10, validated 7 gives 3.
		/// If nothing was added, it is 0. If nothing was validated yet, every entry from sequence
		/// number 0 counts: added 4 gives 5.
		/// </summary>
		public uint LocalEntries
		{
			get
			{
				if (_lastAddedSequenceNumber.HasValue && _lastValidatedSequenceNumber.HasValue) return _lastAddedSequenceNumber.Value - _lastValidatedSequenceNumber.Value;
				if (!_lastAddedSequenceNumber.HasValue) return 0;
				return _lastAddedSequenceNumber.Value + 1;
			}
		} // property.

		public uint TotalEntries
		{
			get
			{
				// Sequence numbers count from 0, so last added 4 means 5 entries.
				if (_lastAddedSequenceNumber.HasValue) return _lastAddedSequenceNumber.Value + 1;
				return 0;
			}
		} // property.

		/// <summary>Gets and sets the first position of a signature block.</summary>
		public long FirstPosition
		{
			get
			{
				return _firstPosition;
			}
			set
			{
				_firstPosition = value;
				InvalidateSignature();
			}
		} // property.

        #endregion

        #region Statistics
        
		/// <summary>
		/// A copy is returned so callers cannot change the hashed counters without going through
		/// methods that invalidate the signature.
		/// </summary>
		public RegisterStatisticsV5 StatisticsCopy
		{
			get
			{
				return new RegisterStatisticsV5(_registerStatistics);
			}
		} // property.

		public decimal GrandTotal
		{
			get
			{
				return _registerStatistics.GrandTotal;
			}
		} // property.

		#endregion

		#region Environment

		public RegisterEnvironmentV5 Environment
		{
			get
			{
				return _environment;
			}
			set
			{
				_environment = value;
				InvalidateSignature();
			}
		} // property.

        #endregion

        #region Serial Number Management

		/// <summary>
		/// Gets and sets history of the fiscal number generation.
		/// </summary>
		public IDictionary<uint, BitArrayEx> FiscalNumberGenerationHistory
		{
			get
			{
				return _fiscalNumberGenerationHistory;
			}
			set
			{
				_fiscalNumberGenerationHistory = value;
				InvalidateSignature();
			}
		}

        #endregion

        /// <summary>
		/// Gets and sets the encryption information.
		/// </summary>
		public IDictionary<uint, byte[]> EncryptionInformation
		{
			get
			{
				return _encryptionInformation;
			}
			set
			{
				_encryptionInformation = value;
				InvalidateSignature();
			}
		}

        #endregion

        #region Methods

        /// <summary>
        /// Statistics feed hash part 8, so each counter change must invalidate the signature.
        /// </summary>
        public void IncreaseGrandTotals(decimal value)
		{
			_registerStatistics.GrandTotal += value;
			_registerStatistics.GrandTotalTransactions++;
			InvalidateSignature();
		} // method.

		public void IncreaseLocalTotals()
		{
			_registerStatistics.LocalTotalTransactions++;
			InvalidateSignature();
		} // method.

		public void IncreaseCloudTotals()
		{
			_registerStatistics.CloudTotalTransactions++;
			InvalidateSignature();
		}

		/// <summary>
		/// This is used together with IncreaseCloudTotals when an entry is validated, moving it
		/// from the local to the cloud count.
		/// </summary>
		public void DecreaseLocalTotals()
		{
			_registerStatistics.LocalTotalTransactions--;
			InvalidateSignature();
        }
        #endregion

        #region Serialization and Deserialization
        /// <summary>
        /// The write order must mirror Deserialize field for field. FileHashSignature is written
        /// first but is not one of the hash parts.
        /// </summary>
        public void Serialize(Stream stream)
        {
			if (stream == null)
				throw new ArgumentNullException("stream");

			stream.WriteByte(MagicBytes.DynamicFileHeaderV41); // magic bytes.
            stream.WriteByte(MagicBytes.DynamicFileHeaderV42);

            Utils.WriteClass(stream, FileHashSignature);

            Utils.WriteDateTimeOffset(stream, _registerLastWrite);
            Utils.Write(stream, _lastCloudContact);
            Utils.Write(stream, _currentCloudOffset);
            Utils.Write(stream, _lastAddedSequenceNumber);
            Utils.Write(stream, _lastValidatedSequenceNumber);
            Utils.WriteStruct(stream, _firstPosition);
			Utils.Write(stream, _firstHashingLeafEndU);
            _environment.Serialize(stream);

			_registerStatistics.Serialize(stream);

			Utils.WriteDictionary(stream, _fiscalNumberGenerationHistory);
			Utils.WriteDictionary(stream, _encryptionInformation);
		} // method.

		/// <summary>
		/// A stream that ends early (ReadByte returns -1) and a wrong byte raise different
		/// messages. Fields are assigned directly, so the setters' InvalidateSignature is not
		/// triggered while loading.
		/// </summary>
		public static DynamicFileHeaderV5 Deserialize(Stream stream)
		{
			// check for magic bytes.
			int c = stream.ReadByte();
			if (c < 0)
				throw new InvalidOperationException("Magic Bytes expected #0");
			else if (c != MagicBytes.DynamicFileHeaderV41)
				throw new InvalidOperationException("Magic Bytes expected #1");

			var d = stream.ReadByte();
			if (d < 0)
				throw new InvalidOperationException("Magic Bytes expected #2");
			else if (d != MagicBytes.DynamicFileHeaderV42)
				throw new InvalidOperationException("Magic Bytes expected #3");

			var ret = new DynamicFileHeaderV5();

			ret.FileHashSignature = Utils.ReadClass<string>(stream);

			ret._registerLastWrite = Utils.Read<DateTimeOffset>(stream);
			ret._lastCloudContact = Utils.Read<DateTimeOffset?>(stream);
			ret._currentCloudOffset = Utils.Read<TimeSpan?>(stream);
			ret._lastAddedSequenceNumber = Utils.Read<uint?>(stream);
			ret._lastValidatedSequenceNumber = Utils.Read<uint?>(stream);
			ret._firstPosition = Utils.Read<long>(stream);
			ret._firstHashingLeafEndU = Utils.Read<uint?>(stream);

			ret._environment = RegisterEnvironmentV5.Deserialize(stream);

			ret._registerStatistics = RegisterStatisticsV5.Deserialize(stream);

			ret._fiscalNumberGenerationHistory = Utils.ReadDictionary<uint, BitArrayEx>(stream);
			ret._encryptionInformation = Utils.ReadDictionary<uint, byte[]>(stream);

			return ret;
		} // method.
        #endregion

        /// <summary>
        /// This maps the interface member onto the inherited HashSignatureString.
        /// </summary>
        string IDynamicFilePropertiesV5.HashSignatureString => HashSignatureString;
    } // class.
} // namespace.
