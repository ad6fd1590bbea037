/*
 * Turns each bill's account lines into the fiscal amounts of the 606 purchase grid: goods and
 * services amounts, invoiced and retained ITBIS, ISR retention, legal tip, ISC and the invoiced
 * total. It also writes one account's goods/services choice back to the AccountConfig606 table.
 * Each amount method except CalcularTotalFacturado loads the relevant set of accounts inside
 * DatabaseAccessHelper.ExecuteDatabaseOperation, gets a per-bill figure from a helper such as
 * CalcularMontoBaseDelBill or CalcularITBISParaBill, multiplies it by the bill's exchange rate (0
 * is treated as 1) and passes it through Formato606ExportFormat.Round2. CalcularTotalFacturado
 * sums GoodsAmount and ServicesAmount, and AplicarReglaItbisProporcionalParaBienes reads
 * ITBISInvoiced, so both must run after the methods that fill those fields. Only
 * ActualizarConfiguracionCuenta shows errors to the user; the other methods catch them and write
 * them to debug output or the file log.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using FENTAZO_Desktop.Fiscal;
using FENTAZO_Desktop.QBSDK;
using BillInfo = FENTAZO_Desktop.QBSDK.QBBillQuery.BillInfo;

namespace FENTAZO_Desktop
{
    public partial class Formato606Window : Window
    {
        /// <summary>
        /// Recalcula ServicesAmount y GoodsAmount para todas las líneas de una cuenta específica
        /// Se ejecuta cuando cambia el ComboBox de Bien/Servicio de una cuenta
        /// </summary>
        private void RecalcularMontosBienesServicios(BillInfo cuentaOrigen)
        {
            // Runs when one account's goods/services combo changes. Only rows of the shared
            // comprasList that EsLaMismaCuenta matches to cuentaOrigen are rebuilt, using the same
            // helpers and conversion as CalcularMontosBienesServicios, so a single edit gives the
            // same numbers as a full recalculation. Any exception, including one from the database
            // operation, is swallowed after a debug message, so the grid may keep its old amounts.
            try
            {
                // A null bill or a bill without an account name has nothing to match against, so
                // no row is touched.
                if (cuentaOrigen == null || string.IsNullOrEmpty(cuentaOrigen.Account))
                    return;

                System.Diagnostics.Debug.WriteLine($"=== RECALCULANDO MONTOS PARA CUENTA: {cuentaOrigen.Account} ===");

                DatabaseAccessHelper.ExecuteDatabaseOperation(dbManager =>
                {
                    // Without the AccountConfig606 table the method returns before any row is
                    // reset, so every row keeps its previous amounts.
                    if (!VerificarTablaExiste(dbManager))
                        return;

                    // Obtener todas las cuentas de TIPO IMPUESTO/RETENCIÓN
                    var cuentasITBIS = ObtenerTodasLasCuentasITBIS(dbManager);
                    // Both account lists are loaded once per call and reused for every matching
                    // row, so all rows are computed against the configuration as it stands at this
                    // moment.
                    var cuentasDescuento = ObtenerCuentasMarcadasComoDescuento(dbManager);

                    int recalculados = 0;

                    // Recalcular todas las líneas con la misma cuenta
                    foreach (var bill in comprasList)
                    {
                        // Every matching row is zeroed first. A row whose BienServicio is empty,
                        // or is neither "Servicio" nor "Bien", therefore ends with 0 in both
                        // columns instead of keeping its earlier split.
                        if (EsLaMismaCuenta(bill, cuentaOrigen))
                        {
                            // Resetear montos
                            bill.ServicesAmount = 0;
                            bill.GoodsAmount = 0;

                            // Recalcular con la nueva configuración
                            decimal montoBase = CalcularMontoBaseDelBill(bill, cuentasITBIS, cuentasDescuento);

                            // Convertir a moneda local
                            decimal exchangeRate = bill.ExchangeRate == 0 ? 1 : bill.ExchangeRate;

                            // The comparison ignores case. Example: montoBase 1000 at ExchangeRate
                            // 58.5 on a "servicio" row gives ServicesAmount 58500 and GoodsAmount
                            // 0. A rate of 0 becomes 1, so the base is taken as already being in
                            // local currency.
                            if (!string.IsNullOrEmpty(bill.BienServicio))
                            {
                                if (bill.BienServicio.Equals("Servicio", StringComparison.OrdinalIgnoreCase))
                                {
                                    bill.ServicesAmount = Formato606ExportFormat.Round2(montoBase * exchangeRate);
                                }
                                else if (bill.BienServicio.Equals("Bien", StringComparison.OrdinalIgnoreCase))
                                {
                                    bill.GoodsAmount = Formato606ExportFormat.Round2(montoBase * exchangeRate);
                                }
                            }

                            // The counter also includes rows that matched neither value, so it
                            // counts rows that were reset, not rows that received an amount.
                            recalculados++;
                        }
                    }

                    // The dgCompras.Items.Refresh call that follows runs inside the same callback,
                    // so the grid shows the new amounts only after every matching row has been
                    // processed.
                    System.Diagnostics.Debug.WriteLine($"✓ Recalculados montos para {recalculados} líneas de la cuenta '{cuentaOrigen.Account}'");
                    FileLogger.Info($"✓ Recalculados montos para {recalculados} líneas de la cuenta '{cuentaOrigen.Account}'");

                    // Refrescar UI
                    dgCompras.Items.Refresh();
                });
            }
            catch (Exception ex)
            {
                // The caller is not told about the failure, and rows processed before the
                // exception keep their new amounts.
                System.Diagnostics.Debug.WriteLine($"Error recalculando montos: {ex.Message}");
            }
        }

        /// <summary>
        /// Actualiza la configuración de una cuenta en AccountConfig606
        /// Se llama cuando el usuario cambia el ComboBox de Bien/Servicio
        /// </summary>
        private void ActualizarConfiguracionCuenta(BillInfo bill)
        {
            // Persists the grid's Bien/Servicio and Tipo Bienes/Servicios choice for one account,
            // always keyed by ListID. An existing row is updated; a missing row is inserted with
            // every tax column at 0. A null bill throws on its first access to Account and ends up
            // in the catch below, which shows a warning box.
            try
            {
                // An empty account name cannot be resolved to a ListID, so nothing is written to
                // the table.
                if (string.IsNullOrEmpty(bill.Account))
                {
                    System.Diagnostics.Debug.WriteLine("⚠ No se puede actualizar configuración: la cuenta está vacía");
                    return;
                }

                System.Diagnostics.Debug.WriteLine($"=== ACTUALIZANDO CONFIGURACIÓN PARA CUENTA: {bill.Account} ===");

                DatabaseAccessHelper.ExecuteDatabaseOperation(dbManager =>
                {
                    if (!VerificarTablaExiste(dbManager))
                    {
                        System.Diagnostics.Debug.WriteLine("⚠ Tabla AccountConfig606 no existe, no se puede actualizar");
                        return;
                    }

                    // Verificar si la cuenta ya existe en AccountConfig606
                    string resolvedListId = ResolverListIDDeLaCuenta(bill);

                    // ⚠ El UPDATE es por ListID. Si otra cuenta se llama igual, su ListID es OTRO, y un
                    // "WHERE ListID = @3" inexistente convierte el Guardar Todo en un no-op total
                    // (rows afectadas = 0): los valores de la grilla se "olvidan" al re-abrir.
                    if (string.IsNullOrWhiteSpace(resolvedListId) ||
                        string.Equals(resolvedListId, bill.Account, StringComparison.OrdinalIgnoreCase))
                    {
                        // A resolved value that equals the account name (compared
                        // case-insensitively) counts as no ListID. This way no row is ever written
                        // or updated with the name in the ListID column.
                        System.Diagnostics.Debug.WriteLine($"⚠ No se actualiza AccountConfig606: la cuenta '{bill.Account}' no tiene un ListID único");
                        FileLogger.Warning($"No se actualiza AccountConfig606 para '{bill.Account}': hay que identificarla por ListID, no por el nombre.");
                        return;
                    }

                    // Only the two grid-related columns from this row are read back later; the
                    // Name, AccountType and AccountNumber columns are selected but not used.
                    string checkQuery = @"SELECT Name, AccountType, AccountNumber, TipoBienesServiciosSeleccionado, BienServicio
                                         FROM AccountConfig606 WHERE ListID = @0";

                    // The lookup is bound to resolvedListId as @0, so two accounts that share a
                    // display name are kept apart.
                    System.Data.DataTable checkResult = dbManager.ExecuteQuery(checkQuery, resolvedListId);

                    // An existing row takes the UPDATE path, and no row takes the INSERT path, so
                    // each ListID is written by exactly one of the two statements per call.
                    if (checkResult.Rows.Count > 0)
                    {
                        // The null-conditional guards a null cell, and a DBNull cell converts to
                        // an empty string, so neither current value is null when it is handed to
                        // the merge below.
                        string tipoBienesServiciosActual = checkResult.Rows[0]["TipoBienesServiciosSeleccionado"]?.ToString() ?? "";
                        string bienServicioActual = checkResult.Rows[0]["BienServicio"]?.ToString() ?? "";

                        // KeepExistingIfBlank receives the grid value first and the stored value
                        // second. The UPDATE writes its result, and it touches no other column, so
                        // the tax flags and names in the row are left as they were.
                        string tipoBienesServiciosNuevo = Fiscal.AccountConfig606Match.KeepExistingIfBlank(bill.TipoBienesServicios, tipoBienesServiciosActual);
                        string bienServicioNuevo = Fiscal.AccountConfig606Match.KeepExistingIfBlank(bill.BienServicio, bienServicioActual);

                        string updateQuery = @"
                            UPDATE AccountConfig606 
                            SET TipoBienesServiciosSeleccionado = @0,
                                BienServicio = @1,
                                LastModified = @2
                            WHERE ListID = @3";

                        // Parameters bind by position to @0 through @3. LastModified is the local
                        // time written as text in the "yyyy-MM-dd HH:mm:ss" pattern.
                        dbManager.ExecuteNonQuery(updateQuery,
                            tipoBienesServiciosNuevo,
                            bienServicioNuevo,
                            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                            resolvedListId);

                        System.Diagnostics.Debug.WriteLine($"✅ Configuración actualizada (UPDATE) en AccountConfig606 para ListID: {resolvedListId}");
                    }
                    else
                    {
                        // No insertar como ListID = nombre (sin sentido en BD)
                        string accountFullName = bill.Account;
                        // Type and number stay empty unless the cache entry belongs to this exact
                        // ListID. A cached entry for a different account with the same name
                        // therefore cannot supply data for the new row.
                        string accountTypeForFisc = string.Empty;
                        string accountNumberForFisc = string.Empty;

                        // The cache is keyed by the account name, and an entry is used only if its
                        // ListID matches the resolved one, ignoring case. When the cached Name is
                        // empty, the bill's account text is used instead.
                        if (_accountInfoCache.TryGetValue(bill.Account, out var accountInfo) &&
                            accountInfo != null &&
                            string.Equals(accountInfo.ListID, resolvedListId, StringComparison.OrdinalIgnoreCase))
                        {
                            accountFullName = string.IsNullOrEmpty(accountInfo.Name) ? bill.Account : accountInfo.Name;
                            accountTypeForFisc = accountInfo.AccountType ?? "";
                            accountNumberForFisc = accountInfo.AccountNumber ?? "";
                        }

                        if (string.IsNullOrEmpty(accountFullName))
                            accountFullName = bill.Account;

                        // Seventeen positional parameters: @0 ListID, @1 FullName, @2 Name, @3
                        // AccountType, @4 AccountNumber, @5 and @6 the two grid choices, @7 to @14
                        // the eight tax columns, @15 LastModified and @16 CreatedDate.
                        string insertQuery = @"
                            INSERT INTO AccountConfig606 
                            (ListID, FullName, Name, AccountType, AccountNumber, 
                             TipoBienesServiciosSeleccionado, BienServicio,
                             Itbis, ItbisRetenido, ItbisLlevadoAlCosto, RetencionISR, TipoRetencion,
                             PropinaLegal, ISC, OtrosImpuestos, LastModified, CreatedDate)
                            VALUES (@0, @1, @2, @3, @4, @5, @6, @7, @8, @9, @10, @11, @12, @13, @14, @15, @16)";

                        // FullName receives bill.Account and Name receives the cached name when
                        // one applies. Every tax flag starts at 0 and TipoRetencion starts empty,
                        // and null grid choices are stored as empty strings. Both timestamps are
                        // taken from separate DateTime.Now reads.
                        dbManager.ExecuteNonQuery(insertQuery,
                            resolvedListId,
                            bill.Account,
                            accountFullName,
                            accountTypeForFisc,
                            accountNumberForFisc,
                            bill.TipoBienesServicios ?? "",
                            bill.BienServicio ?? "",
                            0, 0, 0, 0, "",
                            0, 0, 0,
                            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                        System.Diagnostics.Debug.WriteLine($"✅ Configuración creada (INSERT) en AccountConfig606 para cuenta: {bill.Account}");
                    }

                    System.Diagnostics.Debug.WriteLine($"✅ Configuración actualizada en AccountConfig606 para cuenta: {bill.Account}");
                    System.Diagnostics.Debug.WriteLine($"  - Tipo Bienes/Servicios: '{bill.TipoBienesServicios}'");
                    System.Diagnostics.Debug.WriteLine($"  - Bien/Servicio: '{bill.BienServicio}'");
                });
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error actualizando configuración de cuenta: {ex.Message}");
                System.Windows.MessageBox.Show($"Error actualizando configuración:\n{ex.Message}", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Calcula el campo ITBIS Facturado (ITBIS llevado al costo) desde cuentas marcadas como ITBISFacturado
        /// ✅ SIMPLIFICADO: Solo busca cuentas marcadas como "ITBIS Facturado", NO depende de configuración de Bienes/Servicios
        /// </summary>
        private async Task CalcularITBISInvoiced(List<BillInfo> bills)
        {
            // Fills ITBISInvoiced for each bill from the accounts returned by
            // ObtenerCuentasMarcadasComoITBISFacturado, converted to local currency. The method
            // has no await, so its whole body runs synchronously and the returned Task is already
            // complete. If the table is missing, the method returns without changing ITBISInvoiced
            // on any bill.
            try
            {
                System.Diagnostics.Debug.WriteLine("=== CALCULANDO ITBIS INVOICED ===");
                System.Diagnostics.Debug.WriteLine($"Empresa: {DatabaseAccessHelper.GetCurrentCompanyInfo()}");

                DatabaseAccessHelper.ExecuteDatabaseOperation(dbManager =>
                {
                    if (!VerificarTablaExiste(dbManager))
                    {
                        System.Diagnostics.Debug.WriteLine("Tabla AccountConfig606 no existe, saltando cálculo de ITBIS");
                        return;
                    }

                    // ✅ Obtener cuentas marcadas como ITBIS (legado en BD) o ITBIS Llevado al Costo.
                    // La columna `ItbisLlevadoAlCosto` se deriva de la misma categoría que `Itbis`
                    // en la UI, así que ambas cuentan como "ITBIS detectado" para diagnóstico.
                    var cuentasITBISFacturado = ObtenerCuentasMarcadasComoITBISFacturado(dbManager);

                    // An empty account list only logs warnings; no bill is reset, so each keeps
                    // whatever ITBISInvoiced it already had.
                    if (cuentasITBISFacturado.Count == 0)
                    {
                        System.Diagnostics.Debug.WriteLine("No hay cuentas marcadas como ITBIS / ITBIS Costo en la configuración");
                        FileLogger.Warning("❌ NO HAY CUENTAS MARCADAS COMO ITBIS NI ITBIS LLEVADO AL COSTO");
                        FileLogger.Warning("   → Ir a ⚙️ Configuración y marcar 'ITBIS' o 'ITBIS Llevado al Costo' en las cuentas de impuestos");
                    }
                    else
                    {
                        System.Diagnostics.Debug.WriteLine($"Cuentas para ITBIS Facturado (ITBIS + Costo): {string.Join(", ", cuentasITBISFacturado)}");
                        FileLogger.Info($"✓ Cuentas para ITBIS Facturado ({cuentasITBISFacturado.Count}): {string.Join(", ", cuentasITBISFacturado)}");

                        // Calcular ITBIS Facturado para cada bill
                        foreach (var bill in bills)
                        {
                            // Convertir a moneda local ANTES de asignar
                            decimal exchangeRate = bill.ExchangeRate == 0 ? 1 : bill.ExchangeRate;
                            // The helper's figure is in the bill's own currency and is converted
                            // after the call. Example: 180 at ExchangeRate 58.5 gives
                            // ITBISInvoiced 10530; at rate 0 (treated as 1) it stays 180.
                            decimal itbisCalculado = CalcularITBISParaBill(bill, cuentasITBISFacturado, "ITBIS Facturado");
                            bill.ITBISInvoiced = Formato606ExportFormat.Round2(itbisCalculado * exchangeRate);
                            System.Diagnostics.Debug.WriteLine($"Bill {bill.RefNumber}: ITBIS Calculado = {itbisCalculado:C} (Original) -> {bill.ITBISInvoiced:C} (Local Currency)");
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error calculando ITBIS Invoiced: {ex.Message}");
            }
        }

        /// <summary>
        /// Regla opt-in por compañía para bienes:
        /// con ITBIS y sin propina legal => ITBISProportional = ITBISInvoiced.
        /// </summary>
        private Task AplicarReglaItbisProporcionalParaBienes(List<BillInfo> bills)
        {
            // Applies an opt-in company rule: when the flag read by
            // ObtenerFlagItbisProporcionalBienes is on, each "Bien" bill gets ITBISProportional
            // equal to its ITBISInvoiced, and then RecalcularITBISAdvance is called on it. Because
            // it reads ITBISInvoiced, it has to run after CalcularITBISInvoiced. Nothing is
            // awaited and exceptions are logged, so the returned Task is always already complete.
            try
            {
                bool activo = ObtenerFlagItbisProporcionalBienes();
                if (!activo)
                {
                    FileLogger.Info("Regla ITBIS proporcional en bienes desactivada para esta empresa.");
                    return Task.CompletedTask;
                }

                int modificados = 0;
                foreach (var bill in bills)
                {
                    // Calling Equals on the literal means a null BienServicio does not throw.
                    // Null, empty and "Servicio" rows are skipped. No other condition is checked
                    // here, so a "Bien" bill with ITBISInvoiced 0 gets ITBISProportional 0.
                    if (!"Bien".Equals(bill.BienServicio, StringComparison.OrdinalIgnoreCase))
                        continue;

                    decimal itbisFacturado = bill.ITBISInvoiced;

                    bill.ITBISProportional = Formato606ExportFormat.Round2(itbisFacturado);
                    // RecalcularITBISAdvance is called on each adjusted bill right after
                    // ITBISProportional changes. Bills adjusted before an exception keep their new
                    // values.
                    RecalcularITBISAdvance(bill);
                    modificados++;
                }

                FileLogger.Info($"Regla ITBIS proporcional en bienes aplicada. Bills ajustados: {modificados}");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error aplicando regla ITBIS proporcional en bienes: {ex.Message}");
                FileLogger.Error("Error aplicando regla ITBIS proporcional en bienes", ex);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Reads the company setting under ItbisProporcionalBienesSettingKey with a default of "0",
        /// so a missing setting means the rule is off. The result comes out of the callback through
        /// the captured isEnabled, which stays false unless the callback runs and sets it. Any
        /// exception also returns false.
        /// </summary>
        private bool ObtenerFlagItbisProporcionalBienes()
        {
            try
            {
                bool isEnabled = false;
                DatabaseAccessHelper.ExecuteDatabaseOperation(dbManager =>
                {
                    string raw = dbManager.GetCompanySetting(ItbisProporcionalBienesSettingKey, "0");
                    isEnabled = EsValorBooleanoActivo(raw);
                    System.Diagnostics.Debug.WriteLine($"Setting {ItbisProporcionalBienesSettingKey} = '{raw}'");
                });
                return isEnabled;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"No se pudo leer {ItbisProporcionalBienesSettingKey}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Accepts "1", "true", "yes" and "si" after trimming; the three words are matched
        /// case-insensitively. Null, blank and any other text give false. Example: " Yes " trims to
        /// "Yes" and is true, while "0", "no" and the accented "sí" are false because the match is
        /// ordinal.
        /// </summary>
        private static bool EsValorBooleanoActivo(string rawValue)
        {
            if (string.IsNullOrWhiteSpace(rawValue))
                return false;

            string v = rawValue.Trim();
            return v == "1" ||
                   v.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                   v.Equals("yes", StringComparison.OrdinalIgnoreCase) ||
                   v.Equals("si", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Calcula los montos de Bienes y Servicios según la configuración de cada cuenta
        /// ✅ IMPORTANTE: Migrado a multi-tenant con DatabaseManager
        /// </summary>
        private async Task CalcularMontosBienesServicios(List<BillInfo> bills)
        {
            // Assigns each bill's base amount to either ServicesAmount or GoodsAmount according to
            // its BienServicio, after zeroing both. The base comes from CalcularMontoBaseDelBill,
            // using the tax/retention and discount account lists loaded once for the whole batch.
            // The method runs synchronously despite its async signature, and
            // CalcularTotalFacturado relies on its results.
            try
            {
                System.Diagnostics.Debug.WriteLine($"=== CALCULANDO MONTOS DE BIENES Y SERVICIOS ===");
                System.Diagnostics.Debug.WriteLine($"Empresa: {DatabaseAccessHelper.GetCurrentCompanyInfo()}");

                try
                {
                    // The inner try catches only InvalidOperationException, which this code treats
                    // as "no company selected". Any other exception reaches the outer catch, and
                    // bills keep whatever amounts the loop had reached.
                    DatabaseAccessHelper.ExecuteDatabaseOperation(dbManager =>
                    {
                        // A missing table returns before the loop, so no bill is zeroed and every
                        // bill keeps its earlier amounts.
                        if (!VerificarTablaExiste(dbManager))
                        {
                            System.Diagnostics.Debug.WriteLine("Tabla no existe");
                            return;
                        }

                        // ✅ Obtener TODAS las cuentas de TIPO IMPUESTO/RETENCIÓN desde AccountConfig606 (FullName)
                        var cuentasITBISParaExcluir = ObtenerTodasLasCuentasITBIS(dbManager);

                        // ✅ Obtener cuentas de descuento desde AccountConfig606 (por flags)
                        var cuentasDescuentoParaExcluir = ObtenerCuentasMarcadasComoDescuento(dbManager);

                        // ⚡ DEBUG: Mostrar cuentas a excluir
                        System.Diagnostics.Debug.WriteLine($"=== CUENTAS DE IMPUESTOS/RETENCIONES A EXCLUIR ({cuentasITBISParaExcluir.Count}) ===");
                        foreach (var cuenta in cuentasITBISParaExcluir)
                        {
                            System.Diagnostics.Debug.WriteLine($"  - '{cuenta}'");
                        }

                        foreach (var bill in bills)
                        {
                            // Inicializar montos a 0
                            bill.ServicesAmount = 0;
                            // Zeroing first means a bill with an empty or unrecognized
                            // BienServicio always ends with both amounts at 0, and its
                            // TotalInvoicedAmount is later 0 as well.
                            bill.GoodsAmount = 0;

                            // Calcular monto base SIN impuestos (en moneda extranjera)
                            // ✅ DEVUELVE 0 si TODAS las líneas son impuestos/retenciones
                            decimal montoBase = CalcularMontoBaseDelBill(bill, cuentasITBISParaExcluir, cuentasDescuentoParaExcluir);

                            // Convertir a moneda local
                            decimal exchangeRate = bill.ExchangeRate == 0 ? 1 : bill.ExchangeRate;

                            // DEBUG: Mostrar valores antes de asignar
                            FileLogger.Debug($"Bill {bill.RefNumber}: montoBase = {montoBase:C}, ExchangeRate = {bill.ExchangeRate} (usando: {exchangeRate}), BienServicio = '{bill.BienServicio}'");

                            // Determinar si es servicio o bien según la configuración
                            if (!string.IsNullOrEmpty(bill.BienServicio))
                            {
                                // ✅ Usar comparación exacta (cuenta sin propina es separada y no afecta esta fila)
                                if (bill.BienServicio.Equals("Servicio", StringComparison.OrdinalIgnoreCase))
                                {
                                    // ✅ Servicio: monto SIN propina
                                    decimal calculado = Formato606ExportFormat.Round2(montoBase * exchangeRate);
                                    FileLogger.Debug($"Bill {bill.RefNumber}: Calculando Servicio → {montoBase:C} × {exchangeRate} = {calculado:C}");
                                    bill.ServicesAmount = calculado;
                                    System.Diagnostics.Debug.WriteLine($"Bill {bill.RefNumber}: Servicio -> ServicesAmount = {montoBase:C} (Original) -> {bill.ServicesAmount:C} (Local Currency)");
                                    FileLogger.Info($"Bill {bill.RefNumber} (Cuenta: {bill.Account}): SERVICIO → ServicesAmount = {bill.ServicesAmount:C}");

                                    // Confirmar que se asignó
                                    if (bill.ServicesAmount == 0 && montoBase > 0)
                                    {
                                        // This fires when a positive base becomes 0 after
                                        // conversion and rounding. The message prints the bill's
                                        // raw ExchangeRate, not the value 1 substituted above.
                                        FileLogger.Error($"❌ Bill {bill.RefNumber}: ServicesAmount se puso en $0.00 aunque montoBase = {montoBase:C}");
                                        FileLogger.Error($"   → ExchangeRate = {bill.ExchangeRate} (si es 0, ese es el problema)");
                                    }
                                }
                                else if (bill.BienServicio.Equals("Bien", StringComparison.OrdinalIgnoreCase))
                                {
                                    // ✅ Bien: monto SIN propina
                                    decimal calculado = Formato606ExportFormat.Round2(montoBase * exchangeRate);
                                    FileLogger.Debug($"Bill {bill.RefNumber}: Calculando Bien → {montoBase:C} × {exchangeRate} = {calculado:C}");
                                    bill.GoodsAmount = calculado;
                                    System.Diagnostics.Debug.WriteLine($"Bill {bill.RefNumber}: Bien -> GoodsAmount = {montoBase:C} (Original) -> {bill.GoodsAmount:C} (Local Currency)");
                                    FileLogger.Info($"Bill {bill.RefNumber} (Cuenta: {bill.Account}): BIEN → GoodsAmount = {bill.GoodsAmount:C}");

                                    // Confirmar que se asignó
                                    if (bill.GoodsAmount == 0 && montoBase > 0)
                                    {
                                        FileLogger.Error($"❌ Bill {bill.RefNumber}: GoodsAmount se puso en $0.00 aunque montoBase = {montoBase:C}");
                                        FileLogger.Error($"   → ExchangeRate = {bill.ExchangeRate} (si es 0, ese es el problema)");
                                    }
                                }
                            }
                            else
                            {
                                // An account with no goods/services choice leaves both amounts at
                                // 0, and the warning names the account so it can be configured.
                                System.Diagnostics.Debug.WriteLine($"Bill {bill.RefNumber}: BienServicio vacío, montos = 0");
                                FileLogger.Warning($"Bill {bill.RefNumber} (Cuenta: {bill.Account}): BienServicio VACÍO → Montos = 0");
                                FileLogger.Warning($"   → Cuenta '{bill.Account}' necesita configuración de Bien/Servicio");
                            }
                        }
                    });
                }
                catch (InvalidOperationException ex)
                {
                    // No hay compañía seleccionada, usar valores por defecto
                    System.Diagnostics.Debug.WriteLine($"Sistema multi-tenant no disponible: {ex.Message}");
                    // Fallback when no company database is available: every bill is treated as
                    // goods, with ServicesAmount 0 and GoodsAmount set to its rounded AmountDue,
                    // with no exchange-rate step. Example: AmountDue 1500 gives GoodsAmount 1500
                    // whatever the bill's rate.
                    foreach (var bill in bills)
                    {
                        bill.ServicesAmount = 0;
                        bill.GoodsAmount = Formato606ExportFormat.Round2(bill.AmountDue);
                    }
                }

                System.Diagnostics.Debug.WriteLine($"✅ Cálculo de montos completado");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error calculando montos de bienes y servicios: {ex.Message}");
            }
        }

        /// <summary>
        /// Calcula el campo ITBIS Retenido basado en las cuentas marcadas con retención
        /// </summary>
        private async Task CalcularITBISRetenido(List<BillInfo> bills)
        {
            // Follows the same pattern as CalcularITBISInvoiced but fills ITBISRetained, using the
            // accounts from ObtenerCuentasMarcadasComoITBISRetenido. With no table or no flagged
            // account, ITBISRetained keeps its previous value on every bill.
            try
            {
                System.Diagnostics.Debug.WriteLine($"=== CALCULANDO ITBIS RETENIDO ===");
                System.Diagnostics.Debug.WriteLine($"Empresa: {DatabaseAccessHelper.GetCurrentCompanyInfo()}");

                DatabaseAccessHelper.ExecuteDatabaseOperation(dbManager =>
                {
                    if (!VerificarTablaExiste(dbManager))
                    {
                        System.Diagnostics.Debug.WriteLine("Tabla AccountConfig606 no existe, saltando cálculo de ITBIS Retenido");
                        return;
                    }

                    var cuentasITBISRetenido = ObtenerCuentasMarcadasComoITBISRetenido(dbManager);

                    if (cuentasITBISRetenido.Count == 0)
                    {
                        System.Diagnostics.Debug.WriteLine("No hay cuentas marcadas como ITBIS Retenido en la configuración");
                        System.Diagnostics.Debug.WriteLine("VERIFICAR: Ir a Configuración Formato 606 y marcar cuentas con checkbox 'ITBIS Retenido'");
                        FileLogger.Warning("❌ NO HAY CUENTAS MARCADAS COMO ITBIS RETENIDO");
                        FileLogger.Warning("   → Ir a ⚙️ Configuración y marcar checkbox 'ITBIS Retenido' en las cuentas correspondientes");
                    }
                    else
                    {
                        System.Diagnostics.Debug.WriteLine($"=== CUENTAS MARCADAS COMO ITBIS RETENIDO ({cuentasITBISRetenido.Count}) ===");
                        FileLogger.Info($"✓ Cuentas marcadas como ITBIS Retenido ({cuentasITBISRetenido.Count}):");
                        foreach (var cuenta in cuentasITBISRetenido)
                        {
                            System.Diagnostics.Debug.WriteLine($"  - '{cuenta}'");
                            FileLogger.Info($"  - '{cuenta}'");
                        }

                        foreach (var bill in bills)
                        {
                            System.Diagnostics.Debug.WriteLine($"=== CALCULANDO ITBIS RETENIDO PARA BILL {bill.RefNumber} ===");
                            System.Diagnostics.Debug.WriteLine($"Cuentas ITBIS Retenido configuradas: {string.Join(", ", cuentasITBISRetenido)}");

                            // Convertir a moneda local ANTES de asignar
                            decimal exchangeRate = bill.ExchangeRate == 0 ? 1 : bill.ExchangeRate;
                            decimal itbisCalculado = CalcularITBISParaBill(bill, cuentasITBISRetenido, "ITBIS Retenido");
                            // Example: 54 retained at ExchangeRate 58.5 gives ITBISRetained 3159;
                            // at rate 0 (treated as 1) it stays 54.
                            bill.ITBISRetained = Formato606ExportFormat.Round2(itbisCalculado * exchangeRate);
                            System.Diagnostics.Debug.WriteLine($"Bill {bill.RefNumber}: ITBIS Retenido Calculado = {itbisCalculado:C} (Original) -> {bill.ITBISRetained:C} (Local Currency)");
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error calculando ITBIS Retenido: {ex.Message}");
            }
        }

        /// <summary>
        /// Calcula el Total Facturado como suma de Bienes + Servicios según la configuración de cada cuenta.
        /// ⚠️ IMPORTANTE: Este método ahora depende de los montos calculados en CalcularMontosBienesServicios()
        /// </summary>
        private async Task CalcularTotalFacturado(List<BillInfo> bills)
        {
            // Synchronous sum with no database access: TotalInvoicedAmount is ServicesAmount plus
            // GoodsAmount only. ITBIS, ISC, other taxes and the tip are logged beside it but not
            // added. Example: ServicesAmount 0 and GoodsAmount 58500 give 58500 even when
            // ITBISInvoiced is 10530.
            try
            {
                System.Diagnostics.Debug.WriteLine($"=== CALCULANDO TOTAL FACTURADO ===");

                foreach (var bill in bills)
                {
                    // ✅ NUEVO: Usar los montos ya calculados y divididos según BienServicio
                    // Los montos se han dividido correctamente en CalcularMontosBienesServicios()
                    // TotalInvoicedAmount = Suma de Servicios + Bienes (de acuerdo con la configuración)
                    bill.TotalInvoicedAmount = Formato606ExportFormat.Round2(bill.ServicesAmount + bill.GoodsAmount);

                    System.Diagnostics.Debug.WriteLine($"Bill {bill.RefNumber}:");
                    System.Diagnostics.Debug.WriteLine($"  Monto Servicios: {bill.ServicesAmount:C}");
                    System.Diagnostics.Debug.WriteLine($"  Monto Bienes: {bill.GoodsAmount:C}");
                    System.Diagnostics.Debug.WriteLine($"  ITBIS Facturado: {bill.ITBISInvoiced:C}");
                    System.Diagnostics.Debug.WriteLine($"  ISC: {bill.ISCAmount:C}");
                    System.Diagnostics.Debug.WriteLine($"  Otros Impuestos: {bill.OtrosImpuestosAmount:C}");
                    System.Diagnostics.Debug.WriteLine($"  Propina Legal: {bill.LegalTipAmount:C}");
                    System.Diagnostics.Debug.WriteLine($"  Total Facturado: {bill.TotalInvoicedAmount:C}");
                }

                System.Diagnostics.Debug.WriteLine($"✅ Cálculo de Total Facturado completado");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error calculando Total Facturado: {ex.Message}");
            }
        }

        /// <summary>
        /// Calcula el campo Retenciones ISR basado en cuentas marcadas con retención ISR
        /// </summary>
        private async Task CalcularRetencionesISR(List<BillInfo> bills)
        {
            // Fills ISRRetentionAmount and ISRRetentionType from a map whose keys are the flagged
            // accounts and whose values are retention types. Only the amount is converted to local
            // currency; the type is copied as the helper returns it. Without the table or flagged
            // accounts, both fields keep their earlier values.
            try
            {
                System.Diagnostics.Debug.WriteLine($"=== CALCULANDO RETENCIONES ISR ===");
                System.Diagnostics.Debug.WriteLine($"Empresa: {DatabaseAccessHelper.GetCurrentCompanyInfo()}");

                DatabaseAccessHelper.ExecuteDatabaseOperation(dbManager =>
                {
                    if (!VerificarTablaExiste(dbManager))
                    {
                        System.Diagnostics.Debug.WriteLine("Tabla AccountConfig606 no existe, saltando cálculo de Retenciones ISR");
                        return;
                    }

                    var cuentasRetencionISR = ObtenerCuentasMarcadasComoRetencionISR(dbManager);

                    if (cuentasRetencionISR.Count == 0)
                    {
                        System.Diagnostics.Debug.WriteLine("No hay cuentas marcadas como Retención ISR en la configuración");
                        System.Diagnostics.Debug.WriteLine("VERIFICAR: Ir a Configuración Formato 606 y marcar cuentas con checkbox 'Retención ISR'");
                    }
                    else
                    {
                        System.Diagnostics.Debug.WriteLine($"=== CUENTAS MARCADAS COMO RETENCIÓN ISR ({cuentasRetencionISR.Count}) ===");
                        foreach (var kvp in cuentasRetencionISR)
                        {
                            System.Diagnostics.Debug.WriteLine($"  - '{kvp.Key}' -> Tipo: '{kvp.Value}'");
                        }

                        foreach (var bill in bills)
                        {
                            System.Diagnostics.Debug.WriteLine($"=== CALCULANDO RETENCIÓN ISR PARA BILL {bill.RefNumber} ===");

                            // Convertir a moneda local ANTES de asignar
                            decimal exchangeRate = bill.ExchangeRate == 0 ? 1 : bill.ExchangeRate;
                            // The helper returns a tuple: monto in the bill's currency and tipo as
                            // text. Example: monto 200 at ExchangeRate 58.5 gives
                            // ISRRetentionAmount 11700.
                            var resultado = CalcularRetencionISRParaBill(bill, cuentasRetencionISR);
                            bill.ISRRetentionAmount = Formato606ExportFormat.Round2(resultado.monto * exchangeRate);
                            bill.ISRRetentionType = resultado.tipo;
                            System.Diagnostics.Debug.WriteLine($"Bill {bill.RefNumber}: Retención ISR Monto = {resultado.monto:C} (Original) -> {bill.ISRRetentionAmount:C} (Local Currency), Tipo = '{resultado.tipo}'");
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error calculando Retenciones ISR: {ex.Message}");
            }
        }

        /// <summary>
        /// Calcula el campo Propina Legal basado en cuentas marcadas con propina legal
        /// </summary>
        private async Task CalcularPropinaLegal(List<BillInfo> bills)
        {
            // Fills LegalTipAmount from the accounts flagged as legal tip, reusing
            // CalcularITBISParaBill with that list and no label argument. Despite its name,
            // itbisCalculado here holds the tip amount in the bill's currency.
            try
            {
                System.Diagnostics.Debug.WriteLine($"=== CALCULANDO PROPINA LEGAL ===");

                DatabaseAccessHelper.ExecuteDatabaseOperation(dbManager =>
                {
                    if (!VerificarTablaExiste(dbManager))
                    {
                        System.Diagnostics.Debug.WriteLine("Tabla AccountConfig606 no existe, saltando cálculo de Propina Legal");
                        return;
                    }

                    var cuentasPropinaLegal = ObtenerCuentasMarcadasComoPropinaLegal(dbManager);

                    if (cuentasPropinaLegal.Count == 0)
                    {
                        System.Diagnostics.Debug.WriteLine("No hay cuentas marcadas como Propina Legal en la configuración");
                        System.Diagnostics.Debug.WriteLine("VERIFICAR: Ir a Configuración Formato 606 y marcar cuentas con checkbox 'Propina Legal'");
                    }
                    else
                    {
                        System.Diagnostics.Debug.WriteLine($"=== CUENTAS MARCADAS COMO PROPINA LEGAL ({cuentasPropinaLegal.Count}) ===");
                        foreach (var cuenta in cuentasPropinaLegal)
                        {
                            System.Diagnostics.Debug.WriteLine($"  - '{cuenta}'");
                        }

                        foreach (var bill in bills)
                        {
                            System.Diagnostics.Debug.WriteLine($"=== CALCULANDO PROPINA LEGAL PARA BILL {bill.RefNumber} ===");
                            System.Diagnostics.Debug.WriteLine($"Cuentas Propina Legal configuradas: {string.Join(", ", cuentasPropinaLegal)}");

                            // Convertir a moneda local ANTES de asignar
                            decimal exchangeRate = bill.ExchangeRate == 0 ? 1 : bill.ExchangeRate;
                            // The tip list replaces the ITBIS list, so only lines posted to tip
                            // accounts are summed; the conversion and rounding then match the
                            // other tax fields.
                            decimal itbisCalculado = CalcularITBISParaBill(bill, cuentasPropinaLegal);
                            bill.LegalTipAmount = Formato606ExportFormat.Round2(itbisCalculado * exchangeRate);
                            System.Diagnostics.Debug.WriteLine($"Bill {bill.RefNumber}: Propina Legal Calculada = {itbisCalculado:C} (Original) -> {bill.LegalTipAmount:C} (Local Currency)");
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error calculando Propina Legal: {ex.Message}");
            }
        }

        /// <summary>
        /// Calcula el campo ISC basado en cuentas marcadas con ISC
        /// </summary>
        private async Task CalcularISC(List<BillInfo> bills)
        {
            // Fills ISCAmount the same way from the accounts returned by
            // ObtenerCuentasMarcadasComoISC. With no table or no flagged account, ISCAmount is
            // left as it was on every bill.
            try
            {
                System.Diagnostics.Debug.WriteLine($"=== CALCULANDO ISC ===");

                DatabaseAccessHelper.ExecuteDatabaseOperation(dbManager =>
                {
                    if (!VerificarTablaExiste(dbManager))
                    {
                        System.Diagnostics.Debug.WriteLine("Tabla AccountConfig606 no existe, saltando cálculo de ISC");
                        return;
                    }

                    var cuentasISC = ObtenerCuentasMarcadasComoISC(dbManager);

                    if (cuentasISC.Count == 0)
                    {
                        System.Diagnostics.Debug.WriteLine("No hay cuentas marcadas como ISC en la configuración");
                        System.Diagnostics.Debug.WriteLine("VERIFICAR: Ir a Configuración Formato 606 y marcar cuentas con checkbox 'ISC'");
                    }
                    else
                    {
                        System.Diagnostics.Debug.WriteLine($"=== CUENTAS MARCADAS COMO ISC ({cuentasISC.Count}) ===");
                        foreach (var cuenta in cuentasISC)
                        {
                            System.Diagnostics.Debug.WriteLine($"  - '{cuenta}'");
                        }

                        foreach (var bill in bills)
                        {
                            System.Diagnostics.Debug.WriteLine($"=== CALCULANDO ISC PARA BILL {bill.RefNumber} ===");
                            System.Diagnostics.Debug.WriteLine($"Cuentas ISC configuradas: {string.Join(", ", cuentasISC)}");

                            // Convertir a moneda local ANTES de asignar
                            decimal exchangeRate = bill.ExchangeRate == 0 ? 1 : bill.ExchangeRate;
                            decimal itbisCalculado = CalcularITBISParaBill(bill, cuentasISC);
                            // Example: an ISC figure of 30 at ExchangeRate 58.5 gives ISCAmount
                            // 1755. Errors are caught per call, so one failing bill stops the loop
                            // for the bills after it.
                            bill.ISCAmount = Formato606ExportFormat.Round2(itbisCalculado * exchangeRate);
                            System.Diagnostics.Debug.WriteLine($"Bill {bill.RefNumber}: ISC Calculado = {itbisCalculado:C} (Original) -> {bill.ISCAmount:C} (Local Currency)");
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error calculando ISC: {ex.Message}");
            }
        }
    }
}
