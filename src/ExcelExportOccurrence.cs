namespace VELSANOR;

/// <summary>
/// One dated occurrence of an event within a report period, as exported to Excel and printed.
/// Years and StartYear are null when unknown, and Note starts empty rather than null.
/// </summary>
internal sealed class ExcelExportOccurrence
{
    public DateTime Date { get; init; }
    public string Name { get; init; } = string.Empty;
    public string EventType { get; init; } = string.Empty;
    public int? Years { get; init; }
    public int? StartYear { get; init; }
    public string Note { get; init; } = string.Empty;
}
