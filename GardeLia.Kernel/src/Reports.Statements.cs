/*
 * Builds one entity's reports from a BooksFile: trial balances, profit-and-loss and balance-sheet
 * line items, an indirect cash-flow statement, owner statements, and a CSV form of a trial
 * balance. Most reports sum posted lines per account as debit minus credit in Fils, kept as long
 * values. The owner statement uses credit minus debit instead. Dated variants filter lines by
 * posting date and some drop the journals found by ClosingJournals. Balance sheets fold the net of
 * the profit-and-loss accounts into a synthetic *RESULT equity row.
 */
namespace GardeLia.Kernel;

public static class Reports
{
    /// <summary>
    /// Account code of the synthetic equity row that both BalanceSheet overloads append for the net
    /// of the profit-and-loss accounts.
    /// </summary>
    public const string PeriodResultCode = "*RESULT";

    /// <summary>
    /// Undated trial balance over every posted total, ordered by account code. Unlike the dated
    /// overload, it keeps rows whose debit and credit are both zero.
    /// </summary>
    public static TrialBalance TrialBalanceFor(BooksFile books, string entityId)
    {
        var accts = books.GetAccounts(entityId);
        // ToDictionary throws on a duplicate account code. The indexing below throws if a total
        // names a code that GetAccounts did not return.
        var typeByAcct = accts.ToDictionary(a => a.Code, a => a.Type);
        var nameByAcct = accts.ToDictionary(a => a.Code, a => a.NameEn);
        var totals = books.PostedTotalsByAccount(entityId)
            .OrderBy(t => t.Account, StringComparer.Ordinal)
            .Select(t => new TrialBalanceRow(entityId, t.Account, typeByAcct[t.Account], t.Debit, t.Credit, nameByAcct[t.Account]))
            .ToList();
        // Column totals are summed from the rows, so they always match the rows as built.
        var td = new Fils(totals.Sum(r => r.Debit.Value));
        var tc = new Fils(totals.Sum(r => r.Credit.Value));
        return new TrialBalance(entityId, totals, td, tc);
    }

    /// <summary>
    /// Debit-minus-credit net per property id, over every account and date of the entity.
    /// </summary>
    public static IReadOnlyDictionary<string, Fils> PropertyNets(BooksFile books, string entityId) =>
        books.GetAllPostedLines()
            .Where(l => l.EntityId == entityId)
            .GroupBy(l => l.PropertyId)
            .ToDictionary(g => g.Key, g => new Fils(g.Sum(l => l.Debit.Value - l.Credit.Value)));

    /// <summary>
    /// Undated profit and loss: every posted line counts, including year-end-close journals, which
    /// the dated overload excludes.
    /// </summary>
    public static IReadOnlyList<StatementLineItem> ProfitAndLoss(BooksFile books, string entityId)
    {
        var pl = books.GetAccounts(entityId).Where(a => a.Type.IsProfitAndLoss()).ToList();
        return BuildStatement(books, entityId, pl);
    }

    public static IReadOnlyList<StatementLineItem> BalanceSheet(BooksFile books, string entityId)
    {
        var accts = books.GetAccounts(entityId);
        var bs = BuildStatement(books, entityId, accts.Where(a => a.Type.IsBalanceSheet()).ToList());
        var pl = BuildStatement(books, entityId, accts.Where(a => a.Type.IsProfitAndLoss()).ToList());
        var rows = bs.ToList();
        // Sum of the profit-and-loss debit-signed balances. For example, revenue credited 500 and
        // expenses debited 300 give -200, a credit-signed equity row.
        var result = pl.Aggregate(Fils.Zero, (a, r) => a + r.DebitSignedBalance);
        // A zero result adds no row, matching BuildStatement, which also drops zero rows.
        if (!result.IsZero)
            rows.Add(new StatementLineItem(PeriodResultCode, "Result for the period", "نتيجة الفترة", AccountType.Equity, result));
        return rows;
    }

    /// <summary>Net of a group's signed balances — Assets minus Liabilities should equal
    /// Equity ∪ {*RESULT} for a balanced set of books.</summary>
    public static Fils StatementNet(IEnumerable<StatementLineItem> rows) =>
        rows.Aggregate(Fils.Zero, (a, r) => a + r.DebitSignedBalance);

    /// <summary>
    /// The indirect cash-flow statement over <c>[from, to]</c> for one entity, against a
    /// cash-flow map (which account codes are cash, and the section every other account's
    /// movement belongs to). Profit-and-loss movement goes into net profit; every other non-cash
    /// movement is classified by the section its account is mapped to, and a movement the map
    /// leaves unclassified is listed by its account code. Year-end-close journals and their
    /// reversals are excluded. Pure — never writes.
    /// </summary>
    public static CashFlow CashFlowFor(BooksFile books, string entityId, DateOnly from, DateOnly to, CashFlowMap map)
    {
        // The period bounds are inclusive, so from == to is a one-day period.
        if (from > to)
            throw new ArgumentException(
                $"period ends ({to:yyyy-MM-dd}) before it starts ({from:yyyy-MM-dd})", nameof(to));

        var accounts = books.GetAccounts(entityId).ToDictionary(a => a.Code, StringComparer.Ordinal);
        // Falls back to the code itself for accounts that are not in the entity's chart.
        string NameOf(string code) => accounts.TryGetValue(code, out var a) ? a.NameEn : code;

        // Closing journals are looked up across all headers in the books, not only this entity's.
        var closing = ClosingJournals(books);

        // Opening cash before the period, and each account's movement within it.
        var movement = new Dictionary<string, long>(StringComparer.Ordinal);
        long openingCash = 0L;
        foreach (var l in books.GetAllPostedLines())
        {
            if (l.EntityId != entityId || l.PostingDate > to)
                continue;
            // Lines before the period only feed opening cash. The closing-journal check below is
            // skipped for them, so opening cash includes any year-end close posted earlier.
            if (l.PostingDate < from)
            {
                if (map.CashAccounts.Contains(l.AccountCode))
                    openingCash += l.Debit.Value - l.Credit.Value;
                continue;
            }
            if (closing.Contains(l.JournalId))
                continue; // the year-end close and its reversal are excluded
            movement.TryGetValue(l.AccountCode, out var m);
            movement[l.AccountCode] = m + l.Debit.Value - l.Credit.Value;
        }

        long operating = 0L, investing = 0L, financing = 0L, netPl = 0L, cash = 0L;
        var unclassified = new List<string>();
        var lines = new List<CashFlowLine>();
        // Cash accounts go to the cash total and profit-and-loss accounts to net profit. Every
        // other account is classified by the map.
        foreach (var (code, d) in movement)
        {
            if (map.CashAccounts.Contains(code))
            {
                cash += d;
                continue;
            }
            if (accounts.TryGetValue(code, out var acct) && acct.Type.IsProfitAndLoss())
            {
                // Negated so a credit movement counts as profit. A revenue movement of -1000 adds
                // 1000 to netPl.
                netPl -= d;
                continue; // already inside net profit above — never double-counted as an operating line
            }
            var section = map.Classify(code);
            if (section is CashFlowSection.Operating or CashFlowSection.Investing or CashFlowSection.Financing)
            {
                // A zero movement gets no line, though the switch below still adds its zero to the
                // section total.
                if (d != 0)
                    lines.Add(new CashFlowLine(section, code, NameOf(code), new Fils(-d)));
            }
            switch (section)
            {
                case CashFlowSection.Operating: operating -= d; break;
                case CashFlowSection.Investing: investing -= d; break;
                case CashFlowSection.Financing: financing -= d; break;
                default:
                    // Any section other than the three named ones, including whatever Classify
                    // returns for unmapped codes, lands here. The code is listed only if it moved.
                    if (d != 0) unclassified.Add(code);
                    break;
            }
        }

        // Lines are ordered by the section enum's value, then ordinally by account code.
        var ordered = lines.OrderBy(x => x.Section).ThenBy(x => x.AccountCode, StringComparer.Ordinal).ToList();
        return new CashFlow(entityId, from, to, new Fils(netPl), new Fils(operating), new Fils(investing),
            new Fils(financing), new Fils(cash), unclassified, ordered, new Fils(openingCash));
    }

    /// <summary>Journal ids posted with type <c>year_end_close</c>, plus the <c>reversal</c>
    /// journals numbered <c>REV-</c> followed by a closing journal's number.</summary>
    public static IReadOnlySet<long> ClosingJournals(BooksFile books)
    {
        var headers = books.GetJournalHeaders();
        var closing = headers.Where(h => h.SourceType == "year_end_close").ToList();
        // A reversal is matched by document number alone. A closing journal numbered C1 pairs with
        // a reversal journal numbered REV-C1.
        var reversalNos = closing.Select(h => "REV-" + h.DocNo).ToHashSet(StringComparer.Ordinal);
        return closing.Select(h => h.Id)
            .Concat(headers.Where(h => h.SourceType == "reversal" && reversalNos.Contains(h.DocNo)).Select(h => h.Id))
            .ToHashSet();
    }

    /// <summary>Journal ids closing the books as at <paramref name="date"/> — the subset of
    /// <see cref="ClosingJournals"/> (year-end-close journals and their reversals)
    /// posted exactly on that date.</summary>
    public static IReadOnlySet<long> ClosingJournalsOn(BooksFile books, DateOnly date)
    {
        // Only closing journals dated exactly on the date qualify. Closes posted on other dates
        // are not in the result.
        var closing = ClosingJournals(books);
        return books.GetJournalHeaders()
            .Where(h => h.PostingDate == date && closing.Contains(h.Id))
            .Select(h => h.Id)
            .ToHashSet();
    }

    public static TrialBalance TrialBalanceFor(BooksFile books, string entityId, DateOnly asAt)
    {
        var accts = books.GetAccounts(entityId);
        var typeByAcct = accts.ToDictionary(a => a.Code, a => a.Type);
        var nameByAcct = accts.ToDictionary(a => a.Code, a => a.NameEn);
        // The ids of closing journals posted on asAt are passed to PostedTotalsByAccount together
        // with the date.
        var closing = ClosingJournalsOn(books, asAt);
        var totals = books.PostedTotalsByAccount(entityId, asAt, closing.ToArray())
            .Where(t => t.Debit.Value != 0 || t.Credit.Value != 0)
            .OrderBy(t => t.Account, StringComparer.Ordinal)
            .Select(t => new TrialBalanceRow(entityId, t.Account, typeByAcct[t.Account], t.Debit, t.Credit, nameByAcct[t.Account]))
            .ToList();
        var td = new Fils(totals.Sum(r => r.Debit.Value));
        var tc = new Fils(totals.Sum(r => r.Credit.Value));
        return new TrialBalance(entityId, totals, td, tc);
    }

    public static IReadOnlyList<StatementLineItem> ProfitAndLoss(BooksFile books, string entityId, DateOnly from, DateOnly to)
    {
        if (from > to)
            throw new ArgumentException($"period ends ({to:yyyy-MM-dd}) before it starts ({from:yyyy-MM-dd})", nameof(to));
        var closing = ClosingJournals(books);
        var pl = books.GetAccounts(entityId).Where(a => a.Type.IsProfitAndLoss()).ToList();
        // Every closing journal and its reversal is excluded, whatever its date, not only those
        // inside the period.
        return BuildStatement(books, entityId, pl, l => l.PostingDate >= from && l.PostingDate <= to && !closing.Contains(l.JournalId));
    }

    public static IReadOnlyList<StatementLineItem> BalanceSheet(BooksFile books, string entityId, DateOnly asAt)
    {
        var accts = books.GetAccounts(entityId);
        var bs = BuildStatement(books, entityId, accts.Where(a => a.Type.IsBalanceSheet()).ToList(), l => l.PostingDate <= asAt);
        // Profit-and-loss lines are summed from the beginning of the books up to asAt, so *RESULT
        // is the cumulative result rather than one period's.
        var pl = BuildStatement(books, entityId, accts.Where(a => a.Type.IsProfitAndLoss()).ToList(), l => l.PostingDate <= asAt);
        var rows = bs.ToList();
        var result = pl.Aggregate(Fils.Zero, (a, r) => a + r.DebitSignedBalance);
        if (!result.IsZero)
            rows.Add(new StatementLineItem(PeriodResultCode, "Result for the period", "نتيجة الفترة", AccountType.Equity, result));
        return rows;
    }

    /// <summary>
    /// Nets debit minus credit for each given account over the entity's lines that pass keep; a
    /// null keep passes every line. Rows come back in the order of accts, and zero-net accounts are
    /// dropped.
    /// </summary>
    static IReadOnlyList<StatementLineItem> BuildStatement(BooksFile books, string entityId, IReadOnlyList<Account> accts, Func<PostedLine, bool>? keep = null)
    {
        // Throws if accts holds the same code twice.
        var codes = accts.ToDictionary(a => a.Code);
        var net = new Dictionary<string, long>();
        foreach (var l in books.GetAllPostedLines())
        {
            if (l.EntityId != entityId || !codes.ContainsKey(l.AccountCode) || (keep is not null && !keep(l)))
                continue;
            net.TryGetValue(l.AccountCode, out var v);
            net[l.AccountCode] = v + l.Debit.Value - l.Credit.Value;
        }
        return accts.Select(a => new StatementLineItem(a.Code, a.NameEn, a.NameAr, a.Type, new Fils(net.GetValueOrDefault(a.Code))))
            .Where(r => r.DebitSignedBalance.Value != 0)
            .ToList();
    }

    public static OwnerStatement OwnerStatementFor(
        BooksFile books, string entityId, IReadOnlyCollection<string> ownerAccountCodes,
        DateOnly from, DateOnly to, string? propertyId = null)
    {
        if (from > to)
            throw new ArgumentException(
                $"statement period ends ({to:yyyy-MM-dd}) before it starts ({from:yyyy-MM-dd})", nameof(to));

        // Owner account codes are matched by ordinal comparison.
        var codes = ownerAccountCodes.ToHashSet(StringComparer.Ordinal);
        // Throws if two journal headers share an id.
        var headers = books.GetJournalHeaders().ToDictionary(h => h.Id, h => (h.DocNo, h.Description));
        var accountNames = books.GetAccounts(entityId).ToDictionary(a => a.Code, a => a.NameEn, StringComparer.Ordinal);

        var owner = books.GetAllPostedLines()
            .Where(l => l.EntityId == entityId && codes.Contains(l.AccountCode))
            .Where(l => propertyId is null || l.PropertyId == propertyId)
            .ToList();

        // Positive means the books owe the owner: a credit of 300 gives +300.
        long DueToOwner(PostedLine l) => l.Credit.Value - l.Debit.Value;

        // The opening balance sums every owner line before from, ignoring the closing-journal
        // exclusions used by other reports.
        var opening = new Fils(owner.Where(l => l.PostingDate < from).Sum(l => DueToOwner(l)));
        // Sorting by date, then journal id, then line number gives the running balance a fixed,
        // repeatable order.
        var window = owner
            .Where(l => l.PostingDate >= from && l.PostingDate <= to)
            .OrderBy(l => l.PostingDate).ThenBy(l => l.JournalId).ThenBy(l => l.LineNo)
            .ToList();

        var lines = new List<OwnerStatementLine>(window.Count);
        var running = opening;
        foreach (var l in window)
        {
            var due = new Fils(DueToOwner(l));
            // Running balance after this line. For example, opening 1000 plus a credit of 300
            // gives 1300.
            running += due;
            // Without a matching header, the journal number is blank and the line's own
            // description is used.
            var (journalNo, description) = headers.TryGetValue(l.JournalId, out var h) ? h : ("", l.Description);
            lines.Add(new OwnerStatementLine(l.PostingDate, journalNo, description, l.PropertyId, l.AccountCode,
                l.Debit, l.Credit, running, accountNames.GetValueOrDefault(l.AccountCode, "")));
        }

        // The closing balance is the last running value, which equals the opening balance when no
        // line falls in the window.
        return new OwnerStatement(entityId, propertyId, from, to, opening, lines,
            new Fils(window.Sum(l => l.Debit.Value)), new Fils(window.Sum(l => l.Credit.Value)), running);
    }

    public static string TrialBalanceCsv(TrialBalance tb)
    {
        var sb = new System.Text.StringBuilder();
        // Names are not exported; type and amounts are written through their default string forms.
        sb.AppendLine("Account,Type,Debit,Credit");
        foreach (var r in tb.Rows)
            sb.AppendLine($"{r.AccountCode},{r.Type},{r.Debit},{r.Credit}");
        // The TOTAL row leaves the Type column empty so its amounts line up under Debit and
        // Credit.
        sb.AppendLine($"TOTAL,,{tb.TotalDebit},{tb.TotalCredit}");
        return sb.ToString();
    }
}
