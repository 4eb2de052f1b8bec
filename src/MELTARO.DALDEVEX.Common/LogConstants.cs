namespace MELTARO.DALDEVEX.Common
{
    /// <summary>
    /// Log code constants.
    /// </summary>
    public static class LogConstants
    {
        /// <summary>
        /// EF register.
        /// </summary>
        public const string LogSourceTypeRegister = "REG";

        /// <summary>
        /// Extern EF application.
        /// </summary>
        public const string LogSourceTypeExternal = "EXT";

        /// <summary>
        /// LogInstant Cloud.
        /// </summary>
        public const string LogSourceTypeCloud = "CLD";

        #region Cloud

        /// <summary>
        /// Log code for attachment dup.
        /// </summary>
        public const string LogCodeCloudTypeAttDup = "ATT_DUP";

        /// <summary>
        /// Log code for same log time for different FNs.
        /// </summary>
        public const string LogCodeCloudTypeDATDup = "DAT_DUP";

        /// <summary>
        /// Log code for any exception during log.
        /// </summary>
        public const string LogCodeCloudTypeException = "EXCEPTION";

        /// <summary>
        /// Log code for FN duplicate.
        /// </summary>
        public const string LogCodeCloudTypeFNDup = "FN_DUP";

        /// <summary>
        /// Log code long offline.
        /// </summary>
        public const string LogCodeCloudTypeLongOffline = "LONG_OFFLINE";

        /// <summary>
        /// Log code offline register.
        /// </summary>
        public const string LogCodeCloudTypeOffline = "OFFLINE";

        /// <summary>
        /// Log code suspicious activity.
        /// </summary>
        public const string LogCodeCloudTypeSuspicious = "SUSPICIOUS";

        /// <summary>
        /// Log code wrong sequence number.
        /// </summary>
        public const string LogCodeCloudTypeWrongSequencNumber = "WRONG_SQ";

        /// <summary>
        /// Log code wrong sub number.
        /// </summary>
        public const string LogCodeCloudTypeWrongSubNumber = "WRONG_SUBNUM";

        #endregion Cloud

        /// <summary>
        /// LogInstant *register only*. The AFR on given logsource was not used at least twice within 14 days.
        /// </summary>
        public const string RegisterDuplicateWarning = "REGISTER_DUP";

        /// <summary>
        /// LogInstant *event only* Unexpected response ID from LogInstant Cloud detected (not 10)
        /// </summary>
        public const string ErrorUnexpectedResponse = "ERROR_INTERNAL_REG";

        /// <summary>
        /// Error if the entered FN is invalid.
        /// </summary>
        public const string ErrorFninvalid = "ERROR_FNINVALID";

        /// <summary>
        /// Environment change (system time again active).
        /// </summary>
        public const string EnviromentChangeOfflineTimeWarning = "ENVCHANGE_POWEROFF";

        /// <summary>
        /// Environment change (HDD serial number).
        /// </summary>
        public const string EnviromentChangeHardDisk = "ENVCHANGE_HARDDISK";

        /// <summary>
        /// Environment change (CPU ID).
        /// </summary>
        public const string EnviromentChangeCpu = "ENVCHANGE_CPU";

        /// <summary>
        /// Environment change (OS ID).
        /// </summary>
        public const string EnviromentChangeOs = "ENVCHANGE_OS";

        /// <summary>
        /// Environment change (suspicious system time change).
        /// </summary>
        public const string EnviromentChangeSystemTime = "ENVCHANGE_SYSTIME";

        /// <summary>
        /// Environment change (device restart).
        /// </summary>
        public const string EnviromentChangeRestart = "ENVCHANGE_RESTART";

        /// <summary>
        /// Cloud connection failure event.
        /// </summary>
        public const string CloudConnectionFailed = "CLOUD_CONN_FAILED";

        /// <summary>
        /// Cloud connection failure restored event.
        /// </summary>
        public const string CloudConnectionRestored = "CLOUD_CONN_RESTORED";

        /// <summary>
        /// Offline warning Start
        /// </summary>
        public const string OfflineWarningActive = "CLOUD_CONN_OFFLINEWARNING";

        /// <summary>
        /// Offline warning end
        /// </summary>
        public const string OfflineWarningInactive = "CLOUD_CONN_OFFLINEWARNINGOFF";

        /// <summary>
        /// Level limit warning start
        /// </summary>
        public const string LevelWarningActive = "REGFULL_WARNING";

        /// <summary>
        /// EF Register was not initialized yet as it has no ID
        /// In preactivation mode only.
        /// </summary>
        public const string NotInitialized = "REG_ACTIVATE_MISS";

        /// <summary>
        /// The DALDEVEX is not ready to log (internal or remote error).
        /// </summary>
        public const string NotReady = "REG_NOTREADY";
        
        /// <summary>
        /// Level limit warning end
        /// </summary>
        public const string LevelWarningInactive = "REGFULL_WARNINGOFF";

        /// <summary>
        /// Shutdown warning start
        /// </summary>
        public const string ShutdownWarningActive = "SHUTDOWN_PENDING";

        /// <summary>
        /// Shutdown warning end
        /// </summary>
        public const string ShutdownWarningInactive = "SHUTDOWN_STOPPED";

        /// <summary>
        /// Updater warning start
        /// </summary>
        public const string UpdateWarningActive = "UPDATE_PENDING";

        /// <summary>
        /// Updater warning end
        /// </summary>
        public const string UpdateWarningInactive = "UPDATE_STOPPED";

        /// <summary>
        /// Updater: New installation is ready for restart
        /// </summary>
        public const string UpdateReadyToInstall = "UPDATE_READYTOINSTALL";

        /// <summary>
        /// Updater: All minimal services running but new installation is not ready for restart
        /// </summary>
        public const string UpdateNotReadyToInstall = "UPDATE_UNREADY";

        /// <summary>
        /// LogInstant register startup
        /// </summary>
        public const string Startup = "STARTUP";

        /// <summary>
        /// LogInstant register shutdown
        /// </summary>
        public const string Shutdown = "SHUTDOWN";

        /// <summary>
        /// LogInstant add or change time offset
        /// </summary>
        public const string TimeOffsetChanged = "CLOUD_OFFSET";

        /// <summary>
        /// Unexpected argument submitted on API call detected
        /// </summary>
        public const string ErrorUnknownArguments = "UNKNOWN_ARGUMENTS";

        /// <summary>
        /// The fiscal number is no longer valid because of the date.
        /// </summary>
        public const string ErrorFnNotAvailableBack = "NOFN_BACKDAYS";

        /// <summary>
        /// LogInstant *event only* Register is full. Shutdown mode is active.
        /// </summary>
        public const string ErrorFnNotAvailableFull = "NOFN_FULL";

        /// <summary>
        /// Missing arguments for API call detected
        /// </summary>
        public const string ErrorMissingArguments = "MISSING_ARGUMENTS";

        /// <summary>
        /// Argument with invalid scope submitted on API call detected
        /// </summary>
        public const string ErrorOutOfRangeArguments = "RANGE_ARGUMENTS";

        /// <summary>
        /// LogInstant Cloud sent updating information
        /// </summary>
        public const string CloudSentUpdateInfo = "UPDATE_CLOUDINITIATE";

        /// <summary>
        /// The updater tries to send the ah register state. This may only be done when the register is offline.
        /// </summary>
        public const string UpdaterRequestsOffline = "UPDATE_OFFLINEREQUEST";

        /// <summary>
        /// The DALDEVEX is full and no longer logs duplicates (suspicious).
        /// </summary>
        public const string ErrorRegisterFull = "REGFULL";

        /// <summary>
        /// An internal error occured. The DALDEVEX no longer logs suspicious dups.
        /// </summary>
        public const string ErrorFnDuplicate = "REG_FNDUPE";

        /// <summary>
        /// The DALDEVEX detected execution in production mode but detected developer data (suspicious-test).
        /// </summary>
        public const string ErrorRegisterForeign = "REGFOREIGN";

        /// <summary>
        /// A binary file version differs from the register database (only log, no register state change).
        /// </summary>
        public const string FileVersionDifferent = "REGFILE_VERSION";

        /// <summary>
        /// An invalid integer sequence number was presented.
        /// </summary>
        public const string ErrorSqInvalid = "SQ_INVALID";

        /// <summary>
        /// An integer sequence number (SQ) is not available in external SQ mode.
        /// </summary>
        public const string ErrorSqNotAvailable = "SQ_NOTAVAILABLE";

        /// <summary>
        /// A fatal error occured processing a transaction.
        /// </summary>
        public const string ErrorDataTooBig = "ERROR_TOOBIG";

        /// <summary>
        /// An invalid pre key was presented.
        /// </summary>
        public const string ErrorPkInvalid = "PK_INVALID";

        /// <summary>
        /// An invalid pre key was presented.
        /// </summary>
        public const string ErrorPkOffline = "PK_OFFLINE";
    }
}
