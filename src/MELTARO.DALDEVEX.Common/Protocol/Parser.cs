/*
 * Turns single lines of a text protocol into Command objects. ParseClientCommand reads client
 * requests, ParseResponse and ParseResponseBroadcast read server replies, and a few value parsers
 * are public so other code can reuse them. Every parser takes the line and a ref index and tries
 * to match at that index; on success it moves the index past what it used. On a miss most parsers
 * return null and leave the index where it was, so callers can try the next alternative.
 * Alternatives form ordered chains where the first non-null result wins, with a catch-all
 * name=value parser last. Error text reaches callers only from fiscal-number parsing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace MELTARO.DALDEVEX.Common.Protocol
{
    /// <summary>
    /// Holds no fields, so calls share no state. Apart from their arguments, the only outside
    /// inputs are the local clock and time zone, read when a time reference or file name needs the
    /// current date or a timestamp.
    /// </summary>
    public static class Parser
    {
        #region Methods

        /// <summary>
        /// Accepts two shapes: a bare CRLF, or an optional digit tag, spaces, one command, optional
        /// spaces and CRLF. Any other line returns null. error is filled only when a fiscal number
        /// inside a matched command failed its checks, and it is passed out even when the result is
        /// null.
        /// </summary>
        public static Command ParseClientCommand(string line, out string error)
        {
            error = null;
            // One index is threaded through every step, so each part starts exactly where the
            // previous one stopped.
            int nextIndex = 0;
            Command command;

            // A line that is only CRLF is the interactive request. It is tried first, at index 0,
            // before any keyword is looked for.
            command = ParseInteractiveCommand(line, ref nextIndex);

            if (command != null)
            {
                return command;
            }

            // The tag is an optional run of digits cut straight from the line, so "007" keeps its
            // zeros. When a tag is present at least one space must follow it; otherwise the whole
            // line is refused.
            string token = ParseToken(line, ref nextIndex);

            if (token != null)
            {
                if (!ParseLSP(line,ref nextIndex))
                {
                    return null;
                }
            }

            // The command chain may set error even when it returns null, for example for a
            // malformed fiscal number after a keyword that did match.
            command = ParseCommandAny(line, ref nextIndex, out error);

            if (command != null)
            {
                // Spaces between the last argument and the line end are allowed. Parsers that stop
                // at the first piece they cannot use, such as heartbeat, fetch and fix-fn, leave
                // such spaces here to be consumed.
                ParseLSP(line, ref nextIndex);

                // The command must be followed directly by CRLF. Leftover text, such as an unknown
                // word after a known keyword, therefore makes the whole line fail.
                if (!ParseCRLF(line, ref nextIndex))
                {
                    return null;
                }
            }

            if (command != null)
            {
                // A line without a tag leaves Token null. The interactive command returned earlier
                // never gets a token, because it only matches at index 0.
                command.Token = token;
            }

            return command;
        }

        /// <summary>
        /// Returns just the leading digit tag, by the same rule as ParseClientCommand: "12 abc"
        /// gives "12". "12" not followed by a space gives null, the same result as a line with no
        /// tag at all.
        /// </summary>
        public static string ParseClientCommandToken(string line)
        {
            int nextIndex = 0;
            string token = ParseToken(line, ref nextIndex);

            if (token != null)
            {
                if(!ParseLSP(line, ref nextIndex))
                {
                    return null;
                }
            }

            return token;
        }

        /// <summary>
        /// Reads digits through ParseNumber on a copy of the index and returns the raw substring of
        /// length index - nextIndex rather than the number, so leading zeros survive. The caller's
        /// index moves only on success.
        /// </summary>
        private static string ParseToken(string line, ref int nextIndex)
        {
            int index = nextIndex;

            if (ParseNumber(line, ref index)==null)
            {
                return null;
            }
            else
            {
                string token = line.Substring(nextIndex, index - nextIndex);
                nextIndex = index;
                return token;
            }
        }

        /// <summary>
        /// Matches only when the index sits on the CRLF sequence. ParseClientCommand calls it at
        /// index 0, so only a line that is empty apart from its terminator gives
        /// ClientConstants.INTERACTIVE.
        /// </summary>
        private static Command ParseInteractiveCommand(string line, ref int nextIndex)
        {
            if (!ParseCRLF(line, ref nextIndex))
            {
                return null;
            }

            return new Command() { Code = ClientConstants.INTERACTIVE };
        }

        /// <summary>
        /// Tries each command parser in a fixed order against the same index and returns the first
        /// hit. Keywords are compared as case-insensitive prefixes, so a parser whose keyword also
        /// begins a longer keyword must refuse the longer one by what follows it; keep this in mind
        /// when reordering or adding keywords. Several parsers, among them diag, help, config,
        /// close and stat, move the shared index as soon as their keyword matches and then always
        /// return a command.
        /// </summary>
        private static Command ParseCommandAny(string line, ref int nextIndex, out string error)
        {
            Command command;
            error = null;
            // tmpError is copied into error only when it is non-null, so a later parser that
            // reports nothing does not wipe an earlier message.
            string tmpError = null;

            command = ParseCommandDiag(line, ref nextIndex);
            if (command != null)
            {
                return command;
            }
            command = ParseCommandHelp(line, ref nextIndex);
            if (command != null)
            {
                return command;
            }
            command = ParseCommandConfig(line, ref nextIndex);
            if (command != null)
            {
                return command;
            }
            command = ParseCommandClose(line, ref nextIndex);
            if (command != null)
            {
                return command;
            }
            command = ParseCommandRegister(line, ref nextIndex);
            if (command != null)
            {
                return command;
            }
            command = ParseCommandStat(line, ref nextIndex);
            if (command != null)
            {
                return command;
            }
            command = ParseCommandList(line, ref nextIndex);
            if (command != null)
            {
                return command;
            }
            // Only this parser and the attach and fetch parsers have an error output. Fetch always
            // leaves it null, so in practice the text comes from fiscal-number checks in ref and
            // attach.
            command = ParseCommandRefFiscal(line, ref nextIndex, out tmpError);
            if (tmpError != null)
            {
                error = tmpError;
            }
            if (command != null)
            {
                return command;
            }
            command = ParseCommandAttach(line, ref nextIndex, out tmpError);
            if (tmpError != null)
            {
                error = tmpError;
            }
            if (command != null)
            {
                return command;
            }
            command = ParseCommandFetch(line, ref nextIndex, out tmpError);
            if (tmpError != null)
            {
                error = tmpError;
            }
            if (command != null)
            {
                return command;
            }
            command = ParseCommandLog(line, ref nextIndex);
            if (command != null)
            {
                return command;
            }
            command = ParseCommandState(line, ref nextIndex);
            if (command != null)
            {
                return command;
            }
            command = ParseCommandHeartbeat(line, ref nextIndex);
            if (command != null)
            {
                return command;
            }
            command = ParseCommandActivate(line, ref nextIndex);
            if (command != null)
            {
                return command;
            }
            command = ParseCommandSubActivate(line, ref nextIndex);
            if (command != null)
            {
                return command;
            }
            command = ParseCommandGet(line, ref nextIndex);
            if (command != null)
            {
                return command;
            }
            command = ParseCommandGetSoftware(line, ref nextIndex);
            if (command != null)
            {
                return command;
            }
            command = ParseCommandGetKey(line, ref nextIndex);
            if (command != null)
            {
                return command;
            }
            command = ParseCommandFixFn(line, ref nextIndex);
            if (command != null)
            {
                return command;
            }
            command = ParseCommandVerify(line, ref nextIndex);
            if (command != null)
            {
                return command;
            }

            // No parser matched. error may still hold a message from a keyword that matched but
            // whose arguments did not.
            return null;
        }



        /// <summary>
        /// Expects the CMD_ACTIVATE keyword, at least one space, an optional
        /// ServerConstants.ParameterRanEquals prefix and a value read by ParseRan. The value is
        /// stored through the single-argument CommandParameter constructor. Everything is read on a
        /// copy of the index, so a failure leaves nextIndex unchanged.
        /// </summary>
        private static Command ParseCommandActivate(string line, ref int nextIndex)
        {
            int index = nextIndex;

            if (!ParseString(ClientConstants.CMD_ACTIVATE, line, ref index))
            {
                return null;
            }

            // Spaces are required here, so the keyword followed directly by CRLF is refused.
            if (!ParseLSP(line, ref index))
            {
                return null;
            }

            // optional RAN= string

            ParseString(ServerConstants.ParameterRanEquals, line, ref index);

            // With or without the optional prefix, the value starts here. ParseRan needs 11
            // register-number characters accepted by FiscalNumber.IsValidRegisterNumber, a hyphen
            // and six digits: 18 characters in all.
            string ran = ParseRan(line, ref index);

            if (ran == null)
            {
                return null;
            }

            nextIndex = index;

            Command command = new Command() { Code = ClientConstants.CMD_ACTIVATE };
            command.SetParameter(new CommandParameter(ran));

            return command;
        }

        /// <summary>
        /// The register-number parameter is optional, but once any space follows the keyword it
        /// becomes required. The bare keyword is accepted; the keyword followed only by trailing
        /// spaces returns null.
        /// </summary>
        private static Command ParseCommandSubActivate(string line, ref int nextIndex)
        {
            int index = nextIndex;

            if (!ParseString(ClientConstants.CMD_SUBACTIVATE, line, ref index))
            {
                return null;
            }

            Command command = new Command() { Code = ClientConstants.CMD_SUBACTIVATE };

            if (ParseLSP(line, ref index))
            {
                // Expects the ProtocolConstants.PARAM_RN name, one or more '=' and 11 coded
                // digits.
                CommandParameter param = ParseRegisterNumberParameter(line, ref index);

                if (param == null)
                {
                    return null;
                }

                command.SetParameter(param);
            }

            nextIndex = index;

            return command;
        }

        /// <summary>
        /// Needs the keyword, spaces and one entry of ServerConstants.GetSubCommands. The entry
        /// becomes Subcode in the list's own spelling, not as typed, so the letter case of the
        /// input is not kept.
        /// </summary>
        private static Command ParseCommandGet(string line, ref int nextIndex)
        {
            int index = nextIndex;

            if (!ParseString(ClientConstants.CMD_GET, line, ref index))
            {
                return null;
            }
            if (!ParseLSP(line, ref index))
            {
                return null;
            }

            // Entries are compared in list order as prefixes. If an entry begins a longer entry
            // and comes before it, the shorter one always wins; the unread rest then fails the
            // caller's CRLF check.
            foreach (string s in ServerConstants.GetSubCommands)
            {
                if (ParseString(s, line, ref index))
                {
                    Command cmd = new Command() { Code = ClientConstants.CMD_GET, Subcode = s };
                    nextIndex = index;
                    return cmd;
                }
            }

            return null;
        }

        /// <summary>
        /// Needs the keyword, at least one space and a data reference. ParseDataRef reads this as a
        /// PARAM_SQ sequence parameter.
        /// </summary>
        private static Command ParseCommandGetKey(string line, ref int nextIndex)
        {
            int index = nextIndex;

            if (!ParseString(ClientConstants.CMD_GETKEY, line, ref index))
            {
                return null;
            }

            Command command = new Command() { Code = ClientConstants.CMD_GETKEY };

            if (!ParseLSP(line, ref index))
            {
                return null;
            }

            CommandParameter param = ParseDataRef(line, ref index);

            if (param == null)
            {
                return null;
            }

            command.SetParameter(param);

            nextIndex = index;

            return command;
        }

        /// <summary>
        /// Collects zero or more date parameters, each preceded by spaces. lastIndex moves only
        /// after a parameter succeeds, so spaces that are not followed by a date are handed back to
        /// the caller instead of being swallowed. With no parameters the result is an empty list.
        /// </summary>
        private static Command ParseCommandFixFn(string line, ref int nextIndex)
        {
            int index = nextIndex;

            if (!ParseString(ClientConstants.CMD_FIXFN, line, ref index))
            {
                return null;
            }

            Command command = new Command() { Code = ClientConstants.CMD_FIXFN };

            List<CommandParameter> prms = new List<CommandParameter>();

            int lastIndex = index;

            // ParseLSP moves index past the spaces before the parameter is tried, which is why the
            // committed position comes from lastIndex and not from index.
            while (ParseLSP(line, ref index))
            {
                CommandParameter param = ParseFixFnParameter(line, ref index);

                if (param == null)
                {
                    break;
                }

                prms.Add(param);
                lastIndex = index;
            }

            command.SetParameter(prms);
            nextIndex = lastIndex;

            return command;
        }

        /// <summary>
        /// At least one space must follow the keyword; after it, one share parameter is optional.
        /// With none, the command still succeeds with an empty list and the index just after the
        /// spaces, so the line end must follow.
        /// </summary>
        private static Command ParseCommandVerify(string line, ref int nextIndex)
        {
            int index = nextIndex;

            if (!ParseString(ClientConstants.CMD_VERIFY, line, ref index))
            {
                return null;
            }

            Command command = new Command() { Code = ClientConstants.CMD_VERIFY };

            List<CommandParameter> prms = new List<CommandParameter>();

            if (!ParseLSP(line, ref index))
            {
                return null;
            }

            CommandParameter param = ParseVerifyParameter(line, ref index);

            if (param != null)
            {
                prms.Add(param);
            }

            command.SetParameter(prms);

            nextIndex = index;

            return command;
        }

        /// <summary>
        /// Keyword only. Any text after it stays for the caller's CRLF check.
        /// </summary>
        private static Command ParseCommandGetSoftware(string line, ref int nextIndex)
        {
            int index = nextIndex;

            if (!ParseString(ClientConstants.CMD_GETSOFTWARE, line, ref index))
            {
                return null;
            }

            Command command = new Command() { Code = ClientConstants.CMD_GETSOFTWARE };

            nextIndex = index;
            return command;
        }

        /// <summary>
        /// Like sub-activate: an optional PARAM_SQ sequence parameter that becomes mandatory once
        /// spaces follow the keyword.
        /// </summary>
        private static Command ParseCommandState(string line, ref int nextIndex)
        {
            int index = nextIndex;

            if (!ParseString(ClientConstants.CMD_STATE, line, ref index))
            {
                return null;
            }

            Command command = new Command() { Code = ClientConstants.CMD_STATE };

            if (ParseLSP(line, ref index))
            {
                CommandParameter param = ParseSequenceParameter(line, ref index);

                if (param == null)
                {
                    return null;
                }

                command.SetParameter(param);
            }

            nextIndex = index;
            return command;
        }

        /// <summary>
        /// Gathers date and name=value parameters separated by spaces until one does not parse.
        /// </summary>
        private static Command ParseCommandHeartbeat(string line, ref int nextIndex)
        {
            int index = nextIndex;

            if (!ParseString(ClientConstants.CMD_HEARTBEAT, line, ref index))
            {
                return null;
            }

            Command command = new Command() { Code = ClientConstants.CMD_HEARTBEAT };

            List<CommandParameter> param = new List<CommandParameter>();
            int localIndex;
            while (true)
            {
                // Each round starts from a copy of the committed index, so a failed round leaves
                // both its spaces and its text unread. The caller then allows the spaces and
                // demands CRLF, so unparseable text still rejects the line.
                localIndex = index;

                if (!ParseLSP(line, ref localIndex))
                {
                    break;
                }

                CommandParameter heartbeatParam = ParseHeartbeatParameter(line, ref localIndex);
                if (heartbeatParam == null)
                {
                    break;
                }

                param.Add(heartbeatParam);
                index = localIndex;
            }

            command.SetParameter(param);

            nextIndex = index;

            return command;
        }

        /// <summary>
        /// Every space run must be followed by a parameter, so trailing spaces make the command
        /// fail.
        /// </summary>
        private static Command ParseCommandLog(string line, ref int nextIndex)
        {
            int index = nextIndex;

            if (!ParseString(ClientConstants.CMD_LOG, line, ref index))
            {
                return null;
            }

            Command command = new Command() { Code = ClientConstants.CMD_LOG };

            List<CommandParameter> prms = new List<CommandParameter>();
            // The list always starts with ParameterConstants.LogSourceTypeNew set to
            // LogConstants.LogSourceTypeExternal, ahead of anything the client wrote.
            prms.Add(new CommandParameter(ParameterConstants.LogSourceTypeNew, LogConstants.LogSourceTypeExternal));

            bool isStar;
            while (ParseLSP(line, ref index))
            {
                // A '*' directly before a parameter marks it public. The flag is read before the
                // parameter, so '*' never ends up in a name; it is also an atom special.
                isStar = ParseStar(line, ref index);
                CommandParameter param = ParseLogParam(line, ref index);
                if (param != null)
                {
                    param.IsPublic = isStar;
                    prms.Add(param);
                    nextIndex = index;
                }
                else
                {
                    // An unrecognised parameter rejects the whole command instead of ending the
                    // list early as heartbeat does.
                    return null;
                }
            }

            command.SetParameter(prms);

            nextIndex = index;

            return command;
        }

        /// <summary>
        /// Same loop as log, without the preset source entry, using the attach parameter chain.
        /// error comes from the ParseAttachParam call that produced the current parameter or the
        /// failure.
        /// </summary>
        private static Command ParseCommandAttach(string line, ref int nextIndex, out string error)
        {
            error = null;
            int index = nextIndex;

            if (!ParseString(ClientConstants.CMD_ATT, line, ref index))
            {
                return null;
            }

            Command command = new Command() { Code = ClientConstants.CMD_ATT };

            List<CommandParameter> prms = new List<CommandParameter>();

            bool isStar;
            while (ParseLSP(line, ref index))
            {
                isStar = ParseStar(line, ref index);
                CommandParameter param = ParseAttachParam(line, ref index, out error);
                if (param != null)
                {
                    param.IsPublic = isStar;
                    prms.Add(param);
                    nextIndex = index;
                }
                else
                {
                    return null;
                }
            }

            command.SetParameter(prms);

            nextIndex = index;

            return command;
        }

        /// <summary>
        /// Needs spaces and a PARAM_SQ sequence parameter, which a ParameterConstants.MaxLength
        /// parameter may follow. error is never set here.
        /// </summary>
        private static Command ParseCommandFetch(string line, ref int nextIndex, out string error)
        {
            error = null;
            int index = nextIndex;

            if (!ParseString(ClientConstants.CMD_FETCH, line, ref index))
            {
                return null;
            }

            Command command = new Command() { Code = ClientConstants.CMD_FETCH };

            List<CommandParameter> prms = new List<CommandParameter>();

            if (!ParseLSP(line, ref index))
            {
                return null;
            }
            CommandParameter param = ParseSequenceParameter(line, ref index);
            if (param == null)
            {
                return null;
            }
            prms.Add(param);
            // The optional part is tried on a copy of the index and adopted only if it parses, so
            // trailing spaces or other text stay for the caller.
            int localIndex = index;
            if (ParseLSP(line, ref localIndex))
            {
                CommandParameter maxLenParam = ParseMaxLenParameter(line, ref localIndex);
                if (maxLenParam != null)
                {
                    index = localIndex;
                    prms.Add(maxLenParam);
                }
            }
            command.SetParameter(prms);

            nextIndex = index;

            return command;
        }

       

        /// <summary>
        /// Both ClientConstants.HELP and ServerConstants.CommandHelpCommand2 give the HELP code,
        /// and the whole raw line is passed to the Command constructor. Words after the keyword,
        /// whether atoms or quoted strings, are stepped over and not stored as parameters.
        /// </summary>
        private static Command ParseCommandHelp(string line, ref int nextIndex)
        {
            Command command = null;

            if (ParseString(ClientConstants.HELP, line, ref nextIndex))
            {
                command = new Command(line) { Code = ClientConstants.HELP };
            }
            else if (ParseString(ServerConstants.CommandHelpCommand2, line, ref nextIndex))
            {
                command = new Command(line) { Code = ClientConstants.HELP };
            }

            if (command != null)
            {
                while (ParseLSP(line, ref nextIndex))
                {
                    // The result of ParseAString is discarded; the call only moves the index over
                    // each argument.
                    ParseAString(line, ref nextIndex);
                }

                return command;
            }

            return null;
        }

        /// <summary>
        /// Reads zero or more list parameters, each after a run of spaces; nextIndex follows the
        /// last good one. Any space run not followed by a recognised list parameter returns null.
        /// </summary>
        private static Command ParseCommandList(string line, ref int nextIndex)
        {
            if (!ParseString(ClientConstants.LIST, line, ref nextIndex))
            {
                return null;
            }

            List<CommandParameter> prms = new List<CommandParameter>();

            Command command = new Command() { Code = ClientConstants.LIST };

            int localIndex = nextIndex;

            while (ParseLSP(line, ref localIndex))
            {
                CommandParameter param = ParseListParam(line, ref localIndex);
                if (param != null)
                {
                    prms.Add(param);
                    nextIndex = localIndex;
                }
                else
                {
                    return null;
                }
            }
            command.SetParameter(prms);

            return command;
        }

        /// <summary>
        /// ServerConstants.CommandRef serves as both keyword and Code. Parameters come from
        /// ParseReferParam, each optionally marked public with '*'. A malformed fiscal number ends
        /// the command with null and leaves its message in error.
        /// </summary>
        private static Command ParseCommandRefFiscal(string line, ref int nextIndex, out string error)
        {
            error = null;
            int index = nextIndex;

            if (!ParseString(ServerConstants.CommandRef, line, ref index))
            {
                return null;
            }

            Command command = new Command() { Code = ServerConstants.CommandRef };

            List<CommandParameter> prms = new List<CommandParameter>();

            bool isStar;
            while (ParseLSP(line, ref index))
            {
                isStar = ParseStar(line, ref index);
                CommandParameter param = ParseReferParam(line, ref index, out error);
                if (param != null)
                {
                    param.IsPublic = isStar;
                    prms.Add(param);
                    nextIndex = index;
                }
                else
                {
                    return null;
                }
            }

            command.SetParameter(prms);

            nextIndex = index;

            return command;
        }

        /// <summary>
        /// The cash register id is an atom: a run of characters none of which IsAtomSpecial
        /// rejects.
        /// </summary>
        private static string ParseCashRegisterId(string line, ref int nextIndex)
        {
            return ParseAtomString(line, ref nextIndex);
        }

        /// <summary>
        /// Copies characters while IsAtomChar holds and returns null, with the index unchanged,
        /// when none qualify. At "ab,c" it returns "ab" and stops on the comma. The bounds test
        /// also rejects a negative index.
        /// </summary>
        private static string ParseAtomString(string line, ref int nextIndex)
        {
            if (line == null)
            {
                return null;
            }

            StringBuilder sb = new StringBuilder();
            int index = nextIndex;

            while (index >= 0 && index < line.Length && IsAtomChar(line[index]))
            {
                sb.Append(line[index]);
                index++;
            }

            if (sb.Length > 0)
            {
                nextIndex = index;
                return sb.ToString();
            }

            return null;
        }

        /// <summary>
        /// After the CONFIG keyword, exactly one space may introduce a sub-command read by
        /// ParseConfigParam. Its Code becomes Subcode, and its parameters and Text are copied over.
        /// If no sub-command matches, the bare config command is returned with the index just after
        /// that space; a second space or an unknown word then fails the caller's CRLF check.
        /// </summary>
        private static Command ParseCommandConfig(string line, ref int nextIndex)
        {
            if (!ParseString(ClientConstants.CONFIG, line, ref nextIndex))
            {
                return null;
            }

            // The Command built from the raw line is the one returned; the parsed sub-command only
            // carries values across.
            Command command = new Command(line) { Code = ClientConstants.CONFIG };

            if (ParseSP(line, ref nextIndex))
            {
                Command param = ParseConfigParam(line, ref nextIndex);

                if (param != null)
                {
                    command.Subcode = param.Code;
                    command.SetParameter(param.Parameters);
                    command.Text = param.Text;
                }
            }
            return command;
        }

        /// <summary>
        /// Tries show, load, save and set in that order and returns the first that parses. Each
        /// works on its own copy of the index, so a partial match by one does not shift the start
        /// of the next.
        /// </summary>
        private static Command ParseConfigParam(string line, ref int nextIndex)
        {
            Command command = ParseConfigShow(line, ref nextIndex);
            if (command != null)
            {
                return command;
            }

            command = ParseConfigLoad(line, ref nextIndex);
            if (command != null)
            {
                return command;
            }

            command = ParseConfigSave(line, ref nextIndex);
            if (command != null)
            {
                return command;
            }

            command = ParseConfigSet(line, ref nextIndex);
            if (command != null)
            {
                return command;
            }

            return null;
        }

        /// <summary>
        /// Order: fiscal number, ParameterConstants.AttachmentType, binary length, date, the two
        /// share lists, then the catch-all. The catch-all accepts any atom=value, so it must stay
        /// last or it would take names meant for the specific parsers. A known name whose value
        /// fails its own check can still end up there as a plain pair.
        /// </summary>
        private static CommandParameter ParseAttachParam(string line, ref int nextIndex, out string error)
        {
            CommandParameter param = ParseFiscalParameter(line, ref nextIndex, out error);
            if (param != null)
            {
                return param;
            }

            param = ParseAttachTypeParameter(line, ref nextIndex);
            if (param != null)
            {
                return param;
            }

            param = ParseBinaryLengthParameter(line, ref nextIndex);
            if (param != null)
            {
                return param;
            }

            param = ParseDtParameter(line, ref nextIndex);
            if (param != null)
            {
                return param;
            }

            param = ParseDirectShareParameter(line, ref nextIndex);
            if (param != null)
            {
                return param;
            }

            param = ParseEncShareParameter(line, ref nextIndex);
            if (param != null)
            {
                return param;
            }

            param = ParseCustomParameter(line, ref nextIndex);
            return param;
        }

        /// <summary>
        /// Order: ClientConstants.PARAM_LC code, date, binary length, share lists, then the
        /// catch-all, which must remain last because it matches any atom name.
        /// </summary>
        private static CommandParameter ParseLogParam(string line, ref int nextIndex)
        {
            CommandParameter param = ParseLogCodeParameter(line, ref nextIndex);
            if (param != null)
            {
                return param;
            }

            param = ParseDtParameter(line, ref nextIndex);
            if (param != null)
            {
                return param;
            }

            param = ParseBinaryLengthParameter(line, ref nextIndex);
            if (param != null)
            {
                return param;
            }

            param = ParseDirectShareParameter(line, ref nextIndex);
            if (param != null)
            {
                return param;
            }

            param = ParseEncShareParameter(line, ref nextIndex);
            if (param != null)
            {
                return param;
            }

            param = ParseCustomParameter(line, ref nextIndex);
            return param;
        }

        /// <summary>
        /// Order: row limit, target file, format, register id, time range, sequence range, type and
        /// summary. There is no catch-all here, so an unknown name makes ParseCommandList fail.
        /// </summary>
        private static CommandParameter ParseListParam(string line, ref int nextIndex)
        {
            CommandParameter param = ParseMaxRowsParameter(line, ref nextIndex);
            if (param != null)
            {
                return param;
            }

            param = ParseListTargetParameter(line, ref nextIndex);
            if (param != null)
            {
                return param;
            }

            param = ParseFormatParameter(line, ref nextIndex);
            if (param != null)
            {
                return param;
            }

            param = ParseTerminalParameter(line, ref nextIndex);
            if (param != null)
            {
                return param;
            }

            param = ParseTimeRangeParameter(line, ref nextIndex);
            if (param != null)
            {
                return param;
            }

            param = ParseSqRangeParameter(line, ref nextIndex);
            if (param != null)
            {
                return param;
            }

            param = ParseTypeParameter(line, ref nextIndex);
            if (param != null)
            {
                return param;
            }

            param = ParseSummaryParameter(line, ref nextIndex);
            if (param != null)
            {
                return param;
            }

            return null;
        }

        /// <summary>
        /// The value must be one of the references known to ParseDataCmdRef and is stored in that
        /// reference's canonical text.
        /// </summary>
        private static CommandParameter ParseTypeParameter(string line, ref int nextIndex)
        {
            int localIndex = nextIndex;

            if (!ParseString(ClientConstants.PARAM_TYPE, line, ref localIndex))
            {
                return null;
            }
            if (!ParseEquals(line, ref localIndex))
            {
                return null;
            }
            string type = ParseDataCmdRef(line, ref localIndex);
            if (type == null)
            {
                return null;
            }

            nextIndex = localIndex;

            return new CommandParameter(ClientConstants.PARAM_TYPE, type);
        }

        /// <summary>
        /// Only a date parameter is valid for fix-fn.
        /// </summary>
        private static CommandParameter ParseFixFnParameter(string line, ref int nextIndex)
        {
            CommandParameter param = ParseDtParameter(line, ref nextIndex);
            if (param != null)
            {
                return param;
            }

            return null;
        }


        /// <summary>
        /// Tries the ParameterConstants.ShareXid list first, then the ShareYid list; returns null
        /// when neither name is present.
        /// </summary>
        private static CommandParameter ParseVerifyParameter(string line, ref int nextIndex)
        {
            CommandParameter param = ParseDirectShareParameter(line, ref nextIndex);
            if (param != null)
            {
                return param;
            }

            param = ParseEncShareParameter(line, ref nextIndex);
            if (param != null)
            {
                return param;
            }

            return null;
        }

        /// <summary>
        /// A date parameter is tried first; otherwise any atom name with a value is accepted, so
        /// heartbeat can carry arbitrary fields.
        /// </summary>
        private static CommandParameter ParseHeartbeatParameter(string line, ref int nextIndex)
        {
            CommandParameter param = ParseDtParameter(line, ref nextIndex);
            if (param != null)
            {
                return param;
            }

            return ParseCustomParameter(line, ref nextIndex);
        }

        /// <summary>
        /// Tries ClientConstants.DATA_TRA, ServerConstants.ParameterTypeRefFn,
        /// ClientConstants.DATA_LOG and the literal "ATT" in turn, and returns the constant rather
        /// than the typed text; "att" in any case comes back as "ATT". localIndex moves only on a
        /// match, so every attempt starts at the same place.
        /// </summary>
        private static string ParseDataCmdRef(string line, ref int nextIndex)
        {
            int localIndex = nextIndex;
            if (ParseString(ClientConstants.DATA_TRA, line, ref localIndex))
            {
                nextIndex = localIndex;
                return ClientConstants.DATA_TRA;
            }
            if (ParseString(ServerConstants.ParameterTypeRefFn, line, ref localIndex))
            {
                nextIndex = localIndex;
                return ServerConstants.ParameterTypeRefFn;
            }
            if (ParseString(ClientConstants.DATA_LOG, line, ref localIndex))
            {
                nextIndex = localIndex;
                return ClientConstants.DATA_LOG;
            }
            if (ParseString("ATT", line, ref localIndex))
            {
                nextIndex = localIndex;
                return "ATT";
            }
            return null;
        }

        /// <summary>
        /// Name, '=' and a boolean word from ParseBoolean, stored in the constant's own spelling.
        /// </summary>
        private static CommandParameter ParseSummaryParameter(string line, ref int nextIndex)
        {
            int localIndex = nextIndex;

            if (!ParseString(ClientConstants.PARAM_SUM, line, ref localIndex))
            {
                return null;
            }

            if (!ParseEquals(line, ref localIndex))
            {
                return null;
            }

            string b = ParseBoolean(line, ref localIndex);

            if (b == null)
            {
                return null;
            }

            nextIndex = localIndex;

            return new CommandParameter(ClientConstants.PARAM_SUM, b);
        }

        /// <summary>
        /// Compares the ten ClientConstants.PARAMPUBVALUE_* constants in turn as case-insensitive
        /// prefixes and returns the first constant that matches. ParseString moves the index only
        /// on a match, so a miss leaves the position for the next candidate.
        /// </summary>
        private static string ParseBoolean(string line, ref int nextIndex)
        {
            if (ParseString(ClientConstants.PARAMPUBVALUE_TRUE, line, ref nextIndex))
            {
                return ClientConstants.PARAMPUBVALUE_TRUE;
            }
            if (ParseString(ClientConstants.PARAMPUBVALUE_FALSE, line, ref nextIndex))
            {
                return ClientConstants.PARAMPUBVALUE_FALSE;
            }
            if (ParseString(ClientConstants.PARAMPUBVALUE_ENABLED, line, ref nextIndex))
            {
                return ClientConstants.PARAMPUBVALUE_ENABLED;
            }
            if (ParseString(ClientConstants.PARAMPUBVALUE_DISABLED, line, ref nextIndex))
            {
                return ClientConstants.PARAMPUBVALUE_DISABLED;
            }
            if (ParseString(ClientConstants.PARAMPUBVALUE_YES, line, ref nextIndex))
            {
                return ClientConstants.PARAMPUBVALUE_YES;
            }
            if (ParseString(ClientConstants.PARAMPUBVALUE_NO, line, ref nextIndex))
            {
                return ClientConstants.PARAMPUBVALUE_NO;
            }
            if (ParseString(ClientConstants.PARAMPUBVALUE_ON, line, ref nextIndex))
            {
                return ClientConstants.PARAMPUBVALUE_ON;
            }
            if (ParseString(ClientConstants.PARAMPUBVALUE_OFF, line, ref nextIndex))
            {
                return ClientConstants.PARAMPUBVALUE_OFF;
            }
            if (ParseString(ClientConstants.PARAMPUBVALUE_ZERO, line, ref nextIndex))
            {
                return ClientConstants.PARAMPUBVALUE_ZERO;
            }
            if (ParseString(ClientConstants.PARAMPUBVALUE_ONE, line, ref nextIndex))
            {
                return ClientConstants.PARAMPUBVALUE_ONE;
            }
        
            return null;
        }

        /// <summary>
        /// Accepts three shapes and rebuilds the value from the parsed numbers: "-9" gives "-9",
        /// "3-9" gives "3-9" and "3" gives "3". Leading zeros are dropped, so "007" becomes "7".
        /// </summary>
        private static CommandParameter ParseSqRangeParameter(string line, ref int nextIndex)
        {
            int localIndex = nextIndex;

            if (!ParseString(ClientConstants.PARAM_SQ, line, ref localIndex))
            {
                return null;
            }

            if (!ParseEquals(line, ref localIndex))
            {
                return null;
            }

            if (ParseString("-", line, ref localIndex))
            {
                int? to = ParseNumber(line, ref localIndex);
                if (!to.HasValue)
                {
                    return null;
                }
                nextIndex = localIndex;
                return new CommandParameter(ClientConstants.PARAM_SQ, "-" + to);
            }
            else
            {
                int? from = ParseNumber(line, ref localIndex);
                if (from.HasValue)
                {
                    if (ParseString("-", line, ref localIndex))
                    {
                        // With no number after the hyphen, to is null, and a null int?
                        // concatenates as an empty string, so "3-" is stored as "3-".
                        int? to = ParseNumber(line, ref localIndex);

                        nextIndex = localIndex;
                        return new CommandParameter(ClientConstants.PARAM_SQ, from + "-" + to);
                    }
                    else
                    {
                        nextIndex = localIndex;
                        return new CommandParameter(ClientConstants.PARAM_SQ, from.ToString());
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Tries the before, on and since forms in that order. They have distinct names, so one
        /// list command may carry several of them.
        /// </summary>
        private static CommandParameter ParseTimeRangeParameter(string line, ref int nextIndex)
        {
            CommandParameter param = ParseBeforeTimeParameter(line, ref nextIndex);
            if (param != null)
            {
                return param;
            }

            param = ParseOnTimeParameter(line, ref nextIndex);
            if (param != null)
            {
                return param;
            }

            param = ParseSinceTimeParameter(line, ref nextIndex);

            return param;
        }

        /// <summary>
        /// The bound goes through ParseTimeRef, so it may be a full date-time, a date or a time of
        /// day, and it is stored in the form ParseTimeRef returns.
        /// </summary>
        private static CommandParameter ParseBeforeTimeParameter(string line, ref int nextIndex)
        {
            int localIndex = nextIndex;

            if (!ParseString(ClientConstants.PARAM_BEFORE, line, ref localIndex))
            {
                return null;
            }

            if (!ParseEquals(line, ref localIndex))
            {
                return null;
            }

            string timeRef = ParseTimeRef(line, ref localIndex);

            if (timeRef == null)
            {
                return null;
            }

            nextIndex = localIndex;

            return new CommandParameter(ClientConstants.PARAM_BEFORE, timeRef);
        }

        /// <summary>
        /// Takes a calendar date only, validated by ParseFullDate, and stores the text exactly as
        /// typed rather than a rebuilt value.
        /// </summary>
        private static CommandParameter ParseOnTimeParameter(string line, ref int nextIndex)
        {
            int localIndex = nextIndex;

            if (!ParseString(ClientConstants.PARAM_ON, line, ref localIndex))
            {
                return null;
            }

            if (!ParseEquals(line, ref localIndex))
            {
                return null;
            }

            int oldIndex = localIndex;

            int[] fullDate = ParseFullDate(line, ref localIndex);

            if (fullDate == null)
            {
                return null;
            }

            string d = line.Substring(oldIndex, localIndex - oldIndex);

            nextIndex = localIndex;

            return new CommandParameter(ClientConstants.PARAM_ON, d);
        }

        /// <summary>
        /// Mirror of the before form under ClientConstants.PARAM_SINCE.
        /// </summary>
        private static CommandParameter ParseSinceTimeParameter(string line, ref int nextIndex)
        {
            int localIndex = nextIndex;

            if (!ParseString(ClientConstants.PARAM_SINCE, line, ref localIndex))
            {
                return null;
            }

            if (!ParseEquals(line, ref localIndex))
            {
                return null;
            }

            string timeRef = ParseTimeRef(line, ref localIndex);

            if (timeRef == null)
            {
                return null;
            }

            nextIndex = localIndex;

            return new CommandParameter(ClientConstants.PARAM_SINCE, timeRef);
        }

        /// <summary>
        /// Tries three shapes, longest first. A full date-time is returned exactly as typed. A bare
        /// date becomes midnight of that day, and a bare time becomes that time today; both use the
        /// machine's current UTC offset and the round-trip "o" format. The date-time attempt must
        /// come first, because a bare date would match the start of a date-time and leave the 'T'
        /// part unread.
        /// </summary>
        private static string ParseTimeRef(string line, ref int nextIndex)
        {
            int localIndex = nextIndex;
            string origString;

            if (ParseDateTime(line, ref localIndex, out origString).HasValue)
            {
                nextIndex = localIndex;
                return origString;
            }

            int[] fullDate = ParseFullDate(line, ref localIndex);

            if (fullDate != null)
            {
                // The offset is the one in force now, not necessarily the one that applies on the
                // given day.
                DateTimeOffset offset = new DateTimeOffset(fullDate[0], fullDate[1], fullDate[2], 0, 0, 0, DateTimeOffset.Now.Offset);
                nextIndex = localIndex;
                return offset.ToString("o");
            }

            int[] partialTime = ParsePartialTime(line, ref localIndex, out origString);

            if (partialTime != null)
            {
                DateTimeOffset now = DateTimeOffset.Now;
                // partialTime holds hour, minute, second and millisecond in that order, matching
                // this DateTimeOffset constructor's parameters.
                DateTimeOffset offset = new DateTimeOffset(now.Year, now.Month, now.Day, partialTime[0], partialTime[1], partialTime[2], partialTime[3], now.Offset);
                nextIndex = localIndex;
                return offset.ToString("o");
            }

            return null;
        }



        /// <summary>
        /// The file name may stand bare or inside double quotes. In the quoted form the quotes are
        /// removed and the same name rules apply, because ParseFileName itself does not accept a
        /// quote.
        /// </summary>
        private static CommandParameter ParseListTargetParameter(string line, ref int nextIndex)
        {
            int localIndex = nextIndex;

            if (!ParseString(ClientConstants.PARAM_TARGET, line, ref localIndex))
            {
                return null;
            }
            if (!ParseEquals(line, ref localIndex))
            {
                return null;
            }
            string fileName;
            if (line[localIndex]=='"')
            {
                localIndex++;
                fileName = ParseFileName(line, ref localIndex);
                if (fileName == null)
                {
                    return null;
                }
                if (line[localIndex] != '"')
                {
                    return null;
                }
                localIndex++;
            }
            else
            {
                fileName = ParseFileName(line, ref localIndex);
                if (fileName == null)
                {
                    return null;
                }
            }

            nextIndex = localIndex;

            return new CommandParameter(ClientConstants.PARAM_TARGET, fileName);
        }

        /// <summary>
        /// Register id as an atom under ClientConstants.PARAM_CI.
        /// </summary>
        private static CommandParameter ParseTerminalParameter(string line, ref int nextIndex)
        {
            int localIndex = nextIndex;

            if (!ParseString(ClientConstants.PARAM_CI, line, ref localIndex))
            {
                return null;
            }
            if (!ParseEquals(line, ref localIndex))
            {
                return null;
            }
            string crid = ParseCashRegisterId(line, ref localIndex);
            if (crid == null)
            {
                return null;
            }

            nextIndex = localIndex;

            return new CommandParameter(ClientConstants.PARAM_CI, crid);
        }

        /// <summary>
        /// The log code must be a double-quoted string. ParseString removes the escapes, so the
        /// stored value is the unescaped text.
        /// </summary>
        private static CommandParameter ParseLogCodeParameter(string line, ref int nextIndex)
        {
            int localIndex = nextIndex;

            if (!ParseString(ClientConstants.PARAM_LC, line, ref localIndex))
            {
                return null;
            }

            if (!ParseEquals(line, ref localIndex))
            {
                return null;
            }

            string lc = ParseString(line, ref localIndex);

            if (lc == null)
            {
                return null;
            }

            nextIndex = localIndex;

            return new CommandParameter(ClientConstants.PARAM_LC, lc);
        }

        /// <summary>
        /// The transaction number is an atom, so it may contain letters, '-' or '.', but not spaces
        /// or commas.
        /// </summary>
        private static CommandParameter ParseTransactionNoParameter(string line, ref int nextIndex)
        {
            int localIndex = nextIndex;

            if (!ParseString(ClientConstants.PARAM_TN, line, ref localIndex))
            {
                return null;
            }

            if (!ParseEquals(line, ref localIndex))
            {
                return null;
            }

            string tn = ParseAtomString(line, ref localIndex);

            if (tn == null)
            {
                return null;
            }

            nextIndex = localIndex;

            return new CommandParameter(ClientConstants.PARAM_TN, tn);
        }

        /// <summary>
        /// Accepts one of four format constants and stores the constant rather than the typed text.
        /// </summary>
        private static CommandParameter ParseFormatParameter(string line, ref int nextIndex)
        {
            int localIndex = nextIndex;

            if (!ParseString(ClientConstants.PARAM_FORMAT, line, ref localIndex))
            {
                return null;
            }

            if (!ParseEquals(line, ref localIndex))
            {
                return null;
            }

            if (ParseString(ClientConstants.PARAMFORMATVAL_CMD, line, ref localIndex))
            {
                nextIndex = localIndex;
                return new CommandParameter(ClientConstants.PARAM_FORMAT, ClientConstants.PARAMFORMATVAL_CMD);
            }
            if (ParseString(ClientConstants.PARAMFORMATVAL_CSV, line, ref localIndex))
            {
                nextIndex = localIndex;
                return new CommandParameter(ClientConstants.PARAM_FORMAT, ClientConstants.PARAMFORMATVAL_CSV);
            }
            if (ParseString(ClientConstants.PARAMFORMATVAL_HTML, line, ref localIndex))
            {
                nextIndex = localIndex;
                return new CommandParameter(ClientConstants.PARAM_FORMAT, ClientConstants.PARAMFORMATVAL_HTML);
            }
            if (ParseString(ClientConstants.PARAMFORMATVAL_XML, line, ref localIndex))
            {
                nextIndex = localIndex;
                return new CommandParameter(ClientConstants.PARAM_FORMAT, ClientConstants.PARAMFORMATVAL_XML);
            }

            return null;
        }

        /// <summary>
        /// Builds the name from letters, digits, '_' and '-', expanding the placeholder %TS in any
        /// case to the local time as yyyyMMdd-HHmmss. It then requires a '.' followed by at least
        /// one ASCII letter. For example, report_%TS.csv yields report_, a 15-character timestamp
        /// and .csv. An empty name part is refused, and digits are not allowed in the extension.
        /// </summary>
        private static string ParseFileName(string line, ref int nextIndex)
        {
            int localIndex = nextIndex;

            StringBuilder sb = new StringBuilder();

            bool parsed;

            // Each pass takes at most one '_' or '-' and then at most one digit, letter or %TS.
            // The loop ends after a pass that took nothing, so these may come in any order and any
            // number.
            do
            {
                parsed = false;

                if (line[localIndex]=='_')
                {
                    sb.Append("_");
                    localIndex++;
                    parsed = true;
                }else if (line[localIndex] == '-')
                {
                    sb.Append("-");
                    localIndex++;
                    parsed = true;
                }

                if (char.IsDigit(line[localIndex]))
                {
                    sb.Append(line[localIndex]);
                    localIndex++;
                    parsed = true;
                }
                else if (IsAlphaChar(line[localIndex]))
                {
                    sb.Append(line[localIndex]);
                    localIndex++;
                    parsed = true;
                }
                else if (ParseString("%TS",line,ref localIndex))
                {
                    // The timestamp is taken when the line is parsed, so the same command parsed
                    // twice may name different files.
                    sb.Append(DateTime.Now.ToString("yyyyMMdd-HHmmss"));
                    parsed = true;
                }
            } while (parsed);

            if (sb.Length == 0)
            {
                return null;
            }

            if (line[localIndex] != '.')
            {
                return null;
            }

            sb.Append('.');
            localIndex++;

            // parsed is false after the loop above, so it becomes true only if at least one letter
            // follows the dot.
            while (IsAlphaChar(line[localIndex]))
            {
                parsed = true;
                sb.Append(line[localIndex]);
                localIndex++;
            }

            if (!parsed)
            {
                return null;
            }

            nextIndex = localIndex;

            return sb.ToString();
        }

        /// <summary>
        /// ASCII letters only, unlike char.IsLetter, which also accepts letters from other scripts.
        /// </summary>
        private static bool IsAlphaChar(char c)
        {
            if (c >= 'A' && c <= 'Z')
            {
                return true;
            }
            if (c >= 'a' && c <= 'z')
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The fiscal form runs first. When its name and '=' matched but the number failed, error
        /// is set and null is returned at once instead of trying the other forms, so the caller
        /// reports that message. The target fiscal number, ServerConstants.ParameterReferCode,
        /// quoted text, date, binary length and share lists follow, with the catch-all last.
        /// </summary>
        private static CommandParameter ParseReferParam(string line, ref int nextIndex, out string error)
        {
            CommandParameter param = ParseFiscalParameter(line, ref nextIndex, out error);
            if (param != null || error != null)
            {
                return param;
            }

            param = ParseTargetFiscalParameter(line, ref nextIndex, out error);
            if (param != null)
            {
                return param;
            }

            param = ParseReferCodeParameter(line, ref nextIndex);
            if (param != null)
            {
                return param;
            }

            param = ParseTextParameter(line, ref nextIndex);
            if (param != null)
            {
                return param;
            }

            param = ParseDtParameter(line, ref nextIndex);
            if (param != null)
            {
                return param;
            }

            param = ParseBinaryLengthParameter(line, ref nextIndex);
            if (param != null)
            {
                return param;
            }

            param = ParseDirectShareParameter(line, ref nextIndex);
            if (param != null)
            {
                return param;
            }

            param = ParseEncShareParameter(line, ref nextIndex);
            if (param != null)
            {
                return param;
            }

            param = ParseCustomParameter(line, ref nextIndex);
            return param;
        }

        /// <summary>
        /// A config section may follow after spaces. Once spaces are there a known section is
        /// required, so anything else makes this form fail and the chain moves on. The section name
        /// is stored in Text.
        /// </summary>
        private static Command ParseConfigShow(string line, ref int nextIndex)
        {
            int localIndex = nextIndex;

            if (!ParseString(ClientConstants.CONFIG_SHOW,line, ref localIndex))
            {
                return null;
            }

            Command command = new Command() { Code = ClientConstants.CONFIG_SHOW };

            if (ParseLSP(line, ref localIndex))
            {
                string configSection = ParseConfigSection(line, ref localIndex);

                if (configSection == null)
                {
                    return null;
                }

                command.Text = configSection;
            }

            nextIndex = localIndex;

            return command;
        }

        /// <summary>
        /// Only ClientConstants.CONFIG_SERVER and CONFIG_REGISTER are known, and each is returned
        /// as the constant's own text.
        /// </summary>
        private static string ParseConfigSection(string line, ref int nextIndex)
        {
            if (ParseString(ClientConstants.CONFIG_SERVER, line, ref nextIndex))
            {
                return ClientConstants.CONFIG_SERVER;
            }
            if (ParseString(ClientConstants.CONFIG_REGISTER, line, ref nextIndex))
            {
                return ClientConstants.CONFIG_REGISTER;
            }
            return null;
        }

        /// <summary>
        /// Reads a section, '.', an atom name, a single '=' and an atom or quoted value, so a value
        /// with spaces must be quoted. The name stops at '=' because '=' is a config special and
        /// not an atom character. Unlike ParseEquals, exactly one '=' is taken, so name==value is
        /// refused.
        /// </summary>
        private static Command ParseConfigSet(string line, ref int nextIndex)
        {
            int localIndex = nextIndex;

            if (!ParseString(ClientConstants.CONFIG_SET,line, ref localIndex))
            {
                return null;
            }

            if (!ParseLSP(line, ref localIndex))
            {
                return null;
            }

            string configSection = ParseConfigSection(line, ref localIndex);

            if (configSection == null)
            {
                return null;
            }

            if (!ParseString(".",line,ref localIndex))
            {
                return null;
            }

            string configParamName = ParseAtomString(line, ref localIndex);

            if (configParamName==null)
            {
                return null;
            }

            if (!ParseString("=",line,ref localIndex))
            {
                return null;
            }

            string configParamValue = ParseAString(line, ref localIndex);

            if (configParamValue == null)
            {
                return null;
            }

            Command command = new Command() { Code = ClientConstants.CONFIG_SET };
            // SetParameter receives section, name and value as three separate arguments.
            command.SetParameter(configSection, configParamName, configParamValue);
            nextIndex = localIndex;

            return command;
        }

        /// <summary>
        /// Keyword only, with no arguments.
        /// </summary>
        private static Command ParseConfigSave(string line, ref int nextIndex)
        {
            int localIndex = nextIndex;

            if (!ParseString(ClientConstants.CONFIG_SAVE,line, ref localIndex))
            {
                return null;
            }

            Command command = new Command() { Code = ClientConstants.CONFIG_SAVE };

            nextIndex = localIndex;
            return command;
        }

        /// <summary>
        /// Same shape as show: an optional section after spaces, which is required once spaces are
        /// present.
        /// </summary>
        private static Command ParseConfigLoad(string line, ref int nextIndex)
        {
            int localIndex = nextIndex;

            if (!ParseString(ClientConstants.CONFIG_LOAD,line, ref localIndex))
            {
                return null;
            }

            Command command = new Command() { Code = ClientConstants.CONFIG_LOAD };

            if (ParseLSP(line, ref localIndex))
            {
                string configSection = ParseConfigSection(line, ref localIndex);
                if (configSection == null)
                {
                    return null;
                }
                command.Text = configSection;
            }

            nextIndex = localIndex;

            return command;
        }

        /// <summary>
        /// After the keyword and spaces, Text is the matched ServerConstants.DiagSubCommands entry,
        /// or null when none matches. An unmatched word stays in the line and then fails the
        /// caller's CRLF check.
        /// </summary>
        private static Command ParseCommandDiag(string line, ref int nextIndex)
        {
            if (!ParseString(ClientConstants.DIAG, line, ref nextIndex))
            {
                return null;
            }

            Command command = new Command(line) { Code = ClientConstants.DIAG };

            if (ParseLSP(line, ref nextIndex))
            {
                string diagParam = ParseDiagParam(line, ref nextIndex);
                command.Text = diagParam;
            }

            return command;
        }

        /// <summary>
        /// Returns the first list entry that matches as a prefix, in list order, and moves the
        /// index only for it.
        /// </summary>
        private static string ParseDiagParam(string line, ref int nextIndex)
        {
            int localIndex = nextIndex;

            foreach (string s in ServerConstants.DiagSubCommands)
            {
                if (ParseString(s, line, ref localIndex))
                {
                    nextIndex = localIndex;
                    return s;
                }
            }

            return null;
        }

        /// <summary>
        /// Keyword only. It advances the shared index directly and leaves any following text for
        /// the caller.
        /// </summary>
        private static Command ParseCommandStat(string line, ref int nextIndex)
        {
            if (!ParseString(ServerConstants.CommandStats, line, ref nextIndex))
            {
                return null;
            }

            return new Command() { Code = ServerConstants.CommandStats };
        }

        /// <summary>
        /// Reads space-separated register parameters, each optionally marked public by '*', until
        /// the spaces run out. A space run followed by anything that is not a parameter returns
        /// null.
        /// </summary>
        private static Command ParseCommandRegister(string line, ref int nextIndex)
        {
            int localIndex = nextIndex;

            if (!ParseString(ServerConstants.CommandTra, line, ref localIndex))
            {
                return null;
            }

            Command command = new Command() { Code = ServerConstants.CommandTra };

            List<CommandParameter> prms = new List<CommandParameter>();

            bool isStar;

            while (ParseLSP(line, ref localIndex))
            {
                isStar = ParseStar(line, ref localIndex);

                CommandParameter param = ParseRegisterParameter(line, ref localIndex);
                if (param == null)
                {
                    return null;
                }
                param.IsPublic = isStar;
                prms.Add(param);
            }

            command.SetParameter(prms);

            nextIndex = localIndex;

            return command;
        }

        /// <summary>
        /// Public. Consumes one '*' if present and reports whether it did. A null line or an index
        /// at the end returns false.
        /// </summary>
        public static bool ParseStar(string line, ref int nextIndex)
        {
            if (line == null)
            {
                return false;
            }
            if (nextIndex >= line.Length)
            {
                return false;
            }
            if (line[nextIndex] == '*')
            {
                nextIndex++;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Public. Order: total, date, register id, transaction number, binary length, share lists,
        /// then the catch-all. The catch-all takes any other atom=value, so new specific parameters
        /// belong before it.
        /// </summary>
        public static CommandParameter ParseRegisterParameter(string line, ref int nextIndex)
        {
            CommandParameter param = ParseTotalParameter(line, ref nextIndex);
            if (param != null)
            {
                return param;
            }

            param = ParseDtParameter(line, ref nextIndex);
            if (param != null)
            {
                return param;
            }

            param = ParseTerminalParameter(line, ref nextIndex);
            if (param != null)
            {
                return param;
            }

            param = ParseTransactionNoParameter(line, ref nextIndex);
            if (param != null)
            {
                return param;
            }

            param = ParseBinaryLengthParameter(line, ref nextIndex);
            if (param != null)
            {
                return param;
            }

            param = ParseDirectShareParameter(line, ref nextIndex);
            if (param != null)
            {
                return param;
            }

            param = ParseEncShareParameter(line, ref nextIndex);
            if (param != null)
            {
                return param;
            }

            param = ParseCustomParameter(line, ref nextIndex);

            return param;
        }

        /// <summary>
        /// A generic pair: atom name, one or more '=' and an atom or quoted value. a=b gives (a,
        /// b), and note="x y" gives (note, x y). a=b=c stops after b because '=' ends an atom,
        /// which leaves =c for the caller.
        /// </summary>
        private static CommandParameter ParseCustomParameter(string line, ref int nextIndex)
        {
            int localIndex = nextIndex;

            string pn = ParseAtomString(line, ref localIndex);

            if (pn==null)
            {
                return null;
            }

            if (!ParseEquals(line,ref localIndex))
            {
                return null;
            }

            string pv = ParseAString(line, ref localIndex);

            if (pv==null)
            {
                return null;
            }

            nextIndex = localIndex;

            return new CommandParameter(pn, pv);
        }

        /// <summary>
        /// The amount is parsed to a decimal and written back with the invariant culture, so the
        /// stored text uses '.' and keeps the typed scale: +12.50 becomes 12.50 and -3 stays -3.
        /// </summary>
        private static CommandParameter ParseTotalParameter(string line, ref int nextIndex)
        {
            int localIndex = nextIndex;

            if (!ParseString(ParameterConstants.Total,line, ref localIndex))
            {
                return null;
            }

            if (!ParseEquals(line, ref localIndex))
            {
                return null;
            }

            decimal? dec = ParseTotal(line, ref localIndex);

            if (!dec.HasValue)
            {
                return null;
            }

            nextIndex = localIndex;

            return new CommandParameter(ParameterConstants.Total, dec.Value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// ServerConstants.ParameterMaxRowsAll is checked before a number and stores int.MaxValue,
        /// 2147483647. Otherwise a number without a leading zero is required, so 0 and 05 are
        /// refused.
        /// </summary>
        private static CommandParameter ParseMaxRowsParameter(string line, ref int nextIndex)
        {
            int localIndex = nextIndex;

            if (!ParseString(ClientConstants.PARAM_ROWS, line, ref localIndex))
            {
                return null;
            }

            if (!ParseEquals(line, ref localIndex))
            {
                return null;
            }

            if (ParseString(ServerConstants.ParameterMaxRowsAll, line, ref localIndex))
            {
                nextIndex = localIndex;
                return new CommandParameter(ClientConstants.PARAM_ROWS, int.MaxValue.ToString(CultureInfo.InvariantCulture));
            }

            string nzNumber = ParseNzNumber(line, ref localIndex);

            if (nzNumber == null)
            {
                return null;
            }

            nextIndex = localIndex;

            return new CommandParameter(ClientConstants.PARAM_ROWS, nzNumber);
        }

        /// <summary>
        /// Returns digit text that starts with 1 to 9 and runs to the first non-digit: "120x" gives
        /// "120". The value stays text, so its length is not limited by int. A leading 0, a
        /// non-digit or an index at the end returns null.
        /// </summary>
        private static string ParseNzNumber(string line, ref int nextIndex)
        {
            if (nextIndex >= line.Length)
            {
                return null;
            }
            char cs = line[nextIndex];
            if (char.IsDigit(cs))
            {
                if (cs == '0')
                {
                    return null;
                }

                StringBuilder sb = new StringBuilder();
                sb.Append(cs);

                int i;
                for (i = nextIndex + 1; i < line.Length; i++)
                {
                    if (!char.IsDigit(line[i]))
                    {
                        break;
                    }
                    sb.Append(line[i]);
                }

                nextIndex = i;

                return sb.ToString();
            }
            return null;
        }

        /// <summary>
        /// Reads a full date, 'T' and a full time, where the time must end in an offset ('Z' or a
        /// sign with hh:mm). Returns the DateTimeOffset and, through dtOrigString, the exact text
        /// consumed; ParseTimeRef passes that text on unchanged. Without an offset the whole match
        /// fails.
        /// </summary>
        private static DateTimeOffset? ParseDateTime(string line, ref int nextIndex, out string dtOrigString)
        {
            dtOrigString = null;
            int localIndex = nextIndex;

            int[] fullDate = ParseFullDate(line, ref localIndex);
            if (fullDate == null)
            {
                return null;
            }
            // Matched case-insensitively, so a lower-case 't' works as well.
            if (!ParseString("T", line, ref localIndex))
            {
                return null;
            }
            int[] fullTime = ParseFullTime(line, ref localIndex);
            if (fullTime == null)
            {
                return null;
            }

            int year = fullDate[0];
            int month = fullDate[1];
            int mday = fullDate[2];
            int hour = fullTime[0];
            int minute = fullTime[1];
            int second = fullTime[2];
            int millisecond = fullTime[3];
            // fullTime has five entries: hour, minute, second, millisecond and the offset in
            // minutes.
            int offset = fullTime[4];

            // TimeSpan.FromMinutes turns +05:30, read as 330, into a 5.5-hour offset.
            // ParseTimeNumOffset has already limited it to 14 hours either way, the range
            // DateTimeOffset accepts.
            DateTimeOffset result = new DateTimeOffset(year, month, mday, hour, minute, second, millisecond, TimeSpan.FromMinutes(offset));

            dtOrigString = line.Substring(nextIndex, localIndex - nextIndex);

            nextIndex = localIndex;

            return result;
        }

        /// <summary>
        /// Reads yyyy-mm-dd with fixed widths and returns {year, month, day}. The day is checked
        /// against DateTime.DaysInMonth, so day 29 in February passes only in leap years and day 31
        /// in a 30-day month fails. The index moves only on success.
        /// </summary>
        private static int[] ParseFullDate(string line, ref int nextIndex)
        {
            int localIndex = nextIndex;
            int? year = ParseDateFullYear(line, ref localIndex);

            if (year == null)
            {
                return null;
            }
            if (!ParseString("-",line,ref localIndex))
            {
                return null;
            }

            int? month = ParseDateMonth(line, ref localIndex);
            if (month==null)
            {
                return null;
            }
            if (!ParseString("-",line, ref localIndex))
            {
                return null;
            }

            int? mday = ParseDateMday(line, ref localIndex);

            ParseString(",0",line,ref localIndex);

            if (mday==null || mday > DateTime.DaysInMonth(year.Value, month.Value))
            {
                return null;
            }

            nextIndex = localIndex;
            return new int[] {year.Value, month.Value, mday.Value};
        }

        /// <summary>
        /// Two digits, 01 to 31. ParseFullDate checks the limit for the specific month.
        /// </summary>
        private static int? ParseDateMday(string line, ref int nextIndex)
        {
            if (nextIndex+1 < line.Length && char.IsDigit(line[nextIndex]) && char.IsDigit(line[nextIndex + 1]))
            {
                int mday = int.Parse(line.Substring(nextIndex, 2));
                if (mday < 1 || mday > 31)
                {
                    return null;
                }

                nextIndex += 2;
                return mday;
            }

            return null;
        }

        /// <summary>
        /// Two digits, 01 to 12; a single digit is refused.
        /// </summary>
        private static int? ParseDateMonth(string line, ref int nextIndex)
        {
            if (nextIndex + 1 < line.Length && char.IsDigit(line[nextIndex]) && char.IsDigit(line[nextIndex + 1]))
            {
                int month = int.Parse(line.Substring(nextIndex, 2));

                if (month < 1 || month > 12)
                {
                    return null;
                }

                nextIndex += 2;
                return month;
            }

            return null;
        }

        /// <summary>
        /// Exactly four digits, 0001 to 9999, the year range DateTime supports. A fifth digit is
        /// left unread and then fails the '-' check in ParseFullDate.
        /// </summary>
        private static int? ParseDateFullYear(string line, ref int nextIndex)
        {
            if (nextIndex + 3 < line.Length && char.IsDigit(line[nextIndex]) && char.IsDigit(line[nextIndex + 1]) && char.IsDigit(line[nextIndex + 2]) && char.IsDigit(line[nextIndex + 3]))
            {
                int year = int.Parse(line.Substring(nextIndex, 4));

                if (year < 1 || year > 9999)
                {
                    return null;
                }

                nextIndex += 4;
                return year;
            }

            return null;
        }

        /// <summary>
        /// A partial time followed by a required offset. The two arrays are joined into four time
        /// values followed by one offset value.
        /// </summary>
        private static int[] ParseFullTime(string line, ref int nextIndex)
        {
            int localIndex = nextIndex;
            string origString;
            int[] partialTime = ParsePartialTime(line, ref localIndex, out origString);
            if (partialTime == null)
            {
                return null;
            }
            int[] offset = ParseTimeOffset(line, ref localIndex, out origString);
            if (offset == null)
            {
                return null;
            }

            int[] result = new int[partialTime.Length + offset.Length];
            partialTime.CopyTo(result, 0);
            offset.CopyTo(result, partialTime.Length);

            nextIndex = localIndex;

            return result;
        }

        /// <summary>
        /// 'Z' in any case means offset 0 and is reported back as "Z". Otherwise a numeric offset
        /// is read, and its exact text is returned in origString, which ParseDtParameter appends
        /// unchanged.
        /// </summary>
        private static int[] ParseTimeOffset(string line, ref int nextIndex, out string origString)
        {
            origString = null;

            if (ParseString("Z",line, ref nextIndex))
            {
                origString = "Z";
                return new int[] {0} ;
            }

            int localIndex = nextIndex;

            int? offset = ParseTimeNumOffset(line, ref localIndex);

            if (offset==null)
            {
                return null;
            }

            origString = line.Substring(nextIndex, localIndex - nextIndex);
            nextIndex = localIndex;

            return new int[] { offset.Value };
        }

        /// <summary>
        /// Reads a sign, hh, ':' and mm, and returns the total minutes with the sign applied:
        /// +05:30 gives 330 and -03:00 gives -180.
        /// </summary>
        private static int? ParseTimeNumOffset(string line, ref int nextIndex)
        {
            int localIndex = nextIndex;

            int sign;
            if (ParseString("+", line, ref localIndex))
            {
                sign = 1;
            }
            else if (ParseString("-", line, ref localIndex))
            {
                sign = -1;
            }
            else
            {
                return null;
            }
            int? hour = ParseTimeHour(line, ref localIndex);

            if (hour == null)
            {
                return null;
            }

            if (!ParseString(":", line, ref localIndex))
            {
                return null;
            }

            int? minute = ParseTimeMinute(line, ref localIndex);

            if (minute == null)
            {
                return null;
            }

            int result = hour.Value * 60 + minute.Value;

            // The limit of 840 minutes is checked before the sign is applied, so +14:00 and -14:00
            // pass while -14:01 fails.
            if (result > 14 * 60)
            {
                return null;
            }

            result = result * sign;

            nextIndex = localIndex;

            return result;
        }

        /// <summary>
        /// Two digits, 00 to 59.
        /// </summary>
        private static int? ParseTimeMinute(string line, ref int nextIndex)
        {
            if (nextIndex + 1 < line.Length && char.IsDigit(line[nextIndex]) && char.IsDigit(line[nextIndex + 1]))
            {
                int minute = int.Parse(line.Substring(nextIndex, 2));

                if (minute < 0 || minute > 59)
                {
                    return null;
                }

                nextIndex += 2;
                return minute;
            }

            return null;
        }

        /// <summary>
        /// Two digits, 00 to 23, so 24:00 is refused.
        /// </summary>
        private static int? ParseTimeHour(string line, ref int nextIndex)
        {
            if (nextIndex + 1 < line.Length && char.IsDigit(line[nextIndex]) && char.IsDigit(line[nextIndex + 1]))
            {
                int hour = int.Parse(line.Substring(nextIndex, 2));

                if (hour < 0 || hour > 23)
                {
                    return null;
                }

                nextIndex += 2;
                return hour;
            }

            return null;
        }

        /// <summary>
        /// Reads hh:mm:ss and an optional fraction and returns {hour, minute, second, millisecond};
        /// origString is the exact text consumed. A missing or unreadable fraction gives 0
        /// milliseconds and leaves any '.' unread.
        /// </summary>
        private static int[] ParsePartialTime(string line, ref int nextIndex, out string origString)
        {
            origString = null;
            int localIndex = nextIndex;

            int? hour = ParseTimeHour(line, ref localIndex);

            if (hour == null)
            {
                return null;
            }

            if (!ParseString(":", line, ref localIndex))
            {
                return null;
            }

            int? minute = ParseTimeMinute(line, ref localIndex);

            if (minute == null)
            {
                return null;
            }

            if (!ParseString(":",line, ref localIndex))
            {
                return null;
            }

            int? second = ParseTimeSecond(line, ref localIndex);

            if (second == null)
            {
                return null;
            }

            int oldIndex = localIndex;

            int? milliOrNull = ParseTimeSecFrac(line, ref localIndex);
            if (milliOrNull.HasValue)
            {
                // numFrac is the number of fraction digits; the extra 1 accounts for the '.'.
                // Dividing by ten once per digit turns the digit value into seconds: .5 gives 0.5
                // s = 500 ms, .05 gives 50 ms, and .123456 gives 123.456, cut to 123 ms by the int
                // cast.
                int numFrac = localIndex - oldIndex - 1;

                decimal milli = milliOrNull.Value;

                while (numFrac > 0)
                {
                    milli = milli/10;
                    numFrac -= 1;
                }

                milliOrNull = (int) (milli*1000);
            }
            else
            {
                milliOrNull = 0;
            }

            origString = line.Substring(nextIndex, localIndex - nextIndex);

            nextIndex = localIndex;

            return new[] {hour.Value, minute.Value, second.Value, milliOrNull.Value};
        }

        /// <summary>
        /// Returns the digits after '.' as an int, requiring 1 to 9 of them; nine digits still fit
        /// in an int, at most 999999999. More digits, or none, return null with the index unmoved.
        /// </summary>
        private static int? ParseTimeSecFrac(string line, ref int nextIndex)
        {
            int localIndex = nextIndex;

            if (!ParseString(".",line, ref localIndex))
            {
                return null;
            }

            StringBuilder sb = new StringBuilder();

            while (localIndex < line.Length)
            {
                char c = line[localIndex];
                if (!char.IsDigit(c))
                {
                    break;
                }
                sb.Append(c);
                localIndex++;
            }

            if (sb.Length==0 || sb.Length > 9)
            {
                return null;
            }

            nextIndex = localIndex;

            return int.Parse(sb.ToString());
        }

        /// <summary>
        /// Two digits, 00 to 59, so a leap second of 60 is refused.
        /// </summary>
        private static int? ParseTimeSecond(string line, ref int nextIndex)
        {
            if (nextIndex+1 < line.Length && char.IsDigit(line[nextIndex]) && char.IsDigit(line[nextIndex + 1]))
            {
                int second = int.Parse(line.Substring(nextIndex, 2));

                if (second < 0 || second > 59)
                {
                    return null;
                }

                nextIndex += 2;
                return second;
            }

            return null;
        }

        /// <summary>
        /// Totals use the same grammar as ParseAmount.
        /// </summary>
        private static decimal? ParseTotal(string line, ref int nextIndex)
        {
            return ParseAmount(line, ref nextIndex);
        }

        /// <summary>
        /// Public. An optional sign, at least one digit, and optionally '.' with further digits.
        /// Each fraction digit is added with a place value ten times smaller than the last: for
        /// -12.34 the code gives 12, then 3 × 0.1 and 4 × 0.01 make 12.34, and the sign makes
        /// -12.34. "5." gives 5 with the dot consumed, and ".5" fails because no digit precedes the
        /// dot.
        /// </summary>
        public static decimal? ParseAmount(string line, ref int nextIndex)
        {
            if (line == null)
            {
                return null;
            }
            if (nextIndex >= line.Length)
            {
                return null;
            }
            if (nextIndex < 0)
            {
                return null;
            }

            decimal sign = 1;

            int index = nextIndex;
            if (line[index] == '+')
            {
                index++;
            }
            else if (line[index] == '-')
            {
                index++;
                sign = -1;
            }

            // index already points past a sign, so the sign is kept only if a number follows; a
            // lone '-' returns null and nextIndex stays put.
            int? num = ParseNumber(line, ref index);
            if (!num.HasValue)
            {
                return null;
            }

            decimal dec = num.Value;

            if (ParseString(".", line, ref index))
            {
                decimal f = 1;
                while (index < line.Length && char.IsDigit(line[index]))
                {
                    f = f/10;
                    int digit = int.Parse(line.Substring(index, 1));
                    index++;
                    dec += digit*f;
                }
            }

            nextIndex = index;
            return dec*sign;
        }

        /// <summary>
        /// Builds the value digit by digit, multiplying by ten before each addition: "42" gives 4,
        /// then 42. Returns null and keeps the index when the first character is not a digit.
        /// </summary>
        private static int? ParseNumber(string line, ref int nextIndex)
        {
            if (line == null)
            {
                return null;
            }
            bool hasDigit = false;

            int index = nextIndex;

            int value = 0;
            while (index < line.Length && char.IsDigit(line[index]))
            {
                value = value*10;
                value += int.Parse(line[index].ToString(CultureInfo.InvariantCulture));
                index++;
                hasDigit = true;
            }

            if (hasDigit)
            {
                nextIndex = index;
                return value;
            }
            return null;
        }

        /// <summary>
        /// The CLOSE, LOGOUT, LOGOFF, BYE and EXIT constants all give ServerConstants.CommandClose.
        /// The || operator stops at the first match, and ParseString moves the index only for that
        /// match. Text after the keyword is left for the caller.
        /// </summary>
        private static Command ParseCommandClose(string line, ref int nextIndex)
        {
            if (ParseString(ClientConstants.CLOSE, line, ref nextIndex) || ParseString(ClientConstants.LOGOUT, line, ref nextIndex) || ParseString(ClientConstants.LOGOFF, line, ref nextIndex) || ParseString(ClientConstants.BYE, line, ref nextIndex) || ParseString(ClientConstants.EXIT, line, ref nextIndex))
            {
                return new Command(line) { Code = ServerConstants.CommandClose };
            }

            return null;
        }

        /// <summary>
        /// Reads a server line: an optional digit tag with spaces, then the data, OK and failure
        /// forms, then the greeting. The tag is copied into the result's Token.
        /// </summary>
        public static Command ParseResponse(string line, out string error)
        {
            error = null;

            int nextIndex = 0;

            string token = ParseToken(line, ref nextIndex);

            if (token != null)
            {
                if (!ParseLSP(line,ref nextIndex))
                {
                    return null;
                }
            }

            // Each attempt assigns error again, so the message returned comes from the last form
            // tried.
            Command command = ParseResponseGeneric(line, ref nextIndex, out error);
            if (command != null)
            {
                command.Token = token;
                return command;
            }

            command = ParseResponseDataCmd(line, ref nextIndex, out error);
            if (command != null)
            {
                command.Token = token;
                return command;
            }

            // The greeting is matched from the start of the line, not from the index reached after
            // the tag.
            command = ParseResponseGreeting(line);
            if (command != null)
            {
                command.Token = token;
                return command;
            }

            return null;
        }

        /// <summary>
        /// Order: keyword-led data responses first, then OK, then the failure form.
        /// </summary>
        private static Command ParseResponseGeneric(string line, ref int nextIndex, out string error)
        {
            Command command = ParseResponseData(line, ref nextIndex, out error);
            if (command != null)
            {
                return command;
            }

            command = ParseResponseOk(line, ref nextIndex, out error);
            if (command != null)
            {
                return command;
            }

            command = ParseResponseFail(line, ref nextIndex, out error);
            if (command != null)
            {
                return command;
            }

            return null;
        }

        /// <summary>
        /// Matches ProtocolConstants.NO or BAD, followed by parameters each introduced by exactly
        /// one space. Two spaces in a row fail, because the second space cannot start a parameter.
        /// The line end is left unread.
        /// </summary>
        private static Command ParseResponseFail(string line, ref int nextIndex, out string error)
        {
            error = null;

            int localIndex = nextIndex;

            string statusResponse = null;
            if (ParseString(ProtocolConstants.NO, line, ref localIndex))
            {
                statusResponse = ProtocolConstants.NO;
            }
            else if (ParseString(ProtocolConstants.BAD, line, ref localIndex))
            {
                statusResponse = ProtocolConstants.BAD;
            }

            if (statusResponse == null)
            {
                return null;
            }

            List<CommandParameter> parameters = new List<CommandParameter>();

            CommandParameter param;
            while (ParseSP(line,ref localIndex))
            {
                param = ParseResponseParameter(line, ref localIndex, out error);
                if (param == null)
                {
                    return null;
                }

                parameters.Add(param);
            }

            Command command = new Command() { Code = statusResponse };
            command.SetParameter(parameters);

            nextIndex = localIndex;

            return command;
        }

        /// <summary>
        /// The OK form, then the failure form, at the same starting index.
        /// </summary>
        private static Command ParseResponseDataCmd(string line, ref int nextIndex, out string error)
        {
            Command command = ParseResponseOk(line, ref nextIndex, out error);
            if (command != null)
            {
                return command;
            }
            command = ParseResponseFail(line, ref nextIndex, out error);
            if (command != null)
            {
                return command;
            }
            return null;
        }

        /// <summary>
        /// Order: diagnostics, config, stats, list, log, attach, ref, no-command, perm and text.
        /// Each works on its own copy of the index, so a partial match does not shift the next
        /// attempt.
        /// </summary>
        private static Command ParseResponseData(string line, ref int nextIndex, out string error)
        {
            error = null;
            Command command;
            command = ParseResponseDiagnostics(line, ref nextIndex);
            if (command != null)
            {
                return command;
            }
            command = ParseResponseConfig(line, ref nextIndex);
            if (command != null)
            {
                return command;
            }
            command = ParseResponseStats(line, ref nextIndex);
            if (command != null)
            {
                return command;
            }
            command = ParseResponseList(line, ref nextIndex);
            if (command != null)
            {
                return command;
            }
            command = ParseResponseLog(line, ref nextIndex);
            if (command != null)
            {
                return command;
            }
            command = ParseResponseAttach(line, ref nextIndex, out error);
            if (command != null)
            {
                return command;
            }
            command = ParseResponseRefer(line, ref nextIndex, out error);
            if (command != null)
            {
                return command;
            }
            command = ParseResponseNoCmd(line, ref nextIndex);
            if (command != null)
            {
                return command;
            }
            command = ParseResponsePermFn(line, ref nextIndex);
            if (command != null)
            {
                return command;
            }
            command = ParseResponseText(line, ref nextIndex);
            if (command != null)
            {
                return command;
            }
            return null;
        }

        /// <summary>
        /// ServerConstants.CommandPerm, one space and a serial parameter whose value is a plain
        /// decimal number with no checksum.
        /// </summary>
        private static Command ParseResponsePermFn(string line, ref int nextIndex)
        {
            int localIndex = nextIndex;
            if (!ParseString(ServerConstants.CommandPerm, line, ref localIndex))
            {
                return null;
            }
            if (!ParseSP(line, ref localIndex))
            {
                return null;
            }
            CommandParameter param = ParseSerialParameter(line, ref localIndex);
            if (param == null)
            {
                return null;
            }

            Command command = new Command() { Code = ServerConstants.CommandPerm };
            command.SetParameter(param);

            nextIndex = localIndex;

            return command;
        }

        /// <summary>
        /// ServerConstants.CommandNoCommand, one space and a PARAM_SQ sequence parameter. No line
        /// end is checked here.
        /// </summary>
        private static Command ParseResponseNoCmd(string line, ref int nextIndex)
        {
            int localIndex = nextIndex;
            if (!ParseString(ServerConstants.CommandNoCommand, line, ref localIndex))
            {
                return null;
            }
            if (!ParseSP(line, ref localIndex))
            {
                return null;
            }
            CommandParameter param = ParseSequenceParameter(line, ref localIndex);
            if (param == null)
            {
                return null;
            }

            Command command = new Command() { Code = ServerConstants.CommandNoCommand };
            command.SetParameter(param);

            nextIndex = localIndex;

            return command;
        }

        /// <summary>
        /// Keyword, one space, text up to the line end, then CRLF. The text may be empty, because
        /// ParseText returns "" when CR comes right away.
        /// </summary>
        private static Command ParseResponseDiagnostics(string text, ref int nextIndex)
        {
            int localIndex = nextIndex;

            if (!ParseString(ServerConstants.CommandDiagnostics, text, ref localIndex))
            {
                return null;
            }

            if (!ParseSP(text, ref localIndex))
            {
                return null;
            }

            string diagText = ParseText(text, ref localIndex);

            if (diagText == null)
            {
                return null;
            }

            if (!ParseCRLF(text, ref localIndex))
            {
                return null;
            }

            Command command = new Command() { Code = ServerConstants.CommandDiagnostics, Text = diagText };
            nextIndex = localIndex;

            return command;
        }

        /// <summary>
        /// Keyword, one space, a PARAM_SQ sequence parameter and CRLF. Any other content, including
        /// text after the number, returns null. error is always null here.
        /// </summary>
        private static Command ParseResponseAttach(string text, ref int nextIndex, out string error)
        {
            error = null;
            int localIndex = nextIndex;

            if (!ParseString(ServerConstants.CommandAtt, text, ref localIndex))
            {
                return null;
            }
            if (!ParseSP(text, ref localIndex))
            {
                return null;
            }
            CommandParameter param = ParseSequenceParameter(text, ref localIndex);
            if (param != null)
            {
                if (!ParseCRLF(text, ref localIndex))
                {
                    return null;
                }

                Command command = new Command() { Code = ServerConstants.CommandAtt };
                command.SetParameter(new[] {param});
                nextIndex = localIndex;

                return command;
            }

            return null;
        }

        /// <summary>
        /// Same shape as the attach response under ServerConstants.CommandRef: sequence parameter,
        /// then CRLF.
        /// </summary>
        private static Command ParseResponseRefer(string text, ref int nextIndex, out string error)
        {
            error = null;

            int localIndex = nextIndex;

            if (!ParseString(ServerConstants.CommandRef, text, ref localIndex))
            {
                return null;
            }
            if (!ParseSP(text, ref localIndex))
            {
                return null;
            }
            Command command = new Command() { Code = ServerConstants.CommandRef };
            CommandParameter param = ParseSequenceParameter(text, ref localIndex);
            if (param != null)
            {
                if (!ParseCRLF(text, ref localIndex))
                {
                    return null;
                }
                command.SetParameter(new[] {param});
                nextIndex = localIndex;
                return command;
            }

            return null;
        }

        /// <summary>
        /// Matches the ClientConstants.PARAM_FN name and '=', then a checksum-checked fiscal
        /// number. The result is stored under ProtocolConstants.PARAM_FN. A miss on the name or '='
        /// sets error to null; a bad number leaves ParseFiscalNumber's message.
        /// </summary>
        private static CommandParameter ParseFiscalParameter(string text, ref int nextIndex, out string error)
        {
            int localIndex = nextIndex;
            if (!ParseString(ClientConstants.PARAM_FN, text, ref localIndex))
            {
                error = null;
                return null;
            }

            if (!ParseEquals(text, ref localIndex))
            {
                error = null;
                return null;
            }

            nextIndex = localIndex;
            string fn = ParseFiscalNumber(text, ref nextIndex, out error);

            if (fn == null)
            {
                return null;
            }

            return new CommandParameter(ProtocolConstants.PARAM_FN, fn);
        }

        /// <summary>
        /// Unlike ParseFiscalParameter, the value is a plain decimal number without checksum and is
        /// stored as the number's text. It moves the index it is given directly;
        /// ParseResponsePermFn passes its own local copy.
        /// </summary>
        private static CommandParameter ParseSerialParameter(string text, ref int nextIndex)
        {
            if (!ParseString(ClientConstants.PARAM_FN, text, ref nextIndex))
            {
                return null;
            }

            if (!ParseEquals(text, ref nextIndex))
            {
                return null;
            }

            int? number = ParseNumber(text, ref nextIndex);

            if (number == null)
            {
                return null;
            }

            return new CommandParameter(ClientConstants.PARAM_FN, number.ToString());
        }

        /// <summary>
        /// Same shape as ParseFiscalParameter, matched and stored under
        /// ParameterConstants.TargetFiscalNumber.
        /// </summary>
        private static CommandParameter ParseTargetFiscalParameter(string text, ref int nextIndex, out string error)
        {
            int localIndex = nextIndex;
            if (!ParseString(ParameterConstants.TargetFiscalNumber, text, ref localIndex))
            {
                error = null;
                return null;
            }

            if (!ParseEquals(text, ref localIndex))
            {
                error = null;
                return null;
            }

            nextIndex = localIndex;
            string fn = ParseFiscalNumber(text, ref nextIndex, out error);

            if (fn == null)
            {
                return null;
            }

            return new CommandParameter(ParameterConstants.TargetFiscalNumber, fn);
        }

        /// <summary>
        /// ServerConstants.ResponseOfflineSequenceNumber, '=' and a decimal number, stored as the
        /// number's text, so leading zeros are dropped.
        /// </summary>
        private static CommandParameter ParseOfflineSequenceParameter(string line, ref int nextIndex)
        {
            int localIndex = nextIndex;

            if (!ParseString(ServerConstants.ResponseOfflineSequenceNumber, line, ref localIndex))
            {
                return null;
            }

            if (!ParseEquals(line, ref localIndex))
            {
                return null;
            }

            int? seq = ParseNumber(line, ref localIndex);

            if (!seq.HasValue)
            {
                return null;
            }

            nextIndex = localIndex;

            return new CommandParameter(ServerConstants.ResponseOfflineSequenceNumber, seq.ToString());
        }

        /// <summary>
        /// ClientConstants.PARAM_ORN with a plain decimal number, not the 11-character coded
        /// register number that PARAM_RN takes.
        /// </summary>
        private static CommandParameter ParseSubRegisterNumber(string line, ref int nextIndex)
        {
            int localIndex = nextIndex;

            if (!ParseString(ClientConstants.PARAM_ORN , line, ref localIndex))
            {
                return null;
            }

            if (!ParseEquals(line, ref localIndex))
            {
                return null;
            }

            int? number = ParseNumber(line, ref localIndex);

            if (!number.HasValue)
            {
                return null;
            }

            nextIndex = localIndex;

            return new CommandParameter(ClientConstants.PARAM_ORN, number.ToString());
        }

        

        /// <summary>
        /// A comma-separated list of atoms under ParameterConstants.ShareYid, such as a,b,c,
        /// rebuilt with single commas. A trailing comma, or a space after a comma as in "a, b",
        /// refuses the whole parameter.
        /// </summary>
        private static CommandParameter ParseEncShareParameter(string line, ref int nextIndex)
        {
            int localIndex = nextIndex;
            if (!ParseString(ParameterConstants.ShareYid, line, ref localIndex))
            {
                return null;
            }

            if (!ParseEquals(line, ref localIndex))
            {
                return null;
            }

            string value = ParseAtomString(line, ref localIndex);

            if (value == null)
            {
                return null;
            }

            // ',' is an atom special, so each atom ends at a comma; that is what lets this loop
            // split the list.
            while (ParseString(",", line, ref localIndex))
            {
                string id = ParseAtomString(line, ref localIndex);

                if (id == null)
                {
                    return null;
                }

                value += ",";
                value += id;
            }

            nextIndex = localIndex;

            return new CommandParameter(ParameterConstants.ShareYid, value);
        }

        /// <summary>
        /// Same list grammar as the ShareYid form, under ParameterConstants.ShareXid.
        /// </summary>
        private static CommandParameter ParseDirectShareParameter(string line, ref int nextIndex)
        {
            int localIndex = nextIndex;
            if (!ParseString(ParameterConstants.ShareXid, line, ref localIndex))
            {
                return null;
            }

            if (!ParseEquals(line, ref localIndex))
            {
                return null;
            }

            string value = ParseAtomString(line, ref localIndex);

            if (value == null)
            {
                return null;
            }

            while (ParseString(",", line, ref localIndex))
            {
                string id = ParseAtomString(line, ref localIndex);

                if (id == null)
                {
                    return null;
                }

                value += ",";
                value += id;
            }

            nextIndex = localIndex;

            return new CommandParameter(ParameterConstants.ShareXid, value);
        }

        /// <summary>
        /// PARAM_SQ name, '=' and a decimal number. The value is the number's text, so "007" is
        /// stored as "7".
        /// </summary>
        private static CommandParameter ParseSequenceParameter(string text, ref int nextIndex)
        {
            int localIndex = nextIndex;
            if (!ParseString(ClientConstants.PARAM_SQ, text, ref localIndex))
            {
                return null;
            }

            if (!ParseEquals(text, ref localIndex))
            {
                return null;
            }

            int? seqNumberOrNull = ParseNumber(text, ref localIndex);

            if (seqNumberOrNull == null)
            {
                return null;
            }

            nextIndex = localIndex;

            return new CommandParameter(ClientConstants.PARAM_SQ, seqNumberOrNull.ToString());
        }

        /// <summary>
        /// ParameterConstants.AttachmentType with a decimal number, stored as the number's text.
        /// </summary>
        private static CommandParameter ParseAttachTypeParameter(string text, ref int nextIndex)
        {
            int localIndex = nextIndex;
            if (!ParseString(ParameterConstants.AttachmentType, text, ref localIndex))
            {
                return null;
            }

            if (!ParseEquals(text, ref localIndex))
            {
                return null;
            }

            int? number = ParseNumber(text, ref localIndex);

            if (number == null)
            {
                return null;
            }

            nextIndex = localIndex;

            return new CommandParameter(ParameterConstants.AttachmentType, number.ToString());
        }

        /// <summary>
        /// Public. Name, '=' and a length that must be a number without a leading zero, so 0 and 05
        /// are refused.
        /// </summary>
        public static CommandParameter ParseBinaryLengthParameter(string text, ref int nextIndex)
        {
            int localIndex = nextIndex;
            if (!ParseString(ParameterConstants.BinaryLength, text, ref localIndex))
            {
                return null;
            }
            if (!ParseEquals(text, ref localIndex))
            {
                return null;
            }

            string nlen = ParseNzNumber(text, ref localIndex);

            nextIndex = localIndex;

            if (nlen == null)
            {
                return null;
            }

            return new CommandParameter(ParameterConstants.BinaryLength, nlen);
        }

        /// <summary>
        /// Public. ParameterConstants.VersionLength, '=' and a number read by ParseNzNumber.
        /// </summary>
        public static CommandParameter ParseVersionLengthParameter(string text, ref int nextIndex)
        {
            int localIndex = nextIndex;
            if (!ParseString(ParameterConstants.VersionLength, text, ref localIndex))
            {
                return null;
            }

            if (!ParseEquals(text, ref localIndex))
            {
                return null;
            }

            string nlen = ParseNzNumber(text, ref localIndex);

            nextIndex = localIndex;

            return new CommandParameter(ParameterConstants.VersionLength, nlen);
        }

        /// <summary>
        /// Public. ClientConstants.PARAM_PORT, '=' and a number read by ParseNzNumber.
        /// </summary>
        public static CommandParameter ParsePortParameter(string text, ref int nextIndex)
        {
            int localIndex = nextIndex;
            if (!ParseString(ClientConstants.PARAM_PORT, text, ref localIndex))
            {
                return null;
            }

            if (!ParseEquals(text, ref localIndex))
            {
                return null;
            }

            string value = ParseNzNumber(text, ref localIndex);

            nextIndex = localIndex;

            return new CommandParameter(ClientConstants.PARAM_PORT, value);
        }

        /// <summary>
        /// Public. ClientConstants.PARAM_MODE, '=' and an atom.
        /// </summary>
        public static CommandParameter ParseModeParameter(string text, ref int nextIndex)
        {
            int localIndex = nextIndex;
            if (!ParseString(ClientConstants.PARAM_MODE, text, ref localIndex))
            {
                return null;
            }

            if (!ParseEquals(text, ref localIndex))
            {
                return null;
            }

            string value = ParseAtomString(text, ref localIndex);

            nextIndex = localIndex;

            return new CommandParameter(ClientConstants.PARAM_MODE, value);
        }

        /// <summary>
        /// Public. ClientConstants.PARAM_SUBID, '=' and an atom.
        /// </summary>
        public static CommandParameter ParseSubIdParameter(string text, ref int nextIndex)
        {
            int localIndex = nextIndex;
            if (!ParseString(ClientConstants.PARAM_SUBID, text, ref localIndex))
            {
                return null;
            }

            if (!ParseEquals(text, ref localIndex))
            {
                return null;
            }

            string value = ParseAtomString(text, ref localIndex);

            nextIndex = localIndex;

            return new CommandParameter(ClientConstants.PARAM_SUBID, value);
        }

        /// <summary>
        /// Public. Returns the sequence form from ParseSqDataRef, or null; no other data-reference
        /// form is read here.
        /// </summary>
        public static CommandParameter ParseDataRef(string text, ref int nextIndex)
        {
            CommandParameter result = ParseSqDataRef(text, ref nextIndex);
            if (result != null)
            {
                return result;
            }
            return null;
        }

        /// <summary>
        /// Public. A data reference by sequence number, parsed exactly like the PARAM_SQ parameter.
        /// </summary>
        public static CommandParameter ParseSqDataRef(string text, ref int nextIndex)
        {
            return ParseSequenceParameter(text, ref nextIndex);
        }

        /// <summary>
        /// Public. ParameterConstants.VersionHash, '=' and an atom.
        /// </summary>
        public static CommandParameter ParseVersionHashParameter(string text, ref int nextIndex)
        {
            int localIndex = nextIndex;
            if (!ParseString(ParameterConstants.VersionHash, text, ref localIndex))
            {
                return null;
            }

            if (!ParseEquals(text, ref localIndex))
            {
                return null;
            }

            string hash = ParseAtomString(text, ref localIndex);

            nextIndex = localIndex;

            return new CommandParameter(ParameterConstants.VersionHash, hash);
        }

        /// <summary>
        /// ParameterConstants.MaxLength, '=' and a number read by ParseNzNumber.
        /// </summary>
        private static CommandParameter ParseMaxLenParameter(string text, ref int nextIndex)
        {
            int localIndex = nextIndex;
            if (!ParseString(ParameterConstants.MaxLength, text, ref localIndex))
            {
                return null;
            }

            if (!ParseEquals(text, ref localIndex))
            {
                return null;
            }

            string nlen = ParseNzNumber(text, ref localIndex);

            nextIndex = localIndex;

            return new CommandParameter(ParameterConstants.MaxLength, nlen);
        }

        /// <summary>
        /// ServerConstants.ParameterText, '=' and a double-quoted string; the stored value has its
        /// escapes removed.
        /// </summary>
        private static CommandParameter ParseTextParameter(string text, ref int nextIndex)
        {
            int localIndex = nextIndex;
            if (!ParseString(ServerConstants.ParameterText, text, ref localIndex))
            {
                return null;
            }

            if (!ParseEquals(text, ref localIndex))
            {
                return null;
            }

            string value = ParseString(text, ref localIndex);

            if (value == null)
            {
                return null;
            }

            nextIndex = localIndex;

            return new CommandParameter(ServerConstants.ParameterText, value);
        }

        /// <summary>
        /// Takes exactly one character after the '=': R, V or T, stored as that single letter.
        /// Unlike keyword matching this is case-sensitive, so 'r' is refused.
        /// </summary>
        private static CommandParameter ParseReferCodeParameter(string text, ref int nextIndex)
        {
            int localIndex = nextIndex;
            if (!ParseString(ServerConstants.ParameterReferCode, text, ref localIndex))
            {
                return null;
            }

            if (!ParseEquals(text, ref localIndex))
            {
                return null;
            }

            if (localIndex >= text.Length)
            {
                return null;
            }

            switch (text[localIndex])
            {
                case 'R':
                case 'V':
                case 'T':
                    nextIndex = localIndex + 1;
                    return new CommandParameter(ServerConstants.ParameterReferCode, text.Substring(localIndex, 1));
                default:
                    return null;
            }
        }

        /// <summary>
        /// Builds the value from the register number, a hyphen and six digits, and returns it only
        /// when every step succeeds. It has no error output; any failure simply gives null.
        /// </summary>
        private static string ParseRan(string text, ref int nextIndex)
        {
            string error;
            int localIndex = nextIndex;

            StringBuilder sb = new StringBuilder();

            string registerNumber = ParseRegisterNumber(text, ref localIndex, out error);

            if (registerNumber == null)
            {
                return null;
            }
            // Beyond the shape check in ParseRegisterNumber, the number must also pass
            // FiscalNumber.IsValidRegisterNumber.
            if (!FiscalNumber.IsValidRegisterNumber(registerNumber))
            {
                return null;
            }

            sb.Append(registerNumber);

            if (!ParseString("-",text,ref localIndex))
            {
                return null;
            }

            sb.Append("-");

            int i;
            // Exactly six digits follow the hyphen. A seventh digit is not consumed and is left
            // for the caller.
            for (i = 0; i < 6; i++)
            {
                if (localIndex >= text.Length)
                {
                    return null;
                }

                char c = text[localIndex];
                if (!char.IsDigit(c))
                {
                    return null;
                }
                localIndex++;
                sb.Append(c);
            }

            string result = sb.ToString();

            nextIndex = localIndex;

            return result;
        }

        /// <summary>
        /// Public. Reads 11 register-number characters, a hyphen and the 8-character part from
        /// ParseFnPart, 20 characters in all, then checks the last one against
        /// FiscalNumber.GenerateChecksum of the first 19. On failure it returns null with a short
        /// message in error and leaves nextIndex unchanged; on success error is null.
        /// </summary>
        public static string ParseFiscalNumber(string text, ref int nextIndex, out string error)
        {
            int localIndex = nextIndex;

            StringBuilder sb = new StringBuilder();

            string registerNumber = ParseRegisterNumber(text, ref localIndex, out error);

            if (registerNumber == null)
            {
                // ParseRegisterNumber's message about too few characters gets " in fiscalnumber"
                // appended, so the caller can tell where it arose.
                error = error + " in fiscalnumber";
                return null;
            }

            sb.Append(registerNumber);

            if (!ParseString("-", text, ref localIndex))
            {
                error = "missing hyphen in fiscalnumber";
                return null;
            }
            sb.Append("-");

            string fnPart = ParseFnPart(text, ref localIndex);

            if (fnPart == null)
            {
                error = "bad fnpart";
                return null;
            }

            string fn = sb + fnPart;

            // The checksum covers the register number, the hyphen and the first seven characters
            // of the part. fn[19] is the eighth character, which ParseFnPart already required to
            // be a digit.
            char crc = FiscalNumber.GenerateChecksum(fn.Substring(0, 19));

            // A ':' from the checksum generator is refused with its own message before the
            // comparison.
            if (crc == ':')
            {
                error = "not allowed checksum character";
                return null;
            }

            if (fn[19] != crc)
            {
                error = "checksum failure";
                return null;
            }

            nextIndex = localIndex;

            error = null;

            return fn;
        }

        /// <summary>
        /// Reads eight characters in a fixed pattern: digit, a ParseMDigit character, a ParseDDigit
        /// character, a coded digit, digit, coded digit, coded digit, digit. Coded digits come back
        /// in upper case and the others as typed. The index moves only when all eight are present.
        /// </summary>
        private static string ParseFnPart(string text, ref int nextIndex)
        {
            if (text == null)
            {
                return null;
            }

            string fnPart = null;

            int index = nextIndex;
            if (index >= text.Length)
            {
                return null;
            }

            char digit = text[index];
            if (!char.IsDigit(digit))
            {
                return null;
            }

            // fnPart starts as null; in C#, appending a char to a null string gives a
            // one-character string.
            fnPart += digit;
            index++;

            char? digitOrNull = ParseMDigit(text, ref index);
            if (digitOrNull == null)
            {
                return null;
            }

            fnPart += digitOrNull.Value;

            digitOrNull = ParseDDigit(text, ref index);
            if (digitOrNull == null)
            {
                return null;
            }

            fnPart += digitOrNull.Value;

            digitOrNull = ParseCodedDigit(text, ref index);

            if (digitOrNull == null)
            {
                return null;
            }

            fnPart += digitOrNull.Value;

            if (index >= text.Length)
            {
                return null;
            }
            digit = text[index];
            if (!char.IsDigit(digit))
            {
                return null;
            }

            fnPart += digit;

            index++;

            digitOrNull = ParseCodedDigit(text, ref index);

            if (digitOrNull == null)
            {
                return null;
            }

            fnPart += digitOrNull.Value;

            digitOrNull = ParseCodedDigit(text, ref index);

            if (digitOrNull == null)
            {
                return null;
            }

            fnPart += digitOrNull.Value;

            if (index >= text.Length)
            {
                return null;
            }
            digit = text[index];
            if (!char.IsDigit(digit))
            {
                return null;
            }
            index++;

            fnPart += digit;

            nextIndex = index;

            return fnPart;
        }

        /// <summary>
        /// A digit or an upper-case A, B or C. Lower case is refused because this parser does not
        /// change case.
        /// </summary>
        private static char? ParseMDigit(string text, ref int nextIndex)
        {
            if (text == null)
            {
                return null;
            }
            if (nextIndex >= text.Length)
            {
                return null;
            }

            char c = text[nextIndex];
            if (char.IsDigit(c))
            {
                nextIndex += 1;
                return c;
            }
            if (c >= 'A' && c <= 'C')
            {
                nextIndex += 1;
                return c;
            }
            return null;
        }

        /// <summary>
        /// A digit or an upper-case letter from A to X without O, covered by the three ranges A–H,
        /// I–N and P–X. Lower case, Y and Z are refused.
        /// </summary>
        private static char? ParseDDigit(string text, ref int nextIndex)
        {
            if (text == null)
            {
                return null;
            }
            if (nextIndex >= text.Length)
            {
                return null;
            }

            char c = text[nextIndex];
            if (char.IsDigit(c))
            {
                nextIndex += 1;
                return c;
            }
            if (c >= 'A' && c < 'I')
            {
                nextIndex += 1;
                return c;
            }
            if (c >= 'I' && c < 'O')
            {
                nextIndex += 1;
                return c;
            }
            if (c > 'O' && c <= 'X')
            {
                nextIndex += 1;
                return c;
            }
            return null;
        }

        /// <summary>
        /// Upper-cases first, then accepts a digit or any letter A to Z except O. The returned char
        /// is the upper-case form, so 'k' becomes 'K'.
        /// </summary>
        private static char? ParseCodedDigit(string text, ref int nextIndex)
        {
            if (text == null)
            {
                return null;
            }
            if (nextIndex >= text.Length)
            {
                return null;
            }
            if (nextIndex < 0)
            {
                return null;
            }

            char c = text[nextIndex];
            c = char.ToUpperInvariant(c);
            if (char.IsDigit(c))
            {
                nextIndex += 1;
                return c;
            }
            if (c >= 'A' && c < 'I')
            {
                nextIndex += 1;
                return c;
            }
            if (c >= 'I' && c < 'O')
            {
                nextIndex += 1;
                return c;
            }
            if (c > 'O' && c <= 'Z')
            {
                nextIndex += 1;
                return c;
            }
            return null;
        }

        /// <summary>
        /// Exactly 11 coded digits, returned in upper case. Fewer gives null and the too-short
        /// message. A twelfth character is not read here; the RAN and fiscal-number callers require
        /// a hyphen next.
        /// </summary>
        private static string ParseRegisterNumber(string text, ref int nextIndex, out string error)
        {
            error = null;

            int localIndex = nextIndex;

            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < 11; i++)
            {
                char? digit = ParseCodedDigit(text, ref localIndex);

                if (digit == null)
                {
                    error = "invalid length of registernumber (too short!)";
                    return null;
                }

                sb.Append(digit.Value);
            }

            nextIndex = localIndex;

            return sb.ToString();
        }

        /// <summary>
        /// ServerConstants.CommandConfig, one space, text to the line end, then CRLF; the text goes
        /// into Text.
        /// </summary>
        private static Command ParseResponseConfig(string text, ref int nextIndex)
        {
            int localIndex = nextIndex;
            if (!ParseString(ServerConstants.CommandConfig, text, ref localIndex))
            {
                return null;
            }
            if (!ParseSP(text, ref localIndex))
            {
                return null;
            }
            string configText = ParseText(text, ref localIndex);
            if (configText == null)
            {
                return null;
            }
            if (!ParseCRLF(text,ref localIndex))
            {
                return null;
            }

            Command command = new Command(){Code = ServerConstants.CommandConfig, Text = configText};
            nextIndex = localIndex;

            return command;
        }

        /// <summary>
        /// Same keyword, space, text, CRLF shape under ServerConstants.CommandStats.
        /// </summary>
        private static Command ParseResponseStats(string text, ref int nextIndex)
        {
            int localIndex = nextIndex;
            if (!ParseString(ServerConstants.CommandStats, text, ref localIndex))
            {
                return null;
            }
            if (!ParseSP(text, ref localIndex))
            {
                return null;
            }
            string statsText = ParseText(text, ref localIndex);
            if (statsText == null)
            {
                return null;
            }
            if (!ParseCRLF(text, ref localIndex))
            {
                return null;
            }

            Command command = new Command() { Code = ServerConstants.CommandStats, Text = statsText };
            nextIndex = localIndex;

            return command;
        }

        /// <summary>
        /// Same keyword, space, text, CRLF shape under ServerConstants.CommandList.
        /// </summary>
        private static Command ParseResponseList(string text, ref int nextIndex)
        {
            int localIndex = nextIndex;
            if (!ParseString(ServerConstants.CommandList, text, ref localIndex))
            {
                return null;
            }
            if (!ParseSP(text, ref localIndex))
            {
                return null;
            }
            string listText = ParseText(text, ref localIndex);
            if (listText == null)
            {
                return null;
            }
            if (!ParseCRLF(text, ref localIndex))
            {
                return null;
            }

            Command command = new Command() { Code = ServerConstants.CommandList, Text = listText };
            nextIndex = localIndex;

            return command;
        }

        /// <summary>
        /// After the keyword and one space, the body is either a PARAM_SQ sequence parameter or
        /// free text, and CRLF must follow either way. A sequence parameter with trailing text
        /// returns null rather than being read again as text, because the text branch is reached
        /// only when the sequence form did not match.
        /// </summary>
        private static Command ParseResponseLog(string text, ref int nextIndex)
        {
            int localIndex = nextIndex;

            if (!ParseString(ServerConstants.CommandLog, text, ref localIndex))
            {
                return null;
            }

            if (!ParseSP(text, ref localIndex))
            {
                return null;
            }

            Command command = new Command() { Code = ServerConstants.CommandLog };
            CommandParameter seqParam = ParseSequenceParameter(text, ref localIndex);

            if (seqParam != null)
            {
                if (!ParseCRLF(text, ref localIndex))
                {
                    return null;
                }

                command.SetParameter(new[] { seqParam });
                nextIndex = localIndex;

                return command;
            }

            string logText = ParseText(text, ref localIndex);

            if (logText == null)
            {
                return null;
            }
            if (!ParseCRLF(text, ref localIndex))
            {
                return null;
            }

            command.Text = logText;
            nextIndex = localIndex;

            return command;
        }

        /// <summary>
        /// ServerConstants.CommandTextResponse, one space, text up to the line end, then CRLF.
        /// </summary>
        private static Command ParseResponseText(string text, ref int nextIndex)
        {
            int localIndex = nextIndex;
            if (!ParseString(ServerConstants.CommandTextResponse, text, ref localIndex))
            {
                return null;
            }
            if (!ParseSP(text, ref localIndex))
            {
                return null;
            }
            string textReponseText = ParseText(text, ref localIndex);
            if (textReponseText == null)
            {
                return null;
            }

            if (!ParseCRLF(text, ref localIndex))
            {
                return null;
            }

            Command command = new Command() { Code = ServerConstants.CommandTextResponse, Text = textReponseText };

            nextIndex = localIndex;

            return command;
        }

        /// <summary>
        /// Matches the ProtocolConstants.CRLF sequence at the index and moves past it.
        /// </summary>
        private static bool ParseCRLF(string text, ref int nextIndex)
        {
            return ParseString(ProtocolConstants.CRLF, text, ref nextIndex);
        }

        /// <summary>
        /// Public. Same shape as the OK response but led by ProtocolConstants.EFRSERVER: parameters
        /// each introduced by one space, with the line end left unread.
        /// </summary>
        public static Command ParseResponseBroadcast(string line, ref int nextIndex, out string error)
        {
            int localIndex = nextIndex;

            string statusResponse = null;
            if (ParseString(ProtocolConstants.EFRSERVER, line, ref localIndex))
            {
                statusResponse = ProtocolConstants.EFRSERVER;
            }

            error = null;

            if (statusResponse == null)
            {
                return null;
            }

            List<CommandParameter> parameters = new List<CommandParameter>();

            CommandParameter param;
            while (ParseSP(line, ref localIndex))
            {
                param = ParseResponseParameter(line, ref localIndex, out error);
                if (param == null)
                {
                    return null;
                }

                parameters.Add(param);
            }

            Command command = new Command() {Code = statusResponse};
            command.SetParameter(parameters);

            nextIndex = localIndex;

            return command;
        }

        /// <summary>
        /// ProtocolConstants.OK followed by parameters, each introduced by exactly one space. A
        /// parameter that does not parse after a space returns null, and error may then hold a
        /// fiscal-number message.
        /// </summary>
        private static Command ParseResponseOk(string line, ref int nextIndex, out string error)
        {
            int localIndex = nextIndex;

            string statusResponse = null;
            if (ParseString(ProtocolConstants.OK, line, ref localIndex))
            {
                statusResponse = ProtocolConstants.OK;
            }

            error = null;

            if (statusResponse == null)
            {
                return null;
            }

            List<CommandParameter> parameters = new List<CommandParameter>();

            CommandParameter param;
            while (ParseSP(line, ref localIndex))
            {
                param = ParseResponseParameter(line, ref localIndex, out error);
                if (param == null)
                {
                    return null;
                }

                parameters.Add(param);
            }

            Command command = new Command {Code = statusResponse};
            command.SetParameter(parameters);

            nextIndex = localIndex;

            return command;
        }

        /// <summary>
        /// Tries each response parameter form on a copy of the index and commits only the one that
        /// succeeds. The order puts fiscal number, sequence, warnings, error code and alert first
        /// and the catch-all last, because the catch-all would otherwise take every name. error is
        /// only set by the fiscal attempt and stays as is while the later forms are tried.
        /// </summary>
        private static CommandParameter ParseResponseParameter(string line, ref int nextIndex, out string error)
        {
            int localIndex = nextIndex;

            CommandParameter param = ParseFiscalParameter(line, ref localIndex, out error);
            if (param != null)
            {
                nextIndex = localIndex;
                return param;
            }

            param = ParseSequenceParameter(line, ref localIndex);

            if (param != null)
            {
                nextIndex = localIndex;
                return param;
            }

            param = ParseWarningsParameter(line, ref localIndex);

            if (param != null)
            {
                nextIndex = localIndex;
                return param;
            }

            param = ParseErrorCodeParameter(line, ref localIndex);
            if (param != null)
            {
                nextIndex = localIndex;
                return param;
            }

            param = ParseHumanDisplayParameter(line, ref localIndex);

            if (param != null)
            {
                nextIndex = localIndex;
                return param;
            }

            param = ParseRegisterNumberParameter(line, ref localIndex);

            if (param != null)
            {
                nextIndex = localIndex;
                return param;
            }

            param = ParseInstanceParameter(line, ref localIndex);

            if (param != null)
            {
                nextIndex = localIndex;
                return param;
            }

            param = ParsePatternParameter(line, ref localIndex);

            if (param != null)
            {
                nextIndex = localIndex;
                return param;
            }

            param = ParseDtParameter(line, ref localIndex);

            if (param != null)
            {
                nextIndex = localIndex;
                return param;
            }

            param = ParseQueryParameter(line, ref localIndex);
            if (param != null)
            {
                nextIndex = localIndex;
                return param;
            }

            param = ParseProtocolVersionParameter(line, ref localIndex);
            if (param != null)
            {
                nextIndex = localIndex;
                return param;
            }

            param = ParseServerVersionParameter(line, ref localIndex);

            if (param != null)
            {
                nextIndex = localIndex;
                return param;
            }

            param = ParseBinaryLengthParameter(line, ref localIndex);

            if (param != null)
            {
                nextIndex = localIndex;
                return param;
            }

            param = ParsePortParameter(line, ref localIndex);

            if (param != null)
            {
                nextIndex = localIndex;
                return param;
            }

            param = ParseModeParameter(line, ref localIndex);

            if (param != null)
            {
                nextIndex = localIndex;
                return param;
            }

            param = ParseSubIdParameter(line, ref localIndex);

            if (param != null)
            {
                nextIndex = localIndex;
                return param;
            }

            param = ParseVersionHashParameter(line, ref localIndex);
            if (param != null)
            {
                nextIndex = localIndex;
                return param;
            }

            param = ParseVersionLengthParameter(line, ref localIndex);
            if (param != null)
            {
                nextIndex = localIndex;
                return param;
            }

            param = ParseOfflineSequenceParameter(line, ref localIndex);
            if (param != null)
            {
                nextIndex = localIndex;
                return param;
            }

            param = ParseSubRegisterNumber(line, ref localIndex);
            if (param != null)
            {
                nextIndex = localIndex;
                return param;
            }

            param = ParseCustomParameter(line, ref localIndex);

            if (param != null)
            {
                nextIndex = localIndex;
                return param;
            }

            return null;
        }

        /// <summary>
        /// Name, '=' and a date, optionally followed by 'T', a time and an offset. The value is
        /// rebuilt in a fixed layout rather than copied.
        /// </summary>
        private static CommandParameter ParseDtParameter(string line, ref int nextIndex)
        {
            int localIndex = nextIndex;

            if (!ParseString(ParameterConstants.TransactionDate, line, ref localIndex))
            {
                return null;
            }

            if (!ParseEquals(line, ref localIndex))
            {
                return null;
            }

            int[] fullDate = ParseFullDate(line, ref localIndex);

            if (fullDate==null)
            {
                return null;
            }

            // The date is rewritten from its numbers with fixed widths. Since the input widths are
            // fixed too, this gives back the same digits.
            string d = string.Format("{0:0000}-{1:00}-{2:00}", fullDate[0], fullDate[1], fullDate[2]);

            if (ParseString("T",line,ref localIndex))
            {
                d += "T";

                string origString;
                int[] partialTime = ParsePartialTime(line, ref localIndex, out origString);

                if (partialTime==null)
                {
                    return null;
                }

                // Milliseconds are written only when non-zero, always with three digits: .5
                // becomes .500, .000 and a missing fraction are both dropped, and .123456 is cut
                // to .123.
                if (partialTime[3] != 0)
                {
                    d += string.Format("{0:00}:{1:00}:{2:00}.{3:000}", partialTime[0], partialTime[1], partialTime[2], partialTime[3]);
                }
                else
                {
                    d += string.Format("{0:00}:{1:00}:{2:00}", partialTime[0], partialTime[1], partialTime[2]);
                }

                // The offset is optional here, unlike in ParseDateTime, and is appended as typed,
                // with 'z' written as 'Z'.
                int[] timeOffset = ParseTimeOffset(line, ref localIndex,out origString);

                if (timeOffset != null)
                {
                    d += origString;
                }

                nextIndex = localIndex;

                return new CommandParameter(ParameterConstants.TransactionDate, d);
            }
            // Without a 'T' the parameter holds only the date.
            nextIndex = localIndex;

            return new CommandParameter(ParameterConstants.TransactionDate, d);
        }

        /// <summary>
        /// ProtocolConstants.QUERY, '=' and a double-quoted string stored without its escapes.
        /// </summary>
        private static CommandParameter ParseQueryParameter(string line, ref int nextIndex)
        {
            int localIndex = nextIndex;
            
            if (!ParseString(ProtocolConstants.QUERY, line, ref localIndex))
            {
                return null;
            }
            
            if (!ParseEquals(line, ref localIndex))
            {
                return null;
            }

            string query = ParseString(line, ref localIndex);

            if (query == null)
            {
                return null;
            }

            nextIndex = localIndex;

            return new CommandParameter(ProtocolConstants.QUERY, query);
        }

        /// <summary>
        /// RegisterConstants.ParameterPattern, '=' and a double-quoted string stored without its
        /// escapes.
        /// </summary>
        private static CommandParameter ParsePatternParameter(string line, ref int nextIndex)
        {
            int localIndex = nextIndex;

            if (!ParseString(RegisterConstants.ParameterPattern, line, ref localIndex))
            {
                return null;
            }

            if (!ParseEquals(line, ref localIndex))
            {
                return null;
            }

            string pattern = ParseString(line, ref localIndex);

            if (pattern == null)
            {
                return null;
            }

            nextIndex = localIndex;

            return new CommandParameter(RegisterConstants.ParameterPattern, pattern);
        }

        /// <summary>
        /// ServerConstants.ParameterServerVersion, '=' and an atom, so dotted values such as 1.2.3
        /// are read whole.
        /// </summary>
        private static CommandParameter ParseServerVersionParameter(string line, ref int nextIndex)
        {
            int localIndex = nextIndex;

            if (!ParseString(ServerConstants.ParameterServerVersion, line, ref localIndex))
            {
                return null;
            }

            if (!ParseEquals(line, ref localIndex))
            {
                return null;
            }

            string sv = ParseAtomString(line, ref localIndex);

            if (sv == null)
            {
                return null;
            }

            nextIndex = localIndex;

            return new CommandParameter(ServerConstants.ParameterServerVersion, sv);
        }

        /// <summary>
        /// ServerConstants.ParameterProtocolVersion, '=' and an atom.
        /// </summary>
        private static CommandParameter ParseProtocolVersionParameter(string line, ref int nextIndex)
        {
            int localIndex = nextIndex;
            if (!ParseString(ServerConstants.ParameterProtocolVersion, line, ref localIndex))
            {
                return null;
            }

            if (!ParseEquals(line, ref localIndex))
            {
                return null;
            }

            string pv = ParseAtomString(line, ref localIndex);

            if (pv == null)
            {
                return null;
            }

            nextIndex = localIndex;

            return new CommandParameter(ServerConstants.ParameterProtocolVersion, pv);
        }

        /// <summary>
        /// ServerConstants.ParameterInstance, '=' and an atom.
        /// </summary>
        private static CommandParameter ParseInstanceParameter(string line, ref int nextIndex)
        {
            int localIndex = nextIndex;
            if (!ParseString(ServerConstants.ParameterInstance, line, ref localIndex))
            {
                return null;
            }

            if (!ParseEquals(line, ref localIndex))
            {
                return null;
            }

            string instance = ParseAtomString(line, ref localIndex);

            if (instance == null)
            {
                return null;
            }

            nextIndex = localIndex;

            return new CommandParameter(ServerConstants.ParameterInstance, instance);
        }

        /// <summary>
        /// PARAM_RN, '=' and 11 coded digits. The error text from ParseRegisterNumber is dropped,
        /// so a failure just returns null.
        /// </summary>
        private static CommandParameter ParseRegisterNumberParameter(string line, ref int nextIndex)
        {
            int localIndex = nextIndex;

            if (!ParseString(ProtocolConstants.PARAM_RN, line, ref localIndex))
            {
                return null;
            }

            if (!ParseEquals(line, ref localIndex))
            {
                return null;
            }

            string error;
            string rn = ParseRegisterNumber(line, ref localIndex, out error);
            if (rn == null)
            {
                return null;
            }

            nextIndex = localIndex;

            return new CommandParameter(ProtocolConstants.PARAM_RN, rn);
        }

        /// <summary>
        /// ProtocolConstants.PARAM_ALERT, '=' and a double-quoted string, so the text may contain
        /// spaces.
        /// </summary>
        private static CommandParameter ParseHumanDisplayParameter(string line, ref int nextIndex)
        {
            int localIndex = nextIndex;
            if (!ParseString(ProtocolConstants.PARAM_ALERT, line, ref localIndex))
            {
                return null;
            }

            if (!ParseEquals(line, ref localIndex))
            {
                return null;
            }

            string str = ParseString(line, ref localIndex);

            if (str == null)
            {
                return null;
            }

            nextIndex = localIndex;

            return new CommandParameter(ProtocolConstants.PARAM_ALERT, str);
        }

        /// <summary>
        /// ServerConstants.ParameterErrorCode, '=' and an atom.
        /// </summary>
        private static CommandParameter ParseErrorCodeParameter(string line, ref int nextIndex)
        {
            int localIndex = nextIndex;
            if (!ParseString(ServerConstants.ParameterErrorCode,line,ref localIndex))
            {
                return null;
            }

            if (!ParseEquals(line, ref localIndex))
            {
                return null;
            }

            string value = ParseAtomString(line, ref localIndex);

            if (value == null)
            {
                return null;
            }

            nextIndex = localIndex;

            return new CommandParameter(ServerConstants.ParameterErrorCode, value);
        }

        /// <summary>
        /// A comma-separated list of atoms under ProtocolConstants.PARAM_WARNINGS, joined back with
        /// single commas. A trailing comma refuses the whole parameter.
        /// </summary>
        private static CommandParameter ParseWarningsParameter(string line, ref int nextIndex)
        {
            int localIndex = nextIndex;
            if (!ParseString(ProtocolConstants.PARAM_WARNINGS,line,ref localIndex))
            {
                return null;
            }

            if (!ParseEquals(line, ref localIndex))
            {
                return null;
            }

            string value = ParseAtomString(line, ref localIndex);  

            if (value == null)
            {
                return null;
            }

            List<string> warnings = new List<string> { value };

            while (ParseString(",", line, ref localIndex))
            {
                 value=  ParseAtomString(line, ref localIndex);
                  if (value==null)
                  {
                      return null;
                  }
                warnings.Add(value);
            }

            nextIndex = localIndex;

            return new CommandParameter(ProtocolConstants.PARAM_WARNINGS, string.Join(",", warnings));
        }

        /// <summary>
        /// Copies characters up to the first CR or LF or the end of the line. It returns null only
        /// when the index is already at or past the end; an immediate CR gives an empty string.
        /// </summary>
        private static string ParseText(string line, ref int nextIndex)
        {
            if (nextIndex >= line.Length)
            {
                return null;
            }

            int localIndex = nextIndex;

            StringBuilder sb = new StringBuilder();
            char c = line[localIndex];

            while (IsTextChar(c))
            {
                sb.Append(c);
                localIndex++;
                if (localIndex >= line.Length)
                {
                    break;
                }
                c = line[localIndex];
            }

            nextIndex = localIndex;

            return sb.ToString();
        }

        /// <summary>
        /// ServerConstants.ResponseGreetingCode at the very start of the line, one space and text;
        /// the raw line is passed to the Command constructor. No CRLF check is made, so the text
        /// simply stops at the first CR or LF.
        /// </summary>
        private static Command ParseResponseGreeting(string line)
        {
            int nextIndex = 0;

            if (!ParseString(ServerConstants.ResponseGreetingCode, line, ref nextIndex))
            {
                return null;
            }

            if (!ParseSP(line, ref nextIndex))
            {
                return null;
            }

            string text = ParseText(line, ref nextIndex);
            if (text == null)
            {
                return null;
            }

            return new Command(line) {Code = ServerConstants.ResponseGreetingCode, Text = text};
        }

       

        /// <summary>
        /// Reads a run of atom characters and, if there is none, falls back to a double-quoted
        /// string. abc gives "abc" and "a b" in quotes gives "a b". '"' is not an atom character,
        /// so an opening quote always leaves the atom run empty and reaches the fallback.
        /// </summary>
        private static string ParseAString(string hayStack, ref int nextIndex)
        {
            int localIndex = nextIndex;
            StringBuilder sb = new StringBuilder();

            while (localIndex < hayStack.Length)
            {
                char c = hayStack[localIndex];
                if (!IsAStringChar(c))
                {
                    break;
                }
                sb.Append(c);
                localIndex++;
            }

            if (sb.Length == 0)
            {
                return ParseString(hayStack, ref nextIndex);
            }

            // Atom characters are copied one for one, so sb.Length equals the number of characters
            // consumed and this equals the end of the run.
            nextIndex = nextIndex + sb.Length;

            return sb.ToString();
        }

        

        /// <summary>
        /// An astring character is exactly an atom character.
        /// </summary>
        private static bool IsAStringChar(char c)
        {
            return IsAtomChar(c);
        }

        /// <summary>
        /// The complement of IsAtomSpecial.
        /// </summary>
        private static bool IsAtomChar(char c)
        {
            return (!IsAtomSpecial(c));
            
        }

        /// <summary>
        /// Characters that end an atom: '(', ')', '{', space, ',', control characters 0–31, DEL
        /// (127), the quoted specials '"' and '\' and the config specials '=', '*' and '^'.
        /// Everything else, including '.', '-', ':', '+', '}' and non-ASCII letters, may appear in
        /// an atom.
        /// </summary>
        private static bool IsAtomSpecial(char c)
        {
            if (c == '(')
            {
                return true;
            }
            if (c == ')')
            {
                return true;
            }
            if (c == '{')
            {
                return true;
            }
            if (c == ' ')
            {
                return true;
            }
            if (c == ',')
            {
                return true;
            }
            if ((c >= '\0') && (c <= (char)31))
            {
                return true;
            }
            if (c == (char)127)
            {
                return true;
            }
            if (IsQuotedSpecial(c))
            {
                return true;
            }
            if (IsConfigSpecial(c))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// '=' must end atoms so that name=value splits at the equals sign, and '*' is the public
        /// marker read before parameters.
        /// </summary>
        private static bool IsConfigSpecial(char c)
        {
            if (c == '=')
            {
                return true;
            }
            if (c == '*')
            {
                return true;
            }
            if (c == '^')
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Exactly one ASCII space; a tab does not count. Null input or an index out of range gives
        /// false.
        /// </summary>
        private static bool ParseSP(string line, ref int nextIndex)
        {
            if (line == null)
            {
                return false;
            }
            if (nextIndex >= line.Length)
            {
                return false;
            }
            if (nextIndex < 0)
            {
                return false;
            }
            if (line[nextIndex] == ' ')
            {
                nextIndex++;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Consumes every '=' in a row and succeeds if there was at least one, so NAME=value and
        /// NAME==value are read alike.
        /// </summary>
        private static bool ParseEquals(string line, ref int nextIndex)
        {
            bool parsedOne = false;

            while (nextIndex < line.Length)
            {
                if (line[nextIndex]!='=')
                {
                    break;
                }
                parsedOne = true;
                nextIndex += 1;
            }
            return parsedOne;
        }

        /// <summary>
        /// Public. One or more spaces. Returns false and leaves the index when there is no space at
        /// all.
        /// </summary>
        public static bool ParseLSP(string line, ref int nextIndex)
        {
            bool result = false;
            while (ParseSP(line, ref nextIndex))
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// A double-quoted string: an opening '"', quoted characters and a closing '"'. The result
        /// has the escapes removed, so the input "a\"b" gives a"b. The index moves only when both
        /// quotes are found.
        /// </summary>
        private static string ParseString(string hayStack, ref int nextIndex)
        {
            int localIndex = nextIndex;
            if (!ParseDQuote(hayStack, ref localIndex))
            {
                return null;
            }

            StringBuilder sb = new StringBuilder();

            char? c = ParseQuotedChar(hayStack, ref localIndex);

            while (c != null)
            {
                sb.Append(c);
                c = ParseQuotedChar(hayStack, ref localIndex);
            }

            if (!ParseDQuote(hayStack, ref localIndex))
            {
                return null;
            }

            nextIndex = localIndex;

            return sb.ToString();
        }

        /// <summary>
        /// Looks at the current and next character. A backslash followed by '"' or '\' yields that
        /// second character and moves two places. Any other character except CR, LF, '"' and '\' is
        /// returned as it is. A backslash before anything else returns null, and the closing-quote
        /// check then fails.
        /// </summary>
        private static char? ParseQuotedChar(string hayStack, ref int nextIndex)
        {
            char a = '\0';
            char b = '\0';
            if (nextIndex < hayStack.Length)
            {
                a = hayStack[nextIndex];
            }
            if ((nextIndex + 1) < hayStack.Length)
            {
                b = hayStack[nextIndex + 1];
            }
            if ((a == '\\') && IsQuotedSpecial(b))
            {
                nextIndex = nextIndex + 2;
                return b;
            }
            if (IsTextChar(a) && !IsQuotedSpecial(a))
            {
                nextIndex = nextIndex + 1;
                return a;
            }
            return null;
        }

        /// <summary>
        /// Every character except LF and CR.
        /// </summary>
        private static bool IsTextChar(char c)
        {
            return ((c != '\n') && (c != '\r'));
        }

        /// <summary>
        /// The two characters that must be escaped with a backslash inside a quoted string.
        /// </summary>
        private static bool IsQuotedSpecial(char c)
        {
            return ((c == '"') || (c == '\\'));
        }

        /// <summary>
        /// Matches one '"' at the index; null input or an index at the end gives false.
        /// </summary>
        private static bool ParseDQuote(string hayStack, ref int nextIndex)
        {
            if (hayStack == null)
            {
                return false;
            }

            if (((nextIndex < hayStack.Length) && (hayStack[nextIndex] == '"')))
            {
                nextIndex = nextIndex + 1;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Compares a keyword with InvariantCultureIgnoreCase, so "list" and "LIST" match alike.
        /// Only a prefix is compared: with the search "LIST", the text "LISTX" matches and leaves
        /// the index on 'X', so each caller must check what follows. The candidate is cut to what
        /// remains of the line, so a line too short for the keyword does not throw.
        /// </summary>
        private static bool ParseString(string searchString, string hayStack, ref int nextIndex)
        {
            if (hayStack == null)
            {
                return false;
            }
            if (nextIndex >= hayStack.Length)
            {
                return false;
            }
            if (nextIndex < 0)
            {
                return false;
            }

            string candidate = hayStack.Substring(nextIndex, Math.Min(searchString.Length, hayStack.Length - nextIndex));

            if (string.Equals(candidate, searchString, StringComparison.InvariantCultureIgnoreCase))
            {
                // The index advances by the keyword's length, which for a successful match is also
                // the candidate's length.
                nextIndex += searchString.Length;
                return true;
            }

            return false;
        }

        #endregion
    }
}
