/*
 * Lets the user mark QuickBooks vendors as foreign, enter their fiscal identity for the 609, and
 * choose the withheld income tax accounts. The constructor loads the saved vendors and the account
 * list. Once the window is loaded, and only if QuickBooks is connected, it reads the vendors and
 * merges them into _rows by ListID without losing saved edits. Filtrar rebuilds the grid from
 * _rows whenever the search or filter changes. Guardar commits the pending edit, saves the vendors
 * and the checked accounts, warns about incomplete foreign vendors, and sets DialogResult.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using FENTAZO_Desktop.Fiscal;
using FENTAZO_Desktop.QBSDK;

namespace FENTAZO_Desktop
{
    /// <summary>
    /// Catálogo de proveedores y cuentas del 609: identidad y jurisdicción fiscal
    /// de cada proveedor, casilla del IR-17 y cuentas del ISR retenido.
    ///
    /// Lee los proveedores de QuickBooks, fusiona con lo guardado y persiste.
    /// Lo que QuickBooks sugiere del exterior se muestra como indicio; el resto queda por revisar.
    /// </summary>
    public partial class Proveedores609Window : Window
    {
        /// <summary>
        /// Choices for TaxIdType; 2 is listed first and is also the default in VendorRow.
        /// </summary>
        public static readonly IList<KeyValuePair<int, string>> TiposId =
            new List<KeyValuePair<int, string>>
            {
                new KeyValuePair<int, string>(2, "Jurídica"),
                new KeyValuePair<int, string>(1, "Física")
            };

        /// <summary>
        /// The null entry means no box is forced, so it is suggested from the detail; each other
        /// entry is labelled "box · concept name". First throws if a box in Ir17Boxes has no
        /// concept with that Number, and since this is built in a static initializer that error
        /// appears when the class is first used.
        /// </summary>
        public static readonly IList<KeyValuePair<int?, string>> Casillas =
            new[] { new KeyValuePair<int?, string>(null, "Sugerida por el detalle") }
                .Concat(F609Catalog.Ir17Boxes.Select(b =>
                    new KeyValuePair<int?, string>(b, b + " · " +
                        IR17CalculationService.Concepts.First(c => c.Number == b).Name)))
                .ToList();

        private readonly DatabaseManager _database;
        private readonly QBSDKManager _qb;
        private readonly F609Store _store;

        /// <summary>Fila mostrada en el grid.</summary>
        public sealed class VendorRow
        {
            /// <summary>
            /// Key that joins saved rows with QuickBooks vendors; it must be unique in _rows
            /// because LeerQuickBooks builds a dictionary on it.
            /// </summary>
            public string VendorListID { get; set; }
            public string VendorName { get; set; }
            /// <summary>
            /// Set only by a QuickBooks read and never persisted; a non-null value means QuickBooks
            /// suggests the vendor is foreign, and it drives the filter, the sort and the
            /// "sugeridos" count.
            /// </summary>
            public string Hint { get; set; }
            public bool IsForeign { get; set; }
            public string LegalName { get; set; }
            /// <summary>Por defecto jurídica.</summary>
            public int TaxIdType { get; set; } = 2;
            public string TaxId { get; set; }
            public string CountryCode { get; set; }
            public bool RelatedParty { get; set; }
            /// <summary>
            /// Defaults to 0; Guardar treats a foreign vendor as incomplete whenever
            /// F609Catalog.Detail returns null for this code.
            /// </summary>
            public int DetailCode { get; set; }
            /// <summary>
            /// Null matches the "Sugerida por el detalle" entry of Casillas.
            /// </summary>
            public int? Ir17Box { get; set; }
        }

        public sealed class AccountRow
        {
            public string ListID { get; set; }
            public string FullName { get; set; }
            public string AccountType { get; set; }
            /// <summary>
            /// Starts true when the ListID is among the saved ISR accounts; only checked accounts
            /// are saved.
            /// </summary>
            public bool Selected { get; set; }
        }

        /// <summary>
        /// Holds every vendor; the grid only receives filtered lists of these same objects, so grid
        /// edits land here.
        /// </summary>
        private List<VendorRow> _rows = new List<VendorRow>();
        private List<AccountRow> _accounts = new List<AccountRow>();

        public Proveedores609Window(DatabaseManager database, QBSDKManager qbManager)
        {
            InitializeComponent();
            _database = database ?? throw new ArgumentNullException(nameof(database));
            // May be null; every use checks it together with IsConnected.
            _qb = qbManager;
            _store = new F609Store(_database);
            // Must follow InitializeComponent, because CargarGuardados calls Filtrar, which fills
            // the grid.
            CargarGuardados();
            CargarCuentas();

            // Con conexión, los proveedores se releen de QuickBooks al abrir la ventana.
            Loaded += async (s, e) =>
            {
                // Checked here so that an automatic read while offline does not show
                // LeerQuickBooks' message box.
                if (_qb != null && _qb.IsConnected)
                {
                    await LeerQuickBooks();
                }
            };
        }

        private void CargarGuardados()
        {
            // Only the dictionary values are used; Hint stays null for saved rows until QuickBooks
            // is read.
            _rows = _store.LoadVendors().Values.Select(v => new VendorRow
            {
                VendorListID = v.VendorListID,
                VendorName = v.VendorName,
                IsForeign = v.IsForeign,
                LegalName = v.LegalName,
                TaxIdType = v.TaxIdType,
                TaxId = v.TaxId,
                CountryCode = v.CountryCode,
                RelatedParty = v.RelatedParty,
                DetailCode = v.DetailCode,
                Ir17Box = v.Ir17Box
            }).ToList();
            Filtrar();
        }

        private void CargarCuentas()
        {
            var isr = _store.LoadIsrAccounts();
            var accounts = new Dictionary<string, AccountRow>();

            // Cuentas configuradas para el 606; se completan con las ya guardadas para el ISR retenido.
            if (_database.TableExists("AccountConfig606"))
            {
                // Rows are keyed by ListID, so a repeated ListID keeps the last row read.
                foreach (System.Data.DataRow r in _database.ExecuteQuery(
                             "SELECT ListID, FullName, AccountType FROM AccountConfig606").Rows)
                {
                    var id = Convert.ToString(r["ListID"]);
                    accounts[id] = new AccountRow
                    {
                        ListID = id,
                        FullName = Convert.ToString(r["FullName"]),
                        AccountType = Convert.ToString(r["AccountType"])
                    };
                }
            }

            // Saved ISR accounts that are no longer in the 606 configuration still appear, with
            // their saved name and a null AccountType.
            foreach (var saved in isr.Where(p => !accounts.ContainsKey(p.Key)))
            {
                accounts[saved.Key] = new AccountRow { ListID = saved.Key, FullName = saved.Value };
            }

            foreach (var a in accounts.Values)
            {
                a.Selected = isr.ContainsKey(a.ListID);
            }

            // Checked accounts come first, then accounts whose type contains "Liability", then by
            // name; for example, an unchecked "Other Current Liability" sorts above an unchecked
            // "Expense".
            _accounts = accounts.Values
                .OrderByDescending(a => a.Selected)
                .ThenByDescending(a => (a.AccountType ?? string.Empty).IndexOf("Liability", StringComparison.OrdinalIgnoreCase) >= 0)
                .ThenBy(a => a.FullName)
                .ToList();

            lstCuentas.ItemsSource = _accounts;
        }

        private async void LeerQuickBooks_Click(object sender, RoutedEventArgs e)
        {
            await LeerQuickBooks();
        }

        private async Task LeerQuickBooks()
        {
            if (_qb == null || !_qb.IsConnected)
            {
                MessageBox.Show("Conéctese a QuickBooks para leer los proveedores.", "609",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                txtResumen.Text = "Leyendo proveedores…";
                // The query runs on a worker thread; after the await, the code that updates _rows
                // and the controls resumes from the UI thread that started it.
                var vendors = await Task.Run(() => new QBForeignPaymentQuery(_qb).QueryVendors());
                // ToDictionary throws on a repeated VendorListID, which ends up in the catch
                // below.
                var existing = _rows.ToDictionary(r => r.VendorListID);

                foreach (var v in vendors)
                {
                    if (!existing.TryGetValue(v.ListID, out var row))
                    {
                        // Proveedor nuevo: se parte del número fiscal que tenga en QuickBooks.
                        row = new VendorRow { VendorListID = v.ListID, TaxId = v.TaxIdent };
                        _rows.Add(row);
                    }

                    // Name and hint are always refreshed from QuickBooks. TaxId is copied only for
                    // new rows and LegalName only when it is blank, so user edits survive.
                    // IsForeign is never set here.
                    row.VendorName = v.Name;
                    row.Hint = v.ForeignHint;
                    if (string.IsNullOrWhiteSpace(row.LegalName) && !string.IsNullOrWhiteSpace(v.CompanyName)
                        && v.CompanyName != v.Name)
                    {
                        row.LegalName = v.CompanyName;
                    }
                }

                Filtrar();
            }
            catch (Exception ex)
            {
                FileLogger.Error("609, proveedores de QuickBooks: " + ex);
                MessageBox.Show(ex.Message, "No se pudieron leer los proveedores",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Filtro_Click(object sender, RoutedEventArgs e)
        {
            Filtrar();
        }

        private void Buscar_TextChanged(object sender, TextChangedEventArgs e)
        {
            Filtrar();
        }

        private void Filtrar()
        {
            if (dgProveedores == null)
            {
                return; // se dispara antes de construir la ventana
            }

            // Confirmar la edición en curso antes de rehacer la lista.
            dgProveedores.CommitEdit(DataGridEditingUnit.Row, true);

            var q = (txtBuscar.Text ?? string.Empty).Trim();
            var soloExterior = chkSoloExterior.IsChecked ?? false;

            // With the check box on, only foreign or hinted rows are kept. The search is a
            // case-insensitive substring of VendorName. Foreign rows come first, then hinted ones,
            // then rows by name.
            var shown = _rows
                .Where(r => !soloExterior || r.IsForeign || r.Hint != null)
                .Where(r => q.Length == 0 ||
                            (r.VendorName ?? string.Empty).IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderByDescending(r => r.IsForeign)
                .ThenByDescending(r => r.Hint != null)
                .ThenBy(r => r.VendorName)
                .ToList();

            dgProveedores.ItemsSource = shown;
            // Counts cover all of _rows, not the filtered list; for example, 3 foreign, 5 hinted
            // non-foreign and 40 in total give "3 del exterior · 5 sugeridos · 40 proveedores".
            txtResumen.Text =
                _rows.Count(r => r.IsForeign) + " del exterior · " +
                _rows.Count(r => !r.IsForeign && r.Hint != null) + " sugeridos · " +
                _rows.Count + " proveedores";
        }

        private void Guardar_Click(object sender, RoutedEventArgs e)
        {
            dgProveedores.CommitEdit(DataGridEditingUnit.Row, true);

            // Los del exterior incompletos se avisan, porque salen a la declaración.
            var incompletos = _rows
                .Where(r => r.IsForeign &&
                            ((string.IsNullOrWhiteSpace(r.TaxId) || F609Catalog.Country(r.CountryCode) == null)
                             || F609Catalog.Detail(r.DetailCode) == null))
                .ToList();

            try
            {
                // Se guardan los del exterior y se conservan los ya guardados aunque dejen de serlo.
                var saved = _store.LoadVendors();
                // A previously saved vendor that was unmarked is written again with IsForeign
                // false rather than dropped; vendors never marked foreign are not written.
                _store.SaveVendors(_rows
                    .Where(r => r.IsForeign || saved.ContainsKey(r.VendorListID))
                    .Select(r => new F609VendorConfig
                    {
                        VendorListID = r.VendorListID,
                        VendorName = r.VendorName,
                        IsForeign = r.IsForeign,
                        LegalName = r.LegalName,
                        TaxIdType = r.TaxIdType,
                        TaxId = r.TaxId,
                        CountryCode = r.CountryCode,
                        RelatedParty = r.RelatedParty,
                        DetailCode = r.DetailCode,
                        Ir17Box = r.Ir17Box
                    })
                    .ToList(), A1Service.CurrentUser());

                // Writes exactly the checked accounts; ListID is unique here because _accounts
                // comes from a dictionary keyed on it.
                _store.SaveIsrAccounts(_accounts.Where(a => a.Selected).ToDictionary(a => a.ListID, a => a.FullName));

                MessageBox.Show(
                    "Proveedores y cuentas guardados." +
                    (incompletos.Count > 0
                        ? "\n\n" + incompletos.Count + " proveedores del exterior están incompletos (ID tributaria, país o detalle del servicio); sus pagos saldrán con error en el 609."
                        : string.Empty),
                    "609", MessageBoxButton.OK,
                    incompletos.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);

                // Reached only after both saves succeed; any exception skips it, so the window
                // stays open.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                FileLogger.Error("609, guardar proveedores: " + ex);
                MessageBox.Show(ex.Message, "No se pudo guardar", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
