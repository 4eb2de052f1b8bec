using System;

namespace MELTARO.DALDEVEX.FileLayer.BaseContainer
{
  /// <summary>
  /// Defines an interface for implementing a <see cref="IFileDetailManager"/>-class.
  /// <see cref="IFileDetailManager"/>-classes are used to store internal data of the <see cref="IFileContainer"/> in a reserved area of the container.
  /// In the V3 <see cref="IFileContainer"/> e.g. these are data like <see cref="LastAddedSequenceNumber"/> and <see cref="FirstPosition"/>.
  /// </summary>
  /// <seealso cref="IDynamicFileHeader"/>
  public interface IFileDetailManager
  {
    /// <summary>
    /// Gets or sets <see cref="DateTimeOffset"/> with the timestamp of the last <see cref="FileRecord"/> add operation.
    /// </summary>
    DateTimeOffset LastWriteTimeStamp { get; set; }

    /// <summary>
    /// Gets or sets with the storage position of the first record in the <see cref="IFileDetailManager"/>-file.
    /// The position start AFTER dynamic header space is reserved.
    /// </summary>
    uint FirstPosition { get; set; }

    /// <summary>
    /// Gets or sets with the value of the last <see cref="IFileRecord.SequenceNumber"/> that was added via <see cref="IFileContainer.AddRecord"/> to the <see cref="IFileDetailManager"/>.
    /// </summary>
    uint LastAddedSequenceNumber { get; set; }

    /// <summary>
    /// Gets or sets with the end index of the value used in hash calculation that points to the last record-hash-part.
    /// For details see <see cref="IHashingDefinition.HashParts"/>
    /// </summary>
    uint FirstHashingLeafEndIndex { get; set; }

    /// <summary>
    /// Gets or sets the current file signature. Storing is optional.
    /// </summary>
    /// <remarks>
    /// Resets once a new record gets added.
    /// </remarks>
    byte[] HashSignature { get; set; }

    /// <summary>
    /// Gets or sets the SequenceNumber of last record that is flagged as committed.
    /// </summary>
    uint LastCommittedSequenceNumber { get; set; }

    /// <summary>
    /// Gets value indicating if the <see cref="LastCommittedSequenceNumber"/> has a value sets.
    /// </summary>
    bool HasLastCommittedSequenceNumberSet { get; }

    /// <summary>
    /// Gets value indicating if the <see cref="LastAddedSequenceNumber"/> has a value sets.
    /// </summary>
    bool HasLastAddedSequenceNumberSet { get; }

    /// <summary>
    /// Reset all to its default values.
    /// </summary>
    void Reset();
  }
}
