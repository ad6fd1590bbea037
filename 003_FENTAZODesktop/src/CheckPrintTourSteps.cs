/*
 * Supplies the guided-tour content for the check printing window. GetSteps builds seven
 * Formato606TourStep entries, each pairing a Spanish title and description with the name of the
 * control to highlight. The welcome step carries null, so it targets no control. The result can be
 * passed straight to Formato606TourWindow, which walks it in order.
 */
using System.Collections.Generic;
using FENTAZO_Desktop;

namespace FENTAZO_Desktop
{
    /// <summary>
    /// Pasos del tour de la ventana de Impresión de cheques (CheckPrintWindow).
    /// </summary>
    public static class CheckPrintTourSteps
    {
        /// <summary>
        /// Returns a new list on every call, so callers may keep or discard it freely. Order
        /// matters because the tour window shows entries by index, starting at the first.
        /// </summary>
        public static IReadOnlyList<Formato606TourStep> GetSteps()
        {
            // The third argument is the string handed to the tour window's highlight callback at
            // that step. Nothing here checks these strings against real controls, so renaming a
            // control means updating its entry by hand.
            return new List<Formato606TourStep>
            {
                new Formato606TourStep(
                    "Bienvenida al módulo de cheques",
                    "Desde aquí puedes cargar cheques desde QuickBooks por rango de fechas, elegir una plantilla de impresión, generar el documento PDF e imprimir. Los datos se obtienen de la compañía conectada en QuickBooks.",
                    null),
                new Formato606TourStep(
                    "Rango de fechas y cargar",
                    "Selecciona \"Desde\" y \"Hasta\" para el período de cheques que quieres ver. Haz clic en \"Cargar cheques\" para traer desde QuickBooks los cheques de ese rango.",
                    "dpFrom"),
                new Formato606TourStep(
                    "Filtros por proveedor y número",
                    "Opcionalmente filtra por Proveedor (beneficiario) o por Número de cheque para localizar un cheque concreto después de haber cargado la lista.",
                    "cmbVendor"),
                new Formato606TourStep(
                    "Plantilla de impresión",
                    "Elige la plantilla del banco con la que imprimes los cheques. Puedes marcar \"Incluir imagen de fondo\" si la plantilla tiene fondo. \"Configurar plantillas...\" abre el editor para crear o editar plantillas (tamaño, márgenes, campos).",
                    "cmbTemplate"),
                new Formato606TourStep(
                    "Vista previa, generar e imprimir",
                    "\"Vista previa\" muestra cómo quedará el cheque seleccionado. \"Generar documento\" crea el PDF con todos los cheques de la lista. \"Imprimir\" envía a la impresora (habilita después de generar o seleccionar).",
                    "btnPreview"),
                new Formato606TourStep(
                    "Lista de cheques",
                    "Aquí se muestran los cheques cargados: número, fecha, monto, beneficiario, referencia y memo. Selecciona uno o varios para vista previa o impresión.",
                    "dgCheques"),
                new Formato606TourStep(
                    "Estado y cantidad",
                    "La barra inferior muestra un mensaje de estado y el número de registros cargados.",
                    "txtStatus")
            };
        }
    }
}
