/*
 * Drives the running server over TCP through LineClient connections to ServerHost fixtures.
 * ServerCommandTests covers one command family per test. Each test checks answer lines, the binary
 * payload read after a BIN= answer, files the server writes, and what the cloud recorded.
 * ServerCommandTests uses an activated server, while the other classes use hosts that are not
 * activated, waiting for their first heartbeat, or offered an update. All classes are in the
 * "Server" collection, so xUnit runs them one after another rather than in parallel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using MELTARO.DALDEVEX.CloudClient;
using MELTARO.DALDEVEX.Loader.Updater;
using Universal.Crypto;
using SequenceNumberIV = MELTARO.DALDEVEX.FileLayer.SequenceNumberIV;

using Xunit;

namespace DALDEVEX.Tests.Server
{
    /// <summary>Each client command once, over TCP against the running, activated server.</summary>
    [Collection("Server")]
    public class ServerCommandTests : IClassFixture<ServerHost>
    {
        private readonly ServerHost _host;

        public ServerCommandTests(ServerHost host)
        {
            _host = host;
        }

        /// <summary>
        /// The answer's last line must start with "OK SQ=". The whole line is returned so callers
        /// can take SQ or FN with LineClient.Value.
        /// </summary>
        private static string Tra(LineClient c, string tn)
        {
            string ok = c.Ask("TRA CI=1/1 TN=" + tn + " T=12.50").Last();
            Assert.StartsWith("OK SQ=", ok);
            return ok;
        }

        [Fact]
        public void GreetingHelpInteractiveClose()
        {
            using (var c = _host.Connect())
            {
                Assert.StartsWith("DALDEVEX READY", c.Greeting);
                Assert.Contains(ServerHost.RegisterNumber, c.Greeting);
                var help = c.Ask("HELP");
                // HELP must give more than 10 lines, each starting with ": " except the closing
                // OK.
                Assert.True(help.Count > 10 && help.Take(help.Count - 1).All(l => l.StartsWith(": ")));
                Assert.Equal("OK", help.Last());

                // The answers that follow the empty line begin with the prompt "DALDEVEX <register
                // number>>", as the next assertions show.
                c.Send("");
                c.Send("STATE");
                Assert.StartsWith("DALDEVEX " + ServerHost.RegisterNumber + ">OK RN=" + ServerHost.RegisterNumber, c.ReadLine());
                c.Send("CLOSE");
                Assert.Equal("DALDEVEX " + ServerHost.RegisterNumber + ">OK", c.ReadLine());
                // After CLOSE the server ends the connection, so the next read gives null.
                Assert.Null(c.ReadLine());
            }
        }

        [Fact]
        public void ActivateAnswersOkOnceThenNo()
        {
            // The fixture activated the server while starting. A later ACTIVATE with another
            // number is refused.
            Assert.StartsWith("OK", _host.ActivateAnswer);
            using (var c = _host.Connect())
            {
                Assert.Contains("EC=ERROR_ACTIVATION", c.Ask("ACTIVATE AT999999999-123456").Single());
            }
        }

        [Fact]
        public void TransactionWithBinaryIsFetchedBack()
        {
            using (var c = _host.Connect())
            {
                byte[] receipt = Encoding.ASCII.GetBytes("receipt-bytes");
                // BIN=13 is the length of "receipt-bytes". The bytes follow the command line.
                string ok = c.Ask("TRA CI=1/1 TN=100 T=12.50 BIN=" + receipt.Length, receipt).Single();
                Assert.Matches("^OK SQ=[0-9]+ FN=[^ ]+ D=[0-9]+ DT=[0-9:]+", ok);

                string fetched = c.Ask("FETCH SQ=" + LineClient.Value(ok, "SQ")).Single();
                Assert.StartsWith("OK", fetched);
                Assert.Contains("TN=100", fetched);
                // FETCH answers with its own BIN length, and that many bytes follow on the stream.
                Assert.Equal(receipt, c.ReadBytes(int.Parse(LineClient.Value(fetched, "BIN"))));
                Assert.Contains("EC=SQ_INVALID", c.Ask("FETCH SQ=999999").Single());
            }
        }

        [Fact]
        public void GetKeyGivesTheDataKeyThatOpensTheEntry()
        {
            using (var c = _host.Connect())
            {
                var keys = new List<byte[]>();
                foreach (string tn in new[] { "601", "602" })
                {
                    byte[] receipt = Encoding.ASCII.GetBytes("receipt-" + tn);
                    int sq = int.Parse(LineClient.Value(c.Ask("TRA CI=1/1 TN=" + tn + " T=1.00 BIN=" + receipt.Length, receipt).Single(), "SQ"));
                    string ok = c.Ask("GETKEY SQ=" + sq).Single();
                    Assert.Matches("^OK BIN=[0-9]+$", ok);
                    byte[] key = c.ReadBytes(int.Parse(LineClient.Value(ok, "BIN")));
                    keys.Add(key);

                    // the entry's binary as the cloud received it opens with that key
                    byte[] encrypted = Transmitted(sq.ToString()).EncryptedBinaryContent;
                    // The IV is derived from the entry's SQ, so a key decrypts only the binary of
                    // its own entry.
                    Assert.Equal(receipt, CryptoHelper.Decrypt(new SequenceNumberIV(new Sha256Hasher(), sq), new SymmetricAesCcmCrypter(key, 64), encrypted, 0));
                }
                // Each entry has its own data key.
                Assert.NotEqual(keys[0], keys[1]);
                Assert.Contains("EC=SQ_INVALID", c.Ask("GETKEY SQ=99").Single());
            }
        }

        /// <summary>What the cloud received for an SQ (waits for the transmission).</summary>
        private GenericTransmitData Transmitted(string sq)
        {
            GenericTransmitData data = null;
            // Polls up to 600 times at 100 ms, about a minute, and returns null if nothing
            // arrives. The comma after the SQ keeps SQ 12 from matching "^SQ":123.
            for (int i = 0; data == null && i < 600; i++, Thread.Sleep(100))
            {
                lock (_host.Cloud.Transmissions)
                    data = _host.Cloud.Transmissions.Select(t => t.Data).FirstOrDefault(d => d.EncodedSpecialParameterData.Contains("\"^SQ\":" + sq + ","));
            }
            return data;
        }

        /// <summary>STATE SQ= once the share is no longer pending.</summary>
        private static string ShareState(LineClient c, string sq)
        {
            string state;
            // Asks STATE SQ= up to 600 times, 100 ms apart, until SHARE is no longer PENDING, and
            // returns the last answer.
            for (int i = 0; (state = c.Ask("STATE SQ=" + sq).Single()).Contains("SHARE=PENDING") && i < 600; i++) Thread.Sleep(100);
            return state;
        }

        [Fact]
        public void SharedTransactionGoesToTheCloudWithItsDataKeyAndHeadForTheXid()
        {
            using (var c = _host.Connect())
            {
                string ok = c.Ask("TRA CI=1/1 TN=700 T=8.80 XID=knownxid").Single();
                string sq = LineClient.Value(ok, "SQ");
                Assert.Equal("OK TRANSFER=DONE SHARE=DONE", ShareState(c, sq));

                string special = Transmitted(sq).EncodedSpecialParameterData;
                Assert.Contains("\"XID\":\"knownxid\"", special);
                // The ^XHEAD value is Base64 of data encrypted for the XID's key. Once decrypted
                // with that key, it contains the entry's FN.
                string head = Encoding.UTF8.GetString(_host.KnownXidKey.Decrypt(Convert.FromBase64String(Regex.Match(special, "\"\\^XHEAD\":\"([^\"]+)\"").Groups[1].Value), true));
                Assert.Contains("FN=" + LineClient.Value(ok, "FN"), head);
                byte[] dataKey = _host.KnownXidKey.Decrypt(Convert.FromBase64String(Regex.Match(special, "\"\\^XDK\":\"([^\"]+)\"").Groups[1].Value), true);
                string getkey = c.Ask("GETKEY SQ=" + sq).Single();
                // The ^XDK value decrypted with the XID's key must equal what GETKEY returns for
                // the same SQ.
                Assert.Equal(c.ReadBytes(int.Parse(LineClient.Value(getkey, "BIN"))), dataKey);
                // LIST never shows the data key.
                Assert.DoesNotContain(c.Ask("LIST ROWS=1"), l => l.Contains("DK="));
            }
        }

        [Fact]
        public void SharedTransactionFailsForAnXidWithoutKeyAtTheCloud()
        {
            using (var c = _host.Connect())
            {
                string sq = LineClient.Value(c.Ask("TRA CI=1/1 TN=701 T=1.00 XID=nokeyxid").Single(), "SQ");
                // With no key for the XID at the cloud, the transfer still completes, but sharing
                // fails and no ^XDK is sent.
                Assert.Equal("OK TRANSFER=DONE SHARE=FAILED", ShareState(c, sq));
                Assert.DoesNotContain("^XDK", Transmitted(sq).EncodedSpecialParameterData);
            }
        }

        [Fact]
        public void ReferenceAttachmentLogAndFixFn()
        {
            using (var c = _host.Connect())
            {
                string fn = LineClient.Value(Tra(c, "200"), "FN");
                string fn2 = LineClient.Value(Tra(c, "201"), "FN");
                // The second transaction references the first through TFN.
                Assert.StartsWith("OK", c.Ask("REF FN=" + fn2 + " TFN=" + fn).Single());

                byte[] pdf = Encoding.ASCII.GetBytes("%PDF-attachment");
                Assert.Matches("^OK SQ=[0-9]+$", c.Ask("ATT AT=1 FN=" + fn + " BIN=" + pdf.Length, pdf).Single());

                byte[] log = Encoding.ASCII.GetBytes("drawer opened");
                Assert.Matches("^OK SQ=[0-9]+", c.Ask("LOG LC=DRAWER BIN=" + log.Length, log).Single());

                // FIXFN for today is answered with a new SQ.
                Assert.StartsWith("OK SQ=", c.Ask("FIXFN D=" + System.DateTime.Now.ToString("yyyy-MM-dd")).Single());
            }
        }

        [Fact]
        public void ListInEveryFormatAndToTarget()
        {
            using (var c = _host.Connect())
            {
                Tra(c, "300");
                // With SUM=ON the listing has row lines, a SUM line, and a final OK that carries a
                // "completed" alert.
                var cmd = c.Ask("LIST ROWS=5 SUM=ON");
                Assert.Contains(cmd, l => l.StartsWith("LIST T "));
                Assert.Contains(cmd, l => l.StartsWith("LIST SUM T="));
                Assert.StartsWith("OK ALERT=\"completed ", cmd.Last());
                Assert.Contains(c.Ask("LIST FORMAT=CSV TYPE=TRA"), l => l.StartsWith("LIST ") && l.Contains(";TRA;"));
                // The first XML and HTML lines open the document root.
                Assert.Equal("LIST <list>", c.Ask("LIST FORMAT=XML")[0]);
                Assert.Equal("LIST <html><body><table>", c.Ask("LIST FORMAT=HTML")[0]);

                // With TARGET, the rows go to a file in the server's folder, and only the OK line
                // comes back.
                string ok = c.Ask("LIST FORMAT=CSV TARGET=export.csv").Single();
                Assert.Contains("in file export.csv", ok);
                Assert.Contains(";TRA;", File.ReadAllText(Path.Combine(_host.Folder, "export.csv")));
                Assert.StartsWith("OK", c.Ask("LIST FORMAT=XML SUM=ON TARGET=export.xml").Single());
                string[] lines = File.ReadAllLines(Path.Combine(_host.Folder, "export.xml"));
                Assert.Equal(new[] { "<list>", "</list>" }, new[] { lines.First(), lines.Last() });
                // The XML file still carries the sum as a plain "SUM T=" line between the root
                // tags.
                Assert.Contains(lines, l => Regex.IsMatch(l, "^SUM T=[0-9.]+$"));
            }
        }

        [Fact]
        public void ListInXmlAndHtmlKeepsMarkupCharactersAsText()
        {
            using (var c = _host.Connect())
            {
                // The NOTE holds "&" and "<", which must be escaped in XML and HTML output.
                Assert.StartsWith("OK", c.Ask("TRA CI=1/1 TN=301 T=1.00 NOTE=\"Fish & Chips <2>\"").Single());
                foreach (string format in new[] { "XML", "HTML" })
                {
                    // The 5-character "LIST " prefix is removed and the rest parsed as one
                    // document. An unescaped "&" or "<" would make XDocument.Parse throw.
                    var list = XDocument.Parse(string.Concat(c.Ask("LIST ROWS=1 FORMAT=" + format).Where(l => l.StartsWith("LIST ")).Select(l => l.Substring(5))));
                    // XML names the field in a "type" attribute and HTML in a "class" attribute,
                    // and the text must read back unchanged.
                    Assert.Equal("Fish & Chips <2>", list.Descendants().Single(e => (string)(e.Attribute("type") ?? e.Attribute("class")) == "NOTE").Value);
                }
            }
        }

        [Fact]
        public void StateOfRegisterAndOfRecord()
        {
            using (var c = _host.Connect())
            {
                string state = c.Ask("STATE").Single();
                Assert.Matches("^OK RN=" + ServerHost.RegisterNumber + " CIP=\".*\" D=[^ ]+ MODE=Single OPMODE=Ready .*SV=R[0-9.]+ V=D$", state);
                string sq = LineClient.Value(Tra(c, "400"), "SQ");
                // A TRA without XID reports SHARE=NO, while the transfer may still be pending.
                Assert.Matches("^OK TRANSFER=(DONE|PENDING) SHARE=NO$", c.Ask("STATE SQ=" + sq).Single());
            }
        }

        [Fact]
        public void StatsDiagAndHeartbeat()
        {
            using (var c = _host.Connect())
            {
                var stats = c.Ask("STATS");
                Assert.Contains(stats, l => l.StartsWith("STATS Grand Total"));
                // The closing line of STATS is a STATS line, not a bare OK.
                Assert.Equal("STATS STATS completed", stats.Last());

                Assert.True(c.Ask("DIAG").Count > 5);
                foreach (string sub in new[] { "PROCESS", "CONNECTIONS", "CORE", "CLOUD", "OVERVIEW" })
                {
                    var diag = c.Ask("DIAG " + sub);
                    Assert.True(diag.Count > 2 && diag.Take(diag.Count - 1).All(l => l.StartsWith("DIAG ")), sub);
                    Assert.Equal("OK", diag.Last());
                }
                // DIAG PARTNER only has to end with OK, since it may have no partner lines.
                Assert.Equal("OK", c.Ask("DIAG PARTNER").Last());
                Assert.StartsWith("OK", c.Ask("HEARTBEAT").Single());

                // a second handler that leaves the package as it is keeps its hash
                PackageRequestEventHandler keep = (s, e) => { };
                ((IUpdateV3)_host.Server).SelfPackageRequest += keep;
                try
                {
                    Assert.Contains(" VHASH=HASH ", c.Ask("HEARTBEAT SV=R9.9 SUBID=S1").Single());
                }
                finally
                {
                    ((IUpdateV3)_host.Server).SelfPackageRequest -= keep;
                }
            }
        }

        [Fact]
        public void ConfigShowSetSaveLoad()
        {
            using (var c = _host.Connect())
            {
                var show = c.Ask("CONFIG SHOW");
                // The port line must match the fixture's port exactly, including its padding.
                Assert.Contains(show, l => l == "CONFIG [Server.Port]         : " + _host.Port);
                Assert.Contains(show, l => l.StartsWith("CONFIG Register Number             : " + ServerHost.RegisterNumber));
                Assert.Equal("OK", show.Last());
                Assert.Equal("OK", c.Ask("CONFIG SHOW REGISTER").Last());

                Assert.Equal("OK", c.Ask("CONFIG SET SERVER.ECHO=on").Single());
                // "maybe" is not a valid boolean, so it is refused while "on" was accepted.
                Assert.Contains("EC=PARSE_ERRBOOL", c.Ask("CONFIG SET SERVER.ECHO=maybe").Single());
                Assert.Equal("OK", c.Ask("CONFIG SAVE").Single());
                // CONFIG SAVE writes the changed setting into the config file as XML.
                Assert.Contains("<EchoOutput>true</EchoOutput>", File.ReadAllText(_host.ConfigFile));
                Assert.Equal(new[] { "CONFIG Register Config loaded", "OK" }, c.Ask("CONFIG LOAD REGISTER"));
            }
        }

        [Fact]
        public void VerifyGetAndGetSoftware()
        {
            using (var c = _host.Connect())
            {
                Assert.Equal("OK", c.Ask("VERIFY XID=knownxid").Single());
                Assert.Contains("EC=PK_INVALID", c.Ask("VERIFY XID=unknownxid").Single());

                string get = c.Ask("GET CONFIG").Single();
                // GET CONFIG is followed by the regmain as BIN bytes, and that XML contains the
                // register number.
                byte[] regmain = c.ReadBytes(int.Parse(LineClient.Value(get, "BIN")));
                Assert.Contains("<RegisterNumber>" + ServerHost.RegisterNumber, Encoding.UTF8.GetString(regmain));

                string software = c.Ask("GETSOFTWARE").Single();
                Assert.Equal("self", Encoding.UTF8.GetString(c.ReadBytes(int.Parse(LineClient.Value(software, "BIN")))));
            }
        }

        [Fact]
        public void UnknownAndUnparsableCommands()
        {
            using (var c = _host.Connect())
            {
                Assert.Contains("EC=PARSE_GENERIC", c.Ask("FOO BAR").Single());
                // A numbered command is answered with the same number in front, here "17 BAD" for
                // an unparsable TRA.
                Assert.StartsWith("17 BAD", c.Ask("17 TRA CI=").Single());
                // 99999999999 is larger than int.MaxValue (2147483647), so ROWS is out of range.
                Assert.Contains("EC=RANGE_ARGUMENTS", c.Ask("LIST ROWS=99999999999").Single());
            }
        }

        [Fact]
        public void MissingArguments()
        {
            using (var c = _host.Connect())
            {
                string fn = LineClient.Value(Tra(c, "500"), "FN");
                // A REF without TFN and an ATT without AT are both reported as missing arguments.
                Assert.Contains("EC=MISSING_ARGUMENTS", c.Ask("REF FN=" + fn).Single());
                Assert.Contains("EC=MISSING_ARGUMENTS", c.Ask("ATT FN=" + fn + " BIN=1", new byte[] { 1 }).Single());
            }
        }
    }

    /// <summary>The data commands before ACTIVATE.</summary>
    [Collection("Server")]
    public class ServerNotActivatedTests : IClassFixture<NotActivatedServerHost>
    {
        private readonly NotActivatedServerHost _host;

        public ServerNotActivatedTests(NotActivatedServerHost host)
        {
            _host = host;
        }

        [Fact]
        public void DataCommandsAskForActivation()
        {
            using (var c = _host.Connect())
            {
                // Before activation HELP lists only five lines.
                Assert.Equal(5, c.Ask("HELP").Count);
                Assert.Equal("OK OPMODE=NotActivated SV=" + _host.Server.Version + " V=D", c.Ask("STATE").Single());
                Assert.Equal("OK OPMODE=NotActivated", c.Ask("STATE SQ=1").Single());
                // Each data command is refused with the same code asking for activation.
                foreach (string command in new[] { "TRA CI=1/1 TN=1 T=1.00", "LOG LC=X", "FETCH SQ=1", "GETKEY SQ=1", "LIST", "VERIFY XID=x", "HEARTBEAT" })
                {
                    Assert.Contains("EC=REG_ACTIVATE_MISS", c.Ask(command).Single());
                }
            }
        }
    }

    /// <summary>The data commands while the register waits for its first heartbeat.</summary>
    [Collection("Server")]
    public class ServerNotReadyTests : IClassFixture<NotReadyServerHost>
    {
        private readonly NotReadyServerHost _host;

        public ServerNotReadyTests(NotReadyServerHost host)
        {
            _host = host;
        }

        [Fact]
        public void DataCommandsAnswerNotReady()
        {
            using (var c = _host.Connect())
            {
                Assert.Contains("OPMODE=Loaded", c.Ask("STATE").Single());
                // Until the first heartbeat, data commands and GET CONFIG are answered with
                // REG_NOTREADY.
                foreach (string command in new[] { "TRA CI=1/1 TN=1 T=1.00", "LIST", "FETCH SQ=1", "GET CONFIG" })
                {
                    Assert.Contains("EC=REG_NOTREADY", c.Ask(command).Single());
                }
            }
        }
    }

    /// <summary>The update procedure between the server and its loader.</summary>
    [Collection("Server")]
    public class ServerUpdateTests : IClassFixture<UpdateServerHost>
    {
        private readonly UpdateServerHost _host;

        public ServerUpdateTests(UpdateServerHost host)
        {
            _host = host;
        }

        [Fact]
        public void OfferedUpdateEndsInInstallRequest()
        {
            // The fixture offers an update as it starts, and the test waits up to 60 seconds for
            // the install request.
            Assert.True(_host.Installing.WaitOne(60000));
            Assert.Equal(UpdateServerHost.Package, File.ReadAllBytes(_host.InstallRequest.FullSetupPath));
            // The install request points at the register file in the host's folder.
            Assert.Equal(Path.Combine(_host.Folder, "register.dat"), _host.InstallRequest.DatFilePath);
        }
    }
}
