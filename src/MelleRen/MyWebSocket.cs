/*
 * Connects an Excel add-in to a local device-manager service over a WebSocket and turns the dial,
 * thumbwheel and button messages it broadcasts into Excel edits. init starts three repeating
 * timers and then connects. After the socket opens, activation requests go out, and their SET
 * responses trigger the action and event registrations. Each incoming broadcast becomes a
 * TravaCrownRootObject in kirosMessageProcess, and wrapperUpdateUI queues it in crownObjectList. A
 * 70 ms timer drains and merges the queue and hands one event to updateUIWithDeserializedData,
 * which scrolls, zooms, changes sheets or font size, or cycles table and chart styles. The
 * handlers then report the change back as tool_update JSON, with every cursor and flag kept in
 * static fields of ThisAddIn.
 */
using Excel = Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using LogiOffice;
using System.Runtime.InteropServices;
using WebSocketSharp;
using System.Timers;
using Timer = System.Windows.Forms.Timer;


namespace MelleRen
{
    /// <summary>
    /// Holds only static state and methods, so one socket, one event queue and one set of timers
    /// serve the whole add-in; the WebSocket thread, three timer threads and Excel all reach the
    /// same fields.
    /// </summary>
    class MyWebSocket
    {
        /// <summary>
        /// Endpoint passed to the WebSocket constructor in connectWithManager on every connect and
        /// reconnect; the OnOpen message repeats it too.
        /// </summary>
        public static string host = "ws://localhost:19010"; //Set to localhost
        /// <summary>
        /// Event queue shared by the WebSocket message thread, which appends in wrapperUpdateUI,
        /// and the 70 ms timer thread, which removes in timer_Elapsed; both go through the list's
        /// own monitor, so any other code touching it must lock the same object.
        /// </summary>
        public static List<TravaCrownRootObject> crownObjectList = new List<TravaCrownRootObject>();
        public static DateTime dt1 = DateTime.Now;
        public static DateTime dt2 = DateTime.Now;

        //dll imports
        [DllImport("kernel32.dll")]
        public static extern bool ProcessIdToSessionId(uint dwProcessID, [Out] int pSessionID);

        /// <summary>
        /// Returns the session attached to the physical console; connectWithManager compares it
        /// with the process's session before it sends activation requests.
        /// </summary>
        [DllImport("Kernel32.dll")]
        public static extern int WTSGetActiveConsoleSessionId();

        //ClickHandler Functions
        [DllImport("coredll.dll")]
        public static extern void keybd_event(Int32 vk, Byte bScan, Int32 dwFlags, Int32 dwExtraInfo);

        [DllImport("coredll.dll")]
        public static extern short GetKeyState(Int32 nVirtKey);

        private const Int32 VK_NUMLOCK = 0x90;
        private const byte KEYEVENTF_KEYUP = 0x02;

        //the web socket client
        private static WebSocketSharp.WebSocket client;

        #region public static void INTERFACE_METHODS
        /// <summary>
        /// Runs from the socket's OnClose handler; the body is empty, so a closed connection is
        /// noticed only when KeepAliveAndReconnect polls IsAlive on its 30 second timer.
        /// </summary>
        public static void closeExcel()
        {

        }
        /// <summary>
        /// Receives the OnError text prefixed with "Error: "; the body is empty, so socket errors
        /// leave no trace here.
        /// </summary>
        public static void displayError(String msg)
        {

        }
        /// <summary>
        /// Receives the "Connected to ..." string from OnOpen and does nothing with it; activation
        /// does not wait for this callback, since connectWithManager sends it right after Connect
        /// returns.
        /// </summary>
        public static void openUI(String msg)
        {
        }

        #endregion

        #region Manager Communication Related

        /// <summary>
        /// Sends a tool_update for the "cell" tool carrying the caller's option list and play_task
        /// value; show_overlay is the string "true", not a JSON boolean. Failures, including a null
        /// client before the first connect, are caught and dropped.
        /// </summary>
        public static void ReportSheetNavigation(List<ToolOption> toolOptionList, String sendKeyValue)
        {
            try
            {
                ToolUpdateRootObject tur = new ToolUpdateRootObject();
                // The fixed tool_id decides which tool's overlay the service updates;
                // ReportCreateChart differs only in sending "dataCell".
                tur.tool_id = "cell";
                tur.message_type = "tool_update";
                tur.session_id = ThisAddIn.sessionId;
                tur.show_overlay = "true";
                tur.tool_options = toolOptionList;
                tur.play_task = sendKeyValue;

                // Newtonsoft serializes every public member of ToolUpdateRootObject, so renaming a
                // field changes the wire format the service reads.
                string jsonResult = JsonConvert.SerializeObject(tur);
                client.Send(jsonResult);
            }
            catch (Exception e) { String msg = e.Message; }
        }

        /// <summary>
        /// Same message as ReportSheetNavigation but for the "dataCell" tool; failures are caught
        /// and dropped here as well.
        /// </summary>
        public static void ReportCreateChart(List<ToolOption> toolOptionList, String sendKeyValue)
        {
            try
            {
                ToolUpdateRootObject tur = new ToolUpdateRootObject();
                tur.tool_id = "dataCell";
                tur.message_type = "tool_update";
                tur.session_id = ThisAddIn.sessionId;
                tur.show_overlay = "true";
                tur.tool_options = toolOptionList;
                tur.play_task = sendKeyValue;

                string jsonResult = JsonConvert.SerializeObject(tur);
                client.Send(jsonResult);
            }
            catch (Exception e) { String msg = e.Message; }
        }

        /// <summary>
        /// Reports a single tool option with a value, which callers pass as "0" after a change or
        /// "null" when nothing could be changed. It has no try/catch, so a send failure reaches the
        /// caller's catch, and from updateUIWithDeserializedData that is timer_Elapsed's catch.
        /// </summary>
        public static void ReportToolOptionDataValueChange(String tool, String toolOption, String value)
        {
            ToolUpdateRootObject rootObj = new ToolUpdateRootObject();
            rootObj.tool_id = tool;
            rootObj.message_type = "tool_update";
            rootObj.session_id = ThisAddIn.sessionId;
            rootObj.show_overlay = "true";
            // Always a one-item list: the option that was just turned.
            List<ToolOption> toolOptions = new List<ToolOption>();
            ToolOption topt = new ToolOption();
            topt.name = toolOption;
            topt.value = value;
            toolOptions.Add(topt);
            rootObj.tool_options = toolOptions;

            string jsonResult = JsonConvert.SerializeObject(rootObj);
            client.Send(jsonResult);
        }

        /// <summary>
        /// Tells the service which tool context Excel is in. It sends nothing until the EVENTS
        /// activation has filled instanceGuidEvents, and nothing when the context equals the last
        /// one sent. lastcontext is updated only after Send returns, so a failed send is retried on
        /// the next call with the same name.
        /// </summary>
        public static void toolChange(String contextName)
        {
            try
            {
                // An empty instance id means the EVENTS registration has not completed, and the
                // message would carry no valid instance.
                if (ThisAddIn.instanceGuidEvents == "")
                {
                    return;
                }
                // Dedup check; kirosMessageProcess clears lastcontext on a schemes response so
                // that the next call always goes out.
                if (ThisAddIn.lastcontext == contextName)
                {
                    return;
                }
                
                
                KirosToolChangeObject toolChangeObj = new KirosToolChangeObject(contextName, ThisAddIn.integrationGuid, ThisAddIn.instanceGuidEvents);
                string jsonResult = JsonConvert.SerializeObject(toolChangeObj);
                client.Send(jsonResult);
                ThisAddIn.lastcontext = contextName;
            }
            catch (Exception e) { String msg = e.Message; }
        }

        /// <summary>
        /// Registers this integration's actions under the ACTION instance id; kirosMessageProcess
        /// calls it right after a successful ACTION activation and just before sendSubscribeAction.
        /// </summary>
        public static void sendRegisterActions()
        {
            try
            {
                KirosResisterActionsObject regActionsObj = new KirosResisterActionsObject(ThisAddIn.integrationGuid, ThisAddIn.instanceGuidAction);
                string jsonResult = JsonConvert.SerializeObject(regActionsObj);
                client.Send(jsonResult);
            }
            catch (Exception e) { String msg = e.Message; }
        }

        /// <summary>
        /// Subscribes the ACTION instance so that device actions come back as BROADCAST messages;
        /// it has to follow sendRegisterActions, which is the order kirosMessageProcess uses.
        /// </summary>
        public static void sendSubscribeAction()
        {
            try
            {
                KirosSubscribeActionObject subscribeActionObj = new KirosSubscribeActionObject(ThisAddIn.instanceGuidAction);
                string jsonResult = JsonConvert.SerializeObject(subscribeActionObj);
                client.Send(jsonResult);
            }
            catch (Exception e) { String msg = e.Message; }
        }

        /// <summary>
        /// Registers the EVENTS instance; its success SET response on the schemes path is what
        /// triggers the first toolChange.
        /// </summary>
        public static void sendRegisterEvents()
        {
            try
            {
                KirosResisterEventsObject regEventsObj = new KirosResisterEventsObject(ThisAddIn.integrationGuid, ThisAddIn.instanceGuidEvents);
                string jsonResult = JsonConvert.SerializeObject(regEventsObj);
                client.Send(jsonResult);
            }
            catch (Exception e) { String msg = e.Message; }
        }

        #endregion

        #region Trava Object Updates

        /// <summary>
        /// Writes list[index] into the remembered chart's ChartColor. The index must lie in
        /// 0..Count-1 or the indexer throws; DrawChartColor only passes wrapped indices and runs
        /// this inside its try. With no remembered chart, nothing changes and no error is raised.
        /// </summary>
        public static void UpdateChartControlColor(List<int> list_chart_color, int index)
        {
            int chart_color = list_chart_color[index];

            if (ThisAddIn.lastDrawnChart != null)
            {
                ThisAddIn.lastDrawnChart.ChartColor = chart_color;
            }
        }

        #endregion

        #region Draw Functions
        /// <summary>
        /// Moves the chart's color one step through travaTopLevelChartColorList. Only the sign of
        /// ratchetDelta counts: any positive value moves forward one entry and any negative value
        /// moves back one. A color not found in the list resets to the first entry, and a null
        /// remembered chart throws inside the try, so nothing is reported.
        /// </summary>
        public static void DrawChartColor(String currentTool, int ratchetDelta)
        {
            List<int> list = ThisAddIn.travaTopLevelChartColorList;

            try
            {
                //Update chart with last selected
                Excel.Chart tmpChart = Globals.ThisAddIn.Application.ActiveChart;
                // Prefers the chart Excel has active now and falls back to the last one remembered
                // when no chart is active, such as after the selection moved to cells.
                if (tmpChart != null)
                {
                    ThisAddIn.lastDrawnChart = tmpChart;
                }

                // Wrap example: with 5 colors and the current one at index 4, a +3 ratchet gives
                // 5, which is past 4, so it wraps to 0; at index 0 with -1 it wraps to 4. A zero
                // ratchet reapplies the same entry.
                int maxArrayIndex = list.Count - 1;
                // The cast turns the COM property value into an int for IndexOf; a value outside
                // the list gives -1 and takes the reset branch.
                int containingArrayIndex = list.IndexOf((int)ThisAddIn.lastDrawnChart.ChartColor);
                if (containingArrayIndex != -1)
                {
                    if (ratchetDelta > 0)
                    {
                        containingArrayIndex = containingArrayIndex + 1;
                    }
                    else if (ratchetDelta < 0)
                    {
                        containingArrayIndex = containingArrayIndex - 1;
                    }

                    if (containingArrayIndex < 0)
                    {

                        containingArrayIndex = maxArrayIndex;
                    }
                    else if (containingArrayIndex > maxArrayIndex)
                    {
                        containingArrayIndex = 0;
                    }

                    UpdateChartControlColor(list, containingArrayIndex);
                }
                else
                {
                    UpdateChartControlColor(list, 0);
                }

                // Reported even when the color did not change (zero ratchet), so the service
                // overlay is refreshed after every call that gets this far.
                ReportToolOptionDataValueChange(currentTool, "changeColor", "0");
            }
            catch (Exception e)
            { String msg = e.Message; }
        }

        /// <summary>
        /// Cycles ChartStyle through a style list exactly the way DrawChartColor cycles colors,
        /// stepping one entry by the sign of ratchetDelta and wrapping at either end. When
        /// applicationVersion is 14, the list named for Excel 2010 is used instead of the default
        /// one.
        /// </summary>
        public static void DrawChartStyle(String currentTool, int ratchetDelta)
        {
            List<int> list = null;
            // The list is chosen before the try, so if either ThisAddIn list is null, Count throws
            // inside the try and the exception is swallowed.
            if (ThisAddIn.applicationVersion == 14)
            {
                list = ThisAddIn.travaTopLevelChartStyleListExcel2010;
            }
            else
            {
                list = ThisAddIn.travaTopLevelChartStyleList;
            }

            try
            {
                //Update chart with last selected
                Excel.Chart tmpChart = Globals.ThisAddIn.Application.ActiveChart;
                if (tmpChart != null)
                {
                    ThisAddIn.lastDrawnChart = tmpChart;
                }

                int maxArrayIndex = list.Count - 1;
                // The style is read from the live chart, unlike UpdateQuickLayout, which works
                // from a remembered layout value.
                int containingArrayIndex = list.IndexOf((int)ThisAddIn.lastDrawnChart.ChartStyle);
                if (containingArrayIndex != -1)
                {
                    if (ratchetDelta > 0)
                    {
                        containingArrayIndex = containingArrayIndex + 1;
                    }
                    else if (ratchetDelta < 0)
                    {
                        containingArrayIndex = containingArrayIndex - 1;
                    }

                    if (containingArrayIndex < 0)
                    {

                        containingArrayIndex = maxArrayIndex;
                    }
                    else if (containingArrayIndex > maxArrayIndex)
                    {
                        containingArrayIndex = 0;
                    }

                    // The style is written back through the remembered chart, which is the active
                    // chart whenever one was active at the start of this call.
                    int chartStyleObject = list[containingArrayIndex];
                    ThisAddIn.lastDrawnChart.ChartStyle = chartStyleObject;
                }
                else
                {
                    int chartStyleObject = list[0];
                    ThisAddIn.lastDrawnChart.ChartStyle = chartStyleObject;
                }

                // The option name is fixed here, whatever option the caller dispatched on.
                ReportToolOptionDataValueChange(currentTool, "chartStyle", "0");
            }
            catch (Exception e)
            { String msg = e.Message; }
        }

        /// <summary>
        /// Steps a table's style across style families (the first index of ThisAddIn.colorList) and
        /// keeps the color column. The first call for a range with no recorded parent layout
        /// creates the table instead. The special cases below handle families whose columns do not
        /// line up: each forward jump has its exact inverse in the backward block. Those jumps
        /// return early, skipping the layout bookkeeping, the report and toolChange.
        /// </summary>
        public static void UpdateGroupedTableLayout(String currentTool, String currentToolOption, int ratchetDelta)
        {
            // The cast gives null when the selection is not a cell range (a chart or shape, say);
            // the first member access then throws inside the try and the call does nothing.
            Excel.Range selectedRange = Globals.ThisAddIn.Application.Selection as Excel.Range;

            try
            {
                // Null and empty both mean no table has been styled yet for the saved selection,
                // so one is created.
                if (ThisAddIn.lastDataCellParentTableLayout == "" || ThisAddIn.lastDataCellParentTableLayout == null)
                {
                    //If there isnt a table created for this saved selection Range, then create one

                    ThisAddIn.lastTableName = Guid.NewGuid().ToString();
                    // A fresh GUID is used as the table name, and ChangeTableStyle later finds the
                    // table by it, so every later style change targets this table through
                    // lastTableName even if the selection moves to another table.
                    ThisAddIn.FormatAsTable(selectedRange, ThisAddIn.lastTableName,
                        ThisAddIn.travaTopLevelTableStyleList[0]);
                    // Read back from the new ListObject, so the recorded name is whatever Excel
                    // applied.
                    ThisAddIn.lastDataCellParentTableLayout = selectedRange.ListObject.TableStyle.Name;

                    ThisAddIn.lastDataCell = selectedRange;
                    // A new parent style clears any remembered child style, so color cycling
                    // starts from the new table's style.
                    ThisAddIn.lastDataCellChildTableLayout = null;
                }
                else
                {
                    //Default table map exists for this table
                    var tableStyles = ThisAddIn.getCurrent(selectedRange.ListObject.TableStyle.Name);
                    var currentTableFamily = tableStyles.Item1;
                    var currentTableColor = tableStyles.Item2;

                    String targetTableType;
                    if (ratchetDelta > 0)
                    {
                        // Forward (2,1) goes to (4,0); the backward block maps (4,0) to (2,1), so
                        // turning back undoes this jump.
                        if (currentTableFamily == 2 && currentTableColor == 1)
                        {
                            //go to medium 1
                            currentTableFamily = 4;
                            currentTableColor = 0;
                            targetTableType = ThisAddIn.colorList[currentTableFamily, currentTableColor];
                            ThisAddIn.ChangeTableStyle(ThisAddIn.lastTableName, targetTableType);
                            return;
                        }

                        // Forward (9,0) goes to (0,1); reversed by the backward case for (0,1).
                        if (currentTableFamily == 9 && currentTableColor == 0)
                        {
                            //go to light2
                            currentTableFamily = 0;
                            currentTableColor = 1;
                            targetTableType = ThisAddIn.colorList[currentTableFamily, currentTableColor];
                            ThisAddIn.ChangeTableStyle(ThisAddIn.lastTableName, targetTableType);
                            return;
                        }

                        // Forward (2,2) to (4,1), paired with backward (4,1) to (2,2). Every
                        // forward case returns, so a result that matches a later test, such as
                        // (9,1) here, is not stepped again within the same turn.
                        if (currentTableFamily == 2 && currentTableColor == 2)
                        {
                            //go to medium 1 : 2
                            currentTableFamily = 4;
                            currentTableColor = 1;
                            targetTableType = ThisAddIn.colorList[currentTableFamily, currentTableColor];
                            ThisAddIn.ChangeTableStyle(ThisAddIn.lastTableName, targetTableType);
                            return;
                        }

                        // Forward (8,1) to (0,2), paired with backward (0,2) to (8,1).
                        if (currentTableFamily == 8 && currentTableColor == 1)
                        {
                            //go to light 3
                            currentTableFamily = 0;
                            currentTableColor = 2;
                            targetTableType = ThisAddIn.colorList[currentTableFamily, currentTableColor];
                            ThisAddIn.ChangeTableStyle(ThisAddIn.lastTableName, targetTableType);
                            return;
                        }

                        // Forward (2,3) to (4,2), paired with backward (4,2) to (2,3).
                        if (currentTableFamily == 2 && currentTableColor == 3)
                        {
                            //go to medium 1 : 3
                            currentTableFamily = 4;
                            currentTableColor = 2;
                            targetTableType = ThisAddIn.colorList[currentTableFamily, currentTableColor];
                            ThisAddIn.ChangeTableStyle(ThisAddIn.lastTableName, targetTableType);
                            return;
                        }

                        // Forward (8,2) to (9,1); the next forward turn then matches the (9,1)
                        // case and continues to (0,3).
                        if (currentTableFamily == 8 && currentTableColor == 2)
                        {
                            //go to medium style 2
                            currentTableFamily = 9;
                            currentTableColor = 1;
                            targetTableType = ThisAddIn.colorList[currentTableFamily, currentTableColor];
                            ThisAddIn.ChangeTableStyle(ThisAddIn.lastTableName, targetTableType);
                            return;
                        }

                        // Forward (9,1) to (0,3), paired with backward (0,3) to (9,1).
                        if (currentTableFamily == 9 && currentTableColor == 1)
                        {
                            //go to light style 4
                            currentTableFamily = 0;
                            currentTableColor = 3;
                            targetTableType = ThisAddIn.colorList[currentTableFamily, currentTableColor];
                            ThisAddIn.ChangeTableStyle(ThisAddIn.lastTableName, targetTableType);
                            return;
                        }

                        // Forward (2,4) to (4,3), paired with backward (4,3) to (2,4).
                        if (currentTableFamily == 2 && currentTableColor == 4)
                        {
                            currentTableFamily = 4;
                            currentTableColor = 3;
                            targetTableType = ThisAddIn.colorList[currentTableFamily, currentTableColor];
                            ThisAddIn.ChangeTableStyle(ThisAddIn.lastTableName, targetTableType);
                            return;
                        }

                        // Forward (8,3) to (0,4), paired with backward (0,4) to (8,3).
                        if (currentTableFamily == 8 && currentTableColor == 3)
                        {
                            //go to light style 5
                            currentTableFamily = 0;
                            currentTableColor = 4;
                            targetTableType = ThisAddIn.colorList[currentTableFamily, currentTableColor];
                            ThisAddIn.ChangeTableStyle(ThisAddIn.lastTableName, targetTableType);
                            return;
                        }

                        // Forward (2,5) to (4,4), paired with backward (4,4) to (2,5).
                        if (currentTableFamily == 2 && currentTableColor == 5)
                        {
                            currentTableFamily = 4;
                            currentTableColor = 4;
                            targetTableType = ThisAddIn.colorList[currentTableFamily, currentTableColor];
                            ThisAddIn.ChangeTableStyle(ThisAddIn.lastTableName, targetTableType);
                            return;
                        }

                        // Forward (8,4) to (9,2), paired with backward (9,2) to (8,4).
                        if (currentTableFamily == 8 && currentTableColor == 4)
                        {
                            //go to medium style 3
                            currentTableFamily = 9;
                            currentTableColor = 2;
                            targetTableType = ThisAddIn.colorList[currentTableFamily, currentTableColor];
                            ThisAddIn.ChangeTableStyle(ThisAddIn.lastTableName, targetTableType);
                            return;
                        }

                        // Forward (9,2) to (0,5), paired with backward (0,5) to (9,2).
                        if (currentTableFamily == 9 && currentTableColor == 2)
                        {
                            //go to light style 6
                            currentTableFamily = 0;
                            currentTableColor = 5;
                            targetTableType = ThisAddIn.colorList[currentTableFamily, currentTableColor];
                            ThisAddIn.ChangeTableStyle(ThisAddIn.lastTableName, targetTableType);
                            return;
                        }

                        // Forward (2,6) to (4,5), paired with backward (4,5) to (2,6).
                        if (currentTableFamily == 2 && currentTableColor == 6)
                        {
                            currentTableFamily = 4;
                            currentTableColor = 5;
                            targetTableType = ThisAddIn.colorList[currentTableFamily, currentTableColor];
                            ThisAddIn.ChangeTableStyle(ThisAddIn.lastTableName, targetTableType);
                            return;
                        }

                        // Forward (8,5) to (0,6), paired with backward (0,6) to (8,5).
                        if (currentTableFamily == 8 && currentTableColor == 5)
                        {
                            //go to light style 7
                            currentTableFamily = 0;
                            currentTableColor = 6;
                            targetTableType = ThisAddIn.colorList[currentTableFamily, currentTableColor];
                            ThisAddIn.ChangeTableStyle(ThisAddIn.lastTableName, targetTableType);
                            return;
                        }

                        // Forward (3,0) to (4,6), paired with backward (4,6) to (3,0); family 3
                        // takes part only through its column 0 in these jumps.
                        if (currentTableFamily == 3 && currentTableColor == 0)
                        {
                            currentTableFamily = 4;
                            currentTableColor = 6;
                            targetTableType = ThisAddIn.colorList[currentTableFamily, currentTableColor];
                            ThisAddIn.ChangeTableStyle(ThisAddIn.lastTableName, targetTableType);
                            return;
                        }

                        // Forward (8,6) to (9,3), paired with backward (9,3) to (8,6).
                        if (currentTableFamily == 8 && currentTableColor == 6)
                        {
                            //go to medium style 4
                            currentTableFamily = 9;
                            currentTableColor = 3;
                            targetTableType = ThisAddIn.colorList[currentTableFamily, currentTableColor];
                            ThisAddIn.ChangeTableStyle(ThisAddIn.lastTableName, targetTableType);
                            return;
                        }

                        // Forward (9,3) to (1,0), paired with backward (1,0) to (9,3).
                        if (currentTableFamily == 9 && currentTableColor == 3)
                        {
                            //go to medium 5
                            currentTableFamily = 1;
                            currentTableColor = 0;
                            targetTableType = ThisAddIn.colorList[currentTableFamily, currentTableColor];
                            ThisAddIn.ChangeTableStyle(ThisAddIn.lastTableName, targetTableType);
                            return;
                        }
                    }
                    else
                    {
                        // This block also runs when ratchetDelta is 0, since only a positive value
                        // takes the forward block; the dispatchers filter zero before calling.
                        if (currentTableFamily == 0 && currentTableColor == 1)
                        {
                            //go to medium 2 : 3
                            currentTableFamily = 9;
                            currentTableColor = 0;
                            targetTableType = ThisAddIn.colorList[currentTableFamily, currentTableColor];
                            ThisAddIn.ChangeTableStyle(ThisAddIn.lastTableName, targetTableType);
                            return;
                        }

                        if (currentTableFamily == 4 && currentTableColor == 0)
                        {
                            //go to light 3
                            currentTableFamily = 2;
                            currentTableColor = 1;
                            targetTableType = ThisAddIn.colorList[currentTableFamily, currentTableColor];
                            ThisAddIn.ChangeTableStyle(ThisAddIn.lastTableName, targetTableType);
                            return;
                        }

                        if (currentTableFamily == 4 && currentTableColor == 1)
                        {
                            //go to light 1
                            currentTableFamily = 2;
                            currentTableColor = 2;
                            targetTableType = ThisAddIn.colorList[currentTableFamily, currentTableColor];
                            ThisAddIn.ChangeTableStyle(ThisAddIn.lastTableName, targetTableType);
                            return;
                        }

                        if (currentTableFamily == 0 && currentTableColor == 2)
                        {
                            //go to medium 2 : 2
                            currentTableFamily = 8;
                            currentTableColor = 1;
                            targetTableType = ThisAddIn.colorList[currentTableFamily, currentTableColor];
                            ThisAddIn.ChangeTableStyle(ThisAddIn.lastTableName, targetTableType);
                            return;
                        }

                        if (currentTableFamily == 0 && currentTableColor == 3)
                        {
                            //go to medium 5
                            currentTableFamily = 9;
                            currentTableColor = 1;
                            targetTableType = ThisAddIn.colorList[currentTableFamily, currentTableColor];
                            ThisAddIn.ChangeTableStyle(ThisAddIn.lastTableName, targetTableType);
                            return;
                        }

                        if (currentTableFamily == 9 && currentTableColor == 1)
                        {
                            //go to medium 2 : 1
                            currentTableFamily = 8;
                            currentTableColor = 2;
                            targetTableType = ThisAddIn.colorList[currentTableFamily, currentTableColor];
                            ThisAddIn.ChangeTableStyle(ThisAddIn.lastTableName, targetTableType);
                            return;
                        }

                        if (currentTableFamily == 4 && currentTableColor == 2)
                        {
                            //go to light 3
                            currentTableFamily = 2;
                            currentTableColor = 3;
                            targetTableType = ThisAddIn.colorList[currentTableFamily, currentTableColor];
                            ThisAddIn.ChangeTableStyle(ThisAddIn.lastTableName, targetTableType);
                            return;
                        }

                        if (currentTableFamily == 0 && currentTableColor == 4)
                        {
                            //go to medium 2 : 4
                            currentTableFamily = 8;
                            currentTableColor = 3;
                            targetTableType = ThisAddIn.colorList[currentTableFamily, currentTableColor];
                            ThisAddIn.ChangeTableStyle(ThisAddIn.lastTableName, targetTableType);
                            return;
                        }

                        if (currentTableFamily == 4 && currentTableColor == 3)
                        {
                            //go to light 4
                            currentTableFamily = 2;
                            currentTableColor = 4;
                            targetTableType = ThisAddIn.colorList[currentTableFamily, currentTableColor];
                            ThisAddIn.ChangeTableStyle(ThisAddIn.lastTableName, targetTableType);
                            return;
                        }

                        if (currentTableFamily == 0 && currentTableColor == 5)
                        {
                            //go to medium 5
                            currentTableFamily = 9;
                            currentTableColor = 2;
                            targetTableType = ThisAddIn.colorList[currentTableFamily, currentTableColor];
                            ThisAddIn.ChangeTableStyle(ThisAddIn.lastTableName, targetTableType);
                            return;
                        }

                        if (currentTableFamily == 9 && currentTableColor == 2)
                        {
                            //go to medium 2 : 5
                            currentTableFamily = 8;
                            currentTableColor = 4;
                            targetTableType = ThisAddIn.colorList[currentTableFamily, currentTableColor];
                            ThisAddIn.ChangeTableStyle(ThisAddIn.lastTableName, targetTableType);
                            return;
                        }
                        if (currentTableFamily == 4 && currentTableColor == 4)
                        {
                            //go to light 5
                            currentTableFamily = 2;
                            currentTableColor = 5;
                            targetTableType = ThisAddIn.colorList[currentTableFamily, currentTableColor];
                            ThisAddIn.ChangeTableStyle(ThisAddIn.lastTableName, targetTableType);
                            return;
                        }
                        if (currentTableFamily == 0 && currentTableColor == 6)
                        {
                            //go to medium 2 : 6
                            currentTableFamily = 8;
                            currentTableColor = 5;
                            targetTableType = ThisAddIn.colorList[currentTableFamily, currentTableColor];
                            ThisAddIn.ChangeTableStyle(ThisAddIn.lastTableName, targetTableType);
                            return;
                        }
                        if (currentTableFamily == 4 && currentTableColor == 5)
                        {
                            //go to light 6
                            currentTableFamily = 2;
                            currentTableColor = 6;
                            targetTableType = ThisAddIn.colorList[currentTableFamily, currentTableColor];
                            ThisAddIn.ChangeTableStyle(ThisAddIn.lastTableName, targetTableType);
                            return;
                        }
                        if (currentTableFamily == 1 && currentTableColor == 0)
                        {
                            //go to medium 7
                            currentTableFamily = 9;
                            currentTableColor = 3;
                            targetTableType = ThisAddIn.colorList[currentTableFamily, currentTableColor];
                            ThisAddIn.ChangeTableStyle(ThisAddIn.lastTableName, targetTableType);
                            return;
                        }
                        if (currentTableFamily == 9 && currentTableColor == 3)
                        {
                            //go to medium 2 : 6
                            currentTableFamily = 8;
                            currentTableColor = 6;
                            targetTableType = ThisAddIn.colorList[currentTableFamily, currentTableColor];
                            ThisAddIn.ChangeTableStyle(ThisAddIn.lastTableName, targetTableType);
                            return;
                        }
                        if (currentTableFamily == 4 && currentTableColor == 6)
                        {
                            //go to light 7
                            currentTableFamily = 3;
                            currentTableColor = 0;
                            targetTableType = ThisAddIn.colorList[currentTableFamily, currentTableColor];
                            ThisAddIn.ChangeTableStyle(ThisAddIn.lastTableName, targetTableType);
                            return;
                        }
                    }


                    // The default path moves one family and keeps the color, e.g. (5,2) forward
                    // becomes (6,2) and backward becomes (4,2). Nothing bounds the family here, so
                    // a step off either end of colorList throws, the catch swallows it and the
                    // table stays unchanged.
                    if (ratchetDelta <= 0)
                    {
                        currentTableFamily = currentTableFamily - 1;
                    }
                    else
                    {
                        currentTableFamily = currentTableFamily + 1;
                    }
                    targetTableType = ThisAddIn.colorList[currentTableFamily, currentTableColor];
                    ThisAddIn.ChangeTableStyle(ThisAddIn.lastTableName, targetTableType);

                    // Only this default path updates the recorded parent style and clears the
                    // child style; the early-return jumps above leave both as they were.
                    ThisAddIn.lastDataCellParentTableLayout = targetTableType;
                    ThisAddIn.lastDataCellChildTableLayout = null;
                }

                // Runs after either branch finishes without an exception, including right after a
                // new table has been created.
                ReportToolOptionDataValueChange(currentTool, currentToolOption, "0");
                // Switches the service to the table tool; toolChange sends nothing if "table" is
                // already the last context.
                toolChange("table");
            }
            catch (Exception e) { String msg = e.Message; }
        }


        
        /// <summary>
        /// Maps a color name to the parent style whose child list contains it, comparing without
        /// regard to case. The lists are checked in the order written and the first match wins, so
        /// a name found in two lists gets the earlier style. A name in no list returns the empty
        /// string.
        /// </summary>
        public static String GetTableStyleFromColor(String tableColor)
        {
            String targetTableStyle = "";

            if (ThisAddIn.travaTableStyleLight1Children.Exists(delegate (string x) {
                return String.Equals(x, tableColor, StringComparison.OrdinalIgnoreCase); }))
            {
                targetTableStyle = "TableStyleLight1";
            }
            else if (ThisAddIn.travaTableStyleLight8Children.Exists(delegate (string x)
            {
                return String.Equals(x, tableColor, StringComparison.OrdinalIgnoreCase);
            }))
            {
                targetTableStyle = "TableStyleLight8";
            }
            else if (ThisAddIn.travaTableStyleLight15Children.Exists(delegate (string x)
            {
                return String.Equals(x, tableColor, StringComparison.OrdinalIgnoreCase);
            }))
            {
                targetTableStyle = "TableStyleLight15";
            }
            else if (ThisAddIn.travaTableStyleMedium1Children.Exists(delegate (string x)
            {
                return String.Equals(x, tableColor, StringComparison.OrdinalIgnoreCase);
            }))
            {
                targetTableStyle = "TableStyleMedium1";
            }
            else if (ThisAddIn.travaTableStyleMedium8Children.Exists(delegate (string x)
            {
                return String.Equals(x, tableColor, StringComparison.OrdinalIgnoreCase);
            }))
            {
                targetTableStyle = "TableStyleMedium8";
            }
            else if (ThisAddIn.travaTableStyleMedium15Children.Exists(delegate (string x)
            {
                return String.Equals(x, tableColor, StringComparison.OrdinalIgnoreCase);
            }))
            {
                targetTableStyle = "TableStyleMedium15";
            }
            else if (ThisAddIn.travaTableStyleMedium22Children.Exists(delegate (string x)
            {
                return String.Equals(x, tableColor, StringComparison.OrdinalIgnoreCase);
            }))
            {
                targetTableStyle = "TableStyleMedium22";
            }
            else if (ThisAddIn.travaTableStyleDark1Children.Exists(delegate (string x)
            {
                return String.Equals(x, tableColor, StringComparison.OrdinalIgnoreCase);
            }))
            {
                targetTableStyle = "TableStyleDark1";
            }
            else if (ThisAddIn.travaTableStyleDark8Children.Exists(delegate (string x)
            {
                return String.Equals(x, tableColor, StringComparison.OrdinalIgnoreCase);
            }))
            {
                targetTableStyle = "TableStyleDark8";
            }

            return targetTableStyle;
        }

        /// <summary>
        /// Cycles the table's color within its visual family and leaves the style family alone.
        /// Some rings take in one cell of the next family row: (0,1)..(0,6) plus (1,0) make a
        /// seven-step ring, as do (1,1)..(1,6) with (2,0) and (2,1)..(2,6) with (3,0). The special
        /// cases below join each ring's ends, and those branches return before the report.
        /// </summary>
        public static void UpdateChildTable(String currentToolOption, int ratchetDelta)
        {

            try
            {
                // Here the Selection lookup sits inside the try, so a non-range selection or a
                // range outside any table throws and is swallowed.
                Excel.Range selectedRange = Globals.ThisAddIn.Application.Selection as Excel.Range;
                var tableStyles = ThisAddIn.getCurrent(selectedRange.ListObject.TableStyle.Name);
                var currentTableFamily = tableStyles.Item1;
                var currentTableColor = tableStyles.Item2;

                if (ratchetDelta > 0)
                {
                    //Try and wrap around the colour wheel accordingly. Some color families have 1 more member

                    if (currentTableFamily == 0 && currentTableColor == 6)
                    {
                        currentTableFamily = 1;
                        currentTableColor = 0;
                        var targetTableType = ThisAddIn.colorList[currentTableFamily, currentTableColor];
                        ThisAddIn.ChangeTableStyle(ThisAddIn.lastTableName, targetTableType);
                        return;
                    }
                    else if (currentTableFamily == 1 && currentTableColor == 0)
                    {
                        // Forward from (1,0) goes back to the ring's start at (0,1); row 0 column
                        // 0 is not part of this ring.
                        currentTableFamily = 0;
                        currentTableColor = 1;
                        var targetTableType = ThisAddIn.colorList[currentTableFamily, currentTableColor];
                        ThisAddIn.ChangeTableStyle(ThisAddIn.lastTableName, targetTableType);
                        return;
                    }
                    else if (currentTableFamily == 1 && currentTableColor == 6)
                    {
                        // Second ring: forward from (1,6) goes to (2,0), and the next case returns
                        // from (2,0) to (1,1).
                        currentTableFamily = 2;
                        currentTableColor = 0;
                        var targetTableType = ThisAddIn.colorList[currentTableFamily, currentTableColor];
                        ThisAddIn.ChangeTableStyle(ThisAddIn.lastTableName, targetTableType);
                        return;
                    }
                    else if (currentTableFamily == 2 && currentTableColor == 0)
                    {
                        currentTableFamily = 1;
                        currentTableColor = 1;
                        var targetTableType = ThisAddIn.colorList[currentTableFamily, currentTableColor];
                        ThisAddIn.ChangeTableStyle(ThisAddIn.lastTableName, targetTableType);
                        return;
                    }
                    else if (currentTableFamily == 2 && currentTableColor == 6)
                    {
                        // Third ring: forward from (2,6) goes to (3,0), and the next case returns
                        // from (3,0) to (2,1).
                        currentTableFamily = 3;
                        currentTableColor = 0;
                        var targetTableType = ThisAddIn.colorList[currentTableFamily, currentTableColor];
                        ThisAddIn.ChangeTableStyle(ThisAddIn.lastTableName, targetTableType);
                        return;
                    }
                    else if (currentTableFamily == 3 && currentTableColor == 0)
                    {
                        currentTableFamily = 2;
                        currentTableColor = 1;
                        var targetTableType = ThisAddIn.colorList[currentTableFamily, currentTableColor];
                        ThisAddIn.ChangeTableStyle(ThisAddIn.lastTableName, targetTableType);
                        return;
                    }
                }
                else
                {
                    // Backward cases mirror the forward ones: (0,1) goes back to (1,0) and (1,0)
                    // to (0,6), and the same pattern holds for the other two rings.
                    if (currentTableFamily == 0 && currentTableColor == 1)
                    {
                        currentTableFamily = 1;
                        currentTableColor = 0;
                        var targetTableType = ThisAddIn.colorList[currentTableFamily, currentTableColor];
                        ThisAddIn.ChangeTableStyle(ThisAddIn.lastTableName, targetTableType);
                        return;
                    }
                    else if (currentTableFamily == 1 && currentTableColor == 0)
                    {
                        currentTableFamily = 0;
                        currentTableColor = 6;
                        var targetTableType = ThisAddIn.colorList[currentTableFamily, currentTableColor];
                        ThisAddIn.ChangeTableStyle(ThisAddIn.lastTableName, targetTableType);
                        return;
                    }
                    else if (currentTableFamily == 1 && currentTableColor == 1)
                    {
                        currentTableFamily = 2;
                        currentTableColor = 0;
                        var targetTableType = ThisAddIn.colorList[currentTableFamily, currentTableColor];
                        ThisAddIn.ChangeTableStyle(ThisAddIn.lastTableName, targetTableType);
                        return;
                    }
                    else if (currentTableFamily == 2 && currentTableColor == 0)
                    {
                        currentTableFamily = 1;
                        currentTableColor = 6;
                        var targetTableType = ThisAddIn.colorList[currentTableFamily, currentTableColor];
                        ThisAddIn.ChangeTableStyle(ThisAddIn.lastTableName, targetTableType);
                        return;
                    }
                    else if (currentTableFamily == 2 && currentTableColor == 1)
                    {
                        currentTableFamily = 3;
                        currentTableColor = 0;
                        var targetTableType = ThisAddIn.colorList[currentTableFamily, currentTableColor];
                        ThisAddIn.ChangeTableStyle(ThisAddIn.lastTableName, targetTableType);
                        return;
                    }
                    else if (currentTableFamily == 3 && currentTableColor == 0)
                    {
                        currentTableFamily = 2;
                        currentTableColor = 6;
                        var targetTableType = ThisAddIn.colorList[currentTableFamily, currentTableColor];
                        ThisAddIn.ChangeTableStyle(ThisAddIn.lastTableName, targetTableType);
                        return;
                    }
                }

                // Generic step by one color; here too a ratchetDelta of 0 counts as a backward
                // step.
                if (ratchetDelta <= 0)
                {
                    currentTableColor = currentTableColor - 1;
                }
                else
                {
                    currentTableColor = currentTableColor + 1;
                }

                switch (currentTableFamily)
                {
                    // Family 0 keeps colors in 1..6 on this path: a value above 6 is reduced mod
                    // 7, and one below 1 becomes (value % 7) + 6, so 0 becomes 6.
                    case 0:
                        if (currentTableColor > 6)
                        {
                            currentTableColor = currentTableColor % 7;
                        }
                        if (currentTableColor < 1)
                        {
                            currentTableColor = (currentTableColor % 7) + 6;
                        }
                        break;
                    // Family 9 has four colors, 0..3: 4 wraps to 0, and -1 gives (-1 % 4) + 4 = 3,
                    // since C# % keeps the sign of the dividend.
                    case 9:
                        if (currentTableColor > 3)
                        {
                            currentTableColor = currentTableColor % 4;
                        }
                        if (currentTableColor < 0)
                        {
                            currentTableColor = (currentTableColor % 4) + 4;
                        }
                        break;
                    // All other families use 0..6: 7 wraps to 0 and -1 becomes (-1 % 7) + 7 = 6.
                    default:
                        if (currentTableColor > 6)
                        {
                            currentTableColor = currentTableColor % 7;
                        }
                        if (currentTableColor < 0)
                        {
                            currentTableColor = (currentTableColor % 7) + 7;
                        }
                        break;
                }

                // Applied through lastTableName, the table this add-in last created or named, not
                // necessarily the one under the selection.
                var myTargetTableType = ThisAddIn.colorList[currentTableFamily, currentTableColor];
                ThisAddIn.ChangeTableStyle(ThisAddIn.lastTableName, myTargetTableType);
                // The tool is fixed to "table" because this method is dispatched only from the
                // table tool's tableColor option.
                ReportToolOptionDataValueChange("table", currentToolOption, "0");
            }
            catch (Exception e) { String msg = e.Message; }
        }

        /// <summary>
        /// Cycles the chart type through travaTopLevelChartList, with cachedCustomChartType as one
        /// extra slot between the last and first entries. The ring runs list[0] .. list[max], then
        /// the custom type, then list[0] again. An exploded pie is first replaced by a new plain
        /// pie chart. A type found in neither place leaves everything unchanged.
        /// </summary>
        public static void CreateParentLevelChart(int ratchetDelta, String currentTool, String currentToolOption)
        {
            // Fallback type, used only when the custom-slot branch runs with a ratchetDelta of 0;
            // that case applies a clustered column chart.
            Excel.XlChartType myNewChart = Excel.XlChartType.xlColumnClustered;
            try
            {
                int maxArrayIndex = ThisAddIn.travaTopLevelChartList.Count - 1;
                // This branch adds a chart through AddChart rather than retyping the existing one,
                // and it returns without reporting, whatever the ratchet direction.
                if (ThisAddIn.lastDrawnChartType == Excel.XlChartType.xlPieExploded)
                {
                    ThisAddIn.lastDrawnChartType = Excel.XlChartType.xlPie;
                    ThisAddIn.lastDrawnParentChartType = Excel.XlChartType.xlPie;
                    myNewChart = ThisAddIn.lastDrawnChartType;

                    ThisAddIn.AddChart(myNewChart);
                    return;
                }

                // Leaving the custom slot: forward goes to the first list entry and backward to
                // the last. This branch does not report the change.
                if (ThisAddIn.cachedCustomChartType == ThisAddIn.lastDrawnChartType)
                {
                    if (ratchetDelta > 0)
                    {
                        myNewChart = ThisAddIn.travaTopLevelChartList[0];
                    }
                    else if (ratchetDelta < 0)
                    {
                        myNewChart = ThisAddIn.travaTopLevelChartList[maxArrayIndex];
                    }

                    if (ThisAddIn.lastDrawnChart != null)
                    {
                        ThisAddIn.lastDrawnChart.ChartType = myNewChart;
                    }

                    ThisAddIn.lastDrawnChartType = myNewChart;
                    ThisAddIn.lastDrawnParentChartType = myNewChart;
                    return;
                }

                //Find containing array
                for (int i = maxArrayIndex; i >= 0; i--)
                {
                    if (ThisAddIn.travaTopLevelChartList[i] == ThisAddIn.lastDrawnChartType)
                    {
                        if (ratchetDelta > 0)
                        {
                            i++;
                        }
                        else if (ratchetDelta < 0)
                        {
                            i--;
                        }

                        // Stepping past either end selects the custom slot, e.g. with 5 types at
                        // index 4 and +1, i becomes 5, then -1, and cachedCustomChartType is
                        // applied.
                        if (i < 0)
                        {
                            //Upwards loop
                            i = -1;
                        }
                        else if (i > maxArrayIndex)
                        {
                            //downwards loop
                            i = -1;
                        }
                        //Upwards loop
                        if (i == -1)
                        {
                            myNewChart = ThisAddIn.cachedCustomChartType;
                        }
                        else
                        {
                            myNewChart = ThisAddIn.travaTopLevelChartList[i];
                        }

                        // With no remembered chart, only the cached type changes, so the next turn
                        // steps from the new type even though nothing was drawn.
                        if (ThisAddIn.lastDrawnChart != null)
                        {
                            ThisAddIn.lastDrawnChart.ChartType = myNewChart;
                        }

                        ThisAddIn.lastDrawnChartType = myNewChart;
                        ThisAddIn.lastDrawnParentChartType = myNewChart;

                        // processTasks passes an empty tool name, so button-driven chart changes
                        // are not reported back.
                        if (currentTool != "")
                        {
                            ReportToolOptionDataValueChange(currentTool, currentToolOption, "0");
                        }

                        // Needed because i has just been moved; without the break the loop would
                        // continue from the changed index and could match again.
                        break;
                    }
                }
            }
            catch (Exception e) { String msg = e.Message; }
        }

        /// <summary>
        /// Steps the chart's quick layout through travaTopLevelChartLayoutList, starting from the
        /// layout this add-in last applied (lastChartLayout), not from a value read off the chart.
        /// A layout not in the list resets to the first entry. With no remembered chart,
        /// ApplyLayout throws before lastChartLayout is updated, so the cursor stays where it was.
        /// </summary>
        public static void UpdateQuickLayout(String currentTool, int ratchetDelta)
        {
            int chartLayout = 0;

            try
            {
                //Update chart with last selected
                Excel.Chart tmpChart = Globals.ThisAddIn.Application.ActiveChart;
                if (tmpChart != null)
                {
                    ThisAddIn.lastDrawnChart = tmpChart;
                }

                int maxArrayIndex = ThisAddIn.travaTopLevelChartLayoutList.Count - 1;
                int containingArrayIndex = ThisAddIn.travaTopLevelChartLayoutList.IndexOf(ThisAddIn.lastChartLayout);
                if (containingArrayIndex != -1)
                {
                    if (ratchetDelta > 0)
                    {
                        containingArrayIndex = containingArrayIndex + 1;
                    }
                    else if (ratchetDelta < 0)
                    {
                        containingArrayIndex = containingArrayIndex - 1;
                    }

                    if (containingArrayIndex < 0)
                    {

                        containingArrayIndex = maxArrayIndex;
                    }
                    else if (containingArrayIndex > maxArrayIndex)
                    {
                        containingArrayIndex = 0;
                    }

                    chartLayout = ThisAddIn.travaTopLevelChartLayoutList[containingArrayIndex];
                    // Type.Missing fills ApplyLayout's optional chart-type argument, so the chart
                    // keeps its current type.
                    ThisAddIn.lastDrawnChart.ApplyLayout(chartLayout, Type.Missing);
                    ThisAddIn.lastChartLayout = chartLayout;
                }
                else
                {
                    chartLayout = ThisAddIn.travaTopLevelChartLayoutList[0];
                    ThisAddIn.lastDrawnChart.ApplyLayout(chartLayout, Type.Missing);
                    ThisAddIn.lastChartLayout = chartLayout;
                }

                ReportToolOptionDataValueChange(currentTool, "quickLayout", "0");
            }
            catch (Exception e)
            { String msg = e.Message; }
        } 

        /// <summary>
        /// Runs on the WebSocket library's message thread for every incoming frame. Only three
        /// kinds of active-input events are queued for the 70 ms drain. The matching end events
        /// never enter the queue; they clear ThisAddIn.processing and may re-hook chart events.
        /// Everything else, including activation and deactivation broadcasts and all SET responses,
        /// is dropped here.
        /// </summary>
        public static void wrapperUpdateUI(String msg)
        {
            TravaCrownRootObject crownRootObject = kirosMessageProcess(msg);
            // kirosMessageProcess returns null for every response and for broadcasts it does not
            // convert, so those frames end here.
            if (crownRootObject == null)
            {
                return;
            }

            // && binds tighter than ||, so a crown turn is queued only when its
            // current_tool_option is not empty, while clicks need state "down" or "repeat" and
            // thumbwheel turns need "start" or "continue".
            if (crownRootObject.message_type == "crown_turn_event" && crownRootObject.task_options.current_tool_option != "" ||
                (crownRootObject.message_type == "controlid_click_event" && (crownRootObject.state == "down" || crownRootObject.state == "repeat")) ||
                (crownRootObject.message_type == "thumbwheel_turn_event" && (crownRootObject.state == "start" || crownRootObject.state == "continue")))
            {
                //Some crown events dont have a tool attached, maybe some other things happen in the background?
                //So we just have to assume only a couple different TYPES of events from the crown reaches here
                lock (crownObjectList)
                {
                    crownObjectList.Add(crownRootObject);
                }
                return;
            }

            //Add a second needed condition for when the user lifts their hand off the crown (stop/crown pressed -> end message, no.)
            if (crownRootObject.message_type == "crown_touch_event" && crownRootObject.touch_state == 0 ||
                (crownRootObject.message_type == "controlid_click_event" && crownRootObject.state == "up") ||
                (crownRootObject.message_type == "thumbwheel_turn_event" && crownRootObject.state == "stop"))
            {
                bool resetEvent = false;
                // The flag is set by sheet navigation in updateUIWithDeserializedData; charts are
                // re-hooked once, after the gesture ends, rather than on every step of the turn.
                if (ThisAddIn.resetChartEventsFromSheetActivate)
                {
                    resetEvent = true;
                }

                ThisAddIn.resetChartEventsFromSheetActivate = false;
                if (resetEvent)
                {
                    ThisAddIn.ResetHooksToAllCharts();
                }
                // Written without the queue lock, so a drain tick that is running right now can
                // see processing become false while it still works; the next tick then proceeds
                // even if a dispatch is still under way.
                ThisAddIn.processing = false;
            }
        }

        /// <summary>
        /// Parses one frame as a KirosResponseBaseObject and acts on SET responses: it retries a
        /// rejected activation, answers schemes with a context and continues registration after
        /// activation. It returns a converted event only for BROADCAST frames on an SDK path whose
        /// actionId is one of the five action names listed below. Everything else, including
        /// malformed JSON or a missing result or payload, yields null.
        /// </summary>
        public static TravaCrownRootObject kirosMessageProcess(String msgJson)
        {
            TravaCrownRootObject crownRootObject = null;
            try
            {
                KirosResponseBaseObject klog = JsonConvert.DeserializeObject<KirosResponseBaseObject>(msgJson);
                switch (klog.verb)
                {
                    case "SET":
                        {
                            if (klog.result.code != "SUCCESS")
                            {
                                // Only an INVALID_ARG reply to activation is retried: a one-shot 5
                                // second timer resends both activation requests on the current
                                // client. Any other failed SET is ignored.
                                if (klog.path == "/api/v1/integration/activate" && klog.result.code == "INVALID_ARG")
                                {
                                    System.Timers.Timer aTimer = new System.Timers.Timer(5000);
                                    aTimer.Elapsed += invalidConnectionTimer_Elapsed;
                                    // AutoReset false makes this a single retry per rejection;
                                    // another INVALID_ARG reply schedules another.
                                    aTimer.AutoReset = false;
                                    aTimer.Enabled = true;
                                    aTimer.Start();
                                }
                                break;
                            }

                            switch (klog.path)
                            {
                                //the software requests the current context, so we send one to set it to.
                                case "/api/v1/events/schemes":
                                    {
                                        // Clearing lastcontext makes toolChange send even when the
                                        // new context matches the one sent before.
                                        ThisAddIn.lastcontext = "";
                                        if (ThisAddIn.sendContextChange)
                                        {
                                            // sendContextChange is set by KeepAliveAndReconnect,
                                            // so after a reconnect the first schemes response
                                            // restores the "cell" context once; later schemes
                                            // responses send "unsupported".
                                            ThisAddIn.sendContextChange = false;
                                            toolChange("cell");
                                        }
                                        else
                                        {
                                            toolChange("unsupported");
                                        }

                                        break;
                                    }

                                case "/api/v1/events/update":
                                    {
                                        break;
                                    }

                                // handling sdk registration result
                                case "/api/v1/integration/activate":
                                    {
                                        switch (klog.payload.sdkType)
                                        {
                                            // Both branches store integrationGuid, and whichever
                                            // activation reply arrives last sets the value the
                                            // registrations use.
                                            case "ACTION":
                                                ThisAddIn.integrationGuid = klog.payload.integrationGuid;
                                                ThisAddIn.instanceGuidAction = klog.payload.instanceGuid;
                                                // Register must go before subscribe so that the
                                                // subscription names actions the service already
                                                // knows.
                                                sendRegisterActions();
                                                sendSubscribeAction();
                                                break;
                                            case "EVENTS":
                                                ThisAddIn.integrationGuid = klog.payload.integrationGuid;
                                                ThisAddIn.instanceGuidEvents = klog.payload.instanceGuid;
                                                sendRegisterEvents();
                                                break;
                                            default:
                                                break;
                                        }
                                        break;
                                    }

                                default:
                                    // ignore
                                    break;
                            }
                            break;
                        }
                    case "BROADCAST":
                        {
                            // Only SDK paths carry device input; other broadcast paths return
                            // null.
                            if (klog.path.StartsWith("/api/v1/integration/sdk/"))
                            {
                                switch (klog.payload.actionId)
                                {
                                    // activate_plugin and deactivate_plugin are converted too, but
                                    // wrapperUpdateUI queues neither, so they reach no handler
                                    // from here.
                                    case "activate_plugin":
                                    case "deactivate_plugin":
                                    case "crown_turn_action":
                                        crownRootObject = convertKirosToOptionsMessage(klog);
                                        break;
                                    // The *_event action ids are ignored; only the *_action forms
                                    // are converted, and convertKirosToOptionsMessage renames them
                                    // to the *_event names that the queue and dispatcher test for.
                                    case "crown_turn_event":
                                        break;
                                    case "controlid_click_action":
                                        crownRootObject = convertKirosToOptionsMessage(klog);

                                        break;
                                    case "thumbwheel_turn_action":
                                        crownRootObject = convertKirosToOptionsMessage(klog);

                                        break;
                                    case "crown_touch_action":
                                        crownRootObject = convertKirosToOptionsMessage(klog);
                                        break;
                                    case "controlid_click_event":
                                        break;
                                    case "thumbwheel_turn_event":
                                        break;

                                    //unused
                                    case "crown_start_turn":
                                        break;
                                    case "crown_end_turn":
                                        break;
                                    case "test_task":
                                        break;
                                    case "test_tool":
                                        break;
                                    case "test_text":
                                        break;
                                    case "test_end":
                                        break;
                                    case "controlid_gesture_event":
                                        break;
                                    case "thumbwheel_status_event":
                                        break;


                                    default:
                                        break;
                                }
                            }
                            break;
                        }
                    case "OPTIONS":
                        {
                            break;
                        }
                    default:
                        // ignore
                        break;
                }
            }
            catch (Exception e)
            {
                // Any exception leaves crownRootObject null, or unchanged if conversion had
                // already set it, and the frame is dropped silently.
                String msg = e.Message;
            }

            return crownRootObject;
        }

        /// <summary>
        /// Copies a broadcast's action id and parameters into the flat TravaCrownRootObject shape
        /// that the queue and dispatcher read. Numeric parameters arrive as strings and are parsed.
        /// The four *_action ids are renamed to their *_event forms, and the device fields get
        /// fixed values that do not come from the message. A parse failure leaves a half-filled
        /// object, which is still returned.
        /// </summary>
        public static TravaCrownRootObject convertKirosToOptionsMessage(KirosResponseBaseObject msgObj)
        {
            TravaCrownRootObject javaCompatObj = null;
            try
            {
                // Deserializing this literal creates the object with a non-null task_options, so
                // the assignments below can write into it; Newtonsoft accepts the unquoted
                // property name.
                javaCompatObj = JsonConvert.DeserializeObject<TravaCrownRootObject>("{task_options:{}}");
                javaCompatObj.message_type = msgObj.payload.actionId;
                javaCompatObj.task_id = msgObj.payload.parameters.taskId;
                javaCompatObj.state = msgObj.payload.parameters.state;

                if (msgObj.payload.parameters.delta != null)
                {
                    // Int32.Parse throws on non-numeric text or overflow; the catch then returns
                    // the object with message_type still holding the original action id, which
                    // wrapperUpdateUI does not queue.
                    javaCompatObj.delta = Int32.Parse(msgObj.payload.parameters.delta);
                }
                if (msgObj.payload.parameters.ratchetDelta != null)
                {
                    javaCompatObj.ratchet_delta = Int32.Parse(msgObj.payload.parameters.ratchetDelta);
                }
                // Absent tool fields are left at whatever TravaCrownRootObject gives them by
                // default; the dispatcher treats an empty current_tool as the cell tool.
                if (msgObj.payload.parameters.currentTool != null)
                {
                    javaCompatObj.task_options.current_tool = msgObj.payload.parameters.currentTool;
                }
                if (msgObj.payload.parameters.currentToolOption != null)
                {
                    javaCompatObj.task_options.current_tool_option = msgObj.payload.parameters.currentToolOption;
                }

                // Renamed so that wrapperUpdateUI, timer_Elapsed and updateUIWithDeserializedData,
                // which compare against the *_event names, recognize the message.
                if (javaCompatObj.message_type.Equals("controlid_click_action")) {
                    javaCompatObj.message_type = "controlid_click_event";
                }
                if (javaCompatObj.message_type.Equals("thumbwheel_turn_action")) {
                    javaCompatObj.message_type = "thumbwheel_turn_event";
                }
                if (javaCompatObj.message_type.Equals("crown_touch_action")) {
                    javaCompatObj.message_type = "crown_touch_event";
                }
                if (javaCompatObj.message_type.Equals("crown_turn_action")) {
                    javaCompatObj.message_type = "crown_turn_event";
                }

                // Fixed values, the same for every converted message; nothing else in this class
                // reads them.
                javaCompatObj.device_id = 11111;
                javaCompatObj.unit_id = 22222;
                javaCompatObj.feature_id = 33333;
                javaCompatObj.time_stamp = 44444;

            }
            catch (Exception e)
            {
                String msg = e.Message;
            }

            return javaCompatObj;
        }


        #endregion


        //response callback
        //try and keep it pretty idle here... you wont get a ton of response messages
        public static Timer uirefresh_timer;
        public const int uirefresh_timer_interval = 2; //2ms equals 500hz

        /// <summary>
        /// Starts three repeating System.Timers.Timer instances (AutoReset defaults to true): 70 ms
        /// to drain the event queue, 2 s to re-hook charts and 30 s to check the connection. Their
        /// handlers run on thread-pool threads, not Excel's main thread, and each timer is held
        /// only by a local variable.
        /// </summary>
        public static void SetupUIRefreshTimer()
        {
            System.Timers.Timer aTimer = new System.Timers.Timer(70);
            aTimer.Elapsed += timer_Elapsed;
            aTimer.Enabled = true;
            aTimer.Start();

            System.Timers.Timer aTimer2 = new System.Timers.Timer(2000);
            aTimer2.Elapsed += timer_Elapsed2;
            aTimer2.Enabled = true;
            aTimer2.Start();

            System.Timers.Timer aTimer3 = new System.Timers.Timer(30 * 1000);
            aTimer3.Elapsed += timer_Elapsed3;
            aTimer3.Enabled = true;
            aTimer3.Start();
        }

        /// <summary>
        /// Polled every 30 seconds. When the socket is not alive, it drops the old client without
        /// closing it, flags that the next schemes response should restore the "cell" context, and
        /// builds a new connection. An open socket is left alone, and no ping is sent.
        /// </summary>
        public static void KeepAliveAndReconnect()
        {
            if (client.IsAlive == false)
            {
                client = null;
                // Set before connecting so the flag is in place by the time the new connection's
                // schemes response is handled.
                ThisAddIn.sendContextChange = true;
                connectWithManager();
            }
        }

        /// <summary>
        /// Fires once, 5 seconds after an activation request was rejected with INVALID_ARG, and
        /// resends both activation requests on whatever client is current at that moment.
        /// </summary>
        public static void invalidConnectionTimer_Elapsed(Object sender,
                                        ElapsedEventArgs e)
        {
            sendSessionActivationMessages();
        }

        public static void timer_Elapsed3(Object sender, ElapsedEventArgs e)
        {
            KeepAliveAndReconnect();
        }

        /// <summary>
        /// Every 2 seconds, re-hooks Excel chart events when the active chart is new to the add-in
        /// or its type has changed since the last check. It does nothing while crownCreatedChart is
        /// set or while the last context sent was "unsupportedChart". With no active workbook, the
        /// property access throws and the catch ignores it.
        /// </summary>
        public static void timer_Elapsed2(Object sender, ElapsedEventArgs e)
        {
            if (ThisAddIn.crownCreatedChart)
            {
                return;
            }

            try
            {
                //Reset hook to created charts if needed
                if (Globals.ThisAddIn.Application.ActiveWorkbook.ActiveChart != null)
                {
                    var activeChart = Globals.ThisAddIn.Application.ActiveWorkbook.ActiveChart;
                    if (ThisAddIn.lastcontext != "unsupportedChart")
                    {
                        // currentUnsupportedChartType remembers the last type seen, so
                        // Event_ChartActivateOnExisting runs once per type change rather than
                        // every 2 seconds.
                        if ((activeChart != null && ThisAddIn.lastDrawnChart == null) || activeChart.ChartType != ThisAddIn.currentUnsupportedChartType)
                        {
                            ThisAddIn.currentUnsupportedChartType = activeChart.ChartType;
                            ThisAddIn.Event_ChartActivateOnExisting();
                        }
                    }
                }
            }
            catch (Exception e2)
            { String msg = e2.Message; }
        }
        
        /// <summary>
        /// Drains crownObjectList every 70 ms on a timer thread and passes at most one merged event
        /// per tick to updateUIWithDeserializedData. A tick holds the queue's lock for the whole
        /// drain, so wrapperUpdateUI's Add waits for it, and a tick that cannot take the lock at
        /// once is skipped; so is one that finds the processing flag set.
        /// </summary>
        public static void timer_Elapsed(Object sender, ElapsedEventArgs e)
        {
            // TryEnter with no timeout returns false at once when the socket thread is appending
            // or a previous tick is still dispatching; that tick is skipped rather than queued
            // behind the lock.
            if (!System.Threading.Monitor.TryEnter(crownObjectList))
            {
                return;
            }
            try
            {
                //if we are already processing events.. skip
                if (ThisAddIn.processing)
                {
                    return;
                }

                int delta = 0;
                int ratchetDelta = 0;

                if(crownObjectList == null || crownObjectList.Count == 0) {
                    return;
                }

                // Set before dispatch so that overlapping ticks skip; it is cleared after the
                // dispatch returns or by an end-of-gesture message in wrapperUpdateUI.
                ThisAddIn.processing = true;

                // merge and coalesce the queued events
                TravaCrownRootObject crownRootObject = crownObjectList[0];

                int counterCoalesced = 0;
                // Each merge removes the head and steps i back, so i stays 0 and index 0 is always
                // the entry examined. Crown turns are merged while they share the first entry's
                // option. Example: queue [turn A d5 r1, turn A d3 r0, turn B d2] dispatches A with
                // delta 8, ratchet 1, and leaves B for the next tick.
                if (crownObjectList[0].message_type == "crown_turn_event") {
                    String current_tool_option = crownObjectList[0].task_options.current_tool_option;
                    for (int i = 0; i < crownObjectList.Count; i++) {
                        if (crownObjectList[0].message_type == "crown_turn_event") {
                            if (current_tool_option != crownObjectList[i].task_options.current_tool_option) {
                                // An entry with a different option stops the merge and stays
                                // queued, so each tick dispatches a single option.
                                break;
                            }
                            delta += crownObjectList[i].delta;
                            ratchetDelta += crownObjectList[i].ratchet_delta;
                            counterCoalesced++;
                            crownObjectList.RemoveAt(i--);
                        }
                    }
                } else if(crownObjectList[0].message_type == "controlid_click_event") {
                    // Clicks are never merged: one click per tick. The merged sums stay 0 here, so
                    // the dispatched click carries delta 0 and ratchet 0;
                    // updateUIWithDeserializedData uses 1 for clicks regardless.
                    crownObjectList.RemoveAt(0);
                } else if(crownObjectList[0].message_type == "thumbwheel_turn_event") {
                    // Thumbwheel turns are merged while they share the first entry's task id, in
                    // the same head-only way as crown turns; only delta is summed, so
                    // ratchet_delta is dispatched as 0.
                    String task_id = crownObjectList[0].task_id;
                    for (int i = 0; i < crownObjectList.Count; i++) {
                        if (crownObjectList[0].message_type == "thumbwheel_turn_event") {
                            if (task_id != crownObjectList[i].task_id) {
                                break;
                            }
                            delta += crownObjectList[i].delta;
                            counterCoalesced++;
                            crownObjectList.RemoveAt(i--);
                        }
                    }
                } else {
                    // Any other head type empties the whole queue, and that head is still
                    // dispatched with both deltas 0.
                    crownObjectList.Clear();
                }

                crownRootObject.delta = delta;
                crownRootObject.ratchet_delta = ratchetDelta;

                // Runs while this thread still holds the queue lock, so Excel work triggered here
                // blocks wrapperUpdateUI's Add until it finishes.
                updateUIWithDeserializedData(crownRootObject);
            }
            catch (Exception e2)
            { String msg = e2.Message; }
            finally
            {
                // Released only when TryEnter succeeded above, since the early return happens
                // before the try.
                System.Threading.Monitor.Exit(crownObjectList);
            }

            // Reached only when the try ran to its end or an exception was caught, i.e. after a
            // dispatch attempt.
            ThisAddIn.processing = false;
        }


        /// <summary>
        /// Applies list[index] as the remembered chart's type, and records it as lastDrawnChartType
        /// even when no chart is remembered, so the next step starts from it. A bad index or COM
        /// failure is caught, and neither field changes.
        /// </summary>
        public static void UpdateChartControl(List<Excel.XlChartType> list_chart_type, int index)
        {
            try
            {
                Excel.XlChartType chart_type = list_chart_type[index];

                if (ThisAddIn.lastDrawnChart != null)
                {
                    ThisAddIn.lastDrawnChart.ChartType = chart_type;
                }
                ThisAddIn.lastDrawnChartType = chart_type;
            }
            catch (Exception e)
            {
                String msg = e.Message;
            }
        }

        /// <summary>
        /// Dispatches one merged event. Clicks and thumbwheel turns go through processTasks by task
        /// id. Crown turns are routed by current_tool and current_tool_option to scroll, zoom,
        /// sheet, font, table or chart handlers. Most table and chart branches ignore a turn whose
        /// ratchet_delta is 0, so only detent steps change styles, while the cell options use the
        /// smooth delta. Exceptions from the unguarded report calls reach timer_Elapsed's catch.
        /// </summary>
        public static void updateUIWithDeserializedData(TravaCrownRootObject crownRootObject)
        {
            if (crownRootObject.message_type == "deactivate_plugin")
            {
                return;
            }
            else if (crownRootObject.message_type == "register_ack")
            {
                // Stores the session id that ReportSheetNavigation and
                // ReportToolOptionDataValueChange put into every tool_update.
                ThisAddIn.sessionId = crownRootObject.session_id;
                return;
            }
            else if (crownRootObject.message_type == "crown_touch_event" && crownRootObject.touch_state == 0)
            {
                ThisAddIn.resetChartEventsFromSheetActivate = false;
            }

            if (crownRootObject.message_type == "controlid_click_event")
            {
                String task_id = crownRootObject.task_id;
                // A click always counts as one step, whatever delta the queue left on it.
                int delta = 1;
                processTasks(task_id, delta);
            }

            if (crownRootObject.message_type == "thumbwheel_turn_event")
            {
                String task_id = crownRootObject.task_id;
                int delta = crownRootObject.delta;
                processTasks(task_id, delta);
            }

            if (crownRootObject.message_type == "crown_turn_event")
            {
                // On version 14 a changeColor turn changes nothing and only reports value "null"
                // for the option.
                if (ThisAddIn.applicationVersion == 14 && crownRootObject.task_options.current_tool_option == "changeColor")
                {
                    ReportToolOptionDataValueChange(crownRootObject.task_options.current_tool, crownRootObject.task_options.current_tool_option, "null");
                    return;
                }

                // A turn without a tool falls back to horizontal scrolling with a delta of 1,
                // replacing the merged delta, while ratchet_delta is kept.
                if (crownRootObject.task_options.current_tool == "")
                {
                    crownRootObject.task_options.current_tool = "cell";
                    crownRootObject.task_options.current_tool_option = "horizontalScroll";
                    crownRootObject.delta = 1;
                }

                switch (crownRootObject.task_options.current_tool)
                {
                    case "cell":
                        {
                            //==========================
                            //Trava Option Panel 
                            //==========================

                            //Turns Favor the CELL tool options:
                            //Horizontal Scroll event
                            //Zoom In/Our event
                            //Sheet Navigation

                            if (crownRootObject.task_options.current_tool == "")
                            {
                                crownRootObject.task_options.current_tool_option = "horizontalScroll";
                                crownRootObject.delta = 1;
                            }
                            switch (crownRootObject.task_options.current_tool_option)
                            {
                                case "horizontalScroll":
                                    {
                                        // Receives both the smooth delta and the detent count; how
                                        // they are combined is decided in setHorizontalExcel.
                                        ThisAddIn.setHorizontalExcel(crownRootObject.delta, crownRootObject.ratchet_delta);
                                    }
                                    break;
                                case "zoom":
                                    {
                                        // The true flag is passed here and false from
                                        // processTasks; the method's handling of it lies in
                                        // ThisAddIn.
                                        ThisAddIn.changeZoomExcelByDelta(crownRootObject.delta, true);
                                    }
                                    break;
                                case "sheetNavigation":
                                    {
                                        // Sheets change only on detents, and the reset flag makes
                                        // the gesture's end message re-hook chart events on the
                                        // newly shown sheet.
                                        if (crownRootObject.ratchet_delta == 0)
                                        { break; }
                                        ThisAddIn.resetChartEventsFromSheetActivate = true;
                                        ThisAddIn.setTabExcel(crownRootObject.ratchet_delta);
                                    }
                                    break;
                                case "textSizeUpDown":
                                    {
                                        // Divides the smooth delta by 200 and rounds away from
                                        // zero, so any non-zero turn changes the font by at least
                                        // one step: 350 gives ceiling(1.75) = 2, and -50 gives
                                        // floor(-0.25) = -1.
                                        int delta = crownRootObject.delta;
                                        int deltaNormalized = delta;
                                        if (deltaNormalized == 0)
                                        { break; }
                                        double deltaGuard = 200.0F; // should be NetDelta/DPI
                                        if (delta < 0)
                                        {
                                            deltaNormalized = (int)Math.Floor(delta / deltaGuard);
                                        }
                                        if (0 < delta)
                                        {
                                            deltaNormalized = (int)Math.Ceiling(delta / deltaGuard);
                                        }
                                        if (deltaNormalized == 0)
                                        { break; }
                                        ThisAddIn.changeFontSizeInSelectionByDelta(deltaNormalized);
                                    }
                                    break;


                                    // Detent direction picks between two actions: forward inserts
                                    // a row at the active cell, backward inserts a column.
                                    case "test01":
                                    {
                                        if (crownRootObject.ratchet_delta > 0)
                                        {
                                            ThisAddIn.insertRowAtActiveCell();
                                        }
                                        if (crownRootObject.ratchet_delta < 0)
                                        {
                                            ThisAddIn.insertColumnAtActiveCell();
                                        }    
                                    }
                                    break;
                                // Forward pastes values only, backward pastes formats only.
                                case "test02":
                                    {
                                        if (crownRootObject.ratchet_delta > 0)
                                        {
                                            ThisAddIn.pasteSpecialValueOnly();
                                        }
                                        if (crownRootObject.ratchet_delta < 0)
                                        {
                                            ThisAddIn.pasteSpecialFormatOnly();
                                        }    
                                    }
                                    break;
                                    // Only a backward detent saves the workbook; forward does
                                    // nothing.
                                    case "test03":
                                    {
                               
                                        if (crownRootObject.ratchet_delta < 0)
                                        {
                                            ThisAddIn.saveWorkbook();
                                        }    
                                    }
                                    break;
                            }
                            break;
                        }

                    case "dataCell":
                        {
                            // The data cell tool acts only on detents.
                            if (crownRootObject.ratchet_delta == 0)
                            { break; }
                            switch (crownRootObject.task_options.current_tool_option)
                            {
                                //IF A CELL is selected and hovering over the data cell, a table chart below shows up
                                case "createChart":
                                    {
                                        //Create a chart at first saved selection
                                        if (crownRootObject.ratchet_delta == 0)
                                        { break; }
                                        // Forward or backward, this steps the chart type ring in
                                        // CreateParentLevelChart.
                                        CreateParentLevelChart(crownRootObject.ratchet_delta, crownRootObject.task_options.current_tool, crownRootObject.task_options.current_tool_option);
                                        break;
                                    }
                                case "createTable":
                                    {
                                        //Create a table styling at first saved selection
                                        UpdateGroupedTableLayout(crownRootObject.task_options.current_tool, crownRootObject.task_options.current_tool_option, crownRootObject.ratchet_delta);
                                        break;
                                    }
                                default:
                                    break;
                            }
                            break;
                        }
                    case "table":
                        {
                            // A turn with no detent is ignored before the option is checked, so
                            // the delta set below for an empty option has no further effect on
                            // this path.
                            if (crownRootObject.ratchet_delta == 0)
                            { break; }
                            //parent will be able to do anything the child can and more.
                            if (crownRootObject.task_options.current_tool_option == "")
                            {
                                crownRootObject.delta = 1;
                            }
                            switch (crownRootObject.task_options.current_tool_option)
                            {
                                case "createChart":
                                    {
                                        //Create a chart at first saved selection
                                        CreateParentLevelChart(crownRootObject.ratchet_delta, crownRootObject.task_options.current_tool, crownRootObject.task_options.current_tool_option);
                                        break;
                                    }
                                case "tableColor":
                                    {
                                        //During this event, child table items maintains same state
                                        UpdateChildTable(crownRootObject.task_options.current_tool_option, crownRootObject.ratchet_delta);
                                        break;
                                    }
                                case "tableStyle":
                                    {
                                        //Create a table styling at first saved selection
                                        UpdateGroupedTableLayout(crownRootObject.task_options.current_tool, crownRootObject.task_options.current_tool_option, crownRootObject.ratchet_delta);
                                        break;
                                    }
                                default:
                                    break;
                            }
                            break;
                        }
                    // Every chart tool below follows one pattern: the turn needs a detent and the
                    // chart context check must pass for the tool's representative type, and when
                    // no chart is active the option is reported as "null". The tool's own option
                    // steps through its child type list, and chartStyle, changeColor and
                    // quickLayout share the generic handlers.
                    case "pieChart":
                        //If table was selected, currently unsupported, receive next turn input call the most recent chart
                        {
                            if (crownRootObject.ratchet_delta == 0 || ThisAddIn.IsCorrectChartContextSelected(Excel.XlChartType.xlPie) == false)
                            { break; }
                            if (Globals.ThisAddIn.Application.ActiveChart == null)
                            {
                                ReportToolOptionDataValueChange(crownRootObject.task_options.current_tool, crownRootObject.task_options.current_tool_option, "null");
                                break;
                            }
                            switch (crownRootObject.task_options.current_tool_option)
                            {
                                case "chartStyle":
                                    {
                                        DrawChartStyle(crownRootObject.task_options.current_tool, crownRootObject.ratchet_delta);
                                        break;
                                    }
                                case "changeColor":
                                    {
                                        DrawChartColor(crownRootObject.task_options.current_tool, crownRootObject.ratchet_delta);
                                        break;
                                    }
                                case "pieChart":
                                    {
                                        // Pie variants come from travaPieChartList; the step wraps
                                        // within that list and never reaches the custom slot.
                                        DrawChildChart(ThisAddIn.travaPieChartList, crownRootObject.task_options.current_tool, crownRootObject.task_options.current_tool_option, crownRootObject.ratchet_delta);
                                        break;
                                    }
                                case "quickLayout":
                                    {
                                        UpdateQuickLayout(crownRootObject.task_options.current_tool, crownRootObject.ratchet_delta);
                                        break;
                                    }
                            }
                            break;
                        }
                    case "columnChart":
                        {
                            // xlColumnStacked is the type handed to the context check for every
                            // column variant.
                            if (crownRootObject.ratchet_delta == 0 || ThisAddIn.IsCorrectChartContextSelected(Excel.XlChartType.xlColumnStacked) == false)
                            { break; }
                            if (Globals.ThisAddIn.Application.ActiveChart == null)
                            {
                                ReportToolOptionDataValueChange(crownRootObject.task_options.current_tool, crownRootObject.task_options.current_tool_option, "null");
                                break;
                            }
                            switch (crownRootObject.task_options.current_tool_option)
                            {
                                case "chartStyle":
                                    {
                                        DrawChartStyle(crownRootObject.task_options.current_tool, crownRootObject.ratchet_delta);
                                        break;
                                    }
                                case "changeColor":
                                    {
                                        DrawChartColor(crownRootObject.task_options.current_tool, crownRootObject.ratchet_delta);
                                        break;
                                    }
                                case "columnChart":
                                    {
                                        DrawChildChart(ThisAddIn.travaColumnChartList, crownRootObject.task_options.current_tool, crownRootObject.task_options.current_tool_option, crownRootObject.ratchet_delta);
                                        break;
                                    }
                                case "quickLayout":
                                    {
                                        UpdateQuickLayout(crownRootObject.task_options.current_tool, crownRootObject.ratchet_delta);
                                        break;
                                    }
                            }
                            break;
                        }
                    case "barChart":
                        {
                            // xlBarStacked stands for the bar family in the context check.
                            if (crownRootObject.ratchet_delta == 0 || ThisAddIn.IsCorrectChartContextSelected(Excel.XlChartType.xlBarStacked) == false)
                            { break; }
                            if (Globals.ThisAddIn.Application.ActiveChart == null)
                            {
                                ReportToolOptionDataValueChange(crownRootObject.task_options.current_tool, crownRootObject.task_options.current_tool_option, "null");
                                break;
                            }
                            switch (crownRootObject.task_options.current_tool_option)
                            {
                                case "chartStyle":
                                    {
                                        DrawChartStyle(crownRootObject.task_options.current_tool, crownRootObject.ratchet_delta);
                                        break;
                                    }
                                case "changeColor":
                                    {
                                        DrawChartColor(crownRootObject.task_options.current_tool, crownRootObject.ratchet_delta);
                                        break;
                                    }
                                case "barChart":
                                    {
                                        DrawChildChart(ThisAddIn.travaBarChartList, crownRootObject.task_options.current_tool, crownRootObject.task_options.current_tool_option, crownRootObject.ratchet_delta);
                                        break;
                                    }
                                case "quickLayout":
                                    {
                                        UpdateQuickLayout(crownRootObject.task_options.current_tool, crownRootObject.ratchet_delta);
                                        break;
                                    }
                            }
                            break;
                        }
                    case "areaChart":
                        {
                            if (crownRootObject.ratchet_delta == 0 || ThisAddIn.IsCorrectChartContextSelected(Excel.XlChartType.xlArea) == false)
                            { break; }
                            if (Globals.ThisAddIn.Application.ActiveChart == null)
                            {
                                ReportToolOptionDataValueChange(crownRootObject.task_options.current_tool, crownRootObject.task_options.current_tool_option, "null");
                                break;
                            }
                            switch (crownRootObject.task_options.current_tool_option)
                            {
                                case "chartStyle":
                                    {
                                        DrawChartStyle(crownRootObject.task_options.current_tool, crownRootObject.ratchet_delta);
                                        break;
                                    }
                                case "changeColor":
                                    {
                                        DrawChartColor(crownRootObject.task_options.current_tool, crownRootObject.ratchet_delta);
                                        break;
                                    }
                                case "areaChart":
                                    {
                                        DrawChildChart(ThisAddIn.travaAreaChartList, crownRootObject.task_options.current_tool, crownRootObject.task_options.current_tool_option, crownRootObject.ratchet_delta);
                                        break;
                                    }
                                case "quickLayout":
                                    {
                                        UpdateQuickLayout(crownRootObject.task_options.current_tool, crownRootObject.ratchet_delta);
                                        break;
                                    }
                            }
                            break;
                        }
                        
                    case "stockChartSave":
                        {
                            // The tool and its own option are both named "stockChartSave"; the
                            // option steps through travaStockChartList.
                            if (crownRootObject.ratchet_delta == 0 || ThisAddIn.IsCorrectChartContextSelected(Excel.XlChartType.xlStockHLC) == false)
                            { break; }
                            if (Globals.ThisAddIn.Application.ActiveChart == null)
                            {
                                ReportToolOptionDataValueChange(crownRootObject.task_options.current_tool, crownRootObject.task_options.current_tool_option, "null");
                                break;
                            }
                            switch (crownRootObject.task_options.current_tool_option)
                            {
                                case "chartStyle":
                                    {
                                        DrawChartStyle(crownRootObject.task_options.current_tool, crownRootObject.ratchet_delta);
                                        break;
                                    }
                                case "changeColor":
                                    {
                                        DrawChartColor(crownRootObject.task_options.current_tool, crownRootObject.ratchet_delta);
                                        break;
                                    }
                                case "stockChartSave":
                                    {
                                        DrawChildChart(ThisAddIn.travaStockChartList, crownRootObject.task_options.current_tool, crownRootObject.task_options.current_tool_option, crownRootObject.ratchet_delta);
                                        break;
                                    }
                                case "quickLayout":
                                    {
                                        UpdateQuickLayout(crownRootObject.task_options.current_tool, crownRootObject.ratchet_delta);
                                        break;
                                    }
                            }
                            break;
                        }
                    case "surfaceChart":
                        {
                            if (crownRootObject.ratchet_delta == 0 || ThisAddIn.IsCorrectChartContextSelected(Excel.XlChartType.xlSurface) == false)
                            { break; }
                            if (Globals.ThisAddIn.Application.ActiveChart == null)
                            {
                                ReportToolOptionDataValueChange(crownRootObject.task_options.current_tool, crownRootObject.task_options.current_tool_option, "null");
                                break;
                            }
                            switch (crownRootObject.task_options.current_tool_option)
                            {
                                case "chartStyle":
                                    {
                                        DrawChartStyle(crownRootObject.task_options.current_tool, crownRootObject.ratchet_delta);
                                        break;
                                    }
                                case "changeColor":
                                    {
                                        DrawChartColor(crownRootObject.task_options.current_tool, crownRootObject.ratchet_delta);
                                        break;
                                    }
                                case "surfaceChart":
                                    {
                                        DrawChildChart(ThisAddIn.travaSurfaceChartList, crownRootObject.task_options.current_tool, crownRootObject.task_options.current_tool_option, crownRootObject.ratchet_delta);
                                        break;
                                    }
                                case "quickLayout":
                                    {
                                        UpdateQuickLayout(crownRootObject.task_options.current_tool, crownRootObject.ratchet_delta);
                                        break;
                                    }
                            }
                            break;
                        }
                    case "radarChart":
                        {
                            if (crownRootObject.ratchet_delta == 0 || ThisAddIn.IsCorrectChartContextSelected(Excel.XlChartType.xlRadar) == false)
                            { break; }
                            if (Globals.ThisAddIn.Application.ActiveChart == null)
                            {
                                ReportToolOptionDataValueChange(crownRootObject.task_options.current_tool, crownRootObject.task_options.current_tool_option, "null");
                                break;
                            }
                            switch (crownRootObject.task_options.current_tool_option)
                            {
                                case "chartStyle":
                                    {
                                        DrawChartStyle(crownRootObject.task_options.current_tool, crownRootObject.ratchet_delta);
                                        break;
                                    }
                                case "changeColor":
                                    {
                                        DrawChartColor(crownRootObject.task_options.current_tool, crownRootObject.ratchet_delta);
                                        break;
                                    }
                                case "radarChart":
                                    {
                                        DrawChildChart(ThisAddIn.travaRadarChartList, crownRootObject.task_options.current_tool, crownRootObject.task_options.current_tool_option, crownRootObject.ratchet_delta);
                                        break;
                                    }
                                case "quickLayout":
                                    {
                                        UpdateQuickLayout(crownRootObject.task_options.current_tool, crownRootObject.ratchet_delta);
                                        break;
                                    }
                            }
                            break;
                        }
                    case "xyscatterChart":
                        {
                            if (crownRootObject.ratchet_delta == 0 || ThisAddIn.IsCorrectChartContextSelected(Excel.XlChartType.xlXYScatter) == false)
                            { break; }
                            if (Globals.ThisAddIn.Application.ActiveChart == null)
                            {
                                ReportToolOptionDataValueChange(crownRootObject.task_options.current_tool, crownRootObject.task_options.current_tool_option, "null");
                                break;
                            }
                            switch (crownRootObject.task_options.current_tool_option)
                            {
                                case "chartStyle":
                                    {
                                        DrawChartStyle(crownRootObject.task_options.current_tool, crownRootObject.ratchet_delta);
                                        break;
                                    }
                                case "changeColor":
                                    {
                                        DrawChartColor(crownRootObject.task_options.current_tool, crownRootObject.ratchet_delta);
                                        break;
                                    }
                                case "xyscatterChart":
                                    {
                                        DrawChildChart(ThisAddIn.travaXYScatterList, crownRootObject.task_options.current_tool, crownRootObject.task_options.current_tool_option, crownRootObject.ratchet_delta);
                                        break;
                                    }
                                case "quickLayout":
                                    {
                                        UpdateQuickLayout(crownRootObject.task_options.current_tool, crownRootObject.ratchet_delta);
                                        break;
                                    }
                            }
                            break;
                        }
                    case "lineChart":
                        {
                            if (crownRootObject.ratchet_delta == 0 || ThisAddIn.IsCorrectChartContextSelected(Excel.XlChartType.xlLine) == false)
                            { break; }
                            if (Globals.ThisAddIn.Application.ActiveChart == null)
                            {
                                ReportToolOptionDataValueChange(crownRootObject.task_options.current_tool, crownRootObject.task_options.current_tool_option, "null");
                                break;
                            }
                            switch (crownRootObject.task_options.current_tool_option)
                            {
                                case "chartStyle":
                                    {
                                        DrawChartStyle(crownRootObject.task_options.current_tool, crownRootObject.ratchet_delta);
                                        break;
                                    }
                                case "changeColor":
                                    {
                                        DrawChartColor(crownRootObject.task_options.current_tool, crownRootObject.ratchet_delta);
                                        break;
                                    }
                                case "lineChart":
                                    {
                                        DrawChildChart(ThisAddIn.travaLineChartList, crownRootObject.task_options.current_tool, crownRootObject.task_options.current_tool_option, crownRootObject.ratchet_delta);
                                        break;
                                    }
                                case "quickLayout":
                                    {
                                        UpdateQuickLayout(crownRootObject.task_options.current_tool, crownRootObject.ratchet_delta);
                                        break;
                                    }
                            }
                            break;
                        }
                    // Unlike the other chart tools, this one has no context check and no child
                    // type list; only style, color and layout can be stepped.
                    case "unsupportedChart":
                        {
                            //==========================
                            //Trava Option Panel FORCED OPEN OVERLAY :D 
                            //==========================
                            if (crownRootObject.ratchet_delta != 0)
                            {
                                if (Globals.ThisAddIn.Application.ActiveChart == null)
                                {
                                    ReportToolOptionDataValueChange(crownRootObject.task_options.current_tool, crownRootObject.task_options.current_tool_option, "null");
                                    // This break leaves the outer switch case, since it is not
                                    // inside the inner switch.
                                    break;
                                }
                                switch (crownRootObject.task_options.current_tool_option)
                                {
                                    case "chartStyle":
                                        {
                                            DrawChartStyle(crownRootObject.task_options.current_tool, crownRootObject.ratchet_delta);
                                            break;
                                        }
                                    case "changeColor":
                                        {
                                            DrawChartColor(crownRootObject.task_options.current_tool, crownRootObject.ratchet_delta);
                                            break;
                                        }
                                    case "quickLayout":
                                        {
                                            UpdateQuickLayout(crownRootObject.task_options.current_tool, crownRootObject.ratchet_delta);
                                            break;
                                        }

                                }
                            }
                            break;
                        }
                    default:
                        //nothing to do
                        break;
                }
            }
        }

        /// <summary>
        /// Runs a button or thumbwheel task by name; delta is 1 for clicks and the merged
        /// thumbwheel delta otherwise. Fixed tasks ignore delta, and the variable tasks
        /// (sheetNavigation, zoom2, textSizeUpDown) skip a zero delta. Unknown names do nothing,
        /// and exceptions are caught here.
        /// </summary>
        public static void processTasks(String task, int delta)
        {

            try
            {
                int deltaNormalized = delta;
                switch (task)
                {
                    case "createChart2":
                        {
                            // The empty tool name suppresses the report in CreateParentLevelChart,
                            // and the fixed 1 always steps forward.
                            CreateParentLevelChart(1, "", "");
                            break;
                        }
                    case "insertColumn":
                        {
                            ThisAddIn.insertColumnAtActiveCell();
                            break;
                        }
                    case "insertRow":
                        {
                            ThisAddIn.insertRowAtActiveCell();
                            break;
                        }
                    case "pasteFormatOnly":
                        {
                            ThisAddIn.pasteSpecialFormatOnly();
                            break;
                        }
                    case "pasteValuesOnly":
                        {
                            ThisAddIn.pasteSpecialValueOnly();
                            break;
                        }
                    case "save":
                        {
                            ThisAddIn.saveWorkbook();
                            break;
                        }
                    case "sheetNavigation":
                        {
                            if (delta == 0)
                            { break; }
                            // Unlike the crown path, this passes the raw thumbwheel delta and does
                            // not set the chart re-hook flag.
                            ThisAddIn.setTabExcel(delta);
                            break;
                        }
                    case "sheetNavigationNext":
                        {
                            ThisAddIn.setTabExcel(1);
                            break;
                        }
                    case "sheetNavigationPrevious":
                        {
                            ThisAddIn.setTabExcel(-1);
                            break;
                        }
                    case "zoom2":
                        {
                            if (delta == 0)
                            { break; }
                            // Same scaling as the crown's textSizeUpDown: a delta of -450 gives
                            // floor(-2.25) = -3 zoom steps, and 10 gives ceiling(0.05) = 1.
                            double deltaGuard = 200.0F; // should be NetDelta/DPI
                            if (delta < 0)
                            {
                                deltaNormalized = (int)Math.Floor(delta / deltaGuard);
                            }
                            if (0 < delta)
                            {
                                deltaNormalized = (int)Math.Ceiling(delta / deltaGuard);
                            }
                            if (deltaNormalized == 0)
                            { break; }
                            ThisAddIn.changeZoomExcelByDelta(deltaNormalized, false);
                            break;
                        }
                    case "zoomIn":
                        {
                            ThisAddIn.changeZoomExcelByDelta(1, false);
                            break;
                        }
                    case "zoomOut":
                        {
                            ThisAddIn.changeZoomExcelByDelta(-1, false);
                            break;
                        }
                    case "textSizeUpDown":
                        {
                            if (delta == 0)
                            { break; }
                            double deltaGuard = 200.0F; // should be NetDelta/DPI
                            if (delta < 0)
                            {
                                deltaNormalized = (int)Math.Floor(delta / deltaGuard);
                            }
                            if (0 < delta)
                            {
                                deltaNormalized = (int)Math.Ceiling(delta / deltaGuard);
                            }
                            if (deltaNormalized == 0)
                            { break; }
                            ThisAddIn.changeFontSizeInSelectionByDelta(deltaNormalized);
                            break;
                        }
                    case "textSizeUp":
                        {
                            ThisAddIn.changeFontSizeInSelectionByDelta(1);
                            break;
                        }
                    case "textSizeDown":
                        {
                            ThisAddIn.changeFontSizeInSelectionByDelta(-1);
                            break;
                        }
                    default:
                        // nothing to do
                        break;
                }
            }
            catch (Exception e)
            {
                String msg = e.Message;
            }
        }

        /// <summary>
        /// Steps the chart type through one family's list, wrapping at both ends with no custom
        /// slot, and reports the option. The search runs from the end for the remembered
        /// lastDrawnChartType; if it is not in this list, nothing changes and nothing is reported.
        /// </summary>
        public static void DrawChildChart(List<Excel.XlChartType> childChartList, String currentTool, String currentToolOption, int ratchetDelta)
        {
            try
            {
                int maxArrayIndex = childChartList.Count - 1;
                for (int i = maxArrayIndex; i >= 0; i--)
                {
                    if (childChartList[i] == ThisAddIn.lastDrawnChartType)
                    {
                        if (ratchetDelta > 0)
                        {
                            i++;
                        }
                        else if (ratchetDelta < 0)
                        {
                            i--;
                        }

                        // Example: 4 types, current at index 0 and a backward detent gives -1,
                        // which wraps to 3; current at 3 and forward gives 4, which wraps to 0.
                        if (i < 0)
                        {
                            i = maxArrayIndex;
                        }
                        else if (i > maxArrayIndex)
                        {
                            i = 0;
                        }

                        UpdateChartControl(childChartList, i);
                        ReportToolOptionDataValueChange(currentTool, currentToolOption, "0");
                        break;
                    }
                }
            }
            catch (Exception e) { String msg = e.Message; }
        }

        /// <summary>
        /// Builds a new client for the "json" subprotocol, wires its callbacks and connects
        /// synchronously. It then sends activation only when Excel runs in the active console
        /// session. Any failure is swallowed, but client stays assigned, so the 30 second check
        /// sees it is not alive and reconnects.
        /// </summary>
        public static void connectWithManager() {
            try
            {
                string[] protocols = { "json" };
                // Replaces the static client at once, so senders on other threads use the new
                // socket even before it opens.
                client = new WebSocketSharp.WebSocket(MyWebSocket.host, protocols);
                client.OnOpen += (ss, ee) =>
                {
                    openUI(String.Format("Connected to {0} successfully", MyWebSocket.host));
                };
                client.OnError += (ss, ee) =>
                    displayError("Error: " + ee.Message);
                client.OnMessage += (ss, ee) =>
                    wrapperUpdateUI(ee.Data);
                client.OnClose += (ss, ee) =>
                    closeExcel();
                // Returns only after the handshake completes or fails; a failed connect leaves
                // IsAlive false for KeepAliveAndReconnect.
                client.Connect();
                Process process = Process.GetCurrentProcess();

                var consoleSessionId = WTSGetActiveConsoleSessionId();

                // Check if we're running in the local session
                if (process.SessionId == consoleSessionId)
                {
                    sendSessionActivationMessages();
                }
            } catch (Exception) {
                
            }


        }
        /// <summary>
        /// Requests both SDK activations, ACTION first and then EVENTS, under the same integration
        /// name; the replies arrive as SET responses and continue registration in
        /// kirosMessageProcess. It has no try/catch, so a send failure reaches the caller's
        /// handler.
        /// </summary>
        public static void sendSessionActivationMessages()
        {
            KirosActivateSdkObject activateActionsObj = new KirosActivateSdkObject("ACTION", "logi_ms_excel_plugin");
            string jsonResult = JsonConvert.SerializeObject(activateActionsObj);
            client.Send(jsonResult);
            KirosActivateSdkObject jsonObjEvents = new KirosActivateSdkObject("EVENTS", "logi_ms_excel_plugin");
            string jsonResultEvents = JsonConvert.SerializeObject(jsonObjEvents);
            client.Send(jsonResultEvents);
        }

        /// <summary>
        /// Entry point: the timers start before the connection, so the drain loop and the 30 second
        /// reconnect run even when the first connect fails.
        /// </summary>
        public static void init()
        {
            try
            {
                SetupUIRefreshTimer();
                connectWithManager();
            }
            catch (Exception e)
            {
                String msg = e.Message;
            }
        }
    }
}
