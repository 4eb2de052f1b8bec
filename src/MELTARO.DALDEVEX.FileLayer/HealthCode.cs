namespace MELTARO.DALDEVEX.FileLayer
{
  /// <summary>
  /// Indicating a current error state of the <see cref="IFileContainer"/>.
  /// </summary>
  public enum HealthCode
  {
    /// <summary>
    ///   Returned in two cases:
    ///   preparing to delete the container 
    ///   -> audit.FileContainerErrorCode for lines that return None already hang in another audit
    ///   -> not initialized yet
    /// </summary>
    Nothing = 0,
    NoFileOrEmpty = 1,
    Healthy = 100,
    /// <summary>
    /// Returned by TakeOver after an older container was taken over.
    /// </summary>
    HealthyUpgrade = 90,
    ReadingHeader = 2,
    FileSignature = 3,
    MissingRegMain = 4,
    Unexpected = 5,
    /// <summary>
    /// Returned when the master file parameters hold no register number.
    /// </summary>
    NotInitable = 6,
    OutOfSequence = 7,
    /// <summary>
    /// The default of every UpgradeFromVn a version does not override.
    /// </summary>
    VersionMismatch = 8,
    HealthyUnsigned = 9
  }
}
