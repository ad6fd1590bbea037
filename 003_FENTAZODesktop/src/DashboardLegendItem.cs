using System.Windows.Media;

namespace FENTAZO_Desktop
{
    /// <summary>
    /// Modelo para los elementos de la leyenda del dashboard
    /// </summary>
    public class DashboardLegendItem
    {
        /// <summary>
        /// Valor and Porcentaje are strings, so they are formatted before assignment.
        /// </summary>
        public Brush Color { get; set; }
        public string Nombre { get; set; }
        public string Valor { get; set; }
        public string Porcentaje { get; set; }
    }
}
