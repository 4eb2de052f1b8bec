/*
 * Event data holding two byte arrays, attachment and reference, both null until assigned.
 */
namespace MELTARO.DALDEVEX.Register.Cloud
{
    using System;

    public class FriendListUpdatedEventArgs : EventArgs
    {
        public byte[] AttachmentXml { get; set; }

        public byte[] ReferenceXml { get; set; }
    }
}
