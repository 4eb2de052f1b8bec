// Stand-in for the maker's loader program (it cannot be had): it does the loader's part for DALDEVEXServer and
// no more. Usage: mono DALDEVEXLoader.exe <config file> [install option]
// It prints the server's Logging events (client lines only with Echo on), answers SelfPackageRequest with a zip
// of the server's own files, downloads an offered update and hands it back with GetReadyForUpdate, stops on
// InstallRequest, Ctrl+C (SIGINT) or SIGTERM.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

using MELTARO.DALDEVEX.Loader.Updater;
using MELTARO.DALDEVEX.Server;

using Mono.Unix;
using Mono.Unix.Native;

namespace MELTARO.DALDEVEX.Loader
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: DALDEVEXLoader <config file> [install option]");
                return 2;
            }
            string configFile = Path.GetFullPath(args[0]);
            string installOption = args.Length > 1 ? args[1] : null;

            var signals = new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) };
            var stop = new ManualResetEvent(false);
            new Thread(() => { UnixSignal.WaitAny(signals); stop.Set(); }) { IsBackground = true }.Start();

            var server = new DALDEVEXServer(configFile, installOption);
            ILoaderV3 loader = server;
            IUpdateV3 updater = server;

            loader.Logging += (sender, e) =>
            {
                // the protocol lines ("<" read, ">" sent) only while the config's Echo is on (CONFIG SET SERVER.ECHO)
                if (server.EchoOutput || (e.LogCode != "<" && e.LogCode != ">"))
                {
                    Console.WriteLine("{0:HH:mm:ss} {1,-7} {2} {3}", DateTime.Now, e.LogType, e.LogCode, e.LogMessage);
                }
            };
            updater.SelfPackageRequest += (sender, e) =>
            {
                e.Package = PackageSelf();
                using (var sha = SHA256.Create())
                {
                    e.PackageHash = string.Concat(sha.ComputeHash(e.Package).Select(b => b.ToString("X2")));
                }
            };
            updater.UpdateRequest += (sender, e) =>
            {
                Console.WriteLine("loader: update {0} offered ({1} bytes, hold until {2})", e.PackageVersion, e.PackageLength, e.PackageHoldUntil);
                byte[] setup = updater.DownloadUpdate(e.PackageVersion, e.PackageLength);
                if (setup == null)
                {
                    updater.UpdateErrorOccured("UPDATE_DOWNLOADFAILED", "download of " + e.PackageVersion + " failed");
                    return;
                }
                string setupPath = Path.Combine(Path.GetTempPath(), "DALDEVEX-" + e.PackageVersion + ".setup");
                File.WriteAllBytes(setupPath, setup);
                updater.UpdateInfoOccured("UPDATE_DOWNLOADED", setupPath);
                updater.GetReadyForUpdate(e.PackageHoldUntil, setupPath);
            };
            updater.InstallRequest += (sender, e) =>
            {
                Console.WriteLine("loader: install request, setup {0}, data files {1} {2}", e.FullSetupPath, e.DatFilePath, e.DatFilePath2);
                stop.Set();
            };

            string reasonForFail;
            if (!server.TryStart(out reasonForFail))
            {
                Console.Error.WriteLine("loader: start failed: " + reasonForFail);
                server.Register.Dispose();
                return 1;
            }

            stop.WaitOne();
            Console.WriteLine("loader: stopping");
            loader.Stop();
            server.Register.Dispose();
            return 0;
        }

        /// <summary>A zip of the files next to the server assembly.</summary>
        private static byte[] PackageSelf()
        {
            string folder = Path.GetDirectoryName(typeof(DALDEVEXServer).Assembly.Location);
            using (var buffer = new MemoryStream())
            {
                using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
                {
                    foreach (string file in Directory.GetFiles(folder).Where(f => f.EndsWith(".dll") || f.EndsWith(".exe") || f.EndsWith(".config")))
                    {
                        ZipArchiveEntry entry = zip.CreateEntry(Path.GetFileName(file));
                        using (Stream target = entry.Open())
                        using (Stream source = File.OpenRead(file))
                        {
                            source.CopyTo(target);
                        }
                    }
                }
                return buffer.ToArray();
            }
        }
    }
}
