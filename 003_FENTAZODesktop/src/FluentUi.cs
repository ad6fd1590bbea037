/*
 * Declares three attached properties that any DependencyObject can carry: an icon string, a brush
 * for that icon and a subtitle string. A style or template can then read them through bindings to
 * draw an icon and a second line of text without a custom control. The class holds no logic, only
 * the registrations and the static Get/Set pairs that XAML needs to recognise an attached
 * property. Each default is null, so any template that reads these values must cope with an
 * element that never sets them.
 */
using System.Windows;
using System.Windows.Media;

namespace FENTAZO_Desktop
{
    /// <summary>
    /// Attached properties opt-in estilo Fluent — ver FluentUI.xaml.
    /// Uso:
    ///   <Button Style="{StaticResource MaterialDesignFluentButton}"
    ///           ui:FluentUi.Icon="✚"
    ///           ui:FluentUi.IconBrush="{StaticResource FluentChip}"
    ///           ui:FluentUi.Subtitle="Registrar producto"/>
    /// </summary>
    public static class FluentUi
    {
        /// <summary>
        /// The registered name "Icon" and the accessor names must stay in step, because XAML
        /// resolves ui:FluentUi.Icon through GetIcon/SetIcon.
        /// </summary>
        public static readonly DependencyProperty IconProperty =
            DependencyProperty.RegisterAttached(
                "Icon", typeof(string), typeof(FluentUi),
                new PropertyMetadata(null));

        public static string GetIcon(DependencyObject obj) =>
            (string)obj.GetValue(IconProperty);

        public static void SetIcon(DependencyObject obj, string value) =>
            obj.SetValue(IconProperty, value);

        public static readonly DependencyProperty IconBrushProperty =
            DependencyProperty.RegisterAttached(
                "IconBrush", typeof(Brush), typeof(FluentUi),
                new PropertyMetadata(null));

        public static Brush GetIconBrush(DependencyObject obj) =>
            (Brush)obj.GetValue(IconBrushProperty);

        public static void SetIconBrush(DependencyObject obj, Brush value) =>
            obj.SetValue(IconBrushProperty, value);

        public static readonly DependencyProperty SubtitleProperty =
            DependencyProperty.RegisterAttached(
                "Subtitle", typeof(string), typeof(FluentUi),
                new PropertyMetadata(null));

        public static string GetSubtitle(DependencyObject obj) =>
            (string)obj.GetValue(SubtitleProperty);

        public static void SetSubtitle(DependencyObject obj, string value) =>
            obj.SetValue(SubtitleProperty, value);
    }
}
