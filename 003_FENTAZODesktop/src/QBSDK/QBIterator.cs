/*
 * Pages through customer and then invoice queries, sending each request through a dynamic request
 * processor and feeding the iterator ID from one response into the next request. Parsed strings
 * are gathered until the helper reports no more data or the list reaches 1000 items. The pause
 * between pages and another integer setting are read from app settings once, at construction.
 * ExecuteIteratorQuery runs both passes in order and builds a summary with counts and at most ten
 * sample lines per pass, turning any exception into one error line.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace FENTAZO_Desktop.QBSDK
{
    public class QBIterator
    {
        private readonly int maxReturned;
        private readonly int delayMs;

        public QBIterator()
        {
            // A missing key falls back to 100, but a present value that is not an integer makes
            // int.Parse throw here.
            maxReturned = int.Parse(ConfigurationManager.AppSettings["IteratorMaxReturned"] ?? "100");
            delayMs = int.Parse(ConfigurationManager.AppSettings["IteratorDelayMs"] ?? "100");
        }

        public List<string> ExecuteCustomerIteratorQuery(dynamic requestProcessor, string ticket, QBXmlHelper xmlHelper)
        {
            var allCustomers = new List<string>();
            // Null on the first request; later requests carry the ID returned by the previous
            // page.
            string iteratorId = null;
            
            // The do-while sends at least one request. The 1000 cap is checked only after a whole
            // page is added, so the result can pass it: 990 plus a page of 100 gives 1090.
            do
            {
                string request = xmlHelper.CreateCustomerQueryWithIterator(iteratorId);
                string response = requestProcessor.ProcessRequest(ticket, request);
                
                var customers = xmlHelper.ParseCustomerQueryResponse(response);
                allCustomers.AddRange(customers);
                
                var iteratorInfo = xmlHelper.ExtractIteratorInfo(response);
                // Clearing the ID when HasMoreData is false ends the loop even if the response
                // still carries an ID.
                iteratorId = iteratorInfo.HasMoreData ? iteratorInfo.IteratorID : null;
                
                // The pause and the loop both depend on HasMoreData.
                if (iteratorInfo.HasMoreData)
                {
                    // Blocks the calling thread for the configured delay before the next page.
                    System.Threading.Thread.Sleep(delayMs);
                }
                
            } while (!string.IsNullOrEmpty(iteratorId) && allCustomers.Count < 1000);
            
            return allCustomers;
        }

        public List<string> ExecuteInvoiceIteratorQuery(dynamic requestProcessor, string ticket, QBXmlHelper xmlHelper)
        {
            var allInvoices = new List<string>();
            string iteratorId = null;
            
            do
            {
                string request = xmlHelper.CreateInvoiceQueryWithIterator(iteratorId);
                string response = requestProcessor.ProcessRequest(ticket, request);
                
                var invoices = xmlHelper.ParseInvoiceQueryResponse(response);
                allInvoices.AddRange(invoices);
                
                var iteratorInfo = xmlHelper.ExtractIteratorInfo(response);
                // Same stop rule and overshoot past 1000 as the customer loop.
                iteratorId = iteratorInfo.HasMoreData ? iteratorInfo.IteratorID : null;
                
                if (iteratorInfo.HasMoreData)
                {
                    System.Threading.Thread.Sleep(delayMs);
                }
                
            } while (!string.IsNullOrEmpty(iteratorId) && allInvoices.Count < 1000);
            
            return allInvoices;
        }

        public List<string> ExecuteIteratorQuery(dynamic requestProcessor, string ticket, QBXmlHelper xmlHelper)
        {
            var results = new List<string>();
            
            results.Add("=== Consulta de Clientes con Iterator ===");
            // If the customer pass throws, the invoice pass never runs. If the invoice pass
            // throws, the customer summary already added is kept.
            try
            {
                List<string> customers = ExecuteCustomerIteratorQuery(requestProcessor, ticket, xmlHelper);
                results.Add($"Total de clientes encontrados: {customers.Count}");
                results.AddRange(customers.Take(10));
                if (customers.Count > 10)
                {
                    // For example, 25 customers list 10 and add "... y 15 más".
                    results.Add($"... y {customers.Count - 10} más");
                }
            
                results.Add("");
                results.Add("=== Consulta de Facturas con Iterator ===");
                List<string> invoices = ExecuteInvoiceIteratorQuery(requestProcessor, ticket, xmlHelper);
                results.Add($"Total de facturas encontradas: {invoices.Count}");
                results.AddRange(invoices.Take(10));
                if (invoices.Count > 10)
                {
                    results.Add($"... y {invoices.Count - 10} más");
                }
            }
            catch (Exception ex)
            {
                results.Add($"Error ejecutando consulta con iterator: {ex.Message}");
            }
            
            return results;
        }

        public class IteratorState
        {
            public string IteratorID { get; set; }
            public int RemainingCount { get; set; }
            public int TotalProcessed { get; set; }
            /// <summary>
            /// Both conditions are needed, so an ID with RemainingCount 0 counts as finished.
            /// </summary>
            public bool HasMoreData => !string.IsNullOrEmpty(IteratorID) && RemainingCount > 0;
        }
    }
}
