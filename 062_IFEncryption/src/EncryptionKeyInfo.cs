using System;

namespace IF.Encryption
{
    /// <summary>A symmetric key and the version number senders put in the "ekv" header.</summary>
    public class EncryptionKeyInfo
    {
        public EncryptionKeyInfo(int keyVersion, byte[] keyBytes)
        {
            Version = keyVersion;
            Key = keyBytes ?? throw new ArgumentNullException(nameof(keyBytes));
        }

        public int Version { get; }

        public byte[] Key { get; }
    }
}
