/*
 * Backs a window that lets the user pick a month and year and get the invoices for that period,
 * either through qbManager or from rows saved in the database. The constructors resolve a
 * DatabaseManager and fill the month and year selectors. The manager comes from the multi-tenant
 * service first, then the legacy service, and is left null if neither works. btnQuery_Click
 * records the chosen period and then calls CargarFormato607DesdeBD or ConsultarDesdeQuickBooks,
 * based on the data-source selector and on whether saved data exists. Both paths replace
 * invoicesList and set IsViendoDesdeBD and the save and validate buttons, while ShowProgress,
 * UpdateProgress, GetJovialMessage and HideProgress drive the progress panel during work on the UI
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Newtonsoft.Json;
using FENTAZO_Desktop.QBSDK;

namespace FENTAZO_Desktop
{
    /// <summary>
    /// Interaction logic for InvoiceQueryWindow.xaml
    /// Specialized window for querying QuickBooks invoices by period
    /// </summary>
    public partial class InvoiceQueryWindow : Window
    {
        /// <summary>
        /// Connection used for queries. It stays null with the parameterless constructor until
        /// SetQBSDKManager is called, and the query path checks it for null and for IsConnected
        /// before use.
        /// </summary>
        private QBSDKManager qbManager;
        /// <summary>
        /// Null when InitializeDatabaseManager could not get a usable manager; btnQuery_Click
        /// guards PeriodoExists with a null check.
        /// </summary>
        private DatabaseManager databaseManager;
        /// <summary>
        /// Holds the current grid contents. The load paths replace the reference rather than
        /// changing the list, so the grid shows a new list only after dgInvoices.ItemsSource is
        /// assigned again.
        /// </summary>
        private List<InvoiceInfo> invoicesList;
        /// <summary>
        /// Set true only after a database load that returned rows, and false after a query through
        /// qbManager; an empty database result leaves it unchanged.
        /// </summary>
        private bool IsViendoDesdeBD = false; // Flag para saber si los datos fueron cargados desde BD
        /// <summary>
        /// Both period fields stay 0 until the first valid click of btnQuery. They are written
        /// before the data-source choice, so they keep the last selected period even if the user
        /// then cancels the dialog.
        /// </summary>
        private int PeriodoActualMes = 0; // Guardar el período actual para exportar
        private int PeriodoActualAno = 0; // Guardar el período actual para exportar

        /// <summary>
        /// Resolves the database before building the selectors. FileLogger is initialized last, so
        /// the steps before it report through Debug.WriteLine.
        /// </summary>
        public InvoiceQueryWindow()
        {
            InitializeComponent();
            InitializeDatabaseManager();
            InitializeWindow();
            FileLogger.Initialize();
            FileLogger.Info("InvoiceQueryWindow inicializada");
        }

        /// <summary>
        /// Runs the same steps as the parameterless constructor and stores the given manager before
        /// building the window. The status line is not updated from the manager's connection state
        /// here; only SetQBSDKManager does that.
        /// </summary>
        public InvoiceQueryWindow(QBSDKManager existingQbManager)
        {
            InitializeComponent();
            InitializeDatabaseManager();
            qbManager = existingQbManager;
            InitializeWindow();
            FileLogger.Initialize();
            FileLogger.Info("InvoiceQueryWindow inicializada con QBSDKManager existente");
        }

        /// <summary>
        /// Inicializa el DatabaseManager usando el servicio global SQLite.
        /// </summary>
        private void InitializeDatabaseManager()
        {
            // Every failure below, including the explicit throws, lands in the catch. The catch
            // leaves databaseManager null instead of stopping the window from opening.
            try
            {
                System.Diagnostics.Debug.WriteLine($"=== INICIO {nameof(InitializeDatabaseManager)} - {nameof(InvoiceQueryWindow)} ===");

                // Intentar multi-tenant primero
                if (MultiTenantDatabaseService.Instance.IsInitialized)
                {
                    // The field is assigned before it is checked. If the multi-tenant manager is
                    // null or not initialized, control falls through and the legacy service
                    // overwrites the field.
                    this.databaseManager = MultiTenantDatabaseService.Instance.DatabaseManager;
                    if (this.databaseManager != null && this.databaseManager.IsInitialized)
                    {
                        System.Diagnostics.Debug.WriteLine("✓ DatabaseManager obtenido del servicio multi-tenant");
                        System.Diagnostics.Debug.WriteLine($"✓ Empresa activa: {MultiTenantDatabaseService.Instance.CurrentCompanyKey}");
                        System.Diagnostics.Debug.WriteLine($"=== FIN {nameof(InitializeDatabaseManager)} - {nameof(InvoiceQueryWindow)} - EXITOSO (Multi-tenant) ===");
                        // Runs only once a usable manager has been obtained, on either path.
                        UpdateMissingCategoriesInDatabase();
                        return;
                    }
                }

                // Fallback al servicio legacy
                if (!DatabaseService.Instance.IsInitialized)
                {
                    // Reached when the multi-tenant path gave no usable manager and the legacy
                    // service is not initialized either.
                    throw new Exception("Ningún servicio de base de datos está inicializado. La base de datos debería haberse inicializado al arrancar la aplicación.");
                }

                this.databaseManager = DatabaseService.Instance.DatabaseManager;

                if (this.databaseManager == null)
                {
                    throw new Exception("DatabaseManager no está disponible en el servicio global");
                }

                System.Diagnostics.Debug.WriteLine("✓ DatabaseManager obtenido del servicio legacy");
                System.Diagnostics.Debug.WriteLine($"✓ Base de datos: {DatabaseService.Instance.DatabasePath}");

                // Obtener información del estado de la base de datos
                var dbStatus = DatabaseService.Instance.GetDatabaseStatus();

                // Even with a non-null manager, an unavailable status sends control to the catch,
                // and database features are turned off.
                if (!dbStatus.IsAvailable)
                {
                    throw new Exception($"Base de datos no disponible: {dbStatus.Message}");
                }

                System.Diagnostics.Debug.WriteLine($"✓ Estado de BD: {dbStatus.Message}");
                System.Diagnostics.Debug.WriteLine($"✓ Tablas disponibles: {dbStatus.TablesCount}");
                System.Diagnostics.Debug.WriteLine($"=== FIN {nameof(InitializeDatabaseManager)} - {nameof(InvoiceQueryWindow)} - EXITOSO (Legacy) ===");
                
                // ✅ Actualizar categorías faltantes en la base de datos
                UpdateMissingCategoriesInDatabase();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"=== ERROR en {nameof(InitializeDatabaseManager)} - {nameof(InvoiceQueryWindow)} ===");
                System.Diagnostics.Debug.WriteLine($"Error: {ex.Message}");
                System.Diagnostics.Debug.WriteLine($"StackTrace: {ex.StackTrace}");

                // No lanzar excepción para no interrumpir la apertura de la ventana
                // en su lugar, marcar como no disponible y continuar
                this.databaseManager = null;

                System.Diagnostics.Debug.WriteLine("DatabaseManager no disponible - funcionalidad de base de datos deshabilitada");
            }
        }

        /// <summary>
        /// Binds the grid to a new empty list so it starts blank. Errors only replace the status
        /// text and do not stop construction.
        /// </summary>
        private void InitializeWindow()
        {
            try
            {
                InitializeMonthComboBox();
                InitializeYearComboBox();
                invoicesList = new List<InvoiceInfo>();
                dgInvoices.ItemsSource = invoicesList;

                txtStatus.Text = "🚀 ¡Hola! Estoy listo para ayudarte a consultar documentos. Selecciona un mes y año, luego haz clic en 'Consultar Documentos' para comenzar la aventura.";
            }
            catch (Exception ex)
            {
                txtStatus.Text = "Error inicializando el control: " + ex.Message;
            }
        }

        /// <summary>
        /// Value holds the month number and Name the label. SelectedValuePath makes SelectedValue
        /// an int from 1 to 12, which btnQuery_Click casts directly, and the current month is
        /// preselected.
        /// </summary>
        private void InitializeMonthComboBox()
        {
            var months = new[]
            {
                new { Value = 1, Name = "Enero" },
                new { Value = 2, Name = "Febrero" },
                new { Value = 3, Name = "Marzo" },
                new { Value = 4, Name = "Abril" },
                new { Value = 5, Name = "Mayo" },
                new { Value = 6, Name = "Junio" },
                new { Value = 7, Name = "Julio" },
                new { Value = 8, Name = "Agosto" },
                new { Value = 9, Name = "Septiembre" },
                new { Value = 10, Name = "Octubre" },
                new { Value = 11, Name = "Noviembre" },
                new { Value = 12, Name = "Diciembre" }
            };

            cmbMes.ItemsSource = months;
            cmbMes.DisplayMemberPath = "Name";
            cmbMes.SelectedValuePath = "Value";
            cmbMes.SelectedValue = DateTime.Today.Month;
        }

        /// <summary>
        /// Lists the current year and the ten before it, eleven entries in all, oldest first. With
        /// current year Y the items run from Y-10 to Y, and Y is preselected.
        /// </summary>
        private void InitializeYearComboBox()
        {
            int currentYear = DateTime.Today.Year;
            var years = new List<int>();

            // Agregar 10 años hacia atrás y el año actual
            for (int year = currentYear - 10; year <= currentYear; year++)
            {
                years.Add(year);
            }

            cmbAno.ItemsSource = years;
            cmbAno.SelectedValue = currentYear;
        }

        /// <summary>
        /// Index 0 holds an empty placeholder so that the array index equals the month number.
        /// Valid input is 1 to 12, the range the month selector produces; any other value throws
        /// IndexOutOfRangeException.
        /// </summary>
        private string GetMonthName(int month)
        {
            string[] monthNames = {
                "", "Enero", "Febrero", "Marzo", "Abril", "Mayo", "Junio",
                "Julio", "Agosto", "Septiembre", "Octubre", "Noviembre", "Diciembre"
            };
            return monthNames[month];
        }

        /// <summary>
        /// Establece el QBSDKManager desde la ventana principal
        /// </summary>
        public void SetQBSDKManager(QBSDKManager manager)
        {
            // Lets the caller set a manager after construction and shows its connection state in
            // the status line right away.
            qbManager = manager;
            CheckQuickBooksConnection();
        }

        /// <summary>
        /// Reports connection state only through txtStatus. It never connects, and any exception is
        /// shown in the status line instead of reaching the caller.
        /// </summary>
        private void CheckQuickBooksConnection()
        {
            try
            {
                if (qbManager != null && qbManager.IsConnected)
                {
                    txtStatus.Text = "✅ Conectado a QuickBooks. Listo para consultar facturas.";
                }
                else
                {
                    txtStatus.Text = "⚠️ No conectado a QuickBooks. Use la ventana principal para conectar primero.";
                }
            }
            catch (Exception ex)
            {
                txtStatus.Text = "❌ Error verificando conexión: " + ex.Message;
            }
        }

        private void btnQuery_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                FileLogger.Separator("INICIO CONSULTA DE FACTURAS");
                FileLogger.Info("Usuario inició consulta de facturas");

                // SelectedValue is null when nothing is chosen. The int casts below would fail on
                // null, so the method warns the user and returns first.
                if (cmbMes.SelectedValue == null || cmbAno.SelectedValue == null)
                {
                    FileLogger.Warning("Usuario no seleccionó mes y año");
                    MessageBox.Show("Por favor seleccione un mes y un año.", "Mes y Año Requeridos",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                int selectedMonth = (int)cmbMes.SelectedValue;
                int selectedYear = (int)cmbAno.SelectedValue;

                FileLogger.Debug($"Mes seleccionado: {selectedMonth}, Año: {selectedYear}");

                // Guardar el período actual
                PeriodoActualMes = selectedMonth;
                PeriodoActualAno = selectedYear;

                // Verificar origen de datos seleccionado
                string origenDatos = ((ComboBoxItem)cmbOrigenDatos.SelectedItem)?.Tag?.ToString();

                // Choosing "BD" skips the saved-period prompt and loads stored rows, even when
                // qbManager is connected.
                if (origenDatos == "BD")
                {
                    // Usuario quiere ver lo guardado, cargar desde BD directamente
                    CargarFormato607DesdeBD(selectedMonth, selectedYear);
                    return;
                }

                // Verificar si ya existen datos guardados para este período
                bool periodoExists = databaseManager != null && databaseManager.PeriodoExists(selectedMonth, selectedYear);
                if (periodoExists)
                {
                    // The default button is Yes. Yes queries again through qbManager, No loads the
                    // saved rows, and Cancel changes nothing except the period fields already
                    // stored above.
                    var result = MessageBox.Show(
                        $"Se encontraron datos guardados para {GetMonthName(selectedMonth)} {selectedYear}.\n\n" +
                        "¿Qué desea hacer?",
                        "Datos Guardados Encontrados",
                        MessageBoxButton.YesNoCancel,
                        MessageBoxImage.Question,
                        MessageBoxResult.Yes);

                    if (result == MessageBoxResult.Cancel)
                    {
                        return; // Usuario canceló
                    }
                    else if (result == MessageBoxResult.No)
                    {
                        // Cargar datos guardados
                        CargarFormato607DesdeBD(selectedMonth, selectedYear);
                        return;
                    }
                    // Si es Yes, continuar con consulta desde QuickBooks
                }

                // Consultar desde QuickBooks
                ConsultarDesdeQuickBooks(selectedMonth, selectedYear);
            }
            catch (Exception ex)
            {
                FileLogger.Error($"Error en consulta de facturas: {ex.Message}", ex);
                // Makes sure the query button is usable again after any error caught here.
                btnQuery.IsEnabled = true;
                txtStatus.Text = "Error en la consulta: " + ex.Message;
                MessageBox.Show("Error consultando facturas: " + ex.Message, "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Carga datos del Formato 607 desde la base de datos.
        /// </summary>
        private void CargarFormato607DesdeBD(int mes, int ano)
        {
            try
            {
                FileLogger.Info($"Cargando datos del Formato 607 desde BD para {mes}/{ano}");
                // Disables btnQuery during the load. The finally block enables it again whether
                // the load succeeds, finds nothing or throws.
                btnQuery.IsEnabled = false;
                txtStatus.Text = $"Cargando datos guardados para {GetMonthName(mes)} {ano}...";

                // Obtener datos desde BD
                invoicesList = databaseManager.GetFormato607Facturas(mes, ano);

                // A null or empty result only informs the user. The grid, IsViendoDesdeBD and the
                // save and validate buttons keep their previous state.
                if (invoicesList != null && invoicesList.Any())
                {
                    IsViendoDesdeBD = true; // Marcar que estamos viendo datos desde BD
                    // Clearing ItemsSource first forces the grid to rebind. Assigning the same
                    // reference again would not refresh a plain List.
                    dgInvoices.ItemsSource = null;
                    dgInvoices.ItemsSource = invoicesList;

                    // Habilitar botones de guardado y validación
                    btnGuardarBD.IsEnabled = true;
                    btnValidar.IsEnabled = true;

                    txtStatus.Text = $"💾 Datos cargados desde BD: {invoicesList.Count} facturas para {GetMonthName(mes)} {ano}";

                    FileLogger.Info($"Datos cargados desde BD: {invoicesList.Count} facturas");
                }
                else
                {
                    MessageBox.Show(
                        $"No se encontraron datos guardados para {GetMonthName(mes)} {ano}.",
                        "Sin datos", MessageBoxButton.OK, MessageBoxImage.Information);
                    txtStatus.Text = $"No hay datos guardados para {GetMonthName(mes)} {ano}";
                }
            }
            catch (Exception ex)
            {
                // Any database error is logged and shown to the user, and the status line is set.
                // The finally block still enables the query button.
                FileLogger.Error($"Error cargando datos desde BD: {ex.Message}", ex);
                MessageBox.Show($"Error cargando datos desde la base de datos:\n{ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                txtStatus.Text = "Error cargando datos desde BD";
            }
            finally
            {
                btnQuery.IsEnabled = true;
            }
        }

        /// <summary>
        /// Consulta datos desde QuickBooks.
        /// </summary>
        private void ConsultarDesdeQuickBooks(int mes, int ano)
        {
            try
            {
                // Verificar que QuickBooks esté conectado
                if (qbManager == null || !qbManager.IsConnected)
                {
                    // Returns before the button is disabled. The finally block still runs and
                    // leaves the button enabled.
                    FileLogger.Error("No hay conexión activa con QuickBooks");
                    MessageBox.Show("No hay conexión activa con QuickBooks. Por favor, conecte desde la ventana principal primero.",
                        "Conexión Requerida", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                FileLogger.Info("Conexión con QuickBooks verificada correctamente");

                // Calcular fechas del mes seleccionado
                DateTime startDate = new DateTime(ano, mes, 1);
                // The end date is the last day of the month. For mes 2 in a leap year, the first
                // of February plus one month is the first of March, and one day less gives the
                // 29th.
                DateTime endDate = startDate.AddMonths(1).AddDays(-1);

                FileLogger.Debug($"Rango de fechas: {startDate:yyyy-MM-dd} a {endDate:yyyy-MM-dd}");

                // The button stays disabled during the synchronous QueryInvoices call, and the
                // finally block enables it again.
                btnQuery.IsEnabled = false;
                txtStatus.Text = $"Consultando facturas desde QuickBooks para {GetMonthName(mes)} {ano}...";

                // Consultar facturas del rango de fechas
                QueryInvoices(startDate, endDate);

                // Marcar que estamos viendo datos nuevos desde QuickBooks (no desde BD)
                IsViendoDesdeBD = false;

                // Habilitar botones si hay datos cargados
                bool hasData = invoicesList != null && invoicesList.Any();
                // Save and validate follow whatever invoicesList holds after QueryInvoices
                // returns. A null or empty list disables both buttons.
                btnGuardarBD.IsEnabled = hasData;
                btnValidar.IsEnabled = hasData;
            }
            catch (Exception ex)
            {
                FileLogger.Error($"Error consultando desde QuickBooks: {ex.Message}", ex);
                MessageBox.Show($"Error consultando desde QuickBooks:\n{ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                txtStatus.Text = "Error consultando desde QuickBooks";
            }
            finally
            {
                btnQuery.IsEnabled = true;
            }
        }

        /// <summary>
        /// Resets the panel to 0 out of 100 and makes it visible. The work runs on the UI thread,
        /// so DoEvents processes pending messages to draw this state before the caller goes on; if
        /// that call throws, an empty Dispatcher.Invoke is used instead.
        /// </summary>
        private void ShowProgress()
        {
            progressBorder.Visibility = Visibility.Visible;
            progressBar.Value = 0;
            progressBar.Maximum = 100;
            txtPercentage.Text = "0%";
            txtProgress.Text = "🚀 ¡Iniciando consulta de facturas! Preparando todo para ti...";
            txtStatus.Text = "🚀 Iniciando proceso de consulta de facturas...";

            // Forzar actualización de la UI
            try
            {
                System.Windows.Forms.Application.DoEvents();
            }
            catch
            {
                // Si DoEvents no está disponible, usar Dispatcher
                this.Dispatcher.Invoke(() => { });
            }
        }

        /// <summary>
        /// value is read as a percentage of the 0 to 100 range set by ShowProgress. It goes to the
        /// bar and the percentage label, the message goes to both text lines, and the same redraw
        /// step as in ShowProgress follows.
        /// </summary>
        private void UpdateProgress(int value, string message)
        {
            progressBar.Value = value;
            txtProgress.Text = message;
            txtPercentage.Text = $"{value}%";
            txtStatus.Text = message;
            System.Diagnostics.Debug.WriteLine($"🔄 Progreso {value}%: {message}");

            // Forzar actualización completa de la UI
            try
            {
                System.Windows.Forms.Application.DoEvents();
            }
            catch
            {
                // Si DoEvents no está disponible, usar Dispatcher
                this.Dispatcher.Invoke(() => { });
            }
        }

        /// <summary>
        /// Obtiene mensaje jovial y animador según el paso del proceso
        /// </summary>
        private string GetJovialMessage(string step, string additionalInfo = "")
        {
            // The dictionary is built again on every call. Each key names a processing step and
            // maps to several wordings of that step's message.
            var messages = new Dictionary<string, List<string>>
            {
                ["clientes"] = new List<string>
                {
                    "👥 Consultando clientes para obtener sus Account No...",
                    "🔍 Revisando quiénes son nuestros clientes favoritos...",
                    "📋 Obteniendo información de contacto de clientes...",
                    "👤 Analizando la base de datos de clientes..."
                },
                ["metodos_pago"] = new List<string>
                {
                    "💳 Consultando métodos de pago disponibles...",
                    "💰 Revisando cómo prefieren pagar nuestros clientes...",
                    "💸 Analizando opciones de pago en QuickBooks...",
                    "🏦 Verificando métodos de pago configurados..."
                },
                ["facturas"] = new List<string>
                {
                    "📄 Consultando facturas y notas de crédito...",
                    "🧾 Buscando documentos en el rango de fechas...",
                    "📊 Analizando transacciones de facturación...",
                    "📈 Revisando el historial de ventas..."
                },
                ["envio_xml"] = new List<string>
                {
                    "🚀 Enviando consulta XML a QuickBooks...",
                    "📡 Transmitiendo datos a la base de QuickBooks...",
                    "🌐 Comunicándose con QuickBooks Desktop...",
                    "📨 Enviando solicitud de información..."
                },
                ["procesamiento"] = new List<string>
                {
                    "⚙️ Procesando respuesta de QuickBooks...",
                    "🔄 Analizando datos recibidos...",
                    "📥 Procesando información de QuickBooks...",
                    "🔧 Interpretando respuesta XML..."
                },
                ["parseo"] = new List<string>
                {
                    "🔍 Parseando facturas y notas de crédito...",
                    "📝 Extrayendo información de los documentos...",
                    "📋 Procesando detalles de cada transacción...",
                    "🔎 Analizando contenido de las facturas..."
                },
                ["vinculos"] = new List<string>
                {
                    "🔗 Procesando vínculos de pagos...",
                    "📎 Conectando facturas con sus pagos...",
                    "🔗 Estableciendo relaciones entre documentos...",
                    "📎 Vinculando transacciones de facturación..."
                },
                ["metodos_pago_pagos"] = new List<string>
                {
                    "💳 Consultando métodos de pago para pagos únicos...",
                    "💰 Obteniendo detalles de cada método de pago...",
                    "💸 Analizando cómo se realizó cada pago...",
                    "🏦 Verificando métodos de pago por transacción..."
                },
                ["relacionar"] = new List<string>
                {
                    "🔗 Relacionando facturas con métodos de pago...",
                    "📎 Conectando información de clientes y pagos...",
                    "🔗 Estableciendo relaciones en la base de datos...",
                    "📎 Vinculando datos de clientes y transacciones..."
                },
                ["mapeo"] = new List<string>
                {
                    "🗺️ Aplicando mapeo de plantillas...",
                    "📋 Mapeando plantillas a tipos de comprobantes...",
                    "🔍 Asignando códigos de plantillas...",
                    "📝 Configurando mapeo de documentos..."
                },
                ["descuentos"] = new List<string>
                {
                    "🎁 Consultando descuentos reales aplicados...",
                    "💸 Buscando reducciones de precio en los pagos...",
                    "🎯 Analizando descuentos aplicados...",
                    "💰 Verificando reducciones de precio..."
                },
                ["retenciones"] = new List<string>
                {
                    "🔒 Consultando descuentos de retención...",
                    "📋 Buscando retenciones aplicadas a los pagos...",
                    "🔐 Analizando retenciones fiscales...",
                    "📊 Verificando retenciones en transacciones..."
                },
                ["validacion_ncf"] = new List<string>
                {
                    "✅ Validando números de comprobantes fiscales...",
                    "🔍 Verificando formato de NCF...",
                    "📋 Validando estructura de comprobantes...",
                    "✅ Comprobando validez de NCF..."
                },
                ["finalizacion"] = new List<string>
                {
                    "🎉 ¡Consulta completada exitosamente!",
                    "✨ Proceso finalizado con éxito",
                    "🎊 ¡Todo listo! Consulta completada",
                    "🏁 Proceso terminado satisfactoriamente"
                }
            };

            // For a known step, one wording is picked at random and additionalInfo is added after
            // a space when it is not empty. For example, step "facturas" with "(12)" returns one
            // of its four lines followed by " (12)". For an unknown step, additionalInfo is
            // ignored and a generic message containing the step name is returned.
            if (messages.ContainsKey(step))
            {
                var stepMessages = messages[step];
                var randomIndex = new Random().Next(stepMessages.Count);
                var message = stepMessages[randomIndex];
                
                if (!string.IsNullOrEmpty(additionalInfo))
                {
                    return $"{message} {additionalInfo}";
                }
                return message;
            }

            return $"🔄 Procesando: {step}...";
        }

        /// <summary>
        /// Returns at once. The panel stays visible with the final message for about two seconds
        /// before it is collapsed.
        /// </summary>
        private void HideProgress()
        {
            // Mostrar mensaje final antes de ocultar
            txtProgress.Text = "🎉 ¡Proceso completado! La barra se ocultará en unos segundos...";
            
            // Esperar un momento para que el usuario vea el mensaje final
            Task.Delay(2000).ContinueWith(_ =>
            {
                // The continuation runs on a thread-pool thread, so collapsing the border must go
                // back through the Dispatcher to the UI thread.
                this.Dispatcher.Invoke(() =>
                {
                    progressBorder.Visibility = Visibility.Collapsed;
                });
            });
        }
    }
}
