/*
 * Builds and shows a summary of a list of purchase bills for the 606 report, grouped by receipt
 * type, goods/services type, supplier and expense type, plus overall totals, and can export it all
 * to a CSV file. The constructor stores the bills and period, then fills each grid and its total
 * label in a fixed order. The per-bill amount helpers convert each bill to DOP or foreign amounts
 * and apply Formato606Totals.ConSigno, and every grouping sums them. The export reads back the
 * lists bound to the grids, so it reflects whatever the generators produced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using FENTAZO_Desktop.Fiscal;
using FENTAZO_Desktop.QBSDK;
using static FENTAZO_Desktop.QBSDK.QBBillQuery;

namespace FENTAZO_Desktop
{
	public partial class Resumen606Window : Window
	{
		/// <summary>
		/// Replaced with an empty list in the constructor when null, so later code can enumerate it
		/// directly.
		/// </summary>
		private List<BillInfo> comprasList;
		/// <summary>
		/// Starts as an empty list so the CSV export can write this section even if generation
		/// never ran or failed.
		/// </summary>
		private List<DatabaseManager.ResumenTipoBienesServicios> resumenBienesServicios = new List<DatabaseManager.ResumenTipoBienesServicios>();
		/// <summary>
		/// The period bounds are used only for the period label and the export file name and
		/// header.
		/// </summary>
		private DateTime fromDate;
		private DateTime toDate;
		private QBSDKManager qbManager;

		public Resumen606Window(List<BillInfo> compras, DateTime from, DateTime to, QBSDKManager qbManager = null)
		{
			InitializeComponent();
			// Fields must be set before InitializeWindow and GenerateResumen run, since both read
			// them.
			comprasList = compras ?? new List<BillInfo>();
			fromDate = from;
			toDate = to;
			this.qbManager = qbManager;
			InitializeWindow();
			GenerateResumen();
		}

		private void InitializeWindow()
		{
			txtPeriodo.Text = $"Del {fromDate:dd/MM/yyyy} al {toDate:dd/MM/yyyy}";
			txtTotalCompras.Text = $"{comprasList.Count} compras/gastos";
		}

		private void GenerateResumen()
		{
			// With no bills, every grid keeps no ItemsSource, so the export later writes only
			// section headers and zero totals.
			if (comprasList == null || !comprasList.Any())
			{
				MessageBox.Show("No hay datos para generar el resumen.",
					"Sin datos", MessageBoxButton.OK, MessageBoxImage.Information);
				return;
			}

			// The steps run in order; if one throws, the later sections stay empty and a single
			// error message is shown.
			try
			{
				GenerateResumenTipoComprobante();
				GenerateResumenBienesServicios();
				GenerateResumenProveedor();
				GenerateResumenTipoGasto();
				GenerateResumenGeneral();
			}
			catch (Exception ex)
			{
				MessageBox.Show($"Error generando el resumen: {ex.Message}",
					"Error", MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		private void GenerateResumenTipoComprobante()
		{
			// MontoTotal and MontoLocal both get the same DOP sum, so the two grid columns always
			// match.
			var resumen = comprasList
				.GroupBy(comp => TipoComprobanteKey(comp))
				.Select(g => new ResumenTipoComprobante
				{
					Tipo = g.Key,
					Descripcion = Formato607Totals.DescripcionTipoComprobante(g.Key),
					Cantidad = g.Count(),
					MontoTotal = g.Sum(MontoDop),
					MontoLocal = g.Sum(MontoDop)
				})
				.OrderBy(r => r.Tipo)
				.ToList();

			dgTipoComprobante.ItemsSource = resumen;

			// The total label uses the current culture's currency format ("C").
			var totalLocal = resumen.Sum(r => r.MontoLocal);
			txtTotalTipoComprobante.Text = $"Total (DOP): {totalLocal:C}";
		}

		private void GenerateResumenBienesServicios()
		{
			try
			{
				// An InvalidOperationException from getting or using the database is reported as
				// needing the multi-tenant database; any other exception is shown with its
				// message.
				var db = DatabaseAccessHelper.GetDatabaseManager();
				// A null result is treated as an empty summary.
				resumenBienesServicios = db.BuildResumenTipoBienesServiciosFromCompras(comprasList)
					?? new List<DatabaseManager.ResumenTipoBienesServicios>();
			}
			catch (InvalidOperationException)
			{
				resumenBienesServicios = new List<DatabaseManager.ResumenTipoBienesServicios>();
				txtTotalBienesServicios.Text = "Bienes/Servicios: requiere base de datos multi-tenant (mismo contexto que Dashboard 606).";
				dgBienesServicios.ItemsSource = resumenBienesServicios;
				return;
			}
			catch (Exception ex)
			{
				System.Diagnostics.Debug.WriteLine("GenerateResumenBienesServicios: " + ex.Message);
				resumenBienesServicios = new List<DatabaseManager.ResumenTipoBienesServicios>();
				txtTotalBienesServicios.Text = "Bienes/Servicios: error al generar (" + ex.Message + ").";
				dgBienesServicios.ItemsSource = resumenBienesServicios;
				return;
			}

			dgBienesServicios.ItemsSource = resumenBienesServicios;
			var totalFact = resumenBienesServicios.Sum(r => r.TotalFacturado);
			var totalItbis = resumenBienesServicios.Sum(r => r.TotalITBIS);
			txtTotalBienesServicios.Text = $"Total facturado: {totalFact:C} · ITBIS facturado: {totalItbis:C}";
		}

		private void GenerateResumenProveedor()
		{
			// Grouping uses an anonymous type, which compares by value, so bills match only when
			// both trimmed name and tax ID agree.
			var resumen = comprasList
				.GroupBy(comp =>
				{
					var tax = (comp.VendorTaxID ?? string.Empty).Trim();
					var name = (comp.VendorFullName ?? string.Empty).Trim();
					var taxKey = tax.Length > 0 ? tax : "(sin RNC)";
					// A blank name falls back to the tax key, e.g. name "" and RNC "101" gives
					// Name "101", TaxId "101"; both blank gives "(sin RNC)" for both.
					var nameKey = name.Length > 0 ? name : taxKey;
					return new { Name = nameKey, TaxId = taxKey };
				})
				.Select(g => new ResumenProveedor
				{
					NombreProveedor = g.Key.Name,
					TaxID = g.Key.TaxId,
					Cantidad = g.Count(),
					MontoTotal = g.Sum(MontoDop),
					MontoLocal = g.Sum(MontoDop)
				})
				.OrderByDescending(r => r.MontoLocal)
				.ThenBy(r => r.NombreProveedor)
				.ToList();

			dgProveedor.ItemsSource = resumen;

			var totalLocal = resumen.Sum(r => r.MontoLocal);
			txtTotalProveedor.Text = $"Total (DOP): {totalLocal:C}";
		}

		private void GenerateResumenTipoGasto()
		{
			var resumen = comprasList
				.GroupBy(TipoGastoKey)
				.Select(g => new ResumenTipoGasto
				{
					TipoGasto = g.Key,
					Cantidad = g.Count(),
					MontoTotal = g.Sum(MontoDop),
					MontoLocal = g.Sum(MontoDop)
				})
				.OrderBy(r => r.TipoGasto)
				.ToList();

			dgTipoGasto.ItemsSource = resumen;

			var totalLocal = resumen.Sum(r => r.MontoLocal);
			txtTotalTipoGasto.Text = $"Total (DOP): {totalLocal:C}";
		}

		private void GenerateResumenGeneral()
		{
			// Each total is a plain sum over every bill, independent of the grouped grids.
			var totalCompras = comprasList.Sum(MontoDop);
			var totalItbis = comprasList.Sum(ItbisDop);
			var totalComprasUSD = comprasList.Sum(MontoExtranjero);
			var totalItbisUSD = comprasList.Sum(ItbisExtranjero);

			txtTotalComprasLocal.Text = totalCompras.ToString("C");
			txtTotalITBISLocal.Text = totalItbis.ToString("C");
			txtTotalComprasUSD.Text = totalComprasUSD.ToString("C");
			txtTotalITBISUSD.Text = totalItbisUSD.ToString("C");
		}

		private static string TipoComprobanteKey(BillInfo bill)
		{
			// The NCF is preferred; RefNumber is parsed only when NCF is null or whitespace.
			var raw = string.IsNullOrWhiteSpace(bill?.NCF) ? bill?.RefNumber : bill.NCF;
			var tipo = Formato607Totals.TipoComprobante(raw);
			// A parsed type of "000" is shown as "Sin NCF".
			return tipo == "000" ? "Sin NCF" : tipo;
		}

		/// <summary>
		/// Copies only the fields the 606 sign rule needs; a null bill or null amounts give 0m.
		/// </summary>
		private static Formato606Linea ToLinea(BillInfo bill) => new Formato606Linea
		{
			DocumentType = bill?.DocumentType,
			Ncf = bill?.NCF,
			RefNumber = bill?.RefNumber,
			TipoBienesServicios = bill?.TipoBienesServicios,
			BienServicio = bill?.BienServicio,
			GoodsAmount = bill?.GoodsAmount ?? 0m,
			ServicesAmount = bill?.ServicesAmount ?? 0m,
			TotalInvoicedAmount = bill?.TotalInvoicedAmount ?? 0m,
			ItbisInvoiced = bill?.ITBISInvoiced ?? 0m
		};

		/// <summary>
		/// Uses TotalInvoicedAmount when nonzero; otherwise AmountDue times ExchangeRate, with a
		/// zero rate treated as 1. E.g. total 0, AmountDue 100, rate 58.5 gives 5850 before
		/// ConSigno.
		/// </summary>
		private static decimal MontoDop(BillInfo bill)
		{
			var total = bill.TotalInvoicedAmount;
			if (total == 0)
			{
				var rate = bill.ExchangeRate == 0 ? 1m : bill.ExchangeRate;
				total = bill.AmountDue * rate;
			}

			return Formato606Totals.ConSigno(ToLinea(bill), total);
		}

		/// <summary>
		/// Same fallback as MontoDop, but for ITBISInvoiced and SalesTaxTotal.
		/// </summary>
		private static decimal ItbisDop(BillInfo bill)
		{
			var itbis = bill.ITBISInvoiced;
			if (itbis == 0)
			{
				var rate = bill.ExchangeRate == 0 ? 1m : bill.ExchangeRate;
				itbis = bill.SalesTaxTotal * rate;
			}

			return Formato606Totals.ConSigno(ToLinea(bill), itbis);
		}

		/// <summary>
		/// Only bills with ExchangeRate above 1 count as foreign; rates of 0 or 1 contribute 0.
		/// AmountDue is taken as the foreign amount.
		/// </summary>
		private static decimal MontoExtranjero(BillInfo bill)
		{
			if (bill == null || bill.ExchangeRate <= 1m)
			{
				return 0m;
			}

			return Formato606Totals.ConSigno(ToLinea(bill), bill.AmountDue);
		}

		private static decimal ItbisExtranjero(BillInfo bill)
		{
			if (bill == null || bill.ExchangeRate <= 1m)
			{
				return 0m;
			}

			// SalesTaxTotal is preferred; ITBISInvoiced is used only when it is zero.
			var itbis = bill.SalesTaxTotal != 0m ? bill.SalesTaxTotal : bill.ITBISInvoiced;
			return Formato606Totals.ConSigno(ToLinea(bill), itbis);
		}

		/// <summary>
		/// Picks the first non-blank of ExpenseAccount, Account, then TipoBienesServicios, trimmed;
		/// whitespace-only values count as missing.
		/// </summary>
		private static string TipoGastoKey(BillInfo bill)
		{
			if (!string.IsNullOrWhiteSpace(bill.ExpenseAccount)) return bill.ExpenseAccount.Trim();
			if (!string.IsNullOrWhiteSpace(bill.Account)) return bill.Account.Trim();
			if (!string.IsNullOrWhiteSpace(bill.TipoBienesServicios)) return bill.TipoBienesServicios.Trim();
			return "Sin clasificar";
		}

		private void btnExportar_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// The WinForms save dialog is used; the default name embeds the period, e.g.
				// Resumen_606_20240101_20240131.csv.
				var saveDialog = new System.Windows.Forms.SaveFileDialog
				{
					Filter = "Archivos CSV (*.csv)|*.csv|Todos los archivos (*.*)|*.*",
					FileName =
						$"Resumen_606_{fromDate:yyyyMMdd}_{toDate:yyyyMMdd}.csv",
					Title = "Guardar Resumen 606"
				};

				if (saveDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
				{
					// Exceptions from writing the file are caught below and shown as an export
					// error.
					ExportToCSV(saveDialog.FileName);
					MessageBox.Show($"Resumen exportado exitosamente a:\n{saveDialog.FileName}",
						"Exportación Exitosa", MessageBoxButton.OK, MessageBoxImage.Information);
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show($"Error exportando el resumen: {ex.Message}",
					"Error", MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		private void ExportToCSV(string filePath)
		{
			var csv = new System.Text.StringBuilder();

			csv.AppendLine("RESUMEN FORMATO 606 - COMPRAS Y GASTOS");
			csv.AppendLine($"Período: Del {fromDate:dd/MM/yyyy} al {toDate:dd/MM/yyyy}");
			csv.AppendLine($"Total de Compras/Gastos: {comprasList.Count}");
			csv.AppendLine();

			csv.AppendLine("COMPRAS POR TIPO DE COMPROBANTE");
			csv.AppendLine("Tipo,Descripción,Cantidad,Monto Total,Monto Local");

			// Pattern matching skips a section's rows when its grid was never given a list.
			if (dgTipoComprobante.ItemsSource is List<ResumenTipoComprobante> tipoComprobanteData)
			{
				foreach (var item in tipoComprobanteData)
				{
					csv.AppendLine($"{item.Tipo},{EscapeCsvField(item.Descripcion)},{item.Cantidad},{item.MontoTotal:F2},{item.MontoLocal:F2}");
				}
			}

			csv.AppendLine();
			csv.AppendLine("BIENES/SERVICIOS (TIPO DGII)");
			csv.AppendLine("Tipo,Descripción,Servicios,Bienes,Total Facturado,ITBIS Facturado,ITBIS Retenido,ITBIS Proporcionalidad");
			// Read from the field, not the grid, because this section also carries ITBIS columns.
			foreach (var item in resumenBienesServicios ?? Enumerable.Empty<DatabaseManager.ResumenTipoBienesServicios>())
			{
				csv.AppendLine($"{item.TipoBienesServicios},{EscapeCsvField(item.Descripcion)},{item.MontoServicios:F2},{item.MontoBienes:F2},{item.TotalFacturado:F2},{item.TotalITBIS:F2},{item.TotalITBISRetenido:F2},{item.TotalITBISProporcional:F2}");
			}

			csv.AppendLine();
			csv.AppendLine("COMPRAS POR PROVEEDOR");
			csv.AppendLine("Proveedor,RNC/Cédula,Cantidad,Monto Total,Monto Local");

			if (dgProveedor.ItemsSource is List<ResumenProveedor> proveedorData)
			{
				foreach (var item in proveedorData)
				{
					csv.AppendLine($"{EscapeCsvField(item.NombreProveedor)},{item.TaxID},{item.Cantidad},{item.MontoTotal:F2},{item.MontoLocal:F2}");
				}
			}

			csv.AppendLine();
			csv.AppendLine("COMPRAS POR TIPO DE GASTO");
			csv.AppendLine("Tipo de Gasto,Cantidad,Monto Total,Monto Local");

			if (dgTipoGasto.ItemsSource is List<ResumenTipoGasto> tipoGastoData)
			{
				foreach (var item in tipoGastoData)
				{
					csv.AppendLine($"{EscapeCsvField(item.TipoGasto)},{item.Cantidad},{item.MontoTotal:F2},{item.MontoLocal:F2}");
				}
			}

			csv.AppendLine();
			csv.AppendLine("RESUMEN GENERAL");
			// General totals are recomputed from the bills rather than read from the labels.
			csv.AppendLine($"Total Compras (DOP),{comprasList.Sum(MontoDop):F2}");
			csv.AppendLine($"Total Compras (extranjera),{comprasList.Sum(MontoExtranjero):F2}");
			csv.AppendLine($"Total ITBIS (DOP),{comprasList.Sum(ItbisDop):F2}");
			csv.AppendLine($"Total ITBIS (extranjera),{comprasList.Sum(ItbisExtranjero):F2}");

			// Encoding.UTF8 writes a byte-order mark at the start of the file.
			System.IO.File.WriteAllText(filePath, csv.ToString(), System.Text.Encoding.UTF8);
		}

		private void btnCerrar_Click(object sender, RoutedEventArgs e)
		{
			this.Close();
		}

		/// <summary>
		/// Quotes a field only when it contains a comma, quote or line break, doubling inner
		/// quotes: He said "hi", Inc becomes "He said ""hi"", Inc". Null or empty gives an empty
		/// field.
		/// </summary>
		private static string EscapeCsvField(string s)
		{
			if (string.IsNullOrEmpty(s)) return "";
			if (s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0)
				return "\"" + s.Replace("\"", "\"\"") + "\"";
			return s;
		}

		/// <summary>
		/// Row type bound to the receipt-type grid and read back by the export.
		/// </summary>
		public class ResumenTipoComprobante
		{
			public string Tipo { get; set; }
			public string Descripcion { get; set; }
			public int Cantidad { get; set; }
			public decimal MontoTotal { get; set; }
			public decimal MontoLocal { get; set; }
		}

		/// <summary>
		/// Row type bound to the supplier grid; TaxID holds "(sin RNC)" for bills without a tax ID.
		/// </summary>
		public class ResumenProveedor
		{
			public string NombreProveedor { get; set; }
			public string TaxID { get; set; }
			public int Cantidad { get; set; }
			public decimal MontoTotal { get; set; }
			public decimal MontoLocal { get; set; }
		}

		/// <summary>
		/// Row type bound to the expense-type grid; TipoGasto is the key chosen by TipoGastoKey.
		/// </summary>
		public class ResumenTipoGasto
		{
			public string TipoGasto { get; set; }
			public int Cantidad { get; set; }
			public decimal MontoTotal { get; set; }
			public decimal MontoLocal { get; set; }
		}
	}
}
