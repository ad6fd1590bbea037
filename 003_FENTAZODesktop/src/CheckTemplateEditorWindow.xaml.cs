/*
 * Provides a WPF editor for check print templates. It draws the page on a Canvas with a guide grid
 * and a red box for each named field. The user adds a field by clicking empty canvas, moves it by
 * dragging its box and resizes it with the blue corner handle. Field positions are stored in
 * points with the origin at the bottom-left, while the canvas uses screen units with the origin at
 * the top-left. DrawCanvas sets the render size and scale factors that the mouse handlers read.
 * _currentTemplate is the shared state: dialogs and text boxes write into it, most changes end
 * with RefreshFieldsList and DrawCanvas, and CheckTemplateManager and CheckPdfGenerator handle
 * saving, import, export and test printing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Win32;
using FENTAZO_Desktop.Dialogs;
using FENTAZO_Desktop.Helpers;
using FENTAZO_Desktop.Models;

namespace FENTAZO_Desktop
{
    public partial class CheckTemplateEditorWindow : Window
    {
        /// <summary>
        /// Stays null when the constructor closes the window early, so the handlers that use it
        /// assume the window opened normally.
        /// </summary>
        private readonly CheckTemplateManager _templateManager;
        /// <summary>
        /// The template being edited. It is either a fresh unsaved one or the instance picked in
        /// cmbTemplates, so edits change that instance directly until Save writes it.
        /// </summary>
        private CheckTemplate _currentTemplate;
        /// <summary>Ancho de renderizado en Canvas (en unidades de pantalla); la página mantiene proporción.</summary>
        private double _canvasRenderWidth;
        /// <summary>Alto de renderizado en Canvas.</summary>
        private double _canvasRenderHeight;
        /// <summary>Escala: puntos de comprobante por unidad de pantalla (X).</summary>
        private double _scaleX = 1.0;
        /// <summary>Escala: puntos de comprobante por unidad de pantalla (Y).</summary>
        private double _scaleY = 1.0;
        /// <summary>
        /// Affects only how grid labels and dialog unit labels are shown; stored values stay in
        /// points.
        /// </summary>
        private enum CoordUnit { Pt, Cm, Px, In }
        /// <summary>Unidad para mostrar y editar coordenadas en el editor. Siempre se guarda en puntos.</summary>
        private CoordUnit _coordUnit = CoordUnit.Pt;
        private const double GridStep = 50.0; // cada 50 pt se dibuja una guía

        /// <summary>
        /// Key of the field being dragged, non-null only between a press on its box and the end of
        /// the gesture.
        /// </summary>
        private string _dragFieldName;
        /// <summary>
        /// Key of the field being resized, set from the handle's Tag with ResizeTagPrefix removed.
        /// </summary>
        private string _resizeFieldName;
        /// <summary>
        /// Canvas position at the previous step of a drag, used to turn pointer motion into a point
        /// offset.
        /// </summary>
        private Point _lastMouseCanvasPos;
        /// <summary>
        /// Marks a handle's Tag so it can be told apart from a field box, whose Tag is the bare
        /// field key.
        /// </summary>
        private const string ResizeTagPrefix = "resize:";
        /// <summary>
        /// Edge length of the resize handle in screen units; the handle is centred on the box's
        /// bottom-right corner.
        /// </summary>
        private const double ResizeHandleSize = 10;

        public CheckTemplateEditorWindow(CheckTemplateManager templateManager)
        {
            InitializeComponent();
            // Without a manager the editor cannot list or save templates, so it warns and closes,
            // and the rest of setup is skipped.
            if (templateManager == null)
            {
                MessageBox.Show("No hay conexión a la base de datos. No se puede abrir el editor de plantillas.",
                    "Configuración", MessageBoxButton.OK, MessageBoxImage.Warning);
                Close();
                return;
            }
            _templateManager = templateManager;
            // LoadSizeCombo selects index 0 while _currentTemplate is still null, so
            // cmbSize_SelectionChanged returns early and does not touch a template.
            LoadSizeCombo();
            LoadTemplates();
            // This sets the template shown when the editor opens. The id uses the
            // first eight hex digits of a new GUID, so each unsaved template gets a distinct id.
            _currentTemplate = new CheckTemplate
            {
                TemplateId = "new_template_" + Guid.NewGuid().ToString("N").Substring(0, 8),
                BankName = "Nueva plantilla",
                CheckSize = CheckSize.FullPage,
                PageWidth = 612,
                PageHeight = 792,
                Fields = new Dictionary<string, FieldCoordinate>()
            };
            // Registered with handledEventsToo true so the window still sees button-up and move
            // events after child elements have marked them handled. This lets a drag or resize end
            // and update anywhere in the window.
            this.AddHandler(Window.PreviewMouseLeftButtonUpEvent, new System.Windows.Input.MouseButtonEventHandler(Window_PreviewMouseLeftButtonUp), true);
            this.AddHandler(Window.PreviewMouseMoveEvent, new System.Windows.Input.MouseEventHandler(Window_PreviewMouseMove), true);
            ShowCurrentTemplate();
        }

        /// <summary>
        /// The tour highlight currently shown on MainGrid's adorner layer, kept so it can be
        /// removed before the next one is added.
        /// </summary>
        private Adorner _currentTourHighlightAdorner;

        // ——— Lógica del Tour ———

        private void BtnIniciarTour_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The tour window calls HighlightControlForTour with each step's control name. On
            // close it is called with null, which removes the last highlight.
            var steps = CheckTemplateEditorTourSteps.GetSteps();
            var tourWindow = new Formato606TourWindow(
                this,
                steps,
                HighlightControlForTour,
                windowTitle: "Tour - Editor de plantilla de cheque");
            tourWindow.Closed += (s, args) => HighlightControlForTour(null);
            tourWindow.ShowDialog();
        }

        /// <summary>
        /// Removes the previous highlight first, so at most one adorner from this method is on the
        /// layer. A null or empty name only clears it. An unknown name also leaves nothing
        /// highlighted.
        /// </summary>
        private void HighlightControlForTour(string targetControlName)
        {
            var layer = System.Windows.Documents.AdornerLayer.GetAdornerLayer(MainGrid);
            if (layer != null && _currentTourHighlightAdorner != null)
            {
                layer.Remove(_currentTourHighlightAdorner);
                _currentTourHighlightAdorner = null;
            }

            if (string.IsNullOrEmpty(targetControlName)) return;

            var target = this.FindName(targetControlName) as FrameworkElement;
            if (target == null) return;

            if (layer != null)
            {
                _currentTourHighlightAdorner = new TourHighlightAdorner(target);
                layer.Add(_currentTourHighlightAdorner);
            }

            // Scrolling and focusing are best effort; any exception is swallowed so the tour keeps
            // running.
            try
            {
                target.BringIntoView();
                if (target.Focusable) target.Focus();
            }
            catch { }
        }

        /// <summary>Carga tamaños en el combo; "Personalizado" usa las dimensiones que escriba el usuario.</summary>
        private void LoadSizeCombo()
        {
            // Custom is skipped in the loop and added last, so preset indices follow enum order
            // and Custom is the final item. ShowCurrentTemplate and cmbSize_SelectionChanged both
            // rely on this order.
            cmbSize.Items.Clear();
            foreach (CheckSize s in Enum.GetValues(typeof(CheckSize)))
            {
                if (s == CheckSize.Custom) continue;
                cmbSize.Items.Add(CheckSizeHelper.GetDisplayName(s));
            }
            cmbSize.Items.Add(CheckSizeHelper.GetDisplayName(CheckSize.Custom));
            cmbSize.SelectedIndex = 0;
        }

        /// <summary>
        /// Refills the template combo from the manager; this runs after save, delete and import.
        /// </summary>
        private void LoadTemplates()
        {
            cmbTemplates.Items.Clear();
            var templates = _templateManager.GetAvailableTemplates();
            foreach (var t in templates)
                cmbTemplates.Items.Add(t);
            // The combo is left without a selection, so the template being edited stays current.
        }

        private void cmbTemplates_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null item comes from clearing the selection, as btnNew_Click does. It is ignored
            // so the template just created is not replaced.
            var t = cmbTemplates.SelectedItem as CheckTemplate;
            if (t == null) return;
            _currentTemplate = t;
            ShowCurrentTemplate();
        }

        /// <summary>
        /// Loads the template's values into the form, then rebuilds the field list and canvas.
        /// </summary>
        private void ShowCurrentTemplate()
        {
            txtBankName.Text = _currentTemplate.BankName ?? "";
            txtBackgroundImage.Text = _currentTemplate.BackgroundImagePath ?? "";
            txtWidth.Text = _currentTemplate.PageWidth.ToString(CultureInfo.InvariantCulture);
            txtHeight.Text = _currentTemplate.PageHeight.ToString(CultureInfo.InvariantCulture);
            // Maps the enum value straight to a combo index. When the index changes to a preset (0
            // to 3), cmbSize_SelectionChanged fires and replaces PageWidth and PageHeight with
            // that preset's dimensions.
            int idx = (int)_currentTemplate.CheckSize;
            if (idx >= 0 && idx < cmbSize.Items.Count)
                cmbSize.SelectedIndex = idx;
            RefreshFieldsList();
            DrawCanvas();
        }

        /// <summary>
        /// Indices 0 to 3 are treated as presets and take fixed dimensions from CheckSizeHelper.
        /// Any other index is Custom and keeps whatever the width and height boxes parse to. A
        /// value that does not parse leaves the old size in place.
        /// </summary>
        private void cmbSize_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_currentTemplate == null) return;

            if (cmbSize.SelectedIndex >= 0 && cmbSize.SelectedIndex < 4)
            {
                _currentTemplate.CheckSize = (CheckSize)cmbSize.SelectedIndex;
                var (w, h) = CheckSizeHelper.GetDimensions(_currentTemplate.CheckSize);
                _currentTemplate.PageWidth = w;
                _currentTemplate.PageHeight = h;
                txtWidth.Text = w.ToString(CultureInfo.InvariantCulture);
                txtHeight.Text = h.ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                _currentTemplate.CheckSize = CheckSize.Custom;
                if (double.TryParse(txtWidth.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out var w))
                    _currentTemplate.PageWidth = w;
                if (double.TryParse(txtHeight.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out var h))
                    _currentTemplate.PageHeight = h;
            }
            DrawCanvas();
        }

        /// <summary>
        /// Rebuilds the canvas from scratch on every call: background image first, then grid, then
        /// each field's box, label and handle. Children added later draw on top.
        /// </summary>
        private void DrawCanvas()
        {
            if (_currentTemplate == null) return;
            canvasCheck.Children.Clear();

            double pageWPt = _currentTemplate.PageWidth;
            double pageHPt = _currentTemplate.PageHeight;
            // Falls back to 612 × 792 pt, which is 8.5 × 11 in at the 72 pt per inch used by
            // FormatCoordLabel. This keeps the scale and grid divisions away from zero or negative
            // sizes.
            if (pageWPt <= 0) pageWPt = 612;
            if (pageHPt <= 0) pageHPt = 792;

            // Any zoom index outside 0 to 4, including no selection (-1), keeps 1.0.
            double zoom = 1.0;
            if (cmbZoom.SelectedIndex == 0) zoom = 0.5;
            else if (cmbZoom.SelectedIndex == 1) zoom = 0.75;
            else if (cmbZoom.SelectedIndex == 2) zoom = 1.0;
            else if (cmbZoom.SelectedIndex == 3) zoom = 1.5;
            else if (cmbZoom.SelectedIndex == 4) zoom = 2.0;

            // The scale factors reduce to 1/zoom. At zoom 0.5 a 612 pt page renders 306 units wide
            // and _scaleX is 2, so one screen unit equals 2 pt.
            _canvasRenderWidth = pageWPt * zoom;
            _canvasRenderHeight = pageHPt * zoom;
            _scaleX = pageWPt / _canvasRenderWidth;
            _scaleY = pageHPt / _canvasRenderHeight;
            canvasCheck.Width = _canvasRenderWidth;
            canvasCheck.Height = _canvasRenderHeight;

            // The image is loaded only when the file exists and is stretched to the whole page.
            // Any load error is ignored so the grid and fields still draw.
            if (!string.IsNullOrEmpty(_currentTemplate.BackgroundImagePath) && File.Exists(_currentTemplate.BackgroundImagePath))
            {
                try
                {
                    var bmp = new BitmapImage(new Uri(_currentTemplate.BackgroundImagePath, UriKind.Absolute));
                    var img = new Image
                    {
                        Source = bmp,
                        Width = _canvasRenderWidth,
                        Height = _canvasRenderHeight,
                        Stretch = System.Windows.Media.Stretch.Fill
                    };
                    Canvas.SetLeft(img, 0);
                    Canvas.SetTop(img, 0);
                    canvasCheck.Children.Add(img);
                }
                catch { }
            }

            DrawGuideGrid(pageWPt, pageHPt);

            // Null entries are skipped. A missing size falls back to a 10 pt font and a 100 pt
            // wide box. The box is always twice the font size tall.
            foreach (var kv in _currentTemplate.Fields ?? new Dictionary<string, FieldCoordinate>())
            {
                string name = kv.Key;
                FieldCoordinate c = kv.Value;
                if (c == null) continue;
                double fontPt = (c.FontSize > 0 ? c.FontSize : 10);
                double boxWidthPt = (c.MaxWidth > 0 ? c.MaxWidth : 100);
                double boxHeightPt = fontPt * 2;
                // En puntos: origen abajo-izquierda (Y sube). En canvas: origen arriba-izquierda
                double left = c.X / _scaleX;
                // Flips Y for the canvas. On a 792 pt page at zoom 1, a field at Y = 700 gets top
                // = 792 − 700 = 92, and its box extends downward from there.
                double top = _canvasRenderHeight - (c.Y / _scaleY);
                // The 4-unit minimum keeps very small boxes visible and clickable at low zoom.
                double boxWidth = Math.Max(4, boxWidthPt / _scaleX);
                double boxHeight = Math.Max(4, boxHeightPt / _scaleY);
                var rect = new Rectangle
                {
                    Width = boxWidth,
                    Height = boxHeight,
                    Stroke = System.Windows.Media.Brushes.Red,
                    StrokeThickness = 2,
                    Fill = System.Windows.Media.Brushes.Transparent,
                    Cursor = System.Windows.Input.Cursors.SizeAll,
                    Tag = name,
                    ToolTip = name
                };
                // Handled in the preview phase, so a press on a box starts a drag instead of
                // reaching canvasCheck_MouseLeftButtonDown and opening the add-field dialog.
                rect.PreviewMouseLeftButtonDown += FieldRect_PreviewMouseLeftButtonDown;
                Canvas.SetLeft(rect, left);
                Canvas.SetTop(rect, top);
                canvasCheck.Children.Add(rect);

                var labelBorder = new Border
                {
                    Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(220, 44, 160, 28)),
                    CornerRadius = new CornerRadius(2),
                    Padding = new Thickness(3, 1, 3, 1),
                    Child = new TextBlock
                    {
                        Text = name,
                        FontSize = 9,
                        Foreground = System.Windows.Media.Brushes.White,
                        FontFamily = new System.Windows.Media.FontFamily("Segoe UI")
                    }
                };
                Canvas.SetLeft(labelBorder, left);
                // The name label sits 14 units above the box, clamped to 0 so fields near the top
                // edge keep their label on the canvas.
                Canvas.SetTop(labelBorder, Math.Max(0, top - 14));
                canvasCheck.Children.Add(labelBorder);

                var resizeRect = new Rectangle
                {
                    Width = ResizeHandleSize,
                    Height = ResizeHandleSize,
                    Fill = System.Windows.Media.Brushes.DarkBlue,
                    Stroke = System.Windows.Media.Brushes.White,
                    StrokeThickness = 1,
                    Cursor = System.Windows.Input.Cursors.SizeNWSE,
                    Tag = ResizeTagPrefix + name,
                    ToolTip = name
                };
                resizeRect.PreviewMouseLeftButtonDown += ResizeHandle_PreviewMouseLeftButtonDown;
                // Centred on the box's bottom-right corner, so half the handle sticks out of the
                // box.
                Canvas.SetLeft(resizeRect, left + boxWidth - ResizeHandleSize / 2);
                Canvas.SetTop(resizeRect, top + boxHeight - ResizeHandleSize / 2);
                canvasCheck.Children.Add(resizeRect);
            }
        }

        /// <summary>
        /// Starts a drag for the field named in the box's Tag. Capture goes to the window rather
        /// than the rectangle, because the first redraw during the drag removes the rectangle that
        /// started it.
        /// </summary>
        private void FieldRect_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (_currentTemplate?.Fields == null || !(sender is FrameworkElement fe) || !(fe.Tag is string fieldName))
                return;
            _dragFieldName = fieldName;
            _lastMouseCanvasPos = e.GetPosition(canvasCheck);
            System.Windows.Input.Mouse.Capture(this, System.Windows.Input.CaptureMode.SubTree);
            e.Handled = true;
        }

        /// <summary>
        /// Starts a resize for the field named after the prefix in the handle's Tag. Capture goes
        /// to the window, like a drag.
        /// </summary>
        private void ResizeHandle_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (_currentTemplate?.Fields == null || !(sender is FrameworkElement fe) || !(fe.Tag is string tag) || !tag.StartsWith(ResizeTagPrefix))
                return;
            _resizeFieldName = tag.Substring(ResizeTagPrefix.Length);
            _lastMouseCanvasPos = e.GetPosition(canvasCheck);
            System.Windows.Input.Mouse.Capture(this, System.Windows.Input.CaptureMode.Element);
            e.Handled = true;
        }

        /// <summary>
        /// Acts only while the window holds capture. If the button is found released, for example
        /// when the up event was missed, the gesture is ended here.
        /// </summary>
        private void Window_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (Mouse.Captured != this) return;
            if ((_dragFieldName != null || _resizeFieldName != null) && e.LeftButton != System.Windows.Input.MouseButtonState.Pressed)
            {
                EndDragOrResize();
                return;
            }
            var pos = e.GetPosition(canvasCheck);

            if (_dragFieldName != null && _currentTemplate?.Fields != null && _currentTemplate.Fields.TryGetValue(_dragFieldName, out var dragCoord) && dragCoord != null)
            {
                // Converts screen motion to points and negates Y because point Y grows upward. At
                // zoom 0.5, moving 10 units right and 5 down gives +20 pt in X and −10 pt in Y.
                double dxPt = (pos.X - _lastMouseCanvasPos.X) * _scaleX;
                double dyPt = -(pos.Y - _lastMouseCanvasPos.Y) * _scaleY; // Y comprobante hacia arriba
                double pageW = _currentTemplate.PageWidth;
                double pageH = _currentTemplate.PageHeight;
                // Clamps the field's anchor to the page, from 0 to the page width and height, so a
                // box cannot be dragged off the page's origin side or past its far edge.
                dragCoord.X = Math.Max(0, Math.Min(pageW, dragCoord.X + dxPt));
                dragCoord.Y = Math.Max(0, Math.Min(pageH, dragCoord.Y + dyPt));
                _lastMouseCanvasPos = pos;
                DrawCanvas();
                e.Handled = true;
                return;
            }

            if (_resizeFieldName != null && _currentTemplate?.Fields != null && _currentTemplate.Fields.TryGetValue(_resizeFieldName, out var resizeCoord) && resizeCoord != null)
            {
                // Resize works from the pointer's absolute position rather than a delta. The
                // pointer is converted to points, and the box's bottom-right corner is taken as
                // that point.
                double canvasX = pos.X / _canvasRenderWidth * _currentTemplate.PageWidth;
                double canvasY = _currentTemplate.PageHeight - (pos.Y / _canvasRenderHeight) * _currentTemplate.PageHeight;
                bool updated = false;
                // Width changes are accepted only at 20 pt or more. Smaller values are ignored
                // instead of clamped, so the old width stays.
                double newWidth = canvasX - resizeCoord.X;
                if (newWidth >= 20)
                {
                    resizeCoord.MaxWidth = (int)Math.Round(newWidth);
                    updated = true;
                }
                // Height is measured downward from the field's Y. It becomes a font size of half
                // that height, clamped to 6 to 72 and rounded to 0.1. Example: Y = 700 and the
                // pointer at 660 pt give a height of 40 and a font of 20 pt, which draws a 40 pt
                // box again.
                double newHeight = resizeCoord.Y - canvasY;
                if (newHeight >= 4)
                {
                    double fontPt = newHeight / 2;
                    resizeCoord.FontSize = Math.Max(6, Math.Min(72, Math.Round(fontPt, 1)));
                    updated = true;
                }
                // The canvas is redrawn only when a size changed, so moves inside the rejected
                // range cost nothing.
                if (updated)
                {
                    _lastMouseCanvasPos = pos;
                    DrawCanvas();
                }
                e.Handled = true;
            }
        }

        private void Window_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            EndDragOrResize();
        }

        /// <summary>
        /// Forwards canvas moves to the window handler only during a gesture.
        /// </summary>
        private void canvasCheck_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (_dragFieldName == null && _resizeFieldName == null) return;
            Window_PreviewMouseMove(sender, e);
        }

        /// <summary>
        /// Losing capture, for example to another window, ends the gesture so no drag or resize
        /// state is left behind.
        /// </summary>
        private void canvasCheck_LostMouseCapture(object sender, System.Windows.Input.MouseEventArgs e)
        {
            EndDragOrResize();
        }

        /// <summary>
        /// Clears both gesture keys and releases capture. The field list is rebuilt once here
        /// rather than on every move.
        /// </summary>
        private void EndDragOrResize()
        {
            if (_dragFieldName != null || _resizeFieldName != null)
            {
                _dragFieldName = null;
                _resizeFieldName = null;
                System.Windows.Input.Mouse.Capture(null);
                RefreshFieldsList();
            }
        }

        /// <summary>Dibuja una cuadrícula de guía para posicionar campos sin margen: líneas cada GridStep pt y etiquetas con X,Y en la unidad elegida.</summary>
        private void DrawGuideGrid(double pageWidthPt, double pageHeightPt)
        {
            // Lines are drawn every GridStep (50 pt), with the origin lines a bit darker and
            // thicker. Labels are drawn every 100 pt. For a 612 pt width that is 13 vertical lines
            // (0 to 600) and 7 labels along the top.
            var lineBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 200, 200));
            var originLineBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(160, 160, 160));
            var labelBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 100, 100));

            // Líneas verticales (X constante)
            for (double x = 0; x <= pageWidthPt; x += GridStep)
            {
                double left = (x / pageWidthPt) * _canvasRenderWidth;
                var line = new Line
                {
                    X1 = left, Y1 = 0, X2 = left, Y2 = _canvasRenderHeight,
                    Stroke = x == 0 ? originLineBrush : lineBrush,
                    StrokeThickness = x == 0 ? 1.5 : 1
                };
                canvasCheck.Children.Add(line);
            }
            // Líneas horizontales (Y constante)
            for (double y = 0; y <= pageHeightPt; y += GridStep)
            {
                // Horizontal lines use the same Y flip as the fields, so y = 0 lies on the bottom
                // edge of the canvas.
                double top = _canvasRenderHeight - (y / pageHeightPt) * _canvasRenderHeight;
                var line = new Line
                {
                    X1 = 0, Y1 = top, X2 = _canvasRenderWidth, Y2 = top,
                    Stroke = y == 0 ? originLineBrush : lineBrush,
                    StrokeThickness = y == 0 ? 1.5 : 1
                };
                canvasCheck.Children.Add(line);
            }

            // Etiquetas en la esquina superior y costado izquierdo (cada 100 pt)
            for (double x = 0; x <= pageWidthPt; x += 100)
            {
                double left = (x / pageWidthPt) * _canvasRenderWidth;
                var label = new TextBlock
                {
                    Text = FormatCoordLabel(x),
                    FontSize = 9,
                    Foreground = labelBrush,
                    FontFamily = new System.Windows.Media.FontFamily("Segoe UI")
                };
                // Labels are nudged left and up by a few units so the text sits over its line.
                Canvas.SetLeft(label, left - 8);
                Canvas.SetTop(label, 2);
                canvasCheck.Children.Add(label);
            }
            for (double y = 0; y <= pageHeightPt; y += 100)
            {
                double top = _canvasRenderHeight - (y / pageHeightPt) * _canvasRenderHeight;
                var label = new TextBlock
                {
                    Text = FormatCoordLabel(y),
                    FontSize = 9,
                    Foreground = labelBrush,
                    FontFamily = new System.Windows.Media.FontFamily("Segoe UI")
                };
                Canvas.SetLeft(label, 2);
                Canvas.SetTop(label, top - 6);
                canvasCheck.Children.Add(label);
            }
        }

        /// <summary>Formatea un valor en puntos para mostrar en la unidad seleccionada (cm, px, in o pt).</summary>
        private string FormatCoordLabel(double valuePt)
        {
            // Converts using 72 pt per inch, 2.54 cm per inch and 96 px per inch. Example for 100
            // pt: "3.53 cm", "133 px", "1.39 in", or "100 pt" with the decimals truncated.
            var inv = CultureInfo.InvariantCulture;
            switch (_coordUnit)
            {
                case CoordUnit.Cm:
                    double cm = valuePt * 2.54 / 72.0;
                    return cm.ToString("0.##", inv) + " cm";
                case CoordUnit.Px:
                    double px = valuePt * 96.0 / 72.0;
                    return ((int)Math.Round(px)).ToString(inv) + " px";
                case CoordUnit.In:
                    double inVal = valuePt / 72.0;
                    return inVal.ToString("0.##", inv) + " in";
                default:
                    return ((int)valuePt).ToString(inv) + " pt";
            }
        }

        private void CoordUnit_Changed(object sender, RoutedEventArgs e)
        {
            // The null checks cover radio buttons whose Checked event fires before every named
            // button exists. If none is checked, the unit falls back to points.
            if (rbUnitCm != null && rbUnitCm.IsChecked == true) _coordUnit = CoordUnit.Cm;
            else if (rbUnitPx != null && rbUnitPx.IsChecked == true) _coordUnit = CoordUnit.Px;
            else if (rbUnitIn != null && rbUnitIn.IsChecked == true) _coordUnit = CoordUnit.In;
            else _coordUnit = CoordUnit.Pt;
            // Only the grid labels depend on the unit, but the whole canvas is redrawn.
            DrawCanvas();
        }

        private void canvasCheck_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Presses on a field box or handle were already handled in the preview phase, so only
            // clicks on empty canvas reach the dialog.
            if (_currentTemplate == null || e.Handled) return;

            var pos = e.GetPosition(canvasCheck);
            // Converts the click to points with the origin at the bottom-left. At zoom 1 on a 792
            // pt page, a click at (150, 92) gives (150, 700).
            double canvasXToPt = pos.X / _canvasRenderWidth * _currentTemplate.PageWidth;
            double canvasYToPt = _currentTemplate.PageHeight - (pos.Y / _canvasRenderHeight) * _currentTemplate.PageHeight;
            string unitLabel = _coordUnit == CoordUnit.Cm ? "cm" : _coordUnit == CoordUnit.Px ? "px" : _coordUnit == CoordUnit.In ? "in" : "pt";
            var dialog = new CheckFieldDialog(canvasXToPt, canvasYToPt, unitLabel);
            dialog.Owner = this;
            if (dialog.ShowDialog() != true) return;
            string name = dialog.FieldName;
            if (string.IsNullOrEmpty(name)) return;

            if (_currentTemplate.Fields == null)
                _currentTemplate.Fields = new Dictionary<string, FieldCoordinate>();
            // A name that is already used gets a numeric suffix instead of replacing the existing
            // field.
            string uniqueKey = GetUniqueKeyForField(name);
            // The clicked point overwrites whatever X and Y the dialog returned, so the field
            // lands where the user clicked.
            dialog.Coordinate.X = canvasXToPt;
            dialog.Coordinate.Y = canvasYToPt;
            _currentTemplate.Fields[uniqueKey] = dialog.Coordinate;
            RefreshFieldsList();
            DrawCanvas();
        }

        /// <summary>Si la clave termina en "_número" (ej. beneficiario_2), devuelve la parte antes del sufijo (beneficiario). Si no, devuelve la clave completa.</summary>
        private static string GetBaseFieldName(string key)
        {
            // Strips only an all-digit suffix after the last underscore, not a leading or trailing
            // one. "memo_2" becomes "memo", but "date_dd", "_5" and "memo_" are returned
            // unchanged.
            if (string.IsNullOrEmpty(key)) return key;
            int idx = key.LastIndexOf('_');
            if (idx > 0 && idx < key.Length - 1)
            {
                string suffix = key.Substring(idx + 1);
                if (int.TryParse(suffix, out _))
                    return key.Substring(0, idx);
            }
            return key;
        }

        /// <summary>Genera una clave única para el campo: el nombre base si está libre; si ya existe, añade _2, _3, etc.</summary>
        private string GetUniqueKeyForField(string baseFieldName)
        {
            // Suffixes start at 2. If "memo" and "memo_2" both exist, the loop returns "memo_3".
            if (_currentTemplate?.Fields == null) return baseFieldName;
            if (!_currentTemplate.Fields.ContainsKey(baseFieldName)) return baseFieldName;
            int suffix = 2;
            string candidate;
            do
            {
                candidate = baseFieldName + "_" + suffix;
                suffix++;
            } while (_currentTemplate.Fields.ContainsKey(candidate));
            return candidate;
        }

        private void RefreshFieldsList()
        {
            // Each item is a KeyValuePair shown by its Key; edit and remove read the key back from
            // the selected item.
            lstFields.Items.Clear();
            if (_currentTemplate?.Fields == null) return;
            foreach (var kv in _currentTemplate.Fields)
                lstFields.Items.Add(new KeyValuePair<string, FieldCoordinate>(kv.Key, kv.Value));
            lstFields.DisplayMemberPath = "Key";
        }

        private void lstFields_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            bool hasSel = lstFields.SelectedItem != null;
            btnEditField.IsEnabled = hasSel;
            btnRemoveField.IsEnabled = hasSel;
        }

        /// <summary>
        /// The old key is removed before the new one is chosen, so a field can keep its own slot.
        /// Example: editing "memo_2" while "memo" exists gives "memo_2" again, but after "memo" is
        /// deleted it becomes "memo".
        /// </summary>
        private void btnEditField_Click(object sender, RoutedEventArgs e)
        {
            if (!(lstFields.SelectedItem is KeyValuePair<string, FieldCoordinate> kv)) return;
            string currentKey = kv.Key;
            FieldCoordinate coord = kv.Value;
            // Para el diálogo mostrar el nombre base para que al guardar se renombre con sufijo único si hace falta
            string displayName = GetBaseFieldName(currentKey);
            string unitLabel = _coordUnit == CoordUnit.Cm ? "cm" : _coordUnit == CoordUnit.Px ? "px" : _coordUnit == CoordUnit.In ? "in" : "pt";
            var dialog = new CheckFieldDialog(displayName, coord, unitLabel);
            dialog.Owner = this;
            if (dialog.ShowDialog() != true) return;
            if (_currentTemplate.Fields == null) return;
            _currentTemplate.Fields.Remove(currentKey);
            string uniqueKey = GetUniqueKeyForField(dialog.FieldName);
            _currentTemplate.Fields[uniqueKey] = dialog.Coordinate;
            RefreshFieldsList();
            DrawCanvas();
        }

        private void btnRemoveField_Click(object sender, RoutedEventArgs e)
        {
            if (!(lstFields.SelectedItem is KeyValuePair<string, FieldCoordinate> kv)) return;
            // Removes by key only; the list and canvas are then rebuilt from the dictionary.
            _currentTemplate.Fields?.Remove(kv.Key);
            RefreshFieldsList();
            DrawCanvas();
        }

        private void cmbZoom_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DrawCanvas();
        }

        private void btnBrowseImage_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Seleccionar imagen del cheque",
                Filter = "Imágenes|*.jpg;*.jpeg;*.png;*.bmp|Todos|*.*"
            };
            if (dlg.ShowDialog() == true)
            {
                txtBackgroundImage.Text = dlg.FileName;
                // Both the text box and the template are updated, so the new image shows at once
                // and ApplyCurrentFormToTemplate keeps the same path.
                _currentTemplate.BackgroundImagePath = dlg.FileName;
                DrawCanvas();
            }
        }

        /// <summary>
        /// Uses the same defaults as the constructor. Clearing the combo selection raises a null
        /// selection, which cmbTemplates_SelectionChanged ignores.
        /// </summary>
        private void btnNew_Click(object sender, RoutedEventArgs e)
        {
            _currentTemplate = new CheckTemplate
            {
                TemplateId = "new_template_" + Guid.NewGuid().ToString("N").Substring(0, 8),
                BankName = "Nueva plantilla",
                CheckSize = CheckSize.FullPage,
                PageWidth = 612,
                PageHeight = 792,
                Fields = new Dictionary<string, FieldCoordinate>()
            };
            cmbTemplates.SelectedItem = null;
            ShowCurrentTemplate();
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (_currentTemplate == null || string.IsNullOrEmpty(_currentTemplate.TemplateId)) return;
            if (MessageBox.Show("¿Eliminar esta plantilla?", "Confirmar", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            // After deleting, the list is reloaded and a fresh blank template replaces the deleted
            // one in the editor.
            _templateManager.DeleteTemplate(_currentTemplate.TemplateId);
            LoadTemplates();
            btnNew_Click(sender, e);
        }

        private void btnExport_Click(object sender, RoutedEventArgs e)
        {
            if (_currentTemplate == null)
            {
                MessageBox.Show("No hay plantilla seleccionada para exportar.", "Exportar", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Copies the text boxes into the template first, so the exported JSON includes values
            // typed but not yet applied.
            ApplyCurrentFormToTemplate();

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Exportar plantilla de cheque",
                Filter = "Archivo JSON|*.json|Todos los archivos|*.*",
                DefaultExt = ".json",
                FileName = "plantilla_cheque_" + (string.IsNullOrEmpty(_currentTemplate.TemplateId) ? "nueva" : _currentTemplate.TemplateId) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".json"
            };
            if (dlg.ShowDialog() != true) return;

            try
            {
                // Exports a one-item list holding only the template being edited.
                _templateManager.ExportTemplates(dlg.FileName, new List<CheckTemplate> { _currentTemplate });
                MessageBox.Show("Plantilla exportada correctamente.", "Exportar", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al exportar: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Copies the name, page size and image path from the form. A width or height that does not
        /// parse keeps the previous value. "Sin nombre" is used only when the text is null, so an
        /// empty box gives an empty name. It does not redraw the canvas.
        /// </summary>
        private void ApplyCurrentFormToTemplate()
        {
            if (_currentTemplate == null) return;
            _currentTemplate.BankName = txtBankName.Text?.Trim() ?? "Sin nombre";
            if (double.TryParse(txtWidth.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out var w))
                _currentTemplate.PageWidth = w;
            if (double.TryParse(txtHeight.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out var h))
                _currentTemplate.PageHeight = h;
            _currentTemplate.BackgroundImagePath = txtBackgroundImage.Text?.Trim();
        }

        private void btnImport_Click(object sender, RoutedEventArgs e)
        {
            // The conflict resolution is chosen before the file, and the manager applies it to
            // templates that clash with existing ones; it reports imported and skipped counts.
            var resolutionDlg = new CheckTemplateImportDialog { Owner = this };
            if (resolutionDlg.ShowDialog() != true) return;

            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Importar plantillas de cheque",
                Filter = "Archivo JSON|*.json|Todos los archivos|*.*"
            };
            if (dlg.ShowDialog() != true) return;

            try
            {
                _templateManager.ImportTemplates(dlg.FileName, resolutionDlg.Resolution, out int imported, out int skipped);
                string msg = string.Format("Importadas: {0} plantilla(s).", imported);
                if (skipped > 0) msg += string.Format(" Omitidas: {0}.", skipped);
                MessageBox.Show(msg, "Importar", MessageBoxButton.OK, MessageBoxImage.Information);
                LoadTemplates();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al importar: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            if (_currentTemplate == null) return;
            ApplyCurrentFormToTemplate();

            try
            {
                // After saving, the list is reloaded and the saved template is found again by
                // TemplateId. Selecting it raises cmbTemplates_SelectionChanged, which makes the
                // reloaded instance current and redraws.
                _templateManager.SaveTemplate(_currentTemplate);
                MessageBox.Show("Plantilla guardada.", "Guardar", MessageBoxButton.OK, MessageBoxImage.Information);
                LoadTemplates();
                var list = cmbTemplates.Items.OfType<CheckTemplate>();
                var found = list.FirstOrDefault(x => x.TemplateId == _currentTemplate.TemplateId);
                if (found != null) cmbTemplates.SelectedItem = found;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al guardar: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnTest_Click(object sender, RoutedEventArgs e)
        {
            if (_currentTemplate == null) return;
            ApplyCurrentFormToTemplate();

            // Fixed sample values keyed by field name; only template fields with matching keys can
            // show data in the test PDF.
            var data = new Dictionary<string, string>
            {
                ["payee_name"] = "Proveedor Ejemplo S.R.L.",
                ["amount_numeric"] = "RD$15,250.00",
                ["amount_words"] = "QUINCE MIL DOSCIENTOS CINCUENTA PESOS CON 00/100",
                ["date_dd"] = "02",
                ["date_mm"] = "02",
                ["date_yyyy"] = "2025",
                ["check_number"] = "1001",
                ["memo"] = "Pago factura 001",
                ["ref_number"] = "FAC-001"
            };

            // A new GUID in the name gives each test print its own file in the temp folder.
            string tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "FentaZo_Cheque_Test_" + Guid.NewGuid().ToString("N") + ".pdf");
            try
            {
                var gen = new CheckPdfGenerator();
                // The last argument asks for the background image only when the template has an
                // image path.
                gen.GenerateCheckPdf(_currentTemplate, data, tempPath, !string.IsNullOrEmpty(_currentTemplate.BackgroundImagePath));
                // Shell execution opens the PDF in the system's default viewer.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(tempPath) { UseShellExecute = true });
                MessageBox.Show("PDF de prueba generado.", "Prueba", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error generando PDF: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
