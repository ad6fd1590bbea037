using System;
using System.Data.SQLite;
using System.IO;

namespace FENTAZO_Desktop
{
    /// <summary>
    /// Utilidad para migrar datos desde la BD legacy a la BD global.
    /// </summary>
    public static class LegacyMigrator
    {
        // Tablas que se copiarán desde legacy a BD global
        private static readonly string[] _tablesToMigrate = new[]
        {
            // Configuración y catálogos
            "Templates",
            "SystemConfig",
            "Vendors",
            "Accounts",
            "AccountConfig606",
            "PaymentMethodMappings",
            
            // Formato607
            "Formato607_Facturas",
            "Formato607_ResumenTipoComprobante",
            "Formato607_ResumenTipoPago",
            "Formato607_ResumenTipoIngreso",
            "Formato607_Periodos",
            
            // Formato606
            "Formato606_Facturas",
            "Formato606_ResumenTipoComprobante",
            "Formato606_ResumenTipoBienesServicios",
            "Formato606_ResumenTipoRetencion",
            "Formato606_ResumenTipoPago",
            "Formato606_Periodos"
        };

        /// <summary>
        /// Migra todos los datos desde la BD legacy a la nueva BD global.
        /// Solo se ejecuta si la BD legacy existe; las tablas que ya tienen datos se omiten.
        /// </summary>
        public static void MigrateAllTables(string legacyPath, SQLiteConnection targetConn)
        {
            // When the legacy file is missing, no transaction is opened and no mark is written, so
            // HasBeenMigrated keeps returning false and a later call will try again.
            if (!File.Exists(legacyPath))
            {
                System.Diagnostics.Debug.WriteLine("[LegacyMigrator] Legacy DB no existe: " + legacyPath);
                return;
            }

            System.Diagnostics.Debug.WriteLine("[LegacyMigrator] Iniciando migración desde: " + legacyPath);

            // ATTACH, every table copy and the __Migrations mark share one transaction on
            // targetConn, which must already be open. Any failure rolls back all copied rows and
            // the mark together.
            using (var tx = targetConn.BeginTransaction())
            {
                try
                {
                    // ATTACH legacy database
                    using (var attachCmd = targetConn.CreateCommand())
                    {
                        attachCmd.Transaction = tx;
                        // Every later query reaches the legacy file through the alias "legacy", so
                        // it must match here.
                        attachCmd.CommandText = "ATTACH DATABASE @legacyPath AS legacy;";
                        attachCmd.Parameters.AddWithValue("@legacyPath", legacyPath);
                        attachCmd.ExecuteNonQuery();
                        System.Diagnostics.Debug.WriteLine("[LegacyMigrator] Legacy DB attached");
                    }

                    int totalMigrated = 0;

                    // Migrar cada tabla
                    foreach (var table in _tablesToMigrate)
                    {
                        // A table missing from the legacy file is skipped, not treated as an
                        // error. Tables are copied in the order of _tablesToMigrate.
                        if (TableExistsInLegacy(targetConn, table, tx))
                        {
                            int rows = CopyTable(targetConn, table, tx);
                            totalMigrated += rows;
                            System.Diagnostics.Debug.WriteLine($"  ✓ Tabla migrada: {table} ({rows} filas)");
                        }
                        else
                        {
                            System.Diagnostics.Debug.WriteLine($"  ⊘ Tabla no existe en legacy: {table}");
                        }
                    }

                    // DETACH legacy database
                    using (var detachCmd = targetConn.CreateCommand())
                    {
                        detachCmd.Transaction = tx;
                        detachCmd.CommandText = "DETACH DATABASE legacy;";
                        detachCmd.ExecuteNonQuery();
                        System.Diagnostics.Debug.WriteLine("[LegacyMigrator] Legacy DB detached");
                    }

                    // Guardar marca de migración en tabla __Migrations
                    RecordMigration(targetConn, "legacy-migration", tx);

                    tx.Commit();
                    System.Diagnostics.Debug.WriteLine($"[LegacyMigrator] Migración completada exitosamente ({totalMigrated} filas totales)");
                }
                catch (Exception ex)
                {
                    tx.Rollback();
                    System.Diagnostics.Debug.WriteLine("[LegacyMigrator] ERROR en migración: " + ex.Message);
                    // The original exception is kept as InnerException, and the caller always sees
                    // the failure after the rollback.
                    throw new Exception("Error migrando datos legacy: " + ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Verifica si una tabla existe en la BD legacy.
        /// </summary>
        private static bool TableExistsInLegacy(SQLiteConnection conn, string table, SQLiteTransaction tx)
        {
            try
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = @"SELECT COUNT(*) FROM legacy.sqlite_master WHERE type='table' AND name=@table;";
                    cmd.Parameters.AddWithValue("@table", table);
                    var count = Convert.ToInt32(cmd.ExecuteScalar());
                    return count > 0;
                }
            }
            catch
            {
                // Any error while checking, such as a failed attach, counts as "table absent", so
                // that table is skipped instead of aborting the migration.
                return false;
            }
        }

        /// <summary>
        /// Copia todos los datos de una tabla desde legacy a la BD global.
        /// </summary>
        private static int CopyTable(SQLiteConnection conn, string table, SQLiteTransaction tx)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                
                // Paso 1: Obtener el esquema de la tabla en legacy
                cmd.CommandText = "SELECT sql FROM legacy.sqlite_master WHERE type='table' AND name=@table;";
                cmd.Parameters.AddWithValue("@table", table);
                // The legacy CREATE statement is only used as an existence check. The destination
                // table is never created here and must already exist in the target.
                var createSql = cmd.ExecuteScalar() as string;
                cmd.Parameters.Clear();
                
                if (string.IsNullOrEmpty(createSql))
                {
                    System.Diagnostics.Debug.WriteLine($"  ⚠ No se pudo obtener estructura de tabla {table}");
                    return 0;
                }

                // Paso 2: Verificar si la tabla destino ya tiene datos (evitar duplicados)
                cmd.CommandText = $"SELECT COUNT(*) FROM {table};";
                var existingRows = Convert.ToInt32(cmd.ExecuteScalar());
                
                // The check is all-or-nothing per table. A target with even 1 row keeps its data
                // and receives 0 legacy rows, so legacy and new rows are never merged.
                if (existingRows > 0)
                {
                    System.Diagnostics.Debug.WriteLine($"  ⊘ Tabla {table} ya tiene datos ({existingRows} filas), omitiendo...");
                    return 0;
                }

                // Paso 3: Copiar datos usando INSERT ... SELECT
                // SQLite soporta esto directamente sin necesidad de manejar columnas manualmente
                cmd.CommandText = $"INSERT INTO {table} SELECT * FROM legacy.{table};";
                var rowsInserted = cmd.ExecuteNonQuery();
                
                return rowsInserted;
            }
        }

        /// <summary>
        /// Registra en __Migrations que ya se migró la BD legacy.
        /// </summary>
        private static void RecordMigration(SQLiteConnection conn, string version, SQLiteTransaction tx)
        {
            try
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // OR IGNORE only avoids a duplicate where __Migrations enforces uniqueness on
                    // Version.
                    cmd.CommandText = "INSERT OR IGNORE INTO __Migrations(Version) VALUES (@version);";
                    cmd.Parameters.AddWithValue("@version", version);
                    cmd.ExecuteNonQuery();
                }
            }
            catch
            {
                // Ignorar si ya existe
            }
        }

        /// <summary>
        /// Verifica si la BD global ya fue migrada desde legacy.
        /// </summary>
        public static bool HasBeenMigrated(SQLiteConnection conn)
        {
            try
            {
                using (var cmd = conn.CreateCommand())
                {
                    // This literal must stay equal to the version string that MigrateAllTables
                    // records.
                    cmd.CommandText = "SELECT COUNT(*) FROM __Migrations WHERE Version = 'legacy-migration';";
                    var count = Convert.ToInt32(cmd.ExecuteScalar());
                    return count > 0;
                }
            }
            catch
            {
                // A missing __Migrations table or any other error reports "not migrated".
                return false;
            }
        }
    }
}
