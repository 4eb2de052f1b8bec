/*
 * Event data wrapping one SubRegisterInfo instance in its settable Data property.
 */
using System;

namespace MELTARO.DALDEVEX.Register.Cloud {

    public class MasterRequestEventArgs : EventArgs {
        public SubRegisterInfo Data { get; set; }
    }

}
