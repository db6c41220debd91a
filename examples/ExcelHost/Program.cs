// Does Excel's part for the add-in: builds a workbook in the stand-in Excel, starts the add-in
// as Excel's add-in runtime does, and takes the user's side as typed commands:
// select <range>, chart <n>, show, quit.
using System;
using Excel = Microsoft.Office.Interop.Excel;
using LogiOffice;

namespace ExcelHost
{
    public class Program
    {
        /// <summary>
        /// The sheet, its data and both charts exist before the add-in starts, because startup
        /// hooks the Activate event only of the charts then on the active sheet.
        /// </summary>
        public static void Main(String[] args)
        {
            Excel.Application application = new Excel.Application();
            Excel.Workbook workbook = application.Workbooks.Add();
            Excel.Worksheet sheet = (Excel.Worksheet)workbook.Sheets[1];
            // The 5-by-3 array fills A1:C5 row by row: a header row of Month, North and South,
            // then four months with two numbers each.
            sheet.get_Range("A1:C5").Value2 = new object[,]
            {
                { "Month", "North", "South" }, { "Jan", 12, 7 }, { "Feb", 15, 9 }, { "Mar", 11, 14 }, { "Apr", 18, 10 }
            };
            Excel.ChartObjects charts = (Excel.ChartObjects)sheet.ChartObjects();
            // The column chart plots all three columns and the pie chart only Month and North, so
            // the two fall into different families of ThisAddIn's chart lists.
            AddChart(charts, sheet.get_Range("A1:C5"), Excel.XlChartType.xlColumnClustered);
            AddChart(charts, sheet.get_Range("A1:B5"), Excel.XlChartType.xlPieExploded);

            ThisAddIn addIn = new ThisAddIn();
            addIn.Application = application;
            // Set before startup because ResetHooksToAllCharts and the other static members reach
            // Excel through Globals.ThisAddIn.Application.
            Globals.ThisAddIn = addIn;
            addIn.ThisAddIn_Startup(addIn, EventArgs.Empty);
            Console.WriteLine("add-in started; commands: select <range>, chart <n>, show, quit");

            String line;
            // The loop ends at end of input, where ReadLine gives null, or on a line that trims to
            // quit.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                // Empty entries are dropped, so "select   B2" still gives two words, and a blank
                // line gives none.
                String[] words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // A bad address, a non-number or a chart number outside 1 to Count throws; the
                // catch below prints the error, and the loop goes on to the next line.
                try
                {
                    // Selecting raises SheetSelectionChange, so the add-in announces table,
                    // dataCell or cell. The chart number counts from 1, as ChartObjects.Item does,
                    // and activating raises the chart's Activate event that startup hooked.
                    if (words.Length == 2 && words[0] == "select")
                    {
                        ((Excel.Worksheet)application.ActiveSheet).get_Range(words[1]).Select();
                    }
                    else if (words.Length == 2 && words[0] == "chart")
                    {
                        ((Excel.ChartObjects)((Excel.Worksheet)application.ActiveSheet).ChartObjects()).Item(Int32.Parse(words[1])).Chart.Activate();
                    }
                    else if (words.Length == 1 && words[0] == "show")
                    {
                        Show(application);
                    }
                    else if (words.Length > 0)
                    {
                        // Reached by any other non-empty line; a blank line falls through every
                        // branch and prints nothing.
                        Console.WriteLine("commands: select <range>, chart <n>, show, quit");
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("error: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Count is read before Add adds a chart, so the first chart gets top 20 and the second
        /// 260, a 220-point chart plus a 20-point gap.
        /// </summary>
        private static void AddChart(Excel.ChartObjects charts, Excel.Range source, Excel.XlChartType chartType)
        {
            Excel.Chart chart = charts.Add(200, 20 + 240 * charts.Count, 360, 220).Chart;
            chart.ChartType = chartType;
            chart.SetSourceData(source);
        }

        /// <summary>
        /// Prints what Excel would show.
        /// </summary>
        private static void Show(Excel.Application application)
        {
            Excel.Worksheet sheet = (Excel.Worksheet)application.ActiveSheet;
            // Selection is null when nothing is selected, and "as" gives null when something other
            // than a Range is selected; both cases print none.
            Excel.Range selection = application.Selection as Excel.Range;
            Console.WriteLine("sheet: {0} (number {1}), zoom {2}, scroll column {3}", sheet.Name, sheet.Index,
                application.ActiveWindow.Zoom, application.ActiveWindow.ScrollColumn);
            Console.WriteLine("selection: {0}", selection == null ? "none" : selection.Address + ", font size " + selection.Font.Size);
            foreach (Excel.ListObject table in sheet.ListObjects)
            {
                Console.WriteLine("table {0}: {1}, style {2}", table.Name, table.Range.Address, table.TableStyle.Name);
            }
            // Numbering starts at 1 so that the printed numbers are the ones the chart command
            // takes.
            int number = 1;
            foreach (Excel.ChartObject chartObject in (Excel.ChartObjects)sheet.ChartObjects())
            {
                Excel.Chart chart = chartObject.Chart;
                // The active mark compares by reference with ActiveChart, which Activate sets and
                // which selecting a range clears.
                Console.WriteLine("chart {0}: {1}, style {2}, colour {3}, layout {4}{5}", number++, chart.ChartType,
                    chart.ChartStyle, chart.ChartColor, chart.Layout, application.ActiveChart == chart ? " (active)" : "");
            }
            Console.WriteLine("inserted: {0}", sheet.Inserted.Count == 0 ? "none" : String.Join(", ", sheet.Inserted));
            Console.WriteLine("last paste: {0}", sheet.LastPaste.HasValue ? sheet.LastPaste.ToString() : "none");
            // Turns to yes once the add-in's saveWorkbook calls Save.
            Console.WriteLine("saved: {0}", application.ActiveWorkbook.Saved ? "yes" : "no");
        }
    }
}
