/*
 * Sends JSON requests to the AI service over one HttpClient and turns its JSON answers into the
 * DTO classes below. Each call serializes the request with Newtonsoft.Json, posts it, and reads
 * the whole body as text before checking the status. On a non-success status it throws
 * HttpRequestException, whose message holds the numeric status and the service's error and detail
 * fields when present, or the raw body otherwise. The DTOs fix the wire names through
 * JsonProperty. Projection and structured results stay as JObject trees instead of typed classes.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FENTAZO_Desktop.AI.Infrastructure
{
    internal sealed class AiServiceClient
    {
        /// <summary>
        /// Created once per client and reused by every call, so the base address and timeout cannot
        /// change after construction.
        /// </summary>
        private readonly HttpClient _httpClient;

        public AiServiceClient(string baseUrl, int timeoutSeconds = 90)
        {
            // Same clamp as the config reader: 45 stays 45, 500 becomes 300, and 0 or a negative
            // value becomes 90.
            var effective = timeoutSeconds > 0 ? Math.Min(timeoutSeconds, 300) : 90;
            _httpClient = new HttpClient
            {
                BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
                Timeout = TimeSpan.FromSeconds(effective)
            };
        }

        /// <summary>
        /// Only the status code is checked; a refused connection or a timeout throws from GetAsync
        /// instead of returning false.
        /// </summary>
        public async Task<bool> IsHealthyAsync()
        {
            var response = await _httpClient.GetAsync("health");
            return response.IsSuccessStatusCode;
        }

        public async Task<ProjectionEnvelopeDto> GetProjectionAsync(ProjectionRequestDto request)
        {
            var body = JsonConvert.SerializeObject(request);
            var content = new StringContent(body, Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync("ai/projection", content);
            // The body is read before the status check so the error path can put the service's
            // message into the exception.
            var responseText = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                var detail = responseText;
                try
                {
                    // Parsing is dynamic and fully guarded. A 400 with body
                    // {"error":"E","detail":"D"} gives "400: E: D". A non-JSON body, or one with
                    // no error field, keeps the raw text as the detail.
                    var err = JsonConvert.DeserializeObject<dynamic>(responseText);
                    if (err != null && err.error != null)
                        detail = (string)err.error + (err.detail != null ? ": " + (string)err.detail : "");
                }
                catch { }
                throw new HttpRequestException($"{(int)response.StatusCode}: {detail}");
            }

            return JsonConvert.DeserializeObject<ProjectionEnvelopeDto>(responseText);
        }

        /// <summary>
        /// Follows the same send, read and error path as GetProjectionAsync, but posts to ai/chat
        /// and maps the answer to ChatResponseDto.
        /// </summary>
        public async Task<ChatResponseDto> ChatAsync(ChatRequestDto request)
        {
            var body = JsonConvert.SerializeObject(request);
            var content = new StringContent(body, Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync("ai/chat", content);
            var responseText = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                var detail = responseText;
                try
                {
                    var err = JsonConvert.DeserializeObject<dynamic>(responseText);
                    if (err != null && err.error != null)
                        detail = (string)err.error + (err.detail != null ? ": " + (string)err.detail : "");
                }
                catch { }
                throw new HttpRequestException($"{(int)response.StatusCode}: {detail}");
            }

            return JsonConvert.DeserializeObject<ChatResponseDto>(responseText);
        }
    }

    /// <summary>
    /// Serialized in camelCase through JsonProperty. ForceRecalculate and MonthsBack are always
    /// sent, as false and 0 when they are not set.
    /// </summary>
    internal sealed class ProjectionRequestDto
    {
        [JsonProperty("companyId")]
        public string CompanyId { get; set; }

        [JsonProperty("period")]
        public string Period { get; set; }

        [JsonProperty("tenantDbPath")]
        public string TenantDbPath { get; set; }

        [JsonProperty("contextType")]
        public string ContextType { get; set; }

        [JsonProperty("promptVersion")]
        public string PromptVersion { get; set; }

        [JsonProperty("forceRecalculate")]
        public bool ForceRecalculate { get; set; }

        [JsonProperty("monthsBack")]
        public int MonthsBack { get; set; }
    }

    /// <summary>
    /// The body of POST ai/projection's answer. The projection object keeps the model schema's
    /// snake_case names (projection.itbis_payable_month_end, risk.level, insights.summary...).
    /// </summary>
    internal sealed class ProjectionEnvelopeDto
    {
        [JsonProperty("projection")]
        public JObject Projection { get; set; }

        [JsonProperty("fromCache")]
        public bool FromCache { get; set; }

        [JsonProperty("payloadHash")]
        public string PayloadHash { get; set; }

        /// <summary>itbisSales, itbisPurchases, withholdings, itbisPayableEstimated.</summary>
        [JsonProperty("deterministic")]
        public JObject Deterministic { get; set; }

        [JsonProperty("modelName")]
        public string ModelName { get; set; }

        /// <summary>
        /// Non-nullable, so it reads false when the service omits the field.
        /// </summary>
        [JsonProperty("schemaValidationOk")]
        public bool SchemaValidationOk { get; set; }

        [JsonProperty("schemaValidationResult")]
        public string SchemaValidationResult { get; set; }

        /// <summary>
        /// Typed as JToken rather than JObject, so it accepts an object, an array, a string or a
        /// null value.
        /// </summary>
        [JsonProperty("rawModelResponseJson")]
        public JToken RawModelResponseJson { get; set; }
    }

    internal sealed class ChatRequestDto
    {
        [JsonProperty("companyId")]
        public string CompanyId { get; set; }

        [JsonProperty("tenantDbPath")]
        public string TenantDbPath { get; set; }

        /// <summary>Null starts a new session; the answer carries the id to send next time.</summary>
        [JsonProperty("sessionId")]
        public string SessionId { get; set; }

        [JsonProperty("prompt")]
        public string Prompt { get; set; }

        [JsonProperty("period")]
        public string Period { get; set; }

        [JsonProperty("enableProcessHelp")]
        public bool EnableProcessHelp { get; set; }

        [JsonProperty("enableDbInsight")]
        public bool EnableDbInsight { get; set; }
    }

    internal sealed class ChatResponseDto
    {
        [JsonProperty("sessionId")]
        public string SessionId { get; set; }

        [JsonProperty("answer")]
        public string Answer { get; set; }

        /// <summary>A projection in the model schema, when the answer carries one.</summary>
        [JsonProperty("structured")]
        public JObject Structured { get; set; }

        [JsonProperty("schemaValidationOk")]
        public bool SchemaValidationOk { get; set; }

        [JsonProperty("schemaValidationResult")]
        public string SchemaValidationResult { get; set; }

        [JsonProperty("modelName")]
        public string ModelName { get; set; }

        /// <summary>
        /// Both token counts read 0 when the service leaves them out.
        /// </summary>
        [JsonProperty("tokensIn")]
        public int TokensIn { get; set; }

        [JsonProperty("tokensOut")]
        public int TokensOut { get; set; }
    }
}
