namespace FENTAZO_Desktop.Fiscal
{
    /// <summary>
    /// Sugerencia de casilla para un registro contable, con su confianza y el motivo.
    /// </summary>
    public sealed class A1Suggestion
    {
        public string BoxCode { get; set; }
        /// <summary>
        /// Free text; nothing here restricts which values it takes.
        /// </summary>
        public string Confidence { get; set; }
        public string Reason { get; set; }
    }
}
