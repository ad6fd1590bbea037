/*
 * Runs the application's main window: startup work, the login gate, the home dashboard, QuickBooks
 * connection handling, sidebar navigation and the AI chat drawer. The constructor creates the
 * QuickBooks SDK manager and fills the tax-deadline and home-summary cards. MainWindow_Loaded then
 * requires a login before it shows license data and starts the update check. Sidebar and home-tile
 * tags pass through SidebarMenu_MenuItemSelected, which first swaps the visible panel in
 * NavigateToView and then opens the matching window. Most handlers share qbManager and the
 * MultiTenantDatabaseService singleton, and OnClosed runs the backup check before it disconnects
 * and disposes the manager.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using FENTAZO_Desktop.Dialogs;
using FENTAZO_Desktop.Services.Update;
using FENTAZO_Desktop.QBSDK;
using ConfigurationManager = System.Configuration.ConfigurationManager;
using FENTAZO_Desktop.AI.Infrastructure;

namespace FENTAZO_Desktop
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created once in InitializeQBSDK and passed to most window openers. It stays null if the
        /// QBSDKManager constructor throws, and OnClosed disposes it and sets it back to null.
        /// </summary>
        private QBSDKManager qbManager;
        /// <summary>
        /// Holds the AI feature flags. The constructor, MainWindow_Loaded and the chat methods read
        /// EnableAiModule and EnableGlobalAiChat from it to decide what is visible and what may
        /// open.
        /// </summary>
        private readonly AiFeatureGate _aiFeatureGate;
        /// <summary>
        /// Built from the same feature gate and handed to both assistant controls in
        /// ConfigureAiAssistantContext. OnClosed calls Stop on it during shutdown.
        /// </summary>
        private readonly AiSidecarManager _aiSidecarManager;
        /// <summary>
        /// Becomes true only after ConfigureAiAssistantContext has configured both available
        /// controls without an exception, so ActivateAIAssistant and OpenGlobalChatDrawer can tell
        /// whether configuration must run again.
        /// </summary>
        private bool _aiConfigured;
        /// <summary>
        /// Tracked separately because it is set only when GlobalAiAssistantControl exists.
        /// OpenGlobalChatDrawer reconfigures while either this flag or _aiConfigured is false.
        /// </summary>
        private bool _globalAiConfigured;

        /// <summary>
        /// Gives read-only access to the same manager instance the window uses. It returns null if
        /// InitializeQBSDK failed to create the manager, and after OnClosed has released it.
        /// </summary>
        public QBSDKManager QBSDKManager
        {
            get { return qbManager; }
        }

        public MainWindow()
        {
            // InitializeComponent has to run first because every later step reads or writes named
            // XAML elements. The logger is started before InitializeQBSDK so that the SDK startup
            // messages are recorded.
            InitializeComponent();
            _aiFeatureGate = new AiFeatureGate();
            _aiSidecarManager = new AiSidecarManager(_aiFeatureGate);
            
            FileLogger.Initialize();
            FileLogger.Info("MainWindow inicializada - Aplicación iniciada");
            
            InitializeQBSDK();
            UpdateTaxDeadlines();
            RefreshHomeSummary();
            InitializeThemeButton();
            // The sidebar raises its own theme event, and the lambda reuses the click handler. It
            // passes a null sender and null args because ThemeToggleButton_Click reads neither.
            if (sidebarMenu != null) sidebarMenu.ThemeToggleRequested += (s, e) => ThemeToggleButton_Click(null, null);
            // The projection entry is shown only when the app setting equals true in any letter
            // case, such as True or TRUE. Any other value hides it, and so does a missing key,
            // which returns null.
            if (sidebarMenu != null)
                sidebarMenu.SetProjectionVisibility(
                    string.Equals(ConfigurationManager.AppSettings["EnableFiscalProjectionModule"],
                                  "true", StringComparison.OrdinalIgnoreCase));
            // The chat button needs both the module flag and the global-chat flag.
            // MainWindow_Loaded applies the same rule again after login.
            if (BtnGlobalAiChat != null)
                BtnGlobalAiChat.Visibility = _aiFeatureGate.EnableAiModule && _aiFeatureGate.EnableGlobalAiChat
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            SetVersionBadge();
        }
        
        /// <summary>
        /// Runs once the window has loaded. The login dialog is modal and owned by this window.
        /// ShowDialog returns a nullable bool, so both false and null shut the application down
        /// before any further setup runs.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Mostrar pantalla de login antes de habilitar funcionalidad
            var loginWindow = new LoginWindow { Owner = this };
            if (loginWindow.ShowDialog() != true)
            {
                // Si cierra sin loguearse, salir de la aplicación
                Application.Current.Shutdown();
                return;
            }

            // Actualizar avatar con iniciales del usuario logueado
            UpdateUserAvatar();

            // Mostrar info de licencia en el footer
            UpdateFooterLicenseInfo();

            // Buscar actualizaciones en background (OBLIGATORIO en etapa MVP).
            _ = CheckForUpdatesAsync();

            // The update check above is started without waiting on it, and CheckForUpdatesAsync
            // catches its own exceptions, so discarding the task loses no error. When the AI
            // module is off, the assistant view, the chat overlay and the chat button are all
            // collapsed. Otherwise only the chat button follows the global-chat flag.
            if (!_aiFeatureGate.EnableAiModule)
            {
                AIAssistantView.Visibility = Visibility.Collapsed;
                GlobalChatOverlay.Visibility = Visibility.Collapsed;
                if (BtnGlobalAiChat != null)
                    BtnGlobalAiChat.Visibility = Visibility.Collapsed;
            }
            else if (BtnGlobalAiChat != null)
            {
                BtnGlobalAiChat.Visibility = _aiFeatureGate.EnableGlobalAiChat
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Consulta el endpoint de actualizaciones y, si hay una versión nueva,
        /// muestra el aviso. Los errores solo se registran: no debe bloquear el uso diario.
        /// </summary>
        private async Task CheckForUpdatesAsync()
        {
            // Awaits UpdateService.CheckAsync with no cancellation. In WPF the continuation comes
            // back on the UI thread, so BorderUpdateAvailable and the dialog can be touched
            // directly afterwards. Every exception is reduced to a logged warning, so a failed
            // check leaves the application usable.
            try
            {
                var manifest = await UpdateService.CheckAsync(System.Threading.CancellationToken.None);
                // A null manifest means there is nothing to offer, so neither the footer badge nor
                // the dialog appears.
                if (manifest == null) return;

                // The manifest is stored so that the footer badge can reopen the same dialog later
                // through BorderUpdateAvailable_MouseLeftButtonUp.
                _pendingUpdate = manifest;
                if (BorderUpdateAvailable != null)
                    BorderUpdateAvailable.Visibility = Visibility.Visible;

                ShowUpdateDialog();
            }
            catch (Exception ex)
            {
                FileLogger.Warning("[Update] Error al buscar actualizaciones: " + ex.Message);
            }
        }

        /// <summary>
        /// Shows the update dialog for the stored manifest. It ends the application when the
        /// installer was launched or when UpdateRules.IsMandatory judges the manifest mandatory for
        /// UpdateService.CurrentVersion. In the mandatory case the application closes even if the
        /// user dismisses the dialog without installing.
        /// </summary>
        private void ShowUpdateDialog()
        {
            // Only CheckForUpdatesAsync sets this field. Until a manifest has been found it is
            // null, and a call here does nothing.
            var manifest = _pendingUpdate;
            if (manifest == null) return;
            bool mandatory = UpdateRules.IsMandatory(manifest, UpdateService.CurrentVersion);
            var dlg = new Dialogs.UpdateDialog(manifest, mandatory) { Owner = this };
            dlg.ShowDialog();
            if (dlg.InstallerLaunched || mandatory) Application.Current.Shutdown();
        }

        /// <summary>
        /// The footer badge becomes visible only after a manifest was found. Clicking it replays
        /// ShowUpdateDialog with that same manifest.
        /// </summary>
        private void BorderUpdateAvailable_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ShowUpdateDialog();
        }

        /// <summary>
        /// Actualiza el avatar con las iniciales del usuario logueado.
        /// </summary>
        private void UpdateUserAvatar()
        {
            // Reads the initials and the display name from AppLicenseContext after login. An empty
            // display name falls back to the generic tooltip, and any exception is swallowed, so
            // the avatar cannot stop startup.
            try
            {
                if (AvatarInitials != null)
                    AvatarInitials.Text = AppLicenseContext.UserInitials;
                if (AvatarBorder != null)
                    AvatarBorder.ToolTip = string.IsNullOrEmpty(AppLicenseContext.UserDisplayName)
                        ? "Usuario"
                        : AppLicenseContext.UserDisplayName;
            }
            catch { }
        }

        /// <summary>
        /// Muestra el vencimiento de la licencia en el badge del footer,
        /// con color según los días restantes (verde &gt; 30 días, naranja ≤ 30 días, rojo ≤ 7 días o vencida).
        /// </summary>
        private void UpdateFooterLicenseInfo()
        {
            // Turns AppLicenseContext.ExpiresAt into a footer badge that shows the date, a
            // relative phrase and a colour style. An empty value hides the badge, and so does one
            // that cannot be parsed. Any exception also hides it, including a style key that
            // FindResource cannot find.
            try
            {
                if (TxtLicenseExpiry == null || BorderLicenseExpiry == null) return;

                string expiresAt = AppLicenseContext.ExpiresAt;
                if (string.IsNullOrEmpty(expiresAt))
                {
                    BorderLicenseExpiry.Visibility = Visibility.Collapsed;
                    return;
                }

                // ExpiresAt llega en formato ISO. Si viene en UTC se convierte a local
                // para mostrar y calcular días restantes.
                if (!DateTime.TryParse(expiresAt, null, System.Globalization.DateTimeStyles.RoundtripKind, out var parsedUtc))
                {
                    BorderLicenseExpiry.Visibility = Visibility.Collapsed;
                    return;
                }

                // With RoundtripKind, a string ending in Z is parsed with Kind Utc, and only that
                // kind is moved to local time here. Values parsed with any other kind are used as
                // they are.
                var expiresLocal = parsedUtc.Kind == DateTimeKind.Utc
                    ? parsedUtc.ToLocalTime()
                    : parsedUtc;

                // Both sides are cut to midnight, so the time of day does not count. An expiry at
                // 23:00 tomorrow and one at 01:00 tomorrow both give daysLeft 1.
                var today = DateTime.Now.Date;
                var expiryDate = expiresLocal.Date;
                int daysLeft = (expiryDate - today).Days;

                string dateLabel = expiryDate.ToString("dd/MM/yyyy");
                string relative;
                // A negative count reads Vencida, zero reads Vence hoy, and one uses the singular
                // form. Any other count is spelled out, so daysLeft 12 gives "12 días restantes".
                if (daysLeft < 0) relative = "Vencida";
                else if (daysLeft == 0) relative = "Vence hoy";
                else if (daysLeft == 1) relative = "1 día restante";
                else relative = daysLeft + " días restantes";

                TxtLicenseExpiry.Text = $"Vence: {dateLabel} · {relative}";
                BorderLicenseExpiry.ToolTip = $"Licencia vence el {dateLabel} ({relative})";
                // The badge becomes visible only after its text and tooltip are filled. The style
                // chosen next depends only on daysLeft: negative counts and counts up to 7 get the
                // red badge, 8 to 30 get orange, and 31 or more get green. So 7 days is red and 8
                // days is orange.
                BorderLicenseExpiry.Visibility = Visibility.Visible;

                // Color del badge según días restantes.
                if (daysLeft < 0)
                    BorderLicenseExpiry.Style = (Style)FindResource("BadgeRedStyle");
                else if (daysLeft <= 7)
                    BorderLicenseExpiry.Style = (Style)FindResource("BadgeRedStyle");
                else if (daysLeft <= 30)
                    BorderLicenseExpiry.Style = (Style)FindResource("BadgeOrangeStyle");
                else
                    BorderLicenseExpiry.Style = (Style)FindResource("BadgeGreenStyle");
            }
            catch
            {
                // A failure anywhere above, for example a missing badge style, hides the badge
                // instead of leaving partial text on screen.
                if (BorderLicenseExpiry != null) BorderLicenseExpiry.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Shows the Major, Minor and Build parts of the executing assembly's version and leaves
        /// the revision out. Any failure, such as a null Version, leaves the badge text unchanged.
        /// </summary>
        private void SetVersionBadge()
        {
            try
            {
                if (TxtVersionBadge == null) return;
                Version v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                TxtVersionBadge.Text = $"FENTAZO v{v.Major}.{v.Minor}.{v.Build}";
            }
            catch { }
        }

        /// <summary>
        /// Creates the single QBSDKManager for the window and reports the outcome to the logger and
        /// the footer status. Creating the manager does not connect: the indicators are set to
        /// offline here, and btnConnect_Click makes the actual connection later.
        /// QBConnectionException is caught before the general Exception so that its ErrorType can
        /// be reported.
        /// </summary>
        private void InitializeQBSDK()
        {
            try
            {
                FileLogger.Debug("=== INICIALIZACIÓN DEL SDK ===");
                FileLogger.Debug("Cargando QuickBooks Desktop SDK...");
                
                AddResult("=== INICIALIZACIÓN DEL SDK ===\r\n");
                AddResult($"Timestamp: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\r\n");
                AddResult("Cargando QuickBooks Desktop SDK...\r\n\r\n");
                
                // Every later handler depends on this instance. If this constructor throws,
                // qbManager stays null, and the handlers that test for null show the connection
                // warning instead.
                qbManager = new QBSDKManager();
                UpdateStatus("SDK inicializado correctamente");
                
                FileLogger.Info("✓ SDK inicializado correctamente");
                AddResult("✓ SDK INICIALIZADO CORRECTAMENTE\r\n");
                AddResult("RequestProcessor: Listo\r\n");
                AddResult("qbXML Helper: Configurado\r\n");
                AddResult("Iterator Manager: Preparado\r\n");
                AddResult("================================================\r\n\r\n");
                
                FileLogger.Info("RequestProcessor: Listo");
                FileLogger.Info("qbXML Helper: Configurado");
                FileLogger.Info("Iterator Manager: Preparado");
                
                // Runs right after the manager is created and before any connect attempt, so the
                // report reflects that initial state.
                ShowConnectionDiagnostics();
                
                // Actualizar estado en menú lateral
                if (sidebarMenu != null) sidebarMenu.UpdateConnectionStatus(false);
                // Offline is set here; btnConnect_Click switches both indicators to online after a
                // successful Connect. UpdateSDKStatus also reloads the home summary through
                // UpdateLastSyncDisplay. The vendor sync that follows runs on the thread pool and
                // is not awaited, and SincronizarVendorsConBaseDatos catches and logs its own
                // failures.
                UpdateSDKStatus(false);

                // Sincronizar Vendors automáticamente al inicio
                Task.Run(async () => await SincronizarVendorsConBaseDatos());
            }
            catch (QBConnectionException qbEx)
            {
                FileLogger.Error($"Error crítico de SDK: {qbEx.ErrorType}", qbEx);
                UpdateStatus($"Error crítico de SDK: {qbEx.ErrorType}");
                
                AddResult($"✗ ERROR CRÍTICO DE SDK\r\n");
                AddResult($"Tipo: {qbEx.ErrorType}\r\n");
                AddResult($"Mensaje: {qbEx.Message}\r\n");
                AddResult($"💡 SOLUCIÓN: Verifique la instalación de QuickBooks\r\n");
                AddResult("================================================\r\n\r\n");
            }
            catch (Exception ex)
            {
                FileLogger.Error("Error inicializando SDK", ex);
                UpdateStatus($"Error inicializando SDK: {ex.Message}");
                
                AddResult($"✗ ERROR DE INICIALIZACIÓN\r\n");
                AddResult($"Mensaje: {ex.Message}\r\n");
                AddResult($"Tipo: {ex.GetType().Name}\r\n");
                AddResult($"💡 SOLUCIÓN: Contacte soporte técnico\r\n");
                AddResult("================================================\r\n\r\n");
            }
        }
        
        //INFO: Funcion para obtener las fechas fiscales formularios
        private void UpdateTaxDeadlines()
        {
            // Works out the days left until each recurring tax deadline and writes them to the
            // deadline cards. Each day-of-month deadline follows one rule: build the date in the
            // current month and, if it has already passed, move it one month on. A deadline that
            // falls today stays at 0 days, because only dates strictly before today roll forward.
            try
            {
                FileLogger.Debug("Actualizando obligaciones fiscales");
                
                DateTime today = DateTime.Today;

                // IR-1 is fixed on March 31. Once that date has passed, next year's date is used,
                // so on April 1 the count is 364 days, or 365 when the following February has 29
                // days.
                DateTime nextIR1Deadline = new DateTime(today.Year, 3, 31);
                if (nextIR1Deadline < today)
                {
                    nextIR1Deadline = nextIR1Deadline.AddYears(1);
                }
                int ir1Days = (nextIR1Deadline - today).Days;

                DateTime nextIR2Deadline = new DateTime(today.Year - 1, 12, 31);
                // The count runs from December 31 of the previous year, or of the current year once
                // that due date has passed. 120 days later is April 30 of the following year, or
                // April 29 when that February has 29 days.
                DateTime nextIR2DueDate = nextIR2Deadline.AddDays(120);
                if (nextIR2DueDate < today)
                {
                    nextIR2Deadline = nextIR2Deadline.AddYears(1);
                    nextIR2DueDate = nextIR2Deadline.AddDays(120);
                }
                // The IR-2 count runs to the due date 120 days after the base date, not to the
                // base December 31 itself.
                int ir2Days = (nextIR2DueDate - today).Days;

                // ACT uses the same base date and the same 120-day offset as the IR-2 due date, so
                // actDays always equals ir2Days.
                DateTime nextACTDeadline = nextIR2Deadline.AddDays(120);
                int actDays = (nextACTDeadline - today).Days;

                // IT-1 falls on day 20. If today is the 25th of a 31-day month, that date has
                // passed, so AddMonths(1) gives the 20th of next month, 26 days away.
                DateTime nextIT1Deadline = new DateTime(today.Year, today.Month, 20);
                if (nextIT1Deadline < today)
                {
                    nextIT1Deadline = nextIT1Deadline.AddMonths(1);
                }
                int it1Days = (nextIT1Deadline - today).Days;

                // IR-3 falls on day 10. On the 10th itself the count is 0; from the 11th it moves
                // to the 10th of next month.
                DateTime nextIR3Deadline = new DateTime(today.Year, today.Month, 10);
                if (nextIR3Deadline < today)
                {
                    nextIR3Deadline = nextIR3Deadline.AddMonths(1);
                }
                int ir3Days = (nextIR3Deadline - today).Days;

                // IR-17 shares the day-10 deadline with IR-3, so its count is copied rather than
                // worked out again.
                int ir17Days = ir3Days;

                // Day 15 drives the advance-payments card. UpdateNextDeadline fills the formats
                // card separately, using the same day.
                DateTime nextPagosDeadline = new DateTime(today.Year, today.Month, 15);
                if (nextPagosDeadline < today)
                {
                    nextPagosDeadline = nextPagosDeadline.AddMonths(1);
                }
                int pagosDays = (nextPagosDeadline - today).Days;
                
                // Actualizar la UI con los días restantes
                Dispatcher.Invoke(() =>
                {
                    txtIR1Days.Text = $"{ir1Days} días";
                    txtIR2Days.Text = $"{ir2Days} días";
                    txtACTDays.Text = $"{actDays} días";
                    txtIT1Days.Text = $"{it1Days} días";
                    txtIR3Days.Text = $"{ir3Days} días";
                    txtIR17Days.Text = $"{ir17Days} días";
                    txtPagosAnticipadosDays.Text = $"{pagosDays} días";
                });
                
                AddResult($"📅 Obligaciones fiscales actualizadas: IR-1={ir1Days}, IR-2={ir2Days}, ACT={actDays}, IT-1={it1Days}, IR-3={ir3Days}, IR-17={ir17Days}, Pagos={pagosDays}\r\n");
                // The header and the next-deadline card are refreshed right after.
                // UpdateNextDeadline works them out on its own, from the same monthly days.
                UpdateNextDeadline();
            }
            catch (Exception ex)
            {
                // A failure here, such as a missing text block, is logged only, and the cards keep
                // whatever text they already had.
                FileLogger.Warning($"Error actualizando obligaciones fiscales: {ex.Message}");
                AddResult($"✗ Error actualizando obligaciones fiscales: {ex.Message}\r\n");
            }
        }

        /// <summary>
        /// Home tiles reuse sidebar navigation. The tile's string Tag serves as the menu tag: the
        /// sidebar highlight moves first, then the same selection handler runs, so a tile and a
        /// menu entry with the same tag behave the same. Elements without a string Tag are ignored.
        /// </summary>
        private void HomeTile_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is string tag)
            {
                sidebarMenu?.SetActiveMenuItem(tag);
                SidebarMenu_MenuItemSelected(sender, tag);
            }
        }

        /// <summary>
        /// Recomputes the next-deadline card and reloads the saved-format summary.
        /// RefreshHomeSummary is async void, so this handler returns before the database read
        /// finishes.
        /// </summary>
        private void BtnHomeRefrescar_Click(object sender, RoutedEventArgs e)
        {
            UpdateNextDeadline();
            RefreshHomeSummary();
        }

        /// <summary>
        /// Inicio rediseñado: muestra el próximo vencimiento mensual (días 10, 15 y 20)
        /// y la fecha actual en el encabezado.
        /// </summary>
        private void UpdateNextDeadline()
        {
            // Picks whichever of the monthly deadline days 10, 15 and 20 comes next, and fills the
            // header date. The local Adjust moves a day that has already passed into next month.
            // On the 12th, day 10 becomes next month's 10th while 15 and 20 stay in this month, so
            // sorting by date picks day 15, three days away.
            try
            {
                var today = DateTime.Today;
                DateTime Adjust(int dia)
                {
                    var d = new DateTime(today.Year, today.Month, dia);
                    return d < today ? d.AddMonths(1) : d;
                }

                var vencimientos = new[]
                {
                    (Dia: 10, Texto: "IR-17 e IR-3"),
                    (Dia: 15, Texto: "Envío 606, 607, 608 y anticipos"),
                    (Dia: 20, Texto: "IT-1 (ITBIS)")
                };

                var siguiente = vencimientos
                    .Select(v => (v.Texto, Fecha: Adjust(v.Dia)))
                    .OrderBy(m => m.Fecha)
                    .First();

                int diasRestantes = (siguiente.Fecha - today).Days;
                // es-DO gives Spanish day and month names, and they come out in lower case. That
                // is why the header text below raises its first character.
                var cultura = new System.Globalization.CultureInfo("es-DO");

                if (TxtProximoVencimiento != null) TxtProximoVencimiento.Text = siguiente.Texto;
                // A count of 0 reads "vence hoy" and 1 reads "mañana". Any other count is spelled
                // out, for example "en 5 días".
                if (TxtProximoVencimientoDetalle != null)
                    TxtProximoVencimientoDetalle.Text =
                        siguiente.Fecha.ToString("dddd d 'de' MMMM", cultura) +
                        (diasRestantes == 0 ? " · vence hoy" : diasRestantes == 1 ? " · mañana" : $" · en {diasRestantes} días");

                // The formats card always counts to day 15, whichever deadline was picked as the
                // next one.
                if (txtFormatosDays != null)
                    txtFormatosDays.Text = $"{(Adjust(15) - today).Days} días";

                if (TxtHomeFecha != null)
                {
                    var fechaTxt = today.ToString("dddd d 'de' MMMM 'de' yyyy", cultura);
                    TxtHomeFecha.Text = char.ToUpper(fechaTxt[0]) + fechaTxt.Substring(1) + " · Integración fiscal para QuickBooks Desktop";
                }
            }
            catch (Exception ex)
            {
                // Errors go only to the debugger output, and the header cards keep their previous
                // text.
                System.Diagnostics.Debug.WriteLine("UpdateNextDeadline: " + ex.Message);
            }
        }

        /// <summary>
        /// Lee de la base de datos qué formatos ya están guardados del período a declarar
        /// (el mes anterior) y muestra el estado y el acceso directo a cada tarjeta.
        /// </summary>
        private async void RefreshHomeSummary()
        {
            // Shows which of the 606 and 607 formats are saved for the month just closed and
            // suggests the next step. Callers do not wait for it, because it is async void. If the
            // period text block is missing, nothing is updated.
            if (TxtPeriodoDeclarar == null) return;

            // Se declara el mes que acaba de cerrar.
            var periodo = DateTime.Today.AddMonths(-1);
            // AddMonths(-1) handles the year boundary: run in January, it gives December of the
            // previous year.
            int mes = periodo.Month, ano = periodo.Year;
            var cultura = new System.Globalization.CultureInfo("es-DO");
            string nombrePeriodo = periodo.ToString("MMMM yyyy", cultura);
            // The es-DO month name comes out in lower case, so its first letter is raised by hand
            // before it is shown.
            nombrePeriodo = char.ToUpper(nombrePeriodo[0]) + nombrePeriodo.Substring(1);
            TxtPeriodoDeclarar.Text = "Período a declarar · " + nombrePeriodo;

            DatabaseManager db;
            // GetDatabaseManager throws when no company database is ready. That exception and a
            // null result both lead to the connect suggestion instead of an error.
            try { db = DatabaseAccessHelper.GetDatabaseManager(); }
            catch { db = null; }

            if (db == null)
            {
                TxtPeriodoEstado.Text = "Conecte QuickBooks para ver qué formatos ya están guardados.";
                SetHomeSiguiente("Conectar QuickBooks", "Connect");
                return;
            }

            try
            {
                // Both lookups run on the thread pool so the window stays responsive. The await
                // resumes on the UI thread, which is what lets the text blocks below be written. A
                // null period list from either call is treated like a missing period.
                var datos = await Task.Run(() =>
                {
                    var p606 = db.GetFormato606Periodos()?.FirstOrDefault(p => p.Mes == mes && p.Ano == ano);
                    var p607 = db.GetFormato607Periodos()?.FirstOrDefault(p => p.Mes == mes && p.Ano == ano);
                    return (p606, p607);
                });

                var p606Guardado = datos.p606;
                var p607Guardado = datos.p607;

                SetEstadoFormato(IcoEstado606, p606Guardado != null);
                SetEstadoFormato(IcoEstado607, p607Guardado != null);

                // A saved 606 shows its invoiced total. An unsaved one shows "Sin guardar" and a
                // prompt to generate it, and the 607 card below follows the same pattern.
                TxtHomeCompras.Text = p606Guardado != null ? DashboardChartHelper.Money(p606Guardado.TotalFacturado) : "Sin guardar";
                TxtHomeComprasDet.Text = p606Guardado != null
                    ? $"{p606Guardado.TotalDocumentos:N0} comprobantes · ITBIS {DashboardChartHelper.Compact(p606Guardado.TotalITBIS)}"
                    : "Genere y guarde el 606";

                TxtHomeVentas.Text = p607Guardado != null ? DashboardChartHelper.Money(p607Guardado.TotalVentasLocal) : "Sin guardar";
                TxtHomeVentasDet.Text = p607Guardado != null
                    ? $"{p607Guardado.TotalDocumentos:N0} comprobantes · ITBIS {DashboardChartHelper.Compact(p607Guardado.TotalImpuestosLocal)}"
                    : "Genere y guarde el 607";

                // Net ITBIS needs both formats: the 607 local taxes minus the 606 ITBIS. For
                // example, 18,000 against 5,000 shows 13,000. If either format is missing, the
                // card shows a dash.
                TxtHomeItbisNeto.Text = (p606Guardado != null && p607Guardado != null)
                    ? DashboardChartHelper.Money(p607Guardado.TotalImpuestosLocal - p606Guardado.TotalITBIS)
                    : "—";
                // Withholdings come from the 606 alone: retained ITBIS plus the other retentions.
                // For example, 1,200 plus 800 gives 2,000.
                TxtHomeRetenciones.Text = p606Guardado != null
                    ? DashboardChartHelper.Money(p606Guardado.TotalITBISRetenido + p606Guardado.TotalRetenciones)
                    : "—";
                TxtHomeRetencionesDet.Text = p606Guardado != null
                    ? $"ITBIS {DashboardChartHelper.Compact(p606Guardado.TotalITBISRetenido)} · ISR {DashboardChartHelper.Compact(p606Guardado.TotalRetenciones)}"
                    : "ITBIS retenido + ISR (IR-17)";

                // Counts the saved formats, from 0 to 2. Only a count of 2 switches the message to
                // the review prompt.
                int guardados = (p606Guardado != null ? 1 : 0) + (p607Guardado != null ? 1 : 0);
                TxtPeriodoEstado.Text = guardados == 2
                    ? "606 y 607 guardados. Revise el borrador del IT-1 y el IR-17 antes de presentar."
                    : $"{guardados} de 2 formatos guardados en la base de datos.";

                // Próximo paso sugerido según lo que falta.
                if (p606Guardado == null)
                    SetHomeSiguiente($"Generar y guardar el 606 de {nombrePeriodo}", "Generate606");
                else if (p607Guardado == null)
                    SetHomeSiguiente($"Generar y guardar el 607 de {nombrePeriodo}", "Generate607");
                else
                    SetHomeSiguiente("Revisar el borrador del IT-1", "IT1");
            }
            catch (Exception ex)
            {
                // A failure during the read only changes the status line. The cards keep whatever
                // they showed before.
                TxtPeriodoEstado.Text = "No se pudo leer el estado del período: " + ex.Message;
            }
        }

        /// <summary>Pinta el indicador de estado de una tarjeta: check verde si el formato está guardado.</summary>
        private static void SetEstadoFormato(TextBlock icono, bool guardado)
        {
            // Derives the glyph, the brush and the tooltip from one flag. ColorConverter parses
            // the hex string into a Color each time this runs.
            icono.Text = guardado ? "\uE73E" : "\uE7BA"; // CheckMark / Warning
            icono.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(guardado ? "#2CA01C" : "#E85D2A"));
            icono.ToolTip = guardado ? "Guardado en la base de datos" : "Aún no guardado";
        }

        /// <summary>
        /// Stores the menu tag on the home button so that it can later be routed like a sidebar
        /// tag. Only the Connect tag changes the caption; every other tag reads Ir.
        /// </summary>
        private void SetHomeSiguiente(string texto, string menuTag)
        {
            TxtHomeSiguiente.Text = texto;
            BtnHomeSiguiente.Tag = menuTag;
            BtnHomeSiguiente.Content = (menuTag == "Connect") ? "Conectar" : "Ir";
        }
        
        /// <summary>
        /// Makes sure a company database exists and then connects to QuickBooks. If the
        /// multi-tenant database is not yet initialized, it connects first so that the real company
        /// can key the database, and falls back to InitializeWithoutQB when Connect returns false.
        /// The second block connects only if needed and re-runs Initialize with the live manager.
        /// Both catch blocks still create a database without QuickBooks when none exists.
        /// </summary>
        private void btnConnect_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                FileLogger.Separator("INICIO CONEXIÓN QUICKBOOKS");
                FileLogger.Info("Usuario inició conexión a QuickBooks Desktop");
                
                UpdateStatus("Conectando a QuickBooks...");
                
                AddResult("=== INTENTANDO CONEXIÓN A QUICKBOOKS ===\r\n");
                AddResult($"Timestamp: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\r\n");
                AddResult("Aplicando estrategias de conexión según mejores prácticas...\r\n\r\n");
                
                // Inicializar la base de datos multi-tenant si aún no lo está
                if (!MultiTenantDatabaseService.Instance.IsInitialized)
                {
                    FileLogger.Info("Base de datos no inicializada - inicializando ahora");
                    AddResult("=== INICIALIZANDO BASE DE DATOS ===\r\n");
                    
                    try
                    {
                        // Primero conectar a QB para obtener info de empresa real
                        bool qbConnectedForInit = qbManager.Connect();
                        
                        if (qbConnectedForInit)
                        {
                            FileLogger.Info("Conexión QB exitosa - inicializando con empresa real");
                            AddResult("✓ Conexión QuickBooks establecida\r\n");
                            // Initialize reads the company from the connected manager. Afterwards,
                            // CurrentCompanyKey names the database in use, as the log lines show.
                            MultiTenantDatabaseService.Instance.Initialize(qbManager);
                            AddResult($"✓ Base de datos inicializada con empresa: {MultiTenantDatabaseService.Instance.CurrentCompanyKey}\r\n");
                            FileLogger.Info($"Base de datos inicializada - Empresa: {MultiTenantDatabaseService.Instance.CurrentCompanyKey}");
                        }
                        else
                        {
                            FileLogger.Warning("Conexión QB falló - inicializando con empresa por defecto");
                            AddResult("⚠ Conexión QuickBooks no disponible\r\n");
                            MultiTenantDatabaseService.Instance.InitializeWithoutQB();
                            AddResult($"✓ Base de datos inicializada con empresa por defecto: {MultiTenantDatabaseService.Instance.CurrentCompanyKey}\r\n");
                            FileLogger.Info($"Base de datos inicializada sin QB - Empresa por defecto: {MultiTenantDatabaseService.Instance.CurrentCompanyKey}");
                        }
                        
                        UpdateDatabaseInfoInFooter();
                        AddResult("================================================\r\n\r\n");
                    }
                    catch (Exception baseEx)
                    {
                        FileLogger.Error("Error inicializando base de datos: " + baseEx.Message, baseEx);
                        AddResult("✗ Error: No se pudo inicializar base de datos\r\n");
                        AddResult("  Razón: " + baseEx.Message + "\r\n");
                        AddResult("================================================\r\n\r\n");
                        UpdateStatus("Error al inicializar base de datos");
                        // A database failure ends the handler before the connection block below,
                        // leaving the error message in the status footer.
                        return;
                    }
                }
                else
                {
                    FileLogger.Debug("Base de datos ya está inicializada");
                    AddResult("✓ Base de datos ya inicializada\r\n");
                }
                
                // Ahora conectar a QuickBooks si no está conectado
                if (!qbManager.IsConnected)
                {
                    // Reached when the database was already initialized, or when the earlier
                    // Connect did not leave the manager connected. When the first block did
                    // connect, the already-connected branch runs instead.
                    FileLogger.Debug("Intentando conectar a QuickBooks");
                    bool connected = qbManager.Connect();
                    
                    if (connected)
                    {
                        FileLogger.Info("✓ Conexión a QuickBooks establecida exitosamente");
                        
                        // Actualizar estado visual en sidebar y header
                        if (sidebarMenu != null) sidebarMenu.UpdateConnectionStatus(true);
                        UpdateSDKStatus(true);
                        UpdateStatus("Conectado exitosamente a QuickBooks");
                        
                        AddResult("✓ CONEXIÓN QUICKBOOKS EXITOSA\r\n");
                        AddResult("QuickBooks Desktop está listo para recibir consultas qbXML\r\n");
                        
                        // Re-inicializar BD con empresa real de QB si se había inicializado sin QB
                        if (MultiTenantDatabaseService.Instance.IsInitialized)
                        {
                            try
                            {
                                // The key is read before re-initializing, so that a switch from
                                // the default company to the real one can be detected and logged.
                                var currentCompanyKey = MultiTenantDatabaseService.Instance.CurrentCompanyKey;
                                MultiTenantDatabaseService.Instance.Initialize(qbManager);
                                var newCompanyKey = MultiTenantDatabaseService.Instance.CurrentCompanyKey;
                                
                                if (currentCompanyKey != newCompanyKey)
                                {
                                    AddResult($"✓ Base de datos actualizada a empresa: {newCompanyKey}\r\n");
                                    FileLogger.Info($"Base de datos actualizada de {currentCompanyKey} a {newCompanyKey}");
                                }
                                
                                // The footer is refreshed even when the key did not change.
                                UpdateDatabaseInfoInFooter();
                            }
                            catch (Exception dbEx)
                            {
                                // A failed re-initialization keeps the earlier database, and the
                                // QuickBooks connection itself stays up.
                                FileLogger.Warning("No se pudo re-inicializar BD con empresa QB: " + dbEx.Message);
                                AddResult("⚠ Advertencia: Base de datos mantiene empresa por defecto\r\n");
                            }
                        }

                        AddResult("================================================\r\n\r\n");
                    }
                    else
                    {
                        FileLogger.Warning("No se pudo establecer conexión a QuickBooks");
                        UpdateStatus("Error al conectar a QuickBooks");
                        AddResult("⚠ Advertencia: No se pudo establecer conexión a QuickBooks\r\n");
                        AddResult("La aplicación puede funcionar con base de datos local\r\n");
                        AddResult("================================================\r\n\r\n");
                    }
                }
                else
                {
                    // When already connected, only the indicators and the status are applied
                    // again; no new Connect call is made.
                    FileLogger.Debug("Ya hay conexión activa a QuickBooks");
                    AddResult("✓ Ya hay conexión activa a QuickBooks\r\n");
                    AddResult("================================================\r\n\r\n");
                    
                    if (sidebarMenu != null) sidebarMenu.UpdateConnectionStatus(true);
                    UpdateSDKStatus(true);
                    UpdateStatus("Conectado a QuickBooks");
                }
            }
            catch (QBConnectionException qbEx)
            {
                // QBConnectionException is matched before the general catch. Both paths create a
                // database without QuickBooks when none exists yet, and a failure there is only
                // logged.
                FileLogger.Error($"Error de conexión QuickBooks - Tipo: {qbEx.ErrorType}", qbEx);
                UpdateStatus($"Error de conexión: {qbEx.ErrorType}");
                
                AddResult($"✗ ERROR DE CONEXIÓN: {qbEx.ErrorType}\r\n");
                AddResult($"  Mensaje: {qbEx.Message}\r\n");
                AddResult("================================================\r\n\r\n");
                
                // Inicializar BD sin QB incluso si hay error de conexión
                if (!MultiTenantDatabaseService.Instance.IsInitialized)
                {
                    try
                    {
                        FileLogger.Info("Inicializando BD sin QB debido a error de conexión");
                        MultiTenantDatabaseService.Instance.InitializeWithoutQB();
                        UpdateDatabaseInfoInFooter();
                    }
                    catch (Exception dbEx)
                    {
                        FileLogger.Error("Error inicializando BD sin QB: " + dbEx.Message, dbEx);
                    }
                }
            }
            catch (Exception ex)
            {
                FileLogger.Error("Error inesperado en btnConnect_Click: " + ex.Message, ex);
                UpdateStatus("Error inesperado");
                AddResult($"✗ ERROR INESPERADO: {ex.Message}\r\n");
                AddResult("================================================\r\n\r\n");

                // Inicializar BD sin QB incluso si hay error
                if (!MultiTenantDatabaseService.Instance.IsInitialized)
                {
                    try
                    {
                        FileLogger.Info("Inicializando BD sin QB debido a error inesperado");
                        MultiTenantDatabaseService.Instance.InitializeWithoutQB();
                        UpdateDatabaseInfoInFooter();
                    }
                    catch (Exception dbEx)
                    {
                        FileLogger.Error("Error inicializando BD sin QB: " + dbEx.Message, dbEx);
                    }
                }
            }
        }
        
        /// <summary>
        /// Disconnects the shared manager and marks the sidebar and the header offline. If
        /// Disconnect throws, the catch reports the error and the indicators are not switched to
        /// offline. A QBConnectionException is reported as a warning about a partial disconnection.
        /// </summary>
        private void btnDisconnect_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                FileLogger.Separator("DESCONEXIÓN QUICKBOOKS");
                FileLogger.Info("Usuario inició desconexión de QuickBooks Desktop");
                
                UpdateStatus("Desconectando...");
                
                AddResult("=== DESCONECTANDO DE QUICKBOOKS ===\r\n");
                AddResult($"Timestamp: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\r\n");
                AddResult("Cerrando sesión y limpiando recursos...\r\n\r\n");
                
                // With a null manager this throws a NullReferenceException, which the general
                // catch reports as a critical error.
                qbManager.Disconnect();
                FileLogger.Info("Desconexión de QuickBooks completada exitosamente");
                
                // Actualizar estado visual
                if (sidebarMenu != null) sidebarMenu.UpdateConnectionStatus(false);
                UpdateSDKStatus(false);
                UpdateStatus("Desconectado de QuickBooks");
                
                AddResult("✓ DESCONEXIÓN EXITOSA\r\n");
                AddResult("Recursos liberados correctamente\r\n");
                AddResult("================================================\r\n\r\n");
            }
            catch (QBConnectionException qbEx)
            {
                FileLogger.Warning($"Advertencia al desconectar: {qbEx.ErrorType} - {qbEx.Message}");
                UpdateStatus($"Advertencia al desconectar: {qbEx.ErrorType}");
                
                AddResult($"⚠ ADVERTENCIA AL DESCONECTAR\r\n");
                AddResult($"Tipo: {qbEx.ErrorType}\r\n");
                AddResult($"Mensaje: {qbEx.Message}\r\n");
                AddResult($"Nota: La desconexión se completó parcialmente\r\n");
                AddResult("================================================\r\n\r\n");
            }
            catch (Exception ex)
            {
                FileLogger.Error("Error crítico al desconectar", ex);
                UpdateStatus($"Error crítico al desconectar: {ex.Message}");
                
                AddResult($"✗ ERROR CRÍTICO AL DESCONECTAR\r\n");
                AddResult($"Mensaje: {ex.Message}\r\n");
                AddResult($"Tipo: {ex.GetType().Name}\r\n");
                AddResult($"💡 SOLUCIÓN: Reinicie la aplicación si es necesario\r\n");
                AddResult("================================================\r\n\r\n");
            }
        }
        
        /// <summary>
        /// Opens the 607 invoice query window, but only when there is a live connection.
        /// </summary>
        private void btnInvoiceQuery_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                UpdateStatus("Abriendo generador de formato 607...");
                
                AddResult("=== ABRIENDO GENERADOR DE FORMATO 607 ===\r\n");
                AddResult($"Timestamp: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\r\n");
                AddResult("Abriendo ventana independiente de consulta de facturas...\r\n\r\n");
                
                // The null check covers a manager that failed to start; a null manager and a
                // disconnected one get the same warning box.
                if (qbManager == null || !qbManager.IsConnected)
                {
                    MessageBox.Show("No hay conexión activa con QuickBooks. Por favor, conecte primero.", 
                                  "Conexión Requerida", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                
                FileLogger.Info("Abriendo ventana InvoiceQueryWindow (Formato 607)");
                // Show lets the user keep working in the main window. As an owned window, WPF
                // keeps it above this window and closes it together with it.
                var invoiceQueryWindow = new InvoiceQueryWindow(qbManager);
                invoiceQueryWindow.Owner = this;
                invoiceQueryWindow.Show();
                
                FileLogger.Info("✓ Ventana InvoiceQueryWindow (Formato 607) abierta exitosamente");
                
                AddResult("✓ GENERADOR DE FORMATO 607 ABIERTO\r\n");
                AddResult("La ventana de consulta de facturas se ha abierto correctamente.\r\n");
                AddResult("Use esta ventana para consultar facturas y notas de crédito por rango de fechas.\r\n");
                AddResult("================================================\r\n\r\n");
                
                UpdateStatus("Generador de formato 607 abierto");
            }
            catch (Exception ex)
            {
                FileLogger.Error("Error abriendo generador de formato 607", ex);
                UpdateStatus($"Error abriendo generador de formato 607: {ex.Message}");
                
                AddResult($"✗ ERROR ABRIENDO GENERADOR DE FORMATO 607\r\n");
                AddResult($"Mensaje: {ex.Message}\r\n");
                AddResult($"Tipo: {ex.GetType().Name}\r\n");
                AddResult($"💡 SOLUCIÓN: Verifique que todos los archivos estén presentes\r\n");
                AddResult("================================================\r\n\r\n");
            }
        }
        
        /// <summary>
        /// The home card opens the modeless 606 window through GenerateFormato606.
        /// btnFormato606_Click opens the modal configuration dialog instead.
        /// </summary>
        private void CardFormato606_Click(object sender, RoutedEventArgs e)
        {
            GenerateFormato606();
        }
        
        /// <summary>
        /// Opens Formato606ConfigWindow modally. The lines after ShowDialog run only once the user
        /// closes it, which is why they log it as closed.
        /// </summary>
        private void btnFormato606_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                FileLogger.Info("Abriendo ventana Formato606ConfigWindow");
                UpdateStatus("Abriendo generador de formato 606...");
                
                AddResult("=== ABRIENDO GENERADOR DE FORMATO 606 ===\r\n");
                AddResult($"Timestamp: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\r\n");
                AddResult("Abriendo ventana de configuración de Formato 606...\r\n\r\n");
                
                if (qbManager == null || !qbManager.IsConnected)
                {
                    FileLogger.Warning("Intento de abrir Formato 606 sin conexión a QuickBooks");
                    MessageBox.Show("No hay conexión activa con QuickBooks. Por favor, conecte primero.", 
                                  "Conexión Requerida", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                
                Formato606ConfigWindow configWindow = new Formato606ConfigWindow(qbManager);
                configWindow.Owner = this;
                configWindow.ShowDialog();
                
                FileLogger.Info("✓ Ventana Formato606ConfigWindow cerrada");
                AddResult("✓ Ventana de Formato 606 cerrada\r\n");
                AddResult("================================================\r\n\r\n");
                
                UpdateStatus("Generador de formato 606 cerrado");
            }
            catch (Exception ex)
            {
                FileLogger.Error("Error abriendo generador de formato 606", ex);
                UpdateStatus($"Error abriendo generador de formato 606: {ex.Message}");
                
                AddResult($"✗ ERROR ABRIENDO GENERADOR DE FORMATO 606\r\n");
                AddResult($"Mensaje: {ex.Message}\r\n");
                AddResult($"Tipo: {ex.GetType().Name}\r\n");
                AddResult($"💡 SOLUCIÓN: Verifique que todos los archivos estén presentes\r\n");
                AddResult("================================================\r\n\r\n");
            }
        }
        
        /// <summary>
        /// Opens IT1Window modally with the current company database. GetDatabaseManager reports a
        /// missing multi-tenant database with InvalidOperationException. The inner catch handles
        /// that case in the status footer without a message box, while any other failure reaches
        /// the outer catch, which also shows one.
        /// </summary>
        private void btnIT1_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                FileLogger.Info("Abriendo ventana IT1Window");
                UpdateStatus("Abriendo IT-1 Window...");
                
                AddResult("=== ABRIENDO IT-1 WINDOW ===\r\n");
                AddResult($"Timestamp: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\r\n");
                AddResult("Iniciando ventana IT-1...\r\n\r\n");
                
                // Usar DatabaseManager multi-tenant
                try
                {
                    var dbManager = DatabaseAccessHelper.GetDatabaseManager();
                    System.Diagnostics.Debug.WriteLine("✓ btnIT1_Click: Usando DatabaseManager multi-tenant");
                    FileLogger.Debug("Usando DatabaseManager multi-tenant para IT-1");
                    
                    IT1Window it1Window = new IT1Window(dbManager);
                    it1Window.Owner = this;
                    it1Window.ShowDialog();

                    FileLogger.Info("✓ Ventana IT-1 cerrada");
                    AddResult("✓ Ventana IT-1 cerrada\r\n");
                    AddResult("================================================\r\n\r\n");
                    
                    UpdateStatus("IT-1 Window cerrado");
                }
                catch (InvalidOperationException dbEx)
                {
                    FileLogger.Warning("Sistema multi-tenant no disponible: " + dbEx.Message);
                    AddResult($"⚠ Sistema multi-tenant no disponible: {dbEx.Message}\r\n");
                    AddResult("Debe conectar a QuickBooks primero para usar IT-1\r\n");
                    AddResult("================================================\r\n\r\n");
                    UpdateStatus("Error: Sistema multi-tenant no disponible");
                }
            }
            catch (Exception ex)
            {
                FileLogger.Error("Error abriendo IT-1 Window", ex);
                UpdateStatus($"Error abriendo IT-1 Window: {ex.Message}");
                
                AddResult($"✗ ERROR ABRIENDO IT-1 WINDOW\r\n");
                AddResult($"Mensaje: {ex.Message}\r\n");
                AddResult($"Tipo: {ex.GetType().Name}\r\n");
                AddResult($"💡 SOLUCIÓN: Verifique que la base de datos esté inicializada\r\n");
                AddResult("================================================\r\n\r\n");
                
                MessageBox.Show($"Error abriendo IT-1 Window: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        /// <summary>
        /// Follows the same two-level pattern as btnIT1_Click for the company settings window,
        /// except that no message box appears on failure.
        /// </summary>
        private void btnCompanySettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                FileLogger.Info("Abriendo ventana CompanySettingsWindow");
                UpdateStatus("Abriendo configuración de empresa...");
                
                AddResult("=== ABRIENDO CONFIGURACIÓN DE EMPRESA ===\r\n");
                AddResult($"Timestamp: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\r\n");
                AddResult("Iniciando ventana de configuración de empresa...\r\n\r\n");
                
                // Usar DatabaseManager multi-tenant
                try
                {
                    var dbManager = DatabaseAccessHelper.GetDatabaseManager();
                    System.Diagnostics.Debug.WriteLine("✓ btnCompanySettings_Click: Usando DatabaseManager multi-tenant");
                    FileLogger.Debug("Usando DatabaseManager multi-tenant para configuración de empresa");
                    
                    CompanySettingsWindow companySettingsWindow = new CompanySettingsWindow(dbManager);
                    companySettingsWindow.Owner = this;
                    companySettingsWindow.ShowDialog();
                    
                    FileLogger.Info("✓ Ventana de configuración de empresa cerrada");
                    AddResult("✓ Ventana de configuración de empresa cerrada\r\n");
                    AddResult("================================================\r\n\r\n");
                    
                    UpdateStatus("Configuración de empresa cerrada");
                }
                catch (InvalidOperationException dbEx)
                {
                    AddResult($"⚠ Sistema multi-tenant no disponible: {dbEx.Message}\r\n");
                    AddResult("Debe conectar a QuickBooks primero para configurar empresa\r\n");
                    AddResult("================================================\r\n\r\n");
                    UpdateStatus("Error: Sistema multi-tenant no disponible");
                }
            }
            catch (Exception ex)
            {
                UpdateStatus($"Error abriendo configuración de empresa: {ex.Message}");
                
                AddResult($"✗ ERROR ABRIENDO CONFIGURACIÓN DE EMPRESA\r\n");
                AddResult($"Mensaje: {ex.Message}\r\n");
                AddResult($"Tipo: {ex.GetType().Name}\r\n");
                AddResult($"💡 SOLUCIÓN: Verifique que la base de datos esté disponible\r\n");
                AddResult("================================================\r\n\r\n");
            }
        }
        
        /// <summary>
        /// Opens the 607 dashboard modally. The window takes no manager or database argument, so no
        /// connection check is made first.
        /// </summary>
        private void btnDashboard607_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                UpdateStatus("Abriendo Dashboard 607...");
                
                AddResult("=== ABRIENDO DASHBOARD 607 ===\r\n");
                AddResult($"Timestamp: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\r\n");
                AddResult("Iniciando dashboard del Formato 607...\r\n\r\n");
                
                var dashboardWindow = new Dashboard607Window();
                dashboardWindow.Owner = this;
                dashboardWindow.ShowDialog();
                
                AddResult("✓ Dashboard 607 cerrado\r\n");
                AddResult("================================================\r\n\r\n");
                
                UpdateStatus("Dashboard 607 cerrado");
            }
            catch (Exception ex)
            {
                UpdateStatus($"Error abriendo dashboard 607: {ex.Message}");
                
                AddResult($"✗ ERROR ABRIENDO DASHBOARD 607\r\n");
                AddResult($"Mensaje: {ex.Message}\r\n");
                AddResult($"Tipo: {ex.GetType().Name}\r\n");
                AddResult($"💡 SOLUCIÓN: Verifique que todos los archivos estén presentes\r\n");
                AddResult("================================================\r\n\r\n");
            }
        }
        
        /// <summary>
        /// The modal 606 dashboard. Like the 607 one, it takes neither a connection nor a database
        /// argument.
        /// </summary>
        private void btnDashboard606_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                UpdateStatus("Abriendo Dashboard 606...");
                
                AddResult("=== ABRIENDO DASHBOARD 606 ===\r\n");
                AddResult($"Timestamp: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\r\n");
                AddResult("Iniciando dashboard del Formato 606...\r\n\r\n");
                
                var dashboardWindow = new Dashboard606Window();
                dashboardWindow.Owner = this;
                dashboardWindow.ShowDialog();
                
                AddResult("✓ Dashboard 606 cerrado\r\n");
                AddResult("================================================\r\n\r\n");
                
                UpdateStatus("Dashboard 606 cerrado");
            }
            catch (Exception ex)
            {
                UpdateStatus($"Error abriendo dashboard 606: {ex.Message}");
                
                AddResult($"✗ ERROR ABRIENDO DASHBOARD 606\r\n");
                AddResult($"Mensaje: {ex.Message}\r\n");
                AddResult($"Tipo: {ex.GetType().Name}\r\n");
                AddResult($"💡 SOLUCIÓN: Verifique que todos los archivos estén presentes\r\n");
                AddResult("================================================\r\n\r\n");
            }
        }
        
        /// <summary>
        /// Opens the 608 window modally with qbManager and no connection check, so the window
        /// receives the manager even when it is null or disconnected.
        /// </summary>
        private void btnFormato608_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                UpdateStatus("Abriendo Formato 608...");
                
                AddResult("=== ABRIENDO FORMATO 608 ===\r\n");
                AddResult($"Timestamp: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\r\n");
                AddResult("Iniciando Formato 608 - Facturas Anuladas...\r\n\r\n");
                
                var formato608Window = new Formato608Window(qbManager);
                formato608Window.Owner = this;
                formato608Window.ShowDialog();
                
                AddResult("✓ Formato 608 cerrado\r\n");
                AddResult("================================================\r\n\r\n");
                
                UpdateStatus("Formato 608 cerrado");
            }
            catch (Exception ex)
            {
                UpdateStatus($"Error abriendo formato 608: {ex.Message}");
                
                AddResult($"✗ ERROR ABRIENDO FORMATO 608\r\n");
                AddResult($"Mensaje: {ex.Message}\r\n");
                AddResult($"Tipo: {ex.GetType().Name}\r\n");
                AddResult($"💡 SOLUCIÓN: Verifique que todos los archivos estén presentes\r\n");
                AddResult("================================================\r\n\r\n");
            }
        }
        
        /// <summary>
        /// Shared by the 606 home card and the Generate606 menu tag. It checks the connection, then
        /// opens Formato606Window modelessly with this window as owner.
        /// </summary>
        private void GenerateFormato606()
        {
            try
            {
                UpdateStatus("Abriendo generador de formato 606...");
                
                AddResult("=== ABRIENDO GENERADOR DE FORMATO 606 ===\r\n");
                AddResult($"Timestamp: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\r\n");
                AddResult("Abriendo ventana específica para el formato 606...\r\n\r\n");
                
                if (qbManager == null || !qbManager.IsConnected)
                {
                    MessageBox.Show("No hay conexión activa con QuickBooks. Conecte desde la ventana principal primero.", 
                                  "Conexión Requerida", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                
                var formato606Window = new Formato606Window(qbManager);
                formato606Window.Owner = this;
                formato606Window.Show();
                
                AddResult("✓ GENERADOR DE FORMATO 606 ABIERTO\r\n");
                AddResult("La ventana específica del formato 606 se ha abierto correctamente.\r\n");
                AddResult("Use esta ventana para consultar compras y gastos del período seleccionado.\r\n");
                AddResult("================================================\r\n\r\n");
                
                UpdateStatus("Generador de formato 606 abierto");
            }
            catch (Exception ex)
            {
                UpdateStatus($"Error abriendo generador de formato 606: {ex.Message}");
                
                AddResult($"✗ ERROR ABRIENDO GENERADOR DE FORMATO 606\r\n");
                AddResult($"Mensaje: {ex.Message}\r\n");
                AddResult($"Tipo: {ex.GetType().Name}\r\n");
                AddResult($"💡 SOLUCIÓN: Verifique que todos los archivos estén presentes\r\n");
                AddResult("================================================\r\n\r\n");
            }
        }
        
        /// <summary>
        /// The footer status element is a container whose child TextBlock holds the text. If the
        /// container is missing, or its child is not a TextBlock, the message is dropped.
        /// </summary>
        private void UpdateStatus(string message)
        {
            // Mostrar mensajes de estado en el footer en lugar de MessageBox
            // Este método solo actualiza el texto en el footer de la app
            if (txtAppStatus?.Child is TextBlock tb)
            {
                tb.Text = message;
            }
        }
        
        private void AddResult(string text)
        {
            // Los resultados ya no se muestran en la UI
        }
        
        private void ClearLogs()
        {
        }
        
        private void btnClearLogs_Click(object sender, RoutedEventArgs e)
        {
            // Ya no se usa la consola visible
        }
        
        /// <summary>
        /// Builds a diagnostic report from the manager state, the connection-related app settings
        /// and the registration of the QuickBooks request processor ProgIDs. Missing settings are
        /// shown with defaults: connection type 2, the default company file, 3 retries, 30 seconds
        /// and 100 items per iterator. The checklist lines only mirror IsConnected; they run no
        /// separate checks.
        /// </summary>
        private void ShowConnectionDiagnostics()
        {
            AddResult("=== DIAGNÓSTICO COMPLETO DE CONEXIÓN ===\r\n");
            AddResult($"Timestamp: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\r\n");
            AddResult("Basado en documentación: https://developer.intuit.com/app/developer/qbdesktop/docs/develop/connections-sessions-and-authorizations\r\n\r\n");
            
            try
            {
                AddResult("📊 ESTADO GENERAL:\r\n");
                AddResult($"Estado de Conexión: {(qbManager.IsConnected ? "Conectado ✓" : "Desconectado ⚠")}\r\n");
                AddResult($"Versión qbXML: {qbManager.QbXmlVersion}\r\n");
                
                AddResult("\r\n⚙️ CONFIGURACIÓN ACTUAL:\r\n");
                AddResult($"- Tipo de Conexión: {GetConnectionTypeDescription(System.Configuration.ConfigurationManager.AppSettings["QbConnectionType"] ?? "2")}\r\n");
                AddResult($"- Archivo de Compañía: {System.Configuration.ConfigurationManager.AppSettings["QbCompanyFile"] ?? "(por defecto)"}\r\n");
                AddResult($"- Reintentos Máximos: {System.Configuration.ConfigurationManager.AppSettings["MaxRetries"] ?? "3"}\r\n");
                AddResult($"- Timeout: {System.Configuration.ConfigurationManager.AppSettings["TimeoutSeconds"] ?? "30"}s\r\n");
                AddResult($"- Máximo por Iterator: {System.Configuration.ConfigurationManager.AppSettings["IteratorMaxReturned"] ?? "100"}\r\n");
                
                AddResult("\r\n🔍 VERSIONES COM DISPONIBLES:\r\n");
                var versions = new[] { 
                    "QBXMLRP2.RequestProcessor.4", 
                    "QBXMLRP2.RequestProcessor.3", 
                    "QBXMLRP2.RequestProcessor.2", 
                    "QBXMLRP2.RequestProcessor.1",
                    "QBXMLRP2.RequestProcessor"
                };
                
                // Type.GetTypeFromProgID returns null when a ProgID is not registered, so a
                // missing version reads as not found. Only an exception is reported as a
                // verification error.
                foreach (var version in versions)
                {
                    try
                    {
                        var testType = Type.GetTypeFromProgID(version);
                        if (testType != null)
                        {
                            AddResult($"✅ {version}: Disponible\r\n");
                        }
                        else
                        {
                            AddResult($"❌ {version}: No encontrado\r\n");
                        }
                    }
                    catch
                    {
                        AddResult($"❌ {version}: Error al verificar\r\n");
                    }
                }
                
                AddResult("\r\n🔐 VALIDACIONES REALIZADAS:\r\n");
                AddResult($"• RequestProcessor: {(qbManager.IsConnected ? "Validado ✓" : "Pendiente")}\r\n");
                AddResult($"• Versión qbXML: {(qbManager.IsConnected ? "Validada ✓" : "Pendiente")}\r\n");
                AddResult($"• Conexiones Concurrentes: {(qbManager.IsConnected ? "Verificada ✓" : "Pendiente")}\r\n");
                AddResult($"• Compañía Abierta: {(qbManager.IsConnected ? "Verificada ✓" : "Pendiente")}\r\n");
                AddResult($"• Permisos de Lectura: {(qbManager.IsConnected ? "Validados ✓" : "Pendiente")}\r\n");
                AddResult($"• Autorizaciones: {(qbManager.IsConnected ? "Validadas ✓" : "Pendiente")}\r\n");
                AddResult($"• Sesión Activa: {(qbManager.IsConnected ? "Confirmada ✓" : "Pendiente")}\r\n");
                
                if (qbManager.IsConnected)
                {
                    AddResult("\r\n✅ CONEXIÓN COMPLETA Y FUNCIONAL\r\n");
                    AddResult("Todas las validaciones pasaron exitosamente según la documentación\r\n");
                    AddResult("La sesión está activa y lista para procesar consultas qbXML\r\n");
                }
                else
                {
                    AddResult("\r\n⚠️ CONEXIÓN INACTIVA\r\n");
                    AddResult("Para conectar, asegúrese de:\r\n");
                    AddResult("• QuickBooks Desktop esté abierto y operativo\r\n");
                    AddResult("• Tener una compañía abierta\r\n");
                    AddResult("• Contar con permisos adecuados\r\n");
                    AddResult("• Usar el botón 'Limpiar Estado' si hay problemas previos\r\n");
                }
                
                AddResult("\r\n📋 RECOMENDACIONES:\r\n");
                if (!qbManager.IsConnected)
                {
                    AddResult("• Abra QuickBooks Desktop completamente\r\n");
                    AddResult("• Abra una compañía existente\r\n");
                    AddResult("• Verifique sus permisos de usuario\r\n");
                    AddResult("• Use 'Limpiar Estado' si hay errores previos\r\n");
                }
                else
                {
                    AddResult("• Mantenga QuickBooks Desktop abierto\r\n");
                    AddResult("• Evite cerrar la compañía mientras esté conectado\r\n");
                    AddResult("• Use desconexión adecuada antes de cerrar\r\n");
                }
            }
            catch (Exception ex)
            {
                // A null manager, or any failure while reading its state, ends the report early.
                // The closing separator below is still written.
                AddResult($"✗ Error obteniendo diagnóstico: {ex.Message}\r\n");
                AddResult($"💡 Use el botón 'Limpiar Estado' para resolver problemas de diagnóstico\r\n");
            }
            
            AddResult("================================================\r\n\r\n");
        }
        
        /// <summary>
        /// Maps the QbConnectionType setting to a readable label. "1" and "2" have fixed
        /// descriptions, and any other string, such as "5", comes back as "5 (Tipo personalizado)".
        /// </summary>
        private string GetConnectionTypeDescription(string connectionType)
        {
            switch (connectionType)
            {
                case "1":
                    return "LocalQBD (Conexión local directa)";
                case "2":
                    return "LaunchUI (Interfaz de usuario visible)";
                default:
                    return $"{connectionType} (Tipo personalizado)";
            }
        }
        
        // Eventos del menú lateral
        private void SidebarMenu_MenuItemSelected(object sender, string menuTag)
        {
            // Central router for sidebar and home-tile tags. NavigateToView runs first so that the
            // right panel is visible, then the switch opens the window or runs the action tied to
            // the tag. Unknown tags are only logged and leave the home view showing. Exceptions
            // thrown inside a case, such as the projection window's database lookup, end up in the
            // footer status.
            try
            {
                UpdateStatus($"Navegando a: {menuTag}");
                
                AddResult("=== NAVEGACIÓN DEL MENÚ ===\r\n");
                AddResult($"Timestamp: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\r\n");
                AddResult($"Item seleccionado: {menuTag}\r\n");
                
                // Navegar a la vista correspondiente
                NavigateToView(menuTag);
                
                switch (menuTag)
                {
                    case "Home":
                        AddResult("🏠 Navegando a Inicio...\r\n");
                        break;
                        
                    case "Status":
                        AddResult("📊 Mostrando estado del sistema...\r\n");
                        // Status also rebuilds the diagnostic report after the status panel has
                        // been shown.
                        ShowConnectionDiagnostics();
                        break;
                        
                    case "Settings":
                        // NOTA: Configuración visible pero no funcional temporalmente
                        AddResult("⚙️ Configuración deshabilitada temporalmente...\r\n");
                        break;
                        
                    case "CompanySettings":
                        AddResult("🏢 Abriendo configuración de empresa...\r\n");
                        OpenCompanySettingsWindow();
                        break;
                        
                    case "Connect":
                        AddResult("🔌 Conectando desde menú lateral...\r\n");
                        // Connect and Disconnect call the button handlers with a fresh
                        // RoutedEventArgs, so the menu and the buttons follow the same path.
                        btnConnect_Click(sender, new RoutedEventArgs());
                        break;
                        
                    case "Disconnect":
                        AddResult("🔌 Desconectando desde menú lateral...\r\n");
                        btnDisconnect_Click(sender, new RoutedEventArgs());
                        break;
                        
                    case "ConnectionStatus":
                        AddResult("📋 Mostrando estado de conexión...\r\n");
                        ShowConnectionStatus();
                        break;
                        
                    case "Pruebas":
                        AddResult("🧪 Abriendo formulario de pruebas...\r\n");
                        OpenPruebasWindow();
                        break;
                        
                    case "Dashboard607":
                        AddResult("📊 Abriendo dashboard 607 desde menú lateral...\r\n");
                        OpenDashboard607();
                        break;
                        
                    case "Dashboard606":
                        AddResult("📊 Abriendo dashboard 606 desde menú lateral...\r\n");
                        OpenDashboard606();
                        break;
                        
                    case "IT1":
                        AddResult("📋 Abriendo borrador IT-1 y Anexo A...\r\n");
                        OpenDeclaracionFiscal("IT1");
                        break;

                    case "IR17":
                        AddResult("📋 Abriendo borrador IR-17 y R9C...\r\n");
                        OpenDeclaracionFiscal("IR17");
                        break;

                    case "IR2":
                        AddResult("📋 Abriendo borrador IR-2 y anexos...\r\n");
                        OpenDeclaracionFiscal("IR2");
                        break;
                        
                    case "Generate607":
                        AddResult("📄 Generando formato 607 desde menú lateral...\r\n");
                        // Generate607 goes through the 607 query button handler, which performs
                        // the connection check.
                        btnInvoiceQuery_Click(sender, new RoutedEventArgs());
                        break;
                        
                    case "Generate606":
                        AddResult("📋 Generando formato 606 desde menú lateral...\r\n");
                        GenerateFormato606();
                        break;
                        
                    case "Formato608":
                        AddResult("📋 Abriendo formato 608 desde menú lateral...\r\n");
                        OpenFormato608();
                        break;

                    case "Formato609":
                        AddResult("🌐 Abriendo formato 609 (pagos al exterior)...\r\n");
                        OpenFormato609();
                        break;

                    case "CheckPrint":
                        AddResult("📄 Abriendo impresión de cheques...\r\n");
                        OpenCheckPrintWindow();
                        break;

                    case "PagosPopular":
                        AddResult("🏦 Abriendo pagos a suplidores del Banco Popular...\r\n");
                        OpenPagosPopularWindow();
                        break;
                        
                    case "History":
                        AddResult("📋 Mostrando historial...\r\n");
                        ShowHistory();
                        break;
                        
                    case "ReportSettings":
                        AddResult("⚙️ Configurando reportes...\r\n");
                        OpenReportSettings();
                        break;


                    case "DatabaseBackup":
                        AddResult("💾 Configurando backup de base de datos...\r\n");
                        OpenDatabaseBackupSettingsWindow();
                        break;

                    case "FiscalProjection":
                        AddResult("Abriendo analisis y proyeccion fiscal deterministica...\r\n");
                        // Opened modally with the current company database. If none is
                        // initialized, GetDatabaseManager throws and the outer catch reports the
                        // error in the status footer.
                        var projectionWindow = new FENTAZO_Desktop.Projection.FiscalProjectionWindow(
                            DatabaseAccessHelper.GetDatabaseManager(), qbManager) { Owner = this };
                        projectionWindow.ShowDialog();
                        break;

                    default:
                        AddResult($"❓ Item de menú no reconocido: {menuTag}\r\n");
                        break;
                }
                
                AddResult("================================================\r\n\r\n");
            }
            catch (Exception ex)
            {
                UpdateStatus($"Error en navegación: {ex.Message}");
                AddResult($"✗ ERROR EN NAVEGACIÓN\r\n");
                AddResult($"Mensaje: {ex.Message}\r\n");
                AddResult("================================================\r\n\r\n");
            }
        }
        
        // Métodos auxiliares para ventanas
        private void OpenPruebasWindow()
        {
            // Opens the test window modelessly and without an owner, unlike the owned dialogs
            // opened by the buttons.
            try
            {
                var pruebasWindow = new PruebasWindow(qbManager);
                pruebasWindow.Show(); // Abrir como ventana independiente
                AddResult($"✓ Ventana de pruebas abierta\r\n");
            }
            catch (Exception ex)
            {
                AddResult($"✗ Error abriendo ventana de pruebas: {ex.Message}\r\n");
            }
        }
        
        /// <summary>
        /// The sidebar version of the 607 dashboard is modeless and has no owner, while
        /// btnDashboard607_Click opens the same window modally.
        /// </summary>
        private void OpenDashboard607()
        {
            try
            {
                var dashboardWindow = new Dashboard607Window();
                dashboardWindow.Show();
                AddResult($"✓ Dashboard 607 abierto\r\n");
            }
            catch (Exception ex)
            {
                AddResult($"✗ Error abriendo dashboard 607: {ex.Message}\r\n");
            }
        }
        
        /// <summary>
        /// The sidebar counterpart of btnDashboard606_Click, modeless and without an owner.
        /// </summary>
        private void OpenDashboard606()
        {
            try
            {
                var dashboardWindow = new Dashboard606Window();
                dashboardWindow.Show();
                AddResult($"✓ Dashboard 606 abierto\r\n");
            }
            catch (Exception ex)
            {
                AddResult($"✗ Error abriendo dashboard 606: {ex.Message}\r\n");
            }
        }
        /// <summary>
        /// Needs both the company database and the manager. An InvalidOperationException from
        /// GetDatabaseManager is reported as the multi-tenant system being unavailable, separately
        /// from other errors.
        /// </summary>
        private void OpenFormato609()
        {
            try
            {
                var win = new Formato609Window(DatabaseAccessHelper.GetDatabaseManager(), qbManager);
                win.Show();
                AddResult($"✓ Formato 609 abierto\r\n");
            }
            catch (InvalidOperationException dbEx)
            {
                AddResult($"⚠ Sistema multi-tenant no disponible: {dbEx.Message}\r\n");
            }
            catch (Exception ex)
            {
                AddResult($"✗ Error abriendo formato 609: {ex.Message}\r\n");
            }
        }

        /// <summary>
        /// A modeless version of btnFormato608_Click; like it, it makes no connection check.
        /// </summary>
        private void OpenFormato608()
        {
            try
            {
                var formato608Window = new Formato608Window(qbManager);
                formato608Window.Show();
                AddResult($"✓ Formato 608 abierto\r\n");
            }
            catch (Exception ex)
            {
                AddResult($"✗ Error abriendo formato 608: {ex.Message}\r\n");
            }
        }
        
        /// <summary>
        /// Check printing is owned by this window but modeless, so both windows stay usable at the
        /// same time.
        /// </summary>
        private void OpenCheckPrintWindow()
        {
            try
            {
                var win = new CheckPrintWindow(qbManager) { Owner = this };
                win.Show();
                AddResult($"✓ Impresión de cheques abierta\r\n");
            }
            catch (Exception ex)
            {
                AddResult($"✗ Error abriendo impresión de cheques: {ex.Message}\r\n");
            }
        }

        /// <summary>
        /// Uses the same database-then-manager pattern as OpenFormato609, with this window as
        /// owner.
        /// </summary>
        private void OpenPagosPopularWindow()
        {
            try
            {
                var win = new PagosPopularWindow(DatabaseAccessHelper.GetDatabaseManager(), qbManager) { Owner = this };
                win.Show();
                AddResult($"✓ Pagos Popular abierto\r\n");
            }
            catch (InvalidOperationException dbEx)
            {
                AddResult($"⚠ Sistema multi-tenant no disponible: {dbEx.Message}\r\n");
            }
            catch (Exception ex)
            {
                AddResult($"✗ Error abriendo pagos Popular: {ex.Message}\r\n");
            }
        }
        
        /// <summary>
        /// Unlike btnCompanySettings_Click, a missing company database here also shows an
        /// information box asking the user to open a QuickBooks company first.
        /// </summary>
        private void OpenCompanySettingsWindow()
        {
            try
            {
                var companySettingsWindow = new CompanySettingsWindow(DatabaseAccessHelper.GetDatabaseManager());
                companySettingsWindow.Owner = this;
                companySettingsWindow.ShowDialog();
                AddResult($"✓ Ventana de configuración de empresa abierta\r\n");
            }
            catch (InvalidOperationException dbEx)
            {
                AddResult($"⚠ Sistema multi-tenant no disponible: {dbEx.Message}\r\n");
                MessageBox.Show(
                    "Abra una empresa de QuickBooks antes de configurar sus datos.\n\n" + dbEx.Message,
                    "Ajustes de empresa", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                AddResult($"✗ Error abriendo configuración de empresa: {ex.Message}\r\n");
            }
        }

        /// <summary>
        /// Backup preferences open modally. A failure is written to the results and also shown in
        /// an error box.
        /// </summary>
        private void OpenDatabaseBackupSettingsWindow()
        {
            try
            {
                var window = new DatabaseBackupSettingsWindow { Owner = this };
                window.ShowDialog();
                AddResult("✓ Preferencias de backup revisadas\r\n");
            }
            catch (Exception ex)
            {
                AddResult($"✗ Error abriendo backup de BD: {ex.Message}\r\n");
                MessageBox.Show(
                    "No se pudo abrir la configuración de backup:\n" + ex.Message,
                    "Backup",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }


        /// <summary>
        /// Reads IsConnected from qbManager directly. With a null manager this throws, and the
        /// navigation handler's catch reports the error.
        /// </summary>
        private void ShowConnectionStatus()
        {
            string status = qbManager.IsConnected ? "Conectado" : "Desconectado";
            AddResult($"Estado actual: {status}\r\n");
        }
        
        private void ShowHistory()
        {
            AddResult($"📋 Funcionalidad de historial en desarrollo...\r\n");
        }
        
        private void OpenReportSettings()
        {
            AddResult($"⚙️ Configuración de reportes en desarrollo...\r\n");
        }

        /// <summary>
        /// Checks the module flag first and configures the assistant controls only when they are
        /// not yet configured. It then opens the global drawer, which applies the global-chat flag
        /// on its own.
        /// </summary>
        private void ActivateAIAssistant()
        {
            if (!_aiFeatureGate.EnableAiModule)
            {
                AddResult("🤖 Módulo AI deshabilitado por feature flag.\r\n");
                return;
            }

            if (!_aiConfigured)
            {
                ConfigureAiAssistantContext();
            }

            AddResult("🤖 Módulo FENTAZO AI activo.\r\n");
            OpenGlobalChatDrawer();
        }

        /// <summary>
        /// Passes the current company key, database path and month to both assistant controls. A
        /// missing company key becomes "default". An empty database path stops configuration with
        /// both flags still false, so the next open tries again. The month key is the current month
        /// as yyyy-MM, fixed when configuration runs.
        /// </summary>
        private void ConfigureAiAssistantContext()
        {
            try
            {
                var companyKey = MultiTenantDatabaseService.Instance.CurrentCompanyKey ?? "default";
                var databasePath = MultiTenantDatabaseService.Instance.GetCurrentDatabasePath();
                if (string.IsNullOrWhiteSpace(databasePath))
                {
                    AddResult("⚠️ No se pudo obtener la base de datos actual para AI.\r\n");
                    return;
                }

                var monthKey = DateTime.Now.ToString("yyyy-MM");
                AiAssistantControl.Configure(_aiFeatureGate, _aiSidecarManager, companyKey, databasePath, monthKey);
                if (GlobalAiAssistantControl != null)
                {
                    GlobalAiAssistantControl.Configure(_aiFeatureGate, _aiSidecarManager, companyKey, databasePath, monthKey);
                    _globalAiConfigured = true;
                }
                // Set last, so an exception from either Configure call leaves it false and
                // configuration is tried again next time.
                _aiConfigured = true;
            }
            catch (Exception ex)
            {
                AddResult($"⚠️ Error configurando módulo AI: {ex.Message}\r\n");
            }
        }

        private void BtnOpenGlobalChat_Click(object sender, RoutedEventArgs e)
        {
            OpenGlobalChatDrawer();
        }

        private void BtnCloseGlobalChat_Click(object sender, RoutedEventArgs e)
        {
            CloseGlobalChatDrawer();
        }

        /// <summary>
        /// The backdrop's MouseDown also fires for clicks inside the drawer, because the event
        /// bubbles up. Comparing OriginalSource with sender closes the drawer only when the
        /// backdrop element itself was clicked.
        /// </summary>
        private void GlobalChatOverlayBackdrop_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource == sender)
            {
                CloseGlobalChatDrawer();
            }
        }

        /// <summary>
        /// Shows the chat overlay only when both AI flags allow it, and configures the controls
        /// first if either one is not yet configured. The overlay is still shown when that
        /// configuration stopped early.
        /// </summary>
        private void OpenGlobalChatDrawer()
        {
            if (!_aiFeatureGate.EnableAiModule || !_aiFeatureGate.EnableGlobalAiChat)
            {
                return;
            }
            if (!_aiConfigured || !_globalAiConfigured)
            {
                ConfigureAiAssistantContext();
            }
            if (GlobalChatOverlay != null)
            {
                GlobalChatOverlay.Visibility = Visibility.Visible;
            }
        }

        private void CloseGlobalChatDrawer()
        {
            if (GlobalChatOverlay != null)
            {
                GlobalChatOverlay.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// PreviewKeyDown tunnels down from the window, so the shortcut works whichever control has
        /// focus. Ctrl+Shift+A opens the drawer. The bitwise tests only require those two
        /// modifiers, so Ctrl+Shift+Alt+A matches too. Escape closes the drawer only while it is
        /// visible; otherwise the key is left for other controls.
        /// </summary>
        private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.A && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control &&
                (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
            {
                OpenGlobalChatDrawer();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Escape && GlobalChatOverlay != null && GlobalChatOverlay.Visibility == Visibility.Visible)
            {
                CloseGlobalChatDrawer();
                e.Handled = true;
            }
        }
        
        /// <summary>
        /// Gives the content area a small left margin while the sidebar is minimized and none while
        /// it is expanded.
        /// </summary>
        private void SidebarMenu_MenuStateChanged(object sender, bool isMinimized)
        {
            try
            {
                // Ajustar el layout del área de contenido según el estado del menú
                if (isMinimized)
                {
                    // Menú minimizado - área de contenido ocupa más espacio
                    MainContentArea.Margin = new Thickness(5, 0, 0, 0);
                }
                else
                {
                    // Menú expandido - área de contenido normal
                    MainContentArea.Margin = new Thickness(0);
                }
                
                AddResult($"=== ESTADO DEL MENÚ CAMBIÓ ===\r\n");
                AddResult($"Timestamp: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\r\n");
                AddResult($"Menú {(isMinimized ? "minimizado" : "expandido")}\r\n");
                AddResult("================================================\r\n\r\n");
            }
            catch (Exception ex)
            {
                AddResult($"✗ ERROR EN CAMBIO DE ESTADO DEL MENÚ\r\n");
                AddResult($"Mensaje: {ex.Message}\r\n");
                AddResult("================================================\r\n\r\n");
            }
        }
        
        // Métodos para gestionar la navegación entre vistas
        private void NavigateToView(string menuTag)
        {
            // Ocultar todas las vistas
            HideAllViews();
            
            // Mostrar la vista correspondiente
            switch (menuTag)
            {
                // HideAllViews has just run, so exactly one panel ends up visible. Tags whose work
                // happens in separate windows, such as the dashboards, the format generators and
                // the projection, keep the home view showing underneath.
                case "Home":
                    HomeView.Visibility = Visibility.Visible;
                    break;
                    
                case "Status":
                    StatusView.Visibility = Visibility.Visible;
                    break;
                    
                case "Settings":
                    SettingsView.Visibility = Visibility.Visible;
                    break;
                    
                case "Connect":
                case "Disconnect":
                case "ConnectionStatus":
                    // Connection tags show the QuickBooks panel and load its data before the menu
                    // handler runs the connect or disconnect action. The panel therefore shows the
                    // state from before that action.
                    QuickBooksView.Visibility = Visibility.Visible;
                    LoadQuickBooksInfo();
                    break;
                    
                case "Dashboard607":
                case "Dashboard606":
                case "Generate607":
                    HomeView.Visibility = Visibility.Visible;
                    break;

                case "Generate606":
                    HomeView.Visibility = Visibility.Visible;
                    break;

                case "History":
                case "ReportSettings":
                    ReportsView.Visibility = Visibility.Visible;
                    break;
                    
                case "FiscalProjection":
                    HomeView.Visibility = Visibility.Visible;
                    break;

                default:
                    // Por defecto mostrar la vista de inicio
                    HomeView.Visibility = Visibility.Visible;
                    break;
            }
        }
        
        /// <summary>
        /// Collapses every content panel, including the AI assistant view, which no NavigateToView
        /// case makes visible again.
        /// </summary>
        private void HideAllViews()
        {
            HomeView.Visibility = Visibility.Collapsed;
            StatusView.Visibility = Visibility.Collapsed;
            SettingsView.Visibility = Visibility.Collapsed;
            QuickBooksView.Visibility = Visibility.Collapsed;
            ReportsView.Visibility = Visibility.Collapsed;
            AIAssistantView.Visibility = Visibility.Collapsed;
        }
        
        private void UpdateConnectionStatus(bool isConnected)
        {
            // UI EN CURSO: Badge visual deshabilitado en esta fase.
            // El indicador de conexión se muestra en el menú lateral y en el header.
        }
        
        /// <summary>
        /// Actualiza el indicador de estado de conexión en el header.
        /// Cambia el color del indicador y el texto de estado.
        /// </summary>
        private void UpdateSDKStatus(bool isConnected)
        {
            // Sets the header text and the indicator for the connection state, then updates the
            // last-sync card, which also reloads the home summary. Failures go only to the
            // debugger output.
            try
            {
                // Actualizar texto del header
                if (HeaderConnectionText != null)
                    HeaderConnectionText.Text = isConnected ? "QuickBooks SDK Online" : "QuickBooks SDK Offline";
                // Actualizar indicador del header
                if (HeaderConnectionIndicator != null)
                    HeaderConnectionIndicator.Fill = new SolidColorBrush(isConnected
                        ? Color.FromRgb(34, 197, 94)  // Verde
                        : Color.FromRgb(156, 163, 175)); // Gris
                // Actualizar "Última sincronización" en el Home
                UpdateLastSyncDisplay(isConnected);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("UpdateSDKStatus: " + ex.Message);
            }
        }

        /// <summary>
        /// Actualiza la card "Última sincronización" en el Home y refresca el resumen.
        /// </summary>
        private void UpdateLastSyncDisplay(bool isConnected, string productName = null, string qbVersion = null)
        {
            // Writes the last-sync card and reloads the home summary, whether connected or not.
            // When connected, the source label uses the product name and the version if either is
            // given. A version with a null product yields "QuickBooks" followed by the version,
            // and Trim removes the trailing space when the version is null. The time uses the
            // current UI culture.
            try
            {
                if (TxtLastSync == null) return;

                if (!isConnected)
                {
                    TxtLastSync.Text = "No conectado";
                    RefreshHomeSummary();
                    return;
                }

                // Si se recibe el producto o la versión, se muestran; si no, solo "QuickBooks".
                var timestamp = DateTime.Now.ToString("h:mm tt", System.Globalization.CultureInfo.CurrentUICulture);
                var fuente = !string.IsNullOrEmpty(productName) || !string.IsNullOrEmpty(qbVersion)
                    ? $"{productName ?? "QuickBooks"} {qbVersion}".Trim()
                    : "QuickBooks";

                TxtLastSync.Text = $"Hoy a las {timestamp} desde {fuente}";
                RefreshHomeSummary();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("UpdateLastSyncDisplay: " + ex.Message);
            }
        }

        /// <summary>
        /// Sincroniza Vendors desde QuickBooks hacia la base de datos local,
        /// incluyendo el AccountNumber (RNC/Cédula) de cada vendor.
        /// </summary>
        private async Task SincronizarVendorsConBaseDatos()
        {
            // Copies QuickBooks vendors and their AccountNumber into the local Vendors table. The
            // method contains no await, so it runs synchronously on whatever thread calls it;
            // InitializeQBSDK calls it through Task.Run so the work stays off the UI thread. The
            // table is created if needed, and the vendors returned by QueryVendors are upserted in
            // one batch before they are counted.
            try
            {
                FileLogger.Separator("SINCRONIZACIÓN DE VENDORS");
                FileLogger.Info("Iniciando sincronización de vendors con RNC/Cédula desde QuickBooks");
                
                AddResult("=== INICIANDO SINCRONIZACIÓN DE VENDORS ===\r\n");
                AddResult($"Timestamp: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\r\n");
                AddResult("Sincronizando vendors con RNC/Cédula desde QuickBooks...\r\n\r\n");
                
                // Usar multi-tenant si está disponible
                DatabaseAccessHelper.ExecuteDatabaseOperation(dbManager =>
                {
                    // Verificar/crear tabla Vendors
                    dbManager.CreateVendorsTable();
                    AddResult("✓ Tabla Vendors verificada/creada\r\n");
                    FileLogger.Debug("Tabla Vendors verificada/creada");
                    
                    // Obtener última fecha de sincronización
                    var lastModifiedDate = dbManager.GetLastVendorModifiedDate();
                    AddResult($"📅 Última sincronización: {lastModifiedDate:yyyy-MM-dd HH:mm:ss}\r\n");
                    FileLogger.Debug($"Última sincronización: {lastModifiedDate:yyyy-MM-dd HH:mm:ss}");
                    
                    // Consultar vendors desde QuickBooks
                    var vendorQuery = new QBVendorQuery(qbManager);
                    FileLogger.Debug("Consultando vendors desde QuickBooks...");
                    // The stored last-modified date goes to the query, so the result can be
                    // limited to vendors changed since the previous sync. An empty result is
                    // reported as nothing new.
                    var vendors = vendorQuery.QueryVendors(lastModifiedDate);
                    
                    AddResult($"📊 Vendors encontrados en QuickBooks: {vendors.Count}\r\n");
                    FileLogger.Info($"Vendors encontrados en QuickBooks: {vendors.Count}");
                    
                    if (vendors.Count > 0)
                    {
                        // Mostrar resumen de RNC/Cédulas encontrados
                        int conRnc = 0;
                        
                        // Insertar/actualizar vendors en base de datos
                        dbManager.UpsertVendorsBatch(vendors);
                        
                        // The batch upsert has already happened, and this loop only counts vendors
                        // with a non-empty AccountNumber. For example, 10 vendors of which 7 have
                        // a number report 7 with a number and 3 without.
                        foreach (var vendor in vendors)
                        {
                            if (!string.IsNullOrEmpty(vendor.AccountNumber))
                            {
                                conRnc++;
                                AddResult($"  ✓ {vendor.FullName}: {vendor.AccountNumber}\r\n");
                            }
                            else
                            {
                                AddResult($"  ⚠ {vendor.FullName}: Sin RNC/Cédula\r\n");
                            }
                        }
                        
                        AddResult($"✅ Sincronización completada\r\n");
                        AddResult($"📈 Vendors procesados: {vendors.Count}\r\n");
                        AddResult($"🆔 Con RNC/Cédula: {conRnc}\r\n");
                        AddResult($"⚠ Sin RNC/Cédula: {vendors.Count - conRnc}\r\n");
                        
                        FileLogger.Info($"✅ Sincronización completada - Vendors procesados: {vendors.Count}, Con RNC/Cédula: {conRnc}");
                        
                        // When not a single vendor has an AccountNumber, setup advice and a
                        // warning log entry are added.
                        if (conRnc == 0)
                        {
                            AddResult("\r\n💡 RECOMENDACIÓN:\r\n");
                            AddResult("   • Configure AccountNumber en QuickBooks vendors\r\n");
                            AddResult("   • Use RNC (9-11 dígitos) o Cédula (XXX-XXXXXXX-X)\r\n");
                            AddResult("   • Vaya a Vendors & Payables > Vendor Center\r\n");
                            
                            FileLogger.Warning("Ningún vendor tiene RNC/Cédula configurado en QuickBooks");
                        }
                    }
                    else
                    {
                        AddResult("ℹ️ No se encontraron vendors nuevos o modificados\r\n");
                        FileLogger.Info("No se encontraron vendors nuevos o modificados desde la última sincronización");
                    }
                });
                
                FileLogger.Separator("");
                AddResult("================================================\r\n\r\n");
            }
            catch (Exception ex)
            {
                FileLogger.Error("Error en sincronización de vendors", ex);
                AddResult($"✗ ERROR EN SINCRONIZACIÓN DE VENDORS\r\n");
                AddResult($"Mensaje: {ex.Message}\r\n");
                AddResult($"Tipo: {ex.GetType().Name}\r\n");
                
                // A QBConnectionException gets the connection hint; every other exception type
                // points to the logs.
                if (ex is QBConnectionException)
                {
                    AddResult($"💡 SOLUCIÓN: Verifique conexión con QuickBooks\r\n");
                    FileLogger.Warning("Error de conexión QuickBooks durante sincronización de vendors");
                }
                else
                {
                    AddResult($"💡 SOLUCIÓN: Revise los logs para más detalles\r\n");
                }
                
                FileLogger.Separator("");
                AddResult("================================================\r\n\r\n");
            }
        }

        /// <summary>
        /// Opens the fiscal declaration draft modelessly for the given form code (IT1, IR17 or
        /// IR2), with the company database and the manager. A missing database is reported
        /// separately from other errors.
        /// </summary>
        private void OpenDeclaracionFiscal(string formCode)
        {
            try
            {
                var dbManager = DatabaseAccessHelper.GetDatabaseManager();
                var window = new DeclaracionFiscalWindow(dbManager, formCode, qbManager);
                window.Show();
                AddResult("✓ Borrador fiscal abierto\r\n");
            }
            catch (InvalidOperationException dbEx)
            {
                AddResult($"⚠ Sistema multi-tenant no disponible: {dbEx.Message}\r\n");
            }
            catch (Exception ex)
            {
                AddResult($"✗ ERROR ABRIENDO BORRADOR FISCAL: {ex.Message}\r\n");
            }
        }

        /// <summary>
        /// Opens a modeless IT-1 window without an owner. The inner catch handles a missing
        /// multi-tenant database; any other error also shows a message box.
        /// </summary>
        private void OpenIT1Window()
        {
            try
            {
                AddResult("📋 Abriendo ventana IT-1 Consolidado...\r\n");
                
                // Usar DatabaseManager multi-tenant
                try
                {
                    var dbManager = DatabaseAccessHelper.GetDatabaseManager();
                    System.Diagnostics.Debug.WriteLine("✓ OpenIT1Window: Usando DatabaseManager multi-tenant");
                    
                    IT1Window it1Window = new IT1Window(dbManager);
                    it1Window.Show();
                    AddResult("✓ Ventana IT-1 Consolidado abierta exitosamente\r\n");
                }
                catch (InvalidOperationException dbEx)
                {
                    AddResult($"⚠ Sistema multi-tenant no disponible: {dbEx.Message}\r\n");
                    AddResult("Debe conectar a QuickBooks primero para usar IT-1\r\n");
                    AddResult("================================================\r\n\r\n");
                }
            }
            catch (Exception ex)
            {
                AddResult($"✗ ERROR ABRIENDO IT-1 WINDOW\r\n");
                AddResult($"Mensaje: {ex.Message}\r\n");
                AddResult($"Tipo: {ex.GetType().Name}\r\n");
                AddResult($"💡 SOLUCIÓN: Verifique que la base de datos esté inicializada\r\n");
                AddResult("================================================\r\n\r\n");
                
                MessageBox.Show($"Error abriendo IT-1 Window: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Muestra un mensaje de ayuda general sobre el sistema.
        /// </summary>
        private void BtnAyuda_Click(object sender, RoutedEventArgs e)
        {
            // Shows a fixed help text. Errors go only to the debugger output.
            try
            {
                // Información del sistema
                string info = "FENTAZO Desktop - Sistema de integración fiscal para QuickBooks Desktop.\n\n" +
                              "Use el menú lateral para navegar entre formatos, dashboards y configuración.\n\n" +
                              "Para soporte técnico consulte la documentación incluida.";
                MessageBox.Show(info, "Ayuda", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("Error en Ayuda: " + ex.Message);
            }
        }

        // ============================================================================
        // THEME TOGGLE METHODS
        // ============================================================================

        /// <summary>
        /// Handler para el clic en el botón de cambio de tema (sidebar).
        /// Alterna entre tema claro y oscuro.
        /// </summary>
        private void ThemeToggleButton_Click(object sender, RoutedEventArgs e)
        {
            // ThemeManager holds the current theme. The toggle happens first, so the icon and
            // tooltip read afterwards describe the new mode.
            try
            {
                // Alternar tema usando ThemeManager
                ThemeManager.Instance.ToggleTheme();

                // Actualizar UI del botón (icono y tooltip)
                UpdateThemeToggleButton();

                System.Diagnostics.Debug.WriteLine($"✓ Theme toggled to: {(ThemeManager.Instance.IsDarkMode ? "Dark" : "Light")} mode");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"✗ Error toggling theme: {ex.Message}");
                MessageBox.Show($"Error cambiando tema: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Inicializa el botón de theme toggle al cargar la aplicación.
        /// Establece el ícono y tooltip correctos según el tema actual.
        /// </summary>
        private void InitializeThemeButton()
        {
            // Called from the constructor to bring the sidebar button in line with the theme
            // ThemeManager starts in. Errors are logged, and startup goes on.
            try
            {
                FileLogger.Debug("Inicializando botón de tema");
                UpdateThemeToggleButton();
                System.Diagnostics.Debug.WriteLine("✓ Theme button initialized in MainWindow");
                FileLogger.Debug("✓ Botón de tema inicializado correctamente");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"✗ Error initializing theme button: {ex.Message}");
                FileLogger.Error("Error inicializando botón de tema", ex);
            }
        }

        /// <summary>
        /// Actualiza el icono y tooltip del botón de theme toggle.
        /// Se ejecuta al cambiar de tema y al inicializar.
        /// </summary>
        private void UpdateThemeToggleButton()
        {
            // Both the icon and the tooltip come from ThemeManager, so the sidebar display always
            // follows the same theme state.
            try
            {
                string icon = ThemeManager.Instance.GetThemeToggleIcon();
                string tooltip = ThemeManager.Instance.GetThemeToggleTooltip();
                if (sidebarMenu != null) sidebarMenu.UpdateThemeToggleDisplay(icon, tooltip);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"✗ Error updating theme toggle button: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Actualiza la empresa y el archivo de base de datos en el footer.
        /// </summary>
        private void UpdateDatabaseInfoInFooter()
        {
            // Shows the company key followed by the database file name in parentheses on a green
            // badge; for a path ending in company.db, for example, the file part reads
            // "(company.db)". An uninitialized service shows "No conectado" on a gray badge. A
            // null company key leaves only the file part.
            try
            {
                if (txtDatabasePath != null)
                {
                    if (MultiTenantDatabaseService.Instance.IsInitialized)
                    {
                        var companyKey = MultiTenantDatabaseService.Instance.CurrentCompanyKey;
                        var dbPath = MultiTenantDatabaseService.Instance.GetCurrentDatabasePath();
                        // Mostrar solo company key y nombre de archivo
                        var displayText = companyKey ?? "";
                        if (!string.IsNullOrEmpty(dbPath))
                        {
                            var fileName = System.IO.Path.GetFileName(dbPath);
                            displayText += $" ({fileName})";
                        }
                        if (txtDatabasePath.Child is TextBlock txtDbInfo)
                        {
                            txtDbInfo.Text = displayText;
                        }
                        txtDatabasePath.Style = (Style)FindResource("BadgeGreenStyle");
                    }
                    else
                    {
                        if (txtDatabasePath.Child is TextBlock txtDbInfoNot)
                        {
                            txtDbInfoNot.Text = "No conectado";
                        }
                        txtDatabasePath.Style = (Style)FindResource("BadgeGrayStyle");
                    }
                }
            }
            catch (Exception ex)
            {
                // If reading the service fails, the badge shows "Error" on the gray style.
                System.Diagnostics.Debug.WriteLine($"✗ Error updating database info in footer: {ex.Message}");
                if (txtDatabasePath != null)
                {
                    if (txtDatabasePath.Child is TextBlock txtDbErr) txtDbErr.Text = "Error";
                    txtDatabasePath.Style = (Style)FindResource("BadgeGrayStyle");
                }
            }
        }
        
        /// <summary>
        /// Maneja el cierre de la aplicación para liberar recursos y verificar backup automático
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            // Shutdown runs in order. First the backup scheduler runs while the database is still
            // reachable, then a connected manager is disconnected, disposed and cleared, and then
            // the AI sidecar is stopped. An exception in any step skips the steps after it, but
            // base.OnClosed still runs from finally.
            try
            {
                // Verificar backup automático ANTES de cerrar conexión BD
                System.Diagnostics.Debug.WriteLine("=== CERRANDO APLICACIÓN ===");
                // The path is supplied as a delegate and worked out only if the scheduler calls
                // it. A failure inside the lambda turns into null.
                DatabaseBackupScheduler.OnApplicationClosing(() =>
                {
                    try
                    {
                        return DatabaseAccessHelper.GetDatabaseManager()?.GetCurrentDatabasePath();
                    }
                    catch
                    {
                        return null;
                    }
                });

                // Cerrar conexión con QuickBooks si está conectada
                if (qbManager != null && qbManager.IsConnected)
                {
                    // Disconnect is called only for a live session, but Dispose runs for any
                    // existing manager. Setting the field to null afterwards means later reads see
                    // no manager.
                    System.Diagnostics.Debug.WriteLine("Cerrando conexión con QuickBooks...");
                    qbManager.Disconnect();
                    System.Diagnostics.Debug.WriteLine("Conexión QB cerrada exitosamente");
                }

                // Liberar recursos del SDK
                if (qbManager != null)
                {
                    qbManager.Dispose();
                    qbManager = null;
                }

                _aiSidecarManager.Stop();

                System.Diagnostics.Debug.WriteLine("Recursos liberados correctamente");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error cerrando aplicación: {ex.Message}");
            }
            finally
            {
                base.OnClosed(e);
            }
        }

        // ============================================================================
        // MÉTODOS PARA ESTADO DE QUICKBOOKS
        // ============================================================================

        /// <summary>
        /// Carga la información de conexión de QuickBooks y la muestra en la vista
        /// </summary>
        private void LoadQuickBooksInfo()
        {
            // Fills the QuickBooks panel. When connected, the file path, the qbXML version and the
            // company details are each read in their own try block, so a failure only marks its
            // own fields. When not connected, every field is reset to "No disponible".
            try
            {
                // Actualizar estado de conexión
                if (qbManager != null && qbManager.IsConnected)
                {
                    txtConnectionStatus.Text = "✅ Conectado";
                    txtConnectionStatus.Foreground = new SolidColorBrush(Color.FromRgb(46, 125, 50)); // Verde
                    
                    // Obtener información del archivo QB
                    try
                    {
                        // A failure to get the company file path is shown in the path field
                        // itself, and the file name field is cleared.
                        string filePath = qbManager.GetCurrentCompanyFilePath();
                        txtCompanyFilePath.Text = filePath;
                        txtCompanyFileName.Text = $"Archivo: {System.IO.Path.GetFileName(filePath)}";
                    }
                    catch (Exception ex)
                    {
                        txtCompanyFilePath.Text = $"Error obteniendo ruta: {ex.Message}";
                        txtCompanyFileName.Text = "";
                    }
                    
                    // Obtener versión qbXML
                    try
                    {
                        // Read inside its own try, so a failure shows "No disponible" here without
                        // affecting the other fields.
                        txtQbXmlVersion.Text = qbManager.QbXmlVersion;
                    }
                    catch
                    {
                        txtQbXmlVersion.Text = "No disponible";
                    }
                    
                    // Obtener información de compañía y software
                    try
                    {
                        string companyInfo = QueryCompanyInfoDetailed();
                        ParseAndDisplayCompanyInfo(companyInfo);
                        // This call must come after the parse, because the parse is where
                        // txtProductName gets the product name that the last-sync card then shows.
                        UpdateLastSyncDisplay(true, txtProductName.Text, txtQbXmlVersion.Text);

                    }
                    catch (Exception ex)
                    {
                        FileLogger.Error($"Error obteniendo información de empresa: {ex.Message}", ex);
                        txtCompanyName.Text = $"Error: {ex.Message}";
                        txtCompanyAddress.Text = "No disponible";
                        txtCompanyCity.Text = "No disponible";
                        txtCompanyState.Text = "No disponible";
                        txtCompanyPostalCode.Text = "No disponible";
                        txtProductName.Text = "No disponible";
                        // On failure the card still records a sync, with no product name and with
                        // the manager's qbXML version.
                        UpdateLastSyncDisplay(true, null, qbManager?.QbXmlVersion);

                    }
                }
                else
                {
                    // No conectado
                    txtConnectionStatus.Text = "❌ No conectado";
                    txtConnectionStatus.Foreground = new SolidColorBrush(Color.FromRgb(211, 47, 47)); // Rojo
                    
                    txtCompanyFilePath.Text = "No disponible - Conecte a QuickBooks primero";
                    txtCompanyFileName.Text = "";
                    txtCompanyName.Text = "No disponible";
                    txtCompanyAddress.Text = "No disponible";
                    txtCompanyCity.Text = "No disponible";
                    txtCompanyState.Text = "No disponible";
                    txtCompanyPostalCode.Text = "No disponible";
                    txtQbXmlVersion.Text = "No disponible";
                    txtProductName.Text = "No disponible";
                }
            }
            catch (Exception ex)
            {
                FileLogger.Error($"Error cargando información de QuickBooks: {ex.Message}", ex);
                // An unexpected error only replaces the status line; the other fields keep their
                // previous values.
                txtConnectionStatus.Text = $"Error: {ex.Message}";
            }
        }
        
        /// <summary>
        /// Muestra la información de empresa, ya sea desde el XML de CompanyQuery o desde texto.
        /// </summary>
        private void ParseAndDisplayCompanyInfo(string companyInfo)
        {
            // Picks a parser from the response. Text containing <QBXML goes to the XML parser;
            // anything else is treated as labelled lines. An empty string, or one containing
            // "Error", marks the company fields as unavailable.
            try
            {
                if (!string.IsNullOrEmpty(companyInfo) && companyInfo.Contains("<QBXML"))
                {
                    ParseAndDisplayCompanyInfoFromXml(companyInfo);
                    return;
                }

                if (string.IsNullOrEmpty(companyInfo) || companyInfo.Contains("Error"))
                {
                    txtCompanyName.Text = "No disponible";
                    txtCompanyAddress.Text = "No disponible";
                    txtCompanyCity.Text = "No disponible";
                    txtCompanyState.Text = "No disponible";
                    txtCompanyPostalCode.Text = "No disponible";
                    return;
                }
                
                // Parsear información de empresa
                var lines = companyInfo.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                
                // These defaults stay unless a matching labelled line overrides them. The address
                // starts empty and becomes "No disponible" only when it is shown.
                string companyName = "No disponible";
                string address = "";
                string city = "No disponible";
                string state = "No disponible";
                string postalCode = "No disponible";
                
                foreach (var line in lines)
                {
                    var trimmedLine = line.Trim();
                    
                    // The name is everything after the "Nombre:" prefix, trimmed.
                    if (trimmedLine.StartsWith("Nombre:"))
                    {
                        companyName = trimmedLine.Substring("Nombre:".Length).Trim();
                    }
                    else if (trimmedLine.StartsWith("  ") && !string.IsNullOrWhiteSpace(trimmedLine))
                    {
                        // Líneas de dirección (indentadas)
                        if (string.IsNullOrEmpty(address))
                            address = trimmedLine.Trim();
                        else
                            address += ", " + trimmedLine.Trim();
                    }
                    else if (trimmedLine.Contains("Ciudad:") || trimmedLine.Contains("City:"))
                    {
                        // Only the text between the first and second colon is kept, so "Ciudad: X"
                        // gives "X", and a value that holds another colon is cut off there.
                        var cityParts = trimmedLine.Split(':');
                        if (cityParts.Length > 1) city = cityParts[1].Trim();
                    }
                    else if (trimmedLine.Contains("Estado:") || trimmedLine.Contains("State:"))
                    {
                        var stateParts = trimmedLine.Split(':');
                        if (stateParts.Length > 1) state = stateParts[1].Trim();
                    }
                    else if (trimmedLine.Contains("Código Postal:") || trimmedLine.Contains("PostalCode:"))
                    {
                        var postalParts = trimmedLine.Split(':');
                        if (postalParts.Length > 1) postalCode = postalParts[1].Trim();
                    }
                }
                
                // Actualizar UI con información de empresa
                txtCompanyName.Text = companyName;
                txtCompanyAddress.Text = string.IsNullOrEmpty(address) ? "No disponible" : address;
                txtCompanyCity.Text = city;
                txtCompanyState.Text = state;
                txtCompanyPostalCode.Text = postalCode;

                // Nota: el producto se setea en ParseAndDisplayCompanyInfoFromXml().
                // Si QB responde con texto en vez de XML, no se sobrescribe txtProductName.
            }
            catch (Exception ex)
            {
                FileLogger.Error($"Error parseando información de empresa: {ex.Message}", ex);
            }
        }
        
        /// <summary>
        /// Builds a CompanyQuery for the manager's qbXML version and sends it in a single
        /// ProcessRequest call, returning the raw response string. IncludeRetElement limits the
        /// reply to the name, legal name, product, version numbers and address. onError
        /// continueOnError asks QuickBooks to keep processing the message set after an error.
        /// </summary>
        private string QueryCompanyInfoDetailed()
        {
            string requestXml = $@"<?xml version=""1.0"" encoding=""utf-8""?>
<?qbxml version=""{qbManager.QbXmlVersion}""?>
<QBXML>
  <QBXMLMsgsRq onError=""continueOnError"">
    <CompanyQueryRq requestID=""COMPANY-INFO-DETAILED"">
      <IncludeRetElement>CompanyName</IncludeRetElement>
      <IncludeRetElement>LegalCompanyName</IncludeRetElement>
      <IncludeRetElement>ProductName</IncludeRetElement>
      <IncludeRetElement>MajorVersion</IncludeRetElement>
      <IncludeRetElement>MinorVersion</IncludeRetElement>
      <IncludeRetElement>Address</IncludeRetElement>
    </CompanyQueryRq>
  </QBXMLMsgsRq>
</QBXML>";

            FileLogger.Info("Paso QuickBooks: consultando datos de empresa (CompanyQuery) en una sola llamada");
            return qbManager.ProcessRequest(requestXml);
        }
        
        private void ParseAndDisplayCompanyInfoFromXml(string responseXml)
        {
            try
            {
                var doc = new System.Xml.XmlDocument();
                doc.LoadXml(responseXml);

                var companyName = doc.SelectSingleNode("//CompanyRet/CompanyName")?.InnerText;
                var legalName = doc.SelectSingleNode("//CompanyRet/LegalCompanyName")?.InnerText;
                var productName = doc.SelectSingleNode("//CompanyRet/ProductName")?.InnerText;
                var addressNode = doc.SelectSingleNode("//CompanyRet/Address");

                txtCompanyName.Text = !string.IsNullOrWhiteSpace(companyName)
                    ? companyName
                    : (!string.IsNullOrWhiteSpace(legalName) ? legalName : "No disponible");

                // Producto de QuickBooks
                txtProductName.Text = string.IsNullOrWhiteSpace(productName) ? "No disponible" : productName;
                
                if (addressNode != null)
                {
                    var addr1 = addressNode.SelectSingleNode("Addr1")?.InnerText ?? "";
                    var addr2 = addressNode.SelectSingleNode("Addr2")?.InnerText ?? "";
                    var city = addressNode.SelectSingleNode("City")?.InnerText ?? "No disponible";
                    var state = addressNode.SelectSingleNode("State")?.InnerText ?? "No disponible";
                    var postalCode = addressNode.SelectSingleNode("PostalCode")?.InnerText ?? "No disponible";
                    
                    txtCompanyAddress.Text = string.IsNullOrWhiteSpace(addr2)
                        ? addr1
                        : $"{addr1}, {addr2}";
                    
                    // Covers an Address element with neither line, which would otherwise leave the
                    // field blank.
                    if (string.IsNullOrWhiteSpace(txtCompanyAddress.Text))
                    {
                        txtCompanyAddress.Text = "No disponible";
                    }
                    
                    txtCompanyCity.Text = city;
                    txtCompanyState.Text = state;
                    txtCompanyPostalCode.Text = postalCode;
                }
                else
                {
                    txtCompanyAddress.Text = "No disponible";
                    txtCompanyCity.Text = "No disponible";
                    txtCompanyState.Text = "No disponible";
                    txtCompanyPostalCode.Text = "No disponible";
                }
            }
            catch (Exception ex)
            {
                FileLogger.Warning($"No se pudo parsear CompanyQuery XML: {ex.Message}");
                txtCompanyName.Text = "No disponible";
                txtCompanyAddress.Text = "No disponible";
                txtCompanyCity.Text = "No disponible";
                txtCompanyState.Text = "No disponible";
                txtCompanyPostalCode.Text = "No disponible";
                txtProductName.Text = "No disponible";
            }
        }
        
        /// <summary>
        /// Evento del botón Refrescar en la vista de QuickBooks
        /// </summary>
        private void BtnRefreshQBInfo_Click(object sender, RoutedEventArgs e)
        {
            // Reloads the panel on demand. LoadQuickBooksInfo catches its own errors, so this
            // message box appears only when something outside those inner catches throws.
            try
            {
                FileLogger.Info("Actualizando información de QuickBooks...");
                LoadQuickBooksInfo();
                FileLogger.Info("Información de QuickBooks actualizada");
            }
            catch (Exception ex)
            {
                FileLogger.Error("Error actualizando información de QuickBooks: " + ex.Message, ex);
                MessageBox.Show($"Error al actualizar información: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ------------------------------------------------------------------
        // Actualizaciones obligatorias (MVP)
        // ------------------------------------------------------------------
        private UpdateManifest _pendingUpdate;
    }
}
