namespace XAreaApp.Areas
{
    partial class AreaCalculationUI
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AreaCalculationUI));
            this.cmbAreaSchedules = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.chkFilled = new System.Windows.Forms.CheckBox();
            this.chkLinks = new System.Windows.Forms.CheckBox();
            this.btRun = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // cmbAreaSchedules
            // 
            this.cmbAreaSchedules.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.cmbAreaSchedules.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbAreaSchedules.FormattingEnabled = true;
            this.cmbAreaSchedules.Location = new System.Drawing.Point(12, 41);
            this.cmbAreaSchedules.Name = "cmbAreaSchedules";
            this.cmbAreaSchedules.Size = new System.Drawing.Size(310, 21);
            this.cmbAreaSchedules.TabIndex = 0;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 19);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(77, 13);
            this.label1.TabIndex = 1;
            this.label1.Text = "Area Schedule";
            // 
            // chkFilled
            // 
            this.chkFilled.AutoSize = true;
            this.chkFilled.Location = new System.Drawing.Point(11, 70);
            this.chkFilled.Name = "chkFilled";
            this.chkFilled.Size = new System.Drawing.Size(136, 17);
            this.chkFilled.TabIndex = 2;
            this.chkFilled.Text = "Consider Filled Regions";
            this.chkFilled.UseVisualStyleBackColor = true;
            // 
            // chkLinks
            // 
            this.chkLinks.AutoSize = true;
            this.chkLinks.Location = new System.Drawing.Point(11, 94);
            this.chkLinks.Name = "chkLinks";
            this.chkLinks.Size = new System.Drawing.Size(132, 17);
            this.chkLinks.TabIndex = 2;
            this.chkLinks.Text = "Include Linked Rooms";
            this.chkLinks.UseVisualStyleBackColor = true;
            // 
            // btRun
            // 
            this.btRun.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btRun.Location = new System.Drawing.Point(248, 127);
            this.btRun.Name = "btRun";
            this.btRun.Size = new System.Drawing.Size(75, 23);
            this.btRun.TabIndex = 3;
            this.btRun.Text = "Run";
            this.btRun.UseVisualStyleBackColor = true;
            this.btRun.Click += new System.EventHandler(this.btRun_Click);
            // 
            // AreaCalculationUI
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(335, 162);
            this.Controls.Add(this.btRun);
            this.Controls.Add(this.chkLinks);
            this.Controls.Add(this.chkFilled);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.cmbAreaSchedules);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AreaCalculationUI";
            this.Text = "NS3940 Bolig";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.AreaCalculationUI_FormClosing);
            this.Load += new System.EventHandler(this.AreaCalculationUI_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.ComboBox cmbAreaSchedules;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.CheckBox chkFilled;
        private System.Windows.Forms.CheckBox chkLinks;
        private System.Windows.Forms.Button btRun;
    }
}
