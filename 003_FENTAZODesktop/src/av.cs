/*
 * Declares the QuickBooks connection error codes, the contract that supplies the current company's
 * SQLite connection, and enums for import conflicts, logging and process categories.
 */
using System.Data.SQLite;

/// <summary>
/// Declared in the global namespace, outside FENTAZO_Desktop, so callers need no using directive for
/// it.
/// </summary>
public enum QBConnectionError
{
    RequestProcessorNotFound,
    ConnectionFailed,
    SessionFailed,
    UnexpectedError,
    InvalidRequest,
    QBNotRunning,
    CompanyFileNotFound,
    AccessDenied,
    VersionNotSupported
}

namespace FENTAZO_Desktop
{
    /// <summary>
    /// Hands out the connection together with the company key and database path, so callers can
    /// record which company file a connection serves.
    /// </summary>
    public interface IConnectionProvider
    {
        SQLiteConnection GetConnection();
        string GetCurrentCompanyKey();
        string GetCurrentDatabasePath();
    }

    public enum ImportConflictResolution
    {
        Overwrite,
        Skip,
        Rename
    }

    public enum LogLevel
    {
        Debug,
        Info,
        Warning,
        Error
    }

    /// <summary>
    /// LogSeverity repeats LogLevel's four names with the same integers, Debug 0 to Error 3, and
    /// adds Critical as 4, which has no LogLevel counterpart.
    /// </summary>
    public enum LogSeverity
    {
        Debug,
        Info,
        Warning,
        Error,
        Critical
    }

    public enum ProcessCategory
    {
        Database,
        QuickBooks,
        ReportGeneration,
        Export,
        Query,
        XmlProcessing,
        UserInterface,
        Initialization,
        FileOperation,
        Validation,
        Other
    }
}
