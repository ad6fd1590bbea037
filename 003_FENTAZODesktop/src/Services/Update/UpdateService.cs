using System;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace FENTAZO_Desktop.Services.Update
{
    /// <summary>
    /// Lo que publica el servidor de actualizaciones: la versión más reciente, sus notas y dónde
    /// está el instalador.
    /// </summary>
    public class UpdateManifest
    {
        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("notes")]
        public string Notes { get; set; }

        /// <summary>
        /// Installer address. CheckAsync resolves a relative one against the manifest's address.
        /// </summary>
        [JsonProperty("url")]
        public string Url { get; set; }

        /// <summary>
        /// An installed version below this one must update.
        /// </summary>
        [JsonProperty("minimumVersion")]
        public string MinimumVersion { get; set; }
    }

    public static class UpdateRules
    {
        public static bool IsMandatory(UpdateManifest manifest, Version currentVersion)
        {
            return manifest != null
                && System.Version.TryParse(manifest.MinimumVersion, out var minimum)
                && Compare(currentVersion, minimum) < 0;
        }

        /// <summary>
        /// Missing parts count as 0, so "1.2" and "1.2.0.0" are the same version.
        /// </summary>
        internal static int Compare(Version a, Version b)
        {
            return Full(a).CompareTo(Full(b));
        }

        private static Version Full(Version v)
        {
            return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
        }
    }

    /// <summary>
    /// Busca, descarga e inicia actualizaciones. El manifiesto se lee de la dirección en el ajuste
    /// UpdateManifestUrl.
    /// </summary>
    public static class UpdateService
    {
        private static readonly HttpClient Client = new HttpClient();

        public static Version CurrentVersion => Assembly.GetExecutingAssembly().GetName().Version;

        /// <summary>
        /// Returns the manifest when it offers a version newer than the installed one, else null.
        /// </summary>
        public static async Task<UpdateManifest> CheckAsync(CancellationToken ct)
        {
            string manifestUrl = ConfigurationManager.AppSettings["UpdateManifestUrl"];
            if (string.IsNullOrWhiteSpace(manifestUrl)) return null;

            using (var response = await Client.GetAsync(manifestUrl, ct).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var manifest = JsonConvert.DeserializeObject<UpdateManifest>(body);
                if (manifest == null || !System.Version.TryParse(manifest.Version, out var latest)
                    || UpdateRules.Compare(latest, CurrentVersion) <= 0)
                    return null;
                manifest.Url = new Uri(new Uri(manifestUrl), manifest.Url).ToString();
                return manifest;
            }
        }

        /// <summary>
        /// Downloads the installer into the temp folder and returns its path. Progress is reported
        /// as a fraction from 0 to 1.
        /// </summary>
        public static async Task<string> DownloadAsync(UpdateManifest manifest, IProgress<double> progress, CancellationToken ct)
        {
            string folder = Path.Combine(Path.GetTempPath(), "FENTAZO_Update");
            Directory.CreateDirectory(folder);
            string target = Path.Combine(folder, Path.GetFileName(new Uri(manifest.Url).LocalPath));

            using (var response = await Client.GetAsync(manifest.Url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                long total = response.Content.Headers.ContentLength ?? 0;
                using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var file = File.Create(target))
                {
                    var buffer = new byte[81920];
                    long done = 0;
                    int read;
                    while ((read = await source.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
                    {
                        await file.WriteAsync(buffer, 0, read, ct).ConfigureAwait(false);
                        done += read;
                        if (total > 0) progress?.Report((double)done / total);
                    }
                }
            }
            progress?.Report(1);
            return target;
        }

        /// <summary>
        /// Starts the installer with administrator rights. Returns false when the user declines the
        /// Windows permission prompt.
        /// </summary>
        public static bool LaunchInstaller(string installerPath)
        {
            try
            {
                Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = true, Verb = "runas" });
                return true;
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                // ERROR_CANCELLED: the administrator prompt was declined.
                return false;
            }
        }
    }
}
