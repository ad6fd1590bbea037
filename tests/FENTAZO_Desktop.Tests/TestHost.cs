using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using FENTAZO_Desktop.QBSDK;

// Tests share process-wide state (app settings, environment variables, singletons): run them one
// class at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// What the desktop tests need around the app: its settings, the repository's files, and the
/// stand-in servers started on free ports.
/// </summary>
internal static class TestHost
{
    public static readonly string RepoRoot = FindRepoRoot();

    /// <summary>
    /// Sets an appSettings value the desktop code reads through ConfigurationManager.
    /// </summary>
    public static void SetSetting(string key, string value)
    {
        NameValueCollection settings = ConfigurationManager.AppSettings;
        typeof(NameObjectCollectionBase).GetProperty("IsReadOnly", BindingFlags.Instance | BindingFlags.NonPublic)!
            .SetValue(settings, false);
        settings.Set(key, value);
    }

    /// <summary>
    /// Starts a server process whose output names the address it listens on, and returns that
    /// address once it does.
    /// </summary>
    public static (Process Process, string Url) StartServer(string fileName, string arguments, string addressPattern)
    {
        var process = Process.Start(new ProcessStartInfo(fileName, arguments)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        })!;
        var found = new TaskCompletionSource<string>();
        DataReceivedEventHandler onLine = (_, e) =>
        {
            Match m = Regex.Match(e.Data ?? "", addressPattern);
            if (m.Success) found.TrySetResult(m.Groups[1].Value);
        };
        process.OutputDataReceived += onLine;
        process.ErrorDataReceived += onLine;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        if (Task.WaitAny(found.Task, process.WaitForExitAsync(), Task.Delay(TimeSpan.FromSeconds(30))) != 0)
        {
            if (!process.HasExited) process.Kill(true);
            throw new InvalidOperationException("Server did not start: " + fileName + " " + arguments);
        }
        return (process, found.Task.Result);
    }

    /// <summary>
    /// Serves a folder's files over HTTP on 127.0.0.1, as the update server does.
    /// </summary>
    public static (Process Process, string Url) StartStaticServer(string folder) =>
        StartServer("python3", $"-u -m http.server 0 --bind 127.0.0.1 -d \"{folder}\"", @"\((http://[^)]+)\)");

    /// <summary>
    /// Runs a web project of stubs/ (built with the tests) on a free port.
    /// </summary>
    public static (Process Process, string Url) StartStub(string name)
    {
        string configuration = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent!.Name;
        string dll = Path.Combine(RepoRoot, "stubs", name, "bin", configuration, "net10.0", name + ".dll");
        return StartServer("dotnet", $"\"{dll}\" --urls http://127.0.0.1:0", @"Now listening on: (http://\S+)");
    }

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "FENTAZO.slnx"))) dir = dir.Parent!;
        return dir.FullName;
    }
}

/// <summary>
/// A test connected through the QuickBooks stand-in (stubs/QBXMLRP2Stub) to a company file it writes:
/// QBSDKManager creates the stand-in because no ProgID resolves here and QB_STUB_COMPANY_FILE names it.
/// </summary>
public abstract class QuickBooksCompanyTest : IDisposable
{
    protected readonly string file = Path.Combine(Path.GetTempPath(), "qb-company-" + Guid.NewGuid().ToString("N") + ".xml");
    protected readonly QBSDKManager qb = new QBSDKManager();

    protected QuickBooksCompanyTest(string company)
    {
        File.WriteAllText(file, company);
        Environment.SetEnvironmentVariable("QB_STUB_COMPANY_FILE", file);
        Xunit.Assert.True(qb.Connect());
    }

    public void Dispose()
    {
        qb.Disconnect();
        Environment.SetEnvironmentVariable("QB_STUB_COMPANY_FILE", null);
        File.Delete(file);
    }
}
