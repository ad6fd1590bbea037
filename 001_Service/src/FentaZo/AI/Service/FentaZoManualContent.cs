/*
 * Supplies two fixed Spanish texts for the AI assistant: a markdown manual of App.config options,
 * per-tenant SQLite data, the main window layout, the menu flows for the 606, 607, 608 and IT-1
 * formats, cheque printing with its templates, and the global chat; and a one-line support
 * referral. Both come from parameterless static methods that keep no state. Each call therefore
 * returns the same literal, and the only way to change either text is to edit it here.
 */
namespace FentaZo.AI.Service;

/// <summary>Contenido del manual de configuración de FENTAZO Desktop para que el asistente pueda explicar al usuario cómo configurar e usar la aplicación.</summary>
internal static class FentaZoManualContent
{
    /// <summary>Devuelve el manual completo en texto, para inyectar como contexto al LLM cuando el usuario pregunta por configuración o uso de la aplicación.</summary>
    public static string GetManual()
    {
        // The raw string literal keeps every character between its delimiters. Because the closing
        // delimiter sits in column zero, no indentation is stripped. The two-space nesting of the
        // sidebar list items therefore reaches the caller unchanged, and so do the source file's
        // line endings. The text ends by telling the assistant that it does not invent steps
        // missing from this manual. A menu item, shortcut or configuration key not written here is
        // one the assistant has no text to explain. Names such as Ctrl+Shift+A, CheckTemplates and
        // the App.config keys should stay identical to the application when it changes.
        return """
# FENTAZO Desktop - Manual de configuración y uso

## Configuración general
- **App.config**: archivo de configuración en la raíz de la aplicación. Incluye: QuickBooks (QbXmlVersion, QbConnectionType, QbCompanyFile, MaxRetries, TimeoutSeconds), iteradores (IteratorMaxReturned, IteratorDelayMs), tema (DarkModeEnabled), PocketBase (PocketBaseUrl para login y licencia), y opciones del módulo AI (EnableAiModule, EnableAiDashboard, EnableGlobalAiChat, EnableAiProcessHelp, EnableAiDbInsight, AiServiceBaseUrl, AiServiceTimeoutSeconds, AiServiceProjectPath, AiServiceExecutablePath).
- **Configuración de empresa**: Menú lateral → CONFIGURACIÓN → Configuración Empresa. Permite gestionar empresas y la base de datos por tenant (cada empresa tiene su propia base SQLite).
- **Base de datos por tenant**: Los datos fiscales (formatos 606/607, plantillas de cheque, etc.) se guardan en una base SQLite por empresa; la ruta depende de la empresa seleccionada.

## Interfaz (ventana principal)
- **Estructura**: Sidebar (menú) a la izquierda; a la derecha: header (título de vista, estado QuickBooks, notificaciones, avatar), área de contenido dinámico, footer (versión qbXML, sistema operativo, base CheckPrint, ayuda, licencia, versión).
- **Menú lateral (Sidebar)**:
  - MENÚ PRINCIPAL: Inicio, Estado.
  - CONFIGURACIÓN: Configuración Empresa.
  - QUICKBOOKS SDK: Conexión (Conectar/Desconectar), Estado Conexión, Pruebas.
  - REPORTES Y FORMATOS: Dashboard 607, Dashboard 606, Formato 608, Impresión de cheques, IT-1 Consolidado, Generar 607, Generar 606, Historial, Configuración Reportes.
  - ASISTENTE: AI Assistant (abre la vista de Consultas AI y Dashboard AI).
  - Cambiar Tema (claro/oscuro).
- **Header**: Incluye botón "AI Chat" para abrir el chat global (drawer) desde cualquier vista. Atajo de teclado: Ctrl+Shift+A.

## Flujos principales
1. **Formato 606 (Compras)**: Conectar QuickBooks → Menú "Generar 606" o tarjeta Formato 606 en Inicio → ventana Formato 606 → generar período → validar resumen → exportar.
2. **Formato 607 (Ventas)**: Conectar QuickBooks → Menú "Generar 607" o tarjeta Formato 607 → consulta de facturas → validar NCF/ITBIS → exportar.
3. **Formato 608**: Menú "Formato 608" → ventana correspondiente.
4. **IT-1 Consolidado**: Menú "IT-1 Consolidado" o tarjeta IT-1 en Inicio.
5. **Dashboard AI**: Menú "AI Assistant" → pestaña "Dashboard AI". Usa datos agregados y contexto fiscal para proyección ITBIS, variación y riesgos.
6. **Chat global**: Botón "AI Chat" en el header o Ctrl+Shift+A. Drawer que se abre desde cualquier ventana; permite preguntas generales, consultas con resumen fiscal (period_summary o históricos) y preguntas sobre uso y configuración de la aplicación.

## Impresión de cheques y configuración
- **Dónde abrir**: Menú lateral, sección REPORTES Y FORMATOS → "Impresión de cheques" (ítem con icono de documento). Se abre la ventana de impresión de cheques (CheckPrintWindow).
- **Qué hace la ventana**: Consulta pagos tipo cheque desde QuickBooks. Permite filtrar por rango de fechas, proveedor y número de cheque. El usuario selecciona los cheques a imprimir y genera PDFs usando plantillas por banco que definen las posiciones (coordenadas) de cada campo en el cheque (beneficiario, monto, fecha, etc.).
- **Configuración de plantillas**:
  - Las plantillas se guardan en la base de datos del tenant en la tabla **CheckTemplates** (TemplateId, BankName, Description, BackgroundImagePath, TemplateJson). Cada plantilla define las coordenadas de los campos y opcionalmente una imagen de fondo del cheque.
  - **Editor de plantillas**: Desde la ventana de impresión de cheques se puede abrir el editor de plantillas (CheckTemplateEditorWindow). En el editor se crean o editan plantillas: se elige nombre/banco, tamaño de hoja (p. ej. página completa), se definen las posiciones de los campos (arrastrar y redimensionar) y se guarda. Las coordenadas se persisten en TemplateJson.
  - **CheckPrintHistory**: Por cada pago (PaymentTxnID) se registra cuántas veces se ha impreso y la última fecha; sirve para controlar reimpresiones.
- **Flujo recomendado**: Conectar QuickBooks → Abrir "Impresión de cheques" desde el menú → (primera vez) Crear o editar plantilla para el banco en el editor de plantillas → En la ventana de impresión, filtrar cheques por rango de fechas → Seleccionar los cheques → Imprimir (genera PDF con las coordenadas de la plantilla del banco seleccionado).

## Chat y módulo AI
- El chat global se abre con el botón "AI Chat" en el header o con Ctrl+Shift+A. Cierra con Esc o clic fuera del drawer.
- En el chat se puede elegir contexto: "Solo responder general", "Usar resumen fiscal del período actual" o "Usar históricos (últimos 6-12 meses)". Con resumen fiscal el asistente puede responder sobre facturas, ITBIS y datos agregados de la base.
- El asistente también puede responder preguntas sobre cómo configurar y usar la aplicación (este manual); no inventa pasos que no estén documentados aquí.
""";
    }

    /// <summary>
    /// Instrucción actualizable para referencir soporte cuando el usuario pida asistencia profesional.
    /// </summary>
    public static string GetSupportReferral()
    {
        // Unlike the manual, this is one plain line with no markdown or line breaks, naming a
        // provider, its services and a phone number. It can sit inside a longer instruction
        // without disturbing the surrounding formatting. Its accented letters and em dash need a
        // channel that keeps Unicode intact.
        return "Consultores Ejemplo y Asociados — consultoría, asesoría, entrenamiento y soporte técnico. Teléfono: (555) 010 00 00.";
    }
}
