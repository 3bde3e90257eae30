using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using IF.Encryption;
using Newtonsoft.Json;

namespace IF.Unity.IO.Scripts
{
    /// <summary>
    /// Keeps objects as encrypted JSON files under one folder. The AES key is drawn once and kept in
    /// <see cref="KeyFileName"/> beside the files, so what one run writes the next can read; an edited
    /// file no longer authenticates.
    /// </summary>
    public class EncryptedFileWriter
    {
        public const string KeyFileName = ".file-key";

        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ObjectCreationHandling = ObjectCreationHandling.Replace,
        };

        public EncryptedFileWriter(string rootPath)
        {
            RootPath = rootPath;
        }

        public string RootPath { get; }

        public bool Exists(string fileName) => File.Exists(Path.Combine(RootPath, fileName));

        public void Save<T>(T value, string fileName)
        {
            Directory.CreateDirectory(RootPath);
            var plain = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value, Formatting.Indented, Settings));
            var target = Path.Combine(RootPath, fileName);
            // Written aside and moved over, so a crash mid-write never leaves half a file.
            File.WriteAllBytes(target + ".tmp", AesGcmProvider.Encrypt(plain, Key()));
            File.Move(target + ".tmp", target, true);
        }

        /// <summary>Throws when the file is missing, altered, written with another key or not JSON of T.</summary>
        public T Load<T>(string fileName)
        {
            var plain = AesGcmProvider.Decrypt(File.ReadAllBytes(Path.Combine(RootPath, fileName)), Key());
            return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(plain), Settings);
        }

        private byte[] Key()
        {
            var path = Path.Combine(RootPath, KeyFileName);
            if (File.Exists(path)) return File.ReadAllBytes(path);

            Directory.CreateDirectory(RootPath);
            var key = RandomNumberGenerator.GetBytes(32);
            File.WriteAllBytes(path, key);
            return key;
        }
    }
}
