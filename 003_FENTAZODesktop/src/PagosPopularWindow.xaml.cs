/*
 * Loads a day's QuickBooks checks from one bank account, or bills, into an editable grid. Each row
 * gets the supplier's saved payment details (the "ficha") from a local store, then writes the
 * included rows as a bank payment TXT file. The constructor binds the grid to _rows and opens the
 * store, and Loaded fills the account list. btnCargar_Click builds rows through AddRow, and
 * btnGenerar_Click turns the included rows into a BpdFileRequest for BpdTxt.TryBuild. Cell edits
 * are copied to the same supplier's other rows by CopyFicha and saved by SaveFichas. Fichas are
 * also saved before generating a file and when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using FENTAZO_Desktop.Bank.Bpd;
using FENTAZO_Desktop.QBSDK;

namespace FENTAZO_Desktop
{
    public partial class PagosPopularWindow : Window
    {
        /// <summary>
        /// Used for company settings, for the fallback vendor tax id lookup, and as the backing
        /// database of _store.
        /// </summary>
        private readonly DatabaseManager _database;
        private readonly QBSDKManager _quickBooks;
        private readonly BpdVendorStore _store;
        /// <summary>
        /// The grid's only item source; btnCargar_Click clears it on every load, so reloading
        /// replaces rows rather than appending.
        /// </summary>
        private readonly ObservableCollection<BpdGridRow> _rows = new ObservableCollection<BpdGridRow>();
        /// <summary>
        /// While true, picking a check date copies it into the effective date;
        /// dpEfectiva_SelectedDateChanged recomputes it.
        /// </summary>
        private bool _effectiveFollowsCheckDate = true;
        /// <summary>
        /// Set while CopyFicha writes into other rows, so a nested call during that loop returns at
        /// once.
        /// </summary>
        private bool _applyingFicha;

        public PagosPopularWindow(DatabaseManager database, QBSDKManager quickBooks)
        {
            // Both dependencies are checked before InitializeComponent, so a null argument throws
            // before any control is built.
            _database = database ?? throw new ArgumentNullException("database");
            _quickBooks = quickBooks ?? throw new ArgumentNullException("quickBooks");
            InitializeComponent();

            _store = new BpdVendorStore(_database);

            // The combo columns take their choices from BpdLayout, so saved values only display
            // when they match an entry in these lists.
            colTipo.ItemsSource = BpdLayout.AccountKinds;
            colBanco.ItemsSource = BpdLayout.Banks;
            colIdTipo.ItemsSource = BpdLayout.IdTypes;
            gridCheques.ItemsSource = _rows;

            // Both pickers start on the same day, which matches the initial true value of
            // _effectiveFollowsCheckDate.
            var today = DateTime.Today;
            dpFecha.SelectedDate = today;
            dpEfectiva.SelectedDate = today;
            txtCompania.Text = _store.CompanyNumber;
            txtCorreo.Text = _store.HeaderEmail;

            // Accounts are queried only once the window is loaded; failures are reported in
            // txtResumen instead of stopping construction.
            Loaded += (_, __) => LoadBankAccounts();
        }

        private void dpFecha_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            var date = dpFecha.SelectedDate;
            // Setting dpEfectiva here fires its own handler, which finds the two dates equal and
            // keeps the follow flag true.
            if (_effectiveFollowsCheckDate && date.HasValue)
            {
                dpEfectiva.SelectedDate = date;
            }
        }

        private void dpEfectiva_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores the date changes made by the constructor before the window is loaded, so the
            // initial flag is not recomputed.
            if (!IsLoaded)
            {
                return;
            }
            // True when both dates are empty, or both set and equal. Example: check date 5th, user
            // picks effective date 8th, flag becomes false, and later check date changes leave the
            // 8th alone until the user makes them equal again.
            _effectiveFollowsCheckDate = dpEfectiva.SelectedDate.HasValue == dpFecha.SelectedDate.HasValue
                && (!dpEfectiva.SelectedDate.HasValue
                    || dpEfectiva.SelectedDate.Value == dpFecha.SelectedDate.Value);
        }

        private void LoadBankAccounts()
        {
            // Without a connection the account list stays empty, so a check load will stop with
            // the account prompt.
            if (_quickBooks == null || !_quickBooks.IsConnected)
            {
                SetResumen("Conecte QuickBooks para cargar la cuenta del Popular y los cheques.");
                return;
            }

            try
            {
                var query = new QBAccountQuery(_quickBooks);
                List<QBAccountQuery.AccountInfo> accounts;
                try
                {
                    accounts = query.QueryAccountsByType("Bank");
                }
                catch (Exception)
                {
                    // If the typed query fails, fall back to a full list.
                    accounts = null;
                }
                // The fallback also runs when the typed query returns nothing; it keeps accounts
                // whose AccountType is "Bank", ignoring case.
                if (accounts == null || accounts.Count == 0)
                {
                    accounts = query.QueryAllAccounts()
                        .Where(account => account != null && string.Equals(account.AccountType, "Bank", StringComparison.OrdinalIgnoreCase))
                        .ToList();
                }

                // Only active accounts are offered, sorted by full name.
                accounts = accounts
                    .Where(account => account != null && account.IsActive)
                    .OrderBy(account => account.FullName)
                    .ToList();
                cmbCuenta.ItemsSource = accounts;

                // Reselects the last used account by exact ListID; otherwise auto-selects only
                // when a single account exists, else none is selected.
                var saved = _store.BankAccountListId;
                var match = accounts.FirstOrDefault(account =>
                    string.Equals(account.ListID, saved, StringComparison.Ordinal));
                if (match != null)
                {
                    cmbCuenta.SelectedItem = match;
                }
                else if (accounts.Count == 1)
                {
                    cmbCuenta.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                // Also catches a failure of the fallback full-list query.
                SetResumen("No se pudieron leer las cuentas de QuickBooks: " + ex.Message);
            }
        }

        private bool IsBillSource()
        {
            var option = cmbOrigen.SelectedItem as ComboBoxItem;
            // Exact, case-sensitive match on the item's text; no selection or any other item means
            // the check source.
            return option != null && string.Equals(Convert.ToString(option.Content), "Bills", StringComparison.Ordinal);
        }

        private void btnCargar_Click(object sender, RoutedEventArgs e)
        {
            if (!dpFecha.SelectedDate.HasValue)
            {
                SetResumen("Indique la fecha.");
                return;
            }

            var fromBills = IsBillSource();
            var account = cmbCuenta.SelectedItem as QBAccountQuery.AccountInfo;
            // Bills are loaded without an account, but checks are filtered by the selected
            // account's ListID.
            if (!fromBills && (account == null || string.IsNullOrWhiteSpace(account.ListID)))
            {
                SetResumen("Seleccione la cuenta bancaria del Banco Popular.");
                return;
            }

            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // Payees are read once per load and shared by every AddRow call and the ready
                // count below.
                var payees = _store.LoadPayees();
                _rows.Clear();
                if (fromBills)
                {
                    foreach (var bill in BpdBillSource.Load(_quickBooks, dpFecha.SelectedDate.Value))
                    {
                        // A blank vendor tax id becomes null so AddRow falls through to the
                        // database lookup.
                        var vendorTaxId = string.IsNullOrWhiteSpace(bill.VendorTaxID) ? null : bill.VendorTaxID;
                        AddRow(payees, bill.TxnID, bill.TxnDate, bill.VendorListID, bill.VendorFullName,
                            bill.RefNumber, bill.AmountDue, bill.Memo, null, vendorTaxId);
                    }
                }
                else
                {
                    var checks = BpdCheckSource.Load(_quickBooks, dpFecha.SelectedDate.Value, account.ListID);
                    foreach (var check in checks)
                    {
                        // Checks pass their currency name and no document tax id; bills pass the
                        // opposite.
                        AddRow(payees, check.TxnID, check.TxnDate, check.PayeeListID, check.PayeeFullName,
                            check.CheckNumber, check.Amount, check.Memo, check.CurrencyRefFullName, null);
                    }
                }
                // The account is remembered whenever one is selected, even in bill mode.
                if (account != null && !string.IsNullOrWhiteSpace(account.ListID))
                {
                    _store.BankAccountListId = account.ListID;
                }

                // Counts rows whose supplier already had a saved destination account or bank code;
                // row.VendorListId holds the payee key set in AddRow.
                var ready = _rows.Count(row =>
                {
                    BpdVendorPayee payee;
                    return payees.TryGetValue(row.VendorListId ?? string.Empty, out payee)
                        && (!string.IsNullOrWhiteSpace(payee.DestinationAccount) || !string.IsNullOrWhiteSpace(payee.BankCode));
                });
                // UpdateResumen replaces the summary text, so the ready count is appended after
                // it.
                UpdateResumen();
                if (ready > 0)
                {
                    txtResumen.Text += " " + ready + " ya tenían cuenta o banco guardados.";
                }
            }
            catch (Exception ex)
            {
                // Rows added before the failure stay in the grid, since _rows was cleared first.
                SetResumen(ex.Message);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        private void AddRow(Dictionary<string, BpdVendorPayee> payees, string txnId, DateTime date, string vendorListId,
            string vendorName, string number, decimal amount, string memo, string currencyName,
            string documentTaxId)
        {
            BpdVendorPayee saved;
            // The same key is stored as the row's VendorListId, so SaveFichas later writes the
            // ficha under the key used for this lookup.
            var key = BpdLayout.PayeeKey(vendorListId, vendorName);
            payees.TryGetValue(key, out saved);

            // Saved ficha first, then whatever QB has on the bill / the local database.
            var tax = saved != null && !string.IsNullOrWhiteSpace(saved.TaxId) ? saved.TaxId
                : (!string.IsNullOrWhiteSpace(documentTaxId) ? documentTaxId
                    : _database.GetVendorAccountNumber(vendorListId));
            // Saved values win over defaults: AccountType falls back to "1" and IdType is inferred
            // from the tax id. Amount is made positive, so a check of -1500.00 becomes 1500.00.
            var row = new BpdGridRow
            {
                Include = true,
                TxnId = txnId,
                CheckDate = date,
                VendorListId = key,
                VendorName = vendorName,
                CheckNumber = number,
                Amount = Math.Abs(amount),
                DestinationAccount = saved == null ? string.Empty : saved.DestinationAccount,
                AccountType = saved != null && !string.IsNullOrWhiteSpace(saved.AccountType) ? saved.AccountType : "1",
                BankCode = saved == null ? string.Empty : saved.BankCode,
                IdType = saved != null && !string.IsNullOrWhiteSpace(saved.IdType) ? saved.IdType : BpdLayout.InferIdType(tax),
                Identification = tax ?? string.Empty,
                Email = saved == null ? string.Empty : saved.Email,
                Memo = memo,
                CurrencyCode = BpdLayout.MapCurrency(currencyName)
            };
            // Lets toggling Include refresh the summary totals through RowOnPropertyChanged.
            row.PropertyChanged += RowOnPropertyChanged;
            _rows.Add(row);
        }

        private void btnGenerar_Click(object sender, RoutedEventArgs e)
        {
            // Commits an open cell and row first, so a value still being typed reaches the row
            // before payments are built.
            gridCheques.CommitEdit(DataGridEditingUnit.Cell, true);
            gridCheques.CommitEdit(DataGridEditingUnit.Row, true);

            if (!dpFecha.SelectedDate.HasValue || !dpEfectiva.SelectedDate.HasValue)
            {
                SetResumen("Indique la fecha del cheque y la fecha efectiva.");
                return;
            }

            int sequence;
            // Only integer parsing is checked here; empty text or "12a" stops generation with the
            // sequence message.
            if (!int.TryParse((txtSecuencia.Text ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out sequence))
            {
                SetResumen("La secuencia del archivo tiene 7 dígitos, de 1 a 9999999.");
                return;
            }

            // One timestamp is used for the duplicate check, the request and RememberSequence, so
            // all three agree.
            var sentAt = DateTime.Now;
            _store.CompanyNumber = (txtCompania.Text ?? string.Empty).Trim();
            _store.HeaderEmail = (txtCorreo.Text ?? string.Empty).Trim();
            var account = cmbCuenta.SelectedItem as QBAccountQuery.AccountInfo;
            if (account != null)
            {
                _store.BankAccountListId = account.ListID;
            }
            // Persist the fichas first, so a failed generation does not lose the typing.
            SaveFichas(false);

            // Refuses a sequence that RememberSequence has already recorded for this timestamp.
            if (_store.SequenceAlreadyUsed(sentAt, sequence))
            {
                SetResumen("Ya se generó un archivo con esa secuencia hoy. Cámbiela.");
                return;
            }

            // Excluded rows still had their fichas saved above; only included rows become
            // payments.
            var payments = _rows.Where(row => row.Include).Select(ToPayment).ToList();
            var request = new BpdFileRequest
            {
                CompanyNumber = _store.CompanyNumber,
                CompanyRnc = _database.GetCompanySetting("Company_RNC", string.Empty),
                CompanyName = _database.GetCompanySetting("Company_Name", string.Empty),
                Sequence = sequence,
                EffectiveDate = dpEfectiva.SelectedDate.Value,
                SentAt = sentAt,
                HeaderEmail = _store.HeaderEmail,
                Payments = payments
            };
            // When Ok is false, Errors explains why; otherwise FileName and Content hold the file
            // to save.
            var result = BpdTxt.TryBuild(request);
            if (!result.Ok)
            {
                // Shows at most twelve errors, both in the summary and in the warning box.
                SetResumen(string.Join(Environment.NewLine, result.Errors.Take(12)));
                MessageBox.Show(this, string.Join(Environment.NewLine, result.Errors.Take(12)),
                    "Pagos Popular", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var dialog = new SaveFileDialog
            {
                Title = "Guardar TXT de pagos a suplidores",
                Filter = "Texto (*.TXT)|*.TXT",
                FileName = result.FileName,
                DefaultExt = ".TXT",
                AddExtension = true
            };
            // Cancelling leaves the sequence unrecorded, so the same number can be used again.
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            try
            {
                // Encoding.ASCII replaces any character outside ASCII with '?'.
                File.WriteAllText(dialog.FileName, result.Content, System.Text.Encoding.ASCII);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
            {
                SetResumen("No se pudo guardar el archivo: " + ex.Message);
                MessageBox.Show(this, "No se pudo guardar el archivo: " + ex.Message,
                    "Pagos Popular", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The sequence is recorded only after the file was written.
            _store.RememberSequence(sentAt, sequence);
            // Flags a truncation warning when the ASCII form of a name exceeds 35 characters or a
            // memo exceeds 40; a 38-character name triggers it.
            var cut = payments.Any(row => BpdLayout.ToAscii(row.BeneficiaryName).Length > 35
                || BpdLayout.ToAscii(row.Description).Length > 40);
            SetResumen("Archivo guardado: " + dialog.FileName
                + ". Súbalo al Internet Banking Empresarial. QuickBooks no se modificó."
                + (cut ? " Se recortó el nombre o el memo que no cabía en su campo." : string.Empty));
        }

        private void btnGuardarFichas_Click(object sender, RoutedEventArgs e)
        {
            // Passes true so an open cell edit is committed before saving.
            var saved = SaveFichas(true);
            if (saved == 0)
            {
                SetResumen("No hay suplidores para guardar. Cargue los cheques y complete la cuenta destino y el banco.");
                return;
            }
            SetResumen("Fichas guardadas (" + saved + "). La próxima vez que cargue cheques de estos suplidores, la cuenta destino y el banco ya vienen llenos.");
        }

        private void gridCheques_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Cancelled edits are neither copied nor saved.
            if (e.EditAction != DataGridEditAction.Commit)
            {
                return;
            }
            var row = e.Row.Item as BpdGridRow;
            if (row == null)
            {
                return;
            }
            // The grid has not committed the new value until the cell ending returns; do the
            // apply-and-save after that, or the ficha would be copied from the old value.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                // Copies first so the other rows of the supplier hold the new value before the
                // deduplicated save picks one row per supplier.
                CopyFicha(row);
                var saved = SaveFichas(false);
                if (saved > 0)
                {
                    SetResumen("Ficha de " + row.VendorName + " guardada. Se usará la próxima vez.");
                }
            }));
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                // Commits open edits so typing in a cell is not lost on close; failures only go to
                // debug output and never block closing.
                SaveFichas(true);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("No se pudieron guardar las fichas al cerrar: " + ex.Message);
            }
            base.OnClosing(e);
        }

        /// <summary>
        /// Saves the header fields and account too, then one payee per distinct key. Returns how
        /// many suppliers were saved, e.g. two rows of supplier A and one of B give 2, with A taken
        /// from its first row.
        /// </summary>
        private int SaveFichas(bool commitGrid)
        {
            if (commitGrid)
            {
                gridCheques.CommitEdit(DataGridEditingUnit.Cell, true);
                gridCheques.CommitEdit(DataGridEditingUnit.Row, true);
            }
            _store.CompanyNumber = (txtCompania.Text ?? string.Empty).Trim();
            _store.HeaderEmail = (txtCorreo.Text ?? string.Empty).Trim();
            var account = cmbCuenta.SelectedItem as QBAccountQuery.AccountInfo;
            if (account != null)
            {
                _store.BankAccountListId = account.ListID;
            }

            var payees = new List<BpdVendorPayee>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var row in _rows)
            {
                // Rows without a key are skipped, and a repeated key keeps the first row's
                // details.
                if (string.IsNullOrWhiteSpace(row.VendorListId) || !seen.Add(row.VendorListId))
                {
                    continue;
                }
                payees.Add(ToPayee(row));
            }
            // The store is not called when there is nothing to save.
            if (payees.Count > 0)
            {
                _store.SavePayees(payees);
            }
            return payees.Count;
        }

        // Copies the edited row's payment details to the other rows of the same supplier.
        private void CopyFicha(BpdGridRow source)
        {
            // Returns on reentry, a missing row or a row without a supplier key.
            if (_applyingFicha || source == null || string.IsNullOrWhiteSpace(source.VendorListId))
            {
                return;
            }
            _applyingFicha = true;
            try
            {
                foreach (var row in _rows)
                {
                    // Matches other rows by exact key, skipping the source row itself.
                    if (ReferenceEquals(row, source)
                        || !string.Equals(row.VendorListId, source.VendorListId, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    row.DestinationAccount = source.DestinationAccount;
                    row.AccountType = source.AccountType;
                    row.BankCode = source.BankCode;
                    row.IdType = source.IdType;
                    row.Identification = source.Identification;
                    row.Email = source.Email;
                }
            }
            finally
            {
                _applyingFicha = false;
            }
        }

        private void RowOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only Include affects the totals; changes to the payment fields do not refresh the
            // summary.
            if (e.PropertyName == "Include")
            {
                UpdateResumen();
            }
        }

        /// <summary>
        /// Identification is stored as TaxId, the first source AddRow uses for the identification
        /// on the next load.
        /// </summary>
        private BpdVendorPayee ToPayee(BpdGridRow row)
        {
            return new BpdVendorPayee
            {
                VendorListId = row.VendorListId,
                DestinationAccount = row.DestinationAccount,
                AccountType = row.AccountType,
                BankCode = row.BankCode,
                IdType = row.IdType,
                TaxId = row.Identification,
                Email = row.Email
            };
        }

        /// <summary>
        /// Maps the supplier name to the beneficiary, the check or bill number to the reference and
        /// the memo to the description.
        /// </summary>
        private static BpdPayment ToPayment(BpdGridRow row)
        {
            return new BpdPayment
            {
                DestinationAccount = row.DestinationAccount,
                AccountType = row.AccountType,
                BankCode = row.BankCode,
                IdType = row.IdType,
                Identification = row.Identification,
                BeneficiaryName = row.VendorName,
                Reference = row.CheckNumber,
                Description = row.Memo,
                Email = row.Email,
                Amount = row.Amount,
                CurrencyCode = row.CurrencyCode
            };
        }

        /// <summary>
        /// Totals only included rows. Example: three rows with two included at 100 and 250.50
        /// reports "3 … 2 incluidos, monto 350.50" in the current culture's format. The source
        /// label follows the current combo selection, not the source the rows came from.
        /// </summary>
        private void UpdateResumen()
        {
            var included = _rows.Where(row => row.Include).ToList();
            var total = included.Sum(row => row.Amount);
            var source = IsBillSource() ? "bills" : "cheques de la cuenta";
            SetResumen(_rows.Count + " " + source + ". " + included.Count + " incluidos, monto "
                + total.ToString("N2", CultureInfo.CurrentCulture) + ".");
        }

        private void SetResumen(string text)
        {
            // A null text clears the summary.
            txtResumen.Text = text ?? string.Empty;
        }
    }

    /// <summary>
    /// Only Include and the editable payment fields raise PropertyChanged; the other properties are
    /// plain and do not notify the grid when changed in code.
    /// </summary>
    public sealed class BpdGridRow : INotifyPropertyChanged
    {
        private bool _include;
        private string _destinationAccount;
        private string _accountType;
        private string _bankCode;
        private string _idType;
        private string _identification;
        private string _email;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool Include
        {
            get { return _include; }
            set { Set(ref _include, value, "Include"); }
        }
        public string TxnId { get; set; }
        public DateTime CheckDate { get; set; }
        public string VendorListId { get; set; }
        public string VendorName { get; set; }
        public string CheckNumber { get; set; }
        public decimal Amount { get; set; }
        public string DestinationAccount
        {
            get { return _destinationAccount; }
            set { Set(ref _destinationAccount, value, "DestinationAccount"); }
        }
        public string AccountType
        {
            get { return _accountType; }
            set { Set(ref _accountType, value, "AccountType"); }
        }
        public string BankCode
        {
            get { return _bankCode; }
            set { Set(ref _bankCode, value, "BankCode"); }
        }
        public string IdType
        {
            get { return _idType; }
            set { Set(ref _idType, value, "IdType"); }
        }
        public string Identification
        {
            get { return _identification; }
            set { Set(ref _identification, value, "Identification"); }
        }
        public string Email
        {
            get { return _email; }
            set { Set(ref _email, value, "Email"); }
        }
        public string Memo { get; set; }
        public string CurrencyCode { get; set; }

        private void Set<T>(ref T field, T value, string name)
        {
            // Assigning an equal value raises no event, so CopyFicha writing identical details
            // causes no notifications.
            if (Equals(field, value))
            {
                return;
            }
            field = value;
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
