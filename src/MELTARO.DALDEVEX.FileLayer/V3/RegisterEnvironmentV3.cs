/*
 * Holds one snapshot of machine and disk data for a version 3 register. The data can only be read
 * through getters, because only Deserialize fills the fields. Serialize writes two magic bytes and
 * then the seven fields in a fixed order. Deserialize checks both magic bytes and reads the fields
 * back in that same order. HashData lays out the same seven fields, in the same order, as the
 * bytes for the SignedBase signature.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Universal.Common.Serialization;

namespace MELTARO.DALDEVEX.FileLayer.V3
{
    /// <summary>
    /// Register environment in file format version 3: the V4 layout with the V3 magic bytes.
    /// </summary>
    [Obsolete]
    public class RegisterEnvironmentV3 : Universal.Crypto.SignedBase
    {
        #region privat members

        /// <summary>
        /// These fields are set only in the object initializer inside Deserialize; no other member
        /// of this class writes them.
        /// </summary>
        private string _machineName;
        private int _processorCount;
        private int _startupTime;
        private string _processorId;
        private string _diskId;
        private int _diskPowerOnHours;
        private DateTimeOffset _localSystemTimeStamp;

        #endregion

        #region constructors

        /// <summary>
        /// An instance created here keeps null strings, zero counts and a default timestamp, since
        /// only Deserialize sets the fields.
        /// </summary>
        public RegisterEnvironmentV3()
        {
            //empty
        }
        #endregion

        #region Properties

        /// <summary>
        /// System time
        /// </summary>
        public DateTimeOffset LocalSystemTimeStamp
        {
            get { return _localSystemTimeStamp; }
        }

        /// <summary>
        /// Operating hours of the hard disk
        /// </summary>
        public int DiskPowerOnHours
        {
            get { return _diskPowerOnHours; }
        }

        /// <summary>
        /// Internal device id of the disk
        /// </summary>
        public string DiskId
        {
            get { return _diskId; }
        }

        /// <summary>
        /// Processor id
        /// </summary>
        public string ProcessorId
        {
            get { return _processorId; }
        }

        /// <summary>
        /// Startup time
        /// </summary>
        public int StartupTime
        {
            get { return _startupTime; }
        }

        /// <summary>
        /// Processor count
        /// </summary>
        public int ProcessorCount
        {
            get { return _processorCount; }
        }

        /// <summary>
        /// Machine name
        /// </summary>
        public string MachineName
        {
            get { return _machineName ; }
        }
        #endregion

        #region signature overhead

        /// <summary>
        /// Concatenates the byte form of each field in the order Serialize uses. Changing the order
        /// or a conversion changes the bytes being signed, so signatures made over the old sequence
        /// would no longer match.
        /// </summary>
        protected override byte[] HashData
        {
            get
            {

                List<byte> b = new List<byte>();

                b.AddRange(Universal.Common.Serialization.Utils.ByteConvert(this._machineName));

                // The int fields go through the decimal overload of ByteConvert, so their hash
                // bytes are those of a decimal, not of an int.
                b.AddRange(Universal.Common.Serialization.Utils.ByteConvert((decimal)_processorCount));

                b.AddRange(Universal.Common.Serialization.Utils.ByteConvert((decimal)_startupTime));

                b.AddRange(Universal.Common.Serialization.Utils.ByteConvert(_processorId));

                b.AddRange(Universal.Common.Serialization.Utils.ByteConvert(_diskId));

                b.AddRange(Universal.Common.Serialization.Utils.ByteConvert((decimal)_diskPowerOnHours));

                b.AddRange(Universal.Common.Serialization.Utils.ByteConvert(_localSystemTimeStamp));

                return b.ToArray();
            }
        }
        #endregion

        #region  Serialization-Deserialization
        /// <summary>
        /// Strings are written with WriteClass and value types with WriteStruct. Deserialize reads
        /// them with Read&lt;T&gt; in this exact order, so a field added here must be read at the
        /// same position there.
        /// </summary>
        public void Serialize(System.IO.Stream stream)
        {
            stream.WriteByte(MagicBytes.RegisterEnviromentV31);
            stream.WriteByte(MagicBytes.RegisterEnviromentV32);
            Universal.Common.Serialization.Utils.WriteClass(stream, _machineName);
            Universal.Common.Serialization.Utils.WriteStruct(stream, _processorCount);
            Universal.Common.Serialization.Utils.WriteStruct(stream, _startupTime);
            Universal.Common.Serialization.Utils.WriteClass(stream, _processorId);
            Universal.Common.Serialization.Utils.WriteClass(stream, _diskId);
            Universal.Common.Serialization.Utils.WriteStruct(stream, _diskPowerOnHours);
            Universal.Common.Serialization.Utils.WriteStruct(stream, _localSystemTimeStamp);
        }

        public static RegisterEnvironmentV3 Deserialize(System.IO.Stream stream)
        {
            // ReadByte returns -1 at the end of the stream. Each magic byte therefore has one
            // error for a missing byte and one for a wrong value, numbered #0 to #3.
            int b = stream.ReadByte();
            if (b < 0)
                throw new System.InvalidOperationException("Magic Bytes expected #0");
            if (b != MagicBytes.RegisterEnviromentV31)
                throw new System.InvalidOperationException("Magic Bytes expected #1");

            b = stream.ReadByte();
            if (b < 0)
                throw new System.InvalidOperationException("Magic Bytes expected #2");
            if (b != MagicBytes.RegisterEnviromentV32)
                throw new System.InvalidOperationException("Magic Bytes expected #3");

            // The private fields can be set in this initializer because it runs inside the class.
            return new RegisterEnvironmentV3()
                {
                    _machineName = Universal.Common.Serialization.Utils.Read<string>(stream), //machineName
                    _processorCount = Universal.Common.Serialization.Utils.Read<int>(stream), //processorCount
                    _startupTime = Universal.Common.Serialization.Utils.Read<int>(stream),//startupTime
                    _processorId = Universal.Common.Serialization.Utils.Read<string>(stream),//processorId
                    _diskId = Universal.Common.Serialization.Utils.Read<string>(stream), //diskId
                    _diskPowerOnHours = Universal.Common.Serialization.Utils.Read<int>(stream),//diskPowerOnHours
                    _localSystemTimeStamp = Universal.Common.Serialization.Utils.Read<DateTimeOffset>(stream), //localsystemtimeStamp
                };
        }
        #endregion
    }
}
