using System;
using FENTAZO_Desktop.Models;

namespace FENTAZO_Desktop.Helpers
{
    /// <summary>
    /// Convierte el tamaño configurable de cheque (enum CheckSize) en dimensiones en puntos PDF (1pt = 1/72 pulgada).
    /// Las dimensiones son fijas y no configurables; el usuario selecciona un tamaño predefinido.
    /// </summary>
    public static class CheckSizeHelper
    {
        /// <summary>
        /// Devuelve (Width, Height) en puntos PDF para el tamaño seleccionado.
        /// Para CheckSize.Custom lanza InvalidOperationException (usar PageWidth/PageHeight).
        /// </summary>
        public static (double Width, double Height) GetDimensions(CheckSize size)
        {
            // At 72 points per inch: 612 = 8.5 in, 792 = 11 in, 396 = 5.5 in, 594 = 8.25 in, 432 =
            // 6 in, 198 = 2.75 in.
            switch (size)
            {
                case CheckSize.FullPage:
                    return (612.0, 792.0);
                case CheckSize.HalfPage:
                    return (612.0, 396.0);
                case CheckSize.ThreeQuarter:
                    return (612.0, 594.0);
                case CheckSize.PersonalSmall:
                    return (432.0, 198.0);
                // Custom has no fixed size. Callers must branch on it before calling, or this
                // throws.
                case CheckSize.Custom:
                    throw new InvalidOperationException("Use PageWidth/PageHeight for Custom size.");
                // Any other value, such as an integer cast to the enum, falls back to full page.
                default:
                    return (612.0, 792.0);
            }
        }

        public static string GetDisplayName(CheckSize size)
        {
            // Unlike GetDimensions, this never throws: Custom gets a label and unknown values get
            // their enum name.
            switch (size)
            {
                case CheckSize.FullPage:
                    return "Página completa (8.5\" x 11\")";
                case CheckSize.HalfPage:
                    return "Media página (8.5\" x 5.5\")";
                case CheckSize.ThreeQuarter:
                    return "Tres cuartos (8.5\" x 8.25\")";
                case CheckSize.PersonalSmall:
                    return "Cheque personal pequeño (6\" x 2.75\")";
                case CheckSize.Custom:
                    return "Personalizado";
                default:
                    return size.ToString();
            }
        }
    }
}
