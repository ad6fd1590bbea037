using System;
using System.Collections.Generic;

namespace FENTAZO_Desktop
{
    /// <summary>
    /// Representa una métrica de un proceso ejecutado
    /// </summary>
    public class ProcessMetric
    {
        /// <summary>
        /// Identificador único del proceso
        /// </summary>
        public string ProcessId { get; set; }

        /// <summary>
        /// Nombre del proceso
        /// </summary>
        public string ProcessName { get; set; }

        /// <summary>
        /// Tipo de proceso
        /// </summary>
        public ProcessCategory Category { get; set; }

        /// <summary>
        /// Fecha y hora de inicio
        /// </summary>
        public DateTime StartTime { get; set; }

        /// <summary>
        /// Fecha y hora de fin (null si está en ejecución)
        /// </summary>
        public DateTime? EndTime { get; set; }

        /// <summary>
        /// Duración en milisegundos
        /// </summary>
        public long? DurationMs { get; set; }

        /// <summary>
        /// Resultado del proceso
        /// </summary>
        public string Status { get; set; }

        /// <summary>
        /// Mensaje de error si falló
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Stack trace completo si falló
        /// </summary>
        public string StackTrace { get; set; }

        /// <summary>
        /// Información adicional contextual
        /// </summary>
        public string AdditionalData { get; set; }

        /// <summary>
        /// Usuario que ejecutó el proceso
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Empresa/compañía activa
        /// </summary>
        public string CompanyKey { get; set; }

        /// <summary>
        /// Memoria consumida en MB
        /// </summary>
        public double? MemoryUsedMB { get; set; }

        /// <summary>
        /// Número de registros procesados
        /// </summary>
        public int? RecordsProcessed { get; set; }

        /// <summary>
        /// Severidad
        /// </summary>
        public LogSeverity Severity { get; set; }

        /// <summary>
        /// Thread ID donde se ejecutó
        /// </summary>
        public int ThreadId { get; set; }

        /// <summary>
        /// Nothing is initialised. Strings stay null, EndTime, DurationMs, MemoryUsedMB and
        /// RecordsProcessed stay null, ThreadId is 0, and Category and Severity take their zero
        /// enum value. Callers must fill in every field they rely on.
        /// </summary>
        public ProcessMetric()
        {
        }
    }

    /// <summary>
    /// Estadísticas de performance de un proceso
    /// </summary>
    public class ProcessPerformanceInfo
    {
        /// <summary>
        /// Duración en milisegundos
        /// </summary>
        public long DurationMs { get; set; }

        /// <summary>
        /// Duración formateada para lectura humana
        /// </summary>
        public string DurationFormatted { get; set; }

        /// <summary>
        /// Memoria consumida en MB
        /// </summary>
        public double MemoryUsedMB { get; set; }

        /// <summary>
        /// Registros procesados por segundo
        /// </summary>
        public double? RecordsPerSecond { get; set; }

        /// <summary>
        /// Si el proceso fue exitoso
        /// </summary>
        public bool IsSuccess { get; set; }

        /// <summary>
        /// Si hay indicadores de slow performance
        /// </summary>
        public bool IsSlow { get; set; }

        /// <summary>
        /// Si hay indicadores de very slow performance
        /// </summary>
        public bool IsVerySlow { get; set; }

        /// <summary>
        /// DurationMs and MemoryUsedMB start at 0, IsSuccess, IsSlow and IsVerySlow start false,
        /// and RecordsPerSecond stays null. Nothing here keeps IsSlow and IsVerySlow consistent
        /// with each other or with DurationMs, so whoever fills this object sets all three.
        /// </summary>
        public ProcessPerformanceInfo()
        {
        }
    }
}
