using System;
using System.Collections.Generic;
using FENTAZO_Desktop.Models;

namespace FENTAZO_Desktop
{
    /// <summary>
    /// JSON export format for sharing check template layouts between machines.
    /// </summary>
    public class CheckTemplateExportPackage
    {
        public const int CurrentVersion = 1;

        /// <summary>
        /// Defaults to CurrentVersion when exporting. Deserializing overwrites it with the value
        /// stored in the file.
        /// </summary>
        public int Version { get; set; } = CurrentVersion;
        public string ExportedAt { get; set; }
        public List<CheckTemplate> Templates { get; set; } = new List<CheckTemplate>();
    }
}
