/*
 * Shows a progress window with a bar, a text label and a cancel button for long work driven from
 * another thread. Setters and update methods reach the controls through Invoke on _formRef, the
 * most recently constructed dialog, and silently do nothing before its handle exists or after it
 * is disposed. Cancelling is cooperative: the button or a close attempt sets CancelPending, which
 * calling code polls, and only a second click or CloseIt closes the window. The expected order is
 * construction with Init, RunDialog, progress updates while polling CancelPending, then CloseIt.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Threading.Tasks;


namespace XAreaApp {
    public partial class ProgressDialog : Form {
        #region "Variables"

        /// <summary>
        /// Static, so the setters below, but for CancelPending, always act on the most recently
        /// constructed dialog, even when called through another instance.
        /// </summary>
        static ProgressDialog _formRef;
        /// <summary>
        /// When true, ProgressIncrement with updateText appends the bar value and maximum to
        /// _progress.
        /// </summary>
        private bool _addCounterText = false;
        private bool _CancellingEnabled = false;
        private bool _CancelPending = false;
        /// <summary>
        /// Set only by the FormClosed handler; vetoed close attempts leave it false.
        /// </summary>
        private bool _isClosed = false;
        private bool _isLoaded = false;
        private bool _isShown = false;
        private string _ProgressText;
        /// <summary>
        /// Base text shared by ProgressTextPrefix, the counter text and Init.
        /// </summary>
        private string _progress;
        private string _TitleText;

        #endregion

        #region "Public Properties"

        /// <summary>
        /// When true, the first close attempt is turned into a cancel request instead of closing
        /// the window.
        /// </summary>
        public bool CancellingEnabled {
            get => _CancellingEnabled;
            set {
                try {
                    _CancellingEnabled = value;
                } catch ( System.Exception ) {
                    throw;
                }
            }
        }

        /// <summary>
        /// Read by calling code to learn that the user asked to stop; the button, FormClosing and
        /// CloseTheForm set it.
        /// </summary>
        public bool CancelPending {
            get {
                try {

                    return _CancelPending;
                } catch ( System.Exception ) {
                    throw;
                }
            }

            set {
                try {
                    // The pending flag is written on this instance, the one the getter reads.
                    if ( IsDisposed )
                        return;
                    _CancelPending = value;
                } catch ( System.Exception ) {
                    throw;
                }
            }
        }

        /// <summary>
        /// Runs on the dialog's thread through Invoke; the extra bar Update only forces a repaint.
        /// </summary>
        public void SetCancelButtonEnableStatus( bool status ) {
            try {
                if ( !_formRef.IsHandleCreated || _formRef.IsDisposed ) return;
                _formRef.Invoke( new MethodInvoker( () => {
                    _formRef.btnCancel.Enabled = status;
                    _formRef.progressBar.Update();
                } ) );
            } catch ( System.Exception ) {
                throw;
            }
        }

        /// <summary>
        /// The getter reads this instance's bar directly while the setter writes the _formRef bar.
        /// A value outside Minimum..Maximum throws inside Invoke, and the exception reaches the
        /// caller.
        /// </summary>
        public int ProgressValue {
            get => progressBar.Value;

            set {
                try {
                    if ( !_formRef.IsHandleCreated || _formRef.IsDisposed ) return;
                    _formRef.Invoke( new MethodInvoker( () => {
                        _formRef.progressBar.Value = value;
                        _formRef.progressBar.Update();
                    } ) );
                } catch ( System.Exception ) {
                    throw;
                }
            }
        }

        /// <summary>
        /// The bar itself keeps Value inside the range, so raising Minimum above the current Value
        /// also moves Value.
        /// </summary>
        public int ProgressMin {
            get => progressBar.Minimum;

            set {
                try {
                    if ( !_formRef.IsHandleCreated || _formRef.IsDisposed ) return;
                    _formRef.Invoke( new MethodInvoker( () => {
                        _formRef.progressBar.Minimum = value;
                    } ) );
                } catch ( System.Exception ) {
                    throw;
                }
            }
        }

        public int ProgressMax {
            get => progressBar.Maximum;

            set {
                try {
                    if ( !_formRef.IsHandleCreated || _formRef.IsDisposed ) return;
                    _formRef.Invoke( new MethodInvoker( () => {
                        _formRef.progressBar.Maximum = value;
                    } ) );
                } catch ( System.Exception ) {
                    throw;
                }
            }
        }

        /// <summary>
        /// The value is stored only after the handle check, so a title set before the handle exists
        /// is dropped and the getter keeps the old one.
        /// </summary>
        public string TitleText {

            get => _TitleText;

            set {
                try {
                    if ( !_formRef.IsHandleCreated || _formRef.IsDisposed ) return;
                    _TitleText = value;
                    _formRef.Invoke( new MethodInvoker( () => {
                        _formRef.Text = _TitleText;
                        _formRef.Update();
                    } ) );
                } catch ( System.Exception ) {
                    throw;
                }
            }
        }

        /// <summary>
        /// Writes the label only; unlike ProgressTextPrefix it does not change the base text used
        /// by ProgressIncrement.
        /// </summary>
        public string ProgressText {

            get => _ProgressText;

            set {
                try {
                    if ( !_formRef.IsHandleCreated || _formRef.IsDisposed ) return;
                    _ProgressText = value;
                    _formRef.Invoke( new MethodInvoker( () => {
                        _formRef.progressText.Text = _ProgressText;
                        _formRef.progressText.Update();
                    } ) );
                } catch ( System.Exception ) {
                    throw;
                }
            }
        }

        /// <summary>
        /// Sets both the label and the base text that later counter updates build on.
        /// </summary>
        public string ProgressTextPrefix {
            get => _progress;

            set {
                try {
                    if ( !_formRef.IsHandleCreated || _formRef.IsDisposed ) return;
                    _progress = value;
                    _formRef.Invoke( new MethodInvoker( () => {
                        _formRef.progressText.Text = _progress;
                        _formRef.progressText.Update();

                    } ) );
                } catch ( System.Exception ) {
                    throw;
                }
            }
        }

        /// <summary>
        /// If not empty, replaces the label text on the first cancel click.
        /// </summary>
        public string CancellingText { get; set; }

        /// <summary>
        /// A dialog already closed is left alone; otherwise the closing runs on the dialog's
        /// thread.
        /// </summary>
        public void CloseIt() {
            if ( IsClosed() )
                return;
            try {
                if ( !_formRef.IsHandleCreated || _formRef.IsDisposed ) return;
                _formRef.Invoke( new MethodInvoker( () => {

                    _formRef.CloseTheForm();

                } ) );
            } catch ( System.Exception ) {
                throw;
            }
        }

        /// <summary>
        /// CancelPending is set before Close so that FormClosing lets the window close even when
        /// CancellingEnabled is true; any exception from Dispose is ignored.
        /// </summary>
        void CloseTheForm() {

            CancelPending = true;

            Close();
            try {
                Dispose();
            } catch { }
        }

        public bool IsClosed() {
            // Returns a simple wrapped bool
            return _isClosed;
        }

        /// <summary>
        /// Set by the Load handler.
        /// </summary>
        public bool IsLoaded() {
            return _isLoaded;
        }

        /// <summary>
        /// Set by the Shown handler.
        /// </summary>
        public bool IsShown() {
            return _isShown;
        }

        public void SetLocation( Point upperLeftCorner ) {
            try {
                if ( !_formRef.IsHandleCreated || _formRef.IsDisposed ) return;
                _formRef.Invoke( new MethodInvoker( () => {
                    _formRef.Location = upperLeftCorner;
                } ) );
            } catch ( System.Exception ) {
                throw;
            }
        }

        #endregion

        #region "Constructors"

        /// <summary>
        /// SetFormRef makes this new instance the target of every _formRef setter, including calls
        /// made through older instances.
        /// </summary>
        public ProgressDialog() {
            InitializeComponent();
            SetFormRef();
        }

        public ProgressDialog(
          string caption,
          string progress,
          int value,
          int min,
          int max,
          bool addCounterText,
          bool cancellingEnabled) {
            InitializeComponent();
            SetFormRef();
            Init(
              caption,
              progress,
              value,
              min,
              max,
              addCounterText,
              cancellingEnabled);
        }
        #endregion

        #region "Actions"
        /// <summary>
        /// Writes the controls directly, not through Invoke, so it must run before the handle is
        /// created or on the dialog's own thread.
        /// </summary>
        public void Init(
          
          string caption,
          string progress,
          int value,
          int min,
          int max,
          bool addCounterText,
          bool cancellingEnabled) {

            this.Text = caption;
            // Minimum and Maximum are set before Value. The ProgressBar throws if value lies
            // outside the range it has at that moment, which at first is the designer default.
            progressBar.Minimum = min;
            progressBar.Maximum = max;
            progressBar.Value = value;
            _addCounterText = addCounterText;

            if ( progressText != null )
                progressText.Text = progress;
            // Init can only turn cancelling on; false leaves the current setting unchanged.
            if ( cancellingEnabled )
                CancellingEnabled = cancellingEnabled;
            _progress = progress;
        }

        /// <summary>
        /// ShowDialog runs on a thread pool task, so that task's thread owns the window and the
        /// Invoke calls marshal to it. The caller pumps its own messages until the handle exists,
        /// which is also the point from which setters stop being ignored.
        /// </summary>
        public void RunDialog() {
            Task.Run(() => ShowDialog());
            while ( !IsHandleCreated )
                Application.DoEvents();
            UpdateIt();
        }

        #endregion

        #region "Control Events"

        private void ProgressDlg_Load(
          object sender,
          EventArgs e) {
            ActiveControl = progressBar;
        }

        /// <summary>
        /// The first click only requests cancellation and relabels the button; a second click,
        /// recognised by the exact "Cancelling" text set below, closes the window.
        /// </summary>
        private void btnCancel_Click(
          object sender,
          EventArgs e) {

            if ( btnCancel.Text == "Cancelling" ) {
                try {
                    Close();
                } catch {
                }
            } else {
                CancelPending = true;
                btnCancel.Text = "Cancelling";
                if ( !string.IsNullOrEmpty( CancellingText ) )
                    ProgressTextPrefix = CancellingText;
            }
        }

        /// <summary>
        /// Example with cancelling enabled: the first close attempt is cancelled and sets
        /// CancelPending, and a second attempt then closes, because the flag is now true.
        /// </summary>
        private void CQProgressDlg_FormClosing(
          object sender,
          FormClosingEventArgs e) {
            if ( !CancelPending && CancellingEnabled ) {
                e.Cancel = true;
                CancelPending = true;
            }
        }

        private void CQProgressDlg_FormClosed(
          object sender,
          FormClosedEventArgs e) {
            _isClosed = true;
        }

        void CQProgressDlgKN_Shown(
           object sender,
           EventArgs e) {
            _isShown = true;
        }

        private void CQProgressDlg_Load(
          object sender,
          EventArgs e) {
            _isLoaded = true;
            try {
                ActiveControl = progressBar;
            } catch ( System.Exception ) {
            }
        }
        #endregion

        #region "Methods"

        /// <summary>
        /// Forces the dialog to repaint invalidated areas now instead of waiting for the message
        /// loop.
        /// </summary>
        public void UpdateIt() {
            try {
                if ( !_formRef.IsHandleCreated || _formRef.IsDisposed ) return;
                _formRef.Invoke( new MethodInvoker( () => {
                    _formRef.Update();
                } ) );
            } catch ( System.Exception ) {
                throw;
            }
        }

        public void ProgressIncrement( int inc ) {
            ProgressIncrement( inc, false );
        }

        /// <summary>
        /// The bar's Increment keeps the value inside its range. Example: with _progress "Area ",
        /// counter text on, value 3 and maximum 10, the label becomes "Area 3 (10)".
        /// </summary>
        public void ProgressIncrement(
          int inc,
          bool updateText ) {
            try {
                if ( !_formRef.IsHandleCreated || _formRef.IsDisposed ) return;
                _formRef.Invoke( new MethodInvoker( () => {

                    _formRef.progressBar.Increment( inc );
                    _formRef.progressBar.Update();
                } ) );
            } catch ( System.Exception ) {
                throw;
            }

            // With no base text, the label is left as it is even when updateText is true.
            if ( updateText && !string.IsNullOrEmpty( _progress ) ) {
                try {
                    if ( !_formRef.IsHandleCreated || _formRef.IsDisposed ) return;
                    _formRef.Invoke( new MethodInvoker( () => {
                        // The ProgressText setter invoked here runs on the dialog's thread, where
                        // its own Invoke runs directly.
                        _formRef.ProgressText = _formRef._addCounterText
                            ? _formRef._progress + _formRef.progressBar.Value.ToString()
                              + " (" + _formRef.progressBar.Maximum.ToString() + ")"
                            : _formRef._progress;
                    } ) );
                    UpdateIt();

                } catch ( System.Exception ) {
                    throw;
                }
            }
        }

        void SetFormRef() {
            _formRef = this;
        }
        #endregion
    }
}
