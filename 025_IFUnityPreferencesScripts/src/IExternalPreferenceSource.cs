using System.Collections.Generic;

namespace IF.Unity.Preferences.Scripts
{
    /// <summary>
    /// Where a preference's value lives when it is not the slot its declaration names.
    ///
    /// The default is the slot on <see cref="PreferencesConfiguration"/>, and most preferences use
    /// nothing else. This exists for the few that cannot: the declaration says where the value
    /// really is rather than naming a slot the window writes to and nothing reads.
    /// </summary>
    public interface IExternalPreferenceSource
    {
        /// <summary>
        /// The key names the setting this source answers for, in the same form as a descriptor's
        /// Key, such as "assistant.voice".
        /// </summary>
        string Key { get; }

        /// <summary>The current value. Null when there is none to report.</summary>
        object Read();

        /// <summary>Applies a value. False when the source does not take one.</summary>
        bool Write(object value);

        /// <summary>Every value the setting can take, for a source that draws its own control.</summary>
        IReadOnlyList<PreferenceOption> Options();
    }
}
