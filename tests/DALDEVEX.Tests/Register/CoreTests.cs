/*
 * Tests the register Core directly against a CloudStandIn listening on loopback. The class fixture
 * opens that cloud once for the whole class. Each test builds a Core on its own temp folder
 * through StartCore or ActivatedCore, which call Start and then AllowTransitToReady before any
 * data command. Command parameters come from Parser.ParseClientCommand, so the Core gets the same
 * collections the server passes it. The tests cover activation, each entry kind with FETCH and
 * LIST read-back, duplicate detection, restart from the mirrored files, argument errors, a full
 * register, and the fiscal number generator's day history.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using MELTARO.DALDEVEX.Cloud;
using MELTARO.DALDEVEX.CloudClient;
using MELTARO.DALDEVEX.Common;
using MELTARO.DALDEVEX.Common.Protocol;
using MELTARO.DALDEVEX.Register;
using Universal.Common;
using Xunit;

namespace DALDEVEX.Tests.Register
{
    /// <summary>
    /// The cloud stand-in on a free loopback port; cash register ids must look like K&lt;digits&gt;.
    /// </summary>
    public sealed class StandInCloud : IDisposable
    {
        public readonly CloudStandIn Cloud = new CloudStandIn { CiPattern = @"^K\d+$" };
        public readonly string Address;
        private readonly IDisposable _host;

        public StandInCloud()
        {
            // The search starts at a random port between 49152 and 65534, because Random.Next
            // excludes its upper bound, rather than always at the same port.
            int port = Network.FindFreeDynamicPort(IPAddress.Loopback, new Random().Next(49152, 65535));
            _host = Cloud.Open(port);
            // Built from the same loopback port, so the CloudService clients created in StartCore
            // connect to this listener.
            Address = "http://127.0.0.1:" + port + "/";
        }

        public void Dispose()
        {
            // Closing the host stops the listener once every test of the class has finished.
            _host.Dispose();
        }
    }

    /// <summary>
    /// The register core driven as the server drives it: Start, AllowTransitToReady, then the data commands
    /// with the parameters the server's parser produces.
    /// </summary>
    public class CoreTests : IClassFixture<StandInCloud>, IDisposable
    {
        /// <summary>
        /// Activate is passed this 11-digit number plus "-123456". The tests expect
        /// core.RegisterNumber to hold only the part before the dash.
        /// </summary>
        private const string RegisterNumber = "12345678901";
        private readonly StandInCloud _cloud;
        /// <summary>
        /// xUnit creates a new CoreTests instance for each test, so each test gets its own
        /// GUID-named folder and its own register files. Restart tests reuse the folder within one
        /// test only.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "daldevex-core-" + Guid.NewGuid().ToString("N"));

        public CoreTests(StandInCloud cloud)
        {
            _cloud = cloud;
        }

        /// <summary>
        /// Each file's attributes are reset to Normal first, because Directory.Delete with
        /// recursion fails on read-only files.
        /// </summary>
        public void Dispose()
        {
            if (Directory.Exists(_folder))
            {
                foreach (var file in Directory.GetFiles(_folder))
                {
                    File.SetAttributes(file, FileAttributes.Normal);
                }
                Directory.Delete(_folder, true);
            }
        }

        /// <summary>
        /// The default int.MaxValue leaves the file size unlimited. Only the full-register test
        /// passes a smaller limit.
        /// </summary>
        private Core StartCore(int maxFileSize = int.MaxValue)
        {
            var config = new CommonConfiguration
            {
                RegisterFileName1 = Path.Combine(_folder, "reg1.dat"),
                RegisterFileName2 = Path.Combine(_folder, "reg2.dat"),
                MaxFileSize = maxFileSize,
                CloudEnabled = false, // no transmissions: the entries stay local
                CloudAddress = _cloud.Address
            };
            // No activation happens here. A core started on a folder that already holds register
            // files comes up already activated, as the restart tests show.
            var core = new Core(config, null, null, "R1.0");
            core.Cloud = new CloudService(_cloud.Address);
            // The progress callback is ignored. Asserting Start's result makes a failed start fail
            // here instead of inside a later data command.
            Assert.True(core.Start(progress => { }));
            core.AllowTransitToReady();
            return core;
        }

        /// <summary>
        /// Wraps StartCore and activates with the fixed number, so every test using it begins in
        /// the Ready state with entry SQ 0 already written.
        /// </summary>
        private Core ActivatedCore(int maxFileSize = int.MaxValue)
        {
            var core = StartCore(maxFileSize);
            Assert.Equal(RegisterResponseKind.Success, core.Activate(RegisterNumber + "-123456").Kind);
            return core;
        }

        /// <summary>
        /// The parser expects a line terminated by CRLF, so one is appended. A parse failure fails
        /// the test with the parser's error text. Only the parameters are returned; the command
        /// word is dropped.
        /// </summary>
        private static Collection<CommandParameter> Line(string clientLine)
        {
            string error;
            var command = Parser.ParseClientCommand(clientLine + "\r\n", out error);
            Assert.True(command != null, clientLine + ": " + error);
            return command.Parameters;
        }

        /// <summary>
        /// Returns null when the key is missing. SingleOrDefault throws if the key appears twice,
        /// so a duplicated parameter in a fetched entry fails the test.
        /// </summary>
        private static string Value(RegisterRetrieveResponse response, string key)
        {
            return response.Parameters.Where(p => p.Key == key).Select(p => Convert.ToString(p.Value)).SingleOrDefault();
        }

        [Fact]
        public void Activate_registers_each_entry_kind_and_reads_them_back()
        {
            using (var core = StartCore())
            {
                // Before activation there is no register number, and the state is NotActivated
                // rather than Ready.
                Assert.Equal(RegisterState.NotActivated, core.ActiveState);
                Assert.Null(core.RegisterNumber);

                Assert.Equal(RegisterResponseKind.Success, core.Activate(RegisterNumber + "-123456").Kind);
                Assert.Equal(RegisterNumber, core.RegisterNumber);
                Assert.Equal(RegisterState.Ready, core.ActiveState);
                Assert.Equal(@"^K\d+$", core.CiPattern);

                var binary = Encoding.ASCII.GetBytes("RECEIPT-IMAGE-0815");
                // BIN declares the binary's length: "RECEIPT-IMAGE-0815" is 18 ASCII bytes.
                var tra = core.RegisterTransaction(Line("TRA CI=K1 TN=100 T=12.50 BIN=18"), binary);
                Assert.Equal(RegisterResponseKind.Success, tra.Kind);
                Assert.Equal(1u, tra.SequenceNumber); // SQ 0 holds the period key
                Assert.StartsWith(RegisterNumber + "-", tra.FiscalNumber);
                string reason;
                Assert.True(FiscalNumber.IsValidFiscalNumber(tra.FiscalNumber, out reason), reason);
                // The transaction date is the core's reference date in yyyyMMdd form, not
                // necessarily the machine's local date.
                Assert.Equal(core.ReferenceDateTimeOffset.ToString("yyyyMMdd"), tra.TransactionDate);

                // A REF may point at the same fiscal number as its own FN. No binary is passed.
                var reference = core.RegisterReference(Line("REF FN=" + tra.FiscalNumber + " TFN=" + tra.FiscalNumber), null);
                Assert.Equal(RegisterResponseKind.Success, reference.Kind);
                // BIN=5 matches the five bytes of "IMAGE". A mismatch between BIN and the buffer
                // is not tested here.
                var attachment = core.RegisterAttachment(Line("ATT AT=2 FN=" + tra.FiscalNumber + " BIN=5"), Encoding.ASCII.GetBytes("IMAGE"));
                Assert.Equal(RegisterResponseKind.Success, attachment.Kind);
                var log = core.LogEvent(null, "SHIFT_END", Line("LOG LC=SHIFT_END TX=\"closed by anna\""), null);
                Assert.Equal(RegisterResponseKind.Success, log.Kind);
                Assert.Null(log.FiscalNumber);
                var fixfn = core.FixFnForTransaction(Line("FIXFN D=" + DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd")));
                Assert.Equal(RegisterResponseKind.Success, fixfn.Kind);
                Assert.Equal(DateTime.Today.AddDays(-1).ToString("yyyyMMdd"), fixfn.TransactionDate);
                // Each accepted entry takes the next sequence number: TRA 1, REF 2, ATT 3, LOG 4,
                // FIXFN 5.
                Assert.Equal(new uint?[] { 2, 3, 4, 5 }, new[] { reference, attachment, log, fixfn }.Select(r => r.SequenceNumber));

                // FETCH: decrypted parameters and binary
                var fetched = core.GetDecryptedDetailData(1);
                // Besides the client's own parameters, the fetched entry carries the FN and D that
                // the register assigned.
                Assert.Equal(RegisterResponseKind.Success, fetched.Kind);
                Assert.Equal(binary, fetched.Buffer);
                Assert.Equal("K1", Value(fetched, "CI"));
                Assert.Equal("100", Value(fetched, "TN"));
                Assert.Equal("12.50", Value(fetched, "T"));
                Assert.Equal(tra.FiscalNumber, Value(fetched, "FN"));
                Assert.Equal(tra.TransactionDate, Value(fetched, "D"));
                // SQ 3 is the ATT entry, so its buffer is the attachment, and SQ 4 is the LOG with
                // its TX text.
                Assert.Equal(Encoding.ASCII.GetBytes("IMAGE"), core.GetDecryptedDetailData(3).Buffer);
                Assert.Equal("closed by anna", Value(core.GetDecryptedDetailData(4), "TX"));
                // SQ 99 lies past the last entry, so the answer is RowNotFound rather than an
                // exception.
                Assert.Equal(RegisterResponseKind.RowNotFound, core.GetDecryptedDetailData(99).Kind);

                // total and binary are encrypted in the files
                var file = File.ReadAllBytes(core.RegisterFileName1);
                // Both register files are written as byte-identical mirrors.
                Assert.Equal(file, File.ReadAllBytes(core.RegisterFileName2));
                // Neither the binary's text nor the total's parameter text appears in plain ASCII
                // in the file.
                Assert.DoesNotContain("RECEIPT-IMAGE", Encoding.ASCII.GetString(file));
                Assert.DoesNotContain("T=12.50", Encoding.ASCII.GetString(file));

                // LIST filters
                Assert.Equal(new[] { 5, 4, 3, 2, 1, 0 }, core.GetLastTransactions(10).Select(r => r.SequenceNumber));
                // GetLastTransactions returns the newest entries first and stops after the
                // requested count.
                Assert.Equal(new[] { 5, 4 }, core.GetLastTransactions(2).Select(r => r.SequenceNumber));
                // Filtering by CI "K1" leaves only the TRA at SQ 1. The entries with no CI are
                // excluded.
                Assert.Equal(new[] { 1 }, core.GetLastTransactions(10, "K1").Select(r => r.SequenceNumber));
                // Non-LOG entries are filtered out. The projection maps any LOG with a different
                // code to -1, so the assertion also checks the log code.
                Assert.Equal(new[] { 4 }, core.GetLastTransactions(10, commandType: "LOG").Select(r => r.LogCode == "SHIFT_END" ? r.SequenceNumber : -1));
                // Only the FIXFN entry carries yesterday's date. All the others are dated today.
                Assert.Equal(new[] { 5 }, core.GetLastTransactions(10, onDate: DateTime.Today.AddDays(-1)).Select(r => r.SequenceNumber));
                // beforeDate is exclusive: with today as the bound, only yesterday's FIXFN entry
                // remains.
                Assert.Equal(new[] { 5 }, core.GetLastTransactions(10, beforeDate: DateTime.Today).Select(r => r.SequenceNumber));
                // The bounds 2 and 3 are both inclusive, and the result is still newest first.
                Assert.Equal(new[] { 3, 2 }, core.GetLastTransactions(10, startSq: 2, finalsq: 3).Select(r => r.SequenceNumber));
                var listed = core.GetLastTransactions(10, "K1").Single();
                // With a single totalled TRA, its Total and the running GrandTotal are both 12.50.
                Assert.Equal(12.50m, listed.Total);
                Assert.Equal(12.50m, listed.GrandTotal);
                Assert.Contains("CI=K1", listed.GenerateCommandLineString(true, true, null, false, null, false));
                // as a sub-register replays it to its master: the Parser reads it back, date and time joined in D
                var replayed = Parser.ParseClientCommand(listed.GenerateCommandLineString(true, false, null, true, null, false) + "\r\n", out reason);
                // A replayed line has date and time joined in D, for example 2024-05-06T07:08:09,
                // with no fractional seconds or offset.
                Assert.Matches(@"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}$", replayed.Parameters.Single(p => p.Key == "D").Value);

                var state = core.MainState;
                // TotalEntries counts SQ 0 through 5, which makes 6.
                Assert.Equal(6u, state.TotalEntries);
                Assert.Equal(12.50m, state.GrandTotal);
                Assert.Equal(2, state.GrandTotalTransactions);
            }
        }

        [Fact]
        public void Duplicate_transaction_answers_the_first_registration()
        {
            using (var core = ActivatedCore())
            {
                var first = core.RegisterTransaction(Line("TRA CI=K7 TN=5 T=3.00"), null);
                var again = core.RegisterTransaction(Line("TRA CI=K7 TN=5 T=3.00"), null);
                // A repeat of the same transaction is not stored again. It answers with the first
                // entry's SQ and FN and the kind SuccessDuplicate.
                Assert.Equal(RegisterResponseKind.SuccessDuplicate, again.Kind);
                Assert.Equal(first.SequenceNumber, again.SequenceNumber);
                Assert.Equal(first.FiscalNumber, again.FiscalNumber);

                // the fiscal number of the first one for another transaction
                var other = core.RegisterTransaction(Line("TRA CI=K8 TN=1 T=1.00 FN=" + first.FiscalNumber), null);
                // A different transaction that carries an FN already in use is refused as a double
                // cancellation.
                Assert.Equal(RegisterResponseKind.ErrorDoubleCancellation, other.Kind);

                var attachment = core.RegisterAttachment(Line("ATT AT=1 FN=" + first.FiscalNumber + " BIN=1"), new byte[] { 1 });
                // Attachments are also recognised as duplicates and answer with the first
                // attachment's SQ.
                var attachmentAgain = core.RegisterAttachment(Line("ATT AT=1 FN=" + first.FiscalNumber + " BIN=1"), new byte[] { 1 });
                Assert.Equal(RegisterResponseKind.SuccessDuplicate, attachmentAgain.Kind);
                Assert.Equal(attachment.SequenceNumber, attachmentAgain.SequenceNumber);
                // The grand total stays 3.00: neither the duplicate nor the refused TRA adds to
                // it.
                Assert.Equal(3m, core.MainState.GrandTotal);
            }
        }

        [Fact]
        public void Restart_keeps_records_totals_and_duplicates()
        {
            RegisterResponse first;
            // Disposing the first core before StartCore reopens the same folder, so both cores
            // never hold the files at the same time.
            using (var core = ActivatedCore())
            {
                first = core.RegisterTransaction(Line("TRA CI=K1 TN=1 T=10.00 BIN=3"), new byte[] { 7, 8, 9 });
                core.RegisterTransaction(Line("TRA CI=K2 TN=1 T=5.25"), null);
            }
            // No Activate call is needed: the register number and Ready state are read back from
            // the files.
            using (var core = StartCore())
            {
                Assert.Equal(RegisterState.Ready, core.ActiveState);
                Assert.Equal(RegisterNumber, core.RegisterNumber);
                Assert.Empty(Directory.GetFiles(_folder, "*.bak")); // both mirrors read back healthy
                // 10.00 + 5.25 = 15.25. Totals and the transaction count survive the restart.
                Assert.Equal(15.25m, core.MainState.GrandTotal);
                Assert.Equal(2, core.MainState.GrandTotalTransactions);

                var fetched = core.GetDecryptedDetailData(1);
                // The encrypted binary of SQ 1 still decrypts after the restart.
                Assert.Equal(new byte[] { 7, 8, 9 }, fetched.Buffer);
                Assert.Equal("10.00", Value(fetched, "T"));

                // Duplicate detection uses stored entries, so a repeat made after the restart
                // still returns the original FN.
                var again = core.RegisterTransaction(Line("TRA CI=K1 TN=1 T=10.00"), null);
                Assert.Equal(RegisterResponseKind.SuccessDuplicate, again.Kind);
                Assert.Equal(first.FiscalNumber, again.FiscalNumber);

                var next = core.RegisterTransaction(Line("TRA CI=K1 TN=2 T=1.00"), null);
                // SQ 0 is the key entry and SQ 1 and 2 are from the first run, so the next one is
                // 3.
                Assert.Equal(3u, next.SequenceNumber);
                Assert.NotEqual(first.FiscalNumber, next.FiscalNumber);
                // 15.25 + 1.00 = 16.25, the running grand total stored on the newest entry.
                Assert.Equal(16.25m, core.GetLastTransactions(1).Single().GrandTotal);
            }
        }

        [Fact]
        public void Not_activated_register_refuses_and_activation_errors()
        {
            using (var core = StartCore())
            {
                // Before activation LogEvent returns null, while RegisterTransaction throws and
                // listing yields no rows.
                Assert.Null(core.LogEvent(null, "REG_NOTREADY", null, null));
                Assert.Throws<InvalidOperationException>(() => core.RegisterTransaction(Line("TRA CI=K1 TN=1"), null));
                Assert.Empty(core.GetLastTransactions(5));

                Assert.Equal(RegisterResponseKind.None, core.Activate("1234-12").Kind); // the cloud refuses the number
                Assert.Null(core.RegisterNumber);
                // A refused activation leaves no register file behind.
                Assert.False(File.Exists(core.RegisterFileName1));

                var activated = core.Activate(RegisterNumber + "-654321");
                Assert.True(activated.Kind == RegisterResponseKind.Success, activated.Message);
                // A second activation with the same number is answered with None, like the refused
                // one.
                Assert.Equal(RegisterResponseKind.None, core.Activate(RegisterNumber + "-654321").Kind);
            }
        }

        [Fact]
        public void Missing_out_of_range_and_foreign_arguments()
        {
            using (var core = ActivatedCore())
            {
                // A TRA without T is accepted. Its FN is reused by the argument checks below.
                var fn = core.RegisterTransaction(Line("TRA CI=K1 TN=1"), null).FiscalNumber;

                var missing = core.RegisterTransaction(Line("TRA CI=K1 T=1.00"), null);
                Assert.Equal(RegisterResponseKind.ErrorArgumentMissing, missing.Kind);
                // The message names the missing key.
                Assert.Equal("TN", missing.Message);
                // A REF without TFN, an ATT without AT, and a LOG with neither an LC parameter nor
                // a code argument are each reported as a missing argument.
                Assert.Equal(RegisterResponseKind.ErrorArgumentMissing, core.RegisterReference(Line("REF FN=" + fn), null).Kind);
                Assert.Equal(RegisterResponseKind.ErrorArgumentMissing, core.RegisterAttachment(Line("ATT FN=" + fn + " BIN=1"), new byte[1]).Kind);
                Assert.Equal(RegisterResponseKind.ErrorArgumentMissing, core.LogEvent(null, null, Line("LOG TX=x"), null).Kind);

                // "X1" fails the cloud's pattern, so this is a range error named by its key.
                var badCi = core.RegisterTransaction(Line("TRA CI=X1 TN=2"), null);
                Assert.Equal(RegisterResponseKind.ErrorArgumentRange, badCi.Kind);
                Assert.Equal("CI", badCi.Message);
                core.MaxAttachmentSize = 4;
                // With the limit lowered to 4, a 5-byte attachment is out of range.
                Assert.Equal(RegisterResponseKind.ErrorArgumentRange, core.RegisterAttachment(Line("ATT AT=1 FN=" + fn + " BIN=5"), new byte[5]).Kind);

                // Five days back lies outside the days FIXFN accepts. One day back is accepted in
                // the first test.
                Assert.Equal(RegisterResponseKind.ErrorOutOfBackupDays, core.FixFnForTransaction(Line("FIXFN D=" + DateTime.Today.AddDays(-5).ToString("yyyy-MM-dd"))).Kind);

                // a fiscal number of another register
                var foreign = new FiscalNumber("98765432109", DateTime.Today.Year, DateTime.Today.Month, DateTime.Today.Day, 42).ToString();
                // The same foreign fiscal number is reported as foreign for an ATT but as invalid
                // for a TRA.
                Assert.Equal(RegisterResponseKind.ErrorFiscalNumberIsForeign,
                    core.RegisterAttachment(Line("ATT AT=1 FN=" + foreign + " BIN=1"), new byte[1]).Kind);
                Assert.Equal(RegisterResponseKind.ErrorFiscalNumberInvalid,
                    core.RegisterTransaction(Line("TRA CI=K1 TN=1 FN=" + foreign), null).Kind);

                // nothing of this was stored
                Assert.Equal(2u, core.MainState.TotalEntries);
            }
        }

        [Fact]
        public void Full_register_refuses_entries_and_keeps_what_it_has()
        {
            // headers take 420053 bytes; records are never committed with the cloud switched off
            using (var core = ActivatedCore(421500))
            {
                RegisterResponse response = null;
                int stored = 0;
                for (int i = 0; i < 100; i++)
                {
                    // Each TN differs, so no entry is a duplicate, and the register fills until it
                    // refuses.
                    response = core.RegisterTransaction(Line("TRA CI=K1 TN=" + i + " T=1.00"), null);
                    if (response.Kind != RegisterResponseKind.Success)
                    {
                        break;
                    }
                    stored++;
                }
                Assert.Equal(RegisterResponseKind.ErrorRegisterFull, response.Kind);
                // More than two entries must fit before the limit is hit.
                Assert.True(stored > 2);
                // Once full, the core reports that an entry of 1000 bytes cannot be added.
                Assert.False(core.CanEntry(1000));
                // The refused transaction does not count: the grand total count equals the
                // accepted ones.
                Assert.Equal(stored, core.MainState.GrandTotalTransactions);
            }
            // Reopening with the same limit shows that the full files still load and read back.
            using (var core = StartCore(421500))
            {
                Assert.Equal(RegisterState.Ready, core.ActiveState);
                Assert.Equal(RegisterResponseKind.Success, core.GetDecryptedDetailData(1).Kind);
            }
        }

        [Fact]
        public void Fiscal_number_history_keeps_the_newest_days_across_a_decade_change()
        {
            // day codes hold the year's last digit: 9 (Dec 31) and 0 (Jan 1, 2) of the latest decade change
            int year = DateTime.UtcNow.AddDays(1).Year / 10 * 10;
            var generator = new FiscalNumberGenerator(1, null);
            Assert.NotNull(generator.Generate(RegisterNumber, year - 1, 12, 31));
            Assert.NotNull(generator.Generate(RegisterNumber, year, 1, 1));
            Assert.NotNull(generator.Generate(RegisterNumber, year, 1, 2));
            // After three days only two keys remain in the history, and the test expects them to
            // be those of the two newest days.
            Assert.Equal(new uint[] { 101, 102 }, generator.HistoryCopy().Keys.OrderBy(k => k));
            // Generating again for the dropped oldest day throws instead of issuing a number.
            Assert.Throws<InvalidOperationException>(() => generator.Generate(RegisterNumber, year - 1, 12, 31));
        }
    }
}
