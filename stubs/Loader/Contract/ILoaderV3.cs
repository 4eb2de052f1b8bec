// Stand-in for the maker's loader (MELTARO.DALDEVEX.Loader): the interface a loaded service implements,
// as DALDEVEXServer implements it (DALDEVEXServer.ListRowsLoaderAndSockets.cs, region ILoader Members).
using System;

namespace MELTARO.DALDEVEX.Loader
{
    /// <summary>
    /// A service started and stopped by the loader.
    /// </summary>
    public interface ILoaderV3
    {
        bool Start();

        bool Stop();

        event EventHandler<LoggingEventArgsV1> Logging;

        /// <summary>Startup progress 0..100.</summary>
        event Action<int> StartupProgress;

        void AdvertisePowerChangeEvent(string powerEventInfo);
    }
}
