// Stand-in for Excel's Worksheet, Range and Font (Microsoft.Office.Interop.Excel): a sheet
// keeps its cells' values and fonts, its tables and charts, and records the rows and columns
// inserted and the last paste type. A Range knows its sheet, its address and its table.
using System.Collections.Generic;

namespace Microsoft.Office.Interop.Excel
{
    public class Worksheet
    {
        private readonly ChartObjects chartObjects;
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly Dictionary<string, Font> fonts = new Dictionary<string, Font>();

        internal Worksheet(Workbook workbook, string name, int index)
        {
            Parent = workbook;
            Name = name;
            Index = index;
            ListObjects = new ListObjects(this);
            chartObjects = new ChartObjects(this);
        }

        public Workbook Parent { get; }
        public Application Application => Parent.Application;
        public string Name { get; }
        public int Index { get; }
        public ListObjects ListObjects { get; }
        internal Range Selection { get; set; }

        /// <summary>What Range.Insert inserted, as "row 3" or "column B".</summary>
        public List<string> Inserted { get; } = new List<string>();

        /// <summary>The paste type of the last Range.PasteSpecial.</summary>
        public XlPasteType? LastPaste { get; internal set; }

        public object ChartObjects()
        {
            return chartObjects;
        }

        /// <summary>
        /// Only cell addresses such as "B2" or "$A$1:C5" parse in this stub, and a defined name
        /// throws from int.Parse. Excel's Range resolves names as well.
        /// </summary>
        public Range get_Range(object Cell1)
        {
            string[] parts = ((string)Cell1).Split(':');
            int[] first = Range.ParseCell(parts[0]);
            int[] last = Range.ParseCell(parts[parts.Length - 1]);
            return new Range(this, first[0], first[1], last[0], last[1]);
        }

        public void Activate()
        {
            Parent.ActiveSheet = this;
            Parent.ActiveChart = null;
        }

        internal Font FontAt(string address)
        {
            Font font;
            if (!fonts.TryGetValue(address, out font))
            {
                font = new Font();
                fonts[address] = font;
            }
            return font;
        }
    }

    public class Range
    {
        internal const int MaxRows = 1048576;
        internal const int MaxColumns = 16384;
        private readonly int lastRow;
        private readonly int lastColumn;

        internal Range(Worksheet worksheet, int row, int column, int lastRow, int lastColumn)
        {
            Worksheet = worksheet;
            Row = row;
            Column = column;
            this.lastRow = lastRow;
            this.lastColumn = lastColumn;
        }

        public Worksheet Worksheet { get; }
        public int Row { get; }
        public int Column { get; }
        public int Count => (lastRow - Row + 1) * (lastColumn - Column + 1);

        public string Address
        {
            get
            {
                string first = ColumnName(Column) + Row;
                return Count == 1 ? first : first + ":" + ColumnName(lastColumn) + lastRow;
            }
        }

        /// <summary>
        /// This stub keeps fonts per address string, so the font of "A1:C5" is separate from the
        /// fonts of its cells. In Excel, a range's Font applies to every cell in it.
        /// </summary>
        public Font Font => Worksheet.FontAt(Address);
        public Range EntireRow => new Range(Worksheet, Row, 1, lastRow, MaxColumns);
        public Range EntireColumn => new Range(Worksheet, 1, Column, MaxRows, lastColumn);

        /// <summary>The table that holds the range's first cell, or null.</summary>
        public ListObject ListObject
        {
            get
            {
                foreach (ListObject table in Worksheet.ListObjects)
                {
                    if (table.Range.Contains(Row, Column))
                    {
                        return table;
                    }
                }
                return null;
            }
        }

        /// <summary>A two-dimensional array fills the range from its first cell.</summary>
        public object Value2
        {
            // This stub only allows writing, and it writes the whole array from the first cell
            // even past the end of the range. Excel's Value2 can also be read, and it fills only
            // the range's own cells.
            set
            {
                object[,] block = (object[,])value;
                for (int r = 0; r < block.GetLength(0); r++)
                {
                    for (int c = 0; c < block.GetLength(1); c++)
                    {
                        Worksheet.values[ColumnName(Column + c) + (Row + r)] = block[block.GetLowerBound(0) + r, block.GetLowerBound(1) + c];
                    }
                }
            }
        }

        public object Select()
        {
            Worksheet.Application.Select(this);
            return true;
        }

        /// <summary>
        /// Unlike Excel, this stub shifts no cells and ignores Shift and CopyOrigin. A range
        /// spanning all columns logs "row N"; any other range logs "column X" for its first column.
        /// </summary>
        public object Insert(object Shift = null, object CopyOrigin = null)
        {
            if (lastColumn - Column + 1 == MaxColumns)
            {
                Worksheet.Inserted.Add("row " + Row);
            }
            else
            {
                Worksheet.Inserted.Add("column " + ColumnName(Column));
            }
            return true;
        }

        /// <summary>
        /// Unlike Excel, this stub pastes nothing and only records the paste type.
        /// </summary>
        public object PasteSpecial(XlPasteType Paste, object Operation = null, object SkipBlanks = null, object Transpose = null)
        {
            Worksheet.LastPaste = Paste;
            return true;
        }

        internal bool Contains(int row, int column)
        {
            return Row <= row && row <= lastRow && Column <= column && column <= lastColumn;
        }

        internal static int[] ParseCell(string cell)
        {
            cell = cell.Replace("$", "").ToUpperInvariant();
            int column = 0;
            int i = 0;
            while (i < cell.Length && cell[i] >= 'A' && cell[i] <= 'Z')
            {
                column = column * 26 + cell[i] - 'A' + 1;
                i++;
            }
            return new[] { int.Parse(cell.Substring(i)), column };
        }

        internal static string ColumnName(int column)
        {
            string name = "";
            while (column > 0)
            {
                column--;
                name = (char)('A' + column % 26) + name;
                column /= 26;
            }
            return name;
        }
    }

    public class Font
    {
        public object Size { get; set; } = 11.0;
    }
}
