namespace VELSANOR;

/// <summary>
/// The outcome of one Lemon Squeezy licence call. FailureKind is None on success, and InstanceId is
/// empty when the answer named no instance.
/// </summary>
internal sealed class LemonSqueezyActivationResult
{
    public bool Success { get; init; }
    public LemonSqueezyFailureKind FailureKind { get; init; }
    public string Message { get; init; } = string.Empty;
    public string InstanceId { get; init; } = string.Empty;
}
