/*
 * Connects the D-annex calculation to storage. BuildContext gathers linked figures from approved
 * A-1, B-1 and previous-year D runs. Generate runs the calculator and stamps the result with time
 * and user. SaveDraftRun and Approve serialize the inputs, context and report into one JSON
 * payload with its hash and store it as a new revision. ReadPayload, LoadApproved and VerifyRun
 * read that payload back with the same JsonSettings, and VerifyRun recalculates from the stored
 * inputs and context to compare each stored line with the new result.
 */
namespace FENTAZO_Desktop.Fiscal
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Newtonsoft.Json;

    public static class DAnnexService
    {
        /// <summary>
        /// Enums are written as names and dates without fractions or time zone, so GeneratedAt
        /// loses sub-second precision when read back. Numbers are read as decimal so amounts come
        /// back exactly as written. Collections are replaced on read, not appended to, so defaults
        /// set by constructors don't mix with stored items.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            Converters = { new Newtonsoft.Json.Converters.StringEnumConverter() },
            DateFormatString = "yyyy-MM-ddTHH:mm:ss",
            FloatParseHandling = FloatParseHandling.Decimal,
            Formatting = Newtonsoft.Json.Formatting.None,
            ObjectCreationHandling = ObjectCreationHandling.Replace
        };

        public static DAnnexStore OpenStore(DatabaseManager database)
        {
            return new DAnnexStore(database, A1Service.CurrentCompanyKey());
        }

        /// <summary>
        /// Collects the figures of the approved A-1 runs of the previous and
        /// current years, the approved B-1 run and the previous year's
        /// approved D annexes into the links used by the calculation.
        /// </summary>
        public static DAnnexContext BuildContext(DAnnexStore store, int fiscalYear)
        {
            var a1Store = new A1Store(store.Database, store.CompanyKey, "A1");
            var b1Store = new A1Store(store.Database, store.CompanyKey, "B1");
            // The latest A-1 configuration for the year supplies the period bounds. Without a
            // configuration, the calendar year of fiscalYear is used.
            A1ConfigVersion period = a1Store.LoadLatestVersion(fiscalYear);

            var context = new DAnnexContext
            {
                FiscalYear = fiscalYear,
                PeriodStart = period == null ? new DateTime(fiscalYear, 1, 1) : period.PeriodStart,
                ClosingDate = period == null ? new DateTime(fiscalYear, 12, 31) : period.ClosingDate
            };

            // Links from the previous year's approved balance sheet get the prefix A1P, and links
            // from the current year's get A1C. If a year has no approved run, no links or label
            // are added for it.
            AddBalanceSheet(context, "A1P", a1Store.LoadLatestApprovedRun(fiscalYear - 1));
            AddBalanceSheet(context, "A1C", a1Store.LoadLatestApprovedRun(fiscalYear));

            A1RunInfo b1Run = b1Store.LoadLatestApprovedRun(fiscalYear);
            A1RunPayload b1Payload = A1Service.ReadPayload(b1Run);
            // Only box 5 of the approved B-1 report is linked, under the key B1C:5. Without an
            // approved B-1, neither the link nor its label is added.
            if (b1Payload != null && b1Payload.Report != null)
            {
                context.Links["B1C:5"] = b1Payload.Report.Amount("5");
                context.LinkLabels["B1C"] = "B-1 " + fiscalYear + " aprobado, revisión " + b1Run.Revision;
            }

            A1RunInfo prevRun = store.LoadLatestApprovedRun(fiscalYear - 1);
            DAnnexPayload prevPayload = ReadPayload(prevRun);
            if (prevPayload != null && prevPayload.Report != null)
            {
                foreach (WorksheetLine line in prevPayload.Report.Lines)
                {
                    // Each line of last year's approved D report is copied under "PD:" plus the
                    // line key, so the calculator can read it by that key.
                    context.Links["PD:" + line.Key] = line.Amount;
                }

                context.LinkLabels["PD"] = "Anexos D " + (fiscalYear - 1) + " aprobados, revisión " + prevRun.Revision;
            }

            return context;
        }

        /// <summary>Adds the final amounts of an approved A-1 run under the given prefix; lines of group 5 are taken as absolute values.</summary>
        private static void AddBalanceSheet(DAnnexContext context, string prefix, A1RunInfo run)
        {
            A1RunPayload payload = A1Service.ReadPayload(run);
            if (payload == null || payload.Report == null)
            {
                return;
            }

            foreach (A1ReportLine line in payload.Report.Lines)
            {
                decimal sign = line.Code == "5" || line.Code.StartsWith("5.", StringComparison.Ordinal) ? Math.Abs(line.FinalAmount) : line.FinalAmount;
                context.Links[prefix + ":" + line.Code] = sign;
            }

            context.LinkLabels[prefix] = "A-1 " + payload.Report.FiscalYear + " aprobado, revisión " + run.Revision;
        }

        public static DAnnexReport Generate(DAnnexInputs inputs, DAnnexContext context, string user)
        {
            DAnnexReport report = DAnnexCalculator.Calculate(inputs, context);
            report.GeneratedAt = DateTime.Now;
            report.GeneratedBy = user;
            return report;
        }

        public static A1RunInfo SaveDraftRun(DAnnexStore store, DAnnexInputs inputs, DAnnexContext context, DAnnexReport report, string user)
        {
            string payload = Serialize(inputs, context, report);
            // A draft has no warnings reviewer. The hash is taken over the exact payload text that
            // is stored.
            return store.SaveRun(context.FiscalYear, report, "Borrador", payload, A1Service.Hash(payload), user, null);
        }

        /// <summary>
        /// Approval needs zero blocking issues, and if any warning exists it also needs a non-blank
        /// reviewer name. Either failure throws before anything is saved. The approved run is
        /// inserted as a new revision.
        /// </summary>
        public static A1RunInfo Approve(DAnnexStore store, DAnnexInputs inputs, DAnnexContext context, DAnnexReport report, string user, string warningsReviewedBy)
        {
            if (!report.CanApprove)
            {
                throw new InvalidOperationException(
                    "Los anexos D tienen " + report.BlockingIssues.Count() + " bloqueos. Resuélvalos antes de aprobar.");
            }

            if (report.Warnings.Any() && string.IsNullOrWhiteSpace(warningsReviewedBy))
            {
                throw new InvalidOperationException(
                    "Marque que revisó las " + report.Warnings.Count() + " advertencias antes de aprobar.");
            }

            string payload = Serialize(inputs, context, report);
            return store.SaveRun(context.FiscalYear, report, "Aprobado", payload, A1Service.Hash(payload), user, warningsReviewedBy);
        }

        public static DAnnexPayload ReadPayload(A1RunInfo run)
        {
            if (run == null || string.IsNullOrWhiteSpace(run.PayloadJson))
            {
                return null;
            }

            return JsonConvert.DeserializeObject<DAnnexPayload>(run.PayloadJson, JsonSettings);
        }

        /// <summary>
        /// run is set even when it has no payload, so a null run means no approved run, while a
        /// null report with a non-null run means the run has no payload.
        /// </summary>
        public static DAnnexReport LoadApproved(DAnnexStore store, int fiscalYear, out A1RunInfo run)
        {
            run = store.LoadLatestApprovedRun(fiscalYear);
            DAnnexPayload payload = ReadPayload(run);
            return payload == null ? null : payload.Report;
        }

        /// <summary>Checks the stored hash and recalculates the run, listing every stored line that no longer matches.</summary>
        public static List<string> VerifyRun(A1RunInfo run)
        {
            var problems = new List<string>();
            // The hashes are compared ignoring case, so upper- and lower-case hex digests count as
            // equal.
            if (!string.Equals(A1Service.Hash(run.PayloadJson), run.PayloadHash, StringComparison.OrdinalIgnoreCase))
            {
                problems.Add("La huella SHA-256 no coincide: el contenido guardado fue alterado.");
            }

            DAnnexPayload payload = ReadPayload(run);
            // Recalculates from the stored inputs and context, not from current data, so amounts
            // differ only if the calculation gives a different result than the stored lines.
            DAnnexReport recalculated = DAnnexCalculator.Calculate(payload.Inputs, payload.Context);
            foreach (WorksheetLine stored in payload.Report.Lines)
            {
                // Only stored lines are checked; a line that exists only in the recalculated
                // report is not reported.
                decimal rebuilt = recalculated.Amount(stored.Key);
                if (rebuilt != stored.Amount)
                {
                    problems.Add(stored.Form + " " + stored.Code + " " + stored.Column + ": guardado " + stored.Amount.ToString("N2") + ", recalculado " + rebuilt.ToString("N2") + ".");
                }
            }

            return problems;
        }

        public static string Serialize(DAnnexInputs inputs, DAnnexContext context, DAnnexReport report)
        {
            var payload = new DAnnexPayload
            {
                CatalogVersion = report.CatalogVersion,
                Inputs = inputs,
                Context = context,
                Report = report
            };

            return JsonConvert.SerializeObject(payload, JsonSettings);
        }
    }
}
