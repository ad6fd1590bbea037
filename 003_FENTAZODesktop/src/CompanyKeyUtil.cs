using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace FENTAZO_Desktop
{
    /// <summary>
    /// Derives company keys and the on-disk layout: &lt;shared&gt;\control.db and
    /// &lt;shared&gt;\tenants\&lt;folder&gt;\empresa.db.
    /// </summary>
    public static class CompanyKeyUtil
    {
        /// <summary>
        /// Obtiene la ruta compartida para datos multiusuario
        /// Prioridad: C:\Users\Public\FENTAZO_Desktop\ → fallback: %APPDATA%\FENTAZO_Desktop\
        /// </summary>
        public static string GetSharedDataPath()
        {
            try
            {
                // Intentar usar directorio Public compartido
                var publicPath = Environment.GetEnvironmentVariable("PUBLIC");
                // Without PUBLIC, the drive root of the user profile is used. For example,
                // C:\Users\<name> gives C:\Users\Public.
                if (string.IsNullOrEmpty(publicPath))
                {
                    // Fallback si PUBLIC no está definida
                    var programData = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                    var driveRoot = Path.GetPathRoot(programData);
                    publicPath = Path.Combine(driveRoot, "Users", "Public");
                }
                
                // Every call probes writability, which creates the folder and writes and deletes a
                // file. Callers pay that cost each time.
                var sharedDataPath = Path.Combine(publicPath, "FENTAZO_Desktop");
                
                // Verificar si podemos usar esta ruta
                if (CanWriteToPath(sharedDataPath))
                {
                    System.Diagnostics.Debug.WriteLine($"[CompanyKeyUtil] Usando ruta compartida: {sharedDataPath}");
                    return sharedDataPath;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[CompanyKeyUtil] No se pudo usar Public: {ex.Message}");
            }
            
            // Fallback a AppData\Roaming
            var appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FENTAZO_Desktop");
            // The AppData path is returned without a write probe.
            System.Diagnostics.Debug.WriteLine($"[CompanyKeyUtil] Usando fallback AppData: {appDataPath}");
            return appDataPath;
        }
        
        /// <summary>
        /// Verifica si se puede escribir en una ruta
        /// </summary>
        private static bool CanWriteToPath(string directoryPath)
        {
            // The folder is created before the write test, so it can be left behind even when the
            // test then fails.
            try
            {
                // Crear directorio si no existe
                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                // Probar escritura
                var testFile = Path.Combine(directoryPath, "test_write.tmp");
                File.WriteAllText(testFile, "test");
                File.Delete(testFile);
                
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Construye un CompanyKey estable basado en la ruta del archivo QBD
        /// </summary>
        public static string BuildCompanyKey(string qbdPath, DateTime? createTimeUtc = null)
        {
            // The same inputs always give the same key. Case and surrounding spaces in the path
            // are ignored.
            using (var sha = SHA256.Create())
            {
                // Normalizar ruta: trim + ToLowerInvariant
                var normalizedPath = (qbdPath ?? "").Trim().ToLowerInvariant();
                
                // Usar tiempo UTC para consistencia
                var utcTime = createTimeUtc?.ToString("o") ?? "";
                
                // With no create time, "  C:\Datos\Empresa.QBW " hashes as
                // "c:\datos\empresa.qbw|". The "|" is kept even when the time part is empty.
                var composite = $"{normalizedPath}|{utcTime}";
                var bytes = Encoding.UTF8.GetBytes(composite);
                var hash = sha.ComputeHash(bytes);
                
                // Convertir a hex
                return string.Concat(hash.Select(b => b.ToString("x2")));
            }
        }
        
        /// <summary>
        /// Sanitiza un nombre de archivo para usar como nombre de carpeta
        /// Remueve caracteres inválidos y limita la longitud
        /// </summary>
        public static string SanitizeFolderName(string fileName)
        {
            // For example, "C:\Datos\Mi Empresa.QBW" gives "Mi Empresa". Returns null for null,
            // blank or all-invalid input. The result is cut to 200 characters.
            if (string.IsNullOrWhiteSpace(fileName))
                return null;
            
            // Obtener nombre sin extensión
            var nameWithoutExt = Path.GetFileNameWithoutExtension(fileName);
            if (string.IsNullOrWhiteSpace(nameWithoutExt))
                return null;
            
            // Remover caracteres inválidos
            var sanitized = Regex.Replace(nameWithoutExt, @"[<>:""/\\|?*\x00-\x1F]", "", RegexOptions.Compiled);
            
            // Limpiar espacios al inicio y final
            sanitized = sanitized.Trim();
            
            // Si después de la sanitización no queda nada, retornar null
            if (string.IsNullOrWhiteSpace(sanitized))
                return null;
            
            // Limitar longitud a 200 caracteres para evitar problemas con rutas largas
            if (sanitized.Length > 200)
            {
                sanitized = sanitized.Substring(0, 200);
            }
            
            return sanitized;
        }
        
        /// <summary>
        /// Obtiene el directorio del tenant a partir de la ruta del archivo QBD
        /// Usa el nombre del archivo .qbw como nombre de carpeta, con fallback a hash si hay problemas
        /// </summary>
        public static string GetTenantDirectoryFromQbdPath(string qbdPath, string companyKey = null)
        {
            // Intentar usar el nombre del archivo como nombre de carpeta
            var folderName = SanitizeFolderName(qbdPath);
            
            // Si no se pudo obtener un nombre válido, usar companyKey o hash como fallback
            if (string.IsNullOrEmpty(folderName))
            {
                // With no usable file name, the folder is named by the 64-character key.
                if (string.IsNullOrEmpty(companyKey))
                {
                    // Generar companyKey si no se proporciona
                    companyKey = BuildCompanyKey(qbdPath);
                }
                folderName = companyKey;
            }
            else
            {
                // Verificar si ya existe una carpeta con este nombre para evitar conflictos
                // Si existe, agregar los primeros 8 caracteres del companyKey como sufijo
                var basePath = Path.Combine(GetSharedDataPath(), "tenants");
                var potentialDir = Path.Combine(basePath, folderName);
                
                // Verificar si el directorio ya existe y tiene contenido diferente
                if (Directory.Exists(potentialDir))
                {
                    var dbPath = Path.Combine(potentialDir, "empresa.db");
                    if (File.Exists(dbPath))
                    {
                        // Ya existe una carpeta con este nombre, agregar sufijo basado en hash
                        if (!string.IsNullOrEmpty(companyKey))
                        {
                            // The first 8 of the key's hex characters, for example "Mi
                            // Empresa_3fa9c01b".
                            var shortHash = companyKey.Substring(0, 8);
                            folderName = folderName + "_" + shortHash;
                        }
                    }
                }
            }

            return Path.Combine(GetSharedDataPath(), "tenants", folderName);
        }

        /// <summary>
        /// Obtiene el directorio del tenant (método legacy, mantiene compatibilidad)
        /// </summary>
        public static string GetTenantDirectory(string companyKey, string qbdPath = null)
        {
            // Si se proporciona qbdPath, usar el nombre del archivo
            if (!string.IsNullOrEmpty(qbdPath))
            {
                return GetTenantDirectoryFromQbdPath(qbdPath, companyKey);
            }
            
            // Fallback al método legacy con hash
            return Path.Combine(GetSharedDataPath(), "tenants", companyKey);
        }

        /// <summary>
        /// Obtiene la ruta de la base de datos del tenant
        /// </summary>
        public static string GetTenantDbPath(string companyKey, string qbdPath = null)
        {
            // The file name inside the tenant folder is always empresa.db.
            return Path.Combine(GetTenantDirectory(companyKey, qbdPath), "empresa.db");
        }

        /// <summary>
        /// Obtiene la ruta de la base de datos de control
        /// </summary>
        public static string GetControlDbPath()
        {
            return Path.Combine(GetSharedDataPath(), "control.db");
        }
    }
}
