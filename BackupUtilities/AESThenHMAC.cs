/*
 * Encrypts a string under a password so that any change to the result can be detected, and
 * reverses this. Encryption draws two keys from the one password with PBKDF2, each under a fresh
 * random salt, encrypts with AES under a random IV, and appends an HMAC-SHA256 tag over all bytes
 * written before it. Decryption reads both salts back at fixed offsets, derives the same keys
 * again and checks the tag before it decrypts anything. The caller must pass the same non-secret
 * payload length to decryption as the payload bytes given to encryption, since the offsets are
 * computed from it.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BackupUtilities
{
    /// <summary>
    /// Authenticated encryption of strings with a password: AES-256-CBC, then HMAC-SHA256 over
    /// the payload, IV and cipher text. Both keys come from the password by PBKDF2, each with
    /// its own salt carried in the message. Message layout (base64):
    /// [non-secret payload][crypt salt][auth salt][IV][cipher text][tag].
    /// </summary>
    public static class AESThenHMAC
    {
        /// <summary>
        /// These sizes and the iteration count must be the same when encrypting and decrypting;
        /// changing any of them makes messages written earlier unreadable.
        /// </summary>
        private const int mBlockBitSize = 128;
        private const int mKeyBitSize = 256;
        private const int mSaltBitSize = 64;
        private const int mIterations = 10000;

        /// <summary>
        /// Encrypts a UTF8 string with keys derived from the password; null when there is nothing to encrypt.
        /// </summary>
        public static string SimpleEncryptWithPassword(string secretMessage, string password, byte[] nonSecretPayload = null)
        {
            if (string.IsNullOrEmpty(secretMessage) || string.IsNullOrEmpty(password))
            {
                return null;
            }
            // With no payload the message starts directly with the crypt salt.
            nonSecretPayload = nonSecretPayload ?? new byte[0];
            byte[] cryptSalt;
            byte[] authSalt;
            // Each call makes its own random salt, so the two keys differ even though they come
            // from the same password.
            byte[] cryptKey = DeriveKey(password, out cryptSalt);
            byte[] authKey = DeriveKey(password, out authSalt);

            using (var aes = new AesManaged { KeySize = mKeyBitSize, BlockSize = mBlockBitSize, Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7 })
            {
                // A new random IV for each message gives different cipher text when the same text
                // is encrypted twice.
                aes.GenerateIV();
                byte[] cipherText;
                using (ICryptoTransform encryptor = aes.CreateEncryptor(cryptKey, aes.IV))
                {
                    byte[] plain = Encoding.UTF8.GetBytes(secretMessage);
                    cipherText = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                }
                using (var stream = new MemoryStream())
                {
                    stream.Write(nonSecretPayload, 0, nonSecretPayload.Length);
                    stream.Write(cryptSalt, 0, cryptSalt.Length);
                    stream.Write(authSalt, 0, authSalt.Length);
                    stream.Write(aes.IV, 0, aes.IV.Length);
                    stream.Write(cipherText, 0, cipherText.Length);
                    using (var hmac = new HMACSHA256(authKey))
                    {
                        // stream.ToArray() is taken before the tag is written, so the tag covers
                        // payload, both salts, IV and cipher text, but not itself.
                        byte[] tag = hmac.ComputeHash(stream.ToArray());
                        stream.Write(tag, 0, tag.Length);
                    }
                    return Convert.ToBase64String(stream.ToArray());
                }
            }
        }

        /// <summary>
        /// Decrypts a message of SimpleEncryptWithPassword; null when the text was altered, the
        /// password is wrong or the text is no such message.
        /// </summary>
        public static string SimpleDecryptWithPassword(string encryptedMessage, string password, int nonSecretPayloadLength = 0)
        {
            if (string.IsNullOrEmpty(encryptedMessage) || string.IsNullOrEmpty(password))
            {
                return null;
            }
            try
            {
                byte[] message = Convert.FromBase64String(encryptedMessage);
                // Salt 8 bytes, IV 16, tag 32; with no payload the header is 0 + 2 * 8 + 16 = 32
                // bytes.
                int saltLength = mSaltBitSize / 8;
                int ivLength = mBlockBitSize / 8;
                int tagLength = 32;
                int headerLength = nonSecretPayloadLength + 2 * saltLength + ivLength;
                // PKCS7 always yields at least one 16-byte block, so a real message is at least 32
                // + 32 + 16 = 80 bytes.
                if (message.Length < headerLength + tagLength + ivLength)
                {
                    return null;
                }
                byte[] cryptSalt = new byte[saltLength];
                byte[] authSalt = new byte[saltLength];
                Array.Copy(message, nonSecretPayloadLength, cryptSalt, 0, saltLength);
                Array.Copy(message, nonSecretPayloadLength + saltLength, authSalt, 0, saltLength);

                // The tag is checked first, so a wrong password or altered text returns null
                // before any decryption.
                using (var hmac = new HMACSHA256(DeriveKey(password, authSalt)))
                {
                    // The tag is the last 32 bytes; the hash covers everything before them.
                    byte[] tag = hmac.ComputeHash(message, 0, message.Length - tagLength);
                    // Compare the whole tag, so the time taken tells nothing of where it differs
                    int diff = 0;
                    for (int i = 0; i < tagLength; i++)
                    {
                        diff |= tag[i] ^ message[message.Length - tagLength + i];
                    }
                    if (diff != 0)
                    {
                        return null;
                    }
                }

                using (var aes = new AesManaged { KeySize = mKeyBitSize, BlockSize = mBlockBitSize, Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7 })
                {
                    byte[] iv = new byte[ivLength];
                    // The IV lies just before the cipher text, at offset headerLength - 16.
                    Array.Copy(message, headerLength - ivLength, iv, 0, ivLength);
                    using (ICryptoTransform decryptor = aes.CreateDecryptor(DeriveKey(password, cryptSalt), iv))
                    {
                        // The cipher text is what lies between header and tag; an 80-byte message
                        // with no payload holds 80 - 32 - 32 = 16 bytes.
                        byte[] plain = decryptor.TransformFinalBlock(message, headerLength, message.Length - headerLength - tagLength);
                        return Encoding.UTF8.GetString(plain);
                    }
                }
            }
            catch (Exception)
            {
                // Bad base64, a payload length that doesn't fit and bad padding all end here as
                // null.
                return null;
            }
        }

        private static byte[] DeriveKey(string password, out byte[] salt)
        {
            // This overload makes a random 8-byte salt itself; the key is 32 bytes after 10000
            // iterations.
            using (var generator = new Rfc2898DeriveBytes(password, mSaltBitSize / 8, mIterations))
            {
                salt = generator.Salt;
                return generator.GetBytes(mKeyBitSize / 8);
            }
        }

        /// <summary>
        /// Used on decryption with the salt read from the message; the same salt, iterations and
        /// length give back the key made on encryption.
        /// </summary>
        private static byte[] DeriveKey(string password, byte[] salt)
        {
            using (var generator = new Rfc2898DeriveBytes(password, salt, mIterations))
            {
                return generator.GetBytes(mKeyBitSize / 8);
            }
        }
    }
}
