/*
 * Event data carrying an unsigned 32-bit sequence number as a public field rather than a property.
 */
using System;

namespace MELTARO.DALDEVEX.Register.Cloud {
    public class CommitRequestEventArgs : EventArgs {
        public UInt32 SequenceNumber;
    }
}
