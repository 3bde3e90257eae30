using System.Collections.Generic;
using System.Linq;
using IF.Unity.Engine.Scripts;
using UnityEngine;

namespace IF.Unity.UI.SimpleTable.Scripts
{
    /// <summary>
    /// Feeds a <see cref="TableControl"/> (on this object or below it) with rows, optionally keyed so a tapped row can
    /// be traced back to what it shows; subclasses override the tap handlers.
    /// </summary>
    public abstract class TableDataProviderControl : StrictMonoBehaviour
    {
        [SerializeField]
        private int _rowCount = 10;

        /// <summary>Also looks for the table on inactive children.</summary>
        public bool SearchIncludeInactive;

        private TableControl _table;
        private bool _enableRowTap;
        private object[] _keys = new object[0];

        /// <summary>The data rows shown at most.</summary>
        public int RowCount
        {
            get => _rowCount;
            set => _rowCount = value;
        }

        public bool EnableRowTap
        {
            set
            {
                _enableRowTap = value;
                if (Table != null) Table.Tappable = value;
            }
        }

        /// <summary>What the table shows now, row by row.</summary>
        public IReadOnlyList<IReadOnlyList<TableContent>> Rows { get; private set; } = new List<IReadOnlyList<TableContent>>();

        private TableControl Table
        {
            get
            {
                if (_table != null) return _table;
                _table = GetComponent<TableControl>() ?? GetComponentInChildren<TableControl>(SearchIncludeInactive);
                if (_table != null)
                {
                    _table.Tappable = _enableRowTap;
                    _table.CellTapped += OnCellTapped;
                }
                return _table;
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            _ = Table;
        }

        public void UpdateBindings(IEnumerable<IEnumerable<TableContent>> rows) => UpdateKeyedBindings(rows, null);

        public void UpdateKeyedBindings(IEnumerable<IEnumerable<TableContent>> rows, IEnumerable<object> keys)
        {
            Rows = rows.Select(r => (IReadOnlyList<TableContent>)r.ToList()).ToList();
            _keys = keys?.ToArray() ?? new object[0];
            if (Table != null) Table.Show(Rows);
        }

        /// <summary>The key the row was bound with; null for an unkeyed or unknown row.</summary>
        public object RowKey(int row) => row >= 0 && row < _keys.Length ? _keys[row] : null;

        public virtual void OnRowTapped(string cellValue)
        {
        }

        public virtual void OnRowTapped(int rowIndex, string cellValue) => OnRowTapped(cellValue);

        public virtual void OnCellTapped(int rowIndex, int columnIndex, string rowValue) => OnRowTapped(rowIndex, rowValue);
    }
}
