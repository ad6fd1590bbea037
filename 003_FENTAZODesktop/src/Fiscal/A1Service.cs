/*
 * Builds, stores, approves and re-checks runs of an annex calculation for one company and fiscal
 * year. A configuration version is first ensured, copied or derived through the store. BuildInput
 * then gathers that version's catalog, balance snapshot, auxiliary entries and adjustments, plus
 * linked figures from other approved annexes. Generate runs the calculator on that input, and
 * SaveDraftRun or Approve serialize the input and report together as compact JSON, sealed with a
 * SHA-256 hex hash. ReadPayload and VerifyRun read that JSON back with the same settings, re-hash
 * it and rerun the calculator, so the JSON settings must stay shared between writing and reading.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace FENTAZO_Desktop.Fiscal
{
    /// <summary>
    /// Snapshot reproducible de una corrida del Anexo A-1: entradas, resultado y trazabilidad
    /// serializados a JSON y sellados con SHA-256. Lo que se aprueba puede verificarse
    /// recalculándolo desde las entradas guardadas.
    /// </summary>
    public sealed class A1RunPayload
    {
        /// <summary>
        /// These defaults are written into every payload; Serialize replaces FormCode with the
        /// catalog's form code.
        /// </summary>
        public string SchemaVersion { get; set; } = "a1-run-v1";
        public string FormCode { get; set; } = "A1";
        public string CatalogVersion { get; set; }
        public decimal? LinkedResult { get; set; }
        public string LinkedResultLabel { get; set; }
        /// <summary>
        /// The collections start non-null, but deserialized JSON can still set them to null, which
        /// is why ToInput substitutes empty ones.
        /// </summary>
        public Dictionary<string, decimal> LinkedBoxValues { get; set; } = new Dictionary<string, decimal>();
        public string LinkedBoxLabel { get; set; }
        public A1ConfigVersion Config { get; set; }
        public A1BalanceSnapshot Snapshot { get; set; }
        public List<A1AuxiliaryEntry> AuxiliaryEntries { get; set; } = new List<A1AuxiliaryEntry>();
        public List<A1PresentationAdjustment> Adjustments { get; set; } = new List<A1PresentationAdjustment>();
        public A1Report Report { get; set; }

        /// <summary>
        /// Rebuilds a calculation input from the stored fields so a saved run can be recalculated.
        /// The catalog is resolved from the saved version string, not from the year, so a rerun
        /// uses the catalog of the original run even when a newer one exists.
        /// </summary>
        public A1CalculationInput ToInput()
        {
            return new A1CalculationInput
            {
                Catalog = A1Catalog.ByVersion(CatalogVersion),
                Config = Config,
                Snapshot = Snapshot,
                AuxiliaryEntries = AuxiliaryEntries ?? new List<A1AuxiliaryEntry>(),
                Adjustments = Adjustments ?? new List<A1PresentationAdjustment>(),
                LinkedResult = LinkedResult,
                LinkedResultLabel = LinkedResultLabel,
                LinkedBoxValues = LinkedBoxValues ?? new Dictionary<string, decimal>(),
                LinkedBoxLabel = LinkedBoxLabel
            };
        }
    }

    /// <summary>
    /// Armado de la entrada del cálculo, snapshot JSON+SHA-256 y revisión de corridas ya guardadas.
    /// </summary>
    public static class A1Service
    {
        /// <summary>
        /// Shared by Serialize and ReadPayload. Decimal float parsing brings amounts back as
        /// decimal, so recalculated values compare exactly with stored ones. Enums are written as
        /// names, and dates are written to whole seconds without an offset. Output is unindented,
        /// and the hash covers exactly that text.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            Converters = { new StringEnumConverter() },
            DateFormatString = "yyyy-MM-ddTHH:mm:ss",
            FloatParseHandling = FloatParseHandling.Decimal,
            Formatting = Formatting.None
        };

        /// <summary>
        /// Falls back to the operating-system user name when the licensed display name is null,
        /// empty or whitespace.
        /// </summary>
        public static string CurrentUser()
        {
            string display = AppLicenseContext.UserDisplayName;
            return string.IsNullOrWhiteSpace(display) ? Environment.UserName : display;
        }

        /// <summary>
        /// Any exception from the tenant service gives an empty key, just as a null key does.
        /// </summary>
        public static string CurrentCompanyKey()
        {
            try { return MultiTenantDatabaseService.Instance.CurrentCompanyKey ?? string.Empty; }
            catch { return string.Empty; }
        }

        /// <summary>Store del formulario indicado; el A-1 es el predeterminado.</summary>
        public static A1Store OpenStore(DatabaseManager database, string formCode = "A1")
        {
            return new A1Store(database, CurrentCompanyKey(), formCode);
        }

        /// <summary>
        /// Returns the latest existing version for the year unchanged. Only when none exists does
        /// it create one with a calendar-year period, a 0.01 tolerance, the year's catalog, no
        /// parent and no mappings. It throws when no catalog exists for the year.
        /// </summary>
        public static A1ConfigVersion EnsureVersion(A1Store store, int fiscalYear, string user)
        {
            A1ConfigVersion latest = store.LoadLatestVersion(fiscalYear);
            if (latest != null)
            {
                return latest;
            }

            A1CatalogVersion catalog = A1Catalog.ForYear(fiscalYear, store.FormCode);
            if (catalog == null)
            {
                throw new InvalidOperationException("No hay catálogo " + store.FormCode + " para el ejercicio " + fiscalYear + ".");
            }

            DateTime start = new DateTime(fiscalYear, 1, 1);
            DateTime end = new DateTime(fiscalYear, 12, 31);

            // El B-1 toma el período y el cierre del A-1 del mismo ejercicio.
            if (store.FormCode == "B1")
            {
                // If the A-1 has no version for the year, the B-1 keeps the calendar-year period.
                A1ConfigVersion linked = store.Sibling("A1").LoadLatestVersion(fiscalYear);
                if (linked != null)
                {
                    start = linked.PeriodStart;
                    end = linked.ClosingDate;
                }
            }

            return store.CreateVersion(fiscalYear, start, end, 0.01m, catalog.Version, null, null, user);
        }

        public static A1ConfigVersion CopyFromPreviousYear(A1Store store, int targetYear, string user)
        {
            // Requires a configuration for the year before. The new version keeps its tolerance,
            // records its Id as parent, and moves period start and closing date forward one year
            // each.
            A1ConfigVersion prior = store.LoadLatestVersion(targetYear - 1);
            if (prior == null)
            {
                throw new InvalidOperationException("El ejercicio " + (targetYear - 1) + " no tiene configuración A-1 para copiar.");
            }

            A1CatalogVersion catalog = A1Catalog.ForYear(targetYear, store.FormCode);
            if (catalog == null)
            {
                throw new InvalidOperationException("No hay catálogo " + store.FormCode + " para el ejercicio " + targetYear + ".");
            }

            // Only mappings whose box exists and is mappable in the target year's catalog are
            // carried over. They are cloned so the prior version's objects are not shared.
            List<A1AccountMapping> carried = prior.Mappings
                .Where(m => catalog.Find(m.BoxCode) != null && catalog.Find(m.BoxCode).IsMappable)
                .Select(m => m.Clone()).ToList();

            return store.CreateVersion(targetYear, prior.PeriodStart.AddYears(1), prior.ClosingDate.AddYears(1),
                prior.Tolerance, catalog.Version, prior.Id, carried, user);
        }

        /// <summary>Nueva versión en borrador con los mapeos de otra (corrección fiscal).</summary>
        public static A1ConfigVersion NewVersionFrom(A1Store store, A1ConfigVersion source, string user)
        {
            // Prefers the catalog in force for the year and falls back to the source's own catalog
            // version; this order is the reverse of BuildInput's.
            A1CatalogVersion catalog = A1Catalog.ForYear(source.FiscalYear, store.FormCode) ?? A1Catalog.ByVersion(source.CatalogVersion);
            List<A1AccountMapping> mappings = source.Mappings
                .Where(m => catalog.Find(m.BoxCode) != null && catalog.Find(m.BoxCode).IsMappable)
                .Select(m => m.Clone()).ToList();

            return store.CreateVersion(source.FiscalYear, source.PeriodStart, source.ClosingDate,
                source.Tolerance, catalog.Version, source.Id, mappings, user);
        }

        public static A1BalanceSnapshot ImportFromQuickBooks(A1Store store, FENTAZO_Desktop.QBSDK.QBSDKManager qbManager, A1ConfigVersion config, string user)
        {
            // The imported snapshot is persisted before being returned, so BuildInput's
            // LoadLatestSnapshot will then pick it up.
            A1BalanceSnapshot snapshot = A1QuickBooksImporter.Import(qbManager, store.CompanyKey, config.FiscalYear, config.PeriodStart, config.ClosingDate, user);
            store.SaveSnapshot(snapshot);
            return snapshot;
        }

        public static A1CalculationInput BuildInput(A1Store store, A1ConfigVersion config)
        {
            // The catalog recorded on the configuration takes priority; the year's current catalog
            // is used only when that version is unknown.
            A1CalculationInput input = new A1CalculationInput
            {
                Catalog = A1Catalog.ByVersion(config.CatalogVersion) ?? A1Catalog.ForYear(config.FiscalYear, store.FormCode),
                Config = config,
                Snapshot = store.LoadLatestSnapshot(config.FiscalYear),
                AuxiliaryEntries = store.LoadAuxiliary(config.FiscalYear),
                Adjustments = store.LoadAdjustments(config.FiscalYear)
            };

            if (store.FormCode == "B1")
            {
                // El B-1 se construye sobre el A-1 aprobado del mismo ejercicio.
                A1Store sibling = store.Sibling("A1");
                // With no approved A-1, ReadPayload returns null and LinkedResult stays null, so
                // the B-1 is calculated without it.
                A1RunInfo approvedA1 = sibling.LoadLatestApprovedRun(config.FiscalYear);
                A1RunPayload payload = ReadPayload(approvedA1);
                if (payload != null && payload.Report != null)
                {
                    input.LinkedResult = payload.Report.Amount("10.5");
                    input.LinkedResultLabel = "A-1 aprobado, revisión " + approvedA1.Revision;
                }
            }

            // Figures from the approved D annex are linked only when the catalog is flagged as
            // verified. For B-1 only box "5" receives the cost of sales; other forms take the D
            // annex's balance-sheet inventory dictionary as it is.
            if (input.Catalog != null && input.Catalog.Verified)
            {
                DAnnexStore dStore = new DAnnexStore(store.Database, store.CompanyKey, "D");
                DAnnexReport dReport = DAnnexService.LoadApproved(dStore, config.FiscalYear, out A1RunInfo dRun);
                if (dReport != null)
                {
                    input.LinkedBoxValues = store.FormCode == "B1"
                        ? new Dictionary<string, decimal> { { "5", dReport.CostOfSales } }
                        : dReport.BalanceSheetInventory;
                    input.LinkedBoxLabel = "el anexo D aprobado (revisión " + dRun.Revision + ")";
                }
            }

            return input;
        }

        /// <summary>Pasa un borrador al catálogo vigente del ejercicio; devuelve si hubo cambio.</summary>
        public static bool UpgradeDraftCatalog(A1Store store, A1ConfigVersion config, string user)
        {
            A1CatalogVersion current = A1Catalog.ForYear(config.FiscalYear, store.FormCode);
            // Does nothing and returns false for a locked version, when the year has no catalog,
            // or when the draft already uses it (compared case-insensitively).
            if (config.IsLocked || current == null || string.Equals(config.CatalogVersion, current.Version, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            A1CatalogVersion previous = A1Catalog.ByVersion(config.CatalogVersion);
            // The config object is changed in place and saved, and the catalog version is then
            // written again through its own store call.
            config.CatalogVersion = current.Version;
            // Mappings to boxes that the new catalog lacks or marks as not mappable are dropped.
            config.Mappings.RemoveAll(m => current.Find(m.BoxCode) == null || !current.Find(m.BoxCode).IsMappable);
            store.SaveVersion(config, user);
            store.UpdateCatalogVersion(config.Id, current.Version);

            // When the previous catalog version is unknown, no sign reconciliation takes place.
            if (previous != null)
            {
                // Lists non-total boxes present in both catalogs whose Side differs. For example,
                // a box on one side in the old catalog and the other side in the new one is
                // listed, while a box new to the current catalog is not. Auxiliary entries on
                // these boxes have their sign flipped by the store. Presentation adjustments are
                // left unchanged, and only a warning is logged when a non-voided one touches a
                // flipped box.
                List<string> flipped = current.Boxes
                    .Where(b => !b.IsTotal && previous.Find(b.Code) != null && previous.Find(b.Code).Side != b.Side)
                    .Select(b => b.Code).ToList();
                if (flipped.Count > 0)
                {
                    store.FlipAuxiliarySign(config.FiscalYear, flipped);
                    bool affected = store.LoadAdjustments(config.FiscalYear)
                        .Any(a => !a.IsVoided && a.Lines.Any(l => flipped.Contains(l.BoxCode)));
                    if (affected)
                    {
                        FileLogger.Warning(store.FormCode + " " + config.FiscalYear + ": hay ajustes de presentación sobre casillas que cambiaron de signo ("
                            + string.Join(", ", flipped) + "). Anúlelos y regístrelos de nuevo con el signo del catálogo " + current.Version + ".");
                    }
                }
            }

            return true;
        }

        public static A1Report Generate(A1CalculationInput input, string user)
        {
            A1Report report = A1Calculator.Run(input);
            // The timestamp uses local time and is set after the calculation, so it becomes part
            // of the serialized report.
            report.GeneratedAt = DateTime.Now;
            report.GeneratedBy = user;
            return report;
        }

        public static A1RunInfo SaveDraftRun(A1Store store, A1CalculationInput input, A1Report report, string user)
        {
            // Drafts are stored with the "Borrador" status and no warnings reviewer.
            string json = Serialize(input, report);
            return store.SaveRun(report, "Borrador", json, Hash(json), user, null);
        }

        public static A1RunInfo Approve(A1Store store, A1CalculationInput input, A1Report report, string user, string warningsReviewedBy)
        {
            // Checks run in order: blocking issues, then the warnings review mark (needed only
            // when there are warnings), then the lock on the version. Only a run passing all three
            // is serialized and stored as "Aprobado".
            if                 (!report.CanApprove)
            {
                throw new InvalidOperationException("El anexo tiene " + report.BlockingIssues.Count() + " bloqueos. Resuélvalos antes de aprobar.");
            }

            if (report.Warnings.Any() && string.IsNullOrWhiteSpace(warningsReviewedBy))
            {
                throw new InvalidOperationException("Marque que revisó las " + report.Warnings.Count() + " advertencias antes de aprobar.");
            }

            if (input.Config.IsLocked)
            {
                throw new InvalidOperationException("Esta versión ya está cerrada. Cree una nueva versión para aprobar otra vez.");
            }

            string json = Serialize(input, report);
            return store.SaveRun(report, "Aprobado", json, Hash(json), user, warningsReviewedBy);
        }

        public static A1RunPayload ReadPayload(A1RunInfo run)
        {
            // Returns null for a null run or blank JSON, so callers such as LoadApprovedReport and
            // BuildInput can treat "no approved run" and "no payload" alike.
            if (run == null || string.IsNullOrWhiteSpace(run.PayloadJson))
            {
                return null;
            }
            return JsonConvert.DeserializeObject<A1RunPayload>(run.PayloadJson, JsonSettings);
        }

        public static A1Report LoadApprovedReport(A1Store store, int fiscalYear)
        {
            A1RunPayload payload = ReadPayload(store.LoadLatestApprovedRun(fiscalYear));
            return payload == null ? null : payload.Report;
        }

        /// <summary>Verifica hash y reproduce el cálculo de una corrida guardada.</summary>
        public static List<string> VerifyRun(A1RunInfo run)
        {
            // Collects findings without stopping: the hash mismatch is recorded, and the
            // recalculation still runs. An empty list means the hash matches and every stored box
            // amount was reproduced.
            List<string> findings = new List<string>();
            // The stored JSON text itself is re-hashed rather than a re-serialized object, so the
            // check does not depend on the current serializer output.
            if (!string.Equals(Hash(run.PayloadJson), run.PayloadHash, StringComparison.OrdinalIgnoreCase))
            {
                findings.Add("La huella SHA-256 del snapshot no coincide: el contenido guardado fue alterado.");
            }

            A1RunPayload payload = ReadPayload(run);
            // The stored report's lines drive the comparison. A box that the recalculation
            // produces but that is absent from the stored report is not reported.
            A1Report recalculated = A1Calculator.Run(payload.ToInput());
            foreach (A1ReportLine stored in payload.Report.Lines)
            {
                decimal now = recalculated.Amount(stored.Code);
                if (now != stored.FinalAmount)
                {
                    findings.Add("Casilla " + stored.Code + ": guardado " + stored.FinalAmount.ToString("N2") + ", recalculado " + now.ToString("N2") + ".");
                }
            }
            return findings;
        }

        public static string Serialize(A1CalculationInput input, A1Report report)
        {
            A1RunPayload payload = new A1RunPayload
            {
                FormCode = input.Catalog == null ? "A1" : input.Catalog.FormCode,
                LinkedResult = input.LinkedResult,
                LinkedResultLabel = input.LinkedResultLabel,
                LinkedBoxValues = input.LinkedBoxValues,
                LinkedBoxLabel = input.LinkedBoxLabel,
                CatalogVersion = input.Catalog == null ? input.Config.CatalogVersion : input.Catalog.Version,
                Config = input.Config,
                Snapshot = input.Snapshot,
                AuxiliaryEntries = input.AuxiliaryEntries,
                Adjustments = input.Adjustments,
                Report = report
            };
            // This exact string is both stored and hashed by the callers, so any change to
            // JsonSettings changes the hashes of new runs.
            return JsonConvert.SerializeObject(payload, JsonSettings);
        }

        public static string Hash(string text)
        {
            // Hashes the UTF-8 bytes of the text, treating null as empty, and returns 64 lowercase
            // hex characters. VerifyRun compares hashes case-insensitively.
            using (SHA256 sha = SHA256.Create())
            {
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty));
                return string.Concat(bytes.Select(b => b.ToString("x2")));
            }
        }
    }
}
