using System;
using System.IO;
using Universal.Crypto;

namespace MELTARO.DALDEVEX.FileLayer
{
    /// <summary>
    /// Base of the container details: a signed record that can be sealed, knows its serialized length
    /// and its place in the ring of the register file.
    /// </summary>
    public abstract class ContainerDetailBase : SignedBase, IDuplicateCheckingItem
    {
        private bool _isSealed;
        /// <summary>
        /// Cached byte count; null means the next read of SerializedLength serializes again.
        /// </summary>
        private long? _serializedLength;

        /// <summary>
        /// Appends the detail to the stream.
        /// </summary>
        public abstract void Serialize(Stream stream);

        public abstract int SequenceNumber { get; internal set; }

        public abstract int? AttachmentType { get; }

        public abstract string TransactionFiscalNumber { get; }

        public abstract string TransactionNumber { get; }

        public abstract string CashRegisterIdentification { get; }

        public abstract uint TransactionDate { get; }

        public abstract string TransactionTime { get; }

        #region Seal

        /// <summary>
        /// Gets whether the content is sealed, i.e. no longer modifiable.
        /// </summary>
        public bool IsSealed
        {
            get { return _isSealed; }
        }

        /// <summary>
        /// Only flips the flag; subclasses enforce it through CheckSealed and CheckOpenSeal.
        /// </summary>
        protected void CloseSeal()
        {
            _isSealed = true;
        }

        protected void Unseal()
        {
            _isSealed = false;
        }

        /// <summary>
        /// Throws if the detail is not sealed yet.
        /// </summary>
        protected void CheckSealed()
        {
            if (!_isSealed)
                throw new InvalidOperationException("The detail is not sealed.");
        }

        /// <summary>
        /// Throws if the detail is already sealed.
        /// </summary>
        protected void CheckOpenSeal()
        {
            if (_isSealed)
                throw new InvalidOperationException("The detail is sealed.");
        }

        #endregion Seal

        #region Length and position

        /// <summary>
        /// Lets a subclass record a length it already knows, so SerializedLength need not
        /// serialize.
        /// </summary>
        protected void SetSerializedLength(long length)
        {
            _serializedLength = length;
        }

        /// <summary>
        /// Must follow any change to the serialized content, or SerializedLength and LastPosition
        /// keep reporting the old size.
        /// </summary>
        protected void ResetSerializedLengthCache()
        {
            _serializedLength = null;
        }

        /// <summary>
        /// Gets the number of bytes the detail takes in the file.
        /// </summary>
        public long SerializedLength
        {
            get
            {
                // The first read serializes into memory once and caches the byte count.
                if (_serializedLength == null)
                {
                    using (var ms = new MemoryStream())
                    {
                        Serialize(ms);
                        _serializedLength = ms.Length;
                    }
                }
                return _serializedLength.Value;
            }
        }

        /// <summary>
        /// Gets or sets the position of the first byte in the dynamic part of the file.
        /// </summary>
        public long StartPosition { get; set; }

        /// <summary>
        /// Gets the position of the last byte in the dynamic part of the file.
        /// </summary>
        public long LastPosition
        {
            // Inclusive: StartPosition 200 with SerializedLength 50 gives 249.
            get { return StartPosition + SerializedLength - 1; }
        }

        #endregion Length and position

        /// <summary>
        /// True for the entry types whose data is encrypted with the symmetric period key
        /// (transactions, references, attachments, logs); key and certificate details are not.
        /// </summary>
        protected static bool IsSymmetricEncryptionDetailType(int entryType)
        {
            switch (entryType)
            {
                case ContainerDetailTypeConstants.TransactionDetail:
                case ContainerDetailTypeConstants.ReferenceDetail:
                case ContainerDetailTypeConstants.AttachmentDetail:
                case ContainerDetailTypeConstants.LogDetail:
                    return true;
                default:
                    return false;
            }
        }
    }
}
