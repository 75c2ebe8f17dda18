/*
 * Parses a public modulus N, exponent E and a validation value from hexadecimal strings, and
 * raises numbers to E modulo N. The constructor derives a key bit budget, rejects oversized N or
 * E, and can optionally pause.
 */
using System;
using System.Threading;


namespace Com.Torbevex.Styx
{
    class KeyStructClient
    {
        public BigInteger N;
        public BigInteger E;
        public BigInteger ValidationKey;
        public int NumBits4ValidKeys;
        public KeyStructClient(string nHex, string eHex, int BITS4KEYS, string validationHex, bool d)
        {
            N = new BigInteger(nHex, 16);
            E = new BigInteger(eHex, 16);
            ValidationKey = new BigInteger(validationHex, 16);               
            // For example, BITS4KEYS 1024 and a validation bitCount() of 32 give 991.
            NumBits4ValidKeys = BITS4KEYS-1-ValidationKey.bitCount();

            if (E.bitCount() > BITS4KEYS) { throw new System.Exception("KeyStructClient - e too long"); }
            if (N.bitCount() > BITS4KEYS) { throw new System.Exception("KeyStructClient - n too long"); }
            // When d is true, construction blocks for 333 ms.
            if (d) { Thread.Sleep(333); }
        }
        public BigInteger EncryptWithPublicKey(BigInteger pIn)
        {
            // Computes pIn^E mod N.
            return pIn.modPow(E, N);
        }
        public override string ToString()
        {
            return string.Format("\tN={0}\n\tE={1}\n\tValidation={2}\n\tnumber bits for key={3}\n", N.ToStringHexadecimal(), E.ToStringHexadecimal(), ValidationKey.ToStringHexadecimal(), NumBits4ValidKeys);      
        }
    }
}
