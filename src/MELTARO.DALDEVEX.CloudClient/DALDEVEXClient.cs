using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MELTARO.DALDEVEX.Common;
using MELTARO.DALDEVEX.Common.Protocol;


namespace MELTARO.DALDEVEX.CloudClient
{
    /// <summary>
    /// Client of a partner DALDEVEX server, talking the server's own line protocol.
    /// </summary>
    public class DALDEVEXClient : IDisposable
    {
        public DALDEVEXClient(PartnerDaldevexServerInfo partner)
        {
            if (partner == null)
            {
                throw new ArgumentNullException("partner");
            }
            _partner = partner;
        }

        /// <summary>
        /// Connects to the partner. Returns false when the partner cannot be reached in time.
        /// </summary>
        /// <param name="waitForGreeting">if true, the greeting of the partner is awaited and consumed here,
        /// otherwise a greeting is skipped while receiving the first answer</param>
        /// <param name="timeout">the timeout for connecting</param>
        public bool Connect(bool waitForGreeting, TimeoutControl timeout)
        {
            try
            {
                // The socket uses the address family of the partner's address, so IPv6 partners
                // can be reached as well.
                _client = new TcpClient(_partner.IpAddress.AddressFamily);
                // TcpClient.Connect blocks and has no timeout of its own; running it on a
                // background thread lets Connect give up when the timeout expires without waiting
                // for it.
                var connector = new Thread(() =>
                {
                    try
                    {
                        // A failed connect is swallowed here; the Connected check below reports
                        // it.
                        _client.Connect(_partner.IpAddress, _partner.ServerPort);
                    }
                    catch (Exception)
                    {
                    }
                }) { IsBackground = true };
                connector.Start();
                // Checks the timeout every PollInterval (100 ms) while the connect is still
                // running.
                while (!connector.Join(PollInterval))
                {
                    if (timeout.TimedOut)
                    {
                        _client.Close();
                        return false;
                    }
                }
                if (!_client.Connected)
                {
                    _client.Close();
                    return false;
                }
                _stream = _client.GetStream();
                if (waitForGreeting)
                {
                    string greeting = ReadLine(timeout);
                    // Only a greeting line starting with the greeting code (compared
                    // case-insensitively) counts as success; a timeout or closed connection
                    // returns false.
                    return greeting != null && greeting.StartsWith(ServerConstants.ResponseGreetingCode, StringComparison.OrdinalIgnoreCase);
                }
                return true;
            }
            catch (Exception)
            {
                _client.Close();
                return false;
            }
        }

        /// <summary>
        /// Sends a command line (CRLF is appended).
        /// </summary>
        public void SendLine(string line)
        {
            SendLine(line, null);
        }

        /// <summary>
        /// Sends a command line (CRLF is appended) followed by its binary payload (announced by BIN=n in the line).
        /// </summary>
        public void SendLine(string line, byte[] data)
        {
            // Line and payload go out in one write, so the payload follows the CRLF directly. The
            // line is sent as UTF-8.
            var buffer = new List<byte>(Encoding.UTF8.GetBytes(line + ProtocolConstants.CRLF));
            if (data != null)
            {
                buffer.AddRange(data);
            }
            _stream.Write(buffer.ToArray(), 0, buffer.Count);
            _stream.Flush();
        }

        /// <summary>
        /// Receives the lines of an answer up to the final OK, NO or BAD line and the binary data announced
        /// there by BIN=n. MainAnswer stays null if the answer is not complete in time.
        /// </summary>
        public ClientReceiveAnswer ReceiveAnswer(TimeoutControl timeout)
        {
            var answer = new ClientReceiveAnswer { Answer = new Collection<string>() };
            while (true)
            {
                string line = ReadLine(timeout);
                if (line == null)
                {
                    return answer;
                }

                string error;
                // Lines that do not parse as a response are kept in Answer, but they never end the
                // answer.
                Command response = Parser.ParseResponse(line, out error);
                if (response == null)
                {
                    answer.Answer.Add(line);
                    continue;
                }
                // A greeting not consumed by Connect is dropped here, so it never shows up in the
                // answer.
                if (response.Code == ServerConstants.ResponseGreetingCode)
                {
                    continue;
                }
                answer.Answer.Add(line);

                if (response.Code == ProtocolConstants.OK || response.Code == ProtocolConstants.NO || response.Code == ProtocolConstants.BAD)
                {
                    CommandParameter binaryLength = response.Parameters.FirstOrDefault(p => p.Key == ParameterConstants.BinaryLength);
                    if (binaryLength != null)
                    {
                        // The payload is read only after the final line. A BIN value that is not
                        // an integer throws FormatException to the caller.
                        answer.BinaryAnswer = ReadBytes(int.Parse(binaryLength.Value, CultureInfo.InvariantCulture), timeout);
                        if (answer.BinaryAnswer == null)
                        {
                            // A payload cut short by a timeout or a closed connection leaves
                            // MainAnswer null, which marks the answer as incomplete.
                            return answer;
                        }
                    }
                    answer.MainAnswer = response.Code;
                    return answer;
                }
            }
        }

        /// <summary>
        /// Reads one line including its CRLF, or null on timeout or when the connection is closed.
        /// </summary>
        private string ReadLine(TimeoutControl timeout)
        {
            while (true)
            {
                // Bytes are decoded only up to a complete CRLF, so a UTF-8 character split across
                // reads is never cut. Bytes after the CRLF, such as a binary payload, stay
                // buffered for the next read.
                for (int i = 1; i < _received.Count; i++)
                {
                    if (_received[i - 1] == '\r' && _received[i] == '\n')
                    {
                        // i + 1 is the length including CRLF: for "OK\r\n" the '\n' is at index 3,
                        // so 4 bytes are taken.
                        string line = Encoding.UTF8.GetString(_received.ToArray(), 0, i + 1);
                        _received.RemoveRange(0, i + 1);
                        return line;
                    }
                }
                if (!Receive(timeout))
                {
                    return null;
                }
            }
        }

        private byte[] ReadBytes(int count, TimeoutControl timeout)
        {
            // A count of 0 returns an empty array without waiting for data.
            while (_received.Count < count)
            {
                if (!Receive(timeout))
                {
                    return null;
                }
            }
            byte[] data = _received.GetRange(0, count).ToArray();
            _received.RemoveRange(0, count);
            return data;
        }

        /// <summary>
        /// Waits for more bytes from the partner. Returns false on timeout or when the connection is closed.
        /// </summary>
        private bool Receive(TimeoutControl timeout)
        {
            // Poll takes microseconds: 100 ms × 1000 = 100,000 µs per wait.
            while (!_client.Client.Poll(PollInterval * 1000, SelectMode.SelectRead))
            {
                if (timeout.TimedOut)
                {
                    return false;
                }
            }
            var buffer = new byte[8192];
            // Poll also reports readable when the partner has closed; Read then returns 0, and
            // that is reported as false.
            int count = _stream.Read(buffer, 0, buffer.Length);
            _received.AddRange(buffer.Take(count));
            return count > 0;
        }

        public void Dispose()
        {
            if (_client != null)
            {
                // Closing the client also closes the stream obtained from it.
                _client.Close();
            }
        }

        /// <summary>
        /// In milliseconds; it is used for the connect wait and for each socket poll.
        /// </summary>
        private const int PollInterval = 100;

        private readonly PartnerDaldevexServerInfo _partner;
        /// <summary>
        /// Bytes received but not yet handed out; they carry over between ReadLine and ReadBytes
        /// calls.
        /// </summary>
        private readonly List<byte> _received = new List<byte>();
        private TcpClient _client;
        private NetworkStream _stream;
    }
}
