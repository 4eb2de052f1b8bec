/*
 * Relays data both ways between two streams on two background threads, each reading up to 8192
 * bytes and writing and flushing them to the other side. A pump ends when its source returns no
 * data or a stream throws an I/O, disposal or invalid-operation exception. Dispose only sets a
 * flag that is checked before each read, so a pump blocked in Read waits until data arrives or the
 * stream fails.
 */
using System;
using System.IO;
using System.Threading;

namespace Universal.Common.Streams
{
    /// <summary>
    /// Copies everything read from each of two streams into the other one (both ways) until disposed
    /// or one side ends. The streams are not closed.
    /// </summary>
    public class StreamBridge : IDisposable
    {
        private readonly Stream _a;
        private readonly Stream _b;
        private volatile bool _stopped;

        public StreamBridge(Stream a, Stream b)
        {
            if (a == null)
            {
                throw new ArgumentNullException("a");
            }
            if (b == null)
            {
                throw new ArgumentNullException("b");
            }
            _a = a;
            _b = b;
        }

        public void Start()
        {
            StartPump(_a, _b);
            StartPump(_b, _a);
        }

        private void StartPump(Stream from, Stream to)
        {
            var t = new Thread(() => Pump(from, to));
            // Background threads do not keep the process alive, so a pump blocked in Read does not
            // hold up exit.
            t.IsBackground = true;
            t.Name = "StreamBridge";
            t.Start();
        }

        private void Pump(Stream from, Stream to)
        {
            var buffer = new byte[8192];
            try
            {
                while (!_stopped)
                {
                    int n = from.Read(buffer, 0, buffer.Length);
                    // A read of zero marks the end of this source; only this direction stops, and
                    // the other pump keeps running.
                    if (n <= 0)
                    {
                        break;
                    }
                    to.Write(buffer, 0, n);
                    // Flushing after every chunk passes data on at once instead of leaving it in
                    // the target's buffer.
                    to.Flush();
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }

        public void Dispose()
        {
            _stopped = true;
        }
    }
}
