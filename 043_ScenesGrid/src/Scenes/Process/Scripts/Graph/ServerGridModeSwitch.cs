using System;

namespace Scenes.Grid.Scenes.Process.Scripts.Graph
{
    /// <summary>
    ///     Tears a mounted grid down and back up when the server-owned setting changes. Does nothing
    ///     when the value did not change.
    /// </summary>
    public sealed class ServerGridModeSwitch
    {
        public ServerGridModeSwitch(bool serverOwned = false)
        {
            IsServerOwned = serverOwned;
        }

        public bool IsServerOwned { get; private set; }

        /// <summary>True when the value actually changed and the mount was rebuilt.</summary>
        public bool Set(bool serverOwned, IServerGridModeHost host)
        {
            if (host == null)
                throw new ArgumentNullException(nameof(host));
            // A repeated value is a no-op, so the host is never torn down without a real change.
            if (serverOwned == IsServerOwned)
                return false;

            // The flag is set before host calls, so a throwing host leaves the new value recorded.
            IsServerOwned = serverOwned;
            // Tear down first, then install or uninstall the server path, then restart inference.
            host.TearDownFacilities(serverOwned);
            if (serverOwned) host.InstallServerPath();
            else host.UninstallServerPath();
            host.RestartStateInference();
            return true;
        }
    }

    /// <summary>
    ///     Removal of facilities at the end of a record's horizon. When occupied facilities are delayed,
    ///     an occupied facility is HELD and released once it has been vacated.
    ///     <para>The policy is pure: callers supply the facilities and the occupancy source, so it is
    ///     testable without Unity.</para>
    /// </summary>
    public sealed class OccupiedTeardown
    {
        /// <summary>
        /// Ordinal sorting gives TakeVacated a fixed release order whatever the insertion order
        /// was.
        /// </summary>
        private readonly System.Collections.Generic.SortedSet<string> _held =
            new System.Collections.Generic.SortedSet<string>(System.StringComparer.Ordinal);

        private readonly System.Collections.Generic.List<string> _scratch = new System.Collections.Generic.List<string>();

        public System.Collections.Generic.IReadOnlyCollection<string> Held => _held;

        /// <summary>
        ///     Sorts each facility released at its horizon, appending the ones safe to remove now to
        ///     <paramref name="removeNow"/> and holding the occupied ones when <paramref name="delayOccupied"/>
        ///     is set. Empty ids, already-held ids and duplicates are skipped.
        /// </summary>
        public void Begin(
            System.Collections.Generic.IEnumerable<string> facilities,
            System.Func<string, bool> isOccupied,
            bool delayOccupied,
            System.Collections.Generic.List<string> removeNow)
        {
            if (facilities == null) throw new System.ArgumentNullException(nameof(facilities));
            if (isOccupied == null) throw new System.ArgumentNullException(nameof(isOccupied));
            if (removeNow == null) throw new System.ArgumentNullException(nameof(removeNow));
            // removeNow is cleared at the start, so it holds only this call's results; Contains
            // makes duplicate checks O(n) per id.
            removeNow.Clear();
            foreach (var id in facilities)
            {
                if (string.IsNullOrEmpty(id)) continue;
                if (_held.Contains(id) || removeNow.Contains(id)) continue;
                // isOccupied is consulted only when delaying, so with delayOccupied false every
                // new id is removed now.
                if (delayOccupied && isOccupied(id))
                    _held.Add(id);
                else
                    removeNow.Add(id);
            }
        }

        /// <summary>
        ///     Called as occupancy changes. Moves the facilities that are no longer occupied into
        ///     <paramref name="ready"/> and keeps the rest held.
        /// </summary>
        public void TakeVacated(System.Func<string, bool> isOccupied, System.Collections.Generic.List<string> ready)
        {
            if (isOccupied == null) throw new System.ArgumentNullException(nameof(isOccupied));
            if (ready == null) throw new System.ArgumentNullException(nameof(ready));
            ready.Clear();
            _scratch.Clear();
            // Iterates a copy because _held is modified inside the loop.
            _scratch.AddRange(_held);
            foreach (var id in _scratch)
            {
                if (isOccupied(id)) continue;
                _held.Remove(id);
                ready.Add(id);
            }
        }
    }
}
