/*
 * Keeps one key per period code, plus a cache of derived data keys indexed by register number,
 * period and sequence number, all guarded by one lock. AddKey stores a copy of a key and seeds the
 * cache with the data key for the sequence number after the key's own, derived by one hash step
 * keyed with the period modifier. GetKeyDetails answers from the cache. On a miss it hashes
 * forward from the highest cached data key below the request and caches each step. Serialize
 * writes only the per-period keys, and Deserialize replays them through AddKey, which rebuilds the
 * cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using MELTARO.DALDEVEX.Common.Crypto;
using Universal.Common.Collections;
using Universal.Common.Serialization;
using Universal.Crypto;

namespace MELTARO.DALDEVEX.FileLayer
{
    public class PeriodKeys
    {
        /// <summary>
        /// One entry per period code; adding a key for a period already present replaces it,
        /// whatever its register number.
        /// </summary>
        private readonly SerializableDictionary<uint, KeyDetailsV4> _data = new SerializableDictionary<uint, KeyDetailsV4>();
        private readonly Dictionary<string, Dictionary<uint, SortedDictionary<uint, byte[]>>> _cachedDataKeys = new Dictionary<string, Dictionary<uint, SortedDictionary<uint, byte[]>>>(); // string RegisterNumber, uint PeriodCode, uint sequenceNumber, byte[] dataKey
        private readonly object _mutex = new object();

        /// <summary>
        /// Fills a buffer of KeyDetailsV4.TotalPackedLength bytes from CryptoRandomizer; reads and
        /// writes no instance state.
        /// </summary>
        public static KeyDetailsV4 GenerateRandomKey(string registerNumber, EncryptionStandardV4 encryptionStandard, uint sequenceNumber)
        {
            var key = new byte[KeyDetailsV4.TotalPackedLength];
            CryptoRandomizer.NextBytes(key);

            var keyDetails = new KeyDetailsV4(registerNumber, key)
            {
                SequenceNumber = sequenceNumber,
                EncryptionStandard = encryptionStandard
            };
            return keyDetails;
        }

        public void AddKey(uint periodCode, KeyDetailsV4 key)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }
            
            lock (_mutex)
            {
                // Stores a new instance built from the register number and packed bytes, not the
                // caller's object.
                var copyOfKeyDetails = new KeyDetailsV4(key.RegisterNumber, key.Packed);
                _data[periodCode] = copyOfKeyDetails;

                byte[] dataKeyForPreviousSequenceNumber;

                var copyOfKeyDetails2 = new KeyDetailsV4(key.RegisterNumber, key.Packed); // to not mess up the keydetails from above
                var dataKeys = copyOfKeyDetails2.GetDataKeys();
                // The target is SequenceNumber + 1, so CalculateKey hashes the data key once. A
                // key with sequence number 5 seeds the cache at 6, and the key's own number 5 is
                // not cached here.
                byte[] sequenceNumberDataKey = CalculateKey(dataKeys.Item1, copyOfKeyDetails.SequenceNumber, copyOfKeyDetails.PeriodModifier, copyOfKeyDetails.SequenceNumber + 1, out dataKeyForPreviousSequenceNumber);

                PutCache(key.RegisterNumber, periodCode, copyOfKeyDetails.SequenceNumber + 1, sequenceNumberDataKey);
            }
        }

        /// <summary>
        /// Creates the register and period levels on first use and overwrites any existing entry
        /// for the sequence number. It takes no lock itself; its only caller, AddKey, holds _mutex.
        /// </summary>
        private void PutCache(string registerNumber, uint periodCode, uint sequenceNumber, byte[] dataKey)
        {
            if (!_cachedDataKeys.ContainsKey(registerNumber))
            {
                _cachedDataKeys[registerNumber] = new Dictionary<uint, SortedDictionary<uint, byte[]>>();
            }
            var periods = _cachedDataKeys[registerNumber];
            if (!periods.ContainsKey(periodCode))
            {
                periods[periodCode] = new SortedDictionary<uint, byte[]>();
            }
            var sequenceNumbers = periods[periodCode];
            sequenceNumbers[sequenceNumber] = dataKey;
        }

        /// <summary>
        /// Writes only _data; the derived data-key cache is not serialized.
        /// </summary>
        public void Serialize(System.IO.Stream stream)
        {
            var serializer = new SafeXmlSerializer(_data.GetType());
            lock (_mutex)
            {
                serializer.Serialize(stream, _data);
            }
        }

        /// <summary>
        /// Adds to what is already held rather than replacing it, so entries not in the stream
        /// remain. Each AddKey call takes the lock on its own.
        /// </summary>
        public void Deserialize(System.IO.Stream stream)
        {
            var serializer = new SafeXmlSerializer(_data.GetType());
            var data = (SerializableDictionary<uint, KeyDetailsV4>)serializer.Deserialize(stream);

            foreach (var keyValuePair in data)
            {
                AddKey(keyValuePair.Key, keyValuePair.Value);
            }
        }

        /// <summary>
        /// Returns the data key for a register, period and sequence number, or null when none can
        /// be found or derived.
        /// </summary>
        public byte[] GetKeyDetails(string registerNumber, uint periodCode, uint sequenceNumber)
        {
            lock (_mutex)
            {
                if (_cachedDataKeys.ContainsKey(registerNumber))
                {
                    var periods = _cachedDataKeys[registerNumber];
                    if (periods.ContainsKey(periodCode))
                    {
                        var sequenceNumbers = periods[periodCode];
                        if (sequenceNumbers.ContainsKey(sequenceNumber))
                        {
                            return sequenceNumbers[sequenceNumber];
                        }
                    }
                }

                // Period 0 also matches any cached period of the register that holds this sequence
                // number, taking the first one in the dictionary's enumeration order.
                if (periodCode == 0 && _cachedDataKeys.ContainsKey(registerNumber)) // for period 0 use the first cached period that holds the requested sequence number
                {
                    var periods = _cachedDataKeys[registerNumber];
                    foreach (var period in periods)
                    {
                        if (period.Value.ContainsKey(sequenceNumber)) // try to find the very first one
                        {
                            return period.Value[sequenceNumber];
                        }
                    }
                }

                // if we do not have a cache entry, lookup all keys, then re-hash with reference to a key we do know
                foreach (var informationContainer in _data.Where(x => x.Key == periodCode && x.Value.RegisterNumber == registerNumber))
                {
                    if (informationContainer.Value.SequenceNumber <= sequenceNumber) // the latest key must be lower than the sequence number (ignore 'future' keys)
                    {
                        var keyDetails = new KeyDetailsV4(registerNumber)
                            {
                                SequenceNumber = sequenceNumber,
                                PeriodModifier = informationContainer.Value.PeriodModifier,
                                EncryptionStandard = informationContainer.Value.EncryptionStandard
                            };

                        if (_cachedDataKeys.ContainsKey(registerNumber))
                        {
                            var periods = _cachedDataKeys[registerNumber];
                            if (periods.ContainsKey(periodCode))
                            {
                                var sequenceNumbers = periods[periodCode];
                                if (sequenceNumbers.Count > 0)
                                {
                                    // The cache is sorted ascending, so this is the highest cached
                                    // number not above the request. If there is none, the default
                                    // pair has a null value and the method falls through to null,
                                    // e.g. a request for 5 when only 6 is cached.
                                    var matchingEntry = sequenceNumbers.LastOrDefault(pair => pair.Key <= sequenceNumber); // we can look up the data key with a sequence number lower than the current, use that!
                                    if (matchingEntry.Value != null)
                                    {
                                        if (matchingEntry.Key == sequenceNumber)
                                        {
                                            keyDetails.SetDataKey(matchingEntry.Value, null);
                                            return matchingEntry.Value;
                                        }
                                        // Hashes forward one step per sequence number and caches
                                        // each result. With 6 cached and 9 requested, the keys for
                                        // 7, 8 and 9 are computed and stored, and the key for 9 is
                                        // returned.
                                        if (matchingEntry.Key < sequenceNumber)
                                        {
                                            var hasher = new HmacSha256Hasher(keyDetails.PeriodModifier);
                                            var dataKey = matchingEntry.Value;
                                            for (uint i = matchingEntry.Key + 1; i <= sequenceNumber; ++i)
                                            {
                                                dataKey = hasher.ComputeHash(dataKey);
                                                sequenceNumbers[i] = dataKey;
                                            }

                                            return dataKey;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Applies the hasher sequenceNumber - dataKeySequenceNumber times. The out value is the
        /// key one step before the result, or null when no step runs. From 5 to 8 the key is hashed
        /// three times, and the out value holds the twice-hashed key.
        /// </summary>
        private byte[] CalculateKey(byte[] dataKey, uint dataKeySequenceNumber, byte[] periodModifier, uint sequenceNumber, out byte[] dataKeyForPreviousSequenceNumber)
        {
            dataKeyForPreviousSequenceNumber = null;
            if (sequenceNumber == dataKeySequenceNumber)
            {
                return dataKey;
            }

            var hasher = new HmacSha256Hasher(periodModifier);

            var offset = sequenceNumber - dataKeySequenceNumber;
            var result = dataKey;
            for (var i = 0; i < offset; ++i)
            {
                dataKeyForPreviousSequenceNumber = result;
                result = hasher.ComputeHash(result);
            }
            return result;
        }

        /// <summary>
        /// Empties both the keys and the cache under the lock.
        /// </summary>
        public void Clear()
        {
            lock (_mutex)
            {
                _data.Clear();
                _cachedDataKeys.Clear();
            }
        }
    }
}
