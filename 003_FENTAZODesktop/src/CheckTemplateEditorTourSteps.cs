/*
 * Provides the tour content for the check template editor. GetSteps returns nine
 * Formato606TourStep entries covering template selection, bank name and page size, background
 * image, units and zoom, placing fields on the canvas, the field list, test output and saving.
 * Every entry except the opening one names a control to highlight; the opening one passes null.
 * The descriptions tell users how coordinates work: they are kept in PDF points at 72 per inch,
 * and Y grows upward from the bottom-left. Any change to how the editor treats coordinates must
 * therefore be mirrored in these texts.
 */
using System.Collections.Generic;
using FENTAZO_Desktop;

namespace FENTAZO_Desktop
{
    /// <summary>
    /// Pasos del tour del editor de plantilla de cheque (CheckTemplateEditorWindow).
    /// </summary>
    public static class CheckTemplateEditorTourSteps
    {
        /// <summary>
        /// Builds a fresh list per call. The entries are plain data with no behaviour, so
        /// reordering them only changes the order in which the tour presents them. With nine
        /// entries, the tour window's indicator runs from "Paso 1 de 9" to "Paso 9 de 9".
        /// </summary>
        public static IReadOnlyList<Formato606TourStep> GetSteps()
        {
            // Users see the field identifiers quoted in the texts (payee_name, amount_numeric,
            // date_dd and so on) and the page sizes exactly as written, and nothing checks them
            // against the editor. They must be kept consistent by hand. As a check on the figures,
            // 612 pt ÷ 72 = 8.5 in and 792 pt ÷ 72 = 11 in, matching the stated 1 inch = 72 pt.
            return new List<Formato606TourStep>
            {
                new Formato606TourStep(
                    "Bienvenida al Editor de plantilla de cheque",
                    "Esta ventana sirve para crear y editar plantillas de impresión de cheques. Cada plantilla define: tamaño de página (en puntos PDF), imagen de fondo opcional y la posición exacta de cada campo (beneficiario, monto, fecha, etc.) mediante coordenadas X,Y. Las coordenadas se trabajan en puntos (pt) por defecto; 1 pulgada = 72 pt. Siga los pasos para configurar correctamente una plantilla.",
                    null),
                new Formato606TourStep(
                    "Selección y gestión de plantillas",
                    "En el desplegable \"Plantilla\" se listan todas las plantillas guardadas en la base de datos. Seleccione una para editarla. \"Nueva\" crea una plantilla en blanco (tamaño página completa 612×792 pt). \"Eliminar\" borra la plantilla actual tras confirmar. Si no hay plantillas, empiece con \"Nueva\".",
                    "cmbTemplates"),
                new Formato606TourStep(
                    "Nombre del banco y tamaño de página",
                    "En \"Banco\" escriba un nombre identificativo (ej: \"Banco Popular\"). En \"Tamaño\" elija un formato: Página completa (612×792 pt), Medio página, etc. Para tamaño personalizado seleccione \"Personalizado\" y edite \"Ancho\" y \"Alto\" en puntos. Los valores en Ancho/Alto deben coincidir con el tamaño real del papel o de la imagen de fondo que usará al imprimir.",
                    "txtBankName"),
                new Formato606TourStep(
                    "Imagen de fondo del cheque",
                    "Opcional: en \"Imagen fondo\" se muestra la ruta de una imagen (JPG, PNG, BMP) del cheque en blanco. Use \"Examinar...\" para seleccionar el archivo. Esa imagen se dibujará en el lienzo como referencia; los campos que agregue se imprimirán encima. Si no usa imagen, puede colocar campos sobre la cuadrícula para alinear con una regla o con \"Probar con datos ejemplo\".",
                    "btnBrowseImage"),
                new Formato606TourStep(
                    "Unidades de coordenadas y zoom",
                    "Las coordenadas de los campos se guardan siempre en puntos (pt) internamente. Aquí puede elegir en qué unidad ver las etiquetas de la cuadrícula: pt (puntos), cm (centímetros), px (píxeles a 96 DPI) o pulgadas. El \"Zoom\" (50%, 75%, 100%, 150%, 200%) solo afecta la vista en pantalla; no cambia las coordenadas guardadas. Use zoom para colocar campos con más precisión.",
                    "cmbZoom"),
                new Formato606TourStep(
                    "Lienzo: agregar y colocar campos",
                    "En el área central (lienzo) se representa la página del cheque. La cuadrícula y las reglas muestran coordenadas: X aumenta hacia la derecha; Y en PDF aumenta hacia arriba (origen abajo-izquierda). Para agregar un campo: haga clic en el punto exacto del lienzo donde debe ir el texto. Se abrirá un cuadro para elegir el tipo de campo (payee_name, amount_numeric, date_dd, etc.), tamaño de fuente y ancho máximo. Los campos existentes se muestran con un borde rojo; puede arrastrarlos para mover y usar el cuadradito azul para redimensionar.",
                    "canvasCheck"),
                new Formato606TourStep(
                    "Lista de campos configurados",
                    "En \"Campos configurados\" se listan todos los campos de la plantilla actual. Seleccione uno y use \"Editar\" para cambiar tipo, posición, fuente o ancho. \"Quitar\" elimina el campo de la plantilla. Los nombres de campo deben coincidir con los que usa la impresión (payee_name, amount_numeric, amount_words, date_dd, date_mm, date_yyyy, check_number, memo, ref_number, etc.).",
                    "lstFields"),
                new Formato606TourStep(
                    "Probar con datos ejemplo",
                    "Antes de guardar, use \"Probar con datos ejemplo\" para generar un PDF con datos de prueba. Así verá cómo quedan beneficiario, monto, fecha y memo en la plantilla. Ajuste posiciones en el lienzo si algo queda desalineado y vuelva a probar hasta que coincida con su cheque físico o imagen de fondo.",
                    "btnTest"),
                new Formato606TourStep(
                    "Guardar y cerrar",
                    "\"Guardar\" persiste la plantilla en la base de datos (nombre de banco, tamaño, ruta de imagen y todos los campos con sus coordenadas). Después podrá elegir esta plantilla en la ventana de Impresión de cheques. \"Cerrar\" sale del editor; si hizo cambios sin guardar, se perderán.",
                    "btnSave")
            };
        }
    }
}
