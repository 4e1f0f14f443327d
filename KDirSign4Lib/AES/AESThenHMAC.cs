using System;
using System.Linq;
using System.Security.Cryptography;

namespace AES
{
    /// <summary>
    /// Password-based encryption: AES-256 in CBC mode, then HMAC-SHA256 over all that precedes the
    /// tag. Both keys come from the password through PBKDF2 with a random salt. Output layout:
    /// non-secret payload | salt | IV | ciphertext | tag.
    /// </summary>
    public static class AESThenHMAC
    {
        private const int SaltLength = 16;
        private const int IvLength = 16;
        private const int KeyLength = 32;
        private const int TagLength = 32;
        private const int Iterations = 100000;

        private static (byte[], byte[]) deriveKeys(string password, byte[] salt)
        {
            byte[] keys = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 2 * KeyLength);
            return (keys[..KeyLength], keys[KeyLength..]);
        }

        public static byte[] SimpleEncryptWithPassword(byte[] secretMessage, string password, byte[] nonSecretPayload = null)
        {
            byte[] salt = RandomNumberGenerator.GetBytes(SaltLength);
            byte[] iv = RandomNumberGenerator.GetBytes(IvLength);
            var (encKey, macKey) = deriveKeys(password, salt);
            using Aes aes = Aes.Create();
            aes.Key = encKey;
            byte[] body = (nonSecretPayload ?? new byte[0]).Concat(salt).Concat(iv).Concat(aes.EncryptCbc(secretMessage, iv)).ToArray();
            return body.Concat(HMACSHA256.HashData(macKey, body)).ToArray();
        }

        /// <summary>
        /// Refuses with a CryptographicException data whose tag does not match, i.e. data changed
        /// after encryption or a wrong password.
        /// </summary>
        public static byte[] SimpleDecryptWithPassword(byte[] encryptedMessage, string password, int nonSecretPayloadLength = 0)
        {
            ReadOnlySpan<byte> body = encryptedMessage.AsSpan(0, encryptedMessage.Length - TagLength);
            byte[] salt = body.Slice(nonSecretPayloadLength, SaltLength).ToArray();
            var (encKey, macKey) = deriveKeys(password, salt);
            if (!CryptographicOperations.FixedTimeEquals(HMACSHA256.HashData(macKey, body), encryptedMessage.AsSpan(body.Length)))
                throw new CryptographicException("Šifrovaná data byla změněna nebo nesouhlasí heslo");
            using Aes aes = Aes.Create();
            aes.Key = encKey;
            int ivStart = nonSecretPayloadLength + SaltLength;
            return aes.DecryptCbc(body.Slice(ivStart + IvLength), body.Slice(ivStart, IvLength));
        }
    }
}
