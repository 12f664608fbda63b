/*
 * A dialog lists a patient's documents in a grid and lets the user pick one, rebuild one, generate
 * an internal document for a span of visits, or upload an external CCD/CCR file. The holdInfo
 * array and each grid row's Tag share the same DocumentInformation objects. Every new or rebuilt
 * document updates both the row and its holdInfo entry. Two panels take turns being visible: the
 * selection panel and a visit list loaded by RPC. When the form closes with OK, the caller reads
 * selectedIndex as an index into UpdatedInfo.
 */
namespace BEHCCDC32
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Text;
    using System.Windows.Forms;

    using CSS_User;
    using BEHC32Client;
    using BEHC32Client.BEHCVC32Client;

    public class C32Selection : Form
    {
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Guards Dispose so its body runs once. The flag is set in a finally block, so a throwing
        /// base.Dispose still leaves the form marked as disposed.
        /// </summary>
        private bool disposed = false;

        private Button btnShowVisitList;
        private Button btnSelectExit;
        private Panel pnlSelect;
        private DataGridView dgvDocSelection;
        private DataGridViewTextBoxColumn colDescription;
        private DataGridViewTextBoxColumn colSize;
        private DataGridViewTextBoxColumn colGendDate;
        private DataGridViewTextBoxColumn colDateRange;
        private DataGridViewTextBoxColumn colDocumentType;
        private DataGridViewTextBoxColumn colInternal;
        private DataGridViewTextBoxColumn colDocumentTypeSpecified;
        private DataGridViewButtonColumn colButtons;
        private DataGridViewTextBoxColumn colId;
        private DataGridViewTextBoxColumn colPatientId;
        private DataGridViewTextBoxColumn colUrl;
        private Panel pnlVisits;
        private Button btnVisitExit;
        private Button btnGenInternal;
        private DataGridView dgvVisits;
        private DataGridViewTextBoxColumn colDate;
        private DataGridViewTextBoxColumn colLocation;
        private DataGridViewTextBoxColumn colStatus;
        private DataGridViewTextBoxColumn colVisitString;
        private ToolTip toolTip1;
        private ToolTip toolTip2;
        private Button btnUpload;
        private OpenFileDialog openFileDialog1;
        /// <summary>
        /// After an OK close this holds the picked document's position in holdInfo (UpdatedInfo),
        /// not its grid row.
        /// </summary>
        public int selectedIndex = 0;

        private BEHC32Traffic traffic;
        private string patientId;
        /// <summary>
        /// Documents in the order they were added to the grid. The slot past the last added row
        /// stays null until a generated or uploaded document fills it.
        /// </summary>
        private DocumentInformation[] holdInfo;

        protected override void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                try
                {
                    if (disposing && (this.components != null))
                    {
                        this.components.Dispose();
                        this.components = null;
                    }

                    base.Dispose(disposing);
                }
                finally
                {
                    this.disposed = true;
                }
            }
        }

        /// <summary>
        /// The document grid raises CellContentClick rather than CellClick, so only clicks on a
        /// cell's content reach dgvDocSelection_CellClick. The visit grid keeps the default new-row
        /// line, because AllowUserToAddRows is not turned off for it.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(C32Selection));
            this.btnShowVisitList = new System.Windows.Forms.Button();
            this.btnSelectExit = new System.Windows.Forms.Button();
            this.pnlSelect = new System.Windows.Forms.Panel();
            this.btnUpload = new System.Windows.Forms.Button();
            this.dgvDocSelection = new System.Windows.Forms.DataGridView();
            this.colDescription = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colSize = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colGendDate = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colDateRange = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colDocumentType = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colInternal = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colDocumentTypeSpecified = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colButtons = new System.Windows.Forms.DataGridViewButtonColumn();
            this.colId = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colPatientId = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colUrl = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.pnlVisits = new System.Windows.Forms.Panel();
            this.dgvVisits = new System.Windows.Forms.DataGridView();
            this.colDate = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colLocation = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colStatus = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colVisitString = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.btnVisitExit = new System.Windows.Forms.Button();
            this.btnGenInternal = new System.Windows.Forms.Button();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.toolTip2 = new System.Windows.Forms.ToolTip(this.components);
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.pnlSelect.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dgvDocSelection)).BeginInit();
            this.pnlVisits.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dgvVisits)).BeginInit();
            this.SuspendLayout();
            // 
            // btnShowVisitList
            // 
            this.btnShowVisitList.Location = new System.Drawing.Point(12, 3);
            this.btnShowVisitList.Name = "btnShowVisitList";
            this.btnShowVisitList.Size = new System.Drawing.Size(75, 23);
            this.btnShowVisitList.TabIndex = 1;
            this.btnShowVisitList.Text = "Visit List";
            this.toolTip2.SetToolTip(this.btnShowVisitList, "Clicking this button witll bring up a visit list for the patient by date from whic" +
                    "h you can get a visit specific or visit range document generated.");
            this.btnShowVisitList.UseVisualStyleBackColor = true;
            this.btnShowVisitList.Click += new System.EventHandler(this.btnCreateVisitDoc_Click);
            // 
            // btnSelectExit
            // 
            this.btnSelectExit.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnSelectExit.Location = new System.Drawing.Point(1070, 3);
            this.btnSelectExit.Name = "btnSelectExit";
            this.btnSelectExit.Size = new System.Drawing.Size(75, 23);
            this.btnSelectExit.TabIndex = 2;
            this.btnSelectExit.Text = "Exit";
            this.toolTip2.SetToolTip(this.btnSelectExit, "Clicking here will return you to the base session.");
            this.btnSelectExit.UseVisualStyleBackColor = true;
            this.btnSelectExit.Click += new System.EventHandler(this.btnSelectExit_Click);
            // 
            // pnlSelect
            // 
            this.pnlSelect.Controls.Add(this.btnUpload);
            this.pnlSelect.Controls.Add(this.dgvDocSelection);
            this.pnlSelect.Controls.Add(this.btnShowVisitList);
            this.pnlSelect.Controls.Add(this.btnSelectExit);
            this.pnlSelect.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlSelect.Location = new System.Drawing.Point(0, 0);
            this.pnlSelect.Name = "pnlSelect";
            this.pnlSelect.Size = new System.Drawing.Size(1148, 275);
            this.pnlSelect.TabIndex = 3;
            // 
            // btnUpload
            // 
            this.btnUpload.Location = new System.Drawing.Point(105, 3);
            this.btnUpload.Name = "btnUpload";
            this.btnUpload.Size = new System.Drawing.Size(75, 23);
            this.btnUpload.TabIndex = 3;
            this.btnUpload.Text = "Upload";
            this.toolTip1.SetToolTip(this.btnUpload, "Clicking this button will provide a dialog to upload a CCD/CCR document to the se" +
                    "rver for this patient.");
            this.btnUpload.UseVisualStyleBackColor = true;
            this.btnUpload.Click += new System.EventHandler(this.btnUpload_Click);
            // 
            // dgvDocSelection
            // 
            this.dgvDocSelection.AllowUserToAddRows = false;
            this.dgvDocSelection.AllowUserToDeleteRows = false;
            this.dgvDocSelection.AllowUserToOrderColumns = true;
            this.dgvDocSelection.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgvDocSelection.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.colDescription,
            this.colSize,
            this.colGendDate,
            this.colDateRange,
            this.colDocumentType,
            this.colInternal,
            this.colDocumentTypeSpecified,
            this.colButtons,
            this.colId,
            this.colPatientId,
            this.colUrl});
            this.dgvDocSelection.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.dgvDocSelection.Location = new System.Drawing.Point(0, 31);
            this.dgvDocSelection.MultiSelect = false;
            this.dgvDocSelection.Name = "dgvDocSelection";
            this.dgvDocSelection.ReadOnly = true;
            this.dgvDocSelection.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.dgvDocSelection.Size = new System.Drawing.Size(1148, 244);
            this.dgvDocSelection.TabIndex = 3;
            this.dgvDocSelection.CellContentClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.dgvDocSelection_CellClick);
            // 
            // colDescription
            // 
            this.colDescription.HeaderText = "Description";
            this.colDescription.Name = "colDescription";
            this.colDescription.ReadOnly = true;
            this.colDescription.Width = 150;
            // 
            // colSize
            // 
            this.colSize.HeaderText = "Lines";
            this.colSize.Name = "colSize";
            this.colSize.ReadOnly = true;
            // 
            // colGendDate
            // 
            this.colGendDate.HeaderText = "Date Built";
            this.colGendDate.Name = "colGendDate";
            this.colGendDate.ReadOnly = true;
            // 
            // colDateRange
            // 
            this.colDateRange.HeaderText = "Date Range";
            this.colDateRange.Name = "colDateRange";
            this.colDateRange.ReadOnly = true;
            // 
            // colDocumentType
            // 
            this.colDocumentType.HeaderText = "Document Type";
            this.colDocumentType.Name = "colDocumentType";
            this.colDocumentType.ReadOnly = true;
            this.colDocumentType.Width = 75;
            // 
            // colInternal
            // 
            this.colInternal.HeaderText = "Classification";
            this.colInternal.Name = "colInternal";
            this.colInternal.ReadOnly = true;
            // 
            // colDocumentTypeSpecified
            // 
            this.colDocumentTypeSpecified.HeaderText = "Doc Type Specified";
            this.colDocumentTypeSpecified.Name = "colDocumentTypeSpecified";
            this.colDocumentTypeSpecified.ReadOnly = true;
            this.colDocumentTypeSpecified.Width = 75;
            // 
            // colButtons
            // 
            this.colButtons.HeaderText = "Build/Rebuild";
            this.colButtons.Name = "colButtons";
            this.colButtons.ReadOnly = true;
            this.colButtons.Resizable = System.Windows.Forms.DataGridViewTriState.True;
            this.colButtons.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.Automatic;
            // 
            // colId
            // 
            this.colId.HeaderText = "Message Id";
            this.colId.Name = "colId";
            this.colId.ReadOnly = true;
            // 
            // colPatientId
            // 
            this.colPatientId.HeaderText = "Patient Id";
            this.colPatientId.Name = "colPatientId";
            this.colPatientId.ReadOnly = true;
            // 
            // colUrl
            // 
            this.colUrl.HeaderText = "URL";
            this.colUrl.Name = "colUrl";
            this.colUrl.ReadOnly = true;
            // 
            // pnlVisits
            // 
            this.pnlVisits.Controls.Add(this.dgvVisits);
            this.pnlVisits.Controls.Add(this.btnVisitExit);
            this.pnlVisits.Controls.Add(this.btnGenInternal);
            this.pnlVisits.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlVisits.Location = new System.Drawing.Point(0, 275);
            this.pnlVisits.Name = "pnlVisits";
            this.pnlVisits.Size = new System.Drawing.Size(1148, 276);
            this.pnlVisits.TabIndex = 4;
            // 
            // dgvVisits
            // 
            this.dgvVisits.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgvVisits.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.colDate,
            this.colLocation,
            this.colStatus,
            this.colVisitString});
            this.dgvVisits.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.dgvVisits.Location = new System.Drawing.Point(0, 33);
            this.dgvVisits.Name = "dgvVisits";
            this.dgvVisits.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.dgvVisits.Size = new System.Drawing.Size(1148, 243);
            this.dgvVisits.TabIndex = 2;
            // 
            // colDate
            // 
            this.colDate.HeaderText = "Date";
            this.colDate.Name = "colDate";
            this.colDate.ReadOnly = true;
            // 
            // colLocation
            // 
            this.colLocation.HeaderText = "Location";
            this.colLocation.Name = "colLocation";
            this.colLocation.ReadOnly = true;
            // 
            // colStatus
            // 
            this.colStatus.HeaderText = "Status";
            this.colStatus.Name = "colStatus";
            this.colStatus.ReadOnly = true;
            // 
            // colVisitString
            // 
            this.colVisitString.HeaderText = "Visit String";
            this.colVisitString.Name = "colVisitString";
            this.colVisitString.ReadOnly = true;
            // 
            // btnVisitExit
            // 
            this.btnVisitExit.Location = new System.Drawing.Point(1068, 3);
            this.btnVisitExit.Name = "btnVisitExit";
            this.btnVisitExit.Size = new System.Drawing.Size(75, 23);
            this.btnVisitExit.TabIndex = 1;
            this.btnVisitExit.Text = "Exit";
            this.toolTip1.SetToolTip(this.btnVisitExit, "Clicking here will return you to the document selection screen.");
            this.btnVisitExit.UseVisualStyleBackColor = true;
            this.btnVisitExit.Click += new System.EventHandler(this.btnVisitExit_Click);
            // 
            // btnGenInternal
            // 
            this.btnGenInternal.Location = new System.Drawing.Point(10, 4);
            this.btnGenInternal.Name = "btnGenInternal";
            this.btnGenInternal.Size = new System.Drawing.Size(75, 23);
            this.btnGenInternal.TabIndex = 0;
            this.btnGenInternal.Text = "Generate";
            this.toolTip1.SetToolTip(this.btnGenInternal, resources.GetString("btnGenInternal.ToolTip"));
            this.btnGenInternal.UseVisualStyleBackColor = true;
            this.btnGenInternal.Click += new System.EventHandler(this.btnGenInternal_Click);
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.FileName = "openFileDialog1";
            this.openFileDialog1.Filter = "CCR/CCR files|*.xml|All Files|*.*";
            this.openFileDialog1.InitialDirectory = "C:\\C32";
            // 
            // C32Selection
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1148, 310);
            this.Controls.Add(this.pnlVisits);
            this.Controls.Add(this.pnlSelect);
            this.Name = "C32Selection";
            this.Text = "Select Document";
            this.pnlSelect.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.dgvDocSelection)).EndInit();
            this.pnlVisits.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.dgvVisits)).EndInit();
            this.ResumeLayout(false);

		}

		/// <summary>
		/// Returns the array the form keeps updating, so it reflects rebuilds, generations and
		/// uploads made before closing.
		/// </summary>
		public DocumentInformation[] UpdatedInfo
		{
			get
			{
				return holdInfo;
			}
		}


        /// <summary>
        /// The upload button shows only for users holding either upload key. The info array must
        /// not be null, because its Length sizes holdInfo.
        /// </summary>
        public C32Selection(DocumentInformation[] info, BEHC32Traffic trfc, string pid, ICSS_User gUser)
        {
            this.InitializeComponent();
            pnlVisits.Visible = false;
            pnlVisits.Enabled = false;

            if (gUser.HasKey("C32UPLOAD") || gUser.HasKey("CCDUPLOAD"))
            {
                btnUpload.Visible = true;
                btnUpload.Enabled = true;
            }
            else
            {
                btnUpload.Enabled = false;
                btnUpload.Visible = false;                
            }

            traffic = trfc;
            patientId = pid;
            dgvDocSelection.Rows.Clear();
            // The one spare slot lets the first added document fit without a resize. For example,
            // 3 documents give length 4: rows 0 to 2 are filled and slot 3 stays null.
            holdInfo = new DocumentInformation[info.Length + 1];

			int rowIndx;
			foreach (DocumentInformation inf in info)
            {
				rowIndx = dgvDocSelection.Rows.Add();
                FormatDocumentRow(inf, rowIndx);
				// Rows are added in order with none removed, so a row's index is its holdInfo index
				// until the grid is sorted; the row's Tag (its document) finds the entry after that.
				holdInfo[rowIndx] = inf;
			}
        }


		private void dgvDocSelection_CellClick(object sender, DataGridViewCellEventArgs e)
		{
			// A click on a column header (row -1) picks no document.
			if (e.RowIndex < 0)
			{
				return;
			}

			// Counts rows up to the first selected one; with MultiSelect off there is at most one.
			// The clicked row index e.RowIndex is not used.
			selectedIndex = 0;
			foreach (DataGridViewRow row in dgvDocSelection.Rows)
			{
				if (row.Selected == true)
				{
					break;
				}
				selectedIndex += 1;
			}

			// If no row is selected, the count reaches Rows.Count, so row 0 is used instead. For
			// example, 3 rows with none selected give 3, which is then reset to 0.
			if (selectedIndex >= dgvDocSelection.Rows.Count)
			{
				selectedIndex = 0;
			}

			// Compares cell objects to tell whether the clicked column is the Build/Rebuild button
			// column of that row.
			if (dgvDocSelection.Rows[selectedIndex].Cells[e.ColumnIndex] == dgvDocSelection.Rows[selectedIndex].Cells["colButtons"])
			{
				// A button cell with no text does nothing and leaves the form open; only a row
				// whose BuildAction is non-empty starts a rebuild.
				if (!string.IsNullOrEmpty(dgvDocSelection.Rows[selectedIndex].Cells[e.ColumnIndex].Value as string))
				{
					// change cursor
					Cursor holdCursor = this.Cursor;
					this.Cursor = Cursors.WaitCursor;

					int updateIndex = selectedIndex;
					// The Refresh repaints the disabled Exit button before the blocking service
					// call holds the UI thread.
					btnSelectExit.Enabled = false;
					btnSelectExit.Refresh();
					// The rebuild always asks for a full document for the patient whatever row was
					// clicked; the grid row and its holdInfo entry both take the rebuilt document.
					DocumentInformation updatedInfo = traffic.GenerateFullDocumentForPatient(patientId);
					// The old row Tag is looked up before FormatDocumentRow replaces it with the
					// new document; in the other order, IndexOf would miss and return -1.
					holdInfo[Array.IndexOf(holdInfo, dgvDocSelection.Rows[updateIndex].Tag)] = updatedInfo;
					FormatDocumentRow(updatedInfo, updateIndex);                    
					dgvDocSelection.Update();
					btnSelectExit.Enabled = true;
					this.Cursor = holdCursor;
				}
			}
			else
			{
				// The caller indexes UpdatedInfo, whose order the grid loses once it is sorted.
				selectedIndex = Array.IndexOf(holdInfo, dgvDocSelection.Rows[selectedIndex].Tag);
				DialogResult = DialogResult.OK;
				this.Close();
			}
		}


		/// <summary>
		/// Switches to the visit panel and fills it from an RPC. Each record is split on '^': field
		/// 0 is the visit string, 1 the location, 2 the date and 3 the status. Records whose field
		/// 2 is missing or fails IsFMDateTime are skipped. The parsed DateTime is kept in the date
		/// cell's Tag for btnGenInternal_Click.
		/// </summary>
		private void btnCreateVisitDoc_Click(object sender, EventArgs e)
		{
			Cursor holdCursor = this.Cursor;
			this.Cursor = Cursors.WaitCursor;
			pnlSelect.Visible = false;
			pnlSelect.Enabled = false;
			pnlVisits.Visible = true;
			pnlVisits.Enabled = true;
			dgvVisits.Rows.Clear();
			// Both visit buttons stay disabled while the list loads and are enabled again at the
			// end.
			btnGenInternal.Enabled = false;
			btnVisitExit.Enabled = false;

			string rpcName = "BEHOENCX VISITLST";
            ArrayList listVisits;
			string[] visit;
			int indx;
			DateTime dt;

			// The RPC gets the patient id plus two empty string arguments.
			object[] p = new object[3];
			p[0] = patientId;
			p[1] = string.Empty;
			p[2] = string.Empty;

			RPCs.CallRPCList(rpcName, out listVisits, p);
			foreach (string visitstr in listVisits)
			{
				visit = visitstr.Split('^');

				if ((visit.Length > 2) && (string.IsNullOrEmpty(visit[2]) == false) && MSC.VC.Common.DateFunctions.IsFMDateTime(visit[2]))
				{
					indx = dgvVisits.Rows.Add();
					dt = MSC.VC.Common.DateFunctions.FMDateStrToDate(visit[2]);
					dgvVisits.Rows[indx].Cells["colDate"].Value = dt.ToShortDateString() + " " + dt.ToShortTimeString();
					dgvVisits.Rows[indx].Cells["colDate"].Tag = dt;
					dgvVisits.Rows[indx].Cells["colLocation"].Value = ((visit.Length > 1) && (string.IsNullOrEmpty(visit[1]) == false)) ? visit[1] : string.Empty;
					dgvVisits.Rows[indx].Cells["colStatus"].Value = ((visit.Length > 3) && (string.IsNullOrEmpty(visit[3]) == false)) ? visit[3] : string.Empty;
					dgvVisits.Rows[indx].Cells["colVisitString"].Value = ((visit.Length > 0) && (string.IsNullOrEmpty(visit[0]) == false)) ? visit[0] : string.Empty;
				}
			}
			btnGenInternal.Enabled = true;
			btnVisitExit.Enabled = true;
			this.Cursor = holdCursor;
		}

		private void btnSelectExit_Click(object sender, EventArgs e)
		{
			// Cancel tells the caller to ignore selectedIndex.
			DialogResult = DialogResult.Cancel;
			this.Close();
		}

		/// <summary>
		/// Returns to the selection panel, then spans the earliest to the latest date of the
		/// selected visits. For example, visits on the 1st and 5th give the range 1st–5th, and a
		/// single visit gives equal ends. Selected rows without a DateTime Tag, such as the blank
		/// new row, are skipped. If none is left, both ends become the current time.
		/// </summary>
		private void btnGenInternal_Click(object sender, EventArgs e)
		{
			if (dgvVisits.SelectedRows.Count > 0)
			{
				this.btnVisitExit_Click(sender, new EventArgs());
				btnSelectExit.Enabled = false;
				btnShowVisitList.Enabled = false;
				this.Refresh();

				Cursor holdCursor = this.Cursor;
				this.Cursor = Cursors.WaitCursor;

				DateTime minDt = DateTime.MaxValue;
				DateTime maxDt = DateTime.MinValue;
				foreach (DataGridViewRow row in dgvVisits.SelectedRows)
				{
					if (!(row.Cells["colDate"].Tag is DateTime))
					{
						continue;
					}

					DateTime currDt = (DateTime)row.Cells["colDate"].Tag;
					if (currDt < minDt)
					{
						minDt = currDt;
					}

					if (currDt > maxDt)
					{
						maxDt = currDt;
					}
				}

				if (minDt == DateTime.MaxValue)
				{
					minDt = DateTime.Now;
				}

				if (maxDt == DateTime.MinValue)
				{
					maxDt = DateTime.Now;
				}

				DocumentInformation info = traffic.GenerateInternalDocumentForPatient(patientId, minDt, maxDt);
				int indx = dgvDocSelection.Rows.Add();
				// Grows holdInfo to keep one slot per added row. For example, after 3 initial
				// documents (length 4), row 3 fits, and row 4 resizes the array to 5.
				if (indx >= holdInfo.Length)
				{
					Array.Resize(ref holdInfo, indx + 1);
				}
				holdInfo[indx] = info;
				FormatDocumentRow(info, indx);
				dgvDocSelection.Update();
				btnSelectExit.Enabled = true;
				btnShowVisitList.Enabled = true;
				this.Cursor = holdCursor;
			}
			else
			{
				MessageBox.Show("CCD/CCR Visit Selection: You must select one or more rows to generate an internal document.", "Information",
				   MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
		}

		/// <summary>
		/// The Tag holds the very object placed in holdInfo, and Array.IndexOf uses it to map a row
		/// back to its entry. An empty BuildAction leaves the button cell blank, which makes clicks
		/// on it do nothing.
		/// </summary>
		private void FormatDocumentRow(DocumentInformation info, int ndx)
		{
            DocumentInfoView display = new DocumentInfoView(info);
            dgvDocSelection.Rows[ndx].Tag = info;
            dgvDocSelection.Rows[ndx].Cells["colDescription"].Value = display.Description;
            dgvDocSelection.Rows[ndx].Cells["colSize"].Value = display.PayloadSize;
            dgvDocSelection.Rows[ndx].Cells["colPatientId"].Value = display.PatientId;
            dgvDocSelection.Rows[ndx].Cells["colInternal"].Value = display.Classification;
            dgvDocSelection.Rows[ndx].Cells["colDocumentType"].Value = display.DocumentType;
            // Whether the service specified the document's type.
            dgvDocSelection.Rows[ndx].Cells["colDocumentTypeSpecified"].Value = display.DocumentTypeSpecified;
            dgvDocSelection.Rows[ndx].Cells["colGendDate"].Value = display.GeneratedDate;
            dgvDocSelection.Rows[ndx].Cells["colDateRange"].Value = display.DateRange;
            dgvDocSelection.Rows[ndx].Cells["colButtons"].Value = display.BuildAction;
            dgvDocSelection.Rows[ndx].Cells["colId"].Value = display.Id;
            dgvDocSelection.Rows[ndx].Cells["colUrl"].Value = display.Url;
		}

		/// <summary>
		/// Also called by btnGenInternal_Click to restore the selection panel before generating.
		/// </summary>
		private void btnVisitExit_Click(object sender, EventArgs e)
		{
			pnlVisits.Visible = false;
			pnlVisits.Enabled = false;
			pnlSelect.Enabled = true;
			pnlSelect.Visible = true;
		}

        /// <summary>
        /// Reads the chosen file into memory and asks whether it is a CCR document: Yes sends CCR,
        /// No sends CCD, and Cancel sends nothing. Both dates passed to the service are the current
        /// time. A FAIL result shows its Description and adds no row. Any exception is reported in
        /// a message box, and the finally block always restores the button and the cursor.
        /// </summary>
        private void btnUpload_Click(object sender, EventArgs e)
        {
            Cursor holdCursor = this.Cursor;
            try
            {
                this.Cursor = Cursors.WaitCursor;
                btnUpload.Enabled = false;

                Stream myStream;
                // Clears the "openFileDialog1" name set in InitializeComponent, so the dialog
                // opens with an empty file name.
                this.openFileDialog1.FileName = string.Empty;
                if (openFileDialog1.ShowDialog() == DialogResult.OK)
                {
                    // open stream from dialog 
                    if ((myStream = openFileDialog1.OpenFile()) != null)
                    {
                        // read the file into byte array
                        using (myStream)
                        {
                            byte[] content = new byte[myStream.Length];
                            myStream.Read(content, 0, (int)myStream.Length);
                            DialogResult dlgRes = MessageBox.Show("Is this a CCR document?", "Query",
                                MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);

                            if (dlgRes != DialogResult.Cancel)
                            {
                                BEHC32Client.BEHCVC32Client.DocumentType type = dlgRes == DialogResult.Yes ? BEHC32Client.BEHCVC32Client.DocumentType.CCR : BEHC32Client.BEHCVC32Client.DocumentType.CCD;
                                DocumentInformation info = traffic.SaveExternalDocument(patientId, type, DateTime.Now, DateTime.Now, content);
                                // The service signals a rejected upload through the returned
                                // document type rather than an exception.
                                if (info.DocumentType == BEHC32Client.BEHCVC32Client.DocumentType.FAIL)
                                {
                                    MessageBox.Show("C32Selection: Upload error: " + info.Description + ".", "Document Content Error.",
                                       MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                }
                                else
                                {
                                    int indx = dgvDocSelection.Rows.Add();
                                    // Same growth rule as for generated documents, keeping
                                    // holdInfo one slot per grid row.
                                    if (indx >= holdInfo.Length)
                                    {
                                        Array.Resize(ref holdInfo, indx + 1);
                                    }
                                    holdInfo[indx] = info;
                                    FormatDocumentRow(info, indx);
                                    dgvDocSelection.Update();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("C32Selection: Exception: " + ex.Message, "Unexpected Exception",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            { 
                btnUpload.Enabled = true; 
                this.Cursor = holdCursor; 
            }
        }
    }


    /// <summary>
    /// UNK is 0, so it is the value of an OpModeType that has never been assigned.
    /// </summary>
    public enum OpModeType
    {
        UNK = 0,
        C32 = 1
    }
}
