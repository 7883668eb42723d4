namespace VELSANOR;

/// <summary>
/// A saved online activation; text members start empty rather than null.
/// </summary>
internal sealed class LicenseActivation
{
    public string LicenseKey { get; init; } = string.Empty;
    public string InstanceId { get; init; } = string.Empty;
    public string InstanceName { get; init; } = string.Empty;
}
