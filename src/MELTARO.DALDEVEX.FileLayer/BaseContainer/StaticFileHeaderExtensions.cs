/*
 * Stores a static header's payload as a 4-byte host-order length prefix followed by the bytes,
 * with maxLength limiting prefix plus payload, and reads it back. The layout matches the dynamic
 * header's, but here the arguments are not null-checked, and the prefix and data go out in two
 * separate writes.
 */
using System;
using System.IO;

namespace MELTARO.DALDEVEX.FileLayer.BaseContainer
{
    public static class StaticFileHeaderExtensions
    {
        public static void WriteToStream(this IStaticFileHeader header, Stream stream, uint maxLength)
        {
            var data = header.Data;
            var length = BitConverter.GetBytes(data.Length);
            // The limit leaves room for the 4-byte prefix: with maxLength 64, at most 60 payload
            // bytes pass, and the check runs before anything is written.
            if (data.Length > maxLength - length.Length) {
                throw new InvalidOperationException("buffer exceeds maxLength");
            }
            stream.Write(length, 0, length.Length);
            stream.Write(data, 0, data.Length);
        }

        public static void ReadFromStream(this IStaticFileHeader header, Stream stream, uint maxLength)
        {
            var dataLength = new byte[4];
            var dataRead = stream.Read(dataLength, 0, dataLength.Length);
            if (dataRead != dataLength.Length) {
                throw new InvalidOperationException("reading StaticHeader failed due to lack of bytes");
            }
            var length = BitConverter.ToInt32(dataLength, 0);
            // This mirrors the writer's limit, so anything it wrote reads back; negative prefixes
            // are rejected as invalid.
            if (length < 0 || length > maxLength - 4) {
                throw new InvalidOperationException("data Length hexceeded max length of StaticHeader");
            }
            dataLength = new byte[length];
            dataRead = stream.Read(dataLength, 0, dataLength.Length);
            if (dataRead != dataLength.Length) {
                throw new InvalidOperationException("reading StaticHeader failed due to lack of bytes");
            }
            // Data is replaced only after the full payload was read in a single Read call.
            header.Data = dataLength;
        }

    }

}
