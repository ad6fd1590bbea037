/*
 * Builds the three worksheets of annex D for one fiscal year and then checks them against the
 * current year's A-1 and B-1. Calculate runs the steps in a fixed order. D-2 computes the fiscal
 * equity and spreads the inflation adjustment over the non-monetary asset boxes. D-1 depreciates
 * category 1 from the D-2 box 38 amount and adjustment. Annex D depreciates categories 2 and 3
 * using the D-2 adjustments of boxes 39 to 42, then builds cost of sales. Every box is written
 * into one shared DAnnexReport, and later steps read earlier boxes back through V, so the boxes a
 * step reads must already exist when it runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FENTAZO_Desktop.Fiscal
{
    /// <summary>
    /// Cálculo del Anexo D (catálogo D-2026). El D-2 determina el patrimonio fiscal y
    /// distribuye el ajuste por inflación. El D-1 calcula la depreciación de la categoría 1.
    /// El anexo D calcula la depreciación de las categorías 2 y 3, el costo de venta y el
    /// costo de venta de manufactura. Los saldos iniciales vienen del A-1 y de los anexos del
    /// ejercicio anterior. Los inventarios finales se cruzan con el A-1 aprobado y el costo de
    /// venta con la casilla 5 del B-1.
    /// </summary>
    public static class DAnnexCalculator
    {
        /// <summary>
        /// Copied into each report's CatalogVersion by the public Builder constructor.
        /// </summary>
        public const string CatalogVersion = "D-2026";

        /// <summary>
        /// Column codes used both as dictionary keys for the rates and as the suffix of every
        /// section III box key, such as "16-C2".
        /// </summary>
        private const string ColC2 = "C2";
        private const string ColC3 = "C3";

        /// <summary>
        /// Calcula el D-2, el D-1 y el anexo D, en ese orden, y valida los cruces.
        /// </summary>
        public static DAnnexReport Calculate(DAnnexInputs inputs, DAnnexContext context)
        {
            // Null arguments are replaced with empty defaults, so the builder never dereferences
            // null for its inputs or context.
            var builder = new Builder(inputs ?? new DAnnexInputs(), context ?? new DAnnexContext());
            // The order is required: D-1 reads the D-2 box 38 rows, annex D reads the D-2
            // adjustments of boxes 39 to 42, and Validate reads the finished annex D boxes.
            builder.BuildD2();
            builder.BuildD1();
            builder.BuildD();
            builder.Validate();
            return builder.Report;
        }

        /// <summary>Las dos columnas de activos depreciables: categorías 2 y 3.</summary>
        public static readonly string[] Columns = { ColC2, ColC3 };

        /// <summary>
        /// Depreciation rates for own-use assets (group A), as fractions: 0.25 for category 2 and
        /// 0.15 for category 3.
        /// </summary>
        private static readonly Dictionary<string, decimal> OwnUseRate = new Dictionary<string, decimal>
        {
            { ColC2, 0.25m },
            { ColC3, 0.15m }
        };

        /// <summary>
        /// Rates for leased assets (group B); they are applied to the inflation-adjusted base in
        /// Group.
        /// </summary>
        private static readonly Dictionary<string, decimal> LeasedRate = new Dictionary<string, decimal>
        {
            { ColC2, 0.5m },
            { ColC3, 0.3m }
        };

        /// <summary>
        /// Rates for group C of section III; this group takes its fiscal adjustment as a typed
        /// input rather than from D-2.
        /// </summary>
        private static readonly Dictionary<string, decimal> Law39207Rate = new Dictionary<string, decimal>
        {
            { ColC2, 0.5m },
            { ColC3, 0.3m }
        };

        /// <summary>
        /// Holds the inputs and context for a single calculation and writes every box into Report
        /// through the WorksheetBuilder helpers (Input, Linked, Formula, Percent, Block, Warn). The
        /// Build methods must run in the order Calculate uses.
        /// </summary>
        private sealed class Builder : WorksheetBuilder
        {
            private readonly DAnnexInputs _inputs;
            private readonly DAnnexContext _context;

            /// <summary>
            /// Creates the report with the context's fiscal year and the catalog version. It then
            /// chains to the private constructor so that the same report instance goes to the base
            /// class and to Report.
            /// </summary>
            public Builder(DAnnexInputs inputs, DAnnexContext context)
                : this(new DAnnexReport { FiscalYear = context.FiscalYear, CatalogVersion = CatalogVersion },
                       inputs, context)
            {
            }

            /// <summary>
            /// The base receives the input values and the context links; the Input and Linked boxes
            /// are resolved against these.
            /// </summary>
            private Builder(DAnnexReport report, DAnnexInputs inputs, DAnnexContext context)
                : base(report, inputs.Values, context.Links)
            {
                _inputs = inputs;
                _context = context;
                // Exposes the same object the base writes into, so Calculate returns the filled
                // report.
                Report = report;
            }

            public DAnnexReport Report { get; }

            /// <summary>
            /// D-2: el patrimonio fiscal (casilla 32) sale del balance inicial del A-1 del
            /// ejercicio anterior y de los costos fiscales de los anexos anteriores. La base del
            /// ajuste (34) es la menor entre el patrimonio y los activos no monetarios (33); el
            /// ajuste (35) aplica el índice de inflación y se distribuye entre las casillas 37 a
            /// 48 en proporción a su monto; el último renglón con monto recibe el redondeo.
            /// </summary>
            public void BuildD2()
            {
                const string equity = "Determinación patrimonio fiscal";
                const string distribution = "Distribución del ajuste fiscal patrimonial";
                // Source labels name the year before the context's fiscal year, because opening
                // balances come from the prior year's closing A-1 and annexes.
                string priorA1 = "A-1 " + (_context.FiscalYear - 1);
                string priorYear = (_context.FiscalYear - 1).ToString();

                // Boxes 1 to 14 and 23 to 24 carry book values, most of them linked to the prior
                // A-1. Box 26 later adds back the fiscal costs (15 to 22 and 25) in place of the
                // book values.
                Linked("D-2", "1", "Total activos registrados en libros al inicio del ejercicio", equity,
                    A1P("6"), priorA1 + " casilla 6");
                Input("D-2", "2", "Provisiones y reservas no admitidas a fines fiscales", equity);
                Linked("D-2", "3", "Impuesto sobre la renta diferido", equity,
                    A1P("4.2"), priorA1 + " casilla 4.2");
                Linked("D-2", "4", "Cuentas por cobrar no relacionadas con el giro del negocio", equity,
                    A1P("1.3"), priorA1 + " casilla 1.3 (según el instructivo; verifique)");
                Linked("D-2", "5", "Costo del terreno (valor en libros)", equity,
                    Sum(new[] { A1P("2.5"), A1P("2.6") }), priorA1 + " casillas 2.5 + 2.6");
                Linked("D-2", "6", "Costo de las acciones (valor en libros)", equity,
                    A1P("3.2"), priorA1 + " casilla 3.2");
                // The building book value is gross cost (2.1 + 2.2) minus the A-1 amounts 5.1 +
                // 5.2. For example, 1,000 + 200 - 300 - 50 gives 850.
                Linked("D-2", "7", "Costo edificio (valor en libros)", equity,
                    Diff(Sum(new[] { A1P("2.1"), A1P("2.2") }), Sum(new[] { A1P("5.1"), A1P("5.2") })),
                    priorA1 + " 2.1 + 2.2 - 5.1 - 5.2");
                Input("D-2", "8", "Costo construcción en proceso (valor en libros)", equity);
                Input("D-2", "9", "Costo activos en construcción (valor en libros)", equity);
                Linked("D-2", "10", "Costo activos fijos categoría 2 (valor en libros)", equity,
                    Diff(A1P("2.3"), A1P("5.3")), priorA1 + " 2.3 - 5.3");
                Linked("D-2", "11", "Costo activos fijos categoría 3 (valor en libros)", equity,
                    Diff(A1P("2.4"), A1P("5.4")), priorA1 + " 2.4 - 5.4");
                Input("D-2", "12", "Costo activos fijos categoría 2 dados en arrendamiento (valor en libros)", equity);
                Input("D-2", "13", "Costo activos fijos categoría 3 dados en arrendamiento (valor en libros)", equity);
                Input("D-2", "14", "Otros activos (valor en libros)", equity);

                // Box 15 takes the prior D-1 total final cost, which is the COST-TOTAL box that
                // BuildD1 produces.
                Linked("D-2", "15", "Costo fiscal categoría 1", equity,
                    PD("D-1:COST-TOTAL"), "D-1 " + priorYear + " costo fiscal final");
                Linked("D-2", "16", "Costo fiscal categoría 2", equity,
                    PD("D:16-C2"), "D " + priorYear + " casilla 16 categoría 2");
                // Boxes 17, 21, 22 and 25 add the prior D-2 distribution amount and its
                // distributed adjustment, which rolls last year's adjusted fiscal cost forward.
                Linked("D-2", "17", "Costo fiscal activo en construcción", equity,
                    Sum(new[] { PD("D-2:46-M"), PD("D-2:46-A") }), "D-2 " + priorYear + " casilla 46 + ajuste distribuido");
                Linked("D-2", "18", "Costo fiscal categoría 3", equity,
                    PD("D:16-C3"), "D " + priorYear + " casilla 16 categoría 3");
                Linked("D-2", "19", "Costo fiscal categoría 2 (dados en arrendamiento)", equity,
                    PD("D:24-C2"), "D " + priorYear + " casilla 24 categoría 2");
                Linked("D-2", "20", "Costo fiscal categoría 3 (dados en arrendamiento)", equity,
                    PD("D:24-C3"), "D " + priorYear + " casilla 24 categoría 3");
                Linked("D-2", "21", "Costo fiscal terrenos", equity,
                    Sum(new[] { PD("D-2:43-M"), PD("D-2:43-A") }), "D-2 " + priorYear + " casilla 43 + ajuste distribuido");
                Linked("D-2", "22", "Costo fiscal de las acciones", equity,
                    Sum(new[] { PD("D-2:47-M"), PD("D-2:47-A") }), "D-2 " + priorYear + " casilla 47 + ajuste distribuido");
                Linked("D-2", "23", "Revaluación de activos", equity,
                    A1P("2.7"), priorA1 + " casilla 2.7");
                Linked("D-2", "24", "Mejoras en propiedades arrendadas (valor en libros)", equity,
                    A1P("4.3"), priorA1 + " casilla 4.3 (reste la amortización aplicable)");
                Linked("D-2", "25", "Costo fiscal de otros activos", equity,
                    Sum(new[] { PD("D-2:48-M"), PD("D-2:48-A") }), "D-2 " + priorYear + " casilla 48 + ajuste distribuido");
                // The formula text shown to the user and the computed value list the same 25 terms
                // with the same signs; change both together.
                Formula("D-2", "26", "Saldo activos fiscales", equity,
                    "1 + 2 - 3 - 4 - 5 - 6 - 7 - 8 - 9 - 10 - 11 - 12 - 13 - 14 + 15 + 16 + 17 + 18 + 19 + 20 + 21 + 22 - 23 - 24 + 25",
                    V("D-2", "1") + V("D-2", "2") - V("D-2", "3") - V("D-2", "4") - V("D-2", "5") - V("D-2", "6") -
                    V("D-2", "7") - V("D-2", "8") - V("D-2", "9") - V("D-2", "10") - V("D-2", "11") - V("D-2", "12") -
                    V("D-2", "13") - V("D-2", "14") + V("D-2", "15") + V("D-2", "16") + V("D-2", "17") + V("D-2", "18") +
                    V("D-2", "19") + V("D-2", "20") + V("D-2", "21") + V("D-2", "22") - V("D-2", "23") - V("D-2", "24") +
                    V("D-2", "25"));

                // Total liabilities are the sum of the prior A-1 boxes 7, 8 and 9. Boxes 28 to 30
                // are then removed to leave the fiscal liabilities in box 31.
                Linked("D-2", "27", "Total pasivos registrados en libros al inicio del ejercicio", equity,
                    Sum(new[] { A1P("7"), A1P("8"), A1P("9") }), priorA1 + " casillas 7 + 8 + 9");
                Input("D-2", "28", "Impuesto sobre la renta diferido (pasivo)", equity);
                Input("D-2", "29", "Provisiones y reservas no admitidas a fines fiscales (pasivo)", equity);
                Input("D-2", "30", "Otros pasivos", equity);
                Formula("D-2", "31", "Saldo de los pasivos", equity, "27 - 28 - 29 - 30",
                    V("D-2", "27") - V("D-2", "28") - V("D-2", "29") - V("D-2", "30"));
                // Box 32 is read back in the box 34 minimum and in the negative-equity warning
                // below.
                Formula("D-2", "32", "Patrimonio fiscal", equity, "26 - 31", V("D-2", "26") - V("D-2", "31"));

                // Distribución del ajuste: montos de las casillas 37 a 48.
                Linked("D-2", "37-M", "37", "Monto", "Inventario", distribution,
                    Sum(new[] { A1P("1.5"), A1P("1.6"), A1P("1.7"), A1P("1.8") }),
                    priorA1 + " casillas 1.5 + 1.6 + 1.7 + 1.8", false);
                // Row 37 is skipped because its amount is linked from the prior A-1 inventories
                // just above. Every other row copies the D-2 box named in its third column; for
                // example, row 38 takes box 15.
                foreach (string[] row in Distribution.Skip(1))
                {
                    Formula("D-2", row[0] + "-M", row[0], "Monto", row[1], distribution,
                        "Casilla " + row[2], V("D-2", row[2]));
                }
                // The total includes row 37, because the sum runs over all twelve rows of
                // Distribution. It is written both as box 49 and as box 33.
                decimal total = Distribution.Sum(r => V("D-2", r[0] + "-M"));
                Formula("D-2", "49-M", "49", "Monto", "Total activos no monetarios", distribution, "Suma 37 a 48", total);

                Formula("D-2", "33", "Saldo fiscal activos no monetarios", equity, "Casilla 49", total);
                // The base is the smaller of equity and non-monetary assets. For example, equity
                // 500 and non-monetary assets 800 give a base of 500.
                Formula("D-2", "34", "Base ajuste por inflación", equity, "Menor entre 32 y 33",
                    Math.Min(V("D-2", "32"), V("D-2", "33")));
                decimal? inflation = _inputs.InflationPercent;
                // The inflation input is a percentage, so it is divided by 100. A base of 500 at 4
                // % gives an adjustment of 20. With no index, the box is 0 and a block is raised
                // further down.
                Formula("D-2", "35", "Ajuste fiscal patrimonial", equity,
                    "34 × " + (inflation.HasValue ? inflation.Value.ToString("0.####") + " %" : "índice de inflación (pendiente)"),
                    inflation.HasValue ? FiscalMoney.Round(V("D-2", "34") * inflation.Value / 100m) : 0m);

                decimal adjustment = V("D-2", "35");
                // Only rows with a non-zero amount, negatives included, can receive the rounding
                // remainder. The last such row in Distribution order is chosen.
                List<string> withAmount = Distribution.Where(r => V("D-2", r[0] + "-M") != 0m)
                                                      .Select(r => r[0])
                                                      .ToList();
                // The running sum of assigned amounts; the last row with an amount receives the
                // adjustment minus this sum.
                decimal distributed = 0m;
                foreach (string[] row in Distribution)
                {
                    decimal amount = V("D-2", row[0] + "-M");
                    // With a zero total, every share and every assignment is 0, which avoids
                    // dividing by zero.
                    decimal share = total == 0m ? 0m : amount / total;
                    // The percentage is rounded to four decimals for display only. The assigned
                    // amounts below use amount / total directly, not this rounded percentage.
                    Percent("D-2", row[0] + "-P", row[0], "%", row[1], distribution, "Monto / 49",
                        Math.Round(share * 100m, 4));
                    decimal assigned;
                    // The remainder rule makes box 49-A equal box 35 whenever some row has an
                    // amount. For example, with an adjustment of 1,000 and amounts 300, 300 and
                    // 400, the first two rows get 300 each and the last gets 1,000 - 600 = 400.
                    if (withAmount.Count > 0 && row[0] == withAmount[withAmount.Count - 1])
                    {
                        // El último renglón con monto recibe la diferencia de redondeo.
                        assigned = adjustment - distributed;
                    }
                    else
                    {
                        // Every other row receives its rounded proportional share of the
                        // adjustment.
                        assigned = total == 0m ? 0m : FiscalMoney.Round(adjustment * amount / total);
                    }
                    distributed += assigned;
                    Formula("D-2", row[0] + "-A", row[0], "Ajuste", row[1], distribution, "35 × %", assigned);
                }
                // Box 49-A reports the sum actually assigned, so any shortfall from box 35 shows
                // here.
                Formula("D-2", "49-A", "49", "Ajuste", "Total ajuste distribuido", distribution, "Suma 37 a 48", distributed);

                // A missing index raises a block; an index with no recorded source only raises a
                // warning.
                if (!inflation.HasValue)
                {
                    Block("INFLATION_INDEX_MISSING", "Falta el índice de inflación del ejercicio para la casilla 35 del D-2. " +
                          "Escríbalo con su fuente (publicación de la DGII).", "D-2", "35");
                }
                else if (string.IsNullOrWhiteSpace(_inputs.InflationSource))
                {
                    Warn("INFLATION_SOURCE_MISSING", "Indique la fuente del índice de inflación usado en la casilla 35.",
                         "D-2", "35");
                }
                // The warning is raised after the adjustment has been computed and distributed;
                // the negative equity still flows into the box 34 minimum.
                if (V("D-2", "32") < 0m)
                {
                    Warn("NEGATIVE_EQUITY", "El patrimonio fiscal (casilla 32) es negativo: la plantilla produce un ajuste " +
                         "negativo. Revíselo con el contador.", "D-2", "32");
                }
            }

            /// <summary>
            /// D-1: la categoría 1 parte de la casilla 38 del D-2 (monto y ajuste distribuido)
            /// y se deprecia a la tasa capturada. Las partidas de adquisiciones, mejoras y
            /// retiros se deprecian a la misma tasa y se suman por sección.
            /// </summary>
            public void BuildD1()
            {
                const string section1 = "I. Cálculo depreciación balance inicial";
                const string section2 = "II. Detalle de activo fijo";
                // The rate is entered as a percentage; for example, 5 becomes 0.05.
                decimal rate = _inputs.D1RatePercent / 100m;

                // I. Cálculo de depreciación del balance inicial.
                Formula("D-1", "1", "Balance inicial", section1,
                    "D-2 casilla 38 (costo fiscal categoría 1)",
                    V("D-2", "38-M"));
                // Boxes 38-M and 38-A exist only because BuildD2 has already run.
                Formula("D-1", "2", "Ajuste fiscal", section1,
                    "D-2 casilla 38, ajuste distribuido",
                    V("D-2", "38-A"));
                Formula("D-1", "3", "Balance inicial ajustado", section1, "1 + 2",
                    V("D-1", "1") + V("D-1", "2"));
                Input("D-1", "4", "Retiro (después del ajuste)", section1);
                Formula("D-1", "5", "Base depreciable", section1, "3 - 4",
                    V("D-1", "3") - V("D-1", "4"));
                // A base of 10,000 at 5 % gives a depreciation of 500 and a final cost of 9,500 in
                // box 7.
                Formula("D-1", "6", "Depreciación", section1,
                    "5 × " + _inputs.D1RatePercent.ToString("0.##") + " %",
                    FiscalMoney.Round(V("D-1", "5") * rate));
                Formula("D-1", "7", "Costo fiscal al final del periodo", section1, "5 - 6",
                    V("D-1", "5") - V("D-1", "6"));

                // II. Detalle de activo fijo: las partidas de adquisiciones, mejoras y retiros.
                var items = _inputs.Items ?? new List<D1Item>();
                // Each item object is changed in place, gets its three computed fields, and is
                // added to Report.Items. This includes items whose section is not ADQ, MEJ or RET.
                foreach (D1Item item in items)
                {
                    // The portion of the value outside the depreciable base. With value 1,000 and
                    // base 500, it is 500.
                    item.Unrecovered = item.Value - item.Base;
                    // Only the base is depreciated. A base of 500 at 5 % gives 25.
                    item.Depreciation = FiscalMoney.Round(item.Base * rate);
                    // The final cost is the full value minus the depreciation: 1,000 - 25 = 975.
                    // The unrecovered portion stays inside it.
                    item.FinalCost = item.Value - item.Depreciation;
                    Report.Items.Add(item);
                }

                // Subtotals are built only for these three section codes, matched by exact ordinal
                // comparison. Items with any other code appear in neither the subtotals nor the
                // totals.
                string[] sections = { "ADQ", "MEJ", "RET" };
                for (int s = 0; s < sections.Length; s++)
                {
                    string section = sections[s];
                    var rows = items.Where(i => string.Equals(i.Section, section, System.StringComparison.Ordinal))
                                    .ToList();
                    string label = D1ItemSections.Label(section);
                    Formula("D-1", section + "-VALOR", null, "Valor", label,
                        section2, "Subtotal", rows.Sum(i => i.Value));
                    Formula("D-1", section + "-BASE", null, "Base depreciable", label,
                        section2, "Subtotal", rows.Sum(i => i.Base));
                    Formula("D-1", section + "-NODEP", null, "Proporción no depreciada", label,
                        section2, "Subtotal", rows.Sum(i => i.Unrecovered));
                    Formula("D-1", section + "-DEP", null, "Depreciación", label, section2,
                        "Subtotal", rows.Sum(i => i.Depreciation));
                    Formula("D-1", section + "-FINAL", null, "Costo final del periodo", label,
                        section2, "Subtotal", rows.Sum(i => i.FinalCost));
                    // More than 10 items in one section raises a block, but all of them are still
                    // summed.
                    if (rows.Count > 10)
                    {
                        Block("D1_TOO_MANY_ROWS", "La sección " + label + " del D-1 tiene " +
                            rows.Count + " partidas y el formulario admite 10.",
                            "D-1", section);
                    }
                }

                Formula("D-1", "DEP-TOTAL", null, "Total", "Depreciación total categoría I", "Total",
                    "6 + depreciación de adquisiciones, mejoras y retiros",
                    V("D-1", "6") + V("D-1", "ADQ-DEP") +
                    V("D-1", "MEJ-DEP") + V("D-1", "RET-DEP"));
                // This COST-TOTAL box is what the next year's D-2 box 15 reads through
                // PD("D-1:COST-TOTAL").
                Formula("D-1", "COST-TOTAL", null, "Total", "Costo fiscal final categoría I",
                    "Total", "7 + costo final de adquisiciones, mejoras y retiros",
                    V("D-1", "7") + V("D-1", "ADQ-FINAL") +
                    V("D-1", "MEJ-FINAL") + V("D-1", "RET-FINAL"));

                // Salvaguardas propias del D-1.
                foreach (D1Item item in items)
                {
                    // Builds the label used in the item messages; a missing description is shown
                    // as "(sin descripción)".
                    string id = D1ItemSections.Label(item.Section) + " «" +
                                (item.Description ?? "(sin descripción)") + "»";
                    if (string.IsNullOrWhiteSpace(item.Description) || !item.AssetDate.HasValue)
                        Block("D1_ITEM_INCOMPLETE", id + " necesita descripción y fecha.", "D-1", item.Section);
                    // A value of zero or less, a negative base, or a base above the value raises a
                    // block. The computed fields above have already been filled in.
                    if (item.Value <= 0m || item.Base < 0m || item.Base > item.Value)
                        Block("D1_ITEM_INVALID", id + ": la base depreciable debe estar entre 0 y el valor.",
                            "D-1", item.Section);
                    // Dates are compared by calendar day against the context's period start and
                    // closing date, both ends inclusive.
                    if (item.AssetDate.HasValue &&
                        (item.AssetDate.Value.Date < _context.PeriodStart.Date ||
                         item.AssetDate.Value.Date > _context.ClosingDate.Date))
                        Warn("D1_ITEM_OUT_OF_PERIOD", id + " tiene fecha fuera del ejercicio.", "D-1", item.Section);
                }
                // The warning is raised once if any item belongs to the RET section.
                if (items.Any(i => string.Equals(i.Section, "RET", System.StringComparison.Ordinal)))
                {
                    Warn("D1_RETIREMENTS_TOTAL", "La plantilla suma la sección de retiros al total del D-1 " +
                         "(celdas T65 y W65). Confirme con el contador cómo registrar los retiros.", "D-1", "RET");
                }
                // Any rate other than 5 % raises a warning only; the rate is still used.
                if (_inputs.D1RatePercent != 5m)
                    Warn("D1_RATE", "La tasa de la categoría I es " + _inputs.D1RatePercent.ToString("0.##") +
                         " %; el instructivo ilustra 5 %.", "D-1", "6");
            }

            /// <summary>
            /// Anexo D: datos informativos (casillas 1 a 8); depreciación de las categorías 2
            /// y 3 de uso propio (9 a 16), en arrendamiento (17 a 24) y de activos Ley 392-07
            /// (25 a 32), con su total en la 33; costo de venta (34 a 39) y costo de venta de
            /// manufactura (40 a 52). Los saldos iniciales vienen del anexo D anterior o, si no
            /// existe, del A-1 anterior; los inventarios finales, del A-1 del ejercicio.
            /// </summary>
            public void BuildD()
            {
                const string section12 = "I-II. Datos informativos";
                const string section3 = "III. Depreciación de activo fijo";
                const string section4 = "IV. Costo de venta";
                const string section5 = "V. Costo de venta (manufactura)";

                Input("D", "1", "Número de funcionarios", section12);
                Input("D", "2", "Sueldo promedio anual funcionarios RD$", section12);
                Input("D", "3", "Número de empleados", section12);
                Input("D", "4", "Sueldo promedio anual empleados RD$", section12);
                Input("D", "5", "Superficie total (m2)", section12);
                Input("D", "6", "Número de locales propios", section12);
                Input("D", "7", "Número de establecimientos", section12);
                Input("D", "8", "Importe anual alquiler RD$", section12);

                // Sección III: depreciación de activo fijo, por categoría.
                string priorSource = "D " + (_context.FiscalYear - 1);
                // Each column produces the three groups A, B and C plus their total in box 33, all
                // suffixed with the column code.
                foreach (string column in Columns)
                {
                    string category = column == ColC2 ? "Categoría 2" : "Categoría 3";
                    // The own-use adjustment comes from the D-2 distribution row for the column's
                    // category: 39 for category 2, 40 for category 3.
                    string d2Box = column == ColC2 ? "39" : "40";
                    Group("D", column, category, "A) De uso propio", "9", "10", "16", OwnUseRate[column],
                        PD("D:16-" + column), priorSource + " casilla 16",
                        "ADD-A", V("D-2", d2Box + "-A"), "D-2 casilla " + d2Box + ", ajuste distribuido");
                    // The leased adjustment uses D-2 rows 41 and 42, which carry the prior D box
                    // 24 values through D-2 boxes 19 and 20.
                    string leasedBox = column == ColC2 ? "41" : "42";
                    Group("D", column, category, "B) En arrendamiento", "17", "18", "24", LeasedRate[column],
                        PD("D:24-" + column), priorSource + " casilla 24",
                        "ADD-B", V("D-2", leasedBox + "-A"),
                        "D-2 casilla " + leasedBox + ", ajuste distribuido");
                    // A null adjustment makes Group create box 26 as a typed input instead of a
                    // formula.
                    Group("D", column, category, "C) Activos Ley 392-07", "25", "26", "32", Law39207Rate[column],
                        PD("D:32-" + column), priorSource + " casilla 32",
                        "ADD-C", null, null);
                    // Box 33 adds the three final costs (16, 24, 32) of the same column.
                    Formula("D", "33-" + column, "33", category, "Total costo fiscal",
                        section3, "16 + 24 + 32",
                        V("D", "16-" + column) + V("D", "24-" + column) +
                        V("D", "32-" + column));
                }

                // Sección IV: costo de venta del contribuyente.
                bool priorExists = PD("D:38") != null;
                // If the prior year's annex D box 38 is linked, it is the opening inventory;
                // otherwise the prior A-1 box 1.5 is used.
                Linked("D", "34", "Inventario inicial", section4,
                    priorExists ? PD("D:38") : A1P("1.5"),
                    priorExists ? priorSource + " casilla 38" : "A-1 " + (_context.FiscalYear - 1) + " casilla 1.5");
                Input("D", "35", "Compras locales del ejercicio", section4);
                Input("D", "36", "Compras en el exterior del ejercicio", section4);
                Input("D", "37", "ITBIS llevado al costo", section4);
                // La casilla 51 de la sección V es la que ajusta el inventario final.
                Input("D", "51", "Inventario final productos terminados", section5);
                // The closing inventory comes from the current year's A-1. If that link is
                // missing, box 38 gets no linked amount.
                decimal? closingInventory = A1C("1.5");
                // Box 38 is the A-1 inventory minus finished goods (box 51). For example, 900 -
                // 200 gives 700, so 38 + 51 add back up to the A-1 figure.
                Linked("D", "38", "Inventario final", section4,
                    closingInventory == null ? (decimal?)null : closingInventory.Value - V("D", "51"),
                    "A-1 " + _context.FiscalYear + " casilla 1.5 menos casilla 51");
                // Cost of sales is opening inventory plus purchases and ITBIS, minus closing
                // inventory. For example, 500 + 1,000 + 0 + 0 - 700 gives 800.
                decimal costOfSales = V("D", "34") + V("D", "35") +
                                      V("D", "36") + V("D", "37") - V("D", "38");
                Formula("D", "39", "Costo de venta", section4, "34 + 35 + 36 + 37 - 38", costOfSales);

                // Sección V: costo de venta del contribuyente manufacturero.
                bool priorDExists = PD("D:47") != null;
                // Whether a prior annex D exists is judged by box 47 alone, and that choice is
                // also applied to box 41.
                Linked("D", "40", "Inventario inicial materia prima", section5,
                    priorDExists ? PD("D:47") : A1P("1.6"),
                    priorDExists ? priorSource + " casilla 47" : "A-1 " + (_context.FiscalYear - 1) + " casilla 1.6");
                Linked("D", "41", "Inventario inicial productos en proceso", section5,
                    priorDExists ? PD("D:48") : A1P("1.7"),
                    priorDExists ? priorSource + " casilla 48" : "A-1 " + (_context.FiscalYear - 1) + " casilla 1.7");
                Input("D", "42", "Compras materia prima local", section5);
                Input("D", "43", "Compras materia prima exterior", section5);
                Input("D", "44", "Sueldos y salarios", section5);
                Input("D", "45", "Depreciación", section5);
                Input("D", "46", "Otros gastos indirectos", section5);
                // The closing raw-material and work-in-process inventories are taken directly from
                // the current A-1 boxes 1.6 and 1.7.
                Linked("D", "47", "Inventario final materia prima", section5, A1C("1.6"),
                    "A-1 " + _context.FiscalYear + " casilla 1.6");
                Linked("D", "48", "Inventario final productos en proceso", section5, A1C("1.7"),
                    "A-1 " + _context.FiscalYear + " casilla 1.7");
                // Production cost is both opening inventories plus direct inputs, minus both
                // closing inventories.
                decimal productionCosts = V("D", "40") + V("D", "41") + V("D", "42") +
                                          V("D", "43") + V("D", "44") + V("D", "45") +
                                          V("D", "46") - V("D", "47") - V("D", "48");
                Formula("D", "49", "Costos de producción", section5,
                    "40 + 41 + 42 + 43 + 44 + 45 + 46 - 47 - 48", productionCosts);
                // Opening finished goods come only from the prior annex D box 51; there is no A-1
                // fallback for this box.
                Linked("D", "50", "Inventario inicial productos terminados", section5,
                    PD("D:51"), priorSource + " casilla 51");
                // The manufacturing cost of sales is production cost plus the change in finished
                // goods (50 - 51). Validate adds it to box 39.
                Formula("D", "52", "Costos de venta (manufactura)", section5,
                    "49 + 50 - 51", V("D", "49") + V("D", "50") - V("D", "51"));

                // La 51 se creó antes de la 38 porque entra en su fórmula; se coloca justo
                // después de la 50, donde la plantilla la pide.
                Report.Find("D:51").Order = Report.Find("D:50").Order + 1;
            }

            /// <summary>
            /// Un bloque de una columna en la sección III: el balance inicial viene del anexo D
            /// anterior; el ajuste fiscal, del D-2 (o se captura si no hay fuente); las adiciones
            /// entran a la base al cincuenta por ciento y se restan los retiros. La base ajustada
            /// se deprecia a la tasa dada y la mitad no depreciada de las adiciones se suma al
            /// costo fiscal al final del periodo.
            /// </summary>
            private void Group(string sheet, string column, string category, string section,
                string first, string adjustCode, string last, decimal rate,
                decimal? priorBalance, string priorSource,
                string additionsKey, decimal? adjustment, string adjustmentSource)
            {
                // The box numbers of the group are derived from first. For first = 9, boxes 11 to
                // 15 follow and last is 16; for 17 they run to 24, and for 25 to 32.
                int firstNumber = int.Parse(first);
                string block = "III. " + section;
                // The opening balance is the prior annex D final cost of the same group and
                // column.
                Linked(sheet, first + "-" + column, first, category, "Balance inicial", block,
                    priorBalance, priorSource, false);
                // Groups A and B receive their adjustment from D-2 as a formula; group C receives
                // none and asks for it as an input.
                if (adjustment.HasValue)
                {
                    Formula(sheet, adjustCode + "-" + column, adjustCode, category, "Ajuste fiscal", block,
                        adjustmentSource, adjustment.Value);
                }
                else
                {
                    Input(sheet, adjustCode + "-" + column, adjustCode, category, "Ajuste fiscal", block);
                }
                // The additions row has a key but no box number; Input returns an entry whose
                // Amount is read here.
                decimal additions = Input(sheet, additionsKey + "-" + column, null, category,
                    "Adiciones del periodo (100 %)", block).Amount;
                // Only half of the additions enters the depreciable base this year.
                decimal additionsRecognized = FiscalMoney.Round(additions * 0.50m);
                Formula(sheet, (firstNumber + 2) + "-" + column, (firstNumber + 2).ToString(), category,
                    "Adiciones imponibles (50 % de las adiciones)", block,
                    "Adiciones × 50 %", additionsRecognized);
                Input(sheet, (firstNumber + 3) + "-" + column, (firstNumber + 3).ToString(),
                    category, "Retiros", block);
                // Example for category 2 at 25 %: opening 1,000, adjustment 100, additions 200
                // (100 recognized) and no retirements give a base of 1,200.
                decimal adjustedBase = V(sheet, first + "-" + column) + V(sheet, adjustCode + "-" + column) +
                    additionsRecognized - V(sheet, (firstNumber + 3) + "-" + column);
                Formula(sheet, (firstNumber + 4) + "-" + column, (firstNumber + 4).ToString(),
                    category, "Base ajustada por inflación", block,
                    first + " + " + adjustCode + " + " + (firstNumber + 2) + " - " + (firstNumber + 3), adjustedBase);
                // Continuing the example: 1,200 × 0.25 gives a depreciation of 300.
                decimal depreciation = FiscalMoney.Round(adjustedBase * rate);
                Formula(sheet, (firstNumber + 5) + "-" + column, (firstNumber + 5).ToString(),
                    category, "Depreciación", block,
                    (firstNumber + 4) + " × " + (rate * 100m).ToString("0") + " %", depreciation);
                // The unrecognized half (200 - 100 = 100) is not depreciated this year.
                decimal additionsNotRecognized = additions - additionsRecognized;
                Formula(sheet, (firstNumber + 6) + "-" + column, (firstNumber + 6).ToString(),
                    category, "Adición no depreciada (50 % de las adiciones)", block,
                    "Adiciones - " + (firstNumber + 2), additionsNotRecognized);
                // The final cost is 1,200 - 300 + 100 = 1,000. The next year's opening balance and
                // D-2 boxes 16, 18, 19 and 20 read this box.
                Formula(sheet, last + "-" + column, last, category, "Costo fiscal al final del periodo",
                    block, (firstNumber + 4) + " - " + (firstNumber + 5) + " + " + (firstNumber + 6),
                    adjustedBase - depreciation + additionsNotRecognized);
                // A negative base still flows through the depreciation and the final cost; it only
                // raises a warning.
                if (adjustedBase < 0m)
                    Warn("NEGATIVE_BASE", category + ", " + section + ": la base ajustada es negativa (retiros mayores que el balance).",
                        sheet, (firstNumber + 4).ToString());
            }

            /// <summary>
            /// Runs after the three worksheets are built and only reads their boxes. It compares
            /// them with the current year's approved A-1 and B-1 links and finishes by reporting
            /// missing links.
            /// </summary>
            public void Validate()
            {
                // Los inventarios finales del anexo D (38 + 51, 47 y 48) se cruzan con las
                // casillas 1.5, 1.6 y 1.7 del A-1 aprobado; el costo de venta (39 + 52), con la
                // casilla 5 del B-1 aprobado.
                if (_context.Links.Keys.Any(k => k.StartsWith("A1C:", System.StringComparison.OrdinalIgnoreCase)))
                {
                    // The inventory checks run only when at least one current-year A-1 link (an
                    // "A1C:" key, compared without regard to case) is present in the context.
                    var inventories = new[]
                    {
                        new { Box = "1.5", Amount = V("D", "38") + V("D", "51"), Text = "casillas 38 + 51" },
                        new { Box = "1.6", Amount = V("D", "47"), Text = "casilla 47" },
                        new { Box = "1.7", Amount = V("D", "48"), Text = "casilla 48" }
                    };
                    foreach (var item in inventories)
                    {
                        // A missing A-1 box is compared as 0. The block carries the difference,
                        // Annex D minus A-1.
                        decimal? closing = A1C(item.Box);
                        decimal closingValue = closing ?? 0m;
                        if (closingValue != item.Amount)
                        {
                            Block("A1_INVENTORY_DIFF", "El inventario del anexo D (" + item.Text + ": " +
                                  item.Amount.ToString("N2") + ") no coincide con la casilla " + item.Box +
                                  " del A-1 aprobado (" + closingValue.ToString("N2") + ").", "D", item.Box,
                                  item.Amount - closingValue);
                        }
                    }
                }
                else
                {
                    Warn("A1_NOT_APPROVED",
                         "No hay un A-1 aprobado del ejercicio: los inventarios finales (38, 47, 48) no se pudieron tomar ni cruzar con el balance.",
                         "D", "38");
                }
                // The combined cost of sales of both sections is compared with the B-1 box 5 from
                // the context.
                decimal costOfSales = V("D", "39") + V("D", "52");
                // A null value means there is no approved B-1. In that case the mismatch check is
                // skipped and a warning is raised instead.
                decimal? b1Cost = _context.Get("B1C:5");
                if (b1Cost != null && b1Cost.Value != costOfSales)
                    Block("B1_COST_DIFF", "El costo de venta del anexo D (39 + 52 = " + costOfSales.ToString("N2") +
                          ") no coincide con la casilla 5 del B-1 aprobado (" + b1Cost.Value.ToString("N2") + ").",
                          "D", "39", costOfSales - b1Cost.Value);
                if (b1Cost == null)
                    Warn("B1_NOT_APPROVED", "No hay un B-1 aprobado del ejercicio para cruzar el costo de venta (39 + 52) con su casilla 5.",
                         "D", "39");
                // Checks only cost-of-sales and closing-inventory boxes for negative amounts.
                foreach (string box in new[] { "39", "52", "38", "47", "48" })
                {
                    if (V("D", box) < 0m)
                        Warn("NEGATIVE_VALUE", "La casilla " + box + " del anexo D es negativa.", "D", box);
                }
                // Called last, so the check covers every link requested during the three builds.
                WarnMissingLinks();
            }
            /// <summary>
            /// Reads the prior year's A-1 box; the key prefix matches the sources labelled as the
            /// prior A-1.
            /// </summary>
            private decimal? A1P(string box) { return Link("A1P:" + box); }
            /// <summary>
            /// Reads the current year's A-1 box; Validate checks for this same prefix to decide
            /// whether an approved A-1 is present.
            /// </summary>
            private decimal? A1C(string box) { return Link("A1C:" + box); }
            /// <summary>
            /// Reads a box from the prior year's annexes by full key, such as "D:16-C2" or
            /// "D-2:46-A".
            /// </summary>
            private decimal? PD(string key) { return Link("PD:" + key); }

        }

        /// <summary>
        /// Casillas 37 a 48 del D-2: renglón, descripción y casilla de la que sale el monto.
        /// El ajuste fiscal patrimonial se distribuye en proporción a cada monto.
        /// </summary>
        private static readonly string[][] Distribution =
        {
            new[] { "37", "Inventario", null },
            new[] { "38", "Activos categoría 1 (casilla 15)", "15" },
            new[] { "39", "Activos categoría 2 (casilla 16)", "16" },
            new[] { "40", "Activos categoría 3 (casilla 18)", "18" },
            new[] { "41", "Costo fiscal categoría 2 dados en arrendamiento (casilla 19)", "19" },
            new[] { "42", "Costo fiscal categoría 3 dados en arrendamiento (casilla 20)", "20" },
            new[] { "43", "Costo fiscal de los terrenos (casilla 21)", "21" },
            new[] { "44", "Costo fiscal mejoras en propiedad arrendada (casilla 24)", "24" },
            new[] { "45", "Costo construcción en proceso (casilla 8)", "8" },
            new[] { "46", "Activos en construcción (casilla 17)", "17" },
            new[] { "47", "Inversiones en acciones (casilla 22)", "22" },
            new[] { "48", "Costo fiscal otros activos no monetarios (casilla 25)", "25" }
        };
    }
}
