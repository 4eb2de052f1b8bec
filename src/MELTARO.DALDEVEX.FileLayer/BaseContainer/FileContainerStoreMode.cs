namespace MELTARO.DALDEVEX.FileLayer.BaseContainer
{
  /// <summary>
  /// Specifies how a <see cref="FileContainer"/> is stored to disc.
  /// </summary>
  public enum FileContainerStoreMode
  {
    /// <summary>
    /// duplicate writing, create a copy of the old file
    /// </summary>
    Safe,

    /// <summary>
    /// inplace writing, overwrite the original file
    /// </summary>
    Turbo,
  }
}
