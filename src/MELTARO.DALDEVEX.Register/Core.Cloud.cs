/*
 * Moves stored register records to the cloud and keeps the register in contact with it, using two
 * background threads that both stop once _cloudRunning turns false. The queue worker sends the
 * oldest queued record with T2, possibly with shares encrypted for each sharing ID, and only a
 * successful commit removes that record from the queue. A failure leaves the record at the head,
 * so records go out in sequence order. The heartbeat worker runs every five minutes or when
 * IssueHeartbeat wakes it; it updates the reference time and offset in the dynamic header and
 * announces new update packages. DownloadUpdate later fetches an announced package and checks it
 * against the length and hash. CloudCallDone records the outcome of every cloud call in the
 * connection, offline and diagnostic state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using MELTARO.Agent.FR.Declarations;
using MELTARO.DALDEVEX.CloudClient;
using MELTARO.DALDEVEX.Common;
using MELTARO.DALDEVEX.Register.Cloud;
using Universal.Crypto;

namespace MELTARO.DALDEVEX.Register
{
	/// <summary>
	/// Cloud side of the register core: cloud queue, heartbeat, updates and public keys.
	/// </summary>
	public partial class Core
	{
		/// <summary>Time between two regular heartbeats.</summary>
		private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromMinutes(5);

		/// <summary>Time to wait before a failed transmission is tried again.</summary>
		private static readonly TimeSpan TransmitRetryInterval = TimeSpan.FromSeconds(10);

		/// <summary>
		/// Its QueueMonitor is both the wait object of the queue worker and the lock used to wake
		/// it.
		/// </summary>
		private readonly CloudQueue _cloudQueue = new CloudQueue();
		private readonly object _heartbeatMutex = new object();
		/// <summary>
		/// Each worker loop exits as soon as its field no longer refers to it, so a thread left
		/// over from an earlier start ends after a restart.
		/// </summary>
		private Thread _cloudWorker;
		private Thread _heartbeatWorker;
		private volatile bool _cloudRunning;
		/// <summary>
		/// Set by IssueHeartbeat under _heartbeatMutex, so a request made while a heartbeat is
		/// running is not lost.
		/// </summary>
		private bool _heartbeatRequested;
		private DateTimeOffset? _lastCloudContact;
		private TimeSpan? _cloudOffset;
		private volatile bool _cloudConnectionActive;
		private volatile bool _heartbeatActive;
		private volatile bool _offlineWarning;
		private string _cloudActiveState = "stopped";
		private string _cloudDiagHttp = string.Empty;
		private string _announcedUpdateVersion;
		private string _announcedUpdateHash;

		public event EventHandler<UpdateDataEventArgs> StartUpdateProcedure;

		/// <summary>
		/// Setting the service triggers a heartbeat and wakes a queue worker waiting in its idle or
		/// retry wait, so it uses the new service at once.
		/// </summary>
		public ICloudService Cloud
		{
			set
			{
				_cloud = value;
				IssueHeartbeat();
				lock (_cloudQueue.QueueMonitor)
				{
					Monitor.PulseAll(_cloudQueue.QueueMonitor);
				}
			}
		}

		public bool CloudActive { get { return _cloudWorker != null && _cloudWorker.IsAlive; } }

		public string CloudActiveState { get { return _cloudActiveState; } }

		public string CloudDiagDns
		{
			get
			{
				try
				{
					var host = new Uri(_config.CloudAddress).Host;
					// Any failure, including an address that is not a valid URI, returns the
					// exception message instead of throwing.
					return host + " -> " + string.Join(",", System.Net.Dns.GetHostAddresses(host).Select(a => a.ToString()));
				}
				catch (Exception ex)
				{
					return ex.Message;
				}
			}
		}

		public string CloudDiagRoute { get { return _config.CloudAddress; } }

		public string CloudDiagHttp { get { return _cloudDiagHttp; } }

		public bool CloudConnectionActive { get { return _cloudConnectionActive; } }

		public bool HeartbeatActive { get { return _heartbeatActive; } }

		public bool OfflineWarningActive { get { return CloudEnabled && _offlineWarning; } }

		public bool UpdateWarningActive { get; set; }

		public bool UpdateReadyToInstall { get; set; }

		public bool ShutdownWarningActive { get; set; }

		/// <summary>
		/// Starts the cloud queue worker and the heartbeat; records not yet committed are queued again.
		/// </summary>
		private void StartCloud()
		{
			// A second start only triggers a heartbeat and does not create more threads.
			if (_cloudRunning)
			{
				IssueHeartbeat();
				return;
			}
			// The queue is cleared before refilling so no record is queued twice.
			_cloudQueue.Clear();
			lock (_mutex)
			{
				if (_store != null && !IsSubRegister)
				{
					uint count = _store.RecordCount;
					// Takes the last NotCommittedCount records; for example, RecordCount 10 and
					// NotCommittedCount 3 queue sequence numbers 7, 8 and 9.
					for (uint sq = count - _store.NotCommittedCount; sq < count; sq++)
					{
						var fr = _store.GetRecord(sq);
						if (fr != null)
						{
							_cloudQueue.Enqueue(new CloudQueueEntry(ToRegisterRecord(fr), fr));
						}
					}
				}
				if (_store != null)
				{
					_lastCloudContact = _dynamicHeader.Header.LastCloudContact;
					_cloudOffset = _dynamicHeader.Header.CurrentCloudOffset;
				}
			}
			// The flag is set before the threads start because both loops end at once when it is
			// false.
			_cloudRunning = true;
			_cloudWorker = new Thread(CloudQueueWorker) { IsBackground = true, Name = "CloudQueue" };
			_heartbeatWorker = new Thread(HeartbeatWorker) { IsBackground = true, Name = "Heartbeat" };
			_cloudWorker.Start();
			_heartbeatWorker.Start();
		}

		/// <summary>
		/// Stops the cloud queue worker and the heartbeat.
		/// </summary>
		private void StopCloud()
		{
			_cloudRunning = false;
			lock (_cloudQueue.QueueMonitor)
			{
				Monitor.PulseAll(_cloudQueue.QueueMonitor);
			}
			IssueHeartbeat();
			// A thread never joins itself, since stopping may be called from one of the workers.
			foreach (var t in new[] { _cloudWorker, _heartbeatWorker })
			{
				if (t != null && t != Thread.CurrentThread)
				{
					t.Join(TimeSpan.FromSeconds(2)); // a worker still in a cloud call ends after it
				}
			}
			_cloudActiveState = "stopped";
		}

		/// <summary>
		/// Queues a stored record for the transmission to the cloud.
		/// </summary>
		private void EnqueueForCloud(RegisterRecord record)
		{
			if (IsSubRegister)
			{
				return; // the master transmits what a sub-register recorded
			}
			var fr = _store.GetRecord((uint)record.SequenceNumber);
			_cloudQueue.Enqueue(new CloudQueueEntry(record, fr));
		}

		private void CloudQueueWorker()
		{
			_cloudActiveState = "running";
			while (_cloudRunning && _cloudWorker == Thread.CurrentThread)
			{
				var cloud = _cloud;
				var rn = RegisterNumber;
				// Peek leaves the entry in place; OnCommitRequest removes it only after a
				// successful transmission, so a failed entry is retried first.
				CloudQueueEntry entry = cloud != null && rn != null && CloudEnabled ? _cloudQueue.Peek() : null;
				if (entry == null)
				{
					_cloudActiveState = cloud == null ? "no cloud" : CloudEnabled ? "idle" : "disabled";
					lock (_cloudQueue.QueueMonitor)
					{
						if (_cloudRunning)
						{
							// The one-second timed wait also lets the loop notice changes such as
							// CloudEnabled or RegisterNumber that do not pulse the monitor.
							Monitor.Wait(_cloudQueue.QueueMonitor, TimeSpan.FromSeconds(1));
						}
					}
					continue;
				}
				try
				{
					_cloudActiveState = "transmitting SQ=" + entry.SequenceNumber;
					List<EncryptedDataSet> shared = null;
					if (entry.CmdShareXId != null)
					{
						// each sharing ID with a key at the cloud gets the data key and the head, encrypted with that key
						shared = new List<EncryptedDataSet>();
						foreach (var xid in entry.CmdShareXId.Split(','))
						{
							var request = new SharedEncryptionRequestEventArgs { XID = xid, DataKeyBase64 = entry.LocalSharedDataKeyBase64, ClearHead = entry.LocalSharedHead };
							OnSharedEncryptionRequest(this, request);
							// A sharing ID without a public key at the cloud is skipped; when none
							// has a key, PublicEncrypted stays null.
							if (request.EncryptedDataKey != null)
							{
								shared.Add(new EncryptedDataSet { PublicXid = xid, PublicEncryptedDataKey = request.EncryptedDataKey, PublicEncryptedHead = request.EncryptedHead });
							}
						}
						entry.PublicEncrypted = shared.Count > 0 ? shared : null;
					}
					var data = entry.GenerateTransmitData(InstanceId);
					cloud.T2(rn, data.EncryptedBinaryContent, data.EncryptedDataContent, data.EncodedPublicData,
						data.EncodedSpecialParameterData);
					CloudCallDone("T2 SQ=" + entry.SequenceNumber, null);
					if (shared != null)
					{
						OnSharedDataUpdate(this, new SharedDataUpdateEventArgs { SequenceNumber = entry.SequenceNumber, SharedData = shared });
					}
					OnCommitRequest(this, new CommitRequestEventArgs { SequenceNumber = entry.SequenceNumber });
				}
				catch (Exception ex)
				{
					CloudCallDone("T2 SQ=" + entry.SequenceNumber, ex);
					_cloudActiveState = "transmission failed, retry: " + ex.Message;
					lock (_cloudQueue.QueueMonitor)
					{
						if (_cloudRunning)
						{
							Monitor.Wait(_cloudQueue.QueueMonitor, TransmitRetryInterval);
						}
					}
				}
			}
		}

		/// <summary>
		/// The cloud has taken the record: mark it committed in the store and take it out of the queue.
		/// </summary>
		private void OnCommitRequest(object sender, CommitRequestEventArgs e)
		{
			try
			{
				lock (_mutex)
				{
					// A commit failure is logged but does not stop the entry from being dequeued
					// below.
					_store.Commit(e.SequenceNumber);
				}
			}
			catch (Exception ex)
			{
				OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Error, "DALDEVEX_COMMITFAILED", "SQ=" + e.SequenceNumber + ": " + ex.Message));
			}
			var first = _cloudQueue.Peek();
			// Only a head entry with the same sequence number is removed, so a queue cleared and
			// refilled in the meantime is left alone.
			if (first != null && first.SequenceNumber == e.SequenceNumber)
			{
				_cloudQueue.Dequeue();
			}
		}

		/// <summary>
		/// Encrypts the data key and the head of a shared record with the public key the cloud has for the sharing ID;
		/// the request stays unanswered when the cloud has no key for it.
		/// </summary>
		private void OnSharedEncryptionRequest(object sender, SharedEncryptionRequestEventArgs e)
		{
			// An empty or null key leaves EncryptedDataKey null, which is how the queue worker
			// knows this ID gets no share.
			var publicKey = _cloud.PK(e.XID);
			if (string.IsNullOrEmpty(publicKey))
			{
				return;
			}
			using (var rsa = DERReader.ReadPublicKey(publicKey))
			{
				var crypter = new AsymmetricRsaOaepCrypter(rsa);
				// Both values are encrypted with RSA-OAEP: the data key from its Base64 bytes, the
				// head as UTF-8. The results are returned as Base64.
				e.EncryptedDataKey = Convert.ToBase64String(crypter.Encrypt(Convert.FromBase64String(e.DataKeyBase64), null));
				e.EncryptedHead = Convert.ToBase64String(crypter.Encrypt(Encoding.UTF8.GetBytes(e.ClearHead), null));
			}
		}

		/// <summary>
		/// The record went to the cloud with its shares: keep the sharing IDs that got them.
		/// </summary>
		private void OnSharedDataUpdate(object sender, SharedDataUpdateEventArgs e)
		{
			lock (_mutex)
			{
				if (_store != null)
				{
					// Stores the IDs as a comma list; for example, IDs A, B and C where only B had
					// no key store "A,C".
					_store.SharedDataStore[e.SequenceNumber] = string.Join(",", e.SharedData.Select(s => s.PublicXid));
				}
			}
		}

		private void CloudCallDone(string call, Exception ex)
		{
			// Success and failure flip the connection and offline flags in opposite directions,
			// and only success advances the last contact time.
			_cloudConnectionActive = ex == null;
			_offlineWarning = ex != null;
			// The diagnostic line starts with the round-trip ISO 8601 time, followed by the call
			// name and its result.
			_cloudDiagHttp = DateTimeOffset.Now.ToString("o") + " " + call + (ex == null ? " OK" : " failed: " + ex.Message);
			if (ex == null)
			{
				_lastCloudContact = DateTimeOffset.Now;
			}
			else
			{
				OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Warning, "DALDEVEX_CLOUDOFFLINE", call + ": " + ex.Message));
			}
		}

		/// <summary>
		/// Triggers a heartbeat now.
		/// </summary>
		public void IssueHeartbeat()
		{
			lock (_heartbeatMutex)
			{
				_heartbeatRequested = true;
				Monitor.PulseAll(_heartbeatMutex);
			}
		}

		private void HeartbeatWorker()
		{
			// A heartbeat runs right after start, before any waiting; exceptions are logged so the
			// loop keeps running.
			while (_cloudRunning && _heartbeatWorker == Thread.CurrentThread)
			{
				try
				{
					DoHeartbeat();
				}
				catch (Exception ex)
				{
					OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Error, "DALDEVEX_HEARTBEATFAILED", ex.Message));
				}
				lock (_heartbeatMutex)
				{
					// A request that arrived during DoHeartbeat skips the wait, and the flag is
					// reset afterwards either way.
					if (_cloudRunning && !_heartbeatRequested)
					{
						Monitor.Wait(_heartbeatMutex, HeartbeatInterval);
					}
					_heartbeatRequested = false;
				}
			}
		}

		private void DoHeartbeat()
		{
			var rn = RegisterNumber;
			if (!_cloudRunning || rn == null)
			{
				return;
			}
			// The data is built before the branch, so sub-registers send the same content to their
			// master, independent of the cloud settings.
			var data = new HeartbeatData
			{
				CurrentSystemTime = DateTimeOffset.Now,
				PackageVersion = _serverVersion,
				QueueLength = (int)_cloudQueue.Count,
				SupportedResponseVersion = HeartbeatResponseData.DefaultDataVersion,
				CompressedMasterDat = CompressedMasterData(),
			};
			if (IsSubRegister)
			{
				HeartbeatToMaster(data);
				return;
			}
			var cloud = _cloud;
			if (cloud == null || !CloudEnabled)
			{
				return;
			}
			HeartbeatResponseData response;
			try
			{
				response = HeartbeatResponseData.DeNormalize(cloud.Heartbeat(data.Normalize(HeartbeatData.DefaultDataVersion), rn));
				CloudCallDone("Heartbeat", null);
			}
			catch (Exception ex)
			{
				CloudCallDone("Heartbeat", ex);
				return;
			}
			// The time difference is taken from the answer's system time; the handler then writes
			// it, together with the contact time just set by CloudCallDone, to the dynamic header.
			OnCloudTimeDifferenceUpdated(this, new CloudTimeDifferenceUpdatedEventArgs
			{
				Difference = _referenceTime.SetReferenceTime(response.CurrentSystemTime)
			});
			_heartbeatActive = true;

			// Any non-empty version different from the running one keeps the warning on, but the
			// handler fires only once per new version. The announced hash is kept for
			// DownloadUpdate to check against.
			if (!string.IsNullOrEmpty(response.PackageVersion) && response.PackageVersion != _serverVersion)
			{
				UpdateWarningActive = true;
				if (response.PackageVersion != _announcedUpdateVersion)
				{
					_announcedUpdateVersion = response.PackageVersion;
					_announcedUpdateHash = response.PackageHash;
					OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Information, "UPDATE_ANNOUNCED", "V=" + response.PackageVersion));
					var handler = StartUpdateProcedure;
					if (handler != null)
					{
						handler(this, new UpdateDataEventArgs
						{
							PackageLink = response.PackageLink,
							PackageVersion = response.PackageVersion,
							PackageHash = response.PackageHash,
							PackageSize = response.PackageSize,
							PackageState = response.PackageState,
							UpdateHoldUntil = response.UpdateHoldUntil,
						});
					}
				}
			}
			else
			{
				UpdateWarningActive = false;
			}
		}

		/// <summary>
		/// The heartbeat answer gave the reference time: keep the offset and the contact time.
		/// </summary>
		private void OnCloudTimeDifferenceUpdated(object sender, CloudTimeDifferenceUpdatedEventArgs e)
		{
			// The field is set even without a store; the header is updated and marked changed only
			// when a store exists.
			_cloudOffset = e.Difference;
			lock (_mutex)
			{
				if (_store != null)
				{
					_dynamicHeader.Header.CurrentCloudOffset = _cloudOffset;
					_dynamicHeader.Header.LastCloudContact = _lastCloudContact;
					_dynamicHeader.NotifyChanged();
				}
			}
		}

		/// <summary>
		/// Downloads the update from the cloud, checks length and hash and keeps a temp copy.
		/// </summary>
		public byte[] DownloadUpdate(string requiredVersion, int expectedLength)
		{
			var cloud = _cloud;
			if (cloud == null)
			{
				return null;
			}
			byte[] package;
			try
			{
				package = cloud.DaldevexUpdate(requiredVersion);
				CloudCallDone("DaldevexUpdate", null);
			}
			catch (Exception ex)
			{
				CloudCallDone("DaldevexUpdate", ex);
				return null;
			}
			// A package of any other length, or no package, is rejected before hashing.
			if (package == null || package.Length != expectedLength)
			{
				OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Error, "UPDATE_DOWNLOADFAILED",
					"length " + (package == null ? "null" : package.Length.ToString()) + " expected " + expectedLength));
				return null;
			}
			// The hash is checked only for the announced version; the announced hash may be hex in
			// any letter case or Base64 of the SHA-256 digest, that is 64 or 44 characters.
			if (_announcedUpdateHash != null && requiredVersion == _announcedUpdateVersion)
			{
				byte[] hash;
				using (var sha = SHA256.Create())
				{
					hash = sha.ComputeHash(package);
				}
				if (!string.Equals(_announcedUpdateHash, BitConverter.ToString(hash).Replace("-", ""), StringComparison.OrdinalIgnoreCase)
					&& _announcedUpdateHash != Convert.ToBase64String(hash))
				{
					OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Error, "UPDATE_DOWNLOADFAILED", "hash mismatch"));
					return null;
				}
			}
			// The copy lands in the temp directory as DALDEVEX_<version>.update, replacing any
			// earlier file of that name.
			File.WriteAllBytes(Path.Combine(Path.GetTempPath(), "DALDEVEX_" + requiredVersion + ".update"), package);
			return package;
		}

		/// <summary>
		/// Prepares the installation by closing all EFRs.
		/// </summary>
		public void PrepareInstallUpdate()
		{
			Stop();
		}

		/// <summary>
		/// Checks the public key of a sharing id at the cloud.
		/// </summary>
		public PublicKeyState GetPublicKeyState(string xid, string yid)
		{
			var cloud = _cloud;
			// xid takes precedence over yid, and the chosen string may hold several
			// comma-separated IDs.
			var ids = xid ?? yid;
			if (string.IsNullOrEmpty(ids))
			{
				return PublicKeyState.Nothing;
			}
			if (cloud == null || !CloudEnabled)
			{
				return PublicKeyState.Offline;
			}
			try
			{
				// All stops at the first ID without a key, so one missing key makes the state
				// Invalid without looking up the rest.
				bool valid = ids.Split(',').All(id => !string.IsNullOrEmpty(cloud.PK(id)));
				CloudCallDone("PK", null);
				return valid ? PublicKeyState.Valid : PublicKeyState.Invalid;
			}
			catch (Exception ex)
			{
				CloudCallDone("PK", ex);
				return PublicKeyState.Offline;
			}
		}
	}
}
