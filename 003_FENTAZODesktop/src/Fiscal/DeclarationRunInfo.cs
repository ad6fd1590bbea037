/*
 * Holds the outcome of saving a declaration draft: the stored run's Id, revision number, status
 * and the draft itself.
 */
using Newtonsoft.Json;

namespace FENTAZO_Desktop.Fiscal
{
    public sealed class DeclarationRunInfo
    {
        public long Id { get; set; }
        public int Revision { get; set; }
        public string Status { get; set; }
        public DeclarationDraft Draft { get; set; }
    }
}
