using System;
using System.Collections.Generic;
using System.Linq;

namespace FENTAZO_Desktop.Fiscal
{
    /// <summary>
    /// Reglas compartidas entre la prevista del 606 (pantalla) y el XML oficial DGII.
    /// Evita divergencia cuando se corrijan tasas o incidencias por línea.
    /// </summary>
    public static class Formato606Totals
    {
        /// <summary>Nota de crédito en QBO o NCF B04 (comprobante fiscal de nota de crédito).</summary>
        public static bool EsNotaCredito(Formato606Linea linea)
        {
            if (linea == null) return false;
            if (string.Equals((linea.DocumentType ?? string.Empty).Trim(), "VendorCredit", StringComparison.OrdinalIgnoreCase))
                return true;

            // The NCF is read from RefNumber when Ncf is blank. After trimming and upper-casing,
            // an NCF starting with B04 or E34 marks a credit note even if DocumentType is not
            // VendorCredit.
            var ncf = string.IsNullOrWhiteSpace(linea.Ncf) ? linea.RefNumber : linea.Ncf;
            if (ncf == null) ncf = string.Empty;
            ncf = ncf.Trim().ToUpperInvariant();
            return ncf.StartsWith("B04", StringComparison.Ordinal) || ncf.StartsWith("E34", StringComparison.Ordinal);
        }

        public static decimal Signo(Formato606Linea linea)
        {
            return EsNotaCredito(linea) ? -1m : 1m;
        }

        public static decimal ConSigno(Formato606Linea linea, decimal monto)
        {
            // The sign comes only from the document kind. An amount stored as -100 gives -100 on a
            // credit note and 100 on an invoice, so a negative input is never flipped twice.
            return Signo(linea) * Math.Abs(monto);
        }

        /// <summary>Bienes (con signo): prorrateo bienes/servicios desde QBO o clasificación manual.</summary>
        public static decimal ItbisBienes(Formato606Linea linea)
        {
            return ConSigno(linea, ItbisBienesAbsoluto(linea));
        }

        /// <summary>Servicios (con signo).</summary>
        public static decimal ItbisServicios(Formato606Linea linea)
        {
            if (linea == null) return 0m;

            var total = Math.Abs(linea.ItbisInvoiced);
            // With a goods/services split, services ITBIS is the total minus the rounded goods
            // share, so goods plus services always equals the total ITBIS.
            if (Math.Abs(linea.GoodsAmount) + Math.Abs(linea.ServicesAmount) > 0m)
                return ConSigno(linea, total - ItbisBienesAbsoluto(linea));

            return string.Equals(linea.BienServicio?.Trim(), "Servicio", StringComparison.OrdinalIgnoreCase)
                ? ConSigno(linea, total)
                : 0m;
        }

        public static Formato606Suma Totalizar(IEnumerable<Formato606Linea> lineas)
        {
            // A null collection gives all-zero totals. Null lines are dropped before counting, so
            // they add nothing to Documentos.
            var l = (lineas ?? Enumerable.Empty<Formato606Linea>()).Where(x => x != null).ToList();
            return new Formato606Suma
            {
                Documentos = l.Count,
                Bienes = l.Sum(x => ConSigno(x, x.GoodsAmount)),
                Servicios = l.Sum(x => ConSigno(x, x.ServicesAmount)),
                Facturado = l.Sum(x => ConSigno(x, x.TotalInvoicedAmount)),
                Itbis = l.Sum(x => ConSigno(x, x.ItbisInvoiced)),
                ItbisBienes = l.Sum(ItbisBienes),
                ItbisServicios = l.Sum(ItbisServicios),
                ItbisRetenido = l.Sum(x => ConSigno(x, x.ItbisRetained)),
                ItbisProporcional = l.Sum(x => ConSigno(x, x.ItbisProportional)),
                IsrRetenido = l.Sum(x => ConSigno(x, x.IsrRetentionAmount))
            };
        }

        private static decimal ItbisBienesAbsoluto(Formato606Linea linea)
        {
            if (linea == null) return 0m;
            decimal total = Math.Abs(linea.ItbisInvoiced);
            decimal bienes = Math.Abs(linea.GoodsAmount);
            decimal servicios = Math.Abs(linea.ServicesAmount);
            // Proportional split by amount. ITBIS 10 with goods 1 and services 2 gives goods 3.333
            // rounded to 3.33, and services gets the remaining 6.67.
            if (bienes + servicios > 0m)
                return Formato606ExportFormat.Round2(total * bienes / (bienes + servicios));
            // With no amounts to split, all ITBIS goes to goods only when BienServicio is "Bien";
            // any other value gives 0.
            return string.Equals(linea.BienServicio?.Trim(), "Bien", StringComparison.OrdinalIgnoreCase) ? total : 0m;
        }
    }
}
