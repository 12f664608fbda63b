/*
 * Hosts a C32 document viewer in a Windows Forms window and ties it to a session object, which
 * supplies the patient, user, encounter and site services found at construction. The host builds
 * the form with a session and a mode, then calls BEHCCDC32Comp_Begin. Begin checks the user's key
 * and the selected patient, adds the C32 control to the lower split panel and asks it to retrieve
 * the document. Session callbacks are marshalled onto the UI thread with Invoke and routed to the
 * C32 control, a resize or, for a new patient on a loaded form, a fresh Begin. Save and Print
 * check their own security keys, record the access through the control's traffic object, then
 * write PDF, HTML or XML or open the browser's print dialog. Closing only hides the form, deletes
 * the temporary document files and calls the host's completion delegate; Dispose unsubscribes
 * events and releases the COM objects.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using System.Runtime.InteropServices;
using EvoPdf.HtmlToPdf;
using System.Drawing;
using System.Text.RegularExpressions;
using System.IO;
using BEHC32Viewer;

#region GUID section
namespace BEHCCDC32 {

    /// <summary>
    /// The form is its own event sink: it passes this to EventSubscribe and implements the patient,
    /// encounter, user and session callback interfaces so the session can call it back.
    /// </summary>
    public sealed class BEHCCDC32Comp : Form, CSS_Patient.ICSS_PatientEvents,
        CSS_Encounter.ICSS_EncounterEvents, CSS_User.ICSS_UserEvents, CIA_CSS.ICSS_SessionEvents {

        /// <summary>
        /// The session comes from the host and is only nulled in Dispose. The other four objects
        /// are looked up through it in the constructor and released with Marshal.ReleaseComObject
        /// in Dispose.
        /// </summary>
        public CIA_CSS.ICSS_Session gSession = null;       // local copy of session in use
        public CSS_Patient.ICSS_Patient gPatient = null;   // local copy of patient in use
        public CSS_User.ICSS_User gUser = null;            // local copy of user in use
        public CSS_Encounter.ICSS_Encounter gEncounter = null; // local copy of encounter in use
        public CSS_Site.ICSS_Site gSite = null;        // local copy of site in use
        /// <summary>
        /// Created in the constructor only when the mode is OpModeType.C32, so it stays null in any
        /// other mode.
        /// </summary>
        internal C32Control c32 = null;                                      // for C32
        /// <summary>
        /// Holds upper-cased names added by SubscribeToEHREvent. REFRESH, C32Data and C32Error are
        /// subscribed directly in the constructor, are not listed here, and Dispose unsubscribes
        /// them separately.
        /// </summary>
        internal List<string> subscribedEvents = null;                      // list of events subscribed to
        /// <summary>
        /// Set to the lower split panel in the constructor; Begin adds the C32 control to it.
        /// </summary>
        internal Control browserParent = null;                                   
        #endregion

        #region Object Overrides

        #region Display Methods

        #region Dispose
        /// <summary>
        /// Only used by Dispose, which disposes it if it was ever set.
        /// </summary>
        private IContainer components;
        /// <summary>
        /// Makes a second Dispose call a no-op; it is set in the finally block whether or not
        /// cleanup threw.
        /// </summary>
        private bool disposed = false;

        /// <summary>
        /// Cleanup runs in this order: detach and stop the C32 control, unsubscribe session events,
        /// then release site, encounter, patient and user. Each step has its own try, so one
        /// failure is shown in a message box and the remaining steps still run.
        /// </summary>
        protected override void Dispose( bool disposing ) {
            if (!disposed) {
                try {
                    if ( disposing ) {
                        try {
                            // Clearing the panel detaches the C32 control from the form before it
                            // is stopped and disposed just below.
                            splitContainer1.Panel2.Controls.Clear();
                            if (this.c32 != null) {
                                // Stopping before Dispose lets the control end any work in
                                // progress first.
                                this.c32.C32_Stop();
                                this.c32.Dispose();
                             }
                        } catch (System.Exception e) {
                            string s = @"BEHCCDC32Comp:Dispose Controls: " + e.Message;
                            MessageBox.Show(s, "BEHCCDC32Comp Dispose Exception", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        }
                        // The finally clears the list even when unsubscribing throws. A null
                        // gSession makes EventUnsubscribe throw; the inner catch shows that error
                        // and the rest of Dispose continues.
                        try {
                            try {
                                if (this.subscribedEvents != null) {
                                    // Names in the list were subscribed one by one through
                                    // SubscribeToEHREvent, so each is undone here.
                                    foreach (string evt in this.subscribedEvents)
                                        this.gSession.EventUnsubscribe(evt, this);
                                    this.subscribedEvents = null;
                                }
                                // These three names come from the constructor and are not in
                                // subscribedEvents, so they are removed by name.
                                this.gSession.EventUnsubscribe("REFRESH", this);
                                this.gSession.EventUnsubscribe("C32Data", this);
                                this.gSession.EventUnsubscribe("C32Error", this);
                            } catch (System.Exception e) {
                                string s = @"BEHCCDC32Comp:Dispose Subscribed Events: " + e.Message;
                                MessageBox.Show(s, "BEHCCDC32Comp Dispose Exception", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                            }
                        } finally {
                            this.subscribedEvents = null;
                        }
                        // The field is nulled in finally, so even after a failed release a later
                        // pass will not try to release the same object again.
                        if (this.gSite != null) {
                            try {
                                Marshal.ReleaseComObject(gSite);
                            } catch (System.Exception e) {
                                string s = @"BEHCCDC32Comp:Marshal.ReleaseComObject:Site: " + e.Message;
                                MessageBox.Show(s, "BEHCCDC32Comp Dispose Exception", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                            } finally {
                                this.gSite = null;
                            }
                        }
                        if (this.gEncounter != null) {
                            try {
                                Marshal.ReleaseComObject(gEncounter);
                            } catch (System.Exception e) {
                                string s = @"BEHCCDC32Comp:Marshal.ReleaseComObject:Encounter: " + e.Message;
                                MessageBox.Show(s, "BEHCCDC32Comp Dispose Exception", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                            } finally {
                                this.gEncounter = null;
                            }
                        }
                        if (this.gPatient != null) {
                            try {
                                Marshal.ReleaseComObject(gPatient);
                            } catch (System.Exception e) {
                                string s = @"BEHCCDC32Comp:Marshal.ReleaseComObject:Patient: " + e.Message;
                                MessageBox.Show(s, "BEHCCDC32Comp Dispose Exception", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                            } finally {
                                this.gPatient = null;
                            }
                        }
                        if (this.gUser != null) {
                            try {
                                Marshal.ReleaseComObject(gUser);
                            } catch (System.Exception e) {
                                string s = @"BEHCCDC32Comp:Marshal.ReleaseComObject:User: " + e.Message;
                                MessageBox.Show(s, "BEHCCDC32Comp Dispose Exception", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                            } finally {
                                this.gUser = null;
                            }
                        }
                        // The inner disposing test repeats the outer one and always holds here.
                        if ( disposing && (components != null) ) {
                            components.Dispose();
                            components = null;
                        }
                    }

                } catch (System.Exception e) {
                    string s = @"BEHCCDC32Comp.Dispose: " + e.Message;
                    MessageBox.Show(s, "BEHCCDC32Comp.Dispose Dispose Exception", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                } finally {
                    // Runs even if the cleanup above threw, so the base form is always disposed
                    // and the flag is always set.
                    base.Dispose(disposing);
                    if ( disposing ) {
                        System.GC.SuppressFinalize(this);
                    }
                    this.disposed = true;
                    // The session is not released as a COM object, only dropped, because it was
                    // handed in by the host.
                    this.gSession = null;
                }
            }
        }
        #endregion

        #region Windows Form Designer generated code

        /// <summary> Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
            this.printDialog1 = new System.Windows.Forms.PrintDialog();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.btnPrint = new System.Windows.Forms.Button();
            this.btnSave = new System.Windows.Forms.Button();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.SuspendLayout();
            // 
            // printDialog1
            // 
            this.printDialog1.UseEXDialog = true;
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.Location = new System.Drawing.Point(0, 0);
            this.splitContainer1.Name = "splitContainer1";
            this.splitContainer1.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.btnPrint);
            this.splitContainer1.Panel1.Controls.Add(this.btnSave);
            this.splitContainer1.Size = new System.Drawing.Size(632, 460);
            this.splitContainer1.SplitterDistance = 29;
            this.splitContainer1.TabIndex = 0;
            // 
            // btnPrint
            // 
            this.btnPrint.Location = new System.Drawing.Point(3, 3);
            this.btnPrint.Name = "btnPrint";
            this.btnPrint.Size = new System.Drawing.Size(75, 23);
            this.btnPrint.TabIndex = 13;
            this.btnPrint.Text = "Print";
            this.btnPrint.UseVisualStyleBackColor = true;
            this.btnPrint.Click += new System.EventHandler(this.btnPrint_Click);
            // 
            // btnSave
            // 
            this.btnSave.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnSave.Location = new System.Drawing.Point(554, 3);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new System.Drawing.Size(75, 23);
            this.btnSave.TabIndex = 12;
            this.btnSave.Text = "Save";
            this.btnSave.UseVisualStyleBackColor = true;
            this.btnSave.Click += new System.EventHandler(this.btnSave_Click);
            // 
            // BEHCCDC32Comp
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Control;
            this.ClientSize = new System.Drawing.Size(632, 460);
            this.Controls.Add(this.splitContainer1);
            this.MinimumSize = new System.Drawing.Size(640, 487);
            this.Name = "BEHCCDC32Comp";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.BEHCCDC32Comp_FormClosing);
            this.Resize += new System.EventHandler(this.BEHCCDC32Comp_Resize);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        private System.Windows.Forms.SaveFileDialog saveFileDialog1;
        private System.Windows.Forms.PrintDialog printDialog1;
        internal System.Windows.Forms.SplitContainer splitContainer1;
        internal System.Windows.Forms.Button btnPrint;
        internal System.Windows.Forms.Button btnSave;
        #endregion
        #endregion
        #endregion

        #region Local Declarations
        public string configSiteUrl = String.Empty;         // config URL value for Authentication service to verify user credentials
        public string c32LocalIpPort = String.Empty;        // local ip:port value for C32 doc service to verify user document access rights
        internal string ptName = "";
        internal string ptId = "-1";
        internal string usrName = "";
        internal Int64 usrId = -1;
        internal string visitId = "-1";                                                 // not used
        internal OpModeType workingMode;
        internal bool Loaded = false;
        internal bool IsCareView = false;
        private delegate void CssToThisDelegate(); // for callbacks to Control.Invoke
        private delegate void SizerDelegate(Object sender, EventArgs e);    // to avoid InvokeRequired while resizing
        private delegate void evc(string eventType, string eventStub);  // for call to DoEvent
        public delegate void SetCompleteType();
        internal SetCompleteType SetDone;
        #endregion

        #region CCOW Methods
        /// <summary>
        /// constructor with OperatingModeType, site ID and CCOW session; sets up local storage and reads constraint attributes in CCOW context
        /// </summary>
        /// <param name="opj">C32 Viewer</param>
        /// <param name="site">string from Site config AuthenticationServiceURL</param>
        /// <param name="session">instance of CIA_CSS.ICSS_Session</param>
        /// <param name="localIpPort">local ip:port of the C32 doc service</param>
        /// <param name="showdone">called when the viewer is closed</param>
        public BEHCCDC32Comp(OpModeType opj, string site,
            CIA_CSS.ICSS_Session session, string localIpPort, SetCompleteType showdone) {
            // Any failure below is shown to the user and then thrown to the host, so no
            // half-built viewer is returned.
            try {
                // The designer controls must exist before splitContainer1.Panel2 is read as the
                // browser parent a few lines below.
                InitializeComponent();
                // for CCRS preview - http://stackoverflow.com/questions/4375155/c-sharp-resize-usercontrol-to-fit-parentform-the-minimal-possible
                this.SetAutoSizeMode(AutoSizeMode.GrowAndShrink);
                this.AutoSize = true;
                this.Dock = DockStyle.Fill;
                // The C32 control is placed in the lower panel; the upper panel holds the Print
                // and Save buttons.
                browserParent = splitContainer1.Panel2; 
                c32LocalIpPort = localIpPort;
                SetDone = showdone;
                // Must be set before any StartService call, because StartService looks up each
                // service through gSession.
                this.gSession = session;                                // input session comm instance
                CheckIntf(this.gSession, "Session");
                // Each service is found by the CLSID of its class and cast to the interface. A
                // failed lookup throws inside StartService, and a failed cast leaves null, which
                // CheckIntf turns into an ApplicationException.
                this.gPatient = StartService(typeof(CSS_Patient.PatientClass).GUID, "Patient") as
                    CSS_Patient.ICSS_Patient;
                CheckIntf(this.gPatient, "Patient");
                this.gUser = StartService(typeof(CSS_User.UserClass).GUID, "User") as
                    CSS_User.ICSS_User;
                CheckIntf(this.gUser, "User");
                this.gEncounter = StartService(typeof(CSS_Encounter.EncounterClass).GUID, "Encounter") as
                    CSS_Encounter.ICSS_Encounter;
                CheckIntf(this.gEncounter, "Encounter");
                this.gSite = StartService(typeof(CSS_Site.SiteClass).GUID, "Site") as
                    CSS_Site.ICSS_Site;
                CheckIntf(this.gSite, "Site");
                // Any agency code whose first character is not 'I' counts as CareView; that choice
                // later picks the temporary file folder in FormClosing. An empty code throws
                // IndexOutOfRangeException, which the catch below shows and rethrows.
                IsCareView = gSite.AgencyCode[0] != 'I';
                workingMode = opj;
                configSiteUrl = site;
                usrName = gUser.Name;
                usrId = gUser.Handle;
                ptId = gPatient.Handle.ToString();
                ptName = gPatient.Name;
                visitId = "-1";    // not used
                // Starts empty. The three events subscribed next go straight to the session and
                // are not added to this list.
                subscribedEvents = new List<string>();
                gSession.EventSubscribe("REFRESH", this);
                gSession.EventSubscribe("C32Data", this);
                gSession.EventSubscribe("C32Error", this);
                // In any other mode c32 stays null, and Begin and DoEvent only show the
                // unknown-site message.
                if(workingMode == OpModeType.C32)
                    c32 = new C32Control(this);
             } catch (System.Exception e) {
                // The exception is shown and then rethrown unchanged, so the caller gets no form.
                MessageBox.Show(e.Message, "BEHCCDC32Comp: C32 Viewer Constructor Exception", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                throw;
            }
        }

        /// <summary>
        /// verify COM object does not have a null reference
        /// </summary>
        /// <param name="intf">COM object</param>
        /// <param name="entity">object nama for exception text</param>
        /// <exception cref="System.ApplicationException"></exception>
        internal static void CheckIntf(object intf, string entity)
        {
            // Used after each lookup so a missing object fails at once with the entity name in the
            // message, not later as a NullReferenceException.
            if (intf == null)
            {
                throw new System.ApplicationException(
                    String.Format("Unable to access {0} object.", entity));
            }
        }

        /// <summary>
        /// find requested COM object
        /// </summary>
        /// <param name="CLSID">GUID for COM object</param>
        /// <param name="service">object name for exception text</param>
        /// <returns></returns>
        /// <exception cref="System.ApplicationException"></exception>
        internal object StartService(Guid CLSID, string service) {
            // A null result becomes an ApplicationException naming the service, e.g. "Unable to
            // start Patient service."
            object ret = this.gSession.FindServiceByCLSID(CLSID);
            if (ret == null) {
                throw new System.ApplicationException(
                    String.Format("Unable to start {0} service.", service));
            }
            return ret;
        }
        #endregion

        #region Service Methods

        /// <summary>
        /// Asks the user object behind the session; the three keys checked in this form are
        /// CCDVIEWER, CCDSAVE and CCDPRINT.
        /// </summary>
        public bool HasSecurityKey(string KeyName) {
            return gUser.HasKey(KeyName);
        }

        // replacement for String.EndsWith because the argument is a string built at runtime which cannot be declared as a const
        internal bool HasSuffix(string source, string suffix) { 
            bool hasIt = false;
            // A source shorter than the suffix is false. Otherwise the tail is compared ignoring
            // case, e.g. source "a.XML", suffix ".xml": Substring(5 - 4) gives ".XML", which
            // matches, so the result is true.
            if (source.Length >= suffix.Length) {
                if (string.Compare(suffix, source.Substring(source.Length - suffix.Length), true) == 0)
                    hasIt = true;
            }
            return hasIt;
        }
        public void BEHCCDC32Comp_Begin() {  
            // if we show while in setup, the browser places itself over the form.
            this.Visible = false;
            // Loaded is set before the checks, so DoPatientCommit will call Begin again for a new
            // patient even when this call ends by closing.
            Loaded = true;
            // Close here goes through FormClosing, which cancels the close, hides the form and
            // invokes SetDone.
            if (workingMode == OpModeType.C32 && !HasSecurityKey("CCDVIEWER")) {
                MessageBox.Show("BEHCCDC32Comp: You must be authorized to use the C32 Viewer",
                                "User Privilege.", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Close();
                return;
            }

            // A handle of zero or less means no patient is selected.
            if (gPatient.Handle > 0) {
                this.Visible = true;
                // Refreshes the cached user and patient values, which can have changed since the
                // constructor read them.
                usrName = gUser.Name;
                usrId = gUser.Handle;
                ptId = gPatient.Handle.ToString();
                ptName = gPatient.Name;
                switch (workingMode) {
                    // C32 
                    case OpModeType.C32:
                        // Save, Print and both display radio buttons are disabled while the
                        // document is fetched; this method does not turn them back on.
                        btnSave.Enabled = false;
                        btnPrint.Enabled = false;      
                        browserParent.Controls.Add(c32);
                        c32.rdbShowHtml.Enabled = false;
                        c32.rdbShowXml.Enabled = false;
                        // Stops any earlier retrieval before starting one for the current patient.
                        this.c32.C32_Stop();                                                 
                        // A true result lays out the panel so the added control is sized; the
                        // document arrives later as C32Data or C32Error events handled in DoEvent.
                        if (this.c32.C32_RetrieveDoc(c32LocalIpPort)) { 
                            browserParent.PerformLayout();
                        } else {
                            // Nulling the id makes FormClosing skip its temporary file deletion,
                            // since no document id is kept.
                            this.c32.msgIdUniquePart = null;                                                            
                            Close();
                        }
                        break;
                    default:
                        ShowBadSiteInfo();
                        break;
                }
            } else {
                MessageBox.Show("BEHCCDC32Comp: You must select a patient first.",
                                "Invalid Operation.", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Close();
            }
        }

        // used by callbacks from CCOW to affect the Control from a different thread
        internal void BEHCCDC32Comp_Resize(object sender, EventArgs e) {
            // When called off the UI thread the call is re-posted to the UI thread with the same
            // arguments, and the lock is held until Invoke returns.
            if (this.InvokeRequired) {      // called from a thread created outside the.Net context
                lock (this) {
                    SizerDelegate d = new SizerDelegate(BEHCCDC32Comp_Resize);
                    this.Invoke(d, new object[] { sender, e });
                }
            } else {                        // on same thread: CCOW is absent
                // Copies the sender's size. DoEvent passes the form itself as sender, so a REFRESH
                // sets the form to its own current size.
                this.Height = ((Control)sender).Height;
                this.Width = ((Control)sender).Width;
            }
        }

        /// <summary>
        /// Session events can arrive on a thread the form does not own, so they are marshalled with
        /// Invoke before DoEvent touches any control.
        /// </summary>
        void CIA_CSS.ICSS_SessionEvents.EventCallback(string eventType, string eventStub) {
            if (this.InvokeRequired) {      // called from a thread created outside the Control context
                lock (this) {
                    evc d = new evc(DoEvent);
                    this.Invoke(d, new object[] { eventType, eventStub });
                }
            } else                   // on same thread: CCOW is absent 
                DoEvent(eventType, eventStub);
        }

        internal void DoEvent(string eventType, string eventStub) {
            // Only the text before the first dot picks the action, e.g. "C32Data.x" gives
            // "C32Data". The eventStub is passed on to the C32 control untouched.
            string[] eventWords = eventType.Split('.');  
            switch (workingMode) {
                case OpModeType.C32: 
                    // The match ignores case through ToUpper. C32DATA calls HandleResponse with
                    // false and C32ERROR with true; any other word is ignored in C32 mode.
                    if (eventWords[0].ToUpper().CompareTo("REFRESH") == 0) {
                        BEHCCDC32Comp_Resize(this, new EventArgs());
                    }else if(eventWords[0].ToUpper().CompareTo("C32DATA") == 0) {
                        c32.HandleResponse(false, eventStub);
                    } else if (eventWords[0].ToUpper().CompareTo("C32ERROR") == 0) {
                        c32.HandleResponse(true, eventStub);
                    }
                    break;
                default:
                    ShowBadSiteInfo();
                    break;
            }
        }

        /// <summary>
        /// Canceled is a required member of the patient event interface and is left empty.
        /// </summary>
        void CSS_Patient.ICSS_PatientEvents.Canceled() {
            //CCOW does not support Canceled for Patient, Encounter and User
        }
        /// <summary>
        /// Same marshalling as EventCallback; the patient change is acted on only on the UI thread.
        /// </summary>
        void CSS_Patient.ICSS_PatientEvents.Committed() {
            if (this.InvokeRequired) {      // called from a thread created outside the Control context
                lock (this) {
                    CssToThisDelegate d = new CssToThisDelegate(DoPatientCommit);
                    this.Invoke(d, new object[] { });
                }
            } else                    // on same thread: CCOW is absent 
                DoPatientCommit();
        }

        internal void DoPatientCommit() {
            try {
                visitId = "-1";  // not used
                // Acts only when the patient has an HRN and a name and its handle differs from
                // ptId. Otherwise ptId becomes "-1", e.g. a repeat commit for patient 42 resets
                // ptId, so the next commit for 42 counts as a change.
                if (gPatient != null && gPatient.HRN != null && gPatient.Name != null
                    && gPatient.Handle.ToString().CompareTo(ptId) != 0) {
                    ptId = gPatient.Handle.ToString();
                    ptName = gPatient.Name;
                    // Only a form that Begin has loaded, and that has not been closed since,
                    // reloads for the new patient.
                    if (Loaded) 
                    {
                        switch (workingMode) {
                            case OpModeType.C32:                                            
                                BEHCCDC32Comp_Begin();
                                break;
                            default:
                                ShowBadSiteInfo();
                                break;
                        }
                    }
                } else
                    ptId = "-1";   // not set 
            } catch (System.Exception e) {
                MessageBox.Show(e.Message, "BEHCCDC32Comp: Patient Committed Exception", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        /// <summary>
        /// Returns null without reading Silent; the encounter and user versions below do the same.
        /// </summary>
        string CSS_Patient.ICSS_PatientEvents.Pending(bool Silent) {
            return null;
        }

        void CSS_Encounter.ICSS_EncounterEvents.Canceled() {
        }
        void CSS_Encounter.ICSS_EncounterEvents.Committed() {
            if (this.InvokeRequired) {      // called from a thread created outside the Control context
                lock (this) {
                    CssToThisDelegate d = new CssToThisDelegate(DoEncounterCommit);
                    this.Invoke(d, new object[] { });
                }
            } else                   // on same thread: CCOW is absent 
                DoEncounterCommit();
        }

        /// <summary>
        /// In C32 mode an encounter commit changes nothing; only other modes show the unknown-site
        /// message.
        /// </summary>
        internal void DoEncounterCommit() {
            if (Loaded) {
                try {
                    switch (workingMode) {
                        case OpModeType.C32:
                            break;
                        default:
                            ShowBadSiteInfo();
                            break;
                    }
                } catch (System.Exception e) {
                    MessageBox.Show(e.Message, "BEHCCDC32Comp: EncounterEvent Exception", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
            }
        }

        string CSS_Encounter.ICSS_EncounterEvents.Pending(bool Silent) {
            return null;
        }

        void CSS_User.ICSS_UserEvents.Canceled() {
        }

        /// <summary>
        /// Stops the C32 browser when the user changes, with no check of Loaded. This callback is
        /// not marshalled to the UI thread, unlike the patient and encounter commits.
        /// </summary>
        void CSS_User.ICSS_UserEvents.Committed() {
            switch (workingMode) {
                case OpModeType.C32:
                    this.c32.C32_StopBrowser(); 
                    break;
                default:
                    break;
            }
        }

        string CSS_User.ICSS_UserEvents.Pending(bool Silent) {
            return null;
        }

        void CIA_CSS.ICSS_SessionEvents.RPCCallback(int iarg0, string sarg1) {
            // called for externally subscribed event - not supported
        }
        void CIA_CSS.ICSS_SessionEvents.RPCCallbackError(int iarg0, int iarg1, string sarg2) {
            // called for externally subscribed event - not supported
        }
        #endregion

        #region Local Methods
        /// <summary>
        /// Duplicates are detected by upper-cased name, so "Foo" and "FOO" subscribe once. The name
        /// passed to the session keeps the caller's case.
        /// </summary>
        public void SubscribeToEHREvent(string eventName) {
            if (this.gSession != null) {            // should not be null but...
                if (subscribedEvents == null)
                    subscribedEvents = new List<string>();
                // The list stores the upper-cased form, which Dispose later passes to
                // EventUnsubscribe.
                if (!subscribedEvents.Contains(eventName.ToUpper())) {
                    subscribedEvents.Add(eventName.ToUpper());
                    this.gSession.EventSubscribe(eventName, this);
                }
            }
        }

        /// <summary>
        /// Unsubscribes every listed event but leaves the list as it is, so Dispose will
        /// unsubscribe the same names again.
        /// </summary>
        internal void UnsubscribeToEHREvents() {
            if (subscribedEvents != null) {
                if (subscribedEvents.Count > 0) {
                    foreach (string evt in subscribedEvents) {
                        this.gSession.EventUnsubscribe(evt, this);
                    }
                }
            }
        }

        /// <summary>
        /// save displayed C32 or XML
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        internal void btnSave_Click(object sender, EventArgs e) {
            // Save works only in C32 mode and needs the CCDSAVE key; each refusal is a message
            // box.
            if (workingMode == OpModeType.C32) {
                if (HasSecurityKey("CCDSAVE")) {
                    saveFileDialog1.Filter = "PDF File|*.pdf|Web Page|*.html|Xml File|*.xml";
                    saveFileDialog1.Title = "Save C32 File";
                    // FilterIndex is 1-based and matches the three filter entries, so the array
                    // lookup below uses FilterIndex - 1, e.g. index 2 gives Html.
                    if (saveFileDialog1.ShowDialog() == DialogResult.OK && saveFileDialog1.FilterIndex > 0 && saveFileDialog1.FilterIndex <= 3 &&
                        saveFileDialog1.FileName.Length > 0) {


                        // The access record below takes its format from the chosen filter.
                        BEHC32Client.BEHCVC32Client.DocumentOutputFormat format = new BEHC32Client.BEHCVC32Client.DocumentOutputFormat[] {
                            BEHC32Client.BEHCVC32Client.DocumentOutputFormat.Pdf, BEHC32Client.BEHCVC32Client.DocumentOutputFormat.Html,
                            BEHC32Client.BEHCVC32Client.DocumentOutputFormat.Xml }[saveFileDialog1.FilterIndex - 1];

                        // the following handles the case that the user has put the correct extension on the file name (or did not need to),
                        Regex endsWithSuffix = new Regex(@"(?<1>\.(pdf|html|xml|txt))$");
                        // A recognised extension means the name is kept as typed. Only an
                        // unrecognised name gets the chosen filter's extension appended.
                        Match m = endsWithSuffix.Match(saveFileDialog1.FileName.ToLower());

                        // The name is matched in lower case, so "Report.PDF" counts as having an
                        // extension. "report" with the HTML filter becomes "report.html".
                        // "notes.txt" saved with the PDF filter keeps its name and is still
                        // written as PDF.
                        if (!m.Success) { // user did not enter one of the defaults when saving file
                            switch (saveFileDialog1.FilterIndex) {
                                case 1: // PDF
                                    saveFileDialog1.FileName = saveFileDialog1.FileName + ".pdf";
                                    format = BEHC32Client.BEHCVC32Client.DocumentOutputFormat.Pdf;
                                    break;
                                case 2: // HTML
                                    saveFileDialog1.FileName = saveFileDialog1.FileName + ".html";
                                    format = BEHC32Client.BEHCVC32Client.DocumentOutputFormat.Html;
                                    break;
                                case 3: // XML
                                    saveFileDialog1.FileName = saveFileDialog1.FileName + ".xml";
                                    format = BEHC32Client.BEHCVC32Client.DocumentOutputFormat.Xml;
                                    break;
                                default:
                                    break;
                            }
                        }
                        // else the user entered one of the defaults when saving file

                        // track the document access
                        // PrintComplete method will do a partial tracking if the user presses file save **and** does not print
                        c32.traffic.ShowDocumentAccess(this.c32.msgIdUniquePart,this.gPatient.Handle.ToString(), BEHC32Client.BEHCVC32Client.DocumentOutputDestination.File, format);

                        // OpenFile creates or truncates the chosen file. The PDF path takes no
                        // stream, so a file it does not write keeps its contents.
                        Stream fileToSave = saveFileDialog1.FilterIndex == 1 ? Stream.Null : saveFileDialog1.OpenFile();

                        // Access is recorded above before any file is written, so it is logged
                        // even if the PDF dialog is cancelled or writing fails.
                        switch (saveFileDialog1.FilterIndex) {
                            case 1: // by pdf - the  intent of this button is to save a document - if the pdf functionality is available, the pdf save will lose the information associated with the csh drop down box: in general, if the user has chosen to look at a .txt file, a save to pdf will lose that information
                                {
                                    // The converter writes the PDF by file name, not through
                                    // this stream.
                                    fileToSave.Close();
                                    // The options dialog is disposed in finally whether the user
                                    // confirms or cancels.
                                    BEHCCDPdf pdfInfo = new BEHCCDPdf();
                                    try {
                                        // Index 0 is the default choice; with a password entered
                                        // it sets no key size, so the converter's own default
                                        // applies.
                                        pdfInfo.cmbEncryption.SelectedIndex = 0;
                                        if (pdfInfo.ShowDialog() == DialogResult.OK) {
                                            PdfConverter pdfConverter = new PdfConverter();
                                            pdfConverter.AvoidImageBreak = true;
                                            pdfConverter.JavaScriptEnabled = true;
                                            StringBuilder key = new StringBuilder("EVOPDF_LICENSE_KEY_PLACEHOLDER");
                                            for (int i = 0; i < key.Length; i++)
                                                key[i]++;
                                            pdfConverter.LicenseKey = key.ToString();
                                            PdfSecurityOptions pdfSecurityOptions = pdfConverter.PdfSecurityOptions;
                                            // Password, key size and permission flags are set only
                                            // when a password is entered. With no password the PDF
                                            // gets no security options from this dialog.
                                            if (pdfInfo.txtPassword.Text != null && pdfInfo.txtPassword.Text.Length > 0) {
                                                pdfSecurityOptions.UserPassword = pdfInfo.txtPassword.Text;
                                                // Index 1 selects 128-bit keys and any index above 1
                                                // selects 256-bit.
                                                switch (pdfInfo.cmbEncryption.SelectedIndex) {
                                                    case 1:
                                                        pdfSecurityOptions.KeySize = EncryptionKeySize.EncryptKey128Bit;
                                                        break;
                                                    default:
                                                        if (pdfInfo.cmbEncryption.SelectedIndex > 1)
                                                            pdfSecurityOptions.KeySize = EncryptionKeySize.EncryptKey256Bit;
                                                        break;
                                                }
                                                pdfSecurityOptions.CanAssembleDocument = pdfInfo.chkCanAssemble.Checked;
                                                pdfSecurityOptions.CanCopyContent = pdfInfo.chkCanCopy.Checked;
                                                pdfSecurityOptions.CanEditContent = pdfInfo.chkCanEdit.Checked;
                                                pdfSecurityOptions.CanFillFormFields = pdfInfo.chkCanFillForms.Checked;
                                                pdfSecurityOptions.CanPrint = pdfInfo.chkCanPrint.Checked;
                                            }
                                            // The PDF is built from the HTML now shown in the
                                            // browser control, not from the stored XML.
                                            StringBuilder stb = new StringBuilder(this.c32.C32Browser.DocumentText);
                                            for (int i = 0; i < stb.Length; i++) {                      // replace U+FFFD replacement characters
                                                int ichr = (int)stb[i];
                                                if (ichr == 65533)
                                                    stb[i] = ' ';
                                            }

                                            // The converter creates the file named in the dialog
                                            // by itself; the empty stream was already closed
                                            // above.
                                            pdfConverter.SavePdfFromHtmlStringToFile(stb.ToString(), saveFileDialog1.FileName);

                                        
                                        }
                                    } finally {
                                        pdfInfo.Dispose();
                                    }
                                }
                                break;
                            case 2: // by html text
                                {
                                    // The displayed HTML is written as UTF-8 into the stream
                                    // OpenFile returned.
                                    byte[] utf8Html = Encoding.UTF8.GetBytes(this.c32.C32Browser.DocumentText);
                                    fileToSave.Write(utf8Html, 0, utf8Html.Length);
                                    fileToSave.Close();
                                }
                                break;
                            case 3: // Xml
                                // An empty string means no document is loaded. The user is told,
                                // and the file OpenFile already created stays empty.
                                string xmlFile = this.c32.GetXmlFile();
                                if (xmlFile.Length > 0) {
                                    byte[] utf8Html = Encoding.UTF8.GetBytes(xmlFile);
                                    // Trailing zero bytes are dropped, e.g. bytes [a, b, 0, 0]
                                    // give last = 1 and two bytes written. The first byte is never
                                    // tested, so an all-zero buffer still writes one byte.
                                    int last = utf8Html.Length - 1;  // suppress trailing zeroes
                                    while (last > 0 && utf8Html[last] == 0)
                                        last -= 1;
                                    fileToSave.Write(utf8Html, 0, last + 1);
                                }
                                else
                                    MessageBox.Show("BEHCCDC32Comp: You must Load the patient data before saving.",
                                    saveFileDialog1.Title, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                // Closed on both branches, so the stream from OpenFile is released
                                // even when nothing was written.
                                fileToSave.Close();
                                break;
                            default:
                                break;
                        }
                    }
                } else {
                    MessageBox.Show("BEHCCDC32Comp: You do not have the required security key for this operation.",
                                    "Security Key Error.", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
            } else
                MessageBox.Show("BEHCCDC32Comp: Site type does not support Save operations.",
                                "Site Type Error.", MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }

        /// <summary>
        /// print displayed C32 or XML
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        internal void btnPrint_Click(object sender, EventArgs e) {
            if (workingMode == OpModeType.C32) {
                if (HasSecurityKey("CCDPRINT")) {
                    // The access is logged as printer output in text format before the dialog
                    // opens, so it is recorded even if the user cancels printing.
                    this.c32.traffic.ShowDocumentAccess(c32.msgIdUniquePart, gPatient.Handle.ToString(), BEHC32Client.BEHCVC32Client.DocumentOutputDestination.Printer, BEHC32Client.BEHCVC32Client.DocumentOutputFormat.Text);
                    // Printing goes through the browser control's own print dialog and prints what
                    // that control is showing.
                    c32.C32Browser.ShowPrintDialog();
                } else {
                    MessageBox.Show("BEHCCDC32Comp: You do not have the required security key for this operation.",
                                    "Security Key Error.", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
            }
        }
        internal void ShowBadSiteInfo() {
            // Shows the mode's numeric value, since only C32 is handled anywhere in this form.
            MessageBox.Show("BEHCCDC32Comp: Unknown Site Type: " + ((int)workingMode).ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);

        }
        #endregion

        /// <summary>
        /// Every close request, whether from the user or from Close in Begin, ends here and is
        /// cancelled. The form stays alive for reuse until the host disposes it.
        /// </summary>
        private void BEHCCDC32Comp_FormClosing(object sender, FormClosingEventArgs e) {
            if (e != null) {
                e.Cancel = true;    // ignores the button and never closes
            }
            this.Visible = false; // never closing, just hiding
            Loaded = false;  // closed--force a reload on the next open


            // In any other mode nothing is cleaned up and SetDone is not invoked.
            switch (workingMode) {
                case OpModeType.C32:
                    if (c32.C32Browser != null) {
                        c32.C32Browser.DocumentText = ""; // remove any html from display
                        this.c32.C32_StopBrowser();          // c32 prints and provides service to suppress popup dialog
                        GC.WaitForPendingFinalizers();    // required to allow the javascript to exit
                    }
                    // Deletion runs only while a document id is held. Begin nulls it after a
                    // failed retrieval, and it is set to empty below, so a second close deletes
                    // nothing.
                    if (c32.msgIdUniquePart != null && c32.msgIdUniquePart.Length > 0) { // if the control has been closed, the file will be deleted
                        // CareView has no access to the local file system normally; setting it up for CareView is extremely complex as these files are served up by the browser and so have to be staged local and unlocked for read and delete.
                        string dir = IsCareView?@"C:\c32\S" + this.gSession.SessionID + @"_":@"C:\c32\";

                        // With id "abc" this deletes C:\c32\abc.html and C:\c32\abc.xml, or for
                        // CareView session 7, C:\c32\S7_abc.html and C:\c32\S7_abc.xml.
                        string tmpfilename = dir + this.c32.msgIdUniquePart;

                        if (File.Exists(tmpfilename + ".html"))
                            File.Delete(tmpfilename + ".html");

                        if (File.Exists(tmpfilename + ".xml"))
                            File.Delete(tmpfilename + ".xml");

                        // A third file carries an "xml-" prefix, e.g. C:\c32\xml-abc.html or
                        // C:\c32\S7_xml-abc.html.
                        dir = IsCareView?@"C:\c32\S" + this.gSession.SessionID + @"_xml-":@"C:\c32\xml-";
                        tmpfilename = dir + this.c32.msgIdUniquePart + ".html";

                        if (File.Exists(tmpfilename))
                            File.Delete(tmpfilename);

                        // Clearing the id keeps a later close from trying to delete the same
                        // files.
                        this.c32.msgIdUniquePart = "";
                    }
                    // Tells the host the viewer was closed, even though the form is only hidden.
                    SetDone.Invoke();
                    break;
                default:
                    break;
            }
        }
    }
}
