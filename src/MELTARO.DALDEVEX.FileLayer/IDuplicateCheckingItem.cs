/*
 * Read-only view of one transaction or attachment entry's fields that duplicate checks compare.
 */
namespace MELTARO.DALDEVEX.FileLayer
{
  public interface IDuplicateCheckingItem
  {
    string CashRegisterIdentification { get; }
    string TransactionFiscalNumber { get; }
    string TransactionNumber { get; }
    uint TransactionDate { get; }
    string TransactionTime { get; }
    int SequenceNumber { get; }
    int? AttachmentType { get; }
  }
}
