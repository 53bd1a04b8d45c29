using System;
using System.IO;
using System.Threading;
using System.Windows;

namespace UsageGlance
{
    internal static class Program
    {
        private static Mutex _singleInstance;

        [STAThread]
        private static void Main()
        {
            try
            {
                bool first;
                // The mutex is owned from creation, so a second launch sees first as false and
                // exits without showing any window.
                _singleInstance = new Mutex(true, "UsageGlance.SingleInstance.2", out first);
                if (!first)
                {
                    return;
                }

                var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
                var controller = new UsageWindowController();
                app.Run(controller.Window);
                GC.KeepAlive(_singleInstance);
            }
            catch (Exception error)
            {
                // Failures while writing the log file are swallowed so that the message box below
                // is still shown.
                try
                {
                    var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "UsageGlance");
                    Directory.CreateDirectory(folder);
                    File.WriteAllText(Path.Combine(folder, "native-startup-error.txt"), error.ToString());
                }
                catch
                {
                }

                MessageBox.Show(error.Message, "Usage Glance could not start", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
