/*
 * Record container that keeps a duplicate index of transactions and attachments in step with its
 * records. FileContainer hooks feed the index: each added record is rebuilt from its clear part
 * and indexed by type, and clearing the records swaps in an empty index. The two lookups take
 * PublicLockMutex around the index. SharedDataStore is a separate uint-to-string map.
 */
using System.Collections.Generic;
using MELTARO.DALDEVEX.FileLayer;
using MELTARO.DALDEVEX.FileLayer.BaseContainer;

namespace MELTARO.DALDEVEX.Register.Helpers
{
    /// <summary>
    /// The register's record store (mirrored files) with the duplicate lookups of the last transactions and attachments.
    /// </summary>
    internal class RegisterFileStore : FileContainer, IFileStore
    {
        /// <summary>
        /// Not readonly because OnRecordsCleared replaces it with a new instance.
        /// </summary>
        private DuplicateChecker<RegisterRecord> _duplicates = new DuplicateChecker<RegisterRecord>();

        public RegisterFileStore(IFileHandlingConfigurator configurator)
            : base(configurator)
        {
            // Starts empty, so lookups on a new store find no shared data.
            SharedDataStore = new Dictionary<uint, string>();
        }

        public Dictionary<uint, string> SharedDataStore { get; set; }

        public EntryTupel<RegisterRecord> DupeTransactionEntry(string cashRegisterIdentification, string transactionNumber, string fiscalNumber)
        {
            // The lock keeps the lookup from running while other code holding PublicLockMutex is
            // active.
            lock (PublicLockMutex)
            {
                return _duplicates.CheckTransaction(cashRegisterIdentification, transactionNumber, fiscalNumber);
            }
        }

        public EntryTupel<RegisterRecord> DupeAttachmentEntry(string fiscalNumber, int attachmentType)
        {
            lock (PublicLockMutex)
            {
                return _duplicates.CheckAttachment(fiscalNumber, attachmentType);
            }
        }

        protected override void OnRecordAdded(FileRecord record)
        {
            // the clear part holds everything the duplicate lookups need
            var entry = RegisterRecord.FromFileRecord(record, null, null);
            // No decrypter is passed, so only clear fields are read. Transaction and Attachment
            // entries are indexed, and every other entry type is ignored.
            switch (entry.EntryType)
            {
                case RegisterEntryType.Transaction:
                    _duplicates.AddTransaction(entry);
                    break;
                case RegisterEntryType.Attachment:
                    _duplicates.AddAttachment(entry);
                    break;
            }
        }

        protected override void OnRecordsCleared()
        {
            // A new checker forgets all indexed entries, so lookups after a clear match nothing
            // recorded earlier.
            _duplicates = new DuplicateChecker<RegisterRecord>();
        }
    }
}
