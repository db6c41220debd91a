// Stand-in for Excel's Application, Workbooks, Workbook, Sheets and Window
// (Microsoft.Office.Interop.Excel): plain state holders with only the members that the add-in
// and the host example call. A new workbook has three sheets, as Excel 2010 made them.
using System.Collections.Generic;

namespace Microsoft.Office.Interop.Excel
{
    public delegate void AppEvents_SheetSelectionChangeEventHandler(object Sh, Range Target);

    public class Application
    {
        public Application()
        {
            Workbooks = new Workbooks(this);
            ActiveWindow = new Window();
        }

        /// <summary>
        /// Fixed at "16.0" in this stub, whereas Excel reports the version actually running.
        /// </summary>
        public string Version { get; } = "16.0";
        public Workbooks Workbooks { get; }
        public Window ActiveWindow { get; }
        public Workbook ActiveWorkbook { get; internal set; }
        public object ActiveSheet => ActiveWorkbook?.ActiveSheet;
        public Chart ActiveChart => ActiveWorkbook?.ActiveChart;

        /// <summary>The active sheet's selection, set by Range.Select, which raises SheetSelectionChange.</summary>
        public object Selection => (ActiveSheet as Worksheet)?.Selection;

        public Range ActiveCell
        {
            get
            {
                Range selection = Selection as Range;
                return selection == null ? null : new Range(selection.Worksheet, selection.Row, selection.Column, selection.Row, selection.Column);
            }
        }

        public event AppEvents_SheetSelectionChangeEventHandler SheetSelectionChange;

        internal void Select(Range target)
        {
            target.Worksheet.Selection = target;
            ActiveWorkbook.ActiveChart = null;
            SheetSelectionChange?.Invoke(target.Worksheet, target);
        }
    }

    public class Workbooks
    {
        private readonly Application application;
        private int count;

        internal Workbooks(Application application)
        {
            this.application = application;
        }

        public Workbook Add()
        {
            count++;
            Workbook workbook = new Workbook(application, "Book" + count);
            application.ActiveWorkbook = workbook;
            return workbook;
        }
    }

    public class Workbook
    {
        internal Workbook(Application application, string name)
        {
            Application = application;
            Name = name;
            Sheets = new Sheets();
            for (int i = 1; i <= 3; i++)
            {
                Sheets.items.Add(new Worksheet(this, "Sheet" + i, i));
            }
            ActiveSheet = Sheets[1];
        }

        public Application Application { get; }
        public string Name { get; }
        public Sheets Sheets { get; }
        public object ActiveSheet { get; internal set; }
        public Chart ActiveChart { get; internal set; }
        public bool Saved { get; set; }

        /// <summary>
        /// Only sets Saved in this stub; Excel writes the workbook to its file.
        /// </summary>
        public void Save()
        {
            Saved = true;
        }
    }

    public class Sheets
    {
        internal readonly List<Worksheet> items = new List<Worksheet>();

        public int Count => items.Count;

        /// <summary>By position from 1.</summary>
        public object this[object Index] => items[(int)Index - 1];
    }

    public class Window
    {
        public int ScrollColumn { get; set; } = 1;
        public object Zoom { get; set; } = 100;
    }
}
