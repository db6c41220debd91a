/*
 * Drives the service and the Excel host as two separate processes and checks, from the service's
 * log lines, the order of the activation handshake and of the contexts announced as the host's
 * selection changes. Each WaitFor result is passed as the starting point of the next search, so
 * the expected texts must appear in sequence.
 */
using System;
using Xunit;

namespace LogiOffice.Tests
{
    public class StartTests
    {
        /// <summary>
        /// Both programs as the README starts them: the service refuses the first activation, the
        /// host starts the add-in through ThisAddIn_Startup, and the user's selections become contexts.
        /// </summary>
        [Fact]
        public void TheStartedAddInActivatesRetriesARefusalAndAnnouncesEachSelection()
        {
            // The --refuse 1 argument has the service reject the first activation with
            // INVALID_ARG, and the add-in is expected to retry until it gets SUCCESS.
            using (Peer service = new Peer("Manager.exe", "--refuse 1"))
            {
                service.WaitFor("listening");
                using (Peer host = new Peer("ExcelHost.exe", ""))
                {
                    int refused = service.WaitFor("\"code\":\"INVALID_ARG\"");
                    DateTime refusedAt = DateTime.Now;
                    int line = service.WaitFor("\"code\":\"SUCCESS\"},\"payload\":{\"sdkType\":\"ACTION\"", refused);
                    // The retry must come more than four seconds after the refusal.
                    Assert.True(DateTime.Now - refusedAt > TimeSpan.FromSeconds(4));
                    foreach (string request in new[] { "\"path\":\"/api/v1/integration/sdk/actions\"", "{\"verb\":\"SUBSCRIBE\"", "<- {\"verb\":\"SET\",\"path\":\"/api/v1/events/schemes\"", "\"context\":\"unsupported\"" })
                    {
                        line = service.WaitFor(request, line);
                    }

                    host.Send("select B2");
                    line = service.WaitFor("\"context\":\"cell\"", line);
                    host.Send("select A1:C5");
                    // The inner wait finds the dataCell context first, and the update request is
                    // only looked for after it.
                    line = service.WaitFor("-> {\"verb\":\"SET\",\"path\":\"/api/v1/events/update\"", service.WaitFor("\"context\":\"dataCell\"", line));
                    // Turning createTable on from the service side must switch the next announced
                    // context to table.
                    service.Send("turn createTable 0 1");
                    line = service.WaitFor("\"context\":\"table\"", line);
                    host.Send("show");
                    host.WaitFor("style TableStyleLight1");
                    host.Send("select E9");
                    line = service.WaitFor("\"context\":\"cell\"", line);
                    host.Send("select B3");
                    service.WaitFor("-> {\"verb\":\"SET\",\"path\":\"/api/v1/events/update\"", service.WaitFor("\"context\":\"table\"", line));
                    service.Send("turn tableStyle 0 1");
                    service.WaitFor("\"name\":\"tableStyle\"", line);
                    host.Send("show");
                    host.WaitFor("style TableStyleLight8");
                }
            }
        }
    }
}
