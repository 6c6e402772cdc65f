namespace cynotia.FileCopy.Services;

/// <summary>Schwere eines Diagnose-Befunds, aufsteigend (GetSummary listet Critical zuerst).</summary>
public enum IssueSeverity
{
    Info,
    Warning,
    Critical
}
