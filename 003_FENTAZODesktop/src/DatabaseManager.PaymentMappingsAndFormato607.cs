/*
 * Stores two kinds of payment-method mapping and the generated Formato 607 sales data in SQLite,
 * as part of DatabaseManager. The mapping methods save with a COUNT(*) check that picks UPDATE or
 * INSERT on the row's key, and the 606 account table is created on demand before every access to
 * it. Saving a 607 period first removes everything stored for that month and year, then writes
 * invoices, summaries and metadata inside one transaction, and raises
 * FiscalDataEvents.RaiseFormato607Saved after that. Period totals and summaries are recomputed on
 * read from the stored invoice rows through MontoFacturado607 and ItbisFacturado607; the stored
 * summary tables are used only when a period has no invoices. The public read methods return null,
 * false or empty results on error, while the write methods rethrow database errors as a new
 * Exception that carries only the message.
 */
using System;
using FENTAZO_Desktop.Fiscal;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using Newtonsoft.Json;

namespace FENTAZO_Desktop
{
    public partial class DatabaseManager : IDisposable
    {
        #region Métodos para mapeo de métodos de pago

        /// <summary>
        /// Upserts one row keyed on QBPaymentMethodListID. The COUNT(*) query decides between
        /// UPDATE and INSERT. An update changes only the name, the category and UpdatedAt, so
        /// CreatedAt keeps its first value.
        /// </summary>
        public void SavePaymentMethodMapping(PaymentMethodMapping mapping)
        {
            // Every public method in this file calls EnsureInitialized before it touches the
            // database.
            EnsureInitialized();
            
            try
            {
                string checkQuery = "SELECT COUNT(*) FROM PaymentMethodMappings WHERE QBPaymentMethodListID = @0";
                var existingResult = ExecuteQuery(checkQuery, mapping.QBPaymentMethodListID);
                // COUNT(*) always returns exactly one row, so Rows[0][0] exists even when no
                // mapping is stored yet. It holds 0 in that case.
                int count = Convert.ToInt32(existingResult.Rows[0][0]);

                if (count > 0)
                {
                    // Actualizar
                    string updateQuery = @"
                        UPDATE PaymentMethodMappings 
                        SET QBPaymentMethodName = @0, 
                            Formato607Category = @1, 
                            UpdatedAt = @2
                        WHERE QBPaymentMethodListID = @3";
                    
                    // The parameters are positional by name. @3 is the key that goes in the WHERE
                    // clause, and @0 to @2 are the new values, in that order.
                    ExecuteNonQuery(updateQuery, mapping.QBPaymentMethodName, mapping.Formato607Category, DateTime.Now, mapping.QBPaymentMethodListID);
                }
                else
                {
                    // Insertar nuevo
                    string insertQuery = @"
                        INSERT INTO PaymentMethodMappings 
                        (QBPaymentMethodListID, QBPaymentMethodName, Formato607Category, CreatedAt, UpdatedAt)
                        VALUES (@0, @1, @2, @3, @4)";
                    
                    // Each timestamp comes from its own DateTime.Now call, so CreatedAt and
                    // UpdatedAt on a new row can differ by a few ticks.
                    ExecuteNonQuery(insertQuery, 
                        mapping.QBPaymentMethodListID, 
                        mapping.QBPaymentMethodName, 
                        mapping.Formato607Category, 
                        DateTime.Now, 
                        DateTime.Now);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error guardando mapeo de método de pago: {ex.Message}");
                // Only ex.Message reaches the caller. The original exception type and stack
                // survive only in the Debug output above.
                throw new Exception($"Error guardando mapeo: {ex.Message}");
            }
        }

        /// <summary>
        /// Deleting an ID that has no row is not an error; the DELETE simply affects zero rows.
        /// </summary>
        public void DeletePaymentMethodMapping(string qbListID)
        {
            EnsureInitialized();
            
            try
            {
                string deleteQuery = "DELETE FROM PaymentMethodMappings WHERE QBPaymentMethodListID = @0";
                ExecuteNonQuery(deleteQuery, qbListID);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error eliminando mapeo de método de pago: {ex.Message}");
                throw new Exception($"Error eliminando mapeo: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns null both when no row matches and when the query or a conversion fails. A caller
        /// cannot tell "not mapped" apart from a read error.
        /// </summary>
        public PaymentMethodMapping GetPaymentMethodMappingByListID(string listID)
        {
            EnsureInitialized();
            
            try
            {
                string query = "SELECT * FROM PaymentMethodMappings WHERE QBPaymentMethodListID = @0";
                var result = ExecuteQuery(query, listID);

                if (result.Rows.Count > 0)
                {
                    var row = result.Rows[0];
                    // Only the first matching row is used. Convert.ToDateTime on a NULL timestamp
                    // column throws, and that path ends in the catch, which returns null.
                    return new PaymentMethodMapping
                    {
                        Id = Convert.ToInt32(row["Id"]),
                        QBPaymentMethodListID = row["QBPaymentMethodListID"].ToString(),
                        QBPaymentMethodName = row["QBPaymentMethodName"].ToString(),
                        Formato607Category = row["Formato607Category"].ToString(),
                        CreatedAt = Convert.ToDateTime(row["CreatedAt"]),
                        UpdatedAt = Convert.ToDateTime(row["UpdatedAt"])
                    };
                }
                return null;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error obteniendo mapeo por ListID: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Both statements use IF NOT EXISTS, so this can run before every access to the 606 table
        /// without side effects. Because AccountListID is UNIQUE, an INSERT for an account that is
        /// already stored would fail, which is why saving checks the count first.
        /// </summary>
        private void EnsurePaymentMethod606AccountMappingsTable()
        {
            ExecuteNonQuery(@"
                CREATE TABLE IF NOT EXISTS PaymentMethod606AccountMappings (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    AccountListID TEXT NOT NULL UNIQUE,
                    AccountName TEXT NOT NULL,
                    AccountType TEXT,
                    DgiiPaymentCode TEXT NOT NULL,
                    DgiiPaymentLabel TEXT NOT NULL,
                    CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP,
                    UpdatedAt DATETIME DEFAULT CURRENT_TIMESTAMP
                )");

            ExecuteNonQuery(
                "CREATE INDEX IF NOT EXISTS IX_PaymentMethod606AccountMappings_AccountType ON PaymentMethod606AccountMappings(AccountType)");
        }

        /// <summary>
        /// Returns every 606 account mapping sorted by AccountName. On any error it returns an
        /// empty list, never null.
        /// </summary>
        public List<PaymentMethod606AccountMapping> GetPaymentMethod606AccountMappings()
        {
            EnsureInitialized();
            EnsurePaymentMethod606AccountMappingsTable();

            try
            {
                var result = ExecuteQuery("SELECT * FROM PaymentMethod606AccountMappings ORDER BY AccountName");
                var mappings = new List<PaymentMethod606AccountMapping>();

                foreach (DataRow row in result.Rows)
                {
                    // A NULL AccountType is read as DBNull, and DBNull.ToString() gives an empty
                    // string. So a missing type comes back as "", not null.
                    mappings.Add(new PaymentMethod606AccountMapping
                    {
                        Id = Convert.ToInt32(row["Id"]),
                        AccountListID = row["AccountListID"]?.ToString() ?? string.Empty,
                        AccountName = row["AccountName"]?.ToString() ?? string.Empty,
                        AccountType = row["AccountType"]?.ToString() ?? string.Empty,
                        DgiiPaymentCode = row["DgiiPaymentCode"]?.ToString() ?? string.Empty,
                        DgiiPaymentLabel = row["DgiiPaymentLabel"]?.ToString() ?? string.Empty,
                        CreatedAt = Convert.ToDateTime(row["CreatedAt"]),
                        UpdatedAt = Convert.ToDateTime(row["UpdatedAt"])
                    });
                }

                return mappings;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error obteniendo mapeos 606 por cuenta: {ex.Message}");
                return new List<PaymentMethod606AccountMapping>();
            }
        }

        public void SavePaymentMethod606AccountMapping(PaymentMethod606AccountMapping mapping)
        {
            EnsureInitialized();
            // The table is ensured before the input is validated, so even a rejected call may
            // create the table.
            EnsurePaymentMethod606AccountMappingsTable();

            // This check sits outside the try, so the ArgumentException reaches the caller as it
            // is instead of being wrapped like the database errors below.
            if (mapping == null || string.IsNullOrWhiteSpace(mapping.AccountListID))
            {
                throw new ArgumentException("El mapeo 606 debe incluir AccountListID");
            }

            // The label sent by the caller goes through
            // PaymentMethod606Catalog.NormalizeOrDefault, with "04 - COMPRA A CREDITO" as the
            // fallback. The stored label therefore comes from that call, not straight from the
            // input.
            var paymentLabel = PaymentMethod606Catalog.NormalizeOrDefault(
                mapping.DgiiPaymentLabel,
                "04 - COMPRA A CREDITO");
            // The stored code is the first two characters of the normalized label, so the fallback
            // gives "04". Any DgiiPaymentCode set on the input object is not used. Substring(0, 2)
            // needs the normalized label to be at least two characters long.
            var paymentCode = paymentLabel.Substring(0, 2);

            try
            {
                var checkResult = ExecuteQuery(
                    "SELECT COUNT(*) FROM PaymentMethod606AccountMappings WHERE AccountListID = @0",
                    mapping.AccountListID);
                // COUNT(*) on the unique AccountListID yields 0 or 1 here.
                var exists = Convert.ToInt32(checkResult.Rows[0][0]) > 0;

                if (exists)
                {
                    // A null AccountName or AccountType is written as "", which keeps the NOT NULL
                    // rule on AccountName. CreatedAt is not changed.
                    ExecuteNonQuery(@"
                        UPDATE PaymentMethod606AccountMappings
                        SET AccountName = @0,
                            AccountType = @1,
                            DgiiPaymentCode = @2,
                            DgiiPaymentLabel = @3,
                            UpdatedAt = @4
                        WHERE AccountListID = @5",
                        mapping.AccountName ?? string.Empty,
                        mapping.AccountType ?? string.Empty,
                        paymentCode,
                        paymentLabel,
                        DateTime.Now,
                        mapping.AccountListID);
                }
                else
                {
                    // Both timestamps are set explicitly here, so the column defaults
                    // (CURRENT_TIMESTAMP) are not used by this path.
                    ExecuteNonQuery(@"
                        INSERT INTO PaymentMethod606AccountMappings
                        (AccountListID, AccountName, AccountType, DgiiPaymentCode, DgiiPaymentLabel, CreatedAt, UpdatedAt)
                        VALUES (@0, @1, @2, @3, @4, @5, @6)",
                        mapping.AccountListID,
                        mapping.AccountName ?? string.Empty,
                        mapping.AccountType ?? string.Empty,
                        paymentCode,
                        paymentLabel,
                        DateTime.Now,
                        DateTime.Now);
                }
            }
            catch (Exception ex)
            {
                // Wrapping keeps only the message; the Debug line is the only other trace of the
                // failure.
                System.Diagnostics.Debug.WriteLine($"Error guardando mapeo 606 por cuenta: {ex.Message}");
                throw new Exception($"Error guardando mapeo 606 por cuenta: {ex.Message}");
            }
        }

        public void DeletePaymentMethod606AccountMapping(string accountListID)
        {
            EnsureInitialized();
            EnsurePaymentMethod606AccountMappingsTable();

            try
            {
                // Deleting an account that has no mapping affects zero rows and does not throw.
                ExecuteNonQuery(
                    "DELETE FROM PaymentMethod606AccountMappings WHERE AccountListID = @0",
                    accountListID);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error eliminando mapeo 606 por cuenta: {ex.Message}");
                throw new Exception($"Error eliminando mapeo 606 por cuenta: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns null when no row matches and also when the query or a conversion fails.
        /// </summary>
        public PaymentMethod606AccountMapping GetPaymentMethod606AccountMappingByAccountListID(string accountListID)
        {
            EnsureInitialized();
            EnsurePaymentMethod606AccountMappingsTable();

            try
            {
                var result = ExecuteQuery(
                    "SELECT * FROM PaymentMethod606AccountMappings WHERE AccountListID = @0",
                    accountListID);

                if (result.Rows.Count == 0)
                {
                    return null;
                }

                // AccountListID is UNIQUE, so at most one row can match and Rows[0] is the only
                // candidate.
                var row = result.Rows[0];
                return new PaymentMethod606AccountMapping
                {
                    Id = Convert.ToInt32(row["Id"]),
                    AccountListID = row["AccountListID"]?.ToString() ?? string.Empty,
                    AccountName = row["AccountName"]?.ToString() ?? string.Empty,
                    AccountType = row["AccountType"]?.ToString() ?? string.Empty,
                    DgiiPaymentCode = row["DgiiPaymentCode"]?.ToString() ?? string.Empty,
                    DgiiPaymentLabel = row["DgiiPaymentLabel"]?.ToString() ?? string.Empty,
                    CreatedAt = Convert.ToDateTime(row["CreatedAt"]),
                    UpdatedAt = Convert.ToDateTime(row["UpdatedAt"])
                };
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error obteniendo mapeo 606 por AccountListID: {ex.Message}");
                return null;
            }
        }

        #endregion

        #region Métodos para Formato 607

        /// <summary>
        /// Guarda los datos generados del Formato 607 para un período específico
        /// </summary>
        public void SaveFormato607Data(int mes, int ano, List<InvoiceInfo> facturas)
        {
            // EnsureInitialized runs before logging, so a failure there escapes without the 607
            // log entries.
            EnsureInitialized();
            
            try
            {
                FileLogger.Separator("GUARDADO FORMATO 607");
                FileLogger.Info($"=== GUARDANDO DATOS FORMATO 607 - {mes}/{ano} ===");
                // Counts are logged before validation, so a null list shows 0 here before the
                // check below rejects it.
                FileLogger.Info($"Total facturas a guardar: {facturas?.Count ?? 0}");
                
                System.Diagnostics.Debug.WriteLine($"=== GUARDANDO DATOS FORMATO 607 - {mes}/{ano} ===");
                System.Diagnostics.Debug.WriteLine($"Total facturas a guardar: {facturas?.Count ?? 0}");

                // This check is inside the outer try, so the ArgumentException is caught below and
                // rethrown as a plain Exception. Its message then reads "Error guardando datos del
                // Formato 607: La lista de facturas no puede estar vacía".
                if (facturas == null || !facturas.Any())
                {
                    FileLogger.Warning("Lista de facturas vacía para Formato 607");
                    throw new ArgumentException("La lista de facturas no puede estar vacía");
                }

                using (var connection = GetConnection())
                {
                    // One transaction covers the rest of the save, and it is committed or rolled
                    // back before the connection is disposed.
                    using (var transaction = connection.BeginTransaction())
                    {
                        try
                        {
                            FileLogger.Debug("Iniciando transacción para guardado de Formato 607");
                            
                            // 1. Guardar información del período
                            FileLogger.Debug($"Eliminando datos existentes del período {mes}/{ano}");
                            // Deleting first makes a save a full replacement. Saving the same
                            // month and year twice leaves only the second list, with no duplicate
                            // invoices or summaries.
                            DeleteFormato607PeriodoInternal(connection, mes, ano); // Limpiar datos anteriores
                            
                            FileLogger.Debug($"Insertando {facturas.Count} facturas en base de datos");
                            // Invoices go in before the summaries and metadata, and all three are
                            // built from the same facturas list.
                            InsertFormato607Facturas(connection, transaction, mes, ano, facturas);
                            
                            FileLogger.Debug("Calculando e insertando resúmenes");
                            // The summary tables written here are read back only when the period
                            // later has no invoice rows; otherwise reads recompute them.
                            InsertFormato607Resumenes(connection, mes, ano, facturas);
                            
                            FileLogger.Debug("Insertando metadatos del período");
                            // The metadata step writes the Formato607_Periodos header row, which
                            // GetFormato607Periodos and PeriodoExists read.
                            InsertFormato607PeriodoMetadata(connection, mes, ano, facturas);

                            // The commit runs only after all four steps succeed. If any step
                            // throws, the catch below rolls back and rethrows.
                            transaction.Commit();
                            
                            FileLogger.Info($"✅ Datos del Formato 607 guardados exitosamente para {mes}/{ano} - {facturas.Count} facturas");
                            System.Diagnostics.Debug.WriteLine($"✅ Datos del Formato 607 guardados exitosamente para {mes}/{ano}");
                            FileLogger.Separator("");
                        }
                        catch
                        {
                            FileLogger.Error("Error en transacción de Formato 607, realizando rollback");
                            // After the rollback, the bare throw passes the original exception to
                            // the outer catch, which wraps it again.
                            transaction.Rollback();
                            throw;
                        }
                    }
                }
                
                // The event fires only after the commit and after the connection is disposed. It
                // does not fire when any step throws.
                FiscalDataEvents.RaiseFormato607Saved(mes, ano);
            }
            catch (Exception ex)
            {
                FileLogger.Error($"❌ Error guardando datos del Formato 607 para {mes}/{ano}", ex);
                System.Diagnostics.Debug.WriteLine($"❌ Error guardando datos del Formato 607: {ex.Message}");
                // Callers get a plain Exception whose message keeps the inner text. The full
                // exception goes to FileLogger.Error.
                throw new Exception($"Error guardando datos del Formato 607: {ex.Message}");
            }
        }

        /// <summary>
        /// Obtiene los períodos disponibles del Formato 607
        /// </summary>
        public List<Formato607Periodo> GetFormato607Periodos()
        {
            EnsureInitialized();
            
            try
            {
                // Reads the stored header rows, newest year first and, within a year, newest month
                // first.
                string query = @"
                    SELECT PeriodoMes, PeriodoAno, FechaGeneracion, TotalDocumentos, 
                           TotalVentasUSD, TotalVentasLocal, TotalImpuestosUSD, TotalImpuestosLocal
                    FROM Formato607_Periodos 
                    ORDER BY PeriodoAno DESC, PeriodoMes DESC";
                
                var result = ExecuteQuery(query);
                var periodos = new List<Formato607Periodo>();
                
                foreach (DataRow row in result.Rows)
                {
                    periodos.Add(new Formato607Periodo
                    {
                        Mes = Convert.ToInt32(row["PeriodoMes"]),
                        Ano = Convert.ToInt32(row["PeriodoAno"]),
                        FechaGeneracion = Convert.ToDateTime(row["FechaGeneracion"]),
                        TotalDocumentos = Convert.ToInt32(row["TotalDocumentos"]),
                        TotalVentasUSD = Convert.ToDecimal(row["TotalVentasUSD"]),
                        TotalVentasLocal = Convert.ToDecimal(row["TotalVentasLocal"]),
                        TotalImpuestosUSD = Convert.ToDecimal(row["TotalImpuestosUSD"]),
                        TotalImpuestosLocal = Convert.ToDecimal(row["TotalImpuestosLocal"])
                    });
                }

                // The stored totals are replaced by figures recomputed from Formato607_Facturas.
                // Periods that lost single invoices through DeleteFormato607Factura therefore show
                // current sums.
                RecalcularTotalesPeriodos607(periodos);

                return periodos;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error obteniendo períodos del Formato 607: {ex.Message}");
                // Any error, including one raised during the recalculation, gives an empty list.
                return new List<Formato607Periodo>();
            }
        }

        /// <summary>
        /// Recalcula los totales de los períodos a partir de las facturas guardadas.
        /// </summary>
        private void RecalcularTotalesPeriodos607(List<Formato607Periodo> periodos)
        {
            // With no periods there is nothing to update, so the invoice query is skipped.
            if (periodos.Count == 0) return;

            // Loads the invoice rows of every period in one query and groups them in memory,
            // instead of running one query per period.
            var facturas = ExecuteQuery(@"
                SELECT PeriodoMes, PeriodoAno, NCF, DocumentType, SubtotalLocal, SalesTaxTotalLocal
                FROM Formato607_Facturas");

            // Each row becomes a minimal InvoiceInfo built from the stored local amounts, with
            // ExchangeRate set to 1; NULL amounts count as 0. Rows are grouped under the key
            // Ano*100+Mes, so Ano 12 with Mes 3 gives 1203. Since months stay below 100, each
            // month and year gets its own key.
            var porPeriodo = facturas.Rows.Cast<DataRow>()
                .Select(row => new
                {
                    Mes = Convert.ToInt32(row["PeriodoMes"]),
                    Ano = Convert.ToInt32(row["PeriodoAno"]),
                    Doc = new InvoiceInfo
                    {
                        NCF = row["NCF"]?.ToString(),
                        DocumentType = row["DocumentType"]?.ToString(),
                        ExchangeRate = 1m,
                        Subtotal = row["SubtotalLocal"] == DBNull.Value ? 0m : Convert.ToDecimal(row["SubtotalLocal"]),
                        SalesTaxTotal = row["SalesTaxTotalLocal"] == DBNull.Value ? 0m : Convert.ToDecimal(row["SalesTaxTotalLocal"])
                    }
                })
                .GroupBy(x => new { x.Mes, x.Ano })
                .ToDictionary(
                    g => g.Key.Ano * 100 + g.Key.Mes,
                    g => g.Select(x => x.Doc).ToList());

            foreach (var periodo in periodos)
            {
                // A period with no invoice rows keeps the totals read from Formato607_Periodos.
                if (!porPeriodo.TryGetValue(periodo.Ano * 100 + periodo.Mes, out var docs)) continue;

                // TotalDocumentos counts every stored row of the period, credit notes included.
                periodo.TotalDocumentos = docs.Count;
                // Both the USD and the local total receive the same local sum. Each amount passes
                // through MontoFacturado607, which hands NCF and DocumentType to
                // Formato607Totals.ImporteConSigno to get its signed value.
                periodo.TotalVentasUSD = periodo.TotalVentasLocal =
                    docs.Sum(MontoFacturado607);
                // The tax totals follow the same rule, using ItbisFacturado607 on
                // SalesTaxTotalLocal.
                periodo.TotalImpuestosUSD = periodo.TotalImpuestosLocal =
                    docs.Sum(ItbisFacturado607);
            }
        }

        /// <summary>
        /// Obtiene las facturas del Formato 607 para un período específico
        /// </summary>
        public List<InvoiceInfo> GetFormato607Facturas(int mes, int ano)
        {
            EnsureInitialized();
            
            try
            {
                // Ordering by TxnDate and then TxnID gives a stable order even when several
                // invoices share a date.
                string query = @"
                    SELECT * FROM Formato607_Facturas 
                    WHERE PeriodoMes = @0 AND PeriodoAno = @1 
                    ORDER BY TxnDate, TxnID";
                
                var result = ExecuteQuery(query, mes, ano);
                var facturas = new List<InvoiceInfo>();
                
                foreach (DataRow row in result.Rows)
                {
                    // ConvertDataRowToInvoiceInfo maps each stored row back into an InvoiceInfo.
                    facturas.Add(ConvertDataRowToInvoiceInfo(row));
                }
                
                return facturas;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error obteniendo facturas del Formato 607: {ex.Message}");
                // An error gives an empty list, which callers see the same way as a period with no
                // invoices.
                return new List<InvoiceInfo>();
            }
        }

        /// <summary>
        /// Obtiene los resúmenes del Formato 607. Si el período tiene facturas,
        /// los recalcula a partir de ellas; si no, usa las tablas almacenadas.
        /// </summary>
        public Formato607Resumenes GetFormato607Resumenes(int mes, int ano)
        {
            EnsureInitialized();
            
            try
            {
                // GetFormato607Facturas returns an empty list on error, so a failed invoice read
                // also leads into the stored-table branch below.
                var facturas = GetFormato607Facturas(mes, ano);

                // Hay facturas: recalcula desde ellas.
                if (facturas.Count > 0)
                {
                    // When invoices exist, the summaries come only from CalcularResumenes607, and
                    // the stored summary tables are not read.
                    return CalcularResumenes607(facturas);
                }

                // Período sin facturas aún: usa la tabla almacenada.
                var resumenes = new Formato607Resumenes();
                string query = @"
                    SELECT Tipo, Descripcion, Cantidad, MontoTotal, MontoLocal
                    FROM Formato607_ResumenTipoComprobante
                    WHERE PeriodoMes = @0 AND PeriodoAno = @1 
                    ORDER BY Tipo";
                
                // The fallback reads three tables with the same period filter, and each one fills
                // its own list on the new Formato607Resumenes.
                var tipoComprobanteResult = ExecuteQuery(query, mes, ano);
                
                foreach (DataRow row in tipoComprobanteResult.Rows)
                {
                    resumenes.TipoComprobante.Add(new ResumenTipoComprobante
                    {
                        Tipo = row["Tipo"].ToString(),
                        Descripcion = row["Descripcion"].ToString(),
                        Cantidad = Convert.ToInt32(row["Cantidad"]),
                        MontoTotal = Convert.ToDecimal(row["MontoTotal"]),
                        MontoLocal = Convert.ToDecimal(row["MontoLocal"])
                    });
                }
                
                // Resúmenes por método de pago
                string queryMetodoPago = @"
                    SELECT MetodoPago, Cantidad, MontoTotal, MontoLocal
                    FROM Formato607_ResumenTipoPago 
                    WHERE PeriodoMes = @0 AND PeriodoAno = @1 
                    ORDER BY MetodoPago";
                
                // Payment-method rows come back sorted by their MetodoPago text.
                var metodoPagoResult = ExecuteQuery(queryMetodoPago, mes, ano);
                
                foreach (DataRow row in metodoPagoResult.Rows)
                {
                    resumenes.TipoPago.Add(new ResumenTipoPago
                    {
                        MetodoPago = row["MetodoPago"].ToString(),
                        Cantidad = Convert.ToInt32(row["Cantidad"]),
                        MontoTotal = Convert.ToDecimal(row["MontoTotal"]),
                        MontoLocal = Convert.ToDecimal(row["MontoLocal"])
                    });
                }
                
                // Resúmenes por tipo de ingreso
                string queryTipoIngreso = @"
                    SELECT TipoIngreso, Cantidad, MontoTotal, MontoLocal
                    FROM Formato607_ResumenTipoIngreso 
                    WHERE PeriodoMes = @0 AND PeriodoAno = @1 
                    ORDER BY TipoIngreso";
                
                // Income-type rows come back sorted by their TipoIngreso text.
                var tipoIngresoResult = ExecuteQuery(queryTipoIngreso, mes, ano);
                
                foreach (DataRow row in tipoIngresoResult.Rows)
                {
                    resumenes.TipoIngreso.Add(new ResumenTipoIngreso
                    {
                        TipoIngreso = row["TipoIngreso"].ToString(),
                        Cantidad = Convert.ToInt32(row["Cantidad"]),
                        MontoTotal = Convert.ToDecimal(row["MontoTotal"]),
                        MontoLocal = Convert.ToDecimal(row["MontoLocal"])
                    });
                }
                
                return resumenes;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error obteniendo resúmenes del Formato 607: {ex.Message}");
                // On error a new, empty Formato607Resumenes is returned, so lists already filled
                // before the failure are dropped.
                return new Formato607Resumenes();
            }
        }

        /// <summary>
        /// Elimina una factura del Formato 607
        /// </summary>
        public void DeleteFormato607Factura(int id)
        {
            EnsureInitialized();
            
            try
            {
                // Removes only the invoice row; the summary tables and the period header stay
                // untouched. Reads still reflect the deletion because they recompute from
                // invoices. Once the last invoice of a period is gone, reads fall back to the
                // stored values written when the period was saved.
                string query = "DELETE FROM Formato607_Facturas WHERE Id = @0";
                ExecuteNonQuery(query, id);
                // If the id does not exist, zero rows are affected and this message is still
                // written.
                System.Diagnostics.Debug.WriteLine($"Factura {id} eliminada del Formato 607");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error eliminando factura del Formato 607: {ex.Message}");
                throw new Exception($"Error eliminando factura: {ex.Message}");
            }
        }

        /// <summary>
        /// Verifica si existe un período del Formato 607
        /// </summary>
        public bool PeriodoExists(int mes, int ano)
        {
            EnsureInitialized();
            
            try
            {
                // Looks only at the header table, so a period whose invoices were all deleted
                // still counts as existing. A read error returns false, just as a missing period
                // does.
                string query = "SELECT COUNT(*) FROM Formato607_Periodos WHERE PeriodoMes = @0 AND PeriodoAno = @1";
                var result = ExecuteQuery(query, mes, ano);
                return Convert.ToInt32(result.Rows[0][0]) > 0;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error verificando existencia de período: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Elimina un período completo del Formato 607
        /// </summary>
        public void DeleteFormato607Periodo(int mes, int ano)
        {
            EnsureInitialized();
            
            try
            {
                // No transaction is opened here, so each of the five DELETE statements commits on
                // its own. If one fails, the tables cleared before it stay cleared.
                using (var connection = GetConnection())
                {
                    DeleteFormato607PeriodoInternal(connection, mes, ano);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error eliminando período del Formato 607: {ex.Message}");
                throw new Exception($"Error eliminando período: {ex.Message}");
            }
        }

        #endregion
        #region Métodos privados para Formato 607

        /// <summary>
        /// Runs five DELETE statements with the same month and year: invoices and the three summary
        /// tables first, and the period header last.
        /// </summary>
        private void DeleteFormato607PeriodoInternal(SQLiteConnection conn, int mes, int ano)
        {
            string[] queries = {
                "DELETE FROM Formato607_Facturas WHERE PeriodoMes = @0 AND PeriodoAno = @1",
                "DELETE FROM Formato607_ResumenTipoComprobante WHERE PeriodoMes = @0 AND PeriodoAno = @1",
                "DELETE FROM Formato607_ResumenTipoPago WHERE PeriodoMes = @0 AND PeriodoAno = @1",
                "DELETE FROM Formato607_ResumenTipoIngreso WHERE PeriodoMes = @0 AND PeriodoAno = @1",
                "DELETE FROM Formato607_Periodos WHERE PeriodoMes = @0 AND PeriodoAno = @1"
            };
            foreach (var query in queries)
            {
                // A new command is built for each statement and disposed right after it runs.
                using (var command = new SQLiteCommand(query, conn))
                {
                    // The parameter names "@0" and "@1" match the placeholders in every query of
                    // the array.
                    command.Parameters.AddWithValue("@0", mes);
                    command.Parameters.AddWithValue("@1", ano);
                    command.ExecuteNonQuery();
                }
            }
        }

        private void InsertFormato607Facturas(SQLiteConnection conn, SQLiteTransaction transaction, int mes, int ano, List<InvoiceInfo> facturas)
        {
            string query = @"
                INSERT INTO Formato607_Facturas (
                    PeriodoMes, PeriodoAno, FechaGeneracion, TxnID, RefNumber, TxnDate,
                    CustomerFullName, CustomerAccountNo, CustomerListID, Tipo, NCF, ModifiedNCF,
                    TemplateName, TemplateType, TemplateMapping, TemplateListID,
                    AmountDue, Subtotal, SalesTaxTotal, ExchangeRate, CurrencyCode,
                    AmountDueLocal, SubtotalLocal, SalesTaxTotalLocal,
                    ITBISRetenidoTerceros, ITBISPercibido, RetencionTerceros, ISRPercibido,
                    ImpuestoSelectivoConsumo, OtrosImpuestosTasas, MontoPropinaLegal,
                    RetentionAmount, RetentionDate, PaymentMethod,
                    CashAmount, CheckTransferAmount, CardAmount, CreditSaleAmount,
                    GiftVoucherAmount, BarterAmount, DocumentType, IncomeAccount,
                    Category, Status, TotalAmount, TotalDiscountApplied
                ) VALUES (
                    @0, @1, @2, @3, @4, @5, @6, @7, @8, @9, @10, @11, @12, @13, @14, @15,
                    @16, @17, @18, @19, @20, @21, @22, @23, @24, @25, @26, @27, @28, @29, @30,
                    @31, @32, @33, @34, @35, @36, @37, @38, @39, @40, @41, @42, @43, @44, @45
                )";
            // One command object is reused for all invoices, so the SQL text is set once.
            using (var command = new SQLiteCommand(query, conn))
            {
                // The command is bound to the caller's transaction, so the invoice rows are
                // committed or rolled back together with the rest of the save.
                command.Transaction = transaction;
                foreach (var factura in facturas)
                {
                    // Clearing is needed because AddWithValue appends; without it, the second
                    // invoice would add a second set of @0 to @45 parameters.
                    command.Parameters.Clear();
                    command.Parameters.AddWithValue("@0", mes);
                    command.Parameters.AddWithValue("@1", ano);
                    // DateTime.Now is read once per row, so FechaGeneracion can differ slightly
                    // between invoices saved in the same call.
                    command.Parameters.AddWithValue("@2", DateTime.Now);
                    // Parameters @3 to @45 must follow the order of the column list above one to
                    // one. Adding a column means updating the column list, the VALUES list and
                    // this block together.
                    command.Parameters.AddWithValue("@3", factura.TxnID);
                    command.Parameters.AddWithValue("@4", factura.RefNumber);
                    command.Parameters.AddWithValue("@5", factura.TxnDate);
                    command.Parameters.AddWithValue("@6", factura.CustomerFullName);
                    command.Parameters.AddWithValue("@7", factura.CustomerAccountNo);
                    command.Parameters.AddWithValue("@8", factura.CustomerListID);
                    command.Parameters.AddWithValue("@9", factura.Tipo);
                    command.Parameters.AddWithValue("@10", factura.NCF);
                    command.Parameters.AddWithValue("@11", factura.ModifiedNCF);
                    command.Parameters.AddWithValue("@12", factura.TemplateName);
                    command.Parameters.AddWithValue("@13", factura.TemplateType);
                    command.Parameters.AddWithValue("@14", factura.TemplateMapping);
                    command.Parameters.AddWithValue("@15", factura.TemplateListID);
                    command.Parameters.AddWithValue("@16", factura.AmountDue);
                    command.Parameters.AddWithValue("@17", factura.Subtotal);
                    command.Parameters.AddWithValue("@18", factura.SalesTaxTotal);
                    command.Parameters.AddWithValue("@19", factura.ExchangeRate);
                    command.Parameters.AddWithValue("@20", factura.CurrencyCode);
                    command.Parameters.AddWithValue("@21", factura.AmountDueLocal);
                    command.Parameters.AddWithValue("@22", factura.SubtotalLocal);
                    command.Parameters.AddWithValue("@23", factura.SalesTaxTotalLocal);
                    command.Parameters.AddWithValue("@24", factura.ITBISRetenidoTerceros);
                    command.Parameters.AddWithValue("@25", factura.ITBISPercibido);
                    command.Parameters.AddWithValue("@26", factura.RetencionTerceros);
                    command.Parameters.AddWithValue("@27", factura.ISRPercibido);
                    command.Parameters.AddWithValue("@28", factura.ImpuestoSelectivoConsumo);
                    command.Parameters.AddWithValue("@29", factura.OtrosImpuestosTasas);
                    command.Parameters.AddWithValue("@30", factura.MontoPropinaLegal);
                    command.Parameters.AddWithValue("@31", factura.RetentionAmount);
                    command.Parameters.AddWithValue("@32", factura.RetentionDate);
                    command.Parameters.AddWithValue("@33", factura.PaymentMethod);
                    command.Parameters.AddWithValue("@34", factura.CashAmount);
                    command.Parameters.AddWithValue("@35", factura.CheckTransferAmount);
                    command.Parameters.AddWithValue("@36", factura.CardAmount);
                    command.Parameters.AddWithValue("@37", factura.CreditSaleAmount);
                    command.Parameters.AddWithValue("@38", factura.GiftVoucherAmount);
                    command.Parameters.AddWithValue("@39", factura.BarterAmount);
                    command.Parameters.AddWithValue("@40", factura.DocumentType);
                    command.Parameters.AddWithValue("@41", factura.IncomeAccount);
                    command.Parameters.AddWithValue("@42", factura.Category);
                    command.Parameters.AddWithValue("@43", factura.Status);
                    command.Parameters.AddWithValue("@44", factura.TotalAmount);
                    command.Parameters.AddWithValue("@45", factura.TotalDiscountApplied);
                    // Runs one INSERT per invoice, inside the transaction set above.
                    command.ExecuteNonQuery();
                }
            }
        }

        #endregion

        /// <summary>
        /// Indica si el documento es una nota de crédito según su NCF y tipo de documento.
        /// </summary>
        internal static bool EsNotaCredito607(InvoiceInfo f) =>
            Formato607Totals.EsNotaCredito(f?.NCF, f?.DocumentType);

        /// <summary>
        /// A null invoice passes a null NCF and DocumentType with an amount of 0 to
        /// Formato607Totals.ImporteConSigno, which returns the signed amount used for period and
        /// summary totals.
        /// </summary>
        internal static decimal MontoFacturado607(InvoiceInfo f) =>
            Formato607Totals.ImporteConSigno(f?.NCF, f?.DocumentType, f?.SubtotalLocal ?? 0m);

        /// <summary>
        /// Same signing as MontoFacturado607, but applied to SalesTaxTotalLocal, with 0 used when
        /// the invoice is null.
        /// </summary>
        internal static decimal ItbisFacturado607(InvoiceInfo f) =>
            Formato607Totals.ImporteConSigno(f?.NCF, f?.DocumentType, f?.SalesTaxTotalLocal ?? 0m);
    }
}
