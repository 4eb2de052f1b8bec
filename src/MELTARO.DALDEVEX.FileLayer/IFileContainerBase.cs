/*
 * Contract for a container that is generic over its detail type, which must derive from
 * ContainerDetailBase. It reports fill level and free space, keeps data and key file lists
 * addressed by index, and rewrites or reads its files. It also looks up duplicate entries, either
 * by register identification and transaction number or by fiscal number and attachment type.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

using MELTARO.DALDEVEX.Common;
using MELTARO.DALDEVEX.FileLayer.BaseContainer;

namespace MELTARO.DALDEVEX.FileLayer
{
  public interface IFileContainerBase<TContainerDetail> : IDisposable, ICoreLogable
    where TContainerDetail : ContainerDetailBase
  {
    double Level { get; }
    int FreeSpace { get; }
    int MaxFileSize { get; set; }

    void AddFile(string fileName);
    string GetFile(int index);
    string GetKeyFile(int index);
    void AddKeyFile(string fileName);
    void Rewrite();
    HealthCode ReadFromFile(IDictionary<string, object> initParameters);

    [Obsolete]
    X509Certificate2 CreateCommunicationCertificate(IDictionary<string, object> certificateParameter, StoreName storeName, StoreLocation storeLocation);

    EntryTupel<TContainerDetail> DupeTransactionEntry(string cashRegisterIdentification, string transactionNumber);
    EntryTupel<TContainerDetail> DupeAttachmentEntry(string fiscalNumber, int attachmentType);
  }
}
