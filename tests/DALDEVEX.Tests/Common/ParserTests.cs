/*
 * Exercises Parser on client commands, responses and server broadcasts, and checks that
 * Command.CompleteLine parses back to the same text. Rn and Fn are internal so other test classes
 * build their fiscal numbers the same way. Malformed lines are expected to give null instead of
 * throwing.
 */
using System;
using System.Linq;
using MELTARO.DALDEVEX.Common;
using MELTARO.DALDEVEX.Common.Protocol;
using Xunit;

namespace DALDEVEX.Tests.Common
{
    public class ParserTests
    {
        internal const string Rn = "ABC12345678";

        /// <summary>
        /// Only the serial varies; year offset 4, month 1 and day 5 are fixed.
        /// </summary>
        internal static string Fn(int serial)
        {
            return new FiscalNumber(Rn, 4, 1, 5, serial).ToString();
        }

        [Fact]
        public void ParsesTransactionWithAmountDateAndPublicFlag()
        {
            // The leading "12" is the token; *CI is a public parameter and X carries a quoted
            // value with a space.
            var cmd = Parser.ParseClientCommand("12 TRA T=12.50 D=2024-01-05T10:00:00.5+01:00 *CI=K1 TN=4711 X=\"a b\"\r\n", out var error);

            Assert.Null(error);
            Assert.Equal("12", cmd.Token);
            Assert.Equal("TRA", cmd.Code);
            var p = cmd.Parameters.ToDictionary(x => x.Key);
            // Invariant culture keeps '.' as the decimal separator whatever the machine's culture
            // is.
            Assert.Equal(12.5m, decimal.Parse(p["T"].Value, System.Globalization.CultureInfo.InvariantCulture));
            // One fractional digit is written back as three: .5 becomes .500.
            Assert.Equal("2024-01-05T10:00:00.500+01:00", p["D"].Value);
            // The star marks CI as public, and the key itself is stored without the star.
            Assert.True(p["CI"].IsPublic);
            Assert.False(p["TN"].IsPublic);
            Assert.Equal("a b", p["X"].Value);
        }

        [Fact]
        public void ParsesAttachAndReferParametersStartingLikeFiscalNumber()
        {
            var att = Parser.ParseClientCommand("ATT FNX=1 FN=" + Fn(3) + " AT=1 BIN=3\r\n", out _);
            var refer = Parser.ParseClientCommand("REF TFNX=1 FN=" + Fn(3) + "\r\n", out _);

            // Keys that start with FN, such as FNX and TFNX, stay separate from FN, and the order
            // of the line is kept.
            Assert.Equal(new[] { "FNX", "FN", "AT", "BIN" }, att.Parameters.Select(x => x.Key));
            Assert.Equal(new[] { "TFNX", "FN" }, refer.Parameters.Select(x => x.Key));
        }

        [Fact]
        public void ParsesGetKeyAsGetKey()
        {
            var cmd = Parser.ParseClientCommand("GETKEY SQ=1\r\n", out _);

            Assert.Equal(ClientConstants.CMD_GETKEY, cmd.Code);
            // SQ is the only parameter on the command.
            Assert.Equal("1", cmd.Parameters.Single().Value);
        }

        [Fact]
        public void ParsesResponse()
        {
            var fn = Fn(17);
            // In the wire text ALERT is "x \"y\"", which unescapes to x "y"; the comma list in
            // WARNINGS stays one value.
            var cmd = Parser.ParseResponse("7 OK SQ=5 FN=" + fn + " WARNINGS=W1,W2 ALERT=\"x \\\"y\\\"\"\r\n", out _);

            Assert.Equal("7", cmd.Token);
            Assert.Equal("OK", cmd.Code);
            Assert.Equal(new[] { "SQ=5", "FN=" + fn, "WARNINGS=W1,W2", "ALERT=x \"y\"" }, cmd.Parameters.Select(x => x.Key + "=" + x.Value));
        }

        [Fact]
        public void ParsesBroadcast()
        {
            // A fresh GUID on each run ensures the value is copied from the line, not from a
            // constant.
            var guid = Guid.NewGuid().ToString();
            var line = "EFRSERVER RN=" + Rn + " CIP=\"K*\" D=2024-01-05T10:00:00+01:00 MODE=Master OPMODE=Ready WARNINGS=W1 GUID=" + guid + " PORT=5618 SV=R1.0 V=D\r\n";
            int index = 0;

            var cmd = Parser.ParseResponseBroadcast(line, ref index, out var error);

            Assert.Null(error);
            Assert.Equal("EFRSERVER", cmd.Code);
            var p = cmd.Parameters.ToDictionary(x => x.Key, x => x.Value);
            // Ten parameters: RN, CIP, D, MODE, OPMODE, WARNINGS, GUID, PORT, SV and V.
            Assert.Equal(10, p.Count);
            Assert.Equal(Rn, p["RN"]);
            Assert.Equal("K*", p["CIP"]);
            Assert.Equal(guid, p["GUID"]);
            Assert.Equal("5618", p["PORT"]);
            Assert.Equal(DALDEVEXMode.Master, (DALDEVEXMode)Enum.Parse(typeof(DALDEVEXMode), p["MODE"]));
        }

        [Fact]
        public void CompleteLineIsReadBackIdentically()
        {
            var ok = new Command { Token = "3", Code = "OK" };
            // The values cover escaping cases: embedded quotes and a backslash, an already quoted
            // value, an empty value and a colon key with free text.
            ok.SetParameter(new[]
                            {
                                new CommandParameter("SQ", "5"), new CommandParameter("FN", Fn(18)),
                                new CommandParameter("D", "2024-01-05T10:00:00+01:00"), new CommandParameter("WARNINGS", "W1,W2"),
                                new CommandParameter("QUERY", "a \"b\" \\c"), new CommandParameter("ALERT", "\"pre quoted\""),
                                new CommandParameter("EC", "REG_X"), new CommandParameter("TRANSFER", ""),
                                new CommandParameter(":", "restart needed")
                            });
            ok.Parameters.Add(new CommandParameter("CIP", "K*"));
            // A value with a CRLF inside has to be encoded so the command still fits on one line.
            ok.Parameters.Add(new CommandParameter("TX", "line 1\r\nline 2"));
            var stats = new Command { Code = "STATS", Subcode = "STATS", Text = "completed" };
            var empty = new Command { Code = ":", Text = "" };
            var greeting = Command.GenerateGreeting(Rn);

            foreach (var sent in new[] { ok, stats, empty, greeting, new Command { Code = "CONFIG", Text = "[Server.Port] : 5618" } })
            {
                // Each command, with a CRLF added, is parsed as a response and written out again;
                // equal text means encoding and parsing undo each other.
                var back = Parser.ParseResponse(sent.CompleteLine + "\r\n", out _);
                Assert.NotNull(back);
                Assert.Equal(sent.CompleteLine, back.CompleteLine);
            }
            // Token, code, then the parameters in the order SetParameter received them.
            Assert.StartsWith("3 OK SQ=5 FN=", ok.CompleteLine);
            Assert.Contains("Register No " + Rn, greeting.Text);
        }

        [Theory]
        [InlineData("TRA T=1,50\r\n")]
        [InlineData("LIST BEFORE=2014-02-31\r\n")]
        [InlineData("LIST ON=0000-01-01\r\n")]
        [InlineData("LIST SINCE=2014-01-01T10:00:00+15:00\r\n")]
        [InlineData("TRA D=2024-01-01T10:00:00.12345678901\r\n")]
        [InlineData("FOO\r\n")]
        [InlineData("GETKEY\r\n")]
        public void RejectsBadLinesWithoutThrowing(string line)
        {
            Assert.Null(Parser.ParseClientCommand(line, out _));
        }
    }
}
