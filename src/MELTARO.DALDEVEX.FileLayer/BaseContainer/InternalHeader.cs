/*
 * Serializes file bookkeeping into a block of at most 51 bytes and reads it back, alongside a
 * default IFileDetailManager implementation. The fields are FirstPosition, two flag-plus-number
 * pairs, FirstHashingLeafEndIndex, then an optional length byte and the hash bytes. Numbers are
 * written even when their flag is false, so every offset stays fixed. The reader always pulls a
 * full 51 bytes, calls Reset first, and sets a sequence number only when its flag was stored; the
 * implementation's setters then raise the matching Has flag again.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace MELTARO.DALDEVEX.FileLayer.BaseContainer
{
    public static class FileDetailManagerExtensions
    {
        /// <summary>
        /// 51 = 18 fixed bytes + 1 hash-length byte + at most 32 hash bytes.
        /// </summary>
        public const uint TotalMaxLength = 51;

        public static void WriteToStream(this IFileDetailManager fileDetail, Stream stream, bool includeFileHash)
        {
            var buffer = new List<byte>();

            buffer.AddRange(BitConverter.GetBytes(fileDetail.FirstPosition));

            // GetBytes(bool) yields a single byte, matching the sizeof(byte) step in
            // ReadFromStream.
            buffer.AddRange(BitConverter.GetBytes(fileDetail.HasLastAddedSequenceNumberSet));
            buffer.AddRange(BitConverter.GetBytes(fileDetail.LastAddedSequenceNumber));

            buffer.AddRange(BitConverter.GetBytes(fileDetail.HasLastCommittedSequenceNumberSet));
            buffer.AddRange(BitConverter.GetBytes(fileDetail.LastCommittedSequenceNumber));

            buffer.AddRange(BitConverter.GetBytes(fileDetail.FirstHashingLeafEndIndex));
            // Without the hash, no length byte is written, yet the reader still reads a length
            // byte at offset 18 of its 51-byte block.
            if (includeFileHash) {
                if (fileDetail.HashSignature == null) {
                    buffer.Add((byte) 0);
                } else {
                    // Any hash longer than 32 bytes pushes the buffer past 51, and the check below
                    // throws.
                    buffer.Add((byte) fileDetail.HashSignature.Length);
                    buffer.AddRange(fileDetail.HashSignature);
                }
            }

            // The check comes before the write, so nothing reaches the stream on overflow.
            if (buffer.Count > TotalMaxLength) {
                throw new InvalidOperationException("InternalFileHeader too long for spec");
            }
            var internalHeader = buffer.ToArray();
            stream.Write(internalHeader, 0, internalHeader.Length);
        }


        public static void ReadFromStream(this IFileDetailManager fileDetail, Stream stream)
        {
            // Reset clears both Has flags, so sequence numbers whose flag was not stored stay
            // unset, and a zero hash length leaves HashSignature at its reset value.
            fileDetail.Reset();

            var data = new byte[TotalMaxLength];
            var read = stream.Read(data, 0, data.Length);
            if (read != data.Length) {
                throw new InvalidOperationException("No bytes for reading InternalFileHeader");
            }

            var pos = 0;

            fileDetail.FirstPosition = BitConverter.ToUInt32(data, pos);
            pos += sizeof(uint);

            var hasAssignedSequenceNumber = BitConverter.ToBoolean(data, pos);
            pos += sizeof(byte);
            var assignedSequenceNumber = BitConverter.ToUInt32(data, pos);
            pos += sizeof(uint);
            // Assigning through the property also sets the Has flag, so the flag round-trips with
            // the value.
            if (hasAssignedSequenceNumber) {
                fileDetail.LastAddedSequenceNumber = assignedSequenceNumber;
            }

            var hasCommittedSequenceNumber = BitConverter.ToBoolean(data, pos);
            pos += sizeof(byte);
            var committedSequenceNumber = BitConverter.ToUInt32(data, pos);
            pos += sizeof(uint);
            if (hasCommittedSequenceNumber) {
                fileDetail.LastCommittedSequenceNumber = committedSequenceNumber;
            }

            fileDetail.FirstHashingLeafEndIndex = BitConverter.ToUInt32(data, pos);
            pos += sizeof(uint);

            // The length byte sits at offset 18; a length of 32 copies bytes 19 to 50, the end of
            // the block.
            var hashLength = (int) data[pos];
            pos += sizeof(byte);

            if (hashLength > 0) {
                fileDetail.HashSignature = new byte[hashLength];
                // A length byte above 32 would run past the 51-byte buffer, and Array.Copy throws.
                Array.Copy(data, pos, fileDetail.HashSignature, 0, hashLength);
            }

        }

    }

    /// <summary>
    /// Each sequence-number setter also raises its Has flag, and only Reset lowers the flags again.
    /// LastWriteTimeStamp is not part of the serialized block.
    /// </summary>
    class InternalFileHeaderImplementation : IFileDetailManager
    {
        public DateTimeOffset LastWriteTimeStamp { get; set; }

        public uint FirstPosition { get; set; }

        private uint _lastAddedSequenceNumber;
        public uint LastAddedSequenceNumber {
            get { return _lastAddedSequenceNumber; }
            set {
                _lastAddedSequenceNumber = value;
                HasLastAddedSequenceNumberSet = true;
            }
        }

        public uint FirstHashingLeafEndIndex { get; set; }

        private uint _lastCommittedSequenceNumber;
        public uint LastCommittedSequenceNumber { 
            get { return _lastCommittedSequenceNumber; }
            set {
                HasLastCommittedSequenceNumberSet = true;
                _lastCommittedSequenceNumber = value;
            }
        }

        public byte[] HashSignature { get; set; }

        #region Interface

        public bool HasLastCommittedSequenceNumberSet { get; private set; }
        public bool HasLastAddedSequenceNumberSet { get; private set; }

        public void Reset()
        {
            FirstPosition = 0;
            LastWriteTimeStamp = default(DateTimeOffset);
            _lastAddedSequenceNumber = 0;
            _lastCommittedSequenceNumber = 0;
            HasLastAddedSequenceNumberSet = false;
            HasLastCommittedSequenceNumberSet = false;
            // Unlike the other fields, which go to zero, the leaf end index resets to
            // uint.MaxValue and the hash to an empty array rather than null.
            FirstHashingLeafEndIndex = uint.MaxValue;
            HashSignature = new byte[0];
        }

        #endregion

    }

}
