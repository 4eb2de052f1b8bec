// Stand-in for the maker's loader (MELTARO.DALDEVEX.Loader): the run state of a loaded service.
namespace MELTARO.DALDEVEX.Loader
{
    public enum ServiceState
    {
        /// <summary>Not running; the start value.</summary>
        Stopped = 0,
        Starting,
        Running,
        Stopping,
        FailedStarting,
        ShutdownRequest
    }
}
