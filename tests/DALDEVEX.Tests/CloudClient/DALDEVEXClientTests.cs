/*
 * Runs the cloud client against a scripted partner server on a loopback socket. Partner turns a
 * parsed server broadcast into the connection target, so the client dials whatever port the
 * listener got. Serve accepts one connection on a background thread, sends the greeting, then runs
 * a per-test script that reads client lines and writes raw answers. Each test joins the server
 * thread before it asserts what the server captured, because those values are written on that
 * thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MELTARO.DALDEVEX.CloudClient;
using MELTARO.DALDEVEX.Common;
using MELTARO.DALDEVEX.Common.Protocol;
using Xunit;

namespace DALDEVEX.Tests.CloudClient
{
    public class DALDEVEXClientTests
    {
        /// <summary>
        /// One register number feeds both the partner broadcast and the greeting the server sends.
        /// </summary>
        private const string Rn = "12345678901";

        /// <summary>
        /// The control is started before it is handed over, so its time counts from here, not from
        /// when Connect or ReceiveAnswer begins waiting.
        /// </summary>
        private static TimeoutControl Started(TimeSpan timeout)
        {
            var control = new TimeoutControl("test", new object(), timeout);
            control.Start();
            return control;
        }

        private static PartnerDaldevexServerInfo Partner(int port)
        {
            // PORT carries the listener's port into the parsed parameters, so the client connects
            // to the scripted server and not to a fixed port.
            string line = "EFRSERVER RN=" + Rn + " CIP=\"^.*$\" D=2026-12-11T01:40:00.000+00:00 MODE=Master OPMODE=Ready GUID=" +
                "6f9619ff-8b86-d011-b42d-00cf4fc964ff PORT=" + port + " SV=R1.0 V=D\r\n";
            // Parsing starts at offset 0, and the index is passed by reference.
            int index = 0;
            string error;
            Command broadcast = Parser.ParseResponseBroadcast(line, ref index, out error);
            return new PartnerDaldevexServerInfo(IPAddress.Loopback, broadcast.Parameters);
        }

        /// <summary>
        /// Runs a partner server on a free loopback port: it greets, then hands the connection to <paramref name="talk"/>.
        /// </summary>
        private static Thread Serve(TcpListener listener, Action<StreamReader, Stream> talk)
        {
            var server = new Thread(() =>
            {
                // AcceptTcpClient blocks until the client connects, so each Serve handles exactly
                // one connection; disposing it when the script returns closes the socket.
                using (TcpClient connection = listener.AcceptTcpClient())
                {
                    Stream stream = connection.GetStream();
                    // CompleteLine has no terminator, so CRLF is appended to make the greeting one
                    // full line.
                    Write(stream, Command.GenerateGreeting(Rn).CompleteLine + "\r\n");
                    talk(new StreamReader(stream, Encoding.ASCII), stream);
                }
            }) { IsBackground = true };
            server.Start();
            return server;
        }

        private static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        [Fact]
        public void ReceiveAnswer_reads_up_to_OK_and_its_BIN_payload_after_SendLine_with_data()
        {
            // Port 0 lets the OS pick a free port; after Start, LocalEndpoint reports the port it
            // chose.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string firstLine = null, secondLine = null, payload = null;
            Thread server = Serve(listener, (reader, stream) =>
            {
                firstLine = reader.ReadLine();
                Write(stream, "NO EC=REG_NOTREADY\r\n");
                secondLine = reader.ReadLine();
                // The script reads exactly three characters, matching BIN=3 on the line before.
                var data = new char[3];
                reader.ReadBlock(data, 0, 3);
                payload = new string(data);
                // A colon line comes before OK, and the five payload bytes follow OK BIN=5 with no
                // line ending.
                Write(stream, ": first hint\r\nOK BIN=5 SUBID=1\r\nhello");
            });

            using (var client = new DALDEVEXClient(Partner(((IPEndPoint)listener.LocalEndpoint).Port)))
            {
                Assert.True(client.Connect(false, Started(TimeSpan.FromSeconds(5))));
                client.SendLine("STATE");
                ClientReceiveAnswer no = client.ReceiveAnswer(Started(TimeSpan.FromSeconds(5)));
                client.SendLine("LOG BIN=3", Encoding.ASCII.GetBytes("abc"));
                ClientReceiveAnswer ok = client.ReceiveAnswer(Started(TimeSpan.FromSeconds(5)));

                Assert.Equal("NO", no.MainAnswer);
                // Answer keeps every raw line with its CRLF, and a NO answer carries no binary
                // part.
                Assert.Equal(new[] { "NO EC=REG_NOTREADY\r\n" }, no.Answer);
                Assert.Null(no.BinaryAnswer);
                Assert.Equal("OK", ok.MainAnswer);
                // The hint line is kept in Answer, in order, ahead of the OK line that ends the
                // answer.
                Assert.Equal(new[] { ": first hint\r\n", "OK BIN=5 SUBID=1\r\n" }, ok.Answer);
                Assert.Equal("SUBID", Parser.ParseResponse(ok.Answer.Last(), out _).Parameters.Last().Key);
                Assert.Equal("hello", Encoding.ASCII.GetString(ok.BinaryAnswer));
            }
            // The join is time-limited so a stuck server cannot hang the test; captured lines are
            // checked only after it.
            server.Join(TimeSpan.FromSeconds(5));
            listener.Stop();
            Assert.Equal("STATE", firstLine);
            Assert.Equal("LOG BIN=3", secondLine);
            Assert.Equal("abc", payload);
        }

        [Fact]
        public void ReceiveAnswer_times_out_on_a_short_payload_and_Connect_fails_without_listener()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var done = new ManualResetEventSlim();
            Thread server = Serve(listener, (reader, stream) =>
            {
                reader.ReadLine();
                // BIN=10 is announced but only three bytes follow, so the payload can never be
                // completed.
                Write(stream, "OK BIN=10\r\nabc");
                // The connection is held open until done is set, so the client has to give up by
                // timeout instead of seeing the socket close.
                done.Wait(TimeSpan.FromSeconds(10));
            });

            using (var client = new DALDEVEXClient(Partner(((IPEndPoint)listener.LocalEndpoint).Port)))
            {
                Assert.True(client.Connect(false, Started(TimeSpan.FromSeconds(5))));
                client.SendLine("GET CONFIG");
                var watch = Stopwatch.StartNew();
                ClientReceiveAnswer answer = client.ReceiveAnswer(Started(TimeSpan.FromMilliseconds(500)));
                // A 500 ms timeout is expected to end the wait; the wide range leaves room for
                // scheduler delay.
                Assert.InRange(watch.ElapsedMilliseconds, 400, 4000);
                Assert.Null(answer.MainAnswer);
                Assert.Null(answer.BinaryAnswer);
            }
            done.Set();
            server.Join(TimeSpan.FromSeconds(5));
            // The port is read before Stop; after Stop nothing listens there, and Connect is
            // expected to return false within its 2-second control.
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            using (var client = new DALDEVEXClient(Partner(port)))
            {
                Assert.False(client.Connect(false, Started(TimeSpan.FromSeconds(2))));
            }
        }
    }
}
