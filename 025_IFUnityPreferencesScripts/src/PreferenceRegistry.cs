using System;
using System.Collections.Generic;

namespace IF.Unity.Preferences.Scripts
{
    /// <summary>
    /// The parameters somebody can be asked about, and nothing else.
    ///
    /// Built by the caller and handed to whichever window draws it.
    /// Keys are compared without regard to case.
    /// </summary>
    public class PreferenceRegistry
    {
        /// <summary>
        /// Case-insensitive: "Volume" and "volume" are the same key and the second is refused.
        /// </summary>
        private readonly Dictionary<string, PreferenceDescriptor> _byKey =
            new Dictionary<string, PreferenceDescriptor>(StringComparer.OrdinalIgnoreCase);

        private readonly List<PreferenceDescriptor> _inOrder = new List<PreferenceDescriptor>();

        /// <summary>
        /// Declaration order, which AgentWritable also keeps.
        /// </summary>
        public IReadOnlyList<PreferenceDescriptor> All => _inOrder;

        public int Count => _inOrder.Count;

        /// <summary>
        /// Throws rather than overwriting. Two entries sharing a key is
        /// a defect, and one silently shadowing the other would hide it.
        /// </summary>
        public PreferenceRegistry Add(PreferenceDescriptor descriptor)
        {
            if (descriptor == null) throw new ArgumentNullException(nameof(descriptor));
            if (string.IsNullOrWhiteSpace(descriptor.Key))
                throw new ArgumentException("A preference descriptor needs a key.", nameof(descriptor));
            if (_byKey.ContainsKey(descriptor.Key))
                throw new ArgumentException(
                    $"'{descriptor.Key}' is already declared. Keys are the identity a saved file and a tool call address, so two of them is a defect rather than an override.",
                    nameof(descriptor));

            // Both collections are updated together only after every check passes, so a refused
            // add leaves neither changed.
            _byKey.Add(descriptor.Key, descriptor);
            _inOrder.Add(descriptor);
            return this;
        }

        public bool TryGet(string key, out PreferenceDescriptor descriptor)
        {
            // A blank key is answered false rather than handed to the dictionary.
            if (string.IsNullOrWhiteSpace(key))
            {
                descriptor = null;
                return false;
            }
            return _byKey.TryGetValue(key, out descriptor);
        }

        public IReadOnlyList<PreferenceDescriptor> AgentWritable()
        {
            var list = new List<PreferenceDescriptor>();
            for (int i = 0; i < _inOrder.Count; i++)
                if (_inOrder[i].AgentWritable) list.Add(_inOrder[i]);
            return list;
        }

        /// <summary>
        /// A category's sections in the order a reader will meet them:
        /// by the smallest <see cref="PreferenceDescriptor.Order"/> any
        /// of its parameters carries there, a heading being a property
        /// of its parameters rather than of the category.
        /// </summary>
        public IReadOnlyList<string> SectionsIn(PreferenceCategory category)
        {
            var sections = new List<string>();
            // A copy is sorted so All keeps declaration order. Example: a section whose parameters
            // have Order 5 and 1 is placed by 1, before one whose lowest is 3.
            var ordered = new List<PreferenceDescriptor>(_inOrder);
            ordered.Sort((a, b) => a.Order.CompareTo(b.Order));

            for (int i = 0; i < ordered.Count; i++)
            {
                if (ordered[i].Category != category) continue;
                // Null and empty sections are the same heading.
                string section = ordered[i].Section ?? string.Empty;
                if (!sections.Contains(section)) sections.Add(section);
            }
            return sections;
        }
    }
}
