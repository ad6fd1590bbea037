/*
 * Saves the totals of one month's 606 purchase period, maps NCF prefixes and QuickBooks,
 * goods/services and retention codes to keys and labels, and builds the IT-1 summary. The period
 * insert sums the purchases passed in and writes one row on a connection the caller supplies.
 * GenerateIT1Summary reads the month's 607 sales rows and 606 purchase rows from SQLite into typed
 * lists. It then hands them, in a fixed order, to builders that append lines to the response's
 * header and five collections. The header, Collection1 and Collection2 builders here read only the
 * 607 list and return at once when it is empty.
 */
using LiveCharts;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.Linq;
using FENTAZO_Desktop.Services;

namespace FENTAZO_Desktop
{
    public partial class DatabaseManager : IDisposable
    {
        // ========================================
        // MÉTODOS DE INSERCIÓN PARA FORMATO 606
        // ========================================

        /// <summary>
        /// Inserta los metadatos del período 606 en la tabla Formato606_Periodos
        /// </summary>
        private void InsertFormato606PeriodoMetadata(SQLiteConnection conn, int mes, int ano, List<QBSDK.QBBillQuery.BillInfo> compras)
        {
            // Calcular totales del período
            decimal totalBienes = compras.Sum(c => c.GoodsAmount);
            // Like the goods total above, each sum is 0 for an empty list, so a period with no
            // purchases still writes a row of zeros with TotalDocumentos 0.
            decimal totalServicios = compras.Sum(c => c.ServicesAmount);
            decimal totalFacturado = compras.Sum(c => c.TotalInvoicedAmount);
            decimal totalITBIS = compras.Sum(c => c.ITBISInvoiced);
            decimal totalITBISRetenido = compras.Sum(c => c.ITBISRetained);
            decimal totalRetenciones = compras.Sum(c => c.ISRRetentionAmount);

            // LOGGING: Registrar totales antes de guardar
            FileLogger.Info("=== GUARDANDO PERÍODO EN BD ===");
            // The :C format follows the current culture, so the currency symbol and separators in
            // the log depend on the machine's settings.
            FileLogger.Info($"Período: {mes}/{ano}");
            FileLogger.Info($"Total Documentos: {compras.Count}");
            FileLogger.Info($"Total Bienes: {totalBienes:C}");
            FileLogger.Info($"Total Servicios: {totalServicios:C}");
            FileLogger.Info($"Total Facturado: {totalFacturado:C}");
            FileLogger.Info($"Total ITBIS: {totalITBIS:C}");
            FileLogger.Info($"Total ITBIS Retenido: {totalITBISRetenido:C}");
            FileLogger.Info($"Total Retenciones ISR: {totalRetenciones:C}");
            FileLogger.Debug($"--- Detalle de {compras.Count} compras ---");
            // Writes one debug line per purchase, so the log grows with the number of bills in the
            // period.
            foreach (var c in compras)
            {
                FileLogger.Debug($"  RefNumber: {c.RefNumber}, Bienes: {c.GoodsAmount:C}, Servicios: {c.ServicesAmount:C}, Total: {c.TotalInvoicedAmount:C}");
            }

            // Insertar o actualizar período
            string query = @"
                INSERT OR REPLACE INTO Formato606_Periodos 
                (PeriodoMes, PeriodoAno, FechaGeneracion, TotalDocumentos, TotalBienes, TotalServicios, 
                 TotalFacturado, TotalITBIS, TotalITBISRetenido, TotalRetenciones)
                VALUES (@0, @1, @2, @3, @4, @5, @6, @7, @8, @9)";

            // The command runs on the caller's open connection and does not dispose it, so any
            // transaction and the connection's lifetime belong to the caller. INSERT OR REPLACE
            // overwrites an earlier row only if the table has a unique key that the new row
            // conflicts with; otherwise each call adds a row.
            using (var command = new SQLiteCommand(query, conn))
            {
                command.Parameters.AddWithValue("@0", mes);
                command.Parameters.AddWithValue("@1", ano);
                // Stored as local time in yyyy-MM-dd HH:mm:ss text, which sorts correctly as a
                // string.
                command.Parameters.AddWithValue("@2", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                command.Parameters.AddWithValue("@3", compras.Count);
                command.Parameters.AddWithValue("@4", totalBienes);
                command.Parameters.AddWithValue("@5", totalServicios);
                command.Parameters.AddWithValue("@6", totalFacturado);
                command.Parameters.AddWithValue("@7", totalITBIS);
                command.Parameters.AddWithValue("@8", totalITBISRetenido);
                command.Parameters.AddWithValue("@9", totalRetenciones);
                // ExecuteNonQuery throws on a SQL error, so the success message below is logged
                // only after the row was written.
                command.ExecuteNonQuery();
            }

            FileLogger.Info("✅ Período guardado exitosamente en Formato606_Periodos");
        }

        // ========================================
        // MÉTODOS AUXILIARES PARA FORMATO 606
        // ========================================

        /// <summary>
        /// Obtiene la clave para agrupar por Tipo de Comprobante Fiscal específico
        /// </summary>
        private string GetFormato606TipoComprobanteKey(QBSDK.QBBillQuery.BillInfo bill)
        {
            // Delegates to the NCF/reference version so both entry points apply the same fallback
            // and length rule.
            return GetFormato606TipoComprobanteKeyFromNcfRef(bill.NCF, bill.RefNumber);
        }

        /// <summary>
        /// Misma lógica que GetFormato606TipoComprobanteKey pero a partir del NCF y el
        /// número de referencia, sin requerir un objeto Bill completo.
        /// </summary>
        private string GetFormato606TipoComprobanteKeyFromNcfRef(string ncf, string refNumber)
        {
            // Falls back to the reference number only when ncf is null. An empty ncf stays empty
            // and yields "Sin NCF" even if refNumber holds a value. Example: ncf null and
            // refNumber " B0100000001 " gives "B0100000001" after trimming. Any result shorter
            // than 3 characters also maps to "Sin NCF".
            string ncfTrimmed = (ncf ?? refNumber ?? "").Trim();

            // Si no hay NCF válido
            if (string.IsNullOrEmpty(ncfTrimmed) || ncfTrimmed.Length < 3)
                return "Sin NCF";

            // Extraer tipo de comprobante fiscal (primeros 3 caracteres)
            return ExtractTipoComprobanteFromNCF(ncfTrimmed);
        }

        /// <summary>
        /// Obtiene la descripción del tipo de comprobante para mostrar en Dashboard y todos los componentes
        /// </summary>
        private string GetFormato606TipoComprobanteDescripcion(string tipoComprobanteKey)
        {
            // This sentinel must match the exact text returned by
            // GetFormato606TipoComprobanteKeyFromNcfRef; if either string changes, keys without an
            // NCF reach the fiscal-type lookup instead.
            if (tipoComprobanteKey == "Sin NCF")
                return "Comprobante sin NCF";

            // Usar GetTipoComprobanteFiscalDescription para obtener la descripción del tipo
            // Donde: tipoComprobanteKey = "B04", "E31", etc. (por ejemplo)
            return GetTipoComprobanteFiscalDescription(tipoComprobanteKey);
        }

        /// <summary>
        /// Obtiene la descripción del tipo de documento de QuickBooks
        /// </summary>
        private string GetDocumentTypeDescription(string documentType)
        {
            // ToUpper makes the match case-insensitive, so "check" gives "Cheque". Unknown types
            // come back unchanged with their original casing, and null gives "Sin Tipo".
            switch (documentType?.ToUpper())
            {
                case "BILL":
                    return "Factura de Compra";
                case "CHECK":
                    return "Cheque";
                case "CREDIT CARD CHARGE":
                    return "Cargo de Tarjeta";
                default:
                    return documentType ?? "Sin Tipo";
            }
        }

        /// <summary>
        /// Extrae el código numérico de 2 dígitos para Tipo de Bienes y Servicios (607/606)
        /// </summary>
        private string NormalizeTipoBienesServiciosCode(string tipo)
        {
            // Null, empty or whitespace-only input yields an empty string rather than null, so
            // callers can compare the result without a null check.
            if (string.IsNullOrWhiteSpace(tipo))
            {
                return string.Empty;
            }

            string t = tipo.Trim();
            // Only the first two characters must be digits, and the rest is ignored. "04 abc"
            // gives "04", while "4" or "A1" give an empty string.
            if (t.Length >= 2 && char.IsDigit(t[0]) && char.IsDigit(t[1]))
            {
                return t.Substring(0, 2);
            }

            return string.Empty;
        }

        /// <summary>
        /// Obtiene la descripción del tipo de retención
        /// </summary>
        private string GetTipoRetencionDescription(string tipo)
        {
            // ToUpper has no effect on digit codes; matching needs the exact zero-padded text. "1"
            // does not match "01", so it is returned unchanged, and null gives "Sin Tipo".
            switch (tipo?.ToUpper())
            {
                case "01": return "Alquileres";
                case "02": return "Honorarios";
                case "03": return "Servicios Profesionales";
                case "04": return "Servicios de Construcción";
                case "05": return "Servicios de Transporte";
                case "06": return "Servicios de Comunicación";
                case "07": return "Servicios de Publicidad";
                case "08": return "Servicios de Seguros";
                case "09": return "Servicios de Reparación";
                case "10": return "Otros Servicios";
                default: return tipo ?? "Sin Tipo";
            }
        }

        /// <summary>
        /// Genera el Resumen Casilla 38 del IT-1 con todas las colecciones (HEADER + Col1-5)
        /// </summary>
        /// <param name="mes">Mes del período (1-12)</param>
        /// <param name="ano">Año del período</param>
        /// <returns>Respuesta con todas las colecciones poblada</returns>
        public IT1SummaryResponse GenerateIT1Summary(int mes, int ano)
        {
            // Any failure in reading or building is logged and rethrown as a plain Exception that
            // wraps the original, so callers must look at InnerException for the specific type.
            try
            {
                System.Diagnostics.Debug.WriteLine($"=== GENERANDO IT-1 SUMMARY para {mes:D2}/{ano} ===");

                // GeneratedAt uses local time, matching the local timestamps written to the period
                // tables.
                var response = new IT1SummaryResponse
                {
                    Year = ano,
                    Month = mes,
                    GeneratedAt = DateTime.Now
                };

                // Obtener datos del Formato 607 (Facturas de Venta)
                var datos607 = GetFormato607Data(mes, ano);
                // The 607 and 606 reads each go through a separate GetConnection call, so they are
                // two separate queries rather than one consistent read of both tables.
                System.Diagnostics.Debug.WriteLine($"✓ Encontrados {datos607.Count} registros del 607");

                // Obtener datos del Formato 606 (Compras)
                var datos606 = GetFormato606Data(mes, ano);
                System.Diagnostics.Debug.WriteLine($"✓ Encontrados {datos606.Count} registros del 606");

                // Construir las colecciones
                BuildHeader(response, datos607);
                // The header and Collections 1–3 use only sales, Collection4 only purchases, and
                // Collection5 both lists. Each builder appends to the response, so calling one
                // twice would duplicate its lines.
                BuildCollection1(response, datos607);
                BuildCollection2(response, datos607);
                BuildCollection3(response, datos607);
                BuildCollection4(response, datos606);
                BuildCollection5(response, datos607, datos606);

                // Counts every row read from both tables, whatever its Status, because neither
                // query filters on Status.
                response.Count = datos607.Count + datos606.Count;

                System.Diagnostics.Debug.WriteLine($"✓ IT-1 Summary generado exitosamente");
                return response;
            }
            catch (Exception ex)
            {
                // Only the message goes to the debug output; the stack trace stays on the inner
                // exception.
                System.Diagnostics.Debug.WriteLine($"✗ Error generando IT-1 Summary: {ex.Message}");
                throw new Exception($"Error generando IT-1 Summary: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Obtiene los datos del Formato 607 (Facturas de Venta) para un período
        /// </summary>
        private List<IT1Formato607Data> GetFormato607Data(int mes, int ano)
        {
            // Returns an empty list, not null, when the period has no rows, which lets the
            // builders check with Any().
            var datos = new List<IT1Formato607Data>();

            using (var conn = GetConnection())
            {
                // Rows are chosen only by PeriodoMes and PeriodoAno, so the month must be 1–12 and
                // the year given in full to match stored values.
                string query = @"
                    SELECT Id, PeriodoMes, PeriodoAno, TxnID, RefNumber, TxnDate,
                           CustomerFullName, CustomerAccountNo, Tipo, NCF, ModifiedNCF,
                           SubtotalLocal, SalesTaxTotalLocal, CashAmount, CheckTransferAmount,
                           CardAmount, CreditSaleAmount, GiftVoucherAmount, BarterAmount,
                           ITBISRetenidoTerceros, ITBISPercibido, RetencionTerceros,
                           ISRPercibido, ImpuestoSelectivoConsumo, OtrosImpuestosTasas,
                           MontoPropinaLegal, Category, Status
                    FROM Formato607_Facturas
                    WHERE PeriodoMes = @mes AND PeriodoAno = @ano";

                using (var cmd = new SQLiteCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@mes", mes);
                    cmd.Parameters.AddWithValue("@ano", ano);

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // A NULL text column comes back as DBNull, whose ToString() is "", so
                            // text fields end up empty. A NULL in any numeric or date column makes
                            // Convert throw, which aborts the whole summary through the catch in
                            // GenerateIT1Summary.
                            datos.Add(new IT1Formato607Data
                            {
                                Id = Convert.ToInt32(reader["Id"]),
                                PeriodoMes = Convert.ToInt32(reader["PeriodoMes"]),
                                PeriodoAno = Convert.ToInt32(reader["PeriodoAno"]),
                                TxnID = reader["TxnID"]?.ToString() ?? "",
                                RefNumber = reader["RefNumber"]?.ToString() ?? "",
                                TxnDate = Convert.ToDateTime(reader["TxnDate"]),
                                CustomerFullName = reader["CustomerFullName"]?.ToString() ?? "",
                                CustomerAccountNo = reader["CustomerAccountNo"]?.ToString() ?? "",
                                Tipo = Convert.ToInt32(reader["Tipo"]),
                                NCF = reader["NCF"]?.ToString() ?? "",
                                ModifiedNCF = reader["ModifiedNCF"]?.ToString() ?? "",
                                SubtotalLocal = Convert.ToDecimal(reader["SubtotalLocal"]),
                                SalesTaxTotalLocal = Convert.ToDecimal(reader["SalesTaxTotalLocal"]),
                                CashAmount = Convert.ToDecimal(reader["CashAmount"]),
                                CheckTransferAmount = Convert.ToDecimal(reader["CheckTransferAmount"]),
                                CardAmount = Convert.ToDecimal(reader["CardAmount"]),
                                CreditSaleAmount = Convert.ToDecimal(reader["CreditSaleAmount"]),
                                GiftVoucherAmount = Convert.ToDecimal(reader["GiftVoucherAmount"]),
                                BarterAmount = Convert.ToDecimal(reader["BarterAmount"]),
                                ITBISRetenidoTerceros = Convert.ToDecimal(reader["ITBISRetenidoTerceros"]),
                                ITBISPercibido = Convert.ToDecimal(reader["ITBISPercibido"]),
                                RetencionTerceros = Convert.ToDecimal(reader["RetencionTerceros"]),
                                ISRPercibido = Convert.ToDecimal(reader["ISRPercibido"]),
                                ImpuestoSelectivoConsumo = Convert.ToDecimal(reader["ImpuestoSelectivoConsumo"]),
                                OtrosImpuestosTasas = Convert.ToDecimal(reader["OtrosImpuestosTasas"]),
                                MontoPropinaLegal = Convert.ToDecimal(reader["MontoPropinaLegal"]),
                                Category = reader["Category"]?.ToString() ?? "",
                                Status = reader["Status"]?.ToString() ?? ""
                            });
                        }
                    }
                }
            }

            // The using blocks have closed the reader, command and connection before the list is
            // returned.
            return datos;
        }

        /// <summary>
        /// Obtiene los datos del Formato 606 (Compras) para un período
        /// </summary>
        private List<IT1Formato606Data> GetFormato606Data(int mes, int ano)
        {
            // Same contract as the 607 reader: an empty list for a period without purchases, never
            // null.
            var datos = new List<IT1Formato606Data>();

            using (var conn = GetConnection())
            {
                // Selects every 606 purchase row for the month; the column names must match the
                // property mapping below, which reads by name.
                string query = @"
                    SELECT Id, PeriodoMes, PeriodoAno, TxnID, RefNumber, TxnDate,
                           DocumentType, VendorFullName, VendorTaxID, NCF, ModifiedNCF,
                           TotalInvoicedAmount, GoodsAmount, ServicesAmount, ITBISInvoiced,
                           ITBISRetained, ITBISCost, ISRRetentionAmount, LegalTipAmount,
                           PaymentMethod, Status
                    FROM Formato606_Facturas
                    WHERE PeriodoMes = @mes AND PeriodoAno = @ano";

                using (var cmd = new SQLiteCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@mes", mes);
                    cmd.Parameters.AddWithValue("@ano", ano);

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // PaymentMethod is the only field normalised on read. It goes through
                            // PaymentMethod606Catalog with "04 - COMPRA A CREDITO" as the
                            // fallback, so the summaries see the catalog's form rather than the
                            // raw stored text.
                            datos.Add(new IT1Formato606Data
                            {
                                Id = Convert.ToInt32(reader["Id"]),
                                PeriodoMes = Convert.ToInt32(reader["PeriodoMes"]),
                                PeriodoAno = Convert.ToInt32(reader["PeriodoAno"]),
                                TxnID = reader["TxnID"]?.ToString() ?? "",
                                RefNumber = reader["RefNumber"]?.ToString() ?? "",
                                TxnDate = Convert.ToDateTime(reader["TxnDate"]),
                                DocumentType = reader["DocumentType"]?.ToString() ?? "",
                                VendorFullName = reader["VendorFullName"]?.ToString() ?? "",
                                VendorTaxID = reader["VendorTaxID"]?.ToString() ?? "",
                                NCF = reader["NCF"]?.ToString() ?? "",
                                ModifiedNCF = reader["ModifiedNCF"]?.ToString() ?? "",
                                TotalInvoicedAmount = Convert.ToDecimal(reader["TotalInvoicedAmount"]),
                                GoodsAmount = Convert.ToDecimal(reader["GoodsAmount"]),
                                ServicesAmount = Convert.ToDecimal(reader["ServicesAmount"]),
                                ITBISInvoiced = Convert.ToDecimal(reader["ITBISInvoiced"]),
                                ITBISRetained = Convert.ToDecimal(reader["ITBISRetained"]),
                                ITBISCost = Convert.ToDecimal(reader["ITBISCost"]),
                                ISRRetentionAmount = Convert.ToDecimal(reader["ISRRetentionAmount"]),
                                LegalTipAmount = Convert.ToDecimal(reader["LegalTipAmount"]),
                                PaymentMethod = PaymentMethod606Catalog.NormalizeOrDefault(reader["PaymentMethod"]?.ToString(), "04 - COMPRA A CREDITO"),
                                Status = reader["Status"]?.ToString() ?? ""
                            });
                        }
                    }
                }
            }

            // With no rows, Collection4 and Collection5 get an empty list.
            return datos;
        }

        /// <summary>
        /// Construye el HEADER del IT-1 - Agrupado por Tipo de Comprobante Fiscal (B01, B02, E31, etc.)
        /// </summary>
        private void BuildHeader(IT1SummaryResponse response, List<IT1Formato607Data> datos607)
        {
            // With no sales, the header stays empty, with not even a TOTAL GENERAL line.
            if (!datos607.Any()) return;

            // Separar documentos por serie de NCF
            var comprobantesFisicos = datos607
                .Where(d => !string.IsNullOrEmpty(d.NCF) && d.NCF.StartsWith("B"))
                .ToList();

            // The B and E filters above and here use case-sensitive StartsWith. An NCF beginning
            // with any other character, or empty, joins neither series but still counts in TOTAL
            // GENERAL.
            var comprobantesElectronicos = datos607
                .Where(d => !string.IsNullOrEmpty(d.NCF) && d.NCF.StartsWith("E"))
                .ToList();

            // Comprobantes Físicos
            if (comprobantesFisicos.Any())
            {
                // Series values use SubtotalLocal, not SalesTaxTotalLocal, so header amounts
                // exclude the stored sales tax.
                response.Header.Add(new IT1SummaryLine
                {
                    Name = "TIPO B - Comprobantes Físicos",
                    Value = comprobantesFisicos.Sum(d => d.SubtotalLocal),
                    Count = comprobantesFisicos.Count
                });
            }

            // Comprobantes Electrónicos
            if (comprobantesElectronicos.Any())
            {
                response.Header.Add(new IT1SummaryLine
                {
                    Name = "TIPO E - Comprobantes Electrónicos",
                    Value = comprobantesElectronicos.Sum(d => d.SubtotalLocal),
                    Count = comprobantesElectronicos.Count
                });
            }

            // Extraer los primeros 3 caracteres de NCF como tipo de comprobante fiscal
            var agrupadoPorTipoFiscal = datos607
                .Where(d => !string.IsNullOrEmpty(d.NCF))
                .GroupBy(d => d.NCF.Length >= 3 ? d.NCF.Substring(0, 3) : d.NCF)
                .OrderBy(g => g.Key)
                .ToList();

            // Desglose por tipo específico
            foreach (var grupo in agrupadoPorTipoFiscal)
            {
                // The key is the first three NCF characters. An NCF shorter than three characters
                // forms its own group under the full text, and that text is still passed to
                // IT1NCFTypes.GetDescription.
                string tipoCodigo = grupo.Key; // B01, B02, E31, etc.
                string tipoDescripcion = IT1NCFTypes.GetDescription(tipoCodigo);
                decimal totalTipo = grupo.Sum(d => d.SubtotalLocal);
                int countTipo = grupo.Count();

                // A group always holds at least one row, so countTipo is never 0 and every prefix
                // gets a line, even when its subtotal is zero or negative.
                if (totalTipo > 0 || countTipo > 0)
                {
                    response.Header.Add(new IT1SummaryLine
                    {
                        Name = $"{tipoCodigo} - {tipoDescripcion}",
                        Value = totalTipo,
                        Count = countTipo
                    });
                }
            }

            // Total General
            decimal totalGeneral = datos607.Sum(d => d.SubtotalLocal);
            // Example: B0100000001 at 100, B0100000002 at 200, E310000000001 at 50 and an empty
            // NCF at 10 give TIPO B 300 (2), TIPO E 50 (1), B01 300 (2), E31 50 (1) and TOTAL
            // GENERAL 360 (4). Series and prefix lines repeat the same amounts, so the header
            // lines must not be added together.
            int countGeneral = datos607.Count;

            // The early return guarantees at least one row here, so this line is always added when
            // the method reaches it.
            if (totalGeneral > 0 || countGeneral > 0)
            {
                response.Header.Add(new IT1SummaryLine
                {
                    Name = "TOTAL GENERAL",
                    Value = totalGeneral,
                    Count = countGeneral
                });
            }
        }

        /// <summary>
        /// Col1: Formas de Pago de VENTAS (por método de pago)
        /// Suma las columnas de monto de cada método de pago de las facturas
        /// </summary>
        private void BuildCollection1(IT1SummaryResponse response, List<IT1Formato607Data> datos607)
        {
            // No sales means Collection1 stays empty.
            if (!datos607.Any()) return;

            // Calcular desde las columnas específicas de cada método de pago
            var efectivo = datos607.Sum(d => d.CashAmount);
            // Each payment column is summed over all invoices. A method is listed only when its
            // net sum is above zero, so zero or negative totals leave no line.
            var chequesTransferencias = datos607.Sum(d => d.CheckTransferAmount);
            var tarjeta = datos607.Sum(d => d.CardAmount);
            var creditoDias = datos607.Sum(d => d.CreditSaleAmount);
            var bonos = datos607.Sum(d => d.GiftVoucherAmount);
            var permuta = datos607.Sum(d => d.BarterAmount);

            // Agregar cada método de pago que tenga monto > 0
            if (efectivo > 0)
            {
                // Lines are added in this fixed order, with "Ventas a Crédito" between the 03 and
                // 04 entries and without a numeric prefix. Count is not set on these lines, so it
                // keeps its default.
                response.Collection1.Add(new IT1SummaryLine
                {
                    Name = "01-Efectivo",
                    Value = efectivo
                });
            }

            if (chequesTransferencias > 0)
            {
                response.Collection1.Add(new IT1SummaryLine
                {
                    Name = "02-Cheques/Transferencias/Depósitos",
                    Value = chequesTransferencias
                });
            }

            if (tarjeta > 0)
            {
                response.Collection1.Add(new IT1SummaryLine
                {
                    Name = "03-Tarjeta Crédito/Débito",
                    Value = tarjeta
                });
            }

            if (creditoDias > 0)
            {
                response.Collection1.Add(new IT1SummaryLine
                {
                    Name = "Ventas a Crédito",
                    Value = creditoDias
                });
            }

            if (bonos > 0)
            {
                response.Collection1.Add(new IT1SummaryLine
                {
                    Name = "04-Bonos/Gift Vouchers",
                    Value = bonos
                });
            }

            if (permuta > 0)
            {
                response.Collection1.Add(new IT1SummaryLine
                {
                    Name = "05-Permuta",
                    Value = permuta
                });
            }
        }

        /// <summary>
        /// Col2: Tipo de Bienes y Servicios de VENTAS
        /// </summary>
        private void BuildCollection2(IT1SummaryResponse response, List<IT1Formato607Data> datos607)
        {
            // No sales means Collection2 stays empty.
            if (!datos607.Any()) return;

            // GroupBy uses exact, case-sensitive string equality, so "Servicios" and "servicios"
            // become separate lines, sorted by the key.
            var porCategoria = datos607
                .Where(d => !string.IsNullOrEmpty(d.Category))
                .GroupBy(d => d.Category)
                .OrderBy(g => g.Key)
                .ToList();

            foreach (var grupo in porCategoria)
            {
                decimal monto = grupo.Sum(d => d.SubtotalLocal);
                // Categories whose subtotal is zero or negative are dropped. Example: category A
                // with 100 and -20 plus an uncategorised 30 gives A 80 and NINGUNO 30.
                if (monto > 0)
                {
                    response.Collection2.Add(new IT1SummaryLine
                    {
                        Name = grupo.Key,
                        Value = monto
                    });
                }
            }

            // Facturas sin categoría asignada
            decimal montoSinCategoria = datos607
                .Where(d => string.IsNullOrEmpty(d.Category))
                .Sum(d => d.SubtotalLocal);

            // Rows whose Category was NULL in the database arrive here as "", because the reader
            // maps NULL text to empty, so they are reported under NINGUNO.
            if (montoSinCategoria > 0)
            {
                response.Collection2.Add(new IT1SummaryLine
                {
                    Name = "NINGUNO",
                    Value = montoSinCategoria
                });
            }
        }
    }
}
