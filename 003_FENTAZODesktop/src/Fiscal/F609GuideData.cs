/*
 * Collects, into one F609GuideFacts, the data that F609Guide.Build checks. It draws on company
 * settings, the 609 store's vendors, ISR accounts and records, the saved 606 bill table, and the
 * latest IR-17 run in the fiscal ledger. Unlike Build, it takes the month before the year.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace FENTAZO_Desktop.Fiscal
{
    /// <summary>Gathers the facts the 609 guide checks against.</summary>
    public static class F609GuideData
    {
        public static F609GuideFacts Load(DatabaseManager database, int month, int year)
        {
            var store = new F609Store(database);

            // Only vendors marked as foreign are counted, both as the total and when testing for
            // completeness.
            List<F609VendorConfig> vendors = store.LoadVendors().Values.Where(v => v.IsForeign).ToList();
            // A vendor is incomplete when its tax ID is blank, or when its country code or detail
            // code is not found in F609Catalog.
            var facts = new F609GuideFacts
            {
                CompanyRnc = database.GetCompanySetting("Company_RNC", string.Empty),
                CompanyName = database.GetCompanySetting("Company_Name", string.Empty),
                ForeignVendors = vendors.Count,
                IncompleteVendors = vendors.Count(v => string.IsNullOrWhiteSpace(v.TaxId) || F609Catalog.Country(v.CountryCode) == null || F609Catalog.Detail(v.DetailCode) == null),
                IsrAccounts = store.LoadIsrAccounts().Count,
                Period = store.LoadPeriodInfo(month, year),
                Records = store.LoadRecords(month, year),
                Today = DateTime.Today
            };

            // Each 609 bill is looked up by its source transaction ID. Checks and card charges are
            // never cross-checked against the 606.
            if (database.TableExists("Formato606_Facturas"))
            {
                foreach (F609Record record in facts.Records.Where(r => r.TxnType == "Bill"))
                {
                    DataTable found = database.ExecuteQuery("SELECT ISRRetentionAmount FROM Formato606_Facturas WHERE TxnID = @0", new object[] { record.SourceTxnID });
                    // No matching row counts the bill as missing. Otherwise the bill counts as
                    // carrying ISR in the 606 when any row has a non-null, non-zero retention.
                    if (found.Rows.Count == 0)
                    {
                        facts.BillsMissingIn606++;
                    }
                    else if (found.Rows.Cast<DataRow>().Any(r => r["ISRRetentionAmount"] != DBNull.Value && Convert.ToDecimal(r["ISRRetentionAmount"]) != 0))
                    {
                        facts.BillsWithIsrIn606++;
                    }
                }
            }
            else
            {
                // Without the 606 table, every 609 bill counts as missing.
                facts.BillsMissingIn606 = facts.Records.Count(r => r.TxnType == "Bill");
            }

            // The fiscal ledger tables are created before FiscalLedgerStore reads from them.
            DatabaseInitializer.CreateFiscalLedgerTables(database);
            var ledger = new FiscalLedgerStore(database, string.Empty);
            // With no IR-17 run, Ir17ForeignIsr stays null and the guide asks for the draft. A box
            // without a total adds zero. Only boxes that are concepts of the month's rule set count:
            // before July 2026 the numbers 22-24 are the IR-17's summary lines.
            if (ledger.LoadLatestRunDate("IR17", month, year) != null)
            {
                var concepts = IR17CalculationService.ConceptsFor(IR17CalculationService.SelectRuleSet(year, month));
                facts.Ir17ForeignIsr = F609Catalog.Ir17Boxes.Where(b => concepts.Any(c => c.Number == b))
                    .Select(b => ledger.LoadLatestLineTotal("IR17", month, year, b.ToString(), "IR17") ?? 0).Sum();
            }

            return facts;
        }
    }
}
