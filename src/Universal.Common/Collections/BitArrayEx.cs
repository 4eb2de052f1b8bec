/*
 * Keeps a growable set of bits in an array of 64-bit words, with bit i at position i%64 of word
 * i/64. Reads beyond the array count as unset, and the array grows only when a bit is set to true,
 * so clearing a bit that was never stored allocates nothing. The compact form is cloned on the way
 * in and out, so the caller's array and the internal words stay separate.
 */
using System;

namespace Universal.Common.Collections
{
    /// <summary>
    /// A growable array of bits, held as 64-bit words.
    /// </summary>
    public class BitArrayEx
    {
        private const int BitsPerWord = 64;
        private ulong[] _words;

        public BitArrayEx()
        {
            _words = new ulong[0];
        }

        public BitArrayEx(ulong[] compactRepresentation)
        {
            _words = compactRepresentation == null ? new ulong[0] : (ulong[])compactRepresentation.Clone();
        }

        /// <summary>
        /// A copy of the words holding the bits (bit i is bit i%64 of word i/64).
        /// </summary>
        public ulong[] CompactRepresentation
        {
            get { return (ulong[])_words.Clone(); }
        }

        public bool Get(int index)
        {
            if (index < 0)
            {
                throw new ArgumentOutOfRangeException("index");
            }
            int word = index / BitsPerWord;
            if (word >= _words.Length)
            {
                return false;
            }
            // Example: index 70 is word 1, tested with mask 1UL << 6.
            return (_words[word] & (1UL << (index % BitsPerWord))) != 0;
        }

        public void Set(int index, bool value)
        {
            if (index < 0)
            {
                throw new ArgumentOutOfRangeException("index");
            }
            int word = index / BitsPerWord;
            if (word >= _words.Length)
            {
                if (!value)
                {
                    return;
                }
                // Array.Resize fills the new words with zero, so every bit between the old end and
                // index stays unset.
                Array.Resize(ref _words, word + 1);
            }
            if (value)
            {
                _words[word] |= 1UL << (index % BitsPerWord);
            }
            else
            {
                _words[word] &= ~(1UL << (index % BitsPerWord));
            }
        }

        public int CountSet()
        {
            int count = 0;
            foreach (ulong w in _words)
            {
                ulong v = w;
                while (v != 0)
                {
                    // Clearing the lowest set bit on each pass runs the loop once per set bit:
                    // 0b1011 takes three passes.
                    v &= v - 1;
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Index of an unset bit (the lowest one).
        /// </summary>
        public int DetermineAnyFreeIndex()
        {
            for (int i = 0; i < _words.Length; i++)
            {
                // A full word is skipped without scanning its 64 bits.
                if (_words[i] != ulong.MaxValue)
                {
                    for (int b = 0; b < BitsPerWord; b++)
                    {
                        if ((_words[i] & (1UL << b)) == 0)
                        {
                            return i * BitsPerWord + b;
                        }
                    }
                }
            }
            // With no gap, the first index past the stored words is free, because reads there
            // return false; an empty array gives 0.
            return _words.Length * BitsPerWord;
        }

        /// <summary>
        /// Index of a set bit (the lowest one), -1 if no bit is set.
        /// </summary>
        public int DetermineAnySetIndex()
        {
            for (int i = 0; i < _words.Length; i++)
            {
                if (_words[i] != 0)
                {
                    for (int b = 0; b < BitsPerWord; b++)
                    {
                        if ((_words[i] & (1UL << b)) != 0)
                        {
                            return i * BitsPerWord + b;
                        }
                    }
                }
            }
            return -1;
        }
    }
}
