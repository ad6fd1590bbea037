/*
 * Runs the life cycle of the H annexes for one company. It opens its store, validates the data,
 * and saves runs as draft or approved. It also reads an approved run back, re-verifies a stored
 * run, and copies the prior year's approved data forward. Each save goes through CreatePayload,
 * which validates the data and stamps the report. The payload is then serialized with a single
 * shared set of JSON settings and saved with a hash of that exact JSON text. VerifyRun later
 * recomputes that hash over the stored text, re-runs the validator, and compares the findings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace FENTAZO_Desktop.Fiscal
{
    /// <summary>
    /// Fachada de los anexos H: abrir el almacén, validar, guardar borrador, aprobar, leer la
    /// aprobada, copiar del ejercicio anterior y re-verificar.
    ///
    /// Antes de aprobar se exige que no haya bloqueos y que se hayan revisado las advertencias.
    /// </summary>
    public static class HAnnexService
    {
        /// <summary>
        /// One settings object is shared by Serialize and ReadPayload, so a stored run is read back
        /// the way it was written. Decimal float parsing keeps amounts exact. Replace stops
        /// deserialization from appending to lists that the constructors already fill. Dates are
        /// written to whole seconds with no offset.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            Formatting = Formatting.None,
            FloatParseHandling = FloatParseHandling.Decimal,
            DateFormatString = "yyyy-MM-ddTHH:mm:ss",
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            Converters = { new StringEnumConverter() }
        };

        public static HAnnexStore OpenStore(DatabaseManager database)
        {
            // Uses the company key that A1Service reports as current, so the store follows the
            // active company.
            return OpenStore(database, A1Service.CurrentCompanyKey());
        }

        public static HAnnexStore OpenStore(DatabaseManager database, string companyKey)
        {
            return new HAnnexStore(database, companyKey);
        }

        public static HAnnexReport Validate(HAnnexData data, int fiscalYear, string companyRnc)
        {
            return HAnnexValidator.Validate(data, fiscalYear, companyRnc);
        }

        /// <summary>Guarda un borrador: el informe completo, no solo el payload.</summary>
        public static A1RunInfo SaveDraftRun(HAnnexStore store, HAnnexData data,
                                             int fiscalYear, string user)
        {
            // The payload carries a fresh report with a timestamp, so two drafts of identical data
            // still get different JSON and different hashes.
            var payload = CreatePayload(store, data, fiscalYear, user);
            string json = Serialize(payload);
            // Drafts are saved whatever their findings, with no warnings reviewer recorded.
            return store.Runs.SaveRun(fiscalYear, payload.Report, "Borrador",
                                      json, A1Service.Hash(json), user, null);
        }

        /// <summary>
        /// Validates the data again at approval time rather than trusting an earlier report.
        /// Approval is refused if any finding blocks it, or if warnings exist and no reviewer is
        /// named. Nothing is saved when it throws.
        /// </summary>
        public static A1RunInfo Approve(HAnnexStore store, HAnnexData data,
                                        int fiscalYear, string user,
                                        string warningsReviewedBy)
        {
            var payload = CreatePayload(store, data, fiscalYear, user);
            if (!payload.Report.CanApprove)
            {
                throw new InvalidOperationException(
                    "Los anexos H tienen " +
                    payload.Report.BlockingIssues.Count() +
                    " bloqueos. Resuélvalos antes de aprobar.");
            }
            if (payload.Report.Warnings.Any() &&
                string.IsNullOrWhiteSpace(warningsReviewedBy))
            {
                throw new InvalidOperationException(
                    "Marque que revisó las " + payload.Report.Warnings.Count() +
                    " advertencias antes de aprobar.");
            }

            string json = Serialize(payload);
            return store.Runs.SaveRun(fiscalYear, payload.Report, "Aprobado",
                                      json, A1Service.Hash(json), user,
                                      warningsReviewedBy);
        }

        public static HAnnexPayload LoadApproved(HAnnexStore store, int fiscalYear,
                                                 out A1RunInfo run)
        {
            // The run may be null when the year has no approved run. ReadPayload then returns
            // null.
            run = store.Runs.LoadLatestApprovedRun(fiscalYear);
            return ReadPayload(run);
        }

        public static HAnnexPayload ReadPayload(A1RunInfo run)
        {
            // A missing run, or one with a blank payload, gives null rather than an exception.
            if (run == null || string.IsNullOrWhiteSpace(run.PayloadJson)) return null;
            return JsonConvert.DeserializeObject<HAnnexPayload>(run.PayloadJson, JsonSettings);
        }

        /// <summary>
        /// Re-verifica una corrida: huella del payload y, si el catálogo sigue siendo el mismo,
        /// los hallazgos que se reproducen.
        /// </summary>
        public static List<string> VerifyRun(A1RunInfo run)
        {
            var issues = new List<string>();
            if (run == null)
            {
                issues.Add("No hay corrida.");
                return issues;
            }

            // The stored JSON text is hashed as it stands, without being re-serialized, so later
            // changes to JsonSettings do not affect this check. Hex case is ignored. A mismatch is
            // reported but checking goes on.
            if (!string.Equals(A1Service.Hash(run.PayloadJson), run.PayloadHash,
                               StringComparison.OrdinalIgnoreCase))
            {
                issues.Add("La huella SHA-256 no coincide: el contenido guardado fue alterado.");
            }

            var stored = ReadPayload(run);
            if (stored == null || stored.Data == null || stored.Report == null)
            {
                issues.Add("No se pudo leer el contenido de la corrida.");
                return issues;
            }

            // Revalidates with the RNC and year stored in the payload, not the current company
            // setting. A later change to the company's RNC therefore does not by itself create
            // differences.
            var revalidated = HAnnexValidator.Validate(stored.Data, stored.Report.FiscalYear,
                                                       stored.CompanyRnc);
            if (revalidated.CanApprove != run.CanApprove)
            {
                issues.Add("CanApprove guardado " + run.CanApprove + ", recalculado " +
                           revalidated.CanApprove + ".");
            }

            // Comparar hallazgos contra un catálogo distinto produciría diffs engañosos: se avisa.
            string recorded = stored.Report.CatalogVersion ?? string.Empty;
            // Findings are compared only when the run was validated with the current rule set.
            // Otherwise the method stops after one note.
            if (!string.Equals(recorded, "H-2026.1", StringComparison.Ordinal))
            {
                issues.Add("Corrida validada con catálogo " +
                           (recorded.Length == 0 ? "(sin catálogo)" : recorded) +
                           "; las reglas actuales son H-2026.1, no se comparan hallazgos.");
                return issues;
            }

            // Findings are compared in both directions as sets. Recorded findings missing now are
            // reported as no longer reproduced, and new ones as new. Duplicate keys on either side
            // count once.
            var recordedKeys = IssueKeys(stored.Report.Issues);
            var recomputedKeys = IssueKeys(revalidated.Issues);
            foreach (var key in recordedKeys.Except(recomputedKeys))
                issues.Add("Hallazgo guardado que ya no se reproduce: " + key + ".");
            foreach (var key in recomputedKeys.Except(recordedKeys))
                issues.Add("Hallazgo nuevo al revalidar: " + key + ".");

            return issues;
        }

        /// <summary>
        /// Copia de la corrida aprobada del ejercicio anterior las secciones B/C/D/E/F y los
        /// datos de contacto, y guarda el resultado en el ejercicio destino.
        /// </summary>
        public static void CopyFromPriorYear(HAnnexStore store, int fiscalYear, string user)
        {
            A1RunInfo priorRun;
            // Only an approved run of the year before is a source. Drafts from that year are
            // ignored.
            var prior = LoadApproved(store, fiscalYear - 1, out priorRun);
            if (prior == null || prior.Data == null)
            {
                throw new InvalidOperationException(
                    "No hay una corrida H aprobada en el ejercicio " +
                    (fiscalYear - 1).ToString(CultureInfo.InvariantCulture) + ".");
            }

            // The current year's data is loaded only to keep its no-change declaration.
            var current = store.Load(fiscalYear);
            var source = prior.Data;

            // The saved data replaces the target year's contact fields and all of its entries.
            // Entries already entered for that year are not kept, and entries outside sections B
            // to F are dropped.
            var merged = new HAnnexData
            {
                Phone1 = source.Phone1,
                Phone2 = source.Phone2,
                Email = source.Email,
                Street = source.Street,
                StreetNumber = source.StreetNumber,
                Building = source.Building,
                Sector = source.Sector,
                Municipality = source.Municipality,
                Province = source.Province,
                Reference = source.Reference,
                // La declaración jurada de no cambios es del ejercicio actual: no se copia.
                NoChangeNumber = current.NoChangeNumber,
                NoChangeDate = current.NoChangeDate,
                Entries = (source.Entries ?? new List<HAnnexEntry>())
                    .Where(e => e != null && IsCopiedSection(e.Section))
                    .Select(CloneEntry)
                    .ToList()
            };

            store.Save(fiscalYear, merged, user);
        }

        public static string CompanyRnc(HAnnexStore store)
        {
            return store.Database.GetCompanySetting("Company_RNC", string.Empty);
        }

        public static string CompanyName(HAnnexStore store)
        {
            return store.Database.GetCompanySetting("Company_Name", string.Empty);
        }

        /// <summary>
        /// Número de beneficiarios finales: identificaciones distintas de las secciones C y D;
        /// cada fila sin identificación cuenta por separado.
        /// </summary>
        public static int BeneficiaryCount(HAnnexPayload payload)
        {
            // Sections C and D are counted together, so one person listed in both counts once. For
            // example, a C row and a D row with the same identity key, plus two C rows with no
            // identity, give 1 + 2 = 3.
            if (payload == null || payload.Data == null || payload.Data.Entries == null) return 0;

            var keys = new HashSet<string>(StringComparer.Ordinal);
            var anonymous = 0;
            foreach (var entry in payload.Data.Entries)
            {
                if (entry == null) continue;
                if (!string.Equals(entry.Section, "C", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(entry.Section, "D", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                string key = HAnnexDocumentTypes.IdentityKey(entry.DocumentType, entry.DocumentId);
                // An empty key means the person cannot be matched, so each such row is counted as
                // a separate beneficiary.
                if (key.Length == 0) anonymous++;
                else keys.Add(key);
            }
            return keys.Count + anonymous;
        }

        /// <summary>Payload con los datos y su validación en el momento de guardar.</summary>
        private static HAnnexPayload CreatePayload(HAnnexStore store, HAnnexData data,
                                                   int fiscalYear, string user)
        {
            string rnc = CompanyRnc(store);
            // The validator receives the data as given, possibly null. Only the payload
            // substitutes empty data.
            var report = HAnnexValidator.Validate(data, fiscalYear, rnc);
            // The report is stamped with local time and the saving user.
            report.GeneratedAt = DateTime.Now;
            report.GeneratedBy = user;

            return new HAnnexPayload
            {
                CompanyRnc = rnc,
                CompanyName = CompanyName(store),
                FiscalYear = fiscalYear,
                Data = data ?? new HAnnexData(),
                Report = report
            };
        }

        private static string Serialize(HAnnexPayload payload)
        {
            return JsonConvert.SerializeObject(payload, JsonSettings);
        }

        /// <summary>Todo lo que un ejercicio nuevo puede arrastrar: B/C/D/E/F.</summary>
        private static bool IsCopiedSection(string section)
        {
            return string.Equals(section, "B", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(section, "C", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(section, "D", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(section, "E", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(section, "F", StringComparison.OrdinalIgnoreCase);
        }

        private static HAnnexEntry CloneEntry(HAnnexEntry source)
        {
            return new HAnnexEntry
            {
                Section = source.Section,
                DocumentType = source.DocumentType,
                DocumentId = source.DocumentId,
                Name = source.Name,
                Nationality = source.Nationality,
                Address = source.Address,
                Phone = source.Phone,
                Email = source.Email,
                Participation = source.Participation,
                BoardPosition = source.BoardPosition,
                Description = source.Description,
                Street = source.Street,
                StreetNumber = source.StreetNumber,
                Building = source.Building,
                Sector = source.Sector,
                Municipality = source.Municipality,
                Province = source.Province
            };
        }

        /// <summary>
        /// Identidad de un hallazgo para comparar corridas: código, severidad y sección, para que
        /// un mismo código en dos secciones no se colapse en uno.
        /// </summary>
        private static HashSet<string> IssueKeys(IEnumerable<A1Issue> issues)
        {
            // A null list or null findings give no keys. Each key is "code|severity|section", so
            // the same code as a warning in B and again in C gives two keys.
            var result = new HashSet<string>(StringComparer.Ordinal);
            if (issues == null) return result;
            foreach (var issue in issues)
            {
                if (issue == null) continue;
                result.Add((issue.Code ?? string.Empty) + "|" +
                           issue.Severity + "|" +
                           (issue.BoxCode ?? string.Empty));
            }
            return result;
        }
    }
}
