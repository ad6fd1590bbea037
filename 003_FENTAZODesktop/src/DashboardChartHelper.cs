/*
 * Shared helpers for the dashboard charts: a fixed eight-colour palette turned into frozen
 * brushes, LiveCharts axes styled from the current theme's resources, money, compact-number and
 * percentage text in the es-DO culture, and Spanish period labels. SetDelta colours a TextBlock by
 * the change against the previous period. Merge collapses items that share a key. RenderRowChart
 * and BuildLegend feed the same (name, amount) pairs into a horizontal bar chart and into legend
 * rows, and both use Compact and Percent for the text they show.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LiveCharts;
using LiveCharts.Wpf;

namespace FENTAZO_Desktop
{
    /// <summary>Colores, formato y cálculos compartidos por las gráficas del dashboard.</summary>
    internal static class DashboardChartHelper
    {
        // Paleta estándar para series agrupadas (verde primero).
        private static readonly Color[] PaletteColors =
        {
            (Color)ColorConverter.ConvertFromString("#2CA01C"), // Verde
            (Color)ColorConverter.ConvertFromString("#0078D4"), // Azul
            (Color)ColorConverter.ConvertFromString("#6F42C1"), // Morado
            (Color)ColorConverter.ConvertFromString("#E85D2A"), // Naranja
            (Color)ColorConverter.ConvertFromString("#0F9D8A"), // Teal
            (Color)ColorConverter.ConvertFromString("#D4A017"), // Ámbar
            (Color)ColorConverter.ConvertFromString("#C2185B"), // Rosa
            (Color)ColorConverter.ConvertFromString("#64748B"), // Gris slate
        };

        /// <summary>
        /// Indexed by month number minus one, so callers must pass months 1 to 12;
        /// EtiquetaPeriodoAnterior lower-cases these for its labels.
        /// </summary>
        public static readonly string[] MesesCortos =
            { "Ene", "Feb", "Mar", "Abr", "May", "Jun", "Jul", "Ago", "Sep", "Oct", "Nov", "Dic" };

        public static readonly string[] MesesLargos =
            { "Enero", "Febrero", "Marzo", "Abril", "Mayo", "Junio", "Julio", "Agosto", "Septiembre", "Octubre", "Noviembre", "Diciembre" };

        /// <summary>
        /// Every number formatted by the helpers below uses this culture, not the thread's culture.
        /// </summary>
        private static readonly CultureInfo Cultura = CultureInfo.GetCultureInfo("es-DO");

        // ------------------------------------------------------------------
        // Paleta y ejes
        // ------------------------------------------------------------------

        public static SolidColorBrush PaletteBrush(int index)
        {
            // Taking the absolute value and the modulo wraps any index onto the eight colours, so
            // index 9 gives the blue at position 1.
            var brush = new SolidColorBrush(PaletteColors[Math.Abs(index) % PaletteColors.Length]);
            // A frozen brush cannot be changed and can be shared across threads; each call still
            // creates a new instance.
            brush.Freeze();
            return brush;
        }

        public static SolidColorBrush PaletteBrushSoft(int index, byte alpha = 85)
        {
            Color c = PaletteColors[Math.Abs(index) % PaletteColors.Length];
            // Keeps the palette colour and only replaces its alpha, so the default of 85 out of
            // 255 gives a translucent version of the same colour.
            var brush = new SolidColorBrush(Color.FromArgb(alpha, c.R, c.G, c.B));
            brush.Freeze();
            return brush;
        }

        /// <summary>Recurso del tema actual con fallback.</summary>
        public static Brush Res(string key, Brush fallback)
            => Application.Current?.TryFindResource(key) as Brush ?? fallback;

        /// <summary>Ejes con estilo consistente para todas las gráficas (según el tema).</summary>
        public static Axis CreateAxis(string[] labels = null, Func<double, string> formatter = null, bool showSeparator = true)
        {
            // Colours come through Res, so the axes follow the active theme when it defines
            // CaptionText and BorderBrush, and fall back to gray tones otherwise.
            var axis = new Axis
            {
                Foreground = Res("CaptionText", Brushes.Gray),
                FontSize = 11,
                Separator = new LiveCharts.Wpf.Separator
                {
                    Stroke = showSeparator ? Res("BorderBrush", Brushes.LightGray) : (Brush)Brushes.Transparent,
                    StrokeThickness = 1
                }
            };
            if (labels != null)
            {
                axis.Labels = labels;
                // A step of 1 gives every category label its own slot, so no label is skipped.
                axis.Separator.Step = 1;
            }
            if (formatter != null) axis.LabelFormatter = formatter;
            return axis;
        }

        // ------------------------------------------------------------------
        // Formato
        // ------------------------------------------------------------------

        public static string Money(decimal value) => "RD$ " + value.ToString("N2", Cultura);

        /// <summary>
        /// Shortens large values to one optional decimal: 2,340 becomes 2.3 with K, 1,500,000
        /// becomes 1.5 with M, and values under 1,000 are rounded to a whole number with no suffix.
        /// </summary>
        public static string Compact(double value)
        {
            double abs = Math.Abs(value);
            if (abs >= 1_000_000) return (value / 1_000_000).ToString("0.#", Cultura) + "M";
            if (abs >= 1_000) return (value / 1_000).ToString("0.#", Cultura) + "K";
            return value.ToString("0", Cultura);
        }

        public static string Compact(decimal value) => Compact((double)value);

        /// <summary>
        /// P1 multiplies by 100 and keeps one decimal, so 25 of 200 is shown as 12.5%. A zero total
        /// returns "0%" and never divides.
        /// </summary>
        public static string Percent(decimal part, decimal total) => total == 0 ? "0%" : (part / total).ToString("P1", Cultura);

        /// <summary>Forma de colorear la tendencia de un KPI frente al periodo anterior.</summary>
        public enum Tendencia { SubirEsBueno, Neutral }

        public static void SetDelta(TextBlock target, decimal actual, decimal? anterior, string etiquetaAnterior,
            Tendencia tendencia = Tendencia.SubirEsBueno)
        {
            if (target == null) return;
            Brush neutro = Res("CaptionText", Brushes.Gray);
            // A missing or zero previous value cannot give a percentage, so the text says there is
            // no comparison and uses the neutral colour.
            if (!anterior.HasValue || anterior.Value == 0)
            {
                target.Text = string.IsNullOrEmpty(etiquetaAnterior) ? "Sin período anterior" : "Sin datos en " + etiquetaAnterior;
                target.Foreground = neutro;
                return;
            }
            // Dividing by the absolute previous value keeps the sign equal to the sign of actual
            // minus previous. Actual 120 against 100 gives +20, and actual -25 against -50 gives
            // +50, which is still shown as a rise.
            decimal pct = (actual - anterior.Value) / Math.Abs(anterior.Value) * 100m;
            // Changes within ±0.05% count as flat and get the square symbol, so rounding noise
            // does not show as an up or down arrow.
            string flecha = pct > 0.05m ? "▲" : (pct < -0.05m ? "▼" : "■");
            target.Text = $"{flecha} {Math.Abs(pct).ToString("0.0", Cultura)}% vs {etiquetaAnterior}";

            Brush color;
            // Neutral mode or a flat change keeps the caption colour. In every other case a rise
            // is green and a fall is red.
            if (tendencia == Tendencia.Neutral || flecha == "■")
            {
                color = neutro;
            }
            else if (pct > 0)
            {
                color = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E8E3E")); // Verde éxito
            }
            else
            {
                color = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D93025")); // Rojo error
            }
            target.Foreground = color;
        }

        /// <summary>Etiqueta del periodo inmediatamente anterior (mensual: el mes anterior, p. ej. "ene 2026"; anual: "2025").</summary>
        public static string EtiquetaPeriodoAnterior(int mes, int ano)
        {
            // Month 0 stands for a whole-year selection, so the previous period is just the year
            // before.
            if (mes == 0) return (ano - 1).ToString();
            // January wraps back to December of the previous year: month 1 of 2026 gives "dic
            // 2025".
            int mesAnterior = mes == 1 ? 12 : mes - 1;
            int anoAnterior = mes == 1 ? ano - 1 : ano;
            return MesesCortos[mesAnterior - 1].ToLowerInvariant() + " " + anoAnterior;
        }

        /// <summary>Nombre completo del periodo seleccionado para tarjetas/graficos.</summary>
        public static string NombrePeriodo(int mes, int ano)
            => mes == 0 ? $"Año {ano}" : $"{MesesLargos[mes - 1]} {ano}";

        /// <summary>Combina los items repetidos por grupo (misma clave) para series unicas de LiveCharts.</summary>
        public static List<T> Merge<T, TKey>(IEnumerable<T> items, Func<T, TKey> key, Func<T, T, T> combine)
        {
            var lista = new List<T>();
            var indices = new Dictionary<TKey, int>();
            // A null sequence is treated as empty, so the method returns an empty list.
            foreach (var it in items ?? Enumerable.Empty<T>())
            {
                TKey k = key(it);
                // Items whose key is null are dropped, because a Dictionary cannot hold a null
                // key.
                if (k == null) continue;
                // The first item seen for a key keeps its position in the list, and each later
                // item with that key is folded into it with combine. Output order therefore
                // follows the first time each key appears.
                if (indices.TryGetValue(k, out int idx)) lista[idx] = combine(lista[idx], it);
                else { indices[k] = lista.Count; lista.Add(it); }
            }
            return lista;
        }

        // Gráfica horizontal de barras para desglose de Ingresos/Gastos.
        public static void RenderRowChart(CartesianChart chart, FrameworkElement vacio, List<(string Nombre, decimal Monto)> datos, int colorIndex)
        {
            // The old series and axes are cleared before anything else, so an empty data set does
            // not leave the previous chart on screen.
            chart.Series = new SeriesCollection();
            chart.AxisX.Clear();
            chart.AxisY.Clear();
            // The empty-state element is visible only when there is no data, and the method stops
            // at that point.
            vacio.Visibility = datos.Any() ? Visibility.Collapsed : Visibility.Visible;
            if (!datos.Any()) return;

            // Orden ascendente: el mayor queda arriba en la barra horizontal.
            var ord = datos
                .Select(d => (Nombre: string.IsNullOrWhiteSpace(d.Nombre) ? "(sin clasificar)" : d.Nombre, d.Monto))
                .OrderBy(d => d.Monto)
                .ToList();
            // The sum becomes each bar's share in its label, for example 250 of a 1,000 total
            // reads as 25.0%.
            decimal total = ord.Sum(d => d.Monto);

            chart.Series = new SeriesCollection
            {
                new RowSeries
                {
                    Title = "Monto",
                    Values = new ChartValues<double>(ord.Select(d => (double)d.Monto)),
                    Fill = PaletteBrush(colorIndex),
                    MaxRowHeigth = 20,
                    RowPadding = 4,
                    DataLabels = true,
                    Foreground = Res("PrimaryText", Brushes.Black),
                    LabelPoint = (cp) => Compact(cp.X) + " · " + Percent((decimal)cp.X, total)
                }
            };
            // The category labels follow the same ascending order as the values, so each name
            // lines up with its bar. Gridlines are off on this axis.
            chart.AxisY.Add(CreateAxis(ord.Select(d => d.Nombre).ToArray(), null, false));
            chart.AxisX.Add(CreateAxis(null, v => Compact(v), true));
            chart.AxisX[0].MinValue = 0;
            // Values already appear as data labels on the bars, so the value axis is pinned at
            // zero and its labels are hidden.
            chart.AxisX[0].ShowLabels = false;
        }

        // ----- Leyenda propia -----

        public static List<DashboardLegendItem> BuildLegend(IList<(string Nombre, decimal Monto)> datos,
            Func<decimal, string> formatoValor = null)
        {
            // If the amounts add up to zero, every percentage reads "0%" (see Percent).
            decimal total = datos.Sum(d => d.Monto);
            if (formatoValor == null) formatoValor = v => Compact(v);
            // Each item's position picks its palette colour, wrapping after eight items, and its
            // percentage is measured against the sum of all the items.
            return datos.Select((d, i) => new DashboardLegendItem
            {
                Color = PaletteBrush(i),
                Nombre = d.Nombre,
                Valor = formatoValor(d.Monto),
                Porcentaje = Percent(d.Monto, total)
            }).ToList();
        }
    }
}
