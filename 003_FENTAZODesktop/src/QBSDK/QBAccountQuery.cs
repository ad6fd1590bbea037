/*
 * Retrieves the QuickBooks chart of accounts through a shared QBSDKManager and turns each returned
 * account into an AccountInfo object. Each direct query checks the connection, builds a fixed
 * qbXML AccountQueryRq string, sends it through ProcessRequest and hands the response text to
 * ParseAccountResponse, which reads every AccountRet element field by field. The active and
 * expense queries reuse the full query and filter the list in memory. AccountInfo derives its
 * Spanish labels and 606 classifications from AccountType and FullName by ordered keyword
 * matching, recomputed on each read. The tax flags and selections it also carries start empty or
 * false for callers to fill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace FENTAZO_Desktop.QBSDK
{
    /// <summary>
    /// Holds no state besides the manager, so every query makes a fresh round trip to QuickBooks
    /// and nothing is cached between calls.
    /// </summary>
    public class QBAccountQuery
    {
        /// <summary>
        /// Shared connection owner: every request goes through it, and its IsConnected flag gates
        /// each direct query.
        /// </summary>
        private QBSDKManager qbManager;

        public QBAccountQuery(QBSDKManager qbManager)
        {
            // Null is rejected here, so the query methods can call qbManager without checking it
            // first.
            this.qbManager = qbManager ?? throw new ArgumentNullException(nameof(qbManager));
        }

        /// <summary>
        /// Consulta todas las cuentas disponibles en QuickBooks
        /// </summary>
        /// <returns>Lista de cuentas con sus detalles</returns>
        public List<AccountInfo> QueryAllAccounts()
        {
            // The catch below also catches the InvalidOperationException thrown here and any parse
            // failure. Callers therefore always receive a plain Exception whose message starts
            // with 'Error consultando cuentas:' and whose InnerException holds the original error.
            try
            {
                if (!qbManager.IsConnected)
                {
                    throw new InvalidOperationException("No hay conexión activa con QuickBooks");
                }

                // The request asks for every account, active or inactive; IsActive filtering
                // happens afterwards, in QueryActiveAccounts and QueryExpenseAccounts.
                string requestRq = BuildAccountQueryRq();
                // Debug.WriteLine calls are compiled only into builds with DEBUG defined, so
                // release builds log neither the request nor the full response.
                System.Diagnostics.Debug.WriteLine("=== ACCOUNT QUERY START ===");
                System.Diagnostics.Debug.WriteLine("XML Request: " + requestRq);
                
                // ProcessRequest returns the raw qbXML reply as a string. The parser only looks
                // for AccountRet elements, so a reply holding none yields an empty list rather
                // than an error.
                string responseRs = qbManager.ProcessRequest(requestRq);
                System.Diagnostics.Debug.WriteLine("XML Response: " + responseRs);
                
                var cuentas = ParseAccountResponse(responseRs);
                System.Diagnostics.Debug.WriteLine($"Cuentas encontradas: {cuentas.Count}");
                
                return cuentas;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("Error en QueryAllAccounts: " + ex.Message);
                throw new Exception($"Error consultando cuentas: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Consulta cuentas por tipo específico
        /// </summary>
        /// <param name="accountType">Tipo de cuenta (ej: "EXPENSE", "ASSET", "LIABILITY")</param>
        /// <returns>Lista de cuentas de ese tipo</returns>
        public List<AccountInfo> QueryAccountsByType(string accountType)
        {
            try
            {
                // The connection is checked before the argument, so with no connection even an
                // empty type reports the connection error.
                if (!qbManager.IsConnected)
                {
                    throw new InvalidOperationException("No hay conexión activa con QuickBooks");
                }

                // IsNullOrEmpty lets a whitespace-only type through; it is escaped and sent as is.
                if (string.IsNullOrEmpty(accountType))
                {
                    throw new ArgumentException("AccountType no puede estar vacío");
                }

                // The type string goes into an AccountTypeFilter, so the filtering is done by
                // QuickBooks and the value must be one it accepts for AccountType.
                string requestRq = BuildAccountQueryRqByType(accountType);
                System.Diagnostics.Debug.WriteLine("=== ACCOUNT QUERY BY TYPE: " + accountType + " ===");
                System.Diagnostics.Debug.WriteLine("XML Request: " + requestRq);
                
                string responseRs = qbManager.ProcessRequest(requestRq);
                System.Diagnostics.Debug.WriteLine("XML Response: " + responseRs);
                
                var cuentas = ParseAccountResponse(responseRs);
                System.Diagnostics.Debug.WriteLine($"Cuentas del tipo {accountType} encontradas: {cuentas.Count}");
                
                return cuentas;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("Error en QueryAccountsByType: " + ex.Message);
                throw new Exception($"Error consultando cuentas por tipo: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Consulta cuentas activas únicamente
        /// </summary>
        /// <returns>Lista de cuentas activas</returns>
        public List<AccountInfo> QueryActiveAccounts()
        {
            try
            {
                // Any failure is already wrapped by QueryAllAccounts and is wrapped again here.
                // For example, a lost connection surfaces as 'Error consultando cuentas activas:
                // Error consultando cuentas: No hay conexión activa con QuickBooks'.
                var todasLasCuentas = QueryAllAccounts();
                // Accounts whose IsActive element is missing count as active, because ParseBool
                // falls back to true.
                var cuentasActivas = todasLasCuentas.Where(c => c.IsActive).ToList();
                return cuentasActivas;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("Error en QueryActiveAccounts: " + ex.Message);
                throw new Exception($"Error consultando cuentas activas: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Consulta cuentas de gastos (Expense)
        /// </summary>
        /// <returns>Lista de cuentas de gastos</returns>
        public List<AccountInfo> QueryExpenseAccounts()
        {
            try
            {
                var todasLasCuentas = QueryAllAccounts();
                // Keeps only accounts that are active and whose AccountType upper-cases to
                // EXPENSE, COST OF GOODS SOLD or OTHER EXPENSE. For example, an account of type
                // 'Expense' with IsActive false is dropped.
                var cuentasGastos = todasLasCuentas.Where(c => c.EsCuentaGasto && c.IsActive).ToList();
                return cuentasGastos;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("Error en QueryExpenseAccounts: " + ex.Message);
                throw new Exception($"Error consultando cuentas de gastos: {ex.Message}", ex);
            }
        }

        #region Métodos Privados

        /// <summary>
        /// Returns a constant request for qbXML 13.0 with stopOnError and ActiveStatus All. Its
        /// IncludeRetElement entries limit each AccountRet to the fields that ParseAccountResponse
        /// reads.
        /// </summary>
        private string BuildAccountQueryRq()
        {
            return @"<?xml version=""1.0"" encoding=""utf-8""?>
<?qbxml version=""13.0""?>
<QBXML>
    <QBXMLMsgsRq onError=""stopOnError"">
        <AccountQueryRq>
            <ActiveStatus>All</ActiveStatus>
            <IncludeRetElement>ListID</IncludeRetElement>
            <IncludeRetElement>FullName</IncludeRetElement>
            <IncludeRetElement>Name</IncludeRetElement>
            <IncludeRetElement>AccountType</IncludeRetElement>
            <IncludeRetElement>AccountNumber</IncludeRetElement>
            <IncludeRetElement>Description</IncludeRetElement>
            <IncludeRetElement>Balance</IncludeRetElement>
            <IncludeRetElement>TotalBalance</IncludeRetElement>
            <IncludeRetElement>IsActive</IncludeRetElement>
            <IncludeRetElement>ParentRef</IncludeRetElement>
            <IncludeRetElement>TaxLineInfo</IncludeRetElement>
            <IncludeRetElement>BankNumber</IncludeRetElement>
            <IncludeRetElement>CurrencyRef</IncludeRetElement>
            <IncludeRetElement>TimeCreated</IncludeRetElement>
            <IncludeRetElement>TimeModified</IncludeRetElement>
        </AccountQueryRq>
    </QBXMLMsgsRq>
</QBXML>";
        }

        private string BuildAccountQueryRqByType(string accountType)
        {
            // SecurityElement.Escape replaces <, >, &, quote and apostrophe with entities. The
            // interpolated value therefore stays text inside AccountType and cannot close the
            // element.
            string tipoEscapado = System.Security.SecurityElement.Escape(accountType);
            // Apart from the AccountTypeFilter block, this is the same request as
            // BuildAccountQueryRq. A field added to one request also has to be added to the other
            // and read in ParseAccountResponse.
            return $@"<?xml version=""1.0"" encoding=""utf-8""?>
<?qbxml version=""13.0""?>
<QBXML>
    <QBXMLMsgsRq onError=""stopOnError"">
        <AccountQueryRq>
            <AccountTypeFilter>
                <AccountType>{tipoEscapado}</AccountType>
            </AccountTypeFilter>
            <ActiveStatus>All</ActiveStatus>
            <IncludeRetElement>ListID</IncludeRetElement>
            <IncludeRetElement>FullName</IncludeRetElement>
            <IncludeRetElement>Name</IncludeRetElement>
            <IncludeRetElement>AccountType</IncludeRetElement>
            <IncludeRetElement>AccountNumber</IncludeRetElement>
            <IncludeRetElement>Description</IncludeRetElement>
            <IncludeRetElement>Balance</IncludeRetElement>
            <IncludeRetElement>TotalBalance</IncludeRetElement>
            <IncludeRetElement>IsActive</IncludeRetElement>
            <IncludeRetElement>ParentRef</IncludeRetElement>
            <IncludeRetElement>TaxLineInfo</IncludeRetElement>
            <IncludeRetElement>BankNumber</IncludeRetElement>
            <IncludeRetElement>CurrencyRef</IncludeRetElement>
            <IncludeRetElement>TimeCreated</IncludeRetElement>
            <IncludeRetElement>TimeModified</IncludeRetElement>
        </AccountQueryRq>
    </QBXMLMsgsRq>
</QBXML>";
        }

        private static string GetNodeValue(string xpath, XmlNode node)
        {
            // The xpath is evaluated relative to the given AccountRet node. For example,
            // 'ParentRef/FullName' reads the child of that account's own ParentRef, not of any
            // other account in the document.
            var selectedNode = node.SelectSingleNode(xpath);
            // A missing element becomes an empty string, which the Parse helpers then turn into
            // their defaults.
            var result = selectedNode?.InnerText ?? string.Empty;
            // Logs every field of every account, so a large chart of accounts produces many debug
            // lines per query.
            System.Diagnostics.Debug.WriteLine("  " + xpath + ": '" + result + "'");
            return result;
        }

        /// <summary>
        /// Loads the whole reply into an XmlDocument and builds one AccountInfo per AccountRet, in
        /// document order. From the nested ParentRef and CurrencyRef elements, only ListID and
        /// FullName are kept.
        /// </summary>
        private List<AccountInfo> ParseAccountResponse(string responseXml)
        {
            var cuentas = new List<AccountInfo>();

            try
            {
                var doc = new XmlDocument();
                // LoadXml throws on empty or malformed text. The catch below wraps that error, and
                // the public query wraps it again.
                doc.LoadXml(responseXml);

                // '//AccountRet' finds these elements at any depth, so parsing does not depend on
                // the exact response envelope around them.
                var accountNodes = doc.SelectNodes("//AccountRet");
                System.Diagnostics.Debug.WriteLine($"AccountRet nodes found: {accountNodes?.Count ?? 0}");

                if (accountNodes != null)
                {
                    foreach (XmlNode node in accountNodes)
                    {
                        // Each field is read independently. An account missing some elements
                        // therefore still appears, with empty strings, zero balances, IsActive
                        // true and current-time dates.
                        var cuenta = new AccountInfo
                        {
                            ListID = GetNodeValue("ListID", node),
                            FullName = GetNodeValue("FullName", node),
                            Name = GetNodeValue("Name", node),
                            AccountType = GetNodeValue("AccountType", node),
                            AccountNumber = GetNodeValue("AccountNumber", node),
                            Description = GetNodeValue("Description", node),
                            Balance = ParseDecimal(GetNodeValue("Balance", node)),
                            TotalBalance = ParseDecimal(GetNodeValue("TotalBalance", node)),
                            IsActive = ParseBool(GetNodeValue("IsActive", node)),
                            ParentRef = GetNodeValue("ParentRef/ListID", node),
                            ParentFullName = GetNodeValue("ParentRef/FullName", node),
                            TaxLineInfo = GetNodeValue("TaxLineInfo", node),
                            BankNumber = GetNodeValue("BankNumber", node),
                            CurrencyRef = GetNodeValue("CurrencyRef/ListID", node),
                            CurrencyFullName = GetNodeValue("CurrencyRef/FullName", node),
                            TimeCreated = ParseDate(GetNodeValue("TimeCreated", node)),
                            TimeModified = ParseDate(GetNodeValue("TimeModified", node))
                        };

                        cuentas.Add(cuenta);
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("Error parsing account response: " + ex.Message);
                throw new Exception($"Error parseando respuesta de QuickBooks: {ex.Message}", ex);
            }

            return cuentas;
        }

        /// <summary>
        /// DateTime.TryParse uses the current culture, and it converts a timestamp carrying an
        /// offset to local time. Empty or unreadable text yields DateTime.Now, the moment of
        /// parsing.
        /// </summary>
        private DateTime ParseDate(string dateString)
        {
            if (DateTime.TryParse(dateString, out DateTime result))
                return result;
            return DateTime.Now;
        }

        /// <summary>
        /// Empty or unreadable text yields 0; for example, a missing Balance element gives a
        /// balance of 0 rather than an error.
        /// </summary>
        private decimal ParseDecimal(string decimalString)
        {
            if (decimal.TryParse(decimalString, out decimal result))
                return result;
            return 0;
        }

        /// <summary>
        /// bool.TryParse accepts 'true' or 'false' in any letter case, so 'false' from QuickBooks
        /// gives false. Anything else, including the empty string from a missing IsActive element,
        /// reaches the fallback below.
        /// </summary>
        private bool ParseBool(string boolString)
        {
            if (bool.TryParse(boolString, out bool result))
                return result;
            return true; // Por defecto las cuentas son activas
        }

        #endregion

        #region Propiedades de Utilidad

        /// <summary>
        /// Verifica si hay conexión activa con QuickBooks
        /// </summary>
        public bool IsConnected
        {
            // Returns false rather than throwing when no manager is present.
            get { return qbManager?.IsConnected ?? false; }
        }

        /// <summary>
        /// Obtiene información de la conexión QuickBooks
        /// </summary>
        /// <returns>Información de la conexión</returns>
        public string GetConnectionInfo()
        {
            // Returns one of three fixed Spanish status strings without sending any request to
            // QuickBooks.
            if (qbManager == null)
                return "QBSDKManager no inicializado";
                
            return qbManager.IsConnected ? "Conectado a QuickBooks" : "No conectado a QuickBooks";
        }

        #endregion

        #region Clase AccountInfo

        /// <summary>
        /// Información de una cuenta de QuickBooks
        /// </summary>
        public class AccountInfo
        {
            /// <summary>
            /// Raw values copied from AccountRet. The constructor sets each to an empty string,
            /// zero, true or the current time, so none starts out null.
            /// </summary>
            public string ListID { get; set; }
            public string FullName { get; set; }
            public string Name { get; set; }
            public string AccountType { get; set; }
            public string AccountNumber { get; set; }
            public string Description { get; set; }
            public decimal Balance { get; set; }
            public decimal TotalBalance { get; set; }
            public bool IsActive { get; set; }
            /// <summary>
            /// ParentRef and CurrencyRef hold only the ListID of the referenced record; the
            /// matching FullName goes into ParentFullName or CurrencyFullName.
            /// </summary>
            public string ParentRef { get; set; }
            public string ParentFullName { get; set; }
            public string TaxLineInfo { get; set; }
            public string BankNumber { get; set; }
            public string CurrencyRef { get; set; }
            public string CurrencyFullName { get; set; }
            public DateTime TimeCreated { get; set; }
            public DateTime TimeModified { get; set; }

            // Propiedades adicionales para DGII 606
            public string TipoCuentaFormato606 { get => GetTipoCuentaFormato606(); }
            /// <summary>
            /// These get-only properties, like the ones that follow, are recomputed on every read.
            /// They follow any later change to AccountType, FullName or the selected values.
            /// </summary>
            public string CategoriaFormato606 { get => GetCategoriaFormato606(); }

            // Propiedades de tipo de cuenta
            public bool EsCuentaGasto { get => IsExpenseAccount(); }
            public bool EsCuentaActivo { get => IsAssetAccount(); }
            public bool EsCuentaPasivo { get => IsLiabilityAccount(); }
            
            // Propiedades requeridas por los modales
            public string TipoBienesServicios { get => GetTipoBienesServicios(); }
            /// <summary>
            /// BienServicio is derived from FullName alone and never reads
            /// BienServicioSeleccionado. Only TipoBienesServicios gives way to its selected
            /// counterpart.
            /// </summary>
            public string BienServicio { get => GetBienServicio(); }
            /// <summary>
            /// ParseAccountResponse never sets these values; they start empty or false and are
            /// filled in by callers.
            /// </summary>
            public string BienServicioSeleccionado { get; set; } = string.Empty;
            public string TipoBienesServiciosSeleccionado { get; set; } = string.Empty;
            public bool Itbis { get; set; } = false;
            public bool ItbisRetenido { get; set; } = false;
            public bool ItbisLlevadoAlCosto { get; set; } = false;
            public bool RetencionISR { get; set; } = false;
            public string TipoRetencion { get; set; } = string.Empty;
            public bool PropinaLegal { get; set; } = false;
            public bool ISC { get; set; } = false;
            public bool OtrosImpuestos { get; set; } = false;
            public bool EsDescuento { get; set; } = false;

            // Constructor
            public AccountInfo()
            {
                // Starting every string at empty keeps null out of the keyword methods, unless a
                // caller assigns null later.
                ListID = string.Empty;
                FullName = string.Empty;
                Name = string.Empty;
                AccountType = string.Empty;
                AccountNumber = string.Empty;
                Description = string.Empty;
                Balance = 0;
                TotalBalance = 0;
                IsActive = true;
                ParentRef = string.Empty;
                ParentFullName = string.Empty;
                TaxLineInfo = string.Empty;
                BankNumber = string.Empty;
                CurrencyRef = string.Empty;
                CurrencyFullName = string.Empty;
                TimeCreated = DateTime.Now;
                TimeModified = DateTime.Now;
                TipoBienesServiciosSeleccionado = string.Empty;
                BienServicioSeleccionado = string.Empty;
                Itbis = false;
                ItbisRetenido = false;
                ItbisLlevadoAlCosto = false;
                RetencionISR = false;
                TipoRetencion = string.Empty;
                PropinaLegal = false;
                ISC = false;
                OtrosImpuestos = false;
                EsDescuento = false;
            }

            // Métodos para determinar el tipo de cuenta para 606
            private string GetTipoCuentaFormato606()
            {
                // ToUpper makes the match case-insensitive. For example, AccountType 'Expense'
                // gives 'Gastos', while null or an unlisted type such as 'Bank' gives 'Otros'.
                switch (AccountType?.ToUpper())
                {
                    case "EXPENSE":
                        return "Gastos";
                    case "COST OF GOODS SOLD":
                        return "Costo de Ventas";
                    case "ASSET":
                        return "Activos";
                    case "LIABILITY":
                        return "Pasivos";
                    case "EQUITY":
                        return "Patrimonio";
                    case "INCOME":
                        return "Ingresos";
                    case "OTHER EXPENSE":
                        return "Otros Gastos";
                    case "OTHER INCOME":
                        return "Otros Ingresos";
                    default:
                        return "Otros";
                }
            }

            /// <summary>
            /// Matches Spanish or English substrings of the lower-cased FullName, and the first
            /// rule in order wins. For example, 'Gastos:Renta oficina' returns 'Gastos
            /// Operacionales' because 'gastos' is tested before 'renta'. No match gives 'General'.
            /// </summary>
            private string GetCategoriaFormato606()
            {
                // Determinar categoría basada en el nombre de la cuenta
                string nombre = FullName?.ToLower() ?? "";
                
                if (nombre.Contains("gastos") || nombre.Contains("expenses"))
                    return "Gastos Operacionales";
                if (nombre.Contains("costo") || nombre.Contains("cost"))
                    return "Costo de Ventas";
                if (nombre.Contains("servicios") || nombre.Contains("services"))
                    return "Servicios";
                if (nombre.Contains("materiales") || nombre.Contains("materials"))
                    return "Materiales";
                if (nombre.Contains("equipos") || nombre.Contains("equipment"))
                    return "Equipos y Maquinarias";
                if (nombre.Contains("renta") || nombre.Contains("rent"))
                    return "Alquileres";
                if (nombre.Contains("seguro") || nombre.Contains("insurance"))
                    return "Seguros";
                if (nombre.Contains("mantenimiento") || nombre.Contains("maintenance"))
                    return "Mantenimiento";
                if (nombre.Contains("utilities") || nombre.Contains("servicios públicos"))
                    return "Servicios Públicos";
                if (nombre.Contains("marketing") || nombre.Contains("publicidad"))
                    return "Marketing y Publicidad";
                
                return "General";
            }

            // Métodos para determinar el tipo de cuenta
            private bool IsExpenseAccount()
            {
                // Three types count as expense. The same test decides which accounts
                // QueryExpenseAccounts returns and which ones receive a TipoBienesServicios code.
                return AccountType?.ToUpper() == "EXPENSE" || 
                       AccountType?.ToUpper() == "COST OF GOODS SOLD" ||
                       AccountType?.ToUpper() == "OTHER EXPENSE";
            }

            private bool IsAssetAccount()
            {
                // This is an exact upper-cased comparison; for example, 'Other Current Asset'
                // upper-cases to a different string and returns false.
                return AccountType?.ToUpper() == "ASSET";
            }

            private bool IsLiabilityAccount()
            {
                return AccountType?.ToUpper() == "LIABILITY";
            }

            // Métodos para determinar tipo de bienes y servicios para 606
            private string GetTipoBienesServicios()
            {
                // Si ya se seleccionó uno, devolver eso
                if (!string.IsNullOrEmpty(TipoBienesServiciosSeleccionado))
                {
                    // A value the user has selected takes precedence over keyword detection, and
                    // this holds even for a non-expense account.
                    return TipoBienesServiciosSeleccionado;
                }
                
                // Determinar automáticamente basado en el nombre de la cuenta
                string nombre = FullName?.ToLower() ?? "";
                string tipo = Name?.ToLower() ?? "";
                
                // Rules run top to bottom on the lower-cased FullName, and the first match wins.
                // For example, 'Gastos:Bank Service Charges' hits 'service' in rule 02 before
                // 'bank' in rule 07. An expense account matching no rule falls through to code 06,
                // which is reached only as that default.
                if (IsExpenseAccount())
                {
                    // Gastos de Personal
                    if (nombre.Contains("personal") || nombre.Contains("empleado") || 
                        nombre.Contains("salario") || nombre.Contains("salary") || nombre.Contains("nómina") || nombre.Contains("payroll"))
                        return "01 - Gastos de Personal";
                    
                    // Gastos por Trabajos, Suministros y Servicios
                    if (nombre.Contains("suministro") || nombre.Contains("supply") || nombre.Contains("servicio") ||
                        nombre.Contains("service") || nombre.Contains("trabajo") || nombre.Contains("work") ||
                        nombre.Contains("material") || nombre.Contains("material"))
                        return "02 - Gastos por Trabajos, Suministros y Servicios";
                    
                    // Arrendamientos
                    if (nombre.Contains("arrendamiento") || nombre.Contains("rent") || nombre.Contains("alquiler") ||
                        nombre.Contains("lease"))
                        return "03 - Arrendamientos";
                    
                    // Gastos de Activos Fijos
                    if (nombre.Contains("activo fijo") || nombre.Contains("fixed asset") || nombre.Contains("depreciación") ||
                        nombre.Contains("depreciation") || nombre.Contains("amortización") || nombre.Contains("amortization"))
                        return "04 - Gastos de Activos Fijos";
                    
                    // Gastos de Representación
                    if (nombre.Contains("representación") || nombre.Contains("representation") || nombre.Contains("entretenimiento") ||
                        nombre.Contains("entertainment") || nombre.Contains("viaje") || nombre.Contains("travel"))
                        return "05 - Gastos de Representación";
                    
                    // Gastos Financieros
                    if (nombre.Contains("financiero") || nombre.Contains("financial") || nombre.Contains("interés") ||
                        nombre.Contains("interest") || nombre.Contains("banco") || nombre.Contains("bank"))
                        return "07 - Gastos Financieros";
                    
                    // Gastos Extraordinarios
                    if (nombre.Contains("extraordinario") || nombre.Contains("extraordinary") || nombre.Contains("especial") ||
                        nombre.Contains("special"))
                        return "08 - Gastos Extraordinarios";
                    
                    // Compras y Gastos de Costo de Venta
                    if (nombre.Contains("costo de venta") || nombre.Contains("cost of goods sold") || 
                        nombre.Contains("costo de ventas") || nombre.Contains("cost of sales"))
                        return "09 - Compras y Gastos que forman parte del Costo de Venta";
                    
                    // Adquisición de Activos
                    if (nombre.Contains("adquisición") || nombre.Contains("acquisition") || nombre.Contains("compra de activo") ||
                        nombre.Contains("asset purchase"))
                        return "10 - Adquisiciones de Activos";
                    
                    // Seguros
                    if (nombre.Contains("seguro") || nombre.Contains("insurance"))
                        return "11 - Gastos de Seguros";
                    
                    // Por defecto
                    return "06 - Otras Deducciones Admitidas";
                }
                
                return ""; // Para cuentas no gasto, devolver vacío
            }
            
            /// <summary>
            /// Classifies every account type, not only expenses, with the same first-match scan of
            /// FullName substrings. For example, 'Equipment Repair' gives 'Equipos' because
            /// 'equipment' is tested before 'repair'. No match gives 'No Especificado'.
            /// </summary>
            private string GetBienServicio()
            {
                // Determinar basado en el nombre de la cuenta
                string nombre = FullName?.ToLower() ?? "";
                string tipo = Name?.ToLower() ?? "";
                
                if (nombre.Contains("material") || nombre.Contains("material"))
                    return "Materiales";
                if (nombre.Contains("equipo") || nombre.Contains("equipment"))
                    return "Equipos";
                if (nombre.Contains("herramienta") || nombre.Contains("tool"))
                    return "Herramientas";
                if (nombre.Contains("suministro") || nombre.Contains("supply"))
                    return "Suministros";
                if (nombre.Contains("inventario") || nombre.Contains("inventory"))
                    return "Inventario";
                if (nombre.Contains("producto") || nombre.Contains("product"))
                    return "Productos";
                if (nombre.Contains("servicio") || nombre.Contains("service"))
                    return "Servicios";
                if (nombre.Contains("mantenimiento") || nombre.Contains("maintenance"))
                    return "Mantenimiento";
                if (nombre.Contains("reparación") || nombre.Contains("repair"))
                    return "Reparación";
                if (nombre.Contains("consultoría") || nombre.Contains("consulting"))
                    return "Consultoría";
                if (nombre.Contains("asesoría") || nombre.Contains("advice"))
                    return "Asesoría";
                if (nombre.Contains("alquiler") || nombre.Contains("rent"))
                    return "Alquiler";
                if (nombre.Contains("seguro") || nombre.Contains("insurance"))
                    return "Seguro";
                if (nombre.Contains("utilities") || nombre.Contains("servicios públicos"))
                    return "Servicios Públicos";
                if (nombre.Contains("marketing") || nombre.Contains("publicidad"))
                    return "Marketing";
                if (nombre.Contains("gastos") || nombre.Contains("expenses"))
                    return "Gastos Generales";
                
                return "No Especificado";
            }
        }

        #endregion
    }
}
