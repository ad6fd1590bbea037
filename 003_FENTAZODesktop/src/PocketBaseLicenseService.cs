/*
 * Talks to a PocketBase backend over its REST API, using the users, licenses and pc_registrations
 * collections. SignInAsync yields the token and user id. GetActiveLicenseAsync and
 * GetLastLicenseExpiresAtAsync use those, and EnsurePcRegistrationAsync uses the license id and
 * installation limit from GetActiveLicenseAsync. Every request goes through one static HttpClient,
 * with the auth token added per request as an Authorization header. Failures surface as
 * InvalidOperationException carrying the server's message or a fixed Spanish fallback.
 * GetLastLicenseExpiresAtAsync is the exception to this and returns null instead.
 */
using System;
using System.Configuration;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FENTAZO_Desktop
{
    /// <summary>
    /// Servicio para login y verificación de licencia contra PocketBase.
    /// </summary>
    public class PocketBaseLicenseService
    {
        /// <summary>
        /// Static, so every service instance shares one client and its default headers.
        /// </summary>
        private static readonly HttpClient _client = new HttpClient();

        private readonly string _baseUrl;

        public PocketBaseLicenseService()
        {
            var url = ConfigurationManager.AppSettings["PocketBaseUrl"];
            // A trailing '/' is trimmed so that appending "/api/..." yields a single slash. A
            // missing or empty PocketBaseUrl setting falls back to a built-in address.
            _baseUrl = string.IsNullOrEmpty(url) ? "https://pocketbase.example" : url.TrimEnd('/');
            _client.DefaultRequestHeaders.TryAddWithoutValidation("Content-Type", "application/json");
        }

        /// <summary>
        /// Inicia sesión con email y contraseña. Retorna token, user id y nombre visible (name o email) para el avatar.
        /// </summary>
        public async Task<(string? Token, string? UserId, string? UserDisplayName, string? Vendedor)> SignInAsync(string email, string password)
        {
            // auth-with-password takes "identity" and "password"; null arguments are sent as empty
            // strings rather than omitted.
            var payload = new JObject
            {
                ["identity"] = email ?? "",
                ["password"] = password ?? ""
            };
            var request = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/api/collections/users/auth-with-password")
            {
                Content = new StringContent(payload.ToString(), Encoding.UTF8, "application/json")
            };
            var response = await _client.SendAsync(request).ConfigureAwait(false);
            // The body is read before the status check so that an error response's JSON can be
            // mined for a message.
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var err = TryParseError(body);
                throw new InvalidOperationException(err ?? "Error de inicio de sesión.");
            }
            // Success requires both a token and record.id; if either is missing the call throws
            // even though the HTTP status was fine.
            var json = JObject.Parse(body);
            var token = json["token"]?.ToString();
            var record = json["record"];
            var userId = record?["id"]?.ToString();
            if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(userId))
                throw new InvalidOperationException("Respuesta de login inválida.");
            // The display name prefers record.name and falls back to record.email when the name is
            // absent or blank.
            var displayName = record?["name"]?.ToString()?.Trim();
            if (string.IsNullOrEmpty(displayName))
                displayName = record?["email"]?.ToString()?.Trim() ?? "";
            // Vendedor asignado al usuario; vacío si no está definido
            var vendedor = record?["vendedor"]?.ToString()?.Trim() ?? record?["Vendedor"]?.ToString()?.Trim() ?? "";
            // For vendedor, the capitalised "Vendedor" key is tried only when the lowercase key is
            // absent. A present but empty lowercase value yields "".
            return (token, userId, displayName, vendedor);
        }

        /// <summary>
        /// Obtiene la fecha de vencimiento de la última licencia del usuario (aunque esté vencida), para mostrar en mensaje.
        /// </summary>
        public async Task<string?> GetLastLicenseExpiresAtAsync(string token, string userId)
        {
            var filter = "user = '" + userId + "'";
            // The filter expression is URL-escaped as a whole. perPage=1 with sort=-expires_at
            // returns the single license with the latest expiry, whether or not it has already
            // expired.
            var url = _baseUrl + "/api/collections/licenses/records?filter=" + Uri.EscapeDataString(filter) + "&perPage=1&sort=-expires_at";
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.TryAddWithoutValidation("Authorization", token);
            var response = await _client.SendAsync(request).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // Unlike the other calls, a failed request here returns null instead of throwing,
            // which the caller treats as "no date to show".
            if (!response.IsSuccessStatusCode) return null;
            var json = JObject.Parse(body);
            var items = json["items"] as JArray;
            if (items == null || items.Count == 0) return null;
            return items[0]["expires_at"]?.ToString();
        }

        /// <summary>
        /// Obtiene la licencia activa del usuario (la más reciente con expires_at &gt;= ahora) y el license_type asociado.
        /// Retorna null si no hay licencia activa o no está vigente.
        /// </summary>
        public async Task<ActiveLicenseInfo?> GetActiveLicenseAsync(string token, string userId)
        {
            // The current UTC time is formatted as ISO-8601 with milliseconds and a Z suffix, the
            // same shape used for expires_at in the filter comparison.
            var now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
            var filter = "user = '" + userId + "' && expires_at >= '" + now + "'";
            var expand = "license_type";
            // expand=license_type embeds the related license_type record under "expand", so both
            // limits arrive in the same response.
            var url = _baseUrl + "/api/collections/licenses/records?filter=" + Uri.EscapeDataString(filter) + "&expand=" + expand + "&perPage=1&sort=-expires_at";
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.TryAddWithoutValidation("Authorization", token);
            var response = await _client.SendAsync(request).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var err = TryParseError(body);
                throw new InvalidOperationException(err ?? "Error al obtener la licencia.");
            }
            var json = JObject.Parse(body);
            var items = json["items"] as JArray;
            // An empty result is not an error: null is the "no active license" signal the login
            // window reacts to.
            if (items == null || items.Count == 0)
                return null;
            var license = items[0];
            var licenseId = license["id"]?.ToString();
            var expiresAt = license["expires_at"]?.ToString();
            var licenseType = license["expand"]?["license_type"];
            // A license without an expanded type throws rather than guessing limits.
            if (licenseType == null)
                throw new InvalidOperationException("Licencia sin tipo asociado.");
            // Missing or null limit fields default to 1 installation and 1 database.
            var maxInstallations = licenseType["max_installations"]?.Value<int>() ?? 1;
            var maxDatabases = licenseType["max_databases"]?.Value<int>() ?? 1;
            return new ActiveLicenseInfo
            {
                LicenseId = licenseId,
                ExpiresAt = expiresAt,
                MaxInstallations = maxInstallations,
                MaxDatabases = maxDatabases
            };
        }

        /// <summary>
        /// Verifica si esta PC ya está registrada para la licencia; si no, registra. Respeta max_installations.
        /// </summary>
        public async Task EnsurePcRegistrationAsync(string token, string licenseId, int maxInstallations, string machineId, string machineName)
        {
            // Looks up a registration matching both this license and this machine id, so the same
            // machine under another license does not count.
            var filter = "license = '" + licenseId + "' && machine_id = '" + machineId + "'";
            var listUrl = _baseUrl + "/api/collections/pc_registrations/records?filter=" + Uri.EscapeDataString(filter) + "&perPage=1";
            var listReq = new HttpRequestMessage(HttpMethod.Get, listUrl);
            listReq.Headers.TryAddWithoutValidation("Authorization", token);
            var listResp = await _client.SendAsync(listReq).ConfigureAwait(false);
            var listBody = await listResp.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!listResp.IsSuccessStatusCode)
            {
                var err = TryParseError(listBody);
                throw new InvalidOperationException(err ?? "Error al verificar registro de PC.");
            }
            var listJson = JObject.Parse(listBody);
            var items = listJson["items"] as JArray;
            // An already registered machine only gets last_seen_at refreshed. The installation
            // limit is not re-checked, so that machine keeps access.
            if (items != null && items.Count > 0)
            {
                // ya registrado: actualizar last_seen_at
                var existingId = items[0]["id"]?.ToString();
                await UpdatePcRegistrationLastSeenAsync(token, existingId).ConfigureAwait(false);
                return;
            }
            // Counts all registrations for the license; only totalItems is read from this
            // response.
            var countUrl = _baseUrl + "/api/collections/pc_registrations/records?filter=" + Uri.EscapeDataString("license = '" + licenseId + "'") + "&perPage=0";
            var countReq = new HttpRequestMessage(HttpMethod.Get, countUrl);
            countReq.Headers.TryAddWithoutValidation("Authorization", token);
            var countResp = await _client.SendAsync(countReq).ConfigureAwait(false);
            var countBody = await countResp.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!countResp.IsSuccessStatusCode)
            {
                var err = TryParseError(countBody);
                throw new InvalidOperationException(err ?? "Error al contar instalaciones.");
            }
            var countJson = JObject.Parse(countBody);
            int total = countJson["totalItems"]?.Value<int>() ?? 0;
            // Example: with maxInstallations 2, two existing registrations give total 2 >= 2 and
            // the call throws, while one registration lets a new record be created. A limit of 0
            // rejects every new machine.
            if (total >= maxInstallations)
                throw new InvalidOperationException("Máximo de instalaciones alcanzado según su licencia.");
            await CreatePcRegistrationAsync(token, licenseId, machineId, machineName).ConfigureAwait(false);
        }

        /// <summary>
        /// A PATCH that changes only last_seen_at and leaves the other fields of the record as they
        /// are.
        /// </summary>
        private async Task UpdatePcRegistrationLastSeenAsync(string token, string recordId)
        {
            var now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
            var payload = new JObject { ["last_seen_at"] = now };
            // The record id is escaped because it is placed in the URL path.
            var request = new HttpRequestMessage(new HttpMethod("PATCH"), _baseUrl + "/api/collections/pc_registrations/records/" + Uri.EscapeDataString(recordId))
            {
                Content = new StringContent(payload.ToString(), Encoding.UTF8, "application/json")
            };
            request.Headers.TryAddWithoutValidation("Authorization", token);
            var response = await _client.SendAsync(request).ConfigureAwait(false);
            // The response body is read only on failure, to extract an error message.
            if (!response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var err = TryParseError(body);
                throw new InvalidOperationException(err ?? "Error al actualizar registro de PC.");
            }
        }

        /// <summary>
        /// Creates the registration that counts against max_installations, storing the machine's
        /// hashed id, its name and the current UTC time.
        /// </summary>
        private async Task CreatePcRegistrationAsync(string token, string licenseId, string machineId, string machineName)
        {
            var payload = new JObject
            {
                ["license"] = licenseId!,
                ["machine_id"] = machineId,
                ["machine_name"] = machineName ?? "",
                ["last_seen_at"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            };
            var request = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/api/collections/pc_registrations/records")
            {
                Content = new StringContent(payload.ToString(), Encoding.UTF8, "application/json")
            };
            request.Headers.TryAddWithoutValidation("Authorization", token);
            var response = await _client.SendAsync(request).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var err = TryParseError(body);
                throw new InvalidOperationException(err ?? "Error al registrar esta PC.");
            }
        }

        /// <summary>
        /// Takes the top-level "message" field, or data.message when the top-level one is absent.
        /// Non-JSON bodies, or JSON with neither field, return null so the caller uses its own
        /// fallback text.
        /// </summary>
        private static string? TryParseError(string body)
        {
            try
            {
                var json = JObject.Parse(body);
                return (json["message"] ?? json["data"]?["message"])?.ToString();
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Built only by GetActiveLicenseAsync, where both limits are already defaulted to 1 when the
    /// license type omits them.
    /// </summary>
    public class ActiveLicenseInfo
    {
        public string? LicenseId { get; set; }
        public string? ExpiresAt { get; set; }
        public int MaxInstallations { get; set; }
        public int MaxDatabases { get; set; }
    }
}
