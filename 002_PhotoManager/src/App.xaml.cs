/*
 * Configures a WPF application on startup and handles its exit and unhandled errors. Startup
 * points logging and data at a per-user folder, holds a named mutex so only one instance runs,
 * migrates settings once and applies the chosen theme. The mutex stays in a field until Exit
 * closes it.
 */
using CyvaRia;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;

namespace PhotoManager
{
    public partial class App
    {
        /// <summary>
        /// The base path's "PhotoManager" segment is swapped for BrotherProgram, so both programs
        /// share one folder; a const is inlined, so using it above its declaration works.
        /// </summary>
        public static readonly string UserDirectory = Misc.UserDirectory.Replace("PhotoManager", BrotherProgram);
        /// <summary>
        /// Static initializers run in text order, so UserDirectory is already set here.
        /// </summary>
        public static readonly string DbPath = Path.Combine(UserDirectory, "PhotoManager.db");
        public const string BrotherProgram = "PhotoSelector";
        private System.Threading.Mutex mutex;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            Alerts.LogFile = Path.Combine(App.UserDirectory, "PhotoManager.log");
            // Lets |DataDirectory| in connection strings resolve to the user folder.
            System.AppDomain.CurrentDomain.SetData("DataDirectory", UserDirectory);
            Alerts.MsgBox = CyvaRia.AlertMsgBox.Show;

            // Check if only one running
            bool createdNew;
            // The field keeps the mutex held until exit.
            mutex = new System.Threading.Mutex(true, @"Contoso_PhotoManager_2015", out createdNew);
            if (!createdNew)
            {
                // Send to foreground
                if (!Wrappers.FindAndActivatePrevious())
                    CyvaRia.Alerts.Warning("Application already running");
                this.Shutdown();
                return;
            }

            // MustUpgrade is cleared and saved right after Upgrade, so previous-version settings
            // are carried over only once.
            if (PhotoManager.Properties.Settings.Default.MustUpgrade)
            {
                PhotoManager.Properties.Settings.Default.Upgrade();
                PhotoManager.Properties.Settings.Default.MustUpgrade = false;
                PhotoManager.Properties.Settings.Default.Save();
            }

            if (PhotoManager.Properties.Settings.Default.UserStyle != PhotoManager.Properties.Settings.Default.DefaultStyle)
            {
                SetUserStyle();
            }
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            mutex?.Close();
        }

        public static void SetUserStyle()
        {
            string uri = string.Format("pack://application:,,,/Resources;component/{0}Theme.xaml", PhotoManager.Properties.Settings.Default.UserStyle);
            // Clearing first replaces the whole application dictionary instead of merging the new
            // theme into the old one.
            Application.Current.Resources.Clear();
            Application.Current.Resources.Source = new System.Uri(uri);

        }

        private void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // This one COM error code is only logged and the app keeps running; any other
            // exception ends it with exit code 1.
            if (e.Exception is COMException comEx && comEx.ErrorCode == -2147221040)
            {
                // Ignore this error
                Alerts.Debug(e.Exception);
                e.Handled = true;
            }
            else
            {
                Alerts.Error(e.Exception);
                e.Handled = true;
                this.Shutdown(1);
            }
        }
    }
}
