/*
 * Event data holding two strings, a reference hash and an attachment hash.
 */
using System;

namespace MELTARO.DALDEVEX.Register.Cloud
{
    public class FriendListRequestEventArgs : EventArgs
    {
        public String ReferenceHash { get; set; }

        public String AttachmentHash { get; set; }

    }
}
