using FENTAZO_Desktop.QBSDK;
using Xunit;

namespace FENTAZO_Desktop.Tests
{
    public class Formato606ReportTests
    {
        [Fact]
        public void ReportByGoodsAndServicesTypeAppliesTheCompanyProportionalItbisRuleForGoods()
        {
            var db = TestDb.Create();
            var date = new DateTime(2025, 7, 10);
            db.SaveFormato606Data(7, 2025, new List<QBBillQuery.BillInfo>
            {
                new QBBillQuery.BillInfo { TxnID = "P-1", TxnDate = date, DocumentDate = date, PaymentDate = date, NCF = "B0100000050", TipoBienesServicios = "09",
                    BienServicio = "Bien", GoodsAmount = 5000m, TotalInvoicedAmount = 5000m, ITBISInvoiced = 900m, ExchangeRate = 1m },
                new QBBillQuery.BillInfo { TxnID = "P-2", TxnDate = date, DocumentDate = date, PaymentDate = date, NCF = "B0100000051", TipoBienesServicios = "02",
                    BienServicio = "Servicio", ServicesAmount = 1000m, TotalInvoicedAmount = 1000m, ITBISInvoiced = 180m, ExchangeRate = 1m },
            });

            Func<bool, decimal> proportional = apportion =>
                db.GetFormato606ReporteTipoBienesServicios(7, 2025, includeTotalRow: true, includeTaxApportionment: apportion).Last().TotalITBISProporcional;
            Assert.Equal(0m, proportional(true));
            db.SaveCompanySetting("FORMATO606_ITBIS_PROPOR_BIENES", "1");
            Assert.Equal(900m, proportional(true));
            Assert.Equal(0m, proportional(false));
        }
    }
}
