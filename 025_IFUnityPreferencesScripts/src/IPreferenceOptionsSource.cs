using System.Collections.Generic;

namespace IF.Unity.Preferences.Scripts
{
    public interface IPreferenceOptionsSource
    {
        /// <summary>
        /// Which setting the values belong to. A string rather than an enum, so that a new source
        /// adds a key without changing this interface.
        /// </summary>
        string Key { get; }
        /// <summary>
        /// Gives the values the setting with this Key can take.
        /// </summary>
        IReadOnlyList<PreferenceOption> Options();
    }
}
