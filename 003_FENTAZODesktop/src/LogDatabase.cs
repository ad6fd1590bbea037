using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;

namespace FENTAZO_Desktop
{
    /// <summary>
    /// Gestor de base de datos SQLite para logs de procesos con optimizaciones avanzadas
    /// </summary>
    public class LogDatabase : IDisposable
    {
        /// <summary>
        /// Full path of the database file, set once in the constructor; each method builds its
        /// connection string from it.
        /// </summary>
        private readonly string dbPath;
        /// <summary>
        /// Serializes every database call made through this instance. Being an instance field, it
        /// does not coordinate with other LogDatabase instances.
        /// </summary>
        private readonly object lockObject = new object();
        /// <summary>
        /// Becomes true only after the table batch succeeds, so a failed initialization leaves it
        /// false.
        /// </summary>
        private bool isInitialized = false;

        public LogDatabase()
        {
            try
            {
                // ApplicationData is the per-user roaming folder; the log folder is nested two
                // levels below it.
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string logDir = Path.Combine(appData, "FENTAZO_Desktop", "Logs");
                
                if (!Directory.Exists(logDir))
                {
                    Directory.CreateDirectory(logDir);
                }
                
                // The path must be assigned before InitializeDatabase, which reads it to build its
                // connection string.
                dbPath = Path.Combine(logDir, "ProcessLogs.db");
                InitializeDatabase();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error inicializando LogDatabase: {ex.Message}");
                // A bare throw rethrows the same exception with its original stack trace.
                throw;
            }
        }

        /// <summary>
        /// Crear tablas de log con índices para consultas rápidas
        /// </summary>
        private void InitializeDatabase()
        {
            // Double-checked guard: the unlocked check makes repeated calls cheap, and the check
            // inside the lock stops a concurrent caller from running the batch twice.
            if (isInitialized) return;

            lock (lockObject)
            {
                if (isInitialized) return;

                try
                {
                    // These keywords ask the provider for shared cache, WAL journaling, NORMAL
                    // sync and in-memory temp storage. The same string appears in all seven
                    // methods that connect, so a change must be made in each of them.
                    string connectionString = $"Data Source={dbPath};Version=3;Cache=Shared;Journal Mode=WAL;Synchronous=Normal;Temp Store=Memory;";
                    
                    using (var connection = new SQLiteConnection(connectionString))
                    {
                        connection.Open();
                        
                        // IF NOT EXISTS makes a rerun against an existing file harmless, but an
                        // existing table with different columns is left as it is. Dates are TEXT,
                        // so ORDER BY and range filters on StartTime compare strings. They order
                        // correctly only because every write uses the fixed yyyy-MM-dd
                        // HH:mm:ss.fff form.
                        string createTablesSql = @"
                            CREATE TABLE IF NOT EXISTS ProcessLogs (
                                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                                ProcessId TEXT NOT NULL,
                                ProcessName TEXT NOT NULL,
                                Category TEXT NOT NULL,
                                StartTime TEXT NOT NULL,
                                EndTime TEXT,
                                DurationMs INTEGER,
                                Status TEXT NOT NULL,
                                ErrorMessage TEXT,
                                StackTrace TEXT,
                                AdditionalData TEXT,
                                UserName TEXT,
                                CompanyKey TEXT,
                                MemoryUsedMB REAL,
                                RecordsProcessed INTEGER,
                                Severity TEXT NOT NULL,
                                ThreadId INTEGER NOT NULL,
                                CreatedAt TEXT NOT NULL DEFAULT (datetime('now'))
                            );

                            CREATE INDEX IF NOT EXISTS IX_ProcessLogs_ProcessId ON ProcessLogs(ProcessId);
                            CREATE INDEX IF NOT EXISTS IX_ProcessLogs_Category ON ProcessLogs(Category);
                            CREATE INDEX IF NOT EXISTS IX_ProcessLogs_StartTime ON ProcessLogs(StartTime);
                            CREATE INDEX IF NOT EXISTS IX_ProcessLogs_Status ON ProcessLogs(Status);
                            CREATE INDEX IF NOT EXISTS IX_ProcessLogs_Severity ON ProcessLogs(Severity);
                            CREATE INDEX IF NOT EXISTS IX_ProcessLogs_CompanyKey ON ProcessLogs(CompanyKey);
                        ";

                        using (var command = new SQLiteCommand(createTablesSql, connection))
                        {
                            // One ExecuteNonQuery call runs the whole multi-statement batch: the
                            // table first, then the six indexes.
                            command.ExecuteNonQuery();
                        }

                        // Configurar optimizaciones adicionales
                        OptimizeDatabase(connection);
                    }
                    
                    // Setting the flag last means an exception in the batch leaves the object
                    // uninitialized.
                    isInitialized = true;
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"Error creando tablas de log: {ex.Message}");
                    // Rethrown so that the constructor sees the failure and rethrows it in turn.
                    throw;
                }
            }
        }

        /// <summary>
        /// Optimizaciones adicionales para rendimiento máximo
        /// </summary>
        private void OptimizeDatabase(SQLiteConnection connection)
        {
            // Errors here are only logged, and initialization still counts as done. cache_size,
            // temp_store, mmap_size and foreign_keys are per-connection settings in SQLite, so
            // they affect only the connection passed in, which closes right after;
            // journal_mode=WAL persists in the file itself.
            try
            {
                string[] optimizations = {
                    "PRAGMA journal_mode = WAL;",
                    "PRAGMA synchronous = NORMAL;", 
                    "PRAGMA cache_size = 10000;",
                    "PRAGMA temp_store = MEMORY;",
                    "PRAGMA mmap_size = 268435456;", // 256MB
                    "PRAGMA foreign_keys = ON;"
                };

                foreach (string pragma in optimizations)
                {
                    using (var command = new SQLiteCommand(pragma, connection))
                    {
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error optimizando base de datos: {ex.Message}");
            }
        }

        /// <summary>
        /// Guardar métrica de proceso
        /// </summary>
        public void SaveProcessMetric(ProcessMetric metric)
        {
            // A null metric is silently ignored; nothing is written or logged.
            if (metric == null) return;

            // Each call inserts exactly one row on a fresh connection, with no transaction
            // spanning several calls.
            lock (lockObject)
            {
                try
                {
                    string connectionString = $"Data Source={dbPath};Version=3;Cache=Shared;Journal Mode=WAL;Synchronous=Normal;Temp Store=Memory;";
                    
                    using (var connection = new SQLiteConnection(connectionString))
                    {
                        connection.Open();

                        // CreatedAt comes from SQLite's datetime('now'), which is UTC, not from
                        // any value on the metric.
                        string insertSql = @"
                            INSERT INTO ProcessLogs (
                                ProcessId, ProcessName, Category, StartTime, EndTime, DurationMs,
                                Status, ErrorMessage, StackTrace, AdditionalData, UserName, CompanyKey,
                                MemoryUsedMB, RecordsProcessed, Severity, ThreadId, CreatedAt
                            ) VALUES (
                                @ProcessId, @ProcessName, @Category, @StartTime, @EndTime, @DurationMs,
                                @Status, @ErrorMessage, @StackTrace, @AdditionalData, @UserName, @CompanyKey,
                                @MemoryUsedMB, @RecordsProcessed, @Severity, @ThreadId, datetime('now')
                            )
                        ";

                        using (var command = new SQLiteCommand(insertSql, connection))
                        {
                            // A null ProcessId becomes SQL NULL, which the NOT NULL column
                            // rejects; the insert then fails and is only reported through the
                            // catch below.
                            command.Parameters.AddWithValue("@ProcessId", metric.ProcessId ?? (object)DBNull.Value);
                            // A null ProcessName is stored as an empty string, so its NOT NULL
                            // column is satisfied.
                            command.Parameters.AddWithValue("@ProcessName", metric.ProcessName ?? "");
                            // Enums are stored by member name and parsed back with Enum.Parse on
                            // read, so renaming a member makes older rows fail to load.
                            command.Parameters.AddWithValue("@Category", metric.Category.ToString());
                            // The fixed, zero-padded format with milliseconds keeps text
                            // comparison consistent with time order.
                            command.Parameters.AddWithValue("@StartTime", metric.StartTime.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                            command.Parameters.AddWithValue("@EndTime", metric.EndTime?.ToString("yyyy-MM-dd HH:mm:ss.fff") ?? (object)DBNull.Value);
                            command.Parameters.AddWithValue("@DurationMs", metric.DurationMs ?? (object)DBNull.Value);
                            // A missing status becomes "Unknown". The queries below match the
                            // exact strings 'Success' and 'Failed', so such rows never appear in
                            // them.
                            command.Parameters.AddWithValue("@Status", metric.Status ?? "Unknown");
                            command.Parameters.AddWithValue("@ErrorMessage", metric.ErrorMessage ?? (object)DBNull.Value);
                            command.Parameters.AddWithValue("@StackTrace", metric.StackTrace ?? (object)DBNull.Value);
                            command.Parameters.AddWithValue("@AdditionalData", metric.AdditionalData ?? (object)DBNull.Value);
                            // Falls back to the current OS account name, so rows written here
                            // always carry a user name.
                            command.Parameters.AddWithValue("@UserName", metric.UserName ?? Environment.UserName);
                            command.Parameters.AddWithValue("@CompanyKey", metric.CompanyKey ?? (object)DBNull.Value);
                            command.Parameters.AddWithValue("@MemoryUsedMB", metric.MemoryUsedMB ?? (object)DBNull.Value);
                            command.Parameters.AddWithValue("@RecordsProcessed", metric.RecordsProcessed ?? (object)DBNull.Value);
                            command.Parameters.AddWithValue("@Severity", metric.Severity.ToString());
                            command.Parameters.AddWithValue("@ThreadId", metric.ThreadId);

                            command.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The caller gets no signal of failure; the row is simply absent.
                    System.Diagnostics.Debug.WriteLine($"Error guardando métrica de proceso: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Obtener métricas por categoría con filtros
        /// </summary>
        public List<ProcessMetric> GetMetricsByCategory(ProcessCategory category, int limit = 100)
        {
            // The list is returned even after an error, holding whatever rows were read before the
            // exception, or none.
            var metrics = new List<ProcessMetric>();
            
            lock (lockObject)
            {
                try
                {
                    string connectionString = $"Data Source={dbPath};Version=3;Cache=Shared;Journal Mode=WAL;Synchronous=Normal;Temp Store=Memory;";
                    
                    using (var connection = new SQLiteConnection(connectionString))
                    {
                        connection.Open();

                        // Newest first by the StartTime text. In SQLite a negative LIMIT means no
                        // limit.
                        string selectSql = @"
                            SELECT * FROM ProcessLogs 
                            WHERE Category = @Category 
                            ORDER BY StartTime DESC 
                            LIMIT @Limit
                        ";

                        using (var command = new SQLiteCommand(selectSql, connection))
                        {
                            command.Parameters.AddWithValue("@Category", category.ToString());
                            command.Parameters.AddWithValue("@Limit", limit);

                            using (var reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    // ReadMetricFromReader throws on an unparsable row, which ends
                                    // the loop through the catch and keeps the rows already added.
                                    metrics.Add(ReadMetricFromReader(reader));
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"Error obteniendo métricas: {ex.Message}");
                }
            }

            return metrics;
        }

        /// <summary>
        /// Obtener procesos lentos
        /// </summary>
        public List<ProcessMetric> GetSlowProcesses(long thresholdMs = 1000, int limit = 100)
        {
            var metrics = new List<ProcessMetric>();
            
            lock (lockObject)
            {
                try
                {
                    string connectionString = $"Data Source={dbPath};Version=3;Cache=Shared;Journal Mode=WAL;Synchronous=Normal;Temp Store=Memory;";
                    
                    using (var connection = new SQLiteConnection(connectionString))
                    {
                        connection.Open();

                        // Only Success rows with DurationMs strictly above the threshold are
                        // returned, longest first; rows with a NULL DurationMs fail the
                        // comparison. Example: with a threshold of 1000, a 1000 ms row is excluded
                        // and a 1001 ms row is included.
                        string selectSql = @"
                            SELECT * FROM ProcessLogs 
                            WHERE DurationMs > @Threshold 
                            AND Status = 'Success'
                            ORDER BY DurationMs DESC 
                            LIMIT @Limit
                        ";

                        using (var command = new SQLiteCommand(selectSql, connection))
                        {
                            command.Parameters.AddWithValue("@Threshold", thresholdMs);
                            command.Parameters.AddWithValue("@Limit", limit);

                            using (var reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    metrics.Add(ReadMetricFromReader(reader));
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"Error obteniendo procesos lentos: {ex.Message}");
                }
            }

            return metrics;
        }

        /// <summary>
        /// Obtener procesos fallidos
        /// </summary>
        public List<ProcessMetric> GetFailedProcesses(int limit = 100)
        {
            var metrics = new List<ProcessMetric>();
            
            lock (lockObject)
            {
                try
                {
                    string connectionString = $"Data Source={dbPath};Version=3;Cache=Shared;Journal Mode=WAL;Synchronous=Normal;Temp Store=Memory;";
                    
                    using (var connection = new SQLiteConnection(connectionString))
                    {
                        connection.Open();

                        // The status match is exact and case-sensitive under SQLite's default
                        // BINARY collation, so 'failed' would not match.
                        string selectSql = @"
                            SELECT * FROM ProcessLogs 
                            WHERE Status = 'Failed' 
                            ORDER BY StartTime DESC 
                            LIMIT @Limit
                        ";

                        using (var command = new SQLiteCommand(selectSql, connection))
                        {
                            command.Parameters.AddWithValue("@Limit", limit);

                            using (var reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    metrics.Add(ReadMetricFromReader(reader));
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"Error obteniendo procesos fallidos: {ex.Message}");
                }
            }

            return metrics;
        }

        /// <summary>
        /// Obtener estadísticas de rendimiento por categoría
        /// </summary>
        public Dictionary<ProcessCategory, ProcessPerformanceInfo> GetPerformanceStatistics(DateTime? fromDate = null, DateTime? toDate = null)
        {
            // Holds one entry per category that has at least one matching row. Categories with no
            // rows are absent rather than zeroed.
            var stats = new Dictionary<ProcessCategory, ProcessPerformanceInfo>();
            
            lock (lockObject)
            {
                try
                {
                    string connectionString = $"Data Source={dbPath};Version=3;Cache=Shared;Journal Mode=WAL;Synchronous=Normal;Temp Store=Memory;";
                    
                    using (var connection = new SQLiteConnection(connectionString))
                    {
                        connection.Open();

                        // Only successful runs with a recorded duration feed the averages.
                        string whereClause = "WHERE Status = 'Success' AND DurationMs IS NOT NULL";
                        
                        // Each filter is appended under the same condition that later adds its
                        // parameter, so the placeholders and the parameters stay in step.
                        if (fromDate.HasValue)
                        {
                            whereClause += " AND StartTime >= @FromDate";
                        }
                        
                        if (toDate.HasValue)
                        {
                            whereClause += " AND StartTime <= @ToDate";
                        }

                        string selectSql = $@"
                            SELECT 
                                Category,
                                AVG(DurationMs) as AvgDuration,
                                MAX(DurationMs) as MaxDuration,
                                MIN(DurationMs) as MinDuration,
                                COUNT(*) as ProcessCount,
                                SUM(RecordsProcessed) as TotalRecords
                            FROM ProcessLogs 
                            {whereClause}
                            GROUP BY Category
                        ";

                        using (var command = new SQLiteCommand(selectSql, connection))
                        {
                            if (fromDate.HasValue)
                            {
                                // The bounds carry no milliseconds, while stored values do.
                                // Example: a toDate of 10:00:00 excludes a row at 10:00:00.500,
                                // because the longer string with the same prefix compares greater.
                                command.Parameters.AddWithValue("@FromDate", fromDate.Value.ToString("yyyy-MM-dd HH:mm:ss"));
                            }

                            if (toDate.HasValue)
                            {
                                command.Parameters.AddWithValue("@ToDate", toDate.Value.ToString("yyyy-MM-dd HH:mm:ss"));
                            }

                            using (var reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    // An unknown category name throws here, which ends the loop
                                    // and returns the entries gathered so far.
                                    var category = (ProcessCategory)Enum.Parse(typeof(ProcessCategory), reader["Category"].ToString());
                                    // AVG yields a real, and Convert.ToInt64 rounds it to the
                                    // nearest whole number, with ties going to the even value.
                                    // Example: 1500.5 becomes 1500.
                                    var avgDuration = Convert.ToInt64(reader["AvgDuration"]);
                                    var processCount = Convert.ToInt32(reader["ProcessCount"]);
                                    // SUM over rows that are all NULL returns NULL, which is
                                    // treated here as 0 records.
                                    var totalRecords = reader["TotalRecords"] != DBNull.Value ? Convert.ToInt64(reader["TotalRecords"]) : 0;
                                    
                                    double? recordsPerSecond = null;
                                    // Average times count approximates the total time. Example: 3
                                    // runs averaging 2000 ms with 600 records give
                                    // 600*1000/(2000*3) = 100 records per second. Any zero factor
                                    // leaves the rate null instead of dividing by zero.
                                    if (totalRecords > 0 && avgDuration > 0 && processCount > 0)
                                    {
                                        // Calcular registros por segundo como promedio
                                        recordsPerSecond = (totalRecords * 1000.0) / (avgDuration * processCount);
                                    }

                                    // IsSuccess is always true, because the WHERE clause admits
                                    // only Success rows.
                                    var performanceInfo = new ProcessPerformanceInfo
                                    {
                                        DurationMs = avgDuration,
                                        DurationFormatted = FormatDuration(avgDuration),
                                        IsSuccess = true,
                                        IsSlow = avgDuration > 1000, // Más de 1 segundo se considera lento
                                        IsVerySlow = avgDuration > 5000, // Más de 5 segundos es muy lento
                                        RecordsPerSecond = recordsPerSecond
                                    };

                                    // GROUP BY yields one row per stored category text, so each
                                    // key is normally set once.
                                    stats[category] = performanceInfo;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"Error obteniendo estadísticas: {ex.Message}");
                }
            }

            return stats;
        }

        /// <summary>
        /// Limpia logs antiguos
        /// </summary>
        public void CleanupOldLogs(int daysToKeep = 30)
        {
            lock (lockObject)
            {
                try
                {
                    string connectionString = $"Data Source={dbPath};Version=3;Cache=Shared;Journal Mode=WAL;Synchronous=Normal;Temp Store=Memory;";
                    
                    using (var connection = new SQLiteConnection(connectionString))
                    {
                        connection.Open();

                        // SQLite builds the modifier by concatenation: daysToKeep 30 gives '-30
                        // days'. The cutoff is UTC text in YYYY-MM-DD HH:MM:SS form, compared as a
                        // string against StartTime as SaveProcessMetric wrote it.
                        string deleteSql = @"
                            DELETE FROM ProcessLogs 
                            WHERE StartTime < datetime('now', '-' || @Days || ' days')
                        ";

                        using (var command = new SQLiteCommand(deleteSql, connection))
                        {
                            command.Parameters.AddWithValue("@Days", daysToKeep);
                            var deletedRows = command.ExecuteNonQuery();
                            // deletedRows is the number of rows the DELETE removed, and it is
                            // reported only to debug output.
                            System.Diagnostics.Debug.WriteLine($"Eliminados {deletedRows} logs antiguos");
                        }

                        // Vacuum para liberar espacio
                        using (var command = new SQLiteCommand("VACUUM;", connection))
                        {
                            // VACUUM rebuilds the file to return freed pages to the disk. It runs
                            // after every cleanup, even when nothing was deleted, and it needs no
                            // open transaction, which holds here.
                            command.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"Error limpiando logs antiguos: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Leer métrica de una fila SQLite
        /// </summary>
        private ProcessMetric ReadMetricFromReader(SQLiteDataReader reader)
        {
            // Mirrors the insert mapping. NULL columns become null on the nullable members, while
            // ProcessId and ProcessName go through ToString, which turns NULL into an empty
            // string. DateTime.Parse uses the current culture on the stored ISO-like text, and
            // Enum.Parse throws on names that are no longer members.
            return new ProcessMetric
            {
                ProcessId = reader["ProcessId"].ToString(),
                ProcessName = reader["ProcessName"].ToString(),
                Category = (ProcessCategory)Enum.Parse(typeof(ProcessCategory), reader["Category"].ToString()),
                StartTime = DateTime.Parse(reader["StartTime"].ToString()),
                EndTime = reader["EndTime"] != DBNull.Value ? DateTime.Parse(reader["EndTime"].ToString()) : (DateTime?)null,
                DurationMs = reader["DurationMs"] != DBNull.Value ? Convert.ToInt64(reader["DurationMs"]) : (long?)null,
                Status = reader["Status"].ToString(),
                ErrorMessage = reader["ErrorMessage"] != DBNull.Value ? reader["ErrorMessage"].ToString() : null,
                StackTrace = reader["StackTrace"] != DBNull.Value ? reader["StackTrace"].ToString() : null,
                AdditionalData = reader["AdditionalData"] != DBNull.Value ? reader["AdditionalData"].ToString() : null,
                UserName = reader["UserName"] != DBNull.Value ? reader["UserName"].ToString() : null,
                CompanyKey = reader["CompanyKey"] != DBNull.Value ? reader["CompanyKey"].ToString() : null,
                MemoryUsedMB = reader["MemoryUsedMB"] != DBNull.Value ? Convert.ToDouble(reader["MemoryUsedMB"]) : (double?)null,
                RecordsProcessed = reader["RecordsProcessed"] != DBNull.Value ? Convert.ToInt32(reader["RecordsProcessed"]) : (int?)null,
                Severity = (LogSeverity)Enum.Parse(typeof(LogSeverity), reader["Severity"].ToString()),
                ThreadId = Convert.ToInt32(reader["ThreadId"])
            };
        }

        /// <summary>
        /// Formatear duración en formato legible
        /// </summary>
        private string FormatDuration(long ms)
        {
            // Below one second the value is shown as whole milliseconds; below one minute as
            // seconds; otherwise as minutes, each with two decimals. Examples: 850 gives "850ms",
            // 1500 gives "1.50s", 90000 gives "1.50m".
            if (ms < 1000)
                return $"{ms}ms";
            else if (ms < 60000)
                return $"{ms / 1000.0:F2}s";
            else
                return $"{ms / 60000.0:F2}m";
        }

        /// <summary>
        /// Each method opens and disposes its own connection, so no connection is held between
        /// calls for this method to release.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
