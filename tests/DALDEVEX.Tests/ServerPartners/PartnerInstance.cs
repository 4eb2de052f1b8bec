/*
 * Runs one DALDEVEXServer from its own temp folder and config, written with the given mode and
 * cloud address, and keeps its log lines for assertion messages. Stop and Start can take the
 * server down and bring it back, also against another cloud address, while folder and config stay.
 * Ask opens a new connection for each command, skips the greeting and returns the answer up to its
 * final line; WaitFor repeats Ask once a second until a predicate holds, and Activate builds on
 * both. Dispose stops the server and deletes the folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using MELTARO.DALDEVEX.CloudClient;
using MELTARO.DALDEVEX.Common;
using MELTARO.DALDEVEX.Common.Protocol;
using MELTARO.DALDEVEX.Loader;
using MELTARO.DALDEVEX.Server;
using DALDEVEX.Tests.Server;
using Universal.Configuration;
using Xunit;

namespace DALDEVEX.Tests.ServerPartners
{
    /// <summary>
    /// One server instance as the loader runs it, with its own config file, data folder and free port in a temp folder.
    /// The EFRSERVER announcement goes to the loopback broadcast address, so all instances on this host hear it.
    /// </summary>
    public sealed class PartnerInstance : IDisposable
    {
        /// <summary>
        /// A new GUID per instance, so several instances on one host keep separate config, register
        /// and export files.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "daldevex-partner-" + Guid.NewGuid().ToString("N"));
        public readonly string ConfigFile;
        /// <summary>
        /// Chosen before the constructor body writes it into ListenPort.
        /// </summary>
        public readonly int Port = ServerHost.FreePort();
        public DALDEVEXServer Server { get; private set; }

        /// <summary>What the server logged, for the message of a failed assertion.</summary>
        public readonly ConcurrentQueue<string> Log = new ConcurrentQueue<string>();

        public PartnerInstance(DALDEVEXMode mode, string cloudAddress)
        {
            Directory.CreateDirectory(Folder);
            ConfigFile = Path.Combine(Folder, "Server.xml");
            // Mode and cloud address come from the caller; register files and exports go into this
            // instance's Folder.
            ApplicationConfig.StoreModuleConfiguration(ConfigFile, new CommonConfiguration
            {
                ListenPort = Port,
                ServerGreeting = true,
                DaldevexMode = mode,
                CloudEnabled = true,
                CloudAddress = cloudAddress,
                BroadcastAddress = "127.255.255.255",
                RegisterFileName1 = Path.Combine(Folder, "register.dat"),
                RegisterFileName2 = Path.Combine(Folder, "register2.dat"),
                ExportPath = Folder
            });
            Start(cloudAddress);
        }

        public void Start(string cloudAddress)
        {
            // Reads its settings from ConfigFile, so after a restart it sees whatever the server
            // has stored there since, such as a mode changed by SUBACTIVATE.
            Server = new DALDEVEXServer(ConfigFile, null);
            // The cloud client is set from the argument rather than from the stored CloudAddress,
            // so a restart can use another address without rewriting the file.
            Server.Register.Cloud = new CloudService(cloudAddress);
            ((ILoaderV3)Server).Logging += (s, e) => Log.Enqueue(DateTime.Now.ToString("HH:mm:ss.fff ") + e.LogType + " " + e.LogCode + " " + e.LogMessage);
            string why;
            if (!Server.TryStart(out why))
            {
                throw new InvalidOperationException("server did not start: " + why);
            }
        }

        public void Stop()
        {
            // The null check lets Stop run twice, so Dispose after an explicit Stop does nothing
            // more.
            if (Server != null)
            {
                ((ILoaderV3)Server).Stop();
                // The register is disposed in addition to Stop, and Server is cleared so a later
                // Stop is skipped.
                Server.Register.Dispose();
                Server = null;
            }
        }

        /// <summary>Activates at the cloud and waits until the register is ready.</summary>
        public void Activate(string registerNumber)
        {
            // Ask joins the lines with newlines; only the start of that text is checked for OK,
            // and a failure shows the server log.
            string answer = Ask("ACTIVATE " + registerNumber + "-123456");
            Assert.True(answer.StartsWith("OK"), answer + "\n" + string.Join("\n", Log));
            // Polls STATE for up to 90 seconds.
            answer = WaitFor("STATE", a => a.Contains("OPMODE=Ready"), 90);
            Assert.True(answer.Contains("OPMODE=Ready"), answer + "\n" + string.Join("\n", Log));
        }

        public CommonConfiguration StoredConfig
        {
            // Loaded from disk on every access, so it shows what the server itself has stored.
            get { return ApplicationConfig.LoadModuleConfiguration<CommonConfiguration>(ConfigFile); }
        }

        /// <summary>
        /// Sends one line on a new connection and returns the answer lines up to the final OK/NO/BAD (joined by
        /// newlines), or what came before the connection closed.
        /// </summary>
        public string Ask(string line)
        {
            using (var client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, Port);
                var stream = client.GetStream();
                // A read longer than 60 seconds throws IOException, which WaitFor catches.
                stream.ReadTimeout = 60000;
                // The greeting line is read and dropped.
                ReadLine(stream);
                byte[] data = Encoding.UTF8.GetBytes(line + "\r\n");
                stream.Write(data, 0, data.Length);
                var lines = new List<string>();
                string answer;
                while ((answer = ReadLine(stream)) != null)
                {
                    lines.Add(answer);
                    // Only the first word counts here, so a line like "12 OK" does not end the
                    // loop.
                    string code = answer.Split(' ')[0];
                    if (code == "OK" || code == "NO" || code == "BAD")
                    {
                        break;
                    }
                }
                // If the connection closes first, the lines read so far are returned; with none,
                // the empty string.
                return string.Join("\n", lines);
            }
        }

        /// <summary>Asks again, once a second, until the answer fits; returns the last answer.</summary>
        public string WaitFor(string line, Func<string, bool> fits, int seconds)
        {
            string answer = null;
            // The deadline is in UTC and each non-fitting try is followed by a one-second sleep;
            // with seconds = 60 there are at most about 60 tries, fewer when Ask itself takes
            // time. With zero or fewer seconds nothing is asked and null is returned.
            for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; Thread.Sleep(1000))
            {
                try
                {
                    answer = Ask(line);
                }
                catch (IOException ex)
                {
                    // While the server is down or restarting, the exception text becomes the
                    // answer and polling goes on.
                    answer = ex.Message;
                }
                catch (SocketException ex)
                {
                    answer = ex.Message;
                }
                if (fits(answer))
                {
                    break;
                }
            }
            return answer;
        }

        /// <summary>
        /// Reads byte by byte up to LF; null only when the stream ends before any byte.
        /// </summary>
        private static string ReadLine(Stream stream)
        {
            var bytes = new List<byte>();
            int b;
            while ((b = stream.ReadByte()) >= 0 && b != '\n')
            {
                bytes.Add((byte)b);
            }
            return b < 0 && bytes.Count == 0 ? null : Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');
        }

        public void Dispose()
        {
            Stop();
            // Only IOException is swallowed during teardown.
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
