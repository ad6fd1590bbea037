/*
 * Configures, in a WPF window, how QuickBooks accounts, bank and credit-card payment accounts and
 * vendors are treated in the 606 purchase report, and stores those choices in the company's SQLite
 * database. When the window loads, it checks its named controls, loads the proportional-ITBIS
 * preference and the saved vendor exclusions, then checks the QuickBooks connection, which gates
 * both query buttons. An account query fetches the catalog on a worker thread. Back on the UI
 * thread it overlays saved AccountConfig606 rows, builds payment-method mappings, detects
 * same-level names and refills cuentasFiltradas for the grid. Grid edits change only in-memory
 * objects until Guardar commits, validates and writes them. CSV import and the vendor checkboxes
 * write each change to the database at once.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using FENTAZO_Desktop.QBSDK;

namespace FENTAZO_Desktop
{
    public partial class Formato606ConfigWindow : Window
    {
        /// <summary>
        /// Company setting key for the proportional-ITBIS-on-goods preference.
        /// CargarPreferenciasGenerales606 reads it with a default of "0", and
        /// GuardarPreferenciasGenerales606 writes it back as "1" or "0".
        /// </summary>
        private const string ItbisProporcionalBienesSettingKey = "FORMATO606_ITBIS_PROPOR_BIENES";

        /// <summary>
        /// QuickBooks session passed in by the caller. It is shared by the account query object and
        /// by the vendor query built in btnConsultarProveedores_Click.
        /// </summary>
        private QBSDKManager qbManager;
        /// <summary>
        /// Built once in the constructor from qbManager. CheckConnection reads its connection
        /// state, and btnConsultarCuentas_Click runs the full catalog query through it.
        /// </summary>
        private QBAccountQuery accountQuery;
        /// <summary>
        /// Every account from the last catalog query, plus any account appended by CSV import. It
        /// is the source for the search filter, for the payment-method mappings, and for overlaying
        /// saved configuration.
        /// </summary>
        private List<QBAccountQuery.AccountInfo> cuentasList;
        /// <summary>
        /// Subset of cuentasList that matches the search box, bound to dgCuentas. Export, ITBIS
        /// validation and save all iterate this list only, so accounts hidden by a search are
        /// neither validated nor written.
        /// </summary>
        private List<QBAccountQuery.AccountInfo> cuentasFiltradas;
        /// <summary>
        /// Groups of accounts that share an exact name at the same level, recomputed after each
        /// catalog query. A non-empty list adds a notice to the account status text and triggers a
        /// warning box.
        /// </summary>
        private List<Fiscal.SameLevelNameGroup> nombresMismoNivel;
        /// <summary>
        /// Bound to dgMetodosPago606. It holds one mapping per bank or card account from the last
        /// load; the grid edits the objects in place, and save writes them back.
        /// </summary>
        private List<PaymentMethod606AccountMapping> metodosPago606PorCuenta;
        /// <summary>
        /// Created in InicializarProveedoresExcluidos only when a company database is found. While
        /// it is null, the vendor query and the exclusion checkbox return without doing anything.
        /// </summary>
        private Fiscal.Formato606VendorExclusionStore exclusionStore;
        
        /// <summary>
        /// Option list for the goods/services type combo column. ConfigurarComboBoxes hands these
        /// four lists to the grid columns, matching each column by its header text.
        /// </summary>
        public List<string> TiposBienesServicios { get; set; }
        public List<string> TiposRetencion { get; set; }
        public List<string> OpcionesBienServicio { get; set; }
        public List<string> FormasPago606 { get; set; }
        
        // Control de conexión
        private bool isConnected = false;

        /// <summary>
        /// Proveedor de QuickBooks con su estado de exclusión del 606. La columna
        /// "Excluir" es editable y guarda/quita el flag al instante (sin el ciclo
        /// Guardar/Consultar de las cuentas).
        /// </summary>
        public sealed class ProveedorExclusionRow : INotifyPropertyChanged
        {
            /// <summary>
            /// These three properties raise no change notification, so the grid shows them as they
            /// were when the row was built. Only Excluded and Estado refresh a displayed row live.
            /// </summary>
            public string VendorListId { get; set; }
            public string VendorName { get; set; }
            public string AccountNumber { get; set; }

            /// <summary>
            /// Backing field for Excluded. The setter raises PropertyChanged on every assignment,
            /// even when the value is unchanged, so changes made from code reach the grid's
            /// checkbox.
            /// </summary>
            private bool _excluded;
            public bool Excluded
            {
                get { return _excluded; }
                set { _excluded = value; Notify(nameof(Excluded)); }
            }

            private string _estado;
            /// <summary>
            /// Note shown beside a vendor. Within this window it is set only for saved exclusions
            /// that no longer come back from the QuickBooks vendor query.
            /// </summary>
            public string Estado
            {
                get { return _estado; }
                set { _estado = value; Notify(nameof(Estado)); }
            }

            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// Raises PropertyChanged for the given property name. It does nothing when no handler
            /// is attached.
            /// </summary>
            private void Notify(string name)
            {
                // The handler is copied to a local before the null check, so an unsubscribe
                // between the check and the call cannot make the invocation throw.
                var h = PropertyChanged;
                if (h != null) h(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Backing list for the vendor grid, shared by the initial load, the QuickBooks vendor
        /// query and the filter. The grid always receives a filtered copy made by
        /// AplicarFiltroProveedores, never this list itself.
        /// </summary>
        private readonly List<ProveedorExclusionRow> proveedoresRows = new List<ProveedorExclusionRow>();

        /// <summary>
        /// Stores the session and creates empty lists, so later handlers can call Clear and
        /// AddRange without null checks. The option lists are built here, but setup that needs the
        /// named XAML controls waits for Loaded.
        /// </summary>
        public Formato606ConfigWindow(QBSDKManager qbManager)
        {
            InitializeComponent();
            
            this.qbManager = qbManager;
            this.accountQuery = new QBAccountQuery(qbManager);
            this.cuentasList = new List<QBAccountQuery.AccountInfo>();
            this.nombresMismoNivel = new List<Fiscal.SameLevelNameGroup>();
            this.cuentasFiltradas = new List<QBAccountQuery.AccountInfo>();
            this.metodosPago606PorCuenta = new List<PaymentMethod606AccountMapping>();
            
            
            // Inicializar las listas de opciones para los ComboBox
            InitializeComboBoxLists();
            
            // Suscribirse al evento Loaded para asegurar que todo esté inicializado
            Loaded += (s, e) => {
                // InitializeWindow runs before CheckConnection, so the connection status
                // overwrites the idle text that initialization puts in txtEstadoCuentas.
                try
                {
                    InitializeWindow();
                    CheckConnection();
                }
                catch (Exception ex)
                {
                    // Both calls above catch their own exceptions, so this box acts only as a last
                    // guard for anything thrown outside them.
                    MessageBox.Show($"Error durante la inicialización: {ex.Message}", 
                                   "Error de Inicialización", 
                                   MessageBoxButton.OK, 
                                   MessageBoxImage.Error);
                }
            };
        }

        /// <summary>
        /// Builds the combo option lists in the constructor, before any grid column exists. The
        /// withholding list and the goods-or-service list start with an empty entry so a selection
        /// can be cleared. Without a database, the goods/services list is a single empty string, so
        /// its column still offers a blank choice.
        /// </summary>
        private void InitializeComboBoxLists()
        {
            var dbManager = ResolveDatabaseManager();
            // includeEmptyOption asks the database for a blank first entry, matching the empty
            // entry hard-coded at the start of the other lists.
            TiposBienesServicios = dbManager == null
                ? new List<string> { string.Empty }
                : dbManager.GetFormato606TipoBienesServiciosOptions(includeEmptyOption: true);

            // Tipos de retención
            TiposRetencion = new List<string>
            {
                "", 
                "01 – ALQUILERES", 
                "02 – HONORARIOS POR SERVICIOS", 
                "03 – OTRAS RENTAS", 
                "04 – OTRAS RENTAS (Rentas Presuntas)", 
                "05 – INTERESES PAGADOS A PERSONAS JURÍDICAS RESIDENTES", 
                "06 – INTERESES PAGADOS A PERSONAS FÍSICAS RESIDENTES", 
                "07 – RETENCIÓN POR PROVEEDORES DEL ESTADO",
                "08 – JUEGOS TELEFÓNICOS"
            };

            // Opciones de Bien o Servicio
            OpcionesBienServicio = new List<string>
            {
                "", 
                "Bien", 
                "Servicio"
            };

            // Copies the payment-method catalog into the list used by the "Forma de Pago DGII"
            // column of the payment grid.
            FormasPago606 = PaymentMethod606Catalog.All.ToList();
        }

        /// <summary>
        /// Returns the multi-tenant DatabaseManager when both that service and its manager are
        /// initialized. Otherwise it applies the same test to the legacy service, and returns null
        /// when neither passes. Example: if the multi-tenant service is initialized but its manager
        /// is not, the legacy manager is returned instead of failing.
        /// </summary>
        private DatabaseManager ResolveDatabaseManager()
        {
            if (MultiTenantDatabaseService.Instance.IsInitialized)
            {
                var mtDbManager = MultiTenantDatabaseService.Instance.DatabaseManager;
                if (mtDbManager != null && mtDbManager.IsInitialized)
                {
                    return mtDbManager;
                }
            }

            // Reached when the multi-tenant service is not initialized or its manager is null or
            // not ready.
            if (DatabaseService.Instance.IsInitialized)
            {
                var legacyDbManager = DatabaseService.Instance.DatabaseManager;
                if (legacyDbManager != null && legacyDbManager.IsInitialized)
                {
                    return legacyDbManager;
                }
            }

            return null;
        }

        /// <summary>
        /// Runs on Loaded. The null checks throw so that a missing named control surfaces once, in
        /// the message box below, instead of as scattered null references later. It then resets the
        /// account and payment panels to their idle text and loads the data that comes from the
        /// database.
        /// </summary>
        private void InitializeWindow()
        {
            try
            {
                // Verificar que los controles estén inicializados antes de usarlos
                if (txtEstadoCuentas == null)
                {
                    throw new InvalidOperationException("TextBlock txtEstadoCuentas no se ha inicializado correctamente");
                }
                
                if (txtContadorCuentas == null)
                {
                    throw new InvalidOperationException("TextBlock txtContadorCuentas no se ha inicializado correctamente");
                }
                
                if (dgCuentas == null)
                {
                    throw new InvalidOperationException("DataGrid dgCuentas no se ha inicializado correctamente");
                }

                if (dgMetodosPago606 == null)
                {
                    throw new InvalidOperationException("DataGrid dgMetodosPago606 no se ha inicializado correctamente");
                }

                // Inicializar controles
                txtEstadoCuentas.Text = "Listo para consultar cuentas del catálogo";
                txtContadorCuentas.Text = "0 cuentas";
                dgCuentas.ItemsSource = null;
                // Unbinding both grids here means nothing shows until a catalog query or an import
                // fills the lists.
                dgMetodosPago606.ItemsSource = null;
                txtEstadoMetodosPago606.Text = "Consulte cuentas para cargar mapeos de metodos de pago 606.";
                txtContadorMetodosPago606.Text = "0 cuentas banco";

                // The preference and the vendor exclusions come from the company database alone,
                // so they load even when QuickBooks is not connected.
                CargarPreferenciasGenerales606();
                InicializarProveedoresExcluidos();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error inicializando la ventana: {ex.Message}", 
                               "Error de Inicialización", 
                               MessageBoxButton.OK, 
                               MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Carga los proveedores ya excluidos del 606 para que el administrador
        /// pueda confirmarlos o quitarlos con un checkbox.
        /// </summary>
        private void InicializarProveedoresExcluidos()
        {
            try
            {
                var dbManager = ResolveDatabaseManager();
                // Without a database the store stays null, which makes the vendor query and
                // checkbox handlers refuse to act.
                if (dbManager == null)
                {
                    txtEstadoProveedoresExcluidos.Text = "❌ Base de datos de la empresa no disponible; no se pueden administrar exclusiones.";
                    return;
                }

                // The store is created here once per window and reused by the vendor query and by
                // every checkbox click.
                exclusionStore = new Fiscal.Formato606VendorExclusionStore(dbManager);
                // Rows are rebuilt from the saved exclusions alone. The account number is unknown
                // until QuickBooks vendors are queried, so it is left empty, and every row starts
                // checked.
                proveedoresRows.Clear();

                // Los ya excluidos aparecen siempre (aunque aún no se hayan cargado de QBD).
                foreach (var saved in exclusionStore.GetAll())
                {
                    proveedoresRows.Add(new ProveedorExclusionRow
                    {
                        VendorListId = saved.VendorListId,
                        VendorName = saved.VendorName,
                        AccountNumber = string.Empty,
                        Excluded = true
                    });
                }

                // Applies the current search text and the "only excluded" checkbox, so the grid
                // and the counter match the rows just built.
                AplicarFiltroProveedores();
                txtEstadoProveedoresExcluidos.Text = proveedoresRows.Count > 0
                    ? "Proveedores excluidos guardados. Use 'Consultar proveedores' para agregar más."
                    : "Consulte proveedores para marcar los que desea excluir.";
            }
            catch (Exception ex)
            {
                // The failure is logged and shown in the vendor status line only. The account
                // panels stay usable.
                FileLogger.Error("Error cargando proveedores excluidos del 606", ex);
                txtEstadoProveedoresExcluidos.Text = $"Error cargando proveedores excluidos: {ex.Message}";
            }
        }

        /// <summary>
        /// Consulta proveedores de QuickBooks y los muestra con su estado actual
        /// de exclusión.
        /// </summary>
        private async void btnConsultarProveedores_Click(object sender, RoutedEventArgs e)
        {
            // Both guards run before the button is disabled, so an early return leaves the button
            // enabled.
            if (!isConnected)
            {
                MessageBox.Show("No hay conexión activa con QuickBooks. Conecte desde la ventana principal primero.",
                               "Conexión Requerida", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (exclusionStore == null)
            {
                MessageBox.Show("La base de datos de la empresa no está disponible.",
                               "Proveedores excluidos", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                btnConsultarProveedores.IsEnabled = false;
                txtEstadoProveedoresExcluidos.Text = "🔍 Consultando proveedores de QuickBooks...";

                // The vendor query runs on a pool thread to keep the window responsive. The code
                // after await resumes on the UI thread, which the grid and status updates need.
                var vendorQuery = new FENTAZO_Desktop.QBSDK.QBVendorQuery(qbManager);
                var vendors = await Task.Run(() => vendorQuery.QueryVendors(DateTime.MinValue));

                // Saved exclusions are read after the query returns, so each row's checkbox
                // reflects the store at that moment.
                var excludedIds = exclusionStore.GetExcludedListIds();
                // Keyed by trimmed ListID with ordinal comparison. If a vendor comes back twice
                // under the same ID, only the later entry is kept. Vendors with a blank ID are
                // skipped because an exclusion could not be stored for them.
                var porId = new Dictionary<string, ProveedorExclusionRow>(StringComparer.Ordinal);

                foreach (var v in vendors.Where(x => !string.IsNullOrWhiteSpace(x.ListID)))
                {
                    // The display name falls back to CompanyName when FullName is blank. The
                    // trimmed ID is both the key and the stored VendorListId, so it matches what
                    // exclusionStore.Add receives later.
                    porId[v.ListID.Trim()] = new ProveedorExclusionRow
                    {
                        VendorListId = v.ListID.Trim(),
                        VendorName = string.IsNullOrWhiteSpace(v.FullName) ? v.CompanyName : v.FullName,
                        AccountNumber = v.AccountNumber ?? string.Empty,
                        Excluded = excludedIds.Contains(v.ListID.Trim())
                    };
                }

                // Excluidos previamente que ya no aparecen en la consulta (inactivos o
                // eliminados en QB): se conservan visibles para poder quitarlos.
                foreach (var saved in exclusionStore.GetAll())
                {
                    // Saved IDs are made null-safe and trimmed before lookup so they compare equal
                    // to the keys built from QuickBooks. An empty saved ID is dropped.
                    var id = (saved.VendorListId ?? string.Empty).Trim();
                    if (id.Length > 0 && !porId.ContainsKey(id))
                    {
                        porId[id] = new ProveedorExclusionRow
                        {
                            VendorListId = id,
                            VendorName = saved.VendorName,
                            AccountNumber = string.Empty,
                            Excluded = true,
                            Estado = "No aparece en QuickBooks (inactivo o eliminado)"
                        };
                    }
                }

                proveedoresRows.Clear();
                // The whole list is replaced and sorted by vendor name, ignoring case under the
                // current culture. Saved-only rows therefore mix in alphabetically with the
                // queried ones.
                proveedoresRows.AddRange(porId.Values.OrderBy(r => r.VendorName, StringComparer.CurrentCultureIgnoreCase));
                AplicarFiltroProveedores();

                // vendors.Count counts every vendor returned, including any skipped for a blank
                // ID, so it can exceed the number of rows added.
                txtEstadoProveedoresExcluidos.Text =
                    $"✅ {vendors.Count} proveedores de QuickBooks. Marque 'Excluir' en los que no deben leerse en el 606.";
            }
            catch (Exception ex)
            {
                FileLogger.Error("Error consultando proveedores para exclusión del 606", ex);
                txtEstadoProveedoresExcluidos.Text = $"Error consultando proveedores: {ex.Message}";
                MessageBox.Show($"Error consultando proveedores: {ex.Message}", "Error",
                               MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Re-enabled in finally, so a failed query does not leave the button locked.
                btnConsultarProveedores.IsEnabled = true;
            }
        }

        /// <summary>
        /// Rebuilds the vendor grid's items from proveedoresRows on each call. It combines the
        /// "only excluded" checkbox with a case-insensitive substring search on name or account
        /// number. Example: text "ferre" with the checkbox on shows only excluded vendors whose
        /// name or account number contains "ferre".
        /// </summary>
        private void AplicarFiltroProveedores()
        {
            // Guards calls made before the grid is assigned. The null-conditional reads below do
            // the same for the search box and the checkbox.
            if (dgProveedoresExcluidos == null) return;

            string texto = (txtBusquedaProveedores?.Text ?? string.Empty).Trim();
            bool soloExcluidos = chkSoloProveedoresExcluidos?.IsChecked == true;

            IEnumerable<ProveedorExclusionRow> filtrado = proveedoresRows;
            if (soloExcluidos)
            {
                filtrado = filtrado.Where(r => r.Excluded);
            }
            if (texto.Length > 0)
            {
                filtrado = filtrado.Where(r =>
                    (r.VendorName ?? string.Empty).IndexOf(texto, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    (r.AccountNumber ?? string.Empty).IndexOf(texto, StringComparison.OrdinalIgnoreCase) >= 0);
            }

            // ToList hands the grid a fresh snapshot, so each filter change rebinds rather than
            // reusing the previous list.
            dgProveedoresExcluidos.ItemsSource = filtrado.ToList();
            ActualizarContadorProveedores();
        }

        private void ActualizarContadorProveedores()
        {
            if (txtContadorProveedoresExcluidos != null)
            {
                // Counts exclusions over all rows, not just the filtered ones, so the figure does
                // not change while searching.
                txtContadorProveedoresExcluidos.Text = $"{proveedoresRows.Count(r => r.Excluded)} excluidos";
            }
        }

        private void txtBusquedaProveedores_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            AplicarFiltroProveedores();
        }

        private void chkSoloProveedoresExcluidos_Changed(object sender, RoutedEventArgs e)
        {
            AplicarFiltroProveedores();
        }

        /// <summary>
        /// Checkbox "Excluir": guarda o quita la exclusión al instante, sin tener
        /// que consultar/guardar la lista de cuentas.
        /// </summary>
        private void chkProveedorExcluido_Click(object sender, RoutedEventArgs e)
        {
            // The row comes from the checkbox's DataContext. A click with no row behind it, or
            // with no store available, does nothing.
            var check = sender as System.Windows.Controls.CheckBox;
            var row = check?.DataContext as ProveedorExclusionRow;
            if (row == null || exclusionStore == null) return;

            // WPF toggles the checkbox before raising Click, so IsChecked already holds the new
            // state that must be saved.
            bool excluido = check.IsChecked == true;
            try
            {
                if (excluido)
                {
                    // The current display name is saved together with the ID, and
                    // InicializarProveedoresExcluidos uses it to show the vendor before any
                    // QuickBooks query.
                    exclusionStore.Add(row.VendorListId, row.VendorName);
                }
                else
                {
                    exclusionStore.Remove(row.VendorListId);
                }

                // The row flag changes only after the store call succeeds, which keeps the row,
                // the counter and the store in step.
                row.Excluded = excluido;
                ActualizarContadorProveedores();
                txtEstadoProveedoresExcluidos.Text = excluido
                    ? $"'{row.VendorName}' excluido: no se leerá en el 606 desde la próxima consulta."
                    : $"'{row.VendorName}' vuelve a incluirse en el 606 desde la próxima consulta.";
            }
            catch (Exception ex)
            {
                FileLogger.Error("Error guardando exclusión de proveedor del 606", ex);
                // On failure the checkbox is flipped back to its previous state, so the screen
                // does not show a change that was not saved.
                check.IsChecked = !excluido;
                MessageBox.Show($"No se pudo guardar el cambio: {ex.Message}", "Proveedores excluidos",
                               MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Sets isConnected from the account query's connection state and enables or disables the
        /// account query button to match. It runs once, on Loaded, and nothing else in the window
        /// sets isConnected.
        /// </summary>
        private void CheckConnection()
        {
            try
            {
                // Verificar que los controles estén inicializados
                if (txtEstadoCuentas == null)
                {
                    throw new System.InvalidOperationException("TextBlock txtEstadoCuentas no se ha inicializado correctamente");
                }
                
                if (btnConsultarCuentas == null)
                {
                    throw new System.InvalidOperationException("Button btnConsultarCuentas no se ha inicializado correctamente");
                }
                
                if (accountQuery != null && accountQuery.IsConnected)
                {
                    isConnected = true;
                    // GetConnectionInfo supplies the text shown before the ready message.
                    txtEstadoCuentas.Text = $"✅ {accountQuery.GetConnectionInfo()}. Listo para consultar todas las cuentas.";
                    btnConsultarCuentas.IsEnabled = true;
                }
                else
                {
                    isConnected = false;
                    txtEstadoCuentas.Text = "❌ No hay conexión activa con QuickBooks. Conecte desde la ventana principal primero.";
                    btnConsultarCuentas.IsEnabled = false;
                }
            }
            catch (Exception ex)
            {
                // The catch leaves isConnected unchanged and disables the account query button
                // when that button exists.
                if (txtEstadoCuentas != null)
                {
                    txtEstadoCuentas.Text = $"Error verificando conexión: {ex.Message}";
                }
                if (btnConsultarCuentas != null)
                {
                    btnConsultarCuentas.IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// Uses the same lookup order as ResolveDatabaseManager: multi-tenant first, then legacy,
        /// and null when neither has an initialized manager.
        /// </summary>
        private DatabaseManager ObtenerDatabaseManagerDisponible()
        {
            if (MultiTenantDatabaseService.Instance.IsInitialized)
            {
                var mtDbManager = MultiTenantDatabaseService.Instance.DatabaseManager;
                if (mtDbManager != null && mtDbManager.IsInitialized)
                {
                    return mtDbManager;
                }
            }

            if (DatabaseService.Instance.IsInitialized)
            {
                var legacyDbManager = DatabaseService.Instance.DatabaseManager;
                if (legacyDbManager != null && legacyDbManager.IsInitialized)
                {
                    return legacyDbManager;
                }
            }

            return null;
        }

        /// <summary>
        /// Shows the saved preference in the checkbox. A missing database or any error leaves the
        /// box unchecked. Example: a stored value of " Yes " is trimmed and matched
        /// case-insensitively, so the box is checked.
        /// </summary>
        private void CargarPreferenciasGenerales606()
        {
            try
            {
                // Returns before touching the database when the checkbox does not exist, so the
                // preference is not read at all in that case.
                if (chkItbisProporcionalBienes == null)
                {
                    return;
                }

                var dbManager = ObtenerDatabaseManagerDisponible();
                if (dbManager == null || !dbManager.IsInitialized)
                {
                    chkItbisProporcionalBienes.IsChecked = false;
                    return;
                }

                // A missing setting falls back to "0", which EsValorBooleanoActivo reads as false.
                string valor = dbManager.GetCompanySetting(ItbisProporcionalBienesSettingKey, "0");
                chkItbisProporcionalBienes.IsChecked = EsValorBooleanoActivo(valor);
                System.Diagnostics.Debug.WriteLine($"Preferencia {ItbisProporcionalBienesSettingKey} cargada: {valor}");
            }
            catch (Exception ex)
            {
                if (chkItbisProporcionalBienes != null)
                {
                    chkItbisProporcionalBienes.IsChecked = false;
                }
                System.Diagnostics.Debug.WriteLine($"Error cargando preferencia general 606: {ex.Message}");
            }
        }

        /// <summary>
        /// Writes the checkbox state as "1" or "0". Without an initialized database or the checkbox
        /// it does nothing, and the stored value stays as it was.
        /// </summary>
        private void GuardarPreferenciasGenerales606(DatabaseManager dbManager)
        {
            if (dbManager == null || !dbManager.IsInitialized || chkItbisProporcionalBienes == null)
            {
                return;
            }

            string valor = chkItbisProporcionalBienes.IsChecked == true ? "1" : "0";
            dbManager.SaveCompanySetting(ItbisProporcionalBienesSettingKey, valor);
            System.Diagnostics.Debug.WriteLine($"Preferencia {ItbisProporcionalBienesSettingKey} guardada: {valor}");
        }

        /// <summary>
        /// Accepts "1", "true", "yes" or "si" after trimming, with the words compared
        /// case-insensitively. Anything else, including null or blank, is false. Unlike
        /// ParseCsvBool, it does not accept "sí" or "x".
        /// </summary>
        private static bool EsValorBooleanoActivo(string rawValue)
        {
            if (string.IsNullOrWhiteSpace(rawValue))
            {
                return false;
            }

            string value = rawValue.Trim();
            return value == "1"
                || value.Equals("true", StringComparison.OrdinalIgnoreCase)
                || value.Equals("yes", StringComparison.OrdinalIgnoreCase)
                || value.Equals("si", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Loads the full account catalog. The QuickBooks call runs on a pool thread, and every
        /// touch of the lists or controls is sent back to the UI thread with Dispatcher.Invoke. The
        /// inner catch reports query failures; the outer catch covers failures before or around the
        /// task.
        /// </summary>
        private async void btnConsultarCuentas_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!isConnected)
                {
                    MessageBox.Show("No hay conexión activa con QuickBooks. Conecte desde la ventana principal primero.",
                                   "Conexión Requerida", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Disabled before the task starts. The finally block inside the task re-enables it
                // whether the query succeeds or fails.
                btnConsultarCuentas.IsEnabled = false;
                txtEstadoCuentas.Text = "🔍 Consultando todas las cuentas del catálogo...";

                await Task.Run(() =>
                {
                    try
                    {
                        // Runs off the UI thread, so it must not touch any control or shared list
                        // directly.
                        var accounts = accountQuery.QueryAllAccounts();

                        // Everything that reads or changes the grids or the shared lists runs
                        // inside this Invoke, on the UI thread.
                        this.Dispatcher.Invoke(() =>
                        {
                            cuentasList.Clear();
                            // The list contents are replaced rather than the list object, so
                            // cuentasFiltradas and any other reference keep pointing at a valid
                            // list.
                            cuentasList.AddRange(accounts);
                            
                            // Cargar configuración existente para cada cuenta
                            CargarConfiguracionExistente();
                            // By this point the call above has copied saved configuration onto the
                            // fresh account objects. Payment mappings are then built from the bank
                            // and card accounts in the new list.
                            CargarMapeosMetodosPago606();
                            
                            // Aplicar filtro si existe
                            DetectarNombresMismoNivel();
                            // Same-level names are detected first because AplicarFiltroBusqueda
                            // appends its notice based on nombresMismoNivel.
                            AplicarFiltroBusqueda();
                            
                            // This overwrites the status the filter just set, so the same-level
                            // notice is appended again below.
                            txtEstadoCuentas.Text = $"✅ Consulta completada. Se encontraron {cuentasList.Count} cuentas.";
                            if (nombresMismoNivel != null && nombresMismoNivel.Count > 0)
                                txtEstadoCuentas.Text += " · Hay cuentas con el mismo nombre en el mismo nivel; cada una se configura aparte.";
                            txtContadorCuentas.Text = $"{cuentasFiltradas.Count} cuentas mostradas";
                            
                            MessageBox.Show($"Consulta completada exitosamente.\nSe encontraron {cuentasList.Count} cuentas en el catálogo.",
                                          "Consulta Exitosa", MessageBoxButton.OK, MessageBoxImage.Information);
                            // Shown after the success box, and only when same-level groups exist.
                            AvisarNombresRepetidos();
                        });
                    }
                    catch (Exception ex)
                    {
                        this.Dispatcher.Invoke(() =>
                        {
                            txtEstadoCuentas.Text = $"Error consultando cuentas: {ex.Message}";
                            MessageBox.Show($"Error consultando cuentas: {ex.Message}", 
                                          "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        });
                    }
                    finally
                    {
                        // finally runs on the worker thread, so re-enabling the button also goes
                        // through the dispatcher.
                        this.Dispatcher.Invoke(() =>
                        {
                            btnConsultarCuentas.IsEnabled = true;
                        });
                    }
                });
            }
            catch (Exception ex)
            {
                // Reached only when something outside the inner try fails, so the button is
                // re-enabled here as well.
                btnConsultarCuentas.IsEnabled = true;
                txtEstadoCuentas.Text = $"Error en la consulta: {ex.Message}";
                MessageBox.Show($"Error en la consulta: {ex.Message}", 
                               "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Empties the lists in place and unbinds both grids. Saved data in the database is left
        /// untouched.
        /// </summary>
        private void btnLimpiarCuentas_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                cuentasList.Clear();
                cuentasFiltradas.Clear();
                nombresMismoNivel?.Clear();
                metodosPago606PorCuenta.Clear();
                dgCuentas.ItemsSource = null;
                dgMetodosPago606.ItemsSource = null;
                txtBusqueda.Text = "";
                txtEstadoCuentas.Text = "Listo para consultar cuentas del catálogo";
                txtContadorCuentas.Text = "0 cuentas";
                txtEstadoMetodosPago606.Text = "Consulte cuentas para cargar mapeos de metodos de pago 606.";
                txtContadorMetodosPago606.Text = "0 cuentas banco";
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error limpiando datos: {ex.Message}", 
                               "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Exports only the accounts currently shown in cuentasFiltradas, so an active search
        /// limits which accounts reach the file.
        /// </summary>
        private void btnExportarCuentas_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (cuentasFiltradas == null || !cuentasFiltradas.Any())
                {
                    MessageBox.Show("No hay datos para exportar. Consulte las cuentas primero.",
                                  "Sin datos", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Uses the Windows Forms dialog. The default name carries a yyyyMMdd_HHmmss
                // timestamp, so repeated exports get distinct names.
                var saveFileDialog = new System.Windows.Forms.SaveFileDialog
                {
                    Filter = "Archivos CSV (*.csv)|*.csv|Todos los archivos (*.*)|*.*",
                    FileName = $"Configuracion_Cuentas_Formato606_{DateTime.Now:yyyyMMdd_HHmmss}.csv",
                    Title = "Exportar Configuración de Cuentas Formato 606"
                };

                if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    ExportCuentasToCSV(saveFileDialog.FileName);
                    MessageBox.Show($"Configuración exportada exitosamente a:\n{saveFileDialog.FileName}",
                                  "Exportación Exitosa", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error exportando las cuentas: {ex.Message}", 
                               "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Writes one CSV row per shown account, with every field quoted by CsvEscape and every
        /// flag as 1 or 0. The header names match those ImportarConfiguracionDesdeCsv looks up, so
        /// an exported file can be imported again. CodigoFormaPago606 is informational: the import
        /// recomputes the code from FormaPago606.
        /// </summary>
        private void ExportCuentasToCSV(string filePath)
        {
            var csv = new StringBuilder();
            
            // Indexes the payment mappings by account ID, keeping the first when an ID repeats.
            // Accounts with no mapping, such as non-payment accounts, leave both payment columns
            // blank.
            var metodosPorCuenta = (metodosPago606PorCuenta ?? new List<PaymentMethod606AccountMapping>())
                .Where(m => !string.IsNullOrWhiteSpace(m.AccountListID))
                .GroupBy(m => m.AccountListID)
                .ToDictionary(g => g.Key, g => g.First());

            // Encabezados CSV
            csv.AppendLine("ListID,Número,Nombre,Nombre Completo,Tipo,Activa,TipoBienesServiciosSeleccionado,BienServicioSeleccionado,ITBIS,ITBISRetenido,ITBISLlevadoAlCosto,RetencionISR,TipoRetencion,PropinaLegal,ISC,OtrosImpuestos,EsDescuento,FormaPago606,CodigoFormaPago606");
            
            // Datos de cuentas - Bool a 1/0
            foreach (var cuenta in cuentasFiltradas)
            {
                // A null ListID is looked up as an empty string, which finds nothing because blank
                // IDs were filtered out above.
                metodosPorCuenta.TryGetValue(cuenta.ListID ?? string.Empty, out var metodoPago606);
                string formaPago606 = metodoPago606?.DgiiPaymentLabel ?? string.Empty;
                // The code is the first two characters of the normalized label; for example, "04 -
                // COMPRA A CREDITO" gives "04". A blank label gives an empty code and skips
                // normalization.
                string codigoFormaPago = string.IsNullOrWhiteSpace(formaPago606)
                    ? string.Empty
                    : PaymentMethod606Catalog.NormalizeOrDefault(formaPago606, "04 - COMPRA A CREDITO").Substring(0, 2);

                var line = string.Join(",",
                    CsvEscape(cuenta.ListID),
                    CsvEscape(cuenta.AccountNumber),
                    CsvEscape(cuenta.Name),
                    CsvEscape(cuenta.FullName),
                    CsvEscape(cuenta.AccountType),
                    CsvEscape(cuenta.IsActive ? "1" : "0"),
                    CsvEscape(cuenta.TipoBienesServiciosSeleccionado),
                    CsvEscape(cuenta.BienServicioSeleccionado),
                    CsvEscape(cuenta.Itbis ? "1" : "0"),
                    CsvEscape(cuenta.ItbisRetenido ? "1" : "0"),
                    CsvEscape(cuenta.ItbisLlevadoAlCosto ? "1" : "0"),
                    CsvEscape(cuenta.RetencionISR ? "1" : "0"),
                    CsvEscape(cuenta.TipoRetencion),
                    CsvEscape(cuenta.PropinaLegal ? "1" : "0"),
                    CsvEscape(cuenta.ISC ? "1" : "0"),
                    CsvEscape(cuenta.OtrosImpuestos ? "1" : "0"),
                    CsvEscape(cuenta.EsDescuento ? "1" : "0"),
                    CsvEscape(formaPago606),
                    CsvEscape(codigoFormaPago)
                );
                csv.AppendLine(line);
            }
            
            // Encoding.UTF8 writes a byte-order mark. Reading back with UTF8 strips it, so the
            // first header still reads as "ListID" on import.
            File.WriteAllText(filePath, csv.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// Import flow: pick a file, resolve the database, apply each row (written to the database
        /// as it goes), write a log beside the CSV, refresh both grids, then summarize. Failures
        /// before the report exists abort with an error box; row-level problems are collected in
        /// the report instead.
        /// </summary>
        private void btnImportarConfigCsv_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var openFileDialog = new System.Windows.Forms.OpenFileDialog
                {
                    Filter = "Archivos CSV (*.csv)|*.csv|Todos los archivos (*.*)|*.*",
                    Title = "Importar Configuración de Cuentas Formato 606"
                };

                if (openFileDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }

                var dbManager = ResolveDatabaseManager();
                if (dbManager == null)
                {
                    // Thrown after the file is picked but before any row is read, so nothing is
                    // written.
                    throw new Exception("No se encontró un DatabaseManager inicializado para importar.");
                }

                var importReport = ImportarConfiguracionDesdeCsv(openFileDialog.FileName, dbManager);
                // The log is written even when every row failed, and its path is shown in the
                // summary.
                string logPath = GuardarLogImportacion(openFileDialog.FileName, importReport);

                // Rebinding dgCuentas shows any accounts the import appended to cuentasFiltradas.
                // CargarMapeosMetodosPago606 then reloads mappings from the database, picking up
                // the payment methods the import just saved.
                ConfigurarComboBoxes();
                dgCuentas.ItemsSource = null;
                dgCuentas.ItemsSource = cuentasFiltradas;
                CargarMapeosMetodosPago606();

                var mensaje = new StringBuilder();
                mensaje.AppendLine("Importación finalizada.");
                mensaje.AppendLine($"Filas leídas: {importReport.TotalFilasLeidas}");
                mensaje.AppendLine($"Importadas correctamente: {importReport.FilasExitosas}");
                mensaje.AppendLine($"Con errores: {importReport.FilasConError}");
                mensaje.AppendLine($"Log: {logPath}");

                if (importReport.Errores.Any())
                {
                    mensaje.AppendLine();
                    mensaje.AppendLine("Errores detectados:");
                    // At most 15 errors are listed. For example, 20 errors show 15 lines plus "...
                    // y 5 errores adicionales". The full list is in the log file.
                    foreach (var err in importReport.Errores.Take(15))
                    {
                        mensaje.AppendLine($"- {err}");
                    }
                    if (importReport.Errores.Count > 15)
                    {
                        mensaje.AppendLine($"- ... y {importReport.Errores.Count - 15} errores adicionales.");
                    }
                }

                txtEstadoCuentas.Text = $"Importación CSV completada: {importReport.FilasExitosas} exitosas, {importReport.FilasConError} con errores.";
                // The status turns orange when any row failed and green otherwise.
                txtEstadoCuentas.Foreground = importReport.FilasConError > 0 ? System.Windows.Media.Brushes.DarkOrange : System.Windows.Media.Brushes.Green;

                MessageBox.Show(mensaje.ToString(),
                    importReport.FilasConError > 0 ? "Importación Completada con Observaciones" : "Importación Exitosa",
                    MessageBoxButton.OK,
                    importReport.FilasConError > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error importando configuración CSV: {ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Reads the whole file, takes the first non-blank line as the header and maps header names
        /// to column indexes, ignoring case. Each later non-blank line updates one account by
        /// ListID and is written to AccountConfig606 at once, so rows before a failing row stay
        /// saved. Problems with the whole file throw; a bad row only adds to FilasConError with its
        /// line number.
        /// </summary>
        private ImportConfigReport ImportarConfiguracionDesdeCsv(string filePath, DatabaseManager dbManager)
        {
            var report = new ImportConfigReport();
            string[] lines = File.ReadAllLines(filePath, Encoding.UTF8);

            // This checks physical lines, and blank ones count. A file with a header and a blank
            // second line passes this check and simply reads zero rows.
            if (lines.Length < 2)
            {
                throw new Exception("El archivo CSV no contiene filas de datos.");
            }

            int headerIndex = Array.FindIndex(lines, l => !string.IsNullOrWhiteSpace(l));
            if (headerIndex < 0)
            {
                throw new Exception("No se encontró encabezado en el archivo CSV.");
            }

            var headers = SplitCsvLine(lines[headerIndex]);
            // A header that repeats a name, compared ignoring case, makes ToDictionary throw,
            // which aborts the import before any row is applied.
            var indexByName = headers
                .Select((name, idx) => new { Name = (name ?? string.Empty).Trim(), Idx = idx })
                .ToDictionary(x => x.Name, x => x.Idx, StringComparer.OrdinalIgnoreCase);

            // The identity and tax columns must exist. Nombre, Nombre Completo, Número, Tipo,
            // EsDescuento and FormaPago606 are optional and read as empty when absent.
            string[] requiredColumns = {
                "ListID", "TipoBienesServiciosSeleccionado", "BienServicioSeleccionado",
                "ITBIS", "ITBISRetenido", "ITBISLlevadoAlCosto", "RetencionISR", "TipoRetencion",
                "PropinaLegal", "ISC", "OtrosImpuestos"
            };
            foreach (var col in requiredColumns)
            {
                if (!indexByName.ContainsKey(col))
                {
                    throw new Exception($"El CSV no contiene la columna requerida '{col}'.");
                }
            }

            // Known accounts are looked up by exact ListID, so an imported ID must match case
            // exactly. The first account wins if an ID appears twice in cuentasList.
            var cuentasPorId = (cuentasList ?? new List<QBAccountQuery.AccountInfo>())
                .Where(c => !string.IsNullOrWhiteSpace(c.ListID))
                .GroupBy(c => c.ListID)
                .ToDictionary(g => g.Key, g => g.First());

            for (int i = headerIndex + 1; i < lines.Length; i++)
            {
                string rawLine = lines[i];
                if (string.IsNullOrWhiteSpace(rawLine))
                {
                    continue;
                }

                report.TotalFilasLeidas++;
                // Reported as a 1-based line of the file, counting blank and header lines. For
                // example, array index 3 is reported as "Línea 4".
                int lineNumber = i + 1;

                try
                {
                    var cols = SplitCsvLine(rawLine);
                    string listId = ReadCsvValue(cols, indexByName, "ListID");
                    string fullName = ReadCsvValue(cols, indexByName, "Nombre Completo");
                    string simpleName = ReadCsvValue(cols, indexByName, "Nombre");
                    string accountNumber = ReadCsvValue(cols, indexByName, "Número");
                    string accountType = ReadCsvValue(cols, indexByName, "Tipo");

                    if (string.IsNullOrWhiteSpace(listId))
                    {
                        throw new Exception("ListID vacío.");
                    }

                    // An unknown ID is added to both lists and to the lookup, so a later row with
                    // the same ID updates that same object instead of creating another.
                    if (!cuentasPorId.TryGetValue(listId, out var targetAccount))
                    {
                        // Si no existe, se agrega como registro técnico para mantener la configuración.
                        targetAccount = new QBAccountQuery.AccountInfo
                        {
                            ListID = listId,
                            FullName = fullName ?? string.Empty,
                            Name = simpleName ?? string.Empty,
                            AccountNumber = accountNumber ?? string.Empty,
                            AccountType = accountType ?? string.Empty
                        };
                        cuentasList.Add(targetAccount);
                        // Appended to cuentasFiltradas whatever the current search is, so imported
                        // unknown accounts appear in the grid and count in the next save.
                        cuentasFiltradas.Add(targetAccount);
                        cuentasPorId[listId] = targetAccount;
                    }

                    // Every imported field overwrites the account's current value. An empty cell
                    // clears text fields and sets flags to false.
                    targetAccount.TipoBienesServiciosSeleccionado = ReadCsvValue(cols, indexByName, "TipoBienesServiciosSeleccionado");
                    targetAccount.BienServicioSeleccionado = ReadCsvValue(cols, indexByName, "BienServicioSeleccionado");
                    targetAccount.Itbis = ParseCsvBool(ReadCsvValue(cols, indexByName, "ITBIS"));
                    targetAccount.ItbisRetenido = ParseCsvBool(ReadCsvValue(cols, indexByName, "ITBISRetenido"));
                    targetAccount.ItbisLlevadoAlCosto = ParseCsvBool(ReadCsvValue(cols, indexByName, "ITBISLlevadoAlCosto"));
                    targetAccount.RetencionISR = ParseCsvBool(ReadCsvValue(cols, indexByName, "RetencionISR"));
                    targetAccount.TipoRetencion = ReadCsvValue(cols, indexByName, "TipoRetencion");
                    targetAccount.PropinaLegal = ParseCsvBool(ReadCsvValue(cols, indexByName, "PropinaLegal"));
                    targetAccount.ISC = ParseCsvBool(ReadCsvValue(cols, indexByName, "ISC"));
                    targetAccount.OtrosImpuestos = ParseCsvBool(ReadCsvValue(cols, indexByName, "OtrosImpuestos"));
                    // EsDescuento is optional, but without the column the flag is set to false
                    // rather than kept.
                    targetAccount.EsDescuento = indexByName.ContainsKey("EsDescuento")
                        && ParseCsvBool(ReadCsvValue(cols, indexByName, "EsDescuento"));

                    // Por consistencia operativa, evita combinaciones inválidas al importar.
                    int itbisCount = (targetAccount.Itbis ? 1 : 0) +
                                     (targetAccount.ItbisRetenido ? 1 : 0) +
                                     (targetAccount.ItbisLlevadoAlCosto ? 1 : 0);
                    if (itbisCount > 1)
                    {
                        targetAccount.ItbisRetenido = false;
                        targetAccount.ItbisLlevadoAlCosto = false;
                    }

                    // The account is written before the payment mapping. If the mapping fails, the
                    // account row stays saved but the line is counted as an error.
                    GuardarCuentaEnBaseDatos(dbManager, targetAccount);

                    string formaPago606Csv = ReadCsvValue(cols, indexByName, "FormaPago606");
                    // A blank FormaPago606 leaves any existing mapping untouched. A non-blank one
                    // is normalized with the credit-purchase fallback and saved with its
                    // two-character code, whether or not the account is a bank or card account.
                    if (!string.IsNullOrWhiteSpace(formaPago606Csv))
                    {
                        string metodoPago606Normalizado = PaymentMethod606Catalog.NormalizeOrDefault(
                            formaPago606Csv,
                            "04 - COMPRA A CREDITO");
                        dbManager.SavePaymentMethod606AccountMapping(new PaymentMethod606AccountMapping
                        {
                            AccountListID = targetAccount.ListID,
                            AccountName = targetAccount.FullName,
                            AccountType = targetAccount.AccountType,
                            DgiiPaymentLabel = metodoPago606Normalizado,
                            DgiiPaymentCode = metodoPago606Normalizado.Substring(0, 2)
                        });
                    }

                    report.FilasExitosas++;
                    // Success messages go only to the log file, not to the summary box.
                    report.Exitos.Add($"Línea {lineNumber}: ListID '{targetAccount.ListID}' importado correctamente.");
                }
                catch (Exception ex)
                {
                    report.FilasConError++;
                    report.Errores.Add($"Línea {lineNumber}: {ex.Message}");
                }
            }

            return report;
        }

        /// <summary>
        /// Writes the report beside the source CSV as
        /// &lt;name&gt;_import_&lt;yyyyMMdd_HHmmss&gt;.log and returns that path; for example,
        /// cfg.csv gives cfg_import_ followed by the timestamp and .log. Successes are listed
        /// first, then errors, each section with a placeholder line when empty.
        /// </summary>
        private static string GuardarLogImportacion(string sourceCsvPath, ImportConfigReport report)
        {
            // GetDirectoryName returns null for a root path, in which case the application base
            // directory is used instead.
            string directory = Path.GetDirectoryName(sourceCsvPath) ?? AppDomain.CurrentDomain.BaseDirectory;
            string baseName = Path.GetFileNameWithoutExtension(sourceCsvPath) ?? "import_config_606";
            string logPath = Path.Combine(directory, $"{baseName}_import_{DateTime.Now:yyyyMMdd_HHmmss}.log");

            var log = new StringBuilder();
            log.AppendLine("IMPORTACION CONFIGURACION FORMATO 606");
            log.AppendLine($"Fecha: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            log.AppendLine($"Archivo fuente: {sourceCsvPath}");
            log.AppendLine($"Filas leídas: {report.TotalFilasLeidas}");
            log.AppendLine($"Exitosas: {report.FilasExitosas}");
            log.AppendLine($"Errores: {report.FilasConError}");
            log.AppendLine();
            log.AppendLine("=== EXITOS ===");
            if (report.Exitos.Count == 0)
            {
                log.AppendLine("(sin registros exitosos)");
            }
            else
            {
                foreach (string x in report.Exitos) log.AppendLine(x);
            }

            log.AppendLine();
            log.AppendLine("=== ERRORES ===");
            if (report.Errores.Count == 0)
            {
                log.AppendLine("(sin errores)");
            }
            else
            {
                foreach (string x in report.Errores) log.AppendLine(x);
            }

            File.WriteAllText(logPath, log.ToString(), Encoding.UTF8);
            return logPath;
        }

        /// <summary>
        /// Counters and messages for one import. FilasExitosas plus FilasConError equals
        /// TotalFilasLeidas, because each non-blank data line ends in exactly one of the two.
        /// </summary>
        private sealed class ImportConfigReport
        {
            public int TotalFilasLeidas { get; set; }
            public int FilasExitosas { get; set; }
            public int FilasConError { get; set; }
            public List<string> Exitos { get; } = new List<string>();
            public List<string> Errores { get; } = new List<string>();
        }

        /// <summary>
        /// Returns the trimmed cell for a named column, or an empty string when the header lacks
        /// the column or the row is shorter than the header. Example: a row with 10 cells asking
        /// for a column at index 17 gives "".
        /// </summary>
        private static string ReadCsvValue(IReadOnlyList<string> cols, IDictionary<string, int> indexByName, string columnName)
        {
            if (!indexByName.TryGetValue(columnName, out int idx))
            {
                return string.Empty;
            }

            if (idx < 0 || idx >= cols.Count)
            {
                return string.Empty;
            }

            return (cols[idx] ?? string.Empty).Trim();
        }

        /// <summary>
        /// Always wraps the value in quotes and doubles any inner quote, so commas inside names
        /// stay in one field. Null becomes an empty quoted field. Example: Caja "A" becomes "Caja
        /// ""A""".
        /// </summary>
        private static string CsvEscape(string value)
        {
            if (value == null) return "\"\"";
            return $"\"{value.Replace("\"", "\"\"")}\"";
        }

        /// <summary>
        /// After trimming, "1" or (ignoring case) true, yes, si, sí or x mean true. "0", blank and
        /// any other text mean false.
        /// </summary>
        private static bool ParseCsvBool(string value)
        {
            var v = (value ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(v)) return false;
            if (v == "1") return true;
            if (v == "0") return false;
            switch (v.ToLowerInvariant())
            {
                case "true":
                case "yes":
                case "si":
                case "sí":
                case "x":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Splits one line on commas outside quotes. A doubled quote inside quotes becomes one
        /// literal quote; any other quote character only toggles the quoted state and is dropped.
        /// Example: a,"b,c","d""e" gives the fields a, b,c and d"e. An empty line gives one empty
        /// field, and a trailing comma gives a trailing empty field.
        /// </summary>
        private static List<string> SplitCsvLine(string line)
        {
            var result = new List<string>();
            var current = new StringBuilder();
            bool inQuotes = false;

            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];

                if (c == '"')
                {
                    if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        current.Append('"');
                        i++;
                    }
                    else
                    {
                        inQuotes = !inQuotes;
                    }
                    continue;
                }

                if (c == ',' && !inQuotes)
                {
                    result.Add(current.ToString());
                    current.Clear();
                    continue;
                }

                current.Append(c);
            }

            result.Add(current.ToString());
            return result;
        }

        private void dgCuentas_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            try
            {
                // Obtener la cuenta seleccionada
                var cuentaSeleccionada = dgCuentas.SelectedItem as QBAccountQuery.AccountInfo;
                if (cuentaSeleccionada != null)
                {
                    // Selection only updates the status text; it does not change any account.
                    txtEstadoCuentas.Text = $"Cuenta seleccionada: {cuentaSeleccionada.FullName} ({cuentaSeleccionada.AccountType})";
                }
            }
            catch (Exception ex)
            {
                txtEstadoCuentas.Text = $"Error en selección: {ex.Message}";
            }
        }

        /// <summary>
        /// Copies combo choices into the account when an edit is committed, and keeps the three
        /// ITBIS flags mutually exclusive. Columns are recognized by header text, so a header
        /// renamed in XAML silently disables its branch. Only committed edits count; cancelled
        /// edits are ignored.
        /// </summary>
        private void dgCuentas_CellEditEnding(object sender, System.Windows.Controls.DataGridCellEditEndingEventArgs e)
        {
            try
            {
                // Verificar si es edición de ComboBox o CheckBox
                if (e.EditAction == System.Windows.Controls.DataGridEditAction.Commit)
                {
                    var cuenta = e.Row.Item as QBAccountQuery.AccountInfo;
                    if (cuenta != null)
                    {
                        string columnHeader = e.Column.Header?.ToString() ?? "";
                        
                        if (columnHeader == "Tipo de Bienes/Servicios")
                        {
                            var comboBox = e.EditingElement as System.Windows.Controls.ComboBox;
                            if (comboBox != null && comboBox.SelectedItem != null)
                            {
                                string tipoSeleccionado = comboBox.SelectedItem.ToString();
                                cuenta.TipoBienesServiciosSeleccionado = tipoSeleccionado;
                                txtEstadoCuentas.Text = $"Tipo actualizado para {cuenta.FullName}: {tipoSeleccionado}";
                            }
                        }
                        else if (columnHeader == "Bien o Servicio")
                        {
                            var comboBox = e.EditingElement as System.Windows.Controls.ComboBox;
                            if (comboBox != null && comboBox.SelectedItem != null)
                            {
                                string bienServicio = comboBox.SelectedItem.ToString();
                                cuenta.BienServicioSeleccionado = bienServicio;
                                txtEstadoCuentas.Text = $"Bien/Servicio actualizado para {cuenta.FullName}: {bienServicio}";
                            }
                        }
                        else if (columnHeader == "ITBIS" || columnHeader == "ITBIS Retenido" || columnHeader == "ITBIS Llevado al Costo")
                        {
                            // Los flags ITBIS/ItbisRetenido/ItbisLlevadoAlCosto son mutuamente excluyentes.
                            // La autoexclusion se aplica con BeginInvoke y prioridad Background para que
                            // corra despues del cambio del CheckBox.
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                // Only a flag that ended up checked clears the other two.
                                // Unchecking a flag leaves the others as they are.
                                if (columnHeader == "ITBIS" && cuenta.Itbis)
                                {
                                    cuenta.ItbisRetenido = false;
                                    cuenta.ItbisLlevadoAlCosto = false;
                                }
                                else if (columnHeader == "ITBIS Retenido" && cuenta.ItbisRetenido)
                                {
                                    cuenta.Itbis = false;
                                    cuenta.ItbisLlevadoAlCosto = false;
                                }
                                else if (columnHeader == "ITBIS Llevado al Costo" && cuenta.ItbisLlevadoAlCosto)
                                {
                                    cuenta.Itbis = false;
                                    cuenta.ItbisRetenido = false;
                                }

                                txtEstadoCuentas.Text = $"ITBIS actualizado para {cuenta.FullName}: ITBIS={cuenta.Itbis}, Retenido={cuenta.ItbisRetenido}, Costo={cuenta.ItbisLlevadoAlCosto}";
                            }), System.Windows.Threading.DispatcherPriority.Background);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                txtEstadoCuentas.Text = $"Error al actualizar: {ex.Message}";
                MessageBox.Show($"Error al actualizar el tipo: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Replaces a label outside the catalog with the credit-purchase default, then derives the
        /// code from the label's first two characters. Cancelled edits and rows that are not
        /// mappings are ignored.
        /// </summary>
        private void dgMetodosPago606_CellEditEnding(object sender, System.Windows.Controls.DataGridCellEditEndingEventArgs e)
        {
            try
            {
                if (e.EditAction != System.Windows.Controls.DataGridEditAction.Commit)
                {
                    return;
                }

                var mapping = e.Row.Item as PaymentMethod606AccountMapping;
                if (mapping == null)
                {
                    return;
                }

                if (!PaymentMethod606Catalog.IsValid(mapping.DgiiPaymentLabel))
                {
                    mapping.DgiiPaymentLabel = "04 - COMPRA A CREDITO";
                }

                // The first two characters of the label are taken as the code; for example, "04 -
                // COMPRA A CREDITO" gives "04".
                mapping.DgiiPaymentCode = mapping.DgiiPaymentLabel.Substring(0, 2);
                txtEstadoMetodosPago606.Text = $"Metodo actualizado para {mapping.AccountName}: {mapping.DgiiPaymentLabel}";
            }
            catch (Exception ex)
            {
                txtEstadoMetodosPago606.Text = $"Error al actualizar metodo 606: {ex.Message}";
            }
        }

        /// <summary>
        /// Decides which accounts get payment-method mappings. The type is uppercased before
        /// testing, so "Bank", "CreditCard" and "Credit Card" all match, while a null account or
        /// type never does.
        /// </summary>
        private static bool EsCuentaPago606(QBAccountQuery.AccountInfo cuenta)
        {
            if (cuenta == null)
            {
                return false;
            }

            string type = (cuenta.AccountType ?? string.Empty).Trim().ToUpperInvariant();
            return type.Contains("BANK")
                || type.Contains("CREDIT CARD")
                || type.Contains("CREDITCARD");
        }

        /// <summary>
        /// Builds one mapping row per bank or card account, sorted by FullName with Name as
        /// fallback. A saved mapping is reused, with a blank name or type filled from the account
        /// and its label normalized. Otherwise a new row defaults to "04 - COMPRA A CREDITO" with
        /// code "04". Saved mappings for accounts not in cuentasList stay out of the grid.
        /// </summary>
        private void CargarMapeosMetodosPago606()
        {
            try
            {
                var cuentasPago = (cuentasList ?? new List<QBAccountQuery.AccountInfo>())
                    .Where(EsCuentaPago606)
                    .OrderBy(c => c.FullName ?? c.Name)
                    .ToList();

                var dbManager = ObtenerDatabaseManagerDisponible();
                // Without a database, every payment account gets a new default row.
                var mappingsGuardados = dbManager?.GetPaymentMethod606AccountMappings()
                                        ?? new List<PaymentMethod606AccountMapping>();

                // Keyed by account ID, ignoring case. A repeated or null ID throws here, before
                // the Clear below, so the grid keeps its previous rows and the error shows in the
                // status line.
                var porCuentaId = mappingsGuardados
                    .ToDictionary(x => x.AccountListID, x => x, StringComparer.OrdinalIgnoreCase);

                metodosPago606PorCuenta.Clear();
                foreach (var cuenta in cuentasPago)
                {
                    if (porCuentaId.TryGetValue(cuenta.ListID, out var mapping))
                    {
                        // Saved names and types win. The account supplies them only when the saved
                        // value is blank.
                        mapping.AccountName = string.IsNullOrWhiteSpace(mapping.AccountName)
                            ? (cuenta.FullName ?? cuenta.Name ?? string.Empty)
                            : mapping.AccountName;
                        mapping.AccountType = string.IsNullOrWhiteSpace(mapping.AccountType)
                            ? (cuenta.AccountType ?? string.Empty)
                            : mapping.AccountType;
                        mapping.DgiiPaymentLabel = PaymentMethod606Catalog.NormalizeOrDefault(
                            mapping.DgiiPaymentLabel,
                            "04 - COMPRA A CREDITO");
                        mapping.DgiiPaymentCode = mapping.DgiiPaymentLabel.Substring(0, 2);
                        metodosPago606PorCuenta.Add(mapping);
                    }
                    else
                    {
                        metodosPago606PorCuenta.Add(new PaymentMethod606AccountMapping
                        {
                            AccountListID = cuenta.ListID ?? string.Empty,
                            AccountName = cuenta.FullName ?? cuenta.Name ?? string.Empty,
                            AccountType = cuenta.AccountType ?? string.Empty,
                            DgiiPaymentCode = "04 - COMPRA A CREDITO".Substring(0, 2),
                            DgiiPaymentLabel = "04 - COMPRA A CREDITO"
                        });
                    }
                }

                // Setting ItemsSource to null first forces the grid to rebind, because the same
                // list instance is assigned again.
                dgMetodosPago606.ItemsSource = null;
                dgMetodosPago606.ItemsSource = metodosPago606PorCuenta;
                ConfigurarComboBoxes();

                txtContadorMetodosPago606.Text = $"{metodosPago606PorCuenta.Count} cuentas banco/tarjeta";
                txtEstadoMetodosPago606.Text = metodosPago606PorCuenta.Count == 0
                    ? "No se encontraron cuentas tipo banco o tarjeta en el catalogo."
                    : $"Mapeos 606 cargados para {metodosPago606PorCuenta.Count} cuentas banco/tarjeta.";
            }
            catch (Exception ex)
            {
                txtEstadoMetodosPago606.Text = $"Error cargando mapeos 606: {ex.Message}";
                System.Diagnostics.Debug.WriteLine($"Error cargando mapeos 606: {ex.Message}");
            }
        }

        /// <summary>
        /// Asks for confirmation, commits pending grid edits, validates the ITBIS flags and only
        /// then saves. Any exception from the save is shown here as an error box.
        /// </summary>
        private void btnGuardarConfig_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string estadoProporcionalBienes = chkItbisProporcionalBienes?.IsChecked == true ? "Activo" : "Inactivo";
                var resultado = MessageBox.Show(
                    $"¿Está seguro de que desea guardar la configuración de {cuentasFiltradas.Count} cuentas, {metodosPago606PorCuenta.Count} mapeos de metodo de pago 606 y el ajuste ITBIS proporcional en bienes ({estadoProporcionalBienes})?",
                    "Confirmar Guardado",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (resultado == MessageBoxResult.Yes)
                {
                    // Forzar la finalización de cualquier edición pendiente
                    dgCuentas.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Cell, true);
                    dgCuentas.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
                    dgMetodosPago606.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Cell, true);
                    dgMetodosPago606.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);

                    // Validar conflictos antes de persistir: una cuenta NO puede tener
                    // mas de un flag de ITBIS activo a la vez.
                    if (!ValidarConflictosFlagsItbis())
                    {
                        return;
                    }

                    // GuardarConfiguracionCuentas rethrows its errors after updating the status,
                    // so they reach the catch below.
                    GuardarConfiguracionCuentas();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error guardando configuración: {ex.Message}",
                               "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns true when every shown account has at most one ITBIS flag set. Otherwise it logs
        /// all conflicts, lists up to eight in a warning and returns false. Example: 11 conflicts
        /// show 8 lines plus "... y 3 cuenta(s) más". An error during validation also returns
        /// false, which blocks the save.
        /// </summary>
        private bool ValidarConflictosFlagsItbis()
        {
            try
            {
                var conflictos = new List<QBAccountQuery.AccountInfo>();
                // Only cuentasFiltradas is checked, matching the set that the save writes.
                System.Collections.Generic.IEnumerable<QBAccountQuery.AccountInfo> cuentasParaValidar = cuentasFiltradas;
                var enumerable = cuentasParaValidar ?? Enumerable.Empty<QBAccountQuery.AccountInfo>();
                foreach (var cuenta in enumerable)
                {
                    int flagsActivos = 0;
                    if (cuenta.Itbis) flagsActivos++;
                    if (cuenta.ItbisRetenido) flagsActivos++;
                    if (cuenta.ItbisLlevadoAlCosto) flagsActivos++;

                    if (flagsActivos > 1)
                    {
                        conflictos.Add(cuenta);
                    }
                }

                if (conflictos.Count == 0)
                {
                    return true;
                }

                var detalle = conflictos
                    .Take(8)
                    .Select(c => $"- {c.FullName} (ListID: {c.ListID}) => ITBIS={c.Itbis}, Retenido={c.ItbisRetenido}, Costo={c.ItbisLlevadoAlCosto}")
                    .ToList();

                if (conflictos.Count > detalle.Count)
                {
                    detalle.Add($"- ... y {conflictos.Count - detalle.Count} cuenta(s) más");
                }

                string mensaje =
                    "No se puede guardar la configuración porque hay cuentas con más de un flag de ITBIS activo." +
                    Environment.NewLine + Environment.NewLine +
                    "Cada cuenta debe tener solo uno de estos flags: ITBIS, ITBIS Retenido o ITBIS Llevado al Costo." + Environment.NewLine +
                    "(Si marca solo 'ITBIS Llevado al Costo', el monto se reporta en ITBIS Facturado y en ITBIS Costo, según DGII.)" + Environment.NewLine + Environment.NewLine +
                    string.Join(Environment.NewLine, detalle);

                FileLogger.Warning($"Bloqueado guardado por conflicto de flags ITBIS en {conflictos.Count} cuenta(s).");
                foreach (var conflicto in conflictos)
                {
                    FileLogger.Warning($"  Conflicto -> {conflicto.FullName} ({conflicto.ListID}): ITBIS={conflicto.Itbis}, Retenido={conflicto.ItbisRetenido}, Costo={conflicto.ItbisLlevadoAlCosto}");
                }

                txtEstadoCuentas.Text = $"⚠ Conflicto de flags ITBIS en {conflictos.Count} cuenta(s). Corrija antes de guardar.";
                txtEstadoCuentas.Foreground = System.Windows.Media.Brushes.OrangeRed;
                MessageBox.Show(
                    mensaje,
                    "Conflicto de configuración ITBIS",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return false;
            }
            catch (Exception ex)
            {
                FileLogger.Error("Error validando conflictos de flags ITBIS", ex);
                MessageBox.Show($"Error validando configuración ITBIS:\n{ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// Picks the database like the lookup helpers, but throws when the chosen service's manager
        /// is not ready instead of falling back to the other service. It writes the preference,
        /// then each shown account, then the payment mappings. Failures are logged, shown in red in
        /// the status line and rethrown to btnGuardarConfig_Click.
        /// </summary>
        private void GuardarConfiguracionCuentas()
        {
            try
            {
                var dbPath = Path.Combine(CompanyKeyUtil.GetSharedDataPath(), "TemplatesConfig.db");
                System.Diagnostics.Debug.WriteLine($"=== GUARDANDO CONFIGURACIÓN ===");
                System.Diagnostics.Debug.WriteLine($"Ruta de la base de datos: {dbPath}");
                System.Diagnostics.Debug.WriteLine($"Cuentas a guardar: {cuentasFiltradas.Count}");
                
                DatabaseManager dbManager = null;
                
                if (MultiTenantDatabaseService.Instance.IsInitialized)
                {
                    dbManager = MultiTenantDatabaseService.Instance.DatabaseManager;
                    if (dbManager == null || !dbManager.IsInitialized)
                    {
                        throw new Exception("DatabaseManager multi-tenant no está disponible");
                    }
                    System.Diagnostics.Debug.WriteLine("✅ Usando DatabaseManager multi-tenant");
                }
                else if (DatabaseService.Instance.IsInitialized)
                {
                    dbManager = DatabaseService.Instance.DatabaseManager;
                    if (dbManager == null || !dbManager.IsInitialized)
                    {
                        throw new Exception("DatabaseManager legacy no está disponible");
                    }
                    System.Diagnostics.Debug.WriteLine("✅ Usando DatabaseManager legacy");
                }
                else
                {
                    throw new Exception("Ningún servicio de base de datos está inicializado");
                }

                // La tabla se crea al inicio de la aplicación
                System.Diagnostics.Debug.WriteLine("✅ Tabla AccountConfig606 ya existe (creada al inicio de la aplicación)");

                FileLogger.Separator("GUARDADO CONFIGURACIÓN FORMATO 606");
                FileLogger.Info($"Iniciando guardado de configuración Formato 606 - {cuentasFiltradas.Count} cuentas a procesar");

                // The preference is written first, so it is already saved even if a later account
                // write throws.
                GuardarPreferenciasGenerales606(dbManager);

                int cuentasGuardadas = 0;
                foreach (var cuenta in cuentasFiltradas)
                {
                    System.Diagnostics.Debug.WriteLine($"Guardando cuenta: {cuenta.FullName} (ListID: {cuenta.ListID})");
                    FileLogger.Debug($"Guardando cuenta: {cuenta.FullName} (ListID: {cuenta.ListID})");
                    GuardarCuentaEnBaseDatos(dbManager, cuenta);
                    cuentasGuardadas++;
                    // Progress is logged every 10 accounts, for example at 10, 20 and 30.
                    if (cuentasGuardadas % 10 == 0)
                    {
                        FileLogger.Debug($"Guardadas {cuentasGuardadas}/{cuentasFiltradas.Count} cuentas...");
                    }
                }

                // The mappings are saved after all accounts, and only when every account write
                // succeeded, since a failure rethrows out of the loop.
                int metodosGuardados = GuardarMapeosMetodosPago606(dbManager);

                FileLogger.Info($"✅ Guardado completado: {cuentasGuardadas} cuentas procesadas");
                FileLogger.Separator("");
                System.Diagnostics.Debug.WriteLine($"✅ Guardado completado: {cuentasGuardadas} cuentas procesadas");
                string estadoGuardadoProporcionalBienes = chkItbisProporcionalBienes?.IsChecked == true ? "activado" : "desactivado";
                txtEstadoCuentas.Text = $"✅ Configuración guardada exitosamente - {cuentasGuardadas} cuentas, {metodosGuardados} mapeos 606 y ITBIS proporcional en bienes {estadoGuardadoProporcionalBienes}";
                txtEstadoCuentas.Foreground = System.Windows.Media.Brushes.Green;
                txtEstadoMetodosPago606.Text = $"✅ Mapeos de metodo de pago 606 guardados: {metodosGuardados}";
                txtEstadoMetodosPago606.Foreground = System.Windows.Media.Brushes.Green;

                MessageBox.Show($"Configuración guardada exitosamente.\n{cuentasGuardadas} cuentas procesadas.\n{metodosGuardados} mapeos de metodo de pago 606 guardados.\nITBIS proporcional en bienes: {estadoGuardadoProporcionalBienes}.",
                               "Guardado Exitoso", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                FileLogger.Error($"Error guardando configuración Formato 606", ex);
                System.Diagnostics.Debug.WriteLine($"❌ Error guardando configuración: {ex.Message}");
                System.Diagnostics.Debug.WriteLine($"Stack trace: {ex.StackTrace}");
                txtEstadoCuentas.Text = $"❌ Error guardando configuración: {ex.Message}";
                txtEstadoCuentas.Foreground = System.Windows.Media.Brushes.Red;
                throw;
            }
        }

        /// <summary>
        /// Upserts one account into AccountConfig606 with SQLite INSERT OR REPLACE, storing flags
        /// as 1 or 0; both LastModified and CreatedDate get the current local time. The
        /// BienServicio column receives BienServicioSeleccionado, and CargarConfiguracionCuenta
        /// reads it back into that same property. Errors are logged and rethrown, so the caller's
        /// loop or import row stops.
        /// </summary>
        private void GuardarCuentaEnBaseDatos(DatabaseManager dbManager, QBAccountQuery.AccountInfo cuenta)
        {
            try
            {
                FileLogger.Debug($"Guardando cuenta en AccountConfig606: {cuenta.FullName} - Tipo: {cuenta.BienServicio}");
                FileLogger.Debug($"   Flags ITBIS => Itbis={cuenta.Itbis}, ItbisRetenido={cuenta.ItbisRetenido}, ItbisLlevadoAlCosto={cuenta.ItbisLlevadoAlCosto}");

                var insertQuery = @"
                    INSERT OR REPLACE INTO AccountConfig606 
                    (ListID, FullName, Name, AccountType, AccountNumber, 
                     TipoBienesServiciosSeleccionado, BienServicio,
                     Itbis, ItbisRetenido, ItbisLlevadoAlCosto, RetencionISR, TipoRetencion,
                     PropinaLegal, ISC, OtrosImpuestos, EsDescuento, LastModified, CreatedDate)
                    VALUES (@0, @1, @2, @3, @4, @5, @6, @7, @8, @9, @10, @11, @12, @13, @14, @15, @16, @17)";

                var parameters = new object[]
                {
                    cuenta.ListID,
                    cuenta.FullName,
                    cuenta.Name,
                    cuenta.AccountType,
                    cuenta.AccountNumber,
                    cuenta.TipoBienesServiciosSeleccionado ?? "",
                    cuenta.BienServicioSeleccionado ?? "",
                    cuenta.Itbis ? 1 : 0,
                    cuenta.ItbisRetenido ? 1 : 0,
                    cuenta.ItbisLlevadoAlCosto ? 1 : 0,
                    cuenta.RetencionISR ? 1 : 0,
                    cuenta.TipoRetencion ?? "",
                    cuenta.PropinaLegal ? 1 : 0,
                    cuenta.ISC ? 1 : 0,
                    cuenta.OtrosImpuestos ? 1 : 0,
                    cuenta.EsDescuento ? 1 : 0,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                };

                // Parameters are passed positionally as @0 to @17, so their order must match the
                // column list above.
                dbManager.ExecuteNonQuery(insertQuery, parameters);
                FileLogger.Debug("✅ Cuenta guardada en AccountConfig606: " + cuenta.FullName);
                System.Diagnostics.Debug.WriteLine("Cuenta guardada: " + cuenta.FullName);
            }
            catch (Exception ex)
            {
                FileLogger.Error($"Error guardando cuenta {cuenta.FullName} en AccountConfig606", ex);
                System.Diagnostics.Debug.WriteLine($"Error guardando cuenta {cuenta.FullName}: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Normalizes each mapping's label and code in the in-memory rows as well, so the grid
        /// shows exactly what was saved. Returns how many mappings were passed to the database, or
        /// 0 without a database.
        /// </summary>
        private int GuardarMapeosMetodosPago606(DatabaseManager dbManager)
        {
            int guardados = 0;

            if (dbManager == null)
            {
                return guardados;
            }

            foreach (var mapping in metodosPago606PorCuenta ?? Enumerable.Empty<PaymentMethod606AccountMapping>())
            {
                string metodoNormalizado = PaymentMethod606Catalog.NormalizeOrDefault(
                    mapping.DgiiPaymentLabel,
                    "04 - COMPRA A CREDITO");
                mapping.DgiiPaymentLabel = metodoNormalizado;
                mapping.DgiiPaymentCode = metodoNormalizado.Substring(0, 2);

                dbManager.SavePaymentMethod606AccountMapping(mapping);
                guardados++;
            }

            return guardados;
        }

        /// <summary>
        /// Copies saved AccountConfig606 values onto each account in cuentasList. It runs before
        /// the filter so the grid shows them. Unlike the save path, a missing or uninitialized
        /// manager, or a missing table, only sets a status note and returns.
        /// </summary>
        private void CargarConfiguracionExistente()
        {
            try
            {
                System.Diagnostics.Debug.WriteLine("=== CARGANDO CONFIGURACIÓN EXISTENTE ===");
                
                DatabaseManager dbManager = null;
                
                if (MultiTenantDatabaseService.Instance.IsInitialized)
                {
                    dbManager = MultiTenantDatabaseService.Instance.DatabaseManager;
                    System.Diagnostics.Debug.WriteLine("✅ Usando DatabaseManager multi-tenant");
                }
                else if (DatabaseService.Instance.IsInitialized)
                {
                    dbManager = DatabaseService.Instance.DatabaseManager;
                    System.Diagnostics.Debug.WriteLine("✅ Usando DatabaseManager legacy");
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine("❌ Ningún servicio de base de datos está inicializado");
                    txtEstadoCuentas.Text = "⚠️ Base de datos no encontrada. La configuración se guardará en la próxima consulta.";
                    return;
                }
                
                // Reached when the chosen service is initialized but its manager is null or not
                // ready. There is no fallback to the other service here.
                if (dbManager == null || !dbManager.IsInitialized)
                {
                    System.Diagnostics.Debug.WriteLine("❌ DatabaseManager no está inicializado");
                    txtEstadoCuentas.Text = "⚠️ Base de datos no encontrada. La configuración se guardará en la próxima consulta.";
                    return;
                }
                
                System.Diagnostics.Debug.WriteLine("✅ Base de datos inicializada");

                // Verificar si la tabla existe ANTES de intentar cargar
                if (!VerificarTablaExiste(dbManager))
                {
                    System.Diagnostics.Debug.WriteLine("❌ Tabla AccountConfig606 no existe, no hay configuración que cargar");
                    txtEstadoCuentas.Text = "⚠️ Tabla de configuración no encontrada. La configuración se creará al guardar.";
                    return;
                }
                
                System.Diagnostics.Debug.WriteLine("✅ Tabla AccountConfig606 existe");
                
                // Verificar cuántos registros hay en la tabla
                VerificarContenidoTabla(dbManager);
                
                int cuentasConConfiguracion = 0;

                foreach (var cuenta in cuentasList)
                {
                    // Counts accounts that had a saved row. Accounts without one keep their values
                    // from the query.
                    if (CargarConfiguracionCuenta(dbManager, cuenta))
                    {
                        cuentasConConfiguracion++;
                    }
                }

                System.Diagnostics.Debug.WriteLine($"✅ Configuraciones cargadas: {cuentasConConfiguracion} de {cuentasList.Count} cuentas");
                
                // With zero matches the status set by the callers is left as it is.
                if (cuentasConConfiguracion > 0)
                {
                    txtEstadoCuentas.Text = $"✅ Configuración cargada: {cuentasConConfiguracion} cuentas con configuración previa";
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"❌ Error cargando configuración existente: {ex.Message}");
                System.Diagnostics.Debug.WriteLine($"Stack trace: {ex.StackTrace}");
                txtEstadoCuentas.Text = $"❌ Error cargando configuración: {ex.Message}";
            }
        }

        /// <summary>
        /// Looks up the table name in sqlite_master. Any error counts as "does not exist".
        /// </summary>
        private bool VerificarTablaExiste(DatabaseManager dbManager)
        {
            try
            {
                var query = @"
                    SELECT name FROM sqlite_master 
                    WHERE type='table' AND name='AccountConfig606'";
                
                var dt = dbManager.ExecuteQuery(query);
                return dt != null && dt.Rows.Count > 0;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error verificando tabla: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Diagnostic only: writes the row count and up to five sample rows to the debug output,
        /// and changes no state.
        /// </summary>
        private void VerificarContenidoTabla(DatabaseManager dbManager)
        {
            try
            {
                var countQuery = "SELECT COUNT(*) as Total FROM AccountConfig606";
                var dt = dbManager.ExecuteQuery(countQuery);
                
                if (dt != null && dt.Rows.Count > 0)
                {
                    int total = Convert.ToInt32(dt.Rows[0]["Total"]);
                    System.Diagnostics.Debug.WriteLine($"📊 Total de registros en AccountConfig606: {total}");
                    
                    if (total > 0)
                    {
                        // Mostrar algunos ejemplos
                        var sampleQuery = "SELECT ListID, FullName, TipoBienesServiciosSeleccionado, Itbis FROM AccountConfig606 LIMIT 5";
                        var sampleDt = dbManager.ExecuteQuery(sampleQuery);
                        
                        System.Diagnostics.Debug.WriteLine("📋 Ejemplos de registros en la tabla:");
                        foreach (System.Data.DataRow row in sampleDt.Rows)
                        {
                            System.Diagnostics.Debug.WriteLine($"  - {row["FullName"]} (ListID: {row["ListID"]}) - Tipo: {row["TipoBienesServiciosSeleccionado"]} - ITBIS: {row["Itbis"]}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"❌ Error verificando contenido de la tabla: {ex.Message}");
            }
        }

        /// <summary>
        /// Copies the saved row for the account's ListID into the account object and returns true.
        /// It returns false when no row exists or reading fails. Flags pass through
        /// Convert.ToBoolean, so 0 is false and any other number is true. Text columns holding
        /// DBNull read as empty. If a conversion throws part-way, fields assigned before it keep
        /// their new values.
        /// </summary>
        private bool CargarConfiguracionCuenta(DatabaseManager dbManager, QBAccountQuery.AccountInfo cuenta)
        {
            try
            {
                var query = @"
                    SELECT TipoBienesServiciosSeleccionado, BienServicio,
                           Itbis, ItbisRetenido, ItbisLlevadoAlCosto, RetencionISR, TipoRetencion,
                           PropinaLegal, ISC, OtrosImpuestos, EsDescuento
                    FROM AccountConfig606 
                    WHERE ListID = @0";

                System.Diagnostics.Debug.WriteLine($"Buscando configuración para cuenta: {cuenta.FullName} (ListID: {cuenta.ListID})");

                // Only the first row is used if the query returns more than one.
                var dt = dbManager.ExecuteQuery(query, new object[] { cuenta.ListID });
                
                if (dt != null && dt.Rows.Count > 0)
                {
                    var row = dt.Rows[0];
                    
                    cuenta.TipoBienesServiciosSeleccionado = row["TipoBienesServiciosSeleccionado"]?.ToString() ?? "";
                    cuenta.BienServicioSeleccionado = row["BienServicio"]?.ToString() ?? "";
                    cuenta.Itbis = Convert.ToBoolean(row["Itbis"]);
                    cuenta.ItbisRetenido = Convert.ToBoolean(row["ItbisRetenido"]);
                    cuenta.ItbisLlevadoAlCosto = Convert.ToBoolean(row["ItbisLlevadoAlCosto"]);
                    cuenta.RetencionISR = Convert.ToBoolean(row["RetencionISR"]);
                    cuenta.TipoRetencion = row["TipoRetencion"]?.ToString() ?? "";
                    cuenta.PropinaLegal = Convert.ToBoolean(row["PropinaLegal"]);
                    cuenta.ISC = Convert.ToBoolean(row["ISC"]);
                    cuenta.OtrosImpuestos = Convert.ToBoolean(row["OtrosImpuestos"]);
                    cuenta.EsDescuento = Convert.ToBoolean(row["EsDescuento"]);

                    System.Diagnostics.Debug.WriteLine($"✅ Configuración cargada para cuenta: {cuenta.FullName}");
                    System.Diagnostics.Debug.WriteLine($"  - Tipo Bienes/Servicios: {cuenta.TipoBienesServiciosSeleccionado}");
                    System.Diagnostics.Debug.WriteLine($"  - Bien/Servicio: {cuenta.BienServicioSeleccionado}");
                    System.Diagnostics.Debug.WriteLine($"  - ITBIS: {cuenta.Itbis}");
                    System.Diagnostics.Debug.WriteLine($"  - Tipo Retención: {cuenta.TipoRetencion}");
                    
                    return true; // Configuración encontrada
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine($"⚠️ No se encontró configuración para cuenta: {cuenta.FullName}");
                }

                return false; // No hay configuración previa
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"❌ Error cargando configuración para cuenta {cuenta.FullName}: {ex.Message}");
                return false;
            }
        }



        private void btnCerrarConfig_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Cerrar la ventana directamente
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error cerrando ventana: {ex.Message}", 
                               "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ===== MÉTODOS PARA BÚSQUEDA =====

        private void txtBusqueda_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            try
            {
                AplicarFiltroBusqueda();
            }
            catch (Exception ex)
            {
                txtEstadoCuentas.Text = $"Error en búsqueda: {ex.Message}";
            }
        }

        private void btnLimpiarBusqueda_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                txtBusqueda.Text = "";
                AplicarFiltroBusqueda();
            }
            catch (Exception ex)
            {
                txtEstadoCuentas.Text = $"Error limpiando búsqueda: {ex.Message}";
            }
        }

        // ===== MÉTODOS DE CONFIGURACIÓN =====

        private void ConfigurarComboBoxes()
        {
            // Grid combo columns are found by header text and given their option lists. A header
            // that matches nothing leaves that column without items, and the
            // DataGridComboBoxColumn cast also skips columns of another type.
            try
            {
                // Configurar ComboBox para Tipo de Bienes/Servicios Seleccionado
                var columnaTipo = dgCuentas.Columns.FirstOrDefault(c => c.Header?.ToString() == "Tipo de Bienes/Servicios") as System.Windows.Controls.DataGridComboBoxColumn;
                if (columnaTipo != null)
                {
                    columnaTipo.ItemsSource = TiposBienesServicios;
                }

                // Configurar ComboBox para Tipo de Retención
                var columnaRetencion = dgCuentas.Columns.FirstOrDefault(c => c.Header?.ToString() == "Tipo de Retención") as System.Windows.Controls.DataGridComboBoxColumn;
                if (columnaRetencion != null)
                {
                    columnaRetencion.ItemsSource = TiposRetencion;
                }

                // Configurar ComboBox para Bien o Servicio
                var columnaBienServicio = dgCuentas.Columns.FirstOrDefault(c => c.Header?.ToString() == "Bien o Servicio") as System.Windows.Controls.DataGridComboBoxColumn;
                if (columnaBienServicio != null)
                {
                    columnaBienServicio.ItemsSource = OpcionesBienServicio;
                }

                // The payment grid is reached through a null-conditional, so a missing payment
                // grid skips only this column.
                var columnaFormaPagoDgii = dgMetodosPago606?.Columns
                    .FirstOrDefault(c => c.Header?.ToString() == "Forma de Pago DGII") as System.Windows.Controls.DataGridComboBoxColumn;
                if (columnaFormaPagoDgii != null)
                {
                    columnaFormaPagoDgii.ItemsSource = FormasPago606;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error configurando ComboBoxes: {ex.Message}");
            }
        }

        // ===== MÉTODOS DE BÚSQUEDA =====

        private void DetectarNombresMismoNivel()
        {
            // Projects each non-null account into the fields the same-level matcher uses. The
            // result replaces nombresMismoNivel, which the filter and the warning read later.
            var cuentasRef = new List<Fiscal.SameLevelAccount>();
            if (cuentasList != null)
            {
                foreach (var c in cuentasList)
                {
                    if (c == null) continue;
                    cuentasRef.Add(new Fiscal.SameLevelAccount
                    {
                        ListId = c.ListID,
                        Name = c.Name,
                        FullName = c.FullName,
                        ParentFullName = c.ParentFullName,
                        AccountNumber = c.AccountNumber,
                        IsActive = c.IsActive
                    });
                }
            }
            nombresMismoNivel = Fiscal.AccountConfig606Match.FindSameLevelExactNames(cuentasRef);
        }

        private void AvisarNombresRepetidos()
        {
            // An empty description means no groups, and then no box is shown.
            string aviso = Fiscal.AccountConfig606Match.DescribeSameLevelExactNames(nombresMismoNivel);
            if (string.IsNullOrEmpty(aviso)) return;

            MessageBox.Show(aviso, "Cuentas con el mismo nombre",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Refills cuentasFiltradas from cuentasList with a case-insensitive substring match on any
        /// of eight fields, or copies every account when the search box is blank. Example: "banco"
        /// matches any account whose FullName or ParentFullName contains "Banco". Save, export and
        /// validation use cuentasFiltradas, so the search text also decides which accounts those
        /// actions cover.
        /// </summary>
        private void AplicarFiltroBusqueda()
        {
            try
            {
                // Verificar que las listas no sean null
                if (cuentasList == null || !cuentasList.Any())
                {
                    // With no accounts, the filtered list is emptied and the grid unbound, so save
                    // and export see nothing.
                    cuentasFiltradas.Clear();
                    dgCuentas.ItemsSource = null;
                    txtContadorCuentas.Text = "0 cuentas";
                    return;
                }

                // The search text is trimmed, so text made only of spaces counts as no filter.
                string textoBusqueda = txtBusqueda?.Text?.Trim() ?? "";
                
                if (string.IsNullOrEmpty(textoBusqueda))
                {
                    // Si no hay filtro, mostrar todas las cuentas
                    cuentasFiltradas.Clear();
                    cuentasFiltradas.AddRange(cuentasList);
                }
                else
                {
                    // Filtrar por texto de búsqueda
                    cuentasFiltradas.Clear();
                    // Null fields simply do not match, because the null-conditional comparison
                    // yields null, which is not >= 0.
                    cuentasFiltradas.AddRange(cuentasList.Where(cuenta =>
                        (cuenta.AccountNumber?.IndexOf(textoBusqueda, StringComparison.OrdinalIgnoreCase) >= 0) ||
                        (cuenta.Name?.IndexOf(textoBusqueda, StringComparison.OrdinalIgnoreCase) >= 0) ||
                        (cuenta.FullName?.IndexOf(textoBusqueda, StringComparison.OrdinalIgnoreCase) >= 0) ||
                        (cuenta.AccountType?.IndexOf(textoBusqueda, StringComparison.OrdinalIgnoreCase) >= 0) ||
                        (cuenta.TipoCuentaFormato606?.IndexOf(textoBusqueda, StringComparison.OrdinalIgnoreCase) >= 0) ||
                        (cuenta.CategoriaFormato606?.IndexOf(textoBusqueda, StringComparison.OrdinalIgnoreCase) >= 0) ||
                        (cuenta.ParentFullName?.IndexOf(textoBusqueda, StringComparison.OrdinalIgnoreCase) >= 0) ||
                        (cuenta.CurrencyFullName?.IndexOf(textoBusqueda, StringComparison.OrdinalIgnoreCase) >= 0)
                    ));
                }

                // Reconfigurar los ComboBox antes de actualizar el DataGrid
                ConfigurarComboBoxes();
                
                // Forzar actualización del DataGrid
                dgCuentas.ItemsSource = null;
                // ItemsSource was set to null just above so the grid rebinds, since
                // cuentasFiltradas is the same list instance each time.
                dgCuentas.ItemsSource = cuentasFiltradas;
                txtContadorCuentas.Text = $"{cuentasFiltradas.Count} cuentas mostradas";
                
                if (string.IsNullOrEmpty(textoBusqueda))
                {
                    // The status counts all accounts, while the counter above counts only the
                    // shown ones.
                    txtEstadoCuentas.Text = $"Mostrando todas las {cuentasList.Count} cuentas";
                }
                else
                {
                    txtEstadoCuentas.Text = $"Búsqueda: '{textoBusqueda}' - {cuentasFiltradas.Count} de {cuentasList.Count} cuentas";
                }
                // Avisa si hay cuentas con el mismo nombre en el mismo nivel (cada una se configura aparte)
                if (nombresMismoNivel != null && nombresMismoNivel.Count > 0)
                {
                    txtEstadoCuentas.Text += " · Hay cuentas con el mismo nombre en el mismo nivel; cada una se configura aparte.";
                }
            }
            catch (Exception ex)
            {
                txtEstadoCuentas.Text = $"Error aplicando filtro: {ex.Message}";
            }
        }

        // Evento para limpiar recursos cuando se cierre la ventana
        protected override void OnClosed(EventArgs e)
        {
            try
            {
                // Limpiar recursos
                cuentasList?.Clear();
                // Empties the lists and unbinds dgCuentas before the base close logic runs.
                cuentasFiltradas?.Clear();
                metodosPago606PorCuenta?.Clear();
                dgCuentas.ItemsSource = null;
                
                base.OnClosed(e);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error en OnClosed: {ex.Message}");
            }
        }
    }
}
