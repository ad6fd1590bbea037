/*
 * Defines two plain data shapes: a beneficiary row with its annex code, name, document and
 * participation share, and an account-to-target-code mapping.
 */
namespace FENTAZO_Desktop.Fiscal
{
    public sealed class FiscalBeneficiary { public string AnnexCode { get; set; } public string FullName { get; set; } public string DocumentId { get; set; } public decimal Participation { get; set; } }
    public sealed class FiscalAccountMap { public string AccountKey { get; set; } public string TargetCode { get; set; } }
}
