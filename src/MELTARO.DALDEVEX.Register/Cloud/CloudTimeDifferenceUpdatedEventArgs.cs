/*
 * Event data holding one TimeSpan, Difference, which is zero until assigned.
 */
using System;

namespace MELTARO.DALDEVEX.Register.Cloud {
    public class CloudTimeDifferenceUpdatedEventArgs : EventArgs {
        public TimeSpan Difference { get; set; }
    }
}
