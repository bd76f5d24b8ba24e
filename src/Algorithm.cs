namespace DDEngine
{
    /// <summary>
    /// Checksums that a match can be validated with
    /// </summary>
    public class Algorithm
    {
        /// <summary>
        /// Luhn check of the digits in Value (card numbers); other characters are skipped
        /// </summary>
        public bool Luhn(string Value)
        {
            int iSum = 0;
            int iDigits = 0;
            for (int i = Value.Length - 1; i >= 0; i--)
            {
                if (Value[i] < '0' || Value[i] > '9')
                {
                    continue;
                }
                int iDigit = Value[i] - '0';
                if (iDigits % 2 == 1)
                {
                    iDigit *= 2;
                    if (iDigit > 9)
                    {
                        iDigit -= 9;
                    }
                }
                iSum += iDigit;
                iDigits++;
            }
            return iDigits > 1 && iSum % 10 == 0;
        }
    }
}
