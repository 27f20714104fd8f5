using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace Nordaren;

/// <summary>
/// The Nordaren service: where it is, the one client every call goes through, and the browser for
/// its pages.
/// </summary>
internal static class Net
{
    /// <summary>Settable, so a test can point every call at a stand-in on 127.0.0.1.</summary>
    public static string Service { get; set; } = "https://nordaren.example";

    /// <summary>One client for the app's life, so connections to the service are reused.</summary>
    public static HttpClient Http { get; } = new();

    /// <summary>A request for a path on the service, such as "/api/tts", carrying the key when there is one.</summary>
    public static HttpRequestMessage Request(HttpMethod method, string path, string? key)
    {
        var request = new HttpRequestMessage(method, Service + path);
        if (key is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        return request;
    }

    /// <summary>
    /// The service's own words for a refusal, from a body such as {"error": "That key has
    /// expired."}, or null when the body says nothing of the kind.
    /// </summary>
    public static string? ErrorIn(string body)
    {
        try
        {
            using var json = JsonDocument.Parse(body);
            return json.RootElement.ValueKind == JsonValueKind.Object
                && json.RootElement.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String
                ? error.GetString() : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Opens a page in the person's default browser.</summary>
    public static void OpenInBrowser(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
}
