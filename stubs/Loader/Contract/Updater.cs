// Stand-in for the maker's loader (MELTARO.DALDEVEX.Loader.Updater): the update contract between a service
// and the loader, as DALDEVEXServer implements and raises it (DALDEVEXServer.UpdateAndUpstream.cs, region Updater implementation).
using System;

namespace MELTARO.DALDEVEX.Loader.Updater
{
    public interface IUpdateV3
    {
        /// <summary>The loader fills in a package of the service's own files.</summary>
        event PackageRequestEventHandler SelfPackageRequest;

        /// <summary>An update is offered; the loader downloads it and calls GetReadyForUpdate.</summary>
        event EventHandler<UpdateRequestEventArgsV3> UpdateRequest;

        /// <summary>The service is ready to be replaced by the setup.</summary>
        event EventHandler<InstallRequestEventArgsV3> InstallRequest;

        byte[] DownloadUpdate(string requiredVersion, int expectedLength);

        void GetReadyForUpdate(DateTimeOffset notBeforeTimestamp, string fullSetupPath);

        void UpdateErrorOccured(string logCode, string verboseError);

        void UpdateInfoOccured(string logCode, string verboseInformation);
    }

    public delegate void PackageRequestEventHandler(object sender, PackageRequestEventArgsV3 e);

    /// <summary>Values of the package state (an int on the wire and in UpdateDataEventArgs).</summary>
    public static class UpdatePackageState
    {
        public const int None = 0;
        public const int Available = 1;
        public const int Forced = 2;
    }

    public class PackageRequestEventArgsV3 : EventArgs
    {
        public byte[] Package { get; set; }

        public string PackageHash { get; set; }
    }

    public class UpdateRequestEventArgsV1 : EventArgs
    {
        public int PackageLength { get; set; }

        public Uri PackageUri { get; set; }

        public string PackageHash { get; set; }

        public DateTimeOffset PackageHoldUntil { get; set; }
    }

    public class UpdateRequestEventArgsV2 : EventArgs
    {
        public string PackageVersion { get; set; }

        public int PackageLength { get; set; }

        public string PackageHash { get; set; }

        public DateTimeOffset PackageHoldUntil { get; set; }

        public int PackageState { get; set; }
    }

    public class UpdateRequestEventArgsV3 : UpdateRequestEventArgsV2
    {
    }

    public class InstallRequestEventArgsV3 : EventArgs
    {
        public string FullSetupPath { get; set; }

        public string DatFilePath { get; set; }

        public string DatFilePath2 { get; set; }
    }
}
