/*
 * Holds one generated fiscal number and the wait time the generator asks of the caller.
 */
using System;

namespace MELTARO.DALDEVEX.Register
{
    public class FiscalNumberResponse
    {
        public string FiscalNumber { get; set; }

        public TimeSpan Throttle { get; set; }
    }
}
