using System;
using System.Xml.Serialization;

namespace MELTARO.DALDEVEX.Common.Crypto
{
    /// <summary>
    /// Key details of a period: the sequence number the data key belongs to, the encryption standard,
    /// the period modifier (key of the HMAC-SHA256 data key chain) and the data key.
    /// Packed layout: sequence number (4 bytes), encryption standard (1 byte), period modifier (32 bytes), data key (32 bytes).
    /// The sequence number and the encryption standard are stored unencrypted.
    /// </summary>
    public class KeyDetailsV4
    {
        /// <summary>
        /// Length of the unencrypted prefix of the packed key details.
        /// </summary>
        public const int UnencryptedLength = 5;

        /// <summary>
        /// Length of a key.
        /// </summary>
        private const int KeyLength = 32;

        /// <summary>
        /// Length of the packed key details.
        /// </summary>
        public const int TotalPackedLength = UnencryptedLength + 2 * KeyLength;

        /// <summary>
        /// Starts as 32 zero bytes so Packed can be read before any key is set.
        /// </summary>
        private byte[] _dataKey = new byte[KeyLength];

        /// <summary>
        /// Not part of Packed, so it is lost by a pack and unpack round trip and by XML
        /// serialization.
        /// </summary>
        private byte[] _otherKey;

        /// <summary>
        /// Constructor for deserialization.
        /// </summary>
        public KeyDetailsV4()
        {
            // RegisterNumber and Packed are the only XML-serialized members; the XmlIgnore
            // properties come back through the Packed setter.
            PeriodModifier = new byte[KeyLength];
        }

        /// <summary>
        /// Constructor of key details without keys.
        /// </summary>
        /// <param name="registerNumber">the register number</param>
        public KeyDetailsV4(string registerNumber)
            : this()
        {
            RegisterNumber = registerNumber;
        }

        /// <summary>
        /// Constructor from packed key details.
        /// </summary>
        /// <param name="registerNumber">the register number</param>
        /// <param name="packed">the packed key details</param>
        public KeyDetailsV4(string registerNumber, byte[] packed)
            : this(registerNumber)
        {
            // Overwrites the zero PeriodModifier set by the chained constructor.
            Packed = packed;
        }

        /// <summary>
        /// The register number.
        /// </summary>
        public string RegisterNumber { get; set; }

        /// <summary>
        /// The sequence number the data key belongs to.
        /// </summary>
        [XmlIgnore]
        public uint SequenceNumber { get; set; }

        /// <summary>
        /// The encryption standard.
        /// </summary>
        [XmlIgnore]
        public EncryptionStandardV4 EncryptionStandard { get; set; }

        /// <summary>
        /// The period modifier, the key of the data key chain.
        /// </summary>
        [XmlIgnore]
        public byte[] PeriodModifier { get; set; }

        /// <summary>
        /// The packed key details.
        /// </summary>
        public byte[] Packed
        {
            get
            {
                var packed = new byte[TotalPackedLength];
                // Bytes 0-3 hold the sequence number in BitConverter's machine byte order, byte 4
                // the standard, 5-36 the period modifier, 37-68 the data key: 69 bytes in all.
                BitConverter.GetBytes(SequenceNumber).CopyTo(packed, 0);
                // Truncated to one byte, so standard values above 255 do not survive packing.
                packed[4] = (byte)EncryptionStandard;
                // PeriodModifier must hold at least 32 bytes here or Array.Copy throws; bytes
                // beyond 32 are dropped.
                Array.Copy(PeriodModifier, 0, packed, UnencryptedLength, KeyLength);
                Array.Copy(_dataKey, 0, packed, UnencryptedLength + KeyLength, KeyLength);
                return packed;
            }
            set
            {
                // Checked before any field changes, so a rejected array leaves the object as it
                // was.
                if (value == null || value.Length != TotalPackedLength)
                {
                    throw new ArgumentException("packed key details must have " + TotalPackedLength + " bytes");
                }
                SequenceNumber = BitConverter.ToUInt32(value, 0);
                EncryptionStandard = (EncryptionStandardV4)value[4];
                // Copies, so later changes to the caller's array do not reach this object.
                PeriodModifier = new byte[KeyLength];
                Array.Copy(value, UnencryptedLength, PeriodModifier, 0, KeyLength);
                _dataKey = new byte[KeyLength];
                Array.Copy(value, UnencryptedLength + KeyLength, _dataKey, 0, KeyLength);
            }
        }

        /// <summary>
        /// Returns the data key at <see cref="SequenceNumber"/> and the second key given with <see cref="SetDataKey"/>.
        /// </summary>
        public Tuple<byte[], byte[]> GetDataKeys()
        {
            // Returns the stored arrays themselves; changes by the caller alter these keys.
            return new Tuple<byte[], byte[]>(_dataKey, _otherKey);
        }

        /// <summary>
        /// Sets the data key at <see cref="SequenceNumber"/> and a second key.
        /// </summary>
        public void SetDataKey(byte[] dataKey, byte[] otherKey)
        {
            if (dataKey == null || dataKey.Length != KeyLength)
            {
                throw new ArgumentException("data key must have " + KeyLength + " bytes");
            }
            // Kept by reference, not copied. otherKey is not checked and may be null.
            _dataKey = dataKey;
            _otherKey = otherKey;
        }
    }
}
