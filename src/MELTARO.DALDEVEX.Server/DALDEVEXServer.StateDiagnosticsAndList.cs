/*
 * Builds this server's replies to the state, heartbeat, diagnostic and list commands, and holds
 * the helpers that read request parameters. Each generator returns one or more Command objects,
 * and the multi-line replies end with an OK command. The list path checks activation and readiness
 * first, then reads filters from the request parameters, queries the register and sends each
 * formatted row either into the reply or into a file in the export folder. Most parameter readers
 * scan the whole list so the last matching key wins, but the SQ range and date readers return on
 * the first match.
 */
#region
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using MELTARO.DALDEVEX.Common;
using MELTARO.DALDEVEX.Common.Protocol;
using MELTARO.DALDEVEX.Loader;
using MELTARO.DALDEVEX.Loader.Updater;
using MELTARO.DALDEVEX.Register;
using MELTARO.DALDEVEX.Register.Helpers;
using MELTARO.Agent.FR.Declarations;
using Universal.Common;
#endregion
namespace MELTARO.DALDEVEX.Server
{
    public sealed partial class DALDEVEXServer : MarshalByRefObject, IDisposable, ILoaderV3, IUpdateV3
    {
        /// <summary>
        /// Builds the status command. A broadcast gets the code EFRSERVER and also carries GUID and
        /// PORT, while a direct reply gets OK. When RegisterNumber is null, only OPMODE
        /// NotActivated is sent before the shared SV and V values.
        /// </summary>
        private Command GenerateDaldevexStateResponse(string token, bool forBroadcast, int serverPort)
        {
            List<CommandParameter> parameters;
            var effect = new Command { Code = forBroadcast ? "EFRSERVER" : "OK" };
            if (RegisterNumber == null)
            {
                parameters = new List<CommandParameter>();
                parameters.Add(new CommandParameter("OPMODE", RegisterState.NotActivated.ToString()));
            }
            else
            {
                // The match-all pattern is sent when the register has no CI pattern of its own.
                var ciPattern = @"^.*$";
                if (_register.CiPattern != null)
                    ciPattern = _register.CiPattern;
                // Backslashes must be doubled before quotes are escaped, or the backslashes added
                // for the quotes would be doubled again. For example, a\d"x becomes "a\\d\"x" once
                // it is wrapped.
                ciPattern = ciPattern.Replace("\\", "\\\\");
                ciPattern = ciPattern.Replace("\"", "\\\"");
                ciPattern = '"' + ciPattern + '"';
                parameters = new List<CommandParameter>
                                 {
                                     new CommandParameter("RN",
                                                          _register.RegisterNumber ??
                                                          "ZZZZZZZZZZZ"),
                                     new CommandParameter("CIP", ciPattern)
                                 };
                // RN and CIP come first, followed by the reference time, the configured mode and
                // the register's active state.
                parameters.Add(new CommandParameter("D", _register.RoundedReferenceTime));
                parameters.Add(new CommandParameter("MODE", _config.DaldevexMode.ToString()));
                parameters.Add(new CommandParameter("OPMODE", _register.ActiveState.ToString()));
                TimeSpan timePending;
                // timePending is filled by the call but not sent. WARNINGS is added only when at
                // least one code comes back, and the codes are joined with commas, such as
                // "W1,W2".
                var warnings = _register.GetWarningCodes(out timePending);
                if (warnings != null && warnings.Length > 0)
                    parameters.Add(new CommandParameter("WARNINGS", string.Join(",", warnings)));
            }
            if (forBroadcast)
            {
                // The GUID needs a register instance, so a broadcast sent before the register
                // exists carries only PORT.
                if (_register != null)
                    parameters.Add(new CommandParameter("GUID", _register.InstanceId.ToString()));
                // The port is formatted with the invariant culture so receivers always see plain
                // digits.
                parameters.Add(new CommandParameter("PORT", serverPort.ToString(CultureInfo.InvariantCulture)));
            }
            parameters.Add(new CommandParameter("SV", Version));
            parameters.Add(new CommandParameter("V", "D"));
            effect.Token = token;
            effect.SetParameter(parameters);
            return effect;
        }
        /// <summary>
        /// Handles two kinds of heartbeat. A bare heartbeat with no parameters only keeps an
        /// activated register alive. A heartbeat with parameters reports a sub-register's status
        /// and may get package details in the reply.
        /// </summary>
        private List<Command> GenerateHeartbeatResponse(Command clientCommand)
        {
            if (clientCommand.Parameters == null || clientCommand.Parameters.Count == 0)
            {
                List<Command> response = new List<Command>();
                // A bare heartbeat on an unactivated server gets the not-activated reply and does
                // not touch the register.
                if (RegisterNumber == null)
                    response.AddRange(GenerateNotActivatedResponse());
                else
                {
                    _register.IssueHeartbeat();
                    response.Add(GenerateOkResponse(null, null));
                }
                return response;
            }
            // The reply carries the register's reference time so the sender can compare it with
            // its own clock.
            HeartbeatResponseData hbResp = new HeartbeatResponseData() { CurrentSystemTime = _register.ReferenceDateTimeOffset };
            HeartbeatData hbRequ = new HeartbeatData();
            // The converter fills hbRequ from the command and returns the sub-register id, and
            // that id is used as the key for the status update.
            string subId = HeartbeatConverter.FromInternalCommand(hbRequ, clientCommand);
            _register.UpdateSubRegisterStatus(subId, hbRequ);

            // A version mismatch adds this server's own package details to the reply. The package
            // comes from the self-package event handler, so PackageSize stays unset when no
            // handler supplies a package.
            if (hbRequ.PackageVersion != Version)
            {
                var args = new PackageRequestEventArgsV3();
                this.OnSelfPackageRequest(args);
                if (args.Package != null)
                    hbResp.PackageSize = args.Package.Length;
                hbResp.PackageVersion = Version;
                hbResp.PackageHash = args.PackageHash;
                hbResp.PackageState = 1;
            }
            return new List<Command> { GenerateOkResponse(hbResp) };
        }

        /// <summary>
        /// Reads the client connection count while holding _masterMutex.
        /// </summary>
        public int ActiveClientConnections
        {
            get { lock (_masterMutex) return _stats.ActiveClientConnections; }
        }
        /// <summary>
        /// Reads the count of connections to the master while holding _masterMutex.
        /// </summary>
        public int ActiveConnectionsToMaster
        {
            get { lock (_masterMutex) return _stats.ActiveConnectionsToMaster; }
        }
        /// <summary>
        /// Returns 0 when the register has no main state. Unlike the diagnostic paths, this getter
        /// does not check _register for null.
        /// </summary>
        [Obsolete]
        public long CloudQueueSize
        {
            get
            {
                var mainState = _register.MainState;
                return mainState != null ? mainState.CloudQueueEntries : 0;
            }
        }
        /// <summary>
        /// Chooses a diagnostic section from the command text, ignoring case. Empty text lists the
        /// subcommands from ServerConstants.DiagSubCommands, and unknown text gives no DIAG lines.
        /// Every path ends with a plain OK command.
        /// </summary>
        private IEnumerable<Command> GenerateDiagnosticResponse(Command clientCommand)
        {
            var effect = new List<Command>();
            if (string.IsNullOrWhiteSpace(clientCommand.Text))
            {
                var command = new Command { Code = "DIAG", Text = "The following commands are available:" };
                effect.Add(command);
                effect.AddRange(ServerConstants.DiagSubCommands.Select(
                    diagSubCommand =>
                        new Command { Code = "DIAG", Text = diagSubCommand }));
            }
            else if (string.Equals(clientCommand.Text,
                                   "PROCESS",
                                   StringComparison.InvariantCultureIgnoreCase))
            {
                var process = Process.GetCurrentProcess();
                var now = DateTime.Now;
                // Uptime is the local clock minus the process start time, and both values are
                // local time.
                var uptime = now - process.StartTime;
                effect.Add(MakeDiagResponseCommand(string.Format("Server Name   : {0}", process.MachineName)));
                effect.Add(MakeDiagResponseCommand(string.Format("Process-Id    : {0}", process.Id)));
                effect.Add(MakeDiagResponseCommand(string.Format("Process-Name  : {0}", process.ProcessName)));
                effect.Add(MakeDiagResponseCommand(string.Format("Started       : {0}",
                                                                 process.StartTime.ToString(
                                                                     "yyyy-MM-ddTHH:mm:ss"))));
                effect.Add(MakeDiagResponseCommand(string.Format("Uptime        : {0}",
                                                                 Tools.NiceTimeSpan(uptime))));
                effect.Add(MakeDiagResponseCommand(string.Format("Used CPU      : {0}",
                                                                 Tools.NiceTimeSpan(process.UserProcessorTime))));
                // Shows user CPU time as a share of uptime, and the 0.00% format multiplies by
                // 100. For example, 30 s of CPU over 10 min of uptime gives 0.05, shown as 5.00%.
                effect.Add(MakeDiagResponseCommand(string.Format("Used CPU %    : {0:0.00%}",
                                                                 process.UserProcessorTime.TotalMilliseconds/
                                                                 uptime.TotalMilliseconds)));
                effect.Add(MakeDiagResponseCommand(string.Format("WorkingSet    : {0}",
                                                                 Tools.NiceByteSize(process.WorkingSet64))));
                effect.Add(MakeDiagResponseCommand(string.Format("WorkingSet Max: {0}",
                                                                 Tools.NiceByteSize(process.PeakWorkingSet64))));
                effect.Add(MakeDiagResponseCommand(string.Format("Threads       : {0}", process.Threads.Count)));
            }
            else if (string.Equals(clientCommand.Text,
                                   "CONNECTIONS",
                                   StringComparison.InvariantCultureIgnoreCase))
            {
                // These counters are read without taking _masterMutex, unlike the public
                // properties.
                effect.Add(MakeDiagResponseCommand(
                    string.Format("Active Proxy Connections  : {0}", _stats.ActiveConnectionsToMaster)));
                effect.Add(MakeDiagResponseCommand(
                    string.Format("Active Client Connections : {0}", _stats.ActiveClientConnections)));
                effect.Add(MakeDiagResponseCommand(
                    string.Format("Total Connections         : {0}", _stats.TotalConnections)));
            }
            else if (string.Equals(clientCommand.Text,
                                   "CORE",
                                   StringComparison.InvariantCultureIgnoreCase))
            {
                // The CORE section is empty when no register exists, so the reply is then only OK.
                // Init and the entry counts also need a main state.
                if (_register != null)
                {
                    var mainState = _register.MainState;
                    if (mainState != null)
                    {
                        effect.Add(MakeDiagResponseCommand(string.Format("Init                : {0} ",
                                                                         mainState.RegisterInit.ToRoundedSecondString())));
                        effect.Add(MakeDiagResponseCommand(
                            string.Format("Total Entries       : {0} ", mainState.TotalEntries)));
                        effect.Add(MakeDiagResponseCommand(
                            string.Format("Local Entries       : {0} ", mainState.LocalEntries)));
                    }
                    effect.Add(MakeDiagResponseCommand(string.Format("Register File       : {0} Bytes",
                                                                     _register.DataFileSize)));
                    // The percent format multiplies the level by 100. For example, a level of
                    // 0.4567 is shown as 45.67 %.
                    effect.Add(MakeDiagResponseCommand(string.Format("DataFull Level      : {0:0.00 %}",
                                                                     _register.Level)));
                    effect.Add(MakeDiagResponseCommand(string.Format("Disk free           : {0}",
                                                                     Tools.NiceByteSize(_register.FreeSpaceOnDisk))));
                }
            }
            else if (string.Equals(clientCommand.Text,
                                   "CLOUD",
                                   StringComparison.InvariantCultureIgnoreCase))
            {
                if (_register != null)
                {
                    // The main state can be null. Queue size, time offset and last commit are
                    // shown only when it exists, while the other cloud lines are always shown.
                    var mainState = _register.MainState;
                    effect.Add(MakeDiagResponseCommand(string.Format("Cloud Transfer   : {0} ",
                                                                     _register.CloudEnabled ? "enabled" : "disabled")));
                    if (mainState != null)
                        effect.Add(MakeDiagResponseCommand(
                            string.Format("Cloud Queue Size : {0} ", mainState.CloudQueueEntries)));
                    effect.Add(MakeDiagResponseCommand(string.Format("Cloud Connection : {0} ",
                                                                     _register.CloudConnectionActive
                                                                         ? "ok"
                                                                         : "not available")));
                    if (mainState != null)
                    {
                        effect.Add(MakeDiagResponseCommand(
                            string.Format("Cloud Time Offset: {0} ", mainState.CloudOffset.ToString())));
                        effect.Add(MakeDiagResponseCommand(
                            string.Format("Last Cloud Commit: {0} ", mainState.LastCloudContact.ToRoundedSecondString())));
                    }
                    effect.Add(MakeDiagResponseCommand(string.Format("Cloud QueueActive: {0} ",
                                                                     _register.CloudActive ? "yes" : "no")));
                    effect.Add(MakeDiagResponseCommand(string.Format("Cloud QueueState : {0} ",
                                                                     _register.CloudActiveState)));
                    effect.Add(MakeDiagResponseCommand(string.Format("Cloud Server DNS : {0} ", _register.CloudDiagDns)));
                    // Each non-empty line of the HTTP test result becomes its own DIAG line, and
                    // the expected result Forbidden is shown next to each one.
                    var httpTest = _register.CloudDiagHttp.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                    effect.AddRange(httpTest.Select(s => MakeDiagResponseCommand(string.Format("Cloud Server HttpTest: {0} (expected: Forbidden)", s))));
                }
            }
            else if (string.Equals(clientCommand.Text, "OVERVIEW", StringComparison.InvariantCultureIgnoreCase))
            {
                // Uptime and active clients are always shown. The cloud and disk lines need a
                // register.
                var process = Process.GetCurrentProcess();
                var now = DateTime.Now;
                var uptime = now - process.StartTime;
                effect.Add(MakeDiagResponseCommand(string.Format("Active Clients     : {0}", _stats.ActiveClientConnections)));
                effect.Add(MakeDiagResponseCommand(string.Format("Uptime             : {0}", Tools.NiceTimeSpan(uptime))));

                if (_register != null)
                {
                    effect.Add(MakeDiagResponseCommand(string.Format("Cloud Connection   : {0} ",
                                                                     _register.CloudConnectionActive ? "ok" : "not available")));
                    effect.Add(MakeDiagResponseCommand(string.Format("DataFull Level     : {0:0.00 %}", _register.Level)));
                    effect.Add(MakeDiagResponseCommand(string.Format("Disk free          : {0}", Tools.NiceByteSize(_register.FreeSpaceOnDisk))));
                }
            }
            else if (string.Equals(clientCommand.Text, "PARTNER", StringComparison.InvariantCultureIgnoreCase))
            {
                // Each line of the partner overview becomes one DIAG command, in the order it was
                // returned.
                ReadOnlyCollection<string> details = _daldevexPartners.ToOverview();
                effect.AddRange(details.Select(MakeDiagResponseCommand));
            }
            var ok = new Command { Code = "OK" };
            effect.Add(ok);
            return effect;
        }

        /// <summary>
        /// Wraps one text line as a DIAG command. Every diagnostic line except the closing OK is
        /// built this way.
        /// </summary>
        private Command MakeDiagResponseCommand(string text)
        {
            return new Command { Code = "DIAG", Text = text };
        }

        /// <summary>
        /// Answers a list request. The register must be activated and Ready, otherwise the matching
        /// status reply is returned and no parameters are read. Rows go into the reply unless
        /// TARGET is given, in which case they are appended to a file and the reply holds only the
        /// final OK with its ALERT.
        /// </summary>
        private IEnumerable<Command> GenerateListResponse(Command clientCommand)
        {
            if (RegisterNumber == null)
                return GenerateNotActivatedResponse();

            if (_register.ActiveState != RegisterState.Ready)
                return GenerateNotReadyResponse();

            var effect = new List<Command>();

            // int.Parse in the ROWS reader and the SQ readers, and the date parsers, throw on
            // malformed values before the register is queried.
            var rows = ExtractMaxRows(clientCommand.Parameters);
            var format = ExtractFormat(clientCommand.Parameters);
            var cr = ExtractCashRegister(clientCommand.Parameters);
            DateTime? on = ExtractDateOn(clientCommand.Parameters);
            DateTime? before = ExtractDateBefore(clientCommand.Parameters);
            DateTime? since = ExtractDateSince(clientCommand.Parameters);
            string type = ExtractCommandType(clientCommand.Parameters);
            bool sum = ExtractSummary(clientCommand.Parameters);
            int? sqStart = ExtractStartSq(clientCommand.Parameters);
            int? sqEnd = ExtractFinalSq(clientCommand.Parameters);

            // A request without FORMAT uses DefaultOutputFormat. Formats match case-sensitively,
            // and a value the header switch does not know throws NotImplementedException.
            if (format == null)
                format = DefaultOutputFormat;

            var target = ExtractTarget(clientCommand.Parameters);

            // The file path is resolved and checked against the export folder before any rows are
            // written.
            string filename = null;
            if (target != null)
                filename = CombineExportPath(_register.ExportPath, target);

            ICollection<RegisterRecord> records = _register.GetLastTransactions(rows, cr, on, before, since, type,
                                                                                sqStart, sqEnd);

            // CMD and CSV give empty headers and footers, which OutputRow skips. XML and HTML wrap
            // the rows in opening and closing tags.
            var listHead = GenerateListHeader(format);
            OutputRow(effect, filename, listHead);

            // Counts records for each short entry type. An entry type the switch does not map is
            // counted under the empty-string key.
            var byType = new Dictionary<string, int>();
            // Sums Total values with decimal arithmetic. Records whose Total is null add nothing.
            var runningTotalAmount = 0.0M;
            // One GlobalInfo is shared by every row of this request, so GenerateListRow can carry
            // state from one record to the next.
            var globalInfo = new GlobalInfo();

            foreach (var record in records)
            {
                if (record.Total != null)
                    runningTotalAmount += record.Total.Value;
                var entryType = string.Empty;
                switch (record.EntryType)
                {
                    case RegisterEntryType.Transaction:
                        entryType = "TRA";
                        break;
                    case RegisterEntryType.Reference:
                        entryType = "REF";
                        break;
                    case RegisterEntryType.Attachment:
                        entryType = "ATT";
                        break;
                    case RegisterEntryType.Log:
                        entryType = "LOG";
                        break;
                    case RegisterEntryType.KeyChange:
                        entryType = "KEY";
                        break;
                }
                if (!byType.ContainsKey(entryType))
                {
                    byType[entryType] = 1;
                }
                else
                {
                    byType[entryType]++;
                }
                // A single record can produce several output rows.
                var listRecord = GenerateListRow(record, format, globalInfo);
                foreach (var listRow in listRecord)
                {
                    OutputRow(effect, filename, listRow);
                }
            }

            // Writes the summary lines before the footer. For example, two TRA records with totals
            // 12.50 and 3.25 and one LOG record give "SUM T=15.75", then "SUM ROWS TRA 2", "SUM
            // ROWS LOG 1" and "SUM ROWS 3". The per-type lines follow the dictionary's enumeration
            // order.
            if (sum)
            {
                OutputRow(effect, filename, "SUM T=" + runningTotalAmount.ToString(CultureInfo.InvariantCulture));
                var totalCount = 0;
                foreach (var kp in byType)
                {
                    OutputRow(effect, filename, "SUM ROWS " + kp.Key + " " + kp.Value);
                    totalCount += kp.Value;
                }
                OutputRow(effect, filename, "SUM ROWS " + totalCount);
            }

            var listFooter = GenerateListFooter(format);
            OutputRow(effect, filename, listFooter);

            // The alert counts records, not output rows, and names the file with TARGET as the
            // client sent it.
            var alert = "completed " + records.Count + " entries";
            if (filename != null)
                alert = alert + " in file " + target;
            var parameters = new List<CommandParameter>
                                 {
                                     new CommandParameter("ALERT", alert)
                                 };

            var ok = new Command { Code = "OK" };
            ok.SetParameter(parameters);
            effect.Add(ok);

            return effect;
        }

        /// <summary>
        /// Resolves TARGET against the export folder, or against the current directory when none is
        /// set, and rejects any result outside that folder. The separator is appended to the base
        /// so that a sibling folder whose name starts with the same letters does not pass the
        /// prefix test. Paths are compared ignoring case.
        /// </summary>
        private static string CombineExportPath(string exportPath, string target)
        {
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(exportPath) ? "." : exportPath);
            var fullPath = Path.GetFullPath(Path.Combine(basePath, target));
            var prefix = basePath.EndsWith(Path.DirectorySeparatorChar.ToString())
                             ? basePath
                             : basePath + Path.DirectorySeparatorChar;
            if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("TARGET must name a file inside the export folder.");
            return fullPath;
        }

        /// <summary>
        /// Empty or whitespace-only rows are dropped. With a file, each row is right-trimmed and
        /// appended with CRLF, which adds to any existing content in the file. Without a file, the
        /// row becomes a list response command.
        /// </summary>
        private void OutputRow(List<Command> list, string filename, string row)
        {
            if (string.IsNullOrWhiteSpace(row))
                return;
            if (filename != null)
            {
                File.AppendAllText(filename, row.TrimEnd() + "\r\n");
                return;
            }
            list.Add(MakeListResponseCommand(row));
        }

        /// <summary>
        /// The last SUM value wins. Only a value that Tools.GetBool reads as true turns the summary
        /// on, so a missing or unreadable value means no summary.
        /// </summary>
        private bool ExtractSummary(IEnumerable<CommandParameter> parameters)
        {
            string sum = null;
            foreach (var parameter in parameters)
            {
                if (parameter.Key == "SUM")
                {
                    sum = parameter.Value;
                }
            }
            return Tools.GetBool(sum) == true;
        }

        /// <summary>
        /// Reads the start of an SQ range. "10-20" gives 10, "10-" gives 10, "15" gives 15 and
        /// "-20" gives null. Only the first SQ parameter is used.
        /// </summary>
        private int? ExtractStartSq(IEnumerable<CommandParameter> parameters)
        {
            foreach (var parameter in parameters)
            {
                if (parameter.Key == "SQ")
                {
                    if (parameter.Value.StartsWith("-"))
                        return null;
                    var sqSplit = parameter.Value.Split('-');
                    return int.Parse(sqSplit[0]);
                }
            }
            return null;
        }

        /// <summary>
        /// Reads the end of an SQ range. "10-20" gives 20, "-20" gives 20, "15" gives 15 and "10-"
        /// gives null. Like the start reader, only the first SQ parameter is used.
        /// </summary>
        private int? ExtractFinalSq(IEnumerable<CommandParameter> parameters)
        {
            foreach (var parameter in parameters)
            {
                if (parameter.Key == "SQ")
                {
                    if (parameter.Value.EndsWith("-"))
                        return null;
                    var sqSplit = parameter.Value.Split('-');
                    return int.Parse(sqSplit.Last());
                }
            }
            return null;
        }

        private string ExtractCommandType(IEnumerable<CommandParameter> parameters)
        {
            string t = null;
            foreach (var parameter in parameters)
            {
                if (parameter.Key == "TYPE")
                {
                    t = parameter.Value;
                }
            }
            return t;
        }

        /// <summary>
        /// Reads the date from fixed positions: year at characters 0 to 3, month at 5 to 6 and day
        /// at 8 to 9. Any separator characters are allowed, but a shorter string throws. The first
        /// ON parameter is used.
        /// </summary>
        private DateTime? ExtractDateOn(IEnumerable<CommandParameter> parameters)
        {
            foreach (var parameter in parameters)
            {
                if (parameter.Key == "ON")
                {
                    return new DateTime(int.Parse(parameter.Value.Substring(0, 4)),
                                   int.Parse(parameter.Value.Substring(5, 2)),
                                   int.Parse(parameter.Value.Substring(8, 2)));
                }
            }
            return null;

        }

        private DateTime? ExtractDateBefore(IEnumerable<CommandParameter> parameters)
        {
            foreach (var parameter in parameters)
            {
                if (parameter.Key == "BEFORE")
                {
                    // With RoundtripKind, a value's offset or Z suffix is parsed, but .DateTime
                    // returns the clock time as written and drops the offset.
                    return DateTimeOffset.Parse(parameter.Value, null, DateTimeStyles.RoundtripKind).DateTime;
                }
            }
            return null;
        }

        private DateTime? ExtractDateSince(IEnumerable<CommandParameter> parameters)
        {
            foreach (var parameter in parameters)
            {
                if (parameter.Key == "SINCE")
                {
                    return DateTimeOffset.Parse(parameter.Value, null, DateTimeStyles.RoundtripKind).DateTime;
                }
            }
            return null;
        }

        /// <summary>
        /// Only CMD, CSV, XML and HTML are known. Any other value, null included, throws.
        /// </summary>
        private string GenerateListHeader(string format)
        {
            switch (format)
            {
                case "CMD":
                    return "";
                case "CSV":
                    return "";
                case "XML":
                    return "<list>";
                case "HTML":
                    return "<html><body><table>";
            }
            throw new NotImplementedException();
        }

        /// <summary>
        /// Must accept the same formats as GenerateListHeader so that every opened list is closed.
        /// </summary>
        private string GenerateListFooter(string format)
        {
            switch (format)
            {
                case "CMD":
                    return "";
                case "CSV":
                    return "";
                case "XML":
                    return "</list>";
                case "HTML":
                    return "</table></body></html>";
            }
            throw new NotImplementedException();
        }

        private string ExtractFormat(IEnumerable<CommandParameter> parameters)
        {
            string format = null;
            foreach (var parameter in parameters)
            {
                if (parameter.Key == "FORMAT")
                {
                    format = parameter.Value;
                }
            }
            return format;
        }

        /// <summary>
        /// Returns the last V value, or null when there is none.
        /// </summary>
        private string ExtractVersion(IEnumerable<CommandParameter> parameters)
        {
            string version = null;
            foreach (var parameter in parameters)
            {
                if (parameter.Key == "V")
                {
                    version = parameter.Value;
                }
            }
            return version;
        }

        /// <summary>
        /// Returns the last SUBID value, or null when there is none.
        /// </summary>
        private string ExtractSubRegisterId(IEnumerable<CommandParameter> parameters)
        {
            String subId = null;
            foreach (var parameter in parameters)
            {
                if (parameter.Key == "SUBID")
                {
                    subId = parameter.Value;
                }
            }
            return subId;
        }
        /// <summary>
        /// Falls back to DefaultMaxRows. The last ROWS value wins, and a non-numeric value throws.
        /// </summary>
        private int ExtractMaxRows(IEnumerable<CommandParameter> parameters)
        {
            int rows = DefaultMaxRows;
            foreach (var parameter in parameters)
            {
                if (parameter.Key == "ROWS")
                {
                    rows = int.Parse(parameter.Value);
                }
            }
            return rows;
        }

        /// <summary>
        /// Returns -1 when BIN is absent. A BIN that fails to parse sets the value to 0, because
        /// TryParse writes 0 on failure, and a later BIN overwrites an earlier one.
        /// </summary>
        private int ExtractBinaryLength(IEnumerable<CommandParameter> parameters)
        {
            var maybe = -1;
            foreach (var parameter in parameters)
            {
                if (parameter.Key == "BIN")
                    int.TryParse(parameter.Value, out maybe);
            }
            return maybe;
        }

        /// <summary>
        /// Returns -1 when AT is absent. The last AT wins, and a non-numeric value throws.
        /// </summary>
        private int ExtractDataIndex(IEnumerable<CommandParameter> parameters)
        {
            int dataIndex = -1;
            foreach (var parameter in parameters)
            {
                if (parameter.Key == "AT")
                {
                    dataIndex = int.Parse(parameter.Value);
                }
            }
            return dataIndex;
        }

        /// <summary>
        /// Reads the CI parameter, which GenerateListResponse passes to the register query as the
        /// cash-register filter. The last value wins, and the result is null when CI is absent.
        /// </summary>
        private string ExtractCashRegister(IEnumerable<CommandParameter> parameters)
        {
            string cr = null;
            foreach (var parameter in parameters)
            {
                if (parameter.Key == "CI")
                {
                    cr = parameter.Value;
                }
            }
            return cr;
        }

        private string ExtractFiscalNumber(IEnumerable<CommandParameter> parameters)
        {
            string fn = null;
            foreach (var parameter in parameters)
            {
                if (parameter.Key == "FN")
                {
                    fn = parameter.Value;
                }
            }
            return fn;
        }

        /// <summary>
        /// Unlike the SQ range readers, this reads the last SQ value as one unsigned number. A
        /// range such as "10-20", a negative value or a missing SQ gives null.
        /// </summary>
        private uint? ExtractSequenceNumber(IEnumerable<CommandParameter> parameters)
        {
            string sq = null;
            foreach (var parameter in parameters)
            {
                if (parameter.Key == "SQ")
                {
                    sq = parameter.Value;
                }
            }
            uint maybe;
            if (uint.TryParse(sq, out maybe))
                return maybe;
            return null;
        }

        /// <summary>
        /// Returns null for a null parameter list, a missing MAX or a value that does not parse.
        /// The last MAX wins.
        /// </summary>
        private int? ExtractMaxBinaryLength(IEnumerable<CommandParameter> parameters)
        {
            if (parameters == null)
            {
                return null;
            }
            string maxBin = null;
            foreach (var parameter in parameters)
            {
                if (parameter.Key == "MAX")
                {
                    maxBin = parameter.Value;
                }
            }
            int maybe;
            if (int.TryParse(maxBin, out maybe))
                return maybe;
            return null;

        }

        /// <summary>
        /// Returns the raw TARGET text. The list path checks it later with CombineExportPath.
        /// </summary>
        private string ExtractTarget(IEnumerable<CommandParameter> parameters)
        {
            string target = null;
            foreach (var parameter in parameters)
            {
                if (parameter.Key == "TARGET")
                {
                    target = parameter.Value;
                }
            }
            return target;
        }

        /// <summary>
        /// Returns null for a null parameter list or a missing RN. Otherwise the last RN value
        /// wins.
        /// </summary>
        private string ExtractRegisterNumber(IEnumerable<CommandParameter> parameters)
        {
            if (parameters == null)
            {
                return null;
            }
            string rn = null;
            foreach (var parameter in parameters)
            {
                if (parameter.Key == "RN")
                {
                    rn = parameter.Value;
                }
            }
            return rn;
        }
    }
}
