using System.Linq;
using IF.Unity.Engine.Scripts;
using IF.Unity.UI.ContentScreen.Scripts;
using IF.Unity.UI.SimpleTable.Scripts;
using Microsoft.Extensions.Logging;
using UnityEngine;
using Scenes.Grid.Scenes.Process.Scripts.Demo;

namespace Scenes.Grid.Scripts.Table
{
    /// <summary>
    /// Serves the tables of the demo screens: headers are drawn from the table, rows are
    /// drawn from the rows, and the panel title is drawn from the file's title.
    /// </summary>
    public class DemoTableDataProvider : TableDataProviderControl
    {
        /// <summary>
        /// Zero-based index of the screen this table shows; screen 1 is 0.
        /// </summary>
        [HideInInspector]
        public int ScreenIndex;

        private DemoScreenDataControl _data;
        private TableControl _table;
        private PanelContentControl _panel;

        private readonly DemoCellText _text = new DemoCellText();
        private readonly DemoColumnLayout _layout = new DemoColumnLayout(0.4f);

        /// <summary>
        /// The <see cref="DemoScreenDataControl.Version"/> this table is showing. -1 until
        /// the table is first shown.
        /// </summary>
        private int _shownVersion = -1;

        /// <summary>
        /// Whether this table's grid has been laid out for its data. This happens once;
        /// what can change later is the cells' text and the frame's title.
        /// </summary>
        private bool _configured;
        private int _columns;
        private int _rows;

        protected override void OnEnable()
        {
            base.OnEnable();

            // Components are looked up once on the first enable and reused on later enables.
            if (_data == null)
            {
                _data = this.GetSingleInstanceComponent<DemoScreenDataControl>();
                _table = GetComponent<TableControl>();
                _panel = GetComponentInParent<PanelContentControl>(true);
            }

            var table = _data.GetTable(ScreenIndex);

            // An unchanged version means the table already shows this data, so a re-enable does no
            // work.
            if (_shownVersion == _data.Version)
                return;

            // Only the first shown version sizes the grid; later versions may change text and
            // title but never the column or row counts.
            if (!_configured)
            {
                Configure(table);
            }
            else if (table.Headers.Count != _columns || table.Rows.Count > _rows)
            {
                // Content that no longer fits the grid keeps what it had and says so,
                // rather than resizing the table.
                this.GetLogger().LogInformation(
                    $"[DemoScreens] Screen {ScreenIndex + 1} on {transform.root.name} keeps its " +
                    $"previous layout until restart: the file now has {table.Headers.Count} " +
                    $"columns x {table.Rows.Count} rows, the screen was built for " +
                    $"{_columns} x {_rows}.");

                // Marking the version as shown keeps the message from repeating on every enable
                // until the data changes again.
                _shownVersion = _data.Version;
                return;
            }

            SetTitle(table);

            // One row of the file per table row.
            UpdateBindings(table.Rows.Select(row => row.Select(value => new TableContent(_text.Escape(value)))));

            _shownVersion = _data.Version;
        }

        /// <summary>
        /// Lays the grid out for this file. The column widths are laid out within the
        /// sum of the inspector's widths.
        /// </summary>
        private void Configure(DemoTable table)
        {
            // Set before the null check, so a missing table still records the counts that later
            // versions are held to.
            _configured = true;
            _columns = table.Headers.Count;
            _rows = table.Rows.Count;

            if (_table == null)
                return;

            // The inspector's column widths fix the total width, and the new columns share that
            // total.
            var budget = _table.Columns.Sum(column => column.Width);
            var widths = _layout.Widths(table, budget);

            var columns = new System.Collections.Generic.List<ColumnDefinition>(table.Headers.Count);

            for (var column = 0; column < table.Headers.Count; column++)
            {
                columns.Add(new ColumnDefinition
                {
                    Header = _text.Escape(table.Headers[column]), Width = widths[column]
                });
            }

            _table.Columns = columns;

            // The header row counts as a row of cells.
            _table.RowCount = table.Rows.Count + 1;

            // The provider counts data rows only, without the header row that the table counts.
            RowCount = table.Rows.Count;
        }

        /// <summary>
        /// Shows the file's title as the title of the panel holding this table.
        /// </summary>
        private void SetTitle(DemoTable table)
        {
            // Both the panel and its title may be absent, in which case the title is skipped.
            if (_panel != null && _panel.Title != null)
                _panel.Title.text = _text.Escape(table.Title);
        }
    }
}
