using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using OfficeOpenXml;
using OfficeOpenXml.Style;

namespace FENTAZO_Desktop.Fiscal
{
    /// <summary>
    /// Payload of the approved IR-2 liquidation: the typed inputs, the context the
    /// calculation needed and the sealed report. One JSON carries all of it, so the
    /// taxpayer's file of record keeps the liquidation reproducible — the same precedent
    /// as B-1 and the D annexes.
    /// </summary>
    public sealed class LiquidationPayload
    {
        public string SchemaVersion { get; set; } = "ir2-liq-run-v1";
        public string CatalogVersion { get; set; }
        public LiquidationInputs Inputs { get; set; }
        public LiquidationContext Context { get; set; }
        public LiquidationReport Report { get; set; }
    }

    /// <summary>
    /// The IR-2 liquidation workflow of Fase 7: save the D inputs, load the links
    /// (B-1 lines, the approved D runs, the approved prior-year liquidation), generate,
    /// validate, and approve. The liquidation follows the annexes' rules: one current
    /// approved result per period, a changed report revises by approving again, and a saved
    /// run is tamper-evident — the serialized payload is stored with its SHA-256 hash, and
    /// verifying a saved run recalculates and compares against the approved figures.
    /// </summary>
    public static class LiquidationService
    {
        /// <summary>
        /// These settings shape the exact string that is hashed. Compact output, a fixed date
        /// format and enums written by name keep the stored JSON stable. Reading numbers as decimal
        /// stops amounts from passing through double, so verification can compare them exactly.
        /// Replace makes stored collections take the place of any the constructors set up, instead
        /// of being added to them.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            Formatting = Formatting.None,
            DateFormatString = "yyyy-MM-ddTHH:mm:ss",
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            FloatParseHandling = FloatParseHandling.Decimal,
            Converters = { new Newtonsoft.Json.Converters.StringEnumConverter() }
        };

        /// <summary>
        /// Only saved values under these form prefixes belong to the liquidation's inputs.
        /// </summary>
        public static readonly string[] ValuePrefixes = { "G:", "E:", "IR-2:" };

        public static DAnnexStore OpenStore(DatabaseManager database)
        {
            return OpenStore(database, A1Service.CurrentCompanyKey());
        }

        public static DAnnexStore OpenStore(DatabaseManager database, string companyKey)
        {
            return new DAnnexStore(database, companyKey, "IR2");
        }

        public static LiquidationInputs LoadInputs(DAnnexStore store, int fiscalYear)
        {
            return new LiquidationInputs { Values = store.LoadValues(fiscalYear, ValuePrefixes) };
        }

        /// <summary>
        /// Assembles the context from the approved runs of this company: the B-1 lines of
        /// the same year, the approved D runs (inflation, depreciation, the 37-A) and the
        /// approved IR-2 of the year before. A missing source is not an error: its link is
        /// simply absent.
        /// </summary>
        public static LiquidationContext BuildContext(DAnnexStore store, int fiscalYear)
        {
            var context = new LiquidationContext { FiscalYear = fiscalYear };

            // A missing approved run gives a null payload, so the run's Revision is only read
            // inside the branch where the payload exists.
            var a1Run = new A1Store(store.Database, store.CompanyKey, "B1")
                .LoadLatestApprovedRun(fiscalYear);
            var a1Payload = A1Service.ReadPayload(a1Run);
            if (a1Payload != null && a1Payload.Report != null)
            {
                foreach (var line in a1Payload.Report.Lines)
                    context.Links["B1C:" + line.Code] = line.FinalAmount;
                context.LinkLabels["B1C"] = "B-1 " + fiscalYear + " aprobado, revisión " + a1Run.Revision;
            }

            var dStore = new DAnnexStore(store.Database, store.CompanyKey, "D");
            var dRun = dStore.LoadLatestApprovedRun(fiscalYear);
            var dPayload = DAnnexService.ReadPayload(dRun);
            if (dPayload != null && dPayload.Report != null)
            {
                context.Links["DC:D-2:37-A"] = dPayload.Report.Amount("D-2:37-A");
                context.Links["DC:DEP"] = dPayload.Report.FiscalDepreciation;
                if (dPayload.Inputs != null && dPayload.Inputs.InflationPercent.HasValue)
                    context.Links["DC:INFLATION"] = dPayload.Inputs.InflationPercent.Value;
                context.LinkLabels["DC"] = "Anexos D " + fiscalYear + " aprobados, revisión " + dRun.Revision;
            }

            // The prior year's liquidation comes from this same IR2 store, keyed "PIR:<line key>".
            var previousRun = store.LoadLatestApprovedRun(fiscalYear - 1);
            var previousPayload = ReadPayload(previousRun);
            if (previousPayload != null && previousPayload.Report != null)
            {
                foreach (var line in previousPayload.Report.Lines)
                    context.Links["PIR:" + line.Key] = line.Amount;
                context.LinkLabels["PIR"] = "Liquidación " + (fiscalYear - 1) + " aprobada, revisión " + previousRun.Revision;
            }

            return context;
        }

        public static LiquidationReport Generate(LiquidationInputs inputs, LiquidationContext context, string user)
        {
            var report = LiquidationCalculator.Calculate(inputs, context);
            // Local time, written without a zone by the date format. It is part of the hashed
            // payload.
            report.GeneratedAt = DateTime.Now;
            report.GeneratedBy = user;
            return report;
        }

        /// <summary>
        /// Saves the liquidation as a draft revision, marked Borrador. The report may carry
        /// errors and warnings.
        /// </summary>
        public static A1RunInfo SaveDraftRun(DAnnexStore store, LiquidationInputs inputs,
            LiquidationContext context, LiquidationReport report, string user)
        {
            string json = Serialize(inputs, context, report);
            // The hash covers exactly the string stored beside it. Any change to serialization
            // settings breaks verification of runs already saved.
            return store.SaveRun(context.FiscalYear, report, "Borrador", json, A1Service.Hash(json), user, null);
        }

        /// <summary>
        /// Approves the liquidation: re-checks the no-block rule and, when there are
        /// warnings, requires the named reviewer. The sealed payload gets its hash; the run
        /// becomes the current approved one for the year.
        /// </summary>
        public static A1RunInfo Approve(DAnnexStore store, LiquidationInputs inputs,
            LiquidationContext context, LiquidationReport report, string user, string warningsReviewedBy)
        {
            // Blocks are checked before warnings. A rejected approval throws before anything is
            // serialized or saved.
            if (!report.CanApprove)
                throw new InvalidOperationException(
                    "La liquidación tiene " + report.BlockingIssues.Count()
                    + " bloqueos. Resuélvalos antes de aprobar.");
            if (report.Warnings.Any() && string.IsNullOrWhiteSpace(warningsReviewedBy))
                throw new InvalidOperationException(
                    "Marque que revisó las " + report.Warnings.Count()
                    + " advertencias antes de aprobar.");
            string json = Serialize(inputs, context, report);
            return store.SaveRun(context.FiscalYear, report, "Aprobado", json, A1Service.Hash(json), user, warningsReviewedBy);
        }

        public static LiquidationPayload ReadPayload(A1RunInfo run)
        {
            // A null run or a blank payload gives null, and every caller checks for that.
            if (run == null || string.IsNullOrWhiteSpace(run.PayloadJson))
                return null;
            return JsonConvert.DeserializeObject<LiquidationPayload>(run.PayloadJson, JsonSettings);
        }

        public static LiquidationReport LoadApproved(DAnnexStore store, int fiscalYear, out A1RunInfo run)
        {
            run = store.LoadLatestApprovedRun(fiscalYear);
            var payload = ReadPayload(run);
            return payload == null ? null : payload.Report;
        }

        /// <summary>
        /// Tamper evidence: the hash of the payload versus the stored one, and the
        /// persisted series versus a fresh recalculation over the persisted inputs/context.
        /// </summary>
        public static List<string> VerifyRun(A1RunInfo run)
        {
            var issues = new List<string>();
            // Hex case is ignored. A mismatch is recorded, and the recalculation below still runs.
            if (!string.Equals(A1Service.Hash(run.PayloadJson), run.PayloadHash, StringComparison.OrdinalIgnoreCase))
                issues.Add("La huella SHA-256 no coincide: el contenido guardado fue alterado.");
            var payload = ReadPayload(run);
            // This recalculates from the persisted inputs and context, not the current database.
            // Later changes to B-1 or the D runs never show up here as differences.
            var recomputed = LiquidationCalculator.Calculate(payload.Inputs, payload.Context);
            foreach (var line in payload.Report.Lines)
            {
                // The comparison is exact, so a difference of 0.01 is reported. Only lines in the
                // stored report are checked.
                decimal fresh = recomputed.Amount(line.Key);
                if (fresh != line.Amount)
                    issues.Add(line.Form + " " + line.Code + " " + line.Column + ": guardado "
                        + line.Amount.ToString("N2") + ", recalculado " + fresh.ToString("N2") + ".");
            }
            return issues;
        }

        public static string Serialize(LiquidationInputs inputs, LiquidationContext context, LiquidationReport report)
        {
            var payload = new LiquidationPayload
            {
                CatalogVersion = report.CatalogVersion,
                Inputs = inputs,
                Context = context,
                Report = report
            };
            return JsonConvert.SerializeObject(payload, JsonSettings);
        }
    }

    /// <summary>
    /// Excel returns of the liquidation: the G, E and IR-2 worksheets of the run, against
    /// the A-1 export layout, and the reconciliation.
    /// </summary>
    public static class LiquidationExport
    {
        public static void ExportExcel(LiquidationReport report, A1RunInfo run, string path)
        {
            using (var pkg = new ExcelPackage())
            {
                // Sheet order in the workbook is G, E, IR-2, then the reconciliation sheet.
                string[] forms = { "G", "E" };
                foreach (var form in forms)
                {
                    var sheet = pkg.Workbook.Worksheets.Add("Anexo " + form);
                    DAnnexExport.Header(sheet, "Anexo " + form + " — IR-2 " + report.FiscalYear, run);
                    DAnnexExport.WriteLines(sheet, report.Form(form));
                }
                var main = pkg.Workbook.Worksheets.Add("IR-2");
                DAnnexExport.Header(main, "IR-2 " + report.FiscalYear + " — renta neta imponible y liquidación", run);
                DAnnexExport.WriteLines(main, report.Form("IR-2"));
                DAnnexExport.WriteIssues(pkg, "Conciliación de la liquidación — IR-2 " + report.FiscalYear, run, report,
                    new Dictionary<string, decimal>
                    {
                        { "Renta neta imponible (IR-2 casilla 11)", report.TaxableIncome },
                        { "Impuesto liquidado (IR-2 casilla 12)", report.TaxLiquidated },
                        { "Total a pagar (IR-2 casilla 31)", report.AmountDue },
                        { "Saldo a favor (IR-2 casilla 24)", report.CreditBalance },
                        { "Nuevo saldo a favor (IR-2 casilla 33)", report.NewCreditBalance }
                    });
                pkg.SaveAs(new FileInfo(path));
            }
        }
    }
}
