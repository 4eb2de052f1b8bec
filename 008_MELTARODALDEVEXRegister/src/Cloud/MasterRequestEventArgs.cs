using System;

namespace MELTARO.DALDEVEX.Register.Cloud {

    public class MasterRequestEventArgs : EventArgs {
        public DaldevexSubRegisterInfo Data { get; set; }
    }

}
