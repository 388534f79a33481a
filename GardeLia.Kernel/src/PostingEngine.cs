namespace GardeLia.Kernel;

/// <summary>
/// Validates and appends journals. Book-agnostic: one engine instance per books file.
/// The "deterministic gate" of the design: every journal is refused unless it balances,
/// per entity and overall, dimensions resolve, and posting rules hold.
/// </summary>
public sealed class PostingEngine
{
    private readonly BooksFile _books;
    private readonly Func<DateTime> _now;
    private readonly Func<string> _user;

    /// <summary>
    /// Clock and user are injectable so tests can fix the stamp; by default the stamp is UTC now
    /// and the lock's current user.
    /// </summary>
    public PostingEngine(BooksFile books, Func<DateTime>? clock = null, Func<string>? user = null)
    {
        _books = books;
        _now   = clock ?? (() => DateTime.UtcNow);
        _user  = user  ?? (() => BooksLock.ThisUser);
    }

    /// <summary>
    /// The accounting period a book date falls in, as the key the books and the lock key on.
    /// One place derives it, so the engine's check and the read model's report ask the
    /// books the same question in the same form. A journal dated in May 2026 is in period
    /// "2026-05" no matter when it is posted: closing May means nothing dated in May is
    /// posted again, on time or a year later.
    /// </summary>
    public static string PeriodKeyOf(DateOnly postingDate) => postingDate.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Takes a "yyyy-MM" key, e.g. "2026-05" gives "May 2026", always in invariant-culture English.
    /// </summary>
    public static string MonthName(string periodKey) =>
        DateOnly.ParseExact(periodKey + "-01", "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
            .ToString("MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The one sentence a closed month answers with, everywhere. It names the first
    /// OPEN period after the closed one; asking for that period would be refused too
    /// when a run of months is closed, so it walks forward until it finds one that is
    /// open.
    /// </summary>
    public static string ClosedMonthRefusal(BooksFile books, string entityId, string periodKey)
    {
        // The walk starts one month after the closed one, so the named month is never the closed
        // month itself.
        var d = DateOnly.ParseExact(periodKey + "-01", "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture);
        do d = d.AddMonths(1); while (books.IsPeriodLocked(entityId, PeriodKeyOf(d)));
        return $"{MonthName(periodKey)} is a closed period: nothing dated in it can be posted or reversed, and it cannot be " +
               $"reopened. Date this in an open month, {MonthName(PeriodKeyOf(d))} or later; a correction to a closed month " +
               "is a reversal dated in an open month.";
    }

    /// <summary>
    /// Why a draft would not post, in the words the refusal gives, or <c>null</c> when it
    /// would. A check for callers who ask the question themselves, so a refusal they communicate
    /// in its own context can be told apart from a programming error:
    /// <c>Post</c> throws the same message as an exception, which is right where there is no
    /// context to answer in and wrong where there is.
    /// </summary>
    public string? RefusalOf(JournalDraft draft)
    {
        // Uses the same flags as Post, so a null here means Post would pass validation at this
        // moment.
        try { Validate(draft, allowReservedUnallocatedExempt: true); return null; }
        catch (PostingException e) { return e.Message; }
    }

    public long Post(JournalDraft draft)
    {
        // Validation runs before the append, so a refused draft leaves nothing behind in the
        // books.
        Validate(draft, allowReservedUnallocatedExempt: true);
        return _books.AppendJournal(draft, false, null, _now(), _user());
    }

    /// <summary>
    /// Correct by reversing: mirror every line, post as a reversal of the original. Dated in
    /// the open period at hand (books are dated, not stamped to "today").
    /// </summary>
    public long Reverse(long journalId, DateOnly postingDate, string reason)
    {
        var original = _books.GetJournal(journalId) ?? throw new PostingException($"journal {journalId} not found");
        // Only originals can be reversed; a correction to a reversal is made by posting the
        // original again.
        if (original.IsReversal) throw new PostingException("cannot reverse a reversal");

        // Every line keeps its entity, account, property and tax fields and only swaps sides, so
        // the mirror balances exactly as the original did.
        var lines = original.Lines
            .Select(l => new LineDraft(l.EntityId, l.AccountCode, l.PropertyId,         // reversal hits the SAME property
                Debit: l.Credit, Credit: l.Debit,                                        // sides swapped
                Description: $"REVERSAL: {l.Description}",
                TaxCode: l.TaxCode, Emirate: l.Emirate))
            .ToList();

        // The reversal is dated by the caller, so a closed month of the original does not block
        // it; the date given must still be in an open month.
        var draft = new JournalDraft(
            DocNo: $"REV-{original.DocNo}",
            PostingDate: postingDate,
            DocDate: postingDate,
            SourceType: "reversal",
            SourceDocumentId: original.DocNo,
            Description: $"Reversal of {original.DocNo}: {reason}",
            Lines: lines,
            CounterpartyName: original.Counterparty);

        // The reversal passes the full gate, so a property or account that is gone since the
        // original refuses it.
        Validate(draft, allowReservedUnallocatedExempt: true);
        return _books.AppendJournal(draft, isReversal: true, reverses: journalId, _now(), _user());
    }

    /// <summary>
    /// Lock a period once the books balance at its last day, and return the unallocated
    /// balance that is locked in with it.
    /// The caller supplies balanced end-of-period adjusting journals first.
    /// </summary>
    public Fils ClosePeriod(string entityId, string periodKey)
    {
        // Closing twice is refused instead of ignored, so a repeat close cannot pass without
        // notice.
        if (_books.IsPeriodLocked(entityId, periodKey))
            throw new PostingException($"period {periodKey} already closed for {entityId}");
        // Locking must never allow posting of unbalanced books.
        var end = DateOnly.ParseExact(periodKey + "-01", "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
                          .AddMonths(1).AddDays(-1);
        // Totals run up to the period's last day, e.g. "2026-02" checks up to 2026-02-28.
        var (dr, cr) = _books.PostedTotals(entityId, end);
        if (dr != cr) throw new PostingException($"cannot close {periodKey} for {entityId}: the books do not balance at {end:yyyy-MM-dd} (debits {dr}, credits {cr})");
        // Read before the lock, so the returned figure is the balance as it stood when the period
        // closed.
        var bucket = _books.UnallocatedBalance(entityId);   // disclose what will be locked in
        _books.LockPeriod(entityId, periodKey, _now());
        return bucket;
    }

    /// <summary>
    /// End the year by moving every open profit-and-loss balance into a retained earnings
    /// account, in one balanced journal that is validated like any other. Returns null when
    /// there is nothing open to carry.
    /// </summary>
    public long? CloseYear(string entityId, DateOnly yearEnd, string retainedEarningsCode, string? docNo = null)
    {
        var draft = YearCloseDraft(entityId, yearEnd, retainedEarningsCode, docNo);
        if (draft is null) return null;
        Validate(draft, allowReservedUnallocatedExempt: true);
        // The year close is stored with a null user, unlike posts and reversals.
        return _books.AppendJournal(draft, isReversal: false, reverses: null, _now(), null);
    }

    /// <summary>
    /// The year close as it would post, for "what would this change" as much as for the posting
    /// of it: the entity's profit-and-loss balanced off against the retained earnings account,
    /// every line at the overhead dimension. Null when there is nothing open to carry.
    /// </summary>
    public JournalDraft? YearCloseDraft(string entityId, DateOnly yearEnd, string retainedEarningsCode, string? docNo = null)
    {
        var retained = _books.GetAccount(entityId, retainedEarningsCode)
            ?? throw new PostingException($"retained earnings account {retainedEarningsCode} does not exist for {entityId}");
        // Refuses a non-equity target before any balances are summed.
        if (retained.Type != AccountType.Equity)
            throw new PostingException($"account {retainedEarningsCode} is {retained.Type}, not Equity; the year's result cannot be carried to it");

        var pnlCodes = _books.GetAccounts(entityId).Where(a => a.Type.IsProfitAndLoss()).Select(a => a.Code).ToHashSet(StringComparer.Ordinal);
        var balances = new Dictionary<string, long>(StringComparer.Ordinal);
        // Every line up to the year end counts, earlier years too; balances already carried by an
        // earlier close net out to zero.
        foreach (var l in _books.GetAllPostedLines())
            if (l.EntityId == entityId && l.PostingDate <= yearEnd && pnlCodes.Contains(l.AccountCode))
                balances[l.AccountCode] = balances.GetValueOrDefault(l.AccountCode) + l.Debit.Value - l.Credit.Value;

        var lines = new List<LineDraft>();
        long net = 0;   // the result of the year: what the retained earnings account is credited with, or debited when it is a loss
        foreach (var (code, b) in balances.OrderBy(x => x.Key, StringComparer.Ordinal))
        {
            // Accounts already at zero get no line, so a year with nothing open yields no journal.
            if (b == 0) continue;
            lines.Add(b > 0
                ? new LineDraft(entityId, code, "__OVERHEAD__", Fils.Zero, new Fils(b), "Year-end close")
                : new LineDraft(entityId, code, "__OVERHEAD__", new Fils(-b), Fils.Zero, "Year-end close"));
            // Example: expense debit 500, income credit 800 give balances 500 and -800, so net is
            // -300.
            net += b;
        }
        if (lines.Count == 0) return null;

        // The retained earnings line mirrors the sum of the P&L lines, so the draft always
        // balances; with net -300 it is credited 300.
        if (net != 0)
            lines.Add(net > 0
                ? new LineDraft(entityId, retainedEarningsCode, "__OVERHEAD__", new Fils(net), Fils.Zero, "Result for the year")
                : new LineDraft(entityId, retainedEarningsCode, "__OVERHEAD__", Fils.Zero, new Fils(-net), "Result for the year"));

        return new JournalDraft(docNo ?? $"CLOSE-{yearEnd:yyyy}", yearEnd, yearEnd,
            "year_end_close", null, $"Year-end close {yearEnd:yyyy-MM-dd}", lines);
    }

    private void Validate(JournalDraft d, bool allowReservedUnallocatedExempt)
    {
        // An empty journal would pass every total check below, so it is refused first.
        if (d.Lines.Count == 0) throw new PostingException("journal has no lines");

        foreach (var l in d.Lines)
        {
            if (l.Debit.IsNegative || l.Credit.IsNegative) throw new PostingException("negative amounts are not allowed; use the opposite side");
            // A line with both sides zero, or both sides set, is refused.
            if (l.Debit.IsZero == l.Credit.IsZero) throw new PostingException("each line must have exactly one of debit or credit non-zero");
        }

        var totalDr = d.Lines.Aggregate(Fils.Zero, (a, l) => a + l.Debit);
        var totalCr = d.Lines.Aggregate(Fils.Zero, (a, l) => a + l.Credit);
        // The overall check comes before the per-entity check, so a journal off in total is
        // reported as unbalanced overall.
        if (totalDr != totalCr) throw new PostingException($"unbalanced: debits {totalDr} != credits {totalCr}");

        // Per-entity balance: every entity's lines must net to zero within the journal.
        foreach (var grp in d.Lines.GroupBy(l => l.EntityId))
        {
            var dr = grp.Aggregate(Fils.Zero, (a, l) => a + l.Debit);
            var cr = grp.Aggregate(Fils.Zero, (a, l) => a + l.Credit);
            if (dr != cr) throw new PostingException($"entity {grp.Key} unbalanced within journal: {dr} != {cr} (cross-entity flows must go through clearing GLs)");
        }

        // Dimensions must resolve. Accounts and properties must exist.
        foreach (var l in d.Lines)
        {
            var acct = _books.GetAccount(l.EntityId, l.AccountCode)
                ?? throw new PostingException($"account {l.EntityId}/{l.AccountCode} does not exist");
            // Reserved property ids pass without a lookup in the property table.
            if (!ReservedProperty.IsReserved(l.PropertyId) && !_books.PropertyExists(l.PropertyId))
                throw new PostingException($"property {l.PropertyId} does not exist");
            // P&L accounts must be allocated; OVERHEAD is the allocation basket.
            if (acct.Type.IsProfitAndLoss() && l.PropertyId == "__UNALLOCATED__")
                throw new PostingException($"P&L account {l.AccountCode} cannot carry the UNALLOCATED bucket");

            // Bank-specific posting matrix (design: two bank archetypes, no structural rule).
            var bank = _books.GetBankAccountByGl(l.EntityId, l.AccountCode);
            // A dedicated bank GL accepts only its locked property, so overhead and unallocated
            // lines to it are refused as well.
            if (bank is not null && bank.Archetype == BankArchetype.Dedicated && l.PropertyId != bank.LockedPropertyId)
                throw new PostingException($"dedicated bank {l.AccountCode} is locked to property {bank.LockedPropertyId}; line carries {l.PropertyId}");
            // Pooled banks may carry unallocated or real property lines, but not overhead.
            if (bank is not null && bank.Archetype != BankArchetype.Dedicated && l.PropertyId == "__OVERHEAD__")
                throw new PostingException($"pooled bank {l.AccountCode} cannot post to OVERHEAD");
        }

        // A closed accounting period is final: anything dated in a locked month is refused,
        // reversals included.
        foreach (var l in d.Lines)
        {
            // The key comes from the journal date, so every line is checked against the same
            // month, once per line entity.
            var periodKey = PeriodKeyOf(d.PostingDate);
            if (_books.IsPeriodLocked(l.EntityId, periodKey))
                throw new PostingException(ClosedMonthRefusal(_books, l.EntityId, periodKey));
        }
    }
}
