/*
 * Builds the protocol replies the server sends back for client commands. Each request handler
 * first checks that the register is activated (RegisterNumber not null) and ready. It then calls
 * one register operation and maps the returned RegisterResponseKind to an OK, NO or BAD command.
 * OK replies are built by GenerateOkResponse, which turns sequence number, fiscal number, dates,
 * query and warning codes into parameters and reports ORN/OSQ instead of SQ in slave-offline mode.
 * Failure replies go through GenerateNonSuccessResponse, which builds an escaped, quoted ALERT
 * text and an EC code and, unless told to skip, records the error through the register's LogEvent.
 * The transaction and fix-FN handlers wait on the shared _masterMutex for the throttle the
 * register returns before they build their reply.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MELTARO.DALDEVEX.Common;
using MELTARO.DALDEVEX.Common.Protocol;
using MELTARO.DALDEVEX.Loader;
using MELTARO.DALDEVEX.Loader.Updater;
using MELTARO.Agent.FR.Declarations;
using MELTARO.DALDEVEX.Register;
using Universal.Common;

namespace MELTARO.DALDEVEX.Server;

public sealed partial class DALDEVEXServer : MarshalByRefObject, IDisposable, ILoaderV3, IUpdateV3
{

    /// <summary>
    /// Builds the BAD PARSE_GENERIC reply for a line that could not be understood. The token parsed
    /// from the raw line is put on the reply so the client can match it, and the line itself is
    /// appended after the parse error text. This reply is always logged.
    /// </summary>
    private IEnumerable<Command> GenerateParseGenericResponse(string lastClientCommandLine, string optionalParseError)
    {

        string cmdLine = lastClientCommandLine;
        var token = Parser.ParseClientCommandToken(lastClientCommandLine);
        if(cmdLine != null)
        { 
            // CR and LF are stripped so the echoed line stays on one reply line; e.g. "XYZ
            // A=1\r\n" becomes "XYZ A=1".
            cmdLine = cmdLine.Replace("\r", "");
            cmdLine = cmdLine.Replace("\n", "");
        }

        return GenerateBadResponse("PARSE_GENERIC", null, optionalParseError + " " + cmdLine, optionalToken: token, skipLogging: false);
    }

    /// <summary>Creates a help command carrying the given text.</summary>
    private Command HelpCommand(string s)
    {
        // The ':' code matches the ':' parameter key that GenerateOkResponse uses for its human
        // hint.
        return new Command { Code = ":", Text = s };
    }



    /// <summary>
    /// Checks run in a fixed order: activation, readiness, fiscal number, attachment index, binary
    /// data, capacity. The first failing check returns its reply before the register is asked to
    /// store anything.
    /// </summary>
    private IEnumerable<Command> GenerateAttachmentResponse(Command clientCommand, byte[] binaryData)
    {
        if (RegisterNumber == null)
        {
            return GenerateNotActivatedResponse();
        }
        if (_register.ActiveState != RegisterState.Ready)
        {
            return GenerateNotReadyResponse();
        }

        string fiscalNumberString = ExtractFiscalNumber(clientCommand.Parameters);
        string errorReason;
        // IsValidFiscalNumber supplies the reason text, which becomes the ALERT of the BAD
        // ERROR_FNINVALID reply.
        if (!FiscalNumber.IsValidFiscalNumber(fiscalNumberString, out errorReason))
        {
            return GenerateBadResponse("ERROR_FNINVALID", null, errorReason);
        }

        int dataIndex = ExtractDataIndex(clientCommand.Parameters);
        // A negative index is reported as a missing AttachmentType.
        if (dataIndex < 0)
        {
            return GenerateBadResponse("MISSING_ARGUMENTS", null, "missing AttachmentType");
        }
        // No bytes can mean two things. If no BIN parameter was sent, the length is missing. If
        // BIN was sent but no data arrived (e.g. BIN=0), the length is reported as out of range.
        if (binaryData == null || binaryData.Length == 0)
        {
            if (!clientCommand.Parameters.Any(p => p.Key == "BIN"))
            {
                return GenerateBadResponse("MISSING_ARGUMENTS", null, "missed binary length");
            }
            return GenerateBadResponse("RANGE_ARGUMENTS", null, "binary length out of range");
        }

        // Capacity is checked with the data length before storing. A false result gives the same
        // NO EC=REGFULL reply as a full-register response from RegisterAttachment.
        if(this._register.CanEntry(binaryData.Length)) 
        {
            var commandList = new List<Command>();
            RegisterResponse response = _register.RegisterAttachment(clientCommand.Parameters, binaryData);
            switch (response.Kind)
            {
                case RegisterResponseKind.Success:
                case RegisterResponseKind.SuccessDuplicate:
                    // Clearing these three fields means an attachment OK reply carries no FN, D or
                    // DT. It still carries the sequence number, the query and the warnings,
                    // including REGISTER_DUP for a duplicate.
                    response.FiscalNumber = null;
                    response.TransactionTime = null;
                    response.TransactionDate = null;
                    commandList.Add(
                        GenerateOkResponse(response)
                        );
                    break;
                // Full register and foreign fiscal number produce a NO reply with only an EC
                // parameter. There is no ALERT and no log entry, unlike the BAD replies.
                case RegisterResponseKind.ErrorRegisterFull:
                    {
                        var noResult = new Command { Code = "NO" };
                        noResult.SetParameter(new CommandParameter("EC", "REGFULL"));
                        commandList.Add(noResult);
                        break;
                    }
                case RegisterResponseKind.ErrorFiscalNumberIsForeign:
                    {
                        var noResult = new Command { Code = "NO" };
                        noResult.SetParameter(new CommandParameter("EC", "REGFOREIGN"));
                        commandList.Add(noResult);
                        break;
                    }
                default:
                    // Every other kind becomes BAD ERROR_INTERNAL_REG with the kind name as
                    // reason. If the register response has a message, that message takes
                    // precedence in the ALERT.
                    commandList.AddRange(GenerateBadResponse("ERROR_INTERNAL_REG", response, response.Kind.ToString()));
                    break;
            }
            return commandList;
        }

        // Reached only when CanEntry refused the data length.
        var messages = new Command { Code = "NO" };
        messages.SetParameter(new CommandParameter("EC", "REGFULL"));
        return new List<Command>() {messages};

    }

    /// <summary>
    /// Builds the heartbeat OK reply. D is the current system time rounded to seconds. V, VSIZE,
    /// VHASH and VSTATE are added only when a package version is present. Null data gives a bare
    /// OK, with no slave-offline warning.
    /// </summary>
    private Command GenerateOkResponse(HeartbeatResponseData data)
    {
        List<CommandParameter> parameters = new();
        if (data != null)
        {
            parameters.Add(new CommandParameter("D", TimeHelper.ToRoundedSecondString(data.CurrentSystemTime)));
            var packageVersion = data.PackageVersion;
            if (packageVersion != null)
            {
                parameters.Add(new CommandParameter("V", packageVersion));
                parameters.Add(new CommandParameter("VSIZE", data.PackageSize.ToString(CultureInfo.InvariantCulture)));
                parameters.Add(new CommandParameter("VHASH", data.PackageHash));
                parameters.Add(new CommandParameter("VSTATE", data.PackageState.ToString(CultureInfo.InvariantCulture)));
            }
        }
        Command result = new Command { Code = "OK" };
        result.SetParameter(parameters);
        return result;

    }

    private Command GenerateOkResponse(string? hint = null)
    {
        // Plain OK with an optional hint and no register data. In slave-offline mode it still gets
        // WARNINGS=SLAVEOFFLINE.
        return GenerateOkResponse((RegisterResponse)null, hint);
    }

    /// <summary>
    /// Generates a ok response (a set of commands for transmission to the
    /// client) from the given RegisterResponse.
    /// The difference between RegisterResponse and the return value is
    /// that the latter does not contain commands and is nearer to the 
    /// command interface (e.g. handless WarningCode of type list in comma separated string)
    /// </summary>
    private Command GenerateOkResponse(RegisterResponse? response, string? humanHint = null)
    {
        List<CommandParameter> resultCommandPars = new List<CommandParameter>();
        // Warnings from all sources are collected here and sent as one comma-joined WARNINGS
        // parameter. The order is register warnings, then REGISTER_DUP, then SLAVEOFFLINE. For
        // example, a duplicate with register warning "A" in slave-offline mode gives
        // WARNINGS=A,REGISTER_DUP,SLAVEOFFLINE.
        List<string> warningCodesList = new List<string>();

        if (response != null)
        {
            if (response.WarningCodes != null)
            {
                warningCodesList.AddRange(response.WarningCodes);
            }

            if (response.Kind == RegisterResponseKind.SuccessDuplicate)
            {
                warningCodesList.Add("REGISTER_DUP");
            }

            if (response.SequenceNumber != null)
            {
                // In slave-offline mode the sequence number is reported as OSQ, paired with the
                // sub-register id as ORN, instead of SQ. For example, sequence 42 with
                // sub-register "S1" gives ORN=S1 OSQ=42.
                if (_config.DaldevexMode == DALDEVEXMode.SlaveOffline)
                {
                    resultCommandPars.Add(new CommandParameter("ORN", _config.SubRegisterId));
                    resultCommandPars.Add(new CommandParameter("OSQ", response.SequenceNumber.Value.ToString(CultureInfo.InvariantCulture)));
                }
                else
                {
                    resultCommandPars.Add(new CommandParameter("SQ", response.SequenceNumber.Value.ToString(CultureInfo.InvariantCulture)));
                }
            }

            if (response.FiscalNumber != null)
            {
                resultCommandPars.Add(new CommandParameter("FN", response.FiscalNumber.ToString(CultureInfo.InvariantCulture)));
            }
            if (response.TransactionDate != null)
            {
                resultCommandPars.Add(new CommandParameter("D", response.TransactionDate));
            }
            if (response.TransactionTime != null)
            {
                resultCommandPars.Add(new CommandParameter("DT", response.TransactionTime));
            }
            // QUERY is left out in slave-offline mode, even when the register returned one.
            if (response.Query != null && _config.DaldevexMode != DALDEVEXMode.SlaveOffline)
            {
                resultCommandPars.Add(new CommandParameter("QUERY", response.Query));
            }
        }

        // A whitespace-only hint is dropped.
        if (!string.IsNullOrWhiteSpace(humanHint))
        {
            resultCommandPars.Add(new CommandParameter(":", humanHint));
        }

        if (_config.DaldevexMode == DALDEVEXMode.SlaveOffline)
        {
            warningCodesList.Add("SLAVEOFFLINE");
        }

        // The WARNINGS parameter is omitted entirely when no warning was collected.
        if (warningCodesList.Count > 0)
        {
            resultCommandPars.Add(new CommandParameter("WARNINGS", string.Join(",", warningCodesList)));
        }

        Command result = new Command { Code = "OK" };
        result.SetParameter(resultCommandPars);
        return result;
    }

    /// <summary>
    /// Records a client log event. The level comes from "^LST" and the category from "LC", and
    /// either is null when absent. Both go to LogEvent along with all parameters and the binary
    /// data.
    /// </summary>
    private IEnumerable<Command> GenerateLogResponse(Command clientCommand, byte[] binaryData)
    {
        if (RegisterNumber == null)
        {
            return GenerateNotActivatedResponse();
        }
        if (_register.ActiveState != RegisterState.Ready)
        {
            return GenerateNotReadyResponse();
        }
        List<Command> commandList = new List<Command>();
        CommandParameter? cmdLevel = clientCommand.Parameters.FirstOrDefault(item => item.Key == "^LST");
        CommandParameter? cmdCategory = clientCommand.Parameters.FirstOrDefault(item => item.Key == "LC");
        string? strLevel = cmdLevel == null ? null : cmdLevel.Value;
        string? strCategory = cmdCategory == null ? null : cmdCategory.Value;
        RegisterResponse response = _register.LogEvent(strLevel, strCategory, clientCommand.Parameters, binaryData);
        // Argument errors become BAD replies that carry the register message. A full register
        // becomes NO EC=REGFULL. Any other kind becomes BAD ERROR_INTERNAL_REG.
        switch (response.Kind)
        {
            case RegisterResponseKind.Success:
            case RegisterResponseKind.SuccessDuplicate:
                commandList.Add(GenerateOkResponse(response));
                break;
            case RegisterResponseKind.ErrorArgumentRange:
                commandList.AddRange(GenerateBadResponse(
                    "RANGE_ARGUMENTS",
                    response,
                    response.Message));
                break;
            case RegisterResponseKind.ErrorArgumentMissing:
                commandList.AddRange(GenerateBadResponse("MISSING_ARGUMENTS", response, response.Message));
                break;
            case RegisterResponseKind.ErrorArgumentUnknown:
                commandList.AddRange(GenerateBadResponse("UNKNOWN_ARGUMENTS", response, response.Message));
                break;
            case RegisterResponseKind.ErrorRegisterFull:
                {
                    var noResult = new Command { Code = "NO" };
                    noResult.SetParameter(new CommandParameter("EC", "REGFULL"));
                    commandList.Add(noResult);
                    break;
                }
            default:
                commandList.AddRange(GenerateBadResponse("ERROR_INTERNAL_REG", response, response.Kind.ToString()));
                break;
        }
        return commandList;
    }

    /// <summary>
    /// Checks a public key identified by XID, YID or both. The identifier that was not sent is
    /// passed to GetPublicKeyState as null.
    /// </summary>
    private IEnumerable<Command> GenerateVerifyResponse(Command clientCommand)
    {
        if (RegisterNumber == null)
        {
            return GenerateNotActivatedResponse();
        }
        if (_register.ActiveState != RegisterState.Ready)
        {
            return GenerateNotReadyResponse();
        }
        var xidParam = clientCommand.Parameters.FirstOrDefault(item => item.Key == "XID");
        string? xid = null;
        if (xidParam != null)
        {
            xid = xidParam.Value;
        }
        var ykeyParam = clientCommand.Parameters.FirstOrDefault(item => item.Key == "YID");
        string? yid = null;
        if (ykeyParam != null)
        {
            yid = ykeyParam.Value;
        }

        // With neither identifier, the reply is BAD MISSING_ARGUMENTS. Its ALERT is just "missing
        // arguments", because no reason text is given.
        if (xidParam == null && ykeyParam == null)
        {
            return GenerateNonSuccessResponse("BAD", "MISSING_ARGUMENTS", null, null, null);
        }

        var commandList = new List<Command>();
        PublicKeyState pubKeyState = _register.GetPublicKeyState(xid, yid);
        // Valid gives a plain OK. Invalid and Offline give logged NO replies with their own EC.
        // Any other state is BAD ERROR_INTERNAL_REG.
        switch (pubKeyState)
        {
            case PublicKeyState.Invalid:
                commandList.AddRange(GenerateNonSuccessResponse("NO", "PK_INVALID", null, null, null));
                break;
            case PublicKeyState.Offline:
                commandList.AddRange(GenerateNonSuccessResponse("NO", "PK_OFFLINE", null, null, null));
                break;
            case PublicKeyState.Valid:
                commandList.Add(GenerateOkResponse());
                break;
            default:
                commandList.AddRange(GenerateNonSuccessResponse("BAD", "ERROR_INTERNAL_REG", null, null, null));
                break;
        }
        return commandList;
    }

    /// <summary>
    /// Asks the register to fix a fiscal number for a transaction and maps the outcome. The mapping
    /// is the same as for transactions, except invalid fiscal numbers and double cancellations have
    /// no cases of their own here.
    /// </summary>
    private IEnumerable<Command> GenerateFixFnResponse(Command clientCommand)
    {
        if (RegisterNumber == null)
        {
            return GenerateNotActivatedResponse();
        }
        if (_register.ActiveState != RegisterState.Ready)
        {
            return GenerateNotReadyResponse();
        }
        var commandList = new List<Command>();
        RegisterResponse response = _register.FixFnForTransaction(clientCommand.Parameters);
        // Monitor.Wait releases _masterMutex while it waits for response.Throttle. It returns
        // early if another thread pulses the mutex, so the reply is held back for at most the
        // throttle.
        lock (_masterMutex) Monitor.Wait(_masterMutex, response.Throttle);
        switch (response.Kind)
        {
            case RegisterResponseKind.Success:
            case RegisterResponseKind.SuccessDuplicate:
                commandList.Add(GenerateOkResponse(response));
                break;
            case RegisterResponseKind.ErrorArgumentRange:
                commandList.AddRange(GenerateBadResponse(
                    "RANGE_ARGUMENTS",
                    response,
                    response.Message));
                break;
            case RegisterResponseKind.ErrorArgumentMissing:
                commandList.AddRange(GenerateBadResponse("MISSING_ARGUMENTS", response, response.Message));
                break;
            case RegisterResponseKind.ErrorArgumentUnknown:
                commandList.AddRange(GenerateBadResponse("UNKNOWN_ARGUMENTS", response, response.Message));
                break;
            case RegisterResponseKind.ErrorOutOfBackupDays:
                // Out-of-backup-days and a depleted fiscal number pool get their own BAD codes,
                // NOFN_BACKDAYS and NOFN_FULL.
                commandList.AddRange(GenerateBadResponse("NOFN_BACKDAYS", response, response.Message));
                break;
            case RegisterResponseKind.ErrorFiscalNumberPoolDepleted:
                commandList.AddRange(GenerateBadResponse("NOFN_FULL", response, response.Message));
                break;
            case RegisterResponseKind.ErrorRegisterFull:
                {
                    var noResult = new Command { Code = "NO" };
                    noResult.SetParameter(new CommandParameter("EC", "REGFULL"));
                    commandList.Add(noResult);
                    break;
                }
            default:
                commandList.AddRange(GenerateBadResponse("ERROR_INTERNAL_REG", response, response.Kind.ToString()));
                break;
        }
        return commandList;
    }

    /// <summary>
    /// Registers a transaction with its parameters and binary data. After the throttle wait, the
    /// handler maps each RegisterResponseKind to a reply.
    /// </summary>
    private IEnumerable<Command> GenerateTransactionResponse(Command clientCommand, byte[] binaryData)
    {
        if (RegisterNumber == null)
        {
            return GenerateNotActivatedResponse();
        }
        if (_register.ActiveState != RegisterState.Ready)
        {
            return GenerateNotReadyResponse();
        }
        var commandList = new List<Command>();
        RegisterResponse response = _register.RegisterTransaction(clientCommand.Parameters, binaryData);

        // Brief Throttle to prevent immediate execution of subsequent transactions.
        lock (_masterMutex) Monitor.Wait(_masterMutex, response.Throttle);

        switch (response.Kind)
        {
            case RegisterResponseKind.Success:
            case RegisterResponseKind.SuccessDuplicate:
                commandList.Add(GenerateOkResponse(response));
                break;
            case RegisterResponseKind.ErrorArgumentRange:
                commandList.AddRange(GenerateBadResponse(
                    "RANGE_ARGUMENTS",
                    response,
                    response.Message));
                break;
            case RegisterResponseKind.ErrorArgumentMissing:
                commandList.AddRange(GenerateBadResponse("MISSING_ARGUMENTS", response, response.Message));
                break;
            case RegisterResponseKind.ErrorArgumentUnknown:
                commandList.AddRange(GenerateBadResponse("UNKNOWN_ARGUMENTS", response, response.Message));
                break;
            case RegisterResponseKind.ErrorOutOfBackupDays:
                commandList.AddRange(GenerateBadResponse("NOFN_BACKDAYS", response, response.Message));
                break;
            case RegisterResponseKind.ErrorFiscalNumberPoolDepleted:
                commandList.AddRange(GenerateBadResponse("NOFN_FULL", response, response.Message));
                break;
            case RegisterResponseKind.ErrorFiscalNumberInvalid:
                commandList.AddRange(GenerateBadResponse("ERROR_FNINVALID", response, response.Message));
                break;
            // A double cancellation is a NO reply with EC=REG_FNDUPE and no ALERT or log entry.
            case RegisterResponseKind.ErrorDoubleCancellation:
                {
                    var noResult = new Command { Code = "NO" };
                    noResult.SetParameter(new CommandParameter("EC", "REG_FNDUPE"));
                    commandList.Add(noResult);
                    break;
                }
            case RegisterResponseKind.ErrorRegisterFull:
                {
                    var noResult = new Command { Code = "NO" };
                    noResult.SetParameter(new CommandParameter("EC", "REGFULL"));
                    commandList.Add(noResult);
                    break;
                }
            default:
                commandList.AddRange(GenerateBadResponse("ERROR_INTERNAL_REG", response, response.Kind.ToString()));
                break;
        }
        return commandList;
    }

    /// <summary>
    /// Registers a reference. Only Success gives OK; SuccessDuplicate has no case here, so it falls
    /// to the default BAD ERROR_INTERNAL_REG.
    /// </summary>
    private IEnumerable<Command> GenerateRefResponse(Command clientCommand, byte[] binaryData)
    {
        if (RegisterNumber == null)
        {
            return GenerateNotActivatedResponse();
        }
        if (_register.ActiveState != RegisterState.Ready)
        {
            return GenerateNotReadyResponse();
        }
        var commandList = new List<Command>();
        RegisterResponse response = _register.RegisterReference(clientCommand.Parameters, binaryData);
        switch (response.Kind)
        {
            case RegisterResponseKind.Success:
                commandList.Add(GenerateOkResponse(response));
                break;
            case RegisterResponseKind.ErrorRegisterFull:
                {
                    var noResult = new Command { Code = "NO" };
                    noResult.SetParameter(new CommandParameter("EC", "REGFULL"));
                    commandList.Add(noResult);
                    break;
                }
            case RegisterResponseKind.ErrorArgumentMissing:
                commandList.AddRange(GenerateBadResponse("MISSING_ARGUMENTS", response, response.Message));
                break;
            default:
                commandList.AddRange(GenerateBadResponse("ERROR_INTERNAL_REG", response, response.Kind.ToString()));
                break;
        }
        return commandList;
    }

    /// <summary>
    /// Writes a prompt with no line ending, in UTF-8. The prompt has the register number plus
    /// "/sub-register" when a sub-register id is configured; e.g. register 123 with sub-register S1
    /// gives "DALDEVEX 123/S1&gt;".
    /// </summary>
    private void SendInteractivePrompt(NetworkStream stream)
    {
        var subRegString = "";
        if ((_config != null) && (!string.IsNullOrEmpty(_config.SubRegisterId)))
        {
            subRegString = "/" + _config.SubRegisterId;
        }
        string prompt = string.Format("DALDEVEX {0}{1}>", _register.RegisterNumber, subRegString);
        byte[] txt = Encoding.UTF8.GetBytes(prompt);
        stream.Write(txt, 0, txt.Length);
    }

    /// <summary>
    /// VFAPI: MISSING_ARGUMENTS
    /// Mandatory options have not been provided or are implausible. The first invalid option is named.
    ///
    /// VFAPI: RANGE_ARGUMENTS
    /// Option value is not in the correct bound. First invalid option value is named. 
    ///
    /// VFAPI: UNKNOWN_ARGUMENTS
    /// Unknown option - First unknown option is named.
    /// </summary>
    private IEnumerable<Command> GenerateBadResponse(string errorCode, RegisterResponse origResponse = null, string failReasonVerbose = null, string? optionalToken = null, bool skipLogging = false)
    {
        // Fixes the response code to BAD and passes all other arguments through unchanged.
        return GenerateNonSuccessResponse("BAD", errorCode, origResponse, failReasonVerbose, optionalToken, skipLogging);
    }

    /// <summary>
    /// VFAPI: NO specification has been met. Check the returned value. This answer can have a first parameter that can be checked.
    /// </summary>
    private IEnumerable<Command> GenerateNotActivatedResponse()
    {
        // NO reply for an unactivated register. It is logged like every non-skipped failure.
        return GenerateNonSuccessResponse("NO", "REG_ACTIVATE_MISS", null, "Register not yet activated", null);
    }

    private IEnumerable<Command> GenerateNotReadyResponse()
    {
        // The reason text names the register's current state.
        return GenerateNonSuccessResponse("NO", "REG_NOTREADY", null, $"Register not ready (is {_register.ActiveState})",
            null);
    }

    /// <summary>
    /// VFAPI: NON_SUCCESS_RESPONSE
    /// All other possible errors
    /// </summary>
    ///
    /// <remarks>It is up to the specific non-success responses to evaluate the errorCode.
    /// It is assumed that the error codes are documented in the API.</remarks>
    private IEnumerable<Command> GenerateNonSuccessResponse(string responseCode, string errorCode,
        RegisterResponse origResponse = null, string failReasonVerbose = null, string? optionalToken = null, bool skipLogging = false)
    {
        // Builds one reply command. It starts from a template chosen by errorCode, fills in the
        // reason, escapes and quotes the result as ALERT, and adds EC. Unless skipLogging is set,
        // it also logs the error.
        var cmdParams = new List<CommandParameter>();
        var logEvent = "";
        // Each known code selects a template with one {0} slot for the reason. Unknown codes, such
        // as REG_NOTREADY, use " V: {0}".
        switch (errorCode)
        {
            case "PARSE_GENERIC":
                logEvent += " command could not be recognized {0}";
                break;
            case "PARSE_ERRBOOL":
                logEvent += " bool value not valid - use true/false {0}";
                break;
            case "PARSE_ERRINT":
                logEvent += " integer value not valid {0}";
                break;
            case "PARSE_ERRDEC":
                logEvent += " decimal value not valid {0}";
                break;
            case "ERROR_FNINVALID":
                logEvent += "\tFiscalNumber not valid! {0}";
                break;
            case "ERROR_INTERNAL_REG":
                logEvent += " unexpected register response {0}";
                break;
            case "ERROR_DATALENGTH":
                logEvent += " Expected BinaryStream didn´t match expected length {0}";
                break;
            case "ERROR_INTERNAL":
                logEvent += " Internal Error {0}";
                break;
            case "MISSING_ARGUMENTS":
                logEvent += " missing arguments {0}";
                break;
            case "RANGE_ARGUMENTS":
                logEvent += " argument out of range {0}";
                break;
            case "UNKNOWN_ARGUMENTS":
                logEvent += " argument unknown {0}";
                break;
            case "PK_INVALID":
                logEvent += " Invalid Xid {0}";
                break;
            case "PK_OFFLINE":
                logEvent += " Offline, Verify not possible {0}";
                break;
            default:
                logEvent += " V: {0}";
                break;
        }

        // A register message takes precedence over the verbose reason, and the chosen text is
        // wrapped in parentheses. With neither, {0} is filled with nothing.
        string? failReason = null;
        if (origResponse != null && !string.IsNullOrWhiteSpace(origResponse.Message))
        {
            failReason = "(" + origResponse.Message + ")";
        }
        else if (!string.IsNullOrWhiteSpace(failReasonVerbose))
        {
            failReason = "(" + failReasonVerbose + ")";
        }

        // Trim removes the template's leading space or tab and the trailing space left by an empty
        // reason. For example, RANGE_ARGUMENTS with reason "qty" gives "argument out of range
        // (qty)".
        string resultMessage = string.Format(logEvent, failReason, errorCode).Trim();

        // Backslashes are escaped before quotes so the backslashes added for quotes are not
        // doubled again. For example, a"b\c becomes "a\"b\\c".
        string resultMessageValue = resultMessage.Replace("\\", "\\\\"); //escape new "\" chars
        resultMessageValue = resultMessageValue.Replace("\"", "\\\""); //escape new "\"" chars
        resultMessageValue = '"' + resultMessageValue + '"';

        // The original response's sequence number is reported as SQ, except in slave-offline mode.
        if (origResponse != null)
        {
            if (origResponse.SequenceNumber != null)
            {
                if (_config.DaldevexMode != DALDEVEXMode.SlaveOffline)
                {
                    cmdParams.Add(new CommandParameter("SQ", origResponse.SequenceNumber.Value.ToString(CultureInfo.InvariantCulture)));
                }
            }
        }

        // ALERT gets the quoted, escaped text; EC gets the raw code.
        cmdParams.Add(new CommandParameter("ALERT", resultMessageValue));
        cmdParams.Add(new CommandParameter("EC", errorCode));
        if (!skipLogging)
        {
            // The unescaped message is logged as a TX parameter, with the error code as category.
            // If logging yields a sequence number, another SQ is appended after ALERT and EC, so
            // the list can then hold two SQ entries. An InvalidOperationException from LogEvent is
            // swallowed, and the reply goes out without a log SQ.
            try
            {
                var pars = new List<CommandParameter>
                    {new CommandParameter("TX", resultMessage)};
                RegisterResponse registerResponse = _register.LogEvent(null, errorCode, pars, null);
                if (registerResponse != null)
                {
                    if (registerResponse.SequenceNumber != null)
                    {
                        if (_config.DaldevexMode != DALDEVEXMode.SlaveOffline)
                        {
                            cmdParams.Add(new CommandParameter("SQ", registerResponse.SequenceNumber.Value.ToString(CultureInfo.InvariantCulture)));
                        }
                    }
                }
            }
            catch (InvalidOperationException)
            {
            }
        }
        // Token stays null unless the caller passed one, as the parse error reply does.
        var command = new Command { Code = responseCode, Token = optionalToken };
        command.SetParameter(cmdParams);
        return new[] { command };
    }

    /// <summary>
    /// Reports the transfer and sharing state of one record, echoing the client's token. An
    /// unactivated register yields only OPMODE=NotActivated.
    /// </summary>
    private Command GenerateRecordStateResponse(string token, string? sq)
    {
        var resultCommandPars = new List<CommandParameter>();

        Command result = new Command { Code = "OK" };
        if (RegisterNumber == null)
        {
            resultCommandPars.Add(new CommandParameter("OPMODE", RegisterState.NotActivated.ToString()));
        }
        else
        {
            uint sn;
            // The TryParse result is ignored. A null or non-numeric sq leaves sn at 0, so record 0
            // is queried.
            UInt32.TryParse(sq, out sn);
            RecordState state = _register.GetRecordState(sn);

            var cloudstate = new CommandParameter("TRANSFER", "");
            // Cloud state maps Delivered to DONE and Local to PENDING. Any other value gives NA.
            switch (state.Cloud)
            {
                case CloudState.Delivered:
                    cloudstate.Value = "DONE";
                    break;
                case CloudState.Local:
                    cloudstate.Value = "PENDING";
                    break;
                default:
                    cloudstate.Value = "NA";
                    break;
            }
            resultCommandPars.Add(cloudstate);

            var sharingState = new CommandParameter("SHARE", "");
            // Share states map to DONEUNKNOWN, FAILED, NO, PENDING or DONE. Any other value gives
            // NA.
            switch (state.Sharing)
            {
                case ShareState.DoneUnknown:
                    sharingState.Value = "DONEUNKNOWN";
                    break;
                case ShareState.Failed:
                    sharingState.Value = "FAILED";
                    break;
                case ShareState.NotShared:
                    sharingState.Value = "NO";
                    break;
                case ShareState.Pending:
                    sharingState.Value = "PENDING";
                    break;
                case ShareState.Success:
                    sharingState.Value = "DONE";
                    break;
                default:
                    sharingState.Value = "NA";
                    break;
            }
            resultCommandPars.Add(sharingState);
        }

        // The token is set on both branches, so the client can match either reply to its request.
        result.Token = token;
        result.SetParameter(resultCommandPars);
        return result;
    }
}
