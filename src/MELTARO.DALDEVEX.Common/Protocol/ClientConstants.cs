/*
 * Gives the client side its own names for the command words, parameter keys and parameter values
 * of the line protocol. Nearly every entry is an alias of a constant in ServerConstants or
 * ParameterConstants, so client and server use the same strings. Because these are C# constants,
 * their values are copied into each assembly that uses them at compile time, so a change to a
 * server constant reaches a client only after that client is rebuilt.
 */
namespace MELTARO.DALDEVEX.Common.Protocol
{
    /// <summary>
    /// Constants of the client commands: command codes, parameter names and parameter values.
    /// </summary>
    public static class ClientConstants
    {
        public const string INTERACTIVE = ServerConstants.InteractiveCommand;

        public const string HELP = ServerConstants.CommandHelpCommand;

        public const string LIST = ServerConstants.CommandList;

        public const string CONFIG = ServerConstants.CommandConfig;

        public const string DIAG = ServerConstants.CommandDiagnostics;

        /// <summary>
        /// Five separate end-of-session aliases, each bound to its own server constant; whether any
        /// of them share one text is decided there.
        /// </summary>
        public const string CLOSE = ServerConstants.CommandClose;

        public const string LOGOUT = ServerConstants.CommandLogOut;

        public const string LOGOFF = ServerConstants.CommandLogOff;

        public const string BYE = ServerConstants.CommandBye;

        public const string EXIT = ServerConstants.CommandExit;

        public const string CMD_ACTIVATE = ServerConstants.CommandActivate;

        public const string CMD_SUBACTIVATE = ServerConstants.CommandSubActivate;

        public const string CMD_GET = ServerConstants.CommandGet;

        public const string CMD_GETKEY = ServerConstants.CommandGetKey;

        public const string CMD_GETSOFTWARE = ServerConstants.CommandGetSoftware;

        public const string CMD_FIXFN = ServerConstants.CommandFixFn;

        public const string CMD_VERIFY = ServerConstants.CommandVerify;

        public const string CMD_STATE = ServerConstants.CommandState;

        public const string CMD_HEARTBEAT = ServerConstants.CommandHeartbeat;

        public const string CMD_LOG = ServerConstants.CommandLog;

        public const string CMD_ATT = ServerConstants.CommandAtt;

        public const string CMD_FETCH = ServerConstants.CommandFetch;

        /// <summary>
        /// Subcommands and sections of CONFIG. CONFIG_SAVE takes its text from ConfigPersist, so
        /// the client name and the server name differ.
        /// </summary>
        public const string CONFIG_SHOW = ServerConstants.ConfigShow;

        public const string CONFIG_SET = ServerConstants.ConfigSet;

        public const string CONFIG_SAVE = ServerConstants.ConfigPersist;

        public const string CONFIG_LOAD = ServerConstants.ConfigLoad;

        public const string CONFIG_SERVER = ServerConstants.ConfigSectionServer;

        public const string CONFIG_REGISTER = ServerConstants.ConfigSectionRegister;

        /// <summary>
        /// Values for PARAM_TYPE that select either register data or the operation log.
        /// </summary>
        public const string DATA_TRA = ServerConstants.ParameterTypeRegister;

        public const string DATA_LOG = ServerConstants.ParameterTypeOperationLog;

        public const string PARAM_TYPE = ServerConstants.ParameterType;

        public const string PARAM_SUM = ServerConstants.ParameterSummary;

        /// <summary>
        /// Bound to a response constant, so the key the client sends has the same text the server
        /// uses in its answers. PARAM_FN and PARAM_ORN below do the same.
        /// </summary>
        public const string PARAM_SQ = ServerConstants.ResponseSequenceNumber;

        public const string PARAM_BEFORE = ServerConstants.ParameterTimeRangeBefore;

        public const string PARAM_ON = ServerConstants.ParameterTimeRangeOn;

        public const string PARAM_SINCE = ServerConstants.ParameterTimeRangeSince;

        public const string PARAM_TARGET = ServerConstants.ParameterTarget;

        /// <summary>
        /// These three come from ParameterConstants rather than ServerConstants, as PARAM_SUBID
        /// below does.
        /// </summary>
        public const string PARAM_CI = ParameterConstants.CashRegisterIdentification;

        public const string PARAM_LC = ParameterConstants.LogCode;

        public const string PARAM_TN = ParameterConstants.TransactionNumber;

        public const string PARAM_FORMAT = ServerConstants.ParameterFormat;

        public const string PARAM_ROWS = ServerConstants.ParameterMaxRows;

        public const string PARAM_FN = ServerConstants.ResponseFiscalNumber;

        public const string PARAM_ORN = ServerConstants.ResponseSubRegisterNumber;

        /// <summary>
        /// These use the same constants as the EFRSERVER broadcast keys that
        /// PartnerDaldevexServerInfo reads for the port and the mode.
        /// </summary>
        public const string PARAM_PORT = ServerConstants.ParameterServerPort;

        public const string PARAM_MODE = ServerConstants.ParameterDaldevexMode;

        public const string PARAM_SUBID = ParameterConstants.SubRegisterId;

        /// <summary>
        /// Values for PARAM_FORMAT.
        /// </summary>
        public const string PARAMFORMATVAL_CMD = ServerConstants.ParameterFormatCommandLine;

        public const string PARAMFORMATVAL_CSV = ServerConstants.ParameterFormatCsv;

        public const string PARAMFORMATVAL_HTML = ServerConstants.ParameterFormatHtml;

        public const string PARAMFORMATVAL_XML = ServerConstants.ParameterFormatXml;

        /// <summary>
        /// The only literals in this class: pairs of upper-case on/off spellings with no link to a
        /// server constant.
        /// </summary>
        public const string PARAMPUBVALUE_TRUE = "TRUE";

        public const string PARAMPUBVALUE_FALSE = "FALSE";

        public const string PARAMPUBVALUE_ENABLED = "ENABLED";

        public const string PARAMPUBVALUE_DISABLED = "DISABLED";

        public const string PARAMPUBVALUE_YES = "YES";

        public const string PARAMPUBVALUE_NO = "NO";

        public const string PARAMPUBVALUE_ON = "ON";

        public const string PARAMPUBVALUE_OFF = "OFF";

        public const string PARAMPUBVALUE_ZERO = "0";

        public const string PARAMPUBVALUE_ONE = "1";
    }
}
