using System.Globalization;
using GardeLia.Kernel;

namespace GardeLia.RealEstate;

/// <summary>
/// One posting the run proposes for a lease, of a given kind, as a journal draft.
/// </summary>
public sealed record CatchUpProposal(string LeaseId, CatchUpKind Kind, JournalDraft Draft);

/// <summary>
/// A posting the run singled out, with its document number, its posting date and the reason.
/// </summary>
public sealed record CatchUpSkip(string LeaseId, string DocNo, DateOnly PostingDate, string Reason);

/// <summary>
/// What one run of a month's postings decided: what it would post, how many postings were
/// already in the books or the review queue, and whatever it declined to post with the reason.
/// A rejected posting comes back on every run until it is approved.
/// </summary>
public sealed record CatchUpResult(DateOnly UpTo, bool BeyondToday,
    IReadOnlyList<CatchUpProposal> Proposed, int AlreadyHandled,
    IReadOnlyList<CatchUpSkip> ReproposedAfterRejection,
    IReadOnlyList<RedatedPosting> Redated,
    IReadOnlyList<CatchUpSkip> Refused)
{
    /// <summary>
    /// Counts only proposals of the given kind; postings already handled, rejected or refused are
    /// not included.
    /// </summary>
    public int Count(CatchUpKind kind) => Proposed.Count(p => p.Kind == kind);

    public string CountsInWords()
    {
        var parts = new List<string>();
        // Adds nothing for a kind with no proposals, so the summary never mentions zero counts.
        void add(CatchUpKind k, string one, string many)
        {
            var n = Count(k);
            if (n > 0) parts.Add($"{n} {(n == 1 ? one : many)}");
        }
        // The order of these calls fixes the order in which kinds appear in the summary.
        add(CatchUpKind.RentInvoice, "rent cheque invoiced", "rent cheques invoiced");
        add(CatchUpKind.Recognition, "month of rent recognised", "months of rent recognised");
        add(CatchUpKind.StraightLining, "straight-lining entry", "straight-lining entries");
        add(CatchUpKind.ChargeInvoice, "charge invoiced", "charges invoiced");
        add(CatchUpKind.ChargeRelease, "month of a deferred charge released", "months of deferred charges released");
        add(CatchUpKind.Depreciation, "month of depreciation or amortisation", "months of depreciation or amortisation");
        add(CatchUpKind.PrepaymentRelease, "month of a prepayment released", "months of prepayments released");
        // Two parts join as "a and b"; three as "a, b and c", with no comma before "and".
        return parts.Count switch
        {
            0 => "",
            1 => parts[0],
            _ => string.Join(", ", parts.Take(parts.Count - 1)) + " and " + parts[^1]
        };
    }

    /// <summary>
    /// The sentence a person reads once a run has finished. The next step is to confirm the
    /// postings in the review queue.
    /// </summary>
    public string Message
    {
        get
        {
            // Invariant culture and a fixed pattern keep the date the same on every machine, for
            // example 2025-03-31.
            var to = UpTo.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var what = Proposed.Count == 0
                ? "Nothing was due up to " + to + " that is not already in the books or the review queue."
                : $"{Proposed.Count} {(Proposed.Count == 1 ? "posting" : "postings")} up to {to} went to the review queue: " +
                  CountsInWords() + ". Nothing is posted until you confirm them there.";
            var notes = new List<string>();
            if (Redated.Count > 0) notes.Add(ClosedMonthDating.Sentence(Redated));
            // Rejected postings are counted within the proposals, so the pronoun follows the total
            // proposed, not the rejected count.
            if (ReproposedAfterRejection.Count > 0)
                notes.Add($"{ReproposedAfterRejection.Count} of {(Proposed.Count == 1 ? "it" : "them")} you rejected before, and {(ReproposedAfterRejection.Count == 1 ? "it is" : "they are")} proposed again: " +
                          string.Join(", ", ReproposedAfterRejection.Select(s => s.DocNo)) +
                          ". A rejected posting comes back on every run until it is approved.");
            // Each refused posting is written as its document number and reason, ending in a full
            // stop, separated by single spaces.
            if (Refused.Count > 0)
                notes.Add($"{Refused.Count} could not be worked out: " +
                          string.Join(" ", Refused.Select(s => $"{s.DocNo}: {s.Reason}.")));
            if (BeyondToday) notes.Add(to + " is after today, so this proposed postings dated in the future.");
            // Notes follow the main sentence in a fixed order: redated, reproposed, refused, then
            // future-dated.
            return notes.Count == 0 ? what : what + " " + string.Join(" ", notes);
        }
    }
}
