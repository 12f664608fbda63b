/*
 * Shows a document through a TestHost, then drives Save and Print in the viewer. Each modal step
 * is answered ahead of time with Ui.Next: first the save dialog and its filter index (1 PDF, 2
 * HTML, 3 XML), then, for PDF, the options form. Each test checks the written file and the newest
 * entry of BEHC32Traffic.AccessLog, whose entries read message id ^ patient id ^ target ^ format.
 * The PDF checks look into the raw file text for the encryption dictionary, and into the page
 * content for the drawn text.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using BEHC32Client;
using BEHC32Viewer;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using Xunit;

namespace Tests
{
    /// <summary>Save and Print in BEHCCDC32Comp, after a document is shown.</summary>
    public class SaveTests
    {
        /// <summary>
        /// Queues the answers for the dialogs that Save will open, clicks Save, and returns the
        /// name the dialog ended with. That name can differ from the one typed, as "record" does in
        /// the XML test.
        /// </summary>
        private static string Save(TestHost host, string fileName, int filterIndex, Action<BEHCCDPdf> pdfOptions = null)
        {
            // The full path keeps a relative name inside the test's working directory.
            Ui.Next(dialog => Ui.ChooseFile(Ui.Field<SaveFileDialog>(host.Viewer, "saveFileDialog1"), Path.GetFullPath(fileName), filterIndex));
            // Without options, no answer is queued for the PDF options form.
            if (pdfOptions != null)
                Ui.Next(form => {
                    pdfOptions((BEHCCDPdf)form);
                    form.DialogResult = DialogResult.OK;
                });
            host.Viewer.btnSave_Click(null, EventArgs.Empty);
            return Ui.Field<SaveFileDialog>(host.Viewer, "saveFileDialog1").FileName;
        }

        /// <summary>
        /// Reads the newest entry while holding a lock on the log itself; null when the log is
        /// empty.
        /// </summary>
        private static string LastAccess()
        {
            lock (BEHC32Traffic.AccessLog)
                return BEHC32Traffic.AccessLog.LastOrDefault();
        }

        [Fact]
        public void SaveAsXmlWritesTheDocumentsXmlAndRecordsAnXmlFileAccess()
        {
            Ui.Run(() => {
                using (TestHost host = new TestHost()) {
                    host.Open();
                    string saved = Save(host, "record", 3);
                    Assert.Equal(host.C32.GetXmlFile(), File.ReadAllText(saved));
                    Assert.Equal(host.C32.msgIdUniquePart + "^" + host.PatientId + "^File^Xml", LastAccess());
                }
            });
        }

        [Fact]
        public void SaveAsPdfTypedWithItsExtensionEncryptsWith256BitsAndRecordsAPdfAccess()
        {
            Ui.Run(() => {
                using (TestHost host = new TestHost()) {
                    host.Open();
                    string saved = Save(host, "summary.pdf", 1, pdf => {
                        pdf.txtPassword.Text = "secret";
                        // Index 2 selects 256-bit keys, which the converter writes as encryption
                        // version 5.
                        pdf.cmbEncryption.SelectedIndex = 2;
                        pdf.chkCanPrint.Checked = false;
                    });
                    string pdfText = Encoding.ASCII.GetString(File.ReadAllBytes(saved));
                    Assert.EndsWith("summary.pdf", saved);
                    Assert.Matches(@"/V 5\b", pdfText);
                    // Bit value 4 of /P is the print permission in the PDF standard; clearing
                    // CanPrint clears it.
                    Assert.Equal(0, int.Parse(Regex.Match(pdfText, @"/P (-?\d+)").Groups[1].Value) & 4);
                    // The file opens only with the user password. The HTML paragraph "<b>id:</b>
                    // extension=…" becomes the plain text line "id: extension=…", drawn with a Tj
                    // operator.
                    using (PdfDocument pdf = PdfReader.Open(saved, "secret", PdfDocumentOpenMode.Import))
                        Assert.Contains(ContentReader.ReadContent(pdf.Pages[0]).OfType<COperator>(), o => o.OpCode.Name == "Tj" && ((CString)o.Operands[0]).Value == "id: extension=" + host.PatientId);
                    Assert.Equal(host.C32.msgIdUniquePart + "^" + host.PatientId + "^File^Pdf", LastAccess());
                }
            });
        }

        [Fact]
        public void PdfEncryptionIsTheDefault128BitsAtIndexZeroAndNoneWithoutPassword()
        {
            Ui.Run(() => {
                using (TestHost host = new TestHost()) {
                    host.Open();
                    // Giving only a password leaves the encryption at index 0, which means 128-bit
                    // keys and version 2.
                    string text = Encoding.ASCII.GetString(File.ReadAllBytes(Save(host, "default.pdf", 1, pdf => pdf.txtPassword.Text = "secret")));
                    Assert.Matches(@"/V 2\b", text);
                    Assert.Matches(@"/Length 128\b", text);
                    // With an empty user password, the converter writes no encryption at all.
                    Assert.DoesNotContain("/Encrypt", Encoding.ASCII.GetString(File.ReadAllBytes(Save(host, "open.pdf", 1, pdf => { }))));
                }
            });
        }

        [Fact]
        public void CancelledPdfOptionsLeaveAnExistingFileAsItWas()
        {
            Ui.Run(() => {
                using (TestHost host = new TestHost()) {
                    host.Open();
                    File.WriteAllText("kept.pdf", "earlier contents");
                    // The test expects the existing file untouched when the options form is not
                    // confirmed.
                    Assert.Equal("earlier contents", File.ReadAllText(Save(host, "kept.pdf", 1)));
                }
            });
        }

        [Fact]
        public void SaveAsHtmlWritesTheShownDocumentAndRecordsAnHtmlAccess()
        {
            Ui.Run(() => {
                using (TestHost host = new TestHost()) {
                    host.Open();
                    string page = File.ReadAllText(Save(host, "page.html", 2));
                    Assert.StartsWith("<html><body><h1>ClinicalDocument</h1>", page);
                    Assert.Contains("<p><b>id:</b> extension=" + host.PatientId + "</p>", page);
                    Assert.Equal(host.C32.msgIdUniquePart + "^" + host.PatientId + "^File^Html", LastAccess());
                }
            });
        }

        [Fact]
        public void SavedXmlLosesTrailingNulBytes()
        {
            Ui.Run(() => {
                using (TestHost host = new TestHost()) {
                    host.Open();
                    string id = host.C32.msgIdUniquePart;
                    // Calls the private WriteEncrypted to replace the stored document for this id
                    // with XML that ends in two NUL characters.
                    typeof(BEHC32Traffic).GetMethod("WriteEncrypted", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                        .Invoke(null, new object[] { "C:\\c32\\" + id + ".xml", "<a/>\0\0", id });
                    Assert.Equal("<a/>", File.ReadAllText(Save(host, "trimmed.xml", 3)));
                }
            });
        }

        [Fact]
        public void PrintRecordsAPrinterAccessBeforeItsDialog()
        {
            Ui.Run(() => {
                using (TestHost host = new TestHost()) {
                    host.Open();
                    Assert.Throws<NotImplementedException>(() => host.Viewer.btnPrint_Click(null, EventArgs.Empty));  // Mono has no print dialog
                    // The access entry exists although the dialog threw, so it is written before
                    // the dialog opens.
                    Assert.Equal(host.C32.msgIdUniquePart + "^" + host.PatientId + "^Printer^Text", LastAccess());
                }
            });
        }

        [Fact]
        public void SaveAndPrintWithoutTheirKeysSayAndRecordNothing()
        {
            Ui.Run(() => {
                // With only the CCDVIEWER key, the user lacks the keys for Save and Print; each
                // click must show the message once and log nothing.
                using (TestHost host = new TestHost(keys: "CCDVIEWER")) {
                    host.Open();
                    string before = LastAccess();
                    host.Viewer.btnSave_Click(null, EventArgs.Empty);
                    host.Viewer.btnPrint_Click(null, EventArgs.Empty);
                    Assert.Equal(2, Ui.Messages.Count(m => m == "BEHCCDC32Comp: You do not have the required security key for this operation."));
                    Assert.Equal(before, LastAccess());
                }
            });
        }
    }
}
