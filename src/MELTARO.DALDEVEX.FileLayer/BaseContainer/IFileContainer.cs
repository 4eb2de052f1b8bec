using System;

using MELTARO.DALDEVEX.Common;

namespace MELTARO.DALDEVEX.FileLayer.BaseContainer
{
  /// <summary>
  /// Defines an interface for implementing a FileContainer.
  /// </summary>
  public interface IFileContainer : IDisposable
  {
    /// <summary>
    /// Gets or sets the StoreMode of the <see cref="IFileContainer"/>.
    /// </summary>
    FileContainerStoreMode StoreMode { get; set; }

    /// <summary>
    /// Gets the filenames if multiple files are managed by the <see cref="IFileContainer"/>.
    /// All file need to have the same file type and version.
    /// </summary>
    /// <param name="index">Index within the array</param>
    /// <returns>null if not available</returns>
    string GetFile(int index);

    /// <summary>
    /// Gets the number of files managed by the <see cref="IFileContainer"/>.
    /// </summary>
    int FileCount { get; }

    /// <summary>
    /// Gets the currently remaining free space of the <see cref="IFileContainer"/>.
    /// </summary>
    uint FreeSpace { get; }

    /// <summary>
    /// Gets the used space of the <see cref="IFileContainer"/> in relation to <see cref="MaxFileSize"/>.
    /// </summary>
    double Level { get; }

    /// <summary>
    /// Gets the total number of records added to this <see cref="IFileContainer"/>.
    /// </summary>
    uint RecordCount { get; }

    /// <summary>
    /// Gets the record count that are not marked as committed.
    /// </summary>
    uint NotCommittedCount { get; }

    /// <summary>
    /// Gets the number of records added from this client, it will exclude "uploaded"-records.
    /// </summary>
    uint LocalRecordCount { get; }

    /// <summary>
    /// Rewrites the <see cref="IFileContainer"/>-file .
    /// </summary>
    void Rewrite();

    /// <summary>
    /// Reads the <see cref="IFileContainer"/> from file and deserializes.
    /// </summary>
    /// <param name="autoUpgrade">If true, <see cref="IFileContainer"/> will auto-upgrade if needed.</param>
    /// <returns>The <see cref="HealthCode"/> indicating the success or failure</returns>
    HealthCode ReadFromFile(bool autoUpgrade);

    /// <summary>
    /// Adds a new record of the <see cref="IFileContainer"/>.
    /// </summary>
    /// <param name="recordPart1">Non encrypted part of the record.</param>
    /// <param name="recordPart2">The part of the record that be encrypted using <see cref="HashParts"/> and RootData.</param>
    /// <param name="recordPart3">The part of the record that be encrypted using <see cref="HashParts"/> and RootData.</param>
    /// <returns>Account information if the added record is "chargeable".</returns>
    /// <exception cref="System.ArgumentNullException">an parameter is null.</exception>
    /// <exception cref="FileSystemException">no disc space left.</exception>
    RecordOperation AddRecord(byte[] recordPart1, byte[] recordPart2, byte[] recordPart3);

    /// <summary>
    /// Gets a record of the <see cref="IFileContainer"/> via its sequence number.
    /// </summary>
    /// <param name="sq">the wanted sequence number</param>
    /// <returns>a <see cref="FileRecord"/> -instance if there is a record with given sq-number, otherwise null.</returns>
    FileRecord GetRecord(uint sq);

    /// <summary>
    /// Commits the record with the given sq-number.
    /// </summary>
    /// <param name="sq">the sequence number of the record</param>
    void Commit(uint sq);

    /// <summary>
    /// Raised when the an record <see cref="IFileContainer"/> is written.
    /// </summary>
    event EventHandler<FileRecordChangeArgs> Writing;

    /// <summary>
    /// Raised when a record has been added to the IFileContainer; the details come in
    /// FileRecordAddedArgs.
    /// </summary>
    event EventHandler<FileRecordAddedArgs> Added;

    /// <summary>
    /// Raised when the <see cref="IFileContainer"/> advance "Reading from file" status.
    /// </summary>
    event Action<int> ReadFromFileProgress;

    /// <summary>
    /// Raised to pass log messages of the IFileContainer to the subscriber.
    /// </summary>
    event EventHandler<LoggingEventArgs> Logging;
  }
}
