/*
 * Applies the saved light or dark theme before any window opens and, only if that succeeds,
 * registers a global handler for unhandled UI-thread exceptions. A failure while applying the
 * theme shows an error dialog and shuts the application down. The handler logs each unhandled
 * exception through FileLogger, shows it to the user and marks it handled, so the application
 * keeps running instead of terminating. OnExit only writes debug output and always hands off to
 * the base implementation.
 */
using System;
using System.Windows;
using FENTAZO_Desktop.Services;

namespace FENTAZO_Desktop
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            
            try
            {
                System.Diagnostics.Debug.WriteLine("=== INICIO INICIALIZACIÓN DE APLICACIÓN ===");
                System.Diagnostics.Debug.WriteLine($"Timestamp: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");

                // Inicializar sistema de temas PRIMERO (crítico para UI)
                System.Diagnostics.Debug.WriteLine("[App] Inicializando sistema de temas...");
                // LoadThemePreference returns a bool that is read as "dark mode" and passed
                // straight to ApplyTheme. Both calls go through the shared ThemeManager.Instance,
                // so whatever it stores is what later windows see.
                var isDarkMode = ThemeManager.Instance.LoadThemePreference();
                ThemeManager.Instance.ApplyTheme(isDarkMode);
                System.Diagnostics.Debug.WriteLine($"✓ Tema inicializado: {(isDarkMode ? "Oscuro" : "Claro")}");

                // Nothing tenant-related runs here; this line only records in the debug output
                // that the setup happens later in MainWindow.
                System.Diagnostics.Debug.WriteLine("[App] Sistema multi-tenant será inicializado desde MainWindow tras conexión QB");
                
                System.Diagnostics.Debug.WriteLine("=== FIN INICIALIZACIÓN DE APLICACIÓN ===");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"=== ERROR CRÍTICO EN INICIALIZACIÓN ===");
                System.Diagnostics.Debug.WriteLine($"Error: {ex.Message}");
                System.Diagnostics.Debug.WriteLine($"StackTrace: {ex.StackTrace}");
                
                MessageBox.Show($"Error crítico inicializando la aplicación:\n\n{ex.Message}\n\nLa aplicación se cerrará. Por favor, contacte soporte técnico si el problema persiste.",
                              "Error Crítico - FENTAZO Desktop", MessageBoxButton.OK, MessageBoxImage.Error);
                
                // The return after Shutdown skips the handler registration below. On this path no
                // global exception handler is ever attached.
                Shutdown();
                return;
            }

            // Handler global para excepciones no controladas
            DispatcherUnhandledException += App_DispatcherUnhandledException;
        }

        /// <summary>
        /// Builds a single message for the dialog and the log. For a XamlParseException it appends
        /// the XAML source URI and the root cause, because the outer message of that type is often
        /// only a wrapper.
        /// </summary>
        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            var errorMessage = e.Exception.Message;
            
            // Si es un XamlParseException, agregar más detalles
            if (e.Exception is System.Windows.Markup.XamlParseException xamlEx)
            {
                if (xamlEx.BaseUri != null)
                {
                    errorMessage += $"\n\nArchivo: {xamlEx.BaseUri}";
                }
                if (xamlEx.InnerException != null)
                {
                    // GetBaseException walks InnerException links down to the innermost exception.
                    // The text shown is therefore the original failure rather than an intermediate
                    // wrapper.
                    errorMessage += $"\nCausa: {xamlEx.InnerException.GetBaseException().Message}";
                }
            }
            
            // Log del error
            FileLogger.Error($"Error no controlado: {errorMessage}", e.Exception);
            
            // Mostrar mensaje al usuario
            MessageBox.Show($"Error no controlado: {errorMessage}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            
            // Marcar como manejado para evitar crash
            e.Handled = true;
        }

        protected override void OnExit(ExitEventArgs e)
        {
            try
            {
                System.Diagnostics.Debug.WriteLine("=== APLICACIÓN CERRÁNDOSE ===");
                System.Diagnostics.Debug.WriteLine($"Exit Code: {e.ApplicationExitCode}");
                
                System.Diagnostics.Debug.WriteLine("Limpieza global completada");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error en OnExit: {ex.Message}");
            }
            finally
            {
                // Placed in finally so the base shutdown logic runs even if the debug logging
                // above throws.
                base.OnExit(e);
            }
        }
    }
}
