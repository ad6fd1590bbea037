/*
 * Computes the IR-2 income tax return with annex G (adjustments to net profit) and annex E
 * (prior-year losses, capital-loss balance and the advance-payment base). Each box goes onto one
 * report through the inherited worksheet builder as a captured input, a value linked from approved
 * forms, or a formula over boxes already written. Calculate creates a private Builder and runs its
 * steps in a fixed order, because each step reads boxes that earlier steps wrote. G's totals feed
 * IR-2 boxes 2 and 5, E box 22 feeds box B, box 7 feeds the loss rows, and the loss total feeds
 * box 8. Mismatches are recorded on the report as blocks, softer issues as warnings, and the
 * report is returned after a final validation.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FENTAZO_Desktop.Fiscal
{
    /// <summary>
    /// IR-2, anexo E (pérdidas fiscales) y anexo G (ajustes al beneficio neto) del ejercicio fiscal.
    ///
    /// La liquidación calcula las casillas de fórmula a partir de las capturas y de los anexos
    /// aprobados, y exige que los totales que deben coincidir coincidan.
    ///
    /// Fuente: Plantilla_Declaracion_Jurada_IR_2_2025.xlsm (F-IR-2_2025, anexo E y anexo G),
    /// Norma General IR-17; Ley 11-92 y 167-21 (Título IX), Ley 253-12 (art. 287, mora e
    /// intereses indemnizatorios), Ley 392-07 y Ley 108-10 (crédito por inversión y trueque).
    /// </summary>
    public static class LiquidationCalculator
    {
        /// <summary>
        /// Stamped on every report at construction, next to the fiscal year taken from the context.
        /// </summary>
        public const string CatalogVersion = "IR2-LIQ-2026";

        /// <summary>
        /// A null inputs or context is replaced by an empty instance, so a report is still
        /// returned; its missing links then show up as blocks and warnings, not as an exception.
        /// </summary>
        public static LiquidationReport Calculate(LiquidationInputs inputs, LiquidationContext context)
        {
            var b = new Builder(inputs ?? new LiquidationInputs(), context ?? new LiquidationContext());
            // BuildG must come before BuildIncome, because IR-2 boxes 2 and 5 read G's
            // distribution totals 3-P and 3-N.
            b.BuildG();
            b.BuildEComplementary();
            // BuildIncome needs E box 22 from BuildEComplementary for box B, and it must finish
            // before BuildELosses, which reads box 7 as the income the losses can offset.
            b.BuildIncome();
            b.BuildELosses();
            // Runs after the loss rows because box 8 reads the E total 6-X.
            b.BuildLiquidation();
            // Validate runs last so its checks see every box the earlier steps wrote.
            b.Validate();
            return b.Report;
        }

        /// <summary>
        /// Porcentaje orientativo de la renta neta imponible a compensar según la antigüedad
        /// (Ley 253-12, art. 287: 5.º año 70 %, 4.º año 80 %, del 1.º al 3.er año 100 %).
        /// Solo precarga la casilla (i) de cada fila: no se aplica si la fila queda vacía o en 0.
        /// </summary>
        public static decimal? DefaultLossLimitPercent(int age)
        {
            // Ages one to three allow the full income; age is the fiscal year minus the year of
            // the loss, as computed in BuildELosses.
            if (age >= 1 && age <= 3)
            {
                return 100m;
            }
            // Any age outside one to five, including 0 for a missing year, falls through to null,
            // so column (i) stays a capture. For example, age 6 returns null.
            switch (age)
            {
                case 4: return 80m;
                case 5: return 70m;
            }
            return null;
        }

        /// <summary>
        /// Compared with IR-2 box A using &gt;=, so income of exactly 1,000,000,000 already takes
        /// the 30 % rate; the rates are percentages and are divided by 100 where they are applied.
        /// </summary>
        public const decimal HighIncomeThreshold = 1000000000m;
        public const decimal StandardRate = 27m;
        public const decimal HighIncomeRate = 30m;

        // Ajustes al beneficio neto (anexo G), positivos 1.1 a 1.17.
        private static readonly string[][] PositiveAdjustments = new[]
        {
            new[] { "1.1", "Impuestos no deducibles" },
            new[] { "1.2", "Exceso en depreciación" },
            new[] { "1.3", "Ajustes por fiscalización de ejercicios anteriores" },
            new[] { "1.4", "Exceso provisión cuentas incobrables" },
            new[] { "1.5", "Exceso donaciones a instituciones de bien público" },
            new[] { "1.6", "Pérdida de capital no compensable del ejercicio" },
            new[] { "1.7", "Diferencia cambiaria" },
            new[] { "1.8", "Ajustes positivos por reembolsos (Ley 392-07 y Norma 2-08)" },
            new[] { "1.9", "Ajustes de precios de transferencia" },
            new[] { "1.10", "Gastos intereses no deducibles" },
            new[] { "1.11", "Otros gastos no admitidos" },
            new[] { "1.12", "Ajustes de inventarios" },
            new[] { "1.13", "Gastos sin comprobantes con valor fiscal" },
            new[] { "1.14", "Impuesto sobre la renta diferido" },
            new[] { "1.15", "Provisiones no admitidas" },
            new[] { "1.16", "Pasivo no sustentado" },
            new[] { "1.17", "Otros ajustes" },
        };

        // Distribución de los ajustes (3.1 a 3.13).
        private static readonly string[][] Distribution = new[]
        {
            new[] { "3.1", "Ingresos de operaciones netos" },
            new[] { "3.2", "Ingresos financieros" },
            new[] { "3.3", "Ingresos extraordinarios" },
            new[] { "3.4", "Otros ingresos" },
            new[] { "3.5", "Costo de venta" },
            new[] { "3.6", "Gastos de personal" },
            new[] { "3.7", "Gastos por trabajos, suministros y servicios" },
            new[] { "3.8", "Arrendamientos" },
            new[] { "3.9", "Gastos de activos fijos" },
            new[] { "3.10", "Gastos de representación" },
            new[] { "3.11", "Gastos financieros" },
            new[] { "3.12", "Gastos extraordinarios" },
            new[] { "3.13", "Otros gastos" },
        };

        /// <summary>
        /// Carries the report being filled plus the inputs and links handed to the base. Each Build
        /// method writes boxes that later methods read back through V, so the public methods depend
        /// on the call order set in Calculate.
        /// </summary>
        private sealed class Builder : WorksheetBuilder
        {
            /// <summary>
            /// Form codes used as the first key of every box; R also appears inside link names such
            /// as "PIR:IR-2:7".
            /// </summary>
            private const string G = "G";
            private const string E = "E";
            private const string R = "IR-2";
            /// <summary>
            /// Every annex E line in this section is found by this exact text at the end of
            /// BuildELosses and moved to the top of the form.
            /// </summary>
            private const string LossSection = "A. Pérdidas de años anteriores";
            private readonly LiquidationContext _context;

            /// <summary>
            /// The report is created here with the fiscal year and catalog version, then handed to
            /// the private constructor so the base and Report share the same instance.
            /// </summary>
            public Builder(LiquidationInputs inputs, LiquidationContext context)
                : this(new LiquidationReport { FiscalYear = context.FiscalYear, CatalogVersion = CatalogVersion }, inputs, context)
            {
            }

            private Builder(LiquidationReport report, LiquidationInputs inputs, LiquidationContext context)
                : base(report, inputs.Values, context.Links)
            {
                _context = context;
                Report = report;
            }

            public LiquidationReport Report { get; }
            /// <summary>
            /// Used for captions, for the age of each carried loss and for the five-year expiry of
            /// losses.
            /// </summary>
            private int Year => _context.FiscalYear;

            /// <summary>
            /// Anexo G: detalle (sección I) y distribución (sección II) de los ajustes.  Las
            /// casillas 1.2, 2.1 y 2.2 se toman de los anexos aprobados; el resto son capturas.
            /// </summary>
            public void BuildG()
            {
                // Exceso o deficiencia de depreciación: B-1 9.1 + 9.2 + 9.3 menos la depreciación
                // fiscal de los anexos D.
                decimal? deficit = Sum(B1("9.1"), B1("9.2"), B1("9.3"));
                // Fiscal depreciation from the approved D annexes; null when no such link exists.
                decimal? fiscalDepreciation = Link("DC:DEP");
                // The adjustment is known only when both parts are. Otherwise boxes 1.2 and 2.1
                // receive no linked value. Example: 500,000 book against 420,000 fiscal gives
                // +80,000.
                decimal? adjustment = deficit.HasValue && fiscalDepreciation.HasValue
                    ? deficit.Value - fiscalDepreciation.Value
                    : (decimal?)null;
                // The caption shows each amount only when it is known, so the user can see which
                // side of the difference is missing.
                string caption = "B-1 9.1 + 9.2 + 9.3" + (deficit.HasValue ? " (" + deficit.Value.ToString("N2") + ")" : string.Empty)
                    + " - depreciación fiscal anexos D" + (fiscalDepreciation.HasValue ? " (" + fiscalDepreciation.Value.ToString("N2") + ")" : string.Empty);

                foreach (var line in PositiveAdjustments)
                {
                    // Box 1.2 is the only positive adjustment linked instead of captured; it takes
                    // only the positive part, so the +80,000 example puts 80,000 here and 0 in
                    // 2.1.
                    if (line[0] == "1.2")
                    {
                        Linked(G, "1.2", "1.2", null, line[1], "I. Detalle de los ajustes",
                            adjustment.HasValue ? (decimal?)Math.Max(0m, adjustment.Value) : null, caption + ", si es positivo");
                    }
                    else
                    {
                        // Code and display code are the same, and there is no column, for every
                        // other positive adjustment.
                        Input(G, line[0], line[0], null, line[1], "I. Detalle de los ajustes");
                    }
                }

                // Adds all seventeen positive codes through V, so box 1.2 counts whatever value it
                // ended with, linked or captured.
                Formula(G, "1", "1. Positivos", "I. Detalle de los ajustes", "Suma 1.1 a 1.17", PositiveAdjustments.Sum(r => V(G, r[0])));

                // Receives the negative part with its sign flipped. Example: 500,000 book against
                // 600,000 fiscal gives -100,000, so 2.1 is 100,000 and 1.2 is 0.
                Linked(G, "2.1", "2.1", null, "Deficiencia en depreciación", "I. Detalle de los ajustes",
                    adjustment.HasValue ? (decimal?)Math.Max(0m, -adjustment.Value) : null, caption + ", si es negativo");
                // The inventory adjustment comes from box 37 of the approved D-2; it is null when
                // that link is absent.
                Linked(G, "2.2", "2.2", null, "Ajustes de inventario (viene de la casilla 37 del anexo D-2)", "I. Detalle de los ajustes",
                    Link("DC:D-2:37-A"), "D-2 " + Year + " casilla 37, ajuste distribuido");
                Input(G, "2.3", "2.3", null, "Diferencia cambiaria", "I. Detalle de los ajustes");
                Input(G, "2.4", "2.4", null, "Otros ajustes", "I. Detalle de los ajustes");
                // Section I's negative total over the four fixed codes 2.1 to 2.4.
                Formula(G, "2", "2. Negativos", "I. Detalle de los ajustes", "Suma 2.1 a 2.4",
                    V(G, "2.1") + V(G, "2.2") + V(G, "2.3") + V(G, "2.4"));

                // Each distribution row has two captures keyed by suffix, "-P" and "-N". Both show
                // the same code and differ only by column, so both sides of a row can be filled.
                foreach (var row in Distribution)
                {
                    Input(G, row[0] + "-P", row[0], "Positivos", row[1], "II. Distribución de los ajustes");
                    Input(G, row[0] + "-N", row[0], "Negativos", row[1], "II. Distribución de los ajustes");
                }
                // Sums the positive column of all thirteen rows; the negative column is summed the
                // same way on the next line.
                Formula(G, "3-P", "3", "Positivos", "3. Totales", "II. Distribución de los ajustes", "Suma 3.1 a 3.13", Distribution.Sum(r => V(G, r[0] + "-P")));
                Formula(G, "3-N", "3", "Negativos", "3. Totales", "II. Distribución de los ajustes", "Suma 3.1 a 3.13", Distribution.Sum(r => V(G, r[0] + "-N")));

                // La distribución debe cuadrar con el detalle de la sección I.
                if (V(G, "3-P") != V(G, "1"))
                {
                    Block("G_POSITIVE_DISTRIBUTION",
                        "El total de la distribución de los ajustes positivos (casilla 3: " + V(G, "3-P").ToString("N2")
                        + ") debe coincidir con el total del detalle de los ajustes positivos (casilla 1: " + V(G, "1").ToString("N2") + ").",
                        G, "3", V(G, "3-P") - V(G, "1"));
                }
                // The same check for the negative side, against the detail total in box 2.
                if (V(G, "3-N") != V(G, "2"))
                {
                    Block("G_NEGATIVE_DISTRIBUTION",
                        "El total de la distribución de los ajustes negativos (casilla 3: " + V(G, "3-N").ToString("N2")
                        + ") debe coincidir con el total del detalle de los ajustes negativos (casilla 2: " + V(G, "2").ToString("N2") + ").",
                        G, "3", V(G, "3-N") - V(G, "2"));
                }
                // Los ajustes se escriben en positivo: el signo lo da la sección.
                foreach (WorksheetLine line in Report.Form(G).Where(l => l.Kind != WorksheetBoxKind.Formula && l.Amount < 0m))
                {
                    // The column is added to the message when it is present, so a distribution row
                    // names its side as well, for example "3.5 Negativos".
                    Warn("G_NEGATIVE_INPUT", "La casilla " + line.Code + (line.Column == null ? string.Empty : " " + line.Column)
                        + " del anexo G es negativa: los ajustes se escriben en positivo y el signo lo da la sección.",
                        G, line.Code);
                }
            }

            /// <summary>La parte del anexo E que no toca pérdidas: base de anticipos y pérdida de capital.</summary>
            public void BuildEComplementary()
            {
                // Distribución de los beneficios (A dividendos / A reservas / Utilidades no distribuidas).
                Input(E, "7", "A dividendos", "B. Distribución de los beneficios");
                // Section B splits the profit into dividends, reserves and undistributed earnings;
                // box 10 is their plain sum.
                Input(E, "8", "A reservas", "B. Distribución de los beneficios");
                Input(E, "9", "Utilidades no distribuidas", "B. Distribución de los beneficios");
                Formula(E, "10", "Total", "B. Distribución de los beneficios", "7 + 8 + 9", V(E, "7") + V(E, "8") + V(E, "9"));

                // El anexo E traslada el saldo del ejercicio anterior: la pérdida de capital
                // pendiente (casilla 14 del E del año anterior) entra como casilla 11 de este.
                Linked(E, "11", "11", null, "Pérdida de capital pendiente de compensar de ejercicios anteriores", "C. Saldo de pérdidas de capital",
                    Link("PIR:E:14"), "E " + (Year - 1) + " casilla 14", withRow: true);
                // Captures for the current year's capital gain used against the balance, and for
                // the capital loss of the year.
                Input(E, "12", "Ganancia de capital del ejercicio que se compensa", "C. Saldo de pérdidas de capital");
                Input(E, "13", "Pérdida de capital del ejercicio", "C. Saldo de pérdidas de capital");
                Input(E, "14", "Saldo de pérdida de capital a compensar en ejercicios futuros", "C. Saldo de pérdidas de capital");
                // The expected balance is 11 - 12 + 13. Example: 50,000 pending, 20,000 offset and
                // 10,000 new loss give 40,000.
                decimal capitalLossBalance = V(E, "11") - V(E, "12") + V(E, "13");
                // Box 14 remains a capture, so a mismatch is only a warning; the user's figure is
                // kept.
                if (V(E, "14") != capitalLossBalance)
                {
                    Warn("E_CAPITAL_LOSS_BALANCE",
                        "La casilla 14 del anexo E (" + V(E, "14").ToString("N2")
                        + ") no es 11 - 12 + 13 (" + capitalLossBalance.ToString("N2")
                        + "). La plantilla la deja como captura: confírmela.", E, "14");
                }

                // 20 = SUMA(16 a 19); la casilla 21 informa el costo de venta (comisiones,
                // bienes de terceros o márgenes regulados) y la 22 es 15 - 20 - 21.
                Linked(E, "15", "Total de ingresos (estado de resultados)", "D. Ingresos brutos sujetos al pago de anticipos",
                    B1("4"), "B-1 " + Year + " casilla 4");
                // Book capital gains are captured; 17 and 18 are linked from B-1 and are removed
                // from the base through box 20.
                Input(E, "16", "Ganancia de capital en libros", "D. Ingresos brutos sujetos al pago de anticipos");
                Linked(E, "17", "Ganancias de bienes depreciables en libros", "D. Ingresos brutos sujetos al pago de anticipos",
                    B1("3.1"), "B-1 " + Year + " casilla 3.1");
                Linked(E, "18", "Dividendos", "D. Ingresos brutos sujetos al pago de anticipos",
                    B1("2.3"), "B-1 " + Year + " casilla 2.3");
                Input(E, "19", "Intereses exentos", "D. Ingresos brutos sujetos al pago de anticipos");
                Formula(E, "20", "Ingresos o partidas no imputables a fines fiscales", "D. Ingresos brutos sujetos al pago de anticipos",
                    "16 + 17 + 18 + 19", V(E, "16") + V(E, "17") + V(E, "18") + V(E, "19"));
                Input(E, "21", "Costo de venta (comisiones, bienes de terceros o márgenes regulados)", "D. Ingresos brutos sujetos al pago de anticipos");
                // Example: 10,000,000 income, 500,000 non-taxable items and 1,500,000 regulated
                // cost of sales give a base of 8,000,000, which IR-2 box B copies.
                Formula(E, "22", "Base imponible", "D. Ingresos brutos sujetos al pago de anticipos",
                    "15 - 20 - 21", V(E, "15") - V(E, "20") - V(E, "21"));
                // A negative base is allowed through with a warning; nothing here clamps it to
                // zero.
                if (V(E, "22") < 0m)
                {
                    Warn("E_NEGATIVE_BASE", "La base de anticipos (casilla 22 del anexo E) es negativa.", E, "22");
                }
            }

            /// <summary>
            /// Builds IR-2 section II up to box 7 from B-1 links, E box 22 and G's distribution
            /// totals.
            /// </summary>
            public void BuildIncome()
            {
                // Sección II del IR-2.
                Linked(R, "A", "Ingresos (total de ingresos del estado de resultados)", "II. Determinación de la renta neta imponible",
                    B1("4"), "B-1 " + Year + " casilla 4");
                // Copies the advance-payment base from E box 22, so it keeps whatever sign that
                // box has.
                Formula(R, "B", "Ingresos brutos sujetos al pago de anticipos", "II. Determinación de la renta neta imponible",
                    "Anexo E casilla 22", V(E, "22"));
                Linked(R, "1", "Beneficio o pérdida neta antes del impuesto", "II. Determinación de la renta neta imponible",
                    B1("14"), "B-1 " + Year + " casilla 14");
                // Reads G's distribution total (3-P), not the detail total (1); BuildG blocks the
                // report when the two differ.
                Formula(R, "2", "Ajustes positivos", "II. Determinación de la renta neta imponible",
                    "Anexo G casilla 3, positivos", V(G, "3-P"));
                Input(R, "3", "Exención ley de incentivos", "II. Determinación de la renta neta imponible");
                // Dividends come from the same B-1 box 2.3 as E box 18.
                Linked(R, "4", "Dividendos ganados en otras compañías", "II. Determinación de la renta neta imponible",
                    B1("2.3"), "B-1 " + Year + " casilla 2.3");
                Formula(R, "5", "Ajustes negativos", "II. Determinación de la renta neta imponible",
                    "Anexo G casilla 3, negativos", V(G, "3-N"));
                // Example: adjustments 300,000 positive, 0 exemption, 100,000 dividends and 50,000
                // negative give box 6 = 150,000.
                Formula(R, "6", "Total ajustes fiscales", "II. Determinación de la renta neta imponible",
                    "2 - 3 - 4 - 5", V(R, "2") - V(R, "3") - V(R, "4") - V(R, "5"));
                // Continuing the example, a result of 2,000,000 before tax makes box 7 =
                // 2,150,000. This value caps the loss offsets, and a negative value becomes next
                // year's loss.
                Formula(R, "7", "Renta neta imponible antes de la pérdida y de la Ley 392-07", "II. Determinación de la renta neta imponible",
                    "1 + 6", V(R, "1") + V(R, "6"));
            }

            /// <summary>Pérdida fiscal de un ejercicio anterior, leída del anexo E o del IR-2 del ejercicio anterior.</summary>
            private sealed class CarriedLoss
            {
                /// <summary>
                /// Whole fiscal year of the loss; ages are computed against Year.
                /// </summary>
                public int Year;
                /// <summary>
                /// Pending amount, always positive, whether it came from an E row or from a
                /// negative IR-2 box 7.
                /// </summary>
                public decimal Amount;
                /// <summary>
                /// Caption that names the source form and row; shown on the linked year and loss
                /// boxes.
                /// </summary>
                public string Source;
            }

            /// <summary>
            /// Anexo E, sección A: hasta 5 pérdidas de ejercicios anteriores, compensadas en orden
            /// de antigüedad.  El año y la pérdida se trasladan del anexo E y del IR-2 del
            /// ejercicio anterior; sin ellos la captura queda manual.
            /// </summary>
            public void BuildELosses()
            {
                // Comes back oldest first with at most five entries, so row 1 always holds the
                // oldest usable loss.
                List<CarriedLoss> losses = CarriedLosses();
                // Read once; the same figure fills column (h) of every active row and the final
                // cap check.
                decimal incomeBeforeLoss = V(R, "7");
                // All five rows are always built, even empty ones, so the totals loop and later
                // lookups find every key.
                for (int row = 1; row <= 5; row++)
                {
                    string key = "A" + row;
                    string label = row.ToString();
                    CarriedLoss loss = row <= losses.Count ? losses[row - 1] : null;
                    // A row without a carried loss gets no linked value and is labelled as a
                    // capture, so the user can still type a year.
                    WorksheetLine yearLine = Linked(E, key + "-YEAR", label, "Pérdida " + row, "(a) Año de la pérdida", LossSection, loss == null ? (decimal?)null : loss.Year, loss == null ? "Captura" : loss.Source, withRow: true);
                    yearLine.IsCount = true;
                    // The cast drops any fraction; a year of 0 is what the later age and
                    // missing-year checks treat as absent.
                    int lossYear = (int)V(E, key + "-YEAR");

                    Linked(E, key + "-LOSS", label, "Pérdida " + row, "(b) Pérdida al inicio del periodo", LossSection, loss == null ? (decimal?)null : loss.Amount, loss == null ? "Captura" : loss.Source, withRow: true);
                    decimal loss0 = V(E, key + "-LOSS");
                    // A row is active only when its loss (b) is non-zero. Inactive rows get no
                    // index, period or percent defaults, and their (h) is 0.
                    bool hasLoss = loss0 != 0m;
                    // El índice se toma del D-2 aprobado del ejercicio.
                    WorksheetLine indexLine = Linked(E, key + "-INDEX", label, "Pérdida " + row, "(c) Índice de inflación %", LossSection,
                        hasLoss ? Link("DC:INFLATION") : null,
                        hasLoss ? "Índice del D-2 " + Year + " aprobado (verifique que aplica a la pérdida)" : "Captura", withRow: true);
                    indexLine.IsPercent = true;
                    // Example: a loss of 1,000,000 with an index of 3.5 % gives an inflation
                    // adjustment of 35,000 and an adjusted loss (e) of 1,035,000.
                    Formula(E, key + "-H", label, "Pérdida " + row, "(d) Ajuste por inflación", LossSection,
                        "(b) × (c) %", FiscalMoney.Round(loss0 * V(E, key + "-INDEX") / 100m));
                    Formula(E, key + "-J", label, "Pérdida " + row, "(e) Pérdida ajustada por inflación", LossSection,
                        "(b) + (d)", loss0 + V(E, key + "-H"));
                    // A missing year gives age 0, which yields no default periods or percent and
                    // leads to the missing-year block.
                    int age = lossYear == 0 ? 0 : Year - lossYear;
                    // Periods left are 6 - age, so a one-year-old loss has 5 periods and a
                    // five-year-old loss has 1; outside that range the box is left as a capture.
                    decimal? periods = hasLoss && age >= 1 && age <= 5 ? (decimal?)(6 - age) : null;
                    WorksheetLine periodLine = Linked(E, key + "-PERIODS", label, "Pérdida " + row, "(f) Periodos por compensar", LossSection,
                        periods, periods.HasValue ? "Quedan " + periods.Value.ToString("0") + " de 5 periodos (pérdida de " + lossYear + ")" : "Captura", withRow: true);
                    periodLine.IsCount = true;
                    // Division is skipped when (f) is 0, so an empty or unfilled row yields 0, not
                    // an exception. Example: 1,035,000 over 3 periods gives 345,000.
                    decimal perPeriod = V(E, key + "-PERIODS") == 0m ? 0m : FiscalMoney.Round(V(E, key + "-J") / V(E, key + "-PERIODS"));
                    Formula(E, key + "-N", label, "Pérdida " + row, "(g) Pérdida a compensar", LossSection,
                        "(e) / (f)", perPeriod);
                    Formula(E, key + "-Q", label, "Pérdida " + row, "(h) Renta neta imponible antes de la pérdida", LossSection,
                        "IR-2 casilla 7", hasLoss ? incomeBeforeLoss : 0m);
                    // Percent cap by age: 100 for ages one to three, 80 for four, 70 for five, and
                    // nothing otherwise.
                    decimal? defaultPercent = hasLoss ? LiquidationCalculator.DefaultLossLimitPercent(age) : null;
                    WorksheetLine percentLine = Linked(E, key + "-PCT", label, "Pérdida " + row, "(i) % de la renta neta imponible", LossSection, defaultPercent,
                        defaultPercent.HasValue ? "Tope por antigüedad (Ley 253-12, art. 287, párr. I: 4.º año 80 %, 5.º año 70 %); verifique" : "Captura", withRow: true);
                    percentLine.IsPercent = true;
                    // Example: income of 2,150,000 at 80 % gives a limit of 1,720,000. Negative
                    // income gives a negative limit, which the next box treats as zero.
                    Formula(E, key + "-V", label, "Pérdida " + row, "(j) Límite de pérdida a compensar", LossSection,
                        "(h) × (i) %", FiscalMoney.Round(V(E, key + "-Q") * V(E, key + "-PCT") / 100m));
                    decimal limit = V(E, key + "-V");
                    // The compensable amount is the smaller of the period share and the limit
                    // floored at zero, so a year with taxable loss offsets nothing.
                    Formula(E, key + "-X", label, "Pérdida " + row, "(k) Pérdida compensable en el periodo", LossSection,
                        limit < 0m ? "Menor entre (g) y (j); (j) negativo se toma como cero" : "Menor entre (g) y (j)",
                        Math.Min(perPeriod, Math.Max(0m, limit)));
                    // The pending balance subtracts the full period share (g), not the compensable
                    // amount (k), so it falls by the same amount whatever the limit in (j).
                    Formula(E, key + "-Z", label, "Pérdida " + row, "(l) Pérdida pendiente de compensar", LossSection,
                        "(e) - (g)", V(E, key + "-J") - perPeriod);

                    // Rows with no loss skip every check below, so empty rows never block the
                    // report.
                    if (!hasLoss)
                    {
                        continue;
                    }
                    string where = "Pérdida " + row + (lossYear == 0 ? string.Empty : " (" + lossYear + ")");
                    if (loss0 < 0m)
                    {
                        // Passing null as the amount means the block carries no difference figure,
                        // only the message.
                        Block("E_LOSS_NEGATIVE", where + ": la pérdida se escribe en positivo.", E, label, null);
                    }
                    if (lossYear == 0)
                    {
                        Block("E_LOSS_YEAR_MISSING", where + ": falta el año de la pérdida.", E, label, null);
                    }
                    else if (age < 1 || age > 5)
                    {
                        Block("E_LOSS_AGE", where + ": solo se compensan pérdidas de los 5 ejercicios anteriores (" + (Year - 5) + " a " + (Year - 1) + ").",
                            E, label, null);
                    }
                    // Also catches rows whose age left (f) as a capture that was never filled in,
                    // since V then reads 0.
                    if (V(E, key + "-PERIODS") <= 0m)
                    {
                        Block("E_LOSS_PERIODS", where + ": indique los periodos que quedan por compensar (1 a 5).", E, label, null);
                    }
                    // The percent is validated as 0 to 100 whether it came from the age default or
                    // was typed.
                    if (V(E, key + "-PCT") < 0m || V(E, key + "-PCT") > 100m)
                    {
                        Block("E_LOSS_LIMIT", where + ": el % de la renta neta imponible debe estar entre 0 y 100.", E, label, null);
                    }
                }

                // El total de la columna (k) es la casilla 8 del IR-2 y no puede
                // pasar de la renta neta antes de la pérdida.
                string[][] totals = new[]
                {
                    new[] { "H", "(d) Ajuste por inflación" },
                    new[] { "J", "(e) Pérdida ajustada" },
                    new[] { "N", "(g) Pérdida a compensar" },
                    new[] { "X", "(k) Pérdida compensable" },
                    new[] { "Z", "(l) Pérdida pendiente" },
                };
                // Row 6 totals columns d, e, g, k and l over rows 1 to 5; the keys are built from
                // each letter, for example "6-X".
                for (int i = 0; i < totals.Length; i++)
                {
                    string[] col = totals[i];
                    Formula(E, "6-" + col[0], "6", "Total", col[1], LossSection, "Suma filas 1 a 5",
                        Enumerable.Range(1, 5).Sum(r => V(E, "A" + r + "-" + col[0])));
                }
                // Each row is capped separately, so several rows can together exceed the income.
                // Example: two rows at 100 % against 1,000,000 income could compensate up to
                // 2,000,000 and would be blocked here.
                if (V(E, "6-X") > Math.Max(0m, incomeBeforeLoss))
                {
                    Block("E_LOSS_EXCEEDS_INCOME",
                        "Las pérdidas compensadas (" + V(E, "6-X").ToString("N2") + ") superan la renta neta imponible antes de la pérdida (IR-2 casilla 7: "
                        + incomeBeforeLoss.ToString("N2") + "). Ajuste el % de la columna (i).", E, "6", V(E, "6-X") - Math.Max(0m, incomeBeforeLoss));
                }

                // La sección A va antes de las demás secciones del anexo E.
                foreach (WorksheetLine line in Report.Lines.Where(l => l.Form == E && l.Section == LossSection))
                {
                    // The same shift is applied to every section A line, which keeps their
                    // relative order and sorts them ahead of the other annex E sections.
                    line.Order -= 100000;
                }
            }

            /// <summary>
            /// Pérdidas por trasladar: las pérdidas pendientes (fila l) del anexo E del ejercicio
            /// anterior y, si el IR-2 del ejercicio anterior arrojó una pérdida fiscal (casilla 7
            /// negativa), esa misma pérdida.  Las de más de 5 ejercicios se descartan con aviso
            /// y se conservan como máximo las 5 más antiguas.
            /// </summary>
            private List<CarriedLoss> CarriedLosses()
            {
                // Collects candidates from two sources before expiry and row limits are applied.
                var losses = new List<CarriedLoss>();
                // The last closed year is both the source of the prior forms and the year given to
                // a new loss from the prior IR-2.
                int lastClosed = Year - 1;
                for (int row = 1; row <= 5; row++)
                {
                    // Reads the year and pending balance (l) of each row in last year's annex E; a
                    // missing balance counts as 0.
                    decimal? yearOfLoss = Link("PIR:E:A" + row + "-YEAR");
                    decimal pending = Link("PIR:E:A" + row + "-Z") ?? 0m;
                    // Rows without a positive year or with nothing pending are skipped, so fully
                    // used losses are not carried forward.
                    if (yearOfLoss.HasValue && yearOfLoss.Value > 0m && pending > 0m)
                    {
                        losses.Add(new CarriedLoss { Year = (int)yearOfLoss.Value, Amount = pending, Source = "E " + lastClosed + " fila " + row + ", pérdida pendiente (l)" });
                    }
                }
                // A negative box 7 on last year's IR-2 becomes a new loss of that year, stored
                // with its sign flipped.
                decimal? taxLoss = Link("PIR:IR-2:7");
                if (taxLoss.HasValue && taxLoss.Value < 0m)
                {
                    losses.Add(new CarriedLoss { Year = lastClosed, Amount = -taxLoss.Value, Source = "IR-2 " + lastClosed + " casilla 7 (pérdida fiscal)" });
                }
                // Losses more than five years older than Year are dropped, each with its own
                // warning; one five years old is still kept.
                var expired = losses.Where(l => Year - l.Year > 5).ToList();
                foreach (CarriedLoss loss in expired)
                {
                    Warn("E_LOSS_EXPIRED", "La pérdida de " + loss.Year + " (" + loss.Amount.ToString("N2") + " pendiente) superó los 5 ejercicios y ya no se compensa.", E, "A");
                }
                // Except compares the same object instances; sorting by year puts the oldest
                // first, so the Take below keeps the oldest.
                var usable = losses.Except(expired).OrderBy(l => l.Year).ToList();
                if (usable.Count > 5)
                {
                    // The warning reports the full count before the list is cut to five.
                    Warn("E_LOSS_ROWS", "Hay " + usable.Count + " pérdidas por trasladar y el anexo E admite " + 5 + ". Revise las filas.", E, "A");
                    usable = usable.Take(5).ToList();
                }
                return usable;
            }

            /// <summary>
            /// Builds IR-2 boxes 8 to 11 and section III, then adds warnings and blocks on the
            /// settled figures.
            /// </summary>
            public void BuildLiquidation()
            {
                // Box 8 is the annex E total of column (k).
                Formula(R, "8", "Pérdidas de años anteriores que se compensan", "II. Determinación de la renta neta imponible",
                    "Anexo E, total columna (k)", V(E, "6-X"));
                Formula(R, "9", "Renta neta imponible después de la pérdida y antes de la Ley 392-07", "II. Determinación de la renta neta imponible",
                    "7 - 8", V(R, "7") - V(R, "8"));
                Input(R, "10", "Deducción por inversión (Ley 392-07)", "II. Determinación de la renta neta imponible");
                Formula(R, "11", "Renta neta imponible después de la pérdida y de la Ley 392-07", "II. Determinación de la renta neta imponible",
                    "9 - 10", V(R, "9") - V(R, "10"));

                // The rate depends on total income (box A), not on taxable income.
                decimal rate = V(R, "A") >= HighIncomeThreshold ? HighIncomeRate : StandardRate;
                Percent(R, "12-RATE", "12", "Tasa", "Tasa aplicada", "III. Liquidación", "30 % si la casilla A llega a 1,000,000,000; 27 % en otro caso", rate);
                // Example: box 11 = 1,000,000 at 27 % gives 270,000. Zero or negative taxable
                // income gives no tax.
                Formula(R, "12", "12", null, "Impuesto liquidado", "III. Liquidación",
                    "11 × " + rate.ToString("0") + " % si 11 es positivo",
                    V(R, "11") > 0m ? FiscalMoney.Round(V(R, "11") * rate / 100m) : 0m);

                // Sección III: capturas.
                Input(R, "13", "Anticipos pagados", "III. Liquidación");
                Input(R, "14", "Retenciones entidades del Estado (formato de envío 623)", "III. Liquidación");
                Input(R, "15", "Crédito por inversión (art. 34, Ley 108-10)", "III. Liquidación");
                Input(R, "16", "Crédito por energía renovable", "III. Liquidación");
                Input(R, "17", "Crédito retenciones por intereses bancarios", "III. Liquidación");
                Input(R, "18", "Crédito por retenciones de ganancia de capital", "III. Liquidación");
                Input(R, "19", "Crédito por impuestos pagados en el exterior", "III. Liquidación");
                Input(R, "20", "Crédito fiscal (art. 39, Ley 108-10; Ley 253-12)", "III. Liquidación");
                Input(R, "21", "Compensaciones autorizadas y otros pagos", "III. Liquidación");
                // Carries last year's new credit balance (box 33) into box 22.
                Linked(R, "22", "22", null, "Saldo a favor del ejercicio anterior no compensado", "III. Liquidación",
                    Link("PIR:IR-2:33"), "IR-2 " + (Year - 1) + " casilla 33 (nuevo saldo a favor)", withRow: true);

                // Adds the ten boxes 13 through 22 by their numeric codes, so changing those codes
                // changes this sum.
                decimal credits = Enumerable.Range(13, 10).Sum(n => V(R, n.ToString()));
                // Only one of boxes 23 and 24 can be non-zero. Example: 270,000 tax against
                // 300,000 credits puts 0 in 23 and 30,000 in 24.
                decimal net = V(R, "12") - credits;
                Formula(R, "23", "Diferencia a pagar", "III. Liquidación", "12 - (13 a 22), si es positivo", net > 0m ? net : 0m);
                Formula(R, "24", "Saldo a favor", "III. Liquidación", "(13 a 22) - 12, si 12 - (13 a 22) es negativo", net < 0m ? -net : 0m);

                // Mora e interés indemnizatorio: porcentaje capturado y monto calculado sobre la casilla 23.
                WorksheetLine latePercent = Input(R, "25-PCT", "25", "%", "Mora por declaración tardía: porcentaje", "III. Liquidación");
                latePercent.IsPercent = true;
                // The late-filing surcharge applies the captured percent to box 23, so no amount
                // is due when the return ends with a credit.
                Formula(R, "25", "25", null, "Mora por declaración tardía", "III. Liquidación",
                    "23 × % (10 % el primer mes y 4 % por cada mes o fracción siguiente)",
                    FiscalMoney.Round(V(R, "23") * V(R, "25-PCT") / 100m));
                Input(R, "26", "Mora en pagos de anticipos", "III. Liquidación");
                // Total surcharges add the computed late-filing amount and the captured
                // late-advance amount.
                Formula(R, "27", "Total recargos", "III. Liquidación",
                    "25 + 26 (según el rótulo; la celda de la plantilla apunta a celdas vacías)", V(R, "25") + V(R, "26"));
                Input(R, "28", "Sanciones", "III. Liquidación");
                WorksheetLine interestPercent = Input(R, "29-PCT", "29", "%", "Interés indemnizatorio por declaración tardía: porcentaje", "III. Liquidación");
                interestPercent.IsPercent = true;
                // Interest is computed the same way from its own captured percent.
                Formula(R, "29", "29", null, "Interés indemnizatorio por declaración tardía", "III. Liquidación",
                    "23 × %", FiscalMoney.Round(V(R, "23") * V(R, "29-PCT") / 100m));
                Input(R, "30", "Interés indemnizatorio sobre anticipos", "III. Liquidación");

                // Sanctions (28) count toward the amount due; a negative result is shown as 0 in
                // box 31.
                decimal due = V(R, "23") - V(R, "24") + V(R, "27") + V(R, "28") + V(R, "29") + V(R, "30");
                Formula(R, "31", "Total a pagar", "III. Liquidación", "23 - 24 + 27 + 28 + 29 + 30, si es positivo", due > 0m ? due : 0m);
                Input(R, "32", "Saldo a compensar en activo/anticipo", "III. Liquidación");
                // Box 33 subtracts 27, 29 and 30 from the credit, then box 32 only when the
                // remainder exceeds 200. Example: 24 = 1,000 and 27 = 300 give 700 minus box 32; a
                // remainder of 150 gives 0.
                decimal credit = V(R, "24") - V(R, "27") - V(R, "29") - V(R, "30");
                Formula(R, "33", "Nuevo saldo a favor", "III. Liquidación",
                    "24 - 27 - 29 - 30 - 32, si 24 - 27 - 29 - 30 supera 200 (como la plantilla)",
                    credit > 200m ? credit - V(R, "32") : 0m);

                // Compares the rate value itself, so it fires exactly when box A reached the
                // threshold.
                if (rate == HighIncomeRate)
                {
                    Warn("RATE_30", "Los ingresos (casilla A: " + V(R, "A").ToString("N2") + ") llegan a 1,000 millones: la plantilla aplica 30 % en la casilla 12. Confírmelo con el contador.", R, "12");
                }
                foreach (string pct in new[] { "25-PCT", "29-PCT" })
                {
                    if (V(R, pct) < 0m)
                    {
                        // The first two characters of "25-PCT" and "29-PCT" give the box shown in
                        // the message and used as the target.
                        Block("NEGATIVE_PERCENT", "El porcentaje de la casilla " + pct.Substring(0, 2) + " no puede ser negativo.", R, pct.Substring(0, 2));
                    }
                }
                // Checks the credit boxes 13 to 22 and the other captured amounts; negatives are
                // warned, not blocked.
                foreach (string code in Enumerable.Range(13, 10).Select(n => n.ToString()).Concat(new[] { "3", "10", "26", "28", "30", "32" }))
                {
                    if (V(R, code) < 0m)
                    {
                        Warn("NEGATIVE_VALUE", "La casilla " + code + " del IR-2 es negativa.", R, code);
                    }
                }
                if (V(R, "7") < 0m)
                {
                    // The loss is reported against box 11 and names the following year, where
                    // CarriedLosses picks it up from box 7 once approved.
                    Warn("TAX_LOSS", "Pérdida fiscal de " + (-V(R, "7")).ToString("N2") + " (casilla 7). Al aprobar, pasa al anexo E del ejercicio " + (Year + 1) + ".", R, "11");
                }
                // Matches the case where box 33 was set to 0 while a positive net credit of at
                // most 200 existed.
                if (V(R, "24") > 0m && V(R, "24") - V(R, "27") - V(R, "29") - V(R, "30") <= 200m && V(R, "24") - V(R, "27") - V(R, "29") - V(R, "30") > 0m)
                {
                    Warn("SMALL_CREDIT", "El saldo a favor neto no supera 200: la plantilla deja la casilla 33 en cero.", R, "33");
                }
            }

            public void Validate()
            {
                // El IR-2 depende del B-1 aprobado.
                if (!HasLinks("B1C:") && (!HasInput(R, "A") || !HasInput(R, "1")))
                {
                    Block("B1_NOT_APPROVED", "No hay un B-1 aprobado del ejercicio " + Year + ": el IR-2 toma de él los ingresos (casilla A) y el resultado (casilla 1). Apruébelo primero.", R, "1");
                }
                if (!HasLinks("DC:"))
                {
                    // Without D links, boxes 1.2, 2.1 and 2.2 get no linked values and remain
                    // manual entries.
                    Warn("D_NOT_APPROVED", "No hay anexos D aprobados del ejercicio: el exceso o la deficiencia de depreciación (G 1.2 y 2.1) y el ajuste de inventario (G 2.2) quedan manuales.", G, "1.2");
                }
                WarnMissingLinks();
            }

            /// <summary>
            /// Builds the link name for a box of the approved B-1 by adding the "B1C:" prefix,
            /// which the Validate check also tests for.
            /// </summary>
            private decimal? B1(string box)
            {
                return Link("B1C:" + box);
            }
        }
    }
}
