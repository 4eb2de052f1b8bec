/*
 * Handles update notifications and the link to an upstream master. Update, install and
 * self-package requests are passed to the handlers registered through the IUpdateV3 event
 * accessors, and each handler list is copied under _updaterMutex before the handlers run.
 * UpstreamWatcher runs as a loop for as long as the service state is Starting or Running. While
 * the server is a slave, each pass probes the active partner with STATE and switches the mode to
 * SlaveOnline or SlaveOffline. CheckUpstream wakes that loop early, and ProxyHandler calls it when
 * a relayed client session ends. _activePartner and _shouldCheckUpstream live under
 * _upstreamControl, and _state and _register live under _masterMutex.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;

using MELTARO.DALDEVEX.Common;
using MELTARO.DALDEVEX.Common.Protocol;
using MELTARO.DALDEVEX.CloudClient;
using MELTARO.DALDEVEX.Loader;
using MELTARO.DALDEVEX.Loader.Updater;
using MELTARO.DALDEVEX.Register;

using Universal.Common;
using Universal.Common.Streams;

namespace MELTARO.DALDEVEX.Server {
	public sealed partial class DALDEVEXServer : MarshalByRefObject, IDisposable, ILoaderV3, IUpdateV3 {

		#region Updater implementation

		/// <summary>
		/// Each handler of one version gets the same args instance. V1 handlers are called only
		/// when a package link is present, and new Uri throws if the link is malformed, so in that
		/// case no handler of any version runs. V2 and V3 handlers are both called whenever a
		/// version is present.
		/// </summary>
		private void OnUpdateRequest(UpdateDataEventArgs args)
		{
			if (args.PackageLink != null) {
				List<EventHandler<UpdateRequestEventArgsV1>> handlersV1;
				lock (_updaterMutex) {
					// The handlers run on a copy taken outside the lock, so a handler may
					// subscribe or unsubscribe without changing the list while it is being walked
					// or waiting on _updaterMutex.
					handlersV1 = new List<EventHandler<UpdateRequestEventArgsV1>>(_updateRequestsV1);
				}
				var newEvent = new UpdateRequestEventArgsV1()
				{
					PackageLength = args.PackageSize,
					PackageUri = new Uri(args.PackageLink),
					PackageHash = args.PackageHash,
					PackageHoldUntil = args.UpdateHoldUntil,
				};
				foreach (var i in handlersV1) {
					i(this, newEvent);
				}
			}
			if (args.PackageVersion != null) {
				List<EventHandler<UpdateRequestEventArgsV2>> handlersV2;
				lock (_updaterMutex) {
					handlersV2 = new List<EventHandler<UpdateRequestEventArgsV2>>(_updateRequestsV2);
				}
				var newEvent = new UpdateRequestEventArgsV2
				{
					PackageVersion = args.PackageVersion,
					PackageLength = args.PackageSize,
					PackageHash = args.PackageHash,
					PackageHoldUntil = args.UpdateHoldUntil,
					PackageState = args.PackageState,
				};
				// The flag is raised before any V2 handler is called, and once raised it is never
				// cleared here.
				if (args.PackageState == UpdatePackageState.Forced)
					_updateForced = true;
				foreach (var i in handlersV2) {
					i(this, newEvent);
				}
			}
			if (args.PackageVersion != null) {
				List<EventHandler<UpdateRequestEventArgsV3>> handlersV3;
				lock (_updaterMutex) {
					handlersV3 = new List<EventHandler<UpdateRequestEventArgsV3>>(_updateRequestsV3);
				}
				var newEvent = new UpdateRequestEventArgsV3
				{
					PackageVersion = args.PackageVersion,
					PackageLength = args.PackageSize,
					PackageHash = args.PackageHash,
					PackageHoldUntil = args.UpdateHoldUntil,
					PackageState = args.PackageState,
				};
				if (args.PackageState == UpdatePackageState.Forced)
					_updateForced = true;
				foreach (var i in handlersV3) {
					i(this, newEvent);
				}
			}
		}

		/// <summary>
		/// Every handler gets fresh args seeded with the current package. A non-null Package from a
		/// handler replaces both the package and the hash on the caller's args, so later handlers
		/// start from it and the last non-null answer wins.
		/// </summary>
		private void OnSelfPackageRequest(PackageRequestEventArgsV3 args) {
			List<PackageRequestEventHandler> handlersV3;
			lock (_updaterMutex) {
				handlersV3 = new List<PackageRequestEventHandler>(_selfPackageRequestsV3);
			}
			foreach (var i in handlersV3) {
				var evt = new PackageRequestEventArgsV3
				{
					Package = args.Package,
					PackageHash = args.PackageHash,
				};
				i(this, evt);
				if (evt.Package != null) {
					args.Package = evt.Package;
					args.PackageHash = evt.PackageHash;
				}
			}
		}

		/// <summary>
		/// A single args object carries the setup path and both register file names to every V3
		/// handler, so _register must be non-null here.
		/// </summary>
		private void OnInstallRequest(InstallDataEventArgs args)
		{
			List<EventHandler<InstallRequestEventArgsV3>> handlersV3;
			lock (_updaterMutex) {
				handlersV3 = new List<EventHandler<InstallRequestEventArgsV3>>(_installRequestsV3);
			}
			var newInstallRequest = new InstallRequestEventArgsV3()
			{
				FullSetupPath = args.FullSetupPath,
				DatFilePath = _register.RegisterFileName1,
				DatFilePath2 = _register.RegisterFileName2,
			};
			foreach (var i in handlersV3) {
				i(this, newInstallRequest);
			}
		}

		/// <summary>
		/// Adding the same handler twice makes it run twice. List.Remove drops only the first
		/// matching entry.
		/// </summary>
		event PackageRequestEventHandler IUpdateV3.SelfPackageRequest
		{
			add {
				lock (_updaterMutex) {
					_selfPackageRequestsV3.Add(value);
				}
			}
			remove {
				lock (_updaterMutex) {
					_selfPackageRequestsV3.Remove(value);
				}
			}
		}

		event EventHandler<UpdateRequestEventArgsV3> IUpdateV3.UpdateRequest
		{
			add {
				lock (_updaterMutex) {
					_updateRequestsV3.Add(value);
				}
			}
			remove {
				lock (_updaterMutex) {
					_updateRequestsV3.Remove(value);
				}
			}
		}

		event EventHandler<InstallRequestEventArgsV3> IUpdateV3.InstallRequest
		{
			add {
				lock (_updaterMutex) {
					_installRequestsV3.Add(value);
				}
			}
			remove {
				lock (_updaterMutex) {
					_installRequestsV3.Remove(value);
				}
			}
		}

		/// <summary>
		/// Goes straight to the register, with no lock taken.
		/// </summary>
		public byte[] DownloadUpdate(string requiredVersion, int expectedLength) {
			return _register.DownloadUpdate(requiredVersion, expectedLength);
		}

		/// <summary>
		/// The hold time and setup path are stored even when there is no register. TrySafeStop is
		/// then called in every case.
		/// </summary>
		private void GetReadyForUpdate(DateTimeOffset holdTimeStamp, string fullSetupPath)
		{
			bool registerFound = false;
			lock (_masterMutex) {
				if (_register != null) {
					_register.UpdateReadyToInstall = true;
					_register.LogEvent(null, "UPDATE_OFFLINEREQUEST", null, null);
					registerFound = true;
				}
				_currentUpdateHold = holdTimeStamp;
				_currentUpdatePath = fullSetupPath;
			}
			// The missing register is reported outside _masterMutex so that logging does not run
			// while the lock is held.
			if (!registerFound) {
				OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Error, "UPDATE_OFFLINEREQUEST", ""));
			}
			TrySafeStop();
		}
		void IUpdateV3.GetReadyForUpdate(DateTimeOffset notBeforeTimestamp, string fullSetupPath)
			{ GetReadyForUpdate(notBeforeTimestamp, fullSetupPath); }

		void IUpdateV3.UpdateErrorOccured(string logCode, string verboseError) 
			{ UpdateErrorOccured(logCode, verboseError); }

		/// <summary>
		/// The text reaches the register as parameter TX, but only while the state is Running.
		/// Unlike UpdateInfoOccured, an exception from LogEvent is not caught here, so OnLogging is
		/// skipped when that happens.
		/// </summary>
		private void UpdateErrorOccured(string logCode, string verboseError)
		{
			lock (_masterMutex) {
				if (_state == ServiceState.Running) {
					var cpl = new List<CommandParameter>() {
						new CommandParameter("TX", verboseError)
					};
					_register.LogEvent(null, logCode, cpl, null);
				}
			}
			OnLogging(new LoggingEventArgs(
				LoggingEventSeverityType.Warning,
				logCode,
				verboseError));
		}

		void IUpdateV3.UpdateInfoOccured(string logCode, string verboseInformation)
			{ UpdateInfoOccured(logCode, verboseInformation); }

		/// <summary>
		/// A null text is stored as an empty TX value. If LogEvent fails, a warning is logged and
		/// the information entry is still written afterwards.
		/// </summary>
		private void UpdateInfoOccured(string logCode, string verboseInformation)
		{
			lock (_masterMutex) {
				if (_state == ServiceState.Running) {
					var cpl = new List<CommandParameter>() {
						new CommandParameter("TX", verboseInformation ?? "")
					};
					try {
						_register.LogEvent(null, logCode, cpl, null);
					}
					catch (Exception ex) {
						OnLogging(new LoggingEventArgs(
							LoggingEventSeverityType.Warning,
							logCode,
							ex.ToString()));
					}
				}
			}
			OnLogging(new LoggingEventArgs(
				LoggingEventSeverityType.Information,
				logCode,
				verboseInformation));
		}

		#endregion

		public DALDEVEXMode DALDEVEXMode { 
			get { lock (_masterMutex) {
				return _config.DaldevexMode;
			} }
		}

		#region Upstream

		/// <summary>
		/// Waking threads waiting on the startup mutex lets whoever started this thread go on once
		/// the loop is live.
		/// </summary>
		private void UpstreamWatcher() {
			lock (_upstreamWatcherStartupMutex) {
				Monitor.PulseAll(_upstreamWatcherStartupMutex);
			}
			OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Verbose, "DALDEVEX_STARTUP_UW", "Upstream Watcher"));

			bool isRunning;
			lock (_masterMutex) {
				isRunning = _state == ServiceState.Starting || _state == ServiceState.Running;
			}
			// This is a back-off interval. It starts at 1 s and grows by 1 s on each pass that
			// does not change the mode, for example 1, 2, 3 s, until it reaches
			// _upstreamMaxCheckInterval. Any mode change resets it to 1 s.
			TimeSpan nextWaitTimeout = TimeSpan.FromSeconds(1);
			while (isRunning) {

				PartnerDaldevexServerInfo ActivePartner;
				lock (_upstreamControl) {
					// Monitor.Wait releases the lock while it waits. The flag lets a CheckUpstream
					// call made while this thread was busy skip the wait. Clearing it makes one
					// request cause exactly one early check.
					if (!_shouldCheckUpstream)
						Monitor.Wait(_upstreamControl, nextWaitTimeout);
					_shouldCheckUpstream = false;
					ActivePartner = _activePartner;
				}

				bool daldevexModeChanged = false;
				// In every other mode no probe is made, and the loop only waits and then rechecks
				// the state.
				if (_config.DaldevexMode == DALDEVEXMode.SlaveOffline || _config.DaldevexMode == DALDEVEXMode.SlaveOnline) {
					// With no current partner, any connectable master for this register number is
					// searched for, bounded by an ad hoc timeout.
					if (ActivePartner == null) {
						ActivePartner = _daldevexPartners.GetAnyConnectablePartner(
							_register.RegisterNumber,
							DALDEVEXMode.Master,
							_upstreamWatcherTimeoutControl.AdhocTimeout("findpartner1", _upstreamFindConnectablePartnerTimeout)
						);
					}
					bool partnerLost = false;
					try {
						if (ActivePartner != null) {
							using (var c = new DALDEVEXClient(ActivePartner)) {
								if (c.Connect(false, _upstreamWatcherTimeoutControl.AdhocTimeout("connectpartner1", _upstreamConnectTimeout))) {
									c.SendLine("STATE");
									ClientReceiveAnswer ans = c.ReceiveAnswer(
										_upstreamWatcherTimeoutControl.AdhocTimeout("receivepartner1", _upstreamStateResponseTimeout)
									);
									// The partner counts as alive only when the main answer to
									// STATE is exactly "OK".
									partnerLost = ans.MainAnswer != "OK";
								}
								else {
									partnerLost = true;
								}
							}
						}
						else {
							partnerLost = true;
						}
					}
					catch (Exception ex) {
						// Every exception, including a timeout, is treated as a lost partner.
						OnLogging(new LoggingEventArgs(
							LoggingEventSeverityType.Verbose,
							"DALDEVEX_UW_CONNECTFAIL",
							ex.ToString()));
						partnerLost = true;
					}
					finally {
						// Remove may receive null here when no partner was found. The return value
						// of SwitchDaldevexMode tells whether the mode changed, and that drives
						// the back-off below.
						if (partnerLost) {
							_daldevexPartners.Remove(ActivePartner);
							daldevexModeChanged = SwitchDaldevexMode(DALDEVEXMode.SlaveOffline, null);
						}
						else {
							daldevexModeChanged = SwitchDaldevexMode(DALDEVEXMode.SlaveOnline, ActivePartner);
						}
					}
				}

				if (daldevexModeChanged) {
					nextWaitTimeout = TimeSpan.FromSeconds(1);
				}
				else {
					nextWaitTimeout = nextWaitTimeout.Add(TimeSpan.FromSeconds(1));
					if (nextWaitTimeout > _upstreamMaxCheckInterval) {
						// If upstream is not responding, do not check it too often
						nextWaitTimeout = _upstreamMaxCheckInterval;
					}
				}
				// Because the state is checked only once per pass, stopping can take up to a full
				// wait plus the probe timeouts.
				lock (_masterMutex) {
					isRunning = _state == ServiceState.Starting || _state == ServiceState.Running;
				}
			}
			OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Verbose, "DALDEVEX_SHUTDOWN_UW", "UpstreamWatcher"));
		}

		/// <summary>
		/// The flag keeps the request from being lost if the watcher is not waiting at the moment
		/// of the pulse.
		/// </summary>
		public void CheckUpstream() {
			lock (_upstreamControl) {
				_shouldCheckUpstream = true;
				Monitor.PulseAll(_upstreamControl);
			}
		}

		/// <summary>
		/// A client connection is relayed to the active partner through a StreamBridge. With no
		/// partner, nothing is relayed and the finally block just closes the client.
		/// </summary>
		private void ProxyHandler(ConnectionInfo connectionInfo) {
			lock (connectionInfo.StartupMutex) {
				Monitor.PulseAll(connectionInfo.StartupMutex);
			}

			TcpClient tcpClientUpstream = new TcpClient();
			lock (_statsMutex) {
				_stats.TotalConnections++;
				_stats.ActiveConnectionsToMaster++;
			}
			try {
				NetworkStream ClientStream = connectionInfo.Client.GetStream();
				PartnerDaldevexServerInfo pi;
				lock (_upstreamControl) {
					pi = _activePartner;
				}
				if (pi != null) {
					// A refused or failed connect throws. That reaches the catch below and is
					// logged as verbose.
					tcpClientUpstream.Connect(pi.IpAddress, pi.ServerPort);
					if (tcpClientUpstream.ActiveConnected()) {
						NetworkStream upstreamStream = tcpClientUpstream.GetStream();
						lock (connectionInfo.ControlMutex) {
							if (connectionInfo.Client.ActiveConnected()) {
								using (StreamBridge bridge = new StreamBridge(ClientStream, upstreamStream)) {
									bridge.Start();
									// The link is polled every 100 ms. Monitor.Wait releases
									// ControlMutex, so a pulse on it can end a wait early.
									while (true) {
										if (!tcpClientUpstream.ActiveConnected() || !connectionInfo.Client.ActiveConnected()) {
											break;
										}
										Monitor.Wait(connectionInfo.ControlMutex, TimeSpan.FromMilliseconds(100));
									}
								}
							}
						}
					}
				}
			}
			catch (Exception ex) {
				OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Verbose, "DALDEVEX_CLIENTX", ex.ToString()));
			}
			finally {
				// Each close runs in its own try, so one failure does not stop the rest of the
				// cleanup.
				try { tcpClientUpstream.GetStream().Close(); tcpClientUpstream.GetStream().Dispose(); } catch { }
				try { tcpClientUpstream.Close(); } catch { }
				// It is not uncommon that the downstream connection is closed already when a commit arrives...
				try { connectionInfo.Client.GetStream().Close(); } catch { }
				try { connectionInfo.Client.GetStream().Dispose(); } catch { }
				try { connectionInfo.Client.Close(); } catch { }
				// Ending a relayed session asks the watcher to probe the master again at once.
				try { CheckUpstream(); } catch { }
				lock (_statsMutex) {
					// TotalConnections is never decremented, so it stays a running total of all
					// connections.
					_stats.ActiveConnectionsToMaster--;
				}
				OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Verbose, "DALDEVEX_CLIENTCONNECTDONE", "ProxyHandler Done"));
			}
		}

		/// <summary>
		/// Returns true only when no outstanding lines remain. Lines marked AutoValidate are
		/// validated without being sent. Any other line is sent and validated only after an "OK"
		/// reply, and the first reply that is not "OK" stops the loop. For example, with three
		/// lines where the second gets another answer, only the first is validated, the recheck
		/// finds two left, and the result is false.
		/// </summary>
		private bool SyncWithUpstream() {
			try {
				using (var DALDEVEXClient = new DALDEVEXClient(_activePartner)) {
					if (!DALDEVEXClient.Connect(false, _upstreamWatcherTimeoutControl.AdhocTimeout("connectpartner2", _upstreamConnectTimeout))) {
						return false;
					}
					List<Outstanding> od = _register.GetOutstandingCommandLines(true);
					if (od != null) {
						foreach (var outstanding in od) {
							if (!outstanding.AutoValidate) {
								DALDEVEXClient.SendLine(outstanding.Command, outstanding.Data);
								ClientReceiveAnswer ans = DALDEVEXClient.ReceiveAnswer(
									_upstreamWatcherTimeoutControl.AdhocTimeout("receivepartner2", _upstreamStateResponseTimeout)
								);
								if (ans.MainAnswer != "OK")
									break;
							}
							_register.OutstandingValidation(outstanding.SequenceNumber);
						}
					}
					od = _register.GetOutstandingCommandLines(true);
					if (od != null && od.Count != 0) {
						OnLogging(new LoggingEventArgs(
							LoggingEventSeverityType.Warning,
							"DALDEVEX_UPSYNC_FAILED",
							"DALDEVEX failed to sync with master register: (delivering transactions)"
						));
						// It seems that upstream is not able to deliver all the transactions for some reason.
						return false;
					}
					return true;
				}
			}
			catch (Exception ex) {
				// Any exception, such as a connect or receive failure, is logged and reported as a
				// failed sync.
				OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Warning, "DALDEVEX_UPSYNC_FAILED", "DALDEVEX failed to sync with master register: " + ex));
				return false;
			}
		}

		#endregion
	}
}
