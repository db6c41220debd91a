/*
 * Calls the add-in's task dispatcher directly with task names and wheel deltas, and checks the
 * effect on a started Excel application: inserted cells, paste type, save state, font size, zoom,
 * chart type and active sheet. It also checks the colour-to-style lookup and COM type names. The
 * Collection attribute keeps these tests from running in parallel with other tests in the same
 * xUnit collection.
 */
using ComUtils;
using MelleRen;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace LogiOffice.Tests
{
    [Collection("AddIn")]
    public class TaskTests
    {
        [Fact]
        public void KeyTasksActOnTheSelectionSheetsZoomAndChart()
        {
            Excel.Application application = AddIn.Start();
            Excel.Chart chart = AddIn.Chart(application, Excel.XlChartType.xl3DLine);
            Excel.Range cell = AddIn.Select(application, "C3");
            AddIn.Device("click zoomIn");
            Assert.Equal(110, application.ActiveWindow.Zoom);

            // Zoom moves in steps of 10: the device zoomIn gives 110, and the two zoomOut calls
            // bring it to 90. Two textSizeUp calls and one textSizeDown leave a net rise of one
            // point. After two createChart2 calls the chart is a plain line. The unknown name must
            // be ignored without throwing.
            foreach (string task in new[] { "insertRow", "insertColumn", "pasteValuesOnly", "save", "textSizeUp", "textSizeUp", "textSizeDown", "zoomOut", "zoomOut", "createChart2", "createChart2", "unknown" })
            {
                MyWebSocket.processTasks(task, 1);
            }
            Assert.Equal(new[] { "row 3", "column C" }, cell.Worksheet.Inserted);
            Assert.Equal(Excel.XlPasteType.xlPasteValues, cell.Worksheet.LastPaste);
            Assert.True(application.ActiveWorkbook.Saved);
            Assert.Equal(12.0, cell.Font.Size);
            Assert.Equal(90, application.ActiveWindow.Zoom);
            Assert.Equal(Excel.XlChartType.xlLine, chart.ChartType);
            MyWebSocket.processTasks("pasteFormatOnly", 1);
            Assert.Equal(Excel.XlPasteType.xlPasteFormats, cell.Worksheet.LastPaste);

            // Previous lands on Sheet3 and next then returns to Sheet1, so navigation wraps past
            // the last sheet.
            MyWebSocket.processTasks("sheetNavigationPrevious", 1);
            Assert.Equal("Sheet3", ((Excel.Worksheet)application.ActiveSheet).Name);
            MyWebSocket.processTasks("sheetNavigationNext", 1);
            Assert.Equal("Sheet1", ((Excel.Worksheet)application.ActiveSheet).Name);
        }

        [Fact]
        public void ThumbwheelTasksScaleTheirDeltaBy200()
        {
            Excel.Application application = AddIn.Start();
            Excel.Range cell = AddIn.Select(application, "C3");
            AddIn.Device("wheel zoom2 450");
            Assert.Equal(130, application.ActiveWindow.Zoom);

            MyWebSocket.processTasks("textSizeUpDown", -50);
            Assert.Equal(10.0, cell.Font.Size);
            // A delta of 201 must lift the size from 10 to 12, so a delta just over one multiple
            // of 200 already counts as two steps.
            MyWebSocket.processTasks("textSizeUpDown", 201);
            Assert.Equal(12.0, cell.Font.Size);
            // Zero deltas must leave zoom, font size and sheet unchanged.
            MyWebSocket.processTasks("zoom2", 0);
            MyWebSocket.processTasks("textSizeUpDown", 0);
            MyWebSocket.processTasks("sheetNavigation", 0);
            Assert.Equal(130, application.ActiveWindow.Zoom);
            Assert.Equal(12.0, cell.Font.Size);
            MyWebSocket.processTasks("sheetNavigation", 450);
            Assert.Equal("Sheet2", ((Excel.Worksheet)application.ActiveSheet).Name);
        }

        [Fact]
        public void AColourMapsToTheFirstStyleFamilyThatHoldsIt()
        {
            Assert.Equal("TableStyleLight1", MyWebSocket.GetTableStyleFromColor("TableStyleLight7"));
            Assert.Equal("TableStyleMedium8", MyWebSocket.GetTableStyleFromColor("tablestylemedium14"));
            Assert.Equal("TableStyleDark8", MyWebSocket.GetTableStyleFromColor("TABLESTYLEDARK11"));
            // Matching ignores case, and a name that belongs to no family yields an empty string.
            Assert.Equal("", MyWebSocket.GetTableStyleFromColor("TableStyleDark12"));
        }

        [Fact]
        public void OnlyComObjectsHaveATypeName()
        {
            Assert.Equal("", ComHelper.GetTypeName(null));
            Assert.Equal("", ComHelper.GetTypeName(new object()));
        }
    }
}
