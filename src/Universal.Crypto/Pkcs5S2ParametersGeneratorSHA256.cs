/*
 * Implements PBKDF2 with HMAC-SHA256 by subclassing BouncyCastle's PKCS#5 scheme 2 generator and
 * replacing its key derivation. The caller first calls Init, which stores the password, salt and
 * iteration count in the base fields mPassword, mSalt and mIterationCount. It then calls one of
 * the GenerateDerived methods. These convert bit sizes to bytes, call GenerateDerivedKey, and wrap
 * the bytes as a key or as a key plus IV. The one HMAC instance is re-keyed for every block and
 * every iteration.
 */
using System;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace Universal.Crypto
{
    // Didn't find a way to set SHA256 for Pkcs5S2ParameterGenerator
    public class Pkcs5S2ParametersGeneratorSHA256 : Pkcs5S2ParametersGenerator
    {
        /// <summary>
        /// HMAC-SHA256, so each derived block is 32 bytes.
        /// </summary>
        private readonly IMac _hMac = new HMac(new Sha256Digest());

        public Pkcs5S2ParametersGeneratorSHA256()
        { }


        /*
        * generate a block of the derived key
        */
        private void F(
        byte[] P,
        byte[] S,
        int c,
        byte[] iBuf,
        byte[] outBytes,
        int outOff)
        {
            // U1 = HMAC(P, S followed by INT(i)) goes into state and is copied to the output. Each
            // later round computes U_n = HMAC(P, U_n-1) and XORs it in, giving T_i = U1 xor ...
            // xor Uc.
            var state = new byte[_hMac.GetMacSize()];
            ICipherParameters param = new KeyParameter(P);

            _hMac.Init(param);

            // With a null salt, U1 covers only the block counter.
            if (S != null)
            {
                _hMac.BlockUpdate(S, 0, S.Length);
            }

            _hMac.BlockUpdate(iBuf, 0, iBuf.Length);
            _hMac.DoFinal(state, 0);

            Array.Copy(state, 0, outBytes, outOff, state.Length);

            /*
            * do the iterations
            */
            for (var count = 1; count != c; count++)
            {
                // The loop runs c-1 times because U1 already counts as one iteration: c = 1 gives
                // just U1, and c = 1000 adds 999 more rounds.
                _hMac.Init(param);
                _hMac.BlockUpdate(state, 0, state.Length);
                _hMac.DoFinal(state, 0);

                for (var j = 0; j != state.Length; j++)
                {
                    outBytes[outOff + j] ^= state[j];
                }
            }
        }

        /// <summary>
        /// Writes i as 4 big-endian bytes; i = 1 gives 00 00 00 01.
        /// </summary>
        private void IntToOctet(byte[] Buffer, int i)
        {
            Buffer[0] = (byte)((uint)i >> 24);
            Buffer[1] = (byte)((uint)i >> 16);
            Buffer[2] = (byte)((uint)i >> 8);
            Buffer[3] = (byte)i;
        }

        private byte[] GenerateDerivedKey(
            int dkLen)
        {
            var hLen = _hMac.GetMacSize();
            // l = ceil(dkLen / 32). dkLen 32 gives l = 1; dkLen 48 gives l = 2 and a 64-byte
            // buffer.
            var l = (dkLen + hLen - 1) / hLen;
            var iBuf = new byte[4];
            var outBytes = new byte[l * hLen];
            for (var i = 1; i <= l; i++)
            {
                /*
                * encode i into counter buffer
                */
                IntToOctet(iBuf, i);

                /*
                * run the PRF
                */
                F(this.mPassword, this.mSalt, this.mIterationCount, iBuf, outBytes, (i - 1) * hLen);
            }

            // The full l*32-byte buffer is returned, which can be longer than requested; callers
            // take only the prefix they need.
            return outBytes;
        }

        /**
        * generate a key parameter for use with a MAC derived from the password,
        * salt, and iteration count we are currently initialised with.
        *
        * @param keySize the size of the key we want (in bits)
        * @return a KeyParameter object.
        * @exception ArgumentException
        */
        [Obsolete("Use version with 'algorithm' parameter")]
        public override ICipherParameters GenerateDerivedParameters(int keySize)
        {
            // This obsolete overload returns the same plain KeyParameter as
            // GenerateDerivedMacParameters.
            return GenerateDerivedMacParameters(keySize);
        }

        public override ICipherParameters GenerateDerivedParameters(string algorithm, int keySize)
        {
            // Integer division turns bits into bytes and drops any remainder: 260 bits give 32
            // bytes.
            keySize = keySize / 8;
            var dKey = GenerateDerivedKey(keySize);

            // ParameterUtilities builds a key parameter suited to the algorithm name from the
            // first keySize bytes.
            return ParameterUtilities.CreateKeyParameter(algorithm, dKey, 0, keySize);
        }

        [Obsolete("Use version with 'algorithm' parameter")]
        public override ICipherParameters GenerateDerivedParameters(int keySize, int ivSize)
        {
            keySize = keySize / 8;
            ivSize = ivSize / 8;

            // Key and IV come from one derived stream. With 256 and 128 bits, 48 bytes are
            // derived: bytes 0..31 form the key and 32..47 the IV.
            var dKey = GenerateDerivedKey(keySize + ivSize);

            return new ParametersWithIV(new KeyParameter(dKey, 0, keySize), dKey, keySize, ivSize);
        }

        public override ICipherParameters GenerateDerivedParameters(string algorithm, int keySize, int ivSize)
        {
            keySize = keySize / 8;
            ivSize = ivSize / 8;

            var dKey = GenerateDerivedKey(keySize + ivSize);
            var key = ParameterUtilities.CreateKeyParameter(algorithm, dKey, 0, keySize);

            // Same key-then-IV split, but the key parameter is built for the named algorithm.
            return new ParametersWithIV(key, dKey, keySize, ivSize);
        }

        public override ICipherParameters GenerateDerivedMacParameters(int keySize)
        {
            keySize = keySize / 8;
            // Returns a plain KeyParameter over the first keySize bytes.
            var dKey = GenerateDerivedKey(keySize);

            return new KeyParameter(dKey, 0, keySize);
        }
    }
}
