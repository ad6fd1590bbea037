using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace FENTAZO_Desktop
{
    /// <summary>
    /// Ventana para mostrar el resumen del Formato 607
    /// Incluye agrupación por tipo de comprobante, método de pago y tipo de ingreso
    /// </summary>
    public partial class Resumen607Window : Window
    {
        private List<InvoiceInfo> invoicesList;
        private DateTime fromDate;
        private DateTime toDate;
        
        // Totales para exportación
        private decimal totalVentas;
        private decimal totalImpuestos;
        private decimal ventasExtranjera;
        private decimal impuestosExtranjera;
        private int totalDocumentos;

        /// <summary>
        /// Constructor para el resumen
        /// </summary>
        /// <param name="invoices">Lista de invoices a incluir en el resumen</param>
        /// <param name="from">Fecha desde</param>
        /// <param name="to">Fecha hasta</param>
        public Resumen607Window(List<InvoiceInfo> invoices, DateTime from, DateTime to)
        {
            InitializeComponent();
            
            // A null list becomes empty, so the count and GenerateResumen never see null.
            invoicesList = invoices ?? new List<InvoiceInfo>();
            fromDate = from;
            toDate = to;
            // The count must be set before InitializeWindow, which shows it in the header.
            totalDocumentos = invoicesList.Count;
            
            // Inicializar la ventana con los datos del período
            InitializeWindow();
            
            // Generar el resumen
            GenerateResumen();
        }

        /// <summary>
        /// Constructor para mostrar resúmenes desde la base de datos
        /// </summary>
        /// <param name="resumenes">Resúmenes guardados desde la BD</param>
        /// <param name="mes">Mes del resumen</param>
        /// <param name="ano">Año del resumen</param>
        public Resumen607Window(Formato607Resumenes resumenes, int mes, int ano, bool fromDatabase = false)
        {
            InitializeComponent();
            
            invoicesList = new List<InvoiceInfo>();
            // The period always covers the whole calendar month; for example, month 2 of a leap
            // year runs from day 1 to day 29. mes must be 1 to 12, or the DateTime constructor
            // throws.
            fromDate = new DateTime(ano, mes, 1);
            toDate = fromDate.AddMonths(1).AddDays(-1);
            // A saved record with no document count falls back to the sum of the payment-method
            // counts, and a null record gives 0.
            totalDocumentos = resumenes != null && resumenes.Documentos > 0
                ? resumenes.Documentos
                : resumenes?.TipoPago?.Sum(r => r.Cantidad) ?? 0;
            
            // Inicializar la ventana
            InitializeWindow(fromDatabase);
            
            // Cargar datos desde los resúmenes guardados
            LoadResumenFromDatabase(resumenes);
        }

        /// <summary>
        /// Inicializa la ventana con los datos del período
        /// </summary>
        private void InitializeWindow(bool fromDatabase = false)
        {
            string sourceLabel = fromDatabase ? " (Desde BD Guardada)" : "";
            txtPeriodo.Text = $"Del {fromDate:dd/MM/yyyy} al {toDate:dd/MM/yyyy}{sourceLabel}";
            // When this runs, totalDocumentos must already hold its final value, because it is
            // shown only once.
            txtTotalDocumentos.Text = $"{totalDocumentos} documentos";
            
            // Cambiar el título si viene de BD
            if (fromDatabase)
            {
                this.Title = "Resumen 607 (Desde BD Guardada)";
            }
        }

        /// <summary>
        /// Genera el resumen completo del Formato 607 desde invoices
        /// </summary>
        private void GenerateResumen()
        {
            // On an empty list the window still opens, with empty grids and zero totals, after the
            // message.
            if (invoicesList == null || !invoicesList.Any())
            {
                MessageBox.Show("No hay datos para generar el resumen.",
                    "Sin datos", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                // Totals are recalculated from the invoices passed in and are not read from a
                // saved record.
                var resumenes = DatabaseManager.CalcularResumenes607(invoicesList);

                MostrarResumenes(resumenes);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error generando el resumen: {ex.Message}", 
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        /// <summary>
        /// Carga y muestra los resúmenes desde los datos en base de datos
        /// </summary>
        private void LoadResumenFromDatabase(Formato607Resumenes resumenes)
        {
            try
            {
                MostrarResumenes(resumenes);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error cargando resúmenes desde la base de datos: {ex.Message}", 
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        /// <summary>
        /// Muestra los resúmenes en la interfaz de usuario
        /// </summary>
        private void MostrarResumenes(Formato607Resumenes resumenes)
        {
            bool hasDocuments = resumenes.Documentos > 0;
            // With no document count, total sales come from the payment-method rows and taxes show
            // as zero, matching the count fallback in the constructor.
            decimal totalVentasRD = hasDocuments ? resumenes.TotalVentas : resumenes.TipoPago.Sum(r => r.MontoTotal);
            decimal totalImpuestosRD = hasDocuments ? resumenes.TotalImpuestos : 0m;

            // Mostrar en DataGrids
            dgTipoComprobante.ItemsSource = resumenes.TipoComprobante;
            // These group footers sum their own rows, so they can differ from the general totals
            // above them.
            txtTotalTipoComprobante.Text = $"Total: {resumenes.TipoComprobante.Sum(r => r.MontoTotal):C} (Local: {resumenes.TipoComprobante.Sum(r => r.MontoLocal):C})";

            dgTipoPago.ItemsSource = resumenes.TipoPago;
            txtTotalTipoPago.Text = $"Total: {resumenes.TipoPago.Sum(r => r.MontoTotal):C} (Local: {resumenes.TipoPago.Sum(r => r.MontoLocal):C})";

            dgTipoIngreso.ItemsSource = resumenes.TipoIngreso;
            txtTotalTipoIngreso.Text = $"Total: {resumenes.TipoIngreso.Sum(r => r.MontoTotal):C} (Local: {resumenes.TipoIngreso.Sum(r => r.MontoLocal):C})";

            // Totales en moneda local (RD$)
            totalVentas = totalVentasRD;
            totalImpuestos = totalImpuestosRD;

            // Ventas en moneda extranjera (montos originales separados)
            ventasExtranjera = resumenes.VentasMonedaExtranjera;
            impuestosExtranjera = resumenes.ImpuestosMonedaExtranjera;

            // Actualizar displays
            txtTotalVentasLocal.Text = totalVentas.ToString("C");
            txtTotalImpuestosLocal.Text = totalImpuestos.ToString("C");
            txtTotalVentasUSD.Text = FormatoMonedaExtranjera(ventasExtranjera);
            txtTotalImpuestosUSD.Text = FormatoMonedaExtranjera(impuestosExtranjera);
        }
        
        /// <summary>
        /// Formatea un monto en moneda extranjera (sin conversión)
        /// </summary>
        private static string FormatoMonedaExtranjera(decimal monto)
        {
            // A zero foreign amount shows a dash on screen, while the CSV still writes 0.00.
            return monto == 0 ? "—" : monto.ToString("N2");
        }

        /// <summary>
        /// Exporta el resumen a CSV
        /// </summary>
        private void btnExportar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var saveFileDialog = new System.Windows.Forms.SaveFileDialog
                {
                    Filter = "Archivos CSV (*.csv)|*.csv|Todos los archivos (*.*)|*.*",
                    FileName = $"Resumen_607_{fromDate:yyyyMMdd}_{toDate:yyyyMMdd}.csv",
                    Title = "Guardar Resumen 607"
                };

                // Cancelling the dialog writes nothing and shows no message.
                if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // Write failures, such as a locked file, reach the catch below, and the
                    // success message is skipped.
                    ExportToCSV(saveFileDialog.FileName);
                    MessageBox.Show($"Resumen exportado exitosamente a:\n{saveFileDialog.FileName}", 
                        "Exportación Exitosa", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error exportando el resumen: {ex.Message}", 
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Exporta el resumen en formato CSV
        /// </summary>
        private void ExportToCSV(string filePath)
        {
            var sb = new StringBuilder();
            
            // Encabezado general
            sb.AppendLine("RESUMEN FORMATO 607");
            sb.AppendLine($"Período: Del {fromDate:dd/MM/yyyy} al {toDate:dd/MM/yyyy}");
            sb.AppendLine($"Total de Documentos: {totalDocumentos}");
            sb.AppendLine();

            // Tipo de Comprobante
            sb.AppendLine("VENTAS POR TIPO DE COMPROBANTE");
            sb.AppendLine("Tipo,Descripción,Cantidad,Monto Total,Monto Local");
            // Only a List<ResumenTipoComprobante> is exported here. Any other ItemsSource type, or
            // none, leaves this section with just its header row.
            var tipoComprobanteSource = dgTipoComprobante.ItemsSource as List<ResumenTipoComprobante>;
            if (tipoComprobanteSource != null)
            {
                foreach (var item in tipoComprobanteSource)
                {
                    // F2 has no thousands separator, so amounts never add extra commas that would
                    // split a CSV column.
                    sb.AppendLine($"{CsvField(item.Tipo)},{CsvField(item.Descripcion)},{item.Cantidad},{item.MontoTotal:F2},{item.MontoLocal:F2}");
                }
            }
            sb.AppendLine();

            // Tipo de Pago
            sb.AppendLine("VENTAS POR TIPO DE PAGO");
            sb.AppendLine("Método de Pago,Cantidad,Monto Total,Monto Local");
            var tipoPagoSource = dgTipoPago.ItemsSource as List<ResumenTipoPago>;
            if (tipoPagoSource != null)
            {
                foreach (var item in tipoPagoSource)
                {
                    sb.AppendLine($"{CsvField(item.MetodoPago)},{item.Cantidad},{item.MontoTotal:F2},{item.MontoLocal:F2}");
                }
            }
            sb.AppendLine();

            // Tipo de Ingreso
            sb.AppendLine("VENTAS POR TIPO DE INGRESO");
            sb.AppendLine("Tipo de Ingreso,Cantidad,Monto Total,Monto Local");
            var tipoIngresoSource = dgTipoIngreso.ItemsSource as List<ResumenTipoIngreso>;
            if (tipoIngresoSource != null)
            {
                foreach (var item in tipoIngresoSource)
                {
                    sb.AppendLine($"{CsvField(item.TipoIngreso)},{item.Cantidad},{item.MontoTotal:F2},{item.MontoLocal:F2}");
                }
            }
            sb.AppendLine();

            // Totales (en montos originales, sin conversión)
            sb.AppendLine("RESUMEN GENERAL");
            sb.AppendLine($"Total Ventas (RD$),{totalVentas:F2}");
            sb.AppendLine($"Total Impuestos (RD$),{totalImpuestos:F2}");
            sb.AppendLine($"Ventas en moneda extranjera (monto original),{ventasExtranjera:F2}");
            sb.AppendLine($"Impuestos en moneda extranjera (monto original),{impuestosExtranjera:F2}");

            // Encoding.UTF8 writes a byte-order mark, which helps spreadsheet programs read the
            // accented headers correctly.
            File.WriteAllText(filePath, sb.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// Escapa un campo para formato CSV
        /// </summary>
        private static string CsvField(string value)
        {
            // A null or empty text becomes an empty field, so the column count of the row is kept.
            if (string.IsNullOrEmpty(value)) return string.Empty;
            // A field is quoted only when it holds a comma, quote or line break, and inner quotes
            // are doubled; for example, a"b,c becomes "a""b,c".
            if (value.Contains(",") || value.Contains("\"") || value.Contains("\n") || value.Contains("\r"))
            {
                return $"\"{value.Replace("\"", "\"\"")}\"";
            }
            return value;
        }

        /// <summary>
        /// Cierra la ventana
        /// </summary>
        private void btnCerrar_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
