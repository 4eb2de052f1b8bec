/*
 * Pairs a record's sequence number with the reason for an operation on it: added, or interfering
 * with a not-killable entry.
 */
namespace MELTARO.DALDEVEX.FileLayer.BaseContainer
{
    public class RecordOperation
    {

        public enum Reasons {
            InterferesWithNotKillableEntry,
            Added
        }

        public RecordOperation.Reasons Reason { get; set; }
        public uint SequenceNumber { get; set; }
    }
}
