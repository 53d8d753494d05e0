namespace XAreaApp {
    partial class ProgressDialog {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose( bool disposing ) {
            if ( disposing && ( components != null ) ) {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        #region Windows Form Designer generated code

        private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager( typeof( ProgressDialog ) );
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.btnCancel = new System.Windows.Forms.Button();
            this.progressText = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // progressBar
            // 
            this.progressBar.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left )
            | System.Windows.Forms.AnchorStyles.Right ) ) );
            this.progressBar.Location = new System.Drawing.Point( 9, 12 );
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size( 364, 14 );
            this.progressBar.TabIndex = 2;
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right ) ) );
            this.btnCancel.Location = new System.Drawing.Point( 289, 46 );
            this.btnCancel.Margin = new System.Windows.Forms.Padding( 2 );
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size( 80, 23 );
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler( this.btnCancel_Click );
            // 
            // progressText
            // 
            this.progressText.CausesValidation = false;
            this.progressText.Location = new System.Drawing.Point( 9, 33 );
            this.progressText.Name = "progressText";
            this.progressText.Size = new System.Drawing.Size( 275, 35 );
            this.progressText.TabIndex = 1;
            this.progressText.Text = "-";
            // 
            // ProgressDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF( 6F, 13F );
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size( 385, 77 );
            this.Controls.Add( this.btnCancel );
            this.Controls.Add( this.progressText );
            this.Controls.Add( this.progressBar );
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ( (System.Drawing.Icon)( resources.GetObject( "$this.Icon" ) ) );
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ProgressDialog";
            this.Text = "Progress";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler( this.CQProgressDlg_FormClosing );
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler( this.CQProgressDlg_FormClosed );
            this.Load += new System.EventHandler( this.CQProgressDlg_Load );
            this.Shown += new System.EventHandler( this.CQProgressDlgKN_Shown );
            this.ResumeLayout( false );

        }

        #endregion

        public System.Windows.Forms.ProgressBar progressBar;
        private System.Windows.Forms.Button btnCancel;
        public System.Windows.Forms.Label progressText;
    }
}
