using System;
using System.IO;
using System.Linq;
using System.Text;

namespace FENTAZO_Desktop
{
    public static class Logger
    {
        private static readonly object lockObject = new object();
        private static string logDirectory;
        private static string currentLogFile;
        private static readonly int maxLogSizeMB = 10;
        private static readonly int maxLogFiles = 5;

        static Logger()
        {
            InitializeLogDirectory();
        }

        private static void InitializeLogDirectory()
        {
            try
            {
                logDirectory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "FENTAZO_Desktop", 
                    "Logs"
                );

                if (!Directory.Exists(logDirectory))
                {
                    Directory.CreateDirectory(logDirectory);
                }

                currentLogFile = Path.Combine(logDirectory, $"FENTAZO_Desktop_{DateTime.Now:yyyyMMdd}.log");
                
                CleanupOldLogs();
            }
            catch (Exception)
            {
                logDirectory = Path.GetTempPath();
                currentLogFile = Path.Combine(logDirectory, $"FENTAZO_Desktop_{DateTime.Now:yyyyMMdd}.log");
            }
        }

        public static void Info(string message)
        {
            WriteLog("INFO", message);
        }

        public static void Warning(string message)
        {
            WriteLog("WARNING", message);
        }

        public static void Error(string message, Exception ex = null)
        {
            string fullMessage = message;
            if (ex != null)
            {
                fullMessage += $" | Exception: {ex.Message} | StackTrace: {ex.StackTrace}";
            }
            WriteLog("ERROR", fullMessage);
        }

        public static void Debug(string message)
        {
            #if DEBUG
            WriteLog("DEBUG", message);
            #endif
        }

        public static void QuickBooks(string message)
        {
            WriteLog("QUICKBOOKS", message);
        }

        public static void Xml(string message)
        {
            WriteLog("XML", message);
        }

        private static void WriteLog(string level, string message)
        {
            try
            {
                lock (lockObject)
                {
                    CheckLogRotation();
                    
                    var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                    var logMessage = $"[{timestamp}] [{level}] [{System.Threading.Thread.CurrentThread.ManagedThreadId}] {message}";
                    
                    File.AppendAllText(currentLogFile, logMessage + Environment.NewLine, Encoding.UTF8);

                    #if DEBUG
                    System.Diagnostics.Debug.WriteLine(logMessage);
                    #endif
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Logger Error: {ex.Message}");
            }
        }

        private static void CheckLogRotation()
        {
            try
            {
                // Verificar si el archivo actual existe y si su tamaño excede el límite
                if (File.Exists(currentLogFile))
                {
                    var fileInfo = new FileInfo(currentLogFile);
                    var fileSizeMB = fileInfo.Length / (1024 * 1024);

                    if (fileSizeMB >= maxLogSizeMB)
                    {
                        // Rotar el archivo actual
                        var rotatedName = Path.Combine(
                            logDirectory, 
                            $"FENTAZO_Desktop_{DateTime.Now:yyyyMMdd_HHmmss}_rotated.log"
                        );
                        File.Move(currentLogFile, rotatedName);
                        currentLogFile = Path.Combine(logDirectory, $"FENTAZO_Desktop_{DateTime.Now:yyyyMMdd}.log");
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Log rotation error: {ex.Message}");
            }
        }

        private static void CleanupOldLogs()
        {
            try
            {
                var logFiles = Directory.GetFiles(logDirectory, "*.log")
                    .Select(f => new FileInfo(f))
                    .OrderByDescending(f => f.CreationTime)
                    .ToList();

                if (logFiles.Count > maxLogFiles)
                {
                    var filesToDelete = logFiles.Skip(maxLogFiles);
                    foreach (var file in filesToDelete)
                    {
                        try
                        {
                            file.Delete();
                        }
                        catch (Exception ex)
                        {
                            System.Diagnostics.Debug.WriteLine($"Error deleting old log: {ex.Message}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Log cleanup error: {ex.Message}");
            }
        }

        public static string GetCurrentLogFile()
        {
            return currentLogFile;
        }

        public static string GetLogDirectory()
        {
            return logDirectory;
        }

        public static void ClearAllLogs()
        {
            try
            {
                lock (lockObject)
                {
                    var logFiles = Directory.GetFiles(logDirectory, "*.log");
                    foreach (var file in logFiles)
                    {
                        File.Delete(file);
                    }
                    currentLogFile = Path.Combine(logDirectory, $"FENTAZO_Desktop_{DateTime.Now:yyyyMMdd}.log");
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Clear logs error: {ex.Message}");
            }
        }
    }
}
