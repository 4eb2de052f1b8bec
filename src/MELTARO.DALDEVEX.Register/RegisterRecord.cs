using System;
using System.Collections.Generic;
using System.IO;
using MELTARO.DALDEVEX.Common.Protocol;
using MELTARO.DALDEVEX.FileLayer;
using MELTARO.DALDEVEX.FileLayer.BaseContainer;
using Universal.Common.Collections;
using Universal.Crypto;

namespace MELTARO.DALDEVEX.Register
{
	/// <summary>
	/// A register entry (TRA, REF, ATT, LOG, KEY) as the core stores it in a <see cref="FileRecord"/>:
	/// part 1 holds the clear control, public and local parameters, part 2 the encrypted command line,
	/// part 3 the encrypted binary content.
	/// </summary>
	public class RegisterRecord : IDuplicateCheckingItem
	{
		private readonly ContainerDetailDataRepresentation _data = new ContainerDetailDataRepresentation();

		/// <summary>
		/// The entry type is the only parameter a new record starts with.
		/// </summary>
		public RegisterRecord(int entryType)
		{
			_data.SetParameter(ParameterConstants.EntryTypeNew, entryType);
		}

		/// <summary>
		/// This constructor is used only by FromFileRecord, which fills every field from part 1.
		/// </summary>
		private RegisterRecord()
		{
		}

		/// <summary>
		/// Rebuilds a record from a stored file record; part 2 is decrypted when a decryption engine is given.
		/// </summary>
		internal static RegisterRecord FromFileRecord(FileRecord fileRecord, IInitializationVectorGenerator ivGenerator, IDecrypter decrypter)
		{
			var result = new RegisterRecord();
			result._data.Deserialize(fileRecord.GetFileData1());
			var data = fileRecord.GetFileData2();
			// Without a decrypter, or with an empty part 2, only the clear part 1 is loaded and
			// command-line parameters stay unset. RegisterFileStore passes null engines for
			// exactly this reason.
			if (decrypter != null && data.Length > 0)
			{
				result._data.ApplyCommandLine(CryptoHelper.Decrypt(ivGenerator, decrypter, data, 0));
			}
			return result;
		}

		/// <summary>
		/// Sets a parameter; a null value removes it.
		/// </summary>
		public void SetParameter(string key, object value, bool forcedPublic)
		{
			_data.SetParameter(key, value, null, forcedPublic);
		}

		/// <summary>
		/// Encrypts the parameters and the binary content and returns the three parts of the file record.
		/// </summary>
		internal byte[][] Seal(IInitializationVectorGenerator ivGenerator, IEncrypter encrypter, byte[] binaryContent)
		{
			_data.SetEncryptedBinary(binaryContent);
			_data.EncryptData(ivGenerator, encrypter);
			_data.EncryptBinary(ivGenerator, encrypter);
			// Index 0 is the clear part, 1 the encrypted command line and 2 the encrypted binary,
			// matching GetFileData1 and GetFileData2 in FromFileRecord.
			var parts = new byte[3][];
			parts[1] = _data.GetEncryptedData();
			// An entry without binary content still gets an empty array here, never null.
			parts[2] = _data.GetEncryptedBinary() ?? new byte[0];
			// The encrypted parts are taken out first, and then the encrypted content is emptied
			// so that part 0 is serialized without them.
			_data.SetEncryptedContent(new Dictionary<string, byte[]>());
			using (var ms = new MemoryStream())
			{
				_data.Serialize(ms);
				parts[0] = ms.ToArray();
			}
			return parts;
		}

		public int EntryType
		{
			get { return _data.EntryType; }
		}

		public int SequenceNumber
		{
			get { return _data.SequenceNumber; }
			internal set { _data.SequenceNumber = value; }
		}

		public DateTimeOffset TimeStamp
		{
			get { return _data.TimeStamp; }
		}

		public decimal? Total
		{
			get { return _data.Total; }
		}

		/// <summary>
		/// The grand total after this entry; kept with the control parameters, so it is readable without decryption.
		/// </summary>
		public decimal? GrandTotal
		{
			// This returns null when the control parameters hold no grand total.
			get { return _data.GetControlParametersCloned().GetValue<decimal?>(ParameterConstants.GrandTotalNew, null); }
			internal set
			{
				// Control parameters are only handed out as clones, so the setter edits a clone
				// and writes it back; changing the clone alone would be lost.
				var control = _data.GetControlParametersCloned();
				control.SetValue(ParameterConstants.GrandTotalNew, value);
				_data.SetControlParameters(control);
			}
		}

		public string LogCode
		{
			get { return _data.LogCode; }
		}

		public string CashRegisterIdentification
		{
			get { return _data.CashRegisterIdentification; }
		}

		public string TransactionFiscalNumber
		{
			get { return _data.TransactionFiscalNumber; }
		}

		public string TransactionNumber
		{
			get { return _data.TransactionNumber; }
		}

		public uint TransactionDate
		{
			get { return _data.TransactionDate; }
		}

		public string TransactionTime
		{
			get { return _data.TransactionTime; }
		}

		public int? AttachmentType
		{
			get { return _data.AttachmentType; }
		}

		public string ShareXid
		{
			get { return _data.ShareXid; }
		}

		public string ShareYid
		{
			get
			{
				object value;
				// This reads the parameters directly and yields null when the key is missing or
				// the value is not a string.
				return _data.GetParametersCloned().TryGetValue(ParameterConstants.ShareYid, out value) ? value as string : null;
			}
		}

		public string LocalSharedDataKeyBase64
		{
			get { return _data.LocalSharedDataKeyBase64; }
			internal set { _data.LocalSharedDataKeyBase64 = value; }
		}

		public string LocalSharedHead
		{
			get { return _data.LocalSharedHead; }
			internal set { _data.LocalSharedHead = value; }
		}

		public Dictionary<string, object> GetParametersCloned()
		{
			return _data.GetParametersCloned();
		}

		public Dictionary<string, object> GetPublicParametersCloned()
		{
			return _data.GetPublicParametersCloned();
		}

		public Dictionary<string, object> GetControlParametersCloned()
		{
			return _data.GetControlParametersCloned();
		}

		/// <summary>
		/// Renders the record as command line (LIST).
		/// </summary>
		/// <param name="includePrefix">Starts the line with the command (TRA, REF, ...).</param>
		/// <param name="nonimportantOnly">Leaves out date, time, total and the key parameter (FN or LC), which LIST shows in columns.</param>
		/// <param name="optionalBinaryLength">Adds BIN=n when set.</param>
		/// <param name="includeDateTime">Keeps D and DT for REF, ATT and LOG.</param>
		/// <param name="extraControlParameters">Further parameters to add (null values are skipped).</param>
		/// <param name="inTransitSignature">Signing in transit; not available, the line is never signed.</param>
		public string GenerateCommandLineString(bool includePrefix, bool nonimportantOnly, int? optionalBinaryLength,
			bool includeDateTime, Dictionary<string, string> extraControlParameters, bool inTransitSignature)
		{
			return _data.GenerateCommandLineString(includePrefix, nonimportantOnly, optionalBinaryLength, includeDateTime, extraControlParameters);
		}
	}
}
