using PellaRen.Diagnostics.Framework;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading.Tasks;

namespace PellaRen.Diagnostics.Utility
{
    /// <summary>
    /// One grid row around a single check; raises PropertyChanged so the bound grid refreshes
    /// when a run or an action finishes.
    /// </summary>
    public class DiagnosticsModel : IDiagnosticsModel, INotifyPropertyChanged
    {
        private static readonly Bitmap RunningImage = CreateStatusImage(Color.Gray);
        private static readonly Bitmap PassedImage = CreateStatusImage(Color.Green);
        private static readonly Bitmap WarningImage = CreateStatusImage(Color.Orange);
        private static readonly Bitmap FailedImage = CreateStatusImage(Color.Red);

        private readonly IDiagnostic _diagnostic;

        public event PropertyChangedEventHandler PropertyChanged;

        public DiagnosticsModel(IDiagnostic diagnostic)
        {
            _diagnostic = diagnostic;
            Name = diagnostic.Name;
            Status = DiagnosticStatus.Running;
            Result = string.Empty;
            Message = string.Empty;
            Actions = diagnostic.Actions;
        }

        public string Name { get; }
        public DiagnosticStatus Status { get; private set; }
        public string Result { get; private set; }
        public string Message { get; private set; }
        public string[] Actions { get; private set; }
        public DiagnosticResult DiagnosticResult { get; private set; }

        public Bitmap StatusImage
        {
            get
            {
                switch (Status)
                {
                    case DiagnosticStatus.Passed:
                        return PassedImage;
                    case DiagnosticStatus.Warning:
                        return WarningImage;
                    case DiagnosticStatus.Failed:
                        return FailedImage;
                    default:
                        return RunningImage;
                }
            }
        }

        public Task RunAsync()
        {
            return RunAsync(_diagnostic.Evaluate);
        }

        public Task ActAsync(string action)
        {
            return RunAsync(() => _diagnostic.Act(action));
        }

        /// <summary>
        /// The check runs on a worker thread; the row is updated after the await, i.e. on the UI
        /// thread when started from the form. A check that throws is shown as a Failed row.
        /// </summary>
        private async Task RunAsync(Func<DiagnosticResult> check)
        {
            DiagnosticResult = null;
            SetResult(DiagnosticStatus.Running, DiagnosticStatus.Running.ToString(), string.Empty);

            DiagnosticResult result;
            try
            {
                result = await Task.Run(check);
            }
            catch (Exception e)
            {
                result = DiagnosticResult.FromException(Name, e);
            }

            DiagnosticResult = result;
            Actions = _diagnostic.Actions;
            SetResult(result.Status, result.Result, result.Message);
        }

        private void SetResult(DiagnosticStatus status, string result, string message)
        {
            Status = status;
            Result = result;
            Message = message;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        }

        private static Bitmap CreateStatusImage(Color color)
        {
            var image = new Bitmap(16, 16);
            using (var graphics = Graphics.FromImage(image))
            using (var brush = new SolidBrush(color))
            {
                graphics.FillEllipse(brush, 2, 2, 12, 12);
            }

            return image;
        }
    }
}
