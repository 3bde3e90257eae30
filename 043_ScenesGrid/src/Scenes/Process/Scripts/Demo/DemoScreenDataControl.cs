using IF.Unity.Engine.Scripts;
using IF.Unity.Preferences.Scripts;
using Microsoft.Extensions.Logging;
using UnityEngine;

namespace Scenes.Grid.Scenes.Process.Scripts.Demo
{
    /// <summary>
    ///     The app's data source for the three demo screens.
    ///     Reads the demo CSV files on the first request and hands the tables out via GetTable.
    ///     The tables are dropped when the preferences turn Demo off, so the next request reads
    ///     the files again. [DemoScreens] logs: one per table, plus one if there are no files at all.
    /// </summary>
    public class DemoScreenDataControl : StrictMonoBehaviour
    {
        /// <summary>
        /// Shared prefix for every entry this control writes, so the demo-screen log lines can be
        /// filtered together.
        /// </summary>
        private const string LogPrefix = "[DemoScreens]";

        private Microsoft.Extensions.Logging.ILogger _logger;
        private PreferencesManagerControl _preferences;
        private DemoScreenLoader _loader;
        private DemoTable[] _tables;

        /// <summary>Incremented every time the tables are (re)loaded, so providers repaint.</summary>
        public int Version { get; private set; }

        /// <summary>
        /// Only builds the loader here; no file is read until the first GetTable call.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            _logger = this.GetLogger<DemoScreenDataControl>();
            _loader = new DemoScreenLoader(Application.dataPath, new CsvDemoTableParser(new DemoCellText()),
                                           new DemoTableLimits());
        }

        /// <summary>
        /// Subscribes to both load and save, so a Demo switch made at runtime drops the cached
        /// tables as well as one made at startup.
        /// </summary>
        protected override void OnEnable()
        {
            base.OnEnable();
            _preferences = this.GetSingleInstanceComponent<PreferencesManagerControl>();
            if (_preferences != null)
            {
                _preferences.OnLoaded.AddListener(ApplyPreferences);
                _preferences.OnSaved.AddListener(ApplyPreferences);
            }
        }

        /// <summary>
        /// Removes the same two listeners added in OnEnable, so a disable/enable cycle never leaves
        /// duplicate handlers.
        /// </summary>
        protected override void OnDisable()
        {
            if (_preferences != null)
            {
                _preferences.OnLoaded.RemoveListener(ApplyPreferences);
                _preferences.OnSaved.RemoveListener(ApplyPreferences);
            }
            base.OnDisable();
        }

        /// <summary>The table for a screen, reading the files on first request.</summary>
        public DemoTable GetTable(int index)
        {
            EnsureLoaded();
            // Out of range, including a negative index or a screen beyond the fixed file set,
            // yields an empty Missing table rather than an exception. Example: index 3 with three
            // files reads "No demo file for screen 4."
            if (index < 0 || index >= _tables.Length)
            {
                return DemoTable.Empty(string.Empty, DemoTableStatus.Missing,
                                       $"No demo file for screen {index + 1}.");
            }
            return _tables[index];
        }

        /// <summary>
        /// A null configuration is ignored, so the cached tables stay as they were.
        /// </summary>
        private void ApplyPreferences(PreferencesConfiguration configuration)
        {
            // Demo off: drop the tables, so the next request reads the files from disk again.
            if (configuration != null && !configuration.DemoScreens)
            {
                _tables = null;
            }
        }

        /// <summary>
        /// Runs at most once per cache lifetime; after ApplyPreferences clears _tables, the next
        /// call reads every file again and bumps Version.
        /// </summary>
        private void EnsureLoaded()
        {
            if (_tables != null) return;
            int count = _loader.FileNames.Count;
            _tables = new DemoTable[count];
            int missing = 0;
            for (int screen = 0; screen < count; ++screen)
            {
                DemoTable table;
                // Load already turns read errors into Failed tables; this catch also contains
                // anything thrown outside that, such as a parser fault, so one bad file never
                // stops the other screens from loading.
                try
                {
                    table = _loader.Load(screen);
                }
                catch (System.Exception e)
                {
                    table = DemoTable.Empty(_loader.FileNames[screen], DemoTableStatus.Failed, e.Message);
                }
                _tables[screen] = table;
                Report(screen, table);
                if (table.Status == DemoTableStatus.Missing) missing++;
            }
            // Warns only when every file is missing. With zero files, count and missing are both
            // 0, so the warning also fires.
            if (missing == count)
            {
                _logger?.LogWarning(
                    "[DemoScreens] Demo screens are on but no demo files were found in " +
                    _loader.Folder + ".");
            }
            // Bumped after every reload, including one where all files are missing, so providers
            // repaint even when nothing loaded.
            Version++;
        }

        private void Report(int index, DemoTable table)
        {
            if (_logger == null) return;
            string file = _loader.FileNames[index];
            // Missing is informational because a product may ship without the files; Failed and
            // any other status is a warning.
            switch (table.Status)
            {
                case DemoTableStatus.Loaded:
                    _logger.LogInformation(
                        $"{LogPrefix} Screen {index + 1}: '{table.Title}', {table.Headers.Count} columns x {table.Rows.Count} rows from {_loader.PathFor(index)}.");
                    break;
                case DemoTableStatus.Missing:
                    _logger.LogInformation($"{LogPrefix} Screen {index + 1}: {table.Error} It shows empty.");
                    break;
                default:
                    _logger.LogWarning(
                        $"{LogPrefix} Screen {index + 1}: {file} could not be used: {table.Error} It shows empty.");
                    break;
            }
            // Warnings are logged for every status, not only Loaded, so truncation notes still
            // show on partial loads.
            foreach (string warning in table.Warnings)
            {
                _logger.LogWarning($"{LogPrefix} Screen {index + 1}: {file}: {warning}");
            }
        }
    }
}
