/*
 * Computes SHA-256 signatures for objects and caches them, and chains the signatures of entries
 * over a uint index range into one signature for that range. SignedBase picks one of two schemes.
 * When a subclass reports HashParts, it hashes part by part, with each previous digest placed in
 * front of the next part. Otherwise it hashes the single HashData buffer in one call. Results stay
 * cached until InvalidateSignature clears them, so subclasses must call it whenever their hashed
 * input changes. EntryHasher concatenates the cached signature bytes of each entry from FromIndex
 * to ToIndex, so each entry's own signature is computed before the range's.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Serialization;
using Universal.Common.Serialization;

namespace Universal.Crypto
{
    /// <summary>
    /// Subclasses override either HashParts together with GetHashPart, or HashData (and HashDataOld
    /// for the hex HashSignature). The defaults return null, so a subclass that overrides neither
    /// passes null to the hasher.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public abstract class SignedBase
    {
        /// <summary>
        /// Cache for HashSignatureString. Null means it is not yet computed; InvalidateSignature
        /// resets it.
        /// </summary>
        [NonSerialized]
        private string _signatureString;

        [NonSerialized]
        private byte[] _signatureBytes;

        [NonSerialized]
        [Obsolete]
        private string _signature;

        /// <summary>
        /// Uppercase hex of a digest built from HashDataOld or from the chained parts. It uses a
        /// new SHA256Managed on each computation and caches the result in _signature under a lock
        /// on this instance.
        /// </summary>
        [XmlIgnore]
        [Obsolete]
        public string HashSignature
        {
            get
            {
                lock (this)
                {
                    if (_signature == null)
                    {
                        byte[] hash;

                        var parts = HashParts;

                        if (parts.HasValue)
                        {
                            var sha = new SHA256Managed();
                            hash = new byte[0];
                            // Each round hashes the previous digest followed by part i. For 2
                            // parts: h1 = SHA256(part0), then h2 = SHA256(h1 followed by part1).
                            // With HashParts of 0 the hash stays empty and the signature is an
                            // empty string.
                            for (var i = 0; i < parts.Value; ++i)
                            {
                                hash = sha.ComputeHash(hash.Concat(GetHashPart(i)).ToArray());
                            }
                        }
                        else
                        {
                            var sha = new SHA256Managed();
                            hash = sha.ComputeHash(HashDataOld);
                        }

                        var sBuilder = new System.Text.StringBuilder();
                        for (var i = 0; i < hash.Length; ++i)
                        {
                            // Two uppercase hex characters per byte, so a 32-byte digest gives 64
                            // characters.
                            sBuilder.Append(hash[i].ToString("X2"));
                        }
                        _signature = sBuilder.ToString();
                    }

                    return _signature;
                }
            }
        }

        /// <summary>
        /// One hasher is shared by every instance of every subclass. Each ComputeHash call locks on
        /// it.
        /// </summary>
        [NonSerialized]
        private static readonly SHA256Managed Hasher = new SHA256Managed();

        /// <summary>
        /// Computed on first read and cached in _signatureBytes until InvalidateSignature runs. The
        /// cached array itself is returned, so callers share one buffer.
        /// </summary>
        [XmlIgnore]
        public byte[] HashSignatureBytes
        {
            get
            {
                if (_signatureBytes == null)
                {
                    var parts = HashParts;

                    byte[] hash;
                    if (parts.HasValue)
                    {
                        hash = new byte[0];
                        for (var i = 0; i < parts.Value; ++i)
                        {
                            // The previous digest is prefixed to part i, the same chaining that
                            // HashSignature uses.
                            var input = hash.Concat(GetHashPart(i)).ToArray();
                            lock (Hasher) hash = Hasher.ComputeHash(input); // the shared hasher is not thread safe
                        }
                    }
                    else
                    {
                        // HashData is gathered before the shared lock is taken, so the lock covers
                        // only the hash call. EntryHasher's HashData reads entry signatures, which
                        // take this lock themselves.
                        var input = HashData;
                        lock (Hasher) hash = Hasher.ComputeHash(input);
                    }
                    _signatureBytes = hash;
                }

                return _signatureBytes;
            }
        }

        [XmlIgnore]
        public string HashSignatureString
        {
            get
            {
                lock (this)
                {
                    if (_signatureString == null)
                    {
                        // The string form is derived from the byte form, so both describe the same
                        // digest.
                        var data = HashSignatureBytes;

                        var sBuilder = new System.Text.StringBuilder();
                        for (var i = 0; i < data.Length; ++i)
                        {
                            sBuilder.Append(data[i].ToString("X2"));
                        }
                        _signatureString = sBuilder.ToString();
                    }

                    return _signatureString;
                }
            }
        }

        /// <summary>
        /// Returns the bytes of part i for 0 &lt;= i &lt; HashParts. It is called only when
        /// HashParts has a value.
        /// </summary>
        protected virtual IEnumerable<byte> GetHashPart(int i)
        {
            return null;
        }

        /// <summary>
        /// Null selects the single-buffer HashData scheme; a value selects the chained-parts
        /// scheme.
        /// </summary>
        protected virtual int? HashParts
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Clears all three caches so the next read recomputes. Changing an entry inside
        /// EntryHasher's dictionary does not call this; only the FromIndex and ToIndex setters do.
        /// </summary>
        protected virtual void InvalidateSignature()
        {
            lock (this)
            {
                _signatureBytes = null;
                _signatureString = null;
                _signature = null;
            }
        }

        protected virtual byte[] HashData
        {
            get
            {
                return null;
            }
        }

        [Obsolete]
        protected virtual byte[] HashDataOld
        {
            get
            {
                return null;
            }
        }
    }



    /// <summary>
    /// Signature over a contiguous inclusive range of dictionary entries. The uint public members
    /// are why it is marked not CLS-compliant.
    /// </summary>
    [CLSCompliant(false)]
    public class EntryHasher<T> : SignedBase where T : SignedBase
    {
        /// <summary>
        /// Held by reference, not copied; keys are the indices read between FromIndex and ToIndex.
        /// </summary>
        private readonly IDictionary<uint, T> _dictEntries;

        private uint _fromIndex;
        private uint _toIndex;

        public EntryHasher(IDictionary<uint, T> dictEntries)
        {
            _dictEntries = dictEntries;
        }

        public uint FromIndex
        {
            get
            {
                return _fromIndex;
            }
            // The cache is cleared only when the value actually changes, so setting the same index
            // keeps the signature.
            set
            {
                if (_fromIndex == value)
                {
                    return;
                }

                _fromIndex = value;

                InvalidateSignature();
            }
        }

        public uint ToIndex
        {
            get
            {
                return _toIndex;
            }
            set
            {
                if (_toIndex == value)
                {
                    return;
                }

                _toIndex = value;

                InvalidateSignature();
            }
        }

        public uint Size
        {
            // Inclusive count: 3 to 7 gives 5. If ToIndex < FromIndex the uint arithmetic wraps: 5
            // to 3 gives 4294967295.
            get { return _toIndex - _fromIndex + 1; }
        }

        protected override byte[] HashData
        {
            get
            {
                var messageParts = new List<byte>();
                // The default range 0..0 with an empty dictionary yields an empty buffer, whose
                // hash is SHA-256 of nothing. Without this check, the lookup of key 0 would throw
                // KeyNotFoundException.
                if (_fromIndex == 0 && _toIndex == 0 && _dictEntries.Count == 0)
                {
                    return messageParts.ToArray();
                }

                // Each entry adds its 32-byte signature, so range 0..2 gives 96 bytes. Any missing
                // index in the range throws.
                for (var index = _fromIndex; index <= _toIndex; ++index)
                {
                    messageParts.AddRange(_dictEntries[index].HashSignatureBytes);
                }

                return messageParts.ToArray();
            }
        }

        [Obsolete]
        protected override byte[] HashDataOld
        {
            get
            {
                var messageParts = new List<byte>();
                if (_fromIndex == 0 && _toIndex == 0 && _dictEntries.Count == 0)
                {
                    return messageParts.ToArray();
                }

                for (var index = _fromIndex; index <= _toIndex; ++index)
                {
                    // Same walk as HashData, but it feeds each entry's hex HashSignature through
                    // Utils.ByteConvert.
                    messageParts.AddRange(Utils.ByteConvert(_dictEntries[index].HashSignature));
                }

                return messageParts.ToArray();
            }
        }
    }
}
