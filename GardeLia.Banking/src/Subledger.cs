using GardeLia.Kernel;

namespace GardeLia.Banking;

public enum SubledgerKind { Receivable, Payable }

/// <summary>
/// One debt, on the original document, in the money it was written about.
///
/// Original is in DOCUMENT FILS — never re-rated with today's rate. Allocated is what
/// later receipts, payments and applied advances have cleared against it. Counterparty
/// comes from the journal header.
/// </summary>
public sealed record OpenItem(
    string Counterparty,
    string DocNo,
    DateOnly Date,
    Fils Original,
    Fils Allocated
)
{
    public Fils Outstanding => Original - Allocated;
    public bool IsOpen => Outstanding.Value != 0;
}

public sealed record AgingBucket(string Label, Fils Amount);

public sealed record Aging(
    string Counterparty,
    IReadOnlyList<AgingBucket> Buckets,
    Fils Total
);

/// <summary>
/// Sub-ledger with open items and ageing.
///
/// Every counterparty's aging is derived from the control account it belongs to.
/// </summary>
public static class Subledger
{
    /// <summary>
    /// Open items on a control account. Debits (credits for payables) open an item per
    /// document; the opposite side clears items, first against applied advances, then
    /// oldest first.
    /// </summary>
    public static IReadOnlyList<OpenItem> OpenItems(BooksFile books, string entityId,
        SubledgerKind kind, string controlAccount)
    {
        var headers = books.GetJournalHeaders().ToDictionary(h => h.Id);
        var lines = books.GetAllPostedLines()
            .Where(l => l.EntityId == entityId && l.AccountCode == controlAccount)
            .OrderBy(l => l.JournalId).ToList();

        // Advances are reduced BEFORE clearing: an amount paid up front was never a
        // receivable, so it must not reappear as an open debtor.
        var advances = kind == SubledgerKind.Receivable
            ? books.GetAdvanceApplications(entityId)
                   .GroupBy(a => a.InvoiceDocNo, StringComparer.OrdinalIgnoreCase)
                   .ToDictionary(g => g.Key,
                                 g => g.Sum(a => a.Amount.Value), StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        var items = new Dictionary<string, (List<(string DocNo, DateOnly Date, long Amount)> Charges, long Paid)>();
        // Journals whose header carries no counterparty are named from the lease tenants
        // once per entity here.
        var namedLater = kind == SubledgerKind.Receivable
            ? books.LeaseTenantsOfUnnamedJournals(entityId)
            : new Dictionary<long, string>();
        foreach (var l in lines)
        {
            // Throws if a posted line refers to a journal id with no header.
            var h = headers[l.JournalId];
            var cp = !string.IsNullOrWhiteSpace(h.CounterpartyName)
                ? h.CounterpartyName!
                : namedLater.TryGetValue(l.JournalId, out var fromLease) ? fromLease : "(unknown)";
            var net = kind == SubledgerKind.Receivable
                ? l.Debit.Value - l.Credit.Value
                : l.Credit.Value - l.Debit.Value;   // payable grows on credit
            // The tuple is a value copy; the write-back below is what stores the added paid
            // amount.
            if (!items.TryGetValue(cp, out var d)) d = (new(), 0);
            // A line with zero net counts as paid zero and opens no item.
            if (net > 0)
                d.Charges.Add((h.DocNo, l.PostingDate, net));
            else
                d.Paid += -net;
            items[cp] = d;
        }

        var result = new List<OpenItem>();
        foreach (var (cp, d) in items)
        {
            // Charges with the same date keep the journal id order from above, so ties clear in
            // posting order.
            var ordered = d.Charges.OrderBy(c => c.Date).ToList();
            var alloc = new long[ordered.Count];
            var paid = d.Paid;
            // The advance balances are copied for each counterparty, so an advance keyed by a
            // document number can be drawn again by another counterparty using the same number.
            var remAdv = new Dictionary<string, long>(advances, StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < ordered.Count; i++)
                if (remAdv.TryGetValue(ordered[i].DocNo, out var adv))
                {
                    // Advances only apply up to what has actually been paid, and an advance is
                    // consumed per document number, so it never clears more than its amount across
                    // duplicate doc numbers.
                    var ua = Math.Min(Math.Min(adv, ordered[i].Amount), paid);
                    alloc[i] = ua; paid -= ua; remAdv[ordered[i].DocNo] = adv - ua;
                }
            // What remains after advances clears charges oldest first; leftover payment beyond all
            // charges is dropped, not carried as a credit item.
            for (var i = 0; i < ordered.Count && paid > 0; i++)
            {
                var take = Math.Min(ordered[i].Amount - alloc[i], paid);
                alloc[i] += take;
                paid -= take;
            }
            for (var i = 0; i < ordered.Count; i++)
                result.Add(new OpenItem(cp, ordered[i].DocNo, ordered[i].Date,
                    new Fils(ordered[i].Amount), new Fils(alloc[i])));
        }
        return result;
    }

    /// <summary>
    /// Zero for an empty sequence.
    /// </summary>
    public static Fils OpenBalance(IEnumerable<OpenItem> items) =>
        items.Aggregate(Fils.Zero, (a, i) => a + i.Outstanding);

    public static IReadOnlyList<Aging> AgeAll(IEnumerable<OpenItem> items, DateOnly asOf)
    {
        string[] labels = ["Current", "1-30", "31-60", "61-90", "90+"];
        var result = new List<Aging>();
        // Fully cleared items are left out, so a counterparty with nothing open gets no aging row.
        foreach (var g in items.Where(i => i.IsOpen).GroupBy(i => i.Counterparty))
        {
            var buckets = labels.ToDictionary(l => l, _ => 0L);
            foreach (var i in g)
            {
                // A document dated after asOf gives a negative day count and is aged as Current.
                // Example: dated the 1st, asOf the 31st is 30 days, so it falls in 1-30.
                var days = asOf.DayNumber - i.Date.DayNumber;
                var label = days <= 0 ? "Current" : days <= 30 ? "1-30" : days <= 60 ? "31-60"
                          : days <= 90 ? "61-90" : "90+";
                buckets[label] += i.Outstanding.Value;
            }
            var bs = labels.Select(l => new AgingBucket(l, new Fils(buckets[l]))).ToList();
            // Total is the sum of the buckets and so equals that counterparty's open balance.
            result.Add(new Aging(g.Key, bs, new Fils(buckets.Values.Sum())));
        }
        return result;
    }

    /// <summary>
    /// Sum of every aging bucket.
    /// </summary>
    public static Fils AgingTotal(IEnumerable<Aging> aging) =>
        aging.Aggregate(Fils.Zero, (a, x) => a + x.Total);
}
