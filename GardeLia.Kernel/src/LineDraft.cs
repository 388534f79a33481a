namespace GardeLia.Kernel;

/// <summary>
/// A line as submitted by a caller before validation.
/// EntityId is per-line — a journal can span entities.
/// </summary>
public sealed record LineDraft(
    string EntityId,
    string AccountCode,
    string PropertyId,
    Fils Debit,
    Fils Credit,
    string Description,
    string? TaxCode = null,
    string? Emirate = null);
