using System;
using System.IO;
using System.Text;

namespace FENTAZO_Desktop
{
    /// <summary>
    /// Logger simple que escribe a archivo txt para debug
    /// </summary>
    public static class FileLogger
    {
        private static readonly object _lock = new object();
        private static bool _initialized = false;
        private static string _logFilePath;

        /// <summary>
        /// Inicializa el logger (crea el archivo)
        /// </summary>
        public static void Initialize()
        {
            // Later calls do nothing, even when the first call failed and fell back to the temp
            // folder.
            if (_initialized) return;

            try
            {
                // Crear carpeta en AppData si no existe
                string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string logDir = Path.Combine(appDataPath, "FENTAZO_Desktop", "Logs");

                if (!Directory.Exists(logDir))
                {
                    Directory.CreateDirectory(logDir);
                }

                // Nombre del archivo con fecha y hora
                string fechaHora = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                // One file per session, named down to the second.
                _logFilePath = Path.Combine(logDir, $"FENTAZO_Debug_{fechaHora}.log");

                // This must be set before the header is written, because WriteToFile calls
                // Initialize while this flag is false and would otherwise recurse.
                _initialized = true;

                // Escribir header
                WriteToFile("=== FENTAZO DESKTOP DEBUG LOG ===");
                WriteToFile($"Iniciado: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                WriteToFile($"Versión: {System.Reflection.Assembly.GetExecutingAssembly().GetName().Version}");
                WriteToFile($"Directorio de logs: {logDir}");
                
                // Añadir información de las rutas de datos
                try
                {
                    // Errors from the data path lookup are written into the header instead of
                    // aborting initialization.
                    var dataPath = FENTAZO_Desktop.CompanyKeyUtil.GetSharedDataPath();
                    WriteToFile($"Ruta de datos (BD/control): {dataPath}");
                }
                catch (Exception ex)
                {
                    WriteToFile($"Ruta de datos: (error obteniendo: {ex.Message})");
                }
                WriteToFile("=====================================");
                WriteToFile("");
            }
            catch (Exception ex)
            {
                // Set before writing for the same recursion reason as above.
                _initialized = true; // Aunque falle, marcamos como inicializado para no reintentar
                _logFilePath = Path.Combine(Path.GetTempPath(), $"FENTAZO_Debug_{DateTime.Now:yyyyMMdd_HHmmss}.log");
                WriteToFile($"Error inicializando logger: {ex.Message}");
            }
        }

        /// <summary>
        /// Escribe un mensaje de debug
        /// </summary>
        public static void Debug(string message)
        {
            WriteToFile($"[DEBUG {DateTime.Now:HH:mm:ss.fff}] {message}");
        }

        /// <summary>
        /// Escribe un mensaje informativo
        /// </summary>
        public static void Info(string message)
        {
            WriteToFile($"[INFO  {DateTime.Now:HH:mm:ss.fff}] {message}");
        }

        /// <summary>
        /// Escribe un mensaje de advertencia
        /// </summary>
        public static void Warning(string message)
        {
            WriteToFile($"[WARN  {DateTime.Now:HH:mm:ss.fff}] {message}");
        }

        /// <summary>
        /// Escribe un mensaje de error
        /// </summary>
        public static void Error(string message)
        {
            WriteToFile($"[ERROR {DateTime.Now:HH:mm:ss.fff}] {message}");
        }

        /// <summary>
        /// Escribe una excepción con stack trace
        /// </summary>
        public static void Error(string message, Exception ex)
        {
            WriteToFile($"[ERROR {DateTime.Now:HH:mm:ss.fff}] {message}");
            WriteToFile($"[ERROR {DateTime.Now:HH:mm:ss.fff}] Exception: {ex.Message}");
            // ex must not be null. ex.Message would throw here, outside the protection that
            // WriteToFile gives.
            WriteToFile($"[ERROR {DateTime.Now:HH:mm:ss.fff}] StackTrace: {ex.StackTrace}");
        }

        /// <summary>
        /// Escribe un separador visual
        /// </summary>
        public static void Separator(string title = "")
        {
            if (string.IsNullOrEmpty(title))
            {
                WriteToFile("----------------------------------------");
            }
            else
            {
                // ToUpper uses the current culture.
                WriteToFile($"========== {title.ToUpper()} ==========");
            }
        }

        /// <summary>
        /// Escribe contenido XML formateado
        /// </summary>
        public static void Xml(string title, string xml)
        {
            Separator(title);
            WriteToFile("XML Content:");
            WriteToFile(xml);
            Separator("");
        }

        /// <summary>
        /// Obtiene la ruta del archivo de log actual
        /// </summary>
        public static string GetLogFilePath()
        {
            // Returns placeholder text rather than null before the first write.
            return _logFilePath ?? "No inicializado";
        }

        /// <summary>
        /// Escribe al archivo con thread-safety
        /// </summary>
        private static void WriteToFile(string message)
        {
            // Lazy start: any logging call works without calling Initialize first.
            if (!_initialized)
            {
                Initialize();
            }

            lock (_lock)
            {
                try
                {
                    // Opening and closing per message puts each line on disk before the call
                    // returns, so a crash loses at most the line being written.
                    using (StreamWriter writer = new StreamWriter(_logFilePath, true, Encoding.UTF8))
                    {
                        writer.WriteLine(message);
                        writer.Flush(); // Asegurar que se escribe inmediatamente
                    }
                }
                catch (Exception ex)
                {
                    // Si falla, escribir al archivo temporal alternativo
                    try
                    {
                        // One fixed file in the temp folder, shared by all sessions. CleanOldLogs
                        // never looks there.
                        string altPath = Path.Combine(Path.GetTempPath(), "FENTAZO_Debug_Alt.log");
                        using (StreamWriter writer = new StreamWriter(altPath, true, Encoding.UTF8))
                        {
                            writer.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] {message}");
                            writer.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] Error escribiendo al log principal: {ex.Message}");
                        }
                    }
                    catch
                    {
                        // Si todo falla, al menos hacer Console.WriteLine
                        Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] {message}");
                    }
                }
            }
        }

        /// <summary>
        /// Limpia logs antiguos (llamar al inicio de la aplicación)
        /// </summary>
        public static void CleanOldLogs()
        {
            try
            {
                string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string logDir = Path.Combine(appDataPath, "FENTAZO_Desktop", "Logs");

                if (Directory.Exists(logDir))
                {
                    // Only debug logs match this pattern. The ProcessLog_ files in the same folder
                    // are left to ProcessLogger.
                    var files = Directory.GetFiles(logDir, "FENTAZO_Debug_*.log");
                    // Age is measured by creation time against the current moment, so the cutoff
                    // moves with each run.
                    var cutoffDate = DateTime.Now.AddDays(-7); // Mantener solo última semana

                    foreach (var file in files)
                    {
                        var fileInfo = new FileInfo(file);
                        if (fileInfo.CreationTime < cutoffDate)
                        {
                            // A failed delete ends the loop, and the remaining old files wait for
                            // the next call.
                            File.Delete(file);
                            // Debug initializes the logger if needed, so cleanup can create this
                            // session's file. That file is new, so it is never caught by this
                            // cutoff.
                            Debug($"Log antiguo eliminado: {fileInfo.Name}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug($"Error limpiando logs antiguos: {ex.Message}");
            }
        }
    }
}
