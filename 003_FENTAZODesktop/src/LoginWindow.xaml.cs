/*
 * Drives the sign-in dialog. It validates the inputs, signs in, looks up an active license,
 * registers this machine against that license, and then fills AppLicenseContext and closes with
 * DialogResult true. The stages depend on each other in this order: sign-in supplies the token and
 * user id for the license query, and the license supplies the id and installation limit for the PC
 * registration. Any stage that fails shows a message and returns with the window still open, so
 * the user can retry. Setting DialogResult assumes the window was opened with ShowDialog.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace FENTAZO_Desktop
{
    /// <summary>
    /// Ventana de inicio de sesión contra el backend (SaaS / PocketBase).
    /// </summary>
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// One service per window; the HttpClient it uses is static and shared across all service
        /// instances.
        /// </summary>
        private readonly PocketBaseLicenseService _service = new PocketBaseLicenseService();

        public LoginWindow()
        {
            InitializeComponent();
            TxtEmail.Focus();
        }

        /// <summary>
        /// async void event handler: each awaited stage has its own try/catch, so service
        /// exceptions become dialogs rather than escaping to the dispatcher.
        /// </summary>
        private async void BtnEntrar_Click(object sender, RoutedEventArgs e)
        {
            // Email is trimmed but the password is not, so leading or trailing spaces in the
            // password are sent as typed.
            var email = TxtEmail?.Text?.Trim();
            var password = TxtPassword?.Password;
            if (string.IsNullOrEmpty(email))
            {
                MessageBox.Show("Ingrese su correo electrónico.", "Inicio de sesión", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (string.IsNullOrEmpty(password))
            {
                MessageBox.Show("Ingrese su contraseña.", "Inicio de sesión", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Disabling both buttons and showing a wait cursor stops a second click from starting
            // a parallel login while requests are in flight. The finally block below restores them
            // on every exit path.
            BtnEntrar.IsEnabled = false;
            BtnCancel.IsEnabled = false;
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                string? token;
                string? userId;
                string displayName;
                string vendedor;
                try
                {
                    // ConfigureAwait(true) resumes on the UI thread, which the following
                    // MessageBox calls and control access require.
                    var signIn = await _service.SignInAsync(email!, password!).ConfigureAwait(true);
                    token = signIn.Token;
                    userId = signIn.UserId;
                    displayName = signIn.UserDisplayName ?? "";
                    vendedor = signIn.Vendedor ?? "";
                }
                catch (Exception ex)
                {
                    // ex.Message is either the server's error text or the service's fallback text,
                    // as chosen by TryParseError.
                    MessageBox.Show("No se pudo iniciar sesión: " + ex.Message, "Inicio de sesión", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                ActiveLicenseInfo? license;
                try
                {
                    license = await _service.GetActiveLicenseAsync(token!, userId!).ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error al obtener la licencia: " + ex.Message, "Licencia", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // A null license means no license record has expires_at at or after the current
                // time. A second, best-effort query then fetches the latest expiry date to make
                // the message more useful.
                if (license == null)
                {
                    var msg = "No tiene una licencia activa o su licencia ha vencido.";
                    try
                    {
                        // Any failure in this lookup is swallowed by the empty catch, so only the
                        // date line is dropped and the warning is still shown.
                        var lastExpires = await _service.GetLastLicenseExpiresAtAsync(token!, userId!).ConfigureAwait(true);
                        if (!string.IsNullOrEmpty(lastExpires))
                        {
                            // RoundtripKind keeps a trailing "Z" as DateTimeKind.Utc; such a value
                            // is converted to local time before formatting as dd/MM/yyyy. Values
                            // without zone information are formatted as parsed, and unparseable
                            // text adds no date at all.
                            if (DateTime.TryParse(lastExpires, null, System.Globalization.DateTimeStyles.RoundtripKind, out var dt))
                                msg += "\n\nVenció el " + (dt.Kind == DateTimeKind.Utc ? dt.ToLocalTime() : dt).ToString("dd/MM/yyyy") + ".";
                        }
                    }
                    catch { /* Opcional: no mostrar fecha */ }
                    msg += "\n\nPara renovar contacte su proveedor local.";
                    // The provider line is added only when the user record carries a non-blank
                    // vendedor value.
                    if (!string.IsNullOrWhiteSpace(vendedor))
                        msg += "\n\nProveedor: " + vendedor.Trim();
                    MessageBox.Show(msg, "Licencia", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // MachineId is a SHA-256 hex string derived from the registry MachineGuid plus the
                // machine name, or from the name alone. MachineName is sent along for display.
                var (machineId, machineName) = MachineIdHelper.GetMachineIdAndName();
                try
                {
                    // Either refreshes an existing registration for this machine or creates a new
                    // one if the license's installation count is below MaxInstallations. A refusal
                    // is shown as a warning and login stops.
                    await _service.EnsurePcRegistrationAsync(token!, license.LicenseId!, license.MaxInstallations, machineId, machineName).ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Registro de PC", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                var initials = GetInitialsFromDisplayName(displayName, email);
                // The license context is written only after every stage has succeeded. Set clamps
                // MaxDatabases to at least 1 and uppercases the initials, truncating them to two
                // characters.
                AppLicenseContext.Set(license.MaxDatabases, license.LicenseId, license.ExpiresAt, displayName, initials);
                DialogResult = true;
                Close();
            }
            finally
            {
                // Runs after early returns and after a successful Close alike, so the cursor
                // override never stays behind.
                BtnEntrar.IsEnabled = true;
                BtnCancel.IsEnabled = true;
                Mouse.OverrideCursor = null;
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Reports cancellation to the ShowDialog caller; AppLicenseContext is left untouched.
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Obtiene iniciales (2 letras) para el avatar a partir del nombre o email.
        /// </summary>
        private static string GetInitialsFromDisplayName(string? displayName, string? email)
        {
            // Initials come from the first letters of the first two words of the name. Examples:
            // "Ana María López" gives "AM", "Pedro" gives "PE", and "X" gives "X". With a blank
            // name the first two characters of the email are used, and when both are empty the
            // result is "?".
            var name = (displayName ?? "").Trim();
            if (name.Length > 0)
            {
                // Splitting with RemoveEmptyEntries means repeated spaces do not produce empty
                // words. Since name is trimmed and non-empty, parts always has at least one
                // element.
                var parts = name.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2)
                    return (parts[0][0].ToString() + parts[1][0].ToString()).ToUpperInvariant();
                if (parts[0].Length >= 2)
                    return parts[0].Substring(0, 2).ToUpperInvariant();
                return parts[0].ToUpperInvariant();
            }
            var e = (email ?? "").Trim();
            if (e.Length >= 2)
                return e.Substring(0, 2).ToUpperInvariant();
            return e.Length == 1 ? e.ToUpperInvariant() : "?";
        }
    }
}
