/*
 * Checks the viewer on the host's fixture: opening a document, key-controlled buttons, refusals
 * when the key or the patient is missing, a failed construction, the CV1 selection dialog,
 * switching between XML and HTML views, closing, and the C32Error event. Most tests call
 * TestHost.Open and then inspect the viewer's controls, its XML and its temp files. Tests that
 * expect no document call Begin directly. PickRow and TempFiles are shared with SelectionTests.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using BEHC32Client.BEHCVC32Client;
using BEHCCDC32;
using Xunit;

namespace Tests
{
    public class ViewerTests
    {
        /// <summary>
        /// Sets the current cell, then calls the private click handler through Ui.Call, just as a
        /// mouse click would. The default column 0 picks the row, while a button column presses
        /// that row's button.
        /// </summary>
        internal static void PickRow(C32Selection selection, int row, int column = 0)
        {
            DataGridView grid = Ui.Field<DataGridView>(selection, "dgvDocSelection");
            grid.CurrentCell = grid.Rows[row].Cells[column];
            Ui.Call(selection, "dgvDocSelection_CellClick", grid, new DataGridViewCellEventArgs(column, row));
        }

        internal static string[] TempFiles(string prefix, string messageId)
        {
            // Each message id leaves three files: the HTML view, the page for the XML view, and
            // the raw XML.
            return new[] { prefix + messageId + ".html", prefix + "xml-" + messageId + ".html", prefix + messageId + ".xml" };
        }

        [Fact]
        public void RpcSiteShowsThePatientsFirstDocumentWithSavePrintByKeys()
        {
            Ui.Run(() => {
                // CCDPRINT is left out, so Save is enabled and Print is not.
                using (TestHost host = new TestHost(keys: "CCDVIEWER,CCDSAVE")) {
                    host.Open();
                    Assert.True(host.Viewer.Visible);
                    Assert.True(host.Viewer.btnSave.Enabled);
                    Assert.False(host.Viewer.btnPrint.Enabled);
                    Assert.True(host.C32.rdbShowHtml.Enabled && host.C32.rdbShowXml.Enabled);
                    Assert.Contains("<id extension=\"" + host.PatientId + "\"/>", host.C32.GetXmlFile());
                    Assert.All(TempFiles("C:\\c32\\", host.C32.msgIdUniquePart), f => Assert.True(File.Exists(f), f));
                    // An open with no error shows no message box at all.
                    Assert.Empty(Ui.Messages);
                }
            });
        }

        [Fact]
        public void BeginWithoutTheViewerKeySaysSoAndCloses()
        {
            Ui.Run(() => {
                using (TestHost host = new TestHost(keys: "CCDSAVE")) {
                    // Without CCDVIEWER, Begin shows a message, keeps the viewer hidden and calls
                    // done once; no document is requested.
                    host.Viewer.BEHCCDC32Comp_Begin();
                    Assert.False(host.Viewer.Visible);
                    Assert.Equal(1, host.DoneCalls);
                    Assert.Contains("BEHCCDC32Comp: You must be authorized to use the C32 Viewer", Ui.Messages);
                }
            });
        }

        [Fact]
        public void AFailedConstructionIsShownAndThrownToTheHost()
        {
            Ui.Run(() => {
                // With an empty agency code, construction throws IndexOutOfRangeException after
                // exactly one message box. No host exists to dispose.
                Assert.Throws<IndexOutOfRangeException>(() => new TestHost(""));
                Assert.Single(Ui.Messages);
            });
        }

        [Fact]
        public void BeginWithNoPatientSelectedSaysSoAndCloses()
        {
            Ui.Run(() => {
                using (TestHost host = new TestHost()) {
                    // Setting the handle to 0 after construction counts as having no patient
                    // selected.
                    host.Patient.Handle = 0;
                    host.Viewer.BEHCCDC32Comp_Begin();
                    Assert.False(host.Viewer.Visible);
                    Assert.Equal(1, host.DoneCalls);
                    Assert.Contains("BEHCCDC32Comp: You must select a patient first.", Ui.Messages);
                }
            });
        }

        [Fact]
        public void CareViewSiteListsTheDocumentsAndOpensTheRowClicked()
        {
            Ui.Run(() => {
                using (TestHost host = new TestHost("CV1")) {
                    host.Service.SaveExternalDocument(host.PatientId, DocumentType.CCR, DateTime.Today, DateTime.Today,
                        Encoding.UTF8.GetBytes("<ContinuityOfCareRecord><Body>Uploaded</Body></ContinuityOfCareRecord>"));
                    int rows = 0;
                    Ui.Next(form => {
                        DataGridView grid = Ui.Field<DataGridView>(form, "dgvDocSelection");
                        rows = grid.Rows.Count;
                        grid.Sort(grid.Columns["colDescription"], ListSortDirection.Descending);
                        // A click on the header row (index -1) must not pick anything, so
                        // DialogResult stays None.
                        Ui.Call(form, "dgvDocSelection_CellClick", grid, new DataGridViewCellEventArgs(0, -1));
                        Assert.Equal(DialogResult.None, form.DialogResult);
                        // After the descending sort, row 0 is the uploaded CCR, as the body check
                        // below confirms.
                        PickRow((C32Selection)form, 0);
                    });
                    host.Open();
                    Assert.Equal(2, rows);
                    Assert.Contains("<Body>Uploaded</Body>", host.C32.GetXmlFile());
                    // At a CV1 site the temp file names carry the session prefix S77_.
                    Assert.All(TempFiles("C:\\c32\\S77_", host.C32.msgIdUniquePart), f => Assert.True(File.Exists(f), f));
                }
            });
        }

        [Fact]
        public void ExitInTheSelectionDialogClosesTheViewer()
        {
            Ui.Run(() => {
                using (TestHost host = new TestHost("CV1")) {
                    Ui.Next(form => Ui.Field<Button>(form, "btnSelectExit").PerformClick());
                    host.Viewer.BEHCCDC32Comp_Begin();
                    Assert.False(host.Viewer.Visible);
                    Assert.Equal(1, host.DoneCalls);
                }
            });
        }

        [Fact]
        public void ShowXmlAndShowHtmlRepostTheBrowserFromTheirOwnFiles()
        {
            Ui.Run(() => {
                using (TestHost host = new TestHost()) {
                    host.Open();
                    // The browser control is captured so the test can show that switching views
                    // replaces it with a new instance.
                    WebBrowser shown = host.C32.C32Browser;
                    host.C32.rdbShowXml.PerformClick();
                    Assert.NotSame(shown, host.C32.C32Browser);
                    string xmlPage = host.C32.C32Browser.DocumentText;
                    // The XML view is the document's XML, HTML-encoded inside a pre element.
                    Assert.Equal("<html><body><pre>" + WebUtility.HtmlEncode(host.C32.GetXmlFile()) + "</pre></body></html>", xmlPage);
                    host.C32.rdbShowHtml.PerformClick();
                    Assert.StartsWith("<html><body><h1>ClinicalDocument</h1>", host.C32.C32Browser.DocumentText);
                    Assert.Empty(Ui.Messages);
                }
            });
        }

        [Fact]
        public void CloseDeletesTheTempFilesCallsDoneAndBeginOpensAgain()
        {
            Ui.Run(() => {
                using (TestHost host = new TestHost()) {
                    host.Open();
                    string[] files = TempFiles("C:\\c32\\", host.C32.msgIdUniquePart);
                    // Close hides the viewer, calls done once and deletes that message's three
                    // temp files. A second Open must still work afterwards.
                    host.Viewer.Close();
                    Assert.False(host.Viewer.Visible);
                    Assert.Equal(1, host.DoneCalls);
                    Assert.All(files, f => Assert.False(File.Exists(f), f));
                    host.Open();
                    Assert.True(host.Viewer.Visible);
                }
            });
        }

        [Fact]
        public void C32ErrorShowsCodeAndText()
        {
            Ui.Run(() => {
                using (TestHost host = new TestHost()) {
                    host.Open();
                    // In the caret-separated event data, the second and third fields become the
                    // status text, and the current message id is cleared.
                    host.Session.FireEvent("C32Error", "1^404^Document not found");
                    Assert.Equal("Error: 404 - Document not found", host.Status);
                    Assert.Equal("", host.C32.msgIdUniquePart);
                }
            });
        }
    }
}
