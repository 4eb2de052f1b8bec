/*
 * Configures, starts and stops the server and its register core, and answers CONFIG client
 * commands. The constructor loads and normalizes the configuration through CheckConfig, builds the
 * register core from it and subscribes to its events. TryStart moves _state from Stopped through
 * Starting to Running under _masterMutex, starts the local network and the register, then queues
 * StartupPhaseWatcher. That watcher waits for a cloud heartbeat and a draining cloud queue before
 * letting the register become Ready. Stop reverses this from Running only, and StartupPhaseWatcher
 * waits on _masterMutex, which Stop and TryStart pulse on each state change, so waiting threads
 * wake early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;

using Universal.Common.Collections;

using Universal.Configuration;
using MELTARO.DALDEVEX.Common;
using MELTARO.DALDEVEX.Common.Protocol;
using MELTARO.DALDEVEX.Loader;
using MELTARO.DALDEVEX.Loader.Updater;
using MELTARO.DALDEVEX.Register;

using Universal.Common;
using MELTARO.DALDEVEX.CloudClient;

namespace MELTARO.DALDEVEX.Server
{
   public sealed partial class DALDEVEXServer : MarshalByRefObject, IDisposable, ILoaderV3, IUpdateV3
   {
      private readonly TimeSpan _accepterStartupTimeout = TimeSpan.FromSeconds(10);

      private readonly TimeSpan _accepterShutdownTimeout = TimeSpan.FromSeconds(10);

      /// <summary>
      /// delay for the main startup watch dog, waiting for the first heartbeat of the daldevex-portal.
      /// </summary>
      private TimeSpan _waitForInitialHeartbeatPhase = TimeSpan.FromSeconds(60);

      /// <summary>
      /// Delay which may be wasted to wait whether the cloud queue will decrease 
      /// after this treshold the call will be aborted.
      /// </summary>
      private TimeSpan _waitForCloudQueueReducingPhase = TimeSpan.FromSeconds(60);

      private readonly TimeSpan _threadStartupTimeout = TimeSpan.FromSeconds(10);

      private readonly TimeSpan _threadShutdownTimeout = TimeSpan.FromSeconds(10);

      /// <summary>
      /// Default timeout for client connection
      /// </summary>
      private readonly TimeSpan _defaultClientTimeout = TimeSpan.FromHours(24);

      /// <summary>
      /// Default timeout for single command
      /// </summary>
      private readonly TimeSpan _defaultClientCommandTimeout = TimeSpan.FromSeconds(1);

      /// <summary>
      /// Default timeout for binary data
      /// </summary>
      private readonly TimeSpan _defaultBinaryDataTimeout = TimeSpan.FromSeconds(10);



      /// <summary>
      /// Guards _state and the configuration mode, and is the monitor StartupPhaseWatcher waits on;
      /// Stop and TryStart pulse it on every state change so those waits end early instead of
      /// running out their timeout.
      /// </summary>
      private readonly object _masterMutex = new object();

      /// <summary>
      /// Statistics 
      /// </summary>
      private readonly Statistics _stats = new Statistics();

      /// <summary>
      /// to protect statistics from being read during modification
      /// </summary>
      private readonly object _statsMutex = new object();

      /// <summary>
      /// to protect the daldevex-partner from one modifying and the other reading the structure.
      /// </summary>
      private readonly object _daldevexPartnerMutex = new object();

      /// <summary>
      /// count of primary serial numbers requested sub-daldevex.
      /// </summary>
      private int _subRegisterSerialReservationCount = 2000;

      private readonly List<EventHandler<LoggingEventArgsV1>> _loggingHandlers = new List<EventHandler<LoggingEventArgsV1>>();

      private readonly List<Action<int>> _startupProgressHandlers = new List<Action<int>>();

      private readonly object _loggingMutex = new object();

      private readonly object _broadcastStartupMutex = new object();

      private readonly object _broadcastReceiverStartupMutex = new object();

      private TimeSpan _defaultBroadcastInterval = TimeSpan.FromSeconds(5);

      private readonly DaldevexPartnerList _daldevexPartners = new DaldevexPartnerList();

      private readonly TimeSpan _defaultShutdownWarningPeriod = TimeSpan.FromSeconds(20);

      private readonly List<EventHandler<UpdateRequestEventArgsV1>> _updateRequestsV1 = new List<EventHandler<UpdateRequestEventArgsV1>>();

      private readonly List<EventHandler<UpdateRequestEventArgsV2>> _updateRequestsV2 = new List<EventHandler<UpdateRequestEventArgsV2>>();

      private readonly List<EventHandler<UpdateRequestEventArgsV3>> _updateRequestsV3 = new List<EventHandler<UpdateRequestEventArgsV3>>();

      private readonly List<EventHandler<InstallRequestEventArgsV3>> _installRequestsV3 = new List<EventHandler<InstallRequestEventArgsV3>>();

      private readonly List<PackageRequestEventHandler> _selfPackageRequestsV3 = new List<PackageRequestEventHandler>();

      private readonly object _updaterMutex = new object();

      private readonly TimeSpan _trySafeStopInterval = TimeSpan.FromSeconds(10);

      /// <summary>
      /// This mutex is to control the start-up of the Upstream-Watcher. When there are multiple operations going on upstream, 
      /// it is unintuitive which of those operations will start up the watcher. (One example is that on startup you might get a 
      /// heartbeat and a getconfig on parallel threads. If heartbeat times out later, but the get-config thread has started the
      /// watcher, it isn't correct to stop the watcher.
      /// </summary>
      private readonly object _upstreamWatcherStartupMutex = new object();

      private readonly MultiTimeoutControl _upstreamWatcherTimeoutControl = new MultiTimeoutControl();

      private readonly object _upstreamControl = new object();

      private readonly TimeSpan _upstreamMaxCheckInterval = TimeSpan.FromMinutes(1);

      private readonly TimeSpan _upstreamStateResponseTimeout = TimeSpan.FromSeconds(5);

      private readonly TimeSpan _upstreamConnectTimeout = TimeSpan.FromSeconds(5);

      private readonly TimeSpan _upstreamGetConfigResponseTimeout = TimeSpan.FromSeconds(60);

      private readonly TimeSpan _upstreamFindConnectablePartnerTimeout = TimeSpan.FromSeconds(10);


      /// <summary>
      /// CheckConfig must run before the register core is built, because the core receives _config;
      /// when loading yields null the core gets the in-memory fallback configuration. The three
      /// event subscriptions route register update requests, log messages and state changes back
      /// into this server.
      /// </summary>
      public DALDEVEXServer(string configFile, string installoption)
      {
         _configFile = configFile;
         CheckConfig();
         _register = new MELTARO.DALDEVEX.Register.Core(_config, configFile, installoption, Version);
         _register.StartUpdateProcedure += RegisterStartUpdateProcedure;
         _register.Logging += RegisterLogging;
         _register.ActiveStateChanged += RegisterActiveStateChanged;
      }

      private void RegisterActiveStateChanged(RegisterState newState)
      {
         // Only the transition to Ready is reported. TryStart sets _startupStarted and it is reset
         // to zero here, so only the first Ready after a start logs a duration; for example 12345
         // ms of ticks gives 12.345 seconds, rounded to 12.35, and later Ready transitions log an
         // empty message.
         if (newState == RegisterState.Ready)
         {
            string message = "";
            if (_startupStarted != 0)
            {
               // The subtraction is done in int before conversion, which keeps the difference
               // correct across a TickCount wrap as long as startup takes less than about 24.8
               // days.
               double seconds = (Environment.TickCount - _startupStarted) / 1000d;
               _startupStarted = 0;
               message = "Startup finished after " + Math.Round(seconds, 2);
            }
            OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Information, "DALDEVEX_STARTUP_DONE", message));
         }
      }

      #region CONFIG

      /// <summary>
      /// Loads _config only when it is null, so ReloadConfig clears it first to force a fresh load
      /// from the file; an existing object is only normalized.
      /// </summary>
      private void CheckConfig()
      {
         if (_config == null)
         {
            _config = ApplicationConfig.LoadModuleConfiguration<CommonConfiguration>(_configFile);
            // A saved SlaveOnline mode is demoted to SlaveOffline, so online mode is reached only
            // through SwitchDaldevexMode, which syncs with upstream first.
            if (_config != null && _config.DaldevexMode == DALDEVEXMode.SlaveOnline)
            {
               _config.DaldevexMode = DALDEVEXMode.SlaveOffline;
            }
         }
         if (_config == null)
         {
            _config = new CommonConfiguration
            {
               // standard does not mean cloud disabled. CloudEnabled is also the reset default. And this config will not be stored, so no effect!
               CloudEnabled = true
            };
         }
         // A zero port counts as unset and is replaced by DefaultServerPort.
         if (_config.ListenPort == 0)
         {
            _config.ListenPort = DefaultServerPort;
         }
         // Enum values not defined in DALDEVEXMode and the explicit None mode both fall back to
         // Single, so later code always sees a defined, non-None mode.
         if (!Enum.IsDefined(typeof(DALDEVEXMode), _config.DaldevexMode))
         {
            _config.DaldevexMode = DALDEVEXMode.Single;
         }
         if (_config.DaldevexMode == DALDEVEXMode.None)
         {
            _config.DaldevexMode = DALDEVEXMode.Single;
         }
      }

      private string ReloadConfig()
      {
         // Stop does nothing unless the server is Running, and Start succeeds only from Stopped,
         // so a reload while Starting or Stopping still reloads the config but returns the failure
         // text. A null result means the restart succeeded.
         Stop();
         _config = null;
         CheckConfig();
         return Start() ? null : "server start failed";
      }

      private void PersistConfig()
      {
         // With a config file path the settings go back to that file; otherwise they are stored
         // under ApplicationName and ModuleName. SET changes apply to the in-memory config, and
         // SAVE writes them through this method.
         if (_configFile != null)
         {
            ApplicationConfig.StoreModuleConfiguration(_configFile, _config);
            return;
         }

         ApplicationConfig.StoreModuleConfiguration(ApplicationName, ModuleName, _config);
      }

      /// <summary>
      /// Builds the reply lines for a CONFIG command. The subcode is matched case-insensitively,
      /// but the SHOW and LOAD targets in Text are compared exactly, so "server" falls into the
      /// default branch. An unrecognized subcode yields an empty list without an OK line.
      /// </summary>
      private IEnumerable<Command> GenerateConfigResponse(Command clientCommand)
      {
         List<Command> commands = new List<Command>();
         // With no subcode the reply is a help listing: a heading, one CONFIG line per entry of
         // ServerConstants.ConfigSubCommands, then OK.
         if (string.IsNullOrWhiteSpace(clientCommand.Subcode))
         {
            Command response = new Command { Code = "CONFIG", Text = "The following commands are available:" };
            commands.Add(response);
            commands.AddRange(ServerConstants.ConfigSubCommands.Select(diagSubCommand => new Command { Code = "CONFIG", Text = diagSubCommand }));
            commands.Add(GenerateOkResponse());
         }
         else
         {
            if (string.Equals(clientCommand.Subcode, "SHOW", StringComparison.InvariantCultureIgnoreCase))
            {
               switch (clientCommand.Text)
               {
                  case "SERVER":
                     commands.AddRange(MakeConfigServerResponse());
                     commands.Add(GenerateOkResponse());
                     break;
                  case "REGISTER":
                     commands.AddRange(MakeConfigRegisterResponse());
                     commands.Add(GenerateOkResponse());
                     break;
                  default:
                     // Any other target text, including none, shows both the server and the
                     // register section.
                     commands.AddRange(MakeConfigServerResponse());
                     commands.AddRange(MakeConfigRegisterResponse());
                     commands.Add(GenerateOkResponse());
                     break;
               }
            }
            else if (string.Equals(clientCommand.Subcode, "LOAD", StringComparison.InvariantCultureIgnoreCase))
            {
               switch (clientCommand.Text)
               {
                  case "SERVER":
                     commands.AddRange(ReloadConfigServer());
                     commands.Add(GenerateOkResponse());
                     break;
                  case "REGISTER":
                     // ReloadConfigRegister appends its own OK or not-activated lines, so no OK is
                     // added here.
                     commands.AddRange(ReloadConfigRegister());
                     break;
                  default:
                     // Without a recognized target LOAD reloads only the server config, unlike
                     // SHOW, which covers both sections.
                     commands.AddRange(ReloadConfigServer());
                     commands.Add(GenerateOkResponse());
                     break;
               }
            }
            else if (string.Equals(clientCommand.Subcode, "SAVE", StringComparison.InvariantCultureIgnoreCase))
            {
               PersistConfig();
               commands.Add(GenerateOkResponse());
            }
            else if (string.Equals(clientCommand.Subcode, "SET", StringComparison.InvariantCultureIgnoreCase))
            {
               // First throws InvalidOperationException when no parameters were sent, so SET needs
               // at least a section; the three values are passed on as section, entry and value.
               string parameter1 = clientCommand.Parameters.First().Value;
               string parameter2 = clientCommand.Parameters.SecondOrDefault().Value;
               string parameter3 = clientCommand.Parameters.ThirdOrDefault().Value;
               // SetConfigEntry supplies its own OK or error lines.
               commands.AddRange(SetConfigEntry(parameter1, parameter2, parameter3));
            }
         }
         return commands;
      }

      /// <summary>
      /// Sets a configuration entry.
      /// </summary>
      /// <returns>the response commands for the client</returns>
      private IEnumerable<Command> SetConfigEntry(string section, string entry, string value)
      {
         List<Command> commands = new List<Command>();
         // Sections are compared exactly, while entries are upper-cased first, so "SERVER port"
         // works but "server PORT" gets "unhandled section". A null entry throws at
         // ToUpperInvariant.
         switch (section)
         {
            case "SERVER":
               entry = entry.ToUpperInvariant();
               switch (entry)
               {
                  case "PORT":
                     int port;
                     if (int.TryParse(value, out port))
                     {
                        // Accepts the TCP port range 1 to 65535; for example "0" gets
                        // RANGE_ARGUMENTS and "abc" gets PARSE_ERRINT.
                        if (port >= 1 && port <= 65535)
                        {
                           _config.ListenPort = port;
                           // The server restarts so the new port is used at once. OK is added
                           // whatever Start returns; if the server was not Running, Stop does
                           // nothing and Start acts only from Stopped.
                           Stop();
                           Start();
                           commands.Add(GenerateOkResponse());
                        }
                        else
                        {
                           commands.AddRange(GenerateNonSuccessResponse("NO", "RANGE_ARGUMENTS", null, "port value out of range"));
                        }
                     }
                     else
                     {
                        commands.AddRange(GenerateNonSuccessResponse("NO", "PARSE_ERRINT", null, "port value not parseable"));
                     }
                     break;
                  case "ECHO":
                     // A null result from Tools.GetBool is answered with PARSE_ERRBOOL and leaves
                     // the setting unchanged.
                     bool? echoEnabled = Tools.GetBool(value);
                     if (echoEnabled.HasValue)
                     {
                        _config.EchoOutput = echoEnabled.Value;
                        commands.Add(GenerateOkResponse());
                     }
                     else
                     {
                        commands.AddRange(GenerateBadResponse("PARSE_ERRBOOL", null, "CONFIG", null, false));
                     }
                     break;
                  case "GREETING":
                     bool? greetingEnabled = Tools.GetBool(value);
                     if (greetingEnabled.HasValue)
                     {
                        _config.ServerGreeting  = greetingEnabled.Value;
                        commands.Add(GenerateOkResponse());
                     }
                     else
                     {
                        commands.AddRange(GenerateBadResponse("PARSE_ERRBOOL", null, "CONFIG", null, false));
                     }
                     break;
                  default:
                     // Entries not handled above, such as the display-only Mode, are answered as
                     // read-only.
                     commands.AddRange(GenerateBadResponse("CONFIG_RO", null, "CONFIG", null, false));
                     break;
               }
               break;
            case "REGISTER":
               // Register entries need an activated register, detected by a non-null
               // RegisterNumber.
               if (RegisterNumber == null)
               {
                  commands.AddRange(GenerateNotActivatedResponse());
               }
               else
               {
                  entry = entry.ToUpperInvariant();
                  switch (entry)
                  {
                     case "FILE":
                        // FILE, FILE2 and EXPORTPATH are handed to the register core without any
                        // check on the value.
                        _register.RegisterFileName1 = value;
                        commands.Add(GenerateOkResponse());
                        break;
                     case "FILE2":
                        _register.RegisterFileName2 = value;
                        commands.Add(GenerateOkResponse());
                        break;
                     case "EXPORTPATH":
                        _register.ExportPath = value;
                        commands.Add(GenerateOkResponse());
                        break;
                     case "MAXFILESIZE":
                        int maxFileSize;
                        // Values below 10000 are refused with the same PARSE_ERRINT code as
                        // unparseable text, so "9999" and "x" get the same answer. The value is
                        // only written to _config, hence the restart note in the OK line.
                        if (int.TryParse(value, out maxFileSize) && maxFileSize >= 10000)
                        {
                           _config.MaxFileSize = maxFileSize;
                           commands.Add(GenerateOkResponse("restart needed for change taking effect"));
                        }
                        else
                        {
                           commands.AddRange(GenerateBadResponse("PARSE_ERRINT", null, "CONFIG", null, false));
                        }
                        break;
                     case "CLOUD":
                        bool? cloud = Tools.GetBool(value);
                        if (cloud.HasValue)
                        {
                           _register.CloudEnabled = cloud.Value;
                           commands.Add(GenerateOkResponse());
                        }
                        else
                        {
                           commands.AddRange(GenerateBadResponse("PARSE_ERRBOOL", null, "CONFIG", null, false));
                        }
                        break;
                     case "KEYSECURITY":
                        bool? keySecurity = Tools.GetBool(value);
                        if (keySecurity.HasValue)
                        {
                           _register.KeySecurity = keySecurity.Value;
                           commands.Add(GenerateOkResponse());
                        }
                        else
                        {
                           commands.AddRange(GenerateBadResponse("PARSE_ERRBOOL", null, "CONFIG", null, false));
                        }
                        break;
                     default:
                        commands.AddRange(GenerateBadResponse("CONFIG_RO", null, "CONFIG", null, false));
                        break;
                  }
               }
               break;
            default:
               // Unknown sections get a single NO line instead of the standard bad-response block.
               commands.Add(new Command { Code = "NO", Text = "unhandled section" });
               break;
         }
         return commands;
      }

      private IEnumerable<Command> ReloadConfigRegister()
      {
         List<Command> commands = new List<Command>();
         // The OK line is added even when the register reload returns error text; a failure shows
         // only in the CONFIG text line.
         if (RegisterNumber == null)
         {
            commands.AddRange(GenerateNotActivatedResponse());
         }
         else
         {
            string errorText = _register.ReloadConfig();
            commands.Add(errorText == null ? MakeConfigResponseCommand(string.Format("Register Config loaded")) : MakeConfigResponseCommand(string.Format("Register Config loading failed")));
            commands.Add(GenerateOkResponse());
         }
         return commands;
      }

      private IEnumerable<Command> ReloadConfigServer()
      {
         List<Command> commands = new List<Command>();
         // ReloadConfig stops and restarts the server; a non-null result turns the reply into the
         // failure text, and the caller adds the OK line.
         string errorText = ReloadConfig();
         commands.Add(errorText == null ? MakeConfigResponseCommand(string.Format("Server Config loaded")) : MakeConfigResponseCommand(string.Format("Server Config loading failed")));
         return commands;
      }

      private IEnumerable<Command> MakeConfigRegisterResponse()
      {
         List<Command> commands = new List<Command>();
         // The config file line and the key security lines appear even when the register is not
         // activated; only the register-specific lines are replaced by the not-activated reply.
         commands.Add(MakeConfigResponseCommand(string.Format("Register Config File        : {0}", _configFile)));
         if (RegisterNumber == null)
         {
            commands.AddRange(GenerateNotActivatedResponse());
         }
         else
         {
            commands.Add(MakeConfigResponseCommand(string.Format("Register Number             : {0}", _register.RegisterNumber)));
            commands.Add(MakeConfigResponseCommand(string.Format("Register.CiPattern          : {0}", _register.CiPattern)));
            commands.Add(MakeConfigResponseCommand(string.Format("Register.TnPattern          : {0}", _register.TnPattern)));
            commands.Add(MakeConfigResponseCommand(string.Format("[Register.File]             : {0}", _register.RegisterFileName1)));
            commands.Add(MakeConfigResponseCommand(string.Format("[Register.File2]            : {0}", _register.RegisterFileName2)));
            commands.Add(MakeConfigResponseCommand(string.Format("[Register.ExportPath]       : {0}", _register.ExportPath)));
            commands.Add(MakeConfigResponseCommand(string.Format("[Register.MaxFileSize]      : {0}", _config.MaxFileSize)));
            commands.Add(MakeConfigResponseCommand(string.Format("[Register.MaxAttachmentSize]: {0}", _register.MaxAttachmentSize)));
            commands.Add(MakeConfigResponseCommand(string.Format("[Register.Cloud]            : {0}", _register.CloudEnabled ? "enabled" : "disabled")));
         }
         commands.Add(MakeConfigResponseCommand(string.Format("Register.KeySecurity        : {0}", _config.EnableKeySecurity ? "enabled" : "disabled")));
         // KeyFile is listed only while key security is disabled.
         if (!_config.EnableKeySecurity)
         {
            commands.Add(MakeConfigResponseCommand(string.Format("Register.KeyFile           : {0}", _config.KeyFileName)));
         }
         return commands;
      }

      private IEnumerable<Command> MakeConfigServerResponse()
      {
         // The bracketed names Echo, Port and Greeting are the entries SET SERVER can change; the
         // config file and Mode lines are display-only.
         return new List<Command>
                   {
                      MakeConfigResponseCommand(string.Format("Server Config File    : {0}", _configFile)),
                      MakeConfigResponseCommand(string.Format("[Server.Echo]         : {0}", _config.EchoOutput ? "enabled" : "disabled")),
                      MakeConfigResponseCommand(string.Format("[Server.Port]         : {0}", _config.ListenPort)),
                      MakeConfigResponseCommand(string.Format("[Server.Greeting]     : {0}", _config.ServerGreeting ? "enabled" : "disabled")),
                      MakeConfigResponseCommand(string.Format("Server.Mode           : {0}", _config.DaldevexMode.ToString())),
                   };
      }

      private Command MakeConfigResponseCommand(string text)
      {
         return new Command { Code = "CONFIG", Text = text };
      }

      #endregion

      /// <summary>
      /// Runs on a thread-pool thread queued by TryStart and decides whether the register may leave
      /// startup. It waits for the first cloud heartbeat, then, while an update warning is active,
      /// for the cloud queue to drain. If an update is then ready to install it sets _updateForced
      /// and does not release the register; every other outcome, including an exception, sets fire.
      /// </summary>
      private void StartupPhaseWatcher(object state)
      {
         bool fire = false;
         try
         {
            int start = Environment.TickCount;
            // Polls once per second; a pulse from Stop or TryStart ends a wait early, and the loop
            // exits once the heartbeat is seen, cloud is disabled or _waitForInitialHeartbeatPhase
            // has passed.
            while (_register.CloudEnabled && !_register.HeartbeatActive && Environment.TickCount - start < _waitForInitialHeartbeatPhase.TotalMilliseconds)
            {
               lock (_masterMutex)
               {
                  Monitor.Wait(_masterMutex, TimeSpan.FromSeconds(1));
               }
            }

            // Without a heartbeat, whether from timeout or disabled cloud, startup proceeds at
            // once.
            if (_register.HeartbeatActive)
            {
               if (_register.UpdateWarningActive)
               {
                  int queueWaitStart = Environment.TickCount;
                  long startEntries = _register.MainState.CloudQueueEntries;
                  // lastEntries starts at zero, so for a positive queue the first pass only
                  // records the count; the finish estimate is checked only on passes where the
                  // queue did not grow.
                  long lastEntries = 0;
                  bool ready = true;
                  start = Environment.TickCount;
                  // The loop ends when the queue is empty, cloud is disabled, the estimate runs
                  // past the limit or _waitForCloudQueueReducingPhase has passed.
                  while (ready && Environment.TickCount - start < _waitForCloudQueueReducingPhase.TotalMilliseconds)
                  {
                     if (_register.MainState.CloudQueueEntries == 0 || !_register.CloudEnabled)
                     {
                        ready = false;
                     }
                     else
                     {
                        if (_register.MainState.CloudQueueEntries <= lastEntries)
                        {
                           // Projects the finish from progress so far: queueWaitStart plus current
                           // entries times elapsed ticks over the starting count. Example: start
                           // at tick 1000 with 100 entries and 80 left at tick 21000 gives 1000 +
                           // 80 * 20000 / 100 = 17000, below the limit 61000, so waiting
                           // continues. Math.Max prevents division by a zero starting count.
                           long estimatedFinish = queueWaitStart + _register.MainState.CloudQueueEntries * (Environment.TickCount - queueWaitStart) / Math.Max(startEntries, 1);
                           if (estimatedFinish >= queueWaitStart + _waitForCloudQueueReducingPhase.TotalMilliseconds)
                           {
                              ready = false;
                           }
                        }
                        lastEntries = _register.MainState.CloudQueueEntries;
                     }
                  }

                  // An update that became ready during the wait takes priority: fire stays false,
                  // so this watcher never calls AllowTransitToReady.
                  if (_register.UpdateReadyToInstall)
                  {
                     _updateForced = _register.UpdateReadyToInstall;
                     OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Warning, "DALDEVEX_STARTUPDELAY", "Startup stopped because update has to be made!"));
                  }
                  else
                  {
                     fire = true;
                  }
               }
               else
               {
                  fire = true;
               }
            }
            else
            {
               fire = true;
            }
         }
         catch (Exception ex)
         {
            // Errors in the waiting phases do not block startup; the register is still released.
            OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Error, "XXXX", ex.ToString()));
            fire = true;
         }

         if (fire)
         {
            try
            {
               // Dont finish until data is loaded
               while (_register.ActiveState == RegisterState.Loading)
               {
                  lock (_masterMutex)
                  {
                     Monitor.Wait(_masterMutex, TimeSpan.FromMilliseconds(100));
                  }
               }

               // Reached only once loading has ended; if releasing the register throws, the error
               // is logged and the whole server is stopped.
               _register.AllowTransitToReady();
            }
            catch(Exception ex)
            {
               OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Error, "DALDEVEX_STARTUPFAILED", ex.ToString()));
               Stop();
            }
         }
      }


      /// <summary>
      /// Acts only from Running; any other state returns at once, which also makes a second
      /// concurrent Stop a no-op. Stopping is published and pulsed before teardown so waiting
      /// threads such as StartupPhaseWatcher wake up.
      /// </summary>
      public void Stop()
      {
         System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
         sw.Start();

         lock (_masterMutex)
         {
            if (_state != ServiceState.Running)
            {
               return;
            }
            _state = ServiceState.Stopping;
            Monitor.PulseAll(_masterMutex);
         }

         // Network and register are stopped in separate try blocks, so a failure in one is logged
         // and the other still runs.
         try
         {
            StopLocalNetwork();
         }
         catch (Exception ex)
         {
            OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Error, "UNKNOWN_ERROR", ex.ToString()));
         }

         try
         {
            try
            {
               StopRegister();
            }
            catch (Exception ex)
            {
               OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Error, "UNKNOWN_ERROR", ex.ToString()));
            }
         }
         finally
         {
            // The finally makes the state reach Stopped, allowing a later Start, even if logging
            // throws.
            lock (_masterMutex)
            {
               _state = ServiceState.Stopped;
               Monitor.PulseAll(_masterMutex);
            }
         }
      }

      /// <summary>
      /// Discards the failure reason that TryStart reports.
      /// </summary>
      public bool Start()
      {
         string dummy;
         return TryStart(out dummy);
      }

      /// <summary>
      /// Only a Stopped server can start. The start tick is kept for the startup-duration log in
      /// RegisterActiveStateChanged.
      /// </summary>
      public bool TryStart(out string reasonForFail)
      {
         lock (_masterMutex)
         {
            if (_state != ServiceState.Stopped)
            {
               reasonForFail = "state was not stopped, it was " + _state;
               return false;
            }
            _state = ServiceState.Starting;
            _startupStarted = Environment.TickCount;
            Monitor.PulseAll(_masterMutex);
         }

         ServiceState finalState;
         try
         {
            // The network starts first, and the register is started only if that succeeded,
            // because && short-circuits.
            if (StartLocalNetwork() && StartRegister())
            {
               OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Information, "DALDEVEX_STARTUP", "DALDEVEX " + _register.RegisterNumber + " started, Version " + Version + " Mode: " + _config.DaldevexMode));
               finalState = ServiceState.Running;
            }
            else
            {
               // On a partial start both parts are torn down so a later TryStart can begin again
               // from Stopped; State readers see FailedStarting meanwhile.
               lock (_masterMutex)
               {
                  _state = ServiceState.FailedStarting;
               }

               StopLocalNetwork();
               StopRegister();
               finalState = ServiceState.Stopped;
            }
         }
         catch (Exception ex)
         {
            // An exception from startup ends in Stopped; the reason set here is replaced below by
            // the one derived from the final state.
            reasonForFail = "Exception " + ex;
            OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Error, "DALDEVEX_STARTUP_FAILED", ex.ToString()));
            finalState = ServiceState.Stopped;
         }

         lock (_masterMutex)
         {
            _state = finalState;
            if (finalState == ServiceState.Running)
            {
               // The watcher is queued inside the lock and only after Running is published, so it
               // works against a started register.
               ThreadPool.QueueUserWorkItem(StartupPhaseWatcher);
            }

            if (_state != ServiceState.Running)
            {
               reasonForFail = "state at the end not started but " + _state;
            }
            else
            {
               reasonForFail = "";
            }

            return _state == ServiceState.Running;
         }
      }

      /// <summary>
      /// Passes OnStartupProgress as the register's progress callback and turns exceptions into
      /// false, so TryStart takes its teardown path.
      /// </summary>
      private bool StartRegister()
      {
         try
         {
            return _register.Start(OnStartupProgress);
         }
         catch(Exception ex)
         {
            OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Error, "DALDEVEX_STARTUP_FAILED", ex.ToString()));
            return false;
         }
      }

      private void StopRegister()
      {
         _register.Stop();
      }


      /// <summary>
      /// Start with active or passive DaldevexMod.
      /// </summary>
      private bool SwitchDaldevexMode(DALDEVEXMode newMode, PartnerDaldevexServerInfo optionalNewPartner)
      {
         // Returns whether mode or partner changed. Example: from SlaveOffline to SlaveOnline with
         // partner P, the mode and P are stored, but if SyncWithUpstream fails both revert to
         // SlaveOffline and null; anyChange stays true and the offline warning is logged.
         bool anyChange = false;

         lock (_masterMutex)
         {
            DALDEVEXMode oldMode = _config.DaldevexMode;
            // The partner is replaced only when the mode actually changes; otherwise
            // optionalNewPartner is ignored.
            if (oldMode != newMode)
            {
               _config.DaldevexMode = newMode;
               anyChange = true;

               lock (_upstreamControl)
               {
                  _activePartner = optionalNewPartner;
               }
            }

            // Going online from offline requires a successful sync with upstream, else the server
            // falls back to offline.
            if (newMode == DALDEVEXMode.SlaveOnline && oldMode == DALDEVEXMode.SlaveOffline)
            {
               if (!SyncWithUpstream())
               {
                  _config.DaldevexMode = DALDEVEXMode.SlaveOffline;
                  anyChange = true;
                  _activePartner = null;
               }
            }
            else if (newMode == DALDEVEXMode.SlaveOffline && _activePartner != null)
            {
               _activePartner = null;
               anyChange = true;
            }
            else if (newMode == DALDEVEXMode.SlaveOnline && _activePartner != null)
            {
               // we have no corresponding data stored, so we restart the sync-watcher
               SyncWithUpstream();
            }
         }

         if (anyChange)
         {
            // Each listener is pulsed on its own ControlMutex so it can react to the new mode or
            // partner.
            if (_activeListeners != null)
            {
               foreach (var info in _activeListeners)
               {
                  lock (info.ControlMutex)
                  {
                     Monitor.PulseAll(info.ControlMutex);
                  }
               }
            }

            string logmessage = "";
            if (_activePartner != null)
            {
               logmessage = _activePartner.ToString();
            }
            // Any final mode other than SlaveOnline, Single included, is logged as the
            // SlaveOffline warning.
            OnLogging(_config.DaldevexMode == DALDEVEXMode.SlaveOnline ? new LoggingEventArgs(LoggingEventSeverityType.Information, "DALDEVEX_MODE_SLAVEONLINE", logmessage) : new LoggingEventArgs(LoggingEventSeverityType.Warning, "DALDEVEX_MODE_SLAVEOFFLINE", ""));
         }

         // The register is given the current partner on every call, changed or not.
         lock (_masterMutex)
         {
            _register.SetActiveDaldevexPartner(_activePartner);
         }
         return anyChange;
      }



      #region Public Properties

      /// <summary>
      /// Read under _masterMutex so callers see the state Start and Stop write under the same lock.
      /// </summary>
      public ServiceState State
      {
         get
         {
            ServiceState result;
            lock (_masterMutex)
            {
               result = _state;
            }
            return result;
         }
      }

      #endregion

      /// <summary>
      /// Stop does nothing unless Running, so Dispose can be called more than once.
      /// </summary>
      public void Dispose()
      {
         Stop();
      }

      /// <summary>
      /// Unlike SET SERVER PORT, the setter only updates the configuration; it neither checks the
      /// range nor restarts the server.
      /// </summary>
      public int Port
      {
         get
         {
            return _config.ListenPort;
         }
         set
         {
            _config.ListenPort = value;
         }
      }

      public bool EchoOutput
      {
         get
         {
            return _config.EchoOutput;
         }
         set
         {
            _config.EchoOutput = value;
         }
      }

      public IRegisterCore Register
      {
         get
         {
            return _register;
         }
      }
      /// <summary>
      /// Null both before the register core exists and when it reports no number; callers treat
      /// null as not activated.
      /// </summary>
      private string RegisterNumber
      {
         get
         {
            if (_register == null)
            {
               return null;
            }
            return _register.RegisterNumber;
         }
      }

      public bool SendClientGreeting
      {
         get { return _config.ServerGreeting; }
         set { _config.ServerGreeting = value; }
      }

      /// <summary>
      /// Returning null gives the remoting object an infinite lease, so it is not disconnected when
      /// a default lease would expire.
      /// </summary>
      public override object InitializeLifetimeService()
      {
         return null;
      }
   }
}
