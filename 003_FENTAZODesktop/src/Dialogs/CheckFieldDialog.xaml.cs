/*
 * A dialog for choosing a check field and its print settings: position, font family, size, maximum
 * width and alignment. Positions are kept in points at 72 per inch and shown to the user in pt,
 * cm, px or in, converted in both directions through the normalized display unit. One constructor
 * starts a new field at a given point with default settings; the other loads an existing field for
 * editing. On OK, the inputs are parsed back into Coordinate and FieldName with fallbacks, and
 * only then is DialogResult set to true.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using System.Windows;
using FENTAZO_Desktop.Models;

namespace FENTAZO_Desktop.Dialogs
{
    public partial class CheckFieldDialog : Window
    {
        public string? FieldName { get; private set; }
        /// <summary>
        /// In the edit constructor this is the caller's own object, so the changes made on OK reach
        /// it directly. Cancel leaves it untouched.
        /// </summary>
        public FieldCoordinate Coordinate { get; private set; } = null!;

        /// <summary>Unidad visible al usuario: pt | cm | px | in (internamente siempre 72 ppp).</summary>
        private readonly string _displayUnit = "pt";

        public CheckFieldDialog(double xPt, double yPt, string coordUnit = "pt")
        {
            InitializeComponent();
            // The unit is set before SetPositionFields because both conversion methods read it.
            _displayUnit = NormalizeUnit(coordUnit);
            LoadDefaultFields();
            cmbFieldName.SelectedIndex = 0;

            Coordinate = new FieldCoordinate
            {
                X = xPt,
                Y = yPt,
                FontFamily = "Arial",
                FontSize = 10,
                MaxWidth = 0,
                Alignment = "Left"
            };

            SetPositionLabel();
            LoadFontFamilies();
            cmbFontFamily.Text = "Arial";
            SetPositionFields(xPt, yPt);
        }

        public CheckFieldDialog(string fieldName, FieldCoordinate coord, string coordUnit = "pt")
        {
            InitializeComponent();
            _displayUnit = NormalizeUnit(coordUnit);
            LoadDefaultFields();

            // If fieldName is not in FieldNames, the selection falls back to index 0,
            // "payee_name".
            int selected = 0;
            for (int i = 0; i < FieldNames.Length; i++)
                if (FieldNames[i] == fieldName) { selected = i; break; }
            cmbFieldName.SelectedIndex = selected;

            LoadFontFamilies();
            cmbFontFamily.Text = coord?.FontFamily ?? "Arial";
            txtFontSize.Text = (coord?.FontSize ?? 10).ToString(System.Globalization.CultureInfo.InvariantCulture);
            txtMaxWidth.Text = (coord?.MaxWidth ?? 0).ToString();

            // Any alignment other than "Center" or "Right", including null, selects index 0
            // (Left). This order must match the mapping in btnOk_Click.
            if (coord?.Alignment == "Center") cmbAlignment.SelectedIndex = 1;
            else if (coord?.Alignment == "Right") cmbAlignment.SelectedIndex = 2;
            else cmbAlignment.SelectedIndex = 0;

            // A null coord is replaced by a new FieldCoordinate, and the position then shows 0,0.
            Coordinate = coord ?? new FieldCoordinate();
            SetPositionLabel();
            SetPositionFields(coord?.X ?? 0, coord?.Y ?? 0);
        }

        private static string NormalizeUnit(string u)
        {
            if (string.IsNullOrWhiteSpace(u)) return "pt";
            var s = u.Trim().ToLowerInvariant();
            // Any other unit, such as "mm", falls back to points.
            return s is "cm" or "px" or "in" ? s : "pt";
        }

        private void SetPositionLabel()
        {
            // Every unit is shown by its code except inches, which is spelled out in Spanish.
            string unit = _displayUnit == "in" ? "pulgadas" : _displayUnit;
            lblPositionDesc.Content = $"Posición ({unit} desde esquina superior izquierda):";
        }

        private void LoadFontFamilies()
        {
            cmbFontFamily.Items.Clear();
            try
            {
                // Lists the installed font names with System.Drawing, sorted without regard to
                // case. If enumeration throws, three fixed fonts are offered instead.
                var names = System.Drawing.FontFamily.Families
                    .Select(f => f.Name)
                    .Where(n => !string.IsNullOrEmpty(n))
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                foreach (var n in names)
                    cmbFontFamily.Items.Add(n);
            }
            catch
            {
                cmbFontFamily.Items.Add("Arial");
                cmbFontFamily.Items.Add("Times New Roman");
                cmbFontFamily.Items.Add("Courier New");
            }
        }

        // ── Conversión unidad visible (pt/cm/px/in) ⇆ puntos internos (72 ppp) ──

        private string PtToDisplay(double pt) => _displayUnit switch
        {
            "cm" => (pt * 2.54 / 72.0).ToString("0.##", Inv),
            "px" => ((int)Math.Round(pt * 96.0 / 72.0)).ToString(Inv),
            "in" => (pt / 72.0).ToString("0.##", Inv),
            _ => pt.ToString("0.##", Inv)
        };

        /// <summary>
        /// Converts typed text to points. For example, 2.54 cm gives 72 pt, 96 px gives 72 pt, and
        /// 1 in gives 72 pt. PtToDisplay runs the other way, rounding px to a whole number and
        /// showing other units with up to two decimals.
        /// </summary>
        private bool DisplayToPt(string? text, out double pt)
        {
            pt = 0;
            // The comma is replaced by a dot before parsing with invariant culture, so "2,5" reads
            // as 2.5. Text that cannot be parsed returns false with pt left at 0.
            if (!double.TryParse(text?.Replace(',', '.'),
                    System.Globalization.NumberStyles.Any, Inv, out double v))
                return false;
            switch (_displayUnit)
            {
                case "cm": pt = v * 72.0 / 2.54; break;
                case "px": pt = v * 72.0 / 96.0; break;
                case "in": pt = v * 72.0; break;
                default: pt = v; break;
            }
            return true;
        }

        /// <summary>
        /// The array order sets the combo indexes, and the edit constructor looks up a saved name's
        /// index here.
        /// </summary>
        private static readonly string[] FieldNames = {
            "payee_name", "amount_numeric", "amount_words", "date_dd", "date_mm", "date_yyyy",
            "check_number", "memo", "bank_account", "ref_number", "company_name", "company_rnc"
        };

        /// <summary>Inicializa los campos de posición con la coordenada actual en la unidad visible.</summary>
        private void SetPositionFields(double xPt, double yPt)
        {
            txtPosX.Text = PtToDisplay(xPt);
            txtPosY.Text = PtToDisplay(yPt);
        }

        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        private void LoadDefaultFields()
        {
            foreach (var n in FieldNames)
                cmbFieldName.Items.Add(n);
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // FieldName stays unset if OK is pressed with no field selected, and the dialog stays
            // open.
            if (cmbFieldName.SelectedItem == null) { MessageBox.Show("Seleccione un campo.", "Campo", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            FieldName = cmbFieldName.SelectedItem.ToString();
            // Font size text that cannot be parsed leaves 0, and 0 or any negative size becomes
            // 10.
            double.TryParse(txtFontSize.Text?.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double fontSize);
            if (fontSize <= 0) fontSize = 10;
            // Max width text that cannot be parsed becomes 0, the same value a new field starts
            // with.
            int.TryParse(txtMaxWidth.Text, out int maxWidth);

            string align = "Left";
            if (cmbAlignment.SelectedIndex == 1) align = "Center";
            else if (cmbAlignment.SelectedIndex == 2) align = "Right";

            // La posición técnica se capturó en la unidad visible; el motor usa puntos internos.
            if (DisplayToPt(txtPosX.Text, out var px)) Coordinate.X = px;
            // A coordinate text that cannot be parsed leaves the previous X or Y unchanged instead
            // of setting it to 0.
            if (DisplayToPt(txtPosY.Text, out var py)) Coordinate.Y = py;

            // A selected list item takes priority over typed text. A blank result falls back to
            // Arial.
            var family = (cmbFontFamily.SelectedItem ?? cmbFontFamily.Text)?.ToString();
            Coordinate.FontFamily = string.IsNullOrWhiteSpace(family) ? "Arial" : family.Trim();
            Coordinate.FontSize = fontSize;
            Coordinate.MaxWidth = maxWidth;
            Coordinate.Alignment = align;

            DialogResult = true;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
    }
}
