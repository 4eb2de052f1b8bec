namespace MELTARO.DALDEVEX.Common.Protocol
{
    /// <summary>
    /// Constants used in daldevex Protocol
    /// </summary>
    public static class ServerConstants
    {
        /// <summary>
        /// Constant prefix for broadcast messages
        /// </summary>
        public const string BroadcastPrefix = "EFRSERVER";

        /// <summary>
        /// Currently supported protocol version
        /// </summary>
        public const string ActiveProtocolVersion = "D";

        /// <summary>
        /// Attachment command
        /// </summary>
        public const string CommandAtt = "ATT";

        /// <summary>
        /// The command fetch
        /// </summary>
        public const string CommandFetch = "FETCH";

        /// <summary>
        /// The command key
        /// </summary>
        public const string CommandKey = "KEYCHANGE";

        /// <summary>
        /// The command certificate
        /// </summary>
        public const string CommandInitCertificate = "CreateCert";

        /// <summary>
        /// The command list
        /// </summary>
        public const string CommandList = "LIST";

        /// <summary>
        /// The command stats
        /// </summary>
        public const string CommandStats = "STATS";

        /// <summary>
        /// The command ref
        /// </summary>
        public const string CommandRef = "REF";

        /// <summary>
        /// The command log
        /// </summary>
        public const string CommandLog = "LOG";

        /// <summary>
        /// The command help command
        /// </summary>
        public const string CommandHelpCommand = "HELP";

        /// <summary>
        /// The command text response
        /// </summary>
        public const string CommandTextResponse = ":";

        /// <summary>
        /// The command help command 2
        /// </summary>
        public const string CommandHelpCommand2 = "?";

        /// <summary>
        /// "T"
        /// </summary>
        public const string ParameterTotal = "T";

        /// <summary>
        /// P1/ROWS
        /// The number of entities (registers, operationlogs or referencefunctions) that shall be returned.  
        /// For "TRANSACTION" and "LIST" this is a shortcat. In these cases ROWS overrides FORMAT 
        /// 100 is default.
        /// </summary>
        public const string ParameterMaxRows = "ROWS";

        /// <summary>
        /// P2/TARGET
        /// The target element for the key input. It must exist in LIST.
        /// If it is omitted the key change is assumed for active register.
        /// </summary>
        public const string ParameterTarget = "TARGET";

        /// <summary>
        /// "FORMAT" the format of the output XML,HTML or text
        /// </summary>
        public const string ParameterFormat = "FORMAT";

        /// <summary>
        /// "TYPE" REGISTER or LOG for LIST and STATS command
        /// </summary>
        public const string ParameterType = "TYPE";

        /// <summary>
        /// SUMMARY only server version and statistical information is listed
        /// </summary>
        public const string ParameterSummary = "SUM";

        /// <summary>
        /// Value of the FORMAT parameter, alongside HTML, CSV and CMD below. "CMD" is also the
        /// string of ParameterRegisterCommand, which ParameterFormatOrder lists as an output key. A
        /// bare token comparison therefore cannot tell the format from the register command. Its
        /// meaning comes only from the key it is given under. These values are compared as plain
        /// strings here, so any case handling is up to the parsing code.
        /// </summary>
        public const string ParameterFormatXml = "XML";

        /// <summary>
        /// "HTML"
        /// </summary>
        public const string ParameterFormatHtml = "HTML";

        /// <summary>
        /// "CSV"
        /// </summary>
        public const string ParameterFormatCsv = "CSV";

        /// <summary>
        /// "CMD"
        /// </summary>
        public const string ParameterFormatCommandLine = "CMD";

        /// <summary>
        /// Diagcommands beginning with "DIAG "
        /// </summary>
        public const string DiagConnections = "CONNECTIONS";

        /// <summary>
        /// The diag process
        /// </summary>
        public const string DiagProcess = "PROCESS";

        /// <summary>
        /// The diag overview
        /// </summary>
        public const string DiagOverview = "OVERVIEW";

        /// <summary>
        /// The diag core
        /// </summary>
        public const string DiagCore = "CORE";

        /// <summary>
        /// The diag cloud
        /// </summary>
        public const string DiagCloud = "CLOUD";

        /// <summary>
        /// The diag partner
        /// </summary>
        public const string DiagPartner = "PARTNER";

        /// <summary>
        /// config command SHOW
        /// </summary>
        public const string ConfigShow = "SHOW";

        /// <summary>
        /// config command SET
        /// </summary>
        public const string ConfigSet = "SET";

        /// <summary>
        /// config command LOAD
        /// </summary>
        public const string ConfigLoad = "LOAD";

        /// <summary>
        /// config command SAVE
        /// </summary>
        public const string ConfigPersist = "SAVE";

        /// <summary>
        /// The get config
        /// </summary>
        public const string GetConfig = "CONFIG";

        /// <summary>
        /// The get sub config
        /// </summary>
        public const string GetSubConfig = "SUBCONFIG";

        /// <summary>
        /// "ALL"
        /// </summary>
        public const string ParameterMaxRowsAll = "ALL";

        /// <summary>
        /// P3/TYPE
        /// Register
        /// </summary>
        public const string ParameterTypeRegister = "TRA";

        /// <summary>
        /// ReferenceFunction
        /// </summary>
        public const string ParameterTypeRefFn = "REF";

        /// <summary>
        /// OperationLog
        /// </summary>
        public const string ParameterTypeOperationLog = "LOG";

        /// <summary>
        /// The only one supported.
        /// Determines the time point at which the CI function of LIST, STATS command searches for  
        /// matching register. This parameter applies to queries of type log. If omitted it is initialized im-  
        /// plicitly with on.
        /// Determines the time point at which the CI function of LIST, STATS command searches for  
        /// matching register. This parameter applies to queries of type "log". If omitted it is initialized im-  
        /// plicitly with on        
        /// </summary>
        public const string ParameterTimeRangeOn = "ON";

        /// <summary>
        /// before last
        /// </summary>
        public const string ParameterTimeRangeBefore = "BEFORE";

        /// <summary>
        /// since rest of log history at time of query as complete collection
        /// </summary>
        public const string ParameterTimeRangeSince = "SINCE";

        /// <summary>
        /// "FN"
        /// </summary>
        public const string ResponseFiscalNumber = "FN";

        /// <summary>
        /// The response sequence number
        /// </summary>
        public const string ResponseSequenceNumber = "SQ";

        /// <summary>
        /// The response sub register number
        /// </summary>
        public const string ResponseSubRegisterNumber = "ORN";

        /// <summary>
        /// The response offline sequence number
        /// </summary>
        public const string ResponseOfflineSequenceNumber = "OSQ";

        /// <summary>
        /// The free text message for text transaction
        /// </summary>
        public const string ParameterText = "TX";

        /// <summary>
        /// The parameter refer code
        /// </summary>
        public const string ParameterReferCode = "RC";

        /// <summary>
        /// Main command. All other commands will be removed right now
        /// </summary>
        public const string CommandTra = "TRA";

        /// <summary>
        /// Config Server Key for the server config section *
        /// </summary>
        public const string ConfigSectionServer = "SERVER";

        /// <summary>
        /// Key of the register section of the configuration, the counterpart of ConfigSectionServer
        /// above. Several constants in this class share one string: "TRA" is both CommandTra and
        /// ParameterTypeRegister, "REF" is both CommandRef and ParameterTypeRefFn, "LOG" is both
        /// CommandLog and ParameterTypeOperationLog, and "CONFIG" is both CommandConfig and
        /// GetConfig. A C# switch cannot list both members of such a pair as case labels, because
        /// the compiler rejects duplicate case values. A dictionary keyed by these strings likewise
        /// holds only one entry per pair. Code must decide which meaning applies from the position
        /// in the request (command or parameter value), not from the string. All of these are
        /// const, so their values are compiled into every assembly that uses them, including the
        /// aliases in ProtocolConstants. Changing one here has no effect on a dependent assembly
        /// until that assembly is rebuilt.
        /// </summary>
        public const string ConfigSectionRegister = "REGISTER";

        /// <summary>
        /// A Mode where the Client listens on the console for input and prints the result afterwards
        /// The result is preceded by the standard DALDEVEX-Headers and ends with the two standard responses
        /// "OK" or "NO" or "BAD".
        /// A filter can be applied inside interactive mode that allows finer granularity of the output.
        /// Example: IN GETFN&gt;GET:RT,FN
        /// to return to uncooked mode enter CLOSE
        /// </summary>
        public const string InteractiveCommand = "INTERACTIVE";

        /// <summary>
        /// -CONFIG-
        /// command of server to read:
        /// - Read Server Config
        /// - Read register Config
        /// - Save Master Configuration
        /// - Config a Master Konfiguration
        /// </summary>
        public const string CommandConfig = "CONFIG";

        /// <summary>
        /// Request was processed without errors
        /// </summary>
        public const string ResponseOkCode = "OK";

        /// <summary>
        /// Request was not processed because of any error (communication, parameter etc)
        /// No retransmission needed. Better cancel transaction at the cash register.
        /// </summary>
        public const string ResponseBadCode = "BAD";

        /// <summary>
        /// The response no code
        /// </summary>
        public const string ResponseNoCode = "NO";

        /// <summary>
        /// Structure interactive prompt {RegisterNumber}{ThreadInfoSummary}
        /// </summary>
        public const string InteractivePrompt = "DALDEVEX {0}{1}>";

        /// <summary>
        /// Greeting for interactive mode {0} = ServerSwVer, {1} given name or subnumber
        /// </summary>
        public const string VerboseGreeting = "Register No {1}, Version {0}, Protocolversion {2}. Press Enter to switch to interactive mode, type CLOSE to end session";

        /// <summary>
        /// Greeting in DALDEVEX Format
        /// </summary>
        public const string ResponseGreetingCode = "DALDEVEX READY";

        /// <summary>
        /// close a session
        /// </summary>
        public const string CommandClose = "CLOSE";

        /// <summary>
        /// The command exit
        /// </summary>
        public const string CommandExit = "EXIT";

        /// <summary>
        /// The command log off
        /// </summary>
        public const string CommandLogOff = "LOGOFF";

        /// <summary>
        /// The command log out
        /// </summary>
        public const string CommandLogOut = "LOGOUT";

        /// <summary>
        /// The command bye
        /// </summary>
        public const string CommandBye = "BYE";

        /// <summary>
        /// diag
        /// </summary>
        public const string CommandDiagnostics = "DIAG";

        /// <summary>
        /// The register command for admin parameter
        /// </summary>
        public const string ParameterRegisterCommand = "CMD";

        /// <summary>
        /// The command key
        /// </summary>
        public const string CommandActivate = "ACTIVATE";

        /// <summary>
        /// use a registered provisioning ticket for subregister
        /// </summary>
        public const string CommandSubActivate = "SUBACTIVATE";

        /// <summary>
        /// "GET"
        /// </summary>
        public const string CommandGet = "GET";

        /// <summary>
        /// "GETKEY"
        /// </summary>
        public const string CommandGetKey = "GETKEY";

        /// <summary>
        /// The command get software
        /// </summary>
        public const string CommandGetSoftware = "GETSOFTWARE";

        /// <summary>
        /// the parameter ran
        /// </summary>
        public const string ParameterRanEquals = "RAN=";

        /// <summary>
        /// The possible responses to commands to the cloud
        /// </summary>
        public const string ParameterCloudCommandResponse = "CR";

        /// <summary>
        /// The parameter protocol version
        /// </summary>
        public const string ParameterProtocolVersion = "V";

        /// <summary>
        /// The parameter daldevex mode
        /// </summary>
        public const string ParameterDaldevexMode = "MODE";

        /// <summary>
        /// The parameter operating mode
        /// </summary>
        public const string ParameterOperatingMode = "OPMODE";

        /// <summary>
        /// The parameter server version
        /// </summary>
        public const string ParameterServerVersion = "SV";

        /// <summary>
        /// The parameter server port
        /// </summary>
        public const string ParameterServerPort = "PORT";

        /// <summary>
        /// The config readonly
        /// </summary>
        public const string ConfigReadOnly = "CONFIG_RO";

        /// <summary>
        /// The parse generic
        /// </summary>
        public const string ParseGeneric = "PARSE_GENERIC";

        /// <summary>
        /// The error internal
        /// </summary>
        public const string ErrorInternal = "ERROR_INTERNAL";

        /// <summary>
        /// The error datalength
        /// </summary>
        public const string ErrorDatalength = "ERROR_DATALENGTH";

        /// <summary>
        /// The error activation
        /// </summary>
        public const string ErrorActivation = "ERROR_ACTIVATION";

        /// <summary>
        /// The error unknown variable name
        /// </summary>
        public const string ErrorUnknownVariableName = "ERROR_UNKNOWNVARNAME";

        /// <summary>
        /// The parse bool
        /// </summary>
        public const string ParseBool = "PARSE_ERRBOOL";

        /// <summary>
        /// The parse int
        /// </summary>
        public const string ParseInt = "PARSE_ERRINT";

        /// <summary>
        /// The parse decimal
        /// </summary>
        public const string ParseDecimal = "PARSE_ERRDEC";

        /// <summary>
        /// The command no command
        /// </summary>
        public const string CommandNoCommand = "NOCMD";

        /// <summary>
        /// The parameter error code
        /// </summary>
        public const string ParameterErrorCode = "EC";

        /// <summary>
        /// The parameter register number
        /// </summary>
        public const string ParameterRegisterNumber = "RN";

        /// <summary>
        /// The parameter instance
        /// </summary>
        public const string ParameterInstance = "GUID";

        /// <summary>
        /// The command state
        /// </summary>
        public const string CommandState = "STATE";

        /// <summary>
        /// The command heartbeat
        /// </summary>
        public const string CommandHeartbeat = "HEARTBEAT";

        /// <summary>
        /// The diagnostic sub commands.
        /// </summary>
        public static readonly string[] DiagSubCommands = new[]
                                                              {
                                                                  DiagConnections,
                                                                  DiagOverview,
                                                                  DiagProcess,
                                                                  DiagCore,
                                                                  DiagCloud,
                                                                  DiagPartner
                                                              };

        /// <summary>
        /// The configuration sub commands.
        /// </summary>
        public static readonly string[] ConfigSubCommands = new[]
                                                                {
                                                                    ConfigLoad,
                                                                    ConfigPersist,
                                                                    ConfigSet,
                                                                    ConfigShow
                                                                };

        /// <summary>
        /// The get sub commands.
        /// </summary>
        public static readonly string[] GetSubCommands = new[]
                                                             {
                                                                 GetConfig,
                                                                 GetSubConfig
                                                             };

        /// <summary>
        /// The error install no partner
        /// </summary>
        public const string ErrorNoPartner = "INSTALL_NOPARTNER";

        /// <summary>
        /// The error install no partner response
        /// </summary>
        public const string ErrorNoPartnerResponse = "INSTALL_NOPARTNERRESPONSE";

        /// <summary>
        /// The error install bad partner response
        /// </summary>
        public const string ErrorBadPartnerResponse = "INSTALL_BADPARTNERRESPONSE";

        /// <summary>
        /// The slave offline
        /// </summary>
        public const string SlaveOfflineWarning = "SLAVEOFFLINE";

        /// <summary>
        /// The command perm
        /// </summary>
        public const string CommandPerm = "PERM";

        /// <summary>
        /// The error install activation error
        /// </summary>
        public const string ErrorActivationError = "INSTALL_ACTIVATIONERROR";

        /// <summary>
        /// The parameter queue length
        /// </summary>
        public const string ParameterQueueLength = "QL";

        /// <summary>
        /// The command fix fn
        /// </summary>
        public const string CommandFixFn = "FIXFN";

        /// <summary>
        /// The command verify
        /// </summary>
        public const string CommandVerify = "VERIFY";

        /// <summary>
        /// The parameter order for output the Server includes the optional parameters
        /// </summary>
        public static readonly string[] ParameterFormatOrder = new[]
                                                                   {
                                                                       "^RT",
                                                                       ParameterRegisterCommand,
                                                                       "CI",
                                                                       "TN",
                                                                       ResponseFiscalNumber,
                                                                       ParameterTotal,
                                                                       "^GT",
                                                                       "TFN",
                                                                       "RT"
                                                                   };
    }
}
