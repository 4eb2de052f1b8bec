using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;

namespace MELTARO.DALDEVEX.Common.Protocol
{
    /// <summary>
    /// One line of the DALDEVEX protocol: a client command, a server response or a broadcast.
    /// </summary>
    public class Command
    {
        /// <summary>
        /// Keys whose values are quoted strings on the wire.
        /// </summary>
        private static readonly string[] QuotedKeys = { ProtocolConstants.PARAM_ALERT, RegisterConstants.ParameterPattern, ProtocolConstants.QUERY, ServerConstants.ParameterText, ClientConstants.PARAM_LC };

        /// <summary>
        /// Keys whose values are comma separated atom lists on the wire.
        /// </summary>
        private static readonly string[] ListKeys = { ProtocolConstants.PARAM_WARNINGS, ParameterConstants.ShareXid, ParameterConstants.ShareYid };

        private readonly Collection<CommandParameter> _parameters = new Collection<CommandParameter>();

        /// <summary>
        /// Constructor for an empty command.
        /// </summary>
        public Command()
        {
        }

        /// <summary>
        /// Constructor for a command parsed from a received line (the line is not kept).
        /// </summary>
        /// <param name="line">the received line</param>
        public Command(string line)
        {
        }

        /// <summary>
        /// The numeric request tag which prefixes the line.
        /// </summary>
        public string Token { get; set; }

        /// <summary>
        /// The command or response code, e.g. TRA or OK.
        /// </summary>
        public string Code { get; set; }

        /// <summary>
        /// The sub command, e.g. SHOW for CONFIG.
        /// </summary>
        public string Subcode { get; set; }

        /// <summary>
        /// Free text of the line.
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// The parameters of the line.
        /// </summary>
        public Collection<CommandParameter> Parameters
        {
            get
            {
                return _parameters;
            }
        }

        /// <summary>
        /// Replaces the parameters by the given one.
        /// </summary>
        public void SetParameter(CommandParameter parameter)
        {
            SetParameter(new[] { parameter });
        }

        /// <summary>
        /// Replaces the parameters by the given ones.
        /// </summary>
        public void SetParameter(IEnumerable<CommandParameter> parameters)
        {
            // The input is copied to a list before Clear, so passing this command's own
            // Parameters, or a lazy sequence over them, does not end up empty. A null argument
            // clears all parameters.
            List<CommandParameter> newParameters = parameters == null ? new List<CommandParameter>() : parameters.ToList();
            _parameters.Clear();
            foreach (CommandParameter parameter in newParameters)
            {
                _parameters.Add(parameter);
            }
        }

        /// <summary>
        /// Replaces the parameters by three key-less values (e.g. CONFIG SET section, name, value).
        /// </summary>
        public void SetParameter(string value1, string value2, string value3)
        {
            SetParameter(new[] { new CommandParameter(value1), new CommandParameter(value2), new CommandParameter(value3) });
        }

        /// <summary>
        /// The line in wire form (without CRLF) as the Parser reads it.
        /// </summary>
        public string CompleteLine
        {
            get
            {
                // Wire form: [token ]code[ subcode][ text], then each parameter as " [*]key=value"
                // or " value".
                StringBuilder sb = new StringBuilder();
                if (!string.IsNullOrEmpty(Token))
                {
                    sb.Append(Token).Append(' ');
                }
                sb.Append(Code);
                if (!string.IsNullOrEmpty(Subcode))
                {
                    sb.Append(' ').Append(Subcode);
                }
                // Text is appended whenever it is not null, so an empty Text still adds a trailing
                // space.
                if (Text != null)
                {
                    sb.Append(' ').Append(Text);
                }
                foreach (CommandParameter parameter in _parameters)
                {
                    sb.Append(' ');
                    if (parameter.IsPublic)
                    {
                        sb.Append('*');
                    }
                    if (parameter.Key == null)
                    {
                        // Key-less values are written as they are, with no quoting and no CR/LF
                        // replacement.
                        sb.Append(parameter.Value);
                    }
                    else
                    {
                        sb.Append(parameter.Key).Append('=').Append(EncodeValue(parameter.Key, parameter.Value));
                    }
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Builds the greeting line of the server.
        /// </summary>
        /// <param name="registerNumber">the register number, may be null</param>
        public static Command GenerateGreeting(string registerNumber)
        {
            // ToString(2) keeps only the major and minor parts and drops build and revision.
            // registerNumber may be null; string.Format writes null as empty text.
            string version = typeof(Command).Assembly.GetName().Version.ToString(2);
            return new Command
                   {
                       Code = ServerConstants.ResponseGreetingCode,
                       Text = string.Format(ServerConstants.VerboseGreeting, version, registerNumber, ServerConstants.ActiveProtocolVersion)
                   };
        }

        /// <summary>
        /// A null or empty value is written as two double-quote characters, so the key is never
        /// followed by nothing.
        /// </summary>
        private static string EncodeValue(string key, string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "\"\"";
            }
            // A line cannot carry CR or LF, so both become spaces before any quoting decision is
            // made.
            value = value.Replace('\r', ' ').Replace('\n', ' ');
            if (QuotedKeys.Contains(key))
            {
                // A value that is already one well-formed quoted string is sent unchanged rather
                // than being quoted a second time.
                return IsQuotedString(value) ? value : Quote(value);
            }
            // A value is written bare only when every character is an atom character. For list
            // keys it is also bare when every comma-separated item is a non-empty atom: "a,b"
            // stays bare for a list key, while "a,,b" is quoted.
            if (value.All(IsAtomChar) || (ListKeys.Contains(key) && value.Split(',').All(item => item.Length > 0 && item.All(IsAtomChar))))
            {
                return value;
            }
            return Quote(value);
        }

        private static string Quote(string value)
        {
            // Backslashes are doubled before quotes are escaped. In the other order the
            // backslashes just added for quotes would be doubled as well. Example: say "hi"
            // becomes "say \"hi\"".
            return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        private static bool IsQuotedString(string value)
        {
            if (value.Length < 2 || value[0] != '"')
            {
                return false;
            }
            int i = 1;
            while (i < value.Length - 1)
            {
                char c = value[i];
                // An escape may not consume the closing quote. For example "a\" is rejected,
                // because its backslash would escape the last character.
                if (c == '\\' && (value[i + 1] == '"' || value[i + 1] == '\\') && i + 1 < value.Length - 1)
                {
                    i += 2;
                }
                else if (c == '"' || c == '\\' || c == '\r' || c == '\n')
                {
                    return false;
                }
                else
                {
                    i++;
                }
            }
            return i == value.Length - 1 && value[i] == '"';
        }

        private static bool IsAtomChar(char c)
        {
            // This is the same character set that Parser.IsAtomSpecial rejects. The two must
            // change together so that values written bare here are read back as atoms.
            return c > 31 && c != 127 && "(){ ,\"\\=*^".IndexOf(c) < 0;
        }
    }
}
