using System.Windows;
using System.Linq;

namespace FENTAZO_Desktop.QBSDK
{
    /// <summary>
    /// Information about QuickBooks application version
    /// </summary>
    public class QuickBooksVersionInfo
    {
        /// <summary>
        /// QuickBooks host/desktop version (e.g., "EnterpriseSolutions v23.0")
        /// </summary>
        public string HostVersion { get; set; }
        
        /// <summary>
        /// Supported QBXML versions by the QuickBooks installation
        /// </summary>
        public string[] SupportedQBXMLVersions { get; set; }
        
        /// <summary>
        /// Preferred QBXML version to use for requests
        /// </summary>
        public string PreferredQBXMLVersion { get; set; }
        
        public override string ToString()
        {
            // A null SupportedQBXMLVersions prints as an empty "[]" list instead of throwing.
            return $"Host: {HostVersion}, QBXML: {PreferredQBXMLVersion}, Supported: [{string.Join(", ", SupportedQBXMLVersions ?? new string[0])}]";
        }
    }
}
