/*
 * String helpers: a SHA-256 hex digest, and passphrase-based encryption and decryption with
 * Rijndael. Encrypt derives a key from the passphrase with a fresh random salt, generates a random
 * IV, and prepends both to the ciphertext before Base64-encoding. Decrypt splits the same layout
 * back apart, so the two methods must keep the same constants.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace weldeLix.Tools
{
    public static class Security
    {
        /// <summary>
        /// Used as block size, key size and the length of salt and IV: 256 bits, 32 bytes.
        /// </summary>
        private const int Keysize = 256;
        private const int DerivationIterations = 1000;

        /// <summary>
        /// Hashes the UTF-8 bytes and returns 64 lowercase hex characters, two per byte.
        /// </summary>
        public static string Sha256(string password)
        {
            using (SHA256Managed sha = new SHA256Managed())
            {
                StringBuilder sb = new StringBuilder();
                var hash_bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(password), 0, Encoding.UTF8.GetByteCount(password));
                foreach (byte b in hash_bytes)
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Output layout: 32 salt bytes, 32 IV bytes, then the ciphertext, all Base64-encoded.
        /// PKCS7 pads to whole 32-byte blocks, so a 5-byte plaintext gives 32 ciphertext bytes, 96
        /// bytes in all, and 128 Base64 characters.
        /// </summary>
        public static async Task<string> Encrypt(string plainText, string passPhrase)
        {
            return await Task.Run(() =>
            {
                var saltStringBytes = Generate256BitsOfRandomEntropy();
                var ivStringBytes = Generate256BitsOfRandomEntropy();
                byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);

                using (var password = new Rfc2898DeriveBytes(passPhrase, saltStringBytes, DerivationIterations))
                {
                    var keyBytes = password.GetBytes(Keysize / 8);
                    using (var symmetricKey = new RijndaelManaged())
                    {
                        // A 256-bit block is Rijndael's wider block; the 32-byte IV must match it.
                        symmetricKey.BlockSize = Keysize;
                        symmetricKey.Mode = CipherMode.CBC;
                        symmetricKey.Padding = PaddingMode.PKCS7;

                        using (var encryptor = symmetricKey.CreateEncryptor(keyBytes, ivStringBytes))
                        {
                            using (var memoryStream = new MemoryStream())
                            {
                                using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                                {
                                    cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                                    // FlushFinalBlock writes the padded last block before the
                                    // memory stream is read.
                                    cryptoStream.FlushFinalBlock();
                                    var cipherTextBytes = saltStringBytes;
                                    cipherTextBytes = cipherTextBytes.Concat(ivStringBytes).ToArray();
                                    cipherTextBytes = cipherTextBytes.Concat(memoryStream.ToArray()).ToArray();
                                    memoryStream.Close();
                                    cryptoStream.Close();
                                    return Convert.ToBase64String(cipherTextBytes);
                                }
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Reverses Encrypt's layout: the first 32 bytes are the salt, the next 32 the IV and the
        /// rest the ciphertext. A wrong passphrase or a changed input makes the decryptor or the
        /// Base64 decoding throw.
        /// </summary>
        public static async Task<string> Decrypt(string cipherText, string passPhrase)
        {
            return await Task.Run(() =>
            {
                var cipherTextBytesWithSaltAndIv = Convert.FromBase64String(cipherText);
                var saltStringBytes = cipherTextBytesWithSaltAndIv.Take(Keysize / 8).ToArray();
                var ivStringBytes = cipherTextBytesWithSaltAndIv.Skip(Keysize / 8).Take(Keysize / 8).ToArray();
                var cipherTextBytes = cipherTextBytesWithSaltAndIv.Skip((Keysize / 8) * 2).Take(cipherTextBytesWithSaltAndIv.Length - ((Keysize / 8) * 2)).ToArray();
                using (var password = new Rfc2898DeriveBytes(passPhrase, saltStringBytes, DerivationIterations))
                {
                    var keyBytes = password.GetBytes(Keysize / 8);
                    using (var symmetricKey = new RijndaelManaged())
                    {
                        symmetricKey.BlockSize = Keysize;
                        symmetricKey.Mode = CipherMode.CBC;
                        symmetricKey.Padding = PaddingMode.PKCS7;
                        using (var decryptor = symmetricKey.CreateDecryptor(keyBytes, ivStringBytes))
                        {
                            using (var memoryStream = new MemoryStream(cipherTextBytes))
                            {
                                using (var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                                {
                                    // Plaintext is never longer than the padded ciphertext, so a
                                    // buffer of that length is large enough.
                                    var plainTextBytes = new byte[cipherTextBytes.Length];
                                    var decryptedByteCount = 0;
                                    int read;
                                    // Reads repeatedly until the stream returns zero, because one
                                    // Read may return fewer bytes than asked for.
                                    while ((read = cryptoStream.Read(plainTextBytes, decryptedByteCount, plainTextBytes.Length - decryptedByteCount)) > 0)
                                    {
                                        decryptedByteCount += read;
                                    }
                                    memoryStream.Close();
                                    cryptoStream.Close();
                                    return Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);
                                }
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Fills 32 bytes from the cryptographic random generator, used for both salt and IV.
        /// </summary>
        private static byte[] Generate256BitsOfRandomEntropy()
        {
            var randomBytes = new byte[32];
            using (var rngCsp = new RNGCryptoServiceProvider())
            {
                rngCsp.GetBytes(randomBytes);
            }
            return randomBytes;
        }
    }
}
