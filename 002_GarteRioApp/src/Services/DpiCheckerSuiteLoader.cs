/*
 * Fetches the list of check hosts as JSON from a fixed URL and maps each entry to a DpiSuiteEntry,
 * filling null fields with defaults. Any exception, including a timeout or a cancellation, or a
 * null or empty list, makes LoadAsync return three built-in hosts instead. Callers therefore
 * always get a non-empty list and never see a network error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace GarteRio.App.Services;

public sealed record DpiSuiteEntry(string Id, string Provider, string Country, string Host);

/// <summary>
/// Загрузка списка узлов для проверки из открытого suite.v2.json.
/// При ошибке сети или пустом ответе — встроенный запасной список.
/// </summary>
public static class DpiCheckerSuiteLoader
{
    private const string SuiteUrl =
        "https://dpi-checkers.example/ru/tcp-16-20/suite.v2.json";

    /// <summary>
    /// A single shared client serves every call; once the 15-second timeout elapses the request
    /// throws, and the catch below turns that into the fallback list.
    /// </summary>
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(15),
    };

    public static async Task<IReadOnlyList<DpiSuiteEntry>> LoadAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // The cancellation token is passed through, but the bare catch below also swallows
            // OperationCanceledException, so a cancelled load still returns the fallback hosts.
            var payload = await HttpClient.GetFromJsonAsync<List<SuiteEntryDto>>(SuiteUrl, cancellationToken);
            if (payload is { Count: > 0 })
            {
                // Missing Id and Provider become empty strings, while a missing Country or Host
                // becomes "—", which matches the placeholder used in the fallback entries.
                return payload
                    .Select(e => new DpiSuiteEntry(
                        e.Id ?? string.Empty,
                        e.Provider ?? string.Empty,
                        e.Country ?? "—",
                        e.Host ?? "—"))
                    .ToList();
            }
        }
        catch
        {
            // Fallback below
        }

        return FallbackHosts();
    }

    private static IReadOnlyList<DpiSuiteEntry> FallbackHosts() =>
    [
        new("cloudflare", "Cloudflare", "—", "www.cloudflare.com"),
        new("digitalocean", "DigitalOcean", "USA", "speed.nyc3.digitalocean.com"),
        new("google", "Google", "USA", "www.google.com"),
    ];

    /// <summary>
    /// The DTO binds the lower-case JSON keys id, provider, country and host; absent keys leave
    /// properties null.
    /// </summary>
    private sealed class SuiteEntryDto
    {
        [JsonPropertyName("id")]
        public string? Id { get; set; }

        [JsonPropertyName("provider")]
        public string? Provider { get; set; }

        [JsonPropertyName("country")]
        public string? Country { get; set; }

        [JsonPropertyName("host")]
        public string? Host { get; set; }
    }
}
