/*
 * Derives a 64-character lowercase hex SHA-256 key from the compact web-style JSON of the payload,
 * joined by '|' with the company, period and prompt version, so a change in any of these inputs
 * yields a different key.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FentaZo.AI.Contracts;

namespace FentaZo.AI.Services;

public sealed class PayloadHashService : IPayloadHashService
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false,
    };

    public string Compute(FiscalAggregatePayload payload, string companyId, string period, string promptVersion)
    {
        var payloadJson = JsonSerializer.Serialize(payload, JsonOptions);
        var canonical = $"{payloadJson}|{companyId}|{period}|{promptVersion}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical))).ToLowerInvariant();
    }
}
