namespace FENTAZO_Desktop.Fiscal
{
    /// <summary>Validación de los anexos H: solo hallazgos, sin casillas.</summary>
    public sealed class HAnnexReport : WorksheetReport
    {
    }

    /// <summary>
    /// Whole content of one saved H run; its JSON text is what gets hashed and later revalidated.
    /// </summary>
    public sealed class HAnnexPayload
    {
        public string CompanyRnc { get; set; }
        public string CompanyName { get; set; }
        public int FiscalYear { get; set; }
        public HAnnexData Data { get; set; }
        public HAnnexReport Report { get; set; }
    }
}
