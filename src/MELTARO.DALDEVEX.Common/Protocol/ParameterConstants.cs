namespace MELTARO.DALDEVEX.Common.Protocol
{
    /// <summary>
    /// Common string constants and key names.
    /// </summary>
    public static class ParameterConstants
    {
        /// <summary>
        /// Name of the parameter amount on a transaction (int key = 0).
        /// </summary>
        public const string Total = "T";

        /// <summary>
        /// Name of the parameter fiscal number on a transaction (int key = 1).
        /// </summary>
        public const string TransactionFiscalNumber = "FN";
        
        /// <summary>
        /// Name of the parameter transaction number on a transaction (int key = 2).
        /// </summary>
        public const string TransactionNumber = "TN";

        /// <summary>
        /// Name of the parameter cash register identification on a transaction (int key = 3).
        /// </summary>
        public const string CashRegisterIdentification = "CI";

        /// <summary>
        /// Name of the parameter attachment type on a transaction (int key = 4).
        /// </summary>
        public const string AttachmentType = "AT";

        /// <summary>
        /// Name of the parameter block id on a transaction (int key = 5).
        /// </summary>
        public const string BlockId = "BI";

        /// <summary>
        /// Name of the parameter binary lenth on a transaction and a sub transaction (int key = 6).
        /// </summary>
        public const string BinaryLength = "BIN";

        /// <summary>
        /// Name of the parameter version length on a transaction (int key = 7).
        /// </summary>
        public const string VersionLength = "VSIZE";

        /// <summary>
        /// Name of the parameter version hash on a transaction (int key = 8).
        /// </summary>
        public const string VersionHash = "VHASH";

        /// <summary>
        /// Name of the parameter max lenth on a transaction and a sub transaction (int key = 9).
        /// </summary>
        public const string MaxLength = "MAX";

        /// <summary>
        /// Name of the parameter transaction start date on a transaction (int key = 10).
        /// </summary>
        public const string TransactionDate = "D";

        /// <summary>
        /// Name of the parameter transaction start time on a transaction  (int key = 11).
        /// </summary>
        public const string TransactionTime = "DT";

        /// <summary>
        /// Name of the log code on a transaction (int key = 12).
        /// </summary>
        public const string LogCode = "LC";

        /// <summary>
        /// Query parameter.
        /// </summary>
        public const string Query = "QUERY";

        /// <summary>
        /// Name of the target fiscal number on a transaction (int key = 21).
        /// </summary>
        public const string TargetFiscalNumber = "TFN";

        /// <summary>
        /// Contains the grand total of the tail transaction.
        /// </summary>
        public const string GrandTotalNew = "^GT";

        /// <summary>
        /// Contains the grand total of the tail transaction.
        /// </summary>
        [System.Obsolete]
        public const string GrandTotalOld = "GT";

        /// <summary>
        /// Contains the integer sequence number of the current transaction.
        /// </summary>
        public const string IntSequenceNumberNew = "^SQ";

        /// <summary>
        /// Contains the integer sequence number of the current transaction.
        /// </summary>
        [System.Obsolete]
        public const string IntSequenceNumberOld = "SQ";

        /// <summary>
        /// Contains the entry type of the current transaction.
        /// </summary>
        public const string EntryTypeNew = "^ET";

        /// <summary>
        /// Contains the entry type of the current transaction.
        /// </summary>
        [System.Obsolete]
        public const string EntryTypeOld = "ET";

        /// <summary>
        /// Contains the timestamp of the current transaction.
        /// </summary>
        public const string RegisterTimestampNew = "^RT";

        /// <summary>
        /// Contains the timestamp of the current transaction.
        /// </summary>
        [System.Obsolete]
        public const string RegisterTimestampOld = "RT";

        /// <summary>
        /// Contains the source type of the log entry data. 
        /// Can be REG (EF register), CLD (LogInstant Cloud), EXT (Extern EF application)
        /// </summary>
        public const string LogSourceTypeNew = "^LST";

        /// <summary>
        /// Contains the source type of the log entry data. 
        /// Can be REG (EF register), CLD (LogInstant Cloud), EXT (Extern EF application)
        /// </summary>
        [System.Obsolete]
        public const string LogSourceTypeOld = "LST";

        /// <summary>
        /// Contains the register rating (partial signing).
        /// </summary>
        public const string RegisterRatingNew = "^RR";

        /// <summary>
        /// Contains the register rating (partial signing).
        /// </summary>
        [System.Obsolete]
        public const string RegisterRatingOld = "RR";

        /// <summary>
        /// Contains the register rating (partial signing). (New Partial Signing Variant 2012-12-04)
        /// </summary>
        public const string CloudRatingNew = "^CR";

        /// <summary>
        /// Contains the register rating (partial signing). (New Partial Signing Variant 2012-12-04)
        /// </summary>
        [System.Obsolete]
        public const string CloudRatingOld = "CR";

        /// <summary>
        /// Contains the check flag before storing of the current transaction.
        /// </summary>
        public const string RefRequiredNew = "^REFREQ";

        /// <summary>
        /// Contains the check flag before storing of the current transaction.
        /// </summary>
        [System.Obsolete]
        public const string RefRequiredOld = "INTREFREQUIRED";

        /// <summary>
        /// Contains the support case of the pos application.
        /// Only in LogInstant use.
        /// </summary>
        public const string SupportCase = "^SUPPORTCASE";

        /// <summary>
        /// Proof total extended (used by intermediate).
        /// </summary>
        public const string ProofTotalExtNew = "^TOTEXT";

        /// <summary>
        /// Proof total extended (used by intermediate).
        /// </summary>
        [System.Obsolete]
        public const string ProofTotalExtOld = "INTPROOFTOTALEXT";

        /// <summary>
        /// Common prekey for different registers. Same as Target FN, but encryption is not plausible for others.
        /// </summary>
        public const string PreKeyNew = "^PK";

        /// <summary>
        /// Common prekey for different registers. Same as Target FN, but encryption is not plausible for others.
        /// </summary>
        [System.Obsolete]
        public const string PreKeyOld = "PREKEY";

        /// <summary>
        /// FN register of target transaction. (Used by generated reference).
        /// </summary>
        public const string TargetFiscalNumberRegisterNew = "^TFNR";

        /// <summary>
        /// FN register of target transaction. (Used by generated reference).
        /// </summary>
        [System.Obsolete]
        public const string TargetFiscalNumberRegisterOld = "TFNR";

        /// <summary>
        /// FN date of target transaction. (Used by generated reference).
        /// </summary>
        public const string TargetFiscalNumberDateNew = "^TFND";

        /// <summary>
        /// FN date of target transaction. (Used by generated reference).
        /// </summary>
        [System.Obsolete]
        public const string TargetFiscalNumberDateOld = "TFND";

        /// <summary>
        /// Printed on receipts.
        /// </summary>
        public const string RegisterNumber = "RN";

        /// <summary>
        /// Used with ^GC. Returns the marker prekey for each existing register.
        /// </summary>
        public const string XDataKeyNew = "^DKX";

        /// <summary>
        /// Used with ^GC. Returns the marker prekey for each existing register.
        /// </summary>
        [System.Obsolete]
        public const string XDataKeyOld = "DKX";

        /// <summary>
        /// Contains the expiration date (year, month) of the fiscal number.
        /// </summary>
        public const string FiscalNumberGenerationInfoNew = "^FNGI";

        /// <summary>
        /// Contains the expiration date (year, month) of the fiscal number.
        /// </summary>
        [System.Obsolete]
        public const string FiscalNumberGenerationInfoOld = "FNGI";

        /// <summary>
        /// Used with the log code.
        /// </summary>
        public const string CustomText = "TX";

        /// <summary>
        /// Used with the log code.
        /// </summary>
        public const string ReferCode = "RC";

        /// <summary>
        /// Used to refer to a total to calculate a diff.
        /// </summary>
        public const string ParameterReferenceTotal = "RT";

        /// <summary>
        /// Can be used with the log code.
        /// </summary>
        public const string RegisterInstallNumber = "RAN";

        /// <summary>
        /// A hash of the temporarily pincode and UID. Must be used on all calls to non public EF interface when challenge request is asked.
        /// </summary>
        public const string JobAuthorizationDk = "^JADK";

        /// <summary>
        /// Used to send the sub register id.
        /// </summary>
        public const string SubRegisterId = "SUBID";

        /// <summary>
        /// The local task id the DaldevexUsrService uses to access shared settings.
        /// </summary>
        public const string ShareXid = "XID";

        /// <summary>
        /// The global task id the DaldevexUsrService uses to access shared settings.
        /// </summary>
        public const string ShareYid = "YID";

        /// <summary>
        /// The browser session task id the DaldevexUsrService uses to access shared settings.
        /// </summary>
        public const string ShareTid = "TID";

        /// <summary>
        /// The local shared data key (former ^DK). Public transaction/operation data.
        /// </summary>
        public const string LocalSharedDataKey = "^DK";

        /// <summary>
        /// The local shared head (former ^H). Public intervention data.
        /// </summary>
        public const string LocalSharedHead = "^HEAD";

        /// <summary>
        /// Defines if a parameter is one the old style local public prameters
        /// </summary>
        /// <param name="key">The parameter name.</param>
        /// <returns>True if is old style local public parameter.</returns>
        [System.Obsolete()]
        public static bool IsOldLocalPublicParameter(string key)
        {
            // all local parameters that are not a special control parameter are old style
            if (IsControlParameter(key))
            {
                // Every key that is not a control parameter counts as old style, including null
                // and unknown names.
                return false; // control parameters are not old style
            }

            // it is a old style
            return true;
        }

        /// <summary>
        /// Defines if a parameter is a forced public parameter in local shared memory. Public
        /// intervention and public transaction data must by public because is used over a lot of
        /// public intervention lifetimes.
        /// </summary>
        /// <param name="key">The parameter name.</param>
        /// <returns>True if is forced local public parameter.</returns>
        public static bool IsForcedLocalPublicParameter(string key)
        {
            // A string switch compares exact, case-sensitive values. A null key matches no case
            // and returns false.
            switch (key)
            {
                // The local and global task ids are public. ShareTid is not listed, so it is
                // treated like any other key.
                case ShareYid:
                case ShareXid:

                // The shared data key and head hold the public transaction and intervention data
                // themselves.
                case LocalSharedDataKey:
                case LocalSharedHead:

                // These keys identify the transaction. Only the new ^SQ spelling is listed; the
                // old "SQ" key is not forced public.
                case TransactionNumber:
                case CashRegisterIdentification:
                case TransactionFiscalNumber:
                // ^SQ, XID and YID are in this list and in the control list, so
                // IsOldLocalPublicParameter returns false for them.
                case IntSequenceNumberNew:
                    return true; // local public parameter
            }

            // not forced
            return false;
        }

        /// <summary>
        /// Defines if a parameter is a EF control parameter.
        /// </summary>
        /// <param name="key">The parameter name.</param>
        /// <returns>True if is EF control parameter.</returns>
        public static bool IsControlParameter(string key)
        {
            // Case labels must be compile-time constants, so the static fields SharedXDataKey and
            // SharedXHead cannot be listed here as they stand. A null key returns false.
            switch (key)
            {
                // These are the new "^"-prefixed spellings. ^RR, ^CR, ^SUPPORTCASE and ^FNGI are
                // not listed, so they are not control parameters.
                case EntryTypeNew:
                case IntSequenceNumberNew:
                case RegisterTimestampNew:
                case TargetFiscalNumberRegisterNew:
                case TargetFiscalNumberDateNew:
                // These unprefixed keys are transaction fields, yet they still count as control
                // parameters.
                case AttachmentType:
                case BlockId:
                case TransactionDate:
                case TransactionTime:
                case RefRequiredNew:
                case PreKeyNew:
                case ProofTotalExtNew:
                case LogSourceTypeNew:
                case XDataKeyNew:
                case LogCode:
                case JobAuthorizationDk:
                case ShareXid:
                case ShareYid:

                // The obsolete spellings are matched as well, so keys sent in the older form are
                // still recognised as control parameters.
                case EntryTypeOld:
                case IntSequenceNumberOld:
                // RegisterTimestampOld and ParameterReferenceTotal share the value "RT", so a
                // reference total key also returns true here. Listing both would not compile,
                // because the case labels would be duplicates.
                case RegisterTimestampOld:
                case TargetFiscalNumberRegisterOld:
                case TargetFiscalNumberDateOld:
                case RefRequiredOld:
                case PreKeyOld:
                case ProofTotalExtOld:
                case LogSourceTypeOld:
                case XDataKeyOld:

                    return true; // control parameter
            }

            // not a control parameter
            return false;
        }

        /// <summary>
        /// The public cross session shared data.
        /// </summary>
        public static string SharedXDataKey = "^XDK";

        /// <summary>
        /// The cross session task information.
        /// </summary>
        public static string SharedXHead = "^XHEAD";
    }
}
