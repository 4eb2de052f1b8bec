/*
 * Event data holding two settable strings, YID and XID, both null until assigned.
 */
using System;

namespace MELTARO.DALDEVEX.Register.Cloud {
    public class SharedYidDecryptionRequestEventArgs : EventArgs
    {
        public string YID { get; set; }

        public string XID { get; set; }
    }
}
