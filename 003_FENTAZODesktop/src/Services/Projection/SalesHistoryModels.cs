/*
 * Defines the models for loading monthly sales history. Points carry coverage and warnings, series
 * carry source metadata and defaults, and a request carries the cutoff and history length. The
 * load result counts as blocking when the series is missing or any warning has severity "Critica".
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace FENTAZO_Desktop.Services.Projection {
 public sealed class SalesHistoryPoint { public DateTime Month{get;set;} public decimal NetSales{get;set;} public int DocumentCount{get;set;} public SalesDataCoverage Coverage{get;set;}=SalesDataCoverage.Complete; public IList<ProjectionWarning> Warnings{get;set;}=new List<ProjectionWarning>(); }
 /// <summary>
 /// Id defaults to a new GUID in 32-digit "N" form, and ExtractedAt defaults to the current UTC
 /// time.
 /// </summary>
 public sealed class SalesHistorySeries { public string Id{get;set;}=Guid.NewGuid().ToString("N"); public string CompanyKey{get;set;}="CURRENT"; public string Currency{get;set;}="DOP"; public string SourceType{get;set;} public string SourceLabel{get;set;} public string SourceVersion{get;set;} public DateTime CutoffDate{get;set;} public DateTime ExtractedAt{get;set;}=DateTime.UtcNow; public string DataFingerprint{get;set;} public IList<SalesHistoryPoint> Points{get;set;}=new List<SalesHistoryPoint>(); public IList<ProjectionWarning> Warnings{get;set;}=new List<ProjectionWarning>(); }
 public sealed class SalesHistoryRequest { public DateTime CutoffDate{get;set;} public string CompanyKey{get;set;}="CURRENT"; public string Currency{get;set;}="DOP"; public int HistoryMonths{get;set;}=12; }
 /// <summary>
 /// Checks both series-level and per-point warnings, ignoring case, so one point warning with
 /// severity "CRITICA" blocks the whole load.
 /// </summary>
 public sealed class SalesHistoryLoadResult { public SalesHistorySeries Series{get;set;} public bool HasBlockingErrors{get{if(Series==null)return true; Func<ProjectionWarning,bool> critical=w=>string.Equals(w.Severity,"Critica",StringComparison.OrdinalIgnoreCase); return Series.Warnings.Any(critical)||Series.Points.Any(p=>p.Warnings.Any(critical));}} }
}
