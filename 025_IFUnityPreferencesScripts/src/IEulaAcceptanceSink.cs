/*
 * Contracts for EULA acceptance records: a sink that records one, a store that also loads them.
 */
using System.Collections.Generic;

namespace IF.Unity.Preferences.Scripts
{
    public interface IEulaAcceptanceSink
    {
        void Record(EulaAcceptanceRecord record);
    }

    public interface IEulaAcceptanceStore : IEulaAcceptanceSink
    {
        IReadOnlyList<EulaAcceptanceRecord> Load();
    }
}
