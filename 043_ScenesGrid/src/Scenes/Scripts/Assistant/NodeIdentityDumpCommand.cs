/*
 * Builds a text dump of every facility node in the service map, returns it as a chat reply and
 * also saves the same text to a timestamped file. Run looks up the manager through the injected
 * resolver and passes three things to NodeIdentityDump.Format: one row per node from Rows, a
 * context from Context (app version, grid id, roster windows), and a state dump that includes any
 * phantom detector findings. The file write runs last and its outcome line is appended after a
 * blank line. A failed write therefore still returns the full dump. The resolvers run again on
 * each Run, so the map and grid are looked up fresh every time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using IF.Unity.Diagnostics.Scripts;
using Scenes.Grid.Scenes.Process.Scripts.Phantom;
using Scenes.Grid.Scenes.Process.Scripts;
using UnityEngine;
using IF.Unity.APM.ResourceAffinity.Scripts;
using IF.Unity.Engine.Scripts;

namespace Scenes.Grid.Scenes.Scripts.Assistant
{
    /// <summary>
    ///  DEVELOPMENT: dumps every node the map holds, with its instance ids, so tags and instances can be
    ///  compared against what the collector actually sends. Read-only — it never removes anything.
    /// </summary>
    public sealed class NodeIdentityDumpCommand
    {
        public const string CommandName        = "node-ids";
        public const string CommandDescription = "Dump every node on the grid with its canonical id and its instances, to the chat and to a file in the log folder.";

        /// <summary>
        /// Called on every Run; a null result means the current scene has no map, and Run returns a
        /// message instead of a dump.
        /// </summary>
        private readonly Func<ServiceDiagnosticsManagerControl> _resolveManager;
        private readonly Func<string>                      _logDirectory;
        /// <summary>
        /// Optional, unlike the other two delegates, which throw in the constructor when null;
        /// without it the context carries no grid id.
        /// </summary>
        private readonly Func<IGridAffinity>               _resolveGrid;

        public NodeIdentityDumpCommand(
            Func<ServiceDiagnosticsManagerControl> resolveManager,
            Func<string>                      logDirectory,
            Func<IGridAffinity>               resolveGrid = null)
        {
            _resolveManager = resolveManager ?? throw new ArgumentNullException(nameof(resolveManager));
            _logDirectory   = logDirectory ?? throw new ArgumentNullException(nameof(logDirectory));
            _resolveGrid    = resolveGrid;
        }

        public string Run(string[] args)
        {
            var manager = _resolveManager();
            if (manager == null)
                return "There is no service map in the scene you are looking at, so there are no node ids to dump.";

            // One timestamp feeds both the formatted text and the file name, so a saved file can
            // be matched to the reply it came with.
            var at = DateTimeOffset.UtcNow;
            // The chat reply and the file share this string.
            var detector = manager.GetSingleInstanceComponent<PhantomDetectorControl>(true, false);
            var text = NodeIdentityDump.Format(Rows(manager), at, Context(manager),
                                               manager.CaptureStateDump(detector?.Findings()));
            // The blank line separates the dump from Write's status line, which reports either the
            // saved path or why the save failed.
            return text + Environment.NewLine + Environment.NewLine + Write(text, at);
        }

        private NodeIdentityContext Context(ServiceDiagnosticsManagerControl manager)
        {
            Guid esid;
            // Any exception from the grid resolver or its property is swallowed and treated as "no
            // id", so the dump still renders.
            try { esid = _resolveGrid?.Invoke()?.GridSecondaryId ?? Guid.Empty; }
            catch { esid = Guid.Empty; }
            // The roster supplies this client's windows; the manager owns the rest.
            var roster = manager.FacilitiesSnapshot()
                                .Where(f => f != null)
                                .Select(f => f.GetComponent<GenericFacilityControl>())
                                .Where(c => c != null && c.Instances != null)
                                .FirstOrDefault()?.Instances;
            // The empty Guid becomes a null id. The window values come from the first facility in
            // snapshot order that has a roster, and fall back to the roster defaults when no
            // facility has one.
            return new NodeIdentityContext(
                Application.version, esid == Guid.Empty ? null : esid.ToString(),
                roster?.ActiveWindow ?? ServiceInstanceRoster.DefaultActiveWindow,
                roster?.Retention    ?? ServiceInstanceRoster.DefaultRetention);
        }

        // Exactly what the service map holds, in its own order: the dump describes the map.
        private static IReadOnlyList<NodeIdentityRow> Rows(ServiceDiagnosticsManagerControl manager)
        {
            // Null GameObjects and objects without a GenericFacilityControl are skipped, so the
            // row count can be lower than the snapshot count.
            var rows = new List<NodeIdentityRow>();
            foreach (var go in manager.FacilitiesSnapshot())
            {
                if (go == null) continue;
                var node = go.GetComponent<GenericFacilityControl>();
                if (node == null) continue;
                var tags   = node.Tags;
                var roster = node.Instances;
                // A row's name is the first tag, or the GameObject name when there are no tags.
                // With no roster, the counts are 0 and the instance list is empty. The phantom
                // flag is set only for a ServiceFacilityControl whose IsPhantom is true.
                rows.Add(new NodeIdentityRow(
                    manager.GetFacilityKey(go),
                    tags != null && tags.Length > 0 ? tags[0] : go.name,
                    node.IsInstrumented,
                    roster?.FirstSeen,
                    roster?.TotalSpans ?? 0,
                    roster != null
                        ? roster.Snapshot().Select(i => new NodeIdentityInstance(
                            i.InstanceId, i.IsActive, i.FirstSeen, i.LastSeen, i.SpanCount)).ToArray()
                        : Array.Empty<NodeIdentityInstance>(),
                    roster?.UnattributedSpans ?? 0,
                    node is ServiceFacilityControl { IsPhantom: true }));
            }
            return rows;
        }

        private string Write(string text, DateTimeOffset at)
        {
            try
            {
                var dir = _logDirectory();
                Directory.CreateDirectory(dir);
                // The name has one-second UTC resolution in the invariant culture, for example
                // node-ids-YYYYMMDD-HHMMSSZ.txt. A second dump within the same second overwrites
                // the first, because WriteAllText replaces an existing file.
                var file = Path.Combine(dir,
                    "node-ids-" + at.UtcDateTime.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "Z.txt");
                File.WriteAllText(file, text);
                return "Written to " + file;
            }
            catch (Exception ex)
            {
                // Directory creation and write errors are turned into a status line instead of
                // propagating, so Run still returns the text.
                return "Could not write the file (" + ex.Message + "), so the dump above is the only copy.";
            }
        }

        /// <summary>
        /// Falls back to a "logs" folder under Unity's per-user persistent data path.
        /// </summary>
        public static string DefaultLogDirectory() => Path.Combine(Application.persistentDataPath, "logs");
    }
}
