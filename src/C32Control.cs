/*
 * Shows a C32 document for the current patient in an embedded WebBrowser, and returns its
 * decrypted XML on request. C32_RetrieveDoc asks BEHC32Traffic for the patient's document list,
 * lets a CareView user pick one, and requests that document. HandleResponse takes a '^'-separated
 * reply, stores its message id in msgIdUniquePart and calls C32_PostBrowser. That id names the
 * encrypted files in the c32 folder and supplies the DES key and IV, and C32_PostBrowser streams
 * the decrypted HTML or XML view into a freshly built browser. The open file and decrypting stream
 * stay in fields while the browser uses them; C32_StopBrowser, the next post or Dispose closes
 * them, and Dispose also deletes the files.
 */
using System;
using System.Security.Cryptography;
using System.ComponentModel;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml.Xsl;
using System.Drawing;
using System.Xml.XPath;
using FENLEVEL.VC.Common;
using BEHC32Client;


namespace BEHCCDC32
{
	/// <summary>
    /// UserControl defined for BEHCCDC32Comp project implementing both BEHC32 web service and C32 application display.
    /// Consumer of XML returned by BEHC32 Document Retrieve web service.
	/// </summary>
    public class C32Control : UserControl
	{
        // Member Variables
        public BEHC32Traffic traffic = null;
        /// <summary>
        /// Set in Dispose's finally block, so a second Dispose call does nothing.
        /// </summary>
        private bool disposed = false;

        /// <summary>
        /// Delegate types used to re-run C32_StopBrowser, C32_PostBrowser and HandleResponse on the
        /// UI thread through Control.Invoke.
        /// </summary>
        private delegate void C32StopDelegate();
        private delegate void C32_PostBrowserDelegate();
        private delegate void ResponseHandler(bool Error, string responseData);

        private System.ComponentModel.IContainer components=null;
        /// <summary>
        /// Hosting component. It supplies the session, patient, user, configuration, security-key
        /// checks and the Save and Print buttons, and Dispose sets it to null.
        /// </summary>
        private BEHCCDC32Comp top;
        internal System.Windows.Forms.WebBrowser C32Browser;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label lblReqStatus;
        public System.Windows.Forms.RadioButton rdbShowXml;
        public System.Windows.Forms.RadioButton rdbShowHtml;

        /// <summary>
        /// browserPostSent records that a document has been posted, and browserForceRepost requests
        /// a rebuild. Either flag makes C32_PostBrowser replace the browser instance before
        /// loading.
        /// </summary>
        private bool browserPostSent=false,
                     browserForceRepost=false;
        /// <summary>
        /// Message id from the last successful response, and empty when there is no document. It
        /// forms the file names and, split in two, the DES key and IV.
        /// </summary>
        public string msgIdUniquePart="";
        /// <summary>
        /// The stream handed to C32Browser.DocumentStream and the file beneath it. They are kept as
        /// fields, not locals, so that C32_StopBrowser, the next post or Dispose can close them
        /// later.
        /// </summary>
        private CryptoStream decryptStream=null;
        private FileStream encryptedFile=null;


        protected override void Dispose( bool disposing )
		{
            // Runs once. The finally block sets disposed even when cleanup throws, and it nulls
            // every field so a half-finished cleanup is not retried.
            if (!disposed) {
                try {
                    if (traffic != null) {
                        traffic.Dispose();
                        traffic = null;
                    }
                    // The streams are closed before the files are deleted, because a file opened
                    // for reading with default sharing cannot be deleted while its stream is open.
                    if (decryptStream != null) {
                        decryptStream.Close();
                        decryptStream.Dispose();
                        decryptStream = null;
                    }
                    if (encryptedFile != null) {
                        encryptedFile.Close();
                        encryptedFile.Dispose();
                        encryptedFile = null;
                    }
                    // Uses the same prefix rule as C32_PostBrowser: CareView mode adds 'S', the
                    // session id and '_' to each name. This removes the HTML view and the
                    // encrypted XML file for the current message id.
                    string fileNameToDelete = (top.IsCareView ? "C:\\c32\\S" + top.gSession.SessionID + "_" : "C:\\c32\\") + msgIdUniquePart;
                    if (File.Exists(fileNameToDelete + ".html")) {
                        File.Delete(fileNameToDelete + ".html" );
                    }
                    if (File.Exists(fileNameToDelete + ".xml")) {
                        File.Delete(fileNameToDelete + ".xml");
                    }
                    // The second name family is the 'xml-' HTML view, which is shown when Show XML
                    // is selected.
                    fileNameToDelete = (top.IsCareView ? "C:\\c32\\S" + top.gSession.SessionID + "_xml-" : "C:\\c32\\xml-") + msgIdUniquePart;
                    if (File.Exists(fileNameToDelete + ".html")) {
                        File.Delete(fileNameToDelete + ".html");
                    }
                    if( disposing && components != null ) {
					    components.Dispose();
                        components = null;
                    }
                    base.Dispose(disposing);
                    top = null;
                }
                catch (Exception ex) {
                    // Cleanup errors are shown to the user rather than rethrown.
                    string strMessage = "BEHCCDC32.C32Control.Dispose(): " + ex.Message;
                    System.Windows.Forms.MessageBox.Show(strMessage, "C32Control Dispose Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally {
                    disposed = true;
                    traffic = null;
                    decryptStream = null;
                    encryptedFile = null;
                    top = null;
                    components = null;
                }
            }
		}

        #region WinForm Designer
        /// <summary>
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.C32Browser = new System.Windows.Forms.WebBrowser();
            this.rdbShowHtml = new System.Windows.Forms.RadioButton();
            this.rdbShowXml = new System.Windows.Forms.RadioButton();
            this.label1 = new System.Windows.Forms.Label();
            this.lblReqStatus = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // C32Browser
            // 
            this.C32Browser.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.C32Browser.Location = new System.Drawing.Point(3, 27);
            this.C32Browser.MinimumSize = new System.Drawing.Size(20, 20);
            this.C32Browser.Name = "C32Browser";
            this.C32Browser.ScriptErrorsSuppressed = true;
            this.C32Browser.Size = new System.Drawing.Size(627, 419);
            this.C32Browser.TabIndex = 0;
            // 
            // rdbShowHtml
            // 
            this.rdbShowHtml.AutoSize = true;
            this.rdbShowHtml.Checked = true;
            this.rdbShowHtml.Location = new System.Drawing.Point(13, 4);
            this.rdbShowHtml.Name = "rdbShowHtml";
            this.rdbShowHtml.Size = new System.Drawing.Size(85, 17);
            this.rdbShowHtml.TabIndex = 6;
            this.rdbShowHtml.TabStop = true;
            this.rdbShowHtml.Text = "Show HTML";
            this.rdbShowHtml.UseVisualStyleBackColor = true;
            this.rdbShowHtml.Click += new System.EventHandler(this.rdbShowHtml_Click);
            // 
            // rdbShowXml
            // 
            this.rdbShowXml.AutoSize = true;
            this.rdbShowXml.Location = new System.Drawing.Point(104, 4);
            this.rdbShowXml.Name = "rdbShowXml";
            this.rdbShowXml.Size = new System.Drawing.Size(77, 17);
            this.rdbShowXml.TabIndex = 7;
            this.rdbShowXml.Text = "Show XML";
            this.rdbShowXml.UseVisualStyleBackColor = true;
            this.rdbShowXml.Click += new System.EventHandler(this.rdbShowXml_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(187, 6);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(83, 13);
            this.label1.TabIndex = 8;
            this.label1.Text = "Request Status:";
            // 
            // lblReqStatus
            // 
            this.lblReqStatus.AutoSize = true;
            this.lblReqStatus.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(192)))), ((int)(((byte)(0)))));
            this.lblReqStatus.Location = new System.Drawing.Point(276, 6);
            this.lblReqStatus.Name = "lblReqStatus";
            this.lblReqStatus.Size = new System.Drawing.Size(60, 13);
            this.lblReqStatus.TabIndex = 9;
            this.lblReqStatus.Text = "In Progress";
            // 
            // C32Control
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.lblReqStatus);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.rdbShowXml);
            this.Controls.Add(this.rdbShowHtml);
            this.Controls.Add(this.C32Browser);
            this.Name = "C32Control";
            this.Size = new System.Drawing.Size(630, 449);
            this.Resize += new System.EventHandler(this.C32Control_Resize);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        /// <summary>
        /// Default constructor
        /// </summary>
        /// <param name="parent"></param>
        /// <see cref="T:System.Windows.Forms.UserControl"/>
        public C32Control(BEHCCDC32Comp parent)
		{
			// This call is required by the Windows.Forms Designer.
			top=parent;
            this.Dock = DockStyle.Fill;
			InitializeComponent();
            // Built after top is assigned, because it reads the session, the CareView flag and the
            // local address from it. CareView mode selects the CareVue server type, and any other
            // mode selects the RPC server type.
            traffic = new BEHC32Traffic(top.gSession, top.IsCareView ? serverType.CareVueServer : serverType.RpcServer, top.c32LocalIpPort);
		    traffic.URL = top.configSiteUrl;
        }

		/// <summary>
		/// C32_RetrieveDoc
        /// This method is invoked by the consumer
        /// </summary>
        /// <param name="localPort"></param>
        /// <returns>Boolean</returns>
        public bool C32_RetrieveDoc(string localPort)
        {
            bool blResult=false;
            
            try {
                int nInstance = 0;
                // In CareView mode the selection dialog may return an updated list and a chosen
                // index, and Cancel leaves blResult false so nothing is requested. In other modes
                // the first document, at index 0, is requested.
                BEHC32Client.BEHCVC32Client.DocumentInformation[] documents = traffic.RetrieveDocuments(top.gPatient.Handle.ToString());
                if (top.IsCareView) {
                    using (C32Selection frmDocChoice = new C32Selection(documents, traffic, top.gPatient.Handle.ToString(), top.gUser)) {
                        frmDocChoice.ShowDialog();
                        if (frmDocChoice.DialogResult == DialogResult.OK) {
                            blResult = true;
                            documents = frmDocChoice.UpdatedInfo;
                            nInstance = frmDocChoice.selectedIndex;
                        }
                    }
                }
                else {
                    blResult = true;
                }
                // An empty list makes documents[nInstance] throw. The catch below turns that, like
                // any web service error, into a message box and a false result.
                if (blResult) {
                    lblReqStatus.Text = "In Progress - " + documents[nInstance].DocumentId;
                    traffic.RetrieveDocumentForPatient(documents[nInstance].DocumentId, top.gPatient.Handle.ToString(), documents[nInstance].DocumentType);
                }
            }
		    catch (Exception ex) {
                System.Windows.Forms.MessageBox.Show(ex.Message,
                 "C32Control: C32 Web Service Open failed for " + top.configSiteUrl, MessageBoxButtons.OK,
                 MessageBoxIcon.Hand);
                blResult=false;
            }
            // True only means the request call returned without an exception. It does not mean a
            // document was displayed.
            return blResult;
        }

        /// <summary>
        /// Marshals itself onto the UI thread first when needed. On success the second field
        /// becomes msgIdUniquePart and the document is posted. On error the second and third fields
        /// form the status text, so the reply needs at least two or three fields. The first field
        /// is never read. Example: 'x^abc' on success sets msgIdUniquePart to 'abc'.
        /// </summary>
        public void HandleResponse(bool Error, string responseData)
        {
            if (lblReqStatus.InvokeRequired)
            {
                lock (this)
                {
                    ResponseHandler d = new ResponseHandler(HandleResponse);
                    // Invoke blocks until the UI thread has run the call, so the label and fields
                    // are changed only on that thread.
                    this.Invoke(d, new object[] { Error, responseData });
                }
            }
            else
            {
                // The limit of 3 keeps any further '^' inside the third field; for example,
                // 'E^12^a^b' gives items[2] = 'a^b'.
                string[] items = responseData.Split(new char[] { '^' }, 3);
                if (!Error)
                {
                    msgIdUniquePart = items[1];

                    lblReqStatus.Text = "Complete";
                    // Makes C32_PostBrowser build a new browser even if nothing was posted before.
                    browserForceRepost = true;
                    C32_PostBrowser();                           
                }
                else
                {
                    lblReqStatus.Text = "Error: " + items[1] + " - " + items[2];
                    // Clearing the id makes the radio buttons, GetXmlFile and C32_PostBrowser skip
                    // all file access.
                    msgIdUniquePart = "";
                }
            }
        }

        public void C32_Stop()
        {
            C32_StopBrowser();
        }

        /// <summary>
        /// Decrypts a whole DES-encrypted file and returns it as UTF-8 text. keyPart and ivPart are
        /// padded with '*' to 8 characters, which is the DES key and block size. Exceptions from
        /// opening or decrypting reach the caller after the streams and provider are released.
        /// </summary>
        private string GetDecryptedFile(string keyPart, string ivPart, string fileName)
        {
            DESCryptoServiceProvider des = null;
            FileStream encryptedFile = null;    // its own streams: the fields hold the browser's
            CryptoStream decryptStream = null;
            byte[] buffer = null;
            int bytesRead = 0;
            try {
                des = new DESCryptoServiceProvider();
                try {
                    des.Key = ASCIIEncoding.ASCII.GetBytes(keyPart.PadRight(8, '*'));
                    des.IV = ASCIIEncoding.ASCII.GetBytes(ivPart.PadRight(8, '*'));
                    encryptedFile = new FileStream(fileName, FileMode.Open, FileAccess.Read);
                    ICryptoTransform decrypt = des.CreateDecryptor();
                    decryptStream = new CryptoStream(encryptedFile, decrypt, CryptoStreamMode.Read);
                    // The buffer is sized to the ciphertext length, because padded block-cipher
                    // output is never longer than its input. bytesRead, not the buffer length,
                    // bounds the decoded text.
                    buffer = new byte[encryptedFile.Length];
                    bytesRead = decryptStream.Read(buffer, 0, (int)encryptedFile.Length);
                }
                finally {
                    if (encryptedFile != null) {
                        encryptedFile.Close();
                        encryptedFile.Dispose();
                        encryptedFile = null;
                    }
                    if (decryptStream != null) {
                        decryptStream.Close();
                        decryptStream.Dispose();
                        decryptStream = null;
                    }
                }
            }
            finally {
                if (des != null) {
                    des.Clear();
                    des.Dispose();
                    des = null;
                }
            }
            return Encoding.UTF8.GetString(buffer, 0, bytesRead);
        }
        
        /// <summary>
        /// Returns the decrypted XML for the current message id, or an empty string when there is
        /// none. It reads '&lt;prefix&gt;&lt;id&gt;.xml' with the same key and IV split as
        /// C32_PostBrowser, and the two splits must stay identical or the file will not decrypt.
        /// </summary>
        public string GetXmlFile()
        {
            string results = string.Empty;
            if (msgIdUniquePart != null && msgIdUniquePart.Length > 0)
            {
                string folderName = top.IsCareView ? "C:\\c32\\S" + top.gSession.SessionID + "_" : "C:\\c32\\";
                string sFile = folderName + msgIdUniquePart + ".xml";
                // The key takes the first half of the id, rounded up and capped at 8 characters;
                // the IV takes the rest, also capped at 8. Example: a 10-character id gives keyLen
                // 5 and ivLen 5. A 20-character id gives 8 and 8, and characters after the
                // sixteenth are unused. A 1-character id gives an empty IV, which is padded to
                // eight '*'.
                int keyLen = (int)((msgIdUniquePart.Length + 1) >> 1);
                if (keyLen > 8 /* DES Key/IV max length */) keyLen = 8;
                int ivLen = msgIdUniquePart.Length - keyLen;
                if (ivLen > 8 /* DES Key/IV max length */) ivLen = 8;
                string keyPart = msgIdUniquePart.Substring(0, keyLen);
                string ivPart = msgIdUniquePart.Substring(keyLen, ivLen);

                results = GetDecryptedFile(keyPart, ivPart, sFile);
            }
            return (results);
        }

        /// <summary>
        /// Marshals to the UI thread, rebuilds the browser when requested, opens and decrypts the
        /// selected view file, and hands the decrypting stream to the browser. It requires a
        /// selected patient, meaning top.ptId is not '-1'.
        /// </summary>
        private void C32_PostBrowser()
        {
            if (this.InvokeRequired)
            {
                lock (this)
                {
                    C32_PostBrowserDelegate d = new C32_PostBrowserDelegate(C32_PostBrowser);
                    this.Invoke(d);
                }
            }
            else
            {
                try
                {
                    if (top.ptId.CompareTo("-1")!=0)
                    {
                        if( browserPostSent || browserForceRepost ) { // Clear any previous response so that no potential for stale data..
                            // C32_StopBrowser leaves C32Browser null and browserForceRepost true,
                            // so every stop is followed by a rebuild here before the browser is
                            // used again.
                            C32_StopBrowser();
                            C32Browser = new WebBrowser();
                            C32Browser.Location = new Point(3, 27);
                            // Fills the control below the radio buttons with a 3-pixel margin; a
                            // 630 x 449 control gives a 624 x 419 browser at (3, 27).
                            C32Browser.Size = new Size(this.Size.Width - 6, this.Size.Height - C32Browser.Location.Y - 3);
                            C32Browser.MinimumSize = new Size(20, 20);
                            C32Browser.MaximumSize = new Size(0, 0);
                            C32Browser.Name = "C32Browser";
                            C32Browser.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Left) | AnchorStyles.Right));
                            C32Browser.AutoSize = true;
                            C32Browser.TabIndex = 0;
                            C32Browser.ScriptErrorsSuppressed = true;
                            if (C32Browser.Version.Major < 9) {
                                C32Browser.AllowWebBrowserDrop = false;
                            }
                            C32Browser.IsWebBrowserContextMenuEnabled = false;
                            C32Browser.WebBrowserShortcutsEnabled = false;
                            // Exposes this control's public members to script in the loaded page.
                            C32Browser.ObjectForScripting = this;
                            this.Controls.Add(C32Browser);
                            this.PerformLayout();
                        }
                        top.PerformAutoScale();
                        top.PerformLayout();
                        top.Refresh();

                        // Launch browser..
                        if (msgIdUniquePart.Length > 0) {
                            string folderName;
                            // Show HTML reads '<prefix><id>.html' and Show XML reads
                            // '<prefix>xml-<id>.html'. The prefix gains 'S<session>_' in CareView
                            // mode.
                            if (rdbShowHtml.Checked) {
                                folderName = top.IsCareView ? "C:\\c32\\S" + top.gSession.SessionID + "_" : "C:\\c32\\";
                            }
                            else {
                                folderName = top.IsCareView ? "C:\\c32\\S" + top.gSession.SessionID + "_xml-" : "C:\\c32\\xml-";
                            }
                            string sFile = folderName + msgIdUniquePart + ".html";
                            try {
                                // Closes any streams left from an earlier post before the fields
                                // are reused.
                                if (encryptedFile != null) {
                                    encryptedFile.Close();
                                    encryptedFile.Dispose();
                                    encryptedFile = null;
                                }
                                if (decryptStream != null) {
                                    decryptStream.Close();
                                    decryptStream.Dispose();
                                    decryptStream = null;
                                }
                            }
                            catch (Exception ex) {
                                string strMessage = "BEHCCDC32Comp.C32Control.C32_PostBrowser Clear resources: " + ex.Message;
                                System.Windows.Forms.MessageBox.Show(strMessage, "C32Control: C32_PostBrowser exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                            finally {
                                encryptedFile = null;
                                decryptStream = null;
                            }
                            DESCryptoServiceProvider des = new DESCryptoServiceProvider();
                            try {
                                // Uses the same split as GetXmlFile; see the example there.
                                int keyLen = (int)((msgIdUniquePart.Length + 1) >> 1);
                                if (keyLen > 8 /* DES Key/IV max length */) keyLen = 8;
                                int ivLen = msgIdUniquePart.Length - keyLen;
                                if (ivLen > 8 /* DES Key/IV max length */) ivLen = 8;
                                des.Key = ASCIIEncoding.ASCII.GetBytes(msgIdUniquePart.Substring(0, keyLen).PadRight(8, '*'));
                                des.IV = ASCIIEncoding.ASCII.GetBytes(msgIdUniquePart.Substring(keyLen, ivLen).PadRight(8, '*'));
                                bool blRetry = true;
                                int intRetry = 0;
                                // Allows up to four open attempts. Security and access errors stop
                                // at once, and other errors ask the user whether to retry.
                                // Example: an IOException, then Retry, then success leaves
                                // intRetry at 0; four failed tries leave it at 4, and no stream is
                                // created.
                                while (blRetry && intRetry < 4)
                                {
                                    try
                                    {
                                        intRetry++;
                                        encryptedFile = new FileStream(sFile, FileMode.Open, FileAccess.Read);
                                        blRetry = false;
                                        intRetry = 0;
                                    }
                                    catch (System.Security.SecurityException ex) {
                                        MessageBox.Show("BEHCCDC32Comp.C32Control.C32_PostBrowser: File Security error: " + ex.Message, "Unexpected Exception.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                        blRetry = false;
                                    }
                                    catch (System.UnauthorizedAccessException ex) {
                                        MessageBox.Show("BEHCCDC32Comp.C32Control.C32_PostBrowser: Unathorized access: " + ex.Message, "Unexpected Exception.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                        blRetry = false;
                                    }
                                    catch (System.IO.IOException ex) {
                                        if (MessageBox.Show("BEHCCDC32Comp.C32Control.C32_PostBrowser: IO Exception: " + ex.Message + "RETRY? (up to 4 tries allowed)", "Unexpected Exception.", MessageBoxButtons.RetryCancel, MessageBoxIcon.Error) == DialogResult.Retry) blRetry = true; else blRetry = false;
                                    }
                                    catch (System.Exception ex) {
                                        if (MessageBox.Show("BEHCCDC32Comp.C32Control.C32_PostBrowser: Exception: " + ex.Message + "RETRY? (up to 4 tries allowed)", "Unexpected Exception.", MessageBoxButtons.RetryCancel, MessageBoxIcon.Error) == DialogResult.Retry) blRetry = true; else blRetry = false;
                                    }
                                }
                                if (intRetry == 0)  // intRetry set to Zero when the file was opened..
                                {
                                    ICryptoTransform encrypt = des.CreateDecryptor();
                                    // A read-mode CryptoStream decrypts as data is pulled from it,
                                    // so the file must stay open underneath for as long as the
                                    // browser reads.
                                    decryptStream = new CryptoStream( encryptedFile, encrypt, CryptoStreamMode.Read);
                                }
                                else
                                {
                                    decryptStream = null;
                                }
                            }
                            catch (Exception ex) {
                                string strMessage = "BEHCCDC32Comp.C32Control.C32_PostBrowser Decryption: " + ex.Message;
                                System.Windows.Forms.MessageBox.Show(strMessage, "C32Control: C32_PostBrowser  Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                            finally {
                                des.Clear();
                                des.Dispose();
                            }

                            // When opening or decrypting failed, decryptStream is null and the
                            // browser gets no document.
                            C32Browser.DocumentStream = decryptStream;
                        }                        
                        C32Browser.Show();
                        // Marks a post as done, so the next call rebuilds the browser.
                        browserPostSent = true;

                        // Save and Print are enabled only when the user holds the matching
                        // security key.
                        top.btnSave.Enabled = top.HasSecurityKey("CCDSAVE");
                        top.btnPrint.Enabled = top.HasSecurityKey("CCDPRINT");
                        rdbShowHtml.Enabled = true;
                        rdbShowXml.Enabled = true;
                    }
                    else  // Patient ID not set..
                    {
                        MessageBox.Show("You must select a patient before a C32 can be retrieved.", 
                            "C32Control: C32 Patient Selection", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                catch (Exception ex)
                {
                    string strMessage = "BEHCCDC32Comp.C32Control.C32_PostBrowser: " + ex.Message;
                    System.Windows.Forms.MessageBox.Show(strMessage, "C32Control: C32_PostBrowser Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Stops and disposes the browser, then closes the stream it was reading. The finally block
        /// nulls the browser and both streams and sets browserForceRepost even when there was no
        /// browser, so the next C32_PostBrowser builds a new one.
        /// </summary>
        public void C32_StopBrowser()
        {
            if (this.InvokeRequired)
            {
                lock (this)
                {
                    C32StopDelegate d = new C32StopDelegate(C32_StopBrowser);
                    this.Invoke(d);
                }
            }
            else
            {
                try {
                    if (C32Browser != null) {
                        browserPostSent = false;
                        browserForceRepost = false;
                        C32Browser.Stop();
                        while (C32Browser.IsBusy)
                        {
                            Application.DoEvents();    // the browser ends its load only while messages are pumped
                        }
                        // The browser is stopped, removed and detached from its stream before the
                        // stream and file are closed beneath it.
                        this.Controls.Remove(C32Browser);
                        C32Browser.DocumentStream = null;
                        C32Browser.Dispose();
                        C32Browser = null;
                        lblReqStatus.Text = string.Empty;
                        if (decryptStream != null) {
                            decryptStream.Clear();
                            decryptStream.Close();
                            decryptStream.Dispose();
                        }
                        if (encryptedFile != null) {
                            encryptedFile.Close();
                            encryptedFile.Dispose();
                        }
                    }
                }
                catch (Exception ex) {
                    string strMessage = "BEHCCDC32Comp.C32Control: " + ex.Message;
                    System.Windows.Forms.MessageBox.Show(strMessage, "BEHCCDC32Comp.C32Control Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally {
                    decryptStream = null;
                    encryptedFile = null;
                    C32Browser = null;
                    browserForceRepost = true;
                }
            }
        }

        #region Control Events
        private void C32Control_Resize(object sender, EventArgs e)
        {
           
        }

        /// <summary>
        /// Click fires after a RadioButton has updated Checked, so C32_PostBrowser sees the new
        /// choice. With no message id, nothing is reloaded.
        /// </summary>
        private void rdbShowHtml_Click(object sender, EventArgs e)
        {
            if (msgIdUniquePart.Length > 0) {
                browserForceRepost = true;
                C32_PostBrowser();
            }
        }

        /// <summary>
        /// Mirrors rdbShowHtml_Click. The forced repost rebuilds the browser for the XML view.
        /// </summary>
        private void rdbShowXml_Click(object sender, EventArgs e)
        {
            if( msgIdUniquePart.Length>0 ) {
                browserForceRepost = true;
                C32_PostBrowser();
            }
        }
        #endregion Control Events
    }
}
