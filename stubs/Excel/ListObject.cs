// Stand-in for Excel's ListObjects, ListObject and TableStyle (Microsoft.Office.Interop.Excel).
// As in Excel's interop, ListObject.TableStyle is late-bound: it is set with a style name and
// read back as a TableStyle whose Name gives that name.
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Office.Interop.Excel
{
    public class ListObjects : IEnumerable
    {
        private readonly Worksheet worksheet;
        private readonly List<ListObject> items = new List<ListObject>();

        internal ListObjects(Worksheet worksheet)
        {
            this.worksheet = worksheet;
        }

        /// <summary>By name.</summary>
        public ListObject this[object Index] => items.Find(table => table.Name == (string)Index);

        /// <summary>Adds a table over Source, named TableN and styled as Excel's default.</summary>
        public ListObject Add(XlListObjectSourceType SourceType, object Source, object LinkSource, XlYesNoGuess XlListObjectHasHeaders)
        {
            ListObject table = new ListObject((Range)Source, "Table" + (items.Count + 1));
            items.Add(table);
            return table;
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }

    public class ListObject
    {
        private TableStyle tableStyle = new TableStyle("TableStyleMedium2");

        internal ListObject(Range range, string name)
        {
            Range = range;
            Name = name;
        }

        public Range Range { get; }
        public string Name { get; set; }

        public dynamic TableStyle
        {
            get { return tableStyle; }
            set
            {
                object style = value;
                tableStyle = style as TableStyle ?? new TableStyle((string)style);
            }
        }
    }

    public class TableStyle
    {
        internal TableStyle(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
