/*
 * Defines the B-1 profit-and-loss box catalog and the data shapes used by the D annex worksheet.
 * Build assembles the 2018 catalog on an A1CatalogVersion through A1Catalog helpers: income
 * sections 1–3, total 4, cost of sales 5, expense sections 6–13, then result 14 and control 15.
 * Build2026 starts from that catalog and edits it, so any box added in Build also appears in the
 * 2026 version unless removed there. The remaining classes carry D annex inputs, linked context
 * values, D-1 rows, worksheet lines and the report, which derives fiscal depreciation, cost of
 * sales and closing inventory from annex amounts.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FENTAZO_Desktop.Fiscal
{
    /// <summary>
    /// B-1: casillas del anexo de cuentas de resultados.
    /// B1-2018 sigue el instructivo público; B1-2026, vigente desde el ejercicio 2025, sigue la
    /// plantilla oficial IR-2 (Vers. 2026) y no incluye la casilla 11.3.
    /// </summary>
    public static class B1Catalog
    {
        /// <summary>
        /// Version identifiers written into A1CatalogVersion.Version by Build and Build2026.
        /// </summary>
        public const string Version2018 = "B1-2018";
        public const string Version2026 = "B1-2026";

        /// <summary>
        /// Codes of boxes that Build references elsewhere: box 4 appears inside the result formula
        /// and box 14 inside the control formula.
        /// </summary>
        public const string TotalIncomeBox = "4";
        public const string CostOfSalesBox = "5";
        public const string ResultBox = "14";
        /// <summary>Control: la suma de las columnas debe dar cero.</summary>
        public const string ControlBox = "15";
        /// <summary>Casilla 11.3 — sin identificar en el instructivo público.</summary>
        public const string UnidentifiedBox = "11.3";

        /// <summary>
        /// Starts from a full Build() result, so the 11.3 box and its parent link exist before
        /// being edited here.
        /// </summary>
        internal static A1CatalogVersion Build2026()
        {
            var version = Build();
            version.Version = Version2026;
            version.EffectiveFromYear = 2025;
            version.Verified = true;
            version.SourceNote = "Cotejado con la plantilla oficial IR-2, Vers. 2026 (hoja B-1).";

            // Find runs before Remove, so the box must still be present; a second call on an
            // already edited version would pass whatever Find returns for a missing box.
            version.Boxes.Remove(version.Find(UnidentifiedBox));
            // Box 11's child list is rewritten because it still names 11.3 after the removal;
            // leaving it unchanged would point the section total at a box that no longer exists.
            version.Find("11").Children = new List<string> { "11.1", "11.2", "11.4" };
            // Only the label changes; the 2026 name records that box 5 equals annex D boxes 39
            // plus 52, which is what DAnnexReport.CostOfSales computes.
            version.Find("5").Name = "Costo de venta (anexo D: casillas 39 + 52)";
            return version;
        }

        /// <summary>
        /// Builds the 2018 catalog; boxes are appended in form order, so section 1 is added first
        /// and the control box last.
        /// </summary>
        internal static A1CatalogVersion Build()
        {
            // CurrentYearResultBox is left null for this profit-and-loss scope, unlike balance
            // catalogs that may name one.
            var version = new A1CatalogVersion
            {
                Version = Version2018,
                FormCode = "B1",
                AccountScope = AnnexAccountScope.ProfitAndLoss,
                CurrentYearResultBox = null,
                EffectiveFromYear = 2018,
                SourceNote = "Casillas del Anexo B-1 según el instructivo público de la DGII, "
                             + "pendientes de cotejo con la plantilla IR-2-2026. La casilla 11.3 no está identificada."
            };
            // Local aliases so each Section call can state the side compactly; C is credit
            // (income) and D is debit (costs and expenses).
            const A1Side C = A1Side.Credit, D = A1Side.Debit;

            A1Catalog.Section(version, "1", "Ingresos de operaciones", "Ingresos de operaciones netos", C, 1,
                A1Catalog.D("1.1", "Ingresos ventas locales"),
                A1Catalog.D("1.2", "Ingresos exportaciones"),
                A1Catalog.D("1.3", "Devoluciones sobre venta (-)"),
                A1Catalog.D("1.4", "Descuentos sobre venta (-)"),
                A1Catalog.D("1.5", "Otros ingresos"));
            // Las devoluciones y los descuentos disminuyen los ingresos.
            foreach (var child in new[] { "1.3", "1.4" }) version.Find(child).Side = D;
            // The leading minus on 1.3 and 1.4 follows the same convention as the result total
            // below, where subtracted boxes carry "-". With sales 1000, returns 50 and discounts
            // 20, box 1 is 930.
            version.Find("1").Children = new[] { "1.1", "1.2", "-1.3", "-1.4", "1.5" }.ToList();

            A1Catalog.Section(version, "2", "Ingresos financieros", "Ingresos financieros", C, 1,
                A1Catalog.D("2.1", "Intereses por inversiones financieras en instituciones reguladas"),
                A1Catalog.D("2.2", "Intereses por inversiones financieras en instituciones no reguladas"),
                A1Catalog.D("2.3", "Dividendos"),
                A1Catalog.D("2.4", "Intereses por préstamos con entidades relacionadas"),
                A1Catalog.D("2.5", "Intereses por préstamos con entidades no relacionadas"),
                A1Catalog.D("2.6", "Otros ingresos financieros"));

            A1Catalog.Section(version, "3", "Ingresos extraordinarios", "Ingresos extraordinarios", C, 1,
                A1Catalog.D("3.1", "Ventas de activos depreciables"),
                A1Catalog.D("3.2", "Ventas de bienes de capital"),
                A1Catalog.D("3.3", "Diferencias positivas cambiarias"),
                A1Catalog.D("3.4", "Ingresos correspondientes a otros ejercicios"),
                A1Catalog.D("3.5", "Otros ingresos extraordinarios"));

            // Box 4 adds sections 1, 2 and 3 with no subtraction.
            A1Catalog.Total(version, "4", "Total ingresos", "Total ingresos", C, "1", "2", "3");

            // Box 5 has no children and is built by hand rather than through Section; the third
            // argument ties it to annex D as its source.
            var costOfSales = A1Catalog.D("5", "Costo de venta (proviene del anexo D)", "ANEXO_D");
            costOfSales.Section = "Costo de venta";
            costOfSales.Side = D;
            costOfSales.ExpectedSign = 1;
            version.Boxes.Add(costOfSales);

            A1Catalog.Section(version, "6", "Gastos de personal", "Gastos de personal", D, 1,
                A1Catalog.D("6.1", "Sueldos y salarios"),
                A1Catalog.D("6.2", "Retribuciones complementarias"),
                A1Catalog.D("6.3", "Seguros"),
                A1Catalog.D("6.4", "Aportaciones seguridad social"),
                A1Catalog.D("6.5", "Aporte INFOTEP"),
                A1Catalog.D("6.6", "Otros gastos de personal"),
                A1Catalog.D("6.7", "ITBIS pagado en proporcionalidad"));

            A1Catalog.Section(version, "7", "Gastos por trabajos, suministros y servicios",
                "Gastos por trabajos, suministros y servicios", D, 1,
                A1Catalog.D("7.1", "Honorarios profesionales (personas físicas)"),
                A1Catalog.D("7.2", "Honorarios profesionales (personas jurídicas)"),
                A1Catalog.D("7.3", "Honorarios servicios del exterior (Ley 392-07)"),
                A1Catalog.D("7.4", "Honorarios servicios del exterior (personas físicas y jurídicas)"),
                A1Catalog.D("7.5", "Seguridad, mensajería, transportes y servicios (personas físicas)"),
                A1Catalog.D("7.6", "Seguridad, mensajería, transportes y servicios (personas jurídicas)"),
                A1Catalog.D("7.7", "Otros gastos por trabajos, suministros y servicios"),
                A1Catalog.D("7.8", "ITBIS pagado en proporcionalidad"));

            A1Catalog.Section(version, "8", "Arrendamientos", "Arrendamientos", D, 1,
                A1Catalog.D("8.1", "Inmuebles (personas físicas)"),
                A1Catalog.D("8.2", "Inmuebles (personas jurídicas)"),
                A1Catalog.D("8.3", "Otros arrendamientos"),
                A1Catalog.D("8.4", "ITBIS pagado en proporcionalidad"));

            A1Catalog.Section(version, "9", "Gastos de activos fijos", "Gastos de activos fijos", D, 1,
                A1Catalog.D("9.1", "Depreciación activos fijos categoría I"),
                A1Catalog.D("9.2", "Depreciación activos fijos categoría II"),
                A1Catalog.D("9.3", "Depreciación activos fijos categoría III"),
                A1Catalog.D("9.4", "Reparaciones activos fijos categoría I"),
                A1Catalog.D("9.5", "Reparaciones activos fijos categorías II y III"),
                A1Catalog.D("9.6", "Mantenimiento de activos fijos"),
                A1Catalog.D("9.7", "Amortización bienes intangibles"),
                A1Catalog.D("9.8", "Amortización mejoras en propiedades arrendadas"),
                A1Catalog.D("9.9", "ITBIS pagado en proporcionalidad"));

            A1Catalog.Section(version, "10", "Gastos de representación", "Gastos de representación", D, 1,
                A1Catalog.D("10.1", "Relaciones públicas"),
                A1Catalog.D("10.2", "Publicidad"),
                A1Catalog.D("10.3", "Viajes"),
                A1Catalog.D("10.4", "Donaciones"),
                A1Catalog.D("10.5", "Donaciones a Proindustria (Ley 392-07)"),
                A1Catalog.D("10.6", "Otros gastos de representación"),
                A1Catalog.D("10.7", "Promociones"),
                A1Catalog.D("10.8", "ITBIS pagado en proporcionalidad"));

            A1Catalog.Section(version, "11", "Otras deducciones admitidas", "Otras deducciones admitidas", D, 1,
                A1Catalog.D("11.1", "Primas de seguros"),
                A1Catalog.D("11.2", "Cuotas y otras contribuciones"),
                A1Catalog.D(UnidentifiedBox, "Casilla sin identificar en el instructivo público"),
                A1Catalog.D("11.4", "Destrucción de inventario autorizada por DGII"));
            // Box 11.3 is kept in the 2018 layout but cleared of sources and given ExpectedSign 0,
            // so no data source feeds it and no sign is expected.
            var unidentified = version.Find(UnidentifiedBox);
            unidentified.AllowedSources.Clear();
            unidentified.ExpectedSign = 0;

            A1Catalog.Section(version, "12", "Gastos financieros", "Gastos financieros", D, 1,
                A1Catalog.D("12.1", "Préstamos con instituciones financieras locales"),
                A1Catalog.D("12.2", "Préstamos con entidades del exterior"),
                A1Catalog.D("12.3", "Préstamos con entidades relacionadas locales"),
                A1Catalog.D("12.4", "Préstamos con entidades relacionadas del exterior"),
                A1Catalog.D("12.5", "Préstamos con personas físicas"),
                A1Catalog.D("12.6", "Préstamos con personas físicas relacionadas locales"),
                A1Catalog.D("12.7", "Préstamos con personas físicas relacionadas en el exterior"),
                A1Catalog.D("12.8", "Impuesto a la emisión de cheques y transferencias electrónicas"),
                A1Catalog.D("12.9", "Préstamos con entidades acogidas a regímenes especiales"),
                A1Catalog.D("12.10", "Otros gastos financieros"));

            A1Catalog.Section(version, "13", "Gastos extraordinarios", "Gastos extraordinarios", D, 1,
                A1Catalog.D("13.1", "Pérdidas por ventas de activos depreciables"),
                A1Catalog.D("13.2", "Pérdidas por ventas de bienes de capital"),
                A1Catalog.D("13.3", "Pérdidas por cuentas incobrables"),
                A1Catalog.D("13.4", "Provisión cuentas incobrables"),
                A1Catalog.D("13.5", "Diferencias negativas cambiarias"),
                A1Catalog.D("13.6", "Otros gastos extraordinarios"),
                A1Catalog.D("13.7", "Provisión de inventario"),
                A1Catalog.D("13.8", "Otras provisiones"));

            // Result = box 4 minus boxes 5 through 13. With box 4 = 1000, box 5 = 400 and boxes
            // 6–13 summing to 300, box 14 is 300.
            A1Catalog.Total(version, ResultBox, "Resultado", "Beneficio (pérdida) antes del ISR", C,
                "4", "-5", "-6", "-7", "-8", "-9", "-10", "-11", "-12", "-13");
            // Control adds boxes 5–13 and the result on the debit side. Continuing the example,
            // 400 + 300 + 300 = 1000, the same as box 4, so this column mirrors the income total.
            A1Catalog.Total(version, ControlBox, "Control", "Total columna costos, gastos y resultado", D,
                "5", "6", "7", "8", "9", "10", "11", "12", "13", ResultBox);

            // The caller receives a mutable version; Build2026 relies on this to edit it
            // afterward.
            return version;
        }

        /// <summary>Casillas del anexo B-1 de depreciación contable del periodo: 9.1, 9.2 y 9.3</summary>
        public static readonly string[] BookDepreciationBoxes = { "9.1", "9.2", "9.3" };
    }

    /// <summary>
    /// Section codes stored in D1Item.Section for D-1 rows.
    /// </summary>
    public static class D1ItemSections
    {
        public const string Acquisitions = "ADQ";
        public const string Improvements = "MEJ";
        public const string Retirements = "RET";

        /// <summary>
        /// Unknown codes are returned unchanged, and a null section also reaches the discard arm,
        /// so the label is then null.
        /// </summary>
        public static string Label(string section) => section switch
        {
            Acquisitions => "A) Adquisiciones",
            Improvements => "B) Mejoras capitalizables",
            Retirements => "C) Retiros",
            _ => section
        };
    }

    /// <summary>
    /// One displayed box of a worksheet, with its amount and how the value was obtained.
    /// </summary>
    public sealed class WorksheetLine
    {
        public string Form { get; set; }
        public string Key { get; set; }
        public string Code { get; set; }
        public string Column { get; set; }
        public string Label { get; set; }
        public string Section { get; set; }
        public WorksheetBoxKind Kind { get; set; }
        public decimal Amount { get; set; }
        public string Source { get; set; }
        public bool IsOverridden { get; set; }
        public bool IsPercent { get; set; }
        public bool IsCount { get; set; }
        public int Order { get; set; }
        /// <summary>
        /// Only formula lines are read-only; input and linked lines, overridden or not, can be
        /// edited.
        /// </summary>
        public bool Editable => Kind != WorksheetBoxKind.Formula;
        /// <summary>
        /// Counts print with no decimals, percents with up to four decimals and a " %" suffix, and
        /// other amounts with two decimals and group separators in the current culture. For
        /// example, 12.5 as a percent shows "12.5 %". IsCount is checked before IsPercent.
        /// </summary>
        public string Display => IsCount ? Amount.ToString("0")
                                : IsPercent ? $"{Amount:0.####} %"
                                : Amount.ToString("N2");

        /// <summary>
        /// Any kind other than Input or Linked is shown as a formula. A linked line says it was
        /// replaced when IsOverridden is set.
        /// </summary>
        public string KindText => Kind switch
        {
            WorksheetBoxKind.Input => "Captura",
            WorksheetBoxKind.Linked => IsOverridden ? "Vinculada (reemplazada)" : "Vinculada",
            _ => "Fórmula"
        };
    }

    /// <summary>Fila del anexo D-1 (adquisiciones, mejoras o retiros).</summary>
    public sealed class D1Item
    {
        /// <summary>
        /// One D-1 asset row: the identifying and entry fields are followed by computed result
        /// fields.
        /// </summary>
        public long Id { get; set; }
        public string Section { get; set; }
        public string Description { get; set; }
        public DateTime? AssetDate { get; set; }
        public decimal Value { get; set; }
        public decimal Base { get; set; }
        public string Note { get; set; }
        public string CreatedBy { get; set; }
        public DateTime CreatedAt { get; set; }

        // Resultados D-1
        public decimal Unrecovered { get; set; }
        /// <summary>
        /// Depreciation, together with Unrecovered and FinalCost, holds computed results rather
        /// than captured data.
        /// </summary>
        public decimal Depreciation { get; set; }
        public decimal FinalCost { get; set; }
        public string SectionText => D1ItemSections.Label(Section);
    }

    /// <summary>
    /// User-entered D annex data: rate, inflation, inventory type, free box values and D-1 rows.
    /// </summary>
    public sealed class DAnnexInputs
    {
        /// <summary>
        /// Defaults to 5 when no rate is supplied.
        /// </summary>
        public decimal D1RatePercent { get; set; } = 5m;
        /// <summary>Inflación del periodo (%).</summary>
        public decimal? InflationPercent { get; set; }
        /// <summary>Procedencia del dato de inflación.</summary>
        public string InflationSource { get; set; }
        public string InventoryType { get; set; }
        /// <summary>
        /// Box keys are matched ignoring case, so "d:4" and "D:4" refer to the same entry.
        /// </summary>
        public Dictionary<string, decimal> Values { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public List<D1Item> Items { get; set; } = new();
    }

    /// <summary>Datos conocidos ya en la empresa, listos para mostrarse y para llenar los cálculos.</summary>
    public sealed class DAnnexContext
    {
        /// <summary>Casilla (D:4, D:6…) → valor del cálculo al que apunta.</summary>
        public Dictionary<string, decimal> Links { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>Prefijo → descripción legible del origen del dato.</summary>
        public Dictionary<string, string> LinkLabels { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Period values for the fiscal year being prepared.
        /// </summary>
        public int FiscalYear { get; set; }
        public DateTime PeriodStart { get; set; }
        public DateTime ClosingDate { get; set; }

        /// <summary>
        /// Returns null instead of zero when a key is absent, so callers can tell a missing link
        /// from a linked zero; a null key throws, as Dictionary does.
        /// </summary>
        public decimal? Get(string key) =>
            Links.TryGetValue(key, out var value) ? value : (decimal?)null;

        /// <summary>
        /// When no readable description exists, the prefix itself is shown.
        /// </summary>
        public string Label(string prefix) =>
            LinkLabels.TryGetValue(prefix, out var label) ? label : prefix;
    }

    /// <summary>
    /// Adds tax figures on top of the WorksheetReport amounts, each looked up by box key through
    /// Amount.
    /// </summary>
    public sealed class DAnnexReport : WorksheetReport
    {
        /// <summary>Depreciación fiscal: total D-1 más las casillas 14, 22 y 30 de cada columna del anexo D.</summary>
        public decimal FiscalDepreciation
        {
            get
            {
                // Starts from the D-1 depreciation total and then adds three boxes per annex D
                // column.
                decimal total = Amount("D-1:DEP-TOTAL");
                // Each entry of DAnnexCalculator.Columns builds keys such as "D:14-" plus the
                // column. With a D-1 total of 100 and one column holding 10, 20 and 30, the result
                // is 160.
                foreach (string column in DAnnexCalculator.Columns)
                    total += Amount("D:14-" + column) + Amount("D:22-" + column) + Amount("D:30-" + column);
                return total;
            }
        }

        /// <summary>Costo de venta: casillas 39 + 52 del anexo D (casilla 5 de B-1).</summary>
        public decimal CostOfSales => Amount("D:39") + Amount("D:52");

        /// <summary>Inventarios al cierre, por casilla del balance.</summary>
        public Dictionary<string, decimal> BalanceSheetInventory => new Dictionary<string, decimal>
        {
            ["1.5"] = Amount("D:38") + Amount("D:51"),
            ["1.6"] = Amount("D:47"),
            ["1.7"] = Amount("D:48")
        };
        /// <summary>
        /// D-1 rows carried with the report, separate from the amounts read through Amount.
        /// </summary>
        public List<D1Item> Items { get; set; } = new();
    }
}
