/*
 * Event data pairing an unsigned sequence number with a list of EncryptedDataSet items; the list
 * is null until assigned.
 */
using System;
using System.Collections.Generic;

namespace MELTARO.DALDEVEX.Register.Cloud {
    public class SharedDataUpdateEventArgs : EventArgs
    {
        public uint SequenceNumber { get; set; }

        public List<EncryptedDataSet> SharedData { get; set; }
    }
}
