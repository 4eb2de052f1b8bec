using System;

namespace MELTARO.DALDEVEX.FileLayer.BaseContainer
{
  /// <summary>
  /// Defines an interface for implementing a <see cref="IDynamicFileHeader"/> class.
  /// A dynamic header is used by the file container stores dynamic data about the <see cref="FileContainer"/>
  /// </summary>
  public interface IDynamicFileHeader
  {
    /// <summary>
    /// Raised when a the data to be stored in hash and or signature will change e.g. at "AddRecord".
    /// </summary>
    event Action DataChanged;

    /// <summary>
    /// Gets or sets the to be stored data.
    /// </summary>
    byte[] Data { get; set; }

    /// <summary>
    /// Gets a value indicating whether the header has been deserialized.
    /// </summary>
    bool IsInitialized { get; }

    /// <summary>
    /// Suspends the <see cref="DataChanged"/> event.
    /// </summary>
    /// <param name="autoResetOnDataRead">Specifies if the suspending is reseted when the <see cref="Data"/> property is requested.</param>
    /// <param name="keepCopyOnCurrentState">
    /// Specifies if the implementation allows to have a "rollback" option.
    /// This parameter allows the "rollback" option to be used even if it's normally not configured.
    /// </param>
    void SuspendDataChange(bool autoResetOnDataRead = false, bool keepCopyOnCurrentState = false);

    /// <summary>
    /// Resume the <see cref="DataChanged"/> event.
    /// </summary>
    /// <param name="fireIfMissed">If true, <see cref="DataChanged"/> will fired once if one or more <see cref="DataChanged"/> events has been suspend.</param>
    /// <param name="fireForced">If true, <see cref="DataChanged"/> will fired regardless any <see cref="DataChanged"/> had been suspend or not.</param>
    void ResumeDataChange(bool fireIfMissed = true, bool fireForced = false);

    /// <summary>
    /// Executes a rollback for the <see cref="Data"/> property.
    /// </summary>
    void RollbackDataChange();
  }
}
