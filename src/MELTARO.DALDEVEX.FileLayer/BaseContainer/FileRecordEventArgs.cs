/*
 * Event argument types: one carries the sequence number of an added record; the other carries an
 * assigned sequence number, a flag for reassigning it and three byte arrays.
 */
using System;

namespace MELTARO.DALDEVEX.FileLayer.BaseContainer
{

    public class FileRecordAddedArgs : EventArgs
    {
        public uint SequenceNumber { get; set; }
    }

    public class FileRecordChangeArgs : EventArgs
    {
        public uint AssignedSequenceNumber { get; set; }
        public bool ReassignSequenceNumber { get; set; }

        public byte[] Data1 { get; set; }
        public byte[] Data2 { get; set; }
        public byte[] Data3 { get; set; }
    }

}
