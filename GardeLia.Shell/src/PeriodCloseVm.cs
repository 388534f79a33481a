using System.Globalization;
using GardeLia.Kernel;

namespace GardeLia.Shell;

/// <summary>
/// Closing months, as the books-open panel uses it. The dates the person deals in are month
/// ends, because a month closes whole: the pick is the last month to close, and the close
/// reaches back to the first open month so nothing in between is left open.
/// </summary>
/// <remarks>
/// The open run is every month from the month of the first posting (or the last ended month
/// when nothing is posted) through the last month that has ended, less the months already closed.
/// </remarks>
public sealed class PeriodCloseVm
{
    public const string Title = "Close months";
    public const string PickLabel = "Close every open month up to the end of";
    public const string CloseAction = "Close months";
    public const string LockAction = "Lock";
    public const string CancelAction = "Cancel";

    public const string Explainer =
        "Closing a month locks it for good: nothing dated in it can be posted or reversed, and there is no reopen. "
        + "A month closes only when the books balance. Bank money not yet given to a property stays in the Unallocated bucket, and the close names it. "
        + "A correction to a closed month is a reversal dated in an open month.";

    readonly BooksFile _books;
    readonly string _entityId;
    readonly DateOnly _today;
    readonly DisplayFormat _format;
    readonly string _currency;

    public PeriodCloseVm(BooksFile books, string entityId, DateOnly today, DisplayFormat format)
    {
        _books = books;
        _entityId = entityId;
        _today = today;
        _format = format;
        // An entity missing from the books falls back to "AED" for money text.
        _currency = books.GetEntities().FirstOrDefault(e => e.Id == entityId)?.BaseCurrency ?? "AED";
        // Starts on the oldest open month end, the smallest close possible.
        Chosen = Choices.Count == 0 ? null : Choices[0];
    }

    /// <summary>The months already closed.</summary>
    public IReadOnlyList<string> Locked => _books.GetLockedPeriods(_entityId);

    /// <summary>The first month a close can run back to.</summary>
    DateOnly FirstMonth
    {
        get
        {
            var lastEnded = LastEndedMonth;
            var earliest = _books.EarliestPostingDate(_entityId);
            var first = earliest is { } d ? new DateOnly(d.Year, d.Month, 1) : lastEnded;
            // Capped at the last ended month, so a first posting dated in the current or a later
            // month still leaves that month as the only choice.
            return first < lastEnded ? first : lastEnded;
        }
    }

    /// <summary>The first day of the last month that has ended today.</summary>
    DateOnly LastEndedMonth
    {
        get
        {
            var month = new DateOnly(_today.Year, _today.Month, 1);
            // Example: on 31 March March has ended, so March 1 is returned; on 30 March it is
            // February 1.
            return EndOf(month) <= _today ? month : month.AddMonths(-1);
        }
    }

    /// <summary>The last day of the month the date falls in.</summary>
    public static DateOnly EndOf(DateOnly month)
    {
        var first = new DateOnly(month.Year, month.Month, 1);
        return first.AddMonths(1).AddDays(-1);
    }

    /// <summary>Every open month end from the first month to the last month that has ended, oldest first.</summary>
    public IReadOnlyList<DateOnly> Choices
    {
        get
        {
            // Locked periods are matched as keys from PeriodKeyOf, compared ordinally.
            var closed = Locked.ToHashSet(StringComparer.Ordinal);
            var first = FirstMonth;
            var last = LastEndedMonth;
            var months = new List<DateOnly>();
            // Closed months in the middle are skipped, so a run can have gaps and still offer
            // later months.
            for (var m = first; m <= last; m = m.AddMonths(1))
                if (!closed.Contains(PostingEngine.PeriodKeyOf(m)))
                    months.Add(EndOf(m));
            return months;
        }
    }

    /// <summary>A pick as the person reads it: the date locked, with the month it locks named.</summary>
    public string ChoiceText(DateOnly monthEnd) =>
        $"{_format.Date(monthEnd)} ({PostingEngine.MonthName(PostingEngine.PeriodKeyOf(monthEnd))})";

    /// <summary>The month end the picker has been set to close up to, null when every month is shut.</summary>
    public DateOnly? Chosen { get; set; }

    /// <summary>
    /// One line on where the books stand: how far the unbroken run of closed months reaches,
    /// and any closed months beyond it.
    /// </summary>
    public string Status
    {
        get
        {
            var closed = Locked;
            if (closed.Count == 0)
                return "No month is closed yet.";
            var closedEnds = closed.ToHashSet(StringComparer.Ordinal);
            // Walk from the earlier of the first month and the first closed month.
            var through = FirstMonth;
            // Assumes the first locked key is the earliest and parses as "yyyy-MM"; a locked month
            // before the first posting still starts the walk.
            var firstClosed = DateOnly.ParseExact($"{closed[0]}-01", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None);
            if (firstClosed < through)
                through = firstClosed;
            DateOnly? closedTo = null;
            // Stops at the first open month; closedTo stays null when the starting month itself is
            // open.
            for (var m = through; closedEnds.Contains(PostingEngine.PeriodKeyOf(m)); m = m.AddMonths(1))
                closedTo = EndOf(m);
            // Keys after the unbroken run are listed separately, compared as ordinal text, which
            // orders "yyyy-MM" keys by date.
            var skipped = closed.Where(k => closedTo is not { } t || string.CompareOrdinal(k, PostingEngine.PeriodKeyOf(t)) > 0).ToList();
            var head = closedTo is { } to ? $"Closed to {_format.Date(to)}." : "The first month is still open.";
            return skipped.Count == 0
                ? head
                : $"{head} Also closed: {string.Join(", ", skipped.Select(PostingEngine.MonthName))}.";
        }
    }

    /// <summary>Every month the next close would lock, oldest first.</summary>
    public IReadOnlyList<string> MonthsToLock()
    {
        if (Chosen is not { } chosen)
            return Array.Empty<string>();
        var key = PostingEngine.PeriodKeyOf(chosen);
        // Only open months are counted, so a close to a late pick still takes every earlier open
        // month with it.
        return Choices.Select(PostingEngine.PeriodKeyOf).Where(k => string.CompareOrdinal(k, key) <= 0).ToList();
    }

    /// <summary>The question the close waits on, stated outright: which months locking means.</summary>
    public string? Confirmation { get; private set; }

    /// <summary>The books' refusal to the close last asked for, or to the last one made.</summary>
    public string? Problem { get; private set; }

    /// <summary>A gentle confirmation to show after a close or a cancel.</summary>
    public string? Notice { get; set; }

    /// <summary>The question a close of these months pauses on.</summary>
    public static string Question(IReadOnlyList<string> months)
    {
        var range = months.Count == 1 ? PostingEngine.MonthName(months[0])
            : $"{PostingEngine.MonthName(months[0])} to {PostingEngine.MonthName(months[^1])}";
        return $"Lock {range}? This cannot be undone.";
    }

    /// <summary>Checks the pick against the books, posting nothing. True when there is something to close and the books agree.</summary>
    public bool Ask()
    {
        ClearQuestion();
        var months = MonthsToLock();
        if (months.Count == 0)
        {
            // Reached when nothing is picked or every month has ended closed.
            Problem = "Pick the month to close up to. Every month that has ended is already closed.";
            return false;
        }
        var refusal = FirstRefusal(months);
        if (refusal is not null)
        {
            Problem = refusal;
            return false;
        }
        // The confirmation names the Unallocated balance before locking, not only after.
        Confirmation = Question(months) + UnallocatedSuffix(_books.UnallocatedBalance(_entityId));
        return true;
    }

    /// <summary>The note a close with this pool balance owes the owner, null when the balance is zero.</summary>
    public string? UnallocatedNotice(Fils unallocated) =>
        unallocated.IsZero
            ? null
            : $"{Money(unallocated)} of pooled bank money is in the Unallocated bucket, not yet given to a property. "
              + "It stays unallocated after the close; allocate it in Banking once its property is known.";

    string UnallocatedSuffix(Fils unallocated) =>
        UnallocatedNotice(unallocated) is { } note ? " " + note : "";

    /// <summary>Puts the confirmation away, locking nothing.</summary>
    public void Cancel()
    {
        ClearQuestion();
        Notice = "Nothing was closed.";
    }

    /// <summary>
    /// Locks every month from the first open one through the pick. Nothing is locked when the
    /// books refuse; a close that stops partway says which months closed.
    /// </summary>
    public bool Lock()
    {
        // The question and any old problem are cleared, but an old Notice stays until a new result
        // replaces it.
        Confirmation = null;
        Problem = null;
        var months = MonthsToLock();
        if (months.Count == 0)
        {
            Problem = "Pick the month to close up to.";
            return false;
        }
        // Balance is checked again for every month before any month is locked, so a refusal locks
        // nothing.
        var refusal = FirstRefusal(months);
        if (refusal is not null)
        {
            Problem = refusal;
            return false;
        }
        var engine = new PostingEngine(_books);
        var closed = 0;
        var unallocated = Fils.Zero;
        foreach (var month in months)
        {
            try
            {
                // Only the last month's returned Unallocated balance is reported.
                unallocated = engine.ClosePeriod(_entityId, month);
                closed++;
            }
            catch (PostingException ex)
            {
                // Months close one by one in oldest-first order, so a failure leaves those before
                // it closed; the message names them.
                Problem = $"{(closed == 0 ? "Nothing was closed. " : $"{Range(months.Take(closed).ToList())} closed, then it stopped. ")}{PostingEngine.MonthName(month)} could not close: {ex.Message}.";
                // The pick resets to the oldest still-open month so the next click cannot skip
                // past what failed.
                Chosen = Choices.Count == 0 ? null : Choices[0];
                // Returns true when some months closed even though the run stopped.
                return closed > 0;
            }
        }
        Notice = $"{Range(months)} {(months.Count == 1 ? "is" : "are")} closed. {Status}{UnallocatedSuffix(unallocated)}";
        Chosen = Choices.Count == 0 ? null : Choices[0];
        return true;
    }

    void ClearQuestion()
    {
        Confirmation = null;
        Problem = null;
        Notice = null;
    }

    static string Range(IReadOnlyList<string> months) =>
        months.Count == 1 ? PostingEngine.MonthName(months[0]) : $"{PostingEngine.MonthName(months[0])} to {PostingEngine.MonthName(months[^1])}";

    /// <summary>The books' own refusal for any of the months a close to this pick would lock, or null when every one closes.</summary>
    string? FirstRefusal(IReadOnlyList<string> months)
    {
        foreach (var month in months)
        {
            var monthEnd = EndOf(DateOnly.ParseExact($"{month}-01", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None));
            // Totals run up to the month end, so an imbalance in any earlier month also blocks
            // this one.
            var (debit, credit) = _books.PostedTotals(_entityId, monthEnd);
            var refusal = Refusal(PostingEngine.MonthName(month), monthEnd, debit, credit, Money, _format.Date);
            if (refusal is not null)
                return refusal;
        }
        return null;
    }

    string Money(Fils f) => _format.Money(f, _currency);

    /// <summary>
    /// The books' refusal to the close, or null when the debits and credits posted up to the
    /// month end agree and the month can close. Totals that differ are named, with a pointer to
    /// the trial balance for finding the difference.
    /// </summary>
    public static string? Refusal(
        string month,
        DateOnly monthEnd,
        Fils debit,
        Fils credit,
        Func<Fils, string> money,
        Func<DateOnly, string> date)
    {
        // Equal totals are the only test; a month with no postings, both zero, closes.
        if (debit == credit)
            return null;
        return $"Nothing was closed. {month} cannot close: the books do not balance at {date(monthEnd)} "
               + $"(debits {money(debit)}, credits {money(credit)}). Find the entry that does not balance on the "
               + "trial balance, then close again.";
    }
}
