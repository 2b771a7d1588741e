using PellaRen.Diagnostics.Framework;
using System;
using System.Windows.Forms;

namespace PellaRen.Diagnostics.Utility
{
    /// <summary>
    /// Main window: the grid of checks from every discovered diagnostic set, with Run and Export.
    /// </summary>
    public partial class DiagnosticsForm : Form
    {
        private DiagnosticsViewModel _viewModel;

        public DiagnosticsForm()
        {
            InitializeComponent();
        }

        private void DiagnosticsForm_Load(object sender, EventArgs e)
        {
            _viewModel = new DiagnosticsViewModel(DiagnosticEngine.LoadReports(), diagnosticsGrid);
        }

        private void runButton_Click(object sender, EventArgs e)
        {
            _viewModel.RunAsync();
        }

        private void exportButton_Click(object sender, EventArgs e)
        {
            _viewModel.Export();
        }
    }
}
