/*
 * Lets the user choose how many application closes pass between automatic database backups (1, 3
 * or 10) and how many backups to keep (1 to 10), stored through DatabaseBackupScheduler in the
 * window's ControlPlane. LoadSettings fills the controls from the stored values and shows the
 * close counter. Save writes both values and closes the window with DialogResult true. Run-now
 * first saves the same values, then copies the open company's database through
 * DatabaseInitializer.CreateOnCloseBackup, and on success resets the close counter to zero.
 */
using System;
using System.Windows;
using FENTAZO_Desktop;

namespace FENTAZO_Desktop
{
    public partial class DatabaseBackupSettingsWindow : Window
    {
        /// <summary>
        /// Created by the window itself and used for every read and write of the backup settings.
        /// </summary>
        private readonly ControlPlane _controlPlane;

        public DatabaseBackupSettingsWindow()
        {
            InitializeComponent();
            _controlPlane = new ControlPlane();
            LoadSettings();
        }

        private void LoadSettings()
        {
            cmbRetention.Items.Clear();
            // The items are boxed ints from 1 to 10. A boxed int compares by value, so a stored
            // retention of 5 selects item 5.
            for (int n = 1; n <= 10; n++)
            {
                cmbRetention.Items.Add(n);
            }

            int interval = DatabaseBackupScheduler.GetInterval(_controlPlane);
            int retention = DatabaseBackupScheduler.GetRetention(_controlPlane);
            int count = DatabaseBackupScheduler.GetCloseCount(_controlPlane);

            rbCada1.IsChecked = interval == 1;
            rbCada3.IsChecked = interval == 3;
            rbCada10.IsChecked = interval == 10;
            // A stored interval other than 1, 3 or 10 shows as "every 3", which matches the
            // fallback in SelectedInterval.
            if (rbCada1.IsChecked != true && rbCada3.IsChecked != true && rbCada10.IsChecked != true)
            {
                rbCada3.IsChecked = true;
            }

            // A stored retention outside 1 to 10 matches no item and leaves the combo unselected,
            // in which case SelectedRetention returns 5.
            cmbRetention.SelectedItem = retention;
            UpdateEstadoText(count, interval);
        }

        private void UpdateEstadoText(int closeCount, int interval)
        {
            if (closeCount == 0)
            {
                txtEstado.Text = "Contador de cierres: 0 (se reinicia al crear un backup).";
            }
            else
            {
                // Shows the counter against the interval, for example "2 de 3", using the interval
                // as passed even if it is not one of the three options.
                txtEstado.Text =
                    "Contador de cierres desde el último backup: " + closeCount + " de " + interval + ".";
            }
        }

        private int SelectedInterval()
        {
            if (rbCada1.IsChecked == true)
            {
                return 1;
            }

            if (rbCada10.IsChecked == true)
            {
                return 10;
            }

            // Any state other than the 1 or 10 buttons being checked gives 3.
            return 3;
        }

        private int SelectedRetention()
        {
            object item = cmbRetention.SelectedItem;
            // No selection or a non-int item gives 5. Otherwise the value passes through
            // NormalizeRetention.
            return item is int ? DatabaseBackupScheduler.NormalizeRetention((int)item) : 5;
        }

        private void btnGuardar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DatabaseBackupScheduler.SaveSettings(_controlPlane, SelectedInterval(), SelectedRetention());
                MessageBox.Show(
                    "Preferencias de backup guardadas.\n\n" +
                    "Se aplican a la base de la empresa abierta al cerrar FENTAZO Desktop.",
                    "Backup",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "No se pudieron guardar las preferencias: " + ex.Message,
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void btnEjecutarAhora_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string dbPath;
                try
                {
                    // GetDatabaseManager may throw InvalidOperationException, which the catch
                    // below handles. A null manager yields a null path through ?. and is caught by
                    // the check that follows.
                    dbPath = DatabaseAccessHelper.GetDatabaseManager()?.GetCurrentDatabasePath();
                }
                catch (InvalidOperationException ex)
                {
                    MessageBox.Show(
                        "Abra una empresa de QuickBooks antes de crear el backup.\n\n" + ex.Message,
                        "Backup",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                if (string.IsNullOrWhiteSpace(dbPath) || !System.IO.File.Exists(dbPath))
                {
                    MessageBox.Show(
                        "No hay una base de datos de empresa disponible para copiar.",
                        "Backup",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                int retention = SelectedRetention();
                // Saved before copying, so the chosen values are kept even if the backup fails.
                DatabaseBackupScheduler.SaveSettings(_controlPlane, SelectedInterval(), retention);

                // Disabled only for the duration of the synchronous call. It is re-enabled both
                // here and in the outer catch if the call throws.
                btnEjecutarAhora.IsEnabled = false;
                string path = DatabaseInitializer.CreateOnCloseBackup(dbPath, retention);
                btnEjecutarAhora.IsEnabled = true;

                // An empty or null result means the copy failed. In that case the counter is left
                // unchanged.
                if (string.IsNullOrEmpty(path))
                {
                    MessageBox.Show(
                        "No se pudo crear el backup. Revise el log de la aplicación.",
                        "Backup",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return;
                }

                // Resets the counter directly through the BackupOnCloseCount setting, so the next
                // automatic backup is counted from zero.
                _controlPlane.SetAppSetting("BackupOnCloseCount", "0");
                UpdateEstadoText(0, SelectedInterval());

                MessageBox.Show(
                    "Backup creado:\n" + path,
                    "Backup",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                btnEjecutarAhora.IsEnabled = true;
                MessageBox.Show(
                    "Error al crear el backup: " + ex.Message,
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void btnCancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
