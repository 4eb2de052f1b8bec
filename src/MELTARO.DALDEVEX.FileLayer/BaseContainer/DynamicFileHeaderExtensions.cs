/*
 * Writes a dynamic header's payload as a 4-byte length prefix in BitConverter's host byte order,
 * followed by the payload bytes, and reads that same layout back. In both directions maxLength
 * limits the whole record, prefix included. ReadFromStream expects exactly what WriteToStream
 * produces.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace MELTARO.DALDEVEX.FileLayer.BaseContainer
{
    public static class DynamicFileHeaderExtensions
    {
        public static void WriteToStream(this IDynamicFileHeader header, Stream stream, uint maxLength)
        {
            if (header == null) {
                throw new ArgumentNullException("header");
            }
            if (stream == null) {
                throw new ArgumentNullException("stream");
            }

            var buffer = new List<byte>();
            var data = header.Data;
            // data.Length is an int, so the prefix is always 4 bytes; a 10-byte payload gives a
            // 14-byte buffer, which is rejected if maxLength is below 14.
            buffer.AddRange(BitConverter.GetBytes(data.Length));
            buffer.AddRange(data);

            var bufferBytes = buffer.ToArray();
            // The size check runs before anything is written, so an oversized header leaves the
            // stream untouched.
            if (bufferBytes.Length > maxLength) {
                throw new InvalidOperationException("buffer exceeds maxLength");
            }
            stream.Write(bufferBytes, 0, bufferBytes.Length);
        }

        public static void ReadFromStream(this IDynamicFileHeader header, Stream stream, uint maxLength)
        {
            if (header == null) {
                throw new ArgumentNullException("header");
            }
            if (stream == null) {
                throw new ArgumentNullException("stream");
            }

            var dataLength = new byte[4];
            var dataRead = stream.Read(dataLength, 0, dataLength.Length);
            if (dataRead != dataLength.Length) {
                throw new InvalidOperationException("reading DynamicHeader failed due to lack of bytes");
            }
            var length = BitConverter.ToInt32(dataLength, 0);
            // The 4 bytes taken off mirror the prefix the writer counts against maxLength: with
            // maxLength 14, up to 10 payload bytes are accepted, and a negative prefix counts as
            // corrupt.
            if (length < 0 || length > maxLength - 4) {
                throw new InvalidOperationException("reading DynamicHeader failed due to corrupt data (initBytesLength)");
            }
            dataLength = new byte[length];
            // Only one Read call is made, so a stream that returns fewer bytes than asked for is
            // treated as truncated and throws.
            dataRead = stream.Read(dataLength, 0, dataLength.Length);
            if (dataRead != dataLength.Length) {
                throw new InvalidOperationException("reading DynamicHeader failed due to lack of bytes");
            }
            // Data is replaced only after both reads succeed; on any failure the header keeps its
            // previous payload.
            header.Data = dataLength;
        }

    }
}
