using System;
using System.Security.Cryptography;

namespace IF.Encryption
{
    /// <summary>
    /// AES-GCM over a whole body. The sealed form is nonce (12 bytes), ciphertext, tag (16 bytes); a fresh nonce is
    /// drawn for every call.
    /// </summary>
    public static class AesGcmProvider
    {
        private const int NonceSize = 12;
        private const int TagSize = 16;

        public static byte[] Encrypt(byte[] plain, byte[] key)
        {
            var sealedBytes = new byte[NonceSize + plain.Length + TagSize];
            var nonce = sealedBytes.AsSpan(0, NonceSize);
            RandomNumberGenerator.Fill(nonce);
            using (var aes = new AesGcm(key, TagSize))
            {
                aes.Encrypt(nonce, plain, sealedBytes.AsSpan(NonceSize, plain.Length), sealedBytes.AsSpan(NonceSize + plain.Length));
            }

            return sealedBytes;
        }

        /// <summary>Throws <see cref="CryptographicException"/> for a wrong key or altered or truncated bytes.</summary>
        public static byte[] Decrypt(byte[] cipher, byte[] key)
        {
            if (cipher == null || cipher.Length < NonceSize + TagSize)
                throw new CryptographicException("The body is too short to be encrypted.");

            var plain = new byte[cipher.Length - NonceSize - TagSize];
            using (var aes = new AesGcm(key, TagSize))
            {
                aes.Decrypt(cipher.AsSpan(0, NonceSize), cipher.AsSpan(NonceSize, plain.Length), cipher.AsSpan(NonceSize + plain.Length), plain);
            }

            return plain;
        }
    }
}
