/*
 * Names the codes of server responses and broadcasts, the line terminator and the parameter keys
 * that protocol lines use. Several values are aliases of server constants, so changing one there
 * changes it here.
 */
namespace MELTARO.DALDEVEX.Common.Protocol
{
    /// <summary>
    /// Constants of the server responses and broadcasts.
    /// </summary>
    public static class ProtocolConstants
    {
        public const string OK = ServerConstants.ResponseOkCode;

        public const string NO = ServerConstants.ResponseNoCode;

        public const string BAD = ServerConstants.ResponseBadCode;

        public const string EFRSERVER = ServerConstants.BroadcastPrefix;

        public const string CRLF = "\r\n";

        public const string QUERY = "QUERY";

        public const string PARAM_FN = ServerConstants.ResponseFiscalNumber;

        public const string PARAM_RN = ServerConstants.ParameterRegisterNumber;

        public const string PARAM_ALERT = "ALERT";

        public const string PARAM_WARNINGS = "WARNINGS";
    }
}
