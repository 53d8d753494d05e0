/*
 * Shows a list of strings as a one-column grid without headers. Each string is wrapped in an
 * anonymous object with a single property, because binding a grid to plain strings would show
 * their Length instead of their text.
 */
using System.Linq;
using System.Windows.Forms;

namespace XAreaApp {
    public partial class Report : Form {
        public Report( System.Collections.Generic.List<string> errors ) {
            InitializeComponent();
            InitializeDGVHideHeaders( dataGridView1 );
            // The binding creates one column named x, kept out of sight because column headers are
            // hidden.
            dataGridView1.DataSource = errors.Select( x => new { x } ).ToList();
        }

        private void InitializeDGVHideHeaders( DataGridView dgv ) {
            dgv.RowHeadersVisible = false;
            dgv.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dgv.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            // Fill stretches the single column across the whole grid width.
            dgv.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            dgv.AllowUserToResizeRows = false;
            dgv.AllowUserToDeleteRows = false;
            dgv.AllowUserToAddRows = false;
            dgv.AllowUserToOrderColumns = false;
            dgv.ColumnHeadersVisible = false;
        }
    }
}
