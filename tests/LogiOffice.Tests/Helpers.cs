using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LogiOffice;
using MelleRen;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LogiOffice.Tests
{
    /// <summary>
    /// A program of this repository run as its user runs it: mono on its exe, typed commands on
    /// standard input, its printed lines collected.
    /// </summary>
    public sealed class Peer : IDisposable
    {
        private readonly Process process;
        private readonly List<string> lines = new List<string>();

        public Peer(string exe, string arguments)
        {
            string folder = Path.GetDirectoryName(typeof(Peer).Assembly.Location);
            process = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(folder, exe) + "\" " + arguments)
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = folder
            });
            process.OutputDataReceived += (sender, e) => { lock (lines) { if (e.Data != null) lines.Add(e.Data); } };
            process.BeginOutputReadLine();
        }

        public int Count { get { lock (lines) { return lines.Count; } } }

        public void Send(string command)
        {
            process.StandardInput.WriteLine(command);
            process.StandardInput.Flush();
        }

        /// <summary>The index of the first line from index from on that holds text.</summary>
        public int WaitFor(string text, int from = 0)
        {
            for (int tries = 0; tries < 300; tries++, Thread.Sleep(50))
            {
                lock (lines)
                {
                    int found = lines.FindIndex(from, line => line.Contains(text));
                    if (found >= 0) return found;
                }
            }
            throw new TimeoutException(text + " not printed after:\n" + Text(0, Count) + (process.HasExited ? "exit " + process.ExitCode + process.StandardError.ReadToEnd() : "running"));
        }

        public string Text(int from, int to)
        {
            lock (lines) { return string.Join("\n", lines.GetRange(from, to - from)); }
        }

        public void Dispose()
        {
            try { Send("quit"); } catch (IOException) { }
            if (!process.WaitForExit(5000)) process.Kill();
        }
    }

    /// <summary>
    /// The add-in joined to a stand-in service, as connectWithManager joins it when Excel starts
    /// it, with no timers running: tests call the timer handlers themselves.
    /// </summary>
    public class AddIn : IDisposable
    {
        public static Peer Service;

        public AddIn()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Service = new Peer("Manager.exe", "--port " + port);
            Service.WaitFor("listening");
            MyWebSocket.host = "ws://localhost:" + port;
            MyWebSocket.connectWithManager();
            Service.WaitFor("\"context\":\"unsupported\"");
        }

        public void Dispose()
        {
            Service.Dispose();
        }

        /// <summary>A new workbook as Globals.ThisAddIn's Excel, with the add-in's Excel state cleared.</summary>
        public static Excel.Application Start()
        {
            Excel.Application application = new Excel.Application();
            application.Workbooks.Add();
            Globals.ThisAddIn = new ThisAddIn { Application = application };
            ThisAddIn.applicationVersion = 16;
            ThisAddIn.lastDrawnChart = null;
            ThisAddIn.lastDrawnChartType = ThisAddIn.cachedCustomChartType = 0;
            ThisAddIn.lastChartLayout = 0;
            ThisAddIn.lastTableName = ThisAddIn.lastDataCellParentTableLayout = null;
            ThisAddIn.processing = ThisAddIn.crownCreatedChart = ThisAddIn.resetChartEventsFromSheetActivate = false;
            MyWebSocket.crownObjectList.Clear();
            return application;
        }

        public static Excel.Range Select(Excel.Application application, string address)
        {
            Excel.Range range = ((Excel.Worksheet)application.ActiveSheet).get_Range(address);
            range.Select();
            return range;
        }

        /// <summary>A chart on the active sheet, clicked by the user once the add-in hooked it.</summary>
        public static Excel.Chart Chart(Excel.Application application, Excel.XlChartType chartType)
        {
            Excel.Chart chart = ((Excel.ChartObjects)((Excel.Worksheet)application.ActiveSheet).ChartObjects()).Add(0, 0, 300, 200).Chart;
            chart.ChartType = chartType;
            ThisAddIn.ResetHooksToAllCharts();
            chart.Activate();
            return chart;
        }

        /// <summary>Announces a context and waits until the service has taken it as its current tool.</summary>
        public static void Context(string contextName)
        {
            ThisAddIn.lastcontext = null;
            int mark = Service.Count;
            MyWebSocket.toolChange(contextName);
            Service.WaitFor("-> {\"verb\":\"SET\",\"path\":\"/api/v1/events/update\"", Service.WaitFor("\"context\":\"" + contextName + "\"", mark));
        }

        /// <summary>Types a device command into the service, waits for the add-in to queue it, and runs one drain tick.</summary>
        public static void Device(string command)
        {
            Service.Send(command);
            Eventually(() => MyWebSocket.crownObjectList.Count > 0);
            MyWebSocket.timer_Elapsed(null, null);
        }

        /// <summary>What the service received while action ran.</summary>
        public static string Sent(Action action)
        {
            int mark = Service.Count;
            action();
            MyWebSocket.ReportToolOptionDataValueChange("end", "end", "0");
            return Service.Text(mark, Service.WaitFor("\"tool_id\":\"end\"", mark));
        }

        public static void Eventually(Func<bool> condition)
        {
            for (int tries = 0; !condition(); tries++, Thread.Sleep(50))
            {
                Assert.True(tries < 200, "condition not met in 10 s");
            }
        }

        public static TravaCrownRootObject Event(string messageType, string tool, string option, int delta, int ratchetDelta)
        {
            return new TravaCrownRootObject
            {
                message_type = messageType, task_id = option, delta = delta, ratchet_delta = ratchetDelta,
                task_options = new TaskOptions { current_tool = tool, current_tool_option = option }
            };
        }

        /// <summary>One merged dial turn, dispatched as timer_Elapsed dispatches it.</summary>
        public static void Turn(string tool, string option, int delta, int ratchetDelta)
        {
            MyWebSocket.updateUIWithDeserializedData(Event("crown_turn_event", tool, option, delta, ratchetDelta));
        }
    }

    [CollectionDefinition("AddIn")]
    public class AddInCollection : ICollectionFixture<AddIn>
    {
    }
}
