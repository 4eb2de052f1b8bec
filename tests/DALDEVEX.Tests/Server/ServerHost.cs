/*
 * Writes a server configuration into a fresh temp folder, opens a CloudStandIn on its own loopback
 * port and starts DALDEVEXServer the way the loader does, with handlers that record install
 * requests. By default the constructor then activates over a LineClient connection and polls STATE
 * until the register is ready. Subclasses choose other setups: no activation, a restart after the
 * cloud is closed, or a cloud that offers an update package from the start. LineClient speaks the
 * CRLF line protocol and collects answer lines up to a final line. Dispose stops the server,
 * disposes its register, closes the cloud and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

using MELTARO.DALDEVEX.Cloud;
using MELTARO.DALDEVEX.Common;
using MELTARO.DALDEVEX.Loader;
using MELTARO.DALDEVEX.Loader.Updater;
using MELTARO.DALDEVEX.Server;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Universal.Configuration;

namespace DALDEVEX.Tests.Server
{
    /// <summary>
    /// The server as the loader runs it: a config file in a temp folder, the cloud stand-in on a free loopback port,
    /// DALDEVEXServer started with TryStart, and a self package for GETSOFTWARE.
    /// </summary>
    public class ServerHost : IDisposable
    {
        /// <summary>
        /// Register number the constructor activates with; tests can use it to build expected
        /// answers.
        /// </summary>
        public const string RegisterNumber = "AT666666666";

        /// <summary>
        /// A new GUID per host keeps the config, both register files and exports of parallel hosts
        /// apart; Dispose deletes the whole folder.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "daldevex-server-" + Guid.NewGuid().ToString("N"));
        public readonly string ConfigFile;
        /// <summary>
        /// Field initializers run before the constructor body, so both ports are known before the
        /// config and the cloud use them.
        /// </summary>
        public readonly int Port = FreePort();
        public DALDEVEXServer Server { get; private set; }
        /// <summary>
        /// Its KeyFolder is set to Folder in the constructor so it can read the knownxid.pem
        /// written there.
        /// </summary>
        public readonly CloudStandIn Cloud = new CloudStandIn();
        /// <summary>The key pair of the sharing ID "knownxid", whose public key the cloud hands out.</summary>
        public readonly RSACryptoServiceProvider KnownXidKey = new RSACryptoServiceProvider(2048);
        /// <summary>
        /// The handle returned by Cloud.Open; RestartWithoutCloud sets it to null, which Dispose
        /// checks before disposing it.
        /// </summary>
        private IDisposable _cloud;
        private readonly int _cloudPort = FreePort();

        public ServerHost() : this(true)
        {
        }

        /// <summary>
        /// With activate false the register stays unactivated; a non-null updatePackage is set as
        /// version R9.9 before the cloud opens, so it is on offer from the first request.
        /// </summary>
        protected ServerHost(bool activate, byte[] updatePackage = null)
        {
            Directory.CreateDirectory(Folder);
            Cloud.KeyFolder = Folder;
            // Writes the public half of KnownXidKey as PEM: BouncyCastle converts the .NET key
            // into a SubjectPublicKeyInfo, which is DER-encoded and Base64-written on one line
            // between the header and footer.
            File.WriteAllText(Path.Combine(Folder, "knownxid.pem"), "-----BEGIN PUBLIC KEY-----\n" + Convert.ToBase64String(SubjectPublicKeyInfoFactory
                .CreateSubjectPublicKeyInfo(DotNetUtilities.GetRsaPublicKey(KnownXidKey)).GetDerEncoded()) + "\n-----END PUBLIC KEY-----\n");
            if (updatePackage != null)
            {
                Cloud.SetUpdatePackage("R9.9", updatePackage);
            }
            // The cloud is listening before Start because the stored CloudAddress points at this
            // port.
            _cloud = Cloud.Open(_cloudPort);
            ConfigFile = Path.Combine(Folder, "Server.xml");
            // Stores the config that Start reads; the register files and the export path all lie
            // inside Folder, so nothing outlives Dispose.
            ApplicationConfig.StoreModuleConfiguration(ConfigFile, new CommonConfiguration
            {
                ListenPort = Port,
                ServerGreeting = true,
                CloudEnabled = true,
                CloudAddress = "http://127.0.0.1:" + _cloudPort + "/",
                BroadcastAddress = "127.255.255.255",
                RegisterFileName1 = Path.Combine(Folder, "register.dat"),
                RegisterFileName2 = Path.Combine(Folder, "register2.dat"),
                ExportPath = Folder
            });

            Start();
            if (activate)
            {
                // Connect has already read the greeting, so Ask sees only answer lines.
                using (var c = Connect())
                {
                    // Only the final line is kept; it appears in the timeout message below.
                    ActivateAnswer = c.Ask("ACTIVATE " + RegisterNumber + "-123456").Last();
                    string state;
                    // Polls STATE until its last line contains OPMODE=Ready, or stops early once
                    // Installing is set (WaitOne(0) checks without blocking). Each miss sleeps one
                    // second; after 120 sleeps the next miss throws with the activation answer and
                    // the last state.
                    for (int i = 0; !(state = c.Ask("STATE").Last()).Contains("OPMODE=Ready") && !Installing.WaitOne(0); i++)
                    {
                        if (i == 120) throw new InvalidOperationException(ActivateAnswer + " / " + state);
                        Thread.Sleep(1000);
                    }
                }
            }
        }

        /// <summary>
        /// Stays null for hosts built with activate false.
        /// </summary>
        public string ActivateAnswer { get; private set; }

        /// <summary>
        /// Assigned before Installing is set, so code that waits on Installing finds it filled in.
        /// </summary>
        public InstallRequestEventArgsV3 InstallRequest;
        /// <summary>
        /// Manual reset: once set it stays set, also across RestartWithoutCloud.
        /// </summary>
        public readonly ManualResetEvent Installing = new ManualResetEvent(false);

        /// <summary>What the loader does: create, answer the self package request, TryStart.</summary>
        private void Start()
        {
            Server = new DALDEVEXServer(ConfigFile, null);
            IUpdateV3 updater = Server;
            // Every self package request gets the same fixed bytes and hash, so GETSOFTWARE has a
            // package to deliver.
            updater.SelfPackageRequest += (s, e) => { e.Package = Encoding.UTF8.GetBytes("self"); e.PackageHash = "HASH"; };
            // Downloads the offered version into Folder under a name carrying that version, then
            // passes the hold time and the file path back through GetReadyForUpdate.
            updater.UpdateRequest += (s, e) =>
            {
                string setup = Path.Combine(Folder, "setup-" + e.PackageVersion);
                File.WriteAllBytes(setup, updater.DownloadUpdate(e.PackageVersion, e.PackageLength));
                updater.GetReadyForUpdate(e.PackageHoldUntil, setup);
            };
            // Records the request and signals Installing, which the constructor's wait loop and
            // the tests observe.
            updater.InstallRequest += (s, e) => { InstallRequest = e; Installing.Set(); };
            string why;
            // TryStart's reason goes into the exception message.
            if (!Server.TryStart(out why))
            {
                throw new InvalidOperationException("server did not start: " + why);
            }
        }

        /// <summary>Stops the server and the cloud, then starts the server again: it waits for a first heartbeat.</summary>
        protected void RestartWithoutCloud()
        {
            ((ILoaderV3)Server).Stop();
            // The register is disposed in addition to Stop, here and in Dispose, before a new
            // server is built on the same register files.
            Server.Register.Dispose();
            // From here on the config's CloudAddress points at a port where the cloud no longer
            // listens.
            _cloud.Dispose();
            _cloud = null;
            // Builds a new DALDEVEXServer from the same config and wires the handlers to it;
            // Server now refers to the new instance.
            Start();
        }

        /// <summary>A new connection with the greeting read.</summary>
        public LineClient Connect()
        {
            var c = new LineClient(Port);
            // ServerGreeting is on, so each connection starts with one greeting line, consumed
            // here.
            c.Greeting = c.ReadLine();
            return c;
        }

        public void Dispose()
        {
            ((ILoaderV3)Server).Stop();
            Server.Register.Dispose();
            if (_cloud != null) _cloud.Dispose();
            // Only IOException is swallowed, so a folder still in use does not fail teardown.
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }

        public static int FreePort()
        {
            // Port 0 lets the OS choose; the listener is stopped at once and only the number is
            // returned.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }

    /// <summary>The server started without activation.</summary>
    public sealed class NotActivatedServerHost : ServerHost
    {
        public NotActivatedServerHost() : base(false)
        {
        }
    }

    /// <summary>An activated server restarted while the cloud is away: not ready until its startup phase ends.</summary>
    public sealed class NotReadyServerHost : ServerHost
    {
        public NotReadyServerHost()
        {
            RestartWithoutCloud();
        }
    }

    /// <summary>An activated server whose cloud offers an update package.</summary>
    public sealed class UpdateServerHost : ServerHost
    {
        public static readonly byte[] Package = Encoding.ASCII.GetBytes("setup of R9.9");

        public UpdateServerHost() : base(true, Package)
        {
        }
    }

    /// <summary>A cash register's side of the line protocol (lines end with CRLF, BIN=n bytes follow a line).</summary>
    public sealed class LineClient : IDisposable
    {
        private readonly TcpClient _client = new TcpClient();
        private readonly NetworkStream _stream;

        public LineClient(int port)
        {
            _client.Connect(IPAddress.Loopback, port);
            _stream = _client.GetStream();
            // A read longer than 30 seconds throws IOException instead of blocking the test.
            _stream.ReadTimeout = 30000;
        }

        public string Greeting;

        /// <summary>
        /// The payload follows the CRLF directly, with no line ending of its own; announcing its
        /// length with BIN=n is up to the caller.
        /// </summary>
        public void Send(string line, byte[] payload = null)
        {
            byte[] data = Encoding.UTF8.GetBytes(line + "\r\n");
            _stream.Write(data, 0, data.Length);
            if (payload != null)
            {
                _stream.Write(payload, 0, payload.Length);
            }
        }

        /// <summary>Sends a line and reads the answer up to its final OK/NO/BAD line.</summary>
        public List<string> Ask(string line, byte[] payload = null)
        {
            Send(line, payload);
            var lines = new List<string>();
            string answer;
            do
            {
                answer = ReadLine();
                lines.Add(answer);
            }
            while (answer != null && !IsFinal(answer));
            return lines;
        }

        public string ReadLine()
        {
            var bytes = new List<byte>();
            int b;
            // Reads one byte at a time up to LF, so nothing past the line is buffered and a
            // following ReadBytes gets the payload intact; decoding only after collecting keeps
            // multi-byte UTF-8 characters whole.
            while ((b = _stream.ReadByte()) >= 0 && b != '\n')
            {
                bytes.Add((byte)b);
            }
            // Null only when the stream ends before any byte; a last line without LF is still
            // returned.
            return b < 0 && bytes.Count == 0 ? null : Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');
        }

        public byte[] ReadBytes(int count)
        {
            var result = new byte[count];
            for (int read = 0; read < count;)
            {
                // Read may return fewer bytes than asked, so it loops; if the stream ends first,
                // the remaining bytes stay zero.
                int n = _stream.Read(result, read, count - read);
                if (n == 0) break;
                read += n;
            }
            return result;
        }

        private static bool IsFinal(string line)
        {
            string[] words = line.Split(' ');
            // A leading all-digit word is skipped: "12 OK" gives code "OK" and ends the answer, as
            // does "OK SQ=5"; a line starting "STATS STATS" ends it as well.
            string code = words.Length > 1 && words[0].All(char.IsDigit) ? words[1] : words[0];
            return code == "OK" || code == "NO" || code == "BAD" || line.StartsWith("STATS STATS");
        }

        public static string Value(string line, string key)
        {
            // For "OK SQ=17 T=1.00" and key "SQ" this gives "17"; the first matching word wins,
            // and null comes back when none matches.
            string part = line.Split(' ').FirstOrDefault(w => w.StartsWith(key + "="));
            return part == null ? null : part.Substring(key.Length + 1);
        }

        public void Dispose()
        {
            _client.Close();
        }
    }
}
