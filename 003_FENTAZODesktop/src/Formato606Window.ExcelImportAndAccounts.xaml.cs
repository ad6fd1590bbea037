/*
 * Turns a Formato 606 spreadsheet into in-memory bill records and fills each bill's goods/services
 * classification from the AccountConfig606 table. LeerFormato606DesdeExcel takes a month and year,
 * such as the pair TryShowPeriodoDialog returns, as the fallback period. It reads one bill per
 * data row through GetCellString and GetCellDecimal, building invoice and payment dates from
 * AAAAMM and day columns. CargarConfiguracionCuentas loads the whole AccountConfig606 table once
 * into lookups keyed by ListID and by normalized account name, then matches each bill first by a
 * resolved account ListID and only then by name. ListIDs come from the bill, its journal entries,
 * the config table or a QuickBooks AccountQuery, and every result, empty ones included, is kept in
 * _accountListIDCache shared across calls.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using Microsoft.Win32;
using OfficeOpenXml;
using FENTAZO_Desktop.Fiscal;
using FENTAZO_Desktop.QBSDK;

namespace FENTAZO_Desktop
{
    /// <summary>
    /// Ventana para visualizar los bills con los campos específicos para el Formato 606
    /// </summary>
    public partial class Formato606Window : Window
    {
        /// <summary>
        /// Builds a small modal month/year picker in code and reports whether the user confirmed
        /// it. The out values start as the current month and year and are replaced only on Aceptar,
        /// so after Cancelar, Escape or closing the window the caller still receives today's
        /// period, together with a false result.
        /// </summary>
        private bool TryShowPeriodoDialog(out int mes, out int ano)
        {
            mes = DateTime.Now.Month;
            ano = DateTime.Now.Year;
            Window w = new Window { Title = "Período del Formato 606", Width = 320, Height = 180, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this };
            StackPanel panel = new StackPanel { Margin = new Thickness(20) };
            panel.Children.Add(new TextBlock { Text = "Seleccione el mes y año que corresponde a los datos del archivo:", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var mesLabel = new TextBlock { Text = "Mes:", VerticalAlignment = VerticalAlignment.Center };
            var mesCombo = new ComboBox { Margin = new Thickness(0, 0, 0, 8) };
            // Month names are added in order 1..12, so a selected index maps to month index+1;
            // mes-1 preselects the current month.
            for (int i = 1; i <= 12; i++) mesCombo.Items.Add(GetMonthName(i));
            mesCombo.SelectedIndex = mes - 1;
            Grid.SetRow(mesLabel, 0); Grid.SetColumn(mesLabel, 0);
            Grid.SetRow(mesCombo, 0); Grid.SetColumn(mesCombo, 1);
            var anoLabel = new TextBlock { Text = "Año:", VerticalAlignment = VerticalAlignment.Center };
            var anoCombo = new ComboBox { Margin = new Thickness(0, 0, 0, 8) };
            // Offers the current year and the ten years before it, newest first; the list holds
            // boxed ints, which is why SelectedItem is cast back to int on confirm.
            for (int i = DateTime.Now.Year; i >= DateTime.Now.Year - 10; i--) anoCombo.Items.Add(i);
            anoCombo.SelectedItem = ano;
            Grid.SetRow(anoLabel, 1); Grid.SetColumn(anoLabel, 0);
            Grid.SetRow(anoCombo, 1); Grid.SetColumn(anoCombo, 1);
            grid.Children.Add(mesLabel); grid.Children.Add(mesCombo); grid.Children.Add(anoLabel); grid.Children.Add(anoCombo);
            panel.Children.Add(grid);
            bool confirmed = false;
            // IsDefault lets Enter trigger Aceptar and IsCancel lets Escape trigger Cancelar.
            var okBtn = new Button { Content = "Aceptar", IsDefault = true, Margin = new Thickness(0, 16, 0, 0), Padding = new Thickness(12, 6, 12, 6) };
            var cancelBtn = new Button { Content = "Cancelar", IsCancel = true, Margin = new Thickness(8, 16, 0, 0), Padding = new Thickness(12, 6, 12, 6) };
            // Only this handler sets confirmed; closing the window in any other way leaves it
            // false.
            okBtn.Click += (_, __) => { confirmed = true; w.Close(); };
            cancelBtn.Click += (_, __) => w.Close();
            var btnPanel = new StackPanel { Orientation = Orientation.Horizontal };
            btnPanel.Children.Add(okBtn); btnPanel.Children.Add(cancelBtn);
            panel.Children.Add(btnPanel);
            w.Content = panel;
            // ShowDialog blocks until the window closes, so confirmed and the combo selections are
            // final when read below.
            w.ShowDialog();
            if (confirmed) { mes = mesCombo.SelectedIndex + 1; ano = (int)anoCombo.SelectedItem; }
            return confirmed;
        }

        /// <summary>
        /// Reads every data row of the chosen worksheet into a new BillInfo, from row 2 to the last
        /// used row. periodoMes and periodoAno are used only as fallbacks for dates whose period
        /// cell is missing, a bare month or unusable. Vendor, document and account fields that the
        /// sheet does not carry are set to empty strings and the exchange rate to 1. AmountDue
        /// equals the total invoiced.
        /// </summary>
        private List<QBBillQuery.BillInfo> LeerFormato606DesdeExcel(string filePath, int periodoMes, int periodoAno)
        {
            List<QBBillQuery.BillInfo> result = new List<QBBillQuery.BillInfo>();

            using (ExcelPackage package = new ExcelPackage(new FileInfo(filePath)))
            {
                // Prefers the first sheet whose name contains both "Formato" and "606"; otherwise
                // falls back to the first sheet of the workbook.
                ExcelWorksheet ws = package.Workbook.Worksheets.FirstOrDefault(w => w.Name.Contains("Formato") && w.Name.Contains("606")) ?? package.Workbook.Worksheets[0];
                // A sheet with no used cells has a null Dimension; the method then returns an
                // empty list instead of failing.
                if (ws == null || ws.Dimension == null) return result;
                int lastRow = ws.Dimension.End.Row;
                // Row 1 is treated as the header row.
                int startRow = 2;
                for (int row = startRow; row <= lastRow; row++)
                {
                    // Column layout read below: 2 RNC, 3 ID type, 4 goods/services type, 5
                    // bien/servicio, 6 NCF, 7 modified NCF, 8–11 invoice and payment period and
                    // day, 12–26 amounts and taxes, 27 payment method, 28 status; column 1 is not
                    // read.
                    string rnc = GetCellString(ws, row, 2);
                    string ncf = GetCellString(ws, row, 6);
                    decimal totalFacturado = GetCellDecimal(ws, row, 14);
                    // A row with no RNC, no NCF and a zero total counts as blank and is skipped,
                    // so formatted but empty rows do not produce bills.
                    if (string.IsNullOrWhiteSpace(rnc) && string.IsNullOrWhiteSpace(ncf) && totalFacturado == 0) continue;
                    // Fechas AAAAMM - parsear como Year and Month
                    int periodoFactInt = (int)GetCellDecimal(ws, row, 8); // 201812 = año + mes
                    // The (int) casts truncate, so a cell holding 15.7 yields day 15; text that
                    // does not parse gives 0.
                    int diaFactInt = (int)GetCellDecimal(ws, row, 9);
                    int periodoPagoInt = (int)GetCellDecimal(ws, row, 10);
                    int diaPagoInt = (int)GetCellDecimal(ws, row, 11);
                    
                    // Convertir periodo a año y mes
                    int yearFact, monthFact;
                    // Example: 202402 gives year 2024 and month 2. A value below 100 is read as a
                    // bare month: 5 gives month 5 of periodoAno, while 0 or 13 falls back to
                    // periodoMes.
                    if (periodoFactInt >= 100)
                    {
                        yearFact = periodoFactInt / 100;
                        monthFact = periodoFactInt % 100;
                    }
                    else
                    {
                        yearFact = periodoAno;
                        monthFact = (periodoFactInt >= 1 && periodoFactInt <= 12) ? periodoFactInt : periodoMes;
                    }
                    // Out-of-range days become 1; days beyond the month's length are clamped next,
                    // e.g. day 31 with 202402 becomes 29 February 2024.
                    if (diaFactInt < 1 || diaFactInt > 31) diaFactInt = 1;
                    // Validar que el día sea válido para ese mes
                    DateTime fechaFact;
                    // DaysInMonth and the DateTime constructor throw for a month outside 1..12
                    // (202413 gives month 13) or an invalid year; the invoice date then falls back
                    // to the first day of the selected period.
                    try { fechaFact = new DateTime(yearFact, monthFact, Math.Min(diaFactInt, DateTime.DaysInMonth(yearFact, monthFact))); } catch { fechaFact = new DateTime(periodoAno, periodoMes, 1); }
                    
                    // DateTime.MinValue marks a missing payment date. It stays when both payment
                    // cells are zero, or when the date cannot be built, since that catch is empty.
                    DateTime fechaPago = DateTime.MinValue;
                    if (periodoPagoInt > 0 || diaPagoInt > 0)
                    {
                        int yearPago, monthPago;
                        // Same AAAAMM and bare-month rules as the invoice date, with the selected
                        // period as fallback.
                        if (periodoPagoInt >= 100)
                        {
                            yearPago = periodoPagoInt / 100;
                            monthPago = periodoPagoInt % 100;
                        }
                        else
                        {
                            yearPago = periodoAno;
                            monthPago = (periodoPagoInt >= 1 && periodoPagoInt <= 12) ? periodoPagoInt : periodoMes;
                        }
                        if (diaPagoInt < 1 || diaPagoInt > 31) diaPagoInt = 1;
                        try { fechaPago = new DateTime(yearPago, monthPago, Math.Min(diaPagoInt, DateTime.DaysInMonth(yearPago, monthPago))); } catch { }
                    }

                    // TxnID is "IMP-" plus the first 12 hex digits of a new GUID in N format, so
                    // it differs on every import even for the same row. The payment method text
                    // from column 27 is passed to PaymentMethod606Catalog.NormalizeOrDefault with
                    // "04 - COMPRA A CREDITO" as the default argument.
                    var bill = new QBBillQuery.BillInfo
                    {
                        TxnID = "IMP-" + Guid.NewGuid().ToString("N").Substring(0, 12),
                        RefNumber = ncf ?? "",
                        TxnDate = fechaFact,
                        DocumentDate = fechaFact,
                        PaymentDate = fechaPago,
                        VendorTaxID = rnc ?? "",
                        VendorTaxIDType = GetCellString(ws, row, 3) ?? "",
                        TipoBienesServicios = GetCellString(ws, row, 4) ?? "",
                        BienServicio = GetCellString(ws, row, 5) ?? "",
                        ModifiedNCF = GetCellString(ws, row, 7) ?? "",
                        ServicesAmount = GetCellDecimal(ws, row, 12),
                        GoodsAmount = GetCellDecimal(ws, row, 13),
                        TotalInvoicedAmount = totalFacturado,
                        AmountDue = totalFacturado,
                        ITBISInvoiced = GetCellDecimal(ws, row, 15),
                        ITBISRetained = GetCellDecimal(ws, row, 16),
                        ITBISProportional = GetCellDecimal(ws, row, 17),
                        ITBISCost = GetCellDecimal(ws, row, 18),
                        ITBISAdvance = GetCellDecimal(ws, row, 19),
                        ITBISReceived = GetCellDecimal(ws, row, 20),
                        ISRRetentionType = GetCellString(ws, row, 21) ?? "",
                        ISRRetentionAmount = GetCellDecimal(ws, row, 22),
                        ISRRetentionAdditionalAmount = GetCellDecimal(ws, row, 23),
                        ISCAmount = GetCellDecimal(ws, row, 24),
                        OtrosImpuestosAmount = GetCellDecimal(ws, row, 25),
                        LegalTipAmount = GetCellDecimal(ws, row, 26),
                        PaymentMethod = PaymentMethod606Catalog.NormalizeOrDefault(GetCellString(ws, row, 27), "04 - COMPRA A CREDITO"),
                        Status = GetCellString(ws, row, 28) ?? "Pendiente",
                        ExchangeRate = 1.0m,
                        VendorFullName = "",
                        VendorListID = "",
                        DocumentType = "",
                        Account = "",
                        ExpenseAccount = "",
                        NCF = "",
                        GoodsAndServicesType = "",
                        PurchaseType = "",
                        TermsRef = ""
                    };
                    result.Add(bill);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the cell value as trimmed text, or an empty string for an empty cell; numeric
        /// cells come back in their ToString form for the current culture.
        /// </summary>
        private static string GetCellString(ExcelWorksheet ws, int row, int col)
        {
            var cell = ws.Cells[row, col].Value;
            if (cell == null) return "";
            return cell.ToString().Trim();
        }

        /// <summary>
        /// Converts a cell to decimal: null gives 0, and values stored as double, decimal or int
        /// are converted directly. Anything else is parsed as text with NumberStyles.Any in the
        /// current culture, giving 0 when parsing fails.
        /// </summary>
        private static decimal GetCellDecimal(ExcelWorksheet ws, int row, int col)
        {
            var cell = ws.Cells[row, col].Value;
            if (cell == null) return 0;
            if (cell is double d) return (decimal)d;
            if (cell is decimal dec) return dec;
            if (cell is int i) return i;
            // NumberStyles.Any accepts currency symbols, thousands separators and parentheses, so
            // under en-US the text "($1,200.50)" parses to -1200.50.
            if (decimal.TryParse(cell.ToString(), NumberStyles.Any, CultureInfo.CurrentCulture, out decimal resultDec)) return resultDec;
            return 0;
        }

        /// <summary>
        /// Fills TipoBienesServicios and BienServicio on each bill from AccountConfig606. The table
        /// is read once into an AccountConfigLookup, and then every bill with an Account name is
        /// matched in memory, so the config itself is not queried per bill. Any exception is
        /// written to the debug output only, and the bills keep the values they already had.
        /// </summary>
        private async Task CargarConfiguracionCuentas(List<QBBillQuery.BillInfo> bills)
        {
            try
            {
                Debug.WriteLine("=== CARGANDO CONFIGURACIÓN DE CUENTAS ===");
                Debug.WriteLine("Empresa: " + DatabaseAccessHelper.GetCurrentCompanyInfo());
                FileLogger.Info($"Cargando configuración de cuentas para {bills.Count} bills");
                
                DatabaseAccessHelper.ExecuteDatabaseOperation((DatabaseManager dbManager) =>
                {
                    // Verificar que la tabla existe
                    if (!VerificarTablaExiste(dbManager))
                    {
                        // When the table is missing, bills are left unchanged.
                        Debug.WriteLine("Tabla AccountConfig606 no existe, saltando carga de configuración");
                        return;
                    }
                    AccountConfigLookup accountConfigLookup = BuildAccountConfigLookup(dbManager);
                    FileLogger.Info($"Configuraciones de cuenta precargadas. Por ListID={accountConfigLookup.ByListId.Count}, por nombre={accountConfigLookup.ByName.Count}");
                    
                    foreach (var bill in bills)
                    {
                        // Bills without an Account cannot be matched by ListID or by name, and are
                        // skipped here without logging.
                        if (string.IsNullOrEmpty(bill.Account))
                        {
                            continue;
                        }

                        CargarTipoBienesServiciosParaBill(dbManager, bill, accountConfigLookup);
                    }
                });
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Error cargando configuración de cuentas: " + ex.Message);
            }
        }
        
        /// <summary>
        /// Checks sqlite_master for the AccountConfig606 table; any query error is treated as a
        /// missing table.
        /// </summary>
        private bool VerificarTablaExiste(DatabaseManager dbManager)
        {
            try
            {
                string sql = "SELECT name FROM sqlite_master WHERE type='table' AND name='AccountConfig606'";
                DataTable result = dbManager.ExecuteQuery(sql);
                return result.Rows.Count > 0;
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Error verificando tabla: " + ex.Message);
                return false;
            }
        }
        
        /// <summary>
        /// Applies the configuration for one bill's account. The account's ListID is resolved first
        /// and looked up in ByListId. If that yields nothing, the trimmed lower-case account name
        /// is looked up in ByName. When neither matches, the bill's existing values are kept and an
        /// error is logged. Exceptions are caught per bill, so one failure does not stop the
        /// caller's loop.
        /// </summary>
        private void CargarTipoBienesServiciosParaBill(DatabaseManager dbManager, QBBillQuery.BillInfo bill, AccountConfigLookup accountConfigLookup)
        {
            try
            {
                if (string.IsNullOrEmpty(bill.Account))
                {
                    Debug.WriteLine($"Bill {bill.RefNumber}: Cuenta vacía, saltando carga de configuración");
                    FileLogger.Warning($"Bill {bill.RefNumber}: Cuenta vacía, saltando carga de configuración");
                    return;
                }
                
                Debug.WriteLine($"=== CARGANDO CONFIGURACIÓN PARA BILL {bill.RefNumber} ===");
                Debug.WriteLine($"Cuenta: '{bill.Account}'");
                FileLogger.Debug($"=== CARGANDO CONFIGURACIÓN PARA BILL {bill.RefNumber} ===");
                FileLogger.Debug($"Cuenta: '{bill.Account}'");
                
                string tipo = "";
                string bienServicio = "";
                string accountNumber = "";
                bool configEncontrada = false;
                
                // Resolving the ListID may query the database or QuickBooks the first time a name
                // is seen; results are cached by account name.
                string accountListID = ResolverListIDDeLaCuenta(bill);
                if (!string.IsNullOrEmpty(accountListID))
                {
                    Debug.WriteLine($"ListID obtenido: '{accountListID}', buscando por ListID...");
                    FileLogger.Debug($"ListID obtenido: '{accountListID}', buscando por ListID...");
                    
                    // Buscar configuración en AccountConfig606 usando ListID y obtener TODOS los campos incluyendo los checkboxes
                    if (accountConfigLookup.ByListId.TryGetValue(accountListID, out AccountConfigData configById))
                    {
                        tipo = configById.TipoBienesServicios;
                        bienServicio = configById.BienServicio;
                        accountNumber = configById.AccountNumber;
                        configEncontrada = true;
                        
                        int itbis = configById.Itbis;
                        int itbisRetenido = configById.ItbisRetenido;
                        int retencionISR = configById.RetencionISR;
                        Debug.WriteLine($"✓ Configuración encontrada por ListID:");
                        Debug.WriteLine($"  - Tipo Bienes/Servicios: '{tipo}'");
                        Debug.WriteLine($"  - Bien/Servicio: '{bienServicio}'");
                        Debug.WriteLine($"  - Itbis: {itbis}");
                        Debug.WriteLine($"  - ItbisRetenido: {itbisRetenido}");
                        Debug.WriteLine($"  - RetencionISR: {retencionISR}");
                        FileLogger.Info($"✓ Configuración encontrada para cuenta '{bill.Account}':");
                        FileLogger.Info($"  - Tipo: '{tipo}', Bien/Servicio: '{bienServicio}'");
                        FileLogger.Info($"  - Checkboxes: Itbis={itbis}, ItbisRetenido={itbisRetenido}, RetencionISR={retencionISR}");
                    }
                    else
                    {
                        Debug.WriteLine($"⚠ No se encontró configuración por ListID '{accountListID}', intentando por nombre...");
                        FileLogger.Warning($"No se encontró configuración por ListID '{accountListID}' para cuenta '{bill.Account}'");
                    }
                }
                else
                {
                    Debug.WriteLine($"⚠ No se pudo obtener ListID, buscando por nombre...");
                    FileLogger.Warning($"No se pudo obtener ListID para cuenta '{bill.Account}'");
                }
                
                // Reached both when no ListID could be resolved and when the resolved ListID has
                // no row in the table.
                if (!configEncontrada)
                {
                    string accountKey = NormalizeAccountKey(bill.Account);
                    // ByName excludes names shared by several ListIDs, so such an account is never
                    // matched here even if its ListID could not be resolved.
                    if (accountConfigLookup.ByName.TryGetValue(accountKey, out AccountConfigData configByName))
                    {
                        tipo = configByName.TipoBienesServicios;
                        bienServicio = configByName.BienServicio;
                        accountNumber = configByName.AccountNumber;
                        configEncontrada = true;
                        Debug.WriteLine($"✓ Configuración encontrada por nombre: Tipo='{tipo}', Bien/Servicio='{bienServicio}'");
                    }
                    else
                    {
                        Debug.WriteLine($"⚠ No se encontró configuración por nombre para cuenta '{bill.Account}'");
                    }
                }
                
                // Asignar valores a las propiedades del bill
                if (configEncontrada)
                {
                    // Only these two fields are overwritten; an empty configured BienServicio
                    // still replaces what the bill had and triggers the warning below.
                    bill.TipoBienesServicios = tipo;
                    bill.BienServicio = bienServicio;
                    Debug.WriteLine($"✅ Configuración aplicada a Bill {bill.RefNumber}: Tipo='{tipo}', Bien/Servicio='{bienServicio}'");
                    FileLogger.Info($"✅ Bill {bill.RefNumber}: Configuración aplicada → Tipo='{tipo}', Bien/Servicio='{bienServicio}'");
                    if (string.IsNullOrWhiteSpace(bienServicio))
                    {
                        FileLogger.Warning($"Bill {bill.RefNumber}: la cuenta '{bill.Account}' número '{accountNumber}' ListID '{accountListID}' no tiene Bien o Servicio. Si hay otras cuentas con el mismo nombre, configura esta fila, no otra.");
                    }
                }
                else
                {
                    Debug.WriteLine($"❌ No se encontró configuración para cuenta '{bill.Account}' en Bill {bill.RefNumber}");
                    FileLogger.Error($"❌ No se encontró configuración para cuenta '{bill.Account}' en Bill {bill.RefNumber}");
                    FileLogger.Warning($"   → La cuenta '{bill.Account}' NO está configurada. Ir a ⚙️ Configuración para configurarla.");
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"❌ Error cargando tipo para bill {bill.RefNumber}: {ex.Message}");
                Debug.WriteLine($"Stack trace: {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Reads all of AccountConfig606 into two dictionaries. ByListId keeps the first row seen
        /// for each non-blank ListID. ByName receives both the FullName and the Name of each row,
        /// normalized by NormalizeAccountKey. A name shared by rows with different ListIDs is
        /// removed and recorded as ambiguous, so such accounts can only be found by ListID.
        /// </summary>
        private AccountConfigLookup BuildAccountConfigLookup(DatabaseManager dbManager)
        {
            AccountConfigLookup lookup = new AccountConfigLookup();
            string sql = @"SELECT ListID, FullName, Name, AccountNumber, TipoBienesServiciosSeleccionado, BienServicio, Itbis, ItbisRetenido, RetencionISR
                           FROM AccountConfig606";
            DataTable result = dbManager.ExecuteQuery(sql);
            var nameOwner = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var ambiguousNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (DataRow row in result.Rows)
            {
                var data = new AccountConfigData
                {
                    TipoBienesServicios = row["TipoBienesServiciosSeleccionado"]?.ToString() ?? "",
                    BienServicio = row["BienServicio"]?.ToString() ?? "",
                    AccountNumber = row["AccountNumber"]?.ToString() ?? "",
                    Itbis = Convert.ToInt32(row["Itbis"] ?? 0),
                    ItbisRetenido = Convert.ToInt32(row["ItbisRetenido"] ?? 0),
                    RetencionISR = Convert.ToInt32(row["RetencionISR"] ?? 0)
                };

                string listId = row["ListID"]?.ToString() ?? "";
                // Later rows with a ListID already present are ignored, so the first row wins.
                if (!string.IsNullOrWhiteSpace(listId) && !lookup.ByListId.ContainsKey(listId))
                {
                    lookup.ByListId[listId] = data;
                }

                // FullName and Name are offered under the same ListID; when they normalize to the
                // same key, the second call sees the same owner and changes nothing.
                ConsiderarNombre(nameOwner, ambiguousNames, lookup, NormalizeAccountKey(row["FullName"]?.ToString()), listId, data);
                ConsiderarNombre(nameOwner, ambiguousNames, lookup, NormalizeAccountKey(row["Name"]?.ToString()), listId, data);
            }

            if (ambiguousNames.Count > 0)
            {
                FileLogger.Warning($"AccountConfig606: {ambiguousNames.Count} nombre(s) repetido(s). Esas cuentas solo se aplican por ListID.");
            }
            return lookup;
        }

        /// <summary>
        /// Registers key as a name for the row's ListID in ByName. The first ListID to claim a name
        /// owns it, and the same ListID again is a no-op that keeps the first data. A different
        /// ListID removes the name from ByName and adds it to ambiguousNames, which blocks it for
        /// the rest of the build. Example: rows (X, "Gastos") and (Y, "gastos") both normalize to
        /// "gastos", so after the second row "gastos" is ambiguous and absent from ByName. Rows
        /// without a ListID all share owner "" and never make each other ambiguous.
        /// </summary>
        private static void ConsiderarNombre(
            Dictionary<string, string> nameOwner,
            HashSet<string> ambiguousNames,
            AccountConfigLookup lookup,
            string key,
            string listID,
            AccountConfigData data)
        {
            if (string.IsNullOrWhiteSpace(key) || ambiguousNames.Contains(key)) return;
            if (!nameOwner.TryGetValue(key, out var owner))
            {
                nameOwner[key] = listID ?? "";
                lookup.ByName[key] = data;
                return;
            }
            if (string.Equals(owner, listID ?? "", StringComparison.OrdinalIgnoreCase)) return;
            nameOwner.Remove(key);
            lookup.ByName.Remove(key);
            ambiguousNames.Add(key);
        }
        
        /// <summary>
        /// Finds the account ListID for a bill in three steps. It tries the bill's own
        /// AccountListID, then the first journal entry that has a ListID and whose Cuenta equals
        /// the bill's Account ignoring case, then a lookup by name through ObtenerAccountListID.
        /// IDs from the first two steps are trimmed; a null bill gives an empty string.
        /// </summary>
        private string ResolverListIDDeLaCuenta(QBBillQuery.BillInfo bill)
        {
            if (bill == null)
                return "";

            if (!string.IsNullOrWhiteSpace(bill.AccountListID))
                return bill.AccountListID.Trim();

            if (bill.JournalEntries != null && !string.IsNullOrWhiteSpace(bill.Account))
            {
                foreach (var je in bill.JournalEntries)
                {
                    if (je == null || string.IsNullOrWhiteSpace(je.AccountListID))
                        continue;
                    if (string.Equals(je.Cuenta, bill.Account, StringComparison.OrdinalIgnoreCase))
                        return je.AccountListID.Trim();
                }
            }

            return ObtenerAccountListID(bill?.Account);
        }

        /// <summary>
        /// Key used by the name dictionaries: " Gastos Generales " becomes "gastos generales".
        /// Null, empty or whitespace becomes an empty string, which ConsiderarNombre ignores.
        /// </summary>
        private static string NormalizeAccountKey(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim().ToLowerInvariant();
        }

        /// Obtiene el ListID de una cuenta desde QuickBooks. Primero intenta del cache o base de datos,
        /// luego consulta QuickBooks si no está disponible.
        private string ObtenerAccountListID(string accountFullName)
        {
            // Every outcome, empty results included, is stored in _accountListIDCache under the
            // exact name passed in. While that entry remains, a name that failed or was ambiguous
            // is answered from the cache with "" and is not looked up again.
            try
            {
                if (string.IsNullOrEmpty(accountFullName))
                {
                    Debug.WriteLine($"AccountFullName vacío, retornando string vacío");
                    return "";
                }
                
                // 1. Primero verificar cache (igual que Excel165)
                if (_accountListIDCache.ContainsKey(accountFullName))
                {
                    string cachedListID = _accountListIDCache[accountFullName];
                    Debug.WriteLine($"✓ ListID cacheado para cuenta {accountFullName}: '{cachedListID}'");
                    return cachedListID;
                }
                
                Debug.WriteLine($"🔍 Buscando ListID para cuenta: '{accountFullName}'");
                
                // 2. Buscar en AccountConfig606 por FullName o Name y obtener el ListID
                string foundListID = "";
                // Set when the table has rows for this name but
                // AccountConfig606Match.PickUniqueListId returns no ID for them; QuickBooks is
                // then not asked either.
                bool nombreAmbiguo = false;
                DatabaseAccessHelper.ExecuteDatabaseOperation((DatabaseManager dbManager) =>
                {
                    if (VerificarTablaExiste(dbManager))
                    {
                        // Both parameters carry the same name, so a row matches when either its
                        // FullName or its Name equals the given text.
                        string sql = "SELECT ListID FROM AccountConfig606 WHERE FullName = @0 OR Name = @1";
                        
                        DataTable result = dbManager.ExecuteQuery(sql, accountFullName, accountFullName);
                        var ids = new List<string>();
                        foreach (DataRow row in result.Rows)
                        {
                            ids.Add(row["ListID"]?.ToString() ?? "");
                        }
                        string uniqueListID = AccountConfig606Match.PickUniqueListId(ids);
                        if (!string.IsNullOrEmpty(uniqueListID))
                        {
                            foundListID = uniqueListID;
                            _accountListIDCache[accountFullName] = uniqueListID;
                            Debug.WriteLine($"✓ ListID encontrado en AccountConfig606: '{uniqueListID}'");
                        }
                        else if (ids.Count > 0)
                        {
                            nombreAmbiguo = true;
                            foundListID = "";
                            _accountListIDCache[accountFullName] = "";
                            FileLogger.Warning($"Varias cuentas se llaman '{accountFullName}'. No se elige una por el nombre.");
                        }
                    }
                });
                
                if (nombreAmbiguo)
                {
                    return "";
                }
                if (!string.IsNullOrEmpty(foundListID))
                {
                    return foundListID;
                }
                
                // 3. Si no se encuentra en base de datos, consultar a QuickBooks
                if (qbManager != null && qbManager.IsConnected)
                {
                    // QuickBooks is queried only when qbManager exists and reports a connection;
                    // otherwise the name falls through to the empty result.
                    Debug.WriteLine($"Consultando QuickBooks para obtener ListID de cuenta: '{accountFullName}'");
                    
                    string accountQueryRsXml = BuildAccountQueryRq(accountFullName);
                    string accountResponse = qbManager.ProcessRequest(accountQueryRsXml);
                    string listID = ParseAccountResponseForListID(accountResponse, accountFullName);
                    // The same response is parsed twice, once for the ListID with its ambiguity
                    // check and once for the account details. The details are cached only when a
                    // ListID was found.
                    AccountInfo accountInfo = ParseAccountResponseForInfo(accountResponse, accountFullName);
                    
                    if (!string.IsNullOrEmpty(listID))
                    {
                        _accountListIDCache[accountFullName] = listID;
                        if (accountInfo != null)
                        {
                            _accountInfoCache[accountFullName] = accountInfo;
                        }
                        Debug.WriteLine($"✓ ListID obtenido de QuickBooks: '{listID}'");
                        return listID;
                    }
                }
                else
                {
                    Debug.WriteLine($"⚠ qbManager no está conectado, no se puede consultar QuickBooks");
                }
                
                // 4. Si no se encuentra, retornar string vacío
                Debug.WriteLine($"⚠ No se pudo obtener ListID para cuenta: '{accountFullName}'");
                // Caches the negative result so later bills with this account skip the database
                // and QuickBooks lookups.
                _accountListIDCache[accountFullName] = "";
                return "";
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error obteniendo ListID para cuenta {accountFullName}: {ex.Message}");
                // Errors also cache an empty ListID, so later calls for this name get "" from the
                // cache instead of retrying.
                _accountListIDCache[accountFullName] = "";
                return "";
            }
        }

        /// <summary>
        /// Builds a qbXML AccountQueryRq filtered by FullName, using the QbXmlVersion app setting,
        /// or 13.0 when that setting is absent. SecurityElement.Escape replaces &lt;, &gt;, &amp;,
        /// " and ' with entities, so "Gastos &amp; Otros" is sent as "Gastos &amp;amp; Otros" and
        /// the XML stays well formed. IncludeRetElement limits each returned account to the five
        /// fields the parsers below read.
        /// </summary>
        private string BuildAccountQueryRq(string accountFullName)
        {
            string version = ConfigurationManager.AppSettings["QbXmlVersion"] ?? "13.0";
            
            // Escapar caracteres especiales XML en el accountFullName
            string escapedAccountFullName = SecurityElement.Escape(accountFullName);
            
            return $@"<?xml version=""1.0"" encoding=""utf-8""?>
<?qbxml version=""{version}""?>
<QBXML>
    <QBXMLMsgsRq onError=""continueOnError"">
        <AccountQueryRq requestID=""ACCOUNT-LISTID"">
            <FullName>{escapedAccountFullName}</FullName>
            <IncludeRetElement>ListID</IncludeRetElement>
            <IncludeRetElement>Name</IncludeRetElement>
            <IncludeRetElement>FullName</IncludeRetElement>
            <IncludeRetElement>AccountType</IncludeRetElement>
            <IncludeRetElement>AccountNumber</IncludeRetElement>
        </AccountQueryRq>
    </QBXMLMsgsRq>
</QBXML>";
        }

        /// <summary>
        /// Extracts the ListID of the account whose FullName equals accountFullName, ignoring case,
        /// from any AccountRet, AccountServiceRet or AccountOtherRet element. Matching IDs are
        /// passed to AccountConfig606Match.PickUniqueListId. When that yields nothing and more than
        /// one ID matched, a warning is logged and no ID is returned. Malformed XML or any other
        /// exception gives an empty string.
        /// </summary>
        private string ParseAccountResponseForListID(string responseXml, string accountFullName)
        {
            try
            {
                Debug.WriteLine($"=== PARSEANDO RESPUESTA DEL ACCOUNT ===");
                
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(responseXml);
                
                XmlNodeList accountNodes = doc.SelectNodes("//AccountRet | //AccountServiceRet | //AccountOtherRet");
                Debug.WriteLine($"Account nodes encontrados: {accountNodes?.Count ?? 0}");
                
                if (accountNodes != null && accountNodes.Count > 0)
                {
                    var ids = new List<string>();
                    foreach (XmlNode accountNode in accountNodes)
                    {
                        string fullName = accountNode.SelectSingleNode("FullName")?.InnerText ?? "";
                        string listId = accountNode.SelectSingleNode("ListID")?.InnerText ?? "";
                        Debug.WriteLine($"  Account - FullName: '{fullName}', ListID: '{listId}'");
                        
                        // Nodes whose FullName differs beyond letter case, or that lack a ListID,
                        // are dropped.
                        if (fullName.Equals(accountFullName, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(listId))
                            ids.Add(listId);
                    }
                    string chosen = AccountConfig606Match.PickUniqueListId(ids);
                    if (!string.IsNullOrEmpty(chosen))
                    {
                        Debug.WriteLine($"✓ ListID encontrado: '{chosen}'");
                        return chosen;
                    }
                    if (ids.Count > 1)
                    {
                        FileLogger.Warning($"QuickBooks devolvió varias cuentas '{accountFullName}'. No se elige una por el nombre.");
                        return "";
                    }
                }
                
                // Verificar si hay errores en la respuesta
                XmlNodeList errorNodes = doc.SelectNodes("//statusCode");
                // With no usable match, any statusCode values are written to the debug output to
                // show why the query gave no ID.
                if (errorNodes != null && errorNodes.Count > 0)
                {
                    foreach (XmlNode errorNode in errorNodes)
                    {
                        Debug.WriteLine($"Error en respuesta AccountQuery: {errorNode.InnerText}");
                    }
                }
                
                return "";
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error parseando respuesta del account: {ex.Message}");
                return "";
            }
        }

        /// <summary>
        /// Returns the details of the first account node whose FullName equals accountFullName,
        /// ignoring case, with missing child elements as empty strings; it stops at that first
        /// match. Null means no match, or a response that could not be parsed.
        /// </summary>
        private AccountInfo ParseAccountResponseForInfo(string responseXml, string accountFullName)
        {
            try
            {
                Debug.WriteLine($"=== PARSEANDO RESPUESTA DEL ACCOUNT PARA INFO ===");
                
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(responseXml);
                
                XmlNodeList accountNodes = doc.SelectNodes("//AccountRet | //AccountServiceRet | //AccountOtherRet");
                Debug.WriteLine($"Account nodes encontrados: {accountNodes?.Count ?? 0}");
                
                if (accountNodes != null && accountNodes.Count > 0)
                {
                    foreach (XmlNode accountNode in accountNodes)
                    {
                        string fullName = accountNode.SelectSingleNode("FullName")?.InnerText ?? "";
                        if (fullName.Equals(accountFullName, StringComparison.OrdinalIgnoreCase))
                        {
                            AccountInfo info = new AccountInfo
                            {
                                ListID = accountNode.SelectSingleNode("ListID")?.InnerText ?? "",
                                Name = accountNode.SelectSingleNode("Name")?.InnerText ?? "",
                                AccountType = accountNode.SelectSingleNode("AccountType")?.InnerText ?? "",
                                AccountNumber = accountNode.SelectSingleNode("AccountNumber")?.InnerText ?? "",
                            };
                            Debug.WriteLine($"✓ Información de cuenta obtenida: ListID='{info.ListID}', Name='{info.Name}', Type='{info.AccountType}'");
                            return info;
                        }
                    }
                }
                
                return null;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error parseando información del account: {ex.Message}");
                return null;
            }
        }
    }
}
