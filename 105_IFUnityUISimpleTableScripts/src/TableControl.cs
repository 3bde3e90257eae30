using System;
using System.Collections.Generic;
using IF.Unity.Engine.Scripts;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IF.Unity.UI.SimpleTable.Scripts
{
    [Serializable]
    public class ColumnDefinition
    {
        public string Header;
        public float Width;
    }

    /// <summary>
    /// Draws a table: a header row from <see cref="Columns"/> and one child per row with one text per cell. Tappable
    /// cells carry a button that reports the row, the column and the text of the row's first cell.
    /// </summary>
    public class TableControl : StrictMonoBehaviour
    {
        [SerializeField]
        private List<ColumnDefinition> _columns = new List<ColumnDefinition>();

        /// <summary>The rows drawn, the header row included.</summary>
        public int RowCount = 11;

        public List<ColumnDefinition> Columns
        {
            get => _columns;
            set
            {
                _columns = value ?? new List<ColumnDefinition>();
                DrawHeader();
            }
        }

        /// <summary>Raised with (row, column, text of the row's first cell) when a tappable cell is tapped.</summary>
        public event Action<int, int, string> CellTapped;

        public bool Tappable { get; set; }

        /// <summary>Kept with the table, so a copy of a table draws no second header row.</summary>
        [SerializeField]
        private GameObject _header;
        private readonly List<GameObject> _rows = new List<GameObject>();

        protected override void Start()
        {
            base.Start();
            if (_header == null) DrawHeader();
        }

        public void Show(IReadOnlyList<IReadOnlyList<TableContent>> rows)
        {
            if (_header == null) DrawHeader();
            foreach (var row in _rows) Destroy(row);
            _rows.Clear();

            var shown = RowCount > 0 ? Math.Min(rows.Count, RowCount - 1) : rows.Count;
            for (var r = 0; r < shown; r++)
            {
                var row = new GameObject("Row " + (r + 1));
                row.transform.SetParent(transform, false);
                _rows.Add(row);
                var first = rows[r].Count > 0 ? rows[r][0].Text : string.Empty;
                for (var c = 0; c < rows[r].Count; c++)
                {
                    var cell = Cell(row.transform, "Cell " + c, rows[r][c].Text, rows[r][c].Color);
                    if (!Tappable) continue;
                    int rowIndex = r, column = c;
                    cell.AddComponent<Button>().onClick.AddListener(() => CellTapped?.Invoke(rowIndex, column, first));
                }
            }
        }

        private void DrawHeader()
        {
            if (_header != null) Destroy(_header);
            _header = new GameObject("Header");
            _header.transform.SetParent(transform, false);
            for (var c = 0; c < _columns.Count; c++) Cell(_header.transform, _columns[c].Header ?? string.Empty, _columns[c].Header, Color.white);
        }

        private static GameObject Cell(Transform parent, string name, string text, Color color)
        {
            var cell = new GameObject(name, typeof(RectTransform));
            cell.transform.SetParent(parent, false);
            var label = cell.AddComponent<TextMeshProUGUI>();
            label.text = text ?? string.Empty;
            label.color = color;
            return cell;
        }
    }
}
