/*
 * Runs inside Excel as the add-in. At startup it reads the major version, listens for selection
 * changes, hooks the Activate event of each chart on the active sheet, and then starts
 * MyWebSocket. Selection changes and chart activation record shared static state (the last table,
 * data cell and drawn chart with its type) and announce a context name through
 * MyWebSocket.toolChange. The public static methods act on Excel for the device: zoom, scroll,
 * sheet tabs, font size, inserts, pastes, table styles and charts. These methods reach Excel
 * through Globals.ThisAddIn.Application, so Globals.ThisAddIn must hold an instance with
 * Application set before any of them run.
 */
using Excel = Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using MelleRen;

namespace LogiOffice
{
    /// <summary>
    /// The add-in that Excel loads. Its static state is shared with MyWebSocket, which turns the
    /// device's events into the Excel actions below.
    /// </summary>
    public class ThisAddIn
    {
        /// <summary>
        /// Must be set before ThisAddIn_Startup, which reads Version from it and subscribes to its
        /// events.
        /// </summary>
        public Excel.Application Application;

        #region State shared with MyWebSocket
        public static String sessionId;
        public static String integrationGuid;
        public static String instanceGuidAction;
        public static String instanceGuidEvents = "";
        public static String lastcontext;
        public static bool sendContextChange;
        public static bool processing;
        public static bool resetChartEventsFromSheetActivate;
        public static bool crownCreatedChart;
        /// <summary>
        /// The major version from Application.Version; for example "16.0" gives 16.
        /// </summary>
        public static int applicationVersion;
        /// <summary>
        /// Set both when any chart is activated and when AddChart makes one, so it names whichever
        /// chart was touched last, not only charts the add-in created.
        /// </summary>
        public static Excel.Chart lastDrawnChart;
        public static Excel.XlChartType lastDrawnChartType;
        public static Excel.XlChartType lastDrawnParentChartType;
        public static Excel.XlChartType cachedCustomChartType;
        public static Excel.XlChartType currentUnsupportedChartType;
        public static int lastChartLayout;
        public static String lastTableName;
        /// <summary>
        /// Updated only for selections outside a table, so a selection inside a table leaves the
        /// previous range here for AddChart to plot.
        /// </summary>
        public static Excel.Range lastDataCell;
        /// <summary>
        /// The style name of the table holding the current selection, cleared to null when the
        /// selection leaves every table.
        /// </summary>
        public static String lastDataCellParentTableLayout;
        public static String lastDataCellChildTableLayout;
        #endregion

        #region Table styles
        /// <summary>
        /// Excel's table style gallery in rows of seven. [0,0] is the gallery's None.
        /// UpdateGroupedTableLayout and UpdateChildTable step and jump through this layout.
        /// </summary>
        public static String[,] colorList = new String[10, 7]
        {
            { "", "TableStyleLight1", "TableStyleLight2", "TableStyleLight3", "TableStyleLight4", "TableStyleLight5", "TableStyleLight6" },
            { "TableStyleLight7", "TableStyleLight8", "TableStyleLight9", "TableStyleLight10", "TableStyleLight11", "TableStyleLight12", "TableStyleLight13" },
            { "TableStyleLight14", "TableStyleLight15", "TableStyleLight16", "TableStyleLight17", "TableStyleLight18", "TableStyleLight19", "TableStyleLight20" },
            { "TableStyleLight21", "", "", "", "", "", "" },
            { "TableStyleMedium1", "TableStyleMedium2", "TableStyleMedium3", "TableStyleMedium4", "TableStyleMedium5", "TableStyleMedium6", "TableStyleMedium7" },
            { "TableStyleMedium8", "TableStyleMedium9", "TableStyleMedium10", "TableStyleMedium11", "TableStyleMedium12", "TableStyleMedium13", "TableStyleMedium14" },
            { "TableStyleMedium15", "TableStyleMedium16", "TableStyleMedium17", "TableStyleMedium18", "TableStyleMedium19", "TableStyleMedium20", "TableStyleMedium21" },
            { "TableStyleMedium22", "TableStyleMedium23", "TableStyleMedium24", "TableStyleMedium25", "TableStyleMedium26", "TableStyleMedium27", "TableStyleMedium28" },
            { "TableStyleDark1", "TableStyleDark2", "TableStyleDark3", "TableStyleDark4", "TableStyleDark5", "TableStyleDark6", "TableStyleDark7" },
            { "TableStyleDark8", "TableStyleDark9", "TableStyleDark10", "TableStyleDark11", "", "", "" }
        };

        /// <summary>
        /// Each list is a family of seven names counted from its head. The Medium and Dark lists
        /// match colorList rows exactly, but the Light lists are shifted by one against the rows
        /// because of the blank first cell: Light8 sits at [1,1] and Light14 at [2,0].
        /// </summary>
        public static List<String> travaTableStyleLight1Children = StyleNames("Light", 1, 7);
        public static List<String> travaTableStyleLight8Children = StyleNames("Light", 8, 14);
        public static List<String> travaTableStyleLight15Children = StyleNames("Light", 15, 21);
        public static List<String> travaTableStyleMedium1Children = StyleNames("Medium", 1, 7);
        public static List<String> travaTableStyleMedium8Children = StyleNames("Medium", 8, 14);
        public static List<String> travaTableStyleMedium15Children = StyleNames("Medium", 15, 21);
        public static List<String> travaTableStyleMedium22Children = StyleNames("Medium", 22, 28);
        public static List<String> travaTableStyleDark1Children = StyleNames("Dark", 1, 7);
        /// <summary>
        /// The Dark8 family has four names, Dark8 to Dark11, matching the four filled cells of
        /// colorList's last row.
        /// </summary>
        public static List<String> travaTableStyleDark8Children = StyleNames("Dark", 8, 11);

        /// <summary>The head of each family above, in the same order.</summary>
        public static List<String> travaTopLevelTableStyleList = new List<String>
        {
            "TableStyleLight1", "TableStyleLight8", "TableStyleLight15", "TableStyleMedium1", "TableStyleMedium8",
            "TableStyleMedium15", "TableStyleMedium22", "TableStyleDark1", "TableStyleDark8"
        };
        #endregion

        #region Chart types, styles, colours and layouts
        /// <summary>
        /// The nine family lists below share no chart type, so a type belongs to at most one
        /// family, and the order in which they are searched does not change which family is found.
        /// </summary>
        public static List<Excel.XlChartType> travaColumnChartList = new List<Excel.XlChartType>
        {
            Excel.XlChartType.xlColumnClustered, Excel.XlChartType.xlColumnStacked, Excel.XlChartType.xlColumnStacked100,
            Excel.XlChartType.xl3DColumnClustered, Excel.XlChartType.xl3DColumnStacked, Excel.XlChartType.xl3DColumnStacked100,
            Excel.XlChartType.xl3DColumn, Excel.XlChartType.xlCylinderColClustered, Excel.XlChartType.xlCylinderColStacked,
            Excel.XlChartType.xlCylinderColStacked100, Excel.XlChartType.xlCylinderCol, Excel.XlChartType.xlConeColClustered,
            Excel.XlChartType.xlConeColStacked, Excel.XlChartType.xlConeColStacked100, Excel.XlChartType.xlConeCol,
            Excel.XlChartType.xlPyramidColClustered, Excel.XlChartType.xlPyramidColStacked, Excel.XlChartType.xlPyramidColStacked100,
            Excel.XlChartType.xlPyramidCol
        };
        public static List<Excel.XlChartType> travaLineChartList = new List<Excel.XlChartType>
        {
            Excel.XlChartType.xlLine, Excel.XlChartType.xlLineStacked, Excel.XlChartType.xlLineStacked100,
            Excel.XlChartType.xlLineMarkers, Excel.XlChartType.xlLineMarkersStacked, Excel.XlChartType.xlLineMarkersStacked100,
            Excel.XlChartType.xl3DLine
        };
        public static List<Excel.XlChartType> travaPieChartList = new List<Excel.XlChartType>
        {
            Excel.XlChartType.xlPie, Excel.XlChartType.xlPieExploded, Excel.XlChartType.xl3DPie,
            Excel.XlChartType.xl3DPieExploded, Excel.XlChartType.xlPieOfPie, Excel.XlChartType.xlBarOfPie,
            Excel.XlChartType.xlDoughnut, Excel.XlChartType.xlDoughnutExploded
        };
        public static List<Excel.XlChartType> travaBarChartList = new List<Excel.XlChartType>
        {
            Excel.XlChartType.xlBarClustered, Excel.XlChartType.xlBarStacked, Excel.XlChartType.xlBarStacked100,
            Excel.XlChartType.xl3DBarClustered, Excel.XlChartType.xl3DBarStacked, Excel.XlChartType.xl3DBarStacked100,
            Excel.XlChartType.xlCylinderBarClustered, Excel.XlChartType.xlCylinderBarStacked, Excel.XlChartType.xlCylinderBarStacked100,
            Excel.XlChartType.xlConeBarClustered, Excel.XlChartType.xlConeBarStacked, Excel.XlChartType.xlConeBarStacked100,
            Excel.XlChartType.xlPyramidBarClustered, Excel.XlChartType.xlPyramidBarStacked, Excel.XlChartType.xlPyramidBarStacked100
        };
        public static List<Excel.XlChartType> travaAreaChartList = new List<Excel.XlChartType>
        {
            Excel.XlChartType.xlArea, Excel.XlChartType.xlAreaStacked, Excel.XlChartType.xlAreaStacked100,
            Excel.XlChartType.xl3DArea, Excel.XlChartType.xl3DAreaStacked, Excel.XlChartType.xl3DAreaStacked100
        };
        public static List<Excel.XlChartType> travaXYScatterList = new List<Excel.XlChartType>
        {
            Excel.XlChartType.xlXYScatter, Excel.XlChartType.xlXYScatterSmooth, Excel.XlChartType.xlXYScatterSmoothNoMarkers,
            Excel.XlChartType.xlXYScatterLines, Excel.XlChartType.xlXYScatterLinesNoMarkers, Excel.XlChartType.xlBubble,
            Excel.XlChartType.xlBubble3DEffect
        };
        public static List<Excel.XlChartType> travaStockChartList = new List<Excel.XlChartType>
        {
            Excel.XlChartType.xlStockHLC, Excel.XlChartType.xlStockOHLC, Excel.XlChartType.xlStockVHLC, Excel.XlChartType.xlStockVOHLC
        };
        public static List<Excel.XlChartType> travaSurfaceChartList = new List<Excel.XlChartType>
        {
            Excel.XlChartType.xlSurface, Excel.XlChartType.xlSurfaceWireframe, Excel.XlChartType.xlSurfaceTopView,
            Excel.XlChartType.xlSurfaceTopViewWireframe
        };
        public static List<Excel.XlChartType> travaRadarChartList = new List<Excel.XlChartType>
        {
            Excel.XlChartType.xlRadar, Excel.XlChartType.xlRadarMarkers, Excel.XlChartType.xlRadarFilled
        };

        /// <summary>The first type of each family above, in the same order.</summary>
        public static List<Excel.XlChartType> travaTopLevelChartList = new List<Excel.XlChartType>
        {
            Excel.XlChartType.xlColumnClustered, Excel.XlChartType.xlLine, Excel.XlChartType.xlPie,
            Excel.XlChartType.xlBarClustered, Excel.XlChartType.xlArea, Excel.XlChartType.xlXYScatter,
            Excel.XlChartType.xlStockHLC, Excel.XlChartType.xlSurface, Excel.XlChartType.xlRadar
        };

        /// <summary>Chart styles of Excel 2013 and later, which number them from 201.</summary>
        public static List<int> travaTopLevelChartStyleList = Numbers(201, 214);
        /// <summary>Excel 2010's chart styles.</summary>
        public static List<int> travaTopLevelChartStyleListExcel2010 = Numbers(1, 48);
        /// <summary>
        /// Seventeen colour numbers, 10 through 26.
        /// </summary>
        public static List<int> travaTopLevelChartColorList = Numbers(10, 26);
        /// <summary>
        /// Eleven layout numbers, 1 through 11.
        /// </summary>
        public static List<int> travaTopLevelChartLayoutList = Numbers(1, 11);
        #endregion

        /// <summary>
        /// Names are built inclusively from first to last; for example, ("Dark", 8, 11) gives
        /// TableStyleDark8, TableStyleDark9, TableStyleDark10 and TableStyleDark11.
        /// </summary>
        private static List<String> StyleNames(String family, int first, int last)
        {
            List<String> names = new List<String>();
            foreach (int number in Numbers(first, last))
            {
                names.Add("TableStyle" + family + number);
            }
            return names;
        }

        /// <summary>
        /// Both ends are included, so (10, 26) gives 17 numbers; when first is greater than last,
        /// the list is empty.
        /// </summary>
        private static List<int> Numbers(int first, int last)
        {
            List<int> numbers = new List<int>();
            for (int i = first; i <= last; i++)
            {
                numbers.Add(i);
            }
            return numbers;
        }

        /// <summary>
        /// Called by Excel once the add-in is loaded.
        /// </summary>
        public void ThisAddIn_Startup(object sender, System.EventArgs e)
        {
            // Takes the text before the first dot and parses it; a version whose first part is not
            // a number makes Int32.Parse throw, and startup stops before any hook is made.
            applicationVersion = Int32.Parse(Application.Version.Split('.')[0]);
            Application.SheetSelectionChange += Application_SheetSelectionChange;
            // Covers only the charts on the sheet that is active at startup. Charts on other
            // sheets, or charts added later, stay unhooked until this method runs again.
            ResetHooksToAllCharts();
            // Runs last, so selection and chart hooks are already in place before the socket is
            // started.
            MyWebSocket.init();
        }

        /// <summary>
        /// Announces the selection's context: "table" inside a table, else "dataCell" for more
        /// than one cell and "cell" for one.
        /// </summary>
        private void Application_SheetSelectionChange(object Sh, Excel.Range Target)
        {
            // ListObject is non-null only when the selection lies in a table; in that case the
            // table branch is taken, whatever the size of the selection.
            Excel.ListObject table = Target.ListObject;
            if (table != null)
            {
                lastTableName = table.Name;
                // The table's style is kept so that later style changes can start from the style
                // the table has now.
                lastDataCellParentTableLayout = table.TableStyle.Name;
                MyWebSocket.toolChange("table");
            }
            else
            {
                lastDataCellParentTableLayout = null;
                lastDataCell = Target;
                // Count is the number of cells, so A1:B2 (four cells) announces dataCell and a
                // lone B2 announces cell.
                if (Target.Count > 1)
                {
                    MyWebSocket.toolChange("dataCell");
                }
                else
                {
                    MyWebSocket.toolChange("cell");
                }
            }
        }

        /// <summary>
        /// The (family, colour) indices of the colorList cell holding styleName; (-1, -1) when none does.
        /// </summary>
        public static Tuple<int, int> getCurrent(String styleName)
        {
            // Scans colorList row by row and returns the first match; for example,
            // "TableStyleMedium9" gives (5, 1), and "TableStyleLight1" gives (0, 1).
            for (int family = 0; family < colorList.GetLength(0); family++)
            {
                for (int color = 0; color < colorList.GetLength(1); color++)
                {
                    if (colorList[family, color] == styleName)
                    {
                        return Tuple.Create(family, color);
                    }
                }
            }
            return Tuple.Create(-1, -1);
        }

        /// <summary>
        /// True when the family list that holds type also holds lastDrawnChartType.
        /// </summary>
        public static bool IsCorrectChartContextSelected(Excel.XlChartType type)
        {
            // The array lists the families in the same order as travaTopLevelChartList. The search
            // stops at the first family holding type: for type xlLine with lastDrawnChartType
            // xlLineMarkers it returns true, with xlPie it returns false, and a type in no family
            // gives false.
            foreach (List<Excel.XlChartType> family in new[] { travaColumnChartList, travaLineChartList, travaPieChartList,
                travaBarChartList, travaAreaChartList, travaXYScatterList, travaStockChartList, travaSurfaceChartList, travaRadarChartList })
            {
                if (family.Contains(type))
                {
                    return family.Contains(lastDrawnChartType);
                }
            }
            return false;
        }

        /// <summary>
        /// Hooked to each chart's Activate event: the active chart becomes the one the dial works
        /// on, and its family's tool is announced.
        /// </summary>
        public static void Event_ChartActivateOnExisting()
        {
            // The Activate handler receives no arguments, so the chart is read from ActiveChart;
            // this relies on the chart already being active when its event fires.
            Excel.Chart chart = Globals.ThisAddIn.Application.ActiveChart;
            Excel.XlChartType type = chart.ChartType;
            lastDrawnChart = chart;
            lastDrawnChartType = type;
            // All three type fields start at the activated chart's own type, and crownCreatedChart
            // is cleared because this chart was not made by AddChart.
            lastDrawnParentChartType = type;
            cachedCustomChartType = type;
            crownCreatedChart = false;

            // Kept when the type is in no family list, for example a combination or custom type.
            String contextName = "unsupportedChart";
            if (travaPieChartList.Contains(type))
            {
                contextName = "pieChart";
            }
            else if (travaColumnChartList.Contains(type))
            {
                contextName = "columnChart";
            }
            else if (travaBarChartList.Contains(type))
            {
                contextName = "barChart";
            }
            else if (travaAreaChartList.Contains(type))
            {
                contextName = "areaChart";
            }
            else if (travaLineChartList.Contains(type))
            {
                contextName = "lineChart";
            }
            else if (travaStockChartList.Contains(type))
            {
                // Stock charts announce stockChartSave rather than a name ending in Chart, unlike
                // every other family.
                contextName = "stockChartSave";
            }
            else if (travaSurfaceChartList.Contains(type))
            {
                contextName = "surfaceChart";
            }
            else if (travaRadarChartList.Contains(type))
            {
                contextName = "radarChart";
            }
            else if (travaXYScatterList.Contains(type))
            {
                contextName = "xyscatterChart";
            }
            MyWebSocket.toolChange(contextName);
        }

        /// <summary>
        /// Hooks Event_ChartActivateOnExisting to the Activate event of every chart on the active
        /// sheet; a chart already hooked is not hooked twice.
        /// </summary>
        public static void ResetHooksToAllCharts()
        {
            Excel.Worksheet sheet = (Excel.Worksheet)Globals.ThisAddIn.Application.ActiveSheet;
            foreach (Excel.ChartObject chartObject in (Excel.ChartObjects)sheet.ChartObjects())
            {
                // The cast to ChartEvents_Event is needed because Chart exposes both an Activate
                // method and an Activate event; only the interface reaches the event.
                Excel.ChartEvents_Event chartEvents = chartObject.Chart;
                // Removing a handler that was never attached does nothing, so removing before
                // adding leaves exactly one subscription on every call.
                chartEvents.Activate -= Event_ChartActivateOnExisting;
                chartEvents.Activate += Event_ChartActivateOnExisting;
            }
        }

        public static void FormatAsTable(Excel.Range range, String tableName, String styleName)
        {
            // Type.Missing leaves LinkSource unset, and xlYes makes the range's first row the
            // header row.
            Excel.ListObject table = range.Worksheet.ListObjects.Add(Excel.XlListObjectSourceType.xlSrcRange, range, Type.Missing, Excel.XlYesNoGuess.xlYes);
            table.Name = tableName;
            table.TableStyle = styleName;
        }

        public static void ChangeTableStyle(String tableName, String styleName)
        {
            Excel.Worksheet sheet = (Excel.Worksheet)Globals.ThisAddIn.Application.ActiveSheet;
            // Looks the table up by name on the active sheet only, so a table on another sheet is
            // not reached.
            sheet.ListObjects[tableName].TableStyle = styleName;
        }

        /// <summary>
        /// Replaces lastDrawnChart with a new chart of that type over lastDataCell.
        /// </summary>
        public static void AddChart(Excel.XlChartType chartType)
        {
            Excel.Worksheet sheet = (Excel.Worksheet)Globals.ThisAddIn.Application.ActiveSheet;
            // The previous chart is deleted so that repeated calls keep one chart rather than
            // piling them up; because activation also sets lastDrawnChart, the chart removed can
            // be one that was already in the sheet.
            if (lastDrawnChart != null)
            {
                ((Excel.ChartObject)lastDrawnChart.Parent).Delete();
            }
            // Always placed at the same spot, (200, 20), at 360 by 220.
            Excel.ChartObject chartObject = ((Excel.ChartObjects)sheet.ChartObjects()).Add(200, 20, 360, 220);
            chartObject.Chart.ChartType = chartType;
            chartObject.Chart.SetSourceData(lastDataCell);
            // The new chart is not hooked to Event_ChartActivateOnExisting here, and
            // lastDrawnChartType is not updated; both keep their earlier values until the next
            // activation or hook reset.
            lastDrawnChart = chartObject.Chart;
            crownCreatedChart = true;
        }

        public static void setHorizontalExcel(int delta, int ratchetDelta)
        {
            Excel.Window window = Globals.ThisAddIn.Application.ActiveWindow;
            // Clamped at column 1; for example, from column 3 a delta of -5 gives 1 instead of -2.
            window.ScrollColumn = Math.Max(1, window.ScrollColumn + delta);
        }

        /// <summary>
        /// The crown changes the zoom by delta, keys and the thumbwheel by ten times delta; the
        /// zoom stays within 10 to 400.
        /// </summary>
        public static void changeZoomExcelByDelta(int delta, bool fromCrown)
        {
            Excel.Window window = Globals.ThisAddIn.Application.ActiveWindow;
            // Zoom is an object, hence Convert.ToInt32. For example, from 100 a crown delta of 3
            // gives 103, while a key delta of -10 gives 0, which the next line raises to 10.
            int zoom = Convert.ToInt32(window.Zoom) + (fromCrown ? delta : 10 * delta);
            window.Zoom = Math.Min(400, Math.Max(10, zoom));
        }

        /// <summary>
        /// Activates the next or previous sheet, one sheet per call, wrapping at both ends.
        /// </summary>
        public static void setTabExcel(int delta)
        {
            Excel.Workbook workbook = Globals.ThisAddIn.Application.ActiveWorkbook;
            int index = ((Excel.Worksheet)workbook.ActiveSheet).Index;
            // Only the sign of delta counts, so +5 moves one sheet, just as +1 does, and 0
            // re-activates the current sheet.
            if (delta > 0)
            {
                index = index + 1;
            }
            else if (delta < 0)
            {
                index = index - 1;
            }

            // Wrapping happens at both ends: with three sheets, moving forward from sheet 3 gives
            // index 4, which wraps to 1, and moving back from sheet 1 gives 0, which wraps to 3.
            if (index < 1)
            {
                index = workbook.Sheets.Count;
            }
            else if (index > workbook.Sheets.Count)
            {
                index = 1;
            }
            ((Excel.Worksheet)workbook.Sheets[index]).Activate();
        }

        public static void changeFontSizeInSelectionByDelta(int delta)
        {
            Excel.Font font = ((Excel.Range)Globals.ThisAddIn.Application.Selection).Font;
            font.Size = Math.Max(1, Convert.ToDouble(font.Size) + delta);
        }

        public static void insertRowAtActiveCell()
        {
            // EntireRow.Insert puts a new row above the active cell's row and shifts that row and
            // those below it down; the column insert below shifts columns right in the same way.
            Globals.ThisAddIn.Application.ActiveCell.EntireRow.Insert();
        }

        public static void insertColumnAtActiveCell()
        {
            Globals.ThisAddIn.Application.ActiveCell.EntireColumn.Insert();
        }

        /// <summary>
        /// Pastes only the values of the clipboard into the selection, dropping formulas' results'
        /// formatting; the format paste below does the reverse.
        /// </summary>
        public static void pasteSpecialValueOnly()
        {
            ((Excel.Range)Globals.ThisAddIn.Application.Selection).PasteSpecial(Excel.XlPasteType.xlPasteValues);
        }

        public static void pasteSpecialFormatOnly()
        {
            ((Excel.Range)Globals.ThisAddIn.Application.Selection).PasteSpecial(Excel.XlPasteType.xlPasteFormats);
        }

        public static void saveWorkbook()
        {
            Globals.ThisAddIn.Application.ActiveWorkbook.Save();
        }
    }
}
