/*
 * Hooks unhandled UI-thread exceptions at startup and shows each one in an error box instead of
 * ending the process.
 */
using System;
using System.Windows;

namespace TestTool
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // 捕获UI线程上的异常  
            this.DispatcherUnhandledException += App_DispatcherUnhandledException;
        }

        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // Marking the exception handled stops WPF from terminating. Exceptions on other
            // threads do not reach this handler.
            e.Handled = true;
            System.Windows.MessageBox.Show("An error occurred: " + e.Exception.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
