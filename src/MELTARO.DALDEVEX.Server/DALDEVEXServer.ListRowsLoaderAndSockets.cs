/*
 * Turns register entries into list rows in CMD, CSV, XML or HTML form, implements the loader
 * interface's start/stop, logging and startup-progress members, and runs the TCP side of the
 * server. The TCP side binds a listener on each IPv4 host address plus loopback, accepts clients
 * on per-listener threads, and exchanges CRLF-terminated UTF-8 command lines. Logging and progress
 * handler lists share _loggingMutex, while service state, listeners and the register are read
 * under _masterMutex. StartLocalNetwork brings up socket servers, broadcaster, broadcast receiver
 * and upstream watcher in that order and stops at the first failure. In CMD format GenerateListRow
 * depends on the GlobalInfo passed across consecutive calls, so rows must be generated in listing
 * order with the same GlobalInfo.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using MELTARO.DALDEVEX.Loader;
using MELTARO.DALDEVEX.Loader.Updater;
using MELTARO.DALDEVEX.Common;
using MELTARO.DALDEVEX.Common.Protocol;
using MELTARO.DALDEVEX.Register;
using MELTARO.DALDEVEX.Register.Helpers;
using Universal.Common;
using Diag = System.Diagnostics.Debug;

namespace MELTARO.DALDEVEX.Server {
    /// <summary>
    /// Contains the DALDEVEX Server code.
    /// </summary>
    public sealed partial class DALDEVEXServer : MarshalByRefObject, IDisposable, ILoaderV3, IUpdateV3
    {
        #region private Methods

        /// <summary>
        /// Returns the text lines for one register entry in the requested format, each already
        /// ending in CRLF. CMD can return two lines (a date header and the row); CSV, XML and HTML
        /// return exactly one. Any other format string throws NotImplementedException. The globals
        /// argument is read and updated only in CMD mode.
        /// </summary>
        private string[] GenerateListRow(RegisterRecord entry, string format, GlobalInfo globals)
        {
            // The parameters are copied into a local dictionary so every format branch looks up
            // and enumerates one snapshot of the entry's values.
            var dynParams = new Dictionary<string, object>();
            foreach (var kvp in entry.GetParametersCloned())
            {
                dynParams[kvp.Key] = kvp.Value;
            }

            switch (format)
            {
                case "CMD":
                    {
                        var resultLines = new List<string>();
                        // A date header line is emitted only when this entry's date text differs
                        // from the previous row's, so a run of entries on one date shares a single
                        // header. When LastDate is still null, as on the first row, the header is
                        // always written.
                        if (entry.TransactionDate.ToString(CultureInfo.InvariantCulture) != globals.LastDate)
                        {
                            var dt = entry.TransactionDate.ToString(CultureInfo.InvariantCulture);
                            var nicedt = dt;
                            // Values of at least eight characters are split as the first four, the
                            // next two and the remainder, joined with hyphens. Shorter values are
                            // printed unchanged.
                            if (dt.Length >= 8)
                            {
                                nicedt = dt.Substring(0, 4) + "-" + dt.Substring(4, 2) + "-" + dt.Substring(6);
                            }
                            resultLines.Add("  " + nicedt + "\r\n");
                        }
                        // LastDate is overwritten on every call, whether or not a header was
                        // written, so the next row compares against this entry.
                        globals.LastDate = entry.TransactionDate.ToString(CultureInfo.InvariantCulture);

                        string param = "";
                        var letter = "";
                        // Picks the one-character type marker and the parameter column. KeyChange
                        // always shows "...", CreateCertRequest leaves the parameter empty, and
                        // unknown types get a blank marker.
                        switch (entry.EntryType)
                        {
                            case RegisterEntryType.CreateCertRequest:
                                letter = "I";
                                break;
                            case RegisterEntryType.Log:
                                letter = "L";
                                param = entry.LogCode;
                                break;
                            case RegisterEntryType.KeyChange:
                                letter = "K";
                                param = "...";
                                break;
                            case RegisterEntryType.Reference:
                                letter = "R";
                                param = entry.TransactionFiscalNumber;
                                break;
                            case RegisterEntryType.Attachment:
                                letter = "A";
                                param = entry.TransactionFiscalNumber;
                                break;
                            case RegisterEntryType.Transaction:
                                param = entry.TransactionFiscalNumber;
                                letter = "T";
                                break;
                            default:
                                letter = " ";
                                break;

                        }

                        // The entry's own command-line rendering becomes the last column of the
                        // row.
                        string cmdline = entry.GenerateCommandLineString(
                            false, true, null, false, null,
                            false // warning no intransit signing available
                        );

                        // prepare time - Universal HH:mm:ss
                        string time = "";
                        // Without a TransactionTime, the record timestamp is formatted as
                        // HH:mm:ss. Otherwise the first eight characters of TransactionTime are
                        // used, so that string must be at least eight characters long or Substring
                        // throws.
                        if (entry.TransactionTime == null)
                        {
                            time = entry.TimeStamp.ToString("HH:mm:ss");
                        }
                        else
                        {
                            time = entry.TransactionTime.Substring(0, 8);
                        }

                        // A parameter equal to the previous row's is shown as "...". LastData is
                        // only replaced when the value changes, so a whole run of identical
                        // parameters collapses to "..." after its first row.
                        if (globals.LastData != null && param == globals.LastData)
                        {
                            param = "...";
                        }
                        else
                        {
                            globals.LastData = param;
                        }

                        // Columns are the marker (width 1), time (width 8, right-aligned), total
                        // (width 9, two decimals, so a total of 5 prints as "     5.00"), the
                        // parameter left-aligned and padded to 20, and then the command line.
                        var line = string.Format(
                            CultureInfo.InvariantCulture,
                            "{0,1} {1,8} {2,9:0.00} {3,-20} {4}",
                            letter,
                            time,
                            entry.Total,
                            param,
                            cmdline
                        );

                        resultLines.Add(line + "\r\n");

                        return resultLines.ToArray();
                    }
                // CSV fields follow ServerConstants.ParameterFormatOrder, which must match the
                // headline order. "^RT" becomes the rounded timestamp, "CMD" the command name, and
                // any other name is looked up among the parameters.
                case "CSV":
                    {
                        var result = new StringBuilder();

                        // must be same order as in headline
                        foreach (var x in ServerConstants.ParameterFormatOrder)
                        {
                            switch (x)
                            {
                                case "^RT":
                                    result.Append(CsvEscape(TimeHelper.ToRoundedSecondString(entry.TimeStamp)));
                                    break;
                                case "CMD":
                                    result.Append(CsvEscape(GetCommandOf(entry.EntryType)));
                                    break;
                                default:
                                    {
                                        // A parameter absent from this entry leaves the field
                                        // empty. The separator is still appended below, so the
                                        // columns stay aligned with the headline.
                                        if (dynParams.ContainsKey(x))
                                            result.Append(CsvEscape(dynParams[x]));
                                        break;
                                    }
                            }
                            result.Append(";");
                        }

                        // When the configured order has no CMD column, the command name is
                        // appended after the ordered fields. It is not escaped because
                        // GetCommandOf only returns fixed words without separators.
                        if (!ServerConstants.ParameterFormatOrder.Contains("CMD"))
                        {
                            result.Append(GetCommandOf(entry.EntryType));
                            result.Append(";");
                        }

                        // The ordered fields are followed by the sequence number and the grand
                        // total; the grand-total field is left empty when it is null.
                        result.Append(entry.SequenceNumber);
                        result.Append(";");

                        if (entry.GrandTotal != null)
                            result.Append(CsvEscape(entry.GrandTotal.Value.ToString(CultureInfo.InvariantCulture)));
                        result.Append(";");

                        // Parameters not named in the format order are collected as
                        // space-separated key=value pairs and written as one escaped final field.
                        // No separator follows that last field.
                        var extras = new StringBuilder();
                        foreach (var extra in dynParams)
                        {
                            if (!ServerConstants.ParameterFormatOrder.Contains(extra.Key))
                            {
                                extras.Append(extra.Key);
                                extras.Append("=");
                                extras.Append(extra.Value);
                                extras.Append(" ");
                            }
                        }
                        result.Append(CsvEscape(extras));

                        result.Append("\r\n");
                        return new string[] {  result.ToString() };
                    }
                // XML rows start with a command item. Unlike GetCommandOf, an unknown entry type
                // throws NotImplementedException here.
                case "XML":
                    {
                        var result = new StringBuilder();
                        result.Append("<row>");
                        result.Append("<item type=\"command\">");
                        switch (entry.EntryType)
                        {
                            case RegisterEntryType.Transaction:
                                result.Append("TRA");
                                break;
                            case RegisterEntryType.Reference:
                                result.Append("REF");
                                break;
                            case RegisterEntryType.Log:
                                result.Append("LOG");
                                break;
                            case RegisterEntryType.Attachment:
                                result.Append("ATT");
                                break;
                            case RegisterEntryType.KeyChange:
                                result.Append("KEYCHANGE");
                                break;
                            case RegisterEntryType.CreateCertRequest:
                                result.Append("CreateCert");
                                break;
                            default:
                                throw new NotImplementedException();
                        }
                        result.Append("</item>");

                        // Every parameter becomes an item whose type attribute holds the key. Both
                        // key and value go through SecurityElement.Escape so markup characters in
                        // them cannot break the row.
                        foreach (var extra in dynParams)
                        {
                            result.Append("<item type=\"");
                            result.Append(SecurityElement.Escape(extra.Key));
                            result.Append("\">");
                            result.Append(SecurityElement.Escape(Convert.ToString(extra.Value)));
                            result.Append("</item>");
                        }

                        // The sequence number is formatted with the invariant culture and passed
                        // through CsvEscape. Only a text containing a separator, quote or line
                        // break would be altered by that call.
                        result.Append("<item type=\"SQ\">");
                        result.Append(CsvEscape(entry.SequenceNumber.ToString(CultureInfo.InvariantCulture)));
                        result.Append("</item>");

                        // The GT item is omitted entirely when there is no grand total.
                        if (entry.GrandTotal != null)
                        {
                            result.Append("<item type=\"GT\">");
                            result.Append(CsvEscape(entry.GrandTotal.Value.ToString(CultureInfo.InvariantCulture)));
                            result.Append("</item>");
                        }

                        result.Append("</row>\r\n");
                        return new string[] { result.ToString() };
                    }
                // HTML rows use the same command words as XML and throw on an unknown entry type.
                // The SQ and GT cells come before the parameter cells.
                case "HTML":
                    {
                        var result = new StringBuilder();
                        result.Append("<tr>");
                        result.Append("<td class=\"command\">");
                        switch (entry.EntryType)
                        {
                            case RegisterEntryType.Transaction:
                                result.Append("TRA");
                                break;
                            case RegisterEntryType.Reference:
                                result.Append("REF");
                                break;
                            case RegisterEntryType.Log:
                                result.Append("LOG");
                                break;
                            case RegisterEntryType.Attachment:
                                result.Append("ATT");
                                break;
                            case RegisterEntryType.KeyChange:
                                result.Append("KEYCHANGE");
                                break;
                            case RegisterEntryType.CreateCertRequest:
                                result.Append("CreateCert");
                                break;
                            default:
                                throw new NotImplementedException();
                        }

                        result.Append("</td>");


                        result.Append("<td class=\"SQ\">");
                        result.Append(CsvEscape(entry.SequenceNumber.ToString(CultureInfo.InvariantCulture)));
                        result.Append("</td>");

                        // The GT cell is always written, even when empty, so every row has the
                        // same leading cells.
                        result.Append("<td class=\"GT\">");
                        if (entry.GrandTotal != null)
                        {
                            result.Append(CsvEscape(entry.GrandTotal.Value.ToString(CultureInfo.InvariantCulture)));
                        }
                        result.Append("</td>");

                        // Parameter keys become CSS class names and values become cell text, both
                        // HTML-encoded.
                        foreach (var extra in dynParams)
                        {
                            result.Append("<td class=\"");
                            result.Append(WebUtility.HtmlEncode(extra.Key));
                            result.Append("\">");
                            result.Append(WebUtility.HtmlEncode(Convert.ToString(extra.Value)));
                            result.Append("</td>");

                        }

                        result.Append("</tr>\r\n");
                        return new string[] { result.ToString() };

                    }
                default:
                    throw new NotImplementedException();

            }
        }

        /// <summary>
        /// Maps an entry type to its protocol command word. Unknown types return "UNKNOWN" instead
        /// of throwing, so the CSV branch never fails on an unexpected type.
        /// </summary>
        private string GetCommandOf(int entryType)
        {
            switch (entryType)
            {
                case RegisterEntryType.Transaction:
                    return "TRA";
                case RegisterEntryType.Reference:
                    return "REF";
                case RegisterEntryType.Log:
                    return "LOG";
                case RegisterEntryType.Attachment:
                    return "ATT";
                case RegisterEntryType.KeyChange:
                    return "KEYCHANGE";
                case RegisterEntryType.CreateCertRequest:
                    return "CreateCert";
                default:
                    return "UNKNOWN";
            }
        }

        /// <summary>
        /// Quotes a value only when it contains a semicolon, a double quote, CR or LF, and doubles
        /// any embedded quotes. For example, a"b;c becomes "a""b;c", while abc is returned
        /// unchanged. Convert.ToString turns a null object into an empty string, and a
        /// StringBuilder argument is converted through its ToString.
        /// </summary>
        private string CsvEscape(Object text)
        {
            var value = Convert.ToString(text);
            return value.IndexOfAny(new[] { ';', '"', '\r', '\n' }) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Wraps one list row as a LIST response. TrimEnd strips the CRLF that GenerateListRow
        /// appends, so SendLine's own terminator is not doubled.
        /// </summary>
        private Command MakeListResponseCommand(string text)
        {
            return new Command()
            {
                Code = "LIST",
                Text = text.TrimEnd()
            };
        }
        #endregion
		
		#region ILoader Members

        /// <summary>
        /// Explicit interface member that reports the result of the class's own Start.
        /// </summary>
        bool ILoaderV3.Start()
        {
            return this.Start();
        }

        /// <summary>
        /// Stop has no result to pass on, so the interface call always reports success.
        /// </summary>
        bool ILoaderV3.Stop()
        {
            this.Stop();
            return true;
        }

        /// <summary>
        /// Event-handler-shaped entry point that forwards register log events into the same path as
        /// the server's own logging.
        /// </summary>
        private void RegisterLogging(Object sender, LoggingEventArgs e)
        {
            OnLoggingRequest(e);
        }

        private void OnLogging(LoggingEventArgs e)
        {
            OnLoggingRequest(e);
        }

        /// <summary>
        /// Subscriptions are added and removed under _loggingMutex. OnLoggingRequest copies the
        /// list under the same lock, so a subscription change never races with enumeration.
        /// </summary>
        event EventHandler<LoggingEventArgsV1> ILoaderV3.Logging
        {
            add
            {
                lock (_loggingMutex)
                {
                    _loggingHandlers.Add(value);
                }
            }
            remove
            {
                lock (_loggingMutex)
                {
                    _loggingHandlers.Remove(value);
                }
            }
        }

        /// <summary>
        /// Startup-progress subscriptions deliberately share _loggingMutex with the logging
        /// handlers rather than using a lock of their own.
        /// </summary>
        event Action<int> ILoaderV3.StartupProgress
        {
            add
            {
                lock (_loggingMutex)
                {
                    _startupProgressHandlers.Add(value);
                }
            }
            remove
            {
                lock (_loggingMutex)
                {
                    _startupProgressHandlers.Remove(value);
                }
            }
        }

        /// <summary>
        /// Records a power-mode event in the register under the master lock. When no register is
        /// set yet, the event is dropped silently.
        /// </summary>
        void ILoaderV3.AdvertisePowerChangeEvent(string powerEventInfo)
        {
            lock (_masterMutex)
            {
                if (_register != null)
                {
                    _register.LogEvent("REG",
                        "DALDEVEX_POWERMODE_" + powerEventInfo,
                        null, null);
                }
            }
        }

        /// <summary>
        /// Clamps the value into 0..100 (150 becomes 100, -5 becomes 0) and posts one thread-pool
        /// work item per handler. The caller therefore never waits for handlers, and their relative
        /// order is not guaranteed.
        /// </summary>
        private void OnStartupProgress(int progress)
        {
            // normalize value to 0..100
            progress = Math.Max(0, progress); progress = Math.Min(100, progress);

            List<Action<int>> handlers;
            lock (_loggingMutex)
            {
                // Handlers are snapshotted under the lock and invoked outside it, so a handler may
                // subscribe or unsubscribe without deadlocking.
                handlers = new List<Action<int>>(_startupProgressHandlers);
            }

            foreach (var handler in handlers)
            {
                // Each work item captures its own local copy of the handler, not the shared loop
                // variable.
                Action<int> action = handler;
                ThreadPool.QueueUserWorkItem((state) => { action(progress); });
            }
        }

        /// <summary>
        /// Converts the internal logging arguments into the interface's V1 form and calls every
        /// subscriber synchronously on the caller's thread. An exception thrown by one handler
        /// propagates to the logging caller and skips the remaining handlers.
        /// </summary>
        private void OnLoggingRequest(LoggingEventArgs args)
        {
            List<EventHandler<LoggingEventArgsV1>> handlers;

            lock (_loggingMutex)
            {
                handlers = new List<EventHandler<LoggingEventArgsV1>>(_loggingHandlers);
            }

            var newArgs = new LoggingEventArgsV1
            {
                LogCode = args.EventCode,
                LogMessage = args.EventMessage
            };

            // A severity not listed here leaves LogType at the V1 type's default value.
            switch (args.Severity)
            {
                case LoggingEventSeverityType.Error:
                    newArgs.LogType = LoggingEventArgsV1.LoggingEventType.Error;
                    break;
                case LoggingEventSeverityType.Information:
                    newArgs.LogType = LoggingEventArgsV1.LoggingEventType.Info;
                    break;
                case LoggingEventSeverityType.Verbose:
                    newArgs.LogType = LoggingEventArgsV1.LoggingEventType.Trace;
                    break;
                case LoggingEventSeverityType.Warning:
                    newArgs.LogType = LoggingEventArgsV1.LoggingEventType.Warning;
                    break;
            }

            foreach (var handler in handlers)
            {
                handler(this, newArgs);
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Resolves the host name through DNS on every access and keeps only IPv4 addresses.
        /// Loopback is always appended, so local clients can connect even when DNS returns no IPv4
        /// address.
        /// </summary>
        private ICollection<IPAddress> IpAddressList
        {
            get
            {
                var hostName = Dns.GetHostName();
                IPHostEntry host = Dns.GetHostEntry(hostName);
                var result = host.AddressList.Where(ipaddress =>
                    ipaddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).ToList();
                result.Add(IPAddress.Loopback);
                return result;
            }
        }

        /// <summary>
        /// Each stage runs only if the previous one succeeded. Stages already started are not
        /// undone here when a later one fails.
        /// </summary>
        private bool StartLocalNetwork()
        {
            var ok = StartSocketServers();
            if (!ok)
            {
                return false;
            }
            ok = StartBroadcaster();
            if (!ok)
            {
                return false;
            }
            ok = StartBroadcastReceiver();
            if (!ok)
            {
                return false;
            }
            ok = StartUpstreamWatcher();
            if (!ok)
            {
                return false;
            }

            OnLogging(new LoggingEventArgs(
                LoggingEventSeverityType.Information, "DALDEVEX_STARTUP_NETWORK",
                ("Network Interface started")));
            return true;
        }

        /// <summary>
        /// Opens one listener per address, all on the configured ListenPort. A null result from
        /// StartSocketServer aborts with false, and listeners added before the failure remain in
        /// the freshly created _activeListeners list.
        /// </summary>
        private bool StartSocketServers()
        {
            // create listeners
            _activeListeners = new List<TcpListenerInfo>();
            foreach (var item in IpAddressList)
            {
                var r = StartSocketServer(item, _config.ListenPort);
                if (r == null)
                {
                    return false;
                }
                else
                {
                    _activeListeners.Add(r);
                }
            }
            return true;
            
        }

        /// <summary>
        /// Thread body for one listener; a non-TcpListenerInfo argument makes the thread exit at
        /// once. It pulses AccepterStartupMutex after the startup log so a starter waiting on that
        /// monitor knows the accept loop is live.
        /// </summary>
        private void Accepter(object linfo)
        {
            var info = linfo as TcpListenerInfo;
            if (info == null)
            {
                return;
            }
            // notify successful start
            OnLogging(new LoggingEventArgs(
                LoggingEventSeverityType.Verbose, "DALDEVEX_STARTUP_AC",
                (Thread.CurrentThread.Name)));

            lock (info.AccepterStartupMutex)
            {
                Monitor.PulseAll(info.AccepterStartupMutex);
            }

            // accept sockets
            bool running;
            // Connections are accepted only while the service is Starting or Running. The state is
            // re-read after every accept attempt, so a state change ends the loop after the
            // current accept returns or fails.
            lock (_masterMutex)
            {
                // While we're okay, but don't do this if we're only listening
                running = (_state == ServiceState.Starting ||
                    _state == ServiceState.Running);
            }
            while (running)
            {
                Exception ex = null;
                try
                {
                    // Blocks until a client connects. Any exception from accepting or starting a
                    // handler is caught, and it is logged only if the service is still running, so
                    // failures during shutdown stay silent.
                    var connection = info.Listener.AcceptTcpClient();

                    var handlerOkToEnd = new System.Object();

                    var handlerInfo = new ConnectionInfo(connection, handlerOkToEnd, info.ControlMutex);

                    Thread t;

                    // In SlaveOnline mode connections go to ProxyHandler, otherwise to
                    // ClientHandler. The threads are background threads, so open connections do
                    // not keep the process alive.
                    if (_config.DaldevexMode == DALDEVEXMode.SlaveOnline)
                    {
                        OnLogging(new LoggingEventArgs(
                                  LoggingEventSeverityType.Verbose, "DALDEVEX_CLIENTCONNECT",
                                  ("Client connected from " + connection.Client.RemoteEndPoint + ". starting proxyhandler")));

                        t = new Thread(o => ProxyHandler(handlerInfo)) { IsBackground = true, Name = "ProxyHandler" };
                    }
                    else
                    {

                        OnLogging(new LoggingEventArgs(
                                  LoggingEventSeverityType.Verbose, "DALDEVEX_CLIENTCONNECT",
                                  ("Client connected from " + connection.Client.RemoteEndPoint + ". starting clienthandler")));

                        t = new Thread(o => ClientHandler(handlerInfo)) { IsBackground = true, Name = "ConnectionHandler" };
                    }

                    // The accepter holds handlerOkToEnd, starts the handler and waits without a
                    // timeout. It resumes only after the handler, which receives the object
                    // through ConnectionInfo, pulses it, so connections are handed over strictly
                    // one at a time.
                    lock (handlerOkToEnd)
                    {
                        t.Start(handlerOkToEnd);
                        Monitor.Wait(handlerOkToEnd);
                    }
                }
                catch (Exception e)
                {
                    ex = e;
                }
                lock (_masterMutex)
                {
                    running = (_state == ServiceState.Starting || _state == ServiceState.Running);
                }
                if (running)
                {
                    if (ex != null)
                    {
                        OnLogging(new LoggingEventArgs(
                                LoggingEventSeverityType.Error, "DALDEVEX_ACX",
                                ex.Message));
                    }
                }
            }
            // shutdown
            lock (_masterMutex)
            {
                // The listener is stopped and cleared under the master lock, so other code reading
                // info.Listener under that lock sees either a live listener or null.
                if (info.Listener != null)
                {
                    info.Listener.Stop();
                    info.Listener = null;
                }
            }
            OnLogging(new LoggingEventArgs(
                  LoggingEventSeverityType.Verbose, "DALDEVEX_SHUTDOWN_AC",
                  (Thread.CurrentThread.Name)));
        }

        private void WriteClientData(NetworkStream stream, byte[] buffer)
        {
            stream.Write(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Reads exactly expectedLength bytes in chunks of up to 8 KB and returns null when fewer
        /// arrive. The timeout is an idle timeout: it restarts after every chunk received, so a
        /// slow but steady sender never times out. timeoutOccured is set only when the deadline
        /// passed before the data was complete.
        /// </summary>
        private byte[] ReadClientData(NetworkStream stream, int expectedLength, TimeSpan timeout, out bool timeoutOccured)
        {
            timeoutOccured = false;
            var nextTimeout = DateTime.Now + timeout;

            byte[] buffer = new byte[1024 * 8];
            byte[] result = new byte[expectedLength];
            int resultCount = 0;
            do
            {
                // Each read asks for at most the bytes still missing. For example, with
                // expectedLength 20000 the reads request 8192, 8192 and then 3616.
                int count = stream.Read(buffer, 0, Math.Min(buffer.Length, expectedLength - resultCount));
                if (count == 0)
                {
                    // nothin to read, save cpu cycles
                    if (resultCount == 0)
                    {
                        // Sleep(0) only yields the time slice, and only while nothing has been
                        // received yet.
                        Thread.Sleep(0);
                    }
                }
                else
                {
                    if (count + resultCount > result.Length)
                    {
                        // we have read too much and actually even the expected data
                        // so quit our loop here
                        break;
                    }
                    {
                        Array.Copy(buffer, 0, result, resultCount, count);
                        resultCount += count;

                        // timeout after last chunk read
                        nextTimeout = DateTime.Now + timeout;
                    }
                }
                // then let's continue until we have the proper length
                // or timeout has occured
                if (resultCount < expectedLength)
                {
                    if (DateTime.Now > nextTimeout)
                    {
                        timeoutOccured = true;
                    }
                    else
                    {
                        continue;
                    }
                }
                break;
            }
            while (true);
            if (resultCount != expectedLength)
            {
                return null;
            }
            else
            {
                return result;
            }
        }

        /// <summary>
        /// Reads one byte at a time until the buffer ends with CR LF and returns the raw bytes
        /// including that terminator. Byte-wise reading guarantees nothing after the line is
        /// consumed from the stream.
        /// </summary>
        private byte[] ReadClientCommandLineRaw(NetworkStream stream)
        {
            var start = new System.Diagnostics.Stopwatch();
            start.Start();

            byte[] btr = new byte[1];
            List<byte> buffer = new List<byte>(3200);
            // Each Read blocks for at most one second. Timeouts surface as IOException and are
            // turned into zero-byte reads below.
            stream.ReadTimeout = 1000; // at the beginning, some PPC devices can have high latency

            var timer = new System.Diagnostics.Stopwatch();
            // The durations of the two most recent normally returned reads are tracked. Starting
            // both at 999 keeps the disconnect check below from firing before real measurements
            // exist.
            Int64 lastTimer = 999;
            Int64 shouldBeTimer = 999;
            // read till \r\n text appears at the end
            do
            {
                int count;
                try
                {
                    timer.Restart();
                    count = stream.Read(btr, 0, btr.Length);
                    timer.Stop();
                    var stopValue = timer.ElapsedMilliseconds;
                    lastTimer = shouldBeTimer;
                    shouldBeTimer = stopValue;

                }
                catch (IOException ex)
                {
                    // Only socket timeouts and WouldBlock are treated as "no data"; every other IO
                    // failure is rethrown to the caller.
                    var socketEx = ex.InnerException as SocketException;
                    if (socketEx != null)
                    {
                        if (socketEx.ErrorCode == (int)SocketError.TimedOut)
                        {
                            // No need to worry, Win32 doesn't shut down the socket immedaitely.
                            count = 0;
                        }
                        else if (socketEx.ErrorCode == (int)SocketError.WouldBlock)
                        {
                            // No need to worry, this is a faulty Mono OS error
                            count = 0;
                        }
                        else
                        {
                            throw;
                        }
                    }
                    else
                    {
                        throw;
                    }
                }
                // The stopwatch is restarted whenever a byte arrives, so _defaultClientTimeout
                // limits idle time rather than total time. Once part of a line is buffered, the
                // command timeout applies as well.
                if (count == 0)
                {
                    // nothin to read, save cpu cycles
                    if (start.Elapsed > _defaultClientTimeout)
                    {
                        throw new IOException("Client Connection Timeout");
                    }
                    if (buffer.Count == 0)
                    {
                        // Two zero-byte reads that each returned in under a millisecond (for
                        // example 0 + 0 < 2) mean the stream is returning end-of-data rather than
                        // waiting, so the connection is treated as dropped.
                        if (lastTimer + shouldBeTimer < 2)
                        {
                            // we got two consecutively zero reads which should be impossible
                            // this case might happen if the underlying box network has dropped the connection
                            throw new IOException("connection possibly disconnected, sorry");
                        }
                        // An idle client is polled every 200 ms, while a client in the middle of a
                        // line is polled every 10 ms.
                        Thread.Sleep(200); // send outs and ins are more rare than processing each byte
                    }
                    else
                    {
                        if (start.Elapsed > _defaultClientCommandTimeout)
                        {
                            throw new IOException("Client Connection Command Timeout");
                        }
                        Thread.Sleep(10);
                    }
                }
                else
                {
                    // Receiving data restarts the timeout clock before the bytes are appended.
                    start.Restart();

                    // count > 0
                    for (int idx = 0; idx < count; idx++)
                    {
                        buffer.Add(btr[idx]);
                    }
                }
            }
            while (buffer.Count < 2 || (buffer[buffer.Count - 1] != 0x0A) || (buffer[buffer.Count - 2] != 0x0D));
            // got an line feed
            return buffer.ToArray();
        }

        /// <summary>
        /// The returned string still ends with CR LF.
        /// </summary>
        private string ReadClientCommandLine(NetworkStream stream)
        {
            var bytes = ReadClientCommandLineRaw(stream);
            // Late day decision - no need for clients to change the code but utf-8 is good
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Sends server lines to client networkstream. -/
        /// </summary>
        /// <param name="stream">The stream.</param>
        /// <param name="serverCommand">The command.</param>
        /// <exception cref="System.InvalidOperationException"></exception>
        private void SendLine(NetworkStream stream, Command serverCommand)
        {
            // The outgoing line is round-tripped through Parser.ParseResponse and must compare
            // equal ignoring case. Only text the response parser accepts reaches the socket;
            // anything else throws InvalidOperationException before any byte is written.
            string line = serverCommand.CompleteLine + "\r\n";
            string message;
            Command checkResponse = Parser.ParseResponse(line, out message);
            if (checkResponse == null)
            {
                throw new InvalidOperationException("sorry, invalid response " + line + "(" + message + ")");
            }
            if (!string.Equals(checkResponse.CompleteLine, serverCommand.CompleteLine, StringComparison.InvariantCultureIgnoreCase))
            {
                throw new InvalidOperationException("sorry, maybe parsing error on sending: " + checkResponse.CompleteLine + ";;" + serverCommand.CompleteLine);
            }

            // Every sent line is logged at Verbose level with ">" as its code.
            OnLogging(new LoggingEventArgs(
                  LoggingEventSeverityType.Verbose, ">",
                  serverCommand.CompleteLine));

            // The line is encoded as UTF-8, matching ReadClientCommandLine on the receiving side.
            byte[] buffer = Encoding.UTF8.GetBytes(line);
            stream.Write(buffer, 0, buffer.Length);
        }
        #endregion
    }
}
