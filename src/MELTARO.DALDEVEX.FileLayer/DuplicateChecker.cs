using System.Collections.Generic;
using System;

namespace MELTARO.DALDEVEX.FileLayer
{
    

    /// <summary>
    /// Only the most recent entry is kept per cash register identification, per transaction fiscal
    /// number and per attachment fiscal number. A later add with the same key overwrites the
    /// earlier one.
    /// </summary>
    public class DuplicateChecker<TContainerDetail> where TContainerDetail : class, IDuplicateCheckingItem
    {

        /// <summary>
        /// Checks whether the transaction is the duplicate of a previously registered transaction.
        /// It checks whether the given value is in the set of "last registered transactions" with the same start TA no.
        /// If a duplicate is found, the object held there is returned.
        /// </summary>
        /// <param name="cashRegisterIdentification">CI of the transaction to check.</param>
        /// <param name="transactionNumber">Start TA no. of the transaction to check.</param>
        /// <returns>the last registered transaction if it is a duplicate of the checked transaction, otherwise null</returns>
        public EntryTupel<TContainerDetail> CheckTransaction(string cashRegisterIdentification, string transactionNumber, string fiscalNumber)
        {
            EntryTupel<TContainerDetail> lastTransactionByCI = null;
            // A register match counts only when its last transaction number equals the one given.
            // string.Equals treats two nulls as equal.
            if (cashRegisterIdentification != null
                && _lastRegisteredTransactionsByCI.ContainsKey(cashRegisterIdentification)                
                && string.Equals(_lastRegisteredTransactionsByCI[cashRegisterIdentification].TransactionNumber, transactionNumber))
                {
                lastTransactionByCI = _lastRegisteredTransactionsByCI[cashRegisterIdentification];
            }

            // A match by register wins; the fiscal-number lookup is used only when there is none.
            if (lastTransactionByCI != null)
                return lastTransactionByCI;

            EntryTupel<TContainerDetail> lastTransactionByFN = null;
            // The stored FiscalNumber was taken from the same value as the key, so a found key
            // also passes the equality test.
            if (fiscalNumber != null
                && _lastRegisteredTransactionsByFN.ContainsKey(fiscalNumber)
                && _lastRegisteredTransactionsByFN[fiscalNumber].FiscalNumber == fiscalNumber)
            {
                lastTransactionByFN = _lastRegisteredTransactionsByFN[fiscalNumber];
            }

            return lastTransactionByFN;
        }        

        public EntryTupel<TContainerDetail> CheckAttachment(string fiscalNumber, int attachmentType)
        {
            EntryTupel<TContainerDetail> result;
            if (fiscalNumber == null)
                return null;

            if (!_lastRegisteredAttachments.TryGetValue(fiscalNumber, out result))
            {
                return null;
            }
            // The same fiscal number with a different attachment type is not a duplicate. A stored
            // null type never matches.
            if (result.AttachmentType.Equals(attachmentType))
            {
                return result;
            }
            return null;
        }

        /// <summary>
        /// Adds the transaction info container to the list of the last registered transactions.
        /// </summary>
        /// <param name="detail">The transaction info container</param>
        public void AddTransaction(TContainerDetail detail)
        {
            // A detail with no register identification can still be recorded under its fiscal
            // number, and the other way round.
            if (detail!=null && detail.CashRegisterIdentification != null)
                _lastRegisteredTransactionsByCI[detail.CashRegisterIdentification] = new EntryTupel<TContainerDetail>(detail);

            if (detail != null && detail.TransactionFiscalNumber != null)
                _lastRegisteredTransactionsByFN[detail.TransactionFiscalNumber] = new EntryTupel<TContainerDetail>(detail);

            
        }

        /// <summary>
        /// Adds an attachment container to a dictionary.
        /// </summary>
        public void AddAttachment(TContainerDetail detail)
        {
            if (detail != null && detail.TransactionFiscalNumber!=null 
                 )
                _lastRegisteredAttachments[detail.TransactionFiscalNumber] = new EntryTupel<TContainerDetail>(detail);
         
        }

        private readonly Dictionary<string, EntryTupel<TContainerDetail>> _lastRegisteredTransactionsByCI = new Dictionary<string, EntryTupel<TContainerDetail>>();

        private readonly Dictionary<string, EntryTupel<TContainerDetail>> _lastRegisteredTransactionsByFN = new Dictionary<string, EntryTupel<TContainerDetail>>();

        private readonly Dictionary<string, EntryTupel<TContainerDetail>> _lastRegisteredAttachments = new Dictionary<string, EntryTupel<TContainerDetail>>();

    }
  
    /// <summary>
    /// This is a snapshot of the identifying fields taken when the detail is added. A null detail
    /// leaves every field at its default.
    /// </summary>
    public class EntryTupel<TContainerDetail> where TContainerDetail : class, IDuplicateCheckingItem
    {
        public string TransactionNumber { get; set; }

        public string FiscalNumber { get; set; }

        public uint TransactionDate { get; set; }

        public string TransactionTime { get; set; } 

        public uint? SequenceNumber { get; set; }

        public int? AttachmentType { get;  set; }

        public EntryTupel(TContainerDetail detail)
        {
            if (detail != null)
            {
                FiscalNumber = detail.TransactionFiscalNumber; 
                TransactionNumber = detail.TransactionNumber; 
                TransactionDate = detail.TransactionDate;
                TransactionTime = detail.TransactionTime;
                SequenceNumber = (uint?) detail.SequenceNumber;
                AttachmentType = detail.AttachmentType;
            }
        }

    }

}
