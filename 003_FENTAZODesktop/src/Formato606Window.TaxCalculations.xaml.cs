using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Data;
using Microsoft.Win32;
using System.Threading.Tasks;
using LiveCharts;
using LiveCharts.Wpf;
using FENTAZO_Desktop.Fiscal;

namespace FENTAZO_Desktop
{
    public partial class Formato606Window : Window
    {
        /// <summary>
        /// Calcula el monto de Otros Impuestos para cada Bill
        /// </summary>
        private async Task CalcularOtrosImpuestos(List<FENTAZO_Desktop.QBSDK.QBBillQuery.BillInfo> bills)
        {
            // No await appears in the body, so all the work runs on the caller's thread before the
            // returned task completes; an exception that escapes the database callback is only
            // logged, and the bills keep whatever OtrosImpuestosAmount they already had.
            try
            {
                System.Diagnostics.Debug.WriteLine("=== CALCULANDO OTROS IMPUESTOS ===");
                
                // All reads in this block go through the single dbManager handed to the lambda, so
                // the table check, the account lookup and the per-bill journal reads share one
                // database operation.
                DatabaseAccessHelper.ExecuteDatabaseOperation((dbManager) =>
                {
                    // Verificar si la tabla existe primero
                    if (!VerificarTablaExiste(dbManager))
                    {
                        System.Diagnostics.Debug.WriteLine("Tabla AccountConfig606 no existe, saltando cálculo de Otros Impuestos");
                        // This return only leaves the lambda; the bills are left untouched rather
                        // than set to zero.
                        return;
                    }
                    
                    // Obtener cuentas configuradas como "Otros Impuestos"
                    var cuentasOtrosImpuestos = ObtenerCuentasMarcadasComoOtrosImpuestos(dbManager);
                    
                    // With no flagged accounts, the method exits before the bill loop, so
                    // OtrosImpuestosAmount is not reset on any bill.
                    if (cuentasOtrosImpuestos.Count == 0)
                    {
                        System.Diagnostics.Debug.WriteLine("No hay cuentas marcadas como Otros Impuestos en la configuración");
                        System.Diagnostics.Debug.WriteLine("VERIFICAR: Ir a Configuración Formato 606 y marcar cuentas con checkbox 'Otros Impuestos'");
                        return;
                    }
                    
                    System.Diagnostics.Debug.WriteLine($"=== CUENTAS MARCADAS COMO OTROS IMPUESTOS ({cuentasOtrosImpuestos.Count}) ===");
                    foreach (var cuenta in cuentasOtrosImpuestos)
                    {
                        System.Diagnostics.Debug.WriteLine($"  - '{cuenta}'");
                    }
                    
                    // The account list is loaded once and reused for every bill; each bill still
                    // fetches its own journal inside CalcularITBISParaBill.
                    foreach (var bill in bills)
                    {
                        System.Diagnostics.Debug.WriteLine($"=== CALCULANDO OTROS IMPUESTOS PARA BILL {bill.RefNumber} ===");
                        System.Diagnostics.Debug.WriteLine($"Cuentas Otros Impuestos configuradas: {string.Join(", ", cuentasOtrosImpuestos)}");

                        // A zero exchange rate is taken as 1 so that bills in local currency keep
                        // their amount; for example, 100.00 at rate 58.50 becomes 5850.00, and
                        // 100.00 at rate 0 stays 100.00.
                        var exchangeRate = bill.ExchangeRate == 0m ? 1m : bill.ExchangeRate;
                        // This calls the overload that takes a name list, so matching uses the
                        // partial name rules of EsCuentaITBIS and not ListIDs, unlike the ITBIS
                        // Costo calculation.
                        var calculatedOtros = CalcularITBISParaBill(bill, cuentasOtrosImpuestos);
                        // Official 606 is RD$ — convert foreign-currency amounts.
                        bill.OtrosImpuestosAmount = Formato606ExportFormat.Round2(calculatedOtros * exchangeRate);
                        
                        System.Diagnostics.Debug.WriteLine($"Bill {bill.RefNumber}: Otros Impuestos Calculado = {calculatedOtros:C} (Original) -> {bill.OtrosImpuestosAmount:C} (Local Currency)");
                    }
                });
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error calculando Otros Impuestos: {ex.Message}");
            }
        }

        /// <summary>
        /// Obtiene los nombres de cuentas marcadas como "Retención ISR" en la configuración.
        /// </summary>
        private Dictionary<string, string> ObtenerCuentasMarcadasComoRetencionISR(DatabaseManager dbManager)
        {
            // The dictionary maps an account name to its TipoRetencion; it uses the default
            // comparer, so its keys are case-sensitive, although the later matching in
            // EsCuentaITBIS ignores case.
            var cuentaConTipo = new Dictionary<string, string>();
            
            try
            {
                // Obtener cuentas marcadas como Retención ISR con su tipo
                string sql = "SELECT FullName, Name, TipoRetencion FROM AccountConfig606 WHERE RetencionISR = 1";
                DataTable dt = dbManager.ExecuteQuery(sql);
                
                foreach (DataRow row in dt.Rows)
                {
                    // A DBNull column turns into an empty string through ToString, so an empty
                    // FullName falls through to Name below.
                    string fullName = row["FullName"]?.ToString() ?? "";
                    string name = row["Name"]?.ToString() ?? "";
                    string tipo = row["TipoRetencion"]?.ToString() ?? "";
                    
                    // Usar FullName si existe, sino usar Name
                    string cuentaKey = !string.IsNullOrEmpty(fullName) ? fullName : name;
                    // Blank names are skipped, and a repeated name keeps the TipoRetencion of the
                    // first row read; for example, two rows "Ret ISR" with types "A" and "B" leave
                    // "Ret ISR" mapped to "A".
                    if (!string.IsNullOrEmpty(cuentaKey) && !cuentaConTipo.ContainsKey(cuentaKey))
                    {
                        cuentaConTipo.Add(cuentaKey, tipo);
                    }
                }

                System.Diagnostics.Debug.WriteLine($"Encontradas {cuentaConTipo.Count} cuentas marcadas como Retención ISR");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error obteniendo cuentas Retención ISR: {ex.Message}");
            }
            
            // If the query fails, whatever was collected before the error is returned, possibly an
            // empty map, and callers then find no ISR accounts.
            return cuentaConTipo;
        }

        /// <summary>
        /// Calcula el monto y tipo de Retención ISR para un Bill específico
        /// </summary>
        private (decimal monto, string tipo) CalcularRetencionISRParaBill(FENTAZO_Desktop.QBSDK.QBBillQuery.BillInfo bill, Dictionary<string, string> cuentasRetencionISR)
        {
            try
            {
                // The total and the type are built up together; the type comes only from the first
                // journal line that matches.
                decimal totalRetencionISR = 0;
                string tipoRetencion = "";
                bool tipoEncontrado = false;
                
                System.Diagnostics.Debug.WriteLine($"=== CALCULANDO RETENCIÓN ISR PARA BILL {bill.RefNumber} ===");
                
                // The journal is fetched again for each bill on each call; this method does not
                // share entries with the other calculators.
                var journalEntries = ObtenerJournalDelBill(bill);
                
                if (journalEntries.Count == 0)
                {
                    System.Diagnostics.Debug.WriteLine("No se encontraron entradas del journal");
                    // An empty journal gives (0, "") and no type, the same as a bill with no ISR
                    // lines.
                    return (0, "");
                }

                System.Diagnostics.Debug.WriteLine($"Encontradas {journalEntries.Count} entradas en el journal");
                
                // Revisar cada entrada del journal para cuentas marcadas como Retención ISR
                foreach (var entry in journalEntries)
                {
                    System.Diagnostics.Debug.WriteLine($"Evaluando cuenta: '{entry.Cuenta}' con monto: {entry.Monto:C}");
                    
                    // Verificar si esta cuenta está marcada como Retención ISR
                    var cuentaEncontrada = cuentasRetencionISR.FirstOrDefault(kvp => 
                        EsCuentaITBIS(entry.Cuenta, new List<string> { kvp.Key }));
                    
                    // A failed FirstOrDefault returns a default pair with a null key; real keys
                    // are never null or empty because of the check when loading, so equality with
                    // default means no match.
                    if (!cuentaEncontrada.Equals(default(KeyValuePair<string, string>)))
                    {
                        // Sumar el monto de esta retención
                        // Usar valor absoluto ya que puede venir en negativo en el journal
                        var montoRetencion = Math.Abs(entry.Monto);
                        totalRetencionISR += montoRetencion;
                        
                        // Obtener el tipo (solo del primer registro encontrado)
                        if (!tipoEncontrado)
                        {
                            tipoRetencion = cuentaEncontrada.Value;
                            tipoEncontrado = true;
                        }
                        
                        System.Diagnostics.Debug.WriteLine($"✓ Cuenta '{entry.Cuenta}' marcada como Retención ISR. Sumando: {montoRetencion:C} (original: {entry.Monto:C}), Tipo: '{cuentaEncontrada.Value}'");
                    }
                    else
                    {
                        System.Diagnostics.Debug.WriteLine($"✗ Cuenta '{entry.Cuenta}' NO está marcada como Retención ISR");
                    }
                }
                
                System.Diagnostics.Debug.WriteLine($"Retención ISR total calculada: Monto = {totalRetencionISR:C}, Tipo = '{tipoRetencion}'");
                return (totalRetencionISR, tipoRetencion);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error calculando Retención ISR para bill {bill.RefNumber}: {ex.Message}");
                // Any error ends with (0, ""), which callers cannot tell apart from a bill that
                // has no retention.
                return (0, "");
            }
        }

        /// <summary>
        /// Calcula el monto base basado en las líneas del journal del bill.
        /// Excluye las cuentas marcadas como impuestos/retenciones del Monto Facturado.
        /// La suma de las cuentas del journal debe ser igual al Monto Facturado.
        /// Para Credit Memos/Refunds: cuando una cuenta tiene descuento marcado, su monto se NIEGA
        /// (resta del total) para evitar que se clasifique incorrectamente como costo.
        /// </summary>
        private decimal CalcularMontoBaseDelBill(FENTAZO_Desktop.QBSDK.QBBillQuery.BillInfo bill, HashSet<string> todasLasCuentasITBIS, HashSet<string> cuentasDescuento)
        {
            try
            {
                // The base is the signed sum of every journal line that is not on a tax or
                // retention account; lines on discount accounts are forced negative first.
                decimal montoBase = 0;

                System.Diagnostics.Debug.WriteLine($"=== CALCULANDO MONTO BASE PARA BILL {bill.RefNumber} ===");
                FileLogger.Debug($"=== CALCULANDO MONTO BASE PARA BILL {bill.RefNumber} ===");
                FileLogger.Debug($"Cuenta del Bill: '{bill.Account}'");
                FileLogger.Debug($"AmountDue del Bill: {bill.AmountDue:C}");

                // Obtener todas las entradas del journal del bill
                var journalEntries = ObtenerJournalDelBill(bill);

                // A bill without journal lines gets a base of 0, and this is logged as an error
                // and not raised.
                if (journalEntries.Count == 0)
                {
                    System.Diagnostics.Debug.WriteLine("No se encontraron entradas del journal");
                    FileLogger.Error($"❌ Bill {bill.RefNumber}: No se encontraron entradas del journal");
                    FileLogger.Warning($"   → Posible problema: El bill no tiene journal entries o no se pudieron obtener");
                    return 0;
                }

                System.Diagnostics.Debug.WriteLine($"Encontradas {journalEntries.Count} entradas en el journal");
                System.Diagnostics.Debug.WriteLine($"Cuentas de impuestos/retenciones a excluir (ListID): {string.Join(", ", todasLasCuentasITBIS)}");
                FileLogger.Info($"✓ Encontradas {journalEntries.Count} entradas en el journal del Bill {bill.RefNumber}");
                FileLogger.Debug($"Cuentas de impuestos/retenciones a excluir ({todasLasCuentasITBIS.Count}): {string.Join(", ", todasLasCuentasITBIS)}");
                int cuentasSumadas = 0, cuentasExcluidas = 0, cuentasNegativas = 0;

                // Recorrer todas las cuentas del journal
                foreach (var entry in journalEntries)
                {
                    System.Diagnostics.Debug.WriteLine($"Evaluando cuenta: '{entry.Cuenta}' con monto: {entry.Monto:C}");
                    FileLogger.Debug($"  → Evaluando: '{entry.Cuenta}' = {entry.Monto:C}");

                    // This may resolve the ListID by account name and store it on the entry, so
                    // later calculators that see the same entry object skip the lookup.
                    string listID = GetOrResolveAccountListID(entry);

                    // An entry whose ListID cannot be resolved comes out empty and falls into the
                    // excluded branch, so it is left out of the base and counted as excluded just
                    // like a tax account.
                    if (!string.IsNullOrEmpty(listID) && !todasLasCuentasITBIS.Contains(listID))
                    {
                        decimal entryAmount = entry.Monto;
                        // A null discount set is allowed and means that no account is treated as a
                        // discount.
                        bool esDescuento = cuentasDescuento != null && cuentasDescuento.Contains(listID);

                        // Para cuentas marcadas por el usuario como descuento,
                        // el monto se toma siempre como negativo para restarlo del total
                        if (esDescuento)
                        {
                            // The amount is made negative whatever its sign, so both 30 and -30
                            // subtract 30; for example, an expense of 1000, an excluded ITBIS line
                            // of 180 and a discount line of 50 give a base of 950.
                            entryAmount = -System.Math.Abs(entry.Monto);
                        }

                        montoBase += entryAmount;

                        // Both branches log the same text; only the counters differ, and a zero
                        // amount counts as summed.
                        if (entryAmount >= 0)
                        {
                            System.Diagnostics.Debug.WriteLine($"✓ Cuenta de gasto: '{entry.Cuenta}'. Aplicado: {entryAmount:C}");
                            FileLogger.Info($"  ✓ '{entry.Cuenta}' (descuento={(esDescuento ? "sí" : "no")}) → Aplicado {entryAmount:C}");
                            cuentasSumadas++;
                        }
                        else
                        {
                            System.Diagnostics.Debug.WriteLine($"✓ Cuenta de gasto: '{entry.Cuenta}'. Aplicado: {entryAmount:C}");
                            FileLogger.Info($"  ✓ '{entry.Cuenta}' (descuento={(esDescuento ? "sí" : "no")}) → Aplicado {entryAmount:C}");
                            cuentasNegativas++;
                        }
                    }
                    else
                    {
                        System.Diagnostics.Debug.WriteLine($"✗ Cuenta '{entry.Cuenta}' (ListID='{listID}') es de impuesto/retención, excluida del cálculo");
                        FileLogger.Debug($"  ✗ '{entry.Cuenta}' (ListID='{listID}') es de impuesto/retención, excluida");
                        cuentasExcluidas++;
                    }
                }

                System.Diagnostics.Debug.WriteLine($"Monto base calculado (sin ITBIS): {montoBase:C}");
                FileLogger.Info($"✅ Monto base calculado: {montoBase:C}");
                FileLogger.Info($"   → Cuentas sumadas: {cuentasSumadas}, Excluidas (impuestos/retenciones): {cuentasExcluidas}, Negativas: {cuentasNegativas}");

                // A base of zero with journal lines present is only flagged in the log; the zero
                // is still returned.
                if (montoBase == 0 && journalEntries.Count > 0)
                {
                    FileLogger.Warning($"⚠️ Bill {bill.RefNumber}: Monto base = 0 pero hay {journalEntries.Count} journal entries");
                    FileLogger.Warning($"   → Verificar: Todas las cuentas son ITBIS o todas tienen montos negativos");
                }

                return montoBase;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error calculando monto base: {ex.Message}");
                FileLogger.Error($"❌ Error calculando monto base para Bill {bill.RefNumber}", ex);
                // On error the base is 0, which callers cannot tell apart from a bill whose lines
                // all cancel out or are excluded.
                return 0;
            }
        }

        /// <summary>
        /// Obtiene TODAS las cuentas marcadas como impuestos/retenciones que se deben EXCLUIR del Monto Facturado.
        /// Incluye: Itbis, ItbisRetenido, ItbisLlevadoAlCosto, RetencionISR, PropinaLegal, ISC, OtrosImpuestos
        /// Retorna los ListIDs de las cuentas (identificadores únicos inmutables).
        /// </summary>
        private HashSet<string> ObtenerTodasLasCuentasITBIS(DatabaseManager dbManager)
        {
            // The set compares without regard to case and stores trimmed IDs, so a journal ListID
            // with different casing still matches.
            var cuentasITBIS = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            
            try
            {
                // Obtener cuentas de TODOS los tipos de impuestos/retenciones
                // Estas cuentas se EXCLUYEN del Monto Facturado
                string sql = @"SELECT DISTINCT ListID
                               FROM AccountConfig606 
                               WHERE Itbis = 1 
                                  OR ItbisRetenido = 1 
                                  OR ItbisLlevadoAlCosto = 1
                                  OR RetencionISR = 1
                                  OR PropinaLegal = 1
                                  OR ISC = 1
                                  OR OtrosImpuestos = 1";
                DataTable dt = dbManager.ExecuteQuery(sql);

                foreach (DataRow row in dt.Rows)
                {
                    string listID = row["ListID"]?.ToString() ?? "";
                    if (!string.IsNullOrWhiteSpace(listID))
                    {
                        cuentasITBIS.Add(listID.Trim());
                    }
                }

                System.Diagnostics.Debug.WriteLine($"Total de cuentas de impuestos/retenciones a excluir: {cuentasITBIS.Count}");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error obteniendo cuentas de impuestos/retenciones a excluir: {ex.Message}");
            }
            
            // A failed query yields an empty set, and with an empty set CalcularMontoBaseDelBill
            // excludes no account, so tax lines would add to the base.
            return cuentasITBIS;
        }

        /// <summary>
        /// Obtiene los ListIDs de cuentas marcadas por el usuario como "descuento" (EsDescuento = 1).
        /// Se usa en el cálculo del monto base para NEGAR cuentas de descuento en Credit Memos,
        /// evitando que los créditos aumenten el monto facturado en lugar de reducirlo.
        /// </summary>
        private HashSet<string> ObtenerCuentasMarcadasComoDescuento(DatabaseManager dbManager)
        {
            // Same shape as the tax loader: trimmed ListIDs, compared without regard to case, and
            // empty or blank IDs skipped.
            var cuentasDescuento = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                string sql = @"SELECT DISTINCT ListID
                               FROM AccountConfig606
                               WHERE EsDescuento = 1";
                DataTable dt = dbManager.ExecuteQuery(sql);

                foreach (DataRow row in dt.Rows)
                {
                    string listID = row["ListID"]?.ToString() ?? "";
                    if (!string.IsNullOrWhiteSpace(listID))
                    {
                        cuentasDescuento.Add(listID.Trim());
                    }
                }

                System.Diagnostics.Debug.WriteLine($"Total de cuentas marcadas como descuento: {cuentasDescuento.Count}");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error obteniendo cuentas de descuento: {ex.Message}");
            }

            // On error an empty set comes back, and no line is forced negative in the base
            // calculation.
            return cuentasDescuento;
        }

        /// <summary>
        /// Calcula el ITBIS Llevado al Costo para todos los bills
        /// </summary>
        private async Task CalcularITBISCosto(List<FENTAZO_Desktop.QBSDK.QBBillQuery.BillInfo> bills)
        {
            // Same sequence as CalcularOtrosImpuestos: table check, account load, then one write
            // per bill; leaving early does not reset ITBISCost.
            try
            {
                System.Diagnostics.Debug.WriteLine("=== CALCULANDO ITBIS LLEVADO AL COSTO ===");
                
                DatabaseAccessHelper.ExecuteDatabaseOperation((dbManager) =>
                {
                    // Verificar si la tabla existe primero
                    if (!VerificarTablaExiste(dbManager))
                    {
                        System.Diagnostics.Debug.WriteLine("Tabla AccountConfig606 no existe, saltando cálculo de ITBIS Costo");
                        return;
                    }
                    
                    // Obtener cuentas configuradas como "ITBIS Llevado al Costo"
                    var cuentasITBISCosto = ObtenerCuentasMarcadasComoITBISCosto(dbManager);
                    
                    if (cuentasITBISCosto.Count == 0)
                    {
                        System.Diagnostics.Debug.WriteLine("No hay cuentas marcadas como ITBIS Llevado al Costo en la configuración");
                        System.Diagnostics.Debug.WriteLine("VERIFICAR: Ir a Configuración Formato 606 y marcar cuentas con checkbox 'ITBIS Llevado al Costo'");
                        return;
                    }
                    
                    System.Diagnostics.Debug.WriteLine($"=== CUENTAS MARCADAS COMO ITBIS COSTO ({cuentasITBISCosto.Count}) ===");
                    foreach (var cuenta in cuentasITBISCosto)
                    {
                        System.Diagnostics.Debug.WriteLine($"  - '{cuenta}'");
                    }
                    
                    foreach (var bill in bills)
                    {
                        System.Diagnostics.Debug.WriteLine($"=== CALCULANDO ITBIS COSTO PARA BILL {bill.RefNumber} ===");
                        System.Diagnostics.Debug.WriteLine($"Cuentas ITBIS Costo configuradas: {string.Join(", ", cuentasITBISCosto)}");
                        
                        // Same zero-means-1 exchange rule as for Otros Impuestos; for example, a
                        // cost of 20.00 at rate 58.50 is stored as 1170.00.
                        var exchangeRate = bill.ExchangeRate == 0m ? 1m : bill.ExchangeRate;
                        // This uses the ListID overload, so only lines whose resolved ListID is in
                        // the set count, and the label passed in only tags the log lines.
                        var calculatedCost = CalcularITBISParaBill(bill, cuentasITBISCosto, "ITBIS Costo");
                        // Official 606 is RD$ — convert foreign-currency amounts.
                        bill.ITBISCost = Formato606ExportFormat.Round2(calculatedCost * exchangeRate);
                        
                        System.Diagnostics.Debug.WriteLine($"Bill {bill.RefNumber}: ITBIS Costo Calculado = {calculatedCost:C} (Original) -> {bill.ITBISCost:C} (Local Currency)");
                    }
                });
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error calculando ITBIS Costo: {ex.Message}");
            }
        }

        /// <summary>
        /// Calcula ITBIS Adelantado:
        /// ITBIS Adelantado = ITBIS FACTURADO − ITBIS LLEVADO AL COSTO (nunca negativo).
        /// </summary>
        private static decimal CalcularITBISAdelantado(decimal itbisFacturado, decimal itbisCosto)
        {
            // The result is floored at zero; for example, 180 invoiced and 50 at cost gives 130,
            // while 180 invoiced and 200 at cost gives 0.
            decimal adelantado = itbisFacturado - itbisCosto;
            return adelantado > 0m ? adelantado : 0m;
        }

        /// <summary>
        /// Recalcula ITBIS Adelantado para un bill usando los valores actuales visibles en DataGrid.
        /// </summary>
        private static void RecalcularITBISAdvance(FENTAZO_Desktop.QBSDK.QBBillQuery.BillInfo bill)
        {
            // A null bill is ignored.
            if (bill == null) return;
            // This reads whatever ITBISInvoiced and ITBISCost hold at the moment of the call, so
            // it must run after either of them changes; the result is rounded to two decimals.
            bill.ITBISAdvance = Formato606ExportFormat.Round2(CalcularITBISAdelantado(bill.ITBISInvoiced, bill.ITBISCost));
        }

        /// <summary>
        /// The collection overload does nothing for a null collection, and null elements are
        /// skipped by the single-bill overload.
        /// </summary>
        private static void RecalcularITBISAdvance(IEnumerable<FENTAZO_Desktop.QBSDK.QBBillQuery.BillInfo> bills)
        {
            if (bills == null) return;
            foreach (var bill in bills) RecalcularITBISAdvance(bill);
        }

        /// <summary>
        /// Obtiene las cuentas marcadas como "ITBIS Llevado al Costo" de la base de datos
        /// </summary>
        private HashSet<string> ObtenerCuentasMarcadasComoITBISCosto(DatabaseManager dbManager)
        {
            var cuentasConfiguradas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            
            try
            {
                // Obtener cuentas marcadas como ITBIS Llevado al Costo
                string sql = "SELECT ListID FROM AccountConfig606 WHERE ItbisLlevadoAlCosto = 1";
                DataTable dt = dbManager.ExecuteQuery(sql);

                foreach (DataRow row in dt.Rows)
                {
                    string listID = row["ListID"]?.ToString() ?? "";
                    if (!string.IsNullOrWhiteSpace(listID))
                    {
                        cuentasConfiguradas.Add(listID.Trim());
                    }
                }
                
                // An error is logged and leaves the set with whatever was read before it, which
                // makes CalcularITBISCosto exit early when the set is empty.
                System.Diagnostics.Debug.WriteLine($"Encontradas {cuentasConfiguradas.Count} cuentas marcadas como ITBIS Costo");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error obteniendo cuentas ITBIS Costo: {ex.Message}");
            }
            
            return cuentasConfiguradas;
        }

        /// <summary>
        /// Obtiene las cuentas configuradas para "Propina Legal"
        /// </summary>
        private List<string> ObtenerCuentasMarcadasComoPropinaLegal(DatabaseManager dbManager)
        {
            // A List, unlike the ListID loaders, so a name flagged on two rows appears twice; this
            // does not change name matching, because EsCuentaITBIS stops at the first hit.
            var cuentasConfiguradas = new List<string>();
            
            try
            {
                // Obtener cuentas marcadas como "Propina Legal"
                string sql = "SELECT FullName, Name FROM AccountConfig606 WHERE PropinaLegal = 1";
                DataTable dt = dbManager.ExecuteQuery(sql);

                foreach (DataRow row in dt.Rows)
                {
                    string fullName = row["FullName"]?.ToString() ?? "";
                    string name = row["Name"]?.ToString() ?? "";
                    
                    // Usar el nombre completo si existe, sino el corto
                    if (!string.IsNullOrEmpty(fullName))
                    {
                        cuentasConfiguradas.Add(fullName);
                    }
                    else if (!string.IsNullOrEmpty(name))
                    {
                        cuentasConfiguradas.Add(name);
                    }
                }
                
                System.Diagnostics.Debug.WriteLine($"Encontradas {cuentasConfiguradas.Count} cuentas marcadas como Propina Legal");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error obteniendo cuentas Propina Legal: {ex.Message}");
            }
            
            return cuentasConfiguradas;
        }

        /// <summary>
        /// Obtiene las cuentas configuradas para "ISC" (Impuesto Selectivo al Consumo)
        /// </summary>
        private List<string> ObtenerCuentasMarcadasComoISC(DatabaseManager dbManager)
        {
            // Same FullName-then-Name rule as the Propina Legal loader, applied to rows with the
            // ISC flag.
            var cuentasConfiguradas = new List<string>();
            
            try
            {
                // Obtener cuentas marcadas como "ISC"
                string sql = "SELECT FullName, Name FROM AccountConfig606 WHERE ISC = 1";
                DataTable dt = dbManager.ExecuteQuery(sql);

                foreach (DataRow row in dt.Rows)
                {
                    string fullName = row["FullName"]?.ToString() ?? "";
                    string name = row["Name"]?.ToString() ?? "";
                    
                    // Usar el nombre completo si existe, sino el corto
                    if (!string.IsNullOrEmpty(fullName))
                    {
                        cuentasConfiguradas.Add(fullName);
                    }
                    else if (!string.IsNullOrEmpty(name))
                    {
                        cuentasConfiguradas.Add(name);
                    }
                }
                
                System.Diagnostics.Debug.WriteLine($"Encontradas {cuentasConfiguradas.Count} cuentas marcadas como ISC");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error obteniendo cuentas ISC: {ex.Message}");
            }
            
            return cuentasConfiguradas;
        }

        /// <summary>
        /// Obtiene los nombres de las cuentas configuradas para "Otros Impuestos"
        /// </summary>
        private List<string> ObtenerCuentasMarcadasComoOtrosImpuestos(DatabaseManager dbManager)
        {
            // This supplies the name list used by CalcularOtrosImpuestos, so the same names then
            // go through partial matching there.
            var cuentasConfiguradas = new List<string>();
            
            try
            {
                // Obtener cuentas marcadas como "Otros Impuestos"
                string sql = "SELECT FullName, Name FROM AccountConfig606 WHERE OtrosImpuestos = 1";
                DataTable dt = dbManager.ExecuteQuery(sql);

                foreach (DataRow row in dt.Rows)
                {
                    string fullName = row["FullName"]?.ToString() ?? "";
                    string name = row["Name"]?.ToString() ?? "";
                    
                    // Usar el nombre completo si existe, sino el corto
                    if (!string.IsNullOrEmpty(fullName))
                    {
                        cuentasConfiguradas.Add(fullName);
                    }
                    else if (!string.IsNullOrEmpty(name))
                    {
                        cuentasConfiguradas.Add(name);
                    }
                }
                
                System.Diagnostics.Debug.WriteLine($"Encontradas {cuentasConfiguradas.Count} cuentas marcadas como Otros Impuestos");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error obteniendo cuentas Otros Impuestos: {ex.Message}");
            }
            
            return cuentasConfiguradas;
        }

        /// <summary>
        /// Obtiene los ListIDs de las cuentas configuradas para "Itbis Retenido"
        /// </summary>
        private HashSet<string> ObtenerCuentasMarcadasComoITBISRetenido(DatabaseManager dbManager)
        {
            // Loads trimmed ListIDs for ITBIS Retenido; unlike the other loaders it logs nothing
            // when it succeeds.
            var cuentasConfiguradas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            
            try
            {
                string sql = "SELECT ListID FROM AccountConfig606 WHERE ItbisRetenido = 1";
                DataTable dt = dbManager.ExecuteQuery(sql);

                foreach (DataRow row in dt.Rows)
                {
                    string listID = row["ListID"]?.ToString() ?? "";
                    if (!string.IsNullOrWhiteSpace(listID))
                    {
                        cuentasConfiguradas.Add(listID.Trim());
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error obteniendo cuentas ITBIS Retenido: {ex.Message}");
            }
            
            return cuentasConfiguradas;
        }

        /// <summary>
        /// Obtiene los ListIDs de las cuentas configuradas para "Itbis" (facturado) o "Itbis Llevado al Costo"
        /// </summary>
        private HashSet<string> ObtenerCuentasMarcadasComoITBISFacturado(DatabaseManager dbManager)
        {
            // The set also holds accounts flagged only as ITBIS Llevado al Costo, so a line on
            // such an account counts as invoiced ITBIS as well as cost.
            var cuentasConfiguradas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            
            try
            {
                string sql = @"SELECT ListID FROM AccountConfig606
                               WHERE Itbis = 1 OR ItbisLlevadoAlCosto = 1";
                DataTable dt = dbManager.ExecuteQuery(sql);

                foreach (DataRow row in dt.Rows)
                {
                    string listID = row["ListID"]?.ToString() ?? "";
                    if (!string.IsNullOrWhiteSpace(listID))
                    {
                        cuentasConfiguradas.Add(listID.Trim());
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error obteniendo cuentas ITBIS Facturado: {ex.Message}");
            }
            
            return cuentasConfiguradas;
        }

        /// <summary>
        /// Calcula el ITBIS para un bill específico basado en las cuentas configuradas
        /// </summary>
        private decimal CalcularITBISParaBill(FENTAZO_Desktop.QBSDK.QBBillQuery.BillInfo bill, HashSet<string> cuentasITBISListID, string contexto)
        {
            try
            {
                // The total is the sum of the absolute amounts of the lines whose ListID is in the
                // set passed in.
                decimal totalITBIS = 0;
                
                System.Diagnostics.Debug.WriteLine($"=== CALCULANDO ITBIS PARA BILL {bill.RefNumber} ===");
                System.Diagnostics.Debug.WriteLine($"TxnID: {bill.TxnID}");
                System.Diagnostics.Debug.WriteLine($"AmountDue: {bill.AmountDue:C}");
                
                // Obtener todas las entradas del journal del bill
                var journalEntries = ObtenerJournalDelBill(bill);
                
                // An empty journal gives 0, and callers cannot tell it apart from a bill with no
                // matching lines.
                if (journalEntries.Count == 0)
                {
                    System.Diagnostics.Debug.WriteLine($"No se encontraron entradas del journal para bill {bill.RefNumber}");
                    return 0;
                }
                
                System.Diagnostics.Debug.WriteLine($"Encontradas {journalEntries.Count} entradas en el journal");
                System.Diagnostics.Debug.WriteLine($"Cuentas {contexto} configuradas (ListID): {string.Join(", ", cuentasITBISListID)}");
                
                // Recorrer todas las cuentas del journal
                foreach (var entry in journalEntries)
                {
                    // The ListID is resolved per entry; if it is resolved by name, it is stored on
                    // the entry for later calls.
                    var entryAccountListID = GetOrResolveAccountListID(entry);
                    System.Diagnostics.Debug.WriteLine($"Evaluando cuenta: '{entry.Cuenta}' (ListID='{entryAccountListID}') con monto: {entry.Monto:C}");
                    
                    // Verificar si esta cuenta está marcada como ITBIS para este campo
                    // STRICT: solo ListID, sin fallback de comparación por nombre.
                    if (!string.IsNullOrEmpty(entryAccountListID) && cuentasITBISListID.Contains(entryAccountListID))
                    {
                        // Signs are dropped, so a line of 180 and a reversal of -180 on the same
                        // flagged account add up to 360.
                        decimal montoITBIS = Math.Abs(entry.Monto);
                        totalITBIS += montoITBIS;
                        System.Diagnostics.Debug.WriteLine($"✓ [{bill.RefNumber}|{bill.TxnID}] {contexto}: Cuenta='{entry.Cuenta}', ListID='{entryAccountListID}', Monto={montoITBIS:C}. MatchedBy=ListID");
                        FileLogger.Info($"[{bill.RefNumber}|{bill.TxnID}] {contexto}: Cuenta='{entry.Cuenta}', ListID='{entryAccountListID}', Monto={montoITBIS:C}. MatchedBy=ListID");
                    }
                    else
                    {
                        System.Diagnostics.Debug.WriteLine($"✗ Cuenta '{entry.Cuenta}' (ListID='{entryAccountListID}') NO está marcada como {contexto}");
                    }
                }
                
                System.Diagnostics.Debug.WriteLine($"ITBIS total calculado para bill {bill.RefNumber}: {totalITBIS:C}");
                return totalITBIS;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error calculando ITBIS para bill {bill.RefNumber}: {ex.Message}");
                // On error the bill gets 0, which the callers convert and round like any real
                // result.
                return 0;
            }
        }

        /// <summary>
        /// Método legacy que mantiene compatibilidad con el cálculo anterior del ITBIS (por nombre de cuenta)
        /// </summary>
        private decimal CalcularITBISParaBill(FENTAZO_Desktop.QBSDK.QBBillQuery.BillInfo bill, List<string> cuentasITBIS)
        {
            // Same summing of absolute amounts as the ListID overload, but accounts are matched by
            // name through EsCuentaITBIS.
            try
            {
                decimal totalITBIS = 0;
                
                var journalEntries = ObtenerJournalDelBill(bill);
                
                // An empty journal returns 0 without logging.
                if (journalEntries.Count == 0) return 0;

                foreach (var entry in journalEntries)
                {
                    if (EsCuentaITBIS(entry.Cuenta, cuentasITBIS))
                    {
                        totalITBIS += Math.Abs(entry.Monto);
                    }
                }

                return totalITBIS;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Prioridad estricta de resolución:
        /// 1) AccountListID ya presente en la entrada del journal
        /// 2) Resolución por nombre de cuenta
        /// </summary>
        private string GetOrResolveAccountListID(JournalEntry entry)
        {
            // A null entry resolves to an empty ID, which callers treat as no match.
            if (entry == null) return "";

            // A ListID already present is returned trimmed, but the trimmed value is not written
            // back to the entry.
            if (!string.IsNullOrWhiteSpace(entry.AccountListID))
                return entry.AccountListID.Trim();

            if (string.IsNullOrWhiteSpace(entry.Cuenta))
                return "";

            // The name lookup may return null; it is stored as an empty string, and because the
            // whitespace check above then fails again, an entry that cannot be resolved is looked
            // up on every call.
            var resolved = ObtenerAccountListID(entry.Cuenta);
            entry.AccountListID = resolved ?? "";
            return entry.AccountListID;
        }

        private bool EsCuentaITBIS(string nombreCuenta, List<string> cuentasITBIS)
        {
            // A null or empty account name never matches.
            if (string.IsNullOrEmpty(nombreCuenta)) return false;
            
            // Both sides are trimmed and lowercased before the comparison, so "ITBIS Por Pagar "
            // equals "itbis por pagar".
            string nombreUpper = nombreCuenta.Trim().ToLower();
            
            foreach (var cuenta in cuentasITBIS)
            {
                string cuentaUpper = cuenta.Trim().ToLower();
                
                // Coincidencia exacta
                if (nombreUpper == cuentaUpper)
                {
                    return true;
                }
                
                // Coincidencia parcial - el nombre de la cuenta contiene el texto configurado
                if (nombreUpper.Contains(cuentaUpper))
                {
                    return true;
                }
            }
            
            return false;
        }
    }
}
