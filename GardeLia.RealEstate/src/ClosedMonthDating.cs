using System.Globalization;
using GardeLia.Kernel;

namespace GardeLia.RealEstate;

/// <summary>
/// Which month a posting is recorded in when the month its date falls inside is closed.
/// </summary>
/// <remarks>
/// A posting that falls due in a CLOSED month still has to book somewhere. Rather than
/// refusing and asking for the period to be reopened, it is recorded on the first day of
/// the next open month and keeps the date it fell due as its document date. The
/// date-to-month resolution is a pure function over a lock test, so it can be unit-tested
/// without a books database.
/// </remarks>
public static class ClosedMonthDating
{
    /// <summary>Why a posting is dated into an open month rather than its own - one sentence, the receipt's.</summary>
    public const string Why =
        "A closed month takes nothing new, so what fell due in it is recorded in the first open month; " +
        "each keeps the date it fell due as its document date.";

    /// <summary>
    /// The date a posting is recorded on: its own date where its month is open, otherwise
    /// the first day of the next open month.
    /// </summary>
    /// <param name="isClosed">
    /// Whether a month is closed, by the books' posting-period key / "yyyy-MM". A delegate
    /// rather than the file, so the resolution is a pure function the engine unit tests can
    /// drive without a books database.
    /// </param>
    public static DateOnly DateFor(Func<string, bool> isClosed, DateOnly due)
    {
        // An open month keeps the exact due date; only closed months move to the first of a later
        // month.
        if (!isClosed(PostingEngine.PeriodKeyOf(due)))
        {
            return due;
        }
        // Starts from the first of the due month so AddMonths never clips a day, e.g. 31 January
        // never becomes 28 February.
        var month = new DateOnly(due.Year, due.Month, 1);
        // Steps past every consecutive closed month; with closed March and April, a 15 March
        // posting lands on 1 May. It loops without end if every later month reports closed.
        do
        {
            month = month.AddMonths(1);
        }
        while (isClosed(PostingEngine.PeriodKeyOf(month)));
        return month;
    }

    /// <summary>The memoised lock test over a books file - one read per month per resolve.</summary>
    public static Func<string, bool> LocksOf(BooksFile books, string entityId)
    {
        // The cache lives in the returned closure, so it lasts one Apply call and may go stale if
        // a lock changes during that call.
        var known = new Dictionary<string, bool>(StringComparer.Ordinal);
        return period =>
        {
            if (!known.TryGetValue(period, out var closed))
            {
                closed = known[period] = books.IsPeriodLocked(entityId, period);
            }
            return closed;
        };
    }

    /// <summary>
    /// Dates each draft and reports what moved. A draft in an open month comes through
    /// unchanged, by reference.
    /// </summary>
    public static (List<JournalDraft> Drafts, List<RedatedPosting> Moved) Apply(
        BooksFile books, string entityId, IEnumerable<JournalDraft> drafts)
    {
        var locked = LocksOf(books, entityId);
        var dated = new List<JournalDraft>();
        var moved = new List<RedatedPosting>();
        foreach (var draft in drafts)
        {
            // The closure is shared across drafts, so many drafts in one month cost one lock read.
            var datedOn = DateFor(locked, draft.PostingDate);
            if (datedOn == draft.PostingDate)
            {
                dated.Add(draft);
                continue;
            }
            dated.Add(draft with { PostingDate = datedOn });
            // The record keeps the original date as DueOn so the sentence can name the month it
            // fell due in.
            moved.Add(new RedatedPosting(draft.DocNo, draft.SourceType, draft.PostingDate, datedOn));
        }
        return (dated, moved);
    }

    /// <summary>
    /// One sentence naming what closed, what it held and what was done with it. Empty when
    /// nothing moved - a receipt states NOTHING when the invariant holds.
    /// </summary>
    public static string Sentence(IReadOnlyList<RedatedPosting> moved)
    {
        // Returns the empty string, not Why, so a receipt adds no wording when nothing moved.
        if (moved.Count == 0)
        {
            return "";
        }
        var fragments = new List<string>();
        // One sentence fragment per landing date, ordered by that date, listing every closed month
        // that fed it.
        foreach (var group in moved.GroupBy(m => m.DatedOn).OrderBy(g => g.Key))
        {
            var months = group.Select(m => PostingEngine.PeriodKeyOf(m.DueOn)).Distinct(StringComparer.Ordinal)
                .OrderBy(k => k, StringComparer.Ordinal).Select(PostingEngine.MonthName).ToList();
            // Month names drop the year only when all moves in the group share one year, e.g.
            // "March's" rather than "March 2024's".
            var oneYear = group.Select(m => m.DueOn.Year).Distinct().Count() == 1;
            var ordered = group.OrderBy(m => Order(m.SourceType)).ThenBy(m => m.DueOn).ThenBy(m => m.DocNo, StringComparer.Ordinal).ToList();
            var plain = ordered.Select(m => Name(m, oneYear)).ToList();
            // When two postings render the same plain name, the doc number is appended so each
            // stays distinguishable; names already equal to the doc number are not doubled.
            var names = ordered.Select((m, i) =>
                plain.Count(n => n == plain[i]) > 1 && plain[i] != m.DocNo ? $"{plain[i]} ({m.DocNo})" : plain[i]).ToList();
            var several = names.Count > 1;
            fragments.Add($"{Words.And(months)} {(months.Count == 1 ? "is" : "are")} closed (you closed {(months.Count == 1 ? "it" : "them")}), " +
                $"so {Words.And(names)} {(several ? "are" : "is")} dated {group.Key.ToString("d MMMM yyyy", CultureInfo.InvariantCulture)}, the first open month.");
        }
        // Why is appended once after all fragments, not repeated per landing date.
        return string.Join(" ", fragments) + " " + Why;
    }

    // What a bill raises before what it recognises before what it straight-lines, with
    // the flows following. Cosmetic order only.
    private static int Order(string sourceType) => sourceType switch
    {
        "rent_invoice" => 0,
        "rent_recognition" => 1,
        "straight_lining" => 2,
        _ => 3,
    };

    /// <summary>
    /// Kinds that can recur within a month carry their doc number; unknown kinds fall back to the
    /// doc number alone.
    /// </summary>
    private static string Name(RedatedPosting m, bool oneYear)
    {
        var month = m.DueOn.ToString(oneYear ? "MMMM" : "MMMM yyyy", CultureInfo.InvariantCulture) + "'s";
        return m.SourceType switch
        {
            "rent_recognition" => month + " rent recognition",
            "straight_lining" => month + " straight-lining",
            "deferred_release" => $"{month} charge release ({m.DocNo})",
            "depreciation" => $"{month} depreciation ({m.DocNo})",
            "prepayment_release" => $"{month} prepayment release ({m.DocNo})",
            _ => m.DocNo,
        };
    }

    /// <summary>A listing said in prose.</summary>
    private static class Words
    {
        /// <summary>
        /// Joins with commas and a final "and" without an Oxford comma, e.g. "A, B and C".
        /// </summary>
        public static string And(IReadOnlyList<string> items) => items.Count switch
        {
            0 => "",
            1 => items[0],
            _ => string.Join(", ", items.Take(items.Count - 1)) + " and " + items[^1]
        };
    }
}

/// <summary>A posting recorded in an open month rather than the closed month it fell due in.</summary>
/// <param name="DocNo">The draft, for the attribution that names it.</param>
/// <param name="SourceType">The kind of posting - rent, rent recognition, a straight-lining, a flow's release.</param>
/// <param name="DueOn">The date it fell due, which is the only date it can usefully name.</param>
/// <param name="DatedOn">The date it was recorded on - in an open month.</param>
public sealed record RedatedPosting(string DocNo, string SourceType, DateOnly DueOn, DateOnly DatedOn);
