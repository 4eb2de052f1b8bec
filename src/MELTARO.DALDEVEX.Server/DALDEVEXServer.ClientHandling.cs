/*
 * Runs the server side of one client connection. ClientHandler reads command lines from the socket
 * and parses them, then hands each parsed command to DoClientCommandAction. That method fills a
 * list of response lines and returns flags that tell the loop to close the connection or to start
 * prompting interactively. Commands that carry a binary payload have it read from the stream
 * before dispatch, while commands that return binary data write their own header line and bytes
 * straight to the stream. SUBACTIVATE turns this server into a sub register by calling a partner
 * server with GET SUBCONFIG, which the GET case here answers on the partner side. Connection
 * counters are updated under _statsMutex.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;

using MELTARO.DALDEVEX.Common;
using MELTARO.DALDEVEX.Common.Protocol;
using MELTARO.DALDEVEX.Loader;
using MELTARO.DALDEVEX.Loader.Updater;
using MELTARO.DALDEVEX.Register;

using Universal.Common;

using ClientCommand = MELTARO.DALDEVEX.Common.Protocol.Command;
using ClientReceiveAnswer = MELTARO.DALDEVEX.CloudClient.ClientReceiveAnswer;
using DaldevexClient = MELTARO.DALDEVEX.CloudClient.DALDEVEXClient;
using CloudClientPartner = MELTARO.DALDEVEX.CloudClient.PartnerDaldevexServerInfo;

namespace MELTARO.DALDEVEX.Server {
  [CLSCompliant(false)]
  public sealed partial class DALDEVEXServer : MarshalByRefObject, IDisposable, ILoaderV3, IUpdateV3 {
    private const string ApplicationName = "DALDEVEX";
    private const string ModuleName = "Server";

    private const int DefaultMaxRows = 20;
    private const string DefaultOutputFormat = "CMD";
    private const int DefaultServerPort = 5618;

    private long _startupStarted;

    #region data fields
    /// <summary>
    /// Register core that answers activation state, readiness, record fetches, key lookups and
    /// serial reservations for the commands below.
    /// </summary>
    private readonly IRegisterCore _register;
    private List<TcpListenerInfo> _activeListeners;
    private Thread _upstreamWatcherThread;
    private Thread _broadCastThread;
    private Thread _broadCastReceiverThread;
    private ServiceState _state;
    /// <summary>
    /// Configuration read on every loop pass (greeting flag, mode, delays); SUBACTIVATE writes
    /// SubRegisterId into it and persists it.
    /// </summary>
    private CommonConfiguration _config;
    private readonly string _configFile;
    private int _brStartCounter;
    private int _brStopCounter;
    private bool _mayRunBroadcastReceiver;
    private DateTimeOffset? _currentUpdateHold;
    private bool _updateForced;
    private string _currentUpdatePath;
    private bool _shouldCheckUpstream;
    private CloudClientPartner _activePartner;
    #endregion

    #region main processing functions
    /// <summary>
    /// Serves one connection from start to end: it sends the optional greeting and then loops
    /// reading one line, answering it and sending the answers. It stops when a command asks to
    /// close, when the service leaves Running, when the mode is None, or when the stream fails.
    /// Socket and stream are always closed in the finally block.
    /// </summary>
    private void ClientHandler(ConnectionInfo connectionInfo) {
      // Wakes any thread waiting on StartupMutex, so that code which starts this handler can tell
      // it is now running.
      lock (connectionInfo.StartupMutex) { Monitor.PulseAll(connectionInfo.StartupMutex); }
      bool enableInteractiveMode = false;
      NetworkStream clientStream = connectionInfo.Client.GetStream();
      // Counts the connection before any I/O; the finally block decrements
      // ActiveClientConnections, so the pair stays balanced even when the greeting send throws.
      lock (_statsMutex) {
        _stats.TotalConnections++;
        _stats.ActiveClientConnections++;
      }
      // Declared outside the try so the InvalidOperationException handler can log the last line
      // received.
      string line = null;
      string parseError = null;
      try {
        // The greeting carries the register number and is sent once, before the first command is
        // read.
        if (_config.ServerGreeting) {
          SendLine(clientStream, ClientCommand.GenerateGreeting(_register.RegisterNumber));
        }

        while (true) {
          // Once a command has switched on interactive mode, a prompt precedes every later read on
          // this connection.
          if (enableInteractiveMode) {
            SendInteractivePrompt(clientStream);
          }

          ClientCommandAction clientCommandAction = null;
          // Blocks until the client sends a full line; a dropped peer surfaces as the IOException
          // handled below.
          line = ReadClientCommandLine(clientStream);
          OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Information, "<", line));
          // A null result means the line did not parse, and parseError then holds the reason used
          // for the generic reply.
          ClientCommand clientCommand = Parser.ParseClientCommand(line, out parseError);
          ServiceState localState = State;
          // The state is checked after reading but before answering, so a line that arrives while
          // the service is stopping or in mode None gets no reply and the connection ends.
          if (localState != ServiceState.Running || _config.DaldevexMode == DALDEVEXMode.None) break;

          List<ClientCommand> serverCommands = new List<ClientCommand>();
          if (clientCommand == null) {
            serverCommands.AddRange(GenerateParseGenericResponse(line, parseError));
          } else {

            // Waits up to PreCommandDelay seconds (for example 2 gives 2000 ms, 0 returns at
            // once); a pulse on ControlMutex ends the wait early.
            lock (connectionInfo.ControlMutex) {
              Monitor.Wait(connectionInfo.ControlMutex, _config.PreCommandDelay * 1000);
            }

            // Any binary output from FETCH, GETKEY, GET or GETSOFTWARE is written to the stream
            // inside this call, so it reaches the client before the lines collected in
            // serverCommands.
            clientCommandAction = DoClientCommandAction(clientStream, clientCommand, serverCommands, connectionInfo.ControlMutex);

            // Same timed wait as before the command, here using PostCommandDelay, before the
            // answers are sent.
            lock (connectionInfo.ControlMutex) {
              Monitor.Wait(connectionInfo.ControlMutex, _config.PostCommandDelay * 1000);
            }
          }

          // Every answer gets the client's token so the client can match responses to its request;
          // parse errors have no command and keep whatever token the generator set.
          if (clientCommand != null) {
            foreach (ClientCommand res in serverCommands) {
              res.Token = clientCommand.Token;
            }
          }
          foreach (ClientCommand res in serverCommands) {
            SendLine(clientStream, res);
          }

          // Closing takes priority over interactive mode; the closing answer has already been sent
          // above.
          if (clientCommandAction != null && clientCommandAction.ShouldCloseConnection) break;
          // Interactive mode is only switched on, never off, for the rest of this connection.
          if (clientCommandAction != null && clientCommandAction.EnableInteractiveMode) enableInteractiveMode = true;
          // State is checked again after answering, so a stop during a long command ends the
          // connection instead of waiting for the next line.
          localState = State;
          if (localState != ServiceState.Running || _config.DaldevexMode == DALDEVEXMode.None) break;

        }
      }
      catch (IOException ioex) {
        string endpoint = null;
        // a connection reset by the peer has no remote end point any more (SocketException would end the process)
        try { endpoint = Convert.ToString(connectionInfo.Client.Client.RemoteEndPoint); } catch (SocketException) { }
        OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Information, "<", "forced closed connection to connectionInfo " + endpoint + " (" + ioex.Message + ")"));
      }
      catch (InvalidOperationException ex2) {
        OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Error, "<", "Error possibly on Sendingline " + ex2.Message));
        OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Error, "<", "previous command was " + line));
        // Breaks into an attached debugger only; without one the handler just logs and falls
        // through to cleanup.
        if (Debugger.IsAttached) Debugger.Break();
      }
      finally {
        // Runs on every exit path, including the plain breaks out of the loop, so the socket is
        // released and the active count drops exactly once.
        clientStream.Close();
        connectionInfo.Client.Close();
        lock (_statsMutex) _stats.ActiveClientConnections--;
      }
    }

    /// <summary>
    /// Executes one parsed command. Plain answers are appended to serverCommands, and binary
    /// answers are written to stream directly. The returned action tells ClientHandler whether to
    /// close the connection or enable interactive mode. waitMutex is the connection's ControlMutex
    /// and is only used for the partner wait in SUBACTIVATE.
    /// </summary>
    private ClientCommandAction DoClientCommandAction(NetworkStream stream, ClientCommand clientCommand, List<ClientCommand> serverCommands, object waitMutex) {
      ClientCommandAction result = new ClientCommandAction();

      byte[] binaryData = null;

      // The payload announced by ATT, TRA, REF and LOG follows the command line on the same
      // stream, so it must be consumed before dispatch or it would be read as the next command
      // lines. A length of 0 or less leaves binaryData null.
      switch (clientCommand.Code) {
        case "ATT":
        case "TRA":
        case "REF":
        case "LOG": {
            int binaryLength = ExtractBinaryLength(clientCommand.Parameters);
            if (binaryLength > 0) {
              bool hasTimedOut;
              // For example "ATT AT=105 FN=AT123456787 BIN=1000" asks for 1000 bytes within
              // _defaultBinaryDataTimeout.
              binaryData = ReadClientData(stream, binaryLength, _defaultBinaryDataTimeout, out hasTimedOut);
              // On timeout the command is not handled at all; only ERROR_DATALENGTH is answered.
              if (hasTimedOut) {
                serverCommands.AddRange(GenerateBadResponse("ERROR_DATALENGTH", null, "timeout occured"));
                return result;
              }
            }
            break;
          }
      }

      // Every case below returns on its own, so only codes with no case reach the ERROR_INTERNAL
      // answer at the end.
      switch (clientCommand.Code) {
        case "INTERACTIVE": {
            OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Information, ">", "switched to interactivemode with connectionInfo"));
            // No answer line is produced; the prompt sent before the next read is the only visible
            // effect.
            result.EnableInteractiveMode = true;
            return result;
          }
        case "CLOSE": {
            ClientCommand response = new ClientCommand {
              Code = "OK",
            };
            serverCommands.Add(response);
            result.ShouldCloseConnection = true;
            return result;
          }
        case "HELP":
        case "?": {
            // Before activation only the activation and cloud diagnostic commands are listed;
            // after activation the register commands are listed with examples.
            if (RegisterNumber == null) {
              serverCommands.Add(HelpCommand("HELP             - this help"));
              serverCommands.Add(HelpCommand("ACTIVATE <ran>   - activates a register in single mode with a register activation number"));
              serverCommands.Add(HelpCommand("SUBACTIVATE <rn> - activates a register in slave mode with a registernumber"));
              serverCommands.Add(HelpCommand("DIAG CLOUD       - run diagnostics of the cloud connection"));
              ClientCommand response = new ClientCommand {
                Code = "OK",
              };
              serverCommands.Add(response);
            } else {
              serverCommands.Add(HelpCommand("TRA        - registers a transaction"));
              serverCommands.Add(HelpCommand("           - TRA CI=123/12 TN=12345 T=443.99"));
              serverCommands.Add(HelpCommand("           - TRA CI=123/12 TN=12346 T=77.99 XID=123123123123"));
              serverCommands.Add(HelpCommand("REF        - registers a reference by fiscal number"));
              serverCommands.Add(HelpCommand("           - REF FN=AT123456789-31214567 TFN=AT987654321-32116549"));
              serverCommands.Add(HelpCommand("ATT        - adds an attachment to a transaction"));
              serverCommands.Add(HelpCommand("           - ATT AT=105 FN=AT123456787 BIN=1000"));
              serverCommands.Add(HelpCommand("LOG        - adds a log entry"));
              serverCommands.Add(HelpCommand("           - LOG LC=ERROR_CASH"));
              serverCommands.Add(HelpCommand("LIST       - lists register entries"));
              serverCommands.Add(HelpCommand("           - LIST SUM ROWS=10 TYPE=TRA BEFORE=2014-10-14 SINCE=2014-10-10"));
              serverCommands.Add(HelpCommand("VERIFY     - verifies an advanced services id"));
              serverCommands.Add(HelpCommand("           - VERIFY XID=xxdd12234234"));
              serverCommands.Add(HelpCommand("DIAG       - diagnostic info on runtime"));
              serverCommands.Add(HelpCommand("           - DIAG"));
              serverCommands.Add(HelpCommand("STATS      - statistics on registered transactions"));
              serverCommands.Add(HelpCommand("           - STATS"));
              serverCommands.Add(HelpCommand("STATE      - displays the current state of the register"));
              serverCommands.Add(HelpCommand("           - STATE"));
              serverCommands.Add(HelpCommand("CONFIG     - configuration of the register"));
              serverCommands.Add(HelpCommand("           - CONFIG"));
              serverCommands.Add(HelpCommand("Please refer to the documentation for more details!"));

              ClientCommand response = new ClientCommand {
                Code = "OK",
              };
              serverCommands.Add(response);
            }
            return result;
          }
        case "DIAG": {
            serverCommands.AddRange(GenerateDiagnosticResponse(clientCommand));
            return result;
          }
        case "STATE": {
            CommandParameter p = null;
            // Parameters may be null for a bare STATE, so the SQ lookup is guarded.
            if (clientCommand.Parameters != null) {
              p = clientCommand.Parameters.FirstOrDefault(cp => cp.Key == "SQ");
            }
            // With SQ the state of that one record is answered, otherwise the overall register
            // state with default arguments.
            if (p != null) {
              ClientCommand response = GenerateRecordStateResponse(clientCommand.Token, p.Value);
              serverCommands.Add(response);
            } else {
              ClientCommand response = GenerateDaldevexStateResponse(clientCommand.Token, false, -1);
              serverCommands.Add(response);
            }

            return result;
          }
        case "HEARTBEAT": {
            serverCommands.AddRange(GenerateHeartbeatResponse(clientCommand));
            return result;
          }
        case "CONFIG": {
          serverCommands.AddRange(GenerateConfigResponse(clientCommand));
          return result;
        }
        case "STATS": {
            IEnumerable<ClientCommand> response = GenerateStatisticsResponse(clientCommand);
            serverCommands.AddRange(response);
            return result;
          }
        case "VERIFY": {
            serverCommands.AddRange(GenerateVerifyResponse(clientCommand));
            return result;
          }
        case "LOG": {
            IEnumerable<ClientCommand> response = GenerateLogResponse(clientCommand, binaryData);
            serverCommands.AddRange(response);
            return result;
          }
        case "FIXFN": {
            IEnumerable<ClientCommand> response = GenerateFixFnResponse(clientCommand);
            serverCommands.AddRange(response);
            return result;
          }
        case "TRA": {
            IEnumerable<ClientCommand> response = GenerateTransactionResponse(clientCommand, binaryData);
            serverCommands.AddRange(response);
            return result;
          }
        case "ATT": {
            IEnumerable<ClientCommand> response = GenerateAttachmentResponse(clientCommand, binaryData);
            serverCommands.AddRange(response);
            return result;
          }
        case "REF": {
            IEnumerable<ClientCommand> response = GenerateRefResponse(clientCommand, binaryData);
            serverCommands.AddRange(response);
            return result;
          }
        case "GETKEY":
        case "FETCH": {
            // Both fetches require an activated register in Ready state and a valid SQ, and each
            // failed check answers with its own code.
            if (RegisterNumber == null) {
              serverCommands.AddRange(GenerateNotActivatedResponse());
              return result;
            }
            if (_register.ActiveState != RegisterState.Ready) {
              serverCommands.AddRange(GenerateNotReadyResponse());
              return result;
            }

            uint? sequenceNumber = ExtractSequenceNumber(clientCommand.Parameters);
            if (sequenceNumber == null) {
              serverCommands.AddRange(GenerateBadResponse("SQ_INVALID"));
              return result;
            }
            int? maxBinaryLength = ExtractMaxBinaryLength(clientCommand.Parameters);
            // GETKEY asks the register for a record's decryption key, and FETCH asks for its
            // decrypted detail data; both share the answer handling below.
            RegisterRetrieveResponse registerFetchResponse = clientCommand.Code == "GETKEY" ? _register.GetDecryptionKey(sequenceNumber.Value) : _register.GetDecryptedDetailData(sequenceNumber.Value);
            switch (registerFetchResponse.Kind) {
              // A missing row gives SQ_INVALID and a row without content gives SQ_NOTAVAILABLE;
              // neither sends any binary data.
              case RegisterResponseKind.RowNotFound: {
                  serverCommands.AddRange(GenerateBadResponse("SQ_INVALID"));
                  break;
                }
              case RegisterResponseKind.RowIsEmpty: {
                  serverCommands.AddRange(GenerateBadResponse("SQ_NOTAVAILABLE"));
                  break;
                }
              case RegisterResponseKind.Success: {
                  // The client can cap the payload: for example a maximum of 500 with an 800 byte
                  // buffer answers NO ERROR_TOOBIG and sends no data.
                  if (maxBinaryLength != null && registerFetchResponse.Buffer.Length > maxBinaryLength.Value) {
                    serverCommands.AddRange(GenerateNonSuccessResponse("NO", "ERROR_TOOBIG"));
                    return result;
                  }
                  ClientCommand response = new ClientCommand {
                    Code = "OK",
                    Token = clientCommand.Token
                  };
                  // Starts an empty parameter collection so the register's values and BIN can be
                  // added one by one.
                  response.SetParameter(new Collection<CommandParameter>());


                  if (registerFetchResponse.Parameters != null) {
                    foreach (KeyValuePair<string, object> pair in registerFetchResponse.Parameters) {
                      // Keys starting with "^" are held back from the client.
                      if (pair.Key.StartsWith("^")) {
                        continue;
                      }
                      response.Parameters.Add(new CommandParameter(pair.Key, pair.Value.ToString()));
                    }
                  }
                  // BIN tells the client how many bytes follow the line; it is added only for a
                  // non-empty buffer and only if the register did not already supply one.
                  if (registerFetchResponse.Buffer.Length > 0) {
                    if (response.Parameters.All(cp => cp.Key != "BIN")) {
                      CommandParameter binParameter = new CommandParameter("BIN", registerFetchResponse.Buffer.Length.ToString(CultureInfo.InvariantCulture));
                      response.Parameters.Add(binParameter);
                    }
                  }

                  // The date is stored as eight digits and given dashes here, for example
                  // "20141014" becomes "2014-10-14" after inserting at 4 and then at 7.
                  CommandParameter dateP = response.Parameters.FirstOrDefault(cp => cp.Key == "D");
                  if (dateP != null) {
                    string s = dateP.Value;
                    s = s.Insert(4, "-");
                    s = s.Insert(7, "-");
                    dateP.Value = s;
                  }

                  // The header line and the bytes go straight to the stream; serverCommands stays
                  // empty so nothing else follows them.
                  SendLine(stream, response);
                  WriteClientData(stream, registerFetchResponse.Buffer);
                  break;
                }
            }
            return result;
          }

        case "LIST": {
            IEnumerable<ClientCommand> response;
            try {
              response = GenerateListResponse(clientCommand);
            }
            catch (OverflowException) {
              // ROWS= or SQ= beyond int: answer instead of ending the process
              response = GenerateBadResponse("RANGE_ARGUMENTS", null, "ROWS/SQ");
            }
            serverCommands.AddRange(response);
            return result;
          }

        // Sends the register's main binary data with a BIN header, after the same activation,
        // readiness and size checks as FETCH.
        case "GET": {
            if (RegisterNumber == null) {
              serverCommands.AddRange(GenerateNotActivatedResponse());
              return result;
            }
            if (_register.ActiveState != RegisterState.Ready) {
              serverCommands.AddRange(GenerateNotReadyResponse());
              return result;
            }

            int? maxBinaryLength = ExtractMaxBinaryLength(clientCommand.Parameters);
            RegisterRetrieveResponse registerGetSoftwareResponse = _register.GetRegmain();
            if (registerGetSoftwareResponse.Kind != RegisterResponseKind.Success) {
              serverCommands.AddRange(GenerateNonSuccessResponse("BAD", "UNKNOWN", null, "failed for unknown reason"));
            } else {
              if (maxBinaryLength != null && registerGetSoftwareResponse.Buffer.Length > maxBinaryLength.Value) {
                serverCommands.AddRange(GenerateNonSuccessResponse("NO", "ERROR_TOOBIG"));
                return result;
              }
              ClientCommand response = new ClientCommand {
                Code = "OK",
                Token = clientCommand.Token
              };
              CommandParameter p = new CommandParameter("BIN", registerGetSoftwareResponse.Buffer.Length.ToString(CultureInfo.InvariantCulture));
              response.SetParameter(p);

              switch (clientCommand.Subcode) {
                // SUBCONFIG also creates a sub register and reserves
                // _subRegisterSerialReservationCount FN serials for it. Each serial is sent as its
                // own PERM line before the OK line, and the OK line carries SUBID, which is the
                // layout that SUBACTIVATE parses on the partner side.
                case "SUBCONFIG": {
                    string subRegisterNumber = _register.RegisterSubRegister();
                    Collection<int> fns = _register.ReserveFnSerials(subRegisterNumber, _subRegisterSerialReservationCount);
                    foreach (int fn in fns) {
                      ClientCommand fnPerm = new ClientCommand {
                        Code = "PERM",
                      };
                      CommandParameter fnpar = new CommandParameter("FN", fn.ToString(CultureInfo.InvariantCulture));
                      fnPerm.SetParameter(fnpar);
                      SendLine(stream, fnPerm);
                    }

                    CommandParameter subidPar = new CommandParameter("SUBID", subRegisterNumber);
                    response.Parameters.Add(subidPar);
                    break;
                  }
              }


              // The OK line with BIN (and SUBID for SUBCONFIG) comes after any PERM lines and just
              // before the binary data.
              SendLine(stream, response);
              WriteClientData(stream, registerGetSoftwareResponse.Buffer);
            }
            return result;
          }

        case "GETSOFTWARE": {
            // The package is supplied by handlers of the self package request event; if none fills
            // it, the answer is NO SELFPACKAGE_FAILED.
            PackageRequestEventArgsV3 packageRequest = new PackageRequestEventArgsV3();
            OnSelfPackageRequest(packageRequest);
            if (packageRequest.Package != null) {
              ClientCommand response = new ClientCommand {
                Code = "OK",
                Token = clientCommand.Token
              };
              CommandParameter p = new CommandParameter("BIN", packageRequest.Package.Length.ToString(CultureInfo.InvariantCulture));
              response.SetParameter(p);
              SendLine(stream, response);
              WriteClientData(stream, packageRequest.Package);
            } else {
              serverCommands.AddRange(GenerateNonSuccessResponse("NO", "SELFPACKAGE_FAILED", null, "packaging self failed"));
            }
            return result;
          }

        case "ACTIVATE": {
            // Activation is refused once a register number exists, so a register cannot be
            // activated twice.
            if (RegisterNumber != null) {
              serverCommands.AddRange(GenerateNonSuccessResponse("NO", "ERROR_ACTIVATION", null, "register already activated"));
              return result;
            }
            // The first parameter is taken as the activation number, as in "ACTIVATE <ran>".
            RegisterResponse activateResponse = _register.Activate(clientCommand.Parameters.First().Value);
            if (activateResponse == null || activateResponse.Kind != RegisterResponseKind.Success) {
              string msg = null;
              if (activateResponse != null) {
                msg = activateResponse.Message;
              }
              // A null response and a non-success kind are answered alike, with the register's
              // message when one exists.
              serverCommands.AddRange(GenerateNonSuccessResponse("BAD", "ERROR_INTERNAL", null, msg, null, true));
              return result;
            }

            serverCommands.Add(GenerateOkResponse(activateResponse));
            return result;
          }

        // Turns this server into a sub register of a master partner found by the given register
        // number. It copies the partner's reserved serials, main data and sub register id,
        // switches to SlaveOnline, and closes the connection when it succeeds.
        case "SUBACTIVATE": {
            if (RegisterNumber != null) {
              serverCommands.AddRange(GenerateNonSuccessResponse("NO", "ERROR_ACTIVATION", null, "register already activated"));
              return result;
            }
            string registerNumber = ExtractRegisterNumber(clientCommand.Parameters);
            CloudClientPartner peer = _daldevexPartners.GetAnyConnectablePartner(registerNumber, DALDEVEXMode.Master, _upstreamWatcherTimeoutControl.AdhocTimeout("findpartner3", _upstreamFindConnectablePartnerTimeout));
            // If no partner is known yet, waits 1.5 broadcast intervals (for example 15 seconds
            // for a 10 second interval) so broadcasts can arrive, then searches once more.
            if (peer == null) {
              // wait for 1.5 times broadcast cycle and see if a candidate has appeared
              OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Information, "WAITING", "waiting for more partners to broadcast"));
              lock (waitMutex)
                Monitor.Wait(waitMutex, TimeSpan.FromSeconds(_defaultBroadcastInterval.TotalSeconds * 1.5));
              peer = _daldevexPartners.GetAnyConnectablePartner(registerNumber, DALDEVEXMode.Master, _upstreamWatcherTimeoutControl.AdhocTimeout("findpartner4", _upstreamFindConnectablePartnerTimeout));
            }
            if (peer == null) {
              serverCommands.AddRange(GenerateNonSuccessResponse("NO", "INSTALL_NOPARTNER", null, "no partner register found: "));
              return result;
            }

            DaldevexClient upstreamClient = new DaldevexClient(peer);
            if (!upstreamClient.Connect(false, _upstreamWatcherTimeoutControl.AdhocTimeout("connectpartner6", _upstreamConnectTimeout))) {
              serverCommands.AddRange(GenerateNonSuccessResponse("NO", "INSTALL_NOPARTNER", null, "no partner register found (Connect to " + peer + " failed ", null, false));
              return result;
            }

            // The partner answers this through its own GET SUBCONFIG case: PERM lines with FN
            // serials, then an OK line with SUBID and BIN, then the binary data.
            upstreamClient.SendLine("GET SUBCONFIG");
            ClientReceiveAnswer upstreamResponse = upstreamClient.ReceiveAnswer(_upstreamWatcherTimeoutControl.AdhocTimeout("receivepartner6", _upstreamGetConfigResponseTimeout));
            if (upstreamResponse.MainAnswer != "OK") {
              serverCommands.AddRange(GenerateNonSuccessResponse("NO", "INSTALL_NOPARTNERRESPONSE", null, "no config response from partner register " + peer, null, false));
              return result;
            }

            string bin;
            // The last answer line is taken as the OK line that carries SUBID.
            ClientCommand subCfg = Parser.ParseResponse(upstreamResponse.Answer.Last(), out bin);
            CommandParameter subIdParameter = subCfg.Parameters.FirstOrDefault(cp => cp.Key == "SUBID");
            if (subIdParameter == null) {
              serverCommands.AddRange(GenerateNonSuccessResponse("BAD", "INSTALL_BADPARTNERRESPONSE", null, null, null, true));
              return result;
            }
            string subRegisterId = subIdParameter.Value;

            Collection<string> serialNumbers = new Collection<string>();
            // Every answer line is parsed again and only PERM lines contribute FN serials to the
            // pool.
            foreach (string answerSegment in upstreamResponse.Answer) {
              ClientCommand permSegment = Parser.ParseResponse(answerSegment, out bin);
              if (permSegment.Code == "PERM") {
                foreach (CommandParameter serialSegment in permSegment.Parameters.Where(cp => cp.Key == "FN")) {
                  serialNumbers.Add(serialSegment.Value);
                }
              }
            }
            // The serials and main data are stored before the mode switch and SubActivate, so the
            // register has them when it is sub-activated.
            _register.AddToPool(serialNumbers, subRegisterId);
            _register.SetRegmain(upstreamResponse.BinaryAnswer, true);

            _config.SubRegisterId = subRegisterId;
            // The configuration is persisted right after the switch, so SubRegisterId and the new
            // mode are saved.
            SwitchDaldevexMode(DALDEVEXMode.SlaveOnline, peer);
            PersistConfig();

            RegisterResponse subActivateResponse = _register.SubActivate(subRegisterId);
            if (subActivateResponse == null || subActivateResponse.Kind != RegisterResponseKind.Success) {
              string msg = null;
              if (subActivateResponse != null) {
                msg = subActivateResponse.Message;
              }
              serverCommands.AddRange(GenerateNonSuccessResponse("BAD", "INSTALL_ACTIVATIONERROR", null, msg, null, true));
              return result;
            }

            serverCommands.Add(GenerateOkResponse(subActivateResponse));
            // Starts an upstream check against the new partner, and the client connection is
            // closed after the OK is sent.
            CheckUpstream();
            result.ShouldCloseConnection = true;
            return result;

          }
      }
      // Reached only by codes that have no case above; the unknown code is echoed in the error
      // text.
      serverCommands.AddRange(GenerateBadResponse("ERROR_INTERNAL", null, clientCommand.Code));

      return result;
    }

    #endregion
  }
}
