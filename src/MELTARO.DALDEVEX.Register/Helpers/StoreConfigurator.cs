using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MELTARO.DALDEVEX.FileLayer;
using MELTARO.DALDEVEX.FileLayer.BaseContainer;


namespace MELTARO.DALDEVEX.Register.Helpers
{
    /// <summary>
    /// File handling configuration for the register data store.
    /// </summary>
    internal class StoreConfigurator : IFileHandlingConfigurator
    {
        /// <summary>
        /// Gets the names of the data files.
        /// </summary>
        public IEnumerable<string> DataFileNames { get { return _filenames; } }

        ///<summary>
        /// Returns the file attributes which are set on the duplicate file with the given index.
        /// </summary>
        /// <param name="index">The index of the duplicate file of the primary file.</param>
        public FileAttributes GetExtraFileAttribute(int index)
        {
            // Only the first two duplicates get protective attributes; any other index, including
            // a negative one, falls through to Normal.
            switch (index)
            {
                case 0:
                    return FileAttributes.ReadOnly;
                case 1:
                    // Second duplicate is also hidden and marked system, on top of read-only.
                    return FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System;
                default:
                    return FileAttributes.Normal;
            }
        }

        /// <summary>
        /// Gets the maximum size in bytes of the data file supported by the container.
        /// A data file cannot grow beyond this boundary size.  
        /// </summary>
        public int MaxFileSize { get; internal set; }

        /// <summary>
        /// Gets or sets the maximum length of a user specific block of data
        /// stored before the data file contents. 
        /// </summary>
        public uint StaticHeaderMaxLength { get; set; }

        /// <summary>
        /// Gets or sets the maximum length of extended user specific header information written from a logical record. 
        /// </summary>
        public uint DynamicHeaderMaxLength { get; set; }

        /// <summary>
        /// Represent the version of a container.
        /// </summary>
        public uint Version { get; set; }

        /// <summary>
        /// Gets or sets a value if the container should support an internal file header information.
        /// </summary>
        public bool UseInternalFileHeader { get; set; }

        /// <summary>
        /// Gets an <see cref="IFileDetailManager"/> handles logical IDs and accessibility for the data store.
        /// </summary>
        public IFileDetailManager FileDetailsManager { get; set; }

        /// <summary>
        /// Get an <see cref="IStaticFileHeader"/> handles record independent managment information.
        /// </summary>
        public IStaticFileHeader StaticHeaderManager { get; set; }

        /// <summary>
        /// Get an <see cref="IDynamicFileHeader"/> handles record depending managment information.
        /// </summary>
        public IDynamicFileHeader DynamicHeaderManager { get; set; }

        /// <summary>
        /// Adds a data file name.
        /// </summary>
        /// <param name="fileName">The file name.</param>
        public void AddFile(string fileName)
        {
            // Neither null nor duplicate names are rejected; names keep the order they were added.
            _filenames.Add(fileName);
        }

        /// <summary>
        /// DataFileNames hands out this same list, not a copy, so files added later show up in an
        /// earlier enumeration.
        /// </summary>
        private readonly List<string> _filenames = new List<string>();
    }
}
