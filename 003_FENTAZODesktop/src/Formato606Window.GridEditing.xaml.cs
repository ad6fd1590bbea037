/*
 * Handles editing and row actions for the purchases grid dgCompras, whose rows are BillInfo
 * objects held in comprasList. Cell edits write the chosen classification or date into the row,
 * spread Tipo Bienes/Servicios and Bien/Servicio to every other row that EsLaMismaCuenta judges to
 * be the same account, and trigger recalculation of amounts or ITBIS. Payment dates for bills with
 * retentions go through a copy, apply and write-back cycle: bills become Fiscal state records,
 * Formato606PaymentDateRules adjusts them, changed dates are copied back, and
 * MostrarGuiaAjustesFechaPago reports the returned adjustments. A manual edit of Fecha Pago sets
 * PaymentDateIsManual, which is handed to those rules. Context actions delete and renumber rows,
 * open a bill in QuickBooks through a qbXML request on qbManager, copy identifiers to the
 * clipboard, and fill a Word retention-letter template from company settings read through
 * databaseManager.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using FENTAZO_Desktop.QBSDK;
using FENTAZO_Desktop.Fiscal;
using System.Diagnostics;
using static FENTAZO_Desktop.QBSDK.QBBillQuery;

namespace FENTAZO_Desktop
{
    public partial class Formato606Window : Window
    {
        // === MÉTODO PARA ACTUALIZAR TIPO B/S Y BIEN/SERVICIO CUANDO SE EDITAN ===
        private void dgCompras_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // The try covers only the synchronous part of the handler; the ITBIS recalculation
            // queued below runs later on the dispatcher, so its exceptions are not caught here.
            // Any other failure is written to the debug output and shown in a message box.
            try
            {
                // A cancelled edit leaves the row untouched, so nothing is read from the editor
                // and nothing is propagated to other rows.
                if (e.EditAction == DataGridEditAction.Cancel)
                    return;

                // Rows whose item is not a BillInfo are ignored.
                var bill = e.Row.Item as BillInfo;
                if (bill == null)
                    return;

                // The branch is chosen by the visible header text, so renaming a column header
                // changes which branch runs; a null header becomes "" and matches none of them.
                string columnHeader = e.Column.Header?.ToString() ?? "";
                Debug.WriteLine($"=== EDITANDO CELDA: {columnHeader} ===");

                if (columnHeader == "Tipo Bienes/Servicios")
                {
                    // CellEditEnding fires before the binding commits, so the new choice is read
                    // from the editing ComboBox and written to the bill directly. If the ComboBox
                    // has no selection, the row keeps its old value and no propagation or account
                    // update happens.
                    var comboBox = e.EditingElement as ComboBox;
                    if (comboBox != null && comboBox.SelectedItem != null)
                    {
                        string valorAnterior = bill.TipoBienesServicios;
                        string nuevoValor = comboBox.SelectedItem.ToString();
                        // The edited row is set here, and the propagation call below sets every
                        // other row judged to be the same account, so all lines of that account
                        // end up with the same classification.
                        bill.TipoBienesServicios = nuevoValor;
                        Debug.WriteLine($"Tipo Bienes/Servicios cambiado de '{valorAnterior}' a '{nuevoValor}' para bill {bill.RefNumber}");

                        // ⚠️ CLAVE: Actualizar TODAS las otras líneas con la misma cuenta
                        ActualizarOtrasLineasMismaCuenta(bill, "TipoBienesServicios", nuevoValor);

                        // Actualizar configuración de cuenta si hay cuenta
                        ActualizarConfiguracionCuenta(bill);
                    }
                }
                else if (columnHeader == "Bien/Servicio")
                {
                    // Same flow as the type column, with one more step:
                    // RecalcularMontosBienesServicios runs last, after the new value has spread to
                    // every matching row, so it works on lines that already carry the new
                    // classification.
                    var comboBox = e.EditingElement as ComboBox;
                    if (comboBox != null && comboBox.SelectedItem != null)
                    {
                        string valorAnterior = bill.BienServicio;
                        string nuevoValor = comboBox.SelectedItem.ToString();
                        bill.BienServicio = nuevoValor;
                        Debug.WriteLine($"Bien/Servicio cambiado de '{valorAnterior}' a '{nuevoValor}' para bill {bill.RefNumber}");

                        // ⚠️ CLAVE: Actualizar TODAS las otras líneas con la misma cuenta
                        ActualizarOtrasLineasMismaCuenta(bill, "BienServicio", nuevoValor);

                        // Actualizar configuración de cuenta si hay cuenta
                        ActualizarConfiguracionCuenta(bill);

                        // Recalcular montos del grupo de Bienes/Servicios
                        RecalcularMontosBienesServicios(bill);
                    }
                }
                // === Recalcular ITBIS paridad al editar ITBIS Facturado o ITBIS Costo ===
                else if (columnHeader == "ITBIS Facturado" || columnHeader == "ITBIS Costo")
                {
                    // The recalculation is queued at Background priority so it runs after the grid
                    // has committed the typed amount into the bill; running it now would read the
                    // previous value, and WPF does not allow Items.Refresh while an edit
                    // transaction is still open.
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        RecalcularITBISAdvance(bill);
                        // Refresh re-reads every row so values changed by the recalculation appear
                        // without another edit.
                        dgCompras.Items.Refresh();
                    }), System.Windows.Threading.DispatcherPriority.Background);
                }
                else if (columnHeader == "Fecha Pago")
                {
                    // El usuario acaba de corregir la fecha a mano: respetarla y no volver a ajustarla.
                    var datePicker = e.EditingElement as DatePicker;
                    // If the editor is not a DatePicker the stored date stays as it was, but the
                    // row is still marked as manual below.
                    if (datePicker != null)
                    {
                        // A cleared picker is stored as DateTime.MinValue, the value this code
                        // treats as an empty payment date; the debug line below prints it as
                        // "(vacía)".
                        bill.PaymentDate = datePicker.SelectedDate.HasValue
                            ? datePicker.SelectedDate.Value.Date
                            : DateTime.MinValue;
                    }

                    // This flag is copied as PaymentDateIsManual into each state built by
                    // AplicarReglasFechaPagoConRetencion, which is how the user's date reaches the
                    // payment-date rules.
                    bill.PaymentDateIsManual = true;
                    Debug.WriteLine($"Fecha Pago editada manualmente en {bill.RefNumber}: " +
                        $"{(bill.PaymentDate == DateTime.MinValue ? "(vacía)" : bill.PaymentDate.ToString("yyyy-MM-dd"))}");
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error en CellEditEnding: {ex.Message}");
                MessageBox.Show($"Error al actualizar: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // === FECHA DE PAGO CON RETENCIÓN (OBLIGATORIA EN 606; GUÍA DGII) ===
        // Si una factura tiene retención ITBIS y a la Fecha Pago le falta o es
        // anterior a la Fecha Comprobante, el Formato de Envío queda inválido y
        // la DGII no deja cargarlo. Aquí se ajusta solo cuando es obligatorio y
        // se avisa; la celda sigue siendo editable a mano y, si se corrige, el
        // usuario prevalece (PaymentDateIsManual).
        private static Fiscal.Formato606PaymentDateAdjustments AplicarReglasFechaPagoConRetencion(
            List<BillInfo> bills)
        {
            // Null or empty input returns a new, empty adjustments object rather than null, so
            // callers always get a result they can pass on.
            if (bills == null || bills.Count == 0)
            {
                return new Fiscal.Formato606PaymentDateAdjustments();
            }

            // Each non-null bill is copied into a plain state record so the fiscal rules work on
            // values rather than on the grid objects; byKey maps each state's key back to its bill
            // for the write-back.
            var states = new List<Fiscal.Formato606PaymentDateState>(bills.Count);
            var byKey = new Dictionary<string, BillInfo>(StringComparer.Ordinal);

            for (int index = 0; index < bills.Count; index++)
            {
                BillInfo bill = bills[index];
                // Null entries are skipped but still use up an index, so generated keys keep each
                // bill's position in the original list.
                if (bill == null)
                {
                    continue;
                }

                // Bills without a TxnID get a positional key; for example a bill at index 4 with
                // an empty TxnID is keyed "IDX-4".
                string key = string.IsNullOrEmpty(bill.TxnID) ? "IDX-" + index.ToString() : bill.TxnID;
                byKey[key] = bill;

                // DisplayRef is only used for the user message and falls back to the NCF when
                // RefNumber is blank.
                states.Add(new Fiscal.Formato606PaymentDateState
                {
                    Key = key,
                    DisplayRef = !string.IsNullOrWhiteSpace(bill.RefNumber) ? bill.RefNumber : bill.NCF,
                    DocumentDate = bill.DocumentDate,
                    TxnDate = bill.TxnDate,
                    PaymentDate = bill.PaymentDate,
                    ItbisRetained = bill.ITBISRetained,
                    IsrRetentionAmount = bill.ISRRetentionAmount,
                    PaymentDateIsManual = bill.PaymentDateIsManual
                });
            }

            // After Apply the code reads Reason and PaymentDate back from each state, so those
            // fields carry each row's outcome, while the returned object holds the counts and
            // items shown to the user.
            Fiscal.Formato606PaymentDateAdjustments adjustments =
                Fiscal.Formato606PaymentDateRules.Apply(states);

            foreach (Fiscal.Formato606PaymentDateState state in states)
            {
                // States whose Reason is None are never written back, so their bills keep the
                // dates they had.
                if (state.Reason == Fiscal.Formato606PaymentDateAdjustReason.None)
                {
                    continue;
                }

                BillInfo bill;
                if (byKey.TryGetValue(state.Key, out bill))
                {
                    // Only PaymentDate is copied back; PaymentDateIsManual and every other bill
                    // field are left as they were.
                    bill.PaymentDate = state.PaymentDate;
                }
            }

            return adjustments;
        }

        /// <summary>
        /// Shows nothing when the adjustments are null or report no changes, so it can be called
        /// after every rule pass.
        /// </summary>
        private void MostrarGuiaAjustesFechaPago(Fiscal.Formato606PaymentDateAdjustments adjustments)
        {
            if (adjustments == null || !adjustments.HasAdjustments)
            {
                return;
            }

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine("Se ajustó la fecha de pago en facturas con retención (ITBIS o ISR), para evitar errores al cargar el Formato de Envío DGII:");
            sb.AppendLine();

            // Each summary bullet appears only when its count is positive.
            if (adjustments.MissingPaymentDateCount > 0)
            {
                sb.AppendLine("• " + adjustments.MissingPaymentDateCount.ToString() + " sin fecha de pago → se usó la del comprobante.");
            }

            if (adjustments.PaymentBeforeDocumentCount > 0)
            {
                sb.AppendLine("• " + adjustments.PaymentBeforeDocumentCount.ToString() + " con pago anterior al comprobante (anticipo) → se igualó al comprobante.");
            }

            sb.AppendLine();
            sb.AppendLine("Puede corregir cualquier fecha a mano en la columna «Fecha Pago» del grid; su edición tiene prioridad y no se vuelve a pisar automáticamente.");
            sb.AppendLine();
            sb.AppendLine("Detalle (máx. 15):");

            // The detail list is capped at 15 lines. The test runs before each item, so with 20
            // items 15 are printed followed by "… y 5 más.", while exactly 15 items print all of
            // them with no tail line.
            int shown = 0;
            foreach (Fiscal.Formato606PaymentDateAdjustmentItem item in adjustments.Items)
            {
                if (shown >= 15)
                {
                    sb.AppendLine("… y " + (adjustments.Items.Count - shown).ToString() + " más.");
                    break;
                }

                // The previous date is checked with the rules' own IsMissingPaymentDate, so an
                // empty date prints as "(vacía)" instead of a formatted minimum date.
                string before = Fiscal.Formato606PaymentDateRules.IsMissingPaymentDate(item.PreviousPaymentDate)
                    ? "(vacía)"
                    : item.PreviousPaymentDate.ToString("yyyy-MM-dd");

                sb.AppendLine("- " + item.DisplayRef + ": " + before + " → " +
                              item.NewPaymentDate.ToString("yyyy-MM-dd") + " (" +
                              Fiscal.Formato606PaymentDateRules.DescribeReason(item.Reason) + ")");
                shown++;
            }

            MessageBox.Show(sb.ToString(),
                "Guía: fecha de pago con retención",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        /// <summary>
        /// Dos líneas son de la misma cuenta si coinciden sus ListID visibles;
        /// si ninguna tiene ListID, se compara el nombre de la cuenta.
        /// </summary>
        private static bool EsLaMismaCuenta(BillInfo left, BillInfo right)
        {
            // Null on either side never matches, so a null row is never changed by propagation.
            if (left == null || right == null)
                return false;

            string leftAccountId = ListIdVisible(left);
            string rightAccountId = ListIdVisible(right);

            // When both rows resolve an account ID, the IDs alone decide, compared
            // case-insensitively after ListIdVisible trims them.
            if (leftAccountId.Length > 0 && rightAccountId.Length > 0)
                return string.Equals(leftAccountId, rightAccountId, StringComparison.OrdinalIgnoreCase);

            // If only one row has an ID the rows count as different accounts, even when their
            // account names are equal.
            if (leftAccountId.Length > 0 || rightAccountId.Length > 0)
                return false;

            // Only when neither row has an ID does the account name decide; null names count as
            // "", so two rows with no account and no ID compare equal.
            return string.Equals(left.Account ?? "", right.Account ?? "",
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Resolves a row's account ID: the row's own AccountListID first, then the first journal
        /// entry whose Cuenta equals the row's Account ignoring case and carries an ID; otherwise
        /// "".
        /// </summary>
        private static string ListIdVisible(BillInfo bill)
        {
            if (bill == null)
                return "";

            if (!string.IsNullOrWhiteSpace(bill.AccountListID))
                return bill.AccountListID.Trim();

            // Without journal entries or an account name there is nothing to match an entry
            // against.
            if (bill.JournalEntries == null || string.IsNullOrWhiteSpace(bill.Account))
                return "";

            foreach (BillJournalEntry entry in bill.JournalEntries)
            {
                if (entry == null || string.IsNullOrWhiteSpace(entry.AccountListID))
                    continue;

                // Example: Account "Gastos de oficina" with entries ("Banco", ID A) and ("gastos
                // de oficina", ID B) resolves to B, because the first entry's name differs and the
                // match ignores case.
                if (string.Equals(entry.Cuenta, bill.Account, StringComparison.OrdinalIgnoreCase))
                    return entry.AccountListID.Trim();
            }

            return "";
        }

        /// <summary>
        /// === MÉTODO PARA ACTUALIZAR OTRAS LÍNEAS CON LA MISMA CUENTA ===
        /// Cuando el usuario cambia TipoBienesServicios o BienServicio en una cuenta,
        /// DEBE actualizarse en TODAS las otras líneas que tengan la MISMA cuenta.
        /// Ejemplo: Si Cuenta1110 tiene 2 registros y el usuario cambia el tipo en el primero,
        /// el segundo debe cambiar automáticamente también.
        /// </summary>
        private void ActualizarOtrasLineasMismaCuenta(BillInfo billEditado, string campoModificado, string nuevoValor)
        {
            try
            {
                // A null or empty account name stops propagation, whatever AccountListID the row
                // has.
                if (string.IsNullOrEmpty(billEditado.Account))
                {
                    Debug.WriteLine($"⚠ No se puede actualizar otras líneas: la cuenta está vacía");
                    return;
                }

                // Only the edited row itself is skipped, by reference, so other rows sharing its
                // TxnID are still updated.
                int lineasActualizadas = 0;

                // Buscar y actualizar todas las otras líneas con la misma cuenta
                foreach (var bill in comprasList)
                {
                    // Saltar la línea que se está editando
                    if (ReferenceEquals(bill, billEditado))
                        continue;

                    // Si tiene la misma cuenta, actualizar el campo
                    if (EsLaMismaCuenta(bill, billEditado))
                    {
                        // Only the two field names passed by dgCompras_CellEditEnding are
                        // recognised; any other string changes nothing and leaves the count at
                        // zero.
                        if (campoModificado == "TipoBienesServicios")
                        {
                            bill.TipoBienesServicios = nuevoValor;
                            lineasActualizadas++;
                        }
                        else if (campoModificado == "BienServicio")
                        {
                            bill.BienServicio = nuevoValor;
                            lineasActualizadas++;
                        }
                    }
                }

                // Logging happens only when at least one other row changed.
                if (lineasActualizadas > 0)
                {
                    Debug.WriteLine($"✓ Actualizadas {lineasActualizadas} líneas adicionales con la cuenta '{billEditado.Account}'");
                    // The same message also goes to FileLogger, so propagation can be traced
                    // outside the debugger.
                    FileLogger.Info($"✓ Actualizadas {lineasActualizadas} líneas adicionales con la cuenta '{billEditado.Account}'");
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so dgCompras_CellEditEnding still goes on to
                // ActualizarConfiguracionCuenta, and rows updated before the failure keep their
                // new value.
                Debug.WriteLine($"Error actualizando otras líneas: {ex.Message}");
            }
        }

        private void dgCompras_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // With several rows selected, SelectedItem is the first selected row, and both the
            // status line and the QuickBooks button follow it.
            var selectedBill = dgCompras.SelectedItem as BillInfo;
            if (selectedBill != null)
            {
                // {2:C} formats the total with the current culture's currency format.
                txtStatus.Text = string.Format("Compra seleccionada: {0} - {1} - Total: {2:C}",
                    selectedBill.RefNumber,
                    selectedBill.VendorFullName,
                    selectedBill.TotalInvoicedAmount);

                // The button is enabled only while a BillInfo row is selected, which is the same
                // check btnViewInQB_Click makes.
                btnViewInQB.IsEnabled = true;
            }
            else
            {
                btnViewInQB.IsEnabled = false;
            }
        }

        /// <summary>
        /// === MANEJADOR PARA CLICK DERECHO EN DATAGRID ===
        /// </summary>
        private void dgCompras_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
        }

        /// <summary>
        /// === MENU ITEM: Eliminar Línea(s) Seleccionada(s) ===
        /// </summary>
        private void MenuItem_DeleteLine_Click(object sender, RoutedEventArgs e)
        {
            // The selection is copied into a list first, because removing rows from comprasList
            // can change dgCompras.SelectedItems while it is being enumerated.
            try
            {
                // Obtener la(s) selección(es) actual(es)
                var selectedItems = dgCompras.SelectedItems.Cast<BillInfo>().ToList();

                if (selectedItems.Count == 0)
                {
                    MessageBox.Show("Por favor seleccione una o más compras para eliminar.", 
                        "Sin selección",
                        MessageBoxButton.OK, 
                        MessageBoxImage.Warning);
                    return;
                }

                // Construir mensaje de confirmación
                string mensaje;
                // One row shows vendor and amount; several show only the count and the summed
                // TotalInvoicedAmount, e.g. rows of 1,000 and 250 show 1,250 in currency format.
                if (selectedItems.Count == 1)
                {
                    var bill = selectedItems[0];
                    mensaje = $"¿Está seguro de que desea eliminar esta compra?\n\n" +
                             $"Proveedor: {bill.VendorFullName}\n" +
                             $"Monto: {bill.TotalInvoicedAmount:C}";
                }
                else
                {
                    decimal montoTotal = selectedItems.Sum(b => b.TotalInvoicedAmount);
                    mensaje = $"¿Está seguro de que desea eliminar {selectedItems.Count} compras?\n\n" +
                             $"Monto total: {montoTotal:C}";
                }

                // CONFIRMACIÓN antes de eliminar
                var result = MessageBox.Show(mensaje,
                    "Confirmar Eliminación",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                // Answering No leaves the list and the grid untouched.
                if (result == MessageBoxResult.Yes)
                {
                    // Eliminar todas las compras seleccionadas
                    foreach (var bill in selectedItems)
                    {
                        comprasList.Remove(bill);
                    }

                    // Renumerar las filas
                    for (int i = 0; i < comprasList.Count; i++)
                    {
                        // Renumbering keeps RowNumber contiguous from 1; deleting row 2 of 4 turns
                        // rows 1, 3 and 4 into 1, 2 and 3.
                        comprasList[i].RowNumber = i + 1;
                    }

                    // Refrescar la vista
                    RefreshComprasGridView();
                    
                    // Reconfigurar comboboxes
                    ConfigurarComboBoxes();

                    // Mensaje de confirmación
                    if (selectedItems.Count == 1)
                    {
                        // The count shown is comprasList.Count after the removal.
                        txtStatus.Text = string.Format("🗑️ Compra eliminada. Total: {0} compras", comprasList.Count);
                    }
                    else
                    {
                        txtStatus.Text = string.Format("🗑️ {0} compras eliminadas. Total: {1} compras", 
                            selectedItems.Count, comprasList.Count);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error eliminando compras:\n{ex.Message}", "Error", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// === HANDLER DEL BOTÓN "VIEW IN QUICK BOOKS" ===
        /// </summary>
        private void btnViewInQB_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var selectedBill = dgCompras.SelectedItem as BillInfo;
                if (selectedBill != null)
                {
                    // ViewBillInQuickBooks has its own catch, so this outer one mainly covers the
                    // selection step; the context-menu item reaches this same path.
                    ViewBillInQuickBooks(selectedBill);
                }
                else
                {
                    MessageBox.Show("Por favor, seleccione una compra para ver en QuickBooks.",
                        "Selección Requerida", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error abriendo compra en QuickBooks:\n{ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// === MENÚ CONTEXTUAL: VER EN QUICKBOOKS ===
        /// </summary>
        private void MenuItem_ViewInQB_Click(object sender, RoutedEventArgs e)
        {
            // Reutilizar el mismo comportamiento del botón - ahora trabaja con la LÍNEA seleccionada
            btnViewInQB_Click(sender, e);
        }

        /// <summary>
        /// === VISUALIZAR COMPRA EN QUICKBOOKS ===
        /// </summary>
        private void ViewBillInQuickBooks(BillInfo bill)
        {
            try
            {
                // Without a connected QuickBooks session no request is sent.
                if (qbManager == null || !qbManager.IsConnected)
                {
                    MessageBox.Show("No hay conexión con QuickBooks.",
                        "Sin conexión", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The qbXML TxnDisplayModRq asks QuickBooks to open the Bill with this TxnID in
                // its own window, and stopOnError stops processing at the first failing request.
                // string.Format fills {0}, which works because the template has no other braces.
                string queryRequest = @"<?xml version=""1.0"" encoding=""utf-8""?>
                    <?qbxml version=""13.0""?>
                    <QBXML>
                        <QBXMLMsgsRq onError=""stopOnError"">
                            <TxnDisplayModRq>
                                <TxnDisplayModType>Bill</TxnDisplayModType>
                                <TxnID>{0}</TxnID>
                            </TxnDisplayModRq>
                        </QBXMLMsgsRq>
                    </QBXML>";

                // The TxnID is XML-escaped before insertion so characters such as & or < keep the
                // request well-formed.
                queryRequest = string.Format(queryRequest, System.Security.SecurityElement.Escape(bill.TxnID));
                string result = qbManager.ProcessRequest(queryRequest);

                // Success is judged by finding statusCode="0" anywhere in the response text; any
                // other response shows the error box.
                if (result.Contains("statusCode=\"0\""))
                {
                    txtStatus.Text = "✅ Compra abierta en QuickBooks: " + bill.RefNumber;
                }
                else
                {
                    MessageBox.Show("No se pudo abrir la compra en QuickBooks.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error al abrir compra en QuickBooks:\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// === COPIAR TXNID ===
        /// </summary>
        private void MenuItem_CopyTxnID_Click(object sender, RoutedEventArgs e)
        {
            var selectedBill = dgCompras.SelectedItem as BillInfo;
            if (selectedBill != null)
            {
                // Clipboard.SetText rejects null, hence the empty-string fallback; the status line
                // then shows no ID.
                System.Windows.Clipboard.SetText(selectedBill.TxnID ?? string.Empty);
                txtStatus.Text = "📋 TxnID copiado: " + selectedBill.TxnID;
            }
        }

        /// <summary>
        /// === COPIAR NÚMERO DE REFERENCIA ===
        /// </summary>
        private void MenuItem_CopyRefNumber_Click(object sender, RoutedEventArgs e)
        {
            var selectedBill = dgCompras.SelectedItem as BillInfo;
            if (selectedBill != null)
            {
                System.Windows.Clipboard.SetText(selectedBill.RefNumber);
                txtStatus.Text = "📋 Número de referencia copiado: " + selectedBill.RefNumber;
            }
        }

        /// <summary>
        /// === GENERAR CARTA DE RETENCIÓN ISR PARA COMPRA SELECCIONADA ===
        /// </summary>
        private void MenuItem_GenerateRetentionLetter_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var selectedBill = dgCompras.SelectedItem as BillInfo;

                if (selectedBill == null)
                {
                    MessageBox.Show("Por favor seleccione una compra para generar la carta de retención.",
                        "Sin selección", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Verificar que tenga retenciones (ISR/ITBIS)
                bool tieneRetenciones = selectedBill.ISRRetentionAmount > 0 || selectedBill.ITBISRetained > 0;

                // A letter is allowed when either the ISR or the ITBIS retention is positive; zero
                // on both counts as no retention.
                if (!tieneRetenciones)
                {
                    MessageBox.Show(
                        "Esta compra no tiene retenciones aplicadas.\n\n" +
                        "Solo se pueden generar cartas de retención para compras que tengan:\n" +
                        "• Retención ISR (ISRRetentionAmount > 0)\n" +
                        "• Retención ITBIS (ITBISRetained > 0)",
                        "Sin retenciones",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                // Verificar que tenemos DatabaseManager
                if (databaseManager == null)
                {
                    MessageBox.Show("Error: DatabaseManager no está disponible.", "Error de configuración",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Obtener configuraciones de empresa y plantilla
                var companySettings = databaseManager.GetAllCompanySettings();
                // The template path comes from the RetentionLetter_TemplatePath setting,
                // defaulting to "" so a missing setting lands in the not-configured branch below.
                string templatePath = databaseManager.GetCompanySetting("RetentionLetter_TemplatePath", "");

                // A configured path whose file no longer exists is handled the same way as no
                // path.
                if (string.IsNullOrEmpty(templatePath) || !System.IO.File.Exists(templatePath))
                {
                    var result = MessageBox.Show(
                        "No hay plantilla de carta de retención configurada.\n\n" +
                        "¿Desea abrir la configuración de empresa para configurar una plantilla?",
                        "Plantilla no configurada",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);

                    if (result == MessageBoxResult.Yes)
                    {
                        // Abrir configuración de empresa
                        var settingsWindow = new CompanySettingsWindow(databaseManager);
                        settingsWindow.Owner = this;
                        settingsWindow.ShowDialog();
                    }
                    // The method returns even after the settings window closes, so the user must
                    // start the letter again once a template is set.
                    return;
                }

                // Crear diccionario de reemplazo con datos de la compra y empresa
                var replacements = BuildReplacementDictionary(selectedBill, companySettings);

                // Generar nombre de archivo sugerido
                string suggestedFileName = $"Carta_Retencion_{selectedBill.VendorTaxID}_{selectedBill.RefNumber}_{DateTime.Now:yyyyMMdd}.docx";

                // Solicitar ubicación de guardado al usuario
                var saveDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "Guardar Carta de Retención",
                    Filter = "Documentos Word (*.docx)|*.docx",
                    FilterIndex = 1,
                    FileName = suggestedFileName,
                    RestoreDirectory = true
                };

                // Nothing is generated if the save dialog is cancelled. The suggested name joins
                // VendorTaxID, RefNumber and today's date as yyyyMMdd; for example VendorTaxID 101
                // and RefNumber F-25 give Carta_Retencion_101_F-25_ plus eight date digits and
                // .docx.
                if (saveDialog.ShowDialog() == true)
                {
                    // Generar la carta
                    var generator = new RetentionLetterGenerator();
                    // The generator receives the template path, the placeholder map and the chosen
                    // output path; a failure here falls to the outer catch, so neither the success
                    // message nor the status update appears.
                    generator.GenerateFromTemplate(templatePath, replacements, saveDialog.FileName);

                    MessageBoxResult openResult = MessageBox.Show(
                        $"Carta de retención generada exitosamente.\n\n" +
                        $"Archivo guardado en:\n{saveDialog.FileName}\n\n" +
                        "¿Desea abrir el documento?",
                        "Éxito",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Information);

                    if (openResult == MessageBoxResult.Yes)
                    {
                        // Opening the file has its own catch, so a failure to launch it is
                        // reported as a warning while the letter stays saved and the status line
                        // is still updated.
                        try
                        {
                            System.Diagnostics.Process.Start(saveDialog.FileName);
                        }
                        catch (Exception openEx)
                        {
                            MessageBox.Show($"Error abriendo el documento:\n{openEx.Message}", "Error",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                    }

                    txtStatus.Text = $"✅ Carta de retención generada: {System.IO.Path.GetFileName(saveDialog.FileName)}";
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error generando carta de retención:\n{ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                System.Diagnostics.Debug.WriteLine("Error generating retention letter: " + ex.Message);
            }
        }

        /// <summary>
        /// === CREAR DICCIONARIO DE REEMPLAZO ===
        /// </summary>
        private Dictionary<string, string> BuildReplacementDictionary(BillInfo bill, Dictionary<string, string> companySettings)
        {
            // Every key below is always added, with "" for any company setting that is absent and
            // for any null text field of the bill.
            var replacements = new Dictionary<string, string>();

            // Datos de la empresa
            replacements["{{COMPANY_NAME}}"] = companySettings.ContainsKey("Company_Name") ? companySettings["Company_Name"] : "";
            replacements["{{COMPANY_RNC}}"] = companySettings.ContainsKey("Company_RNC") ? companySettings["Company_RNC"] : "";
            replacements["{{COMPANY_ADDRESS}}"] = companySettings.ContainsKey("Company_Address") ? companySettings["Company_Address"] : "";
            replacements["{{COMPANY_PHONE}}"] = companySettings.ContainsKey("Company_Phone") ? companySettings["Company_Phone"] : "";
            replacements["{{COMPANY_EMAIL}}"] = companySettings.ContainsKey("Company_Email") ? companySettings["Company_Email"] : "";
            replacements["{{AUTHORIZED_NAME}}"] = companySettings.ContainsKey("Company_AuthorizedName") ? companySettings["Company_AuthorizedName"] : "";
            replacements["{{AUTHORIZED_TITLE}}"] = companySettings.ContainsKey("Company_AuthorizedTitle") ? companySettings["Company_AuthorizedTitle"] : "";

            // Datos del proveedor y factura
            replacements["{{VENDOR_NAME}}"] = bill.VendorFullName ?? "";
            replacements["{{VENDOR_RNC}}"] = bill.VendorTaxID ?? "";
            replacements["{{VENDOR_ID_TYPE}}"] = bill.VendorTaxIDType ?? "";
            replacements["{{REF_NUMBER}}"] = bill.RefNumber ?? "";
            replacements["{{NCF}}"] = bill.NCF ?? "";
            replacements["{{DOCUMENT_DATE}}"] = RetentionLetterGenerator.FormatDate(bill.DocumentDate);
            replacements["{{PAYMENT_DATE}}"] = RetentionLetterGenerator.FormatDate(bill.PaymentDate);
            // The description falls back to TipoBienesServicios only when BienServicio is null; an
            // empty BienServicio is used as it is.
            replacements["{{SERVICE_DESCRIPTION}}"] = bill.BienServicio ?? bill.TipoBienesServicios ?? "";
            replacements["{{TOTAL_INVOICED}}"] = RetentionLetterGenerator.FormatCurrency(bill.TotalInvoicedAmount);

            // Datos de retención
            replacements["{{ISR_RETENTION_TYPE}}"] = bill.ISRRetentionType ?? "";
            replacements["{{ISR_RETENTION_AMOUNT}}"] = RetentionLetterGenerator.FormatCurrency(bill.ISRRetentionAmount);
            replacements["{{ITBIS_RETAINED}}"] = RetentionLetterGenerator.FormatCurrency(bill.ITBISRetained);

            // Cálculos derivados
            decimal totalRetenciones = bill.ISRRetentionAmount + bill.ITBISRetained;
            // Example: a total of 1,000.00 with ISR 100.00 and ITBIS retained 180.00 gives
            // TOTAL_RETAINED 280.00 and NET_AMOUNT_PAID 720.00.
            decimal netoPagado = bill.TotalInvoicedAmount - totalRetenciones;
            replacements["{{TOTAL_RETAINED}}"] = RetentionLetterGenerator.FormatCurrency(totalRetenciones);
            replacements["{{NET_AMOUNT_PAID}}"] = RetentionLetterGenerator.FormatCurrency(netoPagado);

            // Período
            replacements["{{PERIOD_MONTH}}"] = RetentionLetterGenerator.GetMonthName(bill.DocumentDate.Month);
            // Month and year of the period come from the document date, not from the payment date.
            replacements["{{PERIOD_YEAR}}"] = bill.DocumentDate.Year.ToString();

            // Fecha actual
            replacements["{{CURRENT_DATE}}"] = RetentionLetterGenerator.FormatDate(DateTime.Now);

            return replacements;
        }

        /// <summary>
        /// === METODO: CIERRE DE LA VENTANA ===
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            // Only forwards to Window.OnClosed, which raises the Closed event for its subscribers.
            base.OnClosed(e);
        }
    }
}
