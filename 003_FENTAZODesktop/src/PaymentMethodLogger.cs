using System;
using System.IO;
using System.Text;

namespace FENTAZO_Desktop
{
    /// <summary>
    /// Logger de diagnóstico para métodos de pago
    /// Crea un archivo de log separado para facilitar el debugging
    /// </summary>
    public static class PaymentMethodLogger
    {
        /// <summary>
        /// This single lock serialises appends from every thread in the process. It does not
        /// coordinate with other processes.
        /// </summary>
        private static readonly object LockObject = new object();
        private static readonly string LogDirectory;
        private static readonly string LogFilePath;

        /// <summary>
        /// Runs once per process, so all sessions in one run share one file. The name has seconds
        /// precision, e.g. PaymentMethod_Diagnostic_20240131_154502.log.
        /// </summary>
        static PaymentMethodLogger()
        {
            try
            {
                var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                LogDirectory = Path.Combine(appData, "FENTAZO_Desktop", "Logs");
                
                if (!Directory.Exists(LogDirectory))
                {
                    Directory.CreateDirectory(LogDirectory);
                }

                // Crear archivo de log con timestamp
                LogFilePath = Path.Combine(
                    LogDirectory, 
                    $"PaymentMethod_Diagnostic_{DateTime.Now:yyyyMMdd_HHmmss}.log"
                );
            }
            catch (Exception)
            {
                // Si falla, usar temp
                LogDirectory = Path.GetTempPath();
                // Reached when AppData cannot be resolved or the Logs folder cannot be created.
                LogFilePath = Path.Combine(
                    LogDirectory, 
                    $"PaymentMethod_Diagnostic_{DateTime.Now:yyyyMMdd_HHmmss}.log"
                );
            }
        }

        /// <summary>
        /// Escribe un mensaje de log
        /// </summary>
        public static void Log(string message, LogLevel level = LogLevel.Info)
        {
            lock (LockObject)
            {
                try
                {
                    var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                    var logMessage = $"[{timestamp}] [{level}] {message}";

                    // Escribir a archivo
                    File.AppendAllText(LogFilePath, logMessage + Environment.NewLine, Encoding.UTF8);
                    
                    // También escribir a Debug
                    System.Diagnostics.Debug.WriteLine(logMessage);
                }
                catch (Exception ex)
                {
                    // Write failures never reach the caller. They only show in debug output.
                    System.Diagnostics.Debug.WriteLine($"Error escribiendo log: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Escribe un mensaje con formato
        /// </summary>
        public static void LogFormat(string format, LogLevel level = LogLevel.Info, params object[] args)
        {
            // Because args follows the optional level, callers passing args must give level
            // explicitly. A placeholder/argument mismatch throws FormatException here, outside
            // Log's try.
            Log(string.Format(format, args), level);
        }

        /// <summary>
        /// Escribe separador visual
        /// </summary>
        public static void LogSeparator(string title = "")
        {
            var separator = new string('=', 80);
            if (!string.IsNullOrEmpty(title))
            {
                // The leading "\n" leaves the timestamp prefix on its own line, so the "=" bar
                // starts a fresh line in the file.
                Log($"\n{separator}", LogLevel.Info);
                Log($"  {title}", LogLevel.Info);
                Log(separator, LogLevel.Info);
            }
            else
            {
                Log($"\n{separator}", LogLevel.Info);
            }
        }

        /// <summary>
        /// Escribe inicio de sesión
        /// </summary>
        public static void LogSessionStart()
        {
            LogSeparator("INICIO DE DIAGNÓSTICO DE MÉTODOS DE PAGO");
            Log($"Sesión iniciada: {DateTime.Now:yyyy-MM-dd HH:mm:ss}", LogLevel.Info);
            Log($"Archivo de log: {GetLogFilePath()}", LogLevel.Info);
        }

        /// <summary>
        /// Escribe fin de sesión
        /// </summary>
        public static void LogSessionEnd()
        {
            LogSeparator("FIN DE DIAGNÓSTICO DE MÉTODOS DE PAGO");
            Log($"Sesión finalizada: {DateTime.Now:yyyy-MM-dd HH:mm:ss}", LogLevel.Info);
        }

        /// <summary>
        /// Obtiene la ruta del archivo de log
        /// </summary>
        public static string GetLogFilePath()
        {
            return LogFilePath;
        }

        /// <summary>
        /// Abre el archivo de log en el explorador
        /// </summary>
        public static void OpenLogFile()
        {
            try
            {
                // "/select," opens Explorer with the file highlighted. The quotes keep paths with
                // spaces intact.
                System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{LogFilePath}\"");
            }
            catch (Exception ex)
            {
                Log($"Error abriendo archivo de log: {ex.Message}", LogLevel.Error);
            }
        }
    }
}
