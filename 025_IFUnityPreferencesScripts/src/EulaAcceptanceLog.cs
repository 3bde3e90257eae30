using System.Collections.Generic;

namespace IF.Unity.Preferences.Scripts
{
    /// <summary>
    /// The stored shape of the acceptance records.
    /// </summary>
    public class EulaAcceptanceLog
    {
        /// <summary>
        /// Initialised so a freshly created or deserialised-empty log never holds a null list.
        /// </summary>
        public List<EulaAcceptanceRecord> Acceptances = new List<EulaAcceptanceRecord>();
    }
}
