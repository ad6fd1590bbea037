/*
 * Defines one Spanish text that maps the DGII 607 (sales) and 606 (purchases and expenses) formats
 * to their SQLite table and column names. It also lists each format's summary and period fields
 * and explains common terms such as NCF, ITBIS and ISR. The class has no other members, so its
 * only behavior is this string.
 */
namespace FentaZo.AI.Service;

/// <summary>
/// Glosario e instrucciones para entender y consultar datos de los formatos 606 y 607.
/// Se inyecta en el prompt cuando el asistente responde preguntas sobre facturas o datos de la BD.
/// </summary>
internal static class Formato606607Glossary
{
    /// <summary>
    /// Being const, the text is fixed at compile time and contains no interpolation. Several names
    /// here are the ones ReadOnlyDbQueryService queries: the tipo bienes/servicios summary columns,
    /// and TipoBienesServicios, TotalInvoicedAmount and ITBISInvoiced in Formato606_Facturas. A
    /// rename in either place should be carried to the other. The example of 3 and 2025 meaning
    /// March 2025 matches how that service binds month and year to PeriodoMes and PeriodoAno.
    /// </summary>
    public const string Text = """
--- GLOSARIO FORMATOS 606 Y 607 (DGII - República Dominicana) ---
Usa esta referencia para interpretar preguntas y dar resúmenes precisos. No inventes campos que no existan aquí.

FORMATO 607 = VENTAS (facturas emitidas)
- Tablas: Formato607_Facturas (detalle), Formato607_ResumenTipoComprobante, Formato607_ResumenTipoPago, Formato607_ResumenTipoIngreso, Formato607_Periodos.
- Campos clave en facturas: TxnID, RefNumber, TxnDate, CustomerFullName, CustomerAccountNo (RNC/cédula cliente), NCF (Número Comprobante Fiscal), AmountDue/Subtotal/SalesTaxTotal, AmountDueLocal/SubtotalLocal/SalesTaxTotalLocal, ITBISPercibido, ITBISRetenidoTerceros, RetencionTerceros, ISRPercibido, PaymentMethod (efectivo/cheque/tarjeta/crédito/etc.), DocumentType, IncomeAccount, Category (tipo de ingreso 01-06), ExchangeRate, Status.
- Resúmenes: por tipo de comprobante (Tipo, Descripcion, Cantidad, MontoTotal, MontoLocal), por método de pago (MetodoPago, Cantidad, MontoTotal), por tipo de ingreso (TipoIngreso, Cantidad, MontoTotal).
- Período: PeriodoMes (1-12), PeriodoAno; TotalDocumentos, TotalVentasUSD/TotalVentasLocal, TotalImpuestosUSD/TotalImpuestosLocal.

FORMATO 606 = COMPRAS Y GASTOS (comprobantes recibidos)
- Tablas: Formato606_Facturas (detalle), Formato606_ResumenTipoComprobante, Formato606_ResumenTipoBienesServicios, Formato606_ResumenTipoRetencion, Formato606_ResumenTipoPago, Formato606_Periodos.
- Campos clave en facturas: TxnID, RefNumber, TxnDate, DocumentType, VendorFullName, VendorTaxID (RNC proveedor), VendorTaxIDType, NCF, GoodsAndServicesType, PurchaseType, TipoBienesServicios, BienServicio, ServicesAmount, GoodsAmount, TotalInvoicedAmount, ITBISInvoiced, ITBISRetained (ITBIS retenido), ITBISProportional, ITBISCost, ITBISAdvance, ITBISReceived, ISRRetentionType, ISRRetentionAmount, LegalTipAmount, ISCAmount, OtrosImpuestosAmount, PaymentMethod, ExchangeRate, Status, Account, ExpenseAccount.
- Resúmenes: por tipo de comprobante, por tipo bienes/servicios (CantidadBienes, MontoBienes, CantidadServicios, MontoServicios, TotalFacturado, TotalITBIS, TotalITBISRetenido), por tipo retención (TipoRetencion, MontoRetenido, MontoBase), por método de pago.
- Período: TotalDocumentos, TotalBienes, TotalServicios, TotalFacturado, TotalITBIS, TotalITBISRetenido, TotalRetenciones.

TÉRMINOS COMUNES
- NCF: Número de Comprobante Fiscal (obligatorio en RD).
- ITBIS: Impuesto a la Transferencia de Bienes Industrializados y Servicios (16% o 18% según caso).
- ISR: Impuesto sobre la Renta (retenciones).
- PeriodoMes/PeriodoAno: identifican el período fiscal (ej. 3 y 2025 = marzo 2025).
- Montos en USD vs Local: AmountDue/Subtotal en moneda transacción; *Local en moneda local (DOP).
--- FIN GLOSARIO ---
""";
}
