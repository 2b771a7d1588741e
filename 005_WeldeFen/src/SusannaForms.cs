using System;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;
using System.ServiceModel;
using System.Drawing.Drawing2D;
using WeldeFen.Resources;
using WeldeFen.Properties;
using System.Drawing.Printing;
using WeldeFen;

namespace WeldeFen
{
    /// <summary>
    /// Extensions needed to allow easier and safer invoking of multi-threaded functions.
    /// </summary>
    public static class ISynchronizeInvokeExtensions
    {
        /// <summary>
        /// Runs the action on the control's own thread when called from another thread, otherwise
        /// inline; the target is passed in so the lambda receives it typed.
        /// </summary>
        public static void Invoke<T>(this T t, Action<T> action) where T : ISynchronizeInvoke
        {
            if (t.InvokeRequired)
            {
                t.Invoke(action, new Object[] { t });
            }
            else
            {
                action(t);
            }
        }
    }

    /// <summary>
    /// This class is needed in the case where you would have 2 GUIs running at the same time.
    /// It would cause dual configuring and the program would crash.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
			
            // The Global prefix shares the mutex across login sessions, and it stays owned for as
            // long as Run keeps the form open.
            using (Mutex mutex = new Mutex(false, "Global\\" + appGuid))
            {
                // A zero timeout never waits: if another copy owns the mutex, this one exits
                // without showing a window.
                if (!mutex.WaitOne(0, false))
                {
                    return;
                }
                Application.EnableVisualStyles();
				Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new WeldeFen());
            }
        }
        private static string appGuid = "f7e220d5-2401-48e2-8e91-500977090da7";
    } 
}
