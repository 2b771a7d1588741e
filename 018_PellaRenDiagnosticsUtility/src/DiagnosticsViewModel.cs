/*
 * Loads the diagnostics from the given sets into a binding list shown by a DataGridView, starts
 * them all, forwards actions to a model, and exports the results gathered so far as XML. Sets are
 * taken by SortOrder, and each set's diagnostics keep their own order.
 */
using System.IO;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using PellaRen.Diagnostics.Framework;
using System;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace PellaRen.Diagnostics.Utility
{
    public class DiagnosticsViewModel
    {
        public BindingList<DiagnosticsModel> DiagnosticsDataSource { get; }

        public DiagnosticsViewModel(IList<IDiagnosticSet> diagnosticSet, DataGridView view)
        {
            DiagnosticsDataSource = new BindingList<DiagnosticsModel>();
            // The grid is bound before rows are added, so each Add reaches it through the
            // BindingList's change notifications.
            view.DataSource = DiagnosticsDataSource;
            // OrderBy is stable, so sets with equal SortOrder keep their input order.
            foreach (var set in diagnosticSet.OrderBy(f => f.SortOrder))
            {
                foreach (var diag in set.Diagnostics)
                {
                    DiagnosticsDataSource.Add(new DiagnosticsModel(diag));
                }
            }
        }

        public void RunAsync()
        {
            foreach (var diag in DiagnosticsDataSource)
            {
                // Whatever RunAsync returns is discarded, so this loop doesn't wait for any run to
                // finish.
                diag.RunAsync();
            }
        }

        public void Act(DiagnosticsModel model, string action)
        {
            model.ActAsync(action);
        }

        public void Export()
        {
            using (var dialog = new SaveFileDialog())
            {
                dialog.Filter = "Diagnostic Results|*.xml";
                dialog.DefaultExt = ".xml";
                // Local time, with an unpadded month, two-digit day and 24-hour clock; DefaultExt
                // adds ".xml".
                dialog.FileName = Environment.MachineName + "_Diagnostics_" + DateTime.Now.ToString("yyyy-M-dd_HH-mm-ss");
                // Cancelling leaves no file written.
                if (dialog.ShowDialog() != DialogResult.OK)
                    return;
                // The XML comes from a StringWriter and so declares utf-16; the file is written in it.
                File.WriteAllText(dialog.FileName, ToXml(), System.Text.Encoding.Unicode);
            }
        }

        private string ToXml()
        {
            var diagnosticResults = new List<DiagnosticResult>();
            foreach (var diag in DiagnosticsDataSource)
            {
                // Diagnostics without a result yet are left out, so exporting mid-run saves only
                // finished ones.
                if (diag.DiagnosticResult != null)
                {
                    diagnosticResults.Add(diag.DiagnosticResult);
                }
            }

            var xmlSerializer = new XmlSerializer(typeof(List<DiagnosticResult>));
            using (var stringWriter = new StringWriter())
            {
                xmlSerializer.Serialize(stringWriter, diagnosticResults);
                return stringWriter.ToString();
            }
        }
    }
}
