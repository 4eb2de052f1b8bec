using System.Collections.Generic;
using System.IO;

namespace MELTARO.DALDEVEX.FileLayer.BaseContainer
{
  /// <summary>
  /// Defines an interface to configure a <see cref="IFileHandlingConfigurator"/> instance.
  /// The <see cref="IFileHandlingConfigurator"/> creates an configuration for an <see cref="IFileContainer"/> instance.
  /// </summary>
  public interface IFileHandlingConfigurator
  {
    /// <summary>
    /// Gets the data filenames.
    /// </summary>
    IEnumerable<string> DataFileNames { get; }

    /// <summary>
    /// Gets the <see cref="FileAttributes"/> for the file with the given index.
    /// </summary>
    /// <param name="index">the given index</param>
    /// <returns>the wanted <see cref="FileAttributes"/></returns>
    FileAttributes GetExtraFileAttribute(int index);

    /// <summary>
    /// Gets the maximum file length for an "single" file instance.
    /// All following write operations need to switch to another "single" file instance.
    /// </summary>
    /// <remarks>
    /// Values are important for the "HTTP-Uploading", it needs to be the same as the distributedData max fileLength value.
    /// Max Old Value. 2 x 1'048'576'024
    /// Max New Value. byte Size : 5 x 1'048'576'024
    /// </remarks>
    int MaxFileSize { get; }

    /// <summary>
    /// Gets the maximum length for the static header.
    /// </summary>
    uint StaticHeaderMaxLength { get; }

    /// <summary>
    /// Gets the maximum length for the dynamic header.
    /// </summary>
    uint DynamicHeaderMaxLength { get; }

    /// <summary>
    /// Gets the version of the <see cref="IFileContainer"/>.
    /// </summary>
    uint Version { get; }

    /// <summary>
    /// Specifies if the internal used file header is used or not.
    /// Will be set to false if e.g. the RCS should directly read and write the the data without any wrapping.
    /// </summary>
    bool UseInternalFileHeader { get; }

    /// <summary>
    /// Gets the <see cref="IFileDetailManager"/> for the <see cref="IFileContainer"/>.
    /// </summary>
    IFileDetailManager FileDetailsManager { get; }

    /// <summary>
    /// Gets the <see cref="IStaticFileHeader"/> for the <see cref="IFileContainer"/>.
    /// </summary>
    IStaticFileHeader StaticHeaderManager { get; }

    /// <summary>
    /// Gets the <see cref="IDynamicFileHeader"/> for the <see cref="IFileContainer"/>.
    /// </summary>
    IDynamicFileHeader DynamicHeaderManager { get; }
  }
}
