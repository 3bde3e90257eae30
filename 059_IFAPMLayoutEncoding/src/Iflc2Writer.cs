using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace IF.APM.Layout.Encoding
{
    /// <summary>
    /// Canonical IFLC2 bytes: the magic "IFLC2", the domain string and the environment byte, then the
    /// values in the order written. Integers are big-endian and fixed-width, a Guid is its 16 bytes in
    /// RFC 4122 order, a string is its strict UTF-8 bytes after an Int32 length, and a run is an Int32
    /// count followed by its items in ordinal key order.
    /// </summary>
    public sealed class Iflc2Writer
    {
        private static readonly byte[] Magic = { (byte)'I', (byte)'F', (byte)'L', (byte)'C', (byte)'2' };
        private readonly MemoryStream _bytes = new MemoryStream();

        public Iflc2Writer(string domain, LayoutEnvironment environment)
        {
            if (string.IsNullOrEmpty(domain)) throw new ArgumentException("A domain is required.", nameof(domain));
            if (!Enum.IsDefined(typeof(LayoutEnvironment), environment)) throw new ArgumentOutOfRangeException(nameof(environment), environment, "Unknown environment.");
            Raw(Magic).String(domain).Byte((byte)environment);
        }

        public Iflc2Writer Guid(System.Guid value) => Raw(value.ToByteArray(bigEndian: true));

        public Iflc2Writer Int32(int value) => Raw(new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value });

        public Iflc2Writer Int64(long value) => Int32((int)(value >> 32)).Int32((int)value);

        public Iflc2Writer String(string value)
        {
            var bytes = Utf8.Bytes(value ?? throw new ArgumentNullException(nameof(value)));
            return Int32(bytes.Length).Raw(bytes);
        }

        public Iflc2Writer Byte(byte value)
        {
            _bytes.WriteByte(value);
            return this;
        }

        public Iflc2Writer Raw(byte[] bytes)
        {
            _bytes.Write(bytes ?? throw new ArgumentNullException(nameof(bytes)), 0, bytes.Length);
            return this;
        }

        /// <summary>A counted run of items in ordinal key order, each written by <paramref name="write"/>.</summary>
        public Iflc2Writer Array<T>(IEnumerable<T> items, Func<T, string[]> key, Action<Iflc2Writer, T> write)
        {
            var sorted = Sorted(items, key);
            Int32(sorted.Count);
            foreach (var item in sorted) write(this, item);
            return this;
        }

        public byte[] ToArray() => _bytes.ToArray();

        public byte[] Digest() => SHA256.HashData(_bytes.ToArray());

        /// <summary>The items ordered by their key parts, compared ordinally part by part; duplicates are kept.</summary>
        public static List<T> Sorted<T>(IEnumerable<T> items, Func<T, string[]> key)
        {
            if (items == null) throw new ArgumentNullException(nameof(items));
            return items.Select(item => (Item: item, Key: key(item))).OrderBy(p => p.Key, KeyOrder.Instance).Select(p => p.Item).ToList();
        }

        private sealed class KeyOrder : IComparer<string[]>
        {
            public static readonly KeyOrder Instance = new KeyOrder();

            public int Compare(string[] x, string[] y)
            {
                for (var i = 0; i < Math.Min(x.Length, y.Length); i++)
                {
                    var order = string.CompareOrdinal(x[i], y[i]);
                    if (order != 0) return order;
                }
                return x.Length.CompareTo(y.Length);
            }
        }
    }

    public static class Guids
    {
        /// <summary>The 32-digit lowercase form.</summary>
        public static string N(Guid value) => value.ToString("N");
    }

    public static class Utf8
    {
        private static readonly System.Text.UTF8Encoding Strict = new System.Text.UTF8Encoding(false, true);

        /// <summary>The UTF-8 bytes; an unpaired surrogate throws an ArgumentException.</summary>
        public static byte[] Bytes(string value) => Strict.GetBytes(value ?? throw new ArgumentNullException(nameof(value)));
    }
}
