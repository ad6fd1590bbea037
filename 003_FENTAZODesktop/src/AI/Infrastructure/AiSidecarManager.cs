using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace FENTAZO_Desktop.AI.Infrastructure
{
    /// <summary>
    /// Starts the AI service beside the desktop app when its /health does not answer, and ends the
    /// process it started. Relative paths in the settings are resolved against the app's folder.
    /// </summary>
    public sealed class AiSidecarManager
    {
        private readonly AiFeatureGate _gate;
        private Process _process;

        public AiSidecarManager(AiFeatureGate gate)
        {
            _gate = gate;
        }

        /// <summary>
        /// Returns once /health answers, starting the service first when it does not; throws when
        /// it still does not answer after AiServiceTimeoutSeconds.
        /// </summary>
        public async Task EnsureRunningAsync()
        {
            var client = new AiServiceClient(_gate.AiServiceBaseUrl, 5);
            if (await IsHealthyAsync(client))
                return;

            if (_process == null || _process.HasExited)
                _process = Process.Start(CreateStartInfo());

            var deadline = DateTime.UtcNow.AddSeconds(_gate.AiServiceTimeoutSeconds);
            while (!_process.HasExited && DateTime.UtcNow < deadline)
            {
                await Task.Delay(500);
                if (await IsHealthyAsync(client))
                    return;
            }
            throw new InvalidOperationException("El servicio AI no respondió en " + _gate.AiServiceBaseUrl + ".");
        }

        /// <summary>Ends the service this manager started, if any.</summary>
        public void Stop()
        {
            if (_process == null)
                return;
            try
            {
                if (!_process.HasExited)
                {
                    // "dotnet run" starts the service as its child, so the whole tree is ended.
                    if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                        Process.Start(new ProcessStartInfo("taskkill", "/T /F /PID " + _process.Id) { UseShellExecute = false, CreateNoWindow = true })?.WaitForExit();
                    else
                        _process.Kill();
                    _process.WaitForExit(5000);
                }
            }
            finally
            {
                _process.Dispose();
                _process = null;
            }
        }

        private static async Task<bool> IsHealthyAsync(AiServiceClient client)
        {
            try
            {
                return await client.IsHealthyAsync();
            }
            catch (Exception)
            {
                // A refused connection or a timeout means the service is not up.
                return false;
            }
        }

        private ProcessStartInfo CreateStartInfo()
        {
            string urls = "--urls " + _gate.AiServiceBaseUrl;
            string executable = _gate.AiServiceExecutablePath;
            string project = Resolve(_gate.AiServiceProjectPath);
            // The service reads appsettings.json from its working folder.
            var info = string.IsNullOrEmpty(executable)
                ? new ProcessStartInfo("dotnet", "run --project \"" + project + "\" -- " + urls) { WorkingDirectory = Path.GetDirectoryName(project) }
                : new ProcessStartInfo(Resolve(executable), urls) { WorkingDirectory = Path.GetDirectoryName(Resolve(executable)) };
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            // The service opens only the company databases under the tenants folder.
            info.EnvironmentVariables["TenantsRoot"] = Path.Combine(CompanyKeyUtil.GetSharedDataPath(), "tenants");
            if (!string.IsNullOrEmpty(_gate.GroqApiKey))
                info.EnvironmentVariables["GROQ_API_KEY"] = _gate.GroqApiKey;
            return info;
        }

        private static string Resolve(string path)
        {
            return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path));
        }
    }
}
