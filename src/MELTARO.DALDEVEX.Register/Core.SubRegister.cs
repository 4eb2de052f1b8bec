using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Serialization;
using MELTARO.Agent.FR.Declarations;
using MELTARO.DALDEVEX.CloudClient;
using MELTARO.DALDEVEX.Common;
using MELTARO.DALDEVEX.Common.Protocol;

namespace MELTARO.DALDEVEX.Register
{
	/// <summary>
	/// Master and sub-register side of the register core: regmain, fiscal number pool and outstanding lines.
	/// </summary>
	public partial class Core
	{
		/// <summary>
		/// Cached regmain bytes. Null until GetRegmain has read the file or SetRegmain has written
		/// it; after that, calls use the cache instead of the file.
		/// </summary>
		private byte[] _regMain;
		/// <summary>
		/// Serials received from the master before this register has a register number. FillPool
		/// moves them into the generator and then empties the list.
		/// </summary>
		private readonly List<string> _pendingPool = new List<string>();
		private List<SubRegisterInfo> _subRegisters;
		/// <summary>
		/// Volatile because it can be set from any thread. HeartbeatToMaster reads it once into a
		/// local, so a null set later cannot break a heartbeat already running.
		/// </summary>
		private volatile PartnerDaldevexServerInfo _activePartner;

		/// <summary>A sub-register takes its fiscal numbers from a pool and hands its records to its master.</summary>
		private bool IsSubRegister { get { return !string.IsNullOrEmpty(_config.SubRegisterId); } }

		/// <summary>
		/// regmain.xml and subregisters.xml are kept in the folder of the first store file.
		/// </summary>
		private string RegisterFolder { get { return Path.GetDirectoryName(Path.GetFullPath(RegisterFileName1)); } }

		private string RegmainFileName { get { return Path.Combine(RegisterFolder, "regmain.xml"); } }

		private string SubRegistersFileName { get { return Path.Combine(RegisterFolder, "subregisters.xml"); } }

		/// <summary>
		/// Gets the registration data file.
		/// </summary>
		public RegisterRetrieveResponse GetRegmain()
		{
			// Once the bytes are cached, the file is not read again, so changes made to it by
			// other means are not seen.
			var data = _regMain;
			if (data == null && File.Exists(RegmainFileName))
			{
				data = _regMain = File.ReadAllBytes(RegmainFileName);
			}
			return new RegisterRetrieveResponse
			{
				Kind = data != null ? RegisterResponseKind.Success : RegisterResponseKind.RowNotFound,
				Buffer = data,
			};
		}

		/// <summary>
		/// Sets the registration data file.
		/// </summary>
		public void SetRegmain(byte[] data, bool force)
		{
			if (data == null)
			{
				throw new ArgumentNullException("data");
			}
			// Without force, an existing file is kept and the cache stays as it was. Activate
			// passes true so that data from the cloud replaces it.
			if (!force && File.Exists(RegmainFileName))
			{
				return;
			}
			// The folder may not exist yet, because regmain can be set before the store files are
			// created.
			Directory.CreateDirectory(RegisterFolder);
			File.WriteAllBytes(RegmainFileName, data);
			_regMain = data;
		}

		#region master side

		private List<SubRegisterInfo> SubRegisters
		{
			get
			{
				// Loaded once. A missing file gives an empty list, which is only written to disk
				// by SaveSubRegisters.
				if (_subRegisters == null)
				{
					_subRegisters = new List<SubRegisterInfo>();
					if (File.Exists(SubRegistersFileName))
					{
						using (var stream = File.OpenRead(SubRegistersFileName))
						{
							_subRegisters = (List<SubRegisterInfo>)new XmlSerializer(typeof(List<SubRegisterInfo>)).Deserialize(stream);
						}
					}
				}
				return _subRegisters;
			}
		}

		private void SaveSubRegisters()
		{
			// File.Create truncates the file, so the whole list is rewritten each time.
			using (var stream = File.Create(SubRegistersFileName))
			{
				new XmlSerializer(typeof(List<SubRegisterInfo>)).Serialize(stream, SubRegisters);
			}
		}

		private SubRegisterInfo FindSubRegister(string subid)
		{
			int id;
			// Ids are integers. A subid that is not numeric or does not fit in an int gives null,
			// and callers treat null as an unknown sub-register.
			return int.TryParse(subid, NumberStyles.Integer, CultureInfo.InvariantCulture, out id)
				? SubRegisters.FirstOrDefault(s => s.SubRegisterId == id)
				: null;
		}

		/// <summary>
		/// Allocates and persists a new sub-register id.
		/// </summary>
		public string RegisterSubRegister()
		{
			lock (_mutex)
			{
				// The next id is the highest id plus one, so ids freed by removed entries are not
				// handed out below the maximum. For example, ids 1, 2 and 5 give 6; an empty list
				// gives 1.
				var info = new SubRegisterInfo(SubRegisters.Count == 0 ? 1 : SubRegisters.Max(s => s.SubRegisterId) + 1)
				{
					State = "REGISTERED"
				};
				SubRegisters.Add(info);
				SaveSubRegisters();
				return info.SubRegisterId.ToString(CultureInfo.InvariantCulture);
			}
		}

		/// <summary>
		/// Takes fiscal numbers of today out of this register's generator for a sub-register.
		/// </summary>
		public Collection<int> ReserveFnSerials(string subid, int amount)
		{
			var result = new Collection<int>();
			lock (_mutex)
			{
				var info = FindSubRegister(subid);
				if (info == null)
				{
					throw new InvalidOperationException("unknown subregister " + subid);
				}
				var day = ReferenceDateTimeOffset;
				// Stops early when the generator returns null, so the result can hold fewer than
				// amount. An amount of zero or less gives an empty collection, but both files are
				// still saved.
				for (int i = 0; i < amount; i++)
				{
					var generated = _fnGenerator.Generate(RegisterNumber, day.Year, day.Month, day.Day);
					if (generated == null)
					{
						break;
					}
					var fn = new FiscalNumber(generated.FiscalNumber);
					// Year offset, month, day and serial are packed into one int for the master to
					// pass on. The sub-register unpacks it with SubNumber.FromInt.
					int serial = new SubNumber(fn.YearOffset, fn.Month, fn.Day, fn.Serial).ToInt32();
					result.Add(serial);
					info.FnSerials.Add(serial);
				}
				StoreFnHistory();
				SaveSubRegisters();
			}
			return result;
		}

		/// <summary>
		/// Keeps the state a sub-register reported with its heartbeat.
		/// </summary>
		public void UpdateSubRegisterStatus(string subid, HeartbeatData data)
		{
			lock (_mutex)
			{
				var info = FindSubRegister(subid);
				if (info != null && data != null)
				{
					info.State = string.Format(CultureInfo.InvariantCulture, "D={0:o} SV={1} QL={2}",
						data.CurrentSystemTime, data.PackageVersion, data.QueueLength);
				}
			}
		}

		/// <summary>
		/// The sub-register list for the cloud heartbeat (gzip of its XML), null without sub-registers.
		/// </summary>
		private byte[] CompressedMasterData()
		{
			lock (_mutex)
			{
				// Avoids loading the lazy list when it has not been loaded and there is no file. A
				// sub-register never reports a list.
				if (IsSubRegister || (_subRegisters == null && !File.Exists(SubRegistersFileName)) || SubRegisters.Count == 0)
				{
					return null;
				}
				using (var output = new MemoryStream())
				{
					// leaveOpen is true because disposing the GZipStream writes the gzip trailer.
					// ToArray is only complete after that dispose.
					using (var zip = new GZipStream(output, CompressionMode.Compress, true))
					{
						new XmlSerializer(typeof(List<SubRegisterInfo>)).Serialize(zip, SubRegisters);
					}
					return output.ToArray();
				}
			}
		}

		#endregion

		#region sub-register side

		public void AddToPool(Collection<string> serials, string subid)
		{
			foreach (var serial in serials)
			{
				AddToPool(serial, subid);
			}
		}

		/// <summary>
		/// Takes a fiscal number serial (as given by the master) into the pool; it is usable once the register
		/// number is known (SubActivate).
		/// </summary>
		public void AddToPool(string serial, string subId)
		{
			lock (_mutex)
			{
				_pendingPool.Add(serial);
				// Serials wait here until the generator and register number exist. SubActivate
				// flushes them once CreateRegister has succeeded.
				if (_fnGenerator != null && RegisterNumber != null && IsSubRegister)
				{
					FillPool();
				}
			}
		}

		private void FillPool()
		{
			foreach (var serial in _pendingPool)
			{
				// Each serial must be an invariant integer in the form ReserveFnSerials produced
				// on the master.
				var sn = SubNumber.FromInt(int.Parse(serial, CultureInfo.InvariantCulture));
				// Only the day code and serial come from the master. The register number is this
				// sub-register's own.
				_fnGenerator.AddToPool(new FiscalNumber(RegisterNumber, sn.DayCode, sn.Serial).ToString());
			}
			_pendingPool.Clear();
			StoreFnHistory();
		}

		/// <summary>
		/// Creates the register files of a sub-register from the regmain set before, in pool mode.
		/// </summary>
		public RegisterResponse SubActivate(string subid)
		{
			var regMain = GetRegmain().Buffer;
			if (regMain == null)
			{
				return new RegisterResponse { Kind = RegisterResponseKind.None, Message = "no regmain" };
			}
			// Must be set before CreateRegister so that CreateFnGenerator builds the generator in
			// pool mode.
			_config.SubRegisterId = subid;
			var response = CreateRegister(regMain);
			if (response != null && response.Kind == RegisterResponseKind.Success)
			{
				lock (_mutex)
				{
					// FillPool needs the generator and register number, which exist only after
					// CreateRegister has succeeded.
					FillPool();
				}
			}
			return response;
		}

		/// <summary>
		/// Sets the master (null: offline).
		/// </summary>
		public void SetActiveDaldevexPartner(PartnerDaldevexServerInfo activePartner)
		{
			_activePartner = activePartner;
		}

		/// <summary>
		/// A sub-register sends its heartbeat to its master (HEARTBEAT ... SUBID=), if it has one now;
		/// the answer gives the reference time.
		/// </summary>
		private void HeartbeatToMaster(HeartbeatData data)
		{
			var partner = _activePartner;
			if (partner == null)
			{
				return;
			}
			try
			{
				using (var client = new DALDEVEXClient(partner))
				{
					// One 10-second budget is shared by connecting and waiting for the answer.
					var timeout = new TimeoutControl("heartbeat", new object(), TimeSpan.FromSeconds(10));
					timeout.Start();
					if (!client.Connect(false, timeout))
					{
						throw new IOException("no connection");
					}
					client.SendLine(data.ToInternalCommand(_config.SubRegisterId).CompleteLine);
					var answer = client.ReceiveAnswer(timeout);
					if (answer.MainAnswer != "OK")
					{
						throw new IOException("no OK");
					}
					string error;
					// The reference time comes from D= in the last answer line. Without D=, the
					// reference time stays as it was. A D= that cannot be parsed throws and is
					// logged as a warning below.
					var time = Parser.ParseResponse(answer.Answer.Last(), out error).Parameters.FirstOrDefault(p => p.Key == "D");
					if (time != null)
					{
						_referenceTime.SetReferenceTime(DateTimeOffset.Parse(time.Value, CultureInfo.InvariantCulture));
					}
				}
				// Set only after a full successful exchange. A failure logs a warning and does not
				// clear it.
				_heartbeatActive = true;
			}
			catch (Exception ex)
			{
				OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Warning, "DALDEVEX_MASTERHEARTBEAT", partner + ": " + ex.Message));
			}
		}

		/// <summary>
		/// The entries recorded here that the master has not yet validated, oldest first.
		/// </summary>
		public List<Outstanding> GetOutstandingCommandLines(bool addOfflineParameters)
		{
			var result = new List<Outstanding>();
			lock (_mutex)
			{
				if (_store == null)
				{
					return result;
				}
				uint count = _store.RecordCount;
				// The uncommitted records are always the last NotCommittedCount ones. For example,
				// with 10 records of which 3 are uncommitted, sequence numbers 7, 8 and 9 are
				// returned.
				for (uint sq = count - _store.NotCommittedCount; sq < count; sq++)
				{
					var fr = _store.GetRecord(sq);
					if (fr == null)
					{
						// Empty rows are skipped, so sequence numbers in the result can have gaps.
						continue;
					}
					var record = ToRegisterRecord(fr);
					var data = DecryptBinary(fr);
					// ORN and OSQ tell the master which sub-register and which local sequence
					// number the line came from.
					var extra = addOfflineParameters
						? new Dictionary<string, string>
						{
							{ "ORN", _config.SubRegisterId },
							{ "OSQ", sq.ToString(CultureInfo.InvariantCulture) },
						}
						: null;
					result.Add(new Outstanding
					{
						SequenceNumber = sq,
						Command = record.GenerateCommandLineString(true, false, data != null && data.Length > 0 ? data.Length : (int?)null,
							true, extra, false),
						Data = data != null && data.Length > 0 ? data : null,
						AutoValidate = record.EntryType == RegisterEntryType.CreateCertRequest || record.EntryType == RegisterEntryType.KeyChange,
					});
				}
			}
			return result;
		}

		/// <summary>
		/// The master has taken the entry.
		/// </summary>
		public void OutstandingValidation(uint sequenceNumber)
		{
			lock (_mutex)
			{
				_store.Commit(sequenceNumber);
			}
		}

		#endregion
	}
}
