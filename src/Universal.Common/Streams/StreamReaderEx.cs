/*
 * Decodes UTF-8 text from a stream one byte at a time, taking no bytes beyond the last character
 * returned. Peek and Read share a queue of decoded characters, and when it is empty Fill feeds
 * bytes to one stateful decoder until it yields at least one character. Peek keeps the character
 * in the queue, so a following Read returns the same one without touching the stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Universal.Common.Streams
{
    /// <summary>
    /// A UTF-8 text reader that takes from the stream only the bytes of the characters read (no read-ahead buffer),
    /// so the stream position stays exact. The stream is not closed on dispose.
    /// </summary>
    public class StreamReaderEx : TextReader
    {
        private readonly Stream _stream;
        private readonly Decoder _decoder = new UTF8Encoding(false).GetDecoder();
        private readonly Queue<char> _pending = new Queue<char>();
        private readonly byte[] _byte = new byte[1];
        private readonly char[] _chars = new char[2];

        public StreamReaderEx(Stream stream)
            : this(stream, false)
        {
        }

        public StreamReaderEx(Stream stream, bool detectEncodingFromByteOrderMarks)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }
            _stream = stream;
            // The byte order mark check needs seeking: if the first three bytes are not EF BB BF
            // the position is restored, so text without a mark loses nothing; a non-seekable
            // stream is not checked.
            if (detectEncodingFromByteOrderMarks && stream.CanSeek)
            {
                long start = stream.Position;
                if (!(stream.ReadByte() == 0xEF && stream.ReadByte() == 0xBB && stream.ReadByte() == 0xBF))
                {
                    stream.Position = start;
                }
            }
        }

        public override int Peek()
        {
            if (_pending.Count == 0 && !Fill())
            {
                return -1;
            }
            return _pending.Peek();
        }

        public override int Read()
        {
            if (_pending.Count == 0 && !Fill())
            {
                return -1;
            }
            return _pending.Dequeue();
        }

        private bool Fill()
        {
            while (true)
            {
                int b = _stream.ReadByte();
                if (b < 0)
                {
                    // End of input returns false even if the decoder still holds part of a
                    // sequence; those bytes yield no character.
                    return false;
                }
                _byte[0] = (byte)b;
                // Passing flush as false keeps incomplete multi-byte sequences in the decoder: for
                // a three-byte character the first two calls return 0 and the third returns 1.
                int n = _decoder.GetChars(_byte, 0, 1, _chars, 0, false);
                for (int i = 0; i < n; i++)
                {
                    _pending.Enqueue(_chars[i]);
                }
                // The loop goes on until a character comes out, since a byte in the middle of a
                // sequence produces none.
                if (n > 0)
                {
                    return true;
                }
            }
        }
    }
}
