/*
 * Builds LiveCharts WPF charts (column, row, line, pie, and multi-series column or line) from
 * string-keyed decimal amounts, and saves finished charts as PNG files. Each builder creates a
 * white chart and copies the dictionary into a ChartValues list. It also builds a parallel list of
 * axis labels in a chosen order and takes its brushes from the shared ChartColors palette. Value
 * axes show amounts through the "C0" currency format of the current culture. The Convert methods
 * turn summary lists into the dictionaries the builders take. The two private month helpers name
 * and order the month abbreviations used by the annual and multi-line charts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LiveCharts;
using LiveCharts.Defaults;
using LiveCharts.Wpf;

namespace FENTAZO_Desktop
{
    /// <summary>
    /// Helper class para crear y gestionar gráficos estadísticos
    /// </summary>
    public static class ChartHelper
    {
        // Colores similares a Chart.js
        private static readonly Color[] ChartColors = new Color[]
        {
            Color.FromRgb(52, 152, 219),   // Azul
            Color.FromRgb(46, 204, 113),   // Verde
            Color.FromRgb(155, 89, 182),   // Púrpura
            Color.FromRgb(52, 73, 94),     // Gris oscuro
            Color.FromRgb(230, 126, 34),   // Naranja
            Color.FromRgb(231, 76, 60),    // Rojo
            Color.FromRgb(241, 196, 15),   // Amarillo
            Color.FromRgb(26, 188, 156),   // Verde agua
            Color.FromRgb(142, 68, 173),   // Violeta
            Color.FromRgb(39, 174, 96)     // Verde oscuro
        };

        /// <summary>
        /// Crear un gráfico de barras
        /// </summary>
        public static CartesianChart CreateBarChart(string title, Dictionary<string, decimal> data, string xAxisTitle = "", string yAxisTitle = "")
        {
            // Every builder starts from this same white chart with a 10-unit margin; Series is set
            // to an empty SeriesCollection here because the series are added to it below.
            var chart = new CartesianChart
            {
                Series = new SeriesCollection(),
                Background = Brushes.White,
                Margin = new Thickness(10)
            };

            // Values and labels are filled in the same loop, so label i names bar i; the axis
            // labels rely on that index alignment.
            var chartValues = new ChartValues<decimal>();
            var labels = new List<string>();

            // Sorted largest first, so {A:5, B:9} plots B then A; keys cannot repeat because the
            // input is a dictionary.
            foreach (var item in data.OrderByDescending(x => x.Value))
            {
                chartValues.Add(item.Value);
                labels.Add(item.Key);
            }

            chart.Series.Add(new ColumnSeries
            {
                Title = title,
                Values = chartValues,
                Fill = new SolidColorBrush(ChartColors[0]),
                Stroke = new SolidColorBrush(ChartColors[0]),
                StrokeThickness = 1
            });

            // Step = 1 makes the axis show every category label, and the -45 rotation keeps long
            // category names from running into each other.
            chart.AxisX.Add(new Axis
            {
                Title = xAxisTitle,
                Labels = labels,
                LabelsRotation = -45,
                Separator = new Separator { Step = 1 }
            });

            // LabelFormatter receives the axis value as a double and formats it with "C0", a
            // whole-number currency in the current culture; for example, 1234.4 shows as $1,234
            // under en-US.
            chart.AxisY.Add(new Axis
            {
                Title = yAxisTitle,
                LabelFormatter = value => value.ToString("C0")
            });

            return chart;
        }

        /// <summary>
        /// Crear un gráfico de barras horizontales
        /// </summary>
        public static CartesianChart CreateHorizontalBarChart(string title, Dictionary<string, decimal> data, string xAxisTitle = "", string yAxisTitle = "")
        {
            var chart = new CartesianChart
            {
                Series = new SeriesCollection(),
                Background = Brushes.White,
                Margin = new Thickness(10)
            };

            // Values and labels stay index-aligned exactly as in CreateBarChart, but here they are
            // sorted ascending.
            var chartValues = new ChartValues<decimal>();
            var labels = new List<string>();

            // Ascending by amount, so {A:5, B:9} gives A then B.
            foreach (var item in data.OrderBy(x => x.Value))
            {
                chartValues.Add(item.Value);
                labels.Add(item.Key);
            }

            // In a RowSeries the bars run horizontally, so the axes swap roles below: amounts go
            // on AxisX and the category labels on AxisY. The second palette colour is used.
            chart.Series.Add(new RowSeries
            {
                Title = title,
                Values = chartValues,
                Fill = new SolidColorBrush(ChartColors[1]),
                Stroke = new SolidColorBrush(ChartColors[1]),
                StrokeThickness = 1
            });

            // The currency formatter moves to AxisX because that is the value axis for horizontal
            // bars.
            chart.AxisX.Add(new Axis
            {
                Title = xAxisTitle,
                LabelFormatter = value => value.ToString("C0")
            });

            chart.AxisY.Add(new Axis
            {
                Title = yAxisTitle,
                Labels = labels,
                Separator = new Separator { Step = 1 }
            });

            return chart;
        }

        /// <summary>
        /// Crear un gráfico de líneas
        /// </summary>
        public static CartesianChart CreateLineChart(string title, Dictionary<string, decimal> data, string xAxisTitle = "", string yAxisTitle = "")
        {
            var chart = new CartesianChart
            {
                Series = new SeriesCollection(),
                Background = Brushes.White,
                Margin = new Thickness(10)
            };

            var chartValues = new ChartValues<decimal>();
            var labels = new List<string>();

            // Points are ordered by key text, not by value, so the line follows the keys' textual
            // order; keys such as "01", "02", "10" come out in that sequence.
            foreach (var item in data.OrderBy(x => x.Key))
            {
                chartValues.Add(item.Value);
                labels.Add(item.Key);
            }

            // Transparent fill draws only the line, with no shaded area beneath it; the third
            // palette colour is used for both the line and its circle markers.
            chart.Series.Add(new LineSeries
            {
                Title = title,
                Values = chartValues,
                Fill = Brushes.Transparent,
                Stroke = new SolidColorBrush(ChartColors[2]),
                StrokeThickness = 3,
                PointGeometry = DefaultGeometries.Circle,
                PointGeometrySize = 8,
                PointForeground = new SolidColorBrush(ChartColors[2])
            });

            chart.AxisX.Add(new Axis
            {
                Title = xAxisTitle,
                Labels = labels,
                Separator = new Separator { Step = 1 }
            });

            chart.AxisY.Add(new Axis
            {
                Title = yAxisTitle,
                LabelFormatter = value => value.ToString("C0")
            });

            return chart;
        }

        /// <summary>
        /// Crear un gráfico de pastel
        /// </summary>
        public static PieChart CreatePieChart(string title, Dictionary<string, decimal> data)
        {
            var chart = new PieChart
            {
                Series = new SeriesCollection(),
                Background = Brushes.White,
                Margin = new Thickness(10)
            };

            // pieSeries is never added to the chart; it only holds the label and font settings
            // that each slice copies below. LabelPoint shows the slice's amount and its share of
            // the total; for example, 250 out of 1000 gives "$250 (25.0%)" under en-US.
            var pieSeries = new PieSeries
            {
                Title = title,
                Values = new ChartValues<ObservableValue>(),
                DataLabels = true,
                LabelPoint = point => $"{point.Y:C0} ({point.Participation:P1})",
                FontSize = 12,
                Foreground = Brushes.Black
            };

            int colorIndex = 0;
            // Each entry becomes its own single-value PieSeries, so every slice has its own legend
            // title and colour. Slices run from largest to smallest amount, and colorIndex wraps
            // with modulo over the ten palette colours, so an eleventh slice reuses the first
            // colour.
            foreach (var item in data.OrderByDescending(x => x.Value))
            {
                // ObservableValue holds a double, so each decimal amount is converted here.
                // Aplicar colores
                chart.Series.Add(new PieSeries
                {
                    Title = item.Key,
                    Values = new ChartValues<ObservableValue> { new ObservableValue((double)item.Value) },
                    DataLabels = pieSeries.DataLabels,
                    LabelPoint = pieSeries.LabelPoint,
                    FontSize = pieSeries.FontSize,
                    Foreground = pieSeries.Foreground,
                    Fill = new SolidColorBrush(ChartColors[colorIndex % ChartColors.Length])
                });
                colorIndex++;
            }

            return chart;
        }

        /// <summary>
        /// Crear un gráfico de múltiples series (barras)
        /// </summary>
        public static CartesianChart CreateMultiSeriesBarChart(string title, Dictionary<string, Dictionary<string, decimal>> data, string xAxisTitle = "", string yAxisTitle = "")
        {
            var chart = new CartesianChart
            {
                Series = new SeriesCollection(),
                Background = Brushes.White,
                Margin = new Thickness(10)
            };

            // Obtener todas las categorías únicas
            var allCategories = data.Values
                .SelectMany(x => x.Keys)
                .Distinct()
                .OrderBy(x => x)
                .ToList();

            // Obtener todas las series
            var seriesNames = data.Keys.ToList();

            // allCategories is the union of every series' keys, sorted by text and shared by all
            // series, so index i in each series belongs to label i.
            int colorIndex = 0;
            foreach (var seriesName in seriesNames)
            {
                var values = new ChartValues<decimal>();
                
                foreach (var category in allCategories)
                {
                    // A category that a series lacks is plotted as 0 to keep that alignment; for
                    // example, A={Ene:5} and B={Feb:3} give labels [Ene, Feb], with A=[5,0] and
                    // B=[0,3].
                    decimal value = data[seriesName].ContainsKey(category) ? data[seriesName][category] : 0;
                    values.Add(value);
                }

                // One column series is created per outer key, coloured in palette order and
                // wrapping after ten colours. The inner dictionaries supply its values.
                chart.Series.Add(new ColumnSeries
                {
                    Title = seriesName,
                    Values = values,
                    Fill = new SolidColorBrush(ChartColors[colorIndex % ChartColors.Length]),
                    Stroke = new SolidColorBrush(ChartColors[colorIndex % ChartColors.Length]),
                    StrokeThickness = 1
                });

                colorIndex++;
            }

            chart.AxisX.Add(new Axis
            {
                Title = xAxisTitle,
                Labels = allCategories,
                LabelsRotation = -45,
                Separator = new Separator { Step = 1 }
            });

            chart.AxisY.Add(new Axis
            {
                Title = yAxisTitle,
                LabelFormatter = value => value.ToString("C0")
            });

            return chart;
        }

        /// <summary>
        /// Crear un gráfico comparando múltiples métricas por mes
        /// </summary>
        public static CartesianChart CreateMultiSeriesLineChart(string title, Dictionary<string, Dictionary<string, decimal>> data, string xAxisTitle = "", string yAxisTitle = "")
        {
            var chart = new CartesianChart
            {
                Series = new SeriesCollection(),
                Background = Brushes.White,
                Margin = new Thickness(10)
            };

            // Obtener todas las categorías únicas
            var allCategories = data.Values
                .SelectMany(x => x.Keys)
                .Distinct()
                .OrderBy(x => GetMonthOrder(x))
                .ThenBy(x => x)
                .ToList();

            // Obtener todas las series
            var seriesNames = data.Keys.ToList();

            // Categories here are ordered by GetMonthOrder first, so month abbreviations run from
            // Ene to Dic and any other text follows alphabetically; for example, {Total, Mar, Ene}
            // becomes [Ene, Mar, Total].
            int colorIndex = 0;
            foreach (var seriesName in seriesNames)
            {
                var values = new ChartValues<decimal>();
                
                foreach (var category in allCategories)
                {
                    // A month absent from a series is plotted as 0, so the line drops to zero at
                    // that point.
                    decimal value = data[seriesName].ContainsKey(category) ? data[seriesName][category] : 0;
                    values.Add(value);
                }

                // Each outer key gets its own line, with the same transparent fill and circle
                // markers as CreateLineChart, coloured in palette order.
                chart.Series.Add(new LineSeries
                {
                    Title = seriesName,
                    Values = values,
                    Fill = Brushes.Transparent,
                    Stroke = new SolidColorBrush(ChartColors[colorIndex % ChartColors.Length]),
                    StrokeThickness = 3,
                    PointGeometry = DefaultGeometries.Circle,
                    PointGeometrySize = 8,
                    PointForeground = new SolidColorBrush(ChartColors[colorIndex % ChartColors.Length])
                });

                colorIndex++;
            }

            chart.AxisX.Add(new Axis
            {
                Title = xAxisTitle,
                Labels = allCategories,
                Separator = new Separator { Step = 1 }
            });

            chart.AxisY.Add(new Axis
            {
                Title = yAxisTitle,
                LabelFormatter = value => value.ToString("C0")
            });

            return chart;
        }

        /// <summary>
        /// Exportar un gráfico como imagen PNG
        /// </summary>
        public static void ExportChartToImage(CartesianChart chart, string filePath, int width = 800, int height = 600)
        {
            try
            {
                // Width and Height are fixed and UpdateLayout runs before rendering, so the chart
                // is measured and arranged at the export size; RenderTargetBitmap draws the visual
                // as it is currently laid out.
                chart.Width = width;
                chart.Height = height;
                chart.UpdateLayout();

                // At 96 DPI one device-independent unit is one pixel, so the image is exactly
                // width by height pixels, in a premultiplied-alpha format.
                var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(chart);

                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));

                // FileMode.Create replaces any existing file at filePath, and the using block
                // closes the stream even if Save throws.
                using (var fileStream = new FileStream(filePath, FileMode.Create))
                {
                    encoder.Save(fileStream);
                }
            }
            catch (Exception ex)
            {
                // Any failure in layout, rendering, encoding or file access is only written to
                // debug output. The caller gets no exception and no return value, so it cannot
                // tell whether the file was written.
                System.Diagnostics.Debug.WriteLine($"Error exportando gráfico: {ex.Message}");
            }
        }

        /// <summary>
        /// Exportar un gráfico de pastel como imagen PNG
        /// </summary>
        public static void ExportPieChartToImage(PieChart chart, string filePath, int width = 800, int height = 600)
        {
            try
            {
                // The sizing, rendering and saving steps match ExportChartToImage, applied here to
                // a PieChart.
                chart.Width = width;
                chart.Height = height;
                chart.UpdateLayout();

                var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(chart);

                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));

                using (var fileStream = new FileStream(filePath, FileMode.Create))
                {
                    encoder.Save(fileStream);
                }
            }
            catch (Exception ex)
            {
                // Failures are likewise only written to debug output and never reach the caller.
                System.Diagnostics.Debug.WriteLine($"Error exportando gráfico de pastel: {ex.Message}");
            }
        }

        /// <summary>
        /// Convertir datos de resumen a diccionario para gráficos
        /// </summary>
        public static Dictionary<string, decimal> ConvertResumenToDictionary(List<ResumenTipoComprobante> resumen)
        {
            var dict = new Dictionary<string, decimal>();
            // A null list yields an empty dictionary. Entries are written through the indexer, so
            // when two items share a Descripcion, the later MontoTotal replaces the earlier one
            // instead of being summed.
            if (resumen != null)
            {
                foreach (var item in resumen)
                {
                    dict[item.Descripcion] = item.MontoTotal;
                }
            }
            return dict;
        }

        public static Dictionary<string, decimal> ConvertResumenPagoToDictionary(List<ResumenTipoPago> resumen)
        {
            var dict = new Dictionary<string, decimal>();
            if (resumen != null)
            {
                foreach (var item in resumen)
                {
                    // The null handling and last-wins rule are the same as in
                    // ConvertResumenToDictionary, here keyed by MetodoPago.
                    dict[item.MetodoPago] = item.MontoTotal;
                }
            }
            return dict;
        }

        public static Dictionary<string, decimal> ConvertResumenIngresoToDictionary(List<ResumenTipoIngreso> resumen)
        {
            var dict = new Dictionary<string, decimal>();
            if (resumen != null)
            {
                foreach (var item in resumen)
                {
                    // The null handling and last-wins rule are the same again, here keyed by
                    // TipoIngreso.
                    dict[item.TipoIngreso] = item.MontoTotal;
                }
            }
            return dict;
        }

        /// <summary>
        /// Convertir datos de resumen anual a diccionario para gráficos
        /// </summary>
        public static Dictionary<string, decimal> ConvertResumenAnualToDictionary(List<Formato607ResumenAnual> resumen, string campo = "TotalVentasUSD")
        {
            var dict = new Dictionary<string, decimal>();
            
            // resumen must not be null here, since the foreach would throw.
            foreach (var item in resumen)
            {
                // Keys are month abbreviations from GetMonthName, so two items with the same Mes
                // collapse into one entry holding the later value, and an out-of-range month
                // becomes a key like "Mes 13".
                string nombreMes = GetMonthName(item.Mes);
                decimal valor = 0;
                
                // campo is matched after ToLower, so "TotalImpuestos" and "totalimpuestos" pick
                // the same metric; an unrecognised campo leaves valor at 0 for every month, and a
                // null campo throws.
                switch (campo.ToLower())
                {
                    case "totalventasusd":
                        valor = item.Metricas.TotalVentasUSD;
                        break;
                    case "totalventaslocal":
                        valor = item.Metricas.TotalVentasLocal;
                        break;
                    case "totaldocumentos":
                        valor = item.Metricas.TotalDocumentos;
                        break;
                    case "totalimpuestos":
                        valor = item.Metricas.TotalImpuestos;
                        break;
                }
                
                dict[nombreMes] = valor;
            }
            
            return dict;
        }

        /// <summary>
        /// Obtener nombre del mes en español
        /// </summary>
        private static string GetMonthName(int mes)
        {
            var meses = new[] { "Ene", "Feb", "Mar", "Abr", "May", "Jun", "Jul", "Ago", "Sep", "Oct", "Nov", "Dic" };
            // Months 1 to 12 map to index mes-1, so 3 gives "Mar"; any other number, including 0,
            // returns "Mes " followed by the number.
            return mes >= 1 && mes <= 12 ? meses[mes - 1] : $"Mes {mes}";
        }

        /// <summary>
        /// Posición cronológica de un nombre de mes; otros textos van al final
        /// </summary>
        private static int GetMonthOrder(string nombre)
        {
            // FirstOrDefault returns 0 when no name matches, because Range only yields 1 to 12 and
            // 0 is the int default. "Mar" gives 3, while "Total" or "Mes 13" give 0 and then 13,
            // which places them after Dic.
            int mes = Enumerable.Range(1, 12).FirstOrDefault(m => GetMonthName(m) == nombre);
            return mes > 0 ? mes : 13;
        }
    }
}
