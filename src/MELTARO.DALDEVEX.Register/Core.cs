/*
 * Keeps the register store and turns the entries it is given into encrypted, numbered records,
 * with every access to the store, headers, fiscal number generator and period keys serialized on
 * one lock. Start opens the two register files, rebuilds the period keys from the dynamic header
 * and creates the fiscal number generator. Activate fetches registration data through the cloud
 * service, and CreateRegister (also reached from SubActivate) builds new files and writes a
 * key-change record. The Register* and LogEvent methods check their parameters and then hand off
 * to StoreRecord, which assigns a fiscal number when needed, seals the record with an AES-CCM
 * crypter chosen by sequence number, writes it together with the updated headers, and queues it
 * for the cloud. The reading methods derive the same crypter from the sequence number to decrypt
 * what was stored.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using MELTARO.Agent.FR.Declarations;
using MELTARO.DALDEVEX.CloudClient;
using MELTARO.DALDEVEX.Common;
using MELTARO.DALDEVEX.Common.Crypto;
using MELTARO.DALDEVEX.Common.Protocol;
using MELTARO.DALDEVEX.FileLayer;
using MELTARO.DALDEVEX.FileLayer.BaseContainer;
using MELTARO.DALDEVEX.FileLayer.V7;
using MELTARO.DALDEVEX.Register.Helpers;
using Universal.Common;
using Universal.Crypto;

namespace MELTARO.DALDEVEX.Register
{
	/// <summary>
	/// The register core: keeps the register store, issues fiscal numbers and registers the entries
	/// (TRA, REF, ATT, LOG) the server hands over. Cloud, heartbeat, update and sub-register handling
	/// are in Core.Cloud.cs and Core.SubRegister.cs.
	/// </summary>
	public partial class Core : IRegisterCore
	{
		#region constants
		/// <summary>
		/// Version handed to the store configurator in OpenStore for both register files.
		/// </summary>
		private const uint StoreVersion = 8;
		/// <summary>
		/// The only key period used here: the key is stored in EncryptionInformation under this
		/// code, and every GetKeyDetails lookup asks for it.
		/// </summary>
		private const uint PeriodCode = 0;
		/// <summary>
		/// Tag length in bits given to each SymmetricAesCcmCrypter built by CreateCrypter.
		/// </summary>
		private const int MacBitSize = 64;
		/// <summary>
		/// Used by MaxAttachmentSize when the configured value is zero or negative; 1024 * 1024 =
		/// 1048576 bytes.
		/// </summary>
		private const int DefaultMaxAttachmentSize = 1024 * 1024;
		/// <summary>
		/// LevelWarningActive compares with a strict greater-than, so a level of 0.95 raises LEVEL
		/// and a level of exactly 0.9 does not.
		/// </summary>
		private const double LevelWarningLimit = 0.9;
		#endregion

		#region member
		private readonly CommonConfiguration _config;
		private readonly string _serverVersion;
		/// <summary>
		/// Guards _store, both header managers, _fnGenerator and _periodKeys, and the sub-register
		/// pool and list as well. C# locks are reentrant, so members such as RegisterNumber can be
		/// read from inside locked methods.
		/// </summary>
		private readonly object _mutex = new object();
		/// <summary>
		/// Supplies RoundedNow for every timestamp and default date. HeartbeatToMaster resets it
		/// from the master's answer.
		/// </summary>
		private readonly ReferencedTime _referenceTime = new ReferencedTime();
		private readonly PeriodKeys _periodKeys = new PeriodKeys();
		/// <summary>
		/// One hasher shared by every SequenceNumberIV that CreateCrypter creates. Dispose releases
		/// it.
		/// </summary>
		private readonly Sha256Hasher _ivHasher = new Sha256Hasher();

		/// <summary>
		/// A null value means no store is loaded: most entry methods throw or return early, and the
		/// read properties return null or 0.
		/// </summary>
		private RegisterFileStore _store;
		private StaticHeaderManager _staticHeader;
		private DynamicHeaderManager _dynamicHeader;
		private FiscalNumberGenerator _fnGenerator;
		private ICloudService _cloud;
		private RegisterState _activeState = RegisterState.Stopped;
		/// <summary>
		/// Never cleared once set, including by Stop. Every later Start or CreateRegister therefore
		/// moves on to Ready by itself.
		/// </summary>
		private bool _transitToReadyAllowed;
		private Guid _instanceId = Guid.NewGuid();
		/// <summary>
		/// Throttle from the last successful StoreRecord, handed back by GetWarningCodes.
		/// </summary>
		private TimeSpan _lastThrottle;
		#endregion

		/// <summary>
		/// Creates the core on the configuration the server loaded; register settings are read from and written to it.
		/// </summary>
		public Core(CommonConfiguration config, string configFile, string installoption, string version)
		{
			// The setters of the register settings write straight into this object, so the
			// caller's configuration sees the changes.
			_config = config ?? new CommonConfiguration();
			_serverVersion = version;
			// _cloud stays null when no cloud address is configured.
			if (!string.IsNullOrEmpty(_config.CloudAddress))
			{
				_cloud = new CloudService(_config);
			}
		}

		public event Action<RegisterState> ActiveStateChanged;

		public event EventHandler<LoggingEventArgs> Logging;

		private void OnLogging(LoggingEventArgs e)
		{
			// Copied to a local first, so an unsubscribe between the null check and the call
			// cannot leave a null handler.
			var handler = Logging;
			if (handler != null)
			{
				handler(this, e);
			}
		}

		/// <summary>
		/// Raises ActiveStateChanged only on a real change. Every call in this class is made while
		/// _mutex is held, so handlers run under the lock.
		/// </summary>
		private void SetActiveState(RegisterState state)
		{
			if (_activeState == state)
			{
				return;
			}
			_activeState = state;
			var handler = ActiveStateChanged;
			if (handler != null)
			{
				handler(state);
			}
		}

		#region settings and state
		public RegisterState ActiveState
		{
			get { return _activeState; }
		}

		public string ServiceName
		{
			get { return "DALDEVEX"; }
		}

		public string RegisterNumber
		{
			get
			{
				lock (_mutex)
				{
					// Requires _staticHeader as well; OpenStore always sets it before _store is
					// assigned.
					return _store == null ? null : _staticHeader.Header.RegisterNumber;
				}
			}
		}

		public string CiPattern
		{
			// Read without taking the lock. The pattern comes from the registration data and is
			// used as a regular expression in RegisterTransaction.
			get { return _store == null ? null : _staticHeader.Header.CiPattern; }
		}

		public string TnPattern
		{
			get { return _store == null ? null : _staticHeader.Header.TnPattern; }
		}

		public string KeyFilename
		{
			get { return _config.KeyFileName; }
			set { _config.KeyFileName = value; }
		}

		public bool KeySecurity
		{
			get { return _config.EnableKeySecurity; }
			set { _config.EnableKeySecurity = value; }
		}

		public bool CloudEnabled
		{
			get { return _config.CloudEnabled; }
			set { _config.CloudEnabled = value; }
		}

		public string RegisterFileName1
		{
			// Defaults to DALDEVEX\Data under the common application data folder. The sub-register
			// file paths (regmain.xml, subregisters.xml) are built from the folder of this file.
			get { return _config.RegisterFileName1 ?? Path.Combine(DataFolder, "DALDEVEX.dat"); }
			set { _config.RegisterFileName1 = value; }
		}

		public string RegisterFileName2
		{
			get { return _config.RegisterFileName2 ?? Path.Combine(DataFolder, "DALDEVEX2.dat"); }
			set { _config.RegisterFileName2 = value; }
		}

		public string ExportPath
		{
			get { return _config.ExportPath ?? Path.Combine(DataFolder, "Export"); }
			set { _config.ExportPath = value; }
		}

		public int MaxAttachmentSize
		{
			// Zero or a negative value falls back to DefaultMaxAttachmentSize.
			get { return _config.MaxAttachmentSize > 0 ? _config.MaxAttachmentSize : DefaultMaxAttachmentSize; }
			set { _config.MaxAttachmentSize = value; }
		}

		private static string DataFolder
		{
			get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DALDEVEX", "Data"); }
		}

		public long FreeSpaceOnDisk
		{
			get
			{
				// Free space of the drive that holds the first register file, not the second one.
				var root = Path.GetPathRoot(Path.GetFullPath(RegisterFileName1));
				return new DriveInfo(root).AvailableFreeSpace;
			}
		}

		public long DataFileSize
		{
			get
			{
				var fi = new FileInfo(RegisterFileName1);
				return fi.Exists ? fi.Length : 0;
			}
		}

		public double Level
		{
			get
			{
				lock (_mutex)
				{
					return _store == null ? 0 : _store.Level;
				}
			}
		}

		public bool LevelWarningActive
		{
			get { return Level > LevelWarningLimit; }
		}

		public CoreRegisterState MainState
		{
			get
			{
				lock (_mutex)
				{
					// The cloud fields are always filled in, while the register fields stay at
					// their defaults until a store is loaded.
					var result = new CoreRegisterState
					{
						CloudQueueEntries = _cloudQueue.Count,
						CloudOffset = _cloudOffset,
						LastCloudContact = _lastCloudContact
					};
					if (_store != null)
					{
						var header = _dynamicHeader.Header;
						var statistics = header.StatisticsCopy;
						result.RegisterInit = _staticHeader.Header.RegisterInit;
						result.RegisterLastWrite = header.RegisterLastWrite;
						result.TotalEntries = _store.RecordCount;
						result.LocalEntries = _store.LocalRecordCount;
						result.GrandTotal = statistics.GrandTotal;
						result.GrandTotalTransactions = statistics.GrandTotalTransactions;
					}
					return result;
				}
			}
		}

		public Guid InstanceId
		{
			get { return _instanceId; }
		}

		public void RenewInstanceId()
		{
			_instanceId = Guid.NewGuid();
		}

		public DateTimeOffset ReferenceDateTimeOffset
		{
			get { return _referenceTime.RoundedNow; }
		}

		public string RoundedReferenceTime
		{
			get { return _referenceTime.RoundedNow.ToRoundedSecondString(); }
		}

		public string[] GetWarningCodes(out TimeSpan throttling)
		{
			// The throttle of the last stored record is returned even when no warning is active.
			throttling = _lastThrottle;
			var result = new List<string>();
			// Codes are added in the fixed order LEVEL, OFFLINE, UPDATE, SHUTDOWN.
			if (LevelWarningActive)
			{
				result.Add("LEVEL");
			}
			if (OfflineWarningActive)
			{
				result.Add("OFFLINE");
			}
			if (UpdateWarningActive)
			{
				result.Add("UPDATE");
			}
			if (ShutdownWarningActive)
			{
				result.Add("SHUTDOWN");
			}
			return result.ToArray();
		}

		public bool CanEntry(int neededSpace)
		{
			lock (_mutex)
			{
				// False without a store, whatever space is asked for.
				return _store != null && _store.FreeSpace >= neededSpace;
			}
		}

		public RecordState GetRecordState(uint sequenceNumber)
		{
			lock (_mutex)
			{
				var result = new RecordState { Cloud = CloudState.NotAvailable, Sharing = ShareState.NotShared };
				if (_store == null || sequenceNumber >= _store.RecordCount)
				{
					result.Sharing = ShareState.NotAvailable;
					return result;
				}
				// Only the newest NotCommittedCount records are still local. For example,
				// RecordCount 10 and NotCommittedCount 3 give Delivered for 0 to 6, Local for 7 to
				// 9, and NotAvailable from 10 on.
				result.Cloud = sequenceNumber < _store.RecordCount - _store.NotCommittedCount ? CloudState.Delivered : CloudState.Local;
				var fileRecord = _store.GetRecord(sequenceNumber);
				// The record is rebuilt without a crypter, so only data readable without
				// decryption is used for ShareXid.
				var xid = fileRecord == null ? null : RegisterRecord.FromFileRecord(fileRecord, null, null).ShareXid;
				// Sharing stays NotShared for records that carry no share id.
				if (xid != null)
				{
					string shared;
					// the sharing IDs that got the record when it went to the cloud (unknown for a record sent before a restart)
					result.Sharing = _store.SharedDataStore.TryGetValue(sequenceNumber, out shared) ? (shared == xid ? ShareState.Success : ShareState.Failed)
						: result.Cloud == CloudState.Delivered ? ShareState.DoneUnknown : ShareState.Pending;
				}
				return result;
			}
		}
		#endregion

		#region start and stop
		public bool CheckedStart()
		{
			// Starts only from Stopped, without progress reporting and without turning on the
			// auto-ready permission.
			return _activeState == RegisterState.Stopped && Start(null, false);
		}

		public bool CheckedStop()
		{
			if (_activeState == RegisterState.Stopped)
			{
				return false;
			}
			Stop();
			return true;
		}

		public void Start(bool autoTransitToReady)
		{
			Start(null, autoTransitToReady);
		}

		public bool Start(Action<int> startUpProgressDelegate)
		{
			return Start(startUpProgressDelegate, false);
		}

		/// <summary>
		/// Reads the store files (if any) and starts the cloud workers; returns false when the files are damaged.
		/// </summary>
		public bool Start(Action<int> startUpProgressDelegate, bool autoTransitToReady)
		{
			// Set before the lock and before the running check, so a call on a core that is
			// already running still turns on the permission. Only AllowTransitToReady moves an
			// already Loaded core on, though.
			_transitToReadyAllowed |= autoTransitToReady;
			lock (_mutex)
			{
				if (_activeState != RegisterState.Stopped)
				{
					// Returns true when the core is already loaded or running, without reading the
					// files again.
					return true;
				}
				SetActiveState(RegisterState.Loading);
				if (!File.Exists(RegisterFileName1) && !File.Exists(RegisterFileName2))
				{
					// With neither file present no store is opened, but progress 100 and
					// StartCloud still follow.
					SetActiveState(RegisterState.NotActivated);
				}
				else
				{
					RegisterFileStore store = null;
					HealthCode health;
					try
					{
						// OpenStore replaces _staticHeader and _dynamicHeader with managers around
						// these empty headers, and ReadFromFile fills them from disk.
						store = OpenStore(new StaticFileHeaderV7(), NewDynamicHeader());
						if (startUpProgressDelegate != null)
						{
							store.ReadFromFileProgress += startUpProgressDelegate;
						}
						health = store.ReadFromFile(true);
					}
					catch (Exception ex)
					{
						if (store != null)
						{
							store.Dispose();
						}
						OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Error, "REGFILE_OPEN", ex.Message));
						SetActiveState(RegisterState.Stopped);
						return false;
					}
					if (health != HealthCode.Healthy)
					{
						// On a damaged store the header managers stay replaced, but _store remains
						// null, so the core behaves as not loaded.
						store.Dispose();
						OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Error, "REGFILE_DEAD", "register files not readable: " + health));
						SetActiveState(RegisterState.Stopped);
						return false;
					}
					var header = _dynamicHeader.Header;
					if (header.EncryptionInformation != null)
					{
						// Each stored period key is turned back into key details, so records
						// written before a restart can be decrypted.
						foreach (var key in header.EncryptionInformation)
						{
							_periodKeys.AddKey(key.Key, new KeyDetailsV4(_staticHeader.RegisterNumber, key.Value));
						}
					}
					// Created only after the headers are read, because the generator takes its
					// generation history from the dynamic header.
					_fnGenerator = CreateFnGenerator();
					// Assigned last, so _store is only ever non-null for a fully read, healthy
					// store.
					_store = store;
					SetActiveState(RegisterState.Loaded);
					if (_transitToReadyAllowed)
					{
						SetActiveState(RegisterState.Ready);
					}
				}
			}
			if (startUpProgressDelegate != null)
			{
				startUpProgressDelegate(100);
			}
			// Runs outside the lock and also in the NotActivated case.
			StartCloud();
			return true;
		}

		public void Stop()
		{
			// The cloud is stopped before the lock is taken and the store disposed. Clearing the
			// period keys makes the next Start rebuild them from the header.
			StopCloud();
			lock (_mutex)
			{
				if (_store != null)
				{
					_store.Dispose();
					_store = null;
				}
				_periodKeys.Clear();
				SetActiveState(RegisterState.Stopped);
			}
		}

		public void AllowTransitToReady()
		{
			lock (_mutex)
			{
				_transitToReadyAllowed = true;
				if (_activeState == RegisterState.Loaded)
				{
					SetActiveState(RegisterState.Ready);
				}
			}
		}

		public string ReloadConfig()
		{
			Stop();
			// Null means the restart succeeded. Otherwise a fixed message is returned, and the
			// details are only in the Logging output.
			return Start(null, false) ? null : "register start failed";
		}

		public void Dispose()
		{
			Stop();
			_ivHasher.Dispose();
		}

		private static DynamicFileHeaderV7 NewDynamicHeader()
		{
			// Empty dictionaries, so the generator and the key code can index them without null
			// checks. ReadFromFile replaces them when files are read.
			return new DynamicFileHeaderV7
			{
				FiscalNumberGenerationHistory = new Dictionary<uint, Universal.Common.Collections.BitArrayEx>(),
				EncryptionInformation = new Dictionary<uint, byte[]>()
			};
		}

		private RegisterFileStore OpenStore(StaticFileHeaderV7 staticHeader, DynamicFileHeaderV7 dynamicHeader)
		{
			// Side effect: both header manager fields always point at the headers of the store
			// just opened, and the rest of the class reads headers through them.
			_staticHeader = new StaticHeaderManager(staticHeader);
			_dynamicHeader = new DynamicHeaderManager(dynamicHeader);
			var configurator = new StoreConfigurator
			{
				MaxFileSize = _config.MaxFileSize,
				Version = StoreVersion,
				StaticHeaderMaxLength = StaticFileHeaderV7.MaxLength,
				DynamicHeaderMaxLength = DynamicFileHeaderV7.MaxLength,
				UseInternalFileHeader = true,
				StaticHeaderManager = _staticHeader,
				DynamicHeaderManager = _dynamicHeader
			};
			configurator.AddFile(RegisterFileName1);
			configurator.AddFile(RegisterFileName2);
			var store = new RegisterFileStore(configurator);
			// Store log messages are passed on through this core's Logging event.
			store.Logging += (sender, e) => OnLogging(e);
			return store;
		}

		private FiscalNumberGenerator CreateFnGenerator()
		{
			// Pool mode follows the same test as IsSubRegister: a non-empty SubRegisterId.
			return new FiscalNumberGenerator(!string.IsNullOrEmpty(_config.SubRegisterId), _staticHeader.Header.MaxDaysBack,
				_dynamicHeader.Header.FiscalNumberGenerationHistory, null, null);
		}

		/// <summary>
		/// Writes the fiscal number history of the generator into the dynamic header and saves it.
		/// </summary>
		private void StoreFnHistory()
		{
			lock (_mutex)
			{
				// A copy is stored, so generating later numbers does not change the header until
				// the next StoreFnHistory or StoreRecord.
				_dynamicHeader.Header.FiscalNumberGenerationHistory = _fnGenerator.HistoryCopy();
				_dynamicHeader.NotifyChanged();
			}
		}
		#endregion

		#region activation
		/// <summary>
		/// Gets the registration data for the activation number from the cloud and creates the store files.
		/// </summary>
		public RegisterResponse Activate(string raNumber)
		{
			// A non-null RegisterNumber means a store is loaded.
			if (RegisterNumber != null)
			{
				return new RegisterResponse { Kind = RegisterResponseKind.None, Message = "register already activated" };
			}
			if (string.IsNullOrWhiteSpace(raNumber))
			{
				return new RegisterResponse { Kind = RegisterResponseKind.ErrorArgumentMissing, Message = "RAN" };
			}
			DaldevexConfigResponse config;
			try
			{
				var request = new DaldevexConfigRequest
				{
					RequestSecret = raNumber,
					RegisterNumber = raNumber.Split('-')[0]
				};
				config = _cloud.DaldevexConfig(request);
			}
			catch (Exception ex)
			{
				OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Error, "ACTIVATION_CLOUD", ex.Message));
				return new RegisterResponse { Kind = RegisterResponseKind.None, Message = "activation failed: " + ex.Message };
			}
			if (config == null || config.RegMain == null)
			{
				return new RegisterResponse { Kind = RegisterResponseKind.None, Message = "no registration data" };
			}
			// The regmain is written only after the store was created, and with force, so it
			// replaces any regmain file that is already there.
			var result = CreateRegister(config.RegMain);
			if (result.Kind == RegisterResponseKind.Success)
			{
				SetRegmain(config.RegMain, true);
			}
			return result;
		}

		/// <summary>
		/// Creates the store files from the registration data (regmain.xml) and stores the period key entry.
		/// </summary>
		private RegisterResponse CreateRegister(byte[] regMain)
		{
			StaticFileHeaderV7 staticHeader;
			try
			{
				// XmlSerializer reports malformed data as InvalidOperationException. Other
				// exceptions, such as a root element of another type, are not caught here.
				staticHeader = (StaticFileHeaderV7)new XmlSerializer(typeof(StaticFileHeaderV7)).Deserialize(new MemoryStream(regMain));
			}
			catch (InvalidOperationException ex)
			{
				return new RegisterResponse { Kind = RegisterResponseKind.None, Message = "registration data unreadable: " + ex.Message };
			}
			// Checked before the lock, so bad registration data never creates directories or
			// files.
			if (!FiscalNumber.IsValidRegisterNumber(staticHeader.RegisterNumber))
			{
				return new RegisterResponse { Kind = RegisterResponseKind.None, Message = "invalid register number" };
			}
			lock (_mutex)
			{
				if (_store != null)
				{
					return new RegisterResponse { Kind = RegisterResponseKind.None, Message = "register already activated" };
				}
				// Existing files block creation, so a store that failed to open cannot be
				// overwritten by a new activation.
				if (File.Exists(RegisterFileName1) || File.Exists(RegisterFileName2))
				{
					return new RegisterResponse { Kind = RegisterResponseKind.None, Message = "register files exist" };
				}
				foreach (var file in new[] { RegisterFileName1, RegisterFileName2 })
				{
					Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
				}
				Directory.CreateDirectory(ExportPath);
				RegisterFileStore store;
				try
				{
					store = OpenStore(staticHeader, NewDynamicHeader());
				}
				catch (ArgumentException ex)
				{
					return new RegisterResponse { Kind = RegisterResponseKind.None, Message = ex.Message }; // e.g. MaxFileSize below the headers
				}
				// Assigned before the key entry because StoreRecord writes to _store.
				_store = store;
				_fnGenerator = CreateFnGenerator();

				// the period key is valid for the entries after its own key entry
				var key = PeriodKeys.GenerateRandomKey(staticHeader.RegisterNumber, EncryptionStandardV4.Ccm1, _store.RecordCount);
				// Packed into the dynamic header so Start can rebuild the key from it after a
				// restart.
				_dynamicHeader.Header.EncryptionInformation[PeriodCode] = key.Packed;
				_periodKeys.AddKey(PeriodCode, key);
				// A KeyChange entry gets no fiscal number, because StoreRecord generates numbers
				// only for transactions.
				var response = StoreRecord(new RegisterRecord(RegisterEntryType.KeyChange), null, null, _referenceTime.RoundedNow);
				if (response.Kind != RegisterResponseKind.Success)
				{
					// On failure the store is disposed and _store reset. The key stays in
					// _periodKeys and in the header object.
					_store = null;
					store.Dispose();
					return response;
				}
				SetActiveState(RegisterState.Loaded);
				if (_transitToReadyAllowed)
				{
					SetActiveState(RegisterState.Ready);
				}
			}
			StartCloud();
			return new RegisterResponse { Kind = RegisterResponseKind.Success };
		}
		#endregion

		#region register entries
		public RegisterResponse RegisterTransaction(Collection<CommandParameter> cparameters)
		{
			return RegisterTransaction(cparameters, null);
		}

		/// <summary>
		/// Registers a transaction (TRA): CI and TN are mandatory, FN is generated unless one is given.
		/// </summary>
		public RegisterResponse RegisterTransaction(Collection<CommandParameter> cparameters, byte[] binaryData)
		{
			var parameters = cparameters ?? new Collection<CommandParameter>();
			// Reports the first mandatory name that is missing, in the order of
			// MandatoryTransactionParameter.
			var missing = RegisterConstants.MandatoryTransactionParameter.FirstOrDefault(m => GetValue(parameters, m) == null);
			if (missing != null)
			{
				return new RegisterResponse { Kind = RegisterResponseKind.ErrorArgumentMissing, Message = missing };
			}
			var ci = GetValue(parameters, ParameterConstants.CashRegisterIdentification);
			var tn = GetValue(parameters, ParameterConstants.TransactionNumber);
			var fn = GetValue(parameters, ParameterConstants.TransactionFiscalNumber);
			lock (_mutex)
			{
				if (_store == null)
				{
					// Throws when not activated, while LogEvent returns null in the same case.
					throw new InvalidOperationException("register not activated");
				}
				if (!Regex.IsMatch(ci, CiPattern))
				{
					return new RegisterResponse { Kind = RegisterResponseKind.ErrorArgumentRange, Message = ParameterConstants.CashRegisterIdentification };
				}
				if (!Regex.IsMatch(tn, TnPattern))
				{
					return new RegisterResponse { Kind = RegisterResponseKind.ErrorArgumentRange, Message = ParameterConstants.TransactionNumber };
				}
				DateTimeOffset date;
				var error = CheckTotalAndDate(parameters, out date);
				if (error != null)
				{
					return error;
				}
				string reason;
				// A given fiscal number must be well-formed and issued for this register number.
				if (fn != null && (!FiscalNumber.IsValidFiscalNumber(fn, out reason) || new FiscalNumber(fn).RegisterNumber != RegisterNumber))
				{
					return new RegisterResponse { Kind = RegisterResponseKind.ErrorFiscalNumberInvalid, Message = fn };
				}
				var duplicate = _store.DupeTransactionEntry(ci, tn, fn);
				if (duplicate != null)
				{
					// Repeating the same transaction number is not an error: the first entry's
					// sequence, number, date and time are returned, and nothing new is stored.
					if (duplicate.TransactionNumber == tn)
					{
						return new RegisterResponse
						{
							Kind = RegisterResponseKind.SuccessDuplicate,
							SequenceNumber = duplicate.SequenceNumber,
							FiscalNumber = duplicate.FiscalNumber,
							TransactionDate = duplicate.TransactionDate.ToString(CultureInfo.InvariantCulture),
							TransactionTime = duplicate.TransactionTime
						};
					}
					// A duplicate with no transaction number does not block the new entry, and
					// storing goes on.
					if (duplicate.TransactionNumber != null)
					{
						// the given fiscal number is already used by another transaction
						return new RegisterResponse { Kind = RegisterResponseKind.ErrorDoubleCancellation, Message = fn };
					}
				}
				var record = new RegisterRecord(RegisterEntryType.Transaction);
				AddParameters(record, parameters);
				// D and T from the parameters are skipped by AddParameters and written by
				// StoreRecord from the checked date.
				return StoreRecord(record, binaryData, fn, date);
			}
		}

		/// <summary>
		/// Issues a fiscal number for a transaction of the given date (FIXFN D=) and records it.
		/// </summary>
		public RegisterResponse FixFnForTransaction(Collection<CommandParameter> cparameters)
		{
			// No CI/TN or duplicate check here. Passing a null fiscal number makes StoreRecord
			// generate one for the date.
			var parameters = cparameters ?? new Collection<CommandParameter>();
			lock (_mutex)
			{
				if (_store == null)
				{
					throw new InvalidOperationException("register not activated");
				}
				DateTimeOffset date;
				var error = CheckTotalAndDate(parameters, out date);
				if (error != null)
				{
					return error;
				}
				var record = new RegisterRecord(RegisterEntryType.Transaction);
				AddParameters(record, parameters);
				return StoreRecord(record, null, null, date);
			}
		}

		/// <summary>
		/// Registers a reference (REF TFN=) from a fiscal number to a target fiscal number.
		/// </summary>
		public RegisterResponse RegisterReference(Collection<CommandParameter> cparameters, byte[] binaryData)
		{
			var parameters = cparameters ?? new Collection<CommandParameter>();
			var missing = RegisterConstants.MandatoryReferenceFnParameter.FirstOrDefault(m => GetValue(parameters, m) == null);
			if (missing != null)
			{
				return new RegisterResponse { Kind = RegisterResponseKind.ErrorArgumentMissing, Message = missing };
			}
			var tfn = GetValue(parameters, ParameterConstants.TargetFiscalNumber);
			string reason;
			// TFN is checked before the lock and may belong to another register. Only its register
			// number and day code are added to the record.
			if (!FiscalNumber.IsValidFiscalNumber(tfn, out reason))
			{
				return new RegisterResponse { Kind = RegisterResponseKind.ErrorFiscalNumberInvalid, Message = reason };
			}
			lock (_mutex)
			{
				if (_store == null)
				{
					throw new InvalidOperationException("register not activated");
				}
				var target = new FiscalNumber(tfn);
				var record = new RegisterRecord(RegisterEntryType.Reference);
				AddParameters(record, parameters);
				record.SetParameter(ParameterConstants.TargetFiscalNumberRegisterNew, target.RegisterNumber, false);
				record.SetParameter(ParameterConstants.TargetFiscalNumberDateNew, target.DayCode, false);
				// The FN parameter may be missing, and then the reference is stored without a
				// fiscal number.
				return StoreRecord(record, binaryData, GetValue(parameters, ParameterConstants.TransactionFiscalNumber), _referenceTime.RoundedNow);
			}
		}

		/// <summary>
		/// Registers an attachment (ATT AT= FN= BIN=) to a fiscal number of this register.
		/// </summary>
		public RegisterResponse RegisterAttachment(Collection<CommandParameter> cparameters, byte[] data)
		{
			var parameters = cparameters ?? new Collection<CommandParameter>();
			var missing = RegisterConstants.MandatoryAttachmentParameter.FirstOrDefault(m => GetValue(parameters, m) == null);
			if (missing != null)
			{
				return new RegisterResponse { Kind = RegisterResponseKind.ErrorArgumentMissing, Message = missing };
			}
			int attachmentType;
			// NumberStyles.None accepts digits only, so "-1", "+3" and " 3" are range errors.
			if (!int.TryParse(GetValue(parameters, ParameterConstants.AttachmentType), NumberStyles.None, CultureInfo.InvariantCulture, out attachmentType))
			{
				return new RegisterResponse { Kind = RegisterResponseKind.ErrorArgumentRange, Message = ParameterConstants.AttachmentType };
			}
			// The data length must be between 1 and MaxAttachmentSize bytes. With the default,
			// 1048576 passes and 1048577 fails.
			if (data == null || data.Length == 0 || data.Length > MaxAttachmentSize)
			{
				return new RegisterResponse { Kind = RegisterResponseKind.ErrorArgumentRange, Message = ParameterConstants.BinaryLength };
			}
			var fn = GetValue(parameters, ParameterConstants.TransactionFiscalNumber);
			string reason;
			if (!FiscalNumber.IsValidFiscalNumber(fn, out reason))
			{
				return new RegisterResponse { Kind = RegisterResponseKind.ErrorFiscalNumberInvalid, Message = reason };
			}
			lock (_mutex)
			{
				if (_store == null)
				{
					throw new InvalidOperationException("register not activated");
				}
				if (new FiscalNumber(fn).RegisterNumber != RegisterNumber)
				{
					return new RegisterResponse { Kind = RegisterResponseKind.ErrorFiscalNumberIsForeign, Message = fn };
				}
				// Only one attachment per fiscal number and attachment type. A repeat returns the
				// existing sequence number.
				var duplicate = _store.DupeAttachmentEntry(fn, attachmentType);
				if (duplicate != null)
				{
					return new RegisterResponse { Kind = RegisterResponseKind.SuccessDuplicate, SequenceNumber = duplicate.SequenceNumber };
				}
				var record = new RegisterRecord(RegisterEntryType.Attachment);
				AddParameters(record, parameters);
				// Overwrites the text AT from AddParameters with the parsed integer.
				record.SetParameter(ParameterConstants.AttachmentType, attachmentType, false);
				return StoreRecord(record, data, fn, _referenceTime.RoundedNow);
			}
		}

		public RegisterResponse LogEvent(string logSourceType, string logCode, ICollection<CommandParameter> parameters)
		{
			return LogEvent(logSourceType, logCode, parameters, null);
		}

		/// <summary>
		/// Registers a log entry (LOG LC=); returns null while the register is not activated.
		/// </summary>
		public RegisterResponse LogEvent(string logSourceType, string logCode, ICollection<CommandParameter> parameters, byte[] binaryData)
		{
			if (string.IsNullOrWhiteSpace(logCode))
			{
				return new RegisterResponse { Kind = RegisterResponseKind.ErrorArgumentMissing, Message = ParameterConstants.LogCode };
			}
			lock (_mutex)
			{
				if (_store == null)
				{
					// Null rather than an error response, so callers can log before activation
					// without special handling.
					return null;
				}
				var record = new RegisterRecord(RegisterEntryType.Log);
				if (parameters != null)
				{
					AddParameters(record, parameters);
				}
				// Set after AddParameters, so these values replace any LC or source type passed
				// among the parameters.
				record.SetParameter(ParameterConstants.LogCode, logCode, false);
				record.SetParameter(ParameterConstants.LogSourceTypeNew, logSourceType, false);
				var response = StoreRecord(record, binaryData, null, _referenceTime.RoundedNow);
				response.FiscalNumber = null;
				return response;
			}
		}

		/// <summary>
		/// Checks the total (T=) and takes the transaction date from D= (or the reference time).
		/// </summary>
		private RegisterResponse CheckTotalAndDate(IEnumerable<CommandParameter> parameters, out DateTimeOffset date)
		{
			date = _referenceTime.RoundedNow;
			decimal total;
			var t = GetValue(parameters, ParameterConstants.Total);
			// T is optional. When present it must parse as an invariant decimal: "-12.50" passes,
			// "abc" is a range error. The value is only checked here; StoreRecord reads the total
			// from the record.
			if (t != null && !decimal.TryParse(t, NumberStyles.Number, CultureInfo.InvariantCulture, out total))
			{
				return new RegisterResponse { Kind = RegisterResponseKind.ErrorArgumentRange, Message = ParameterConstants.Total };
			}
			var d = GetValue(parameters, ParameterConstants.TransactionDate);
			if (d != null)
			{
				DateTimeOffset given;
				if (!DateTimeOffset.TryParse(d, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out given))
				{
					return new RegisterResponse { Kind = RegisterResponseKind.ErrorArgumentRange, Message = ParameterConstants.TransactionDate };
				}
				// A D of up to 10 characters counts as a date only and takes its time of day and
				// offset from the reference time. A longer D is used exactly as parsed.
				date = d.Length > 10 ? given : new DateTimeOffset(given.Date.Add(date.TimeOfDay), date.Offset);
			}
			return null;
		}

		private static string GetValue(IEnumerable<CommandParameter> parameters, string key)
		{
			// The last occurrence of a key wins, and a missing key gives null. The parameter list
			// itself must not be null.
			var parameter = parameters.LastOrDefault(p => p.Key == key);
			return parameter == null ? null : parameter.Value;
		}

		private static void AddParameters(RegisterRecord record, IEnumerable<CommandParameter> parameters)
		{
			foreach (var parameter in parameters)
			{
				// D and T are left out because StoreRecord always sets them from the resolved
				// date.
				if (parameter.Key == ParameterConstants.TransactionDate || parameter.Key == ParameterConstants.TransactionTime)
				{
					continue;
				}
				record.SetParameter(parameter.Key, parameter.Value, parameter.IsPublic);
			}
		}

		/// <summary>
		/// Completes the record (FN, date, time, totals), encrypts and stores it, updates the headers and queues it
		/// for the cloud. A transaction without a fiscal number gets a new one. Call under <see cref="_mutex"/>.
		/// </summary>
		private RegisterResponse StoreRecord(RegisterRecord record, byte[] binaryData, string fiscalNumber, DateTimeOffset date)
		{
			// The register timestamp is always the reference time, while D and T come from the
			// date passed in, which can be another day.
			var now = _referenceTime.RoundedNow;
			var generated = false;
			var throttle = TimeSpan.Zero;
			// Numbers are generated only for transactions without a given FN. The generator
			// throwing InvalidOperationException is reported as out of backup days, and a null
			// response as an empty pool.
			if (fiscalNumber == null && record.EntryType == RegisterEntryType.Transaction)
			{
				FiscalNumberResponse fnResponse;
				try
				{
					fnResponse = _fnGenerator.Generate(RegisterNumber, date.Year, date.Month, date.Day);
				}
				catch (InvalidOperationException ex)
				{
					return new RegisterResponse { Kind = RegisterResponseKind.ErrorOutOfBackupDays, Message = ex.Message };
				}
				if (fnResponse == null)
				{
					return new RegisterResponse { Kind = RegisterResponseKind.ErrorFiscalNumberPoolDepleted };
				}
				fiscalNumber = fnResponse.FiscalNumber;
				throttle = fnResponse.Throttle;
				generated = true;
			}

			// The next sequence number is the current record count. It is safe only under _mutex,
			// so two calls cannot take the same number.
			var sequenceNumber = _store.RecordCount;
			var header = _dynamicHeader.Header;
			var total = record.Total;
			record.SequenceNumber = (int)sequenceNumber;
			record.SetParameter(ParameterConstants.RegisterTimestampNew, now, false);
			// D is stored as an integer of the form yyyyMMdd and T as text HH:mm:ss.
			record.SetParameter(ParameterConstants.TransactionDate, int.Parse(date.ToString("yyyyMMdd", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture), false);
			record.SetParameter(ParameterConstants.TransactionTime, date.ToString("HH:mm:ss", CultureInfo.InvariantCulture), false);
			if (fiscalNumber != null)
			{
				record.SetParameter(ParameterConstants.TransactionFiscalNumber, fiscalNumber, false);
			}
			if (record.EntryType == RegisterEntryType.Transaction)
			{
				// A running total: header 100.00 plus T=25.50 gives 125.50. A transaction without
				// T adds 0.
				record.GrandTotal = header.GrandTotal + (total ?? 0m);
			}
			if (record.ShareXid != null)
			{
				// what the sharing IDs get when the record goes to the cloud: its data key and its clear key data (one RSA block)
				var clear = record.GetParametersCloned();
				// The data key of this sequence number, so a sharing recipient can decrypt this
				// one record.
				record.LocalSharedDataKeyBase64 = Convert.ToBase64String(_periodKeys.GetKeyDetails(RegisterNumber, PeriodCode, sequenceNumber));
				// Only the FN, D, T and total parameters the record actually has are joined as
				// key=value pairs, separated by spaces.
				record.LocalSharedHead = string.Join(" ", new[] { ParameterConstants.TransactionFiscalNumber, ParameterConstants.TransactionDate,
					ParameterConstants.TransactionTime, ParameterConstants.Total }.Where(clear.ContainsKey).Select(k => k + "=" + clear[k]));
			}

			IInitializationVectorGenerator ivGenerator;
			var crypter = CreateCrypter(sequenceNumber, out ivGenerator);
			// The crypter and IV generator may be null when no period key exists yet.
			var parts = record.Seal(ivGenerator, crypter, binaryData);

			// headers go to the file together with the record; roll them back when the record does not fit
			_dynamicHeader.SuspendDataChange(false, true);
			RecordOperation operation = null;
			try
			{
				header = _dynamicHeader.Header;
				header.RegisterLastWrite = now;
				if (generated)
				{
					header.FiscalNumberGenerationHistory = _fnGenerator.HistoryCopy();
				}
				if (record.EntryType == RegisterEntryType.Transaction)
				{
					header.IncreaseGrandTotals(total ?? 0m);
				}
				header.IncreaseLocalTotals();
				// The record and the headers changed above are written together. The returned
				// operation tells whether the record was really added.
				operation = _store.AddRecord(parts[0], parts[1], parts[2]);
			}
			catch (IOException ex)
			{
				// Only IOException is caught. Any other exception still rolls the headers back in
				// finally and then propagates.
				OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Error, "REGFILE_WRITE", ex.Message));
			}
			finally
			{
				if (operation == null || operation.Reason != RecordOperation.Reasons.Added)
				{
					_dynamicHeader.RollbackDataChange();
				}
				_dynamicHeader.ResumeDataChange(false, false);
			}
			if (operation == null || operation.Reason != RecordOperation.Reasons.Added)
			{
				if (generated)
				{
					// The generated number is handed back to the generator so it can be issued
					// again. Every kind of failure is reported as ErrorRegisterFull.
					_fnGenerator.UndoGeneration(fiscalNumber);
				}
				return new RegisterResponse { Kind = RegisterResponseKind.ErrorRegisterFull };
			}

			// Queued only after the record is on disk, so the cloud never sees an entry that was
			// not stored.
			EnqueueForCloud(record);
			_lastThrottle = throttle;
			TimeSpan ignored;
			return new RegisterResponse
			{
				Kind = RegisterResponseKind.Success,
				SequenceNumber = operation.SequenceNumber,
				FiscalNumber = fiscalNumber,
				TransactionDate = date.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
				TransactionTime = date.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
				WarningCodes = GetWarningCodes(out ignored),
				Throttle = throttle
			};
		}

		/// <summary>
		/// AES-CCM with the period data key of the sequence number; null before the first period key.
		/// </summary>
		private SymmetricAesCcmCrypter CreateCrypter(uint sequenceNumber, out IInitializationVectorGenerator ivGenerator)
		{
			ivGenerator = null;
			var key = RegisterNumber == null ? null : _periodKeys.GetKeyDetails(RegisterNumber, PeriodCode, sequenceNumber);
			if (key == null)
			{
				return null;
			}
			// The IV depends only on the sequence number, so encryption and every later decryption
			// of the same record get the same IV.
			ivGenerator = new FileLayer.SequenceNumberIV(_ivHasher, (int)sequenceNumber);
			return new SymmetricAesCcmCrypter(key, MacBitSize);
		}
		#endregion

		#region reading entries
		/// <summary>
		/// Rebuilds the record of a stored file record with its decrypted parameters.
		/// </summary>
		internal RegisterRecord ToRegisterRecord(FileRecord fileRecord)
		{
			lock (_mutex)
			{
				IInitializationVectorGenerator ivGenerator;
				var crypter = CreateCrypter(fileRecord.SequenceNumber, out ivGenerator);
				// The same key and IV derivation as StoreRecord, so parameters decrypt with the
				// key that sealed them.
				return RegisterRecord.FromFileRecord(fileRecord, ivGenerator, crypter);
			}
		}

		/// <summary>
		/// Decrypts the binary content of a stored file record.
		/// </summary>
		internal byte[] DecryptBinary(FileRecord fileRecord)
		{
			lock (_mutex)
			{
				var data = fileRecord.GetFileData3();
				if (data.Length == 0)
				{
					// An empty binary part is returned as is without building a crypter.
					return data;
				}
				IInitializationVectorGenerator ivGenerator;
				var crypter = CreateCrypter(fileRecord.SequenceNumber, out ivGenerator);
				// Without a period key the bytes are returned as stored.
				return crypter == null ? data : CryptoHelper.Decrypt(ivGenerator, crypter, data, 0);
			}
		}

		public RegisterRetrieveResponse GetDecryptedDetailData(uint sq)
		{
			lock (_mutex)
			{
				if (_store == null)
				{
					throw new InvalidOperationException("register not activated");
				}
				var fileRecord = _store.GetRecord(sq);
				if (fileRecord == null)
				{
					// A missing record below RecordCount is reported as an empty row, and one at
					// or beyond the count as not found.
					return new RegisterRetrieveResponse { Kind = sq < _store.RecordCount ? RegisterResponseKind.RowIsEmpty : RegisterResponseKind.RowNotFound };
				}
				return new RegisterRetrieveResponse
				{
					Kind = RegisterResponseKind.Success,
					Parameters = ToRegisterRecord(fileRecord).GetParametersCloned(),
					Buffer = DecryptBinary(fileRecord)
				};
			}
		}

		/// <summary>
		/// Gives the data key of an entry (GETKEY).
		/// </summary>
		public RegisterRetrieveResponse GetDecryptionKey(uint sq)
		{
			lock (_mutex)
			{
				if (_store == null || _store.GetRecord(sq) == null)
				{
					return new RegisterRetrieveResponse { Kind = RegisterResponseKind.RowNotFound };
				}
				var key = _periodKeys.GetKeyDetails(RegisterNumber, PeriodCode, sq);
				// A record that exists but has no key for its sequence number gives RowIsEmpty
				// with a null buffer.
				return new RegisterRetrieveResponse { Kind = key == null ? RegisterResponseKind.RowIsEmpty : RegisterResponseKind.Success, Buffer = key };
			}
		}

		/// <summary>
		/// The newest entries first, filtered as LIST asks.
		/// </summary>
		public ICollection<RegisterRecord> GetLastTransactions(int maxEntries = 5, string ciLimit = null, DateTime? onDate = null,
			DateTime? beforeDate = null, DateTime? sinceDate = null, string commandType = null, int? startSq = null, int? finalsq = null)
		{
			var result = new List<RegisterRecord>();
			lock (_mutex)
			{
				if (_store == null)
				{
					return result;
				}
				// Walks from the newest record down. A maxEntries of zero or less means no limit.
				// For example, RecordCount 20, startSq 5, finalsq 10 and maxEntries 5 skip 19 to
				// 11 without reading them and return 10 down to 6 when all match.
				for (long sq = (long)_store.RecordCount - 1; sq >= 0 && (maxEntries <= 0 || result.Count < maxEntries); sq--)
				{
					if ((finalsq != null && sq > finalsq.Value) || (startSq != null && sq < startSq.Value))
					{
						continue;
					}
					var fileRecord = _store.GetRecord((uint)sq);
					if (fileRecord == null)
					{
						// Stops at the first record that cannot be read, so older records behind
						// it are never listed.
						break;
					}
					var record = ToRegisterRecord(fileRecord);
					var time = RecordTime(record);
					if ((ciLimit != null && record.CashRegisterIdentification != ciLimit)
						|| (commandType != null && !string.Equals(ContainerDetailDataRepresentation.CommandOf(record.EntryType), commandType, StringComparison.OrdinalIgnoreCase))
						|| (onDate != null && time.Date != onDate.Value.Date)
						|| (beforeDate != null && time >= beforeDate.Value)
						|| (sinceDate != null && time < sinceDate.Value))
					{
						continue;
					}
					result.Add(record);
				}
			}
			return result;
		}

		private static DateTime RecordTime(RegisterRecord record)
		{
			DateTime result;
			var text = record.TransactionDate.ToString(CultureInfo.InvariantCulture) + " " + record.TransactionTime;
			// Built from D and T. If they do not parse as yyyyMMdd HH:mm:ss, the record's
			// timestamp is used instead.
			return DateTime.TryParseExact(text, "yyyyMMdd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out result)
				? result
				: record.TimeStamp.DateTime;
		}

		#endregion
	}
}
