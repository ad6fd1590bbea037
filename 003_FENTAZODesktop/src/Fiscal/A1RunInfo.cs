/*
 * Carries one saved A-1 run's identity, status, approval details and stored payload, with
 * IsApproved derived from Status.
 */
using System;

namespace FENTAZO_Desktop.Fiscal
{
    /// <summary>Información de una corrida guardada, para listarla y reabrirla.</summary>
    public sealed class A1RunInfo
    {
        public long Id { get; set; }
        public int FiscalYear { get; set; }
        public int Revision { get; set; }
        public long ConfigVersionId { get; set; }
        /// <summary>
        /// Null when the run has no linked snapshot.
        /// </summary>
        public long? SnapshotId { get; set; }
        public string Status { get; set; }
        public bool CanApprove { get; set; }
        public DateTime GeneratedAt { get; set; }
        public string GeneratedBy { get; set; }
        public DateTime? ApprovedAt { get; set; }
        public string ApprovedBy { get; set; }
        public string WarningsReviewedBy { get; set; }
        public string PayloadHash { get; set; }
        public string PayloadJson { get; set; }

        /// <summary>
        /// A Status of "Aprobado" in any letter case counts as approved; any other value, including
        /// null, does not.
        /// </summary>
        public bool IsApproved { get { return string.Equals(Status, "Aprobado", StringComparison.OrdinalIgnoreCase); } }
    }
}
