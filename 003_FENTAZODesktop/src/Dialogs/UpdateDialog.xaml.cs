/*
 * Announces an available update and guides its download and installer launch. Progress comes from
 * UpdateService as a fraction and is shown as a whole percentage. While work is running, _busy
 * blocks closing. Success sets InstallerLaunched and a true DialogResult; a failure or a declined
 * installer start restores the buttons so the user can retry. Mandatory mode relabels the later
 * button "Salir" and removes its Escape key binding.
 */
using System;
using System.ComponentModel;
using System.Windows;
using FENTAZO_Desktop.Services.Update;

namespace FENTAZO_Desktop.Dialogs
{
    /// <summary>
    /// Aviso de una actualización disponible con descarga e instalación guiadas.
    /// </summary>
    public partial class UpdateDialog : Window
    {
        private readonly UpdateManifest _manifest;
        private readonly bool _mandatory;
        /// <summary>
        /// The token is passed to the download and cancelled when the window is allowed to close.
        /// </summary>
        private readonly System.Threading.CancellationTokenSource _cts = new();
        private bool _busy;
        public bool InstallerLaunched { get; private set; }

        public UpdateDialog(UpdateManifest manifest, bool mandatory)
        {
            InitializeComponent();
            _manifest  = manifest;
            _mandatory = mandatory;

            TxtVersions.Text = "Versión instalada: " + UpdateService.CurrentVersion +
                               "  →  nueva: " + manifest.Version;
            TxtNotes.Text = string.IsNullOrWhiteSpace(manifest.Notes)
                ? "Mejoras y correcciones."
                : manifest.Notes;

            if (mandatory)
            {
                TxtMandatory.Visibility = Visibility.Visible;
                BtnLater.Content        = "Salir";
                // With IsCancel off, Escape no longer triggers this button, so a mandatory update
                // cannot be dismissed by that key.
                BtnLater.IsCancel       = false;
            }
        }

        private async void BtnUpdate_Click(object sender, RoutedEventArgs e)
        {
            _busy = true;
            BtnUpdate.IsEnabled  = false;
            BtnLater.IsEnabled   = false;
            TxtHint.Visibility   = Visibility.Collapsed;
            Progress.Visibility  = Visibility.Visible;
            TxtStatus.Visibility = Visibility.Visible;
            TxtStatus.Text       = "Descargando actualización...";

            try
            {
                // Progress<T> created on the UI thread runs its callback there, so the controls
                // can be updated directly. A fraction of 0.427 shows as 42%, because the int cast
                // truncates.
                var progress = new Progress<double>(p =>
                {
                    Progress.Value = p;
                    TxtStatus.Text = "Descargando actualización... " + ((int)(p * 100)) + "%";
                });

                string installer = await UpdateService.DownloadAsync(_manifest, progress, _cts.Token);
                TxtStatus.Text = "Instalando... Acepte el permiso de administrador de Windows.";

                // A false result means the installer did not start, so execution falls through to
                // restore the window.
                if (UpdateService.LaunchInstaller(installer))
                {
                    InstallerLaunched = true;
                    // _busy is cleared before DialogResult is set, because setting it closes the
                    // window, and OnClosing would cancel that close while _busy is true.
                    _busy = false;
                    DialogResult = true;
                    return;
                }

                TxtStatus.Text = "No se inició la instalación (permiso de administrador cancelado). Puede intentarlo de nuevo.";
            }
            catch (Exception ex)
            {
                FileLogger.Error("[Update] Falló la actualización: " + ex.Message, ex);
                TxtStatus.Text = "No se pudo actualizar: " + ex.Message;
            }

            // Error o instalación cancelada: restaurar la ventana para reintentar.
            _busy = false;
            Progress.Visibility = Visibility.Collapsed;
            BtnUpdate.IsEnabled = true;
            BtnUpdate.Content   = "Reintentar";
            BtnLater.IsEnabled  = true;
        }

        private void BtnLater_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (_busy)
            {
                e.Cancel = true; // no abortar una descarga en curso
                return;
            }
            // Reached only when no download is running. It cancels the shared token as the window
            // closes.
            _cts.Cancel();
            base.OnClosing(e);
        }
    }
}
