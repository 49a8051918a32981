/*
 * Wraps three POSTs to the licence server (activate, validate and refresh) around one helper that
 * sends the body as JSON to the configured server URL plus a path and returns the parsed answer,
 * or null for a 404. Each public method turns that answer into its own result record: the ok field
 * is read as a required boolean, while the other fields are read leniently and become null when
 * they are absent or of the wrong kind. An exception anywhere in that path, such as a timeout, a
 * failing status, a non-JSON body or a missing ok, ends in the method's catch.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Licensing;

internal sealed record LicenseResult(bool Ok, string? Status, DateTimeOffset? ExpiresAt, string? Message);

internal sealed record ActivationRecord(bool Ok, string? Token, DateTimeOffset? ExpiresAt, string? Message);

/// <summary>
/// Online licence calls against the licence server. A refused or failed call gives a not-ok
/// result with a message rather than a throw.
/// </summary>
internal sealed class LicenseClient
{
    /// <summary>
    /// One client for the instance, with a 20-second timeout; a timeout surfaces as an exception
    /// that the callers' catch blocks handle like any other failure.
    /// </summary>
    private readonly HttpClient httpClient = new() { Timeout = TimeSpan.FromSeconds(20) };

    public async Task<AuthResult> ActivateAsync(string licenseKey, string requestCode)
    {
        try
        {
            // A 404 is turned into an exception here so that it ends as a not-ok result carrying
            // this message; a missing ok property also throws and ends the same way.
            JsonElement answer = await PostAsync("/v1/activate", new { licenseKey, requestCode }) ?? throw new InvalidOperationException("The licence server knows no such licence.");
            return new AuthResult(answer.GetProperty("ok").GetBoolean(), Text(answer, "token"), Text(answer, "checkoutUrl"), Text(answer, "message"));
        }
        catch (Exception error) { return new AuthResult(false, null, null, error.Message); }
    }

    public async Task<LicenseResult> ValidateLicenseAsync(string token)
    {
        try
        {
            JsonElement answer = await PostAsync("/v1/validate", new { token }) ?? throw new InvalidOperationException("The licence server knows no such licence.");
            return new LicenseResult(answer.GetProperty("ok").GetBoolean(), Text(answer, "status"), Expiry(answer), Text(answer, "message"));
        }
        catch (Exception error) { return new LicenseResult(false, null, null, error.Message); }
    }

    /// <summary>
    /// Null where the server holds no activation for the request code.
    /// </summary>
    public async Task<ActivationRecord?> RefreshActivationAsync(string requestCode)
    {
        try
        {
            JsonElement? answer = await PostAsync("/v1/refresh", new { requestCode });
            // Here a 404 gives null instead of a not-ok record, while any other failure, including
            // a missing ok, still gives a not-ok record with the exception message.
            return answer is JsonElement found ? new ActivationRecord(found.GetProperty("ok").GetBoolean(), Text(found, "token"), Expiry(found), Text(found, "message")) : null;
        }
        catch (Exception error) { return new ActivationRecord(false, null, null, error.Message); }
    }

    /// <summary>
    /// Null for a 404; any other failing status throws.
    /// </summary>
    private async Task<JsonElement?> PostAsync(string path, object body)
    {
        using HttpResponseMessage response = await httpClient.PostAsJsonAsync(LicenseConfig.LicenseServerUrl + path, body);
        // Checked before EnsureSuccessStatusCode, because that call would otherwise throw for a
        // 404 as well.
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        response.EnsureSuccessStatusCode();
        // A body that is not JSON throws here. Any JSON value is accepted, so an answer that is
        // not an object fails later, at GetProperty.
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// Only a JSON string counts: a missing property, a null or a number all give null, so
    /// {"token": 5} yields null.
    /// </summary>
    private static string? Text(JsonElement answer, string name) =>
        answer.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// A string that is not a valid date gives null, but a non-string value such as a number makes
    /// TryGetDateTimeOffset throw, and the caller's catch turns that into a not-ok result.
    /// </summary>
    private static DateTimeOffset? Expiry(JsonElement answer) =>
        answer.TryGetProperty("expiresAt", out JsonElement value) && value.TryGetDateTimeOffset(out DateTimeOffset expires) ? expires : null;
}
