namespace MELTARO.DALDEVEX.FileLayer
{
  /// <summary>
  /// Defines how a file was processed in an upgrade scenario
  /// </summary>
  internal struct DuplicateCheckResult
  {
    /// <summary>
    /// Gets or sets the name of the file that was processed
    /// </summary>
    public string Fn;

    /// <summary>
    /// Gets or sets the timestamp to the last entry in the file
    /// </summary>
    public uint TransactionDate;

    /// <summary>
    /// Gets or sets the timestamp to the last entry in the file
    /// </summary>
    public string TransactionTime;

    /// <summary>
    /// Gets or sets the sequence number if the file contains a transaction file
    /// </summary>
    public uint? SequenceNumber;
  }
}
