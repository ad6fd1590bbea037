/*
 * Defines Formato606TourStep, the step type that every tour uses, and the seven steps of the
 * purchases and expenses (Formato 606) tour. A step is only a title, a description and an optional
 * control name. The check printing and template editor tours build lists of this same type, and
 * Formato606TourWindow displays any such list one step at a time.
 */
using System.Collections.Generic;
using FENTAZO_Desktop;

namespace FENTAZO_Desktop
{
    /// <summary>
    /// Paso del tour del Formato 606 (para la ventana Formato606TourWindow).
    /// </summary>
    public class Formato606TourStep
    {
        /// <summary>
        /// Shown as the heading of the tour window for this step. The setters are public, so a step
        /// can still be altered after construction.
        /// </summary>
        public string Title { get; set; }
        public string Description { get; set; }
        /// <summary>Nombre del control a resaltar (ej: cmbMes, btnQuery, dgCompras). Opcional.</summary>
        public string TargetControlName { get; set; }

        /// <summary>
        /// targetControlName defaults to null, which marks a step with nothing to highlight. Title
        /// and description are stored exactly as given, with no null check.
        /// </summary>
        public Formato606TourStep(string title, string description, string targetControlName = null)
        {
            Title = title;
            Description = description;
            TargetControlName = targetControlName;
        }
    }

    /// <summary>
    /// Pasos del tour del Formato 606. Las descripciones explican qué hace cada botón/campo y en qué es útil.
    /// </summary>
    public static class Formato606TourSteps
    {
        /// <summary>
        /// Returns a new seven-entry list on each call. The first entry passes null as its target;
        /// the others name the period filter, query button, grid, summary, save and configuration
        /// controls, in the order the tour visits them.
        /// </summary>
        public static IReadOnlyList<Formato606TourStep> GetSteps()
        {
            // Each step can name only one control. Where a description covers several buttons,
            // such as export, save or validate, the step points at a single representative control
            // for the group.
            return new List<Formato606TourStep>
            {
                new Formato606TourStep(
                    "Bienvenida al Formato 606",
                    "Esta ventana te permite gestionar las compras y gastos para el reporte 606 de la DGII. Desde aquí puedes consultar datos desde QuickBooks, ver un resumen, exportar a Excel y guardar períodos en la base de datos.",
                    null),
                new Formato606TourStep(
                    "Filtros de período y origen",
                    "Selecciona el Mes y el Año del período que deseas consultar. En \"Origen de datos\" puedes elegir si traer la información desde QuickBooks o desde una consulta previamente guardada en la base de datos.",
                    "cmbMes"),
                new Formato606TourStep(
                    "Consultar datos",
                    "Haz clic en \"Consultar Compras\" para cargar las facturas de compras y gastos del período seleccionado, ya sea desde QuickBooks o desde la base de datos guardada.",
                    "btnQuery"),
                new Formato606TourStep(
                    "Tabla de compras y gastos",
                    "Aquí se muestran todas las líneas del período. Puedes editar Tipo de bien/servicio, NCF, montos y más. Clic derecho en una fila abre un menú para ver en QuickBooks, eliminar línea o generar carta de retención.",
                    "dgCompras"),
                new Formato606TourStep(
                    "Resumen y exportación",
                    "\"Resumen 606\" abre la vista resumida. \"Exportar a Excel\" y \"Formato Excel 606\" generan archivos Excel con el formato y columnas necesarias para el reporte oficial.",
                    "btnResumen606"),
                new Formato606TourStep(
                    "Guardar y ver en QuickBooks",
                    "Después de consultar, puedes \"Guardar en BD\" para persistir el período y consultarlo después sin QuickBooks. \"Ver en QuickBooks\" abre la transacción seleccionada directamente en QuickBooks.",
                    "btnGuardarBD"),
                new Formato606TourStep(
                    "Configuración y validación",
                    "En \"Configuración\" defines cuentas y opciones del 606. \"Validar\" revisa que los datos cumplan con los requisitos; \"Limpiar\" vacía la tabla para empezar de nuevo.",
                    "btnConfig")
            };
        }
    }
}
