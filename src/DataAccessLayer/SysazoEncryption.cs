using System;
using DDEngine;

namespace DataAccessLayer
{
    public class SysazoEncryption
    {
        /// <summary>
        /// Decodes a stored password: base64 of AES bytes, with the key and vector that the profile uses for encrypted patterns
        /// </summary>
        public static string DecryptString(string Text)
        {
            byte[] Key = Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=");
            byte[] Vector = Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAA==");

            return new CommonTask().DecryptStringFromBytes_Aes(Convert.FromBase64String(Text), Key, Vector);
        }
    }
}
