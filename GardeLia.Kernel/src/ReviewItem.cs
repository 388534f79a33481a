using System.Linq;

namespace GardeLia.Kernel;

// One row in the review queue. Carries the source draft; Total sums its debits.
public sealed record ReviewItem(
	long Id,
	string EntityId,
	JournalDraft Draft,
	ReviewState State,
	DateTime CreatedUtc,
	DateTime? ResolvedUtc,
	long? PostedJournalId,
	string? Note)
{
	/// <summary>
	/// Sums debits only, starting from Fils.Zero, so a draft with no lines totals zero; credits
	/// never enter the figure.
	/// </summary>
	public Fils Total => Draft.Lines.Aggregate(Fils.Zero, (a, l) => a + l.Debit);
}
