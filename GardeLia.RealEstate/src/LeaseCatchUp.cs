namespace GardeLia.RealEstate;

using System.Globalization;
using GardeLia.Kernel;

/// <summary>
/// File everything a leaseholding entity has fallen due for, up to a date chosen now.
/// <see cref="Plan"/> only reads the books and decides what is due; <see cref="Run"/> files the proposals
/// for review. Anything already in the books or already waiting in the queue is not proposed again.
/// </summary>
public static class LeaseCatchUp
{
    /// <summary>
    /// The entity setting holding the date the catch-up was last run through. Losing it loses only that
    /// date: the catch-up re-derives everything from the cheques, the charge lines and the registers.
    /// </summary>
    public const string LastRunSetting = "lease_catchup_through";

    public static CatchUpResult Plan(BooksFile books, string entityId, DateOnly upTo, DateOnly today)
    {
        // Document number and exact date of every journal already in the books: a proposal already
        // posted by hand is skipped, by number and by date together, so deriving again cannot offer
        // the same posting twice.
        var handled = new HashSet<(string, DateOnly)>();
        // Both the document date and the posting date are recorded, so a draft matches whichever
        // of the two its key falls on; a proposal redated out of a closed month still meets its
        // original key.
        foreach (var h in books.GetJournalHeaders())
        {
            handled.Add((h.DocNo, h.PostingDate));
            handled.Add((h.DocNo, h.DocDate));
        }

        // Every proposal already waiting in the queue counts as handled too, so deriving again cannot
        // pile the same one up twice, and so a run keeps track even before anything is approved.
        // A rejected proposal is not handled: it is proposed again, and named as such, until approved.
        var rejected = new HashSet<(string DocNo, DateOnly Period)>();
        foreach (ReviewItem item in books.GetReviewItems(null, entityId))
        {
            // Rejected items go only into the rejected set, never into handled, so the same key is
            // proposed again and reported as reproposed.
            var done = item.State == ReviewState.Rejected ? rejected : handled;
            done.Add((item.Draft.DocNo, item.Draft.PostingDate));
            done.Add((item.Draft.DocNo, item.Draft.DocDate));
        }

        RentPeriodIndex periods = RentPeriodIndex.Build(books, entityId);
        var proposed = new List<CatchUpProposal>();
        var reproposed = new List<CatchUpSkip>();
        var redated = new List<RedatedPosting>();
        var skipped = new List<CatchUpSkip>();
        int already = 0;

        // A proposal falling inside a closed month is dated into the first open month after it. The
        // locks are read once for the whole derivation.
        Func<string, bool> isLocked = ClosedMonthDating.LocksOf(books, entityId);

        // Each property is read once, however many leases name it.
        var properties = new Dictionary<string, Property>(StringComparer.Ordinal);
        // A missing property is cached as null too, so later leases on the same property do not
        // read the books again.
        Property? Prop(string id) => properties.TryGetValue(id, out Property? p)
            ? p
            : properties[id] = books.GetProperty(id);

        // The entity's cheques, read once and grouped by lease.
        ILookup<string, PdcMaster> pdcsByLease = books.GetPdcs(entityId).ToLookup(p => p.LeaseId);

        void Propose(string leaseId, CatchUpKind kind, JournalDraft draft)
        {
            var key = (draft.DocNo, draft.PostingDate);
            // The key is taken before any redating, so the check runs against the date the draft
            // was derived for, not the open-month date it may end up on.
            if (handled.Contains(key)) { already++; return; }

            // A posting date in an open month comes back unchanged; only a locked month moves it
            // forward.
            DateOnly datedFor = ClosedMonthDating.DateFor(isLocked, draft.PostingDate);
            if (datedFor != draft.PostingDate)
            {
                redated.Add(new RedatedPosting(draft.DocNo, draft.SourceType, draft.PostingDate, datedFor));
                draft = draft with { PostingDate = datedFor };
            }

            // Recording the key here stops a second source deriving the same number and date
            // within this one run from being proposed twice.
            handled.Add(key);
            proposed.Add(new CatchUpProposal(leaseId, kind, draft));

            if (rejected.Contains(key))
            {
                reproposed.Add(new CatchUpSkip(leaseId, draft.DocNo, draft.PostingDate,
                    "rejected earlier, proposed again"));
            }
        }

        // Leases in a stable, documented order, ascending number: nothing here hangs on which one come
        // first, but the order must be a chosen one rather than whatever the database happened to return.
        foreach (LeaseMaster lm in books.GetLeases(entityId).OrderBy(l => l.Id, StringComparer.Ordinal))
        {
            // A lease whose dates do not begin inside the range owes nothing inside it.
            if (lm.StartDate > upTo) { continue; }

            // A lease that starts after the chosen date is skipped before conversion, so such
            // leases never need a property.
            Lease lease = ReMasters.ToLease(lm);
            Property? property = Prop(lease.PropertyId);
            if (property is null)
            {
                // The lease id stands in as the document number, dated the chosen date, since no
                // draft exists to name.
                skipped.Add(new CatchUpSkip(lease.Id, lease.Id, upTo,
                    $"its property {lease.PropertyId} is not in the books"));
                continue;
            }

            // The rent charge code for the lease's type.
            string rentCode = ChargeCodes.RentFor(lease.Type);

            // Only cheques the entity collects are rent. Replaced cheques are included, after the live
            // ones; a cheque whose period is already invoiced or pending counts as already handled.
            foreach (Pdc pdc in pdcsByLease[lease.Id]
                .Select(p => p.ToPdc())
                .Where(p => p.Direction == PdcDirection.Received && p.DueDate <= upTo && p.CoveredFrom <= lease.LastDay)
                .OrderBy(p => p.State == PdcState.Replaced ? 1 : 0)
                .ThenBy(p => p.DueDate)
                .ThenBy(p => p.ChequeNo, StringComparer.Ordinal))
            {
                // The index is built once before the loop and updated by MarkPending, so two
                // cheques covering one period cannot both be invoiced in a single run.
                RentPeriodState state = periods.StateOf(pdc);
                if (state is RentPeriodState.Posted or RentPeriodState.Pending)
                {
                    already++;
                    continue;
                }

                JournalDraft invoice;
                try
                {
                    // Only the draft is used here; whatever the invoicing reports it could not
                    // read is dropped from the catch-up.
                    invoice = LeaseDue.Invoice(books, lease, pdc, property, rentCode).Draft;
                }
                catch (PostingException ex)
                {
                    // A cheque that fails to invoice is reported and the remaining cheques of the
                    // lease still run.
                    skipped.Add(new CatchUpSkip(lease.Id, "INV-" + pdc.ChequeNo, pdc.DueDate, ex.Message));
                    continue;
                }

                var before = proposed.Count;
                Propose(lease.Id, CatchUpKind.RentInvoice, invoice);

                // Marked pending the moment it is proposed, so the period is not offered again.
                if (proposed.Count > before)
                {
                    periods.MarkPending(pdc, invoice.DocNo);
                }
            }

            // Only the months the termination keeps are recognised and straight-lined.
            IEnumerable<ScheduleMonth> kept = LeaseTermination.Kept(lease);
            foreach (ScheduleMonth month in kept.Where(m => MonthEnded(m, upTo)))
            {
                JournalDraft? cash = PostingRules.RecogniseCash(lease, month);
                if (cash is not null) { Propose(lease.Id, CatchUpKind.Recognition, cash); }

                JournalDraft? adj = PostingRules.StraightLineAdjustment(lease, month);
                if (adj is not null) { Propose(lease.Id, CatchUpKind.StraightLining, adj); }
            }

            // Charges: each line's invoice on its FromDate, and each deferred line's monthly releases
            // for the months ended by the chosen date, as LeaseCharges.Post derives them.
            foreach (LeaseChargeLine chargeLine in books.GetLeaseChargeLines(lease.Id).Select(m => m.ToChargeLine())
                .Where(c => c.FromDate <= upTo && c.FromDate <= lease.LastDay)
                .OrderBy(c => c.FromDate)
                .ThenBy(c => c.Seq))
            {
                IReadOnlyList<JournalDraft> drafts;
                try
                {
                    drafts = LeaseCharges.Post(books, entityId, lease, chargeLine, property);
                }
                catch (PostingException ex)
                {
                    // The number given for a failed line follows the document number pattern the
                    // line would have had.
                    skipped.Add(new CatchUpSkip(lease.Id, $"INV-{lease.Id}-C{chargeLine.Seq:D2}",
                        chargeLine.FromDate, ex.Message));
                    continue;
                }

                foreach (JournalDraft draft in drafts)
                {
                    // Releases are offered only for months that have ended by the chosen date; the
                    // line's invoice is offered whenever its FromDate falls in range.
                    bool isRelease = draft.SourceType == "deferred_release";
                    if (isRelease && LeaseCatchUp.EndOfMonth(draft.PostingDate) > upTo)
                    {
                        continue;
                    }

                    Propose(lease.Id,
                        isRelease ? CatchUpKind.ChargeRelease : CatchUpKind.ChargeInvoice,
                        draft);
                }
            }
        }

        // Every asset's monthly depreciation and every prepayment's monthly release, for the months
        // ended by the chosen date.
        var disposedAssets = books.GetAssetDisposals(entityId)
            .ToDictionary(d => d.AssetId, StringComparer.Ordinal);
        foreach (Asset asset in books.GetAssets(entityId).OrderBy(a => a.Id, StringComparer.Ordinal))
        {
            // An asset with no disposal passes a null disposal into the monthly run.
            disposedAssets.TryGetValue(asset.Id, out AssetDisposal? disposal);

            foreach (JournalDraft draft in AssetRules.MonthlyRun(asset, disposal))
            {
                if (LeaseCatchUp.EndOfMonth(draft.PostingDate) <= upTo)
                {
                    Propose(asset.Id, CatchUpKind.Depreciation, draft);
                }
            }
        }

        foreach (Prepayment prepayment in books.GetPrepayments(entityId).OrderBy(p => p.Id, StringComparer.Ordinal))
        {
            foreach (JournalDraft draft in PrepaymentRules.Release(prepayment))
            {
                if (LeaseCatchUp.EndOfMonth(draft.PostingDate) <= upTo)
                {
                    Propose(prepayment.Id, CatchUpKind.PrepaymentRelease, draft);
                }
            }
        }

        // A stable, documented order for display: date, then lease, then what kind of thing it is.
        proposed.Sort((a, b) =>
        {
            int c = a.Draft.PostingDate.CompareTo(b.Draft.PostingDate);
            if (c != 0) { return c; }

            c = string.CompareOrdinal(a.LeaseId, b.LeaseId);
            return c != 0 ? c : a.Kind.CompareTo(b.Kind);
        });

        // The second value marks a run dated beyond today, which proposes postings dated in the
        // future.
        return new CatchUpResult(upTo, upTo > today, proposed, already, reproposed, redated, skipped);
    }

    /// <summary>
    /// <see cref="Plan"/>, then proposals filed for review, and <paramref name="upTo"/> recorded as the
    /// entity's last catch-up: provided it is later than the date already on record, so opening an old
    /// date afterwards cannot pull the record back.
    /// </summary>
    public static CatchUpResult Run(BooksFile books, ReviewQueue queue, string entityId,
        DateOnly upTo, DateOnly today)
    {
        CatchUpResult result = Plan(books, entityId, upTo, today);
        foreach (CatchUpProposal p in result.Proposed)
        {
            // Depreciation and prepayment releases belong to no lease, so they go straight into the
            // queue; everything else is filed against the lease it was derived from.
            if (p.Kind is CatchUpKind.Depreciation or CatchUpKind.PrepaymentRelease)
            {
                // These proposals carry the asset or prepayment id in the lease slot, so the lease
                // check in LeaseDue.File would refuse them.
                queue.Enqueue(p.Draft);
            }
            else
            {
                LeaseDue.File(books, queue, p.LeaseId, p.Draft);
            }
        }

        DateOnly? last = LastRun(books, entityId);
        // A missing or unparsable setting counts as never run, so any date is recorded; an equal
        // or earlier date leaves the record untouched.
        if (last is null || upTo > last.Value)
        {
            books.SetSetting(entityId, LastRunSetting, upTo.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }

        return result;
    }

    /// <summary>The date the entity was last caught up through, or null if it never has been.</summary>
    public static DateOnly? LastRun(BooksFile books, string entityId) =>
        DateOnly.TryParseExact(books.GetSetting(entityId, LastRunSetting), "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly d) ? d : null;

    /// <summary>The screen's statement of what running at <paramref name="upTo"/> will do.</summary>
    public static string WhatItDoes(DateOnly upTo, DateOnly today, DateOnly? lastRun)
    {
        string date = upTo.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        string body = "Proposes to the review queue everything your leases have fallen due for up to " + date +
            ": the invoice of each rent cheque whose date has come, each month's rent recognised once the " +
            "month has ended, straight-lining where the rent steps, charges and their monthly releases, and " +
            "each ended month of depreciation and of prepayments released. Nothing is posted until you " +
            "confirm it, and anything already in the books or waiting in the queue is not proposed again; " +
            "anything you rejected comes back until it is approved.";
        body += " Anything that fell due in a month you have closed is dated the 1st of the first open month after it.";
        if (upTo > today)
        {
            body += $" {date} is after today: postings dated in the future will be proposed.";
        }

        return lastRun is { } last
            ? $"{body} Last run up to {last:yyyy-MM-dd}."
            : $"{body} Not run on these books yet.";
    }

    /// <summary>A schedule month that has ended by the chosen date.</summary>
    private static bool MonthEnded(ScheduleMonth m, DateOnly upTo) =>
        (m.To != default ? m.To : EndOfMonth(m.Month)) <= upTo;

    /// <summary>
    /// Example: 2024-02-10 gives 2024-02-01, then 2024-03-01, then 2024-02-29.
    /// </summary>
    internal static DateOnly EndOfMonth(DateOnly d) => new DateOnly(d.Year, d.Month, 1).AddMonths(1).AddDays(-1);
}
