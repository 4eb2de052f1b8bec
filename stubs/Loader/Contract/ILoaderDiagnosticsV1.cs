// Stand-in for the maker's loader (MELTARO.DALDEVEX.Loader): diagnostics the loader asks a service for
// (implemented by MELTARO.DALDEVEX.Server.Diagnostics).
namespace MELTARO.DALDEVEX.Loader
{
    public interface ILoaderDiagnosticsV1
    {
        string[] Diagnose();
    }
}
