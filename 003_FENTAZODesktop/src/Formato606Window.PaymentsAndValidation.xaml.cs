/*
 * Works out how each purchase bill was paid for Formato 606, checks the fields that report needs,
 * and moves the rows between QuickBooks, the grid and the local database. ConsultarPagosYBills
 * asks QuickBooks for all bill payments in the date range. It loads the account-to-DGII mappings
 * once and hands each bill's payments to DeterminarMetodoPagoYFecha, which calls
 * ResolverMetodoPagoDesdePago for each payment. Validation is a two-step sequence:
 * btnValidar_Click writes each bill's Status message, then refreshes the grid, and
 * DgCompras_LoadingRow picks each row's colour from the first character of that Status. The
 * methods share window state such as comprasList, databaseManager, qbManager and the
 * _itemAccountCache.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using FENTAZO_Desktop.QBSDK;
using Microsoft.Win32;
using System.Windows.Controls;
using System.Windows.Media;

namespace FENTAZO_Desktop
{
    public partial class Formato606Window : Window
    {
        #region NUEVAS IMPLEMENTACIONES - Métodos de Consulta de Pagos y Cuentas

        /// <summary>
        /// Fills PaymentMethod, PaymentMethodName, PaymentDate and PaymentDetails on each bill in
        /// place. Errors are logged and shown to the user, and a failure partway leaves the bills already handled
        /// updated and the rest with their previous values.
        /// </summary>
        private async System.Threading.Tasks.Task ConsultarPagosYBills(List<QBBillQuery.BillInfo> bills, 
            DateTime fromDate, DateTime toDate)
        {
            // Any exception, including one from the payment query, lands in the single catch at
            // the end. The bills keep whatever was assigned before the failure.
            try
            {
                System.Diagnostics.Debug.WriteLine($"=== CONSULTANDO PAGOS DE BILLS ===");
                System.Diagnostics.Debug.WriteLine($"Total bills a procesar: {bills.Count}");
                System.Diagnostics.Debug.WriteLine($"Rango de fechas: {fromDate:yyyy-MM-dd} a {toDate:yyyy-MM-dd}");

                // Consultar todos los pagos en el mismo rango
                var billPayments = await System.Threading.Tasks.Task.Run(() =>
                    billPaymentQuery.QueryBillPaymentsByDateRange(fromDate, toDate));

                // billPayments maps a bill TxnID to the payments applied to it. The loop below
                // looks bills up by exact key, so a bill whose TxnID has no entry is treated as
                // unpaid in the range.
                System.Diagnostics.Debug.WriteLine($"Pagos encontrados para {billPayments.Count} bills");
                
                // Log DETALLADO de pagos encontrados
                foreach (var kvp in billPayments)
                {
                    System.Diagnostics.Debug.WriteLine($"  Bill {kvp.Key}: {kvp.Value.Count} pagos");
                    foreach (var payment in kvp.Value)
                    {
                        System.Diagnostics.Debug.WriteLine($"    - Pago {payment.PaymentTxnID}: {payment.PaymentMethodName} ({payment.PaymentAmount:C})");
                    }
                }

                // DEBUGGING: Log detallado de claves
                System.Diagnostics.Debug.WriteLine("=== BILLS CONSULTADOS ===");
                // Both key sets are written to debug output so a mismatch between bill TxnIDs and
                // payment keys can be spotted. A mismatch sends a paid bill to the no-payments
                // branch.
                foreach (var bill in bills)
                {
                    System.Diagnostics.Debug.WriteLine($"  Bill TxnID: {bill.TxnID}, RefNumber: {bill.RefNumber}");
                }
                
                System.Diagnostics.Debug.WriteLine("=== CLAVES DE PAGOS ===");
                foreach (var key in billPayments.Keys)
                {
                    System.Diagnostics.Debug.WriteLine($"  Pago BillTxnID: {key}");
                }
                // The mappings are loaded once for the whole batch, not once per bill. If loading
                // fails the map is empty, so every payment resolves as unmapped and falls back to
                // 04.
                var mapeosPorCuenta = CargarMapeosMetodoPago606PorCuenta();

                // Actualizar cada bill con métodos de pago
                foreach (var bill in bills)
                {
                    System.Diagnostics.Debug.WriteLine($"Verificando bill {bill.RefNumber} (TxnID: {bill.TxnID})");
                    System.Diagnostics.Debug.WriteLine($"  - billPayments.ContainsKey({bill.TxnID}): {billPayments.ContainsKey(bill.TxnID)}");
                    // Vendor credits are classed as 06 before any payment lookup, so payments
                    // keyed to them are ignored. Their payment date is DocumentDate, or TxnDate
                    // when DocumentDate was never set and still holds DateTime.MinValue.
                    if (string.Equals(bill.DocumentType, "VendorCredit", StringComparison.OrdinalIgnoreCase))
                    {
                        bill.PaymentMethod = "06 - NOTA DE CREDITO";
                        bill.PaymentMethodName = "06 - NOTA DE CREDITO";
                        bill.PaymentDate = bill.DocumentDate == DateTime.MinValue ? bill.TxnDate : bill.DocumentDate;
                        bill.PaymentDetails = new List<QBBillPaymentQuery.BillPaymentInfo>();
                        continue;
                    }

                    if (billPayments.ContainsKey(bill.TxnID))
                    {
                        var payments = billPayments[bill.TxnID];
                        // The payment list is stored on the bill as returned by the query. It is
                        // stored even when it is empty, in which case DeterminarMetodoPagoYFecha
                        // answers with 04.
                        bill.PaymentDetails = payments;

                        // Determinar método de pago principal
                        var paymentInfo = DeterminarMetodoPagoYFecha(bill, payments, mapeosPorCuenta);
                        bill.PaymentMethod = paymentInfo.metodoPago;
                        bill.PaymentMethodName = paymentInfo.metodoPagoNombre;

                        // Asignar fecha de pago (última o única)
                        if (payments.Count > 0)
                        {
                            // With several payments the bill gets the latest date. For example,
                            // payments on day 5 and day 20 of the month give day 20.
                            bill.PaymentDate = payments.OrderByDescending(p => p.PaymentDate).First().PaymentDate;
                        }
                        else
                        {
                            // DateTime.MinValue is the marker used here for "no payment date",
                            // both for an empty payment list and for the no-payments branch.
                            bill.PaymentDate = DateTime.MinValue;
                        }

                        System.Diagnostics.Debug.WriteLine($"Bill {bill.RefNumber}: Método de pago = '{bill.PaymentMethod}', Fecha pago = {bill.PaymentDate:yyyy-MM-dd}");
                    }
                    else
                    {
                        // A bill with no payments in the queried range is reported as a purchase
                        // on credit. It gets no date and an empty detail list, so a later payment
                        // outside the range does not change its classification.
                        bill.PaymentMethod = "04 - COMPRA A CREDITO";
                        bill.PaymentMethodName = "04 - COMPRA A CREDITO";
                        bill.PaymentDate = DateTime.MinValue;
                        bill.PaymentDetails = new List<QBBillPaymentQuery.BillPaymentInfo>();
                        System.Diagnostics.Debug.WriteLine($"Bill {bill.RefNumber}: Sin pagos encontrados");
                    }
                }
                System.Diagnostics.Debug.WriteLine("✅ Procesamiento de pagos completado");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"❌ Error consultando pagos de bills: {ex.Message}");
                System.Diagnostics.Debug.WriteLine($"Stack trace: {ex.StackTrace}");
                FileLogger.Warning($"Error consultando pagos de bills: {ex.Message}");
                // Dispatcher.Invoke shows the warning through the window's dispatcher, so the call
                // works whichever thread the continuation resumes on.
                Dispatcher.Invoke(() => MessageBox.Show(
                    $"Error consultando pagos de las compras. Los métodos y fechas de pago pueden estar incompletos:\n{ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Warning));
            }
        }

        /// <summary>
        /// Returns the DGII method code and the display name only; the caller sets the payment
        /// date. The rules are: no payments gives 04/04. Exactly one distinct code gives that code,
        /// normalized, with either the joined payment names or "NO MAPEADO". More than one distinct
        /// code gives "07 - MIXTO". For example, one mapped payment plus one unmapped payment gives
        /// two codes, because the unmapped one adds 04. The result is ("07 - MIXTO", "NO MAPEADO").
        /// </summary>
        private (string metodoPago, string metodoPagoNombre) DeterminarMetodoPagoYFecha(
            QBBillQuery.BillInfo bill,
            List<QBBillPaymentQuery.BillPaymentInfo> payments,
            Dictionary<string, PaymentMethod606AccountMapping> mapeosPorCuenta)
        {
            try
            {
                if (payments == null || payments.Count == 0)
                {
                    return ("04 - COMPRA A CREDITO", "04 - COMPRA A CREDITO");
                }

                // Construir conjunto de métodos mapeados del período consultado.
                var metodosDetectados = new List<string>();
                var nombresDetectados = new List<string>();
                // This flag is needed because an unmapped payment still yields a usable 04 code.
                // Without it, an unmapped payment could not be told apart from a payment
                // deliberately mapped to 04.
                bool hayPagoNoMapeado = false;

                foreach (var payment in payments)
                {
                    var resolucion = ResolverMetodoPagoDesdePago(payment, mapeosPorCuenta);
                    if (!string.IsNullOrWhiteSpace(resolucion.metodoDgii))
                    {
                        metodosDetectados.Add(resolucion.metodoDgii);
                    }

                    if (!resolucion.resuelto)
                    {
                        hayPagoNoMapeado = true;
                    }

                    // Names come straight from the payments, whether or not their account was
                    // mapped. They are used in the result only when every payment resolved.
                    if (!string.IsNullOrWhiteSpace(payment.PaymentMethodName))
                    {
                        nombresDetectados.Add(payment.PaymentMethodName);
                    }
                }

                // Codes are de-duplicated without regard to case. Two payments that resolve to the
                // same label in different casing count as one method, not as mixed.
                var metodosDistintos = metodosDetectados
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (metodosDistintos.Count == 0)
                {
                    // This branch is reached only when every resolution returned a blank code. It
                    // then falls back to credit purchase with the name "NO MAPEADO".
                    FileLogger.Warning($"Bill {(bill?.RefNumber ?? "(sin ref)")} sin mapeo de pago aplicable en periodo. Se asigna Compra a Credito.");
                    return ("04 - COMPRA A CREDITO", "NO MAPEADO");
                }

                if (metodosDistintos.Count > 1)
                {
                    if (hayPagoNoMapeado)
                    {
                        return ("07 - MIXTO", "NO MAPEADO");
                    }

                    return ("07 - MIXTO", "Mixto");
                }

                // Names are joined with " + " after a case-insensitive de-duplication, which keeps
                // the first spelling seen. For example, payments named "Cheque", "cheque" and
                // "Transferencia" all mapped to one code give "Cheque + Transferencia". Any
                // unmapped payment replaces the whole name with "NO MAPEADO".
                var metodoCanonico = PaymentMethod606Catalog.NormalizeOrDefault(metodosDistintos[0], "04 - COMPRA A CREDITO");
                var nombreFinal = hayPagoNoMapeado
                    ? "NO MAPEADO"
                    : (nombresDetectados.Count > 0
                        ? string.Join(" + ", nombresDetectados.Distinct(StringComparer.OrdinalIgnoreCase))
                        : metodoCanonico);

                return (metodoCanonico, nombreFinal);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error determinando método de pago: {ex.Message}");
                // Any exception while classifying falls back to credit purchase. The bill is then
                // reported as 04 instead of stopping the batch.
                return ("04 - COMPRA A CREDITO", "04 - COMPRA A CREDITO");
            }
        }

        /// <summary>
        /// Looks up a mapping using the payment's account ListID, trimmed, with no partial or name
        /// matching. resuelto is true only when a mapping exists and has a non-blank
        /// DgiiPaymentLabel. Every other case, including a null payment or a blank ListID, returns
        /// 04 with resuelto false.
        /// </summary>
        private (string metodoDgii, bool resuelto) ResolverMetodoPagoDesdePago(
            QBBillPaymentQuery.BillPaymentInfo payment,
            Dictionary<string, PaymentMethod606AccountMapping> mapeosPorCuenta)
        {
            try
            {
                if (payment == null)
                {
                    return ("04 - COMPRA A CREDITO", false);
                }

                var accountListId = (payment.PaymentAccountListID ?? string.Empty).Trim();

                if (!string.IsNullOrWhiteSpace(accountListId)
                    && mapeosPorCuenta != null
                    && mapeosPorCuenta.TryGetValue(accountListId, out var mapeoExacto)
                    && !string.IsNullOrWhiteSpace(mapeoExacto?.DgiiPaymentLabel))
                {
                    // The stored label goes through the catalog's normalizer. A label the catalog
                    // does not accept comes back as 04 but still counts as resolved.
                    return (PaymentMethod606Catalog.NormalizeOrDefault(mapeoExacto.DgiiPaymentLabel, "04 - COMPRA A CREDITO"), true);
                }

                // One warning is logged for each unmapped payment, with the account's full name
                // and ListID. This lets missing mappings be found in the log file.
                FileLogger.Warning($"Pago {payment.PaymentTxnID} sin mapeo 606 para cuenta '{payment.PaymentAccountFullName}' ({accountListId}). Se asigna Compra a Credito.");
                return ("04 - COMPRA A CREDITO", false);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error resolviendo método de pago 606: {ex.Message}");
                return ("04 - COMPRA A CREDITO", false);
            }
        }

        /// <summary>
        /// Uses the window's databaseManager when it is present and initialized, otherwise the
        /// shared helper's manager. The map is keyed by AccountListID without regard to case.
        /// Duplicate IDs that differ only in case, or a null ID, make ToDictionary throw; the catch
        /// then returns an empty map, so every payment becomes unmapped.
        /// </summary>
        private Dictionary<string, PaymentMethod606AccountMapping> CargarMapeosMetodoPago606PorCuenta()
        {
            try
            {
                var dbManager = databaseManager;
                if (dbManager == null || !dbManager.IsInitialized)
                {
                    dbManager = DatabaseAccessHelper.GetDatabaseManager();
                }

                var mapeos = dbManager.GetPaymentMethod606AccountMappings();
                return mapeos.ToDictionary(x => x.AccountListID, x => x, StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                FileLogger.Warning($"No se pudieron cargar mapeos de metodo de pago 606: {ex.Message}");
                return new Dictionary<string, PaymentMethod606AccountMapping>(StringComparer.OrdinalIgnoreCase);
            }
        }

        #endregion

        #region VALIDACIÓN DGII CON COLORES

        /// <summary>
        /// Valida RNC/Cédula - Solo verifica longitud (9 o 11 dígitos)
        /// </summary>
        private ValidationResult ValidateRNCCedula(QBBillQuery.BillInfo bill)
        {
            // On the passing path the result is returned as constructed. ValidateBill reads only
            // its Errors list, so the defaults of its other fields do not affect the final
            // outcome.
            var result = new ValidationResult();
            
            if (string.IsNullOrWhiteSpace(bill.VendorTaxID))
            {
                result.IsValid = false;
                result.Level = ValidationLevel.Error;
                result.Errors.Add("RNC/Cédula vacío");
                result.Message = "✗ RNC/Cédula vacío";
                return result;
            }

            // Dashes and spaces are removed before counting. For example, "131-12345-6" becomes
            // "131123456", 9 digits, and passes. "001-1234567-8" becomes 11 digits and also
            // passes. Any other character, such as a dot or a letter, fails the digit check.
            string cleanRNC = bill.VendorTaxID.Trim().Replace("-", "").Replace(" ", "");
            if (!cleanRNC.All(char.IsDigit) || (cleanRNC.Length != 9 && cleanRNC.Length != 11))
            {
                result.IsValid = false;
                result.Level = ValidationLevel.Error;
                result.Errors.Add("RNC/Cédula debe tener 9 o 11 dígitos");
                result.Message = "✗ RNC/Cédula debe tener 9 o 11 dígitos";
                return result;
            }

            return result;
        }

        /// <summary>
        /// Valida NCF - Solo verifica longitud (B=11, E=13)
        /// </summary>
        private ValidationResult ValidateNCFLength(QBBillQuery.BillInfo bill)
        {
            // Checks only the first letter and the total length, not the characters after the
            // prefix. Leading and trailing spaces are trimmed first. For example, "B0100000001"
            // has 11 characters and passes. "E310000000001" has 13 and passes. "B01000001" fails
            // the type-B rule.
            var result = new ValidationResult();
            
            if (string.IsNullOrWhiteSpace(bill.RefNumber))
            {
                result.IsValid = false;
                result.Level = ValidationLevel.Error;
                result.Errors.Add("NCF vacío");
                result.Message = "✗ NCF vacío";
                return result;
            }

            // StartsWith here is case-sensitive, so an NCF starting with a lowercase "b" or "e"
            // falls into the must-start-with-B-or-E error.
            string ncf = bill.RefNumber.Trim();
            
            // Validar longitud
            if (ncf.StartsWith("B"))
            {
                if (ncf.Length != 11)
                {
                    result.IsValid = false;
                    result.Level = ValidationLevel.Error;
                    result.Errors.Add("NCF tipo B debe tener 11 caracteres");
                    result.Message = "✗ NCF tipo B debe tener 11 caracteres";
                    return result;
                }
            }
            else if (ncf.StartsWith("E"))
            {
                if (ncf.Length != 13)
                {
                    result.IsValid = false;
                    result.Level = ValidationLevel.Error;
                    result.Errors.Add("NCF tipo E debe tener 13 caracteres");
                    result.Message = "✗ NCF tipo E debe tener 13 caracteres";
                    return result;
                }
            }
            else
            {
                result.IsValid = false;
                result.Level = ValidationLevel.Error;
                result.Errors.Add("NCF debe comenzar con B o E");
                result.Message = "✗ NCF debe comenzar con B o E";
                return result;
            }

            return result;
        }

        /// <summary>
        /// Valida que tenga bien o servicio indicado
        /// </summary>
        private ValidationResult ValidateBienServicio(QBBillQuery.BillInfo bill)
        {
            // A missing bien/servicio is only a warning. In ValidateBill it sets the level to
            // Warning only when the RNC and NCF checks produced no errors.
            var result = new ValidationResult();
            
            if (string.IsNullOrWhiteSpace(bill.BienServicio))
            {
                result.IsValid = false;
                result.Level = ValidationLevel.Warning;
                result.Warnings.Add("Falta tipo Bien o Servicio");
                result.Message = "⚠ Falta tipo Bien o Servicio";
                return result;
            }

            return result;
        }

        /// <summary>
        /// Ejecuta todas las validaciones y determina el color
        /// </summary>
        private ValidationResult ValidateBill(QBBillQuery.BillInfo bill)
        {
            // Errors from the RNC and NCF checks are merged, and the bien/servicio warning is kept
            // separately. For example, an empty RNC plus an NCF starting with "X" gives "✗
            // RNC/Cédula vacío; NCF debe comenzar con B o E". Any warning is left out of the
            // message once errors exist.
            var finalResult = new ValidationResult();
            
            // Ejecutar validaciones
            var rncResult = ValidateRNCCedula(bill);
            var ncfResult = ValidateNCFLength(bill);
            var bienServicioResult = ValidateBienServicio(bill);
            
            // Combinar resultados
            finalResult.Errors.AddRange(rncResult.Errors);
            finalResult.Errors.AddRange(ncfResult.Errors);
            finalResult.Warnings.AddRange(bienServicioResult.Warnings);
            
            // Determinar nivel final
            if (finalResult.Errors.Count > 0)
            {
                finalResult.IsValid = false;
                finalResult.Level = ValidationLevel.Error;
                // The first character of Message ("✗", "⚠" or "✓") is what DgCompras_LoadingRow
                // later reads to colour the row. Changing these prefixes changes the colours.
                finalResult.Message = "✗ " + string.Join("; ", finalResult.Errors);
            }
            else if (finalResult.Warnings.Count > 0)
            {
                finalResult.IsValid = false; // No es válido pero tampoco error
                finalResult.Level = ValidationLevel.Warning;
                finalResult.Message = "⚠ " + string.Join("; ", finalResult.Warnings);
            }
            else
            {
                finalResult.IsValid = true;
                finalResult.Level = ValidationLevel.Success;
                finalResult.Message = "✓ Válido";
            }
            
            return finalResult;
        }

        /// <summary>
        /// Aplica el color de fondo según el nivel de validación
        /// </summary>
        private void ApplyValidationStyle(DataGridRow row, ValidationResult validation)
        {
            try
            {
                // Sets light red, yellow or green backgrounds. A level not listed in the switch
                // leaves the row's current background as it is.
                switch (validation.Level)
                {
                    case ValidationLevel.Error:
                        // ROJO para errores (falta dato obligatorio)
                        row.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFEBEE"));
                        break;
                        
                    case ValidationLevel.Warning:
                        // AMARILLO para advertencias (falta dato opcional)
                        row.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFF9C4"));
                        break;
                        
                    case ValidationLevel.Success:
                        // VERDE para todo correcto
                        row.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E8F5E9"));
                        break;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error aplicando estilo de validación: {ex.Message}");
            }
        }

        /// <summary>
        /// Evento que se dispara cuando se carga cada fila del DataGrid
        /// </summary>
        private void DgCompras_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            try
            {
                // Runs each time the grid creates or reuses a row, including after Items.Refresh.
                // RowNumber is recomputed from the row's position, so the first visible item gets
                // 1.
                var item = e.Row.Item as QBBillQuery.BillInfo;
                if (item != null)
                {
                    // Actualizar número de línea
                    item.RowNumber = e.Row.GetIndex() + 1;
                    
                    // Aplicar estilo basado en Status
                    if (!string.IsNullOrEmpty(item.Status))
                    {
                        // The level is inferred from the Status text, not by running validation
                        // again. "✗" means error, "⚠" means warning, and any other non-empty text
                        // means success. An empty Status applies no colour at all.
                        ValidationLevel level = ValidationLevel.Success;
                        
                        if (item.Status.StartsWith("✗"))
                        {
                            level = ValidationLevel.Error;
                        }
                        else if (item.Status.StartsWith("⚠"))
                        {
                            level = ValidationLevel.Warning;
                        }
                        
                        var validation = new ValidationResult { Level = level };
                        ApplyValidationStyle(e.Row, validation);
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error en LoadingRow: {ex.Message}");
            }
        }

        /// <summary>
        /// Botón para ejecutar validación manual
        /// </summary>
        private void btnValidar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Validation needs rows that are already loaded. An empty or null list only
                // updates the status text.
                if (comprasList == null || comprasList.Count == 0)
                {
                    txtStatus.Text = "⚠ No hay datos para validar. Primero consulta las compras.";
                    return;
                }

                int errores = 0;
                int advertencias = 0;
                int correctos = 0;

                foreach (var bill in comprasList)
                {
                    var validation = ValidateBill(bill);
                    // Status is overwritten with the combined message, which replaces any earlier
                    // value. LoadingRow relies on this text for the colour.
                    bill.Status = validation.Message;
                    
                    switch (validation.Level)
                    {
                        case ValidationLevel.Error:
                            errores++;
                            break;
                        case ValidationLevel.Warning:
                            advertencias++;
                            break;
                        case ValidationLevel.Success:
                            correctos++;
                            break;
                    }
                }

                // Refrescar DataGrid para aplicar colores
                dgCompras.Items.Refresh();

                // The grid refresh before this line regenerates the rows, which fires LoadingRow
                // again so the new Status values show up as colours. The three counters always add
                // up to the number of bills.
                txtStatus.Text = $"✅ Validación completada: {errores} errores, {advertencias} advertencias, {correctos} correctos";
                System.Diagnostics.Debug.WriteLine($"Validación completada: {errores} errores, {advertencias} advertencias, {correctos} correctos");
            }
            catch (Exception ex)
            {
                txtStatus.Text = $"❌ Error durante la validación: {ex.Message}";
                System.Diagnostics.Debug.WriteLine($"Error en validación: {ex.Message}");
            }
        }

        #endregion


        #region Métodos Helper Adicionales

        /// <summary>
        /// Obtiene la cuenta contable asociada con un item de QuickBooks
        /// </summary>
        private string ObtenerCuentaDelItem(string itemListID)
        {
            // Returns an item's expense-type account full name, or "" when it has none or the
            // lookup fails. The result is cached by ListID, and so is every failure, so an item is
            // queried from QuickBooks at most once while the cache lasts.
            try
            {
                if (string.IsNullOrEmpty(itemListID))
                {
                    System.Diagnostics.Debug.WriteLine("ItemListID vacío, retornando string vacío");
                    return "";
                }

                // Verificar cache primero
                if (_itemAccountCache.ContainsKey(itemListID))
                {
                    var cachedValue = _itemAccountCache[itemListID];
                    System.Diagnostics.Debug.WriteLine($"✓ Cuenta cacheada para item {itemListID}: '{cachedValue}'");
                    return cachedValue;
                }

                System.Diagnostics.Debug.WriteLine($"🔍 Item {itemListID} NO está en caché, procediendo con consulta a QB");
                System.Diagnostics.Debug.WriteLine($"Consultando QB para obtener cuenta del item: {itemListID}");

                // Consultar QB usando el patrón estándar de la aplicación
                if (qbManager == null)
                {
                    // The empty result is cached here too. An item looked up while QuickBooks was
                    // unavailable stays blank even after a connection is made, until the cache is
                    // cleared.
                    System.Diagnostics.Debug.WriteLine("❌ ERROR: qbManager es null, no se puede consultar QB");
                    _itemAccountCache[itemListID] = "";
                    return "";
                }

                if (!qbManager.IsConnected)
                {
                    System.Diagnostics.Debug.WriteLine("❌ ERROR: qbManager no está conectado, no se puede consultar QB");
                    _itemAccountCache[itemListID] = "";
                    return "";
                }

                // Construir QBXML directamente (patrón existente)
                string requestXml = BuildItemQueryRq(itemListID);
                System.Diagnostics.Debug.WriteLine($"ItemQuery XML: {requestXml}");

                // The request is sent synchronously on the calling thread, so each uncached item
                // costs one round trip to QuickBooks.
                string responseXml = qbManager.ProcessRequest(requestXml);
                System.Diagnostics.Debug.WriteLine($"ItemQuery Response: {responseXml}");

                // Parsear respuesta para extraer cuenta
                string accountName = ParseItemResponseForAccount(responseXml);

                // Guardar en cache
                _itemAccountCache[itemListID] = accountName;

                if (!string.IsNullOrEmpty(accountName))
                {
                    System.Diagnostics.Debug.WriteLine($"✓ Cuenta obtenida para item {itemListID}: '{accountName}'");
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine($"⚠ Item {itemListID} no tiene cuenta asociada o error en consulta");
                }

                return accountName;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error obteniendo cuenta del item {itemListID}: {ex.Message}");
                // Guardar error en cache para evitar reconsultas
                _itemAccountCache[itemListID] = "";
                return "";
            }
        }

        /// <summary>
        /// Construye el QBXML para consultar un item
        /// </summary>
        private string BuildItemQueryRq(string itemListID)
        {
            // Builds a qbXML 13.0 ItemQueryRq for a single ListID with onError="continueOnError".
            // The ListID is placed into both the requestID and the ListID element exactly as
            // given.
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
                   "<?qbxml version=\"13.0\"?>\r\n" +
                   "<QBXML>\r\n" +
                   "    <QBXMLMsgsRq onError=\"continueOnError\">\r\n" +
                   $"        <ItemQueryRq requestID=\"ITEM-ACCOUNT-{itemListID}\">\r\n" +
                   $"            <ListID>{itemListID}</ListID>\r\n" +
                   "        </ItemQueryRq>\r\n" +
                   "    </QBXMLMsgsRq>\r\n" +
                   "</QBXML>";
        }

        /// <summary>
        /// Parsea la respuesta de ItemQuery para extraer cuenta
        /// </summary>
        private string ParseItemResponseForAccount(string responseXml)
        {
            try
            {
                System.Diagnostics.Debug.WriteLine("=== PARSEANDO RESPUESTA DEL ITEM ===");
                System.Diagnostics.Debug.WriteLine($"XML Response completo: {responseXml}");

                // LoadXml throws on an empty or malformed response. The catch below turns that
                // into "".
                var doc = new System.Xml.XmlDocument();
                doc.LoadXml(responseXml);

                // Buscar nodes de Item
                var itemNodes = doc.SelectNodes("//ItemRet | //ItemNonInventoryRet | //ItemInventoryRet | //ItemServiceRet");

                // Item records of several types are searched at once. The first item node that has
                // any accepted account decides the result.
                System.Diagnostics.Debug.WriteLine($"Item nodes encontrados: {itemNodes?.Count ?? 0}");

                if (itemNodes == null || itemNodes.Count == 0)
                {
                    System.Diagnostics.Debug.WriteLine("No se encontraron nodos Item en respuesta");
                    
                    // Verificar si hay error
                    var errorNodes = doc.SelectNodes("//statusCode");
                    // When no item came back, the statusCode values are logged to help explain
                    // why. The method still returns "".
                    if (errorNodes != null && errorNodes.Count > 0)
                    {
                        foreach (System.Xml.XmlNode errorNode in errorNodes)
                        {
                            System.Diagnostics.Debug.WriteLine($"Error en respuesta ItemQuery: {errorNode.InnerText}");
                        }
                    }
                    
                    return "";
                }

                foreach (System.Xml.XmlNode itemNode in itemNodes)
                {
                    System.Diagnostics.Debug.WriteLine($"Procesando Item Node: {itemNode.OuterXml}");

                    // SIEMPRE priorizar la cuenta de gasto (ExpenseAccountRef o COGSAccountRef)
                    // NO usar IncomeAccountRef para items de compra
                    var expenseAccountNode = itemNode.SelectSingleNode("SalesAndPurchase/ExpenseAccountRef/FullName");
                    // The account paths are read relative to each item node. The asset and income
                    // accounts are read only for logging and are never returned.
                    var cogsAccountNode = itemNode.SelectSingleNode("COGSAccountRef/FullName");
                    var expenseAccountNode2 = itemNode.SelectSingleNode("ExpenseAccountRef/FullName");
                    var assetAccountNode = itemNode.SelectSingleNode("AssetAccountRef/FullName");
                    var incomeAccountNode = itemNode.SelectSingleNode("IncomeAccountRef/FullName");

                    string expenseAccount = expenseAccountNode?.InnerText ?? "";
                    string cogsAccount = cogsAccountNode?.InnerText ?? "";
                    string expenseAccount2 = expenseAccountNode2?.InnerText ?? "";
                    string assetAccount = assetAccountNode?.InnerText ?? "";
                    string incomeAccount = incomeAccountNode?.InnerText ?? "";

                    System.Diagnostics.Debug.WriteLine($"  COGSAccountRef: '{cogsAccount}'");
                    System.Diagnostics.Debug.WriteLine($"  ExpenseAccountRef: '{expenseAccount2}'");
                    System.Diagnostics.Debug.WriteLine($"  ExpenseAccountRef en SalesAndPurchase: '{expenseAccount}'");
                    System.Diagnostics.Debug.WriteLine($"  AssetAccountRef: '{assetAccount}'");
                    System.Diagnostics.Debug.WriteLine($"  IncomeAccountRef: '{incomeAccount}'");

                    // PRIORIDAD 1: ExpenseAccountRef en SalesAndPurchase (para servicios de compra)
                    if (!string.IsNullOrEmpty(expenseAccount))
                    {
                        System.Diagnostics.Debug.WriteLine($"✓ Expense Account en SalesAndPurchase encontrada: '{expenseAccount}'");
                        return expenseAccount;
                    }
                    
                    // PRIORIDAD 2: COGSAccountRef (para productos/inventario)
                    if (!string.IsNullOrEmpty(cogsAccount))
                    {
                        System.Diagnostics.Debug.WriteLine($"✓ COGS Account encontrada: '{cogsAccount}'");
                        return cogsAccount;
                    }
                    
                    // PRIORIDAD 3: ExpenseAccountRef directo
                    if (!string.IsNullOrEmpty(expenseAccount2))
                    {
                        System.Diagnostics.Debug.WriteLine($"✓ Expense Account encontrada: '{expenseAccount2}'");
                        return expenseAccount2;
                    }
                    
                    System.Diagnostics.Debug.WriteLine("⚠ Item no tiene COGSAccountRef ni ExpenseAccountRef configurado");
                }

                return "";
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error parseando respuesta del item: {ex.Message}");
                System.Diagnostics.Debug.WriteLine($"Stack trace: {ex.StackTrace}");
                return "";
            }
        }

        #endregion      

        private void UpdateProgress(int percentage, string message)
        {
            // Marshals onto the window's dispatcher, so callers on worker threads can report
            // progress. percentage is written to the bar and to the label as given, without
            // clamping.
            Dispatcher.Invoke(() => {
                progressBar.Value = percentage;
                txtPercentage.Text = $"{percentage}%";
                txtProgress.Text = message;
                
                // Log del progreso para debugging
                System.Diagnostics.Debug.WriteLine($"🔄 Progreso {percentage}%: {message}");
                
                // Forzar actualización de la UI
                try
                {
                    // DoEvents pumps pending messages so the bar and labels repaint while the
                    // caller keeps working. If it throws, an empty synchronous Invoke takes its
                    // place.
                    System.Windows.Forms.Application.DoEvents();
                }
                catch
                {
                    // Fallback: usar Dispatcher si Application.DoEvents no está disponible
                    Dispatcher.Invoke(() => { });
                }
            });
        }

        private async Task ConsultarDesdeQuickBooks(int mes, int ano)
        {
            // Queries only when the window's isConnected flag is set. Otherwise it warns and
            // returns, leaving the grid and buttons unchanged.
            if (!isConnected)
            {
                MessageBox.Show("No hay conexión activa con QuickBooks. Conecte desde la ventana principal primero.", 
                              "Conexión Requerida", 
                              MessageBoxButton.OK, 
                              MessageBoxImage.Warning);
                return;
            }
            
            // Clearing this flag marks the grid contents as coming from QuickBooks, not from saved
            // data.
            IsViendoDesdeBD = false;
            
            DateTime fromDate = new DateTime(ano, mes, 1);
            // The range covers the whole month. The first of the next month minus one day is the
            // last day of this month, so mes = 4 gives day 1 to day 30 and mes = 2 gives day 28 or
            // 29. toDate keeps a midnight time.
            DateTime toDate = fromDate.AddMonths(1).AddDays(-1);

            await QueryCompras(fromDate, toDate, mes, ano);
            
            // Habilitar guardar y exportar después de consulta exitosa
            btnGuardarBD.IsEnabled = true;
            // These buttons are enabled only after QueryCompras finishes without throwing. They
            // are not enabled while the query is still running.
            btnExportExcel.IsEnabled = btnExportComoGrid.IsEnabled = btnExportTxtDgii.IsEnabled = true;
        }
        
        private void CargarFormato606DesdeBD(int mes, int ano)
        {
            // The outer finally re-enables the query button on every path, including the no-data
            // message and the error dialog.
            try
            {
                try
                {
                    txtStatus.Text = $"Cargando datos guardados para {GetMonthName(mes)} {ano}...";
                    btnQuery.IsEnabled = false;
                    
                    // comprasList is replaced by the loaded result before it is checked. This
                    // happens even when the period has no saved rows.
                    comprasList = databaseManager.GetFormato606Facturas(mes, ano);
                    
                    if (comprasList != null && comprasList.Any())
                    {
                        // The flag, the save and export buttons are set only when rows came back. An empty
                        // period shows a message instead.
                        IsViendoDesdeBD = true;
                        RefreshComprasGridView();
                        // The grid is rebound and the combo boxes configured after comprasList is
                        // set, so both read the loaded rows.
                        ConfigurarComboBoxes();
                        btnGuardarBD.IsEnabled = true;
                        btnExportExcel.IsEnabled = btnExportComoGrid.IsEnabled = btnExportTxtDgii.IsEnabled = true;
                        txtStatus.Text = $"💾 Datos cargados desde BD: {comprasList.Count} compras para {GetMonthName(mes)} {ano}";
                    }
                    else
                    {
                        MessageBox.Show($"No se encontraron datos guardados para {GetMonthName(mes)} {ano}.", 
                            "Sin datos", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error cargando datos desde BD:\n{ex.Message}", 
                        "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            finally
            {
                btnQuery.IsEnabled = true;
            }
        }
        
        private void btnGuardarBD_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Saving needs at least one row. A null or empty list only shows a warning.
                if (comprasList == null || !comprasList.Any())
                {
                    MessageBox.Show("No hay datos para guardar.", 
                        "Sin datos", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                
                var result = MessageBox.Show(
                    $"¿Está seguro de que desea guardar los datos en la base de datos?\n\n" +
                    $"Período: {GetMonthName(PeriodoActualMes)} {PeriodoActualAno}\n" +
                    $"Total compras: {comprasList.Count}\n\n" +
                    $"Si ya existe un período guardado, será sobrescrito.",
                    "Confirmar Guardado", 
                    MessageBoxButton.YesNo, 
                    MessageBoxImage.Question);
                
                if (result == MessageBoxResult.Yes)
                {
                    // Runs only after the Yes answer. The period written is PeriodoActualMes and
                    // PeriodoActualAno as they are at click time, and the dialog above tells the
                    // user that existing data for that period will be overwritten.
                    databaseManager.SaveFormato606Data(PeriodoActualMes, PeriodoActualAno, comprasList);
                    
                    MessageBox.Show(
                        $"✅ Datos guardados exitosamente.\n\n" +
                        $"Período: {PeriodoActualMes}/{PeriodoActualAno}\n" +
                        $"Total compras: {comprasList.Count}",
                        "Guardado Exitoso", 
                        MessageBoxButton.OK, 
                        MessageBoxImage.Information);
                    
                    txtStatus.Text = $"✅ Datos guardados en BD para {PeriodoActualMes}/{PeriodoActualAno}";
                }
            }
            catch (Exception ex)
            {
                // Any exception from the save is shown in a dialog. In that case the success
                // message and status text are not shown.
                MessageBox.Show($"Error guardando datos:\n{ex.Message}", 
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        

    }
}
