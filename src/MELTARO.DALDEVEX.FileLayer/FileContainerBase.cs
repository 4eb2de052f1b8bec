/*
 * Keeps a ring of entries, each with a sequence number, mirrored into one or more data files, plus
 * separate key files, with all public access serialized on one lock. Each data file starts with a
 * two-byte version. A static header and a dynamic header follow, each of fixed maximum length, and
 * then a region holding the serialized entries. Once MaxFileSize would be exceeded, writing wraps
 * back to the start of that region and the oldest validated entries are evicted. Reading loads
 * every registered data file in turn and keeps the content whose signature checks out. Files in
 * older versions are upgraded through version-specific containers, and copies that disagree are
 * renamed to .bak. Entries are grouped into hashing leaves, and derived classes supply headers,
 * keys, serialization and signatures through the abstract members.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using MELTARO.DALDEVEX.Common;
using MELTARO.DALDEVEX.Common.Crypto;
using MELTARO.DALDEVEX.FileLayer.V3;
using MELTARO.DALDEVEX.FileLayer.V4;
using Universal.Common;
using Universal.Common.Collections;
using Universal.Crypto;

namespace MELTARO.DALDEVEX.FileLayer
{
    /// <summary>
    /// Derived classes define the header formats and signature rules, and this base handles file
    /// placement, ring wrapping, eviction, hashing leaves, upgrades and repair.
    /// </summary>
    public abstract class FileContainerBase<TContainerDetail> : DisposableBase
        where TContainerDetail : ContainerDetailBase
    {

        /// <summary>
        /// Serves two purposes: it is the largest number of sequence numbers one EntryHasher leaf
        /// holds before AddToHashing starts a new leaf, and it is the full scale of the progress
        /// values reported while reading.
        /// </summary>
        private const int HasherPartSize = 100;
        /// <summary>
        /// Bytes 0 and 1 of every data file hold the container version written by
        /// StreamContainerVersion, so the static header begins at byte 2.
        /// </summary>
        private const int StaticHeaderStartPosition = 2;
        private const int FileBufferSize = 4096;

        /// <summary>
        /// Every public member takes this lock, and it is protected so that derived classes can
        /// synchronize on the same object.
        /// </summary>
        protected readonly object PublicLockMutex = new object();

        /// <summary>
        /// ReadFromFile sets these two fields so that each file's 0 to 100 progress maps to its own
        /// slice of one overall scale. The file's progress is divided by the divisor and then
        /// shifted by the offset.
        /// </summary>
        private int _readFileProgressOffset;
        /// <summary>
        /// Holds the number of data files being read. Example: with 2 files, the second file at 50
        /// percent gives 50 / 2 + 50 = 75.
        /// </summary>
        private int _readFileProgressDivisor;
        public event Action<int> ReadFromFileProgress;

        public event EventHandler<XmlVerificationEventArgs> VerificationOfRegmain;
        public event EventHandler<LoggingEventArgs> Logging;

        /// <summary>
        /// Order matters here: index 0 is marked System after writing and the others Hidden, and
        /// ReadFromFile walks this list from the last file to the first.
        /// </summary>
        private readonly List<string> _dataFiles = new List<string>();
        private readonly List<string> _keyFiles = new List<string>();
        /// <summary>
        /// Holds the last-write time seen right after this instance wrote each file.
        /// PrecheckDataFile uses it to notice when something else has changed the file.
        /// </summary>
        private readonly Dictionary<string, DateTime> _lastFileModified = new Dictionary<string, DateTime>();

        /// <summary>
        /// The hashing leaves, in ascending sequence order. Each covers a contiguous range of keys
        /// in _containerDetails, and each new leaf is handed that dictionary when it is created.
        /// </summary>
        protected readonly List<EntryHasher<TContainerDetail>> Hashers =
            new List<EntryHasher<TContainerDetail>>();
        /// <summary>
        /// Keyed by sequence number and sorted, so First() is always the oldest entry still held,
        /// which is the one eviction must remove first.
        /// </summary>
        private readonly SortedDictionary<uint, TContainerDetail> _containerDetails =
            new SortedDictionary<uint, TContainerDetail>();
        /// <summary>
        /// -1 means no limit, and the MaxFileSize getter then reports Int32.MaxValue.
        /// </summary>
        private int _maxFileSize = -1;
        private readonly DuplicateChecker<TContainerDetail> _dupeChecker = new DuplicateChecker<TContainerDetail>();
        /// <summary>
        /// Remembers the last value raised so that the same progress value is not raised twice in a
        /// row.
        /// </summary>
        private int _lastSentProgress = -1;

        protected static readonly SHA256Managed Hasher = new SHA256Managed();
        /// <summary>
        /// Static, so it applies to every container. When it includes WriteThrough, every write
        /// path also finishes with Flush(true) so the data reaches the disk.
        /// </summary>
        public static FileOptions PreferredWriteMode = FileOptions.WriteThrough;

        protected FileContainerBase()
        {
        }

        protected abstract void StreamDynamicHeader(Stream fs);
        protected abstract void StreamStaticHeader(Stream fs);
        protected abstract void StreamKeyContainer(Stream fs);
        protected abstract void ReadKeyContainer(Stream fs);

        protected abstract string RegisterNumber { get; }

        protected abstract void AddKeyToContainer(uint periodCode, KeyDetailsV4 key);

        protected abstract HealthCode InitFileContainer(IDictionary<string, object> masterFileParameters);

        protected abstract void AddToDupeChecker(TContainerDetail detail);

        protected abstract void ClearTempData();

        protected abstract HealthCode VerifySignature(string expectedSignature);

        protected abstract uint? GetFirstHashingLeafEnd();

        protected abstract void OnReadingDetailsCompleted();

        protected abstract int GetFirstPosition();

        protected abstract TContainerDetail ReadEntry(Stream stream, int? expectedIndex, int fileVersion);
        protected abstract bool HeadersInitialized();
        protected abstract void ReadDynamicHeader(Stream stream, int fileVersion);
        protected abstract void ReadStaticHeader(Stream stream, int fileVersion);
        protected abstract string FileHashSignature { get; }
        protected abstract void SetFileHashSignture(string signature);
        protected abstract void SetFirstHashingLeafEnd(uint endIndex);

        protected abstract void UpdateDynamicHeaderAfterValidation(uint sequenceNumber, DateTimeOffset registerTimestamp);

        protected abstract void SetFirstPosition(long startPosition);
        protected abstract void RecalcSignature();

        protected abstract uint? UpdateDynamicHeaderAfterInsert(TContainerDetail detail, bool mayUpdateDynamicHeader, bool mayUpdateKeys,
            bool allowGrandTotalValidation, bool mayUpdateDupeChecker);

        protected abstract uint? GetLastAddedSequenceNumber();

        protected abstract uint? LastValidatedSequenceNumber { get; }

        protected void AddDupeCheckerTransaction(TContainerDetail detail)
        {
            _dupeChecker.AddTransaction(detail);
        }

        protected void AddDupeCheckerAttachment(TContainerDetail detail)
        {
            _dupeChecker.AddAttachment(detail);
        }

        protected abstract byte[] GetDynamicHeaderSignatureBytes();
        protected abstract byte[] GetStaticHeaderSignatureBytes();

        protected abstract int StaticFileHeaderMaxLength { get; }

        protected abstract int DynamicFileHeaderMaxLength { get; }

        protected abstract IEnumerable<int> SupportedReadVersions { get; }

        protected abstract string CreateSubjectForCommunicationCertificate(
            IDictionary<string, object> certificateParameter);

        protected abstract HealthCode UpgradeFromV3(FileContainerV3 fc);
        protected abstract HealthCode UpgradeFromV4(FileContainerV4 fc);
        protected abstract HealthCode UpgradeFromV5(MELTARO.DALDEVEX.FileLayer.V5.FileContainerV5 fc);
        protected abstract HealthCode UpgradeFromV6(MELTARO.DALDEVEX.FileLayer.V6.FileContainerV6 fc);
        protected abstract HealthCode UpgradeFromV7(MELTARO.DALDEVEX.FileLayer.V7.FileContainerV7 fc);

        protected void OnVerificationOfRegmain(XmlVerificationEventArgs e)
        {
            var handler = VerificationOfRegmain;
            if (handler != null) handler(this, e);
        }

        /// <summary>
        /// Applies the per-file scaling only when a handler is attached. Example: with 4 files and
        /// an offset of 25, a raw value of 100 becomes 100 / 4 + 25 = 50.
        /// </summary>
        private void OnReadFromFileProgress(int progress)
        {
            if (ReadFromFileProgress != null)
            {
                if (_readFileProgressDivisor != 0)
                    progress /= _readFileProgressDivisor;
                progress += _readFileProgressOffset;
                if (_lastSentProgress != progress)
                {
                    _lastSentProgress = progress;
                    ReadFromFileProgress(progress);
                }
            }
        }

        /// <summary>
        /// Null or whitespace names are ignored silently. The position in the list decides how the
        /// file's attributes are set after a write.
        /// </summary>
        public void AddFile(string file)
        {
            lock (PublicLockMutex)
            {
                CheckDisposed();
                if (!String.IsNullOrWhiteSpace(file))
                    _dataFiles.Add(file);
            }
        }

        /// <summary>
        /// Returns null instead of throwing for an index outside the list.
        /// </summary>
        public string GetFile(int index)
        {
            lock (PublicLockMutex)
            {
                CheckDisposed();
                if (index < 0 || index >= _dataFiles.Count)
                    return null;
                return _dataFiles[index];
            }
        }

        /// <summary>
        /// Same contract as GetFile, applied to the key file list.
        /// </summary>
        public string GetKeyFile(int index)
        {
            lock (PublicLockMutex)
            {
                CheckDisposed();
                if (index < 0 || index >= _keyFiles.Count)
                    return null;
                return _keyFiles[index];
            }
        }

        public void AddKeyFile(string file)
        {
            lock (PublicLockMutex)
            {
                CheckDisposed();
                if (!String.IsNullOrWhiteSpace(file))
                    _keyFiles.Add(file);
            }
        }

        /// <summary>
        /// FileMode.Create truncates an existing file. FileShare.None keeps other handles out while
        /// the full rewrite runs.
        /// </summary>
        private FileStream OpenCreateFileStream(string filename)
        {
            return new FileStream(filename, FileMode.Create, FileAccess.ReadWrite, FileShare.None, FileBufferSize,
                FileOptions.None);
        }

        /// <summary>
        /// Reads are done either in one piece through memory, as the comment below explains, or as
        /// a shared sequential read.
        /// </summary>
        private Stream OpenReadFileStream(string fileName, bool completeRead)
        {
            if (completeRead)
            {
                // read data file in one chunk, otherwise subsequent access to a registration file on read-only device/medium will fail (e.g. when locked at a timeserver)
                var bytes = File.ReadAllBytes(fileName);
                return new MemoryStream(bytes);
            }

            return new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read, FileBufferSize,
                FileOptions.SequentialScan);
        }

        /// <summary>
        /// FileMode.Open fails when the file is missing. WriteFileDynamic only reaches this after
        /// PrecheckDataFile has ruled that case out by asking for a full rewrite.
        /// </summary>
        private FileStream OpenWriteFileStream(string filename)
        {
            return new FileStream(filename, FileMode.Open, FileAccess.ReadWrite, FileShare.None, FileBufferSize, FileOptions.SequentialScan | PreferredWriteMode);
        }

        /// <summary>
        /// Returns true when the file must be fully rewritten: it is missing, it is empty, or its
        /// last-write time differs from the time cached after this instance's last write. It also
        /// clears Hidden and System so that the file can be opened for writing.
        /// </summary>
        private bool PrecheckDataFile(string filename)
        {
            var recreate = false;
            var fileTimestamp = DateTime.MinValue;

            var fi = new FileInfo(filename);

            if (fi.Exists)
            {
                fileTimestamp = fi.LastWriteTimeUtc;
                if (fi.Length == 0)
                    recreate = true;
                FileHelper.RemoveAttribute(filename, FileAttributes.Hidden | FileAttributes.System);
            }
            else
                recreate = true;

            // The cache only holds files this instance has written. So for a file not yet written
            // in this session, only missing or empty triggers a rewrite.
            if (_lastFileModified.ContainsKey(filename) && !recreate)
            {
                var cachedTimestamp = _lastFileModified[filename];
                if (fileTimestamp != cachedTimestamp)
                {
                    OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Warning, "REGFILE_MODIFIED",
                        "a modify time of " + fileTimestamp + " was detected in file " + filename + " instead of " +
                        cachedTimestamp + ". a Rewrite is issued"));
                    recreate = true;
                }
            }
            return recreate;
        }

        /// <summary>
        /// Recording the new timestamp keeps the next PrecheckDataFile from treating this
        /// instance's own write as an outside change.
        /// </summary>
        private void PostcheckDataFile(string filename, int fileIndex)
        {
            var fi = new FileInfo(filename);
            fi.Refresh(); // use this of we retrieved the file info bevore
            if (fi.Exists)
                _lastFileModified[filename] = fi.LastWriteTimeUtc;

            if (fi.Exists)
            {
                // The primary file at index 0 gets the System attribute and every mirror gets
                // Hidden, matching what PrecheckDataFile removes.
                if (fileIndex == 0)
                    FileHelper.EnsureAttribute(filename, FileAttributes.System);
                else
                    FileHelper.EnsureAttribute(filename, FileAttributes.Hidden);
            }
        }

        /// <summary>
        /// Key files are kept ReadOnly, Hidden and System between writes, so all three attributes
        /// are removed before the file is truncated.
        /// </summary>
        private void PrecheckKeyFile(string filename)
        {
            var fi = new FileInfo(filename);

            if (fi.Exists)
                FileHelper.RemoveAttribute(filename, FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System);
        }

        /// <summary>
        /// Puts back the three attributes that PrecheckKeyFile removed.
        /// </summary>
        private void PostcheckKeyFile(string filename)
        {
            var fi = new FileInfo(filename);
            fi.Refresh(); // use this of we retrieved the file info bevore

            if (fi.Exists)
                FileHelper.EnsureAttribute(filename, FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System);
        }

        /// <summary>
        /// Fixed layout offsets. Example: a static header maximum of 500 and a dynamic header
        /// maximum of 300 give the dynamic header at byte 502 and the entry region at byte 802,
        /// which is also MinimalFileSize.
        /// </summary>
        private int DynamicHeaderStartPosition
        {
            get { return StaticHeaderStartPosition + StaticFileHeaderMaxLength; }
        }

        protected int DynamicPartStartPosition
        {
            get { return DynamicHeaderStartPosition + DynamicFileHeaderMaxLength; }
        }

        private int MinimalFileSize
        {
            get { return DynamicPartStartPosition; }
        }


        /// <summary>
        /// Rebuilds every data file from memory and then every key file, under the public lock.
        /// </summary>
        public void Rewrite()
        {
            lock (PublicLockMutex)
            {
                CheckDisposed();
                for (int index = 0; index < _dataFiles.Count; index++)
                {
                    var filename = _dataFiles[index];
                    RewriteData(filename, index);
                }
                RewriteKeys();
            }
        }

        /// <summary>
        /// Called without the lock, so callers such as GenerateKey must already hold it or run
        /// inside a locked public call.
        /// </summary>
        protected void RewriteKeys()
        {
            foreach (var filename in _keyFiles)
            {
                RewriteKeys(filename);
            }
        }

        /// <summary>
        /// Prints each entry's start as an offset inside the entry region and as an absolute file
        /// offset.
        /// </summary>
        public virtual void DumpLayout()
        {
            Console.WriteLine("=== File Layout  in Memory");
            Console.WriteLine("DynamicPartStartPosition : {0,20} {1,20}", 0, DynamicPartStartPosition);
            // ReSharper disable once LoopCanBeConvertedToQuery
            foreach (var kv in _containerDetails)
            {
                Console.WriteLine("SQ of {0,10} : {1,20} {2,20}", kv.Value.SequenceNumber,
                    kv.Value.StartPosition, kv.Value.StartPosition + DynamicPartStartPosition);
            }
        }

        // ReSharper disable once RedundantAssignment
        private void RewriteData(string filename, int fileindex)
        {
            // Called first so that Hidden and System are cleared before the file is recreated.
            // Whatever it returns, the file is rewritten in full.
            var recreate = PrecheckDataFile(filename);

            using (var fs = OpenCreateFileStream(filename))
            {
                // Version, static header and dynamic header are written back to back. So the
                // dynamic header lands at DynamicHeaderStartPosition, where WriteFileDynamic and
                // the reader seek, only if StreamStaticHeader writes exactly
                // StaticFileHeaderMaxLength bytes.
                StreamContainerVersion(fs);
                StreamStaticHeader(fs);
                StreamDynamicHeader(fs);
                // The oldest entry goes at its ring offset, GetFirstPosition, and the rest follow
                // it in sequence order. This reproduces the wrapped layout that
                // ReadFromFileInternal expects.
                fs.Seek(DynamicPartStartPosition, SeekOrigin.Begin);
                fs.Seek(GetFirstPosition(), SeekOrigin.Current);

                var maxfilesize = MaxFileSize;
                // ReSharper disable once LoopCanBeConvertedToQuery
                foreach (var kv in _containerDetails)
                {
                    MemoryStream ms = new MemoryStream();
                    kv.Value.Serialize(ms);
                    ms.Position = 0;
                    // Wraps to the start of the region when the next entry would go past
                    // MaxFileSize. Example: limit 10000, position 9950 and a 100-byte entry go to
                    // the region start instead.
                    if (fs.Position + ms.Length > maxfilesize)
                        fs.Seek(DynamicPartStartPosition, SeekOrigin.Begin);
                    ms.CopyTo(fs);
                }

                // Flush(true) also pushes the operating system's buffers to the disk, which the
                // stream's own Dispose does not guarantee.
                if ((PreferredWriteMode & FileOptions.WriteThrough) == FileOptions.WriteThrough)
                {
                    fs.Flush(true); // catch this one also
                }
            }
            
            // Runs after the using block has closed the stream, so the cached timestamp is the
            // file's final write time.
            PostcheckDataFile(filename, fileindex);
        }

        private void RewriteKeys(string filename)
        {
            PrecheckKeyFile(filename);

            using (var fs = OpenCreateFileStream(filename))
            {
                // The derived class writes the whole key container. Nothing here seeks or pads.
                StreamKeyContainer(fs);
                if ((PreferredWriteMode & FileOptions.WriteThrough) == FileOptions.WriteThrough)
                {
                    fs.Flush(true); // catch this one also
                }
            }

            PostcheckKeyFile(filename);
        }

        protected void ReadKeyContainers()
        {
            foreach (var filename in _keyFiles)
            {
                ReadKeys(filename);
            }
        }

        /// <summary>
        /// A key file that is missing or cannot be read is only logged as a warning, so reading
        /// goes on with whatever keys the other key files supplied.
        /// </summary>
        private void ReadKeys(string keyFile)
        {
            try
            {
                using (var fs = OpenReadFileStream(keyFile, completeRead: true))
                {
                    ReadKeyContainer(fs);
                }
            }
            catch (FileNotFoundException)
            {
                OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Warning, "KEYFILE_NOTFOUND",
                    "KeyFileNot found: " + keyFile));
            }
            catch (Exception ex)
            {
                OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Warning, "KEYFILE_DESER",
                    "Reading Keys problem " + ex));
            }
        }

        /// <summary>
        /// The new key is added to the in-memory container and then written to every key file at
        /// once, so it is on disk before the caller uses it.
        /// </summary>
        protected KeyDetailsV4 GenerateKey(uint periodCode, EncryptionStandardV4 encryptionStandard, uint forSequenceNumber)
        {
            var key = PeriodKeys.GenerateRandomKey(RegisterNumber, encryptionStandard, forSequenceNumber);
            AddKeyToContainer(periodCode, key);
            RewriteKeys();
            return key;
        }

        /// <summary>
        /// Reads each data file and remembers the signature of the best result. A file that is
        /// Healthy beats one that is HealthyUpgrade. It then reloads the winning file if another
        /// file was read last, moves the files that disagree to .bak, and for an upgrade rewrites
        /// everything in the current version.
        /// </summary>
        public HealthCode ReadFromFile(IDictionary<string, object> masterFileCreationParameters)
        {
            lock (PublicLockMutex)
            {
                CheckDisposed();

                string usedsignature = null;
                string logfileName = null;
                var status = HealthCode.Nothing;
                var statii = new Dictionary<string, string>();
                var statusAll = false;

                // Each file gets an equal slice of the progress scale. Example: 3 files give
                // slices of 100 / 3 = 33.
                _readFileProgressOffset = 0;
                _readFileProgressDivisor = _dataFiles.Count;
                // Walks from the last file to the first. A later Healthy result overwrites
                // usedsignature, so among healthy files the one with the lowest index decides the
                // signature.
                for (int i = _dataFiles.Count - 1; i >= 0; i--)
                {
                    logfileName = _dataFiles[i];
                    // Each call clears and refills the in-memory state, so afterwards memory holds
                    // the last file read, which is index 0.
                    var stat = ReadFromFileInternal(_dataFiles[i]);
                    // statusAll becomes true as soon as any file exists. That separates a first
                    // start, where no file exists at all, from a set of files that are all
                    // damaged.
                    if (stat != HealthCode.NoFileOrEmpty)
                        statusAll = true;
                    if (stat == HealthCode.Healthy)
                    {
                        usedsignature = FileHashSignature;
                        statii[_dataFiles[i]] = usedsignature;
                        status = HealthCode.Healthy;
                    }
                    else if (stat == HealthCode.HealthyUpgrade && status != HealthCode.Healthy)
                    {
                        usedsignature = FileHashSignature;
                        statii[_dataFiles[i]] = usedsignature;
                        status = HealthCode.HealthyUpgrade;
                    }
                    else
                    {
                        // Keeps the first failure code seen, which is the one returned if no file
                        // turns out usable.
                        if (status == HealthCode.Nothing)
                            status = stat;
                        statii[_dataFiles[i]] = stat.ToString();
                        OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Error, "REGFILE_DAMAGED",
                            "file " + _dataFiles[i] + " " + stat));
                    }
                    _readFileProgressOffset += HasherPartSize / _readFileProgressDivisor;
                }

                // No usable file. If files existed, the first failure code is returned. If none
                // existed, the container is initialized from the master parameters.
                if (usedsignature == null)
                {
                    if (statusAll)
                    {
                        OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Error, "REGFILE_DEAD", "no valid regfile found"));
                        return status;
                    }

                    return InitFileContainer(masterFileCreationParameters);
                }

                // Memory still holds the content of logfileName. If that file's signature is not
                // the chosen one, the first file in statii with that signature is read again so
                // that memory matches it.
                string loadedSignature = null;
                if (logfileName != null)
                    statii.TryGetValue(logfileName, out loadedSignature);

                if (loadedSignature != usedsignature)
                {
                    string newlogfileName =
                        statii.First(kv => (kv.Value == usedsignature)).Key;
                    if (newlogfileName != logfileName)
                    {
                        ReadFromFileInternal(newlogfileName);
                        logfileName = newlogfileName;
                    }
                }
                _readFileProgressOffset += HasherPartSize / _readFileProgressDivisor;

                // Files whose recorded value is not the chosen signature are renamed, either
                // because they are damaged or because their content differs. Example: reg.dat
                // becomes reg.dat.bak, and any earlier reg.dat.bak is deleted first.
                foreach (var filename in _dataFiles)
                {
                    if (statii[filename] != usedsignature)
                    {
                        try
                        {
                            if (File.Exists(filename))
                            {
                                var bak = Path.GetExtension(filename) ?? string.Empty;
                                bak += ".bak";
                                var newname = Path.ChangeExtension(filename, bak);
                                File.Delete(newname);
                                File.Move(filename, newname);

                            }
                        }
                        catch (Exception ex)
                        {
                            OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Error, "REGFILE_REPAIRFAIL",
                                "Failed to rename damaged regfile " + ex.Message));
                        }

                    }
                }

                // The loaded content came from an older version. Rewrite writes every file in the
                // current version, and reading logfileName again rebuilds the state from that
                // output. The offset is pulled back so this last read reuses the final slice of
                // progress.
                if (status == HealthCode.HealthyUpgrade)
                {
                    _readFileProgressOffset -= HasherPartSize / _readFileProgressDivisor;
                    Rewrite();
                    ReadFromFileInternal(logfileName);
                    return HealthCode.Healthy;
                }

                // Any remaining status other than Healthy is logged as the best that could be
                // found and handed back to the caller.
                if (status != HealthCode.Healthy)
                {
                    OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Error, "REGFILE_DEAD",
                        "Best filecode was " + status));
                }
                return status;
            }
        }

        /// <summary>
        /// Rebuilds the in-memory state from a single file. Versions this class cannot read are
        /// loaded by a version-specific container and passed to UpgradeFromVn. Otherwise it reads
        /// the headers, then the entries in up to two passes, checks that the sequence is
        /// contiguous, rebuilds the hashing leaves, and finally checks the signature stored in the
        /// header.
        /// </summary>
        private HealthCode ReadFromFileInternal(string fileName)
        {
            OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Verbose, "DALDEVEX_STARTUP_LOADINGFILE", fileName));

            if (!File.Exists(fileName))
                return HealthCode.NoFileOrEmpty;

            // need to hold all transactions, and also delete the in-memory updkw keys when reading earlier, outdated key files

            _containerDetails.Clear();
            // The state from any earlier file has to go, because entries from the new file are
            // added with Add, which throws on a sequence number that is already present.
            Hashers.Clear();
            ClearTempData();
            
            // Uses its own short-lived stream. A result of -1 means the two version bytes could
            // not be read.
            int fileVersion = ReadFileVersionFromFile(fileName);
            if (fileVersion < 0)
                return HealthCode.ReadingHeader;
            // Each older version is read by its own container type. Any failure it reports is
            // returned unchanged, and only a Healthy read is handed to the matching upgrade hook.
            if (!SupportedReadVersions.Contains(fileVersion))
            {
                switch (fileVersion)
                {
                    case 3:
                        {
                            FileContainerV3 containerv3 = new FileContainerV3();
                            containerv3.AddFile(fileName);
                            var stateV3 = containerv3.ReadFromFile(null);
                            if (stateV3 != HealthCode.Healthy)
                                return stateV3;
                            return UpgradeFromV3(containerv3);
                        }
                    case 4:
                        {
                            FileContainerV4 containerv4 = new FileContainerV4();
                            containerv4.AddFile(fileName);
                            var stateV4 = containerv4.ReadFromFile(null);
                            if (stateV4 != HealthCode.Healthy)
                                return stateV4;
                            return UpgradeFromV4(containerv4);
                        }
                    case 5:
                        {
                            MELTARO.DALDEVEX.FileLayer.V5.FileContainerV5 containerv5 = new MELTARO.DALDEVEX.FileLayer.V5.FileContainerV5();
                            containerv5.AddFile(fileName);
                            var stateV5 = containerv5.ReadFromFile(null);
                            if (stateV5 != HealthCode.Healthy)
                                return stateV5;
                            return UpgradeFromV5(containerv5);
                        }
                    case 6:
                        {
                            MELTARO.DALDEVEX.FileLayer.V6.FileContainerV6 containerv6 = new MELTARO.DALDEVEX.FileLayer.V6.FileContainerV6();
                            containerv6.AddFile(fileName);
                            var stateV6 = containerv6.ReadFromFile(null);
                            if (stateV6 != HealthCode.Healthy)
                                return stateV6;
                            return UpgradeFromV6(containerv6);
                        }
                    case 7:
                        {
                            MELTARO.DALDEVEX.FileLayer.V7.FileContainerV7 containerv7 = new MELTARO.DALDEVEX.FileLayer.V7.FileContainerV7();
                            containerv7.AddFile(fileName);
                            var stateV7 = containerv7.ReadFromFile(null);
                            if (stateV7 != HealthCode.Healthy)
                                return stateV7;
                            return UpgradeFromV7(containerv7);
                        }
                    default:
                        return HealthCode.VersionMismatch; // no upgrade from this version is implemented
                }
            }

            string logfileSignature;
            using (var stream = OpenReadFileStream(fileName, completeRead: true))
            {
                try
                {
                    // Any exception while reading the headers is reported as ReadingHeader, and so
                    // is a derived class that says its headers are not initialized.
                    stream.Seek(0, SeekOrigin.Begin);
                    fileVersion = ReadFileVersion(stream);
                    stream.Seek(StaticHeaderStartPosition, SeekOrigin.Begin);
                    ReadStaticHeader(stream, fileVersion);
                    stream.Seek(DynamicHeaderStartPosition, SeekOrigin.Begin);
                    ReadDynamicHeader(stream, fileVersion);
                    stream.Seek(DynamicPartStartPosition, SeekOrigin.Begin);
                }
                catch (Exception)
                {
                    return HealthCode.ReadingHeader;
                }

                if (!HeadersInitialized())
                    return HealthCode.ReadingHeader;

                // The signature stored in the header is taken now, before any entry is read, so
                // that VerifySignature can compare it against what the entries produce.
                logfileSignature = FileHashSignature;
                // done is the last sequence number recorded in the dynamic header. The first pass
                // stops once it reads that entry.
                var done = GetLastAddedSequenceNumber();
                var firstPosition = GetFirstPosition();
                var firstHashingLeafEnd = GetFirstHashingLeafEnd();
                try
                {
                    int firstIndex = -1;
                    int? expectedIndex = null;
                    OnReadFromFileProgress(0);
                    // First pass, from GetFirstPosition to the end of the file or to the last
                    // recorded entry. expectedIndex lets ReadEntry check that the entries are
                    // consecutive.
                    while (true)
                    {
                        var detail = ReadEntry(stream, expectedIndex, fileVersion);
                        if (detail == null)
                            break;
                        AddDetail(detail, false, false, false, false, false);
                        if (firstIndex < 0)
                            firstIndex = detail.SequenceNumber;
                        if ((detail.SequenceNumber == done) || (stream.Position == stream.Length))
                            break;

                        expectedIndex = (detail.SequenceNumber + 1);

                        // Progress comes from the distance covered between the first and the last
                        // sequence number. Example: firstIndex 10, done 110, current 60 gives 50 *
                        // 100 / 100 = 50.
                        int canddone = (int)done - firstIndex;
                        int curr = (detail.SequenceNumber - firstIndex);
                        OnReadFromFileProgress((curr * HasherPartSize) / canddone);
                    }


                    // A positive first position means the ring has wrapped, so entries newer than
                    // the ones at the end of the file sit at the start of the region and are read
                    // in a second pass.
                    var inversePosition = firstPosition;
                    if (inversePosition > 0)
                    {
                        // valid 0-value means the reader is already at the target
                        // invalid 0-value means, that the file content is already wrapped around if a maxfilesize is specified and exceeded
                        stream.Seek(DynamicPartStartPosition, SeekOrigin.Begin);
                        stream.Seek(inversePosition, SeekOrigin.Current);
                        expectedIndex = null; // we cannot be sure that the valid entries
                                              // in the end of the file are also in the
                                              // beginning as well
                        while (true)
                        {
                            var detail = ReadEntry(stream, expectedIndex, fileVersion);
                            if (detail == null)
                                break;
                            AddDetail(detail, false, false, false, false, false);
                            // Stops at the entry just before the first one from the first pass,
                            // because by then the ring has been read all the way round.
                            if (detail.SequenceNumber == firstIndex - 1)
                                break;
                            if (stream.Position == stream.Length)
                                break;

                            expectedIndex = (detail.SequenceNumber + 1);

                            var canddone = (int)done - firstIndex;
                            if (canddone != 0)
                            {
                                var curr = (detail.SequenceNumber - firstIndex);
                                OnReadFromFileProgress((curr * HasherPartSize) / canddone);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    return HealthCode.Unexpected;
                }

                // _containerDetails iterates in ascending order, so any gap between neighbouring
                // keys returns OutOfSequence before a hasher is built.
                int? expectedIndexValue = null;
                foreach (var detailKV in _containerDetails)
                {
                    if (expectedIndexValue != null)
                    {
                        if (detailKV.Value.SequenceNumber != (expectedIndexValue + 1))
                            return HealthCode.OutOfSequence;
                    }
                    expectedIndexValue = detailKV.Value.SequenceNumber;

                    // Forces a new leaf right after the first leaf's stored end, so the first leaf
                    // matches the boundary saved in the header. Example: a stored end of 57 puts
                    // entries up to 57 in leaf one and starts leaf two at 58.
                    AddToHashing(detailKV.Key, detailKV.Key == (firstHashingLeafEnd + 1));

                }
                OnReadFromFileProgress(HasherPartSize);
                OnReadingDetailsCompleted();
            }

            // Gives the final health code for this file by comparing the recomputed signature with
            // the one stored in the file.
            return VerifySignature(logfileSignature);
        }

        /// <summary>
        /// Returns -1 instead of throwing when the file is shorter than two bytes, so the caller
        /// can report ReadingHeader.
        /// </summary>
        private int ReadFileVersionFromFile(string fileName)
        {
            using (var stream = OpenReadFileStream(fileName, false))
            {
                try
                {
                    stream.Seek(0, SeekOrigin.Begin);
                    return ReadFileVersion(stream);
                }
                catch (Exception)
                {
                    return -1;
                }
            }
        }

        /// <summary>
        /// Places a new entry directly after the newest one, wrapping to region offset 0 when it
        /// would pass the file limit. Validated entries it would overlap are evicted, oldest first.
        /// It returns null if the entry can never fit or if it would overwrite the oldest
        /// unvalidated entry. Otherwise it returns the sequence numbers from AddDetail.
        /// </summary>
        protected uint[] FitAndAddDetail(TContainerDetail detail)
        {
            byte[] buffer;
            using (var ms = new MemoryStream())
            {
                detail.Serialize(ms);
                buffer = ms.ToArray();

            }
            var lastEntry = GetLastEntry();
            long startsAt = 0;
            if (lastEntry != null)
                startsAt = lastEntry.LastPosition + 1;
            long goesTo = ((startsAt + buffer.Length) - 1);

            // End of File?
            int endoffile = MaxFileSize - this.DynamicPartStartPosition - 1;
            if (goesTo > endoffile)
            {
                // An entry larger than the whole region is refused even though the ring could be
                // emptied.
                if (buffer.Length - 1 > endoffile)
                    return null; // does not fit even into the empty ring
                // Before wrapping, the oldest validated entries lying beyond the newest one at the
                // tail of the region are dropped. Afterwards the oldest entry left is one the
                // wrapped write can reach by eviction.
                var firstEntry = GetFirstValidatedEntry();
                while ((firstEntry != null) && (firstEntry.StartPosition >= startsAt))
                {
                    RemoveBySequenceNumber((uint)firstEntry.SequenceNumber);
                    firstEntry = GetFirstValidatedEntry();
                }
                startsAt = 0;
                goesTo = ((startsAt + buffer.Length) - 1);
            }

            // Evicts the oldest validated entries that overlap the range [startsAt, goesTo].
            // RemoveBySequenceNumber only accepts the oldest entry, so eviction has to go in
            // order.
            var removeEntry = GetFirstValidatedEntry();
            while ((removeEntry != null) && (removeEntry.StartPosition <= goesTo) && (removeEntry.LastPosition >= startsAt))
            {
                RemoveBySequenceNumber((uint)removeEntry.SequenceNumber);
                removeEntry = GetFirstValidatedEntry();
            }

            // Unvalidated entries are never overwritten, so an overlap with the oldest unvalidated
            // entry makes the add fail.
            removeEntry = GetFirstNotValidatedEntry();
            if ((removeEntry != null) && (removeEntry.StartPosition <= goesTo) && (removeEntry.LastPosition >= startsAt))
            {
                return null;
            }

            // Memory is updated first, including the dynamic header and the signature, so that
            // WriteFileDynamic writes a header that already describes the new entry.
            detail.StartPosition = startsAt;

            var indices = AddDetail(detail, true, true, true, true, true);
            WriteFileDynamic(buffer, startsAt);
            return indices;
        }

        /// <summary>
        /// For each data file this either does a full rewrite, when PrecheckDataFile asks for it,
        /// or rewrites the dynamic header in place and writes the entry bytes at their region
        /// offset. A null buffer writes only the header, which is what Validate uses.
        /// </summary>
        protected void WriteFileDynamic(byte[] detailBuffer, long bufferPosition)
        {
            for (int index = 0; index < _dataFiles.Count; index++)
            {
                var filename = _dataFiles[index];
                var recreate = PrecheckDataFile(filename);
                if (recreate)
                {
                    RewriteData(filename, index);
                    continue;
                }

                try
                {
                    using (var fs = OpenWriteFileStream(filename))
                    {
                        fs.Seek(DynamicHeaderStartPosition, SeekOrigin.Begin);
                        this.StreamDynamicHeader(fs);
                        if (detailBuffer != null)
                        {
                            fs.Seek(DynamicPartStartPosition + bufferPosition, SeekOrigin.Begin);
                            fs.Write(detailBuffer, 0, detailBuffer.Length);
                        }
                        if ((PreferredWriteMode & FileOptions.WriteThrough) == FileOptions.WriteThrough)
                        {
                            fs.Flush(true); // catch this one also
                        }
                    }
                }
                catch (IOException ex)
                {
                    OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Error, "EFRINT_FILEIOEXCEPTION", filename + " " + ex));
                    throw;
                }
                PostcheckDataFile(filename, index);
            }

        }

        /// <summary>
        /// Free bytes in the entry region, counting only space that can be used without overwriting
        /// unvalidated entries. Example: region 1000, newest entry 800 to 899, first unvalidated
        /// entry 300 to 399 gives 1000 - 899 + 300 = 401.
        /// </summary>
        public int FreeSpace
        {
            get
            {
                lock (PublicLockMutex)
                {
                    CheckDisposed();
                    if (_containerDetails.Count == 0)
                        return MaxDataSize;
                    var last = GetLastEntry();
                    long freespace = MaxDataSize - last.LastPosition;
                    var firstNotValidated = GetFirstNotValidatedEntry();
                    // With no unvalidated entry, every entry may be evicted, so the whole region
                    // counts as free.
                    if (firstNotValidated != null)
                    {
                        if (firstNotValidated.LastPosition < last.StartPosition)
                            freespace += firstNotValidated.StartPosition;
                        else if (firstNotValidated.StartPosition > last.LastPosition)
                            freespace -= MaxDataSize - firstNotValidated.StartPosition;
                        else if (firstNotValidated == last)
                            freespace += firstNotValidated.StartPosition;
                    }
                    else
                        return MaxDataSize;
                    return (int)freespace;
                }
            }
        }

        /// <summary>
        /// The filled fraction of the region between 0 and 1, taken from FreeSpace. Example: 250
        /// free out of 1000 gives 0.75.
        /// </summary>
        public double Level
        {
            get
            {
                double retvalue;
                lock (PublicLockMutex)
                {
                    CheckDisposed();
                    retvalue = 1.0 - ((double)FreeSpace / (double)MaxDataSize);
                }
                return retvalue;
            }
        }

        /// <summary>
        /// Values below MinimalFileSize throw an ArgumentException. The entry region is then
        /// MaxFileSize minus DynamicPartStartPosition bytes.
        /// </summary>
        public int MaxFileSize
        {
            set
            {
                lock (PublicLockMutex)
                {
                    CheckDisposed();
                    if (value < MinimalFileSize)
                        throw new ArgumentException("MaxFileSize may not be smaller than " + MinimalFileSize);
                    _maxFileSize = Math.Max(MinimalFileSize, value);
                }
            }
            get
            {
                lock (PublicLockMutex)
                {
                    CheckDisposed();
                    if (_maxFileSize == -1)
                        return Int32.MaxValue;
                    return _maxFileSize;
                }
            }
        }

        /// <summary>
        /// The size of the entry region. With no limit set this is Int32.MaxValue minus the header
        /// area.
        /// </summary>
        private int MaxDataSize
        {
            get { return (this.MaxFileSize - this.DynamicPartStartPosition); }
        }

        /// <summary>
        /// Two uppercase hex digits per byte. Example: bytes 0x0A and 0xFF give "0AFF".
        /// </summary>
        protected void SetFileHashSignature(byte[] signature)
        {
            var hashStr = "";
            for (int i = 0; i < signature.Length; i++)
            {
                hashStr += signature[i].ToString("X2");
            }
            SetFileHashSignture(hashStr);
        }


        /// <summary>
        /// Only the oldest sequence number held can leave the ring. The first leaf shrinks from its
        /// start, and once it is empty the next leaf's end is published as the new first leaf end.
        /// </summary>
        private void RemoveFromHashing(uint index)
        {
            if (Hashers.Count == 0)
                throw new InvalidOperationException("removing an index that was not in ring hashing");
            var hash = Hashers[0];
            if (index != hash.FromIndex)
                throw new InvalidOperationException("removing an index that was not in ring hashing");
            hash.FromIndex += 1;
            if (hash.Size == 0)
            {
                Hashers.Remove(hash);
                if (Hashers.Count > 0)
                    SetFirstHashingLeafEnd(Hashers[0].ToIndex);
            }
        }

        /// <summary>
        /// Sequence numbers must arrive one after another. A new leaf starts when it is forced or
        /// when the last leaf holds HasherPartSize numbers. The header's first leaf end is kept
        /// current while only one leaf exists.
        /// </summary>
        private void AddToHashing(uint index, bool forceNewLeaf = false)
        {
            if (Hashers.Count == 0)
            {
                var hasher = new EntryHasher<TContainerDetail>(_containerDetails) { FromIndex = index, ToIndex = index };
                SetFirstHashingLeafEnd(index);
                Hashers.Add(hasher);
            }
            else
            {
                var lasthasher = Hashers.Last();
                // A gap here means the ring and the hashers no longer agree, so it throws instead
                // of hashing a range that is not contiguous.
                if (lasthasher.ToIndex != (index - 1))
                    throw new InvalidOperationException("some evil occured in the ring of hashers");
                if (forceNewLeaf || lasthasher.Size == HasherPartSize)
                {
                    var hasher = new EntryHasher<TContainerDetail>(_containerDetails) { FromIndex = index, ToIndex = index };
                    Hashers.Add(hasher);
                }
                else
                    lasthasher.ToIndex = index;

                if (Hashers.Count == 1)
                    SetFirstHashingLeafEnd(index);

            }

        }

        /// <summary>
        /// Returns null both for numbers above the last added one and for numbers that were
        /// evicted.
        /// </summary>
        public TContainerDetail GetDetail(uint sequenceNumber)
        {
            lock (PublicLockMutex)
            {
                CheckDisposed();

                if (sequenceNumber > GetLastAddedSequenceNumber())
                    return null;
                TContainerDetail containerDetailBase;
                if (!_containerDetails.TryGetValue(sequenceNumber, out containerDetailBase))
                    return null;
                return containerDetailBase;
            }
        }

        /// <summary>
        /// Sequence numbers are validated strictly in order, starting at 0. Validating the last
        /// validated number again returns without doing anything. Any other out-of-order number
        /// throws, and one that is not held throws ArgumentOutOfRangeException.
        /// </summary>
        public void Validate(uint index, DateTimeOffset registerTimestamp)
        {
            lock (PublicLockMutex)
            {
                CheckDisposed();

                var lastindex = LastValidatedSequenceNumber;
                if (index == lastindex)
                    return; // this can happen in the communication with the cash register
                if (!_containerDetails.ContainsKey(index))
                    throw new ArgumentOutOfRangeException("index");
                uint nextindex = 0;
                if (lastindex != null)
                    nextindex = lastindex.Value + 1;
                if (index != nextindex)
                    throw new InvalidOperationException(string.Format(
                        "this index may not be validated, only valid is {0}, supplied was {1}",
                        nextindex, index));

                // Only the dynamic header changes, so after the signature is recalculated just the
                // header is rewritten in each data file.
                this.UpdateDynamicHeaderAfterValidation(index, registerTimestamp);
                RecalcSignature();
                WriteFileDynamic(null, 0);
            }
        }

        /// <summary>
        /// The rules are: the entry must be held, it must be the oldest, and it must not be past
        /// the last validated number. After removal the ring's first position moves to the next
        /// entry.
        /// </summary>
        private void RemoveBySequenceNumber(uint sequenceNumber)
        {
            if (!_containerDetails.ContainsKey(sequenceNumber))
                throw new InvalidOperationException("INT-ERR#1");
            if (sequenceNumber != _containerDetails.First().Key)
                throw new InvalidOperationException("INT-ERR#2");
            if (sequenceNumber > LastValidatedSequenceNumber)
                throw new InvalidOperationException("INT-ERR#3");

            // The hashing leaf is updated before the entry leaves the dictionary, so
            // RemoveFromHashing can still check the index.
            RemoveFromHashing(sequenceNumber);
            _containerDetails.Remove(sequenceNumber);

            if (_containerDetails.ContainsKey(sequenceNumber + 1))
                SetFirstPosition(_containerDetails[sequenceNumber + 1].StartPosition);
        }

        /// <summary>
        /// Returns the entry's sequence number, plus a second number if
        /// UpdateDynamicHeaderAfterInsert reports one. The loader passes all flags as false and
        /// builds the hashing leaves afterwards in sorted order. SortedDictionary.Add throws on a
        /// duplicate sequence number.
        /// </summary>
        protected internal uint[] AddDetail(TContainerDetail detail, bool updateAdministrativeHeaders, bool updateKeys,
            bool grandtotalValidation, bool mayUpdateDupeChecker, bool recalcSignature)
        {
            var seqs = new List<uint>();
            _containerDetails.Add((uint)detail.SequenceNumber, detail);
            seqs.Add((uint)detail.SequenceNumber);
            if (updateAdministrativeHeaders)
                AddToHashing((uint)detail.SequenceNumber);

            var alsosqn = UpdateDynamicHeaderAfterInsert(detail, updateAdministrativeHeaders, updateKeys, grandtotalValidation, mayUpdateDupeChecker);
            if (alsosqn != null)
                seqs.Add(alsosqn.Value);

            if (recalcSignature)
                RecalcSignature();
            return seqs.ToArray();
        }

        /// <summary>
        /// Convenience overload with every update flag turned on.
        /// </summary>
        protected uint? UpdateDynamicHeaderAfterInsert(TContainerDetail detail)
        {
            return UpdateDynamicHeaderAfterInsert(detail, true, true, true, true);
        }

        /// <summary>
        /// A live view of the entries in sequence order. It changes as entries are added or
        /// evicted.
        /// </summary>
        internal SortedDictionary<uint, TContainerDetail>.ValueCollection Details()
        {
            return _containerDetails.Values;
        }

        /// <summary>
        /// Finds the newest entry through the sequence number recorded in the header, not through
        /// the dictionary's last key.
        /// </summary>
        private TContainerDetail GetLastEntry()
        {
            var lastIndex = GetLastAddedSequenceNumber();
            if (lastIndex == null)
                return default(TContainerDetail);
            return _containerDetails[lastIndex.Value];
        }

        protected void OnLogging(LoggingEventArgs e)
        {
            var handler = Logging;
            if (handler != null) handler(this, e);
        }

        /// <summary>
        /// The oldest unvalidated entry is the one right after the last validated number, or 0 when
        /// nothing is validated. It is null when that entry has not been added.
        /// </summary>
        private TContainerDetail GetFirstNotValidatedEntry()
        {
            var lastval = LastValidatedSequenceNumber;
            return GetDetail(lastval == null ? 0 : (lastval.Value + 1));
        }

        /// <summary>
        /// Gives the oldest entry only if it is already validated, which is the only kind eviction
        /// may remove.
        /// </summary>
        private TContainerDetail GetFirstValidatedEntry()
        {
            if (_containerDetails.Count == 0)
                return default(TContainerDetail);
            var first = _containerDetails.First();
            if (first.Key <= LastValidatedSequenceNumber)
                return first.Value;
            return default(TContainerDetail);
        }

        [Obsolete]
        protected virtual string GetDynamicHeaderSignature()
        {
            var sig = GetDynamicHeaderSignatureBytes();

            var hashStr = "";
            for (int i = 0; i < sig.Length; i++)
            {
                hashStr += sig[i].ToString("X2");
            }
            return hashStr;
        }

        [Obsolete]
        protected virtual string GetStaticHeaderSignature()
        {
            var sig = GetStaticHeaderSignatureBytes();

            var hashStr = "";
            for (int i = 0; i < sig.Length; i++)
            {
                hashStr += sig[i].ToString("X2");
            }
            return hashStr;
        }

        /// <summary>
        /// Files are always written in the highest version this class can read.
        /// </summary>
        protected virtual int SupportedWriteVersion
        {
            get { return SupportedReadVersions.Max(); }
        }

        /// <summary>
        /// The version is written as two bytes, high byte first. Example: 300 is written as 1 and
        /// 44.
        /// </summary>
        private void StreamContainerVersion(Stream fs)
        {
            fs.WriteByte((byte)(SupportedWriteVersion / 256));
            fs.WriteByte((byte)(SupportedWriteVersion % 256));
        }

        /// <summary>
        /// The reverse of StreamContainerVersion. A different version is logged for information
        /// only, and ReadFromFileInternal decides whether it can be upgraded.
        /// </summary>
        private int ReadFileVersion(Stream s)
        {
            int b1 = s.ReadByte();
            if (b1 < 0) throw new InvalidOperationException("FileVersion expected");
            int b2 = s.ReadByte();
            if (b2 < 0) throw new InvalidOperationException("FileVersion expected");
            ushort retvalue = (ushort)((b1 * 256) + b2);
            if (retvalue != SupportedWriteVersion)
                OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Information, "REGFILE_VERSION",
                    string.Format("File Version is {0}, active Version is {1}, will autoupgrade", retvalue, SupportedWriteVersion)));
            return retvalue;
        }

        /// <summary>
        /// Looks up an earlier entry with the same register and transaction number, under the
        /// public lock.
        /// </summary>
        public EntryTupel<TContainerDetail> DupeTransactionEntry(string cashRegisterIdentification,
            string transactionNumber)
        {
            lock (PublicLockMutex)
                return _dupeChecker.CheckTransaction(cashRegisterIdentification, transactionNumber, null);
        }

        /// <summary>
        /// Looks up an earlier attachment with the same fiscal number and type, under the public
        /// lock.
        /// </summary>
        public EntryTupel<TContainerDetail> DupeAttachmentEntry(string fiscalNumber, int attachmentType)
        {
            lock (PublicLockMutex)
                return _dupeChecker.CheckAttachment(fiscalNumber, attachmentType);
        }


        /// <summary>
        /// Loads the master PFX embedded in the assembly and builds a client SSL certificate from
        /// it. It passes the RN parameter, a validity window ending ten years from today, the
        /// target store and a 2048-bit key. Every failure is logged and returns null.
        /// </summary>
        public X509Certificate2 CreateCommunicationCertificate(IDictionary<string, object> certificateParameter, StoreName storeName, StoreLocation storeLocation)
        {
            try
            {
                var startDate = new DateTime(2013, 1, 1);
                var endDate = DateTime.Now.Date.AddYears(10);

                var storagefunction = new X509Store(storeName, storeLocation);

                using (var inputOfMasterPfx =
                    typeof (FileContainerBase<>).Assembly.GetManifestResourceStream(
                        "MELTARO.DALDEVEX.FileLayer.meltaroDALDEVEX.pfx"))
                {
                    if (inputOfMasterPfx == null)
                    {
                        OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Error, "INSTALL_CERTFAILED",
                            "Failed to retrieve master certificate "));
                        return null;
                    }

                    var ms = new MemoryStream();
                    inputOfMasterPfx.CopyTo(ms);

                    // Exportable and PersistKeySet are always set. For the machine store,
                    // MachineKeySet keeps the private key in machine storage instead of the
                    // user's.
                    var storageflagsPfx = X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet;
                    if (storeLocation == StoreLocation.LocalMachine)
                        storageflagsPfx |= X509KeyStorageFlags.MachineKeySet;

                    var master = new X509Certificate2(ms.ToArray(), "PFX_PASSWORD_PLACEHOLDER", storageflagsPfx);

                    var rn = certificateParameter.GetValue<string>("RN", null);
                    Action<System.Security.Cryptography.RSACryptoServiceProvider> makecertificatekeysecure = null;

                    // For the machine store only, a platform-specific assembly is loaded by
                    // reflection and its AddCertificateKeySecurityPublic is bound as a delegate,
                    // called with null as the second argument. If the assembly or method is
                    // missing, the outer catch logs the error and returns null.
                    if (storeLocation == StoreLocation.LocalMachine)
                    {
                        Type certificateSecurityObj;
                        switch (Environment.OSVersion.Platform)
                        {
                            case PlatformID.Unix:
                            case PlatformID.MacOSX:
                                // See if Mono knows certificate stuff..
                                var linux = System.Reflection.Assembly.Load("Linux");
                                certificateSecurityObj =
                                    linux.GetType("Universal.Linux.CertificateSecurity", true, true);
                                break;
                            default:
                                var win = System.Reflection.Assembly.Load("Windows");
                                certificateSecurityObj = win.GetType("Universal.Windows.CertificateSecurity", true, true);
                                break;
                        }
                        var function = certificateSecurityObj.GetMethod("AddCertificateKeySecurityPublic");
                        var addKeySecurity =
                                (Action<RSACryptoServiceProvider, IEnumerable<string>>)
                                    Delegate.CreateDelegate(typeof(Action<RSACryptoServiceProvider, IEnumerable<string>>), function);
                        makecertificatekeysecure = key => addKeySecurity(key, null);
                    }

                    // The exportable argument is true only for the machine store.
                    var certificate = CertificateManager.CreateClientSslCertificate(
                        master,
                        rn,
                        "DALDEVEX",
                        startDate, endDate,
                        storagefunction,
                        ((storeLocation == StoreLocation.LocalMachine) ? true : false), //exportable,
                        2048, //keysize
                        makecertificatekeysecure);

                    if (certificate == null)
                    {
                        OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Error, "INSTALL_CERTFAILED",
                            "Failed to create and install a certificate"));
                        return null;
                    }
                    return certificate;
                }
            }
            catch (Exception ex)
            {
                OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Error, "INSTALL_CERTFAILED",
                ("Failed to create and install a certificate " + ex)));
                return null;
            }
        }
    }
}
