/*
 * Decrypts AES ciphertext with a caller-supplied key and IV and returns the plaintext as a string;
 * the key must be 16, 24 or 32 bytes and the IV 16 bytes, or setting them throws.
 */
using System.IO;
using System.Security.Cryptography;

namespace DDEngine
{
    public class CommonTask
    {
        /// <summary>
        /// Decrypts AES (CBC, PKCS7) bytes into text
        /// </summary>
        public string DecryptStringFromBytes_Aes(byte[] CipherText, byte[] Key, byte[] IV)
        {
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = Key;
                aesAlg.IV = IV;
                ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                using (MemoryStream msDecrypt = new MemoryStream(CipherText))
                using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                {
                    // With a wrong key or IV, decryption usually fails the padding check, and
                    // ReadToEnd throws a CryptographicException.
                    return srDecrypt.ReadToEnd();
                }
            }
        }
    }
}
