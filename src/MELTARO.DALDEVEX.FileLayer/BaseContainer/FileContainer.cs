/*
 * Stores a log of records, each with a sequence number, as a ring buffer that is copied into one
 * or more data files. Each file holds two version bytes, a static header, an internal details
 * header, a dynamic header and then the record area. FileContainer keeps the records in memory in
 * a SortedDictionary keyed by sequence number, groups them into hasher leaves of up to 100
 * entries, and signs the headers plus the leaves with SHA-256. Each add places the new record
 * after the previous one and wraps to the start of the record area, evicting only committed
 * records that are in the way. Every change updates the details header and signature and then goes
 * through WriteRecord to each file; ReadFromFile loads all files, keeps the one with a valid
 * signature and renames the others to .bak. Public members lock PublicLockMutex.
 */
namespace MELTARO.DALDEVEX.FileLayer.BaseContainer {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;

    using MELTARO.DALDEVEX.Common;

    using Universal.Common;
    using Universal.Crypto;

    public class FileContainer : DisposableBase, IFileContainer {
        #region Types and Constants

        /// <summary>
        /// Event codes passed as the second argument of LoggingEventArgs, so Logging subscribers
        /// can tell the failure kinds apart; the message text is built where each code is raised.
        /// </summary>
        private const string StartupLoadingFile = "STARTUP_LOADINGFILE";
        private const string LoadingFileUnexpectedSequenceNumber = "STARTUP_UNEXPECTEDSQ";
        private const string UnexpectedReadingFile = "STARTUP_UNEXPECTEDERROR";
        private const string RegfileDead = "REGFILE_DEAD";
        private const string RegfileModified = "REGFILE_MODIFIED";
        private const string RegfileDamaged = "REGFILE_DAMAGED";
        private const string RegfileRepairFailed = "REGFILE_REPAIRFAIL";
        private const string FileWriteIoException = "IOWRITE_EXCEPTION";
        private const string FileReadIoException = "IOREAD_EXCEPTION";
        private const string DoubleCommit = "DALDEVEX_DUPLICATECOMMIT";

        /// <summary>
        /// Buffer size for every FileStream opened here.
        /// </summary>
        private const int FileBufferSize = 4096;
        /// <summary>
        /// Has two roles: the most sequence numbers one hasher leaf holds in AddToHashing, and the
        /// full scale of read progress, where 100 means all of a file's records are read.
        /// </summary>
        private const int HasherPartSize = 100;

        #endregion Types and Constants
        
        #region read/write helpers

        /// <summary>
        /// Default cap on a record's payload, 100,000,000 bytes; the MaxRecordSize getter also
        /// reports it when the stored value is -1.
        /// </summary>
        private const int DefaultMaxRecordSize = 100 * 1000 * 1000;
        /// <summary>
        /// Equals the 16-byte prefix ReadRecord expects before the payload: a four-byte sequence
        /// number and three four-byte lengths.
        /// </summary>
        private const int MinimalRecordSize = 16;

        /// <summary>
        /// Start of the static header, right after the two version bytes written by
        /// StreamContainerVersion; the other section offsets are fixed in the constructor from this
        /// one.
        /// </summary>
        private const int StaticHeaderStartPosition = 2;
        private readonly uint _internalHeaderStartPosition;
        private readonly uint _dynamicHeaderStartPosition;

        /// <summary>
        /// Byte offset where the record area begins. Record positions are relative to it, so
        /// position 0 is the first byte after the dynamic header.
        /// </summary>
        private readonly uint _dynamicPartStartPosition;
        private readonly uint _staticHeaderMaxLength;
        private readonly uint _dynamicHeaderMaxLength;
        private readonly uint _containerVersion;

        /// <summary>
        /// Holds the sequence bookkeeping (last added, last committed, head position, first leaf
        /// end, timestamp, signature), which is written into the internal header section.
        /// </summary>
        private readonly IFileDetailManager _fileDetails;
        private readonly IStaticFileHeader _staticHeader;
        private readonly IDynamicFileHeader _dynamicHeader;

        /// <summary>
        /// Non-blank data file names in configuration order. Every write goes to all of them, and
        /// ReadFromFile reads them from last to first.
        /// </summary>
        private readonly List<string> _dataFiles = new List<string>();
        /// <summary>
        /// Attribute each file keeps between writes; PrecheckDataFile removes it before a write and
        /// PostcheckDataFile puts it back.
        /// </summary>
        private readonly Dictionary<string, FileAttributes> _extraAttributes = new Dictionary<string, FileAttributes>();
        /// <summary>
        /// Last write time seen after this container's own write to each file. If the time differs
        /// at the next write, PrecheckDataFile asks for a full rewrite.
        /// </summary>
        private readonly Dictionary<string, DateTime> _lastFileModified = new Dictionary<string, DateTime>();

        private uint _maxFileSize = UInt32.MaxValue;
        private long _maxRecordSize = DefaultMaxRecordSize;
        /// <summary>
        /// Nesting counter that is above zero while Rewrite, AddRecord or Commit runs, so
        /// DynamicHeaderDataChanged does not start a write of its own in the middle of theirs.
        /// </summary>
        private int _inWritePreperation;

        #endregion read/write helpers

        #region records, hashers

        /// <summary>
        /// Records currently in the ring, keyed by sequence number; because the dictionary is
        /// sorted, First() is the oldest, which is where RemoveFirstCommittedAsLong evicts from.
        /// </summary>
        private readonly SortedDictionary<uint, FileRecord> _records = new SortedDictionary<uint, FileRecord>();
        /// <summary>
        /// Hasher leaves over consecutive sequence ranges of _records, oldest first; their
        /// signatures feed CalcTotalSignatureBytes.
        /// </summary>
        private readonly List<EntryHasher<FileRecord>> _hashers = new List<EntryHasher<FileRecord>>();

        #endregion records, hashers

        #region constructor

        /// <summary>
        /// Both headers must be initialized on entry: the closing Reset computes the signature, and
        /// CalcTotalSignatureBytes throws InvalidOperationException otherwise.
        /// </summary>
        protected FileContainer(IFileHandlingConfigurator filemanager) {
            // initialize file detail handler
            _fileDetails = filemanager.FileDetailsManager;
            _staticHeader = filemanager.StaticHeaderManager;
            _dynamicHeader = filemanager.DynamicHeaderManager;
            // this will call writetofile when data is changed in dynamic header
            _dynamicHeader.DataChanged += DynamicHeaderDataChanged;

            // initialize list of files where the data will be stored
            foreach (String filename in filemanager.DataFileNames) {
                // Blank names are skipped, so the index passed to GetExtraFileAttribute is the
                // position among the kept names, not in DataFileNames. A repeated name appears
                // twice in _dataFiles, and the later one overwrites its attribute entry.
                if (!String.IsNullOrWhiteSpace(filename)) {
                    this._dataFiles.Add(filename);
                    _extraAttributes[filename] = filemanager.GetExtraFileAttribute(_dataFiles.Count - 1);
                }
            }

            // Layout example: with a static maximum of 100 and a dynamic maximum of 50, the
            // internal header starts at 102, the dynamic header at 102 plus TotalMaxLength, and
            // the records at 152 plus TotalMaxLength.
            _staticHeaderMaxLength = filemanager.StaticHeaderMaxLength;
            _dynamicHeaderMaxLength = filemanager.DynamicHeaderMaxLength;

            // define other sections within the file
            this._internalHeaderStartPosition = StaticHeaderStartPosition + _staticHeaderMaxLength;
            this._dynamicHeaderStartPosition = this._internalHeaderStartPosition + FileDetailManagerExtensions.TotalMaxLength;
            _dynamicPartStartPosition = _dynamicHeaderStartPosition + _dynamicHeaderMaxLength;

            _containerVersion = filemanager.Version;

            // Goes through the property setter, which rejects values below the start of the record
            // area; _activeFileSize is still zero at this point.
            MaxFileSize = (uint)filemanager.MaxFileSize;

            // Replaces the detail manager from the configurator, so the null check below only
            // fails when neither source supplies one.
            if (filemanager.UseInternalFileHeader) {
                _fileDetails = new InternalFileHeaderImplementation();
            }

            if (_fileDetails == null) {
                throw new ArgumentException("_fileDetailHandler not set");
            }

            // initialization completed, initializing buffers etc.
            Reset();
        }
        #endregion constructor

        /// <summary>
        /// Runs when the dynamic header raises DataChanged. Outside a write operation it updates
        /// the timestamp, recomputes the signature and writes the headers to every file with no
        /// record bytes. While Rewrite, AddRecord or Commit runs, it does nothing.
        /// </summary>
        private void DynamicHeaderDataChanged() {
            lock (PublicLockMutex) {
                CheckDisposed();
                if( _inWritePreperation == 0) {
                    // update headers
                    _fileDetails.LastWriteTimeStamp = DateTimeOffset.Now;
                    _fileDetails.HashSignature = CalcTotalSignatureBytes();
                    WriteRecord(null, 0);
                }
            }
        }

        /// <summary>
        /// Empties the ring before a file is parsed. The signature is recomputed at the end so that
        /// it reflects the empty hashers and the reset details.
        /// </summary>
        private void Reset() {
            // prepare for file reading, removing all records
            // resetting counters, hasher sizes and records
            _records.Clear();
            OnRecordsCleared();
            _fileDetails.Reset();

            // reset hasher fill state
            _hashers.Clear();

            // Zero lets MaxFileSize be lowered again, down to the start of the record area.
            _activeFileSize = 0;

            _fileDetails.HashSignature = CalcTotalSignatureBytes();
        }

        #region events
        /// <summary>
        /// Writing handlers may replace the three data arrays or the sequence number before a
        /// record is stored; Reading handlers may replace them after a record is parsed from disk.
        /// </summary>
        public event EventHandler<FileRecordChangeArgs> Writing;
        public event EventHandler<FileRecordChangeArgs> Reading;
        /// <summary>
        /// Added fires outside the lock after AddRecord succeeds; ReadFromFileProgress reports 0 to
        /// 100 across all files of one ReadFromFile call.
        /// </summary>
        public event EventHandler<FileRecordAddedArgs> Added;
        public event Action<int> ReadFromFileProgress;
        public event EventHandler<LoggingEventArgs> Logging;

        /// <summary>
        /// Hooks for subclasses that mirror _records. They are called while PublicLockMutex is
        /// held, including during Read, which clears the ring and fills it again.
        /// </summary>
        protected virtual void OnRecordAdded(FileRecord record) {
        }

        protected virtual void OnRecordsCleared() {
        }

        protected virtual void OnRecordRemoved(FileRecord record) {
        }

        /// <summary>
        /// When delayed is set, the handler runs on a thread-pool thread and so not inside the
        /// caller's lock; otherwise it runs synchronously on the calling thread. The handler is
        /// copied first, so an unsubscribe between the check and the call has no effect.
        /// </summary>
        protected void OnLogging(LoggingEventArgs e, bool delayed) {
            EventHandler<LoggingEventArgs> handler = Logging;
            if( handler == null ) {
                return;
            }
            if( delayed ) {
                ThreadPool.QueueUserWorkItem(_ => handler(this, e));
            } else {
                handler(this, e);
            }

        }

        /// <summary>
        /// Scales a per-file percentage into that file's share of the whole read. With two data
        /// files, 60 percent in the second file read becomes 60 / 2 + 50 = 80. A value equal to the
        /// last one sent is not sent again.
        /// </summary>
        private void OnReadFromFileProgress(int progress) {
            if( this.ReadFromFileProgress != null ) {
                if( _readFileProgressDivisor != 0 ) {
                    progress = progress / _readFileProgressDivisor;
                }
                progress = progress + _readFileProgressOffset;
                if( _lastSentProgress != progress ) {
                    _lastSentProgress = progress;
                    ReadFromFileProgress(progress);
                }
            }
        }

        #endregion events
        
        #region base props

        /// <summary>
        /// Turbo skips all disk writes in RewriteData, and Safe lets WriteRecord patch files in
        /// place. In any other mode, WriteRecord only touches a file when a full rewrite is
        /// requested.
        /// </summary>
        public FileContainerStoreMode StoreMode {
            get {
                lock (PublicLockMutex) {
                    return _activeStoreMode;
                }
            }
            set {
                lock (PublicLockMutex) {
                    _activeStoreMode = value;
                }
            }
        }

        /// <summary>
        /// Returns null for an index outside the list rather than throwing.
        /// </summary>
        public String GetFile(Int32 index) {
            lock( PublicLockMutex ) {
                CheckDisposed();
                if( index >= 0 && index < _dataFiles.Count ) {
                    return _dataFiles[index];
                }
                return null;
            }
        }
        
        public Int32 FileCount {
            get { 
                CheckDisposed();
                lock (PublicLockMutex) {
                    return _dataFiles.Count;
                }
            }
        }

        /// <summary>
        /// Returns the filling level of the file container
        /// if 1.0, then the container is full, and more records cannot be added
        /// </summary>
        public Double Level {
            get {
                lock (PublicLockMutex) {
                    CheckDisposed();
                    // Example: with 1000 usable bytes and a FreeSpace of 250, Level is 1 - 250 /
                    // 1000 = 0.75.
                    return 1d - (Double)this.FreeSpace / (this.MaxFileSize - this._dynamicPartStartPosition);
                }
            }
        }

        /// <summary>
        /// Counts the bytes an add can still use without touching uncommitted records; space held
        /// by committed records counts as free, because adds may evict them.
        /// </summary>
        public UInt32 FreeSpace {
            get {
                lock (PublicLockMutex) {
                    CheckDisposed();
                    UInt32 usablePartOfFile = this._maxFileSize - this._dynamicPartStartPosition;
                    // if no records at all, return the full free space
                    if (this._records.Count == 0 ) {
                        return usablePartOfFile;
                    }

                    // find the last and first valid record (invalid will be aged soon
                    if (this._fileDetails.HasLastAddedSequenceNumberSet) {
                        // GetRecord takes PublicLockMutex again, which is allowed because the lock
                        // is re-entrant for the thread that already holds it.
                        var lastRecord = GetRecord(_fileDetails.LastAddedSequenceNumber);

                        // free space is the part of the available space not being lastrecord...
                        var result = usablePartOfFile - lastRecord.LastPosition();

                        // add invalid part of this section..
                        FileRecord firstNotCommitted;
                        // The oldest record that may not be evicted is the one after the last
                        // committed, or sequence 0 when nothing has been committed.
                        if (this._fileDetails.HasLastCommittedSequenceNumberSet) {
                            this._records.TryGetValue(this._fileDetails.LastCommittedSequenceNumber + 1, out firstNotCommitted);
                        } else {
                            this._records.TryGetValue(0, out firstNotCommitted);
                        }

                        // When every record is committed, no such record exists and the whole
                        // usable part counts as free. In the wrapped branch, with 1000 usable,
                        // first at 800 and last ending at 299, the result is 1000 - 299 - (1000 -
                        // 800) = 501.
                        if (firstNotCommitted != null) {
                            // Unwrapped case: uncommitted data runs from first to last, so the
                            // bytes before first are free too. Example: 1000 usable, first at 200
                            // and last ending at 699 give 1000 - 699 + 200 = 501.
                            if (firstNotCommitted.LastPosition() < lastRecord.Position) {
                                // inverted section with free from 0 to first and from last to available, intersection not
                                // possible
                                result += firstNotCommitted.Position;
                            } else if (firstNotCommitted.Position > lastRecord.Position) {
                                // intersecting 2 situations
                                // first am inside the potential occupied space, to availspace - first.pos have to be substracted
                                // last am outside the section
                                result -= usablePartOfFile - firstNotCommitted.Position;
                            } else if (firstNotCommitted == lastRecord) {
                                // only one record
                                result += firstNotCommitted.Position;
                            }

                            return result;
                        }

                        
                        return usablePartOfFile;
                    }
                    return usablePartOfFile;
                }
            }
        }

        /// <summary>
        /// Counts every sequence number ever assigned, not the records still held: a last added
        /// sequence of 41 gives 42 even after older records were evicted.
        /// </summary>
        public UInt32 RecordCount {
            get {
                CheckDisposed();
                lock (PublicLockMutex) {
                    return _fileDetails.HasLastAddedSequenceNumberSet ? _fileDetails.LastAddedSequenceNumber + 1 : 0;
                }
            }
        }

        /// <summary>
        /// Example: last added 41 and last committed 38 give 3; with nothing committed, all 42
        /// count.
        /// </summary>
        public UInt32 NotCommittedCount { 
            get {
                CheckDisposed();
                lock (PublicLockMutex) {
                    if( _fileDetails.HasLastAddedSequenceNumberSet ) {
                        if( _fileDetails.HasLastCommittedSequenceNumberSet ) {
                            return _fileDetails.LastAddedSequenceNumber - _fileDetails.LastCommittedSequenceNumber;
                        } 
                        return _fileDetails.LastAddedSequenceNumber + 1;
                    } 
                    return 0;
                }
            }
        }

        /// <summary>
        /// Counts the records still held in the ring, starting from the first hasher's FromIndex:
        /// first 30 and last 41 give 12.
        /// </summary>
        public UInt32 LocalRecordCount {
            get {
                CheckDisposed();
                lock (PublicLockMutex) {
                    if( !_fileDetails.HasLastAddedSequenceNumberSet ) {
                        return 0;
                    }
                    if (_hashers != null && _hashers.Count > 0) {
                        var firstSq = _hashers[0].FromIndex;
                        return _fileDetails.LastAddedSequenceNumber - firstSq + 1;
                    }
                    return _fileDetails.LastAddedSequenceNumber + 1;
                }
            }
        }

        public UInt32 MaxFileSize {
            get {
                lock (PublicLockMutex) {
                    CheckDisposed();
                    return _maxFileSize;
                }
            }
            set {
                lock (PublicLockMutex) {
                    CheckDisposed();
                    // maxfilesize may not be smaller than length of header and content
                    UInt32 minlength = Math.Max(_dynamicPartStartPosition, _activeFileSize);
                    if (value < minlength) {
                        throw new ArgumentException("MaxFileSize may not be smaller than " + minlength);
                    }
                    _maxFileSize = Math.Max(minlength, value);
                }
            }
        }

        public Int64 MaxRecordSize {
            get {
                lock (PublicLockMutex) {
                    CheckDisposed();
                    // A stored -1 is reported as the default.
                    return _maxRecordSize == -1 ? DefaultMaxRecordSize : _maxRecordSize;
                }
            }
            set {
                lock (PublicLockMutex) {
                    CheckDisposed();
                    // The accepted range is 16 up to the size of the record area. The value also
                    // limits ReadRecord, so a file holding larger records later fails to load:
                    // ReadRecord throws and Read answers Unexpected.
                    if (value < MinimalRecordSize) {
                        throw new ArgumentException("MaxRecordSize may not be smaller than " + MinimalRecordSize);
                    }

                    if (value > _maxFileSize - _dynamicPartStartPosition) {
                        throw new ArgumentException("MaxRecordSize may not be bigger than MaxFileSize ");
                    }
                    _maxRecordSize = Math.Max(MinimalRecordSize, value);
                    _maxRecordSize = Math.Min(_maxFileSize - _dynamicPartStartPosition, value);
                }
            }
        }

        /// <summary>
        /// Version read from the last file parsed by Read; zero until a file has been read.
        /// </summary>
        public UInt32 FileVersion {
            get {
                return _fileVersion;
            }
        }

        #endregion base props

        
        #region methods opening and prechecking data files

        /// <summary>
        /// Opens the data file for reading. If completeRead is true, it is copied to memory.
        /// </summary>
        private Stream OpenReadFileStream(string fileName, bool completeRead) {
            // Read always passes true, so the whole file is in memory and its handle is closed
            // before parsing starts.
            if (completeRead) {
                byte[] filecontent = File.ReadAllBytes(fileName);
                return new MemoryStream(filecontent);
            }

            // FileShare.Read lets other handles read the file but not write it while this stream
            // is open.
            return new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read, FileBufferSize);
        }

        private FileStream OpenCreateFileStream(String filename) {
            // FileMode.Create truncates an existing file, so RewriteData always starts from zero
            // length; FileShare.None keeps other handles out during the rewrite.
            return new FileStream(filename, FileMode.Create, FileAccess.ReadWrite, FileShare.None, FileBufferSize, FileOptions.None);
        }

        private FileStream OpenWriteFileStream(String filename) {
            // The file must already exist. WriteThrough asks the operating system to pass each
            // write through its cache.
            return new FileStream(filename, FileMode.Open, FileAccess.ReadWrite, FileShare.None, FileBufferSize,
                FileOptions.WriteThrough | FileOptions.SequentialScan);
        }

        /// <summary>
        /// Returns true when the file needs a full rewrite: it is missing, it is empty, or its last
        /// write time differs from the one PostcheckDataFile recorded after this container's
        /// previous write. An existing file also has its extra attribute removed before the write
        /// that follows.
        /// </summary>
        private bool PrecheckDataFile(string filename) {
            var rewrite = false;
            var lastKnownModifyTime = DateTime.MinValue;

            var fi = new FileInfo(filename);
            if( fi.Exists ) {
                lastKnownModifyTime = fi.LastWriteTimeUtc;
                if( fi.Length == 0 ) {
                    rewrite = true;
                }
                FileHelper.RemoveAttribute(filename, _extraAttributes[filename]);
            } else {
                rewrite = true;
            }
            // When no time has been recorded yet, as on the first write after start, an existing
            // non-empty file is patched in place without this comparison.
            if( _lastFileModified.ContainsKey(filename) && !rewrite ) {
                var newModifyTime = _lastFileModified[filename];
                if (newModifyTime != lastKnownModifyTime) {
                    OnLogging(new LoggingEventArgs(
                        LoggingEventSeverityType.Warning,
                        RegfileModified,
                        "a modify time of " + lastKnownModifyTime + " was detected in file " + filename + " instead of "
                        + newModifyTime + ". a Rewrite has been issued"), true);
                    rewrite = true;
                }
            }
            return rewrite;
        }

        /// <summary>
        /// Runs after the writes in RewriteData and WriteRecord to record the new last write time
        /// and put the extra attribute back.
        /// </summary>
        private void PostcheckDataFile(string filename) {
            var fi = new FileInfo(filename);
            fi.Refresh();
            if (fi.Exists) {
                _lastFileModified[filename] = fi.LastWriteTimeUtc;
            }

            if (fi.Exists) {
                FileHelper.EnsureAttribute(filename, _extraAttributes[filename]);
            }
        }
        #endregion methods opening and prechecking data files

        #region methods for writing the header and records to disk

        /// <summary>
        /// Writes the header with the records completely anew to the file system. 
        /// </summary>
        public void Rewrite() {
            // The timestamp and signature are updated before the loop so every file gets identical
            // headers. An IOException on one file is logged and thrown again, so the later files
            // are not written and OnDataRewritten is not called.
            lock (PublicLockMutex) {
                CheckDisposed();
                try {
                    _inWritePreperation++;
                    _fileDetails.LastWriteTimeStamp = DateTimeOffset.Now;
                    _fileDetails.HashSignature = CalcTotalSignatureBytes();
                    foreach (string filename in _dataFiles) {
                        try {
                            RewriteData(filename);
                        } catch (IOException ex) {
                            OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Error, FileWriteIoException, filename + " " + ex), true);
                            throw;
                        }
                    }

                    OnDataRewritten();
                } finally {
                    _inWritePreperation--;
                }
            }
        }

        private void RewriteData(String filename) {
            // In Turbo mode nothing is written, and PostcheckDataFile is not run either.
            if (_activeStoreMode == FileContainerStoreMode.Turbo) {
                return;
            }

            // The rewrite flag is not needed here; the call only serves to remove the extra
            // attribute.
            PrecheckDataFile(filename);

            using (FileStream fs = OpenCreateFileStream(filename)) {
                // write version and static header
                StreamContainerVersion(fs);

                fs.Seek(StaticHeaderStartPosition, SeekOrigin.Begin);
                _staticHeader.WriteToStream(fs, _staticHeaderMaxLength);

                // write internal header and dynamic header
                fs.Seek(this._internalHeaderStartPosition, SeekOrigin.Begin);
                _fileDetails.WriteToStream(fs, true);

                fs.Seek(this._dynamicHeaderStartPosition, SeekOrigin.Begin);
                _dynamicHeader.WriteToStream(fs, this._dynamicHeaderMaxLength);

                
                fs.Seek(this._dynamicPartStartPosition, SeekOrigin.Begin);
                // Records resume at the ring head, which is the start of the record area plus
                // FirstPosition, where the oldest record lies.
                fs.Seek(_fileDetails.FirstPosition, SeekOrigin.Current);
                long maxDataFileLength = MaxFileSize;
                // Records go out in sequence order. When one would pass MaxFileSize, writing jumps
                // back to the start of the record area, repeating the wrap that FitAndAddDetail
                // made. Example: record area at 500, MaxFileSize 2000, position 1900 and a
                // 150-byte record give 2050 > 2000, so the record goes to 500.
                foreach (var record in this._records) {
                    var ms = new MemoryStream();
                    record.Value.WriteToStream(ms);
                    ms.Position = 0;
                    if (fs.Position + ms.Length > maxDataFileLength) {
                        fs.Seek(this._dynamicPartStartPosition, SeekOrigin.Begin);
                    }
                    ms.CopyTo(fs);
                }

                // Flush(true) also flushes the operating system's buffers to disk before
                // PostcheckDataFile reads the new write time.
                fs.Flush(true);
            }

            PostcheckDataFile(filename);
        }

        /// <summary>
        /// Hook for subclasses, called once all files are rewritten, and only when none of them
        /// threw.
        /// </summary>
        protected virtual void OnDataRewritten() {
        }
        #endregion methods for writing the header and records to disk

        #region methods for reading a file structure and records

        /// <summary>
        /// Loads one file into the container and reports its health. Missing or empty files return
        /// before Reset and leave the state as it was. For any other result, the records and
        /// headers now come from this file, even if it was only partly loaded.
        /// </summary>
        private HealthCode Read(string fileName) {

            OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Information, StartupLoadingFile, "loading file " + fileName), true);
            if (!File.Exists(fileName)) {
                return HealthCode.NoFileOrEmpty;
            }

            var fi = new FileInfo(fileName);
            if (fi.Length == 0) {
                return HealthCode.NoFileOrEmpty;
            }

            // read the version number, check that it can be handled
            Reset();

            byte[] hashSignature;
            try {
                // The reads are bracketed by SuspendDataChange and ResumeDataChange, with the
                // resume in the finally so it runs on every return path.
                _dynamicHeader.SuspendDataChange();
                using( Stream fs = OpenReadFileStream(fileName, true) ) {
                    OnReadFromFileProgress(0);
                    try {
                        // A file shorter than two bytes makes ReadContainerVersion throw
                        // InvalidOperationException, which the catch below answers with
                        // ReadingHeader.
                        _fileVersion = ReadContainerVersion(fs);
                        
                        if (_fileVersion != _containerVersion) {
                            return HealthCode.VersionMismatch;
                        }

                        // read static header
                        fs.Seek(StaticHeaderStartPosition, SeekOrigin.Begin);
                        _staticHeader.ReadFromStream(fs, _staticHeaderMaxLength);

                        // read internal header
                        fs.Seek(this._internalHeaderStartPosition, SeekOrigin.Begin);
                        _fileDetails.ReadFromStream(fs);
                        // The stored signature is set aside before any records are read, to be
                        // compared with the recomputed one at the end.
                        hashSignature = _fileDetails.HashSignature;

                        // read dynamic header
                        fs.Seek(this._dynamicHeaderStartPosition, SeekOrigin.Begin);
                        _dynamicHeader.ReadFromStream(fs, _dynamicHeaderMaxLength);
                    } catch(InvalidOperationException ex) {
                        OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Error, "TODO READING HEADER", ex.ToString()), true);
                        return HealthCode.ReadingHeader;
                    }

                    // go to records position
                    fs.Seek(this._dynamicPartStartPosition, SeekOrigin.Begin);

                    // Captured before the loop because AddToHashing overwrites
                    // FirstHashingLeafEndIndex; it marks where the first hasher leaf ended when
                    // the file was written.
                    uint lastHashingLeafValidIndex = _fileDetails.FirstHashingLeafEndIndex;

                    uint? lastSqInFile = null;
                    if (_fileDetails.HasLastAddedSequenceNumberSet) {
                        lastSqInFile = _fileDetails.LastAddedSequenceNumber;
                    }

                    uint firstPosition = _fileDetails.FirstPosition;
                    uint? firstSq = null;
                    uint? nextexpected = null;
                    // Reads records from the start of the record area. After a wrap the newest
                    // records come first; on reaching the last added sequence, the loop seeks to
                    // the ring head and reads the oldest ones. Example: 8 and 9 at 0, 5 to 7 at
                    // the head: it reads 8 and 9, seeks, reads 5, 6 and 7, then expects 8, which
                    // equals the first sequence read, and stops.
                    while (true) {

                        FileRecord fileRecord = this.ReadRecord(fs, this._dynamicPartStartPosition);
                        if (fileRecord == null) {
                            break;
                        }

                        // A break in the chain ends the loop; the records read so far stay, and
                        // the checks below decide the health code.
                        if (nextexpected != null && nextexpected != fileRecord.SequenceNumber) {
                            OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Error, LoadingFileUnexpectedSequenceNumber, "expected: SQ" + nextexpected + " got: " + fileRecord.SequenceNumber), false);
                            break;
                        }

                        
                        _records.Add(fileRecord.SequenceNumber, fileRecord);
                        OnRecordAdded(fileRecord);
                        if (firstSq == null) {
                            firstSq = fileRecord.SequenceNumber;
                        }
                        nextexpected = fileRecord.SequenceNumber + 1;
                        if (nextexpected == firstSq) {
                            // after the wrap the ring ends just before the first record read
                            break;
                        }

                        // Without a wrap FirstPosition is 0, so reaching the last added sequence
                        // ends the read.
                        if (fileRecord.SequenceNumber == lastSqInFile) {
                            // all records read
                            if (firstPosition <= 0) {
                                // read all records
                                break;
                            }
                            fs.Seek(this._dynamicPartStartPosition + firstPosition, SeekOrigin.Begin);
                            // Cleared so that the first record at the head, whose sequence is
                            // lower, is accepted.
                            nextexpected = null;
                        }

                        if( fs.Position >= fs.Length ) {
                            break;
                        }
                        // Progress for this file: 100 times the bytes read, divided by the file
                        // length.
                        OnReadFromFileProgress((int)(HasherPartSize * fs.Position / fs.Length));

                    }

                    // check hashing integrity
                    uint? lastexpected = null;
                    // Records must be consecutive in sequence order. Each is added to the hashers,
                    // with a new leaf forced right after the stored first leaf end. Stored end 120
                    // and records 105 to 250 give leaves 105-120, 121-220 and 221-250, the same
                    // split the signature was computed over.
                    foreach (var pair in _records) {
                        if (lastexpected != null) {
                            if (pair.Value.SequenceNumber != lastexpected + 1) {
                                return HealthCode.OutOfSequence;
                            }
                        }
                        lastexpected = pair.Value.SequenceNumber;
                        AddToHashing(pair.Value, pair.Key == lastHashingLeafValidIndex + 1);
                    }
                    OnReadFromFileProgress(HasherPartSize);

                    // if the last SQ read is not the one in the header, then
                    if (lastexpected != lastSqInFile) {
                        // The ring must end at the last added sequence from the header; a
                        // truncated tail fails here.
                        return HealthCode.OutOfSequence;
                    }

                    // Remembered so that MaxFileSize cannot be set below this file's length.
                    _activeFileSize = (UInt32) fs.Length;
                }
            } catch (IOException) {
                // These catch blocks cover failures anywhere in the record loop, including
                // ReadRecord's oversize exception, and report them as Unexpected.
                OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Error, FileReadIoException, "unexpected error in reading file"), false);
                return HealthCode.Unexpected;
            } catch (Exception) {
                OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Error, UnexpectedReadingFile, "unexpected error in reading file"), false);
                return HealthCode.Unexpected;
            } finally {
                _dynamicHeader.ResumeDataChange();
            }

            // Reached only when the structure is complete; the stored header signature then
            // decides between Healthy and FileSignature.
            return VerifySignature(hashSignature);
        }

        private HealthCode VerifySignature(byte[] hashSignature) {
            var filesignature = CalcTotalSignatureBytes();
            if (!hashSignature.ArrayEquals(filesignature)) {
                return HealthCode.FileSignature;
            }
            return HealthCode.Healthy;
        }

        /// <summary>
        /// Single SHA-256 instance shared by all signature steps.
        /// </summary>
        readonly Sha256Hasher Sha256Hasher = new Sha256Hasher();

        /// <summary>
        /// Builds the signature as SHA-256 over the joined bytes of: the SHA-256 of the static
        /// header, the file details written with false, the SHA-256 of the dynamic header, and each
        /// hasher leaf's signature in order. Any change to these inputs changes the result, so
        /// every change sets the timestamp and recomputes the signature before writing. Throws
        /// InvalidOperationException when either header is not initialized.
        /// </summary>
        private byte[] CalcTotalSignatureBytes() {
            if (!_staticHeader.IsInitialized) {
                throw new InvalidOperationException("StaticHeader must be initialized");
            }
            byte[] staticstreambyte;
            using (var staticstream = new MemoryStream()) {
                _staticHeader.WriteToStream(staticstream, _staticHeaderMaxLength);
                staticstreambyte = staticstream.ToArray();
            }
            staticstreambyte = Sha256Hasher.ComputeHash(staticstreambyte);


            using (var ms = new MemoryStream()) {
                ms.Write(staticstreambyte, 0, staticstreambyte.Length);
                _fileDetails.WriteToStream(ms, false);
                if (!_dynamicHeader.IsInitialized) {
                    throw new InvalidOperationException("DynamicHeader must be initialized");
                }
                byte[] dynheaderbytes;
                using( var dynheaderms = new MemoryStream() ) {
                    _dynamicHeader.WriteToStream(dynheaderms, this._dynamicHeaderMaxLength);
                    dynheaderbytes = dynheaderms.ToArray();
                }
                dynheaderbytes = Sha256Hasher.ComputeHash(dynheaderbytes);
                ms.Write(dynheaderbytes, 0, dynheaderbytes.Length);
                
                foreach (var hr in _hashers) {
                    var hash = hr.HashSignatureBytes;
                    ms.Write(hash, 0, hash.Length);
                }
                return Sha256Hasher.ComputeHash(ms.ToArray());
            }
        }

        /// <summary>
        /// Reads every data file from last to first. Each Read replaces the in-memory state, and
        /// the chosen signature is that of the last healthy file read, which is the healthy file
        /// with the lowest index. The in-memory state must then come from that file; the other
        /// files are renamed, and HealthyUpgrade leads to a rewrite.
        /// </summary>
        public HealthCode ReadFromFile(bool autoUpgrade) {
            lock (PublicLockMutex) {
                CheckDisposed();

                byte[] usedsignature = null;
                string usedfile = null;
                HealthCode result = HealthCode.Nothing;
                
                var filesignatures = new Dictionary<string, byte[]>();
                var foundSomething = false;

                // fill progress segments
                _readFileProgressOffset = 0;
                // Each file gets an equal share of the 0 to 100 progress range.
                _readFileProgressDivisor = _dataFiles.Count;

                // define from which to read
                for (var x = _dataFiles.Count-1; x >= 0; x-- ) {
                    usedfile = _dataFiles[x];
                    var rs = Read(_dataFiles[x]);
                    // Any file that exists and is not empty counts as found, even a damaged one.
                    // This later tells a dead container apart from a new one.
                    if( rs != HealthCode.NoFileOrEmpty ) {
                        foundSomething = true;
                    }
                    if (rs == HealthCode.Healthy) {
                        usedsignature = _fileDetails.HashSignature;
                        filesignatures[_dataFiles[x]]= usedsignature;
                        result = HealthCode.Healthy;
                    } else if (rs == HealthCode.HealthyUpgrade && result != HealthCode.Healthy) {
                        usedsignature = _fileDetails.HashSignature;
                        filesignatures[_dataFiles[x]] = usedsignature;
                        result = HealthCode.HealthyUpgrade;
                    }
                    else {
                        if (result == HealthCode.Nothing) {
                            result = rs;
                        }
                        if (result != HealthCode.Healthy && rs == HealthCode.VersionMismatch) {
                            // a version mismatch takes precedence over the others
                            result = rs;
                        }
                        // An empty array marks a bad file, so it never matches the chosen
                        // signature and is renamed below.
                        filesignatures[_dataFiles[x]] = new byte[0];
                        OnLogging(new LoggingEventArgs(
                            LoggingEventSeverityType.Error, 
                            RegfileDamaged, 
                            "file " +_dataFiles[x]+" "+rs), true);
                    }

                    _readFileProgressOffset += HasherPartSize / this._readFileProgressDivisor;
                }

                // If no file is healthy and damaged files exist, the best code is returned as is;
                // if no file exists at all, InitFileContainer handles a fresh container.
                if (usedsignature == null) {
                    if (foundSomething) {
                        OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Error, RegfileDead, "no valid regfile found"), false);
                        return result;
                    }
                    
                    return InitFileContainer();
                }

                // ensure last used file is top file
                byte[] upsig = null;
                // usedfile is the file read last, the first one in the list. If its entry is not
                // the chosen signature, the state in memory came from a file that was not healthy.
                // The file owning the chosen array, found by reference, is then read again.
                if (usedfile != null) {
                    filesignatures.TryGetValue(usedfile, out upsig);
                }
                if (!upsig.ArrayEquals(usedsignature)) {
                    string s = filesignatures.First(kv => kv.Value == usedsignature).Key;
                    if( s != usedfile ) {
                        Read(s);
                        usedfile = s;
                    }
                }

                _readFileProgressOffset += HasherPartSize / this._readFileProgressDivisor;

                // Rename files that are corrupt
                foreach (var fn in _dataFiles) {
                    // Every file whose signature does not match gets .bak appended to its
                    // extension: data.reg becomes data.reg.bak, and a name without an extension
                    // gets .bak. An old backup is deleted first, and a failed rename is only
                    // logged. The next WriteRecord finds the file missing and asks for a full
                    // rewrite.
                    if (!filesignatures[fn].ArrayEquals(usedsignature)) {
                        try {
                            if (File.Exists(fn)) {
                                string extension = Path.GetExtension(fn) ?? String.Empty;
                                extension += ".bak";
                                string newfilename = Path.ChangeExtension(fn, extension);
                                FileHelper.Delete(newfilename);

                                File.Move(fn, newfilename);
                            }
                        } catch (Exception ex) {
                            OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Error, RegfileRepairFailed, "Failed to rename damaged regfile " + ex.Message), true);
                        }
                    }
                }

                // The upgrade path rewrites all files in the current layout, then reads the chosen
                // one again so the hashers and records match what was written.
                if (result == HealthCode.HealthyUpgrade) {
                    _readFileProgressOffset -= HasherPartSize / this._readFileProgressDivisor;
                    Rewrite();
                    // after a rewrite the things have to be read again, so all hashers and so on are clear
                    // due to exact definitions
                    Read(usedfile);
                    return HealthCode.Healthy;
                }

                if (result != HealthCode.Healthy) {
                    OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Error, RegfileDead, "Best filecode was " + result), false);
                }

                return result;
            }
        }

        #endregion methods for reading a file structure and records

        #region file commands, add record, get record, commit
        /// <summary>
        /// Added is raised after the lock is released, so its handlers may call back into the
        /// container. Other reasons are returned without an event.
        /// </summary>
        public RecordOperation AddRecord(byte[] data1, byte[] data2, byte[] data3) {
            CheckDisposed();
            RecordOperation result;
            lock (PublicLockMutex) {
                try {
                    _inWritePreperation++;
                    result = FitAndAddDetail(data1, data2, data3);
                } finally {
                    _inWritePreperation--;
                }
            }
            if (result != null && result.Reason == RecordOperation.Reasons.Added) {
                if (Added != null) {
                    var fradea = new FileRecordAddedArgs {
                        SequenceNumber = result.SequenceNumber
                    };
                    Added(this, fradea);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns null for a sequence number that is not in the ring, whether it was evicted or
        /// never added.
        /// </summary>
        public FileRecord GetRecord(UInt32 sq) {
            CheckDisposed();
            FileRecord result;
            lock (PublicLockMutex) {
                _records.TryGetValue(sq, out result);
            }
            return result;
        }

        /// <summary>
        /// Commits must advance one at a time. With last committed 7, Commit(7) logs a warning and
        /// returns, Commit(8) succeeds and Commit(9) throws InvalidOperationException; with nothing
        /// committed, only 0 is accepted. A sequence not in the ring throws
        /// ArgumentOutOfRangeException first. Committing only makes records evictable and removes
        /// nothing.
        /// </summary>
        public void Commit(UInt32 sq) {
            UInt32 lastSqValid=0;
            lock (PublicLockMutex) {
                CheckDisposed();
                try {
                    _inWritePreperation++;

                    if (_fileDetails.HasLastCommittedSequenceNumberSet) {
                        UInt32 prev = _fileDetails.LastCommittedSequenceNumber;
                        if (prev == sq) {
                            OnLogging(
                                new LoggingEventArgs(LoggingEventSeverityType.Warning, DoubleCommit, "double commit index"),
                                true);
                            return;
                        }
                        lastSqValid = prev + 1;
                    }
                    if (!_records.ContainsKey(sq)) {
                        throw new ArgumentOutOfRangeException("sq");
                    }
                    if (sq != lastSqValid) {
                        throw new InvalidOperationException("this index may not be validated, only valid is " + lastSqValid +
                                                            ", supplied was " + sq);
                    }
                    _fileDetails.LastCommittedSequenceNumber = sq;

                    _fileDetails.LastWriteTimeStamp = DateTimeOffset.Now;
                    _fileDetails.HashSignature = CalcTotalSignatureBytes();
                    // Saves the new commit mark through the write path that writes only the
                    // headers.
                    WriteRecord(null, 0);
                } finally {
                    _inWritePreperation--;
                }
            }
        }

        #endregion file commands, add record, get record, commit

        #region file internal methods ad, arec etc
        /// <summary>
        /// Places a record at the end of the ring, wrapping and evicting committed records as
        /// needed, then updates the bookkeeping and writes the record to each file. Runs under
        /// PublicLockMutex with _inWritePreperation raised by AddRecord.
        /// </summary>
        private RecordOperation FitAndAddDetail(byte[] recordData1, byte[] recordData2, byte[] recordData3) {
            uint assignedSQ;
            if (_fileDetails.HasLastAddedSequenceNumberSet) {
                assignedSQ = _fileDetails.LastAddedSequenceNumber + 1;
            } else {
                assignedSQ = 0;
            }

            // define instance to be sent to data event
            var ea = new FileRecordChangeArgs() {
                AssignedSequenceNumber = assignedSQ,
                ReassignSequenceNumber = false,
                Data1 = recordData1,
                Data2 = recordData2,
                Data3 = recordData3
            };

            // raise event to allow a filter to be added for extension possibilities
            if (Writing != null) {
                // Handlers run inside the lock. They may change the data or the proposed sequence
                // number, or set ReassignSequenceNumber to go back to last added plus one.
                Writing(this, ea);
            }

            // create record from new event structure
            FileRecord fileRecord = new FileRecord(ea.Data1, ea.Data2, ea.Data3);
            // The size is checked after the Writing handlers have run, on the data they left.
            if (fileRecord.FileDataLength > _maxRecordSize) {
                // the reader refuses such a record, so it is never written
                return new RecordOperation { Reason = RecordOperation.Reasons.InterferesWithNotKillableEntry };
            }

            if (ea.ReassignSequenceNumber) {
                // if record should be reasqu, then asqn is not based in lss, it is based in perhaps presigned record
                if (_fileDetails.HasLastAddedSequenceNumberSet) {
                    fileRecord.SequenceNumber = _fileDetails.LastAddedSequenceNumber + 1;
                } else {
                    fileRecord.SequenceNumber = 0;
                }
            } else {
                // inherit the suggestion of the writing events, when not reassigning
                fileRecord.SequenceNumber = ea.AssignedSequenceNumber;
            }

            // get record as datastream
            byte[] recordBuffer;
            using (var ms = new MemoryStream()) {
                fileRecord.WriteToStream(ms);
                recordBuffer = ms.ToArray();
            }

            FileRecord lastRecord = null;
            if (_records.Count > 0 && _fileDetails.HasLastAddedSequenceNumberSet)
                lastRecord = _records[_fileDetails.LastAddedSequenceNumber]; // last element

            // The record goes right after the newest one. LastPosition is that record's last byte,
            // so a record ending at 899 puts the next one at 900; an empty ring starts at 0.
            uint startWritePosition = 0;
            if (lastRecord != null)
                startWritePosition = lastRecord.LastPosition() + 1;

            long lastWritePosition = startWritePosition + recordBuffer.Length - 1;

            // check if an endless going rec occurs, if yes throw old items away and start over
            uint localMaxDataFileLengthMinSize = MaxFileSize - this._dynamicPartStartPosition - 1;
            // Wrap example: with 1000 usable bytes the last index is 999. A 150-byte record
            // starting at 900 would end at 1049, so committed records from 900 on are evicted and
            // the record moves to 0 to 149. A record longer than the whole area is refused.
            if (lastWritePosition > localMaxDataFileLengthMinSize) {
                if (recordBuffer.Length - 1 > localMaxDataFileLengthMinSize) {
                    // does not fit even into the empty ring
                    return new RecordOperation { Reason = RecordOperation.Reasons.InterferesWithNotKillableEntry };
                }

                var startwritepostem = startWritePosition;
                RemoveFirstCommittedAsLong(first => first.Position >= startwritepostem);
                startWritePosition = 0;
                lastWritePosition = startWritePosition + recordBuffer.Length - 1;
            }

            // kick all the entries with first position bigger than startwriteposition and first position smaller
            // than last position
            // then kick all with last position bigger than startwriteposition and last position smaller than 
            // lastpostion
            RemoveFirstCommittedAsLong(
                r => r.Position <= lastWritePosition && r.LastPosition() >= startWritePosition);

            # region checking for otherrthing overwriting not yet killed entries
            // Committed records overlapping the target bytes were just evicted, oldest first. The
            // oldest uncommitted record cannot be evicted; if it overlaps the target range the add
            // is refused, and the committed records removed above stay removed.
            uint firstSQ;
            if (this._fileDetails.HasLastCommittedSequenceNumberSet) {
                firstSQ = _fileDetails.LastCommittedSequenceNumber + 1;
            } else {
                firstSQ = 0;
            }
            if (_records.ContainsKey(firstSQ)) {
                var firstRecord = _records[firstSQ];
                if (firstRecord.Position <= lastWritePosition && firstRecord.LastPosition() >= startWritePosition) {
                    return new RecordOperation {
                        Reason = RecordOperation.Reasons.InterferesWithNotKillableEntry
                    };
                }
            }
            #endregion

            // The position is set before AddFitDetail so that an emptied ring takes it as its
            // head.
            fileRecord.Position = startWritePosition;
            var ro = new RecordOperation {
                Reason = RecordOperation.Reasons.Added,
                SequenceNumber = AddFitDetail(fileRecord)
            };

            // Details and signature are updated before WriteRecord, so the headers written with
            // the record already describe it.
            _fileDetails.LastWriteTimeStamp = DateTimeOffset.Now;
            _fileDetails.HashSignature = CalcTotalSignatureBytes();
            WriteRecord(recordBuffer, startWritePosition);

            return ro;
        }

        /// <summary>
        /// Registers a placed record as the newest one: ring entry, subclass hook, last added
        /// sequence and hasher leaf, in that order.
        /// </summary>
        private uint AddFitDetail(FileRecord record) {
            if (_records.Count == 0) {
                _fileDetails.FirstPosition = record.Position; // head of an emptied ring
            }
            _records[record.SequenceNumber] = record;
            OnRecordAdded(record);
            _fileDetails.LastAddedSequenceNumber = record.SequenceNumber;
            AddToHashing(record, false);
            return record.SequenceNumber;
        }

        /// <summary>
        /// Evicts from the oldest end only while each record is committed and passes the validator;
        /// it stops at the first one that fails, even if later ones would pass. After each removal,
        /// FirstPosition follows the new oldest record. When the ring empties, FirstPosition stays
        /// as it is until AddFitDetail sets it.
        /// </summary>
        private void RemoveFirstCommittedAsLong(Func<FileRecord, bool> validator) {
            // a double call can occur, one call to check, if record can be added
            // and one call to check for following sq
            if (_records.Count > 0) {
                var kv = _records.First();
                var first = kv.Value;

                while (_fileDetails.HasLastCommittedSequenceNumberSet && first != null
                       && first.SequenceNumber <= _fileDetails.LastCommittedSequenceNumber
                       && validator(first)) {
                    _records.Remove(first.SequenceNumber);
                    OnRecordRemoved(first);
                    RemoveFirstFromHashing();
                    if (_records.Count == 0) {
                        return;
                    }
                    first = _records.First().Value;
                    if (first != null) {
                        _fileDetails.FirstPosition = first.Position; //head
                    }
                }
            }
        }


        /// <summary>
        /// Parses one record at the stream position: a four-byte sequence number, three four-byte
        /// payload lengths in BitConverter's machine byte order, then the three payloads. Returns
        /// null at the end of the stream or on a short read, as at a truncated tail. Throws
        /// InvalidOperationException when the lengths add up to more than _maxRecordSize.
        /// </summary>
        private FileRecord ReadRecord(Stream stream, uint positionOffset) {
            if (stream.Position >= stream.Length) {
                return null;
            }
            // The position is stored relative to the start of the record area.
            uint filePosition = (uint)(stream.Position - positionOffset);

            var sqb = new byte[4];
            stream.Read(sqb, 0, sqb.Length);
            var SQ = BitConverter.ToUInt32(sqb, 0);

            var data1sizearray = new byte[12];
            var read = stream.Read(data1sizearray, 0, data1sizearray.Length);
            if (read != data1sizearray.Length) {
                return null;
            }

            uint data1len = BitConverter.ToUInt32(data1sizearray, 0);
            uint data2len = BitConverter.ToUInt32(data1sizearray, 4);
            uint data3len = BitConverter.ToUInt32(data1sizearray, 8);

            if (data1len + data2len + data3len > _maxRecordSize) {
                throw new InvalidOperationException("Invalid Record Length");
            }
            var data1 = new byte[data1len];
            var data2 = new byte[data2len];
            var data3 = new byte[data3len];

            read = stream.Read(data1, 0, data1.Length);
            if (read != data1.Length) {
                return null;
            }

            read = stream.Read(data2, 0, data2.Length);
            if (read != data2.Length) {
                return null;
            }

            read = stream.Read(data3, 0, data3.Length);
            if (read != data3.Length) {
                return null;
            }

            // define instance to be sent to data event
            var ea = new FileRecordChangeArgs() {
                AssignedSequenceNumber = SQ,
                Data1 = data1,
                Data2 = data2,
                Data3 = data3
            };

            // The on-disk payload length is taken before the Reading handlers run, so a handler
            // that changes the data does not change the length given to the record.
            var newlen = (uint)(data1.Length + data2.Length + data3.Length);
            
            // raise event to allow a filter to be added for extension possibilities
            if (Reading != null) {
                Reading(this, ea);
            }

            // create record from new event structure
            FileRecord fileRecord = new FileRecord(ea.Data1, ea.Data2, ea.Data3, newlen) {
                SequenceNumber = ea.AssignedSequenceNumber,
                Position = filePosition
            };

            return fileRecord;
        }

        /// <summary>
        /// Writes the current headers, and optionally one serialized record, to each data file. A
        /// file flagged by PrecheckDataFile is rewritten whole from memory, which already holds the
        /// record. Otherwise, in Safe mode, the internal and dynamic headers are patched and the
        /// record bytes go to the start of the record area plus bufferPosition. A null buffer
        /// writes only the headers.
        /// </summary>
        private void WriteRecord(byte[] detailBuffer, long bufferPosition) {
            foreach (string filename in _dataFiles) {
                bool rewrite = PrecheckDataFile(filename);
                try {
                    if (rewrite) {
                        RewriteData(filename);
                    } else if (_activeStoreMode == FileContainerStoreMode.Safe) {
                        using (FileStream fs = OpenWriteFileStream(filename)) {
                            fs.Seek(this._internalHeaderStartPosition, SeekOrigin.Begin);
                            _fileDetails.WriteToStream(fs, true);

                            fs.Seek(this._dynamicHeaderStartPosition, SeekOrigin.Begin);
                            _dynamicHeader.WriteToStream(fs, this._dynamicHeaderMaxLength);

                            if (detailBuffer != null) {
                                fs.Seek(this._dynamicPartStartPosition + bufferPosition, SeekOrigin.Begin);
                                fs.Write(detailBuffer, 0, detailBuffer.Length);
                            }
                        }
                    }
                } catch (IOException ex) {
                    // An IOException stops the loop after logging, so later files are not written
                    // and this file's write time and attribute are not updated.
                    OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Error, FileWriteIoException, filename + " " + ex), true);
                    throw;
                }
                PostcheckDataFile(filename);
            }
        }

        #endregion file internal methods
        #region read/write helpers

        /// <summary>
        /// Protected so that subclasses can lock on the same object.
        /// </summary>
        private FileContainerStoreMode _activeStoreMode;
        protected readonly object PublicLockMutex = new object();

        /// <summary>
        /// Writes two bytes, high byte first: version 258 is written as 1, then 2.
        /// </summary>
        private void StreamContainerVersion(Stream fs) {
            fs.WriteByte((byte) (this._containerVersion/256));
            fs.WriteByte((byte) (this._containerVersion%256));
        }

        /// <summary>
        /// Reverses StreamContainerVersion; fewer than two bytes throws InvalidOperationException.
        /// </summary>
        private uint ReadContainerVersion(Stream stream) {
            var version = new byte[2];
            var read = stream.Read(version, 0, version.Length);
            if (read != version.Length) {
                throw new InvalidOperationException("stream empty");
            }
            return version[0] * 256u + version[1];
        }
        #endregion

        #region read/write progress indication
        /// <summary>
        /// the progress value last sent (0-100), used to constrain the informational progress events to sent
        /// an event only when a new number is reached
        /// </summary>
        private Int32 _lastSentProgress = -1;

        /// <summary>
        /// the progress percent value of the file-to-be-read starts with the value of _readFileProgressOffset
        /// </summary>
        private int _readFileProgressOffset;

        /// <summary>
        /// the reading percentage progress is divided by the number of datafiles to be read,
        /// this is required to get a unified output
        /// </summary>
        private int _readFileProgressDivisor;

        /// <summary>
        /// Length of the last file read, set to zero by Reset; used only as a lower bound for
        /// MaxFileSize.
        /// </summary>
        private UInt32 _activeFileSize; // holds the header part and the records

        private UInt32 _fileVersion;

        #endregion read/write progress indication

        #region rings and hashing
        /// <summary>
        /// Appends a sequence number to the newest leaf, or opens a new leaf when the newest holds
        /// HasherPartSize entries or forceAddLeaf is set. Leaves must stay consecutive, so a
        /// sequence not right after the last leaf's ToIndex throws. Example: leaves 0-99 and
        /// 100-149; adding 150 extends the second, and once it is 100-199, adding 200 opens
        /// 200-200. FirstHashingLeafEndIndex tracks the end of the first leaf so Read can rebuild
        /// the split.
        /// </summary>
        private void AddToHashing(FileRecord record, bool forceAddLeaf) {
            uint indexValid = record.SequenceNumber;
            if (_hashers.Count == 0) {
                // first int the list, all constructions are correct
                // first hasher starts with index first vaild
                var hasher = new EntryHasher<FileRecord>(_records) { FromIndex = indexValid, ToIndex = indexValid };
                _fileDetails.FirstHashingLeafEndIndex = indexValid;
                _hashers.Add(hasher);
            } else {
                var lastHasher = _hashers[_hashers.Count - 1];
                if (lastHasher.ToIndex != indexValid - 1) {
                    throw new InvalidOperationException("some evil occured in the ring of hashers");
                }
                if ( forceAddLeaf || lastHasher.Size == HasherPartSize) {
                    var hasher = new EntryHasher<FileRecord>(_records) { FromIndex = indexValid, ToIndex = indexValid };
                    _hashers.Add(hasher);
                } else {
                    lastHasher.ToIndex = indexValid;
                    if (_hashers.Count == 1) {
                        _fileDetails.FirstHashingLeafEndIndex = indexValid;

                    }
                }
            }
        }

        /// <summary>
        /// Called once per evicted record. It drops the oldest sequence from the first leaf and
        /// removes that leaf when it is empty, recording the next leaf's end as the new first leaf
        /// end. Throws when there is no leaf.
        /// </summary>
        private void RemoveFirstFromHashing() {
            if (_hashers.Count == 0) {
                throw new InvalidOperationException("removing an index that was not in ring hashing");
            }

            EntryHasher<FileRecord> firstHasher = _hashers[0];
            firstHasher.FromIndex = firstHasher.FromIndex + 1;
            if (firstHasher.Size == 0) {
                _hashers.Remove(firstHasher);
                if (_hashers.Count > 0) {
                    this._fileDetails.FirstHashingLeafEndIndex = _hashers[0].ToIndex;
                }
            }
        }

        #endregion rings and hashing

        /// <summary>
        /// Called by ReadFromFile when no data file exists or all of them are empty. The state is
        /// then what the constructor's Reset left, since Read returns early for such files. The
        /// default reports Healthy.
        /// </summary>
        protected virtual HealthCode InitFileContainer() {
            return HealthCode.Healthy;
        }

    }
}
