using System.Collections.Generic;
using System;

namespace MELTARO.DALDEVEX.FileLayer
{
    

    public class DuplicateChecker<TContainerDetail> where TContainerDetail : class, IDuplicateCheckingItem
    {

        /// <summary>
        /// Prüft, ob es sich bei der Transaktion um das Duplikat zu einer vorher registrierten Transaktion handelt.
        /// Es wird geprüft ob der übergebene Wert in dem Satz "zuletzt registrierter Transaktionen" mit gleicher Start-TA-Nr.
        /// steht. Wird ein Dublikat gefunden, wird das enthaltene Objekt zurückgegeben.
        /// </summary>
        /// <param name="cashRegisterIdentification">CI der zu prüfenden Transaktion.</param>
        /// <param name="transactionNumber">Start-TA-Nr der zu prüfenden Transaktion.</param>
        /// <returns>die zuletzt registrierte Transaktion, wenn diese ein Duplikat zur geprüften Transaktion ist, sonst null</returns>
        public EntryTupel<TContainerDetail> CheckTransaction(string cashRegisterIdentification, string transactionNumber, string fiscalNumber)
        {
            EntryTupel<TContainerDetail> lastTransactionByCI = null;
            if (cashRegisterIdentification != null
                && _lastRegisteredTransactionsByCI.ContainsKey(cashRegisterIdentification)                
                && string.Equals(_lastRegisteredTransactionsByCI[cashRegisterIdentification].TransactionNumber, transactionNumber))
                {
                lastTransactionByCI = _lastRegisteredTransactionsByCI[cashRegisterIdentification];
            }

            if (lastTransactionByCI != null)
                return lastTransactionByCI;

            EntryTupel<TContainerDetail> lastTransactionByFN = null;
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
            if (result.AttachmentType.Equals(attachmentType))
            {
                return result;
            }
            return null;
        }

        /// <summary>
        /// Füge den Transaktionsinfo-Container zur Liste der zuletzt registrierten Transaktionen hinzu.
        /// </summary>
        /// <param name="detail">Der Transaktionsinfo-Container</param>
        public void AddTransaction(TContainerDetail detail)
        {
            if (detail!=null && detail.CashRegisterIdentification != null)
                _lastRegisteredTransactionsByCI[detail.CashRegisterIdentification] = new EntryTupel<TContainerDetail>(detail);

            if (detail != null && detail.TransactionFiscalNumber != null)
                _lastRegisteredTransactionsByFN[detail.TransactionFiscalNumber] = new EntryTupel<TContainerDetail>(detail);

            
        }

        /// <summary>
        /// Fügt einen AttachmentContainer in ein Dictionary hinzu.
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
