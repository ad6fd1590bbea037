/*
 * Finds which qbXML version to use with a QuickBooks Desktop installation by opening a short-lived
 * connection and session through a late-bound request processor. It asks the processor for the
 * host version and the session's supported qbXML versions, then tears everything down. Both public
 * methods run the same sequence: create the processor, open a connection, begin a session and
 * query versions, with cleanup in a finally block whichever step stopped. Each private step tries
 * several alternatives, catches its own exceptions and reports failure as null or false. When
 * nothing usable is learned, the answer falls back to a host-year table and then to the configured
 * version.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Linq;

namespace FENTAZO_Desktop.QBSDK
{
    /// <summary>
    /// Helper para detectar dinámicamente la versión de QuickBooks y generar QBXML compatible
    /// </summary>
    public static class QuickBooksVersionHelper
    {
        // Configuración con fallback por seguridad
        private static readonly string qbXmlVersionFallback = 
            ConfigurationManager.AppSettings["QbXmlVersion"] ?? "16.0";
        /// <summary>
        /// Read once, when the class is first used; a non-numeric QbConnectionType setting makes
        /// int.Parse throw during type initialization, so every later call into this class fails
        /// with TypeInitializationException.
        /// </summary>
        private static readonly int qbConnectionType = 
            int.Parse(ConfigurationManager.AppSettings["QbConnectionType"] ?? "2");
        /// <summary>
        /// An empty value makes BeginTemporarySession skip the named-file attempt and go straight
        /// to BeginSession with an empty file name.
        /// </summary>
        private static readonly string qbCompanyFile = 
            ConfigurationManager.AppSettings["QbCompanyFile"] ?? "";

        /// <summary>
        /// Detecta la versión de QBXML más reciente soportada por la instalación de QuickBooks
        /// </summary>
        /// <returns>Versión de QBXML compatible (ej: "16.0")</returns>
        public static string GetPreferredQBXMLVersion()
        {
            // Declared outside the try so the finally block can hand whatever was created so far
            // to cleanup, including after an early return.
            object qbRequestProcessor = null;
            string qbTempSessionTicket = null;

            try
            {
                Debug.WriteLine("=== DETECTANDO VERSIÓN DE QUICKBOOKS ===");
                Debug.WriteLine("Iniciando detección automática de versión qbXML...");

                // Crear RequestProcessor
                qbRequestProcessor = CreateRequestProcessor();
                if (qbRequestProcessor == null)
                {
                    Debug.WriteLine("No se pudo crear RequestProcessor - usando versión fallback");
                    // An early return still runs the finally block, so cleanup receives the
                    // processor, or null, together with a null ticket.
                    return qbXmlVersionFallback;
                }

                // Establecer conexión temporal
                if (!OpenTemporaryConnection(qbRequestProcessor))
                {
                    Debug.WriteLine("No se pudo abrir conexión - usando versión fallback");
                    return qbXmlVersionFallback;
                }

                // Iniciar sesión temporal
                qbTempSessionTicket = BeginTemporarySession(qbRequestProcessor);
                if (string.IsNullOrEmpty(qbTempSessionTicket))
                {
                    Debug.WriteLine("No se pudo iniciar sesión - usando versión fallback");
                    return qbXmlVersionFallback;
                }

                // Obtener información de versión
                var versionInfo = GetVersionInformation(qbRequestProcessor, qbTempSessionTicket);
                // This is null only when GetVersionInformation's outer catch fires; its inner
                // queries catch their own failures, so a session where both queries fail still
                // yields an object whose preferred version comes from the fallback chain.
                if (versionInfo != null)
                {
                    Debug.WriteLine($"Versión detectada: Host={versionInfo.HostVersion}, qbXML={versionInfo.PreferredQBXMLVersion}");
                    return versionInfo.PreferredQBXMLVersion;
                }

                Debug.WriteLine("No se pudo obtener información de versión - usando fallback");
                return qbXmlVersionFallback;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[QuickBooksVersionHelper] Error detectando versión: {ex.Message}");
                return qbXmlVersionFallback;
            }
            finally
            {
                // Runs on every exit path; with a null processor it does nothing, and with a null
                // ticket it skips EndSession but still attempts CloseConnection and the COM
                // release.
                CleanupTemporaryConnection(qbRequestProcessor, qbTempSessionTicket);
            }
        }

        /// <summary>
        /// Obtiene información detallada sobre la versión de QuickBooks instalada
        /// </summary>
        /// <returns>Objeto con información de versión o null si no se puede obtener</returns>
        public static QuickBooksVersionInfo GetDetailedVersionInfo()
        {
            object qbRequestProcessor = null;
            string qbTempSessionTicket = null;

            try
            {
                Debug.WriteLine("=== OBTENIENDO INFORMACIÓN DETALLADA DE VERSIÓN ===");

                qbRequestProcessor = CreateRequestProcessor();
                // Unlike GetPreferredQBXMLVersion, every failure here returns null instead of the
                // configured version, so a caller can tell failed detection apart from a real
                // answer.
                if (qbRequestProcessor == null) return null;

                if (!OpenTemporaryConnection(qbRequestProcessor)) return null;

                qbTempSessionTicket = BeginTemporarySession(qbRequestProcessor);
                if (string.IsNullOrEmpty(qbTempSessionTicket)) return null;

                // The result is computed before the finally block runs, so the session and
                // connection are still open while the versions are queried.
                return GetVersionInformation(qbRequestProcessor, qbTempSessionTicket);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[QuickBooksVersionHelper] Error obteniendo información detallada: {ex.Message}");
                return null;
            }
            finally
            {
                CleanupTemporaryConnection(qbRequestProcessor, qbTempSessionTicket);
            }
        }

        /// <summary>
        /// Crea una instancia de RequestProcessor para comunicación con QB Desktop
        /// </summary>
        private static object CreateRequestProcessor()
        {
            try
            {
                Debug.WriteLine("Creando RequestProcessor...");

                // Intentar con diferentes ProgIDs
                string[] qbProgIDs = {
                    "QBXMLRP2.RequestProcessor",
                    "QBXMLRP.RequestProcessor", 
                    "QBXMLRP2.RequestProcessor.1",
                    "QBXMLRP.RequestProcessor.1"
                };

                // ProgIDs are tried in array order and the first one that activates is returned;
                // Type.GetTypeFromProgID returns null for an unregistered ProgID, so the loop
                // moves on without an exception, while activation errors are logged and the loop
                // also continues.
                foreach (var progID in qbProgIDs)
                {
                    try
                    {
                        Debug.WriteLine($"Intentando con ProgID: {progID}");
                        var requestType = Type.GetTypeFromProgID(progID);
                        if (requestType != null)
                        {
                            var instance = Activator.CreateInstance(requestType);
                            Debug.WriteLine($"RequestProcessor creado exitosamente con: {progID}");
                            return instance;
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine($"Error con ProgID {progID}: {ex.Message}");
                    }
                }

                // As in QBSDKManager.Connect: the stand-in when QB_STUB_COMPANY_FILE names its file.
                if (!string.IsNullOrEmpty(QBXMLRP2Stub.RequestProcessor.CompanyFile))
                    return new QBXMLRP2Stub.RequestProcessor();

                // Reached only when no ProgID produced an instance and
                // QBXMLRP2Stub.RequestProcessor.CompanyFile is empty; both callers then give up on
                // the remaining steps.
                Debug.WriteLine("No se pudo crear RequestProcessor con ningún ProgID");
                return null;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error creando RequestProcessor: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Abre una conexión temporal con QuickBooks
        /// </summary>
        private static bool OpenTemporaryConnection(object requestProcessor)
        {
            try
            {
                // Four attempts run in order: OpenConnection2 with the configured type, then with
                // 3, then with 1, then the two-argument OpenConnection; the first call that does
                // not throw returns true.
                Debug.WriteLine("Abriendo conexión temporal...");

                // OpenConnection2 con parámetros configurables
                try
                {
                    // dynamic defers member lookup to run time, so the same call compiles against
                    // whatever object CreateRequestProcessor returned, COM or not, provided it
                    // exposes a matching OpenConnection2.
                    dynamic rp = requestProcessor;
                    rp.OpenConnection2("", "TorvilorConnector", qbConnectionType);
                    Debug.WriteLine($"Conexión exitosa con tipo {qbConnectionType}");
                    return true;
                }
                catch (Exception ex2)
                {
                    Debug.WriteLine($"Error con tipo {qbConnectionType}: {ex2.Message}");
                }

                // Probar con otro tipo de conexión si el anterior falló
                try
                {
                    dynamic rp = requestProcessor;
                    rp.OpenConnection2("", "TorvilorConnector", 3); // LaunchUI
                    Debug.WriteLine("Conexión exitosa con tipo 3 (LaunchUI)");
                    return true;
                }
                catch (Exception ex3)
                {
                    Debug.WriteLine($"Error con tipo 3: {ex3.Message}");
                }

                // Como último recurso, probar con tipo 1 (LocalQBD)
                try
                {
                    dynamic rp = requestProcessor;
                    rp.OpenConnection2("", "TorvilorConnector", 1);
                    Debug.WriteLine("Conexión exitosa con tipo 1 (LocalQBD)");
                    return true;
                }
                catch (Exception ex4)
                {
                    Debug.WriteLine($"Error con tipo 1: {ex4.Message}");
                }

                // Si OpenConnection2 falla, intentar con OpenConnection (método clásico)
                try
                {
                    // The last attempt, used only after all three connection types passed to
                    // OpenConnection2 threw.
                    dynamic rp = requestProcessor;
                    rp.OpenConnection("", "TorvilorConnector");
                    Debug.WriteLine("Conexión exitosa con OpenConnection clásico");
                    return true;
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"Error con OpenConnection clásico: {ex.Message}");
                }

                // Only reached after all four attempts threw; the caller then skips the session
                // and version steps.
                Debug.WriteLine("No se pudo establecer conexión con ningún método");
                return false;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error abriendo conexión temporal: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Inicia una sesión temporal con QuickBooks
        /// </summary>
        private static string BeginTemporarySession(object requestProcessor)
        {
            try
            {
                Debug.WriteLine("Iniciando sesión temporal...");

                // Intentar primero con el archivo de empresa especificado
                if (!string.IsNullOrEmpty(qbCompanyFile))
                {
                    // Tried only when QbCompanyFile is set; if BeginSession throws for that file,
                    // control falls through to the empty-name attempt instead of failing outright.
                    try
                    {
                        dynamic rp = requestProcessor;
                        string ticket = rp.BeginSession(qbCompanyFile, 2); // 2 = qbFileOpenDoNotCare
                        Debug.WriteLine($"Sesión iniciada con archivo: {qbCompanyFile}");
                        // The ticket is returned as given; a null or empty ticket is treated by
                        // both callers as a failed session.
                        return ticket;
                    }
                    catch (Exception ex2)
                    {
                        Debug.WriteLine($"Error con archivo específico {qbCompanyFile}: {ex2.Message}");
                    }
                }

                // Como fallback, usar la empresa activa
                try
                {
                    dynamic rp = requestProcessor;
                    // An empty file name is passed when no named file is configured or the
                    // named-file attempt threw.
                    string ticket = rp.BeginSession("", 2); // 2 = qbFileOpenDoNotCare
                    Debug.WriteLine("Sesión iniciada sin archivo específico");
                    return ticket;
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"Error iniciando sesión: {ex.Message}");
                    return null;
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error iniciando sesión temporal: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Obtiene información de versión desde QuickBooks
        /// </summary>
        private static QuickBooksVersionInfo GetVersionInformation(object requestProcessor, string ticket)
        {
            try
            {
                Debug.WriteLine("Obteniendo información de versión...");

                // Obtener versión del host (QuickBooks)
                string hostVersion = null;
                try
                {
                    dynamic rp = requestProcessor;
                    // A failure here leaves hostVersion null, which only matters when no usable
                    // supported versions come back, because DeterminePreferredQBXMLVersion
                    // consults the host version only then.
                    hostVersion = rp.GetHostVersion();
                    Debug.WriteLine($"Host Version: {hostVersion}");
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"Error obteniendo HostVersion: {ex.Message}");
                }

                // Obtener versiones qbXML soportadas
                string[] supportedVersions = null;
                try
                {
                    dynamic rp = requestProcessor;
                    // The session ticket is passed so the processor reports versions for this
                    // session; a null result leaves supportedVersions null.
                    var versions = rp.GetQBXMLVersionsForSession(ticket);
                    if (versions != null)
                    {
                        // Each element is converted with ToString, so the array holds strings
                        // whatever element type the processor returns.
                        supportedVersions = new string[versions.Length];
                        for (int i = 0; i < versions.Length; i++)
                        {
                            supportedVersions[i] = versions[i].ToString();
                        }
                        Debug.WriteLine($"Versiones qbXML soportadas: {string.Join(", ", supportedVersions)}");
                    }
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"Error obteniendo QBXMLVersionsForSession: {ex.Message}");
                }

                // Determinar la versión preferida
                string preferredVersion = DeterminePreferredQBXMLVersion(supportedVersions, hostVersion);

                // An object is returned even when both queries failed; its preferred version then
                // comes from the host table or the configured value.
                return new QuickBooksVersionInfo
                {
                    HostVersion = hostVersion,
                    SupportedQBXMLVersions = supportedVersions,
                    PreferredQBXMLVersion = preferredVersion
                };
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error obteniendo información de versión: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Determina la versión qbXML preferida basada en las versiones soportadas
        /// </summary>
        private static string DeterminePreferredQBXMLVersion(string[] supportedVersions, string hostVersion)
        {
            try
            {
                // Sorting uses parsed Version values, not text: for {"2.0", "13.0", "16.0"} string
                // ordering would put "2.0" highest, while Version ordering puts 16.0 first, so
                // "16.0" is chosen.
                if (supportedVersions != null && supportedVersions.Length > 0)
                {
                    // Ordenar versiones y tomar la más alta
                    var sortedVersions = supportedVersions
                        .Where(v => !string.IsNullOrEmpty(v))
                        .OrderByDescending(v => ParseVersion(v))
                        .ToArray();

                    // Null and empty entries are filtered out first, so an array holding only such
                    // entries falls through to the host-based fallback.
                    if (sortedVersions.Length > 0)
                    {
                        var preferred = sortedVersions[0];
                        Debug.WriteLine($"Versión qbXML preferida seleccionada: {preferred}");
                        return preferred;
                    }
                }

                // Fallback: determinar por versión del host
                if (!string.IsNullOrEmpty(hostVersion))
                {
                    var fallbackVersion = GetFallbackVersionFromHost(hostVersion);
                    Debug.WriteLine($"Usando versión fallback basada en host {hostVersion}: {fallbackVersion}");
                    return fallbackVersion;
                }

                // Reached when there are no usable supported versions and no host version string.
                Debug.WriteLine($"Usando versión fallback de configuración: {qbXmlVersionFallback}");
                return qbXmlVersionFallback;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error determinando versión preferida: {ex.Message}");
                return qbXmlVersionFallback;
            }
        }

        /// <summary>
        /// Parsea una versión de texto a un objeto comparable
        /// </summary>
        private static Version ParseVersion(string version)
        {
            // Version.TryParse needs at least major and minor parts, so "16.0" parses directly to
            // 16.0, while a bare "16" fails and, having no dot, ends as 0.0.
            try
            {
                // Intentar parsear directamente
                if (Version.TryParse(version, out var result))
                    return result;

                // Si no tiene formato estándar, agregar .0 si es necesario
                if (version.Contains(".") && !version.EndsWith(".0"))
                {
                    // A dotted string that failed TryParse gets ".0" appended; if Version.Parse
                    // still rejects it, the catch below returns 0.0, which sorts such entries last
                    // in the descending order.
                    return Version.Parse($"{version}.0");
                }

                // Fallback a versión mínima
                return new Version(0, 0);
            }
            catch
            {
                // Any exception from parsing, including a null input reaching Contains, yields 0.0
                // instead of breaking the sort.
                return new Version(0, 0);
            }
        }

        /// <summary>
        /// Obtiene una versión qbXML basada en la versión del host QuickBooks
        /// </summary>
        private static string GetFallbackVersionFromHost(string hostVersion)
        {
            try
            {
                // Thresholds are checked from newest down, so the first one met wins: "2023.5"
                // parses to 2023.5, fails the 2024.0 test and returns "15.0". A parsed value below
                // 2019.0 returns "13.0". A string TryParse rejects, such as a bare "2024" with no
                // minor part, skips the table and returns the configured fallback.
                if (Version.TryParse(hostVersion, out var version))
                {
                    // QuickBooks Desktop 2024 y superior → qbXML 16.0
                    if (version >= new Version(2024, 0))
                        return "16.0";
                    
                    // QuickBooks Desktop 2023 → qbXML 15.0
                    if (version >= new Version(2023, 0))
                        return "15.0";
                    
                    // QuickBooks Desktop 2022 → qbXML 14.0
                    if (version >= new Version(2022, 0))
                        return "14.0";
                    
                    // QuickBooks Desktop 2021 → qbXML 13.0
                    if (version >= new Version(2021, 0))
                        return "13.0";

                    // QuickBooks Desktop 2020 → qbXML 12.0
                    if (version >= new Version(2020, 0))
                        return "12.0";

                    // QuickBooks Desktop 2019 → qbXML 11.0
                    if (version >= new Version(2019, 0))
                        return "11.0";
                    
                    // Versiones anteriores → qbXML 13.0 conservador
                    return "13.0";
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error parseando host version {hostVersion}: {ex.Message}");
            }

            // Fallback final del App.config
            return qbXmlVersionFallback;
        }

        /// <summary>
        /// Limpia la conexión temporal y libera recursos
        /// </summary>
        private static void CleanupTemporaryConnection(object requestProcessor, string ticket)
        {
            try
            {
                // The session is ended before the connection is closed, and each step has its own
                // try, so a failure in one still lets the next run.
                if (requestProcessor != null)
                {
                    // Cerrar sesión si existe el ticket
                    if (!string.IsNullOrEmpty(ticket))
                    {
                        try
                        {
                            dynamic rp = requestProcessor;
                            rp.EndSession(ticket);
                            Debug.WriteLine("Sesión temporal cerrada");
                        }
                        catch (Exception ex)
                        {
                            Debug.WriteLine($"Error cerrando sesión: {ex.Message}");
                        }
                    }

                    // Cerrar conexión
                    try
                    {
                        dynamic rp = requestProcessor;
                        // Called even when the ticket was null, so a connection opened before a
                        // failed BeginSession is still closed; any error from this call is only
                        // logged.
                        rp.CloseConnection();
                        Debug.WriteLine("Conexión temporal cerrada");
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine($"Error cerrando conexión: {ex.Message}");
                    }

                    // Liberar COM si es posible
                    try
                    {
                        // If the object is not a COM object, ReleaseComObject throws
                        // ArgumentException, which is caught and logged here.
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(requestProcessor);
                        Debug.WriteLine("RequestProcessor liberado");
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine($"Error liberando RequestProcessor: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error en limpieza: {ex.Message}");
            }
        }
    }
}
