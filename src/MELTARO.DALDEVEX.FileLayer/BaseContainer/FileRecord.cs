/*
 * Holds a record's data as three byte arrays plus a length, and gives them to SignedBase as three
 * hash parts in order. Sequence number and position start unset and are assigned later through
 * internal setters. Reading either before it is assigned throws, and the sequence number may be
 * assigned only once.
 */
using System;
using System.Collections.Generic;
using Universal.Crypto;

namespace MELTARO.DALDEVEX.FileLayer.BaseContainer
{
    public class FileRecord : SignedBase
    {
        private readonly byte[] _data1;
        private readonly byte[] _data2;
        private readonly byte[] _data3;
        private readonly uint _fileDataLength;

        private bool _wasSequenceNumberSet;
        private bool _wasPositionSet;

        private uint _sequenceNumber;
        private uint _position;

        /// <summary>
        /// Null parts become empty arrays, and the length is the sum of the three, e.g. 10 bytes,
        /// null and 4 bytes give 14.
        /// </summary>
        public FileRecord(byte[] data1, byte[] data2, byte[] data3)
        {
            _data1 = data1 ?? new byte[0];
            _data2 = data2 ?? new byte[0];
            _data3 = data3 ?? new byte[0];

            _fileDataLength = (uint)(_data1.Length + _data2.Length + _data3.Length);
        }

        /// <summary>
        /// Takes the length from the caller as given; it is not checked against the sizes of the
        /// three parts.
        /// </summary>
        public FileRecord(byte[] data1, byte[] data2, byte[] data3, uint fileDataLength)
        {
            _data1 = data1 ?? new byte[0];
            _data2 = data2 ?? new byte[0];
            _data3 = data3 ?? new byte[0];

            _fileDataLength = fileDataLength;
        }

        /// <summary>
        /// Write-once: the internal setter throws on a second assignment, and the getter throws
        /// until the first one.
        /// </summary>
        public uint SequenceNumber
        {
            get
            {
                if (!_wasSequenceNumberSet)
                {
                    throw new InvalidOperationException("SequenceNumber was not set before");
                }

                return _sequenceNumber;
            }
            internal set
            {
                if (_wasSequenceNumberSet)
                {
                    throw new InvalidOperationException("SequenceNumber has already beeen set before!");
                }

                _wasSequenceNumberSet = true;
                _sequenceNumber = value;
            }
        }

        /// <summary>
        /// Unlike SequenceNumber, this may be reassigned any number of times; only reading it
        /// before the first assignment throws.
        /// </summary>
        public uint Position
        {
            get
            {
                if (!_wasPositionSet)
                {
                    throw new InvalidOperationException("Position was not set before");
                }

                return _position;
            }
            internal set
            {
                _wasPositionSet = true;
                _position = value;
            }
        }

        public uint FileDataLength
        {
            get { return _fileDataLength; }
        }

        /// <summary>
        /// Returns the held array itself, so changes the caller makes to it also show in the hash
        /// part returned for index 0.
        /// </summary>
        public byte[] GetFileData1()
        {
            return _data1;
        }

        public byte[] GetFileData2()
        {
            return _data2;
        }

        public byte[] GetFileData3()
        {
            return _data3;
        }

        /// <summary>
        /// Indexes 0, 1 and 2 map to the three parts in constructor order; any other index throws.
        /// </summary>
        protected override IEnumerable<byte> GetHashPart(int i)
        {
            switch (i)
            {
                case 0:
                    return _data1;
                case 1:
                    return _data2;
                case 2:
                    return _data3;
                default:
                    throw new InvalidOperationException();
            }
        }

        protected override int? HashParts
        {
            get { return 3; }
        }
    }
}
