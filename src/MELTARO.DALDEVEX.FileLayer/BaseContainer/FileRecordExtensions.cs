using System;
using System.IO;

namespace MELTARO.DALDEVEX.FileLayer.BaseContainer
{
    public static class FileRecordExtensions
    {

        public static void WriteToStream(this FileRecord record, Stream stream)
        {
            var data7 = record.GetFileData1();
            var data3 = record.GetFileData2();
            var data7P9 = record.GetFileData3();

            var v1 = BitConverter.GetBytes(record.SequenceNumber);
            var v2 = BitConverter.GetBytes((uint) data7.Length);
            var v3 = BitConverter.GetBytes((uint) data3.Length);
            var v9 = BitConverter.GetBytes((uint) data7P9.Length);

            stream.Write(v1, 0, v1.Length);
            stream.Write(v2, 0, v2.Length);
            stream.Write(v3, 0, v3.Length);
            stream.Write(v9, 0, v9.Length);

            stream.Write(data7, 0, data7.Length);
            stream.Write(data3, 0, data3.Length);
            stream.Write(data7P9, 0, data7P9.Length);
        }

        public static uint FileLength(this FileRecord record)
        {
            return 16 + record.FileDataLength;
        }

        public static uint LastPosition(this FileRecord record)
        {
            return record.Position + record.FileLength() - 1;
        }

    }

}
