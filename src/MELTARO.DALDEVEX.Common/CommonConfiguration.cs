using MELTARO.DALDEVEX.Common.Protocol;

namespace MELTARO.DALDEVEX.Common
{
    /// <summary>
    /// Configuration of the DALDEVEX server and its register, loaded and stored as XML.
    /// </summary>
    public class CommonConfiguration
    {
        /// <summary>
        /// Constructor with the default settings.
        /// </summary>
        public CommonConfiguration()
        {
            // Settings not changed after construction keep these values. All other properties
            // start at 0, false or null, which several of them document as "use the default".
            // int.MaxValue sets no practical file size limit.
            MaxFileSize = int.MaxValue;
            CloudEnabled = true;
            // Both addresses point at the loopback, so cloud calls and partner broadcasts stay on
            // this machine until other addresses are configured.
            CloudAddress = "http://127.0.0.1:5619/";
            BroadcastAddress = "127.0.0.1";
        }

        /// <summary>
        /// TCP port the server listens on (0 means the default port).
        /// </summary>
        public int ListenPort { get; set; }

        /// <summary>
        /// Echo of the log output on the console.
        /// </summary>
        public bool EchoOutput { get; set; }

        /// <summary>
        /// Send the greeting line to connecting clients.
        /// </summary>
        public bool ServerGreeting { get; set; }

        /// <summary>
        /// The mode of the DALDEVEX.
        /// </summary>
        public DALDEVEXMode DaldevexMode { get; set; }

        /// <summary>
        /// The sub register id given by the master (sub registers only).
        /// </summary>
        public string SubRegisterId { get; set; }

        /// <summary>
        /// Delay before a client command is handled, in seconds.
        /// </summary>
        public int PreCommandDelay { get; set; }

        /// <summary>
        /// Delay after a client command was handled, in seconds.
        /// </summary>
        public int PostCommandDelay { get; set; }

        /// <summary>
        /// Maximum size of a register file in bytes.
        /// </summary>
        public int MaxFileSize { get; set; }

        /// <summary>
        /// Key security: the keys are not kept in a key file.
        /// </summary>
        public bool EnableKeySecurity { get; set; }

        /// <summary>
        /// The key file name.
        /// </summary>
        public string KeyFileName { get; set; }

        /// <summary>
        /// The register talks to the cloud.
        /// </summary>
        public bool CloudEnabled { get; set; }

        /// <summary>
        /// The register file (null: the register's default).
        /// </summary>
        public string RegisterFileName1 { get; set; }

        /// <summary>
        /// The duplicate register file (null: the register's default).
        /// </summary>
        public string RegisterFileName2 { get; set; }

        /// <summary>
        /// The folder of LIST exports (null: the register's default).
        /// </summary>
        public string ExportPath { get; set; }

        /// <summary>
        /// Maximum size of an attachment in bytes (0: the register's default).
        /// </summary>
        public int MaxAttachmentSize { get; set; }

        /// <summary>
        /// Base address of the cloud services.
        /// </summary>
        public string CloudAddress { get; set; }

        /// <summary>
        /// Target address of the UDP partner broadcast.
        /// </summary>
        public string BroadcastAddress { get; set; }
    }
}
