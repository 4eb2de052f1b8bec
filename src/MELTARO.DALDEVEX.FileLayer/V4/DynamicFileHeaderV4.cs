/*
 * Keeps the changing state of a register file header (last write and cloud contact times, sequence
 * counters, a first position, environment, statistics and two per-key dictionaries) and signs it
 * through SignedBase. Setters and the Increase/Decrease methods change a field and then call
 * InvalidateSignature, while GetHashPart exposes the same fields as eleven hash parts. Serialize
 * writes two magic bytes and then the fields in a fixed order, and Deserialize checks those bytes
 * and reads the fields back in the same order, so both lists must change together. A second
 * constructor converts a V3 header into this form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Universal.Crypto;
using Universal.Common.Collections;
using Universal.Common.Serialization;

namespace MELTARO.DALDEVEX.FileLayer.V4
{
	[Obsolete]
	public class DynamicFileHeaderV4 : SignedBase, IDynamicFilePropertiesV4
	{
		public const int MaxLength = 400000;

		#region Construction and Init
		public DynamicFileHeaderV4()
		{
			_lastAddedSequenceNumber = _lastValidatedSequenceNumber = null;
		}
		/// <summary>
		/// Converts a V3 header. Each history bit array is rebuilt from its compact form under a
		/// uint key, encryption information starts empty, and negative V3 counters become null: a
		/// LastAddedSequenceNumber of -1 turns into null, while 5 stays 5. Environment and
		/// statistics are copied through their V4 constructors.
		/// </summary>
		public DynamicFileHeaderV4(FileLayer.V3.DynamicFileHeaderV3 dv3)
		{
			if(dv3 == null) throw new ArgumentNullException("dv3");
			this._fiscalNumberGenerationHistory = new Dictionary<uint,BitArrayEx>();
			if(dv3.FiscalNumberGenerationHistory != null) {
				foreach(var kv in dv3.FiscalNumberGenerationHistory) {
					this._fiscalNumberGenerationHistory[(uint)kv.Key] = new BitArrayEx(kv.Value.CompactRepresentation);
				}
			}
			this._encryptionInformation = new Dictionary<uint,byte[]>();
			this._registerLastWrite = dv3.RegisterLastWrite;
			this._lastCloudContact = dv3.LastCloudContact;
			this._currentCloudOffset = dv3.CurrentCloudOffset;
			this._lastAddedSequenceNumber = dv3.LastAddedSequenceNumber >= 0 ? (uint)dv3.LastAddedSequenceNumber : (uint?)null;
			this._lastValidatedSequenceNumber = dv3.LastValidatedSequenceNumber >= 0 ? (uint)dv3.LastValidatedSequenceNumber : (uint?)null;
			this._firstPosition = dv3.FirstPosition;
			this._firstHashingLeafEndU = dv3.FirstHashingLeafEnd >= 0 ? (uint)dv3.FirstHashingLeafEnd : (uint?)null;
			this._environment = new RegisterEnvironmentV4(dv3.Environment);
			this._registerStatistics = new RegisterStatisticsV4(dv3.StatisticsCopy);
			// The signature string is taken over as it is; its setter does not call
			// InvalidateSignature and it is not one of the hash parts.
			this.FileHashSignature = dv3.FileHashSignature;
		}
		#endregion Construction and Init

		#region Properties
		public DateTimeOffset RegisterLastWrite { get { return _registerLastWrite; } set { _registerLastWrite = value; InvalidateSignature(); } }
		public TimeSpan? CurrentCloudOffset { get { return _currentCloudOffset; } set { _currentCloudOffset = value; InvalidateSignature(); } }
		public DateTimeOffset? LastCloudContact { get { return _lastCloudContact; } set { _lastCloudContact = value; InvalidateSignature(); } }
		public uint? LastAddedSequenceNumber { get { return _lastAddedSequenceNumber; } set { _lastAddedSequenceNumber = value; InvalidateSignature(); } }
		public uint? LastValidatedSequenceNumber { get { return _lastValidatedSequenceNumber; } set { _lastValidatedSequenceNumber= value; InvalidateSignature(); } }
		public uint? FirstHashingLeafEnd { get { return _firstHashingLeafEndU; } set { _firstHashingLeafEndU= value; InvalidateSignature(); } }
		/// <summary>
		/// Counts entries added after the last validated one. With no added number the count is 0.
		/// With no validated number every entry from 0 up is local, so a last added 9 gives 10.
		/// Otherwise a last added 9 and a last validated 4 give 5.
		/// </summary>
		public uint LocalEntries {
			get {
				if(this._lastAddedSequenceNumber == null) { return 0; }
				if(this._lastValidatedSequenceNumber == null) { return this._lastAddedSequenceNumber.Value + 1; }
				return this._lastAddedSequenceNumber.Value - this._lastValidatedSequenceNumber.Value;
			}
		}
		/// <summary>
		/// Sequence numbers start at 0, so a last added number of 9 means 10 entries.
		/// </summary>
		public uint TotalEntries { get { if(this._lastAddedSequenceNumber == null) { return 0; } return this._lastAddedSequenceNumber.Value + 1; } }
		public long FirstPosition { get { return _firstPosition; } set { _firstPosition = value; InvalidateSignature(); } }
		/// <summary>
		/// Returns a new RegisterStatisticsV4 built from the held statistics rather than the held
		/// object itself; the counts are changed through the Increase and Decrease methods.
		/// </summary>
		public RegisterStatisticsV4 StatisticsCopy { get { return new RegisterStatisticsV4(_registerStatistics); } }
		public decimal GrandTotal { get { return _registerStatistics.GrandTotal; } }
		public RegisterEnvironmentV4 Environment { get { return _environment; } set { _environment = value; InvalidateSignature(); } }
		public IDictionary<uint,BitArrayEx> FiscalNumberGenerationHistory { get { return _fiscalNumberGenerationHistory; }
			set { _fiscalNumberGenerationHistory = value; InvalidateSignature(); } }
		public IDictionary<uint,byte[]> EncryptionInformation { get { return _encryptionInformation; } set { _encryptionInformation= value; InvalidateSignature(); } }
		public string FileHashSignature { get; set; }
		#endregion Properties

		#region HashingProvider
		protected override int? HashParts => 11;
		/// <summary>
		/// Maps indexes 0 to 10 onto the fields, matching HashParts of 11; any other index throws.
		/// Numeric counters go through a nullable decimal, environment and statistics contribute
		/// their own HashSignatureString, and the two dictionaries are written to a memory stream.
		/// </summary>
		protected override IEnumerable<byte> GetHashPart(int i) {
			switch(i) {
				case 0: return Utils.ByteConvert(_registerLastWrite);
				case 1: return Utils.ByteConvert(_lastCloudContact);
				case 2: return Utils.ByteConvert(_currentCloudOffset);
				case 3: return Utils.ByteConvert((decimal?)_lastAddedSequenceNumber);
				case 4: return Utils.ByteConvert((decimal?)_lastValidatedSequenceNumber);
				case 5: return Utils.ByteConvert((decimal?)_firstPosition);
				case 6: return Utils.ByteConvert((decimal?)_firstHashingLeafEndU);
				case 7: return Utils.ByteConvert(_environment.HashSignatureString);
				case 8: return Utils.ByteConvert(_registerStatistics.HashSignatureString);
				case 9: {
					MemoryStream ms = new MemoryStream();
					Utils.WriteDictionary(ms, _fiscalNumberGenerationHistory);
					return ms.ToArray();
				}
				case 10: {
					MemoryStream ms = new MemoryStream();
					Utils.WriteDictionary(ms, _encryptionInformation);
					return ms.ToArray();
				}
				default: throw new InvalidOperationException("not allowed");
			}
		}
		/// <summary>
		/// Explicit interface member that hands out the inherited HashSignatureString.
		/// </summary>
		string IDynamicFilePropertiesV4.HashSignatureString { get { return this.HashSignatureString; } }
		#endregion HashingProvider

		#region SerializationHelper
		/// <summary>
		/// Adds the amount to the grand total and counts one more grand total transaction in the
		/// same call, so the two stay in step.
		/// </summary>
		public void IncreaseGrandTotals(decimal value) { _registerStatistics.GrandTotal += value; _registerStatistics.GrandTotalTransactions++; InvalidateSignature(); }
		public void IncreaseLocalTotals() { _registerStatistics.LocalTotalTransactions++; InvalidateSignature(); }
		public void IncreaseCloudTotals() { _registerStatistics.CloudTotalTransactions++; InvalidateSignature(); }
		public void DecreaseLocalTotals() { _registerStatistics.LocalTotalTransactions--; InvalidateSignature(); }
		public void Serialize(Stream stream)
		{
			#region Checks
			if(stream == null) { throw new ArgumentNullException("stream"); }
			#endregion Checks

			// These two bytes mark the start of a V4 dynamic header, and Deserialize checks them
			// before reading any field.
			stream.WriteByte(MagicBytes.DynamicFileHeaderV41);
			stream.WriteByte(MagicBytes.DynamicFileHeaderV42);

			// The order of these writes is the stream format: Deserialize reads the same sequence,
			// so adding or moving a write needs the same change there.
			Utils.WriteClass(stream, FileHashSignature);
			Utils.WriteDateTimeOffset(stream, _registerLastWrite);
			Utils.Write(stream,_lastCloudContact);
			Utils.Write(stream,_currentCloudOffset);
			Utils.Write(stream,_lastAddedSequenceNumber);
			Utils.Write(stream,_lastValidatedSequenceNumber);
			Utils.WriteStruct(stream,_firstPosition);
			Utils.Write(stream, _firstHashingLeafEndU);

			_environment.Serialize(stream);
			_registerStatistics.Serialize(stream);
			Utils.WriteDictionary(stream, _fiscalNumberGenerationHistory);
			Utils.WriteDictionary(stream, _encryptionInformation);
		}
		public static DynamicFileHeaderV4 Deserialize(Stream stream)
		{
			if(stream == null) { throw new ArgumentNullException("stream"); }

			#region MagicByteTests
			// A negative result from ReadByte means the stream ended, while a byte that does not
			// match gets a different message, so the four messages tell an early end apart from a
			// wrong header byte.
			int next = stream.ReadByte();
			if(next < 0) { throw new InvalidOperationException("Magic Bytes expected #0"); }
			if(next != MagicBytes.DynamicFileHeaderV41) { throw new InvalidOperationException("Magic Bytes expected #1"); }
			next = stream.ReadByte();
			if(next < 0) { throw new InvalidOperationException("Magic Bytes expected #2"); }
			if(next != MagicBytes.DynamicFileHeaderV42) { throw new InvalidOperationException("Magic Bytes expected #3"); }
			#endregion MagicByteTesting

			// Object initializer assignments run in the order written, which keeps the reads in
			// the order Serialize wrote them. The private fields are set directly, so the setters
			// and their InvalidateSignature calls are bypassed.
			return new DynamicFileHeaderV4{
				FileHashSignature = Utils.ReadClass<string>(stream),
				_registerLastWrite = Utils.Read<DateTimeOffset>(stream),
				_lastCloudContact = Utils.Read<DateTimeOffset?>(stream),
				_currentCloudOffset =Utils.Read<TimeSpan?>(stream),
				_lastAddedSequenceNumber = Utils.Read<uint?>(stream),
				_lastValidatedSequenceNumber = Utils.Read<uint?>(stream),
				_firstPosition = Utils.Read<long>(stream),
				_firstHashingLeafEndU = Utils.Read<uint?>(stream),
				_environment = RegisterEnvironmentV4.Deserialize(stream),
				_registerStatistics = RegisterStatisticsV4.Deserialize(stream),
				_fiscalNumberGenerationHistory = Utils.ReadDictionary<uint,BitArrayEx>(stream),
				_encryptionInformation = Utils.ReadDictionary<uint,byte[]>(stream)
			};
		}
		#endregion SerializationHelper

		#region Fields
		private DateTimeOffset _registerLastWrite;
		private DateTimeOffset? _lastCloudContact;
		private TimeSpan? _currentCloudOffset;
		private uint? _lastAddedSequenceNumber;
		private uint? _lastValidatedSequenceNumber;
		private long _firstPosition;
		private uint? _firstHashingLeafEndU;
		/// <summary>
		/// The default environment and zeroed statistics give a new header its starting values; the
		/// two dictionaries have no initializer and stay null until set.
		/// </summary>
		private RegisterEnvironmentV4 _environment = new RegisterEnvironmentV4();
		private RegisterStatisticsV4 _registerStatistics = new RegisterStatisticsV4()
		{
			GrandTotal = 0.0m,
			GrandTotalTransactions = 0,
			LocalTotalTransactions = 0,
			CloudTotalTransactions = 0
		};
		private IDictionary<uint,BitArrayEx> _fiscalNumberGenerationHistory;
		private IDictionary<uint,byte[]> _encryptionInformation;
		#endregion Fields
	}
}
