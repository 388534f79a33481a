namespace GardeLia.Kernel;

/// <summary>
/// A journal as submitted for posting. DocDate and PostingDate are distinct.
/// </summary>
public sealed record JournalDraft(
    string DocNo,
    DateOnly DocDate,
    DateOnly PostingDate,
    string SourceType,
    string SourceDocumentId,
    string Description,
    IReadOnlyList<LineDraft> Lines,
    string? CounterpartyName = null);
