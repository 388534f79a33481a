using GardeLia.Banking;
using GardeLia.Kernel;
using GardeLia.RealEstate;

namespace GardeLia.Shell;

/// <summary>Builds the surface view models from the books, so every number on screen is the ledger’s own.</summary>
public static class SurfaceData
{
    // ---------------- Reconciliation ----------------

    public static ReconciliationVm BuildReconciliation(BankStatement statement, string sourceLabel,
        BooksFile books, string entityId, string arAccount,
        IReadOnlyList<BankLedgerEntry>? bankLedger = null,
        IReadOnlyList<OpenItem>? openItems = null,
        HistoryFilterVm? history = null)
    {
        ReconciliationVm vm = new()
        {
            // The bank's own words for the statement's period.
            StatementLabel = BankingSession.StatementWords(sourceLabel),
            History = history,
        };

        // The open items are the books' own subledger: every customer invoice not yet paid.
        IReadOnlyList<OpenItem> items = openItems
            ?? Subledger.OpenItems(books, entityId, SubledgerKind.Receivable, arAccount);

        ReconResult matched = Reconciliation.Reconcile(statement, bankLedger ?? [], items);

        // Every line carries what happened to it: in the books, matched but not posted, unmatched,
        // or not considered.
        List<(BankStatementLine Line, string Status, ReconMatch? Match)> ordered = [];
        foreach (ReconMatch m in matched.Matches)
        {
            ordered.Add((m.Line,
                m.IsInLedger ? "In the books" : "Matched, not posted",
                m));
        }
        foreach (BankStatementLine line in matched.Unmatched)
        {
            ordered.Add((line, "Unmatched", null));
        }
        // Not every line of a statement is a receipt. A payment out is not a receipt, so reconciliation
        // passes it over; this view lists it and says so, rather than dropping lines off the screen.
        HashSet<object> placed = matched.Matches.Select(m => m.Line).ToHashSet(ReferenceEqualityComparer.Instance);
        // Only debits that reconciliation did not place are added here. A payment out that matched
        // a ledger entry is already listed as matched, and the placed set, compared by reference,
        // keeps it from being listed twice.
        foreach (BankStatementLine line in statement.Lines.Where(l => !l.IsCredit && !placed.Contains(l)))
        {
            vm.NotConsideredCount++;
            ordered.Add((line, "Not considered", null));
        }

        // Lines are ordered by value date before narrowing, so a page is a contiguous run of dates
        // and ordered[^1] below is the latest line. OrderBy is stable, so lines on the same date
        // keep their order: matched, then unmatched, then not considered.
        ordered = ordered.OrderBy(f => f.Line.ValueDate).ToList();

        // Dates, status, document and party narrow the lines before a page of them is taken.
        HistoryCriteria q = history?.Query ?? HistoryCriteria.All;
        List<(BankStatementLine Line, string Status, ReconMatch? Match)> matching = Narrow(q);
        // The fallback is tried only for an opening window that found nothing while the statement
        // has lines. A window the user narrowed to nothing stays empty.
        if (history is not null && matching.Count == 0 && ordered.Count > 0 && history.IsOpeningWindow)
        {
            // An opening window with nothing in it falls back to the date of the latest line.
            if (history.FallBack(ordered[^1].Line.ValueDate))
            {
                // The fallback changes history.Query, so q is read again before narrowing.
                // Otherwise the old empty window would still be applied.
                matching = Narrow(q = history.Query);
            }
        }
        // Settle is given the matching count, the count before narrowing, and the rows this page
        // will show. When it returns false the criteria are read again from history.Query and
        // settled once more. The page below is then cut with those re-read criteria.
        if (history is not null && !history.Settle(matching.Count, ordered.Count, TotalFrom(q)))
        {
            // The criteria did not settle, so they are read back and settled again.
            history.Settle(matching.Count, ordered.Count, TotalFrom(q = history.Query));
        }

        foreach ((BankStatementLine line, string status, ReconMatch? match) in matching.Skip(q.Skip).Take(q.Take))
        {
            ReconRowVm row = match is null
                ? new ReconRowVm
                {
                    Date = line.ValueDate.ToString("yyyy-MM-dd"),
                    BankNarrative = line.Narrative,
                    Amount = MoneyRowVm.Money(line.SignedAmount),
                    Status = status,
                    MatchReason = status == "Unmatched"
                        ? (bankLedger is null ? "no open invoice at this amount" : "not on this bank's ledger, and no open invoice at this amount")
                        : (bankLedger is null ? "a payment out; only receipts are matched" : "a payment out, not on this bank's ledger"),
                    IsMatched = false,
                }
                : new ReconRowVm
                {
                    Date = line.ValueDate.ToString("yyyy-MM-dd"),
                    BankNarrative = line.Narrative,
                    Amount = MoneyRowVm.Money(line.SignedAmount),
                    Status = status,
                    MatchReason = Explain(match.Reason),
                    MatchedTo = match.IsInLedger
                        ? $"{match.Entry!.DocNo} · ledger {match.Entry.AccountCode}"
                        : (match.Item is null ? "" : $"{match.Item.DocNo} · {match.Item.Counterparty}"),
                    IsMatched = true,
                };
            vm.Rows.Add(row);
        }

        // These counts come from the whole reconciliation, not from the filtered page, so the
        // summary stays the same while paging.
        vm.InLedgerCount = matched.Matches.Count(m => m.IsInLedger);
        vm.NotConsideredText = vm.NotConsideredCount == 0 ? ""
            : bankLedger is null
                ? Words.Count(vm.NotConsideredCount, "line") + " on this statement " + (vm.NotConsideredCount == 1 ? "is a payment" : "are payments")
                    + " out. Only receipts are matched here, so payments are listed and left alone rather than dropped."
                : Words.Count(vm.NotConsideredCount, "line") + " on this statement " + (vm.NotConsideredCount == 1 ? "is a payment" : "are payments") + " out that " + (vm.NotConsideredCount == 1 ? "is" : "are") + " not on this bank account's ledger yet. A payment "
                    + "out is matched only to an entry already posted to the bank's ledger account, so these are listed and left alone rather than dropped.";
        vm.MatchedCount = matched.MatchedCount;
        vm.UnmatchedCount = matched.Unmatched.Count;
        vm.SuspenseText = MoneyRowVm.Money(matched.SuspenseTotal);
        return vm;

        static string? Explain(MatchReason r) => r switch
        {
            MatchReason.ExactAmountAndReference => "exact amount; invoice number on the line",
            MatchReason.ExactAmountAndCounterparty => "exact amount; customer named on the line",
            MatchReason.ExactAmount => "exact amount; the only open invoice at it",
            MatchReason.InBankLedgerByReference => "exact amount; entry number on the line",
            MatchReason.InBankLedger => "exact amount; the only entry at it in this period",
            _ => "no rule matched",
        };

        // The lines that meet the criteria: dates, status, document and party.
        List<(BankStatementLine Line, string Status, ReconMatch? Match)> Narrow(HistoryCriteria criteria) =>
            [.. ordered.Where(f =>
                (criteria.From is null || f.Line.ValueDate >= criteria.From) &&
                (criteria.To is null || f.Line.ValueDate <= criteria.To) &&
                (criteria.Status is null || f.Status == criteria.Status) &&
                Matches(MatchReferenceOf(f.Match), criteria.Document) &&
                (criteria.Party is null
                    || Matches(f.Line.Narrative, criteria.Party)
                    || Matches(f.Match?.Item?.Counterparty ?? "", criteria.Party)))];

        // The rows the page shows: the page size, or fewer once the page runs past the last row.
        int TotalFrom(HistoryCriteria criteria) => Math.Max(0, Math.Min(criteria.Take, matching.Count - criteria.Skip));
    }

    public static JournalsVm BuildJournals(BooksFile books, string entityId, HistoryFilterVm? history = null)
    {
        JournalsVm vm = new() { History = history };
        (HistoryPage<JournalListRow> page, Fils total) = HistoryRead.Page(history, c => (books.QueryJournals(entityId, c, out Fils t), t), () => books.LatestJournalDate(entityId));

        Func<string, string> labels = DerivedDocs.Labels(books, entityId);
        foreach (JournalListRow j in page.Rows)
        {
            vm.Rows.Add(new JournalRowVm
            {
                Date = j.PostingDate.ToString("yyyy-MM-dd"),
                Doc = j.DocNo,
                DocLabel = DerivedDocs.LabelOf(j.DocNo, j.Description, labels),
                Source = SourceName(j.SourceType),
                Description = j.Description,
                Counterparty = j.Counterparty ?? "",
                Amount = MoneyRowVm.Money(j.Amount),
                Lines = j.Lines.ToString(),
                PostedBy = j.PostedBy ?? "",
                IsReversal = j.DocNo.StartsWith("REV-", StringComparison.Ordinal),
                JournalId = j.Id,
                IsReversed = j.Reversed,
            });
        }
        // The count is the page's own total.
        vm.Count = page.Total;
        vm.TotalText = MoneyRowVm.Amount(total);
        return vm;
    }

    internal static string SourceName(string sourceType) => sourceType switch
    {
        "manual" => "entered here",
        "opening_balance" => "opening balances",
        "spreadsheet_import" => "imported from a spreadsheet",
        _ => sourceType.Replace('_', ' '),
    };

    // ---------------- Properties ----------------

    public static PropertiesVm BuildProperties(
        BooksFile books,
        string entityId,
        DateOnly asOf,
        string prepaidAccount)
    {
        // The region column is headed Emirate for a UAE entity.
        PropertiesVm vm = new()
        {
            RegionHeader = EntityJurisdiction.IsUae(books, entityId) ? "Emirate" : "Region",
        };
        IReadOnlyDictionary<string, Fils> nets = Reports.PropertyNets(books, entityId);
        IReadOnlyList<LeaseMaster> leases = books.GetLeases(entityId);
        foreach (Property property in books.GetProperties(entityId))
        {
            vm.Rows.Add(new PropertyRowVm
            {
                Id = property.Id,
                Name = property.Name,
                Emirate = property.Emirate ?? "",
                UseClass = UseClassName(property.UseClass),
                Leases = leases.Count(l => l.PropertyId == property.Id).ToString(),
                NetPosition = MoneyRowVm.Amount(nets.TryGetValue(property.Id, out Fils net) ? net : Fils.Zero),
            });
        }

        // The fixed assets register, alongside the holdings. The figures are as at the end of the month
        // the screen opens on, so they are the register's own depreciation to date and not a number the
        // screen made up.
        DateOnly monthStart = new(asOf.Year, asOf.Month, 1);
        // ToDictionary throws if one asset has two disposals. Each asset is expected to be
        // disposed at most once.
        IReadOnlyDictionary<string, AssetDisposal> disposals = books.GetAssetDisposals(entityId)
            .ToDictionary(d => d.AssetId, StringComparer.Ordinal);
        IReadOnlyList<Asset> assets = books.GetAssets(entityId);
        Fils totalCost = Fils.Zero;
        Fils totalNbv = Fils.Zero;
        foreach (Asset asset in assets)
        {
            disposals.TryGetValue(asset.Id, out AssetDisposal? disposal);
            // A disposal that is present is passed on, so a disposed asset's accumulated
            // depreciation and net book value stop at its disposal.
            Fils accumulated = DepreciationEngine.AccumulatedAt(asset, monthStart, disposal);
            Fils nbv = DepreciationEngine.NetBookValueAt(asset, monthStart, disposal);
            vm.AssetRows.Add(new AssetRowVm
            {
                Id = asset.Id,
                Description = asset.Description,
                Property = asset.PropertyId,
                Kind = asset.Kind == AssetKind.Intangible ? "Intangible" : "Tangible",
                InService = asset.InServiceDate.ToString("yyyy-MM-dd"),
                Method = !asset.IsDepreciated ? "Held at cost"
                    : asset.Method == DepreciationMethod.ReducingBalance
                        ? $"Reducing balance, {asset.ReducingRateBasisPoints / 100m:0.##}% a year"
                        : "Straight line",
                Life = asset.IsDepreciated ? LifeText(asset.UsefulLifeMonths) : "Not depreciated",
                Cost = MoneyRowVm.Amount(asset.Cost),
                Accumulated = MoneyRowVm.Amount(accumulated),
                NetBookValue = MoneyRowVm.Amount(nbv),
                State = disposal is null ? "Held" : $"Disposed {disposal.DisposedOn:yyyy-MM-dd}",
            });
            totalCost += asset.Cost;
            totalNbv += nbv;
        }
        DateOnly monthEnd = monthStart.AddMonths(1).AddDays(-1);
        vm.AssetNote = assets.Count == 0
            ? "No assets registered. This register lists assets and intangibles with their depreciation; Add an asset, below, adds one. The movement schedule is under Reports."
            : Words.Count(assets.Count, "asset") + " as at " + AsAtWords(monthEnd)
                + ". The movement schedule for a period is under Reports.";
        // The totals are left blank, not shown as zero, when there are no assets.
        vm.AssetCostText = assets.Count == 0 ? "" : MoneyRowVm.Amount(totalCost);
        vm.AssetNbvText = assets.Count == 0 ? "" : MoneyRowVm.Amount(totalNbv);

        // The prepayments register, as at the end of the month the screen opens on, tied against the
        // ledger balance of the prepaid-expenses account. Nothing here writes.
        PrepaymentTieOut prepayments = PrepaymentRegister.TieOut(books, entityId, prepaidAccount, asOf);
        foreach (PrepaymentPosition position in prepayments.Positions)
        {
            Prepayment prepayment = position.Prepayment;
            vm.PrepaymentRows.Add(new PrepaymentRowVm
            {
                Id = prepayment.Id,
                Description = prepayment.Description,
                Property = prepayment.PropertyId,
                Covers = $"{prepayment.CoversFrom:yyyy-MM-dd} to {prepayment.CoversTo:yyyy-MM-dd}",
                Months = prepayment.MonthsCovered.ToString(),
                Amount = MoneyRowVm.Amount(prepayment.Amount),
                Released = MoneyRowVm.Amount(position.Released),
                Unreleased = MoneyRowVm.Amount(position.Unreleased),
            });
        }
        vm.PrepaymentTies = prepayments.Ties;
        vm.PrepaymentNote = prepayments.Positions.Count == 0
            ? "No prepayments registered. This register lists costs paid ahead and their release across the months covered; Add a prepayment, below, adds one."
            : Words.Count(prepayments.Positions.Count, "prepayment") + ", released to expense across the months "
                + (prepayments.Positions.Count == 1 ? "it covers." : "they cover.");
        vm.PrepaymentTieText = prepayments.Positions.Count == 0
            ? ""
            : prepayments.Ties
                ? $"Unreleased {MoneyRowVm.Amount(prepayments.RegisterUnreleased)} as at {AsAtWords(MonthEnd(prepayments.AsOfMonth))}, and prepaid expenses in the ledger agrees."
                : $"Unreleased {MoneyRowVm.Amount(prepayments.RegisterUnreleased)} as at {AsAtWords(MonthEnd(prepayments.AsOfMonth))}, but prepaid expenses in the ledger is {MoneyRowVm.Amount(prepayments.LedgerBalance)}, a difference of {MoneyRowVm.Amount(prepayments.Difference)}. A release may not have been posted.";
        return vm;
    }

    /// <summary>An as-at date in words: "30 November 2026".</summary>
    internal static string AsAtWords(DateOnly d) => d.ToString("d MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture);

    private static DateOnly MonthEnd(DateOnly anyDayInMonth) =>
        new DateOnly(anyDayInMonth.Year, anyDayInMonth.Month, 1).AddMonths(1).AddDays(-1);

    /// <summary>A depreciation life as the register writes it: in months below two years or off a half-year, otherwise in years and, when months are left over, the months too.</summary>
    internal static string LifeText(int months)
    {
        // At 24 months or more, a life in whole half-years is written in years. Anything else,
        // such as 18 or 25 months, stays in months.
        if (months >= 24 && months % 6 == 0)
        {
            // The months left over after the whole years, written whether or not the year stands
            // alone: 36 months is "3 years", 30 is "2 years 6 months".
            return Words.Count(months / 12, "year")
                + (months % 12 == 0 ? "" : " " + Words.Count(months % 12, "month"));
        }
        return Words.Count(months, "month");
    }

    private static string UseClassName(char c) => c switch
    {
        'R' => "Residential",
        'C' => "Commercial",
        'M' => "Mixed use",
        _ => c.ToString(),
    };

    // ---------------- Leases ----------------

    public static LeasesVm BuildLeases(BooksFile books, string entityId, HistoryFilterVm? history = null)
    {
        LeasesVm vm = new() { History = history };
        (HistoryPage<LeaseListRow> page, Fils contracted) = HistoryRead.Page(
            history, c => (books.QueryLeases(entityId, c, out Fils t), t), () => books.LatestLeaseEnd(entityId));
        foreach (LeaseListRow lease in page.Rows)
        {
            vm.Rows.Add(new LeaseRowVm
            {
                Id = lease.Id,
                Property = lease.PropertyId,
                Tenant = lease.TenantName,
                Type = lease.LeaseType.DisplayName(),
                Start = lease.StartDate.ToString("yyyy-MM-dd"),
                // The term in months, and the days of a stub when there is one.
                Months = lease.StubDays > 0 ? $"{lease.Months} and {Words.Count(lease.StubDays, "day")}" : lease.Months.ToString(),
                MonthlyRent = lease.FirstMonthlyRent.IsZero
                    ? "0.00"
                    : MoneyRowVm.Money(lease.FirstMonthlyRent),
                Steps = lease.Steps.ToString(),
                Contracted = MoneyRowVm.Money(lease.Contracted),
            });
        }
        vm.ContractedTotalText = MoneyRowVm.Money(contracted);

        // Charges beyond rent, read from the same leases.
        foreach (LeaseListRow lease in page.Rows)
        {
            foreach (GardeLia.RealEstate.LeaseCharges.ChargeLineView charge in
                     GardeLia.RealEstate.LeaseCharges.ViewFor(books, entityId, lease.Id))
            {
                vm.ChargeRows.Add(new LeaseChargeRowVm
                {
                    Lease = lease.Id,
                    Code = charge.Line.ChargeCode,
                    Label = charge.LabelEn,
                    Amount = MoneyRowVm.Money(charge.Line.Amount),
                    Period = $"{charge.Line.FromDate:yyyy-MM-dd} to {charge.Line.ToDate:yyyy-MM-dd}",
                    Treatment = SurfaceData.SplitCamel(charge.Treatment.ToString()),
                    Defers = charge.Defers ? "Yes" : "No",
                });
            }
        }
        // The note speaks of every lease only when the page holds the whole register.
        bool wholeRegister = history is null || page.Total == history.InBooks && !history.HasNext && !history.HasPrevious;
        vm.ChargesNote = vm.ChargeRows.Count == 0
            ? (wholeRegister
                ? "No charges beyond rent on any lease yet. Add a deposit, service charge or fee on the New lease tab when you enter a lease."
                : "No charges beyond rent on the leases listed on the Leases tab.")
            : (vm.ChargeRows.Count == 1 ? "1 charge besides rent" : $"{vm.ChargeRows.Count} charges besides rent")
                + (wholeRegister ? "." : " on the leases listed on the Leases tab.")
                + " Rent is on each lease's own schedule.";
        return vm;
    }

    // ---------------- PDC register ----------------

    public static PdcRegisterVm BuildPdcRegister(BooksFile books, string entityId, HistoryFilterVm? history = null)
    {
        PdcRegisterVm vm = new() { History = history };
        (HistoryPage<(PdcMaster Pdc, string Tenant)> page, (Fils onHand, int bounced, Fils bouncedAmt)) =
            HistoryRead.Page(history, c => (books.QueryPdcs(entityId, c, out Fils oh, out int bc, out Fils ba), (oh, bc, ba)), () => books.LatestPdcDue(entityId));
        foreach ((PdcMaster pdc, string tenant) in page.Rows)
        {
            bool isBounced = pdc.State == "Bounced";
            vm.Rows.Add(new PdcRowVm
            {
                ChequeNo = pdc.ChequeNo,
                Due = pdc.DueDate.ToString("yyyy-MM-dd"),
                Lease = pdc.LeaseId,
                Tenant = tenant,
                Property = pdc.PropertyId,
                Direction = SplitCamel(pdc.Direction),
                Covers = $"{pdc.CoveredFrom:yyyy-MM-dd} to {pdc.CoveredTo:yyyy-MM-dd}",
                Gross = MoneyRowVm.Money(pdc.GrossAmount),
                State = SplitCamel(pdc.State),
                NeedsAttention = isBounced,
                CanRecordPayment = pdc.State == "OnHand" && pdc.Direction == "Received",
            });
        }
        // The bounced count and the totals come from the query as a whole, not from the rows on
        // this page.
        vm.BouncedCount = bounced;
        vm.OnHandTotalText = MoneyRowVm.Amount(onHand);
        vm.BouncedTotalText = MoneyRowVm.Amount(bouncedAmt);
        return vm;
    }

    // ---------------- Purchases ----------------

    public static PurchasesVm BuildPurchases(BooksFile books, string entityId, string apAccount, HistoryFilterVm? history = null)
    {
        PurchasesVm vm = new() { History = history };
        (HistoryPage<ControlLineRow> page, Fils total) = HistoryRead.Page(
            history, c => (books.QueryControlLines(entityId, apAccount, ControlSide.Credit, c, out Fils t), t), () => books.LatestControlDate(entityId, apAccount, ControlSide.Credit));
        foreach (ControlLineRow line in page.Rows)
        {
            vm.Rows.Add(new MoneyRowVm
            {
                Date = line.PostingDate.ToString("yyyy-MM-dd"),
                Doc = line.DocNo,
                Description = line.Description,
                Counterparty = line.Counterparty ?? "",
                Property = line.PropertyId,
                Account = line.AccountCode,
                Debit = line.Debit,
                Credit = line.Credit,
            });
        }
        // The open payables, from the payables subledger's open items.
        IReadOnlyList<OpenItem> open = Subledger.OpenItems(books, entityId, SubledgerKind.Payable, apAccount);
        vm.TotalBilledText = MoneyRowVm.Money(total);
        // Only items still open are summed, in Fils.
        vm.TotalOutstandingText = MoneyRowVm.Money(new Fils(open.Where(o => o.IsOpen).Sum(o => o.Outstanding.Value)));
        vm.OutstandingNote = Words.OutstandingNote(open, "you", "payments");

        // VAT by rate is shown only when the entity has a second standard rate. What this screen shows
        // is what was billed to you, so only the lines posted to input VAT count.
        vm.VatByRate = !VatRates.HasSecondRate(books, entityId)
            ? System.Array.Empty<VatRateTotal>()
            : VatTotals.ByRate(
                books,
                entityId,
                books.GetAllPostedLines()
                    .Where(l => l.EntityId == entityId && l.AccountCode == "2310")
                    .Select(l => (l.TaxCode, l.Debit - l.Credit)),
                DateOnly.FromDateTime(DateTime.Today));
        return vm;
    }

    /// <summary>An enum value as a picker shows it: a lease type by its display name, any other written out.</summary>
    internal static string EnumWords<T>(T value) where T : struct, Enum
        => value is LeaseType type ? type.DisplayName() : SplitCamel(value.ToString());

    /// <summary>
    /// The machine code behind an enum's display, written out: "DueBy" is "due by", "CostRecovery" is
    /// "cost recovery". The raw member names would otherwise show on screen.
    /// </summary>
    internal static string SplitCamel(string s)
    {
        // Null and empty are returned as they are.
        if (string.IsNullOrEmpty(s))
        {
            return s;
        }
        System.Text.StringBuilder sb = new();
        for (int i = 0; i < s.Length; i++)
        {
            // A space goes in only where a capital follows a letter that is not a capital. A run
            // of capitals such as "VAT" stays together, and the first character keeps its case.
            if (i > 0 && char.IsUpper(s[i]) && !char.IsUpper(s[i - 1]))
            {
                sb.Append(' ').Append(char.ToLowerInvariant(s[i]));
            }
            else
            {
                sb.Append(s[i]);
            }
        }
        return sb.ToString();
    }

    /// <summary>The document a reconciliation match points at, or empty when the line has no match.</summary>
    internal static string MatchReferenceOf(ReconMatch? m) => m?.Entry?.DocNo ?? m?.Item?.DocNo ?? "";

    /// <summary>Case-insensitive containment, the single mechanism behind every work-list search: a null needle matches everything.</summary>
    internal static bool Matches(string value, string? wanted) =>
        wanted is null || value.Contains(wanted, StringComparison.OrdinalIgnoreCase);
}
