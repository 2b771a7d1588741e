using System;
using System.Windows.Forms;

namespace PellaRen.Diagnostics.Utility
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new DiagnosticsForm());
        }
    }
}
