/*
 * Writes a FileRecord as four 4-byte uints (sequence number and the three data lengths) followed
 * by the three data blocks in order. It also computes the byte span the record takes when placed
 * at its Position.
 */
using System;
using System.IO;

namespace MELTARO.DALDEVEX.FileLayer.BaseContainer
{
    public static class FileRecordExtensions
    {

        public static void WriteToStream(this FileRecord record, Stream stream)
        {
            var data1 = record.GetFileData1();
            var data2 = record.GetFileData2();
            var data3 = record.GetFileData3();

            var sequenceNumber = BitConverter.GetBytes(record.SequenceNumber);
            // Lengths are cast to uint so each takes 4 bytes, matching the 16-byte header size
            // used in FileLength.
            var length1 = BitConverter.GetBytes((uint) data1.Length);
            var length2 = BitConverter.GetBytes((uint) data2.Length);
            var length3 = BitConverter.GetBytes((uint) data3.Length);

            stream.Write(sequenceNumber, 0, sequenceNumber.Length);
            stream.Write(length1, 0, length1.Length);
            stream.Write(length2, 0, length2.Length);
            stream.Write(length3, 0, length3.Length);

            stream.Write(data1, 0, data1.Length);
            stream.Write(data2, 0, data2.Length);
            stream.Write(data3, 0, data3.Length);
        }

        public static uint FileLength(this FileRecord record)
        {
            // The 16 covers the four uint fields written ahead of the data.
            return 16 + record.FileDataLength;
        }

        public static uint LastPosition(this FileRecord record)
        {
            // This gives an inclusive end offset: at Position 100 with FileDataLength 20, the
            // length is 36 and the last byte is at 135.
            return record.Position + record.FileLength() - 1;
        }

    }

}
