/*
 * Calculates the Formato J annex and the ACTIVO (asset tax) form for one fiscal year, then saves,
 * verifies and exports the result. BuildContext gathers the sources into one ComplementaryContext:
 * AddFormats turns the year's non-voided transactions into per-row count and amount links, and the
 * approved A-1 and approved liquidation add "A1C:box" and "IR2:12" links. Calculate runs the
 * private Builder in a fixed order (BuildJ, BuildAssets, Validate) over those links and the typed
 * inputs. Approve and SaveDraftRun seal inputs, context and report in one hashed JSON, so
 * VerifyRun can recalculate a stored run from its own data. ExportExcel writes the two forms and a
 * reconciliation sheet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using OfficeOpenXml;

namespace FENTAZO_Desktop.Fiscal
{
    /// <summary>
    /// Carries every linked figure the calculator reads and is stored whole in the payload, so a
    /// recalculation sees the same links; all three dictionaries ignore key case.
    /// </summary>
    public sealed class ComplementaryContext
    {
        public int FiscalYear { get; set; }
        /// <summary>
        /// Keys are "format:row:N" for counts, "format:row:M" for amounts (for example
        /// "607:1.4:M"), "A1C:box" for A-1 boxes and "IR2:12" for the liquidated tax; counts are
        /// stored as decimals.
        /// </summary>
        public Dictionary<string, decimal> Links { get; set; } =
            new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by source ("607", "606", "A1C", "IR2"), one human-readable description of where
        /// that source's links came from.
        /// </summary>
        public Dictionary<string, string> LinkLabels { get; set; } =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>New-format invoices whose NCF prefix no J row classifies — surfaced
        /// as a warning so nothing silently leaves the annex out.</summary>
        public Dictionary<string, int> UnclassifiedPrefixes { get; set; } =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Typed box values, keyed the same case-insensitive way as the links; LoadInputs fills it only
    /// with keys under the J and ACTIVO prefixes.
    /// </summary>
    public sealed class ComplementaryInputs
    {
        public Dictionary<string, decimal> Values { get; set; } =
            new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Headline figures read back from the calculated lines by "form:code" key; the Excel
    /// reconciliation prints these five.
    /// </summary>
    public sealed class ComplementaryReport : WorksheetReport
    {
        public decimal AssetTax => Amount("ACTIVO:39");
        public decimal AssetTaxDifference => Amount("ACTIVO:41");
        public decimal AssetTaxDue => Amount("ACTIVO:45");
        public decimal SalesTotal => Amount("J:1.9-M");
        public decimal PurchasesTotal => Amount("J:2.6-M");
    }

    /// <summary>
    /// Deterministic calculation of the complementary declaration workbook: Formato J
    /// (the 606/607 has no web service, but the annex is calculated from the format
    /// records) and the form ACTIVO (impuesto a los activos).
    /// </summary>
    public static class ComplementaryCalculator
    {
        /// <summary>
        /// Stamped on every report and copied into the payload by Serialize.
        /// </summary>
        public const string CatalogVersion = "JACT-2026";

        /// <summary>
        /// Applied to box 38 and rounded: a base of 750,000 gives 7,500.
        /// </summary>
        public const decimal AssetTaxRate = 0.01m;

        /// <summary>Formato J rows: format, row code, concept, and the NCF series the
        /// row takes computerized information from ("other operations" is typed).</summary>
        public static readonly string[][] JRows =
        {
            new[] { "607", "1.1", "Comprobante válido para crédito fiscal", "B01,E31" },
            new[] { "607", "1.2", "Comprobante consumidor final", "B02,E32" },
            new[] { "607", "1.3", "Comprobantes nota de débito", "B03,E33" },
            new[] { "607", "1.4", "Comprobantes nota de crédito (-)", "B04,E34" },
            new[] { "607", "1.5", "Comprobante registro único de ingresos", "B12" },
            new[] { "607", "1.6", "Comprobante registro regímenes especiales", "B14,E44" },
            new[] { "607", "1.7", "Comprobantes gubernamentales", "B15,E45" },
            new[] { "606", "2.1", "Comprobante válido para crédito fiscal", "B01,E31" },
            new[] { "606", "2.2", "Comprobantes nota de débito", "B03,E33" },
            new[] { "606", "2.3", "Comprobantes nota de crédito (-)", "B04,E34" },
            new[] { "606", "2.4", "Comprobantes gubernamentales", "B15,E45" },
            new[] { "606", "2.5", "Comprobante registro regímenes especiales", "B14,E44" },
            new[] { "606", "2.7", "Comprobantes pago a proveedores informales", "B11,E41" },
            new[] { "606", "2.8", "Comprobantes gastos menores", "B13,E43" }
        };

        /// <summary>
        /// Null arguments become empty objects, so a missing context yields a report with no links
        /// and the A1_NOT_APPROVED block. Validate runs last because its checks read the links and
        /// inputs after every line exists.
        /// </summary>
        public static ComplementaryReport Calculate(ComplementaryInputs inputs, ComplementaryContext context)
        {
            var builder = new Builder(inputs ?? new ComplementaryInputs(), context ?? new ComplementaryContext());
            builder.BuildJ();
            builder.BuildAssets();
            builder.Validate();
            return builder.Report;
        }

        /// <summary>
        /// Links the saved 606/607 format runs into the annex: each row counts and
        /// sums the invoices of its NCF series. Voided invoices leave the format and
        /// the annex alike.
        /// </summary>
        public static void AddFormats(ComplementaryContext context, IEnumerable<FiscalTransaction> transactions)
        {
            // Null entries and voided invoices are dropped. A null sequence leaves the context
            // without any 606/607 links or labels.
            List<FiscalTransaction> all = transactions == null
                ? new List<FiscalTransaction>()
                : transactions.Where(t => t != null && !t.IsVoided).ToList();
            // 607 is matched to sales and 606 to purchases.
            foreach (string format in new[] { "607", "606" })
            {
                var direction = format == "607" ? FiscalDirection.Sale : FiscalDirection.Purchase;
                // If a direction has no transactions, that format gets no links, no label and no
                // orphans. When both are empty, BuildJ raises J_NO_FORMATS.
                List<FiscalTransaction> month = all.Where(t => t.Direction == direction).ToList();
                if (month.Count == 0)
                    continue;
                // Within one format no prefix appears in two rows of JRows, so each invoice is
                // counted in at most one row. The set only serves to find the leftovers.
                var classified = new HashSet<FiscalTransaction>();
                foreach (string[] row in JRows.Where(r => r[0] == format))
                {
                    string[] prefixes = row[3].Split(',');
                    // Prefixes are upper-cased before matching the table's upper-case series. A
                    // null prefix becomes empty, never matches and ends up among the orphans.
                    List<FiscalTransaction> inRow = month
                        .Where(t => prefixes.Contains((t.NcfPrefix ?? string.Empty).ToUpperInvariant()))
                        .ToList();
                    foreach (FiscalTransaction invoice in inRow)
                        classified.Add(invoice);
                    // Rows with no matching invoices still get N = 0 and M = 0, so they show as
                    // linked zeros rather than as missing links.
                    context.Links[format + ":" + row[1] + ":N"] = inRow.Count;
                    // Sales use the subtotal and purchases the book amount, both as absolute
                    // values. A credit note of -1,000 therefore enters row 1.4 or 2.3 as 1,000,
                    // and the totals subtract those rows.
                    context.Links[format + ":" + row[1] + ":M"] = FiscalMoney.Round(
                        inRow.Sum(t => Math.Abs(format == "607"
                            ? t.Subtotal
                            : IR2CalculationService.BookAmount(t))));
                }
                // Leftover invoices are grouped by upper-cased prefix; a blank prefix is grouped
                // as "(sin NCF)", giving keys such as "606 (sin NCF)".
                foreach (var orphan in month.Where(t => !classified.Contains(t))
                    .GroupBy(t => string.IsNullOrWhiteSpace(t.NcfPrefix) ? "(sin NCF)" : t.NcfPrefix.ToUpperInvariant()))
                {
                    // Assignment overwrites, so repeating AddFormats on one context replaces
                    // counts for the same key. Keys from an earlier call that no longer occur are
                    // kept.
                    context.UnclassifiedPrefixes[format + " " + orphan.Key] = orphan.Count();
                }
                // Reads context.FiscalYear, so the year must be set before this call, as
                // BuildContext does.
                context.LinkLabels[format] = "Formato " + format + " " + context.FiscalYear
                    + " guardado (" + month.Count + " comprobantes)";
            }
        }

        /// <summary>
        /// Binds the base worksheet builder to one report, the typed values and the context links.
        /// BuildJ and BuildAssets add lines, and Validate adds the source checks.
        /// </summary>
        private sealed class Builder : WorksheetBuilder
        {
            private const string J = "J";
            private const string A = "ACTIVO";
            private readonly ComplementaryContext _context;

            /// <summary>
            /// Creates the report first and chains to the private constructor, so the same instance
            /// reaches the base class and the Report property.
            /// </summary>
            public Builder(ComplementaryInputs inputs, ComplementaryContext context)
                : this(new ComplementaryReport
                {
                    FiscalYear = context.FiscalYear,
                    CatalogVersion = CatalogVersion
                }, inputs, context)
            {
            }

            private Builder(ComplementaryReport report, ComplementaryInputs inputs, ComplementaryContext context)
                : base(report, inputs.Values, context.Links)
            {
                _context = context;
                Report = report;
            }

            public ComplementaryReport Report { get; }

            private int Year { get { return _context.FiscalYear; } }

            /// <summary>
            /// Layout order: rows 1.1–1.7 from links, typed row 1.8, total 1.9; then rows 2.1–2.5,
            /// subtotal 2.6, rows 2.7–2.8 and total 2.9. For example, 1.1 = 100,000 and 1.4 = 5,000
            /// with the other rows at zero give 1.9 = 95,000.
            /// </summary>
            public void BuildJ()
            {
                foreach (string[] row in JRows.Where(r => r[0] == "607"))
                    JRow(row, "1. Formato de envío 607 / libro de venta");
                Input(J, "1.8-N", "1.8", "Cantidad", "Otras operaciones que no requieren comprobantes",
                    "1. Formato de envío 607 / libro de venta").IsCount = true;
                Input(J, "1.8-M", "1.8", "Monto", "Otras operaciones que no requieren comprobantes",
                    "1. Formato de envío 607 / libro de venta");
                Formula(J, "1.9-M", "1.9", "Monto", "Total montos de operaciones por ingresos",
                    "1. Formato de envío 607 / libro de venta",
                    "1.1 + 1.2 + 1.3 - 1.4 + 1.5 + 1.6 + 1.7 + 1.8",
                    M("1.1") + M("1.2") + M("1.3") - M("1.4") + M("1.5") + M("1.6") + M("1.7") + M("1.8"));

                // Rows 2.7 and 2.8 are held back so they come after the 2.6 subtotal and feed only
                // the 2.9 total.
                foreach (string[] row in JRows.Where(r => r[0] == "606" && r[1] != "2.7" && r[1] != "2.8"))
                    JRow(row, "2. Formato de envío 606");
                Formula(J, "2.6-M", "2.6", "Monto", "Total montos de gastos sustentados con comprobantes",
                    "2. Formato de envío 606", "2.1 + 2.2 - 2.3 + 2.4 + 2.5",
                    M("2.1") + M("2.2") - M("2.3") + M("2.4") + M("2.5"));
                foreach (string[] row in JRows.Where(r => r[1] == "2.7" || r[1] == "2.8"))
                    JRow(row, "2. Formato de envío 606");
                Formula(J, "2.9-M", "2.9", "Monto", "Total montos de operaciones de gastos",
                    "2. Formato de envío 606", "2.7 + 2.8", M("2.7") + M("2.8"));

                // Sorting by key gives the warnings a stable order whatever order the dictionary
                // was filled in.
                foreach (var orphan in _context.UnclassifiedPrefixes.OrderBy(p => p.Key))
                    Warn("J_UNCLASSIFIED_NCF", orphan.Value + " comprobante(s) con prefijo " + orphan.Key
                        + " no tienen fila en el anexo J (por ejemplo, exportaciones o pagos al exterior). "
                        + "Revise si corresponden a «otras operaciones».", J, orphan.Key);
                // Fires only when AddFormats added no link for either format, which happens when
                // it found no transactions in either direction.
                if (!HasLinks("607:") && !HasLinks("606:"))
                    Warn("J_NO_FORMATS", "No hay formatos 606 ni 607 guardados para " + Year
                        + ": el anexo J queda con lo que se capture a mano.", J, "1");
            }

            /// <summary>
            /// Adds the count line and the amount line of one J row, both from the links AddFormats
            /// stored. For row 1.1 the source reads "Formato 607 &lt;year&gt;, NCF B01 / E31".
            /// </summary>
            private void JRow(string[] row, string section)
            {
                string format = row[0], code = row[1];
                string source = "Formato " + format + " " + Year + ", NCF " + row[3].Replace(",", " / ");
                var count = Linked(J, code + "-N", code, "Cantidad", row[2], section,
                    Link(format + ":" + code + ":N"), source, true);
                count.IsCount = true;
                Linked(J, code + "-M", code, "Monto", row[2], section,
                    Link(format + ":" + code + ":M"), source + " (monto facturado sin ITBIS)", true);
            }

            /// <summary>
            /// Amount column of a J row, the one the 1.9, 2.6 and 2.9 totals add up.
            /// </summary>
            private decimal M(string code) { return V(J, code + "-M"); }

            /// <summary>
            /// Boxes 1–5 and 8 come from A-1 links, and box 6 and the exclusions and payments are
            /// typed. Each formula floors its result at zero. Boxes 44 and 45 cannot both be
            /// positive.
            /// </summary>
            public void BuildAssets()
            {
                string source = "A-1 " + Year + " casilla ";
                // The ACTIVO assets come from the approved A-1.
                Linked(A, "1", "Total activos", "Activos imponibles (Manufactura, Comercio, Agropecuaria, Hoteles y afines)", A1("6"), source + "6");
                Linked(A, "2", "Activos fijos edificaciones explotaciones agropecuarias (exento)", "Activos imponibles (Manufactura, Comercio, Agropecuaria, Hoteles y afines)", A1("2.2"), source + "2.2");
                Linked(A, "3", "Activos fijos terrenos rurales (exento)", "Activos imponibles (Manufactura, Comercio, Agropecuaria, Hoteles y afines)", A1("2.6"), source + "2.6");
                Linked(A, "4", "Inversiones en acciones (exento)", "Activos imponibles (Manufactura, Comercio, Agropecuaria, Hoteles y afines)", A1("3.2"), source + "3.2");
                Linked(A, "5", "Impuesto diferido o anticipado (exento)", "Activos imponibles (Manufactura, Comercio, Agropecuaria, Hoteles y afines)", A1("4.2"), source + "4.2");
                Input(A, "6", "Activos exentos inversiones bonos de Hacienda", "Activos imponibles (Manufactura, Comercio, Agropecuaria, Hoteles y afines)");
                Formula(A, "7", "Total activos exentos", "Activos imponibles (Manufactura, Comercio, Agropecuaria, Hoteles y afines)",
                    "2 + 3 + 4 + 5 + 6", V(A, "2") + V(A, "3") + V(A, "4") + V(A, "5") + V(A, "6"));
                decimal? depreciation = A1("5.2");
                // A missing A-1 box stays null instead of becoming zero. The absolute value keeps
                // box 8 positive even if a context holds a negative depreciation.
                Linked(A, "8", "Depreciación acumulada edificaciones agropecuarias", "Activos imponibles (Manufactura, Comercio, Agropecuaria, Hoteles y afines)", depreciation.HasValue ? Math.Abs(depreciation.Value) : (decimal?)null, source + "5.2, valor absoluto");
                // Box 1 = 1,000,000, box 8 = 50,000 and box 7 = 200,000 give 850,000. If the
                // exempt assets are larger, box 9 becomes 0.
                decimal active = V(A, "1") + V(A, "8") - V(A, "7");
                Formula(A, "9", "Activos fijos netos", "Activos imponibles (Manufactura, Comercio, Agropecuaria, Hoteles y afines)",
                    "1 - 7 + 8, si es positivo", active > 0 ? active : 0);
                Formula(A, "34", "Activos imponibles", "Liquidación",
                    "Casilla 9 (sector Manufactura, Comercio y Agropecuaria)", V(A, "9"));
                Input(A, "35", "Menos monto de revaluación de activos", "Liquidación");
                Input(A, "36", "Menos exclusión temporal de activos autorizados", "Liquidación");
                Input(A, "37", "Exenciones por leyes especiales y/o contratos (Ley 11-92, título V, art. 406)", "Liquidación");
                // With box 34 = 850,000 and exclusions of 100,000, box 38 is 750,000 and box 39 is
                // 7,500.
                decimal exclusions = V(A, "35") + V(A, "36") + V(A, "37");
                Formula(A, "38", "Base para el cálculo del impuesto sobre los activos", "Liquidación",
                    "34 - 35 - 36 - 37, si es positivo", V(A, "34") > exclusions ? V(A, "34") - exclusions : 0);
                Formula(A, "39", "Impuesto a los activos", "Liquidación",
                    "1 % de la casilla 38", FiscalMoney.Round(V(A, "38") * AssetTaxRate));
                Linked(A, "40", "Crédito por impuesto liquidado del ISR", "Liquidación",
                    Link("IR2:12"), "IR-2 " + Year + " casilla 12 (liquidación aprobada)");
                // An ISR credit of 10,000 against a tax of 7,500 gives box 41 = 0, which triggers
                // the ASSET_TAX_COVERED warning below.
                Formula(A, "41", "Diferencia a pagar", "Liquidación", "39 - 40, si es positivo",
                    V(A, "39") > V(A, "40") ? V(A, "39") - V(A, "40") : 0);
                Input(A, "42", "Pago a cuenta", "Liquidación");
                Input(A, "43", "Créditos autorizados", "Liquidación");
                // With box 41 = 7,500 and payments of 2,000, box 45 is 5,500 and box 44 is 0.
                // Equal amounts leave both at 0.
                decimal paid = V(A, "42") + V(A, "43");
                Formula(A, "44", "Saldo a favor", "Liquidación", "42 + 43 - 41, si 41 es menor",
                    V(A, "41") < paid ? paid - V(A, "41") : 0);
                Formula(A, "45", "Total a pagar", "Liquidación", "41 - 42 - 43, si 41 es mayor",
                    V(A, "41") > paid ? V(A, "41") - paid : 0);

                // Only the typed boxes are checked for negatives; linked boxes are not.
                foreach (string code in new[] { "6", "35", "36", "37", "42", "43" })
                    if (V(A, code) < 0)
                        Warn("NEGATIVE_VALUE", "La casilla " + code + " del formulario " + A + " es negativa.", A, code);
                if (V(A, "39") > 0 && V(A, "41") == 0)
                    Warn("ASSET_TAX_COVERED", "El impuesto liquidado del ISR (" + V(A, "40").ToString("N2")
                        + ") cubre el impuesto a los activos (" + V(A, "39").ToString("N2") + "): no hay diferencia a pagar.", A, "41");
            }

            public void Validate()
            {
                // Blocks when no A-1 link exists at all and box 1 was not typed; a typed box 1
                // lifts the block.
                if (!HasLinks("A1C:") && !HasInput(A, "1"))
                    Block("A1_NOT_APPROVED", "No hay un A-1 aprobado del ejercicio " + Year
                        + ": el formulario " + A + " toma de él el total de activos y los activos exentos. Apruébelo primero.", A, "1", null);
                // A typed box 40 stands in for the missing liquidation link and silences this
                // warning.
                if (!Link("IR2:12").HasValue && !HasInput(A, "40"))
                    Warn("LIQUIDATION_NOT_APPROVED", "No hay liquidación del IR-2 aprobada: el crédito por ISR "
                        + "(casilla 40) queda en cero y el impuesto a los activos puede salir mayor de lo debido.", A, "40");
                // Final check, run after both forms are built, for links the lines expected but
                // the context lacks.
                WarnMissingLinks();
            }

            /// <summary>
            /// Reads A-1 boxes under the "A1C:" keys that BuildContext writes.
            /// </summary>
            private decimal? A1(string box) { return Link("A1C:" + box); }
        }
    }

    /// <summary>
    /// One JSON holds the inputs, context and report, so VerifyRun can recalculate a stored run
    /// without reaching the original sources.
    /// </summary>
    public sealed class ComplementaryPayload
    {
        public string SchemaVersion { get; set; } = "jact-run-v1";
        public string CatalogVersion { get; set; }
        public ComplementaryInputs Inputs { get; set; }
        public ComplementaryContext Context { get; set; }
        public ComplementaryReport Report { get; set; }
    }

    /// <summary>
    /// Workflow of the Formato J and the ACTIVO form, shaped like the D annexes and the
    /// liquidation: typed inputs, links from the saved 606/607, the approved A-1 and the
    /// approved liquidation, drafts and approvals sealed with the SHA-256 of their payload.
    /// </summary>
    public static class ComplementaryService
    {
        /// <summary>
        /// The same settings as the other annexes: they fix the exact JSON that is hashed, and
        /// decimals are read back exactly for VerifyRun.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            Formatting = Formatting.None,
            DateFormatString = "yyyy-MM-ddTHH:mm:ss",
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            FloatParseHandling = FloatParseHandling.Decimal,
            Converters = { new Newtonsoft.Json.Converters.StringEnumConverter() }
        };

        /// <summary>Only saved values under these form prefixes belong to the annex's inputs.</summary>
        public static readonly string[] ValuePrefixes = { ComplementaryForms.J + ":", ComplementaryForms.Assets + ":" };

        /// <summary>
        /// Runs are kept per current company and under the annex's own form code.
        /// </summary>
        public static DAnnexStore OpenStore(DatabaseManager database)
        {
            return new DAnnexStore(database, A1Service.CurrentCompanyKey(), ComplementaryForms.RunFormCode);
        }

        public static ComplementaryInputs LoadInputs(DAnnexStore store, int fiscalYear)
        {
            return new ComplementaryInputs { Values = store.LoadValues(fiscalYear, ValuePrefixes) };
        }

        /// <summary>
        /// Links the year's saved 606/607, the approved A-1 ("A1C:box") and the approved
        /// liquidation ("IR2:12"). A missing source adds no link.
        /// </summary>
        public static ComplementaryContext BuildContext(DAnnexStore store, int fiscalYear)
        {
            // Sources are loaded in this order: the year's 606/607 transactions, the latest
            // approved A-1, then the approved liquidation. Each missing source simply leaves its
            // links out.
            var context = new ComplementaryContext { FiscalYear = fiscalYear };
            List<string> voided;
            // The voided list goes to the normalizer, and AddFormats also drops transactions
            // flagged IsVoided.
            List<FiscalSourceDocument> documents = FiscalPeriodLoader.LoadYear(store.Database, fiscalYear, out voided);
            ComplementaryCalculator.AddFormats(context, FiscalNormalizer.Normalize(documents, voided).Transactions);

            // The revision in the label below is read only when the payload and its report exist.
            A1RunInfo a1Run = new A1Store(store.Database, store.CompanyKey, "A1").LoadLatestApprovedRun(fiscalYear);
            A1RunPayload a1Payload = A1Service.ReadPayload(a1Run);
            if (a1Payload != null && a1Payload.Report != null)
            {
                // Group 5 (accumulated depreciation) is taken as an absolute value, as in the D annexes.
                foreach (A1ReportLine line in a1Payload.Report.Lines)
                    context.Links["A1C:" + line.Code] = line.Code == "5" || line.Code.StartsWith("5.", StringComparison.Ordinal)
                        ? Math.Abs(line.FinalAmount) : line.FinalAmount;
                context.LinkLabels["A1C"] = "A-1 " + fiscalYear + " aprobado, revisión " + a1Run.Revision;
            }

            A1RunInfo liquidationRun;
            // Only the liquidated tax is linked, as box 12, which box 40 of ACTIVO reads.
            LiquidationReport liquidation = LiquidationService.LoadApproved(
                LiquidationService.OpenStore(store.Database, store.CompanyKey), fiscalYear, out liquidationRun);
            if (liquidation != null)
            {
                context.Links["IR2:12"] = liquidation.TaxLiquidated;
                context.LinkLabels["IR2"] = "Liquidación " + fiscalYear + " aprobada, revisión " + liquidationRun.Revision;
            }

            return context;
        }

        /// <summary>
        /// The timestamp and user sit in the report and so in the hashed JSON: regenerating with
        /// identical figures still produces a different hash.
        /// </summary>
        public static ComplementaryReport Generate(ComplementaryInputs inputs, ComplementaryContext context, string user)
        {
            ComplementaryReport report = ComplementaryCalculator.Calculate(inputs, context);
            report.GeneratedAt = DateTime.Now;
            report.GeneratedBy = user;
            return report;
        }

        /// <summary>
        /// The hash is taken over the exact serialized string that is stored, which is why the
        /// serializer settings must stay fixed.
        /// </summary>
        public static A1RunInfo SaveDraftRun(DAnnexStore store, ComplementaryInputs inputs, ComplementaryContext context, ComplementaryReport report, string user)
        {
            string json = Serialize(inputs, context, report);
            return store.SaveRun(context.FiscalYear, report, "Borrador", json, A1Service.Hash(json), user, null);
        }

        /// <summary>Blocks refuse approval; warnings need the reviewer's name. A refusal saves nothing.</summary>
        public static A1RunInfo Approve(DAnnexStore store, ComplementaryInputs inputs, ComplementaryContext context, ComplementaryReport report, string user, string warningsReviewedBy)
        {
            // Blocks are checked before warnings, and nothing is serialized or saved unless both
            // checks pass.
            if (!report.CanApprove)
                throw new InvalidOperationException(
                    "El anexo J y el ACTIVO tienen " + report.BlockingIssues.Count() + " bloqueos. Resuélvalos antes de aprobar.");
            if (report.Warnings.Any() && string.IsNullOrWhiteSpace(warningsReviewedBy))
                throw new InvalidOperationException(
                    "Marque que revisó las " + report.Warnings.Count() + " advertencias antes de aprobar.");
            string json = Serialize(inputs, context, report);
            return store.SaveRun(context.FiscalYear, report, "Aprobado", json, A1Service.Hash(json), user, warningsReviewedBy);
        }

        public static ComplementaryPayload ReadPayload(A1RunInfo run)
        {
            // A null run or an empty payload gives null, which LoadApproved passes on as "no
            // approved report".
            if (run == null || string.IsNullOrWhiteSpace(run.PayloadJson))
                return null;
            return JsonConvert.DeserializeObject<ComplementaryPayload>(run.PayloadJson, JsonSettings);
        }

        /// <summary>
        /// Returns null when the year has no approved run; the run itself comes back through the
        /// out parameter.
        /// </summary>
        public static ComplementaryReport LoadApproved(DAnnexStore store, int fiscalYear, out A1RunInfo run)
        {
            run = store.LoadLatestApprovedRun(fiscalYear);
            ComplementaryPayload payload = ReadPayload(run);
            return payload == null ? null : payload.Report;
        }

        /// <summary>Checks the stored hash and recalculates the run from its own inputs and context.</summary>
        public static List<string> VerifyRun(A1RunInfo run)
        {
            var issues = new List<string>();
            // The hex comparison ignores case. The recalculation below runs whether or not the
            // hash matches.
            if (!string.Equals(A1Service.Hash(run.PayloadJson), run.PayloadHash, StringComparison.OrdinalIgnoreCase))
                issues.Add("La huella SHA-256 no coincide: el contenido guardado fue alterado.");
            ComplementaryPayload payload = ReadPayload(run);
            // Uses the stored context rather than fresh sources, so later changes to the A-1, the
            // liquidation or the 606/607 do not appear as differences.
            ComplementaryReport recomputed = ComplementaryCalculator.Calculate(payload.Inputs, payload.Context);
            // Only lines in the stored report are compared, and the comparison is exact. Decimal
            // parsing in the JSON settings keeps stored amounts exact.
            foreach (WorksheetLine line in payload.Report.Lines)
            {
                decimal fresh = recomputed.Amount(line.Key);
                if (fresh != line.Amount)
                    issues.Add(line.Form + " " + line.Code + " " + line.Column + ": guardado "
                        + line.Amount.ToString("N2") + ", recalculado " + fresh.ToString("N2") + ".");
            }
            return issues;
        }

        /// <summary>
        /// Shared by SaveDraftRun and Approve, so the hashed JSON and the stored JSON are the same
        /// string.
        /// </summary>
        public static string Serialize(ComplementaryInputs inputs, ComplementaryContext context, ComplementaryReport report)
        {
            var payload = new ComplementaryPayload
            {
                CatalogVersion = report.CatalogVersion,
                Inputs = inputs,
                Context = context,
                Report = report
            };
            return JsonConvert.SerializeObject(payload, JsonSettings);
        }
    }

    /// <summary>Excel of a J and ACTIVO run: one sheet per form and the reconciliation.</summary>
    public static class ComplementaryExport
    {
        /// <summary>
        /// Writes one sheet per form, then the reconciliation with the report's five headline
        /// figures, and saves to the given path.
        /// </summary>
        public static void ExportExcel(ComplementaryReport report, A1RunInfo run, string path)
        {
            using (var package = new ExcelPackage())
            {
                ExcelWorksheet j = package.Workbook.Worksheets.Add("Anexo J");
                DAnnexExport.Header(j, "Anexo J — IR-2 " + report.FiscalYear, run);
                DAnnexExport.WriteLines(j, report.Form(ComplementaryForms.J));
                ExcelWorksheet assets = package.Workbook.Worksheets.Add("ACTIVO");
                DAnnexExport.Header(assets, "Impuesto sobre los activos — IR-2 " + report.FiscalYear, run);
                DAnnexExport.WriteLines(assets, report.Form(ComplementaryForms.Assets));
                DAnnexExport.WriteIssues(package, "Conciliación del anexo J y el ACTIVO — IR-2 " + report.FiscalYear, run, report,
                    new Dictionary<string, decimal>
                    {
                        { "Total de ingresos (J casilla 1.9)", report.SalesTotal },
                        { "Gastos con comprobante (J casilla 2.6)", report.PurchasesTotal },
                        { "Impuesto a los activos (ACTIVO casilla 39)", report.AssetTax },
                        { "Diferencia a pagar (ACTIVO casilla 41)", report.AssetTaxDifference },
                        { "Total a pagar (ACTIVO casilla 45)", report.AssetTaxDue }
                    });
                package.SaveAs(new System.IO.FileInfo(path));
            }
        }
    }
}
