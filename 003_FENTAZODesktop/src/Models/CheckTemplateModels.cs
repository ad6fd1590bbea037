using System.Collections.Generic;

namespace FENTAZO_Desktop.Models
{
    /// <summary>
    /// Coordenadas y estilo de tipografía para un campo del cheque.
    /// (X, Y) es la posición base en puntos PDF.
    /// </summary>
    public class FieldCoordinate
    {
        public double X { get; set; }
        public double Y { get; set; }
        public string FontFamily { get; set; }
        public double FontSize { get; set; }
        /// <summary>Ancho máximo en puntos PDF del campo.</summary>
        public int MaxWidth { get; set; }
        /// <summary>Alineación del texto impreso relativa a (X,Y).</summary>
        public string Alignment { get; set; }
    }

    /// <summary>
    /// Plantilla de coordenadas de un banco para un tamaño dado de cheque.
    /// </summary>
    public class CheckTemplate
    {
        public string TemplateId { get; set; }
        public string BankName { get; set; }
        public string Description { get; set; }
        public CheckSize CheckSize { get; set; }
        /// <summary>
        /// These are the size to use when CheckSize is Custom, since CheckSizeHelper.GetDimensions
        /// throws for that value.
        /// </summary>
        public double PageWidth { get; set; }
        public double PageHeight { get; set; }
        public string BackgroundImagePath { get; set; }
        public Dictionary<string, FieldCoordinate> Fields { get; set; }

        public CheckTemplate()
        {
            // Fields is non-null right after construction. Keys use the default ordinal string
            // comparer, so field lookups are case-sensitive.
            Fields = new Dictionary<string, FieldCoordinate>();
        }
    }
}
