/*
 * Event data holding a Warnings string array, which is null until assigned.
 */
using System;

namespace MELTARO.DALDEVEX.Register.Cloud {

    public class CurrentWarningsRequestEventArgs : EventArgs {
        public String[] Warnings { get; set; }
    }
}
