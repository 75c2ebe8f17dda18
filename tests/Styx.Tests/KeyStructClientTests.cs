/*
 * Tests that KeyStructClient rejects key parts longer than the key bits, reports the bits left for
 * valid keys, and encrypts with the public key.
 */
using System;
using Com.Torbevex.Styx;
using Xunit;

namespace Styx.Tests
{
    public class KeyStructClientTests
    {
        [Fact]
        public void PartsLongerThanTheKeyBitsThrow()
        {
            // One hex digit '1' (1 bit) followed by 25 zero digits (100 bits) makes 101 bits, one
            // more than the 100 allowed.
            string bits101 = "1" + new string('0', 25);
            Assert.Equal("KeyStructClient - n too long", Assert.Throws<Exception>(() => new KeyStructClient(bits101, "3", 100, "FF", false)).Message);
            Assert.Equal("KeyStructClient - e too long", Assert.Throws<Exception>(() => new KeyStructClient("BB", bits101, 100, "FF", false)).Message);
        }

        [Fact]
        public void BitsForKeysAreWhatTheValidationKeyLeaves()
        {
            Assert.Equal(83, new KeyStructClient("BB", "7", 100, "FFFF", false).NumBits4ValidKeys);
        }

        [Fact]
        public void EncryptsWithThePublicKey()
        {
            var client = new KeyStructClient("BB", "7", 100, "1", false);
            // Here n is 0xBB = 187 and e = 7. 88^7 mod 187 = 11, which is "B" in hex.
            Assert.Equal("B", client.EncryptWithPublicKey(new BigInteger("88", 10)).ToStringHexadecimal());
        }
    }
}
