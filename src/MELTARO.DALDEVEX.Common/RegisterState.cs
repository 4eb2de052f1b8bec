namespace MELTARO.DALDEVEX.Common
{
    /// <summary>
    /// Implements call state of executable developer register service task.
    /// </summary>
    public enum RegisterState
    {
        /// <summary>
        /// The register service is not yet started but we want to start it.
        /// </summary>
        Stopped = 0,

        /// <summary>
        /// The register is not yet connected to the cloud and has no connection to the cloud.
        /// </summary>
        Offline = 1,

        /// <summary>
        /// The register is not yet registered at the cloud.
        /// </summary>
        NotActivated = 2,

        /// <summary>
        /// Found a register or binary. Reading data.
        /// </summary>
        Loading = 3,

        /// <summary>
        /// The register and data was loaded but not yet initialized.
        /// </summary>
        Loaded = 4,

        /// <summary>
        /// The register is fully loaded.
        /// </summary>
        Ready = 11,
    }
}
