/*
 * Manages one session with QuickBooks Desktop through a COM request processor that is created
 * late-bound and called through dynamic, so every SDK call is resolved only at run time. Connect
 * resolves a processor type from an ordered list of ProgIDs, opens a connection and begins a
 * session, and only then sets the ticket and connected flag that ProcessRequest, TestQuery,
 * IteratorQuery and GetCurrentCompanyFilePath require. ProcessRequest checks the qbXML, runs the
 * COM call on a pool thread under a per-attempt timeout, and retries with exponential backoff when
 * ShouldRetry allows it. Successful responses are counted in lock-guarded totals. Disconnect,
 * ForceDisconnect and Dispose end the session and close the connection, while settings are read
 * once from appSettings in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace FENTAZO_Desktop.QBSDK
{
    /// <summary>
    /// Gestor principal para la integración con QuickBooks SDK
    /// Implementación siguiendo patrones de QbXmlConnector.cs
    /// </summary>
    public class QBSDKManager : IDisposable
    {
        /// <summary>
        /// Holds the COM processor created in Connect, or null before the first Connect and after
        /// ForceDisconnect. Because it is dynamic, a member the installed processor lacks shows up
        /// as a run-time exception, not a compile error.
        /// </summary>
        private dynamic requestProcessor;
        /// <summary>
        /// Session ticket returned by BeginSession. It is passed to ProcessRequest, EndSession,
        /// GetCurrentCompanyFileName and the iterator, and is reset to null whenever the session is
        /// torn down.
        /// </summary>
        private string ticket;
        /// <summary>
        /// Set to true only as the last step of a successful Connect, after the ticket is stored.
        /// It is the gate that every public query method checks first.
        /// </summary>
        private bool isConnected = false;
        /// <summary>
        /// Remembered after a successful ProgID lookup so ClearConnectionState can create a new
        /// processor without searching the ProgID list again.
        /// </summary>
        private Type requestProcessorType;
        
        // Helpers para QBXML
        private readonly QBXmlHelper xmlHelper;
        /// <summary>
        /// Receives the raw processor, the ticket and xmlHelper from IteratorQuery, so its calls do
        /// not pass through this class's ProcessRequest and are not counted in the totals below.
        /// </summary>
        private readonly QBIterator iterator;
        
        // Configuración
        private readonly string qbXmlVersion;
        /// <summary>
        /// Only the values 1 and 2 make Connect try OpenConnection2 with this value. Any other
        /// number goes straight to the classic OpenConnection.
        /// </summary>
        private readonly int qbConnectionType;
        /// <summary>
        /// Only appears in Connect's log lines.
        /// </summary>
        private readonly string qbCompanyFile;
        /// <summary>
        /// Total number of attempts ProcessRequest makes, counting the first one. With the default
        /// 3 the COM call runs at most three times. With 0 or less the loop body never runs.
        /// </summary>
        private readonly int maxRetries;
        /// <summary>
        /// Applied separately to each attempt, so with 3 attempts the worst case waits about three
        /// timeouts plus the backoff sleeps.
        /// </summary>
        private readonly int timeoutSeconds;
        /// <summary>
        /// Incremented only for attempts that return a non-empty response. Failed and retried
        /// attempts are not counted.
        /// </summary>
        private long totalRequestsProcessed = 0;
        /// <summary>
        /// Running sum of response string lengths, in characters, for the same successful attempts.
        /// </summary>
        private long totalResponseCharsProcessed = 0;
        /// <summary>
        /// Guards both counters, so the getters and RegisterMetrics see consistent 64-bit values
        /// even when requests run on other threads.
        /// </summary>
        private readonly object metricsLock = new object();

        /// <summary>
        /// A missing key falls back to its default (version 16.0, connection type 2, empty company
        /// file, 3 attempts, 30 seconds).
        /// </summary>
        public QBSDKManager()
        {
            xmlHelper = new QBXmlHelper();
            iterator = new QBIterator();

            // Cargar configuración
            qbXmlVersion = ConfigurationManager.AppSettings["QbXmlVersion"] ?? "16.0";
            // int.Parse throws on a non-numeric value, so a malformed setting makes construction
            // fail. The ?? default covers only a key that is absent.
            qbConnectionType = int.Parse(ConfigurationManager.AppSettings["QbConnectionType"] ?? "2");
            qbCompanyFile = ConfigurationManager.AppSettings["QbCompanyFile"] ?? "";
            maxRetries = int.Parse(ConfigurationManager.AppSettings["MaxRetries"] ?? "3");
            timeoutSeconds = int.Parse(ConfigurationManager.AppSettings["TimeoutSeconds"] ?? "30");
        }

        /// <summary>
        /// Establece conexión con QuickBooks Desktop siguiendo el patrón probado de QbXmlConnector.cs
        /// </summary>
        /// <returns>True si la conexión es exitosa</returns>
        public bool Connect()
        {
            try
            {
                // Si ya está conectado, retornar true
                if (isConnected)
                {
                    // Returns at once when the flag is set, without checking that the processor or
                    // session is still usable.
                    FileLogger.Debug("QBSDKManager.Connect() - Ya está conectado, retornando true");
                    return true;
                }

                // CRÍTICO: Forzar desconexión de conexiones previas para evitar conflictos
                ForceDisconnect();

                // The ForceDisconnect call above runs while isConnected is false, so it never
                // sends EndSession from here. Its effect is to release any processor left by an
                // earlier failed attempt, clear the ticket, and wait 200 ms before a new object is
                // created.
                FileLogger.Debug("=== INICIANDO CONEXIÓN A QUICKBOOKS ===");
                FileLogger.Debug("Siguiendo implementación probada de QbXmlConnector.cs...");
                Debug.WriteLine("=== INICIANDO CONEXIÓN A QUICKBOOKS ===");
                Debug.WriteLine("Siguiendo implementación probada de QbXmlConnector.cs...");

                // PASO 1: Crear RequestProcessor usando ProgID (igual que conector probado)
                Debug.WriteLine("PASO 1: Creando RequestProcessor...");
                FileLogger.Debug("PASO 1: Creando RequestProcessor...");
                
                // Orden de intentos según el conector exitoso
                string[] progIds = {
                    "QBXMLRP2.RequestProcessor",
                    "QBXMLRP2.RequestProcessor.1", 
                    "QBXMLRP2.RequestProcessor.2",
                    "QBXMLRP.RequestProcessor"
                };

                // type stays null until a ProgID resolves. The first entry in progIds that
                // resolves wins, and the rest are not tried.
                Type type = null;
                string successfulProgId = null;
                
                foreach (string progId in progIds)
                {
                    try
                    {
                        Debug.WriteLine($"Intentando ProgID: {progId}");
                        FileLogger.Debug($"Intentando ProgID: {progId}");
                        // GetTypeFromProgID returns null for an unregistered ProgID rather than
                        // throwing, so most misses just fall through to the next entry. The catch
                        // handles any other failure.
                        type = Type.GetTypeFromProgID(progId);
                        if (type != null)
                        {
                            successfulProgId = progId;
                            Debug.WriteLine($"✅ ProgID encontrado: {progId}");
                            FileLogger.Info($"✅ ProgID encontrado: {progId}");
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine($"❌ ProgID {progId} falló: {ex.Message}");
                        FileLogger.Debug($"❌ ProgID {progId} falló: {ex.Message}");
                        continue;
                    }
                }

                // Without a registered processor, the stand-in (stubs/QBXMLRP2Stub) answers from the
                // company file that QB_STUB_COMPANY_FILE names.
                if (type == null && !string.IsNullOrEmpty(QBXMLRP2Stub.RequestProcessor.CompanyFile))
                {
                    type = typeof(QBXMLRP2Stub.RequestProcessor);
                    // successfulProgId then holds the type's full name, which is used only in log
                    // messages.
                    successfulProgId = type.FullName;
                }

                if (type == null)
                {
                    FileLogger.Error("No se pudo encontrar ningún RequestProcessor válido");
                    throw new QBConnectionException(
                        "No se pudo encontrar ningún RequestProcessor válido. Verifique que QuickBooks Desktop esté instalado correctamente.",
                        QBConnectionError.RequestProcessorNotFound);
                }

                requestProcessorType = type;
                // Creating the COM instance can throw, for example when the class cannot be
                // activated. That exception is not a QBConnectionException, so the outer catch
                // runs ForceDisconnect and wraps it as UnexpectedError.
                requestProcessor = Activator.CreateInstance(requestProcessorType);

                if (requestProcessor == null)
                {
                    FileLogger.Error("No se pudo crear instancia del RequestProcessor");
                    throw new QBConnectionException(
                        "No se pudo crear instancia del RequestProcessor.",
                        QBConnectionError.RequestProcessorNotFound);
                }
                
                Debug.WriteLine($"RequestProcessor creado exitosamente usando: {successfulProgId}");
                FileLogger.Info($"RequestProcessor creado exitosamente usando: {successfulProgId}");

                // PASO 2: Intentar abrir conexión (siguiendo patrón probado)
                Debug.WriteLine("PASO 2: Abriendo conexión...");
                Debug.WriteLine($"Configuración - CompanyFile: '{qbCompanyFile}', ConnectionType: {qbConnectionType}");
                FileLogger.Debug("PASO 2: Abriendo conexión...");
                FileLogger.Debug($"Configuración - CompanyFile: '{qbCompanyFile}', ConnectionType: {qbConnectionType}");
                
                // The two attempts run in order: OpenConnection2 when the configured type allows
                // it, then the classic call only if the first did not succeed.
                bool connectionOpened = false;
                
                try
                {
                    // Intentar OpenConnection2 primero si está configurado
                    if (qbConnectionType == 1 || qbConnectionType == 2)
                    {
                        connectionOpened = TryOpenConnection2(qbConnectionType);
                        if (connectionOpened)
                        {
                            Debug.WriteLine($"OpenConnection2 exitoso con tipo {qbConnectionType}");
                            FileLogger.Info($"OpenConnection2 exitoso con tipo {qbConnectionType}");
                        }
                    }
                    
                    // Si OpenConnection2 falló o no se usó, intentar OpenConnection clásico
                    if (!connectionOpened)
                    {
                        Debug.WriteLine("Intentando OpenConnection clásico como fallback...");
                        FileLogger.Debug("Intentando OpenConnection clásico como fallback...");
                        connectionOpened = TryOpenConnectionClassic();
                        if (connectionOpened)
                        {
                            Debug.WriteLine("OpenConnection clásico exitoso");
                            FileLogger.Info("OpenConnection clásico exitoso");
                        }
                    }
                    
                    if (!connectionOpened)
                    {
                        FileLogger.Error("No se pudo abrir conexión con QuickBooks usando ningún método disponible");
                        // This exception is caught by the catch just below and rewrapped. The
                        // caller therefore sees ConnectionFailed with the prefix "Error abriendo
                        // conexión:", and this one becomes the inner exception.
                        throw new QBConnectionException(
                            "No se pudo abrir conexión con QuickBooks usando ningún método disponible.",
                            QBConnectionError.ConnectionFailed);
                    }
                    
                    Debug.WriteLine("Conexión abierta exitosamente");
                    FileLogger.Info("Conexión abierta exitosamente");
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"Error abriendo conexión: {ex.Message}");
                    throw new QBConnectionException(
                        $"Error abriendo conexión: {ex.Message}",
                        QBConnectionError.ConnectionFailed, ex);
                }

                // PASO 3: Iniciar sesión (siguiendo patrón probado)
                Debug.WriteLine("PASO 3: Iniciando sesión...");
                FileLogger.Debug("PASO 3: Iniciando sesión...");
                
                try
                {
                    // An empty file name asks for the company file that QuickBooks currently has
                    // open.
                    string sessionTicket = requestProcessor.BeginSession("", 2);
                    
                    if (string.IsNullOrEmpty(sessionTicket))
                    {
                        FileLogger.Error("BeginSession retornó ticket vacío");
                        throw new QBConnectionException(
                            "BeginSession retornó ticket vacío",
                            QBConnectionError.SessionFailed);
                    }
                    
                    Debug.WriteLine($"Sesión iniciada exitosamente. Ticket: {sessionTicket}");
                    // Only the first 20 characters reach the file log. Math.Min keeps Substring in
                    // range for a shorter ticket.
                    FileLogger.Info($"Sesión iniciada exitosamente. Ticket: {sessionTicket.Substring(0, Math.Min(20, sessionTicket.Length))}...");
                    // The ticket is stored before the flag is set, so any failure above leaves the
                    // manager reporting not connected.
                    ticket = sessionTicket;
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"Error en BeginSession: {ex.Message}");
                    FileLogger.Error("Error en BeginSession", ex);
                    throw new QBConnectionException(
                        $"Error iniciando sesión: {ex.Message}",
                        QBConnectionError.SessionFailed, ex);
                }

                isConnected = true;
                Debug.WriteLine("=== CONEXIÓN COMPLETADA EXITOSAMENTE ===");
                Debug.WriteLine("Listo para procesar consultas qbXML");
                FileLogger.Info("=== CONEXIÓN COMPLETADA EXITOSAMENTE ===");
                FileLogger.Info("Listo para procesar consultas qbXML");
                FileLogger.Separator();
                return true;
            }
            catch (QBConnectionException)
            {
                // A QBConnectionException passes out unchanged without ForceDisconnect, so a
                // processor created in step 1 stays in the field. The next Connect call's
                // ForceDisconnect releases it.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure releases the processor through ForceDisconnect before it is
                // wrapped as UnexpectedError.
                FileLogger.Error("Error inesperado al conectar con QuickBooks", ex);
                ForceDisconnect();
                throw new QBConnectionException(
                    $"Error inesperado al conectar: {ex.Message}",
                    QBConnectionError.UnexpectedError, ex);
            }
        }

        /// <summary>
        /// Intenta abrir conexión usando OpenConnection2
        /// </summary>
        private bool TryOpenConnection2(int connectionType)
        {
            // Reports failure as false instead of throwing, which lets Connect fall back to the
            // classic call. The filtered COM error code is logged at Debug level, while other COM
            // errors and non-COM exceptions are logged as warnings. All three branches return
            // false.
            try
            {
                Debug.WriteLine($"Intentando OpenConnection2 con tipo {connectionType}");
                FileLogger.Debug($"Intentando OpenConnection2 con tipo {connectionType}");
                // Intentar OpenConnection2 con parámetros correctos para el SDK de QuickBooks
                // Según la documentación del SDK: OpenConnection2(bstrAppID, bstrApplicationName, nConnectionType)
                requestProcessor.OpenConnection2("", "FENTAZO Desktop", connectionType);
                FileLogger.Debug($"OpenConnection2 exitoso con tipo {connectionType}");
                return true;
            }
            catch (COMException ex) when (ex.ErrorCode == -2147220433)
            {
                // Tipo de conexión no soportado
                Debug.WriteLine($"OpenConnection2 no soporta tipo {connectionType}: {ex.Message}");
                FileLogger.Debug($"OpenConnection2 no soporta tipo {connectionType}: {ex.Message}");
                return false;
            }
            catch (COMException ex)
            {
                Debug.WriteLine($"Error COM en OpenConnection2: {ex.Message}");
                FileLogger.Warning($"Error COM en OpenConnection2: {ex.Message}");
                return false;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Excepción inesperada en OpenConnection2: {ex.Message}");
                FileLogger.Warning($"Excepción inesperada en OpenConnection2: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Intenta abrir conexión usando OpenConnection (método clásico)
        /// </summary>
        private bool TryOpenConnectionClassic()
        {
            // Any exception, including one raised because the late-bound member does not exist on
            // this processor, becomes false. Connect then treats the connection as failed.
            try
            {
                Debug.WriteLine("Intentando OpenConnection (clásico)");
                FileLogger.Debug("Intentando OpenConnection (clásico)");
                // OpenConnection puede no existir en todas las versiones
                requestProcessor.OpenConnection("", "FENTAZO Desktop");
                FileLogger.Debug("OpenConnection (clásico) exitoso");
                return true;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"OpenConnection (clásico) no disponible o falló: {ex.Message}");
                FileLogger.Debug($"OpenConnection (clásico) no disponible o falló: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Fuerza desconexión de conexiones previas para evitar conflictos (siguiendo patrón probado)
        /// </summary>
        private void ForceDisconnect()
        {
            try
            {
                Debug.WriteLine("Forzando cierre de conexiones previas...");
                
                // The SDK calls are attempted only when a ticket exists. Each is wrapped on its
                // own, so a failed EndSession still lets CloseConnection run. EndSession itself is
                // sent only while isConnected is true.
                if (requestProcessor != null && !string.IsNullOrEmpty(ticket))
                {
                    try
                    {
                        // Intentar cerrar sesión previa
                        if (isConnected)
                        {
                            requestProcessor.EndSession(ticket);
                            Debug.WriteLine("Sesión terminada en ForceDisconnect");
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine($"Advertencia terminando sesión: {ex.Message}");
                    }

                    try
                    {
                        // Intentar cerrar conexión previa
                        requestProcessor.CloseConnection();
                        Debug.WriteLine("Conexión cerrada en ForceDisconnect");
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine($"Advertencia cerrando conexión: {ex.Message}");
                    }
                }

                // Limpiar variables locales
                ticket = null;
                isConnected = false;

                if (requestProcessor != null)
                {
                    try
                    {
                        // ReleaseComObject drops this wrapper's reference to the COM object. The
                        // finally nulls the field whether or not the release succeeded.
                        Marshal.ReleaseComObject(requestProcessor);
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine($"Advertencia liberando COM object: {ex.Message}");
                    }
                    finally
                    {
                        requestProcessor = null;
                    }
                }

                // Pausa para asegurar limpieza completa
                System.Threading.Thread.Sleep(200);
                Debug.WriteLine("ForceDisconnect completado");
            }
            catch (Exception ex)
            {
                // This path resets the same three fields but does not call ReleaseComObject.
                // Failures here are written only to Debug output, not to FileLogger.
                Debug.WriteLine($"Error crítico en ForceDisconnect: {ex.Message}");
                // Forzar limpieza de variables incluso si hay errores
                ticket = null;
                isConnected = false;
                requestProcessor = null;
            }
        }

        /// <summary>
        /// Cierra la conexión con QuickBooks Desktop siguiendo el patrón probado de QbXmlConnector.cs
        /// </summary>
        public void Disconnect()
        {
            try
            {
                // Does nothing unless the flag, the processor and the ticket are all present. A
                // half-built state left by a failed Connect is therefore not touched here.
                if (!isConnected || requestProcessor == null || string.IsNullOrEmpty(ticket))
                {
                    Debug.WriteLine("No hay conexión activa para cerrar");
                    FileLogger.Debug("Disconnect() - No hay conexión activa para cerrar");
                    return;
                }

                Debug.WriteLine("=== CERRANDO CONEXIÓN DE QUICKBOOKS ===");
                FileLogger.Debug("=== CERRANDO CONEXIÓN DE QUICKBOOKS ===");

                // PASO 1: Terminar sesión (siguiendo patrón probado)
                try
                {
                    Debug.WriteLine("PASO 1: Terminando sesión...");
                    FileLogger.Debug("PASO 1: Terminando sesión...");
                    // A failed EndSession is logged as a warning, and CloseConnection is still
                    // attempted afterwards.
                    requestProcessor.EndSession(ticket);
                    Debug.WriteLine("Sesión terminada exitosamente");
                    FileLogger.Info("Sesión terminada exitosamente");
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"Advertencia terminando sesión: {ex.Message}");
                    FileLogger.Warning($"Advertencia terminando sesión: {ex.Message}");
                }

                // PASO 2: Cerrar conexión (siguiendo patrón probado)
                try
                {
                    Debug.WriteLine("PASO 2: Cerrando conexión...");
                    FileLogger.Debug("PASO 2: Cerrando conexión...");
                    requestProcessor.CloseConnection();
                    Debug.WriteLine("Conexión cerrada exitosamente");
                    FileLogger.Info("Conexión cerrada exitosamente");
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"Error cerrando conexión: {ex.Message}");
                    FileLogger.Error($"Error cerrando conexión: {ex.Message}");
                }

                // The ticket and flag are cleared even if both SDK calls failed. requestProcessor
                // is kept, so the same COM object stays referenced until a later ForceDisconnect
                // releases it.
                ticket = null;
                isConnected = false;
                Debug.WriteLine("=== CONEXIÓN CERRADA EXITOSAMENTE ===");
                FileLogger.Info("=== CONEXIÓN CERRADA EXITOSAMENTE ===");
                FileLogger.Separator();
            }
            catch (QBConnectionException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Unexpected failures also clear the ticket and flag before being rethrown as
                // UnexpectedError, so the manager never stays marked connected after an error
                // here.
                Debug.WriteLine($"Error inesperado al desconectar: {ex.Message}");
                // Forzar limpieza de variables incluso si hay errores
                ticket = null;
                isConnected = false;
                throw new QBConnectionException(
                    $"Error inesperado al desconectar: {ex.Message}",
                    QBConnectionError.UnexpectedError, ex);
            }
        }

        /// <summary>
        /// Método agresivo para limpiar el estado de conexión cuando hay "session already begun"
        /// </summary>
        public void ClearConnectionState()
        {
            try
            {
                // ForceDisconnect nulls requestProcessor on both its paths, so the recreation
                // branch below always runs.
                Debug.WriteLine("Limpiando estado completo de conexión...");
                
                // Forzar limpieza completa sin intentar comunicarse con QuickBooks
                ForceDisconnect();
                
                // Recrear RequestProcessor si es necesario
                if (requestProcessor == null)
                {
                    // The new instance has no open connection or session and isConnected stays
                    // false. Connect must still be called, and its own ForceDisconnect releases
                    // this instance before creating another.
                    Debug.WriteLine("Recreando RequestProcessor después de limpieza completa");
                    // Usar el Type que guardamos o intentar cargarlo dinámicamente
                    if (requestProcessorType != null)
                    {
                        requestProcessor = Activator.CreateInstance(requestProcessorType);
                        Debug.WriteLine("RequestProcessor recreado exitosamente");
                    }
                    else
                    {
                        // Fallback: buscar el tipo nuevamente
                        requestProcessorType = Type.GetTypeFromProgID("QBXMLRP2.RequestProcessor");
                        if (requestProcessorType != null)
                        {
                            requestProcessor = Activator.CreateInstance(requestProcessorType);
                            Debug.WriteLine("RequestProcessor recreado exitosamente");
                        }
                    }
                }
                
                // Pausa para asegurar limpieza completa
                System.Threading.Thread.Sleep(500);
                
                Debug.WriteLine("Estado de conexión limpiado completamente");
            }
            catch (Exception ex)
            {
                // Errors are swallowed, so a caller cannot tell whether the processor was
                // recreated.
                Debug.WriteLine($"Error limpiando estado: {ex.Message}");
            }
        }

        /// <summary>
        /// Realiza una consulta de prueba para verificar la conexión y configuración
        /// </summary>
        /// <returns>Información de la empresa en formato XML</returns>
        public string TestQuery()
        {
            // Throws InvalidOperationException rather than QBConnectionException when not
            // connected, so callers must handle both types. The request is built by xmlHelper,
            // sent through ProcessRequest with its retries, and parsed back by xmlHelper.
            if (!isConnected)
                throw new InvalidOperationException("No hay conexión activa con QuickBooks");

            string requestXml = xmlHelper.CreateCompanyQuery();
            string response = ProcessRequest(requestXml);
            return xmlHelper.ParseCompanyQueryResponse(response);
        }

        /// <summary>
        /// Realiza una consulta usando el Iterator estándar de QuickBooks
        /// Usa ExecuteIteratorQuery del QBIterator
        /// </summary>
        public List<string> IteratorQuery()
        {
            if (!isConnected)
                throw new InvalidOperationException("No hay conexión activa con QuickBooks");

            // Passes the raw processor and ticket, so this path does not use ProcessRequest's
            // validation or metrics.
            return iterator.ExecuteIteratorQuery(requestProcessor, ticket, xmlHelper);
        }

        /// <summary>
        /// Procesa una solicitud qbXML con QuickBooks y retorna la respuesta
        /// Incluye reintentos y manejo robusto de errores
        /// </summary>
        /// <param name="requestXml">XML de solicitud qbXML</param>
        /// <returns>XML de respuesta de QuickBooks</returns>
        public string ProcessRequest(string requestXml)
        {
            // Checks both the flag and the processor, because after Disconnect the processor can
            // still be set while the flag is false.
            if (!isConnected || requestProcessor == null)
            {
                FileLogger.Error("ProcessRequest() - No hay conexión activa con QuickBooks");
                throw new QBConnectionException(
                    "No hay conexión activa con QuickBooks",
                    QBConnectionError.ConnectionFailed);
            }

            if (string.IsNullOrEmpty(requestXml))
            {
                FileLogger.Error("ProcessRequest() - La solicitud qbXML no puede estar vacía");
                throw new QBConnectionException(
                    "La solicitud qbXML no puede estar vacía",
                    QBConnectionError.InvalidRequest);
            }

            // Validar formato básico del XML
            if (!requestXml.Trim().StartsWith("<?xml") || !requestXml.Contains("<QBXML>"))
            {
                FileLogger.Error("ProcessRequest() - El formato del XML qbXML no es válido");
                throw new QBConnectionException(
                    "El formato del XML qbXML no es válido",
                    QBConnectionError.InvalidRequest);
            }

            int attempt = 0;
            Exception lastException = null;
            // Both values are parsed once, before the loop, and are used only to build log
            // messages.
            string requestType = ExtractRequestType(requestXml);
            string requestDetails = ExtractRequestDetails(requestXml);

            // Every path inside the loop either returns or throws once attempt reaches maxRetries,
            // so the loop exits normally only when maxRetries is 0 or less.
            while (attempt < maxRetries)
            {
                try
                {
                    var stopWatch = Stopwatch.StartNew();
                    int currentAttempt = attempt + 1;
                    var context = $"[{requestType}] {requestDetails}";
                    Debug.WriteLine($"Procesando solicitud qbXML (intento {currentAttempt}/{maxRetries}) - {context}");
                    FileLogger.Info($"Paso QuickBooks: consultando {requestType} (intento {currentAttempt}/{maxRetries}, timeout {timeoutSeconds}s). Detalle: {requestDetails}");

                    // Procesar solicitud usando ProcessRequest del SDK de QuickBooks (métodos dinámicos)
                    var processTask = Task.Run(() =>
                        (string)requestProcessor.ProcessRequest(ticket, requestXml)
                    );

                    // On timeout the TimeoutException is caught below. Its message contains
                    // "timeout", so ShouldRetry allows another attempt.
                    if (!processTask.Wait(TimeSpan.FromSeconds(timeoutSeconds)))
                    {
                        throw new TimeoutException(
                            $"Timeout de {timeoutSeconds}s en {requestType}");
                    }

                    // A fault inside the COM call surfaces from Wait as an AggregateException. The
                    // exception caught below and checked by ShouldRetry is therefore that wrapper,
                    // not the original COM exception.
                    string responseXml = processTask.Result;

                    if (string.IsNullOrEmpty(responseXml))
                    {
                        FileLogger.Error("ProcessRequest() - QuickBooks retornó una respuesta vacía");
                        // An empty response is never retried, because QBConnectionException is
                        // rethrown unchanged by the first catch.
                        throw new QBConnectionException(
                            "QuickBooks retornó una respuesta vacía",
                            QBConnectionError.UnexpectedError);
                    }

                    stopWatch.Stop();
                    // Metrics are recorded only here, after a non-empty response. The totals then
                    // reflect answered requests only.
                    RegisterMetrics(responseXml.Length);
                    Debug.WriteLine($"Solicitud procesada exitosamente en {stopWatch.ElapsedMilliseconds}ms ({requestType})");

                    FileLogger.Info($"Paso QuickBooks completado: {requestType}. Respuesta: {responseXml.Length} caracteres en {stopWatch.ElapsedMilliseconds}ms. Totales sesión: solicitudes={TotalRequestsProcessed}, chars={TotalResponseCharsProcessed}");

                    return responseXml;
                }
                catch (QBConnectionException)
                {
                    // Every QBConnectionException, including the empty-response case above, ends
                    // the loop without another attempt.
                    throw;
                }
                catch (Exception ex)
                {
                    lastException = ex;
                    // attempt is incremented before the checks, so it counts failures so far. A
                    // non-retryable error ends processing after a single call.
                    attempt++;

                    Debug.WriteLine($"Error en intento {attempt}: {ex.Message}");
                    FileLogger.Warning($"Error en intento {attempt}/{maxRetries}: {ex.Message}");

                    // Verificar si debemos reintentar
                    if (!ShouldRetry(ex))
                    {
                        FileLogger.Error("Error irrecuperable procesando solicitud", ex);
                        throw new QBConnectionException(
                            $"Error irrecuperable procesando solicitud: {ex.Message}",
                            QBConnectionError.UnexpectedError, ex);
                    }

                    // With maxRetries 3, the third failure throws here, so backoff sleeps happen
                    // only after the first and second failures.
                    if (attempt >= maxRetries)
                    {
                        FileLogger.Error($"Error procesando solicitud después de {maxRetries} intentos", ex);
                        throw new QBConnectionException(
                            $"Error procesando solicitud después de {maxRetries} intentos: {ex.Message}",
                            QBConnectionError.UnexpectedError, ex);
                    }

                    // Esperar antes del siguiente intento
                    int delayMs = (int)(1000 * Math.Pow(2, attempt - 1) + new Random().Next(100, 500));
                    Debug.WriteLine($"Esperando {delayMs}ms antes del siguiente intento");
                    FileLogger.Debug($"Esperando {delayMs}ms antes del siguiente intento");
                    // The sleep blocks the calling thread for the whole backoff.
                    System.Threading.Thread.Sleep(delayMs);
                }
            }

            // Reached only when maxRetries is 0 or less. The loop never ran, so lastException is
            // null and no request was sent.
            throw new QBConnectionException(
                $"Error procesando solicitud después de {maxRetries} intentos",
                QBConnectionError.UnexpectedError, lastException);
        }

        #region Private Methods

        public long TotalRequestsProcessed
        {
            get
            {
                lock (metricsLock)
                {
                    // Reading under the lock keeps the 64-bit value consistent with concurrent
                    // increments in RegisterMetrics.
                    return totalRequestsProcessed;
                }
            }
        }

        public long TotalResponseCharsProcessed
        {
            get
            {
                lock (metricsLock)
                {
                    return totalResponseCharsProcessed;
                }
            }
        }

        private void RegisterMetrics(int responseChars)
        {
            lock (metricsLock)
            {
                totalRequestsProcessed++;
                // The counter and the sum change together under one lock, so a reader never sees
                // one updated without the other.
                totalResponseCharsProcessed += Math.Max(0, responseChars);
            }
        }

        private static string ExtractRequestType(string requestXml)
        {
            try
            {
                var xmlDoc = new System.Xml.XmlDocument();
                xmlDoc.LoadXml(requestXml);
                // The XPath picks the first element under QBXMLMsgsRq, which is the request
                // itself. With <QBXMLMsgsRq><InvoiceQueryRq requestID="1">…, the result is
                // "InvoiceQueryRq". Only the first request is named when several are present.
                var requestNode = xmlDoc.SelectSingleNode("//QBXMLMsgsRq/*");
                if (requestNode != null)
                {
                    return requestNode.Name;
                }
            }
            catch
            {
                // Ignorar errores de parseo del tipo de solicitud
            }

            // Returned both for XML that does not parse and for a document with no QBXMLMsgsRq
            // child.
            return "SolicitudDesconocida";
        }

        /// <summary>
        /// Builds a comma-joined summary from fields that are direct children of the request
        /// element. For a request with requestID="7" and MaxReturned 100, the result is
        /// "requestID=7, maxReturned=100".
        /// </summary>
        private static string ExtractRequestDetails(string requestXml)
        {
            try
            {
                var xmlDoc = new System.Xml.XmlDocument();
                xmlDoc.LoadXml(requestXml);
                var requestNode = xmlDoc.SelectSingleNode("//QBXMLMsgsRq/*");
                if (requestNode == null)
                {
                    // The three fallback texts differ. "Sin detalle" means no request element was
                    // found, "sin filtros específicos" means none of the listed fields is present,
                    // and "sin detalle legible" means the XML could not be parsed.
                    return "Sin detalle";
                }

                var parts = new List<string>();

                var requestId = requestNode.Attributes?["requestID"]?.Value;
                if (!string.IsNullOrWhiteSpace(requestId))
                {
                    parts.Add($"requestID={requestId}");
                }

                var fromDate = requestNode.SelectSingleNode("TxnDateRangeFilter/FromTxnDate")?.InnerText;
                var toDate = requestNode.SelectSingleNode("TxnDateRangeFilter/ToTxnDate")?.InnerText;
                // One bound is enough to add the entry, and a missing bound prints as empty. A
                // range with only a start value A appears as "rango=A..".
                if (!string.IsNullOrWhiteSpace(fromDate) || !string.IsNullOrWhiteSpace(toDate))
                {
                    parts.Add($"rango={fromDate}..{toDate}");
                }

                    var listIdNodes = requestNode.SelectNodes("ListID");
                    // Only the number of ListID elements is logged, not their values.
                    if (listIdNodes != null && listIdNodes.Count > 0)
                    {
                        parts.Add($"listIDs={listIdNodes.Count}");
                    }

                    var iterator = requestNode.Attributes?["iterator"]?.Value;
                    if (!string.IsNullOrWhiteSpace(iterator))
                    {
                        parts.Add($"iterator={iterator}");
                    }

                    var maxReturned = requestNode.SelectSingleNode("MaxReturned")?.InnerText;
                    if (!string.IsNullOrWhiteSpace(maxReturned))
                    {
                        parts.Add($"maxReturned={maxReturned}");
                    }

                    var txnId = requestNode.SelectSingleNode("TxnID")?.InnerText;
                    if (!string.IsNullOrWhiteSpace(txnId))
                    {
                        parts.Add($"txnID={txnId}");
                    }

                return parts.Count == 0 ? "sin filtros específicos" : string.Join(", ", parts);
            }
            catch
            {
                return "sin detalle legible";
            }
        }

        /// <summary>
        /// Determina si un error merece reintento
        /// </summary>
        private bool ShouldRetry(Exception ex)
        {
            // Matching is by substring on the lower-cased message. The non-retryable list is
            // checked first, so a message containing both "invalid" and "timeout" is not retried.
            // A message that matches neither list, such as "Server busy" with no blocked words, is
            // retried by the last two checks.
            string message = ex.Message.ToLower();

            // Errores que SÍ merecen reintento
            string[] retryableErrors = {
                "timeout",
                "connection lost",
                "temporarily unavailable",
                "busy",
                "locked",
                "network",
                "socket",
                "rpc"
            };

            // Errores que NO merecen reintento
            string[] nonRetryableErrors = {
                "access denied",
                "permission",
                "authentication",
                "invalid",
                "not found",
                "already exists",
                "version not supported"
            };

            // Any of these words stops retries, even when the message also contains a retryable
            // word.
            foreach (string nonRetryable in nonRetryableErrors)
            {
                if (message.Contains(nonRetryable))
                    return false;
            }

            foreach (string retryable in retryableErrors)
            {
                if (message.Contains(retryable))
                    return true;
            }

            // Por defecto, reintentar también los errores desconocidos
            return true;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Indica si hay una conexión activa con QuickBooks
        /// </summary>
        public bool IsConnected => isConnected;

        /// <summary>
        /// Versión de qbXML configurada
        /// </summary>
        public string QbXmlVersion => qbXmlVersion;

        #endregion

        #region Company File Path Methods

        /// <summary>
        /// Obtiene la ruta completa del archivo de QuickBooks actualmente abierto
        /// </summary>
        /// <returns>Ruta completa del archivo .qbw actual</returns>
        public string GetCurrentCompanyFilePath()
        {
            // The connection check sits outside the try, so it throws a plain
            // InvalidOperationException that is not wrapped.
            if (!isConnected || requestProcessor == null)
                throw new InvalidOperationException("No hay conexión activa con QuickBooks");

            try
            {
                Debug.WriteLine($"[QBSDKManager] Obteniendo ruta del archivo de QuickBooks...");

                // Usar GetCurrentCompanyFileName del SDK
                string companyFile = requestProcessor.GetCurrentCompanyFileName(ticket);

                if (string.IsNullOrEmpty(companyFile))
                {
                    // This exception is caught by the general catch below and becomes
                    // UnexpectedError, not CompanyFileNotFound.
                    throw new InvalidOperationException("QuickBooks no retornó una ruta de archivo válida");
                }

                Debug.WriteLine($"[QBSDKManager] QB Company File: {companyFile}");
                return companyFile;
            }
            catch (COMException ex)
            {
                // Only COM failures from the SDK call are reported as CompanyFileNotFound.
                Debug.WriteLine($"[QBSDKManager] Error COM obteniendo company file: {ex.Message}");
                throw new QBConnectionException(
                    $"Error obteniendo ruta de archivo de QuickBooks: {ex.Message}",
                    QBConnectionError.CompanyFileNotFound,
                    ex);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[QBSDKManager] Error obteniendo company file path: {ex.Message}");
                throw new QBConnectionException(
                    $"Error inesperado obteniendo ruta de archivo: {ex.Message}",
                    QBConnectionError.UnexpectedError,
                    ex);
            }
        }

        #endregion

        #region IDisposable Implementation

        public void Dispose()
        {
            // Delegates to Disconnect, so Dispose does nothing when no session is open. It can
            // throw QBConnectionException on an unexpected error. It does not call
            // ReleaseComObject or clear the processor field.
            Disconnect();
        }

        #endregion
    }
}
