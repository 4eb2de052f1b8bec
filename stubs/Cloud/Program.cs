// Stand-in for the maker's cloud: the program hosting CloudStandIn (see CloudStandIn.cs).
using System;
using System.Globalization;
using System.IO;
using System.Threading;

namespace MELTARO.DALDEVEX.Cloud
{
    public static class Program
    {
        private const string Usage =
            "usage: DALDEVEXCloud.exe <port> [--keys <folder of XID.pem files>] [--update <package file> <version>]\n" +
            "                         [--ci-pattern <regex>] [--tn-pattern <regex>] [--days-back <n>]";

        public static int Main(string[] args)
        {
            int port;
            if (args.Length == 0 || !int.TryParse(args[0], NumberStyles.None, CultureInfo.InvariantCulture, out port))
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            var cloud = new CloudStandIn();
            for (int i = 1; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--keys":
                        cloud.KeyFolder = args[++i];
                        break;
                    case "--update":
                        cloud.SetUpdatePackage(args[i + 2], File.ReadAllBytes(args[i + 1]));
                        i += 2;
                        break;
                    case "--ci-pattern":
                        cloud.CiPattern = args[++i];
                        break;
                    case "--tn-pattern":
                        cloud.TnPattern = args[++i];
                        break;
                    case "--days-back":
                        cloud.MaxDaysBack = int.Parse(args[++i], CultureInfo.InvariantCulture);
                        break;
                    default:
                        Console.Error.WriteLine(Usage);
                        return 2;
                }
            }

            using (cloud.Open(port))
            {
                Console.WriteLine("DALDEVEX cloud stand-in listening on http://127.0.0.1:{0}/ (stop it with Ctrl+C or kill)", port);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
