namespace GardeLia.Kernel;

// A posted batch of lines. Immutable; a reversal points back at the journal
// it reverses.
public sealed record PostedJournal(
    long Id,
    string DocNo,
    DateOnly DocDate,
    DateOnly PostingDate,
    string SourceType,
    string SourceDocumentId,
    string? Description,
    DateTime CreatedUtc,
    bool IsReversal,
    long? ReversesJournalId,
    IReadOnlyList<PostedLine> Lines,
    string? PostedBy = null,
    string? Counterparty = null);
