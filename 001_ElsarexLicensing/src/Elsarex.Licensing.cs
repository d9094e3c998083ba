using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Elsarex.Licensing;

/// <summary>One computer seat on a licence: its identifier, its name, and
/// when it was seated. The identifier is what deactivation references; the
/// name and the date are what a person recognises — a
/// "B8F8E02620D4AA253956851BF6884246963F656B" alone tells nobody anything.</summary>
public sealed record Computer(string Id, string? Name, DateTimeOffset Since);

/// <summary>Why an activation failed; None when it succeeded.</summary>
public enum ActivationError
{
    None,
    Network,
    Server,
    UnknownKey,
    Revoked,
    Expired,
    BadKey,
    Limit
}

/// <summary>The server's answer to an activation. One shape on both
/// paths: the token and the names a computer needs on success, and, when
/// the seat limit is reached, the computers already seated so the user can
/// pick one to free.</summary>
public sealed record ActivationResult(
    ActivationError Error,
    string? Token = null,
    string? Email = null,
    string? Plan = null,
    int Max = 0,
    IReadOnlyList<Computer>? Computers = null)
{
    /// <summary>Accepted — a token arrived.</summary>
    public bool Ok => Error == ActivationError.None;
}

/// <summary>Talks the Elsarex licence protocol to the licence server:
/// activate and deactivate.</summary>
public sealed class LicenseClient : IDisposable
{
    private readonly HttpClient _http;

    /// <summary>Creates a client against the given base address.</summary>
    public LicenseClient(Uri server, string userAgent, TimeSpan? timeout = null)
    {
        // Without a timeout argument a request waits at most 15 seconds.
        _http = new HttpClient { BaseAddress = server, Timeout = timeout ?? TimeSpan.FromSeconds(15) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
    }

    /// <summary>Exchanges a licence key for a token. When the seat limit is
    /// reached the result carries the computers already seated so the user can
    /// name one to deactivate. Network failure and malformed responses are
    /// values, never throws.</summary>
    public async Task<ActivationResult> ActivateAsync(
        string key, string machine, string? computerName, string version,
        CancellationToken cancel = default)
    {
        try
        {
            using var response = await _http.PostAsJsonAsync(
                "v1/activate", new { key, machine, computerName, version }, cancel)
                .ConfigureAwait(false);
            using var body = await ReadAsync(response, cancel).ConfigureAwait(false);
            var root = body?.RootElement;
            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                // A missing "license" leaves a default element of kind Undefined, which Text reads
                // as null. Email and Plan are optional while the token is not.
                var license = root?.TryGetProperty("license", out var licenceElement) == true
                    ? licenceElement : default;
                var token = root?.TryGetProperty("token", out var tokenElement) == true
                    ? tokenElement.GetString() : null;
                // A 200 without a string token counts as a server fault, never as success.
                return token is null
                    ? new ActivationResult(ActivationError.Server)
                    : new ActivationResult(ActivationError.None, token,
                        Text(license, "email"), Text(license, "plan"));
            }

            // root is null when the body was empty or not JSON. error then stays null and the
            // status falls through to Server.
            var error = root is { } r ? Text(r, "error") : null;
            return (response.StatusCode, error) switch
            {
                (System.Net.HttpStatusCode.NotFound, "unknown_key") =>
                    new ActivationResult(ActivationError.UnknownKey),
                (System.Net.HttpStatusCode.Forbidden, "revoked") =>
                    new ActivationResult(ActivationError.Revoked),
                (System.Net.HttpStatusCode.Forbidden, "expired") =>
                    new ActivationResult(ActivationError.Expired),
                (System.Net.HttpStatusCode.BadRequest, "bad_key" or "bad_machine" or "missing_key") =>
                    new ActivationResult(ActivationError.BadKey),
                (System.Net.HttpStatusCode.Conflict, "limit_reached") =>
                    new ActivationResult(ActivationError.Limit,
                        Max: root!.Value.TryGetProperty("max", out var max) ? max.GetInt32() : 0,
                        Computers: Computers(root!.Value)),
                _ => new ActivationResult(ActivationError.Server),
            };
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            return new ActivationResult(ActivationError.Network);
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException or KeyNotFoundException)
        {
            return new ActivationResult(ActivationError.Server);
        }
    }

    /// <summary>Frees this computer's seat. Reports whether the server
    /// confirmed; null when it could not be reached, so the caller can say
    /// "try again" rather than a false promise.</summary>
    public async Task<bool?> DeactivateAsync(
        string key, string machine, string activation,
        CancellationToken cancel = default)
    {
        try
        {
            using var response = await _http.PostAsJsonAsync(
                "v1/deactivate", new { key, machine, activation }, cancel)
                .ConfigureAwait(false);
            using var body = await ReadAsync(response, cancel).ConfigureAwait(false);
            // A 404 means the server answered that nothing was freed, hence false. Any other
            // non-OK status is treated like no answer, hence null.
            return response.StatusCode == System.Net.HttpStatusCode.OK
                ? body is { } b && b.RootElement.TryGetProperty("freed", out var freed) && freed.GetBoolean()
                : response.StatusCode == System.Net.HttpStatusCode.NotFound ? false : null;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or OperationCanceledException or JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    public void Dispose() => _http.Dispose();

    private static async Task<JsonDocument?> ReadAsync(HttpResponseMessage response, CancellationToken cancel)
    {
        try
        {
            // An empty or non-JSON body makes ParseAsync throw JsonException, which becomes null.
            // Callers must then rely on the status code alone.
            var stream = await response.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false);
            return await JsonDocument.ParseAsync(stream, cancellationToken: cancel).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Only a string-valued property counts. A number, null or missing property yields null instead
    /// of throwing, and so does a non-object element such as Undefined.
    /// </summary>
    private static string? Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object
        && element.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private static IReadOnlyList<Computer> Computers(JsonElement root)
    {
        if (!root.TryGetProperty("computers", out var values) || values.ValueKind != JsonValueKind.Array)
        {
            // A missing or non-array "computers" yields an empty list, never null.
            return new List<Computer>();
        }
        return values.EnumerateArray().Select(c => new Computer(
            Text(c, "id") ?? "",
            Text(c, "name"),
            DateTimeOffset.FromUnixTimeSeconds(c.TryGetProperty("since", out var since) ? since.GetInt64() : 0))).ToList();
    }
}

/// <summary>
/// The one shape of a Elsarex licence key: `CAPT-` plus four 4-character
/// groups over an alphabet of unambiguous characters.
/// </summary>
public static partial class LicenseKeyFormat
{
    /// <summary>Uppercases, trims and substitutes, so `capt-`, stray spaces
    /// and the glyph confusions buyers produce read as the key they mean;
    /// null for anything that is not the shape. I, L and O are taken as the
    /// 1 and 0 they resemble — the alphabet has room, and a key must not die
    /// of a lower case.</summary>
    public static string? Normalize(string? input)
    {
        if (input is null)
        {
            return null;
        }
        var key = input.Trim().ToUpperInvariant()
            .Replace('O', '0').Replace('I', '1').Replace('L', '1');
        return Shape().IsMatch(key) ? key : null;
    }

    /// <summary>
    /// The group alphabet leaves out I, L, O and U. The substitutions above therefore never turn a
    /// typed character into one the pattern rejects; a typed U still fails.
    /// </summary>
    [GeneratedRegex("^CAPT-[0-9A-HJKMNP-TV-Z]{4}-[0-9A-HJKMNP-TV-Z]{4}-[0-9A-HJKMNP-TV-Z]{4}-[0-9A-HJKMNP-TV-Z]{4}$")]
    private static partial Regex Shape();
}
