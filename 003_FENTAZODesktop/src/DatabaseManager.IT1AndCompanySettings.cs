/*
 * Turns lists of IT1 sales (607) and purchase (606) records into summary lines appended to
 * Collection3, Collection4 and Collection5 of an IT1SummaryResponse, and stores company settings
 * as key/value rows in the SystemConfig table. Each builder sums one field per line and appends
 * that line only when the total is above zero, so zero or negative totals produce no line and the
 * order of appended lines is fixed by the code. Each settings method calls EnsureInitialized
 * before using the class's ExecuteNonQuery, ExecuteScalar or ExecuteQuery helpers. Save, GetAll
 * and Delete rethrow failures wrapped in a new Exception, while the single-key read logs the
 * failure and returns its default. It also holds the DGII Table 2.2 code list and the data classes
 * used for Formato 606 summaries.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.Data.SQLite;
using System.Diagnostics;
using FENTAZO_Desktop.Fiscal;

namespace FENTAZO_Desktop
{
    public partial class DatabaseManager : IDisposable
    {
        /// <summary>
        /// Appends sales tax lines to response.Collection3, which must already exist. datos607 must
        /// not be null, because Any throws on null. An empty list returns before any line is added.
        /// </summary>
        private void BuildCollection3(IT1SummaryResponse response, List<IT1Formato607Data> datos607)
        {
            if (!datos607.Any()) return;

            // All eight totals are summed up front, one pass over the list per field. Each total
            // is then tested on its own, so a total of 0 or below is dropped without affecting the
            // other lines.
            var totalITBISVentas = datos607.Sum(d => d.SalesTaxTotalLocal);
            var totalRetenidoTerceros = datos607.Sum(d => d.ITBISRetenidoTerceros);
            var totalITBISPercibido = datos607.Sum(d => d.ITBISPercibido);
            var totalRetencionRenta = datos607.Sum(d => d.RetencionTerceros);
            var totalISRPercibido = datos607.Sum(d => d.ISRPercibido);
            var totalImpuestoSelectivo = datos607.Sum(d => d.ImpuestoSelectivoConsumo);
            var totalOtrosImpuestos = datos607.Sum(d => d.OtrosImpuestosTasas);
            var totalPropina = datos607.Sum(d => d.MontoPropinaLegal);

            if (totalITBISVentas > 0)
            {
                response.Collection3.Add(new IT1SummaryLine
                {
                    Name = "ITBIS Facturado",
                    Value = totalITBISVentas
                });
            }

            if (totalRetenidoTerceros > 0)
            {
                response.Collection3.Add(new IT1SummaryLine
                {
                    Name = "ITBIS Retenido por Terceros",
                    Value = totalRetenidoTerceros
                });
            }

            if (totalITBISPercibido > 0)
            {
                response.Collection3.Add(new IT1SummaryLine
                {
                    Name = "ITBIS Percibido",
                    Value = totalITBISPercibido
                });
            }

            if (totalRetencionRenta > 0)
            {
                response.Collection3.Add(new IT1SummaryLine
                {
                    Name = "Retención Renta de Terceros",
                    Value = totalRetencionRenta
                });
            }

            if (totalISRPercibido > 0)
            {
                response.Collection3.Add(new IT1SummaryLine
                {
                    Name = "ISR Percibido",
                    Value = totalISRPercibido
                });
            }

            if (totalImpuestoSelectivo > 0)
            {
                response.Collection3.Add(new IT1SummaryLine
                {
                    Name = "Impuesto Selectivo al Consumo",
                    Value = totalImpuestoSelectivo
                });
            }

            if (totalOtrosImpuestos > 0)
            {
                response.Collection3.Add(new IT1SummaryLine
                {
                    Name = "Otros Impuestos/Tasas",
                    Value = totalOtrosImpuestos
                });
            }

            if (totalPropina > 0)
            {
                response.Collection3.Add(new IT1SummaryLine
                {
                    Name = "Monto Propina Legal",
                    Value = totalPropina
                });
            }
        }

        /// <summary>
        /// Appends purchase lines to response.Collection4 under Group numbers that tie related
        /// lines together: 1 for receipt type, 2 for goods and services, 3 for ITBIS, 4 for income
        /// tax withholding, and 6 for the grand total. An empty or null list behaves as in
        /// BuildCollection3.
        /// </summary>
        private void BuildCollection4(IT1SummaryResponse response, List<IT1Formato606Data> datos606)
        {
            if (!datos606.Any()) return;

            // Separar por tipo de comprobante
            var comprobantesB = datos606.Where(d => !string.IsNullOrEmpty(d.NCF) && d.NCF.StartsWith("B")).ToList();
            // The prefix test is ordinal and case-sensitive in effect for these letters, so
            // lowercase prefixes are not matched. Records whose NCF is null, empty, or starts with
            // any other letter fall into neither list. They are still counted in the goods,
            // services, ITBIS and TOTAL GASTOS lines. Example: NCFs "B01…", "E31…" and null give a
            // B count of 1, an E count of 1 and a TOTAL GASTOS count of 3.
            var comprobantesE = datos606.Where(d => !string.IsNullOrEmpty(d.NCF)  && d.NCF.StartsWith("E")).ToList();

            // Agregar comprobantes B (físicos)
            if (comprobantesB.Any())
            {
                // Count carries the number of B records and Value carries the sum of their
                // TotalInvoicedAmount, so a consumer can show both the quantity and the amount of
                // documents.
                response.Collection4.Add(new IT1SummaryLine
                {
                    Name = "TIPO B - Comprobantes Físicos (Gastos)",
                    Value = comprobantesB.Sum(d => d.TotalInvoicedAmount),
                    Count = comprobantesB.Count,
                    Group = 1
                });
            }

            // Agregar comprobantes E (electrónicos)
            if (comprobantesE.Any())
            {
                response.Collection4.Add(new IT1SummaryLine
                {
                    Name = "TIPO E - Comprobantes Electrónicos (Gastos)",
                    Value = comprobantesE.Sum(d => d.TotalInvoicedAmount),
                    Count = comprobantesE.Count,
                    Group = 1
                });
            }

            // Separar por tipo de bienes/servicios
            decimal totalBienes = datos606.Sum(d => d.GoodsAmount);
            // Goods and services are summed over the whole list, not only over the B and E
            // records.
            decimal totalServicios = datos606.Sum(d => d.ServicesAmount);

            if (totalBienes > 0)
            {
                response.Collection4.Add(new IT1SummaryLine
                {
                    Name = "Gastos en Bienes",
                    Value = totalBienes,
                    Group = 2
                });
            }

            if (totalServicios > 0)
            {
                response.Collection4.Add(new IT1SummaryLine
                {
                    Name = "Gastos en Servicios",
                    Value = totalServicios,
                    Group = 2
                });
            }

            // Retenciones en gastos
            decimal totalITBISGastos = datos606.Sum(d => d.ITBISInvoiced);
            decimal totalITBISRetenidoGastos = datos606.Sum(d => d.ITBISRetained);
            // Together with the two sums above, this feeds the Group 3 lines. BuildCollection5
            // sums ITBISInvoiced and ITBISRetained again on its own.
            decimal totalCostoITBIS = datos606.Sum(d => d.ITBISCost);

            if (totalITBISGastos > 0)
            {
                response.Collection4.Add(new IT1SummaryLine
                {
                    Name = "ITBIS Facturado (Gastos)",
                    Value = totalITBISGastos,
                    Group = 3
                });
            }

            if (totalITBISRetenidoGastos > 0)
            {
                response.Collection4.Add(new IT1SummaryLine
                {
                    Name = "ITBIS Retenido (Gastos)",
                    Value = totalITBISRetenidoGastos,
                    Group = 3
                });
            }

            if (totalCostoITBIS > 0)
            {
                response.Collection4.Add(new IT1SummaryLine
                {
                    Name = "ITBIS Llevado al Costo",
                    Value = totalCostoITBIS,
                    Group = 3
                });
            }

            decimal totalISRRetenido = datos606.Sum(d => d.ISRRetentionAmount);
            decimal totalRentaRetenida = datos606.Sum(d => d.ISRRetentionAmount);

            if (totalISRRetenido > 0)
            {
                response.Collection4.Add(new IT1SummaryLine
                {
                    Name = "ISR Retenido",
                    Value = totalISRRetenido,
                    Group = 4
                });
            }

            if (totalRentaRetenida > 0)
            {
                response.Collection4.Add(new IT1SummaryLine
                {
                    Name = "Retención Renta",
                    Value = totalRentaRetenida,
                    Group = 4
                });
            }

            // Totales
            decimal totalGenerales = datos606.Sum(d => d.TotalInvoicedAmount);
            // Count here is the full number of 606 records, including those with no B or E prefix.
            if (totalGenerales > 0)
            {
                response.Collection4.Add(new IT1SummaryLine
                {
                    Name = "TOTAL GASTOS",
                    Value = totalGenerales,
                    Count = datos606.Count,
                    Group = 6
                });
            }
        }

        /// <summary>
        /// Appends the ITBIS settlement to response.Collection5: the ITBIS generated in sales, then
        /// the credits, then the net balance. Unlike the other builders it has no early return.
        /// Empty lists simply sum to zero and add nothing, but a null list throws.
        /// </summary>
        private void BuildCollection5(IT1SummaryResponse response, List<IT1Formato607Data> datos607, List<IT1Formato606Data> datos606)
        {
            // Cálculos de ITBIS de ventas
            decimal itbisVentas = datos607.Sum(d => d.SalesTaxTotalLocal);

            if (itbisVentas > 0)
            {
                response.Collection5.Add(new IT1SummaryLine
                {
                    Name = "ITBIS Generado en Ventas",
                    Value = itbisVentas,
                    Group = 1
                });
            }

            decimal itbisCredito = datos606.Sum(d => d.ITBISInvoiced);
            decimal itbisRetenido = datos606.Sum(d => d.ITBISRetained);
            // The credit used for the balance is invoiced plus retained ITBIS from purchases.
            // Example: 10,000 invoiced plus 2,000 retained gives 12,000.
            decimal totalCredito = itbisCredito + itbisRetenido;

            if (itbisCredito > 0)
            {
                response.Collection5.Add(new IT1SummaryLine
                {
                    Name = "ITBIS Crédito (Compras)",
                    Value = itbisCredito,
                    Group = 2
                });
            }

            if (itbisRetenido > 0)
            {
                response.Collection5.Add(new IT1SummaryLine
                {
                    Name = "ITBIS Retenido",
                    Value = itbisRetenido,
                    Group = 2
                });
            }

            if (totalCredito > 0)
            {
                response.Collection5.Add(new IT1SummaryLine
                {
                    Name = "Total ITBIS Crédito",
                    Value = totalCredito,
                    Group = 2
                });
            }

            // Diferencia final
            decimal diferencia = itbisVentas - totalCredito;
            // A positive difference means tax is owed and a negative one means a balance in the
            // taxpayer's favour. Example: sales ITBIS of 18,000 minus a credit of 12,000 gives
            // 6,000 "a Pagar". Sales ITBIS of 5,000 minus 12,000 gives -7,000, shown as "Saldo a
            // Favor" 7,000.
            string tipoDiferencia = diferencia >= 0 ? "ITBIS a Pagar a la DGII" : "Saldo a Favor";

            // The test is true for any non-zero difference, so an exact balance of 0 adds no Group
            // 3 line even though its label would read "a Pagar". The value is stored as a
            // magnitude, and the label carries the sign.
            if (Math.Abs(diferencia) > 0)
            {
                response.Collection5.Add(new IT1SummaryLine
                {
                    Name = tipoDiferencia,
                    Value = Math.Abs(diferencia),
                    Group = 3
                });
            }
        }

        /// <summary>
        /// Guarda o actualiza una configuración de empresa
        /// </summary>
        public void SaveCompanySetting(string key, string value)
        {
            // Throws before any logging when the manager is not ready. The try block below only
            // wraps the write itself.
            EnsureInitialized();

            try
            {
                // Values longer than 50 characters are cut to their first 50 plus "..." in the
                // file log. A null value is logged as empty, because the null-conditional
                // comparison is false.
                FileLogger.Debug($"Guardando configuración de empresa: {key} = {(value?.Length > 50 ? value.Substring(0, 50) + "..." : value)}");

                // INSERT OR REPLACE turns a save into an upsert only when SystemConfig has a
                // unique or primary key on ConfigKey. With such a key, the old row is deleted and
                // a new one inserted. LastModified comes from SQLite's datetime('now'), which is
                // UTC.
                var query = @"
                    INSERT OR REPLACE INTO SystemConfig (ConfigKey, ConfigValue, LastModified)
                    VALUES (@0, @1, datetime('now'))";

                // key and value are passed after the query in the order of the @0 and @1
                // placeholders.
                ExecuteNonQuery(query, key, value);

                FileLogger.Info($"✅ Configuración de empresa guardada: {key}");
                Debug.WriteLine($"Company setting saved: {key} = {value}");
            }
            catch (Exception ex)
            {
                FileLogger.Error($"Error guardando configuración de empresa {key}", ex);
                Debug.WriteLine($"Error saving company setting {key}: {ex.Message}");
                // The original exception is kept as InnerException, so callers still see the
                // database cause behind the generic message.
                throw new Exception($"Error saving company setting: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Obtiene una configuración de empresa por clave
        /// </summary>
        public string GetCompanySetting(string key, string defaultValue = "")
        {
            EnsureInitialized();

            try
            {
                var query = "SELECT ConfigValue FROM SystemConfig WHERE ConfigKey = @param0";
                // ExecuteScalar yields the first column of the first row. A missing key gives
                // null, and a stored SQL NULL gives DBNull, so both cases are checked below.
                var result = ExecuteScalar(query, key);

                if (result == null || result == DBNull.Value)
                {
                    return defaultValue;
                }

                return result.ToString();
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error getting company setting {key}: {ex.Message}");
                return defaultValue;
            }
        }

        /// <summary>
        /// Obtiene todas las configuraciones de empresa como diccionario
        /// </summary>
        public Dictionary<string, string> GetAllCompanySettings()
        {
            // Unlike the single-key read, an initialization failure here is outside the try, so it
            // propagates unwrapped.
            EnsureInitialized();

            var settings = new Dictionary<string, string>();

            try
            {
                var query = "SELECT ConfigKey, ConfigValue FROM SystemConfig";
                var result = ExecuteQuery(query);

                foreach (DataRow row in result.Rows)
                {
                    var key = row["ConfigKey"].ToString();
                    var value = row["ConfigValue"].ToString();
                    // The indexer overwrites instead of throwing, so if duplicate ConfigKey rows
                    // exist the last one read wins. A NULL ConfigValue becomes an empty string
                    // through DBNull.ToString().
                    settings[key] = value;
                }

                Debug.WriteLine($"Loaded {settings.Count} company settings");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error getting all company settings: {ex.Message}");
                throw new Exception($"Error getting company settings: {ex.Message}", ex);
            }

            return settings;
        }

        /// <summary>
        /// Elimina una configuración de empresa
        /// </summary>
        public void DeleteCompanySetting(string key)
        {
            EnsureInitialized();

            try
            {
                var query = "DELETE FROM SystemConfig WHERE ConfigKey = @0";
                // Deleting a key that does not exist affects no rows and does not throw.
                ExecuteNonQuery(query, key);

                Debug.WriteLine($"Company setting deleted: {key}");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error deleting company setting {key}: {ex.Message}");
                throw new Exception($"Error deleting company setting: {ex.Message}", ex);
            }
        }

        #region Formato 606 - DGII Official Table 2.2 (TIPO DE BIENES Y SERVICIOS)

        /// <summary>
        /// Forwards the line and the value to Formato606Totals.ConSigno and returns its result
        /// unchanged.
        /// </summary>
        internal static decimal UsdA(FENTAZO_Desktop.Fiscal.Formato606Linea l, decimal valor)
            => FENTAZO_Desktop.Fiscal.Formato606Totals.ConSigno(l, valor);

        /// <summary>
        /// Oficial DGII Table 2.2 — TIPO DE BIENES Y SERVICIOS.
        /// Codes 01-11.
        /// </summary>
        private static readonly (string Codigo, string Descripcion, int Orden)[] Formato606TipoBienesServiciosDefaults = new[]
        {
            ("01", "Gastos de personal", 1),
            ("02", "Gastos por trabajos, suministros y servicios", 2),
            ("03", "Arrendamientos", 3),
            ("04", "Gastos de activos fijos", 4),
            ("05", "Gastos de representación", 5),
            ("06", "Otras deducciones admitidas", 6),
            ("07", "Gastos financieros", 7),
            ("08", "Gastos extraordinarios", 8),
            ("09", "Compras y gastos que forman parte del costo de venta", 9),
            ("10", "Adquisiciones de activos", 10),
            ("11", "Gastos de seguros", 11),
        };

        #endregion

        #region Formato 606 Classes

        /// <summary>
        /// Información del período para el Formato 606
        /// </summary>
        public class Formato606Periodo
        {
            /// <summary>
            /// Mes and Ano identify the reporting month. The Total fields hold sums for that period
            /// and are filled by whatever code builds the instance.
            /// </summary>
            public int Mes { get; set; }
            public int Ano { get; set; }
            public DateTime FechaGeneracion { get; set; }
            public int TotalDocumentos { get; set; }
            public decimal TotalBienes { get; set; }
            public decimal TotalServicios { get; set; }
            public decimal TotalFacturado { get; set; }
            public decimal TotalITBIS { get; set; }
            public decimal TotalITBISRetenido { get; set; }
            public decimal TotalRetenciones { get; set; }
            public decimal TotalITBISBienes { get; set; }
            public decimal TotalITBISServicios { get; set; }
        }

        /// <summary>
        /// Resumen por tipo de comprobante
        /// </summary>
        public class Formato606Resumenes
        {
            /// <summary>
            /// The constructor creates all four lists so callers can Add right away without null
            /// checks. The setters are public, so a caller can still replace a list with null.
            /// </summary>
            public Formato606Resumenes()
            {
                TipoComprobante = new List<ResumenTipoComprobante>();
                TipoBienesServicios = new List<ResumenTipoBienesServicios>();
                TipoRetencion = new List<ResumenTipoRetencion>();
                TipoPago = new List<ResumenTipoPago>();
            }
            public List<ResumenTipoComprobante> TipoComprobante { get; set; }
            public List<ResumenTipoBienesServicios> TipoBienesServicios { get; set; }
            public List<ResumenTipoRetencion> TipoRetencion { get; set; }
            public List<ResumenTipoPago> TipoPago { get; set; }
        }

        /// <summary>
        /// Resumen por tipo de bienes y servicios (DGII Table 2.2)
        /// </summary>
        public class ResumenTipoBienesServicios
        {
            /// <summary>
            /// Holds a Table 2.2 code, as in Formato606TipoBienesServiciosDefaults, with goods and
            /// services counts and amounts kept apart.
            /// </summary>
            public string TipoBienesServicios { get; set; }
            public string Descripcion { get; set; }
            public int CantidadBienes { get; set; }
            public decimal MontoBienes { get; set; }
            public int CantidadServicios { get; set; }
            public decimal MontoServicios { get; set; }
            public decimal TotalFacturado { get; set; }
            public decimal TotalITBIS { get; set; }
            public decimal TotalITBISRetenido { get; set; }
            public decimal TotalITBISProporcional { get; set; }
        }

        /// <summary>
        /// Catalog item for Tipo de Bienes y Servicios (DGII Table 2.2)
        /// </summary>
        public class TipoBienesServiciosCatalogItem
        {
            /// <summary>
            /// Codigo is meant to match a code from the Table 2.2 list above, such as "03".
            /// </summary>
            public string Codigo { get; set; }
            public string Descripcion { get; set; }
            public int Orden { get; set; }
            public bool Activo { get; set; }

            /// <summary>
            /// Computed on each read from the current values. For example, Codigo "03" with
            /// Descripcion "Arrendamientos" gives "03 - Arrendamientos".
            /// </summary>
            public string DisplayLabel => $"{Codigo} - {Descripcion}";
        }

        /// <summary>
        /// Resumen por tipo de retención
        /// </summary>
        public class ResumenTipoRetencion
        {
            public string TipoRetencion { get; set; }
            public string Descripcion { get; set; }
            /// <summary>
            /// Cantidad is the number of documents with this withholding type. MontoBase is the
            /// amount the withholding applies to, and MontoRetenido is the amount withheld.
            /// </summary>
            public int Cantidad { get; set; }
            public decimal MontoRetenido { get; set; }
            public decimal MontoBase { get; set; }
        }

        /// <summary>
        /// Métricas generales del Formato 606
        /// </summary>
        public class Formato606Metricas
        {
            public int TotalDocumentos { get; set; }
            public decimal TotalBienes { get; set; }
            public decimal TotalServicios { get; set; }
            public decimal TotalFacturado { get; set; }
            public decimal TotalITBIS { get; set; }
            public decimal TotalITBISRetenido { get; set; }
            public decimal TotalRetenciones { get; set; }
            /// <summary>
            /// PromedioDocumento and CrecimientoVsAnterior are plain settable values. This class
            /// does not derive them from the other fields.
            /// </summary>
            public decimal PromedioDocumento { get; set; }
            public decimal CrecimientoVsAnterior { get; set; }
        }

        #endregion
    }
}
