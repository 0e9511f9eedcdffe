/*
 * Shows the local print queues in a list and offers actions on them: wipe the spool folder,
 * restart the print spooler, refresh, print a test page and show program info. Printers is bound
 * once as the list's source, and LoadPrinters refills it after every action that changes queue
 * state. Both spooler actions stop the "Spooler" service, wait up to ten seconds for each state
 * change, and then start it again. Each action catches its exceptions and reports them in a
 * message box instead of letting them end the program.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Printing;
using System.ServiceProcess;
using System.Windows;
using System.Linq;
using System.Windows.Media.Animation;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace MES.PrinterFixer
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The same instance stays bound to PrinterList; LoadPrinters clears and refills it, so the
        /// view updates without rebinding.
        /// </summary>
        public ObservableCollection<PrinterInfo> Printers { get; set; } = new ObservableCollection<PrinterInfo>();

        public MainWindow()
        {
            InitializeComponent();
            PrinterList.ItemsSource = Printers;
            LoadPrinters();

            // Fade-In für MainContent nach 2 Sekunden
            var fadeIn = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = new Duration(TimeSpan.FromSeconds(1)),
                BeginTime = TimeSpan.FromSeconds(2)
            };
            // Once it completes, the animation holds its final value of 1, so the content stays
            // visible.
            MainContent.BeginAnimation(OpacityProperty, fadeIn);
        }

        private void LoadPrinters()
        {
            // Clearing first makes each load a full snapshot, so queues that disappeared since the
            // last load drop out of the list.
            Printers.Clear();
            using var localPrintServer = new LocalPrintServer();
            using PrintQueueCollection printQueues = localPrintServer.GetPrintQueues();
            foreach (var queue in printQueues)
            {
                // Reloads the queue's cached properties so the status and job count reflect the
                // current state.
                queue.Refresh();
                Printers.Add(new PrinterInfo
                {
                    Name = queue.Name,
                    Status = queue.QueueStatus.ToString(),
                    QueueLength = queue.NumberOfJobs
                });
                queue.Dispose();
            }
        }

        private void ClearPrintJobs_Click(object sender, RoutedEventArgs e)
        {
            ClearPrintJobsBySpoolFolder();
        }

        /// <summary>
        /// Files are deleted only after the service reports Stopped. If that wait fails, the outer
        /// catch is reached before any file is touched and without a restart attempt.
        /// </summary>
        private void ClearPrintJobsBySpoolFolder()
        {
            try
            {
                using ServiceController service = new ServiceController("Spooler");

                // Spooler stoppen, falls er läuft
                if (service.Status != ServiceControllerStatus.Stopped)
                {
                    service.Stop();
                    // Throws a TimeoutException if the service is not stopped within ten seconds.
                    service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                }

                // Alle Dateien löschen im Spool-Ordner
                // The spool folder can be redirected in the registry; without that value it is the
                // default folder under the system directory, on whatever drive Windows is installed.
                string spoolFolder = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Print\Printers", "DefaultSpoolDirectory", null) as string
                    ?? Path.Combine(Environment.SystemDirectory, "spool", "PRINTERS");
                // Counts per-file failures so a single locked file does not abort the whole
                // cleanup.
                int failedFiles = 0;
                // If the folder does not exist, nothing is deleted and failedFiles stays 0, so the
                // success message is still shown.
                if (Directory.Exists(spoolFolder))
                {
                    // Only top-level files are listed; subfolders and their contents are left
                    // alone.
                    foreach (var file in Directory.GetFiles(spoolFolder))
                    {
                        // A file that cannot be deleted is skipped and counted, so the remaining
                        // files are still removed, the service is still restarted and the user is told.
                        try
                        {
                            File.Delete(file);
                        }
                        catch (Exception)
                        {
                            failedFiles++;
                        }
                    }
                }

                // Spooler wieder starten
                service.Start();
                // Throws after ten seconds if the service does not reach Running, so the outer
                // catch reports the error instead of the result.
                service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));

                // For example, two locked files give "2 Spool-Datei(en) konnten nicht gelöscht
                // werden.".
                MessageBox.Show(failedFiles == 0
                    ? "Alle Druckaufträge wurden gelöscht."
                    : $"{failedFiles} Spool-Datei(en) konnten nicht gelöscht werden.");
                LoadPrinters();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Fehler beim Löschen der Druckaufträge: " + ex.Message);
            }
        }

        private void InfoButton_Click(object sender, RoutedEventArgs e)
        {
            // Version can be null, so the text falls back to "unbekannt".
            string version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unbekannt";
            MessageBox.Show($"MES.PrinterFixer\r\nVersion: {version}\r\n\r\n" +
                            "Dieses Tool hilft beim Bereinigen von Druckproblemen, dem Neustart des Spoolerdienstes und dem Entfernen blockierender Druckaufträge.\r\n\r\n" +
                            "Das Hintergrundbild wurde mithilfe von Künstlicher Intelligenz generiert.\r\nEs zeigt die typische Frustration, die viele Menschen mit Druckern erleben – und wurde humorvoll überzeichnet mit einem Baseballschläger.\r\n\r\nBildidee & Konzept: Lukas\r\nGeneriert mit KI durch ChatGPT",
                            "Über dieses Programm",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
        }

        /// <summary>
        /// Purges only the selected printer's queue through the print API, rather than deleting
        /// every spool file.
        /// </summary>
        private void oldClearPrintJobs_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (PrinterList.SelectedItem is not PrinterInfo selected)
                {
                    MessageBox.Show("Bitte einen Drucker auswählen.");
                    return;
                }

                using var localPrintServer = new LocalPrintServer();
                using var printQueues = localPrintServer.GetPrintQueues();
                // Looked up again by name in a fresh enumeration because PrinterInfo holds only a
                // snapshot. The result is null if the printer vanished since the last load.
                using var queue = printQueues.FirstOrDefault(q => q.Name == selected.Name);
                if (queue == null)
                {
                    MessageBox.Show("Drucker nicht gefunden oder nicht erreichbar.");
                    return;
                }

                queue.Purge();
                MessageBox.Show($"Alle Aufträge für '{queue.Name}' wurden gelöscht.");
                LoadPrinters();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Fehler beim Löschen der Druckaufträge: " + ex.Message);
            }
        }

        private void RestartSpooler_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                using var service = new ServiceController("Spooler");
                // Stop is only sent when the service is not already stopped, so a stopped spooler
                // goes straight to Start.
                if (service.Status != ServiceControllerStatus.Stopped)
                {
                    service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                }
                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
                MessageBox.Show("Spooler wurde erfolgreich neu gestartet.");
                LoadPrinters();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Fehler beim Neustarten des Spooler-Dienstes: " + ex.Message);
            }
        }

        private void RefreshPrinters_Click(object sender, RoutedEventArgs e)
        {
            LoadPrinters();
        }

        private void PrintTestPage_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (PrinterList.SelectedItem is not PrinterInfo selected)
                {
                    MessageBox.Show("Bitte einen Drucker auswählen.");
                    return;
                }

                string printerName = selected.Name;
                // A double quote would end the quoted /n argument early, letting the rest of the
                // name be read as further arguments, so such names are refused.
                if (printerName.Contains('"'))
                {
                    MessageBox.Show("Ungültiger Druckername.");
                    return;
                }
                // PrintUIEntry with /k prints a test page on the printer named by /n.
                // UseShellExecute false starts rundll32 directly, and CreateNoWindow keeps it from
                // opening a console window.
                ProcessStartInfo psi = new ProcessStartInfo("rundll32.exe", $"printui.dll,PrintUIEntry /k /n \"{printerName}\"")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                Process.Start(psi);

                // Shown as soon as the process has started; nothing waits for rundll32 to finish,
                // so the message confirms only the launch.
                MessageBox.Show($"Testseite an {printerName} gesendet.");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Fehler beim Drucken der Testseite: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Snapshot of one queue taken in LoadPrinters. The properties raise no change notifications,
    /// so values change only when the list is rebuilt.
    /// </summary>
    public class PrinterInfo
    {
        public string Name { get; set; } = "";
        public string Status { get; set; } = "";
        public int QueueLength { get; set; }
    }
}
