/*
 * Declares a disposable file container that adds lookups of register record entries by transaction
 * or attachment identifiers, plus a settable string table keyed by unsigned integers.
 */
using System;
using System.Collections.Generic;
using MELTARO.DALDEVEX.FileLayer;
using MELTARO.DALDEVEX.FileLayer.BaseContainer;

namespace MELTARO.DALDEVEX.Register.Helpers
{
	public interface IFileStore : IFileContainer, IDisposable
	{
		EntryTupel<RegisterRecord> DupeTransactionEntry(string cashRegisterIdentification, string transactionNumber, string fiscalNumber);

		EntryTupel<RegisterRecord> DupeAttachmentEntry(string fiscalNumber, int attachmentType);

		Dictionary<uint, string> SharedDataStore { get; set; }
	}
}
