/*
 * Holds one registered company's data as settable properties with no behaviour of its own; both
 * timestamps are kept as strings, not DateTime values.
 */
using System.Data.SQLite;

namespace FENTAZO_Desktop
{
    /// <summary>
    /// Información de una empresa registrada
    /// </summary>
    public class CompanyInfo
    {
        public string CompanyKey { get; set; }
        public string Source { get; set; }
        public string DisplayName { get; set; }
        public string CompanyFilePath { get; set; }
        public string DbPath { get; set; }
        public bool Active { get; set; }
        public string CreatedAtUtc { get; set; }
        public string LastAccessedUtc { get; set; }
    }
}
