/*
 * Keeps fiscal period data in SQLite for the 607 and 606 reports and the local vendor list. Growth
 * helpers compare the stored total for a period with the previous month or the previous December.
 * The 607 regeneration methods delete and rebuild the three summary tables from stored invoices
 * inside a transaction, then raise a FiscalDataEvents notice. Saving 606 data normalizes payment
 * methods, then deletes, inserts invoices, summaries and metadata in one transaction before
 * raising its event. Reading 606 periods replaces the stored totals with sums rebuilt from invoice
 * lines. Vendor methods create, upsert and read the Vendors table keyed by ListID.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;
using FENTAZO_Desktop.Fiscal;
using FENTAZO_Desktop.QBSDK;
using static FENTAZO_Desktop.QBSDK.QBAccountQuery;

namespace FENTAZO_Desktop
{
    public partial class DatabaseManager : IDisposable
    {
        /// <summary>
        /// Returns the percent change of TotalVentasUSD between the period (mes, ano) and the
        /// period before it. For example, 1200 now against 1000 before gives (1200 - 1000) / 1000 *
        /// 100 = 20. It returns 0 when either period has no row, when the earlier total is zero or
        /// negative (which also avoids dividing by zero), or on any exception.
        /// </summary>
        private decimal CalcularCrecimientoVsAnterior(int mes, int ano, bool esAnual)
        {
            try
            {
                int comparisonMes, comparisonAno;

                // In annual mode the current row is still read with the given mes, so it is
                // compared with month 12 of the previous year.
                if (esAnual)
                {
                    // Para anual, comparar con diciembre del año anterior
                    comparisonMes = 12;
                    comparisonAno = ano - 1;
                }
                else
                {
                    // Para mensual, comparar con el mes anterior
                    if (mes == 1)
                    {
                        comparisonMes = 12;
                        comparisonAno = ano - 1;
                    }
                    else
                    {
                        comparisonMes = mes - 1;
                        comparisonAno = ano;
                    }
                }

                string sql = @"
                    SELECT TotalVentasUSD FROM Formato607_Periodos 
                    WHERE PeriodoMes = @0 AND PeriodoAno = @1";

                // The same SQL runs twice, once per period. Only the first row of each result is
                // used if a period has more than one row.
                var comparisonData = ExecuteQuery(sql, comparisonMes, comparisonAno);
                var currentData = ExecuteQuery(sql, mes, ano);

                if (comparisonData.Rows.Count > 0 && currentData.Rows.Count > 0)
                {
                    decimal comparisonVentas = Convert.ToDecimal(comparisonData.Rows[0]["TotalVentasUSD"]);
                    decimal currentVentas = Convert.ToDecimal(currentData.Rows[0]["TotalVentasUSD"]);

                    if (comparisonVentas > 0)
                    {
                        // Decimal arithmetic keeps the percentage exact to the decimal's
                        // precision. A drop from 1000 to 800 gives -20.
                        return ((currentVentas - comparisonVentas) / comparisonVentas) * 100;
                    }
                }

                return 0;
            }
            catch
            {
                return 0;
            }
        }


        /// <summary>
        /// Works the same way as the 607 version but uses TotalFacturado from Formato606_Periodos.
        /// It returns 0 when a period row is missing, when the earlier total is not positive, or on
        /// error. For example, 500 after 400 gives 25.
        /// </summary>
        private decimal CalcularCrecimientoVsAnterior606(int mes, int ano, bool esAnual)
        {
            try
            {
                int comparisonMes, comparisonAno;

                // Annual comparison is against December of the year before, with the current row
                // still read for the given mes.
                if (esAnual)
                {
                    comparisonMes = 12;
                    comparisonAno = ano - 1;
                }
                else
                {
                    // Wraps January back to December of the previous year. Otherwise it uses the
                    // previous month of the same year.
                    if (mes == 1)
                    {
                        comparisonMes = 12;
                        comparisonAno = ano - 1;
                    }
                    else
                    {
                        comparisonMes = mes - 1;
                        comparisonAno = ano;
                    }
                }

                string sql = @"
                    SELECT TotalFacturado FROM Formato606_Periodos 
                    WHERE PeriodoMes = @0 AND PeriodoAno = @1";

                var comparisonData = ExecuteQuery(sql, comparisonMes, comparisonAno);
                var currentData = ExecuteQuery(sql, mes, ano);

                if (comparisonData.Rows.Count > 0 && currentData.Rows.Count > 0)
                {
                    decimal comparisonFacturado = Convert.ToDecimal(comparisonData.Rows[0]["TotalFacturado"]);
                    decimal currentFacturado = Convert.ToDecimal(currentData.Rows[0]["TotalFacturado"]);

                    if (comparisonFacturado > 0)
                    {
                        return ((currentFacturado - comparisonFacturado) / comparisonFacturado) * 100;
                    }
                }

                return 0;
            }
            catch
            {
                return 0;
            }
        }
        /// <summary>
        /// Regenera todos los resúmenes desde las facturas existentes con clasificación DGII
        /// </summary>
        public void RegenerarResumenesFormato607ConClasificacionDGII()
        {
            // Rebuilds the 607 summaries for every period that has a row in Formato607_Periodos,
            // inside one transaction on this connection. The summaries are written only when the
            // commit succeeds. Any exception is logged and rethrown after the using blocks dispose
            // the uncommitted transaction.
            try
            {
                using (var conn = GetConnection())
                {
                    using (var transaction = conn.BeginTransaction())
                    {
                        // The period list and the invoices are read through their own helpers.
                        // Only the deletes and inserts receive conn, so only those steps belong to
                        // this transaction.
                        var periodos = GetPeriodosFormato607Existentes();

                        foreach (var periodo in periodos)
                        {
                            var facturas = GetFormato607Facturas(periodo.Mes, periodo.Ano);

                            // Periods with no stored invoices are skipped, so their existing
                            // summaries are left as they are instead of being wiped.
                            if (facturas != null && facturas.Any())
                            {
                                // Eliminar resúmenes existentes del período
                                EliminarResumenesPeriodo(conn, periodo.Mes, periodo.Ano);

                                // Regenerar con clasificación mejorada
                                InsertFormato607Resumenes(conn, periodo.Mes, periodo.Ano, facturas);

                                Console.WriteLine($"✓ Regenerados resúmenes para {GetNombreMes(periodo.Mes)} {periodo.Ano}");
                            }
                        }

                        transaction.Commit();
                        Console.WriteLine($"✅ Regeneración completa de resúmenes con clasificación DGII");
                    }
                }
                // The event fires after the commit with 0,0 because many periods may have changed.
                // Listeners must treat 0,0 as "reload everything".
                FiscalDataEvents.RaiseFormato607Saved(0, 0); // 0,0 = periodo desconocido
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ Error regenerando resúmenes: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Regenera solo los resúmenes de un período específico con clasificación mejorada
        /// </summary>
        public void RegenerarResumenesPeriodoConClasificacionDGII(int mes, int ano)
        {
            // Single-period version of the regeneration. It deletes and reinserts the three
            // summary tables for (mes, ano) in one transaction and raises the saved event for that
            // period. When no invoices exist, nothing is committed and no event is raised.
            try
            {
                using (var conn = GetConnection())
                {
                    using (var transaction = conn.BeginTransaction())
                    {
                        var facturas = GetFormato607Facturas(mes, ano);

                        if (facturas != null && facturas.Any())
                        {
                            // Eliminar resúmenes existentes del período
                            EliminarResumenesPeriodo(conn, mes, ano);

                            // Regenerar con clasificación mejorada
                            InsertFormato607Resumenes(conn, mes, ano, facturas);

                            // The commit happens only inside this branch. The empty branch just
                            // logs, and disposing the transaction writes nothing.
                            transaction.Commit();
                            Console.WriteLine($"✅ Regenerados resúmenes para {GetNombreMes(mes)} {ano} con clasificación DGII");

                            // Notificar cambio de datos fiscales
                            FiscalDataEvents.RaiseFormato607Saved(mes, ano);
                        }
                        else
                        {
                            Console.WriteLine($"⚠️ No se encontraron facturas para {GetNombreMes(mes)} {ano}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ Error regenerando resúmenes del período: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// MÉTODO AUXILIAR: Obtiene los períodos existentes del Formato 607 para regenerar resúmenes
        /// </summary>
        private List<Formato607Periodo> GetPeriodosFormato607Existentes()
        {
            // Lists the stored 607 periods, newest first (year, then month, both descending).
            // DISTINCT applies to every selected column, so two rows for the same month with
            // different totals both come back. Errors are logged and whatever rows were read so
            // far are returned, which may be an empty list.
            var periodos = new List<Formato607Periodo>();

            try
            {
                using (var conn = GetConnection())
                {
                    string sql = @"
                        SELECT DISTINCT PeriodoMes, PeriodoAno, FechaGeneracion, 
                               TotalDocumentos, TotalVentasUSD, TotalVentasLocal,
                               TotalImpuestosUSD, TotalImpuestosLocal
                        FROM Formato607_Periodos 
                        ORDER BY PeriodoAno DESC, PeriodoMes DESC";

                    using (var cmd = new SQLiteCommand(sql, conn))
                    {
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Each column goes through Convert, so a NULL in any of them
                                // throws. The catch below then ends the loop early with a partial
                                // list.
                                periodos.Add(new Formato607Periodo
                                {
                                    Mes = Convert.ToInt32(reader["PeriodoMes"]),
                                    Ano = Convert.ToInt32(reader["PeriodoAno"]),
                                    FechaGeneracion = Convert.ToDateTime(reader["FechaGeneracion"]),
                                    TotalDocumentos = Convert.ToInt32(reader["TotalDocumentos"]),
                                    TotalVentasUSD = Convert.ToDecimal(reader["TotalVentasUSD"]),
                                    TotalVentasLocal = Convert.ToDecimal(reader["TotalVentasLocal"]),
                                    TotalImpuestosUSD = Convert.ToDecimal(reader["TotalImpuestosUSD"]),
                                    TotalImpuestosLocal = Convert.ToDecimal(reader["TotalImpuestosLocal"])
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error obteniendo períodos: {ex.Message}");
            }

            return periodos;
        }

        /// <summary>
        /// MÉTODO AUXILIAR: Elimina todos los resúmenes de un período específico
        /// </summary>
        private void EliminarResumenesPeriodo(SQLiteConnection conn, int mes, int ano)
        {
            // Deletes one period from each of the three 607 summary tables. It uses the caller's
            // connection, so under SQLite's connection-level transaction the deletes commit or
            // roll back with the caller's inserts.
            string[] tablas = {
        "DELETE FROM Formato607_ResumenTipoComprobante WHERE PeriodoMes = @0 AND PeriodoAno = @1",
        "DELETE FROM Formato607_ResumenTipoPago WHERE PeriodoMes = @0 AND PeriodoAno = @1",
        "DELETE FROM Formato607_ResumenTipoIngreso WHERE PeriodoMes = @0 AND PeriodoAno = @1"
    };

            foreach (string sql in tablas)
            {
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    // The same two positional parameters are bound for every table, in the order
                    // month then year.
                    cmd.Parameters.AddWithValue("@0", mes);
                    cmd.Parameters.AddWithValue("@1", ano);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// MÉTODO AUXILIAR: Obtiene el nombre del mes
        /// </summary>
        private string GetNombreMes(int mes)
        {
            string[] meses = { "Todos", "Enero", "Febrero", "Marzo", "Abril", "Mayo", "Junio",
                      "Julio", "Agosto", "Septiembre", "Octubre", "Noviembre", "Diciembre" };
            return mes >= 0 && mes <= 12 ? meses[mes] : $"Mes {mes}";
        }

        // Métodos auxiliares para uso en DatabaseManager
        private string ExtractTipoComprobanteFromNCF(string ncf)
        {
            // Thin wrapper so code in this class uses Formato607Totals for the NCF-to-type rule
            // rather than its own copy.
            return FENTAZO_Desktop.Fiscal.Formato607Totals.TipoComprobante(ncf);
        }
        private string GetTipoComprobanteFiscalDescription(string tipoComprobante)
        {
            // Delegates the code-to-text mapping to Formato607Totals as well, keeping descriptions
            // in one place.
            return FENTAZO_Desktop.Fiscal.Formato607Totals.DescripcionTipoComprobante(tipoComprobante);
        }

        /// <summary>
        /// Método público para obtener información detallada de tipos de comprobante fiscal
        /// </summary>
        public Dictionary<string, string> GetTiposComprobantesFiscales()
        {
            // Builds a new dictionary on every call, so callers may change the result without
            // affecting others. Keys are three-character strings, and lookups must use the same
            // zero-padded form, for example "010" and not "10".
            return new Dictionary<string, string>
            {
                // Comunes (e-CF y NCF tradicional)
                {"010", "Factura de crédito Fiscal"},
                {"020", "Factura de consumo"},
                {"030", "Nota de débito"},
                {"040", "Nota de crédito"},
                {"110", "Comprobante de compras"},
                {"120", "Registro Único de Ingresos"},
                {"130", "Gastos menores"},
                {"140", "Regímenes especiales"},
                {"150", "Gubernamental"},
                {"160", "Exportaciones"},
                {"170", "Pagos al exterior"},
                {"310", "Factura de crédito Fiscal (e-CF)"},
                {"320", "Factura de consumo (e-CF)"},
                {"330", "Nota de débito (e-CF)"},
                {"340", "Nota de crédito (e-CF)"},
                {"410", "Comprobante de compras (e-CF)"},
                {"430", "Gastos menores (e-CF)"},
                {"440", "Regímenes especiales (e-CF)"},
                {"450", "Gubernamental (e-CF)"},
                {"460", "Exportaciones (e-CF)"},
                {"470", "Pagos al exterior (e-CF)"},
                // Variantes comunes a nivel de base de datos
                {"011", "Factura de crédito Fiscal - Variante 1"},
                {"012", "Factura de crédito Fiscal - Variante 2"},
                {"021", "Factura de consumo - Variante 1"},
                {"022", "Factura de consumo - Variante 2"},
                {"031", "Nota de débito - Variante 1"},
                {"032", "Nota de débito - Variante 2"},
                {"041", "Nota de crédito - Variante 1"},
                {"042", "Nota de crédito - Variante 2"},
                {"111", "Comprobante de compras - Variante 1"},
                {"112", "Comprobante de compras - Variante 2"},
                {"121", "Registro Único de Ingresos - Variante 1"},
                {"131", "Gastos menores - Variante 1"},
                {"132", "Gastos menores - Variante 2"},
                {"141", "Regímenes especiales - Variante 1"},
                {"151", "Gubernamental - Variante 1"},
                {"161", "Exportaciones - Variante 1"},
                {"171", "Pagos al exterior - Variante 1"},
                {"311", "Factura de crédito Fiscal (e-CF) - Variante 1"},
                {"312", "Factura de crédito Fiscal (e-CF) - Variante 2"},
                {"321", "Factura de consumo (e-CF) - Variante 1"},
                {"322", "Factura de consumo (e-CF) - Variante 2"},
                {"331", "Nota de débito (e-CF) - Variante 1"},
                {"332", "Nota de débito (e-CF) - Variante 2"},
                {"341", "Nota de crédito (e-CF) - Variante 1"},
                {"342", "Nota de crédito (e-CF) - Variante 2"},
                {"411", "Comprobante de compras (e-CF) - Variante 1"},
                {"412", "Comprobante de compras (e-CF) - Variante 2"},
                {"431", "Gastos menores (e-CF) - Variante 1"},
                {"432", "Gastos menores (e-CF) - Variante 2"},
                {"441", "Regímenes especiales (e-CF) - Variante 1"},
                {"451", "Gubernamental (e-CF) - Variante 1"},
                {"461", "Exportaciones (e-CF) - Variante 1"},
                {"471", "Pagos al exterior (e-CF) - Variante 1"}
            };
        }




        /// <summary>
        /// Crea la tabla Vendors si no existe
        /// </summary>
        public void CreateVendorsTable()
        {
            // CREATE TABLE IF NOT EXISTS makes the call safe to repeat. Failures are only written
            // to debug output and are not thrown, so callers get no signal if the table is
            // missing.
            try
            {
                // ListID is the primary key, which is what lets the upserts below replace a vendor
                // in place of adding a duplicate.
                string sql = @"
                    CREATE TABLE IF NOT EXISTS Vendors (
                        ListID TEXT PRIMARY KEY,
                        FullName TEXT,
                        AccountNumber TEXT,
                        CompanyName TEXT,
                        IsActive INTEGER DEFAULT 1,
                        LastModified TEXT,
                        CreatedDate TEXT DEFAULT CURRENT_TIMESTAMP,
                        UpdatedDate TEXT DEFAULT CURRENT_TIMESTAMP
                    )";
                ExecuteNonQuery(sql);
                System.Diagnostics.Debug.WriteLine("Tabla Vendors creada exitosamente");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("Error creando tabla Vendors: " + ex.Message);
            }
        }

        /// <summary>
        /// Guarda o actualiza un vendor en la base de datos
        /// </summary>
        public void UpsertVendor(string listID, string fullName, string accountNumber, string companyName, bool isActive, string lastModified)
        {
            // Inserts or replaces one vendor row keyed by listID. Null accountNumber and
            // companyName are stored as empty strings, while listID, fullName and lastModified are
            // stored exactly as passed. Errors are logged and swallowed.
            try
            {
                FileLogger.Debug($"Guardando/actualizando vendor: {fullName} (ListID: {listID}, RNC/Cédula: {accountNumber})");
                
                // INSERT OR REPLACE deletes the old row and inserts a new one. CreatedDate is not
                // in the column list, so every upsert resets it to the current timestamp through
                // its default.
                string sql = @"
                    INSERT OR REPLACE INTO Vendors 
                    (ListID, FullName, AccountNumber, CompanyName, IsActive, LastModified, UpdatedDate)
                    VALUES (@0, @1, @2, @3, @4, @5, @6)";

                // isActive is stored as 1 or 0 to match the INTEGER column. UpdatedDate is local
                // time in the same sortable text format used by the batch path.
                ExecuteNonQuery(sql, listID, fullName, accountNumber ?? "", companyName ?? "", 
                    isActive ? 1 : 0, lastModified, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                
                FileLogger.Debug($"✅ Vendor guardado/actualizado: {fullName}");
            }
            catch (Exception ex)
            {
                FileLogger.Error($"Error guardando vendor {fullName}", ex);
                System.Diagnostics.Debug.WriteLine("Error insertando vendor: " + ex.Message);
            }
        }

        /// <summary>
        /// Guarda/actualiza múltiples vendors en una sola transacción atómica
        /// </summary>
        public void UpsertVendorsBatch(IEnumerable<QBVendorQuery.VendorInfo> vendors)
        {
            // Null or empty input returns before EnsureInitialized and before any connection is
            // opened.
            if (vendors == null)
                return;

            // Materializing once means Count and the loop enumerate the source a single time.
            var vendorList = vendors.ToList();
            if (vendorList.Count == 0)
                return;

            try
            {
                // Unlike the single-row upsert, this path ensures initialization first and
                // rethrows failures. A failed batch therefore reaches the caller, and the
                // uncommitted transaction writes no rows.
                EnsureInitialized();
                FileLogger.Info($"Iniciando upsert batch de vendors. Total: {vendorList.Count}");

                using (var conn = GetConnection())
                {
                    using (var transaction = conn.BeginTransaction())
                    {
                        string sql = @"
                    INSERT OR REPLACE INTO Vendors
                    (ListID, FullName, AccountNumber, CompanyName, IsActive, LastModified, UpdatedDate)
                    VALUES (@0, @1, @2, @3, @4, @5, @6)";

                        // One command is reused for the whole batch. Parameters are cleared and
                        // re-added per vendor so values from the previous row never carry over.
                        using (var cmd = new SQLiteCommand(sql, conn))
                        {
                            foreach (var vendor in vendorList)
                            {
                                cmd.Parameters.Clear();
                                // Every null text field becomes an empty string. A null ListID is
                                // therefore stored under the key "", and any later null-ListID
                                // vendor replaces it.
                                cmd.Parameters.AddWithValue("@0", vendor.ListID ?? "");
                                cmd.Parameters.AddWithValue("@1", vendor.FullName ?? "");
                                cmd.Parameters.AddWithValue("@2", vendor.AccountNumber ?? "");
                                cmd.Parameters.AddWithValue("@3", vendor.CompanyName ?? "");
                                cmd.Parameters.AddWithValue("@4", vendor.IsActive ? 1 : 0);
                                // This fixed "yyyy-MM-dd HH:mm:ss" text sorts lexically in time
                                // order. GetLastVendorModifiedDate depends on that because it
                                // takes MAX over the text column.
                                cmd.Parameters.AddWithValue("@5", vendor.LastModified.ToString("yyyy-MM-dd HH:mm:ss"));
                                cmd.Parameters.AddWithValue("@6", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                                cmd.ExecuteNonQuery();
                            }
                            // The commit comes after the loop, so all vendors are written together
                            // or not at all.
                            transaction.Commit();
                        }
                    }
                }

                FileLogger.Info($"Upsert batch de vendors completado. Total procesado: {vendorList.Count}");
            }
            catch (Exception ex)
            {
                FileLogger.Error($"Error en UpsertVendorsBatch", ex);
                throw;
            }
        }

        /// <summary>
        /// Obtiene el AccountNumber (RNC o Cédula) de un vendor por ListID
        /// </summary>
        public string GetVendorAccountNumber(string listID)
        {
            try
            {
                // Returns the stored AccountNumber for the ListID. A missing vendor or any error
                // gives an empty string. A NULL column also gives an empty string, because DBNull
                // converts to "".
                string sql = "SELECT AccountNumber FROM Vendors WHERE ListID = @0";
                var result = ExecuteQuery(sql, listID);

                if (result.Rows.Count > 0)
                {
                    return result.Rows[0]["AccountNumber"]?.ToString() ?? "";
                }

                return "";
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("Error obteniendo AccountNumber: " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Returns the greatest LastModified as a DateTime, or DateTime.MinValue when the table is
        /// empty, the value can't be parsed, or the query fails.
        /// </summary>
        public DateTime GetLastVendorModifiedDate()
        {
            try
            {
                // MAX over a TEXT column compares strings. It gives the latest time only when
                // every row uses the same sortable format as the batch upsert. An empty table
                // still returns one row whose value is NULL.
                string sql = "SELECT MAX(LastModified) as LastMod FROM Vendors";
                var result = ExecuteQuery(sql);

                if (result.Rows.Count > 0)
                {
                    // A NULL maximum becomes "" here, TryParse then fails, and the method falls
                    // through to MinValue.
                    string lastModified = result.Rows[0]["LastMod"]?.ToString() ?? "";
                    if (DateTime.TryParse(lastModified, out DateTime lastModDate))
                    {
                        return lastModDate;
                    }
                }

                return DateTime.MinValue;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("Error obteniendo última fecha de modificación: " + ex.Message);
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Loads every vendor into a ListID to AccountNumber map for bulk lookups without one query
        /// per vendor. Rows with a blank ListID are skipped.
        /// </summary>
        public Dictionary<string, string> GetAllVendorAccountNumbers()
        {
            var dict = new Dictionary<string, string>();
            try
            {
                string sql = "SELECT ListID, AccountNumber FROM Vendors";
                var result = ExecuteQuery(sql);

                foreach (DataRow row in result.Rows)
                {
                    string listID = row["ListID"]?.ToString() ?? "";
                    if (!string.IsNullOrWhiteSpace(listID))
                    {
                        // The indexer assignment means a repeated key overwrites rather than
                        // throws. A NULL AccountNumber becomes "".
                        dict[listID] = row["AccountNumber"]?.ToString() ?? "";
                    }
                }
            }
            catch (Exception ex)
            {
                // On a read failure, a warning is logged and the map built so far is returned,
                // possibly empty.
                FileLogger.Warning("No se pudo leer Vendors locales: " + ex.Message);
            }
            return dict;
        }

        /// <summary>
        /// Guarda todos los datos del formato 606
        /// </summary>
        public void SaveFormato606Data(int mes, int ano, List<QBBillQuery.BillInfo> compras)
        {
            // EnsureInitialized sits outside the try, so its exceptions reach the caller
            // unwrapped. Every later failure is wrapped in a new Exception whose inner exception
            // is the original.
            EnsureInitialized();
            try
            {
                FileLogger.Separator("GUARDADO FORMATO 606");
                FileLogger.Info($"=== GUARDANDO DATOS FORMATO 606 - {mes}/{ano} ===");
                FileLogger.Info($"Total compras a guardar: {compras?.Count ?? 0}");
                System.Diagnostics.Debug.WriteLine($"=== GUARDANDO DATOS FORMATO 606 - {mes}/{ano} ===");
                System.Diagnostics.Debug.WriteLine($"Total compras a guardar: {compras?.Count ?? 0}");

                // An empty or null list is rejected. The ArgumentException is then wrapped by the
                // outer catch, so callers see a plain Exception with it as the inner exception.
                if (compras == null || !compras.Any())
                {
                    FileLogger.Warning("Lista de compras vacía para Formato 606");
                    throw new ArgumentException("La lista de compras no puede estar vacía");
                }

                // Normalization changes the caller's BillInfo objects in place before any database
                // work. Unrecognized or empty methods fall back to "04 - COMPRA A CREDITO".
                foreach (var compra in compras)
                {
                    compra.PaymentMethod = PaymentMethod606Catalog.NormalizeOrDefault(compra.PaymentMethod, "04 - COMPRA A CREDITO");
                }

                using (var conn = GetConnection())
                {
                    using (var transaction = conn.BeginTransaction())
                    {
                        try
                        {
                            FileLogger.Debug("Iniciando transacción para guardado de Formato 606");

                            // 1. Eliminar datos existentes del período (para evitar duplicados)
                            FileLogger.Debug($"Eliminando datos existentes del período {mes}/{ano}");
                            // Deleting first makes a save replace the period. Saving the same
                            // month twice leaves one copy of its invoices, not two.
                            DeleteFormato606PeriodoInternal(conn, mes, ano);

                            // 2. Insertar facturas del período
                            FileLogger.Debug($"Insertando {compras.Count} compras en base de datos");
                            // Only this insert receives the transaction object. The other steps
                            // share it because they run on the same SQLite connection.
                            InsertFormato606Facturas(conn, transaction, mes, ano, compras);

                            // 3. Calcular e insertar resúmenes
                            FileLogger.Debug("Calculando e insertando resúmenes");
                            // Summaries are computed from the in-memory list just inserted, not
                            // read back from the table.
                            InsertFormato606Resumenes(conn, mes, ano, compras);

                            // 4. Insertar/actualizar metadatos del período
                            FileLogger.Debug("Insertando metadatos del período");
                            InsertFormato606PeriodoMetadata(conn, mes, ano, compras);

                            // The period is replaced only if all four steps succeed. Any failure
                            // rolls back to the data that existed before the delete.
                            transaction.Commit();
                            FileLogger.Info($"✅ Datos del Formato 606 guardados exitosamente para {mes}/{ano} - {compras.Count} compras");
                            System.Diagnostics.Debug.WriteLine($"✅ Datos del Formato 606 guardados exitosamente para {mes}/{ano}");
                            FileLogger.Separator("");
                        }
                        catch
                        {
                            FileLogger.Error("Error en transacción de Formato 606, realizando rollback");
                            transaction.Rollback();
                            throw;
                        }
                    }
                }
                // The saved event fires only after a successful commit and after the connection is
                // closed.
                FiscalDataEvents.RaiseFormato606Saved(mes, ano);
            }
            catch (Exception ex)
            {
                FileLogger.Error($"❌ Error guardando datos del Formato 606 para {mes}/{ano}", ex);
                System.Diagnostics.Debug.WriteLine($"Error guardando datos del Formato 606: {ex.Message}");
                throw new Exception($"Error guardando datos del Formato 606: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Obtiene períodos del Formato 606
        /// </summary>
        public List<Formato606Periodo> GetFormato606Periodos()
        {
            // Returns the stored 606 periods, newest first, with their totals replaced by sums
            // rebuilt from the invoice lines. Any error gives an empty list rather than an
            // exception.
            EnsureInitialized();
            try
            {
                string sql = @"
                    SELECT PeriodoMes, PeriodoAno, FechaGeneracion, TotalDocumentos, 
                           TotalBienes, TotalServicios, TotalFacturado, TotalITBIS, 
                           TotalITBISRetenido, TotalRetenciones
                    FROM Formato606_Periodos 
                    ORDER BY PeriodoAno DESC, PeriodoMes DESC";

                var dt = ExecuteQuery(sql);
                var periodos = new List<Formato606Periodo>();

                foreach (DataRow row in dt.Rows)
                {
                    // Convert throws on a NULL column. The catch then discards the whole list, not
                    // just that row.
                    periodos.Add(new Formato606Periodo
                    {
                        Mes = Convert.ToInt32(row["PeriodoMes"]),
                        Ano = Convert.ToInt32(row["PeriodoAno"]),
                        FechaGeneracion = Convert.ToDateTime(row["FechaGeneracion"]),
                        TotalDocumentos = Convert.ToInt32(row["TotalDocumentos"]),
                        TotalBienes = Convert.ToDecimal(row["TotalBienes"]),
                        TotalServicios = Convert.ToDecimal(row["TotalServicios"]),
                        TotalFacturado = Convert.ToDecimal(row["TotalFacturado"]),
                        TotalITBIS = Convert.ToDecimal(row["TotalITBIS"]),
                        TotalITBISRetenido = Convert.ToDecimal(row["TotalITBISRetenido"]),
                        TotalRetenciones = Convert.ToDecimal(row["TotalRetenciones"])
                    });
                }

                // The totals read above are provisional. This call overwrites them for every
                // period that has invoice lines, and also fills the ITBIS split by goods and
                // services, which the period table does not supply.
                RecalcularTotalesPeriodos606(periodos);
                return periodos;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error obteniendo períodos del Formato 606: {ex.Message}");
                return new List<Formato606Periodo>();
            }
        }

        private void RecalcularTotalesPeriodos606(List<Formato606Periodo> periodos)
        {
            // An empty list returns early, which skips the full-table read of invoice lines.
            if (periodos.Count == 0) return;
            // Reads every 606 line once, groups them by a key of year * 100 + month, and totals
            // each group with Formato606Totals. For example, month 3 of year 2024 becomes 202403.
            // Keys are unique because months stay below 100.
            var porPeriodo = LeerLineas606()
                .GroupBy(x => x.Item2 * 100 + x.Item1)
                .ToDictionary(g => g.Key, g => Formato606Totals.Totalizar(g.Select(x => x.Item3)));
            foreach (var periodo in periodos)
            {
                Formato606Suma s;
                // A period with no lines keeps the totals stored in its period row.
                if (!porPeriodo.TryGetValue(periodo.Ano * 100 + periodo.Mes, out s)) continue;
                periodo.TotalDocumentos = s.Documentos;
                periodo.TotalBienes = s.Bienes;
                periodo.TotalServicios = s.Servicios;
                periodo.TotalFacturado = s.Facturado;
                periodo.TotalITBIS = s.Itbis;
                periodo.TotalITBISRetenido = s.ItbisRetenido;
                // TotalRetenciones receives the ISR withheld sum, while the ITBIS withheld sum
                // goes to TotalITBISRetenido.
                periodo.TotalRetenciones = s.IsrRetenido;
                periodo.TotalITBISBienes = s.ItbisBienes;
                periodo.TotalITBISServicios = s.ItbisServicios;
            }
        }

        /// <summary>
        /// Returns each 606 invoice row as (Mes, Ano, line). The filter applies only when both mes
        /// and ano are given. If either is null, the method reads the whole table.
        /// </summary>
        private List<(int Mes, int Ano, Formato606Linea Linea)> LeerLineas606(int? mes = null, int? ano = null)
        {
            var dt = mes.HasValue && ano.HasValue
                ? ExecuteQuery("SELECT PeriodoMes, PeriodoAno, DocumentType, NCF, RefNumber, TipoBienesServicios, BienServicio, PaymentMethod, ISRRetentionType, GoodsAmount, ServicesAmount, TotalInvoicedAmount, ITBISInvoiced, ITBISRetained, ITBISProportional, ISRRetentionAmount FROM Formato606_Facturas WHERE PeriodoMes = @0 AND PeriodoAno = @1", mes.Value, ano.Value)
                : ExecuteQuery("SELECT PeriodoMes, PeriodoAno, DocumentType, NCF, RefNumber, TipoBienesServicios, BienServicio, PaymentMethod, ISRRetentionType, GoodsAmount, ServicesAmount, TotalInvoicedAmount, ITBISInvoiced, ITBISRetained, ITBISProportional, ISRRetentionAmount FROM Formato606_Facturas");

            // Text columns use ToString, so a NULL becomes "" rather than null. Money columns go
            // through Dinero606, so a NULL becomes 0.
            return dt.Rows.Cast<DataRow>().Select(row => (Convert.ToInt32(row["PeriodoMes"]), Convert.ToInt32(row["PeriodoAno"]), new Formato606Linea
            {
                DocumentType = row["DocumentType"]?.ToString(),
                Ncf = row["NCF"]?.ToString(),
                RefNumber = row["RefNumber"]?.ToString(),
                TipoBienesServicios = row["TipoBienesServicios"]?.ToString(),
                BienServicio = row["BienServicio"]?.ToString(),
                PaymentMethod = row["PaymentMethod"]?.ToString(),
                IsrRetentionType = row["ISRRetentionType"]?.ToString(),
                GoodsAmount = Dinero606(row["GoodsAmount"]),
                ServicesAmount = Dinero606(row["ServicesAmount"]),
                TotalInvoicedAmount = Dinero606(row["TotalInvoicedAmount"]),
                ItbisInvoiced = Dinero606(row["ITBISInvoiced"]),
                ItbisRetained = Dinero606(row["ITBISRetained"]),
                ItbisProportional = Dinero606(row["ITBISProportional"]),
                IsrRetentionAmount = Dinero606(row["ISRRetentionAmount"])
            })).ToList();
        }

        /// <summary>
        /// Maps null and DBNull to 0 so missing amounts add nothing to totals instead of throwing.
        /// Any other value goes through Convert.ToDecimal.
        /// </summary>
        private static decimal Dinero606(object value)
        {
            return value == null || value == DBNull.Value ? 0 : Convert.ToDecimal(value);
        }
    }
}
