using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace FENTAZO_Desktop
{
    /// <summary>
    /// Adorner que dibuja un borde visible alrededor del control para el tour.
    /// Se dibuja en el layer del adorner del AdornerDecorator (visible encima de todo).
    /// </summary>
    public class TourHighlightAdorner : Adorner
    {
        /// <summary>
        /// Extra room around the element, in device-independent units, on every side.
        /// </summary>
        private const double Margin = 4;
        private static readonly Pen HighlightPen = new Pen(new SolidColorBrush(Color.FromRgb(0, 122, 204)), 3);
        private static readonly Brush FillBrush = new SolidColorBrush(Color.FromArgb(12, 0, 122, 204));

        static TourHighlightAdorner()
        {
            // Frozen, the shared static pen and brush are read-only and can be used by every
            // adorner instance and from any thread.
            HighlightPen.Freeze();
            FillBrush.Freeze();
        }

        public TourHighlightAdorner(UIElement adornedElement) : base(adornedElement)
        {
            // Lets clicks pass through to the highlighted control underneath.
            IsHitTestVisible = false;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            if (!(AdornedElement is FrameworkElement element))
                return;
            var size = element.RenderSize;
            // A collapsed or not-yet-measured element has zero size, and nothing is drawn.
            if (size.Width <= 0 || size.Height <= 0)
                return;

            // For a 100×30 element: rect is (-4,-4,108,38) and inner is (-2,-2,104,34), so the
            // border sits 2 units outside the element.
            var rect = new Rect(-Margin, -Margin, size.Width + 2 * Margin, size.Height + 2 * Margin);
            var inner = new Rect(rect.X + 2, rect.Y + 2, rect.Width - 4, rect.Height - 4);
            drawingContext.DrawRoundedRectangle(FillBrush, HighlightPen, inner, 6, 6);
        }
    }
}
