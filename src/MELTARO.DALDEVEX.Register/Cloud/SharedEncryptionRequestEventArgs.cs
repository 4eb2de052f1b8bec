/*
 * Event data holding five settable strings: an XID, a Base64 data key, a clear head, an encrypted
 * data key and an encrypted head, each null until assigned.
 */
namespace MELTARO.DALDEVEX.Register.Cloud
{
    using System;

    public class SharedEncryptionRequestEventArgs : EventArgs
    {
        public string XID { get; set; }

        public string DataKeyBase64 { get; set; }

        public string ClearHead { get; set; }

        public string EncryptedDataKey { get; set; }

        public string EncryptedHead { get; set; }
    }
}
