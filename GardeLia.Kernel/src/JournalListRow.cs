namespace GardeLia.Kernel;

/// <summary>One row of the General Ledger's journal list.</summary>
/// <remarks>
/// <para>◆ <b>Decision:</b> the row carries no description or dimension lines, for the same reason <see cref="RegisterRow"/> carries none — they are a second blocking operation per row, and the sheet's columns are the posting's own. Interrogate shows a whole entry.</para>
/// </remarks>
/// <param name="Id">The entry's row id — the handle everything behind the list moves by.</param>
/// <param name="DocNo">The entry's document number.</param>
/// <param name="PostingDate">The date posted against.</param>
/// <param name="SourceType">What posted it — manual, depreciation, funding, and so on (the <c>journals.source_type</c> vocabulary).</param>
/// <param name="Description">The entry's narrative.</param>
/// <param name="Counterparty">The counterparty's name, or absent.</param>
/// <param name="PostedBy">The entry's <c>posted_by</c>, as posted.</param>
/// <param name="Amount">The entry's total debit — a balanced entry's amount against an account being folded.</param>
/// <param name="Lines">How many postings the entry has.</param>
/// <param name="Reversed">Whether the entry is <c>posted</c> against a <c>reversed</c> parent. It still appears: immutability means reversed entries stay visible.</param>
public sealed record JournalListRow(
    long Id,
    string DocNo,
    DateOnly PostingDate,
    string SourceType,
    string Description,
    string? Counterparty,
    string PostedBy,
    Fils Amount,
    int Lines,
    bool Reversed);
