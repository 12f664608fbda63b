/*
 * Drives the document selection dialog that the viewer shows when the site's agency code is CV1.
 * Each test queues Ui.Next steps before calling Begin, and the UI thread's timer hands each new
 * modal dialog to the next step in turn. A step reaches the dialog's private grids and buttons by
 * reflection, clicks them, and checks the grid rows against the UpdatedInfo array the dialog
 * holds. It then either picks a row, so that TestHost.Open can wait for the shown document, or
 * cancels, and the test calls Begin directly. The tests cover rebuilding, generating from chosen
 * visits, uploading a file and hiding upload without a key.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BEHC32Client.BEHCVC32Client;
using BEHCCDC32;
using FENLEVEL.VC.Common;
using Xunit;

namespace Tests
{
    /// <summary>The Select Document dialog at a CareView site, as C32_RetrieveDoc opens it.</summary>
    public class SelectionTests
    {
        /// <summary>
        /// Ui.Field reads the private grid by reflection, walking up base types until it finds the
        /// field.
        /// </summary>
        private static DataGridView Documents(Form selection)
        {
            return Ui.Field<DataGridView>(selection, "dgvDocSelection");
        }

        /// <summary>
        /// UpdatedInfo keeps its own order, so re-sorting the grid does not reorder it; the rebuild
        /// test relies on this difference.
        /// </summary>
        private static DocumentInformation[] Held(Form selection)
        {
            return ((C32Selection)selection).UpdatedInfo;
        }

        [Fact]
        public void RebuildRefreshesTheRowAndPickingItOpensTheRebuiltDocument()
        {
            Ui.Run(() => {
                using (TestHost host = new TestHost("CV1")) {
                    // The file lands in the per-process temp folder that Ui makes the current
                    // directory.
                    File.WriteAllText("ccr.xml", "<ContinuityOfCareRecord/>");
                    // With this external CCR saved, the patient has two documents: the full one
                    // the host generated, and this one.
                    host.Service.SaveExternalDocument(host.PatientId, DocumentType.CCR, DateTime.Today, DateTime.Today, File.ReadAllBytes("ccr.xml"));
                    string rebuilt = null;
                    Ui.Next(form => {
                        DataGridView grid = Documents(form);
                        int buttons = grid.Columns["colButtons"].Index;
                        // Only the first, generated document offers Rebuild; the external row's
                        // button cell is empty.
                        Assert.Equal(new object[] { "Rebuild", "" }, grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[buttons].Value));
                        Assert.Equal("Yes", grid.Rows[0].Cells["colDocumentTypeSpecified"].Value);
                        // Held index 1 is the external document both before and after the sort.
                        string external = Held(form)[1].DocumentId;
                        // After this descending sort, grid row 0 shows the external document and
                        // row 1 the generated one, while Held keeps its original order.
                        grid.Sort(grid.Columns["colDescription"], ListSortDirection.Descending);
                        // Clicking the empty button cell of the external row must neither change
                        // the list nor close the dialog.
                        ViewerTests.PickRow((C32Selection)form, 0, buttons);
                        Assert.Equal(external, Held(form)[1].DocumentId);
                        Assert.True(form.Visible);
                        string earlier = Held(form)[0].DocumentId;
                        // Row 1 now holds the generated document, so this click presses its
                        // Rebuild button, which replaces the entry at Held index 0.
                        ViewerTests.PickRow((C32Selection)form, 1, buttons);
                        rebuilt = Held(form)[0].DocumentId;
                        Assert.NotEqual(earlier, rebuilt);
                        // The rebuilt id is written back into the same grid row, so the grid and
                        // Held stay in step.
                        Assert.Equal(rebuilt, grid.Rows[1].Cells["colId"].Value);
                        // Column 0 rather than the button column picks the row, which closes the
                        // dialog with that document.
                        ViewerTests.PickRow((C32Selection)form, 1);
                    });
                    // The step above is already queued, so it answers the dialog that Begin opens
                    // inside Open.
                    host.Open();
                    Assert.Contains("<id extension=\"" + rebuilt + "\"/>", host.C32.GetXmlFile());
                }
            });
        }

        [Fact]
        public void GenerateBuildsADocumentForTheSelectedVisitsDateRangeAndOpensIt()
        {
            Ui.Run(() => {
                using (TestHost host = new TestHost("CV1")) {
                    object[] asked = null;
                    // Replaces the visit-list RPC. It records the parameters it gets and returns
                    // five caret-separated visit records; V2's date field is empty.
                    VCInit.Rpcs["BEHOENCX VISITLST"] = p => {
                        asked = p;
                        return new[] { "V1^CLINIC^3240610.1430^DONE", "V2^LAB^^DONE", "V3^ER^3240115^DONE", "V4^X^3241399^DONE", "V5^DENTAL^3240301.09^DONE" };
                    };
                    DocumentInformation generated = null;
                    Ui.Next(form => {
                        // The visit list is only fetched, through the RPC above, when this button
                        // is pressed.
                        Ui.Field<Button>(form, "btnShowVisitList").PerformClick();
                        DataGridView visits = Ui.Field<DataGridView>(form, "dgvVisits");
                        // Only V1, V3 and V5 are expected to be listed. IsNewRow skips the grid's
                        // blank entry row.
                        Assert.Equal(new[] { "V1", "V3", "V5" }, visits.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).Select(r => (string)r.Cells["colVisitString"].Value));
                        visits.ClearSelection();
                        // Rows 0 and 2 are V1 and V5, so V3 stays unselected.
                        visits.Rows[0].Selected = true;
                        visits.Rows[2].Selected = true;
                        Ui.Field<Button>(form, "btnGenInternal").PerformClick();
                        // Generating appends a row, so the list grows from the one host document
                        // to two.
                        Assert.Equal(2, Documents(form).Rows.Count);
                        generated = Held(form)[1];
                        Assert.Equal(generated.DocumentId, Documents(form).Rows[1].Cells["colId"].Value);
                        ViewerTests.PickRow((C32Selection)form, 1);
                    });
                    host.Open();
                    // The RPC gets the patient id followed by two empty strings.
                    Assert.Equal(new object[] { host.PatientId, "", "" }, asked);
                    // The range runs from the earlier selected visit (V5, giving 1 March 2024
                    // 09:00) to the later one (V1, giving 10 June 2024 14:30).
                    Assert.Equal(new DateTime(2024, 3, 1, 9, 0, 0), generated.FromDate);
                    Assert.Equal(new DateTime(2024, 6, 10, 14, 30, 0), generated.ToDate);
                    Assert.Contains("<id extension=\"" + generated.DocumentId + "\"/>", host.C32.GetXmlFile());
                }
            });
        }

        [Fact]
        public void GenerateWithNoVisitSelectedSaysSo()
        {
            Ui.Run(() => {
                using (TestHost host = new TestHost("CV1")) {
                    VCInit.Rpcs["BEHOENCX VISITLST"] = p => new[] { "V1^CLINIC^3240610.1430^DONE" };
                    int rows = 0;
                    Ui.Next(form => {
                        Ui.Field<Button>(form, "btnShowVisitList").PerformClick();
                        // With no visit selected, Generate only shows a message box. No step is
                        // queued for it, so Ui closes it with OK and records its text.
                        Ui.Field<DataGridView>(form, "dgvVisits").ClearSelection();
                        Ui.Field<Button>(form, "btnGenInternal").PerformClick();
                        rows = Documents(form).Rows.Count;
                        // Cancelling closes the dialog without a document, so the test calls Begin
                        // directly instead of Open, whose wait for Complete would time out.
                        form.DialogResult = DialogResult.Cancel;
                    });
                    host.Viewer.BEHCCDC32Comp_Begin();
                    Assert.Equal(1, rows);
                    Assert.Contains("CCD/CCR Visit Selection: You must select one or more rows to generate an internal document.", Ui.Messages);
                }
            });
        }

        [Fact]
        public void UploadedCcrAppearsAsARowThatOpens()
        {
            Ui.Run(() => {
                // The key list holds C32UPLOAD instead of CCDUPLOAD, and the upload button still
                // works.
                using (TestHost host = new TestHost("CV1", "CCDVIEWER,C32UPLOAD")) {
                    File.WriteAllText("upload.xml", "<ContinuityOfCareRecord><Body>From a file</Body></ContinuityOfCareRecord>");
                    Ui.Next(form => {
                        // The click opens the file dialog modally. The step is posted, so the
                        // timer still answers that dialog and the one after it before this step
                        // carries on.
                        Ui.Field<Button>(form, "btnUpload").PerformClick();
                        Assert.Equal("External", Documents(form).Rows[1].Cells["colInternal"].Value);
                        // Row 1 is the uploaded file, marked External.
                        ViewerTests.PickRow((C32Selection)form, 1);
                    });
                    // This step receives the file dialog, so it finds the selection form through
                    // Application.OpenForms. It types the path and keeps filter 1.
                    Ui.Next(dialog => Ui.ChooseFile(Ui.Field<OpenFileDialog>(Application.OpenForms.OfType<C32Selection>().First(), "openFileDialog1"), Path.GetFullPath("upload.xml"), 1));
                    // The dialog that follows the file choice is answered Yes, and the upload goes
                    // ahead.
                    Ui.Next(question => question.DialogResult = DialogResult.Yes);
                    host.Open();
                    Assert.Contains("<Body>From a file</Body>", host.C32.GetXmlFile());
                }
            });
        }

        [Fact]
        public void UploadRejectedShowsTheReasonAndCancelUploadsNothing()
        {
            Ui.Run(() => {
                using (TestHost host = new TestHost("CV1", "CCDVIEWER,CCDUPLOAD")) {
                    File.WriteAllText("notes.txt", "not a clinical document");
                    OpenFileDialog files = null;
                    int rows = 0;
                    Ui.Next(form => {
                        // The file dialog is captured here so that the later steps, which receive
                        // it as their argument, can fill it in.
                        files = Ui.Field<OpenFileDialog>(form, "openFileDialog1");
                        // First upload: file, then No, then the rejection message.
                        Ui.Field<Button>(form, "btnUpload").PerformClick();
                        // Second upload: file, then Cancel, with no message.
                        Ui.Field<Button>(form, "btnUpload").PerformClick();
                        rows = Documents(form).Rows.Count;
                        form.DialogResult = DialogResult.Cancel;
                    });
                    // The steps run in the order the dialogs appear, covering both upload clicks.
                    Ui.Next(dialog => Ui.ChooseFile(files, Path.GetFullPath("notes.txt"), 2));
                    Ui.Next(question => question.DialogResult = DialogResult.No);
                    // This is the only message box across both uploads, as Assert.Single checks.
                    Ui.Next(rejected => rejected.DialogResult = DialogResult.OK);
                    Ui.Next(dialog => Ui.ChooseFile(files, Path.GetFullPath("notes.txt"), 2));
                    Ui.Next(question => question.DialogResult = DialogResult.Cancel);
                    host.Viewer.BEHCCDC32Comp_Begin();
                    Assert.Equal(1, rows);
                    Assert.Single(Ui.Messages, m => m.StartsWith("C32Selection: Upload error: the document is not XML"));
                    // Only the document the host generated is stored; neither upload added one.
                    Assert.Equal(1, host.Service.RetrieveDocuments(host.PatientId).Length);
                }
            });
        }

        [Fact]
        public void UploadIsHiddenWithoutAnUploadKey()
        {
            Ui.Run(() => {
                using (TestHost host = new TestHost("CV1", "CCDVIEWER")) {
                    // Starts as true, so the assertion also fails if the step never runs.
                    bool shown = true;
                    Ui.Next(form => {
                        shown = Ui.Field<Button>(form, "btnUpload").Visible;
                        form.DialogResult = DialogResult.Cancel;
                    });
                    host.Viewer.BEHCCDC32Comp_Begin();
                    Assert.False(shown);
                }
            });
        }
    }
}
