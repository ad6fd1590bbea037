/*
 * Holds one account record as properties that each raise PropertyChanged with their own name on
 * every assignment, so bound views can follow edits. A setter raises the event even when the new
 * value equals the old one.
 */
using System.ComponentModel;

namespace FENTAZO_Desktop
{
    public class AccountInfo : INotifyPropertyChanged
    {
        /// <summary>
        /// In the shown code these backing fields are written only through the property setters, so
        /// each change comes with its notification.
        /// </summary>
        private string _listID;
        private string _name;
        private string _accountType;
        private string _description;
        private bool _isActive;
        private decimal _balance;
        private string _currency;
        private string _category;
        private bool _retention;

        public string ListID
        {
            get => _listID;
            set { _listID = value; OnPropertyChanged(nameof(ListID)); }
        }

        public string Name
        {
            get => _name;
            set { _name = value; OnPropertyChanged(nameof(Name)); }
        }

        public string AccountType
        {
            get => _accountType;
            set { _accountType = value; OnPropertyChanged(nameof(AccountType)); }
        }

        public string Description
        {
            get => _description;
            set { _description = value; OnPropertyChanged(nameof(Description)); }
        }

        public bool IsActive
        {
            get => _isActive;
            set { _isActive = value; OnPropertyChanged(nameof(IsActive)); }
        }

        public decimal Balance
        {
            get => _balance;
            set { _balance = value; OnPropertyChanged(nameof(Balance)); }
        }

        public string Currency
        {
            get => _currency;
            set { _currency = value; OnPropertyChanged(nameof(Currency)); }
        }

        public string Category
        {
            get => _category;
            set { _category = value; OnPropertyChanged(nameof(Category)); }
        }

        public bool Retention
        {
            get => _retention;
            set { _retention = value; OnPropertyChanged(nameof(Retention)); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Virtual and protected so a derived class can intercept or extend every notification.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The null-conditional call skips raising when no handler is attached.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The defaults go through the setters, so each one raises PropertyChanged, but no handler
        /// can be attached before construction finishes. Defaults: every string empty, IsActive
        /// true, Balance 0, Retention false.
        /// </summary>
        public AccountInfo()
        {
            ListID = string.Empty;
            Name = string.Empty;
            AccountType = string.Empty;
            Description = string.Empty;
            IsActive = true;
            Balance = 0;
            Currency = string.Empty;
            Category = string.Empty;
            Retention = false;
        }
    }
}
