namespace Com.Torbevex.Styx
{
    /// <summary>
    /// A non-negative integer of any size for the key check, on System.Numerics.BigInteger.
    /// </summary>
    class BigInteger
    {
        private const string DIGITS = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        private readonly System.Numerics.BigInteger value;

        private BigInteger(System.Numerics.BigInteger value)
        {
            this.value = value;
        }

        /// <summary>
        /// Digits of the radix (up to 36), letters in any case; anything else throws.
        /// </summary>
        public BigInteger(string digits, int radix)
        {
            if (digits.Length == 0)
            {
                throw new System.FormatException("No digits");
            }
            foreach (char c in digits)
            {
                int digit = DIGITS.IndexOf(char.ToUpperInvariant(c));
                if (digit < 0 || digit >= radix)
                {
                    throw new System.FormatException("Invalid digit '" + c + "' for radix " + radix);
                }
                value = value * radix + digit;
            }
        }

        /// <summary>
        /// The number of bits up to the highest one bit: 0xFF gives 8.
        /// </summary>
        public int bitCount()
        {
            int bits = 0;
            for (var rest = value; rest > 0; rest >>= 1)
            {
                bits++;
            }
            return bits;
        }

        public BigInteger modPow(BigInteger exponent, BigInteger modulus)
        {
            return new BigInteger(System.Numerics.BigInteger.ModPow(value, exponent.value, modulus.value));
        }

        public BigInteger shiftRight(int bits)
        {
            return new BigInteger(value >> bits);
        }

        public bool equals(BigInteger other)
        {
            return value == other.value;
        }

        public string ToStringHexadecimal()
        {
            // The framework puts a 0 before a leading digit of 8 or more to mark the sign.
            string hex = value.ToString("X").TrimStart('0');
            return hex.Length == 0 ? "0" : hex;
        }
    }
}
