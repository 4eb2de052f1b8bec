/*
 * Builds a record of one partner server from a received broadcast: the constructor takes the
 * sender's address, stamps the local receive time and fills the remaining properties from the
 * broadcast's key/value parameters. After that, every property is read-only to callers. ToString
 * renders the whole record as one line for logs and listings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using MELTARO.DALDEVEX.Common;
using MELTARO.DALDEVEX.Common.Protocol;


namespace MELTARO.DALDEVEX.CloudClient
{
    /// <summary>
    /// A partner DALDEVEX server as announced by its EFRSERVER broadcast.
    /// </summary>
    public class PartnerDaldevexServerInfo
    {
        /// <summary>
        /// Creates the partner info from the sender of a broadcast and the broadcast's parameters.
        /// </summary>
        /// <param name="ipAddress">the sender's address</param>
        /// <param name="broadcastParameters">the parameters of the EFRSERVER line</param>
        public PartnerDaldevexServerInfo(IPAddress ipAddress, IEnumerable<CommandParameter> broadcastParameters)
        {
            IpAddress = ipAddress;
            // Taken once here, so the timestamp marks when this object was built from the
            // broadcast, not when the partner was last heard from again.
            Timestamp = DateTimeOffset.Now;
            foreach (CommandParameter parameter in broadcastParameters)
            {
                // Keys are matched exactly against the constants, and unknown keys are skipped. A
                // key given twice leaves the last value; a missing key leaves port 0 and null
                // strings.
                switch (parameter.Key)
                {
                    case ServerConstants.ParameterServerPort:
                        // int.Parse throws on a non-numeric or out-of-range port, and that aborts
                        // the whole constructor.
                        ServerPort = int.Parse(parameter.Value, CultureInfo.InvariantCulture);
                        break;
                    case ServerConstants.ParameterInstance:
                        Guid instanceGuid;
                        // An unparsable instance or mode text does not throw: TryParse leaves the
                        // empty Guid here and enum value 0 below.
                        Guid.TryParse(parameter.Value, out instanceGuid);
                        InstanceGuid = instanceGuid;
                        break;
                    case ServerConstants.ParameterRegisterNumber:
                        RegisterNumber = parameter.Value;
                        break;
                    case ServerConstants.ParameterDaldevexMode:
                        DALDEVEXMode mode;
                        Enum.TryParse(parameter.Value, true, out mode);
                        Mode = mode;
                        break;
                    case ServerConstants.ParameterOperatingMode:
                        RegisterState opMode;
                        Enum.TryParse(parameter.Value, true, out opMode);
                        OpMode = opMode;
                        break;
                    case ServerConstants.ParameterServerVersion:
                        ServerVersion = parameter.Value;
                        break;
                }
            }
        }

        public IPAddress IpAddress { get; private set; }

        public int ServerPort { get; private set; }

        public Guid InstanceGuid { get; private set; }

        /// <summary>
        /// Null when the partner is not activated.
        /// </summary>
        public string RegisterNumber { get; private set; }

        public DALDEVEXMode Mode { get; private set; }

        public RegisterState OpMode { get; private set; }

        public string ServerVersion { get; private set; }

        /// <summary>
        /// The local time the broadcast was received.
        /// </summary>
        public DateTimeOffset Timestamp { get; private set; }

        public override string ToString()
        {
            // Null strings print as empty text, and the o format writes the timestamp together
            // with its offset.
            return string.Format(CultureInfo.InvariantCulture, "{0}:{1} RN={2} MODE={3} OPMODE={4} GUID={5} SV={6} SEEN={7:o}",
                IpAddress, ServerPort, RegisterNumber, Mode, OpMode, InstanceGuid, ServerVersion, Timestamp);
        }
    }
}
