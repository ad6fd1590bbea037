/*
 * Dialog whose Resolution tells the caller how to treat an imported template whose ID already
 * exists.
 */
using System.Windows;

namespace FENTAZO_Desktop.Dialogs
{
    /// <summary>
    /// Asks how CheckTemplateManager.ImportTemplates treats a template whose ID already exists.
    /// </summary>
    public partial class CheckTemplateImportDialog : Window
    {
        /// <summary>
        /// Stays Rename unless OK is pressed, since only btnOk_Click sets it.
        /// </summary>
        public ImportConflictResolution Resolution { get; private set; } = ImportConflictResolution.Rename;

        public CheckTemplateImportDialog()
        {
            InitializeComponent();
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // Overwrite wins over Skip, and with neither checked the choice is Rename.
            Resolution = rbOverwrite.IsChecked == true ? ImportConflictResolution.Overwrite
                : rbSkip.IsChecked == true ? ImportConflictResolution.Skip
                : ImportConflictResolution.Rename;
            DialogResult = true;
        }
    }
}
