/*
 * Sends one prompt to a chat completions endpoint and returns the reply text, a JSON slice cut
 * from that text, and token usage with a cost estimate. Both public methods share one path:
 * settings are bound from the "Groq" configuration section, the body is serialized once, and then
 * a retry policy wraps a throttled POST, a status check and the response parse. A semaphore and
 * the last-call timestamp are shared by every call on the instance, so request starts are spaced
 * at least 350 ms apart.
 */
using System.Text;
using System.Text.Json;
using Polly;
using Polly.Retry;
using FentaZo.AI.Contracts;
using FentaZo.AI.Service;

internal sealed class GroqClient : IGroqClient
{
    private readonly ILogger<GroqClient> _logger;
    private readonly GroqOptions _options;
    private readonly AsyncRetryPolicy _retryPolicy;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Only guards reading and updating _lastCallAt; it is released before the HTTP send, so
    /// requests themselves can still overlap.
    /// </summary>
    private readonly SemaphoreSlim _rateLimiter = new(1, 1);
    private DateTimeOffset _lastCallAt = DateTimeOffset.MinValue;

    public string ModelName => _options.ModelName;

    public GroqClient(IConfiguration configuration, ILogger<GroqClient> logger)
    {
        _logger = logger;
        _options = new GroqOptions();
        configuration.GetSection("Groq").Bind(_options);
        // A key from configuration wins; GROQ_API_KEY is read only when that is null or
        // whitespace, and an empty result is rejected only at send time.
        _options.ApiKey = !string.IsNullOrWhiteSpace(_options.ApiKey)
            ? _options.ApiKey
            : Environment.GetEnvironmentVariable("GROQ_API_KEY") ?? string.Empty;
        // The configured timeout is clamped, so 120 becomes 60 seconds and 0 becomes 5.
        _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(Math.Clamp(_options.TimeoutSeconds, 5, 60)) };
        _httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _options.ApiKey);

        // Any exception is retried five times after the first attempt, waiting 500 ms × 2^n: 1 s,
        // 2 s, 4 s, 8 s, then 16 s.
        _retryPolicy = Policy
            .Handle<Exception>()
            .WaitAndRetryAsync(
                5,
                retryAttempt => TimeSpan.FromMilliseconds(500 * Math.Pow(2, retryAttempt)),
                (ex, timeSpan, retryCount, context) =>
                {
                    _logger.LogWarning("Groq API retry {RetryCount}/5 after {Seconds:F1}s: {Message}",
                        retryCount, timeSpan.TotalSeconds, ex.Message);
                });
    }

    /// <summary>Solicitud libre (chat). Devuelve el texto de respuesta del modelo.</summary>
    public Task<(string Json, string Text, LlmUsage Usage)> GetChatTextAsync(string prompt, CancellationToken ct)
    {
        return SendCoreAsync(prompt, ct);
    }

    /// <summary>Solicitud para proyecciones; el modelo debe responder JSON. Se devuelve Text (contenido) y Json (ParsedJson) compatible.</summary>
    public Task<(string Json, string Text, LlmUsage Usage)> GetProjectionJsonAsync(string prompt, CancellationToken ct)
    {
        return SendCoreAsync(prompt, ct);
    }

    private async Task<(string Json, string Text, LlmUsage Usage)> SendCoreAsync(string prompt, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(_options.ApiKey))
            throw new InvalidOperationException("Groq API key not configured. Set Groq:ApiKey in appsettings or GROQ_API_KEY environment variable.");

        // The body is built outside the retry block, so every attempt posts the same text; the
        // request message is recreated per attempt because an HttpRequestMessage cannot be sent
        // twice.
        var body = JsonSerializer.Serialize(new
        {
            model = _options.ModelName,
            temperature = _options.Temperature,
            messages = new[]
            {
                new { role = "system", content = "You are FENTAZO AI assistant." },
                new { role = "user", content = prompt }
            }
        });

        var promptLength = prompt.Length;
        _logger.LogInformation("Groq API call starting. Prompt length: {PromptLength} chars, Timeout: {Timeout}s",
            promptLength, _options.TimeoutSeconds);

        return await _retryPolicy.ExecuteAsync(async _ =>
        {
            await _rateLimiter.WaitAsync(ct);
            try
            {
                var now = DateTimeOffset.UtcNow;
                var delta = now - _lastCallAt;
                // If the previous call started 100 ms ago, this waits the remaining 250 ms; on the
                // first call _lastCallAt is MinValue, so there is no wait.
                if (delta < TimeSpan.FromMilliseconds(350))
                    await Task.Delay(TimeSpan.FromMilliseconds(350) - delta, ct);
                _lastCallAt = DateTimeOffset.UtcNow;
            }
            finally
            {
                _rateLimiter.Release();
            }

            var callStart = DateTimeOffset.UtcNow;
            using var request = new HttpRequestMessage(HttpMethod.Post, _options.ApiBaseUrl.TrimEnd('/') + "/chat/completions")
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json")
            };
            using var response = await _httpClient.SendAsync(request, ct);
            var callDuration = (DateTimeOffset.UtcNow - callStart).TotalSeconds;

            var payload = await response.Content.ReadAsStringAsync(ct);
            if (!response.IsSuccessStatusCode)
            {
                // Error bodies are logged, cut to 200 characters, before EnsureSuccessStatusCode
                // throws and hands the failure to the retry policy.
                _logger.LogWarning("Groq API error: {StatusCode} - {Body}", (int)response.StatusCode,
                    payload.Length > 200 ? payload.Substring(0, 200) : payload);
            }
            else
            {
                _logger.LogInformation("Groq API call completed in {Duration:F2}s. Status: {StatusCode}",
                    callDuration, (int)response.StatusCode);
            }
            response.EnsureSuccessStatusCode();

            using var doc = JsonDocument.Parse(payload);
            var root = doc.RootElement;
            // A missing choices array, message or content property throws and is retried like a
            // transport failure; null content becomes "{}".
            var choice = root.GetProperty("choices")[0];
            var message = choice.GetProperty("message");
            var content = message.GetProperty("content").GetString() ?? "{}";
            var usage = new LlmUsage();
            if (root.TryGetProperty("usage", out var usageEl))
            {
                usage.TokensIn = usageEl.TryGetProperty("prompt_tokens", out var p) ? p.GetInt32() : 0;
                usage.TokensOut = usageEl.TryGetProperty("completion_tokens", out var c) ? c.GetInt32() : 0;
            }
            // A flat rate per thousand total tokens: 800 in plus 200 out gives 1000 / 1000 ×
            // 0.00013 = 0.00013.
            usage.CostEstimate = (usage.TokensIn + usage.TokensOut) / 1000m * 0.00013m;

            var jsonOut = ExtractJson(content);
            return (jsonOut, content, usage);
        }, ct);
    }

    /// <summary>
    /// Takes the span from the first '{' to the last '}' inclusive, so 'Sure: {"a":1} ok' yields
    /// '{"a":1}', and text with no such pair yields "{}". The slice is not validated as JSON.
    /// </summary>
    private static string ExtractJson(string content)
    {
        var start = content.IndexOf('{');
        var end = content.LastIndexOf('}');
        return start >= 0 && end > start ? content[start..(end + 1)] : "{}";
    }
}
