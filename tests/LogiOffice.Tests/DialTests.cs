/*
 * Drives the add-in with dial turns against the Excel stubs, then checks sheet, window, table and
 * chart state and the messages captured by AddIn.Sent. Turns go either through the Manager stub's
 * device commands (AddIn.Device) or through AddIn.Turn and MyWebSocket.CreateParentLevelChart. The
 * expectations fix each option's limits, which options need a ratchet step, and how table styles
 * and chart types cycle. The tests share static ThisAddIn fields, so each one sets the fields it
 * relies on.
 */
using MelleRen;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace LogiOffice.Tests
{
    /// <summary>
    /// xUnit never runs tests of one collection in parallel, and these tests need that because they
    /// change static ThisAddIn and MyWebSocket state.
    /// </summary>
    [Collection("AddIn")]
    public class DialTests
    {
        [Fact]
        public void TheDialOnCellScrollsZoomsSizesTextEditsSavesAndChangesSheet()
        {
            Excel.Application application = AddIn.Start();
            Excel.Range cell = AddIn.Select(application, "B2");
            AddIn.Context("cell");
            // Each string becomes the Manager stub command "turn <option> <delta> <ratchetDelta>",
            // which is broadcast as a crown_turn_action carrying the tool from the last context
            // update the stub received. For example, "zoom 5 1" carries option zoom, delta 5 and
            // ratchetDelta 1.
            foreach (string turn in new[] { "horizontalScroll 3 1", "zoom 5 1", "textSizeUpDown 450 1", "test01 0 1", "test01 0 -1", "test02 0 1", "test02 0 -1", "test03 0 -1", "sheetNavigation 0 1" })
            {
                AddIn.Device("turn " + turn);
            }
            Assert.Equal(4, application.ActiveWindow.ScrollColumn);
            Assert.Equal(105, application.ActiveWindow.Zoom);
            Assert.Equal(14.0, cell.Font.Size);
            // The stub's Insert logs "row 2" only for a range spanning all 16384 columns, so these
            // turns must insert B2's entire row and then its entire column, and nothing else.
            Assert.Equal(new[] { "row 2", "column B" }, cell.Worksheet.Inserted);
            // The stub keeps only the type of the last PasteSpecial, so this checks that the final
            // paste was a formats paste.
            Assert.Equal(Excel.XlPasteType.xlPasteFormats, cell.Worksheet.LastPaste);
            Assert.True(application.ActiveWorkbook.Saved);
            Assert.Equal("Sheet2", ((Excel.Worksheet)application.ActiveSheet).Name);
        }

        [Fact]
        public void CellOptionsKeepTheirLimitsAndNeedTheirRatchetSteps()
        {
            Excel.Application application = AddIn.Start();
            Excel.Range cell = AddIn.Select(application, "B2");
            AddIn.Turn("", "", 5, 0);
            Assert.Equal(2, application.ActiveWindow.ScrollColumn);
            // These are the limits: scrolling stops at column 1, zoom at 400 and text size at 1.0,
            // however large the delta.
            AddIn.Turn("cell", "horizontalScroll", -10, -1);
            Assert.Equal(1, application.ActiveWindow.ScrollColumn);
            AddIn.Turn("cell", "zoom", 1000, 1);
            Assert.Equal(400, application.ActiveWindow.Zoom);
            AddIn.Turn("cell", "textSizeUpDown", -50, 0);
            Assert.Equal(10.0, cell.Font.Size);
            AddIn.Turn("cell", "textSizeUpDown", -5000, 0);
            Assert.Equal(1.0, cell.Font.Size);
            // A +1 test03 step must leave the workbook unsaved, whereas the -1 step in the first
            // test leaves it saved.
            AddIn.Turn("cell", "test03", 0, 1);
            Assert.False(application.ActiveWorkbook.Saved);
            // sheetNavigation moves by ratchet steps, not by delta: 40 with no step keeps the
            // first sheet, and a -5 step must land on index 3.
            AddIn.Turn("cell", "sheetNavigation", 40, 0);
            Assert.Equal(1, ((Excel.Worksheet)application.ActiveSheet).Index);
            AddIn.Turn("cell", "sheetNavigation", 0, -5);
            Assert.Equal(3, ((Excel.Worksheet)application.ActiveSheet).Index);
            Assert.True(ThisAddIn.resetChartEventsFromSheetActivate);
        }

        [Fact]
        public void TheDialOnDataCellMakesATableThenStepsTheLastChartsType()
        {
            Excel.Application application = AddIn.Start();
            Excel.Range data = AddIn.Select(application, "A1:C5");
            AddIn.Context("dataCell");
            // createTable must report its option and switch the context to table.
            string sent = AddIn.Sent(() => AddIn.Device("turn createTable 0 1"));
            Assert.Equal("TableStyleLight1", data.ListObject.TableStyle.Name);
            Assert.Equal(ThisAddIn.lastTableName, data.ListObject.Name);
            Assert.Equal("TableStyleLight1", ThisAddIn.lastDataCellParentTableLayout);
            Assert.Contains("\"name\":\"createTable\"", sent);
            Assert.Contains("\"context\":\"table\"", sent);

            // As EventTests shows, AddIn.Chart makes the chart lastDrawnChart and caches its type,
            // here xlColumnStacked.
            Excel.Chart chart = AddIn.Chart(application, Excel.XlChartType.xlColumnStacked);
            AddIn.Select(application, "E1:F5");
            AddIn.Turn("dataCell", "createChart", 0, 0);
            AddIn.Turn("dataCell", "createChart", 0, 1);
            Assert.Equal(Excel.XlChartType.xlColumnClustered, chart.ChartType);
            AddIn.Turn("dataCell", "createChart", 0, 1);
            Assert.Equal(Excel.XlChartType.xlLine, chart.ChartType);
        }

        [Fact]
        public void TheTopLevelChartCycleWrapsThroughTheCachedTypeAndReplacesAnExplodedPie()
        {
            Excel.Application application = AddIn.Start();
            Excel.Chart chart = AddIn.Chart(application, Excel.XlChartType.xl3DLine);
            // From xl3DLine, -1 gives xlRadar and +1 comes back. Another +1 wraps to
            // xlColumnClustered, the same type the previous test reached from its cached
            // xlColumnStacked.
            MyWebSocket.CreateParentLevelChart(-1, "dataCell", "createChart");
            Assert.Equal(Excel.XlChartType.xlRadar, chart.ChartType);
            MyWebSocket.CreateParentLevelChart(1, "dataCell", "createChart");
            Assert.Equal(Excel.XlChartType.xl3DLine, chart.ChartType);
            MyWebSocket.CreateParentLevelChart(1, "dataCell", "createChart");
            Assert.Equal(Excel.XlChartType.xlColumnClustered, chart.ChartType);

            Excel.Range data = AddIn.Select(application, "A1:B5");
            ThisAddIn.lastDataCell = data;
            Excel.Chart pie = AddIn.Chart(application, Excel.XlChartType.xlPieExploded);
            // Stepping on from an exploded pie must delete it and draw a plain xlPie over
            // lastDataCell. Two charts remain, neither of them the pie; the new one is
            // lastDrawnChart, and crownCreatedChart is set.
            MyWebSocket.CreateParentLevelChart(1, "dataCell", "createChart");
            Excel.ChartObjects charts = (Excel.ChartObjects)((Excel.Worksheet)application.ActiveSheet).ChartObjects();
            Assert.Equal(2, charts.Count);
            Assert.DoesNotContain(pie, new[] { charts.Item(1).Chart, charts.Item(2).Chart });
            Assert.Same(ThisAddIn.lastDrawnChart, charts.Item(2).Chart);
            Assert.Equal(Excel.XlChartType.xlPie, ThisAddIn.lastDrawnChart.ChartType);
            Assert.Same(data, ThisAddIn.lastDrawnChart.SourceData);
            Assert.True(ThisAddIn.crownCreatedChart);
        }

        /// <summary>A table over the selection, selected as the user selects it.</summary>
        private static Excel.Range Table()
        {
            Excel.Range data = AddIn.Select(AddIn.Start(), "A1:C5");
            // Sets the same fields a createTable turn sets, so table-context turns start from a
            // Light1 table named Sales.
            ThisAddIn.FormatAsTable(data, "Sales", "TableStyleLight1");
            ThisAddIn.lastTableName = "Sales";
            ThisAddIn.lastDataCellParentTableLayout = "TableStyleLight1";
            return data;
        }

        [Fact]
        public void TheDialOnTableStepsTheStyleFamily()
        {
            Excel.Range data = Table();
            AddIn.Context("table");
            string sent = AddIn.Sent(() => AddIn.Device("turn tableStyle 0 1"));
            Assert.Equal("TableStyleLight8", data.ListObject.TableStyle.Name);
            Assert.Equal("TableStyleLight8", ThisAddIn.lastDataCellParentTableLayout);
            Assert.Contains("\"name\":\"tableStyle\"", sent);
        }

        /// <summary>
        /// Sets the style directly, then turns with delta 0 so only the ratchet step can move it.
        /// lastDataCellParentTableLayout is not reset between calls.
        /// </summary>
        private static string Step(Excel.ListObject table, string option, string from, int ratchetDelta)
        {
            table.TableStyle = from;
            AddIn.Turn("table", option, 0, ratchetDelta);
            return table.TableStyle.Name;
        }

        [Fact]
        public void TableStylesJumpBetweenFamiliesAndColoursWrapWithinTheirFamily()
        {
            Excel.Range data = Table();
            Excel.ListObject table = data.ListObject;

            // Style steps move seven numbers within a family (Light1 to Light8, Medium17 to
            // Medium10). They also cross families: Light15 forward gives Medium1, Medium1 back
            // gives Light15, and Dark9 forward gives Light3. This cross-family step sends no
            // tableStyle report and leaves the stored layout at Light1.
            string sent = AddIn.Sent(() => Assert.Equal("TableStyleMedium1", Step(table, "tableStyle", "TableStyleLight15", 1)));
            Assert.DoesNotContain("tableStyle", sent);
            Assert.Equal("TableStyleLight1", ThisAddIn.lastDataCellParentTableLayout);
            Assert.Equal("TableStyleLight15", Step(table, "tableStyle", "TableStyleMedium1", -1));
            Assert.Equal("TableStyleLight3", Step(table, "tableStyle", "TableStyleDark9", 1));
            Assert.Equal("TableStyleMedium10", Step(table, "tableStyle", "TableStyleMedium17", -1));
            Assert.Equal("TableStyleMedium17", Step(table, "tableStyle", "TableStyleMedium17", 0));

            // Colours move by one and wrap inside a run: Light1 to Light7, Light8 to Light14,
            // Dark8 to Dark11, and Medium1 to Medium7.
            Assert.Contains("\"name\":\"tableColor\"", AddIn.Sent(() => Assert.Equal("TableStyleLight3", Step(table, "tableColor", "TableStyleLight2", 1))));
            Assert.Equal("TableStyleLight7", Step(table, "tableColor", "TableStyleLight6", 1));
            Assert.Equal("TableStyleLight7", Step(table, "tableColor", "TableStyleLight1", -1));
            Assert.Equal("TableStyleLight14", Step(table, "tableColor", "TableStyleLight8", -1));
            Assert.Equal("TableStyleDark8", Step(table, "tableColor", "TableStyleDark11", 1));
            Assert.Equal("TableStyleDark11", Step(table, "tableColor", "TableStyleDark8", -1));
            Assert.Equal("TableStyleMedium1", Step(table, "tableColor", "TableStyleMedium7", 1));
            Assert.Equal("TableStyleMedium7", Step(table, "tableColor", "TableStyleMedium1", -1));
        }

        [Fact]
        public void TheDialOnAChartToolCyclesItsFamily()
        {
            Excel.Application application = AddIn.Start();
            Excel.Chart chart = AddIn.Chart(application, Excel.XlChartType.xlColumnClustered);
            AddIn.Context("columnChart");
            string sent = AddIn.Sent(() => AddIn.Device("turn columnChart 0 1"));
            Assert.Equal(Excel.XlChartType.xlColumnStacked, chart.ChartType);
            Assert.Contains("\"name\":\"columnChart\"", sent);
        }

        [Fact]
        public void ChartToolsWrapTheirListsAndCheckTheirContext()
        {
            Excel.Application application = AddIn.Start();
            Excel.Chart chart = AddIn.Chart(application, Excel.XlChartType.xlPyramidCol);
            AddIn.Turn("columnChart", "columnChart", 0, 1);
            Assert.Equal(Excel.XlChartType.xlColumnClustered, chart.ChartType);
            AddIn.Turn("columnChart", "columnChart", 0, -1);
            Assert.Equal(Excel.XlChartType.xlPyramidCol, chart.ChartType);

            chart.ChartStyle = 214;
            // Under the pieChart tool, a column chart's style stays at 214, so the tool and the
            // chart family must match. Under columnChart, 214 forward gives 201.
            AddIn.Turn("pieChart", "chartStyle", 0, 1);
            Assert.Equal(214, chart.ChartStyle);
            AddIn.Turn("columnChart", "chartStyle", 0, 1);
            Assert.Equal(201, chart.ChartStyle);
            // At version 14 the styles differ: 201 back gives 1, and 1 back wraps to 48.
            // changeColor reports null while ChartColor ends at 10. The static version is set back
            // to 16 for later tests.
            ThisAddIn.applicationVersion = 14;
            AddIn.Turn("columnChart", "chartStyle", 0, -1);
            Assert.Equal(1, chart.ChartStyle);
            AddIn.Turn("columnChart", "chartStyle", 0, -1);
            Assert.Equal(48, chart.ChartStyle);
            Assert.Contains("\"name\":\"changeColor\",\"value\":\"null\"", AddIn.Sent(() => AddIn.Turn("columnChart", "changeColor", 0, 1)));
            Assert.Equal(10, chart.ChartColor);
            ThisAddIn.applicationVersion = 16;

            // At version 16, colour 10 back gives 26 and 26 forward gives 10, even under
            // unsupportedChart; 3 back gives 10.
            AddIn.Turn("columnChart", "changeColor", 0, -1);
            Assert.Equal(26, chart.ChartColor);
            AddIn.Turn("unsupportedChart", "changeColor", 0, 1);
            Assert.Equal(10, chart.ChartColor);
            chart.ChartColor = 3;
            AddIn.Turn("columnChart", "changeColor", 0, -1);
            Assert.Equal(10, chart.ChartColor);

            // quickLayout forward gives 1, and back from 1 wraps to 11.
            AddIn.Turn("columnChart", "quickLayout", 0, 1);
            Assert.Equal(1, chart.Layout);
            AddIn.Turn("columnChart", "quickLayout", 0, -1);
            Assert.Equal(11, chart.Layout);

            // With a cell selected instead of the chart, quickLayout reports null and leaves the
            // layout at 11.
            AddIn.Select(application, "A1");
            Assert.Contains("\"name\":\"quickLayout\",\"value\":\"null\"", AddIn.Sent(() => AddIn.Turn("columnChart", "quickLayout", 0, 1)));
            Assert.Equal(11, chart.Layout);
        }
    }
}
