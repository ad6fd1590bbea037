/*
 * Times named processes and records each one in a daily text log, in a log database and in the
 * main Logger. StartProcess stores a ProcessMetric under a new GUID in a shared dictionary, and
 * EndProcess or EndProcessWithError removes it, fills in timing and outcome, and saves it.
 * ExecuteProcess and ExecuteProcessAsync wrap a delegate in that start/end pair. The static
 * constructor sets up the directory, file and database before any member runs. All file writes and
 * dictionary access share one lock, and most failures are swallowed and sent only to debug output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Reflection;

namespace FENTAZO_Desktop
{
    /// <summary>
    /// Logger ultra-simple que NUNCA falla
    /// </summary>
    public static class ProcessLogger
    {
        /// <summary>
        /// Guards both activeProcesses and the log file, so a rotation check and its append run as
        /// one step. It is declared before the static constructor, so it exists before
        /// InitializeLogging first writes.
        /// </summary>
        private static readonly object lockObject = new object();
        private static LogDatabase logDatabase;
        private static string logDirectory;
        private static string currentLogFile;
        private static readonly int maxLogSizeMB = 10;
        private static readonly int maxLogFiles = 5;
        /// <summary>
        /// Processes that have started but not ended, keyed by the id StartProcess returns. An id
        /// is removed by the first end call, so a later end call for the same id does nothing.
        /// </summary>
        private static readonly Dictionary<string, ProcessMetric> activeProcesses = new Dictionary<string, ProcessMetric>();

        #region Inicialización

        /// <summary>
        /// Runs once, before the first access to any member, so every public method can assume a
        /// log file path is already set.
        /// </summary>
        static ProcessLogger()
        {
            InitializeLogging();
        }

        /// <summary>
        /// Prepares the daily log file in AppData, opens the log database, prunes old text logs and
        /// database rows, and writes a header. If any step throws, logging falls back to the temp
        /// folder, and logDatabase may stay null.
        /// </summary>
        private static void InitializeLogging()
        {
            try
            {
                string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                logDirectory = Path.Combine(appDataPath, "FENTAZO_Desktop", "Logs");

                if (!Directory.Exists(logDirectory))
                {
                    Directory.CreateDirectory(logDirectory);
                }

                // One file per calendar day. For example, on 2024-03-05 the file is
                // ProcessLog_20240305.log, and every start later that day appends to it.
                currentLogFile = Path.Combine(logDirectory, $"ProcessLog_{DateTime.Now:yyyyMMdd}.log");

                // Inicializar base de datos de logs
                logDatabase = new LogDatabase();

                // Limpiar logs antiguos
                CleanupOldLogs();

                // Limpiar métricas antiguas en BD (>30 días)
                logDatabase.CleanupOldLogs(30);

                WriteToFile("=== FENTAZO DESKTOP PROCESS LOGGER ===");
                WriteToFile($"Iniciado: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                WriteToFile($"Versión: {Assembly.GetExecutingAssembly().GetName().Version}");
                WriteToFile($"Directorio de logs: {logDirectory}");
                WriteToFile("=====================================");
                WriteToFile("");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error inicializando ProcessLogger: {ex.Message}");
                // Only the text log moves to the temp folder. Database-backed calls then depend on
                // whether logDatabase was created before the failure.
                logDirectory = Path.GetTempPath();
                currentLogFile = Path.Combine(logDirectory, $"ProcessLog_{DateTime.Now:yyyyMMdd}.log");
            }
        }

        #endregion

        #region Inicio/Fin de Procesos

        /// <summary>
        /// Inicia el logging de un proceso
        /// </summary>
        public static string StartProcess(string processName, ProcessCategory category, string additionalData = null)
        {
            // A fresh GUID keeps concurrent runs of the same process name apart. Callers must keep
            // it and pass it to exactly one end call.
            string processId = Guid.NewGuid().ToString();

            var metric = new ProcessMetric
            {
                ProcessId = processId,
                ProcessName = processName,
                Category = category,
                StartTime = DateTime.Now,
                Status = "Running",
                Severity = LogSeverity.Info,
                ThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId,
                AdditionalData = additionalData,
                UserName = Environment.UserName, // Nombre del usuario actual
                CompanyKey = GetCurrentCompanyKey() // Empresa actual
            };

            // The metric is fully built before the lock is taken, so the lock only covers the
            // dictionary insert.
            lock (lockObject)
            {
                activeProcesses[processId] = metric;
            }

            // Log en archivo
            WriteToFile($"[START] [{category}] {processName} (ID: {processId})");
            if (!string.IsNullOrEmpty(additionalData))
            {
                WriteToFile($"  └─ Data: {additionalData}");
            }

            // Log en sistema principal
            Logger.Info($"[PROCESS START] {category}.{processName} (ID: {processId})");

            return processId;
        }

        /// <summary>
        /// Finaliza el logging de un proceso exitoso
        /// </summary>
        public static void EndProcess(string processId, int? recordsProcessed = null, string additionalData = null)
        {
            // A null or empty id means there is nothing to match, so nothing is logged or saved.
            if (string.IsNullOrEmpty(processId)) return;

            ProcessMetric metric;
            lock (lockObject)
            {
                // The lookup and the removal share one lock, so if two threads end the same id,
                // only one of them completes it.
                if (!activeProcesses.TryGetValue(processId, out metric))
                {
                    System.Diagnostics.Debug.WriteLine($"Proceso {processId} no encontrado");
                    return;
                }
                activeProcesses.Remove(processId);
            }

            // Completar métrica
            metric.EndTime = DateTime.Now;
            // Wall-clock duration. For example, a start at 10:00:00.000 and an end at 10:00:02.500
            // give 2500.
            metric.DurationMs = (long)(metric.EndTime.Value - metric.StartTime).TotalMilliseconds;
            metric.Status = "Success";
            metric.RecordsProcessed = recordsProcessed;

            // Calcular uso de memoria
            double memoryAfter = GC.GetTotalMemory(false) / 1024.0 / 1024.0;
            // This is the process-wide managed heap size when the process ends, not the growth
            // during it. For example, 52428800 bytes becomes 50.0.
            metric.MemoryUsedMB = memoryAfter;

            if (!string.IsNullOrEmpty(additionalData))
            {
                // Extra data from the end call is appended after any data given at start. For
                // example, "file=a" and "rows=3" become "file=a | rows=3".
                metric.AdditionalData = string.IsNullOrEmpty(metric.AdditionalData)
                    ? additionalData
                    : $"{metric.AdditionalData} | {additionalData}";
            }

            // Calcular performance info
            var perfInfo = CalculatePerformanceInfo(metric);

            // Log en archivo
            WriteToFile($"[END] [{metric.Category}] {metric.ProcessName} (ID: {processId})");
            WriteToFile($"  └─ Duración: {perfInfo.DurationFormatted} | Estado: {metric.Status}");
            if (recordsProcessed.HasValue)
            {
                // RecordsPerSecond is null when the duration or the count is zero, and a null
                // value prints as empty here.
                WriteToFile($"  └─ Registros: {recordsProcessed.Value} | Velocidad: {perfInfo.RecordsPerSecond:F2} reg/s");
            }
            if (perfInfo.IsSlow)
            {
                WriteToFile($"  ⚠ PROCESO LENTO: {perfInfo.DurationFormatted}");
            }

            // Guardar en base de datos
            try
            {
                // A failure to save to the database is not rethrown, so the caller's process is
                // never affected by metric storage.
                logDatabase?.SaveProcessMetric(metric);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error guardando métrica: {ex.Message}");
            }

            // Log en sistema principal
            Logger.Info($"[PROCESS END] {metric.Category}.{metric.ProcessName} - {perfInfo.DurationFormatted} - {metric.Status}");
        }

        /// <summary>
        /// Finaliza el logging de un proceso con error
        /// </summary>
        public static void EndProcessWithError(string processId, Exception exception, string additionalData = null)
        {
            if (string.IsNullOrEmpty(processId)) return;

            ProcessMetric metric;
            lock (lockObject)
            {
                if (!activeProcesses.TryGetValue(processId, out metric))
                {
                    System.Diagnostics.Debug.WriteLine($"Proceso {processId} no encontrado");
                    return;
                }
                activeProcesses.Remove(processId);
            }

            // Completar métrica con error
            metric.EndTime = DateTime.Now;
            metric.DurationMs = (long)(metric.EndTime.Value - metric.StartTime).TotalMilliseconds;
            metric.Status = "Failed";
            // The exception may be null. In that case the error message and stack trace stay null,
            // and the file line shows an empty error.
            metric.ErrorMessage = exception?.Message;
            metric.StackTrace = exception?.StackTrace;
            metric.Severity = LogSeverity.Error;

            if (!string.IsNullOrEmpty(additionalData))
            {
                metric.AdditionalData = string.IsNullOrEmpty(metric.AdditionalData)
                    ? additionalData
                    : $"{metric.AdditionalData} | {additionalData}";
            }

            // Log en archivo
            WriteToFile($"[ERROR] [{metric.Category}] {metric.ProcessName} (ID: {processId})");
            WriteToFile($"  └─ Error: {exception?.Message}");
            // DurationMs was set just above, so .Value is always present here.
            WriteToFile($"  └─ Duración: {FormatDuration(metric.DurationMs.Value)}");

            // Guardar en base de datos
            try
            {
                logDatabase?.SaveProcessMetric(metric);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error guardando métrica: {ex.Message}");
            }

            // Log en sistema principal
            Logger.Error($"[PROCESS ERROR] {metric.Category}.{metric.ProcessName}", exception);
        }

        /// <summary>
        /// Log de un evento durante el proceso
        /// </summary>
        public static void LogProcessEvent(string processId, string eventMessage, LogSeverity severity = LogSeverity.Info)
        {
            // Unlike the end methods, this only reads the dictionary. The metric stays active, and
            // events for unknown or already ended ids are dropped silently.
            if (string.IsNullOrEmpty(processId)) return;

            ProcessMetric metric;
            lock (lockObject)
            {
                if (!activeProcesses.TryGetValue(processId, out metric))
                {
                    return;
                }
            }

            WriteToFile($"[EVENT] [{metric.Category}] {metric.ProcessName} (ID: {processId})");
            WriteToFile($"  └─ {eventMessage}");

            Logger.Info($"[PROCESS EVENT] {metric.Category}.{metric.ProcessName}: {eventMessage}");
        }

        #endregion

        #region Wrapper para ejecución automática

        /// <summary>
        /// Ejecuta una acción con logging automático
        /// </summary>
        public static T ExecuteProcess<T>(
            string processName,
            ProcessCategory category,
            Func<T> action,
            string additionalData = null)
        {
            // StartProcess runs before the action, so the action's own time is inside the measured
            // duration.
            string processId = StartProcess(processName, category, additionalData);

            try
            {
                T result = action();
                EndProcess(processId);
                return result;
            }
            catch (Exception ex)
            {
                // The failure is recorded first, then rethrown with throw so the caller still sees
                // the original exception and stack trace.
                EndProcessWithError(processId, ex, additionalData);
                throw;
            }
        }

        /// <summary>
        /// Ejecuta una acción asíncrona con logging automático
        /// </summary>
        public static async System.Threading.Tasks.Task<T> ExecuteProcessAsync<T>(
            string processName,
            ProcessCategory category,
            Func<System.Threading.Tasks.Task<T>> action,
            string additionalData = null)
        {
            // StartProcess runs synchronously when this method is called, so timing starts then
            // and not when the returned task is awaited.
            string processId = StartProcess(processName, category, additionalData);

            try
            {
                // Exceptions from the awaited task are caught here just as in the synchronous
                // wrapper, and the metric is closed as Failed.
                T result = await action();
                EndProcess(processId);
                return result;
            }
            catch (Exception ex)
            {
                EndProcessWithError(processId, ex, additionalData);
                throw;
            }
        }

        #endregion

        #region Consultas a la Base de Datos

        /// <summary>
        /// Obtiene estadísticas de performance por categoría
        /// </summary>
        public static Dictionary<ProcessCategory, ProcessPerformanceInfo> GetPerformanceStatistics(
            DateTime? fromDate = null,
            DateTime? toDate = null)
        {
            // The four query methods share one pattern: they return an empty collection, never
            // null, whether logDatabase is null or the query throws.
            try
            {
                return logDatabase?.GetPerformanceStatistics(fromDate, toDate) ?? new Dictionary<ProcessCategory, ProcessPerformanceInfo>();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error obteniendo estadísticas: {ex.Message}");
                return new Dictionary<ProcessCategory, ProcessPerformanceInfo>();
            }
        }

        /// <summary>
        /// Obtiene los procesos más lentos
        /// </summary>
        public static List<ProcessMetric> GetSlowProcesses(long thresholdMs = 1000, int limit = 100)
        {
            try
            {
                return logDatabase?.GetSlowProcesses(thresholdMs, limit) ?? new List<ProcessMetric>();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error obteniendo procesos lentos: {ex.Message}");
                return new List<ProcessMetric>();
            }
        }

        /// <summary>
        /// Obtiene procesos que fallaron
        /// </summary>
        public static List<ProcessMetric> GetFailedProcesses(int limit = 100)
        {
            try
            {
                return logDatabase?.GetFailedProcesses(limit) ?? new List<ProcessMetric>();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error obteniendo procesos fallidos: {ex.Message}");
                return new List<ProcessMetric>();
            }
        }

        /// <summary>
        /// Obtiene métricas por categoría
        /// </summary>
        public static List<ProcessMetric> GetMetricsByCategory(ProcessCategory category, int limit = 100)
        {
            try
            {
                return logDatabase?.GetMetricsByCategory(category, limit) ?? new List<ProcessMetric>();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error obteniendo métricas: {ex.Message}");
                return new List<ProcessMetric>();
            }
        }

        #endregion

        #region Helpers Privados

        /// <summary>
        /// Calcula información de performance a partir de una métrica
        /// </summary>
        private static ProcessPerformanceInfo CalculatePerformanceInfo(ProcessMetric metric)
        {
            // A missing duration or count counts as zero, so the calculation never fails on an
            // unfinished metric.
            long duration = metric.DurationMs ?? 0;
            int records = metric.RecordsProcessed ?? 0;

            double? recordsPerSecond = null;
            if (duration > 0 && records > 0)
            {
                // Scales to seconds. For example, 500 records over 2500 ms give 500 * 1000.0 /
                // 2500 = 200.
                recordsPerSecond = (records * 1000.0) / duration;
            }

            // Two duration thresholds are used: over 1000 ms is slow and over 5000 ms is very
            // slow. EndProcess only prints a warning for the first.
            return new ProcessPerformanceInfo
            {
                DurationMs = duration,
                DurationFormatted = FormatDuration(duration),
                MemoryUsedMB = metric.MemoryUsedMB ?? 0,
                RecordsPerSecond = recordsPerSecond,
                IsSuccess = metric.Status == "Success",
                IsSlow = duration > 1000, // Más de 1 segundo
                IsVerySlow = duration > 5000 // Más de 5 segundos
            };
        }

        /// <summary>
        /// Formatea una duración en ms a un string legible
        /// </summary>
        private static string FormatDuration(long ms)
        {
            // Picks the unit by size. For example, 999 gives "999ms", 1500 gives "1.50s", and
            // 90000 gives "1.50m".
            if (ms < 1000)
                return $"{ms}ms";
            else if (ms < 60000)
                return $"{ms / 1000.0:F2}s";
            else
                return $"{ms / 60000.0:F2}m";
        }

        /// <summary>
        /// Returns "Unknown" when there is no service instance, when its key is null or empty, or
        /// when reading it throws, so starting a process never fails on this.
        /// </summary>
        private static string GetCurrentCompanyKey()
        {
            try
            {
                // Intentar obtener la empresa actual del servicio de base de datos
                string companyKey = MultiTenantDatabaseService.Instance?.CurrentCompanyKey;
                return string.IsNullOrEmpty(companyKey) ? "Unknown" : companyKey;
            }
            catch
            {
                return "Unknown";
            }
        }

        /// <summary>
        /// Prefixes each line with a full date and millisecond timestamp. The same line also goes
        /// to debug output. Any I/O error is swallowed after a debug message.
        /// </summary>
        private static void WriteToFile(string message)
        {
            try
            {
                lock (lockObject)
                {
                    // Checked before every append, inside the lock, so the size test and the write
                    // cannot be interleaved by another thread.
                    CheckLogRotation();

                    string completeMessage = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}";
                    File.AppendAllText(currentLogFile, completeMessage + Environment.NewLine, Encoding.UTF8);

                    // También saca a Debug.WriteLine para capturar desde VS
                    System.Diagnostics.Debug.WriteLine(completeMessage);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error escribiendo log: {ex.Message}");
            }
        }

        /// <summary>
        /// When the current file reaches 10 MB, it is renamed with a timestamp down to the second.
        /// For example, 10485760 bytes is 10.0 MB and triggers a rotation.
        /// </summary>
        private static void CheckLogRotation()
        {
            try
            {
                if (File.Exists(currentLogFile))
                {
                    var fileInfo = new FileInfo(currentLogFile);
                    double sizeMB = fileInfo.Length / 1024.0 / 1024.0;

                    if (sizeMB >= maxLogSizeMB)
                    {
                        string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                        string rotatedFile = Path.Combine(logDirectory, $"ProcessLog_{timestamp}_rotated.log");
                        File.Move(currentLogFile, rotatedFile);

                        // The original file was moved away, so the next append creates a new,
                        // empty file under today's daily name.
                        currentLogFile = Path.Combine(logDirectory, $"ProcessLog_{DateTime.Now:yyyyMMdd}.log");
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error rotando log: {ex.Message}");
            }
        }

        /// <summary>
        /// Keeps only the five newest ProcessLog files by creation time. Rotated files match the
        /// pattern and count toward that limit.
        /// </summary>
        private static void CleanupOldLogs()
        {
            try
            {
                var logFiles = Directory.GetFiles(logDirectory, "ProcessLog_*.log")
                                       .Select(f => new FileInfo(f))
                                       .OrderByDescending(f => f.CreationTime)
                                       .ToList();

                if (logFiles.Count > maxLogFiles)
                {
                    // Files are sorted newest first, so skipping the first five leaves only the
                    // oldest ones to delete. A file that fails to delete does not stop the loop.
                    var filesToDelete = logFiles.Skip(maxLogFiles);
                    foreach (var file in filesToDelete)
                    {
                        try
                        {
                            file.Delete();
                        }
                        catch (Exception ex)
                        {
                            System.Diagnostics.Debug.WriteLine($"Error eliminando log antiguo: {ex.Message}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error limpiando logs: {ex.Message}");
            }
        }

        /// <summary>
        /// May return the temp-folder path if initialization fell back there.
        /// </summary>
        public static string GetCurrentLogFile()
        {
            return currentLogFile;
        }

        public static string GetLogDirectory()
        {
            return logDirectory;
        }

        public static string GetLogDatabasePath()
        {
            // Built from logDirectory, so after a failed initialization it points into the temp
            // folder.
            return Path.Combine(logDirectory, "ProcessLogs.db");
        }

        #endregion
    }
}
