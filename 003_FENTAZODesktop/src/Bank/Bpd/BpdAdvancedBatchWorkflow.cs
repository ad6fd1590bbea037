/*
 * Loads one day's QuickBooks checks and bills for the BPD flow. Both loaders fail unless a
 * connected QuickBooks session is given. Each uses the same date as the start and end of its
 * query, drops null entries, and sorts by document number and then by transaction id, so the
 * output order is stable. Checks are also limited to a single bank account by comparing its list
 * id ordinally. Bills are kept only when their document type is exactly "Bill".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FENTAZO_Desktop.QBSDK;

namespace FENTAZO_Desktop.Bank.Bpd
{
    /// <summary>Origen de los cheques BPD.</summary>
    public static class BpdCheckSource
    {
        /// <summary>Cheques de una fecha exacta, solo de la cuenta operativa BPD.</summary>
        public static List<QBCheckQuery.CheckInfo> Load(
            QBSDKManager quickBooks,
            DateTime day,
            string bankAccountListId)
        {
            // A null manager and a disconnected one fail with the same message, before any query
            // object is built.
            if (quickBooks == null || !quickBooks.IsConnected)
            {
                throw new InvalidOperationException("No hay conexión activa con QuickBooks.");
            }
            // The account id is required because matching on it is the only narrowing applied to
            // the day's checks.
            if (string.IsNullOrWhiteSpace(bankAccountListId))
            {
                throw new InvalidOperationException("Seleccione la cuenta bancaria del Banco Popular.");
            }

            var reader = new QBCheckQuery(quickBooks);
            // day.Date drops the time part, so the range covers one calendar day from its start to
            // its end.
            List<QBCheckQuery.CheckInfo> bpdChecks = reader.QueryChecks(day.Date, day.Date);
            // The ordinal comparison is case-sensitive. When check numbers are equal, TxnID breaks
            // the tie, so repeated loads return the same order.
            return bpdChecks
                .Where(check => check != null &&
                                string.Equals(check.BankAccountListID,
                                               bankAccountListId,
                                               StringComparison.Ordinal))
                .OrderBy(check => check.CheckNumber)
                .ThenBy(check => check.TxnID)
                .ToList();
        }
    }

    /// <summary>Origen de las facturas BPD.</summary>
    public static class BpdBillSource
    {
        public static List<QBBillQuery.BillInfo> Load(QBSDKManager quickBooks, DateTime day)
        {
            if (quickBooks == null || !quickBooks.IsConnected)
            {
                throw new InvalidOperationException("No hay conexión activa con QuickBooks.");
            }

            DateTime selectedDay = day.Date;
            // Ordinal equality with "Bill" drops every other document type the range query
            // returns, including the same word in another casing.
            return new QBBillQuery(quickBooks).QueryBillsByDateRange(selectedDay, selectedDay)
                .Where(bill => bill != null &&
                               string.Equals(bill.DocumentType,
                                              "Bill",
                                              StringComparison.Ordinal))
                .OrderBy(bill => bill.RefNumber)
                .ThenBy(bill => bill.TxnID)
                .ToList();
        }
    }
}
