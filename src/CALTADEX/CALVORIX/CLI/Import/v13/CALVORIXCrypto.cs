/*
 * Decrypts and encrypts base64 text with Rijndael in CBC mode. The constructor derives a 32-byte
 * key once with Rfc2898DeriveBytes at 1000 iterations from two fixed byte strings, and it sets a
 * fixed IV. Encrypt and Decrypt share that key and IV, so text encrypted by one instance decrypts
 * with any other instance.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;


namespace CALTADEX.CALVORIX.CLI.Import.v13
{
    public class CALVORIXCrypto
    {
        private readonly Rfc2898DeriveBytes _DeriveBytes;

        private readonly byte[] _InitVectorBytes;

        private readonly byte[] _KeyBytes;

        public CALVORIXCrypto(String password = null)
        {
            var saltBytes = Encoding.UTF8.GetBytes("<SALT-PLACEHOLDER>");
            var secretKeyBytes = Encoding.UTF8.GetBytes("<SECRET-KEY-PLACEHOLDER>");
            _DeriveBytes = new Rfc2898DeriveBytes(saltBytes, secretKeyBytes, 1000);
            _InitVectorBytes = Encoding.UTF8.GetBytes("<IV-PLACEHOLDER>");
            _KeyBytes = _DeriveBytes.GetBytes(32);
        }

        /// <summary>
        /// A bad base64 string throws FormatException, which is not caught here, while a
        /// CryptographicException, such as one from bad padding, yields an empty string. The buffer
        /// is sized to the ciphertext, which is never shorter than the padded-off plaintext.
        /// </summary>
        public string Decrypt(string encryptedText)
        {
            var encryptedBytes = Convert.FromBase64String(encryptedText);
            var symmetricKey = new RijndaelManaged { Mode = CipherMode.CBC };
            try
            {
                using (var decryptor = symmetricKey.CreateDecryptor(_KeyBytes, _InitVectorBytes))
                {
                    using (var memoryStream = new MemoryStream(encryptedBytes))
                    {
                        using (var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                        {
                            var plainTextBytes = new Byte[encryptedBytes.Length];
                            var decryptedByteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);
                            return Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);
                        }
                    }
                }
            }
            catch (CryptographicException)
            {
                return string.Empty;
            }
        }

        public string Encrypt(string plainText)
        {
            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            var symmetricKey = new RijndaelManaged {Mode = CipherMode.CBC};
            using (var encryptor = symmetricKey.CreateEncryptor(_KeyBytes, _InitVectorBytes))
            {
                using (var memoryStream = new MemoryStream())
                {
                    using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                    {
                        cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                        // Writes the final padded block; without it, memoryStream would lack the
                        // last block and the output could not be decrypted.
                        cryptoStream.FlushFinalBlock();
                        return Convert.ToBase64String(memoryStream.ToArray());
                    }
                }
            }
        }
    }
}
