using System;

namespace FENTAZO_Desktop
{
    /// <summary>
    /// Contexto de licencia del usuario logueado (SaaS).
    /// Se llena tras el login en LoginWindow y se usa wherever se necesite el límite de BDs.
    /// </summary>
    public static class AppLicenseContext
    {
        /// <summary>
        /// Defaults to 1 so code that runs without a login still has a usable limit.
        /// </summary>
        private static int _maxDatabases = 1;
        private static string? _licenseId;
        private static string? _expiresAt;
        private static string? _userDisplayName;
        private static string? _userInitials;

        /// <summary>
        /// Máximo de bases de datos permitidas según la licencia del usuario.
        /// Valor por defecto 1 si no hay login/licencia (ej. ejecución sin login).
        /// </summary>
        public static int MaxDatabases
        {
            get => _maxDatabases;
            // Zero or negative values are stored as 1. For example, MaxDatabases = -3 gives 1.
            set => _maxDatabases = value > 0 ? value : 1;
        }

        public static string? LicenseId => _licenseId;
        public static string? ExpiresAt => _expiresAt;

        /// <summary>Nombre o email del usuario logueado (para avatar).</summary>
        public static string UserDisplayName => _userDisplayName ?? "";

        /// <summary>Iniciales del usuario (2 caracteres) para avatar.</summary>
        public static string UserInitials => _userInitials ?? "?";

        public static void Set(int maxDatabases, string? licenseId = null, string? expiresAt = null,
            string? userDisplayName = null, string? userInitials = null)
        {
            // Same floor as the property: Set(0, ...) stores 1.
            _maxDatabases = maxDatabases > 0 ? maxDatabases : 1;
            _licenseId = licenseId;
            _expiresAt = expiresAt;
            _userDisplayName = userDisplayName;
            // Initials are capped at two characters and upper-cased, and null or empty becomes
            // "?". For example, "maria" gives "MA".
            _userInitials = string.IsNullOrEmpty(userInitials) ? "?"
                : (userInitials.Length > 2 ? userInitials.Substring(0, 2).ToUpperInvariant() : userInitials.ToUpperInvariant());
        }
    }
}
