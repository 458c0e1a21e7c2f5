using System;
using System.Windows;
using System.Windows.Threading;

namespace ValraRel
{
    /// <summary>
    /// The start of the application: AppManager first, then the main window.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            try
            {
                AppManager.Startup();
            }
            catch (Exception exception)
            {
                // Without the configuration and the stage there is no main window to show.
                showException(exception);
                Shutdown();
                return;
            }

            // Window_Main reads AppManager.ViewModel, which Startup creates.
            MainWindow = new Window_Main();
            MainWindow.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // ShutDown needs the stage, which a failed Startup may not have created.
            if (AppManager.Stage != null)
            {
                AppManager.ShutDown();
            }
            base.OnExit(e);
        }

        /// <summary>
        /// An exception that reaches the UI thread is shown and the application goes on.
        /// </summary>
        private void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            showException(e.Exception);
            e.Handled = true;
        }

        private static void showException(Exception e)
        {
            MessageBox.Show(ValraRel.Properties.Resources.Message + ": " + e.Message + "\n\n" + ValraRel.Properties.Resources.StackTrace + ":\n" + e.StackTrace,
                ValraRel.Properties.Resources.UnhandledException);
        }
    }
}
