namespace GardeLia.ContractScan;

/// <summary>
/// A quality flag LeaseRail raised on a field or on the whole document.
/// </summary>
public sealed record ScanFlag(string Code, string Message, string? FieldName);

/// <summary>
/// A single extracted fact. <see cref="RawText"/> is the reviewer's anchor back to the source text.
/// </summary>
public sealed record ScanField(
    string Name,
    string? Value,
    string? RawText,
    ScanConfidence Confidence);
