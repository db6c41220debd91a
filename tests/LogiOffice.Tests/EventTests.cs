/*
 * Exercises the add-in's path from device-service messages to Excel.
 * MyWebSocket.kirosMessageProcess turns sdk broadcasts into TravaCrownRootObject events,
 * wrapperUpdateUI queues some of them in crownObjectList, and each timer_Elapsed tick merges and
 * applies the head of the queue. Broadcasts come either through the Manager stub
 * (AddIn.Service.Send, with AddIn.Eventually waiting for delivery) or from direct calls. The tests
 * check context announcements and reports in the text AddIn.Sent captures, and they set or restore
 * the static fields they depend on.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using MelleRen;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace LogiOffice.Tests
{
    [Collection("AddIn")]
    public class EventTests
    {
        /// <summary>
        /// Builds the envelope that the Manager stub's Broadcast sends. parameters is pasted in as
        /// raw JSON members, so an empty string gives an empty object, and path can be changed to
        /// test rejection.
        /// </summary>
        private static string Action(string actionId, string parameters, string path = "/api/v1/integration/sdk/action")
        {
            return "{\"verb\":\"BROADCAST\",\"path\":\"" + path + "\",\"payload\":{\"actionId\":\"" + actionId + "\",\"parameters\":{" + parameters + "}}}";
        }

        [Fact]
        public void AClickedChartAnnouncesItsFamilysToolOrUnsupportedChart()
        {
            Excel.Application application = AddIn.Start();
            // Cleared because a context equal to lastcontext is not sent again, as the next test
            // checks.
            ThisAddIn.lastcontext = null;
            string sent = AddIn.Sent(() => AddIn.Chart(application, Excel.XlChartType.xlPieExploded));
            Assert.Contains("\"context\":\"pieChart\"", sent);
            // The exploded pie's type becomes the cached type that the top-level chart cycle in
            // DialTests wraps through.
            Assert.Equal(Excel.XlChartType.xlPieExploded, ThisAddIn.cachedCustomChartType);

            Excel.Chart column = AddIn.Chart(application, Excel.XlChartType.xlColumnClustered);
            Assert.Same(column, ThisAddIn.lastDrawnChart);
            // A type value the stub enum does not name fits no family and is announced as
            // unsupportedChart.
            Assert.Contains("\"context\":\"unsupportedChart\"", AddIn.Sent(() => AddIn.Chart(application, (Excel.XlChartType)(-4152))));
        }

        [Fact]
        public void ToolChangeSendsNothingBeforeEventsActivationNorTheLastContextAgain()
        {
            AddIn.Start();
            string instanceGuidEvents = ThisAddIn.instanceGuidEvents;
            string sent = AddIn.Sent(() =>
            {
                // With instanceGuidEvents empty, toolChange must send nothing. The saved value is
                // restored so the later calls can send, and of the two identical changes only the
                // first goes out.
                ThisAddIn.instanceGuidEvents = "";
                MyWebSocket.toolChange("early");
                ThisAddIn.instanceGuidEvents = instanceGuidEvents;
                MyWebSocket.toolChange("twice");
                MyWebSocket.toolChange("twice");
            });
            Assert.DoesNotContain("early", sent);
            Assert.Single(Regex.Matches(sent, "\"context\":\"twice\""));
        }

        [Fact]
        public void BroadcastTurnsAreQueuedButOneWithANonNumericDeltaGoesNoFurther()
        {
            AddIn.Start();
            // The Manager stub passes its words through unchanged, so "abc" arrives as a
            // non-numeric delta. Only the second turn may be queued, with its delta parsed to 5.
            // Eventually waits because WebSocket delivery is asynchronous.
            AddIn.Service.Send("turn zoom abc 1");
            AddIn.Service.Send("turn zoom 5 1");
            AddIn.Eventually(() => MyWebSocket.crownObjectList.Count > 0);
            TravaCrownRootObject queued = Assert.Single(MyWebSocket.crownObjectList);
            Assert.Equal("crown_turn_event", queued.message_type);
            Assert.Equal(5, queued.delta);
            Assert.Equal("zoom", queued.task_options.current_tool_option);
        }

        [Fact]
        public void KirosMessagesGiveEventsOnlyForSdkBroadcastsOfActions()
        {
            // kirosMessageProcess gives null for text that is not JSON, for a path other than the
            // sdk action path, and for an actionId that is already an event name. Accepted _action
            // ids come back as _event, with taskId, state and a numeric delta copied.
            Assert.Null(MyWebSocket.kirosMessageProcess("not json"));
            Assert.Null(MyWebSocket.kirosMessageProcess(Action("crown_turn_action", "\"delta\":\"1\"", "/api/v1/other")));
            Assert.Null(MyWebSocket.kirosMessageProcess(Action("crown_turn_event", "\"delta\":\"1\"")));
            TravaCrownRootObject click = MyWebSocket.kirosMessageProcess(Action("controlid_click_action", "\"taskId\":\"save\",\"state\":\"down\""));
            Assert.Equal(new[] { "controlid_click_event", "save", "down" }, new[] { click.message_type, click.task_id, click.state });
            TravaCrownRootObject wheel = MyWebSocket.kirosMessageProcess(Action("thumbwheel_turn_action", "\"taskId\":\"zoom2\",\"delta\":\"-40\""));
            Assert.Equal("thumbwheel_turn_event", wheel.message_type);
            Assert.Equal(-40, wheel.delta);
            Assert.Equal("crown_touch_event", MyWebSocket.kirosMessageProcess(Action("crown_touch_action", "")).message_type);
        }

        [Fact]
        public void ASchemesReplyAfterAReconnectAnnouncesCellOnce()
        {
            AddIn.Start();
            string reply = "{\"verb\":\"SET\",\"path\":\"/api/v1/events/schemes\",\"result\":{\"code\":\"SUCCESS\"}}";
            // With sendContextChange set, a schemes reply re-announces lastcontext once and clears
            // the flag. With the flag clear, the same reply announces unsupported.
            ThisAddIn.sendContextChange = true;
            ThisAddIn.lastcontext = "cell";
            Assert.Contains("\"context\":\"cell\"", AddIn.Sent(() => MyWebSocket.kirosMessageProcess(reply)));
            Assert.False(ThisAddIn.sendContextChange);
            Assert.Contains("\"context\":\"unsupported\"", AddIn.Sent(() => MyWebSocket.kirosMessageProcess(reply)));
        }

        [Fact]
        public void OnlyStartAndContinueEventsAreQueuedAndTheHandLeavingTheDialEndsTheGesture()
        {
            Excel.Application application = AddIn.Start();
            // Of these six messages, only one click event and the continuing thumbwheel event may
            // be queued, in arrival order. The crown turn, the thumbwheel stop and activate_plugin
            // are not queued.
            MyWebSocket.wrapperUpdateUI(Action("crown_turn_action", "\"currentTool\":\"cell\",\"currentToolOption\":\"\",\"delta\":\"1\""));
            MyWebSocket.wrapperUpdateUI(Action("controlid_click_action", "\"taskId\":\"save\",\"state\":\"repeat\""));
            MyWebSocket.wrapperUpdateUI(Action("controlid_click_action", "\"taskId\":\"save\",\"state\":\"up\""));
            MyWebSocket.wrapperUpdateUI(Action("thumbwheel_turn_action", "\"taskId\":\"zoom2\",\"state\":\"continue\",\"delta\":\"3\""));
            MyWebSocket.wrapperUpdateUI(Action("thumbwheel_turn_action", "\"taskId\":\"zoom2\",\"state\":\"stop\",\"delta\":\"0\""));
            MyWebSocket.wrapperUpdateUI(Action("activate_plugin", ""));
            Assert.Equal(new[] { "controlid_click_event", "thumbwheel_turn_event" }, MyWebSocket.crownObjectList.Select(queued => queued.message_type));

            // After a sheet change by the dial, the end of the gesture hooks the new sheet's charts.
            ((Excel.Worksheet)application.ActiveWorkbook.Sheets[2]).Activate();
            Excel.Chart chart = ((Excel.ChartObjects)((Excel.Worksheet)application.ActiveSheet).ChartObjects()).Add(0, 0, 300, 200).Chart;
            // Marks a dial sheet change still in progress. The release broadcast must clear
            // processing, and after that, activating the new chart must make it lastDrawnChart.
            ThisAddIn.processing = ThisAddIn.resetChartEventsFromSheetActivate = true;
            AddIn.Service.Send("release");
            AddIn.Eventually(() => !ThisAddIn.processing);
            Assert.False(ThisAddIn.resetChartEventsFromSheetActivate);
            chart.Activate();
            Assert.Same(chart, ThisAddIn.lastDrawnChart);
        }

        [Fact]
        public void ATickMergesQueuedEventsUpToTheFirstOfAnotherOptionOrTask()
        {
            Excel.Application application = AddIn.Start();
            // zoom 3 and zoom 4 merge in the first tick (asserted at 107), and the
            // horizontalScroll event stops the merge. The scroll and the last zoom then take one
            // tick each, and the 500 zoom stops at the 400 limit.
            MyWebSocket.crownObjectList.AddRange(new[]
            {
                AddIn.Event("crown_turn_event", "cell", "zoom", 3, 1), AddIn.Event("crown_turn_event", "cell", "zoom", 4, 1),
                AddIn.Event("crown_turn_event", "cell", "horizontalScroll", 2, 1), AddIn.Event("crown_turn_event", "cell", "zoom", 500, 1)
            });
            MyWebSocket.timer_Elapsed(null, null);
            Assert.Equal(107, application.ActiveWindow.Zoom);
            Assert.Equal(2, MyWebSocket.crownObjectList.Count);
            MyWebSocket.timer_Elapsed(null, null);
            MyWebSocket.timer_Elapsed(null, null);
            Assert.Equal(3, application.ActiveWindow.ScrollColumn);
            Assert.Equal(400, application.ActiveWindow.Zoom);

            // The zoom2 deltas -200 and -250 merge to -450, taking zoom from 400 to 370. The next
            // two ticks apply the text-size event and only the first zoomOut click (370 to 360),
            // so identical clicks are not merged and one stays queued.
            MyWebSocket.crownObjectList.AddRange(new[]
            {
                AddIn.Event("thumbwheel_turn_event", "", "zoom2", -200, 0), AddIn.Event("thumbwheel_turn_event", "", "zoom2", -250, 0),
                AddIn.Event("thumbwheel_turn_event", "", "textSizeUpDown", 200, 0),
                AddIn.Event("controlid_click_event", "", "zoomOut", 0, 0), AddIn.Event("controlid_click_event", "", "zoomOut", 0, 0)
            });
            MyWebSocket.timer_Elapsed(null, null);
            Assert.Equal(370, application.ActiveWindow.Zoom);
            MyWebSocket.timer_Elapsed(null, null);
            MyWebSocket.timer_Elapsed(null, null);
            Assert.Equal(360, application.ActiveWindow.Zoom);
            Assert.Single(MyWebSocket.crownObjectList);

            // Any other event at the head drops the queue.
            MyWebSocket.crownObjectList.Insert(0, AddIn.Event("crown_touch_event", "", "", 0, 0));
            MyWebSocket.timer_Elapsed(null, null);
            // The remaining zoomOut click is dropped with the rest, so the zoom stays at 360.
            Assert.Empty(MyWebSocket.crownObjectList);
            Assert.Equal(360, application.ActiveWindow.Zoom);
        }

        [Fact]
        public void TurnsQueuedWhileTicksAndReleasesRunOnOtherThreadsAreEachAppliedOnce()
        {
            Excel.Application application = AddIn.Start();
            string turn = Action("crown_turn_action", "\"currentTool\":\"cell\",\"currentToolOption\":\"horizontalScroll\",\"delta\":\"1\",\"ratchetDelta\":\"0\"");
            bool done = false;
            // Two tasks tick nonstop while this thread queues 2000 one-column turns, each followed
            // by a release, so ticks and releases race with the enqueueing. Volatile reads and
            // writes let the loops see done.
            Task[] ticks = Enumerable.Range(0, 2).Select(_ => Task.Run(() =>
            {
                while (!Volatile.Read(ref done))
                {
                    MyWebSocket.timer_Elapsed(null, null);
                }
            })).ToArray();
            for (int i = 0; i < 2000; i++)
            {
                MyWebSocket.wrapperUpdateUI(turn);
                MyWebSocket.wrapperUpdateUI(Action("crown_touch_action", ""));
            }
            Volatile.Write(ref done, true);
            Task.WaitAll(ticks);
            // Drains whatever the racing ticks left. 2001 means each of the 2000 turns moved the
            // scroll exactly once from column 1, with none lost and none applied twice.
            while (MyWebSocket.crownObjectList.Count > 0)
            {
                MyWebSocket.timer_Elapsed(null, null);
            }
            Assert.Equal(2001, application.ActiveWindow.ScrollColumn);
        }

        [Fact]
        public void SheetNavigationAndCreateChartReportsReachTheService()
        {
            AddIn.Start();
            // The "<- " prefix is the Manager stub's log of each message it receives, so these
            // lines match the JSON as the service got it. Sheet navigation comes under tool cell
            // and chart creation under dataCell, both with the overlay shown and the given
            // play_task and options.
            ThisAddIn.sessionId = "s1";
            List<ToolOption> options = new List<ToolOption> { new ToolOption { name = "sheetNavigation", value = "2" } };
            string sent = AddIn.Sent(() =>
            {
                MyWebSocket.ReportSheetNavigation(options, "next");
                MyWebSocket.ReportCreateChart(options, "chart");
            });
            Assert.Contains("<- {\"tool_id\":\"cell\",\"message_type\":\"tool_update\",\"session_id\":\"s1\",\"show_overlay\":\"true\",\"play_task\":\"next\",\"tool_options\":[{\"name\":\"sheetNavigation\",\"value\":\"2\"}]}", sent);
            Assert.Contains("<- {\"tool_id\":\"dataCell\",\"message_type\":\"tool_update\",\"session_id\":\"s1\",\"show_overlay\":\"true\",\"play_task\":\"chart\",\"tool_options\":[{\"name\":\"sheetNavigation\",\"value\":\"2\"}]}", sent);
        }
    }
}
