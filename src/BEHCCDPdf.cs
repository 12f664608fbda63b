/*
 * A modal dialog for PDF save options: a masked password box, an encryption drop-down limited to
 * its three entries, and five permission check boxes that all start checked. OK and Cancel close
 * it by setting DialogResult, and Enter and Escape press them through AcceptButton and
 * CancelButton. Its input controls are internal so that code in the same assembly can read them
 * after the dialog closes.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace BEHC32Viewer {

    /// <summary>
    /// PDF save options: the user password, the encryption key size and the permissions granted
    /// to a reader who opens the document with the user password.
    /// </summary>
    public class BEHCCDPdf : Form {
        private IContainer components = null;

        public BEHCCDPdf() {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary> Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.lblPassword = new System.Windows.Forms.Label();
            this.txtPassword = new System.Windows.Forms.TextBox();
            this.lblEncryption = new System.Windows.Forms.Label();
            this.cmbEncryption = new System.Windows.Forms.ComboBox();
            this.chkCanAssemble = new System.Windows.Forms.CheckBox();
            this.chkCanCopy = new System.Windows.Forms.CheckBox();
            this.chkCanEdit = new System.Windows.Forms.CheckBox();
            this.chkCanFillForms = new System.Windows.Forms.CheckBox();
            this.chkCanPrint = new System.Windows.Forms.CheckBox();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblPassword
            // 
            this.lblPassword.AutoSize = true;
            this.lblPassword.Location = new System.Drawing.Point(12, 15);
            this.lblPassword.Name = "lblPassword";
            this.lblPassword.Size = new System.Drawing.Size(56, 13);
            this.lblPassword.TabIndex = 0;
            this.lblPassword.Text = "Password:";
            // 
            // txtPassword
            // 
            this.txtPassword.Location = new System.Drawing.Point(90, 12);
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.PasswordChar = '*';
            this.txtPassword.Size = new System.Drawing.Size(180, 20);
            this.txtPassword.TabIndex = 1;
            // 
            // lblEncryption
            // 
            this.lblEncryption.AutoSize = true;
            this.lblEncryption.Location = new System.Drawing.Point(12, 42);
            this.lblEncryption.Name = "lblEncryption";
            this.lblEncryption.Size = new System.Drawing.Size(60, 13);
            this.lblEncryption.TabIndex = 2;
            this.lblEncryption.Text = "Encryption:";
            // 
            // cmbEncryption
            // 
            this.cmbEncryption.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbEncryption.Items.AddRange(new object[] {
            "Default",
            "128-bit",
            "256-bit"});
            this.cmbEncryption.Location = new System.Drawing.Point(90, 39);
            this.cmbEncryption.Name = "cmbEncryption";
            this.cmbEncryption.Size = new System.Drawing.Size(180, 21);
            this.cmbEncryption.TabIndex = 3;
            // 
            // chkCanAssemble
            // 
            this.chkCanAssemble.AutoSize = true;
            this.chkCanAssemble.Checked = true;
            this.chkCanAssemble.Location = new System.Drawing.Point(15, 70);
            this.chkCanAssemble.Name = "chkCanAssemble";
            this.chkCanAssemble.Size = new System.Drawing.Size(140, 17);
            this.chkCanAssemble.TabIndex = 4;
            this.chkCanAssemble.Text = "Can assemble document";
            this.chkCanAssemble.UseVisualStyleBackColor = true;
            // 
            // chkCanCopy
            // 
            this.chkCanCopy.AutoSize = true;
            this.chkCanCopy.Checked = true;
            this.chkCanCopy.Location = new System.Drawing.Point(15, 93);
            this.chkCanCopy.Name = "chkCanCopy";
            this.chkCanCopy.Size = new System.Drawing.Size(110, 17);
            this.chkCanCopy.TabIndex = 5;
            this.chkCanCopy.Text = "Can copy content";
            this.chkCanCopy.UseVisualStyleBackColor = true;
            // 
            // chkCanEdit
            // 
            this.chkCanEdit.AutoSize = true;
            this.chkCanEdit.Checked = true;
            this.chkCanEdit.Location = new System.Drawing.Point(15, 116);
            this.chkCanEdit.Name = "chkCanEdit";
            this.chkCanEdit.Size = new System.Drawing.Size(106, 17);
            this.chkCanEdit.TabIndex = 6;
            this.chkCanEdit.Text = "Can edit content";
            this.chkCanEdit.UseVisualStyleBackColor = true;
            // 
            // chkCanFillForms
            // 
            this.chkCanFillForms.AutoSize = true;
            this.chkCanFillForms.Checked = true;
            this.chkCanFillForms.Location = new System.Drawing.Point(15, 139);
            this.chkCanFillForms.Name = "chkCanFillForms";
            this.chkCanFillForms.Size = new System.Drawing.Size(118, 17);
            this.chkCanFillForms.TabIndex = 7;
            this.chkCanFillForms.Text = "Can fill form fields";
            this.chkCanFillForms.UseVisualStyleBackColor = true;
            // 
            // chkCanPrint
            // 
            this.chkCanPrint.AutoSize = true;
            this.chkCanPrint.Checked = true;
            this.chkCanPrint.Location = new System.Drawing.Point(15, 162);
            this.chkCanPrint.Name = "chkCanPrint";
            this.chkCanPrint.Size = new System.Drawing.Size(69, 17);
            this.chkCanPrint.TabIndex = 8;
            this.chkCanPrint.Text = "Can print";
            this.chkCanPrint.UseVisualStyleBackColor = true;
            // 
            // btnOK
            // 
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Location = new System.Drawing.Point(114, 192);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.TabIndex = 9;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = true;
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(195, 192);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 10;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // BEHCCDPdf
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(284, 227);
            this.Controls.Add(this.lblPassword);
            this.Controls.Add(this.txtPassword);
            this.Controls.Add(this.lblEncryption);
            this.Controls.Add(this.cmbEncryption);
            this.Controls.Add(this.chkCanAssemble);
            this.Controls.Add(this.chkCanCopy);
            this.Controls.Add(this.chkCanEdit);
            this.Controls.Add(this.chkCanFillForms);
            this.Controls.Add(this.chkCanPrint);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "BEHCCDPdf";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "PDF Options";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        private System.Windows.Forms.Label lblPassword;
        internal System.Windows.Forms.TextBox txtPassword;
        private System.Windows.Forms.Label lblEncryption;
        /// <summary>
        /// Nothing here selects an entry, so SelectedIndex stays -1 until the user picks one.
        /// </summary>
        internal System.Windows.Forms.ComboBox cmbEncryption;
        internal System.Windows.Forms.CheckBox chkCanAssemble;
        internal System.Windows.Forms.CheckBox chkCanCopy;
        internal System.Windows.Forms.CheckBox chkCanEdit;
        internal System.Windows.Forms.CheckBox chkCanFillForms;
        internal System.Windows.Forms.CheckBox chkCanPrint;
        internal System.Windows.Forms.Button btnOK;
        internal System.Windows.Forms.Button btnCancel;
        #endregion
    }
}
