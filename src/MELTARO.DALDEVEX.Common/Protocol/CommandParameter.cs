namespace MELTARO.DALDEVEX.Common.Protocol
{
    /// <summary>
    /// One parameter of a protocol line: KEY=VALUE, or a key-less value.
    /// </summary>
    public class CommandParameter
    {
        /// <summary>
        /// Constructor for a KEY=VALUE parameter.
        /// </summary>
        /// <param name="key">the parameter name</param>
        /// <param name="value">the parameter value</param>
        public CommandParameter(string key, string value)
        {
            // Key has a private setter, so a parameter's key is fixed after construction, while
            // Value and IsPublic may still change.
            Key = key;
            Value = value;
        }

        /// <summary>
        /// Constructor for a key-less parameter.
        /// </summary>
        /// <param name="value">the parameter value</param>
        public CommandParameter(string value)
            : this(null, value)
        {
        }

        /// <summary>
        /// The parameter name, null for a key-less parameter.
        /// </summary>
        public string Key { get; private set; }

        /// <summary>
        /// The parameter value.
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// True if the parameter was marked public ("*" prefix on the wire).
        /// </summary>
        public bool IsPublic { get; set; }
    }
}
