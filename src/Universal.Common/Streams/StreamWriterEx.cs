using System;
using System.IO;
using System.Text;

namespace Universal.Common.Streams
{
    /// <summary>
    /// A UTF-8 text writer (without byte order mark) whose closing of the stream can be switched off.
    /// </summary>
    public class StreamWriterEx : TextWriter
    {
        private readonly Stream _stream;
        private readonly StreamWriter _writer;

        public StreamWriterEx(Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }
            _stream = stream;
            // leaveOpen is true, so only CloseOutput decides whether the stream gets closed.
            _writer = new StreamWriter(stream, new UTF8Encoding(false), 1024, true);
            CloseOutput = true;
        }

        /// <summary>
        /// Whether disposing the writer closes the stream (default true).
        /// </summary>
        public bool CloseOutput { get; set; }

        public override Encoding Encoding
        {
            get { return _writer.Encoding; }
        }

        /// <summary>
        /// The other TextWriter Write overloads of the base class end up here, one char at a time.
        /// </summary>
        public override void Write(char value)
        {
            _writer.Write(value);
        }

        public override void Flush()
        {
            _writer.Flush();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The inner writer is disposed first so buffered text reaches the stream before it
                // is closed.
                _writer.Dispose();
                if (CloseOutput)
                {
                    _stream.Dispose();
                }
            }
            base.Dispose(disposing);
        }
    }
}
