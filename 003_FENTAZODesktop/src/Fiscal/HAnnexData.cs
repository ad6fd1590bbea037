using System;
using System.Collections.Generic;

namespace FENTAZO_Desktop.Fiscal
{
    /// <summary>
    /// Una fila de las secciones B a F de los anexos H: accionista (B), beneficiario final por
    /// control accionario (C) o efectivo (D), actividad económica (E) o sucursal (F).
    /// </summary>
    public sealed class HAnnexEntry
    {
        public long Id { get; set; }
        public string Section { get; set; }
        public int RowNo { get; set; }
        public string DocumentType { get; set; }
        public string DocumentId { get; set; }
        public string Name { get; set; }
        public string Nationality { get; set; }
        public string Address { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        /// <summary>Porcentaje (0-100); null cuando no se capturó.</summary>
        public decimal? Participation { get; set; }
        public string BoardPosition { get; set; }
        public string Description { get; set; }
        public string Street { get; set; }
        public string StreetNumber { get; set; }
        public string Building { get; set; }
        public string Sector { get; set; }
        public string Municipality { get; set; }
        public string Province { get; set; }
    }

    /// <summary>
    /// Hoja de trabajo de los anexos H-1/H-2 de un ejercicio: contacto de la sociedad (A), filas
    /// B a F y la declaración «sin cambios» del H-2.
    /// </summary>
    public sealed class HAnnexData
    {
        public string Phone1 { get; set; }
        public string Phone2 { get; set; }
        public string Email { get; set; }
        public string Street { get; set; }
        public string StreetNumber { get; set; }
        public string Building { get; set; }
        public string Sector { get; set; }
        public string Municipality { get; set; }
        public string Province { get; set; }
        public string Reference { get; set; }
        public string NoChangeNumber { get; set; }
        public DateTime? NoChangeDate { get; set; }
        public List<HAnnexEntry> Entries { get; set; } = new List<HAnnexEntry>();

        /// <summary>«Sin cambios» is complete with both a non-blank number and a date.</summary>
        public bool NoChangeComplete => !string.IsNullOrWhiteSpace(NoChangeNumber) && NoChangeDate.HasValue;
    }
}
