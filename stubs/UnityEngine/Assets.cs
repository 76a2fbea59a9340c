// Stand-ins for the store assets that the project's scripts use (not rebuilt): the tables of UI Tables
// (rows and cells as child objects of the table, holding their settings; layout is not computed), and
// the namespaces of the two file-browser assets, named by the scripts but not called.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace UI.Tables
{
    public class TableLayout : UnityEngine.EventSystems.UIBehaviour
    {
        public List<TableRow> Rows = new List<TableRow>();
        public List<float> ColumnWidths = new List<float>();
        public Color CellBackgroundColor = new Color(1, 1, 1, 0.5f);
        public Color CellBackgroundColorAlternate = new Color(0.9f, 0.9f, 0.9f, 0.5f);

        /// <summary>A new last row with that many cells; by default one per column.</summary>
        public TableRow AddRow(int cellCount = -1)
        {
            TableRow row = Player.Child<TableRow>(this, "Row");
            row.image = row.gameObject.AddComponent<Image>();
            for (int i = 0; i < (cellCount < 0 ? ColumnWidths.Count : cellCount); i++) row.AddCell();
            Rows.Add(row);
            return row;
        }

        public void ClearRows()
        {
            foreach (TableRow row in Rows) Destroy(row.gameObject);
            Rows.Clear();
        }
    }

    public class TableRow : UnityEngine.EventSystems.UIBehaviour
    {
        public List<TableCell> Cells = new List<TableCell>();
        public float preferredHeight;
        public bool dontUseTableRowBackground;
        public Image image;
        /// <summary>The row's own background colour, which the scripts restore after a highlight.</summary>
        public Color originalColor;

        /// <summary>A new last cell holding the content, if any.</summary>
        public TableCell AddCell(RectTransform cellContent = null)
        {
            TableCell cell = Player.Child<TableCell>(this, "Cell");
            cell.image = cell.gameObject.AddComponent<Image>();
            if (cellContent != null) cellContent.SetParent(cell.transform, false);
            Cells.Add(cell);
            return cell;
        }
    }

    public class TableCell : UnityEngine.EventSystems.UIBehaviour
    {
        public Image image;
        public bool dontUseTableCellBackground;
        public bool overrideGlobalPadding;
        public RectOffset padding = new RectOffset();
        public int columnSpan = 1;
    }
}

namespace SimpleFileBrowser
{
    public static class FileBrowser { }
}

namespace SFB
{
    public class StandaloneFileBrowser { }
}
