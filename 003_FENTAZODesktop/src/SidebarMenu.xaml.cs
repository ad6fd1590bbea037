/*
 * Sidebar control that switches between a 280-wide expanded layout and an 80-wide dock layout,
 * reports clicks and state to its host through events, and lets the host push connection, theme
 * and visibility state back in through public methods. Navigation buttons route through
 * MenuItem_Click, which raises MenuItemSelected with the button's Tag and then marks matching
 * buttons through the attached IsActive property so XAML styles can highlight them. The
 * connection, theme and fiscal projection controls exist as expanded and dock copies that the code
 * updates together. IsMinimized changes only when a width animation completes, and that is when
 * MenuStateChanged fires.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace FENTAZO_Desktop
{
    public partial class SidebarMenu : UserControl
    {
        // Eventos para comunicar con MainWindow
        public event EventHandler<string> MenuItemSelected;
        /// <summary>
        /// Raised from the IsMinimized setter with true when the dock layout is shown and false
        /// when the expanded layout is back.
        /// </summary>
        public event EventHandler<bool> MenuStateChanged;
        /// <summary>
        /// Raised on every UpdateConnectionStatus call with the value passed in, even when the
        /// state did not change.
        /// </summary>
        public event EventHandler<bool> ConnectionStateChanged;
        public event EventHandler ThemeToggleRequested;

        /// <summary>
        /// Starts false to match the 280 width and expanded layout set in InitializeMenuState.
        /// </summary>
        private bool _isMinimized = false;
        public bool IsMinimized
        {
            get => _isMinimized;
            // Assigned only inside animation Completed handlers, so MenuStateChanged fires after
            // the layout swap has finished.
            private set
            {
                _isMinimized = value;
                MenuStateChanged?.Invoke(this, value);
            }
        }

        /// <summary>
        /// Attached property accessors: SetActiveMenuItem writes the flag and XAML styles read it.
        /// </summary>
        public static bool GetIsActive(DependencyObject obj) => (bool)obj.GetValue(IsActiveProperty);
        public static void SetIsActive(DependencyObject obj, bool value) => obj.SetValue(IsActiveProperty, value);

        // Dependency property simple para marcar el botón activo y permitir estilos por XAML
        public static readonly DependencyProperty IsActiveProperty =
            DependencyProperty.RegisterAttached("IsActive", typeof(bool), typeof(SidebarMenu), new PropertyMetadata(false));

        public SidebarMenu()
        {
            InitializeComponent();
            // Must follow InitializeComponent, because it touches named elements that are created
            // there.
            InitializeMenuState();
        }

        private void InitializeMenuState()
        {
            // Iniciar expandido
            SidebarControl.Width = 280;
            // Only one of the two layouts is visible at a time; the minimize and expand methods
            // keep this pairing.
            ExpandedContent.Visibility = Visibility.Visible;
            DockContent.Visibility = Visibility.Collapsed;

            // Configurar tooltips para el menú minimizado
            SetupDockTooltips();
        }

        private void SetupDockTooltips()
        {
        }

        // Método para actualizar el estado de conexión desde MainWindow
        public void UpdateConnectionStatus(bool isConnected)
        {
            // FindResource throws if a style key is missing; the catch only logs it, so controls
            // set before the failure keep their new values.
            try
            {
                var greenBrush = new SolidColorBrush(Color.FromRgb(34, 197, 94));
                var grayBrush = new SolidColorBrush(Color.FromRgb(156, 163, 175));

                if (isConnected)
                {
                    // Usar el estilo "Disconnect" cuando hay conexión activa (invita a cortar)
                    ConnectionStatusText.Text = "Online";
                    ConnectionIndicator.Fill = greenBrush;
                    ConnectionActionButton.Content = "Desconectar";
                    // The Tag is the string a click through MenuItem_Click would forward.
                    // HighlightSelectedMenuItem skips these buttons so they keep the style set
                    // here.
                    ConnectionActionButton.Tag = "Disconnect";
                    ConnectionActionButton.IsEnabled = true;
                    ConnectionActionButton.Style = (Style)this.FindResource("DisconnectButtonStyle");
                    ConnectionActionButton.ToolTip = "Desconectar QuickBooks";

                    // The dock copy gets no Content, only style, tag and tooltip.
                    ConnectionActionButtonDock.Style = (Style)this.FindResource("DisconnectButtonStyle");
                    ConnectionActionButtonDock.Tag = "Disconnect";
                    ConnectionActionButtonDock.IsEnabled = true;
                    ConnectionActionButtonDock.ToolTip = "Desconectar";

                    // Raised only after both buttons have been updated.
                    ConnectionStateChanged?.Invoke(this, true);
                }
                else
                {
                    ConnectionStatusText.Text = "Offline";
                    ConnectionIndicator.Fill = grayBrush;
                    ConnectionActionButton.Content = "Conectar";
                    ConnectionActionButton.Tag = "Connect";
                    ConnectionActionButton.IsEnabled = true;
                    ConnectionActionButton.Style = (Style)this.FindResource("ConnectionButtonStyle");
                    ConnectionActionButton.ToolTip = "Conectar QuickBooks";

                    ConnectionActionButtonDock.Style = (Style)this.FindResource("ConnectionButtonStyle");
                    ConnectionActionButtonDock.Tag = "Connect";
                    ConnectionActionButtonDock.IsEnabled = true;
                    ConnectionActionButtonDock.ToolTip = "Conectar";

                    ConnectionStateChanged?.Invoke(this, false);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"❌ Error actualizando estado de conexión en sidebar: {ex.Message}");
            }
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            MinimizeMenu();
        }

        private void ExpandButton_Click(object sender, RoutedEventArgs e)
        {
            ExpandMenu();
        }

        public void MinimizeMenu()
        {
            // While the shrink animation runs, IsMinimized is still false, so a second call passes
            // this check and restarts the animation from 280.
            if (IsMinimized) return;

            var widthAnimation = new DoubleAnimation
            {
                From = 280,
                To = 80,
                Duration = TimeSpan.FromMilliseconds(300),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            };

            // The layout swap waits until the panel has finished shrinking, so the expanded
            // content stays visible during the transition.
            widthAnimation.Completed += (s, e) =>
            {
                ExpandedContent.Visibility = Visibility.Collapsed;
                DockContent.Visibility = Visibility.Visible;
                IsMinimized = true;
            };

            // BeginAnimation replaces any width animation already running and holds the final
            // value after it ends.
            SidebarControl.BeginAnimation(WidthProperty, widthAnimation);
        }

        public void ExpandMenu()
        {
            if (!IsMinimized) return;

            // Mostrar contenido expandido primero
            ExpandedContent.Visibility = Visibility.Visible;
            DockContent.Visibility = Visibility.Collapsed;

            var widthAnimation = new DoubleAnimation
            {
                From = 80,
                To = 280,
                Duration = TimeSpan.FromMilliseconds(300),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            };

            widthAnimation.Completed += (s, e) =>
            {
                // The flag clears only at the end, so calling ExpandMenu again mid-animation
                // restarts the animation from 80.
                IsMinimized = false;
            };

            SidebarControl.BeginAnimation(WidthProperty, widthAnimation);
        }

        public void ToggleMenuState()
        {
            if (IsMinimized)
                ExpandMenu();
            else
                MinimizeMenu();
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Buttons without a string Tag are ignored: no event and no highlight.
            if (sender is Button button && button.Tag is string menuTag)
            {
                // The host is told about the selection before the highlight changes.
                MenuItemSelected?.Invoke(this, menuTag);

                // Resaltar el ítem seleccionado visualmente
                HighlightSelectedMenuItem(button);
            }
        }

        private void HighlightSelectedMenuItem(Button selectedButton)
        {
            if (selectedButton == null) return;

            // No cambiar background de botones de conexión (mantienen sus estilos)
            if (selectedButton == ConnectionActionButton || selectedButton == ConnectionActionButtonDock) return;

            // Usar el mismo método genérico que SetActiveMenuItem
            var tag = selectedButton.Tag as string;
            // A null tag reaches SetActiveMenuItem as null, which clears every highlight.
            SetActiveMenuItem(tag);
        }

        // Deselecciona todos los ítems y marca como activo el que coincide con menuTag
        public void SetActiveMenuItem(string menuTag)
        {
            // Walks the whole logical tree on each call, so expanded and dock buttons that share a
            // tag become active together.
            foreach (var b in FindLogicalChildren<Button>(this))
            {
                // Ignorar botón principal de conexión y expand
                if (b == ConnectionActionButton || b == ConnectionActionButtonDock
                    || b == ThemeToggleButton || b == ThemeToggleButtonDock
                    || b == MinimizeButton || b == ExpandButton)
                    continue;

                // For example, with menuTag "Reports" a button tagged "Reports" gets true and all
                // others get false; a null menuTag sets false on every button.
                SetIsActive(b, menuTag != null && b.Tag is string t && t == menuTag);
            }
        }

        private void ThemeToggleButton_Click(object sender, RoutedEventArgs e)
        {
            ThemeToggleRequested?.Invoke(this, EventArgs.Empty);
        }

        public void UpdateThemeToggleDisplay(string icon, string tooltip)
        {
            try
            {
                // A sun in the incoming icon means dark mode is active, so the button offers the
                // switch to light mode.
                bool isDark = icon != null && icon.Contains("☀");
                string glyph = isDark ? "\uE706" : "\uE708"; // sun / moon
                if (ThemeToggleButton != null)
                {
                    // The label names the mode a click would switch to, not the current one.
                    ThemeToggleButton.Content = isDark ? "Modo claro" : "Modo oscuro";
                    FluentUi.SetIcon(ThemeToggleButton, glyph);
                    ThemeToggleButton.ToolTip = tooltip;
                }
                if (ThemeToggleButtonDock != null)
                {
                    FluentUi.SetIcon(ThemeToggleButtonDock, glyph);
                    ThemeToggleButtonDock.ToolTip = tooltip;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error actualizando tema en sidebar: {ex.Message}");
            }
        }

        public void SetProjectionVisibility(bool isVisible)
        {
            // The expanded and dock buttons are always given the same visibility.
            var visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
            if (FiscalProjectionButton != null)
            {
                FiscalProjectionButton.Visibility = visibility;
            }
            if (FiscalProjectionButtonDock != null)
            {
                FiscalProjectionButtonDock.Visibility = visibility;
            }
        }

        // Utilidad para buscar descendientes lógicos de tipo T
        private static IEnumerable<T> FindLogicalChildren<T>(DependencyObject depObj) where T : DependencyObject
        {
            // A null root yields nothing instead of throwing.
            if (depObj == null) yield break;
            // Logical children can include plain content objects such as strings; only
            // DependencyObjects are matched or searched further.
            foreach (var child in LogicalTreeHelper.GetChildren(depObj))
            {
                if (child is DependencyObject dep)
                {
                    // Depth-first: each match is yielded before its own descendants.
                    if (dep is T match) yield return match;
                    foreach (var childOfChild in FindLogicalChildren<T>(dep))
                        yield return childOfChild;
                }
            }
        }
    }
}
