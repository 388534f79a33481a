using GardeLia.Kernel;

namespace GardeLia.Shell;

/// <summary>
/// The year-end close surface ("Close the year"), reached from Year End. It closes
/// the year ending at the month the entity's financial year ends: every profit and
/// loss account goes to nil and the movement becomes retained earnings
/// (PostingEngine.YearCloseDraft, which CloseYear records as closing work). No money
/// moves. The page lists the month ends a year ends on, newest first, back to the
/// earliest posting. Closing locks nothing - the confirmation says to also close the
/// year's months. A year with nothing to close says that, rather than implying there
/// is more to do.
/// </summary>
public sealed class YearCloseVm
{
    public const string Title = "Close the year";
    public const string PickLabel = "Close the year ending";
    public const string CloseAction = "Close the year";
    public const string PostAction = "Post the close";
    public const string CancelAction = "Cancel";

    public const string Explainer =
        "Closing the year posts one journal dated at the year end: every profit and loss account goes " +
        "to nil and the year's result moves to retained earnings. It posts when you confirm it, not through " +
        "the review queue, and it can be reversed like any journal. It locks nothing: close the year's months " +
        "below as well, so nothing more is dated into it.";

    private readonly BooksFile _books;
    private readonly string _entityId;
    private readonly DateOnly _today;
    private readonly DisplayFormat _format;
    private readonly string _currency;
    private readonly int _endMonth;

    /// <summary>Today bounds the month ends offered; it is handed in.</summary>
    public YearCloseVm(BooksFile books, string entityId, DateOnly today, DisplayFormat format)
    {
        _books = books;
        _entityId = entityId;
        _today = today;
        _format = format;
        // Falls back to "AED" when the entity is missing or has no base currency, so money text
        // always carries a currency.
        _currency = books.GetEntities().FirstOrDefault(e => e.Id == entityId)?.BaseCurrency ?? "AED";
        _endMonth = FinancialYear.EndMonthOf(books, entityId);
        // The most recent year end is the sensible one to close.
        Chosen = Choices.Count > 0 ? Choices[0] : null;
    }

    /// <summary>
    /// The month ends a year ends on (month = the year end from FinancialYear), most
    /// recent first, from the newest month that has ended back to the month of the
    /// earliest posting - there are no journals before it. A 31 December year lists
    /// December month ends.
    /// </summary>
    public IReadOnlyList<DateOnly> Choices
    {
        get
        {
            // Compared as first-of-month dates so the loop below steps whole months; only the
            // month of each is used.
            var thisMonthStart = new DateOnly(_today.Year, _today.Month, 1);
            // The newest month considered: this month once its last day has come,
            // otherwise the month before.
            var newest = PeriodCloseVm.EndOf(thisMonthStart) <= _today ? thisMonthStart : thisMonthStart.AddMonths(-1);
            var earliest = _books.EarliestPostingDate(_entityId);
            // With no postings the range is the newest month alone, so the list holds at most one
            // entry, and none unless that month is the year-end month.
            var earliestMonth = earliest.HasValue
                ? new DateOnly(earliest.Value.Year, earliest.Value.Month, 1)
                : newest;
            var list = new List<DateOnly>();
            // Walks backwards, so the list comes out newest first; Chosen takes index 0 as the
            // most recent year end.
            for (var m = newest; m >= earliestMonth; m = m.AddMonths(-1))
            {
                // Stores the month's last day, not its first, because the close journal is dated
                // at the year end.
                if (m.Month == _endMonth) list.Add(PeriodCloseVm.EndOf(m));
            }
            return list;
        }
    }

    /// <summary>When no year end can be selected, why; null otherwise.</summary>
    public string? NothingToChoose => Choices.Count > 0
        ? null
        : "No financial year has ended yet: the first ends on " +
          _format.Date(FinancialYear.YearContaining(
              _books.EarliestPostingDate(_entityId) ?? _today, _endMonth).To) +
          ". The year end is set under Financial year above.";

    /// <summary>The text for a choice row: the date, and the month it is the year end of.</summary>
    public string ChoiceText(DateOnly monthEnd) =>
        _format.Date(monthEnd) + " (" + PostingEngine.MonthName(PostingEngine.PeriodKeyOf(monthEnd)) + ")";

    /// <summary>The chosen month end; null only when there is nothing to choose.</summary>
    public DateOnly? Chosen { get; set; }

    public string? Confirmation { get; private set; }
    public string? Problem { get; private set; }
    public string? Notice { get; private set; }

    private string DocNo(DateOnly yearEnd)
    {
        // Ordinal comparison: document numbers differing only in case count as distinct.
        var used = _books.GetJournalSources().Select(j => j.DocNo).ToHashSet(StringComparer.Ordinal);
        // E.g. a year ending 31 March 2025 gives CLOSE-2025; if that exists, CLOSE-2025-2, then
        // -3, and so on.
        var baseNo = $"CLOSE-{yearEnd:yyyy}";
        if (!used.Contains(baseNo)) return baseNo;
        // Ends at the first free suffix; the used set is finite, so a free one is always reached.
        for (var i = 2; ; i++)
        {
            var candidate = $"{baseNo}-{i}";
            if (!used.Contains(candidate)) return candidate;
        }
    }

    /// <summary>
    /// The draft for the chosen year end, or the reason there is none. A locked month
    /// at the year end draws the specific closed-month message, not the generic one.
    /// </summary>
    private (JournalDraft? Draft, string? Problem) Build()
    {
        // With nothing to choose, the page's own reason is reused so both messages agree.
        if (Chosen is not { } at) return (null, NothingToChoose ?? "Pick the year end to close at.");
        var period = PostingEngine.PeriodKeyOf(at);
        // Checked before drafting so a locked year-end month shows the closed-month wording rather
        // than an engine error.
        if (_books.IsPeriodLocked(_entityId, period))
        {
            return (null, "Nothing was posted. " + PostingEngine.ClosedMonthRefusal(_books, _entityId, period));
        }
        var engine = new PostingEngine(_books);
        try
        {
            // A null draft means every profit and loss account is already nil; that is not an
            // error.
            var draft = engine.YearCloseDraft(_entityId, at, "3100", DocNo(at));
            return draft is null
                ? (null, "Nothing to close: every profit and loss account is already nil at " + _format.Date(at) + ".")
                : (draft, null);
        }
        catch (PostingException e)
        {
            return (null, "Nothing was posted: " + e.Message);
        }
    }

    /// <summary>The year's result wording from the close journal's closing line.</summary>
    private string Result(JournalDraft d)
    {
        // Relies on the closing line being last in the draft; a credit there is read as a profit,
        // otherwise the debit as a loss.
        var last = d.Lines[^1];
        return last.Credit.Value > 0 ? "a profit of " + Money(last.Credit) : "a loss of " + Money(last.Debit);
    }

    /// <summary>Asks for confirmation; posts nothing. False, with a reason, when there is nothing to close or it cannot post.</summary>
    public bool Ask()
    {
        Confirmation = null;
        Notice = null;
        // Rebuilt on each call so the check reflects the ledger and Chosen as they stand now.
        var (draft, problem) = Build();
        Problem = problem;
        if (draft is null) return false;
        // Every line but the closing one is a profit and loss account, e.g. 5 lines gives 4
        // accounts.
        var accounts = draft.Lines.Count - 1;
        Confirmation =
            $"Post {draft.DocNo} dated {_format.Date(draft.PostingDate)}? {Words.Count(accounts, "profit and loss account")} " +
            $"go{(accounts == 1 ? "es" : "")} to nil and {Result(draft)} moves to retained earnings.";
        return true;
    }

    public void Cancel()
    {
        Confirmation = null;
        Problem = null;
        Notice = "Nothing was posted.";
    }

    /// <summary>
    /// Re-derives the draft and posts it through CloseYear, which records the entity's
    /// closing work. False - nothing posted - when the month there is locked, the close
    /// has nothing to do, or the ledger refuses (the refusal shows on this page).
    /// </summary>
    public bool Post()
    {
        Confirmation = null;
        // Re-derived rather than reusing the draft from Ask, so a month locked or a posting made
        // since confirmation is caught before posting.
        var (draft, problem) = Build();
        Problem = problem;
        if (draft is null) return false;
        try
        {
            // CloseYear builds its own journal from the date, account and document number; the
            // draft here only supplies those and the result wording.
            var id = new PostingEngine(_books).CloseYear(_entityId, draft.PostingDate, "3100", draft.DocNo);
            // CloseYear can still find nothing to close if the ledger changed between Build and
            // posting; that case reports nil, not a failure.
            Notice = id is { } posted
                ? $"Posted as journal #{posted}, {draft.DocNo}: the profit and loss accounts are nil at {_format.Date(draft.PostingDate)} " +
                  $"and {Result(draft)} is in retained earnings. To undo it, reverse the journal."
                : "Nothing to close: every profit and loss account is already nil at " + _format.Date(draft.PostingDate) + ".";
            // True only when a journal was actually posted.
            return id is not null;
        }
        catch (PostingException e)
        {
            Problem = "Nothing was posted: " + e.Message;
            return false;
        }
    }

    private string Money(Fils f) => _format.Money(f, _currency);
}
