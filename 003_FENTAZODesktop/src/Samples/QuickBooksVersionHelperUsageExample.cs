/*
 * Console demonstrations of qbXML version detection. Each method prints a heading, calls
 * QuickBooksVersionHelper, QBXmlHelper or QBSDKManager, and writes what it gets back to the
 * console. Every example wraps its work in its own try/catch and prints only the exception
 * message, so no failure escapes to the caller. RunAllExamples calls them in a fixed order between
 * a timestamped banner and a closing line.
 */
using System;
using FENTAZO_Desktop.QBSDK;

namespace FENTAZO_Desktop.Samples
{
    /// <summary>
    /// Ejemplos de uso del QuickBooksVersionHelper
    /// Demuestra cómo usar la detección automática de versión en diferentes escenarios
    /// </summary>
    public class QuickBooksVersionHelperUsageExample
    {
        /// <summary>
        /// Ejemplo básico: Detectar versión y crear QBXmlHelper
        /// </summary>
        public static void BasicVersionDetection()
        {
            Console.WriteLine("=== EJEMPLO BÁSICO: DETECCIÓN DE VERSIÓN ===");
            
            try
            {
                // Método 1: Solo obtener la versión preferida
                var preferredVersion = QuickBooksVersionHelper.GetPreferredQBXMLVersion();
                // The detected version is printed as returned, with no check on its value.
                Console.WriteLine($"Versión qbXML detectada: {preferredVersion}");

                // Método 2: Crear QBXmlHelper (detecta automáticamente)
                var qbXmlHelper = new QBXmlHelper();
                
                // Generar un XML simple para verificar la versión
                var testXml = qbXmlHelper.CreateCompanyQuery();
                Console.WriteLine("XML generado con versión detectada:");
                // The XML from CreateCompanyQuery is printed verbatim so the version it carries
                // can be inspected by eye.
                Console.WriteLine(testXml);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error en detección básica: {ex.Message}");
            }
        }

        /// <summary>
        /// Ejemplo avanzado: Obtener información completa de versión
        /// </summary>
        public static void DetailedVersionDetection()
        {
            Console.WriteLine("\n=== EJEMPLO AVANZADO: INFORMACIÓN DETALLADA ===");
            
            try
            {
                var versionInfo = QuickBooksVersionHelper.GetDetailedVersionInfo();
                
                // The info object can be null and is tested first; the supported-versions list is
                // tested separately before it is joined.
                if (versionInfo != null)
                {
                    Console.WriteLine("Información de Versión de QuickBooks:");
                    Console.WriteLine($"  Host Version: {versionInfo.HostVersion}");
                    Console.WriteLine($"  QBXML Preferida: {versionInfo.PreferredQBXMLVersion}");
                    
                    if (versionInfo.SupportedQBXMLVersions != null)
                    {
                        Console.WriteLine($"  Versiones Soportadas: {string.Join(", ", versionInfo.SupportedQBXMLVersions)}");
                    }
                    
                    // The summary line relies on the info object's ToString.
                    Console.WriteLine($"  Resumen: {versionInfo}");
                }
                else
                {
                    Console.WriteLine("No se pudo obtener información de versión");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error en detección detallada: {ex.Message}");
            }
        }

        /// <summary>
        /// Ejemplo de integración completa con QBSDKManager
        /// </summary>
        public static void IntegrationWithQBSDKManager()
        {
            Console.WriteLine("\n=== EJEMPLO DE INTEGRACIÓN: CON QBSDKMANAGER ===");
            
            try
            {
                // The using block disposes the manager even when Connect or TestQuery throws, and
                // the catch below still receives the exception.
                using (var qbManager = new QBSDKManager())
                {
                    Console.WriteLine("QBSDKManager creado - versión detectada automáticamente");
                    
                    // Conectar y probar con la versión detectada
                    bool connectionSuccess = qbManager.Connect();
                    
                    // TestQuery runs only after Connect reports success; a false result just
                    // prints a message.
                    if (connectionSuccess)
                    {
                        Console.WriteLine("Conexión exitosa con QuickBooks");
                        
                        // Realizar consulta con la versión detectada
                        var companyInfo = qbManager.TestQuery();
                        Console.WriteLine("Información de la compañía:");
                        Console.WriteLine(companyInfo);
                    }
                    else
                    {
                        Console.WriteLine("No se pudo conectar a QuickBooks");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error en integración: {ex.Message}");
            }
        }

        /// <summary>
        /// Ejemplo de testing: Refresh de versión
        /// </summary>
        public static void TestingWithRefresh()
        {
            Console.WriteLine("\n=== EJEMPLO DE TESTING: REFRESH DE VERSIÓN ===");
            
            try
            {
                // Primera detección
                Console.WriteLine("Primera detección:");
                var version1 = QuickBooksVersionHelper.GetPreferredQBXMLVersion();
                Console.WriteLine($"Versión 1: {version1}");

                // Clear cache y nueva detección
                Console.WriteLine("\nLimpiando cache y forzando nueva detección:");
                // The version is read before and after QBXmlHelper.RefreshQBXMLVersion, and the
                // last line only prints whether the two strings are equal.
                QBXmlHelper.RefreshQBXMLVersion();
                
                // Nueva detección
                var version2 = QuickBooksVersionHelper.GetPreferredQBXMLVersion();
                Console.WriteLine($"Versión 2: {version2}");
                Console.WriteLine($"Versiones iguales: {version1 == version2}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error en testing: {ex.Message}");
            }
        }

        /// <summary>
        /// Ejemplo de manejo de errores
        /// </summary>
        public static void ErrorHandlingExample()
        {
            Console.WriteLine("\n=== EJEMPLO DE MANEJO DE ERRORES ===");
            
            try
            {
                Console.WriteLine("Intentando detección con QuickBooks cerrado...");
                
                var version = QuickBooksVersionHelper.GetPreferredQBXMLVersion();
                Console.WriteLine($"Versión obtenida (debería ser fallback): {version}");

                // Verificar fallback
                string expectedFallback = System.Configuration.ConfigurationManager.AppSettings["QbXmlVersion"] ?? "16.0";
                Console.WriteLine($"Versión de fallback configurada: {expectedFallback}");
                Console.WriteLine($"Se usó fallback: {version == expectedFallback}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error manejado correctamente: {ex.Message}");
            }
        }

        /// <summary>
        /// Comparación de performance: Detección automática vs configuración fija
        /// </summary>
        public static void PerformanceComparison()
        {
            Console.WriteLine("\n=== EJEMPLO DE PERFORMANCE ===");
            
            try
            {
                var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                
                // Medir detección automática
                var autoVersion = QuickBooksVersionHelper.GetPreferredQBXMLVersion();
                stopwatch.Stop();
                // Saved before Restart, because Restart resets ElapsedMilliseconds for the second
                // measurement.
                long autoElapsed = stopwatch.ElapsedMilliseconds;
                
                Console.WriteLine($"Detección automática:");
                Console.WriteLine($"  Versión: {autoVersion}");
                Console.WriteLine($"  Tiempo: {stopwatch.ElapsedMilliseconds}ms");
                
                // Medir configuración fija
                stopwatch.Restart();
                string fixedVersion = System.Configuration.ConfigurationManager.AppSettings["QbXmlVersion"] ?? "16.0";
                stopwatch.Stop();
                
                Console.WriteLine($"\nConfiguración fija:");
                Console.WriteLine($"  Versión: {fixedVersion}");
                Console.WriteLine($"  Tiempo: {stopwatch.ElapsedMilliseconds}ms");

                // Difference of two whole-millisecond readings; with such coarse timing it can be
                // zero or negative.
                Console.WriteLine($"\nOverhead de detección: {autoElapsed - stopwatch.ElapsedMilliseconds}ms");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error en comparación de performance: {ex.Message}");
            }
        }

        /// <summary>
        /// Ejecuta todos los ejemplos
        /// </summary>
        public static void RunAllExamples()
        {
            Console.WriteLine("=== EJEMPLOS DE USO DE QUICKBOOKSVERSIONHELPER ===");
            Console.WriteLine("Fecha: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            Console.WriteLine("================================================\n");

            // Because each example catches its own exceptions, a failure in one does not stop the
            // ones after it.
            BasicVersionDetection();
            DetailedVersionDetection();
            IntegrationWithQBSDKManager();
            TestingWithRefresh();
            ErrorHandlingExample();
            PerformanceComparison();

            Console.WriteLine("\n=== FIN DE EJEMPLOS ===");
        }
    }
}
