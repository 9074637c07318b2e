using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using RhinoLaminateDesigner.Models;

namespace RhinoLaminateDesigner.Services;

/// <summary>
/// Calls Keygen's licensing API over HTTPS for the configured account. A network or HTTP failure
/// comes back as a failed result with a message, never as an exception; only a key that Keygen
/// itself rejects is a definitive failure.
/// </summary>
internal static class KeygenLicenseClient
{
    private const string MediaType = "application/vnd.api+json";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Without a fingerprint the key is checked before activation, so a licence that only lacks a
    /// machine on this computer counts as valid; with one, only Keygen's "valid" does.
    /// </summary>
    public static async Task<KeygenLicenseValidationResult> ValidateLicenseKeyAsync(
        LicensingConfig config,
        string licenseKey,
        string? fingerprint,
        CancellationToken cancellationToken)
    {
        var scope = new JsonObject();
        if (fingerprint is not null)
            scope["fingerprint"] = fingerprint;
        if (!string.IsNullOrWhiteSpace(config.KeygenProductId))
            scope["product"] = config.KeygenProductId;
        var body = new JsonObject { ["meta"] = new JsonObject { ["key"] = licenseKey, ["scope"] = scope } };

        var (response, error) = await SendAsync(config, "licenses/actions/validate-key", body, null, cancellationToken).ConfigureAwait(false);
        if (response is null)
            return new(false, error, null, null);

        var meta = response["meta"];
        var code = (string?)meta?["code"];
        var license = response["data"];
        var valid = (bool?)meta?["valid"] == true
            || fingerprint is null && code is "NO_MACHINE" or "NO_MACHINES" or "FINGERPRINT_SCOPE_REQUIRED";
        DateTimeOffset? expires = DateTimeOffset.TryParse(
            (string?)license?["attributes"]?["expiry"], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var expiry)
            ? expiry
            : null;
        return new(
            valid,
            $"Licence key {(string?)meta?["detail"] ?? "could not be validated"}.",
            (string?)license?["id"],
            code,
            expires,
            DefinitiveFailure: !valid && code is not null);
    }

    public static async Task<KeygenMachineActivationResult> ActivateMachineAsync(
        LicensingConfig config,
        string licenseKey,
        string licenseId,
        string fingerprint,
        CancellationToken cancellationToken)
    {
        var body = new JsonObject
        {
            ["data"] = new JsonObject
            {
                ["type"] = "machines",
                ["attributes"] = new JsonObject { ["fingerprint"] = fingerprint },
                ["relationships"] = new JsonObject
                {
                    ["license"] = new JsonObject { ["data"] = new JsonObject { ["type"] = "licenses", ["id"] = licenseId } }
                }
            }
        };

        var (response, error) = await SendAsync(config, "machines", body, licenseKey, cancellationToken).ConfigureAwait(false);
        var machineId = (string?)response?["data"]?["id"];
        return machineId is null
            ? new(false, response is null ? error : "Keygen did not return a machine ID.", null)
            : new(true, "Machine activated.", machineId);
    }

    /// <summary>
    /// Posts a JSON:API body; a licence key, when given, authorises the request. Returns the parsed
    /// answer, or null and a message when the server cannot be reached or refuses the request.
    /// Cancellation by the caller still throws.
    /// </summary>
    private static async Task<(JsonNode? Response, string Error)> SendAsync(
        LicensingConfig config,
        string path,
        JsonObject body,
        string? licenseKey,
        CancellationToken cancellationToken)
    {
        try
        {
            var uri = $"https://api.keygen.sh/v1/accounts/{Uri.EscapeDataString(config.KeygenAccountId)}/{path}";
            using var request = new HttpRequestMessage(HttpMethod.Post, uri)
            {
                Content = new StringContent(body.ToJsonString(), Encoding.UTF8, MediaType)
            };
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(MediaType));
            if (licenseKey is not null)
                request.Headers.Authorization = new AuthenticationHeaderValue("License", licenseKey);

            using var response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return response.IsSuccessStatusCode
                ? (JsonNode.Parse(json), string.Empty)
                : (null, $"The licensing server refused the request ({(int)response.StatusCode} {response.ReasonPhrase}).");
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            return (null, $"The licence request failed: {exception.Message}");
        }
    }
}
