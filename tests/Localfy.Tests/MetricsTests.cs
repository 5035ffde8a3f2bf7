/*
 * Exercises the optional product metrics end to end. Each test gets a temporary home and a local
 * HTTP receiver, drives the static ProductMetrics calls (SetEnabled, Start, EndSession,
 * EraseSharedData), then reads back the request bodies the receiver has written to disk. Receiver
 * points LOCALFY_METRICS_ENDPOINT at the stub, and Offline clears it so events can only be queued.
 * WaitFor polls the received folder, so assertions run only once enough requests have arrived or
 * 15 s have passed. The consent dialog test answers modal forms from a WinForms timer; Private and
 * Field read form fields by reflection and values out of the request text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Veltator.Localfy.Stubs;
using Xunit;

namespace Veltator.Localfy.Tests
{
    public class MetricsTests
    {
        [Fact]
        public void Session_SendsLaunchAndEndWithOnlyIdsVersionTypeAndDay()
        {
            // Disposal runs in reverse order: Receiver.Dispose unsets the endpoint and disposes
            // the stub before TemporaryHome is disposed.
            using (var home = new TemporaryHome())
            using (var receiver = new Receiver(home))
            {
                // SetEnabled returns true when sharing is turned on here; the opt-out test shows
                // it returning false when sharing is turned off.
                Assert.True(ProductMetrics.SetEnabled(true));
                ProductMetrics.Start();
                // Waiting for the launch before EndSession keeps the two requests in order.
                // WaitFor returns a fresh list each call, so the list is fetched again after the
                // end event.
                List<string> sent = receiver.WaitFor(1);
                ProductMetrics.EndSession();
                sent = receiver.WaitFor(2);

                string day = DateTime.UtcNow.ToString("yyyy-MM-dd");
                // The launch body must hold exactly these five fields in this order: 32 lowercase
                // hex digits for each ID, version 1.0.6 and the current UTC day. The anchors and
                // the closing brace leave no room for any other field.
                Assert.Matches("^\\{\"event\":\"launch\",\"installId\":\"[0-9a-f]{32}\",\"sessionId\":\"[0-9a-f]{32}\",\"version\":\"1\\.0\\.6\",\"day\":\"" + day + "\"\\}$", sent[0]);
                // The end event must match the launch exactly apart from the event name, so both
                // IDs, the version and the day are the same.
                Assert.Equal(sent[0].Replace("\"launch\"", "\"end\""), sent[1]);
                // The sender clears the queue file just after the receiver has the request.
                DateTime deadline = DateTime.UtcNow.AddSeconds(10);
                while (!ProductMetrics.PendingEventsClearConfirmed && DateTime.UtcNow < deadline) Thread.Sleep(20);
                // The polling loop above gives PendingEventsClearConfirmed up to 10 s to turn
                // true.
                Assert.True(ProductMetrics.PendingEventsClearConfirmed);
            }
        }

        [Fact]
        public void ConsentDialog_TurnsSharingOnAndOffAndErases()
        {
            using (var home = new TemporaryHome())
            using (var receiver = new Receiver(home))
            using (var main = new MainForm())
            {
                // The settings view is opened through the private settingsButton. DoEvents lets
                // the click be processed before the metrics card is read by reflection.
                main.Show();
                ((Button)Private(main, "settingsButton")).PerformClick();
                Application.DoEvents();
                var card = (Control)Private(main, "productMetricsSettingsCard");
                // states collects the dialog's status label text after each toggle. answered
                // collects the titles of the confirmation prompts the timer accepted.
                var states = new List<string>();
                var answered = new List<string>();
                // step runs from 0 to 4: turn sharing on and start, turn it off once the launch
                // arrives, turn it on again and erase, then close. busy holds off ticks while the
                // posted erase is still running.
                int step = 0;
                bool busy = false;
                // The dialog is opened modally further down, which blocks this thread. A WinForms
                // timer's ticks are still pumped inside that modal loop, so the timer is what
                // drives the dialog.
                using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
                {
                    DateTime deadline = DateTime.UtcNow.AddSeconds(60);
                    timer.Tick += delegate
                    {
                        // A stuck step fails the test instead of leaving a modal dialog open.
                        if (DateTime.UtcNow > deadline) { foreach (Form open in Application.OpenForms.Cast<Form>().Where(form => form.Modal).ToList()) open.Close(); return; }
                        // The metrics dialog is found by its title. Any other modal form that is
                        // neither that dialog nor the main form is treated as a confirmation
                        // question.
                        Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Text == "Localfy product metrics");
                        Form question = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Modal && form != dialog && form != main);
                        if (question != null)
                        {
                            answered.Add(question.Text);
                            // The ampersand is removed so that a mnemonic marker such as &Yes
                            // still matches Yes.
                            question.Controls.OfType<Button>().First(button => button.Text.Replace("&", "") == "Yes").PerformClick();
                            return;
                        }
                        // Ticks do nothing until the dialog is open, and also while the posted
                        // erase is in flight.
                        if (dialog == null || busy) return;
                        CheckBox share = dialog.Controls.OfType<CheckBox>().Single();
                        Label state = dialog.Controls.OfType<Label>().Last();
                        // Step 0 ticks the box and starts metrics so that a launch is sent. Step 1
                        // waits until that single request has arrived before unticking the box.
                        if (step == 0) { share.Checked = true; states.Add(state.Text); ProductMetrics.Start(); step++; }
                        else if (step == 1 && receiver.Received().Count == 1) { share.Checked = false; states.Add(state.Text); step++; }
                        else if (step == 2)
                        {
                            // Sharing is turned on again before erasing. The label recorded after
                            // the erase gets a " [checked]" suffix if the box is still ticked.
                            share.Checked = true;
                            busy = true;
                            step++;
                            // Posted, so the confirmation's modal loop runs outside this Tick and the
                            // timer can answer it.
                            dialog.BeginInvoke(new Action(delegate
                            {
                                dialog.Controls.OfType<Button>().First(button => button.Text == "Erase shared data").PerformClick();
                                states.Add(state.Text + (share.Checked ? " [checked]" : ""));
                                busy = false;
                            }));
                        }
                        else if (step == 3) { step++; dialog.Controls.OfType<Button>().First(button => button.Text == "Close").PerformClick(); }
                    };
                    timer.Start();
                    // Clicking the card's one button opens the dialog modally. This call returns
                    // only after step 3 clicks Close, or after the deadline branch closes every
                    // modal form.
                    card.Controls.OfType<Button>().Single().PerformClick();
                    timer.Stop();
                }

                // A step below 4 means the deadline closed the dialog before every step had run.
                Assert.Equal(4, step);
                Assert.StartsWith("Sharing is on.", states[0]);
                Assert.StartsWith("Sharing is off. Queued events are cleared;", states[1]);
                Assert.StartsWith("Sharing is off. The local metrics ID was removed and the deletion request is stored locally", states[2]);
                // Only the erase asked for confirmation; turning sharing off raised no question.
                Assert.Equal(new[] { "Erase shared metrics" }, answered);
                Assert.False(ProductMetrics.Enabled);
                // After the dialog closes, the card's second control must show the off summary.
                Assert.Equal("Optional install and usage metrics are off.", card.Controls[1].Text);
                List<string> sent = receiver.WaitFor(2);
                Assert.Equal("launch", Field(sent[0], "event"));
                // The deletion request carries only the install ID that the earlier launch used.
                Assert.Equal("{\"event\":\"delete\",\"installId\":\"" + Field(sent[0], "installId") + "\"}", sent[1]);
            }
        }

        [Fact]
        public void SessionLeftOpen_IsReportedAsACrashOnTheNextStart()
        {
            using (var home = new TemporaryHome())
            using (var receiver = new Receiver(home))
            {
                ProductMetrics.SetEnabled(true);
                ProductMetrics.Start();
                string firstSession = Field(receiver.WaitFor(1)[0], "sessionId");
                // A second Start without EndSession is what the next run sees after a forced close.
                ProductMetrics.Start();
                // The second request body holds two newline-separated records: the crash for the
                // first session, then the new launch.
                List<string> sent = receiver.WaitFor(2);
                ProductMetrics.EndSession();

                Assert.Equal(new[] { "crash", "launch" }, sent[1].Split('\n').Select(line => Field(line, "event")).ToArray());
                // The crash keeps the unfinished session's ID, while the new launch gets a fresh
                // one.
                Assert.Equal(firstSession, Field(sent[1].Split('\n')[0], "sessionId"));
                Assert.NotEqual(firstSession, Field(sent[1].Split('\n')[1], "sessionId"));
            }
        }

        [Fact]
        public void TurningSharingOff_DropsQueuedEventsAndKeepsTheInstallationId()
        {
            using (var home = new TemporaryHome())
            using (var receiver = new Receiver(home))
            {
                ProductMetrics.SetEnabled(true);
                ProductMetrics.Start();
                string installId = Field(receiver.WaitFor(1)[0], "installId");
                ProductMetrics.EndSession();
                // The launch and end of the first session are both delivered before going offline,
                // so only the next launch can be left in the queue.
                receiver.WaitFor(2);

                // Offline: this launch is only queued, then dropped by the opt-out.
                receiver.Offline();
                ProductMetrics.Start();
                // While offline, the launch stays queued, so the clear is not yet confirmed.
                Assert.False(ProductMetrics.PendingEventsClearConfirmed);
                // Turning sharing off returns false and clears the queued launch.
                Assert.False(ProductMetrics.SetEnabled(false));
                Assert.True(ProductMetrics.PendingEventsClearConfirmed);

                receiver.Online();
                Assert.True(ProductMetrics.SetEnabled(true));
                ProductMetrics.Start();
                // Because the offline launch was dropped, the third request received is the launch
                // after re-enabling, and it must reuse the first installId.
                List<string> sent = receiver.WaitFor(3);
                ProductMetrics.EndSession();
                receiver.WaitFor(4);

                Assert.Equal("launch", Field(sent[2], "event"));
                Assert.Equal(installId, Field(sent[2], "installId"));
            }
        }

        [Fact]
        public void EraseWhileOffline_QueuesTheDeletionAndSendsItOnALaterStart()
        {
            using (var home = new TemporaryHome())
            using (var receiver = new Receiver(home))
            {
                ProductMetrics.SetEnabled(true);
                ProductMetrics.Start();
                string installId = Field(receiver.WaitFor(1)[0], "installId");

                receiver.Offline();
                // Erasing still succeeds offline: sharing turns off, the local ID is cleared, and
                // the deletion request is kept in a local queue that can be read back.
                Assert.True(ProductMetrics.EraseSharedData());
                Assert.False(ProductMetrics.Enabled);
                Assert.True(ProductMetrics.LocalEraseIdentifierClearConfirmed);
                Assert.True(ProductMetrics.PendingDeletionQueueReadable);

                receiver.Online();
                // The endpoint is set again, so this start delivers the queued deletion even
                // though sharing is off.
                ProductMetrics.Start();
                List<string> sent = receiver.WaitFor(2);
                // Sharing is off, so the later start sends only the deletion request.
                Thread.Sleep(500);
                // The half-second pause gives any extra request time to arrive before the count is
                // checked to be exactly two.
                Assert.Equal(2, receiver.Received().Count);
                Assert.Equal("{\"event\":\"delete\",\"installId\":\"" + installId + "\"}", sent[1]);
                // Enabling again starts a new installation ID.
                Assert.True(ProductMetrics.SetEnabled(true));
                ProductMetrics.Start();
                // The third request is the new launch, and its installId must differ from the one
                // that was erased.
                Assert.NotEqual(installId, Field(receiver.WaitFor(3)[2], "installId"));
                ProductMetrics.SetEnabled(false);
            }
        }

        /// <summary>
        /// Reads a private instance field of MainForm by name. With a wrong name GetField returns
        /// null, and the GetValue call then throws NullReferenceException.
        /// </summary>
        private static object Private(MainForm main, string field)
        {
            return typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(main);
        }

        /// <summary>
        /// Returns the text between "name":" and the next double quote, so it reads only string
        /// values. Example: for {"event":"end"} and name event, start lands just after the marker
        /// and the result is end.
        /// </summary>
        internal static string Field(string record, string name)
        {
            string marker = "\"" + name + "\":\"";
            int start = record.IndexOf(marker, StringComparison.Ordinal) + marker.Length;
            return record.Substring(start, record.IndexOf('"', start) - start);
        }

        /// <summary>
        /// Runs the MetricsReceiver stub on a free 127.0.0.1 port and points
        /// LOCALFY_METRICS_ENDPOINT at it; Offline() unsets the variable.
        /// </summary>
        internal sealed class Receiver : IDisposable
        {
            private readonly MetricsReceiver receiver;
            private readonly string folder;
            private readonly string endpoint;

            /// <summary>
            /// Gets a free loopback port by starting a listener on port 0, reading the port it was
            /// given and stopping it. MetricsReceiver then takes that port and writes into the
            /// home's received folder.
            /// </summary>
            public Receiver(TemporaryHome home)
            {
                folder = Path.Combine(home.Root, "received");
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                receiver = new MetricsReceiver(port, folder);
                endpoint = "http://127.0.0.1:" + port + "/";
                Online();
            }

            public void Online() { Environment.SetEnvironmentVariable("LOCALFY_METRICS_ENDPOINT", endpoint); }

            public void Offline() { Environment.SetEnvironmentVariable("LOCALFY_METRICS_ENDPOINT", null); }

            public List<string> Received()
            {
                // Requests are returned in ordinal order of their file paths, and WaitFor's
                // callers index them as arrival order.
                return Directory.GetFiles(folder, "*.txt").OrderBy(path => path, StringComparer.Ordinal).Select(File.ReadAllText).ToList();
            }

            /// <summary>Waits up to 15 seconds for count requests and returns them in arrival order.</summary>
            public List<string> WaitFor(int count)
            {
                DateTime deadline = DateTime.UtcNow.AddSeconds(15);
                while (Received().Count < count && DateTime.UtcNow < deadline) Thread.Sleep(50);
                List<string> received = Received();
                // At least count requests must have arrived, not exactly count; the failure
                // message reports how many did.
                Assert.True(received.Count >= count, "The receiver got " + received.Count + " of " + count + " requests.");
                return received;
            }

            public void Dispose()
            {
                // The endpoint is unset before the stub is disposed, so nothing is sent to a
                // receiver that is shutting down.
                Offline();
                receiver.Dispose();
            }
        }
    }
}
