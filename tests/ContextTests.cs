/*
 * Drives the viewer through a TestHost the way the EHR host would: it commits patient and user
 * changes through the stub services, fires session events on the stub session from the test's
 * thread and from others, subscribes further events, disposes the viewer, and calls RPCs through
 * the broker helper. Results that arrive later are awaited with Ui.WaitFor. Subscriptions are read
 * from the session's private list, so they can still be checked after the viewer unsubscribes. The
 * RPC test registers its own handler in VCInit.Rpcs and needs no host.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BEHCCDC32;
using CIA_CSS;
using FENLEVEL.VC.Common;
using Xunit;

namespace Tests
{
    /// <summary>Context changes, session events, the RPC helper and disposal, as the host drives them.</summary>
    public class ContextTests
    {
        /// <summary>
        /// Returns the event names that the viewer holds on the session, in subscription order.
        /// They are upper-cased so the checks don't depend on the case the viewer used.
        /// </summary>
        private static string[] Subscribed(TestHost host)
        {
            return Ui.Field<List<KeyValuePair<string, ICSS_SessionEvents>>>(host.Session, "subscriptions")
                .Where(s => s.Value == host.Viewer).Select(s => s.Key.ToUpper()).ToArray();
        }

        [Fact]
        public void PatientCommittedWhileShownShowsTheNewPatientsDocument()
        {
            Ui.Run(() => {
                using (TestHost host = new TestHost()) {
                    host.Open();
                    host.NewPatient();
                    host.Patient.Commit();
                    // The commit only notifies the sinks, so the new document is awaited until the
                    // status reads Complete.
                    Ui.WaitFor(() => host.Status == "Complete", "the new patient's document");
                    Assert.Contains("<id extension=\"" + host.PatientId + "\"/>", host.C32.GetXmlFile());
                }
            });
        }

        [Fact]
        public void PatientCommittedWhileHiddenIsShownByTheNextBegin()
        {
            Ui.Run(() => {
                using (TestHost host = new TestHost()) {
                    host.Open();
                    host.Viewer.Close();
                    host.NewPatient();
                    host.Patient.Commit();
                    Assert.False(host.Viewer.Visible);
                    // While hidden, the viewer takes the new patient's id but loads nothing, so
                    // the message id stays empty until the next Open.
                    Assert.Equal(host.PatientId, host.Viewer.ptId);
                    Assert.Equal("", host.C32.msgIdUniquePart);
                    host.Open();
                    Assert.Contains("<id extension=\"" + host.PatientId + "\"/>", host.C32.GetXmlFile());
                }
            });
        }

        [Fact]
        public void SamePatientOrAnIncompleteOneDoesNotReload()
        {
            Ui.Run(() => {
                using (TestHost host = new TestHost()) {
                    host.Open();
                    string shown = host.C32.msgIdUniquePart;
                    host.Patient.Commit();
                    // Committing the unchanged patient leaves ptId at "-1" and starts no load.
                    Assert.Equal("-1", host.Viewer.ptId);
                    host.NewPatient();
                    // A patient without an HRN counts as incomplete, and its commit must not
                    // replace the shown document either.
                    host.Patient.HRN = null;
                    host.Patient.Commit();
                    Assert.Equal("-1", host.Viewer.ptId);
                    Assert.Equal(shown, host.C32.msgIdUniquePart);
                    Assert.Equal("Complete", host.Status);
                }
            });
        }

        [Fact]
        public void UserCommittedStopsTheBrowser()
        {
            Ui.Run(() => {
                using (TestHost host = new TestHost()) {
                    host.Open();
                    host.User.Commit();
                    // A user change drops the browser and clears the status.
                    Assert.Null(host.C32.C32Browser);
                    Assert.Equal("", host.Status);
                }
            });
        }

        [Fact]
        public void SessionEventsReachTheirHandlersWhateverTheCaseSuffixOrThread()
        {
            Ui.Run(() => {
                using (TestHost host = new TestHost()) {
                    host.Open();
                    string shown = host.C32.msgIdUniquePart;
                    // The name is lower case, yet it reaches the viewer's REFRESH subscription,
                    // because FireEvent matches names without regard to case.
                    host.Session.FireEvent("refresh", "");
                    Assert.Equal(host.Viewer.MinimumSize, host.Viewer.Size);
                    Exception thrown = null;
                    Thread failing = new Thread(() => {
                        try {
                            // FireEvent calls each sink on the calling thread and catches nothing,
                            // so an exception raised by the viewer's handler surfaces on this
                            // background thread.
                            host.Session.FireEvent("C32Data", "");
                        } catch (Exception e) {
                            thrown = e;
                        }
                    }) { IsBackground = true };
                    failing.Start();
                    Ui.WaitFor(() => !failing.IsAlive, "the failed event from another thread");
                    Assert.NotNull(thrown);
                    // FireEvent matches only the part before the first '.', so this reaches the
                    // C32ERROR subscription. The caret-separated stub carries the code 500 and the
                    // text shown in the status.
                    new Thread(() => host.Session.FireEvent("C32ERROR.Viewer", "1^500^Service down")) { IsBackground = true }.Start();
                    Ui.WaitFor(() => host.Status == "Error: 500 - Service down", "the error from another thread");
                    Assert.Equal("", host.C32.msgIdUniquePart);
                    // A lower-case name with a suffix still reaches C32DATA. The stub's message id
                    // brings back the document that was shown before the error.
                    host.Session.FireEvent("c32data.Viewer", "1^" + shown + "^" + host.PatientId);
                    Assert.Equal(shown, host.C32.msgIdUniquePart);
                    // None of these events may have shown a message box.
                    Assert.Empty(Ui.Messages);
                }
            });
        }

        [Fact]
        public void FurtherEventsAreSubscribedOnceAndUnsubscribed()
        {
            Ui.Run(() => {
                using (TestHost host = new TestHost()) {
                    host.Viewer.SubscribeToEHREvent("Custom");
                    host.Viewer.SubscribeToEHREvent("CUSTOM");
                    // EventSubscribe compares names without case, so "CUSTOM" is a duplicate of
                    // "Custom" and is not added a second time.
                    Assert.Equal(new[] { "REFRESH", "C32DATA", "C32ERROR", "CUSTOM" }, Subscribed(host));
                    host.Viewer.UnsubscribeToEHREvents();
                    // Unsubscribing removes only the further events; the three the viewer
                    // subscribes itself remain.
                    Assert.Equal(new[] { "REFRESH", "C32DATA", "C32ERROR" }, Subscribed(host));
                }
            });
        }

        [Fact]
        public void DisposeUnsubscribesReleasesTheServicesAndLeavesNoTempFile()
        {
            Ui.Run(() => {
                using (TestHost host = new TestHost()) {
                    host.Open();
                    host.Viewer.SubscribeToEHREvent("Custom");
                    // The temp files are gathered before Dispose, while the message id that names
                    // them is still known.
                    string[] files = ViewerTests.TempFiles("C:\\c32\\", host.C32.msgIdUniquePart);
                    host.Viewer.Dispose();
                    Assert.Empty(Subscribed(host));
                    Assert.True(host.Viewer.gPatient == null && host.Viewer.gUser == null && host.Viewer.gEncounter == null && host.Viewer.gSite == null);
                    Assert.All(files, f => Assert.False(File.Exists(f), f));
                }
            });
        }

        /// <summary>
        /// Records the answer of an asynchronous RPC. Both callbacks set Done, so a failed call
        /// ends the wait at once rather than at the timeout.
        /// </summary>
        private sealed class RpcAnswers : ICSS_SessionEvents
        {
            public string Answer;
            public readonly ManualResetEventSlim Done = new ManualResetEventSlim();
            public void EventCallback(string eventType, string eventStub) { }
            public void RPCCallback(int handle, string answer) { Answer = answer; Done.Set(); }
            public void RPCCallbackError(int handle, int code, string text) { Answer = "error: " + text; Done.Set(); }
        }

        [Fact]
        public void RpcsReachTheBrokerInEachForm()
        {
            List<object[]> calls = new List<object[]>();
            // The handler receives the RPC's parameters and returns its result lines: the first
            // parameter, then "second". The lock is there because the asynchronous call can run
            // the handler on another thread.
            VCInit.Rpcs["TEST ECHO"] = p => {
                lock (calls)
                    calls.Add(p);
                return new[] { p[0].ToString(), "second" };
            };
            ArrayList list;
            RPCs.CallRPCList("TEST ECHO", out list, "first");
            Assert.Equal(new object[] { "first", "second" }, list.ToArray());
            // The first line, "42", comes back converted to an int; likewise "1" below becomes
            // true.
            Assert.Equal(42, RPCs.CallRPCInt("TEST ECHO", 42));
            Assert.Equal("text", RPCs.CallRPCStr("TEST ECHO", "text"));
            Assert.True(RPCs.CallRPCBool("TEST ECHO", "1"));
            RPCs.CallRPC("TEST ECHO", "plain");
            RpcAnswers answers = new RpcAnswers();
            RPCs.CallRPCAsync("TEST ECHO", answers, "async");
            Assert.True(answers.Done.Wait(5000));
            // The asynchronous form joins the result lines with CRLF.
            Assert.Equal("async\r\nsecond", answers.Answer);
            // Index 4 is the fifth call, the plain CallRPC. The synchronous calls are recorded in
            // order before the asynchronous one.
            Assert.Equal("plain", calls[4][0]);
            // A name with no registered handler fails with an ApplicationException.
            Assert.Throws<ApplicationException>(() => RPCs.CallRPCStr("TEST UNKNOWN"));
        }
    }
}
