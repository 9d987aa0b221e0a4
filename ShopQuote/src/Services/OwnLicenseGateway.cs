using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using ShopQuote.Core.Licensing;

namespace ShopQuote.Services;

/// <summary>
/// The license server over JSON: POST v1/activate {licenseKey, fingerprint} answers
/// {instanceId, activationFile}; v1/deactivate and v1/recheck take {licenseKey, fingerprint,
/// instanceId} too. A refusal is a non-success status with {error}. The server's address is the
/// client's BaseAddress, else the SHOPQUOTE_LICENSE_SERVER environment variable.
/// </summary>
public sealed class OwnLicenseGateway : ILicenseGateway
{
    public const string ServerVariable = "SHOPQUOTE_LICENSE_SERVER";

    private readonly HttpClient _http;

    public OwnLicenseGateway(HttpClient http)
    {
        _http = http;
        var server = Environment.GetEnvironmentVariable(ServerVariable)?.Trim().TrimEnd('/');
        // Only an http(s) address counts; on Unix a bare "/" would otherwise parse as a file path.
        if (_http.BaseAddress is null && Uri.TryCreate(server + "/", UriKind.Absolute, out var address)
            && (address.Scheme == Uri.UriSchemeHttp || address.Scheme == Uri.UriSchemeHttps))
        {
            _http.BaseAddress = address;
        }
    }

    public Task<SeatResult> ActivateAsync(string licenseKey, string fingerprintHash, CancellationToken cancellationToken = default) =>
        PostAsync("v1/activate", new { licenseKey, fingerprint = fingerprintHash }, "", cancellationToken);

    public Task<SeatResult> DeactivateAsync(string licenseKey, string fingerprintHash, string instanceId, CancellationToken cancellationToken = default) =>
        PostAsync("v1/deactivate", new { licenseKey, fingerprint = fingerprintHash, instanceId }, instanceId, cancellationToken);

    public Task<SeatResult> RecheckAsync(string licenseKey, string fingerprintHash, string instanceId, CancellationToken cancellationToken = default) =>
        PostAsync("v1/recheck", new { licenseKey, fingerprint = fingerprintHash, instanceId }, instanceId, cancellationToken);

    /// <summary>No answer (no address, timeout, connection failure, unreadable reply) is
    /// Unreachable; only a reply carrying an error message is Rejected.</summary>
    private async Task<SeatResult> PostAsync(string path, object body, string instanceId, CancellationToken cancellationToken)
    {
        if (_http.BaseAddress is null)
        {
            return SeatResult.Unreachable(
                $"Could not reach the license server: no server is set ({ServerVariable}).");
        }

        try
        {
            using var response = await _http.PostAsJsonAsync(path, body, cancellationToken);
            using var reply = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            var root = reply.RootElement;
            if (!response.IsSuccessStatusCode)
            {
                return root.TryGetProperty("error", out var error) && error.GetString() is { Length: > 0 } message
                    ? SeatResult.Rejected(message)
                    : SeatResult.Unreachable($"The license server did not answer properly ({(int)response.StatusCode}).");
            }

            if (root.TryGetProperty("instanceId", out var id) && id.GetString() is { Length: > 0 } given)
            {
                instanceId = given;
            }

            // The activation file may come as its JSON text or as the JSON object itself.
            var file = root.TryGetProperty("activationFile", out var f)
                ? f.ValueKind == JsonValueKind.String ? f.GetString() : f.GetRawText()
                : null;
            return instanceId.Length > 0
                ? SeatResult.Ok(instanceId, file)
                : SeatResult.Unreachable("The license server's answer could not be read.");
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        {
            return SeatResult.Unreachable(
                $"Could not reach the license server at {_http.BaseAddress}. Check this PC's connection and try again.");
        }
    }
}
