/*
 * Text headers as a bare enumerable interface plus a dictionary-backed class that adds a name
 * indexer; code holding only the interface can enumerate headers but not look one up by name.
 */
using System.Collections;
using System.Collections.Generic;

namespace IF.APM.Client.Abstractions
{
    /// <summary>Text headers sent with, or received on, a message.</summary>
    public interface IMessageHeaders : IEnumerable<KeyValuePair<string, string>>
    {
    }

    public class MessageHeaders : IMessageHeaders
    {
        private readonly Dictionary<string, string> _headers;

        public MessageHeaders()
            : this(new Dictionary<string, string>())
        {
        }

        public MessageHeaders(Dictionary<string, string> headers)
        {
            // A null dictionary becomes an empty one; a given dictionary is kept as is, not
            // copied, so changes through either side are shared.
            _headers = headers ?? new Dictionary<string, string>();
        }

        /// <summary>A missing header reads as null.</summary>
        public string this[string name]
        {
            // Lookups use the dictionary's comparer, which for the parameterless constructor is
            // the default, case-sensitive one.
            get => _headers.TryGetValue(name, out var value) ? value : null;
            // Setting overwrites any earlier value; setting null stores a null value, so the name
            // still appears when enumerating.
            set => _headers[name] = value;
        }

        public IEnumerator<KeyValuePair<string, string>> GetEnumerator() => _headers.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
