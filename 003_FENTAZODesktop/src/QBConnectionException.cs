using System;

/// <summary>
/// Excepción específica para errores de conexión con QuickBooks
/// </summary>
public class QBConnectionException : Exception
{
    /// <summary>
    /// Lets callers branch on the kind of connection failure without parsing the message text.
    /// </summary>
    public QBConnectionError ErrorType { get; }
    
    public QBConnectionException(string message, QBConnectionError errorType) : base(message)
    {
        ErrorType = errorType;
    }
    
    public QBConnectionException(string message, QBConnectionError errorType, Exception innerException) : base(message, innerException)
    {
        ErrorType = errorType;
    }
}
