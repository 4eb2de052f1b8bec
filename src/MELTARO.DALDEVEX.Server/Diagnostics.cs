/*
 * Provides the loader diagnostics entry point as a MarshalByRefObject, so another application
 * domain can call it through a proxy instead of a copy; Diagnose is implemented explicitly and is
 * reachable only through the interface.
 */
using System;

namespace MELTARO.DALDEVEX.Server
{
    public sealed class Diagnostics : MarshalByRefObject, MELTARO.DALDEVEX.Loader.ILoaderDiagnosticsV1
    {
        public Diagnostics()
            : this(null)
        { }

        public Diagnostics(string configFile)
        { }

        public Diagnostics(string configFile, string installOption)
        {
        }

        #region ILoaderDiagnostics Members

        string[] MELTARO.DALDEVEX.Loader.ILoaderDiagnosticsV1.Diagnose()
        {
            return null;
        }
        #endregion
    }
}
