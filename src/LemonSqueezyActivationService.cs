/*
 * Sends each licence call as a POST to ApiBaseAddress plus the endpoint name, then turns the HTTP
 * status and JSON answer into a LemonSqueezyActivationResult. Transport failures and the listed
 * statuses become Unavailable before the body is read as JSON. A 4xx status or a false answer
 * member becomes Rejected, using the answer's error text when there is any. Activate and validate
 * also record the licence's activation limit and remaining count in static properties shared by
 * every caller, and a success carries the instance id when the answer has one.
 */
using System.Net.Http;
using System.Text.Json;

namespace VELSANOR;

/// <summary>
/// Speaks Lemon Squeezy's License API: activate, validate and deactivate, each a form-urlencoded
/// POST answered with JSON. A false answer or any other 4xx status is Rejected; no connection, a timeout,
/// 407, 408, 429 or a 5xx status is Unavailable.
/// </summary>
internal static class LemonSqueezyActivationService
{
    /// <summary>
    /// One client serves every call; when the 20-second timeout runs out, the call ends with
    /// TaskCanceledException, which is reported as Unavailable.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// Settable so that a test can point the service at a local stand-in.
    /// </summary>
    internal static Uri ApiBaseAddress { get; set; } = new("https://api.lemonsqueezy.com/v1/licenses/");

    /// <summary>
    /// Set by each successful activate or validate; the remaining count is the limit less the
    /// usage, and both are null when the licence has no limit.
    /// </summary>
    public static int? LastActivationLimit { get; private set; }

    /// <summary>
    /// For example, a limit of 5 with a usage of 2 gives 3; an answer with no usage field counts
    /// usage as 0.
    /// </summary>
    public static int? LastRemainingActivations { get; private set; }

    public static Task<LemonSqueezyActivationResult> ActivateAsync(string licenseKey, string instanceName)
    {
        // Activation sends an instance name and expects "activated" to be true; the instance id in
        // the result is the kind of id that ValidateAsync and DeactivateAsync take.
        return PostAsync(
            "activate",
            "activated",
            new Dictionary<string, string> { ["license_key"] = licenseKey, ["instance_name"] = instanceName },
            "The licence was activated on this computer.",
            recordsActivationCounts: true);
    }

    public static Task<LemonSqueezyActivationResult> ValidateAsync(string licenseKey, string instanceId)
    {
        return PostAsync(
            "validate",
            "valid",
            new Dictionary<string, string> { ["license_key"] = licenseKey, ["instance_id"] = instanceId },
            "The licence is valid on this computer.",
            recordsActivationCounts: true);
    }

    public static Task<LemonSqueezyActivationResult> DeactivateAsync(string licenseKey, string instanceId)
    {
        // Deactivation leaves the last recorded limit and remaining count as they were.
        return PostAsync(
            "deactivate",
            "deactivated",
            new Dictionary<string, string> { ["license_key"] = licenseKey, ["instance_id"] = instanceId },
            "The licence was deactivated on this computer.",
            recordsActivationCounts: false);
    }

    private static async Task<LemonSqueezyActivationResult> PostAsync(
        string endpoint,
        string answerMember,
        Dictionary<string, string> fields,
        string successMessage,
        bool recordsActivationCounts)
    {
        string body;
        int status;
        try
        {
            // The Uri constructor resolves the endpoint against the base, and because the base
            // ends in a slash, "activate" is appended after "licenses/" rather than replacing it.
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(ApiBaseAddress, endpoint))
            {
                Content = new FormUrlEncodedContent(fields)
            };
            request.Headers.Accept.ParseAdd("application/json");

            using var response = await Client.SendAsync(request);
            status = (int)response.StatusCode;
            // The body is read whatever the status, because a refusal also carries JSON with an
            // error member.
            body = await response.Content.ReadAsStringAsync();
        }
        catch (HttpRequestException exception)
        {
            return Unavailable("Lemon Squeezy could not be reached. " + exception.Message);
        }
        catch (TaskCanceledException)
        {
            return Unavailable("Lemon Squeezy did not answer in time.");
        }

        // Checked before parsing, so these statuses count as Unavailable whatever the body says:
        // 503 and 429 both end here.
        if (status >= 500 || status is 407 or 408 or 429)
        {
            return Unavailable($"Lemon Squeezy is unavailable (status {status}).");
        }

        JsonElement answer;
        try
        {
            using var document = JsonDocument.Parse(body);
            // Clone keeps the root usable after the document is disposed at the end of this block.
            answer = document.RootElement.Clone();
        }
        catch (JsonException)
        {
            // Only a refusal is certain here: an unreadable success answer is not taken as one.
            return status >= 400
                ? Rejected($"Lemon Squeezy refused the request (status {status}).")
                : Unavailable("Lemon Squeezy sent an answer that could not be read.");
        }

        // A 200 answer whose member is false, missing or not a boolean is a refusal too, not a
        // success.
        if (status >= 400 || !IsTrue(answer, answerMember))
        {
            var error = GetString(answer, "error");
            return Rejected(string.IsNullOrWhiteSpace(error)
                ? $"Lemon Squeezy refused the request (status {status})."
                : error);
        }

        if (recordsActivationCounts && answer.TryGetProperty("license_key", out var licenseKey))
        {
            LastActivationLimit = GetInt(licenseKey, "activation_limit");
            // A limit of 3 with a usage of 1 leaves 2 remaining; a null limit makes the remaining
            // count null as well.
            LastRemainingActivations = LastActivationLimit - (GetInt(licenseKey, "activation_usage") ?? 0);
        }

        // A missing instance object or id gives an empty InstanceId rather than null.
        var instanceId = answer.TryGetProperty("instance", out var instance) ? GetString(instance, "id") : null;

        return new LemonSqueezyActivationResult
        {
            Success = true,
            FailureKind = LemonSqueezyFailureKind.None,
            Message = successMessage,
            InstanceId = instanceId ?? string.Empty
        };
    }

    private static bool IsTrue(JsonElement element, string name)
    {
        return element.ValueKind == JsonValueKind.Object &&
               element.TryGetProperty(name, out var value) &&
               value.ValueKind == JsonValueKind.True;
    }

    private static string? GetString(JsonElement element, string name)
    {
        return element.ValueKind == JsonValueKind.Object &&
               element.TryGetProperty(name, out var value) &&
               value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }

    /// <summary>
    /// Only whole numbers that fit in an int count, so 2.5 or "3" as a string gives null.
    /// </summary>
    private static int? GetInt(JsonElement element, string name)
    {
        return element.ValueKind == JsonValueKind.Object &&
               element.TryGetProperty(name, out var value) &&
               value.ValueKind == JsonValueKind.Number &&
               value.TryGetInt32(out var number)
            ? number
            : null;
    }

    private static LemonSqueezyActivationResult Rejected(string message)
    {
        return new LemonSqueezyActivationResult { FailureKind = LemonSqueezyFailureKind.Rejected, Message = message };
    }

    private static LemonSqueezyActivationResult Unavailable(string message)
    {
        return new LemonSqueezyActivationResult { FailureKind = LemonSqueezyFailureKind.Unavailable, Message = message };
    }
}
