/*
 * On startup, checks whether the process token holds the built-in Administrators role. If it does
 * not, the same executable is relaunched through the shell with the "runas" verb, which raises the
 * elevation prompt. This instance then shuts down whether or not the relaunch succeeded, so only
 * an elevated instance reaches the normal WPF startup and its window.
 */
using System;
using System.Windows;
using System.Security.Principal;
using System.Diagnostics;

namespace MES.PrinterFixer
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            if (!IsRunAsAdmin())
            {
                try
                {
                    ProcessStartInfo psi = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName)
                    {
                        Verb = "runas",
                        UseShellExecute = true
                    };
                    Process.Start(psi);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Start als Administrator abgebrochen.\n" + ex.Message, "Abbruch", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                // Reached after success, failure or a cancelled prompt, so the non-elevated
                // instance always exits here.
                Shutdown();
                return;
            }

            base.OnStartup(e);
        }

        private bool IsRunAsAdmin()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
        }
    }
}
