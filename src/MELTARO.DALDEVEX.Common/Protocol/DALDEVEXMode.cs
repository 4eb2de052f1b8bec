namespace MELTARO.DALDEVEX.Common.Protocol
{
    /// <summary>
    /// Defines the mode of the DALDEVEX. The mode is defined by UID setting (none or which master) 
    /// and by connection attempt state (successful or not).
    /// </summary>
    public enum DALDEVEXMode
    {
        /// <summary>
        /// The mode is not yet defined.
        /// </summary>
        None = 0,

        /// <summary>
        /// The DALDEVEX has no master UID. The local part is the only used registry.
        /// </summary>
        Single = 1,

        /// <summary>
        /// The DALDEVEX is used as the master and a connection to the cloud was established.
        /// </summary>
        Master = 2,

        /// <summary>
        /// The DALDEVEX has a master UID setting. After succesfull init, all logs are sent by proxy.
        /// </summary>
        SlaveOnline = 3,

        /// <summary>
        /// The DALDEVEX has a master UID setting but no connection (yet) to the cloud. This mode is used if the DALDEVEX is only slave and operates locked 
        /// in the master/slave-in-a-LAN system.
        /// </summary>
        SlaveOffline = 4,

        /// <summary>
        /// The DALDEVEX is a hot standby master: it runs beside the active master with the same register number.
        /// </summary>
        ServerHot = 5,

        /// <summary>
        /// The DALDEVEX is a cold standby master: it is ready to replace the master with the same register number.
        /// </summary>
        ServerCold = 6,
    }
}
