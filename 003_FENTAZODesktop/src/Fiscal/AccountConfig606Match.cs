/*
 * Matches accounts for the 606 setup by ListID and finds accounts whose exact name repeats under
 * the same parent in the chart of accounts. FindSameLevelExactNames derives each account's name
 * and level with ExactName and LevelOf, buckets accounts by level plus name, and drops repeated
 * ListIDs inside a bucket. It keeps only buckets with two or more accounts, sorted by
 * CompareGroups and CompareAccounts. DescribeSameLevelExactNames turns that list into a short
 * Spanish warning capped at twelve lines of groups and accounts. PickUniqueListId and
 * KeepExistingIfBlank are independent helpers for resolving a single ID and preserving an earlier
 * value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace FENTAZO_Desktop.Fiscal
{
    /// <summary>
    /// Representa una cuenta contable dentro de una agrupación de cuentas con el mismo nombre en el mismo nivel.
    /// </summary>
    public sealed class SameLevelAccount
    {
        /// <summary>
        /// Trimmed and compared case-insensitively when deduplicating; when blank, the account is
        /// told apart by its position in the input instead.
        /// </summary>
        public string ListId { get; set; }
        public string Name { get; set; }
        public string FullName { get; set; }
        public string ParentFullName { get; set; }
        public string AccountNumber { get; set; }
        /// <summary>
        /// Defaults to true, so the description tags an account as inactive only when this is set
        /// to false.
        /// </summary>
        public bool IsActive { get; set; } = true;
    }

    /// <summary>
    /// Una agrupación de cuentas compartiendo el mismo nombre exacto y ubicadas en el mismo nivel jerárquico del catálogo.
    /// </summary>
    public sealed class SameLevelNameGroup
    {
        /// <summary>
        /// Parent path as computed by LevelOf; empty for top-level accounts, which the description
        /// prints as root.
        /// </summary>
        public string Level { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Holds normalized copies made by FindSameLevelExactNames, not the caller's objects; in a
        /// returned group it has at least two entries, sorted by number then ListID.
        /// </summary>
        public List<SameLevelAccount> Accounts { get; set; }
    }

    /// <summary>
    /// Emparejamiento de cuentas para el 606 por ListID y detección de cuentas con el mismo nombre en el mismo nivel.
    /// </summary>
    public static class AccountConfig606Match
    {
        /// <summary>
        /// Returns the one non-blank ListID shared by every entry, comparing trimmed values
        /// case-insensitively, or an empty string when there are none or they disagree. For
        /// example, " A1 ", "a1" and "" give "A1" (the first spelling wins), while "A1" and "B2"
        /// give "".
        /// </summary>
        public static string PickUniqueListId(IEnumerable<string> listIds)
        {
            string single = null;
            if (listIds == null) return "";
            foreach (var raw in listIds)
            {
                var id = (raw ?? "").Trim();
                if (id.Length == 0) continue;
                if (single == null) { single = id; continue; }
                if (!string.Equals(single, id, StringComparison.OrdinalIgnoreCase)) return "";
            }
            return single ?? "";
        }

        /// <summary>
        /// An edited value is returned trimmed, but the fallback existing value is returned
        /// untouched, with only null turned into an empty string.
        /// </summary>
        public static string KeepExistingIfBlank(string edited, string existing)
        {
            if (!string.IsNullOrWhiteSpace(edited)) return edited.Trim();
            return existing ?? "";
        }

        /// <summary>
        /// Uses the explicit parent path when present; otherwise takes everything before the last
        /// colon of the full name, so "Gastos:Oficina:Luz" gives "Gastos:Oficina". A full name with
        /// no colon, or one whose last colon is its first character, yields an empty level.
        /// </summary>
        public static string LevelOf(string parentFullName, string fullName)
        {
            var parent = (parentFullName ?? "").Trim();
            if (parent.Length > 0) return parent;
            var full = (fullName ?? "").Trim();
            var colon = full.LastIndexOf(':');
            return colon > 0 ? full.Substring(0, colon).Trim() : "";
        }

        /// <summary>
        /// Mirror of LevelOf: falls back to the text after the last colon, so "Gastos:Luz" gives
        /// "Luz"; with no colon, or a trailing colon as in "Gastos:", the whole trimmed full name
        /// is returned.
        /// </summary>
        public static string ExactName(string name, string fullName)
        {
            var n = (name ?? "").Trim();
            if (n.Length > 0) return n;
            var full = (fullName ?? "").Trim();
            var colon = full.LastIndexOf(':');
            return colon >= 0 && colon < full.Length - 1 ? full.Substring(colon + 1).Trim() : full;
        }

        public static List<SameLevelNameGroup> FindSameLevelExactNames(IEnumerable<SameLevelAccount> accounts)
        {
            // Keys are ordinal, so names or levels differing only in case land in different
            // groups.
            var groups = new Dictionary<string, SameLevelNameGroup>(StringComparer.Ordinal);
            // Per group key, the ListIDs or position keys already added, so one account cannot
            // appear twice in a bucket.
            var seenIds = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            int index = 0;

            if (accounts != null)
            {
                foreach (var account in accounts)
                {
                    // Incremented before the null check so every position, including skipped ones,
                    // gets a distinct number for the "#n" fallback key.
                    index++;
                    if (account == null) continue;

                    var name = ExactName(account.Name, account.FullName);
                    if (name.Length == 0) continue;

                    var level = LevelOf(account.ParentFullName, account.FullName);
                    // The unit-separator character keeps level and name apart in the key, so
                    // different splits of the same text do not merge into one group.
                    var key = level + "\u001F" + name;
                    var id = (account.ListId ?? "").Trim();
                    // Accounts without a ListID use their position, such as "#3", so two ID-less
                    // accounts are never treated as duplicates of each other.
                    var dedupe = id.Length > 0 ? id : "#" + index.ToString(CultureInfo.InvariantCulture);

                    SameLevelNameGroup bucket;
                    if (!groups.TryGetValue(key, out bucket))
                    {
                        bucket = new SameLevelNameGroup { Level = level, Name = name, Accounts = new List<SameLevelAccount>() };
                        groups[key] = bucket;
                        seenIds[key] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    }
                    // A ListID seen again in the same group, even in different case, is skipped so
                    // one account listed twice does not look like a clash.
                    if (!seenIds[key].Add(dedupe)) continue;

                    bucket.Accounts.Add(new SameLevelAccount
                    {
                        ListId = id,
                        Name = name,
                        FullName = account.FullName ?? "",
                        ParentFullName = account.ParentFullName ?? "",
                        AccountNumber = account.AccountNumber ?? "",
                        IsActive = account.IsActive
                    });
                }
            }

            var result = new List<SameLevelNameGroup>();
            foreach (var bucket in groups.Values)
            {
                // A group holding a single account is not a repeated name and is dropped.
                if (bucket.Accounts.Count < 2) continue;
                bucket.Accounts.Sort(CompareAccounts);
                result.Add(bucket);
            }
            result.Sort(CompareGroups);
            return result;
        }

        public static string DescribeSameLevelExactNames(IList<SameLevelNameGroup> groups)
        {
            // Null or empty input returns an empty string rather than a header with no groups
            // below it.
            if (groups == null || groups.Count == 0) return "";
            const int max = 12;

            var shown = new StringBuilder();
            shown.AppendLine("Hay cuentas con el mismo nombre en el mismo nivel del catálogo.");
            shown.AppendLine("Configurar una no cambia las otras. Distínguelas por el número.");
            shown.AppendLine();

            int rows = 0;
            int hidden = 0;
            foreach (var g in groups)
            {
                if (g == null) continue;
                // Once twelve lines have been written, the remaining groups only add their account
                // counts to the hidden total.
                if (rows >= max)
                {
                    // Keep counting the rows we decline to print so the
                    // "y N más" line stays truthful.
                    hidden += g.Accounts == null ? 0 : g.Accounts.Count;
                    continue;
                }

                var level = string.IsNullOrEmpty(g.Level) ? "raíz" : g.Level;
                shown.AppendLine(g.Name + " — nivel " + level);
                rows++;

                if (g.Accounts == null) continue;
                foreach (var a in g.Accounts)
                {
                    // The cap can also be reached partway through a group; that group's remaining
                    // accounts go into the hidden count.
                    if (rows >= max) { hidden++; continue; }
                    var num = (a != null && !string.IsNullOrWhiteSpace(a.AccountNumber))
                              ? a.AccountNumber.Trim() : "sin número";
                    var state = (a == null || a.IsActive) ? "" : " (inactiva)";
                    shown.AppendLine("  · " + num + state);
                    rows++;
                }
            }
            if (hidden > 0)
                shown.AppendLine("… y " + hidden.ToString(CultureInfo.InvariantCulture) + " más.");

            // TrimEnd removes the final line break left by AppendLine.
            return shown.ToString().TrimEnd();
        }

        // Deterministic order: groups by name, then level; accounts by their
        // own number, then id.
        private static int CompareGroups(SameLevelNameGroup left, SameLevelNameGroup right)
        {
            int c = string.Compare(left?.Name, right?.Name, StringComparison.Ordinal);
            if (c != 0) return c;
            return string.Compare(left?.Level, right?.Level, StringComparison.Ordinal);
        }

        private static int CompareAccounts(SameLevelAccount left, SameLevelAccount right)
        {
            int c = string.Compare(left?.AccountNumber, right?.AccountNumber, StringComparison.OrdinalIgnoreCase);
            if (c != 0) return c;
            return string.Compare(left?.ListId, right?.ListId, StringComparison.OrdinalIgnoreCase);
        }
    }
}
