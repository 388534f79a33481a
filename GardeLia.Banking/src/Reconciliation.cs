using System;
using System.Collections.Generic;
using System.Linq;
using GardeLia.Kernel;

namespace GardeLia.Banking;

/// <summary>A book entry as the bank sees it: a movement on the bank account.</summary>
public sealed record BankLedgerEntry(long JournalId, string DocNo, DateOnly Date, Fils MoneyIn, string AccountCode, string Description);

/// <summary>One statement line and what it was matched against.</summary>
public sealed record ReconMatch(BankStatementLine Line, OpenItem? Item, MatchReason Reason, BankLedgerEntry? Entry = null)
{
    public bool IsMatched => Item != null || Entry != null;
    public bool IsInLedger => Entry != null;
}

public sealed record ReconResult(IReadOnlyList<ReconMatch> Matches, IReadOnlyList<BankStatementLine> Unmatched)
{
    public int MatchedCount => Matches.Count(m => m.IsMatched);
    /// <summary>
    /// Amounts are signed, so unmatched debits and credits offset each other in the total.
    /// </summary>
    public Fils SuspenseTotal => Unmatched.Aggregate(Fils.Zero, (a, l) => a + l.SignedAmount);
}

/// <summary>
/// Three-way matching: statement vs book ledger vs open items.
/// </summary>
public static class Reconciliation
{
    /// <summary>
    /// Book side: postings to the bank GL account, with reversed entries and
    /// their reversals dropped.
    /// </summary>
    public static IReadOnlyList<BankLedgerEntry> BankLedger(BooksFile books, string entityId, string glAccountCode)
    {
        // ToDictionary throws if two headers share a JournalId.
        var headers = books.GetJournalHeaders().ToDictionary(h => h.Id);
        var reversed = headers.Values
            .Where(h => h.SourceType == "reversal" && h.DocNo.StartsWith("REV-", StringComparison.Ordinal))
            .Select(h => h.DocNo[4..]).ToHashSet(StringComparer.Ordinal);

        return books.GetAllPostedLines()
            .Where(l => l.EntityId == entityId && l.AccountCode == glAccountCode)
            .GroupBy(l => l.JournalId)
            .Select(g =>
            {
                // Every posted line's JournalId must have a header, or this lookup throws.
                var h = headers[g.Key];
                return (h, new BankLedgerEntry(g.Key, h.DocNo, h.PostingDate,
                    new Fils(g.Sum(l => l.Debit.Value - l.Credit.Value)), glAccountCode, h.Description));
            })
            .Where(x => x.Item2.MoneyIn.Value != 0)
            .Where(x => x.h.SourceType != "reversal" || !x.h.DocNo.StartsWith("REV-", StringComparison.Ordinal))
            .Where(x => !reversed.Contains(x.h.DocNo))
            .Select(x => x.Item2)
            .OrderBy(e => e.Date).ThenBy(e => e.JournalId)
            .ToList();
    }

    /// <summary>
    /// Bank ↔ GL reconciliation: each line is tied to a posting of the same
    /// amount whose DocNo appears in the reference or narrative, or else to the single
    /// posting of that amount dated within the statement period. The rest goes to
    /// receipt matching; whatever is left then is suspense.
    /// </summary>
    public static ReconResult Reconcile(BankStatement statement, IReadOnlyList<BankLedgerEntry> bankLedger,
        IReadOnlyList<OpenItem> openItems)
    {
        var matches = new List<ReconMatch>();
        var byAmount = ByAmount(bankLedger, e => e.MoneyIn.Value);
        var unmatched = new List<BankStatementLine>();
        var first = statement.Lines.Count == 0 ? DateOnly.MinValue : statement.Lines.Min(l => l.ValueDate);
        var last = statement.Lines.Count == 0 ? DateOnly.MaxValue : statement.Lines.Max(l => l.ValueDate);

        foreach (var line in statement.Lines)
        {
            var amount = line.SignedAmount.Value;
            var refUpper = line.Reference.ToUpperInvariant();
            var narrUpper = line.Narrative.ToUpperInvariant();
            // The list is the one held in byAmount, so removing a hit stops the same posting from
            // matching a later line. An amount with no postings gets a fresh empty list.
            var candidates = byAmount.GetValueOrDefault(amount) ?? [];
            // An empty DocNo is skipped because every string contains the empty string. The ledger
            // is sorted by date, then JournalId, so the earliest posting wins among equal amounts.
            var hit = candidates.FirstOrDefault(e => e.DocNo.Length > 0
                && (refUpper.Contains(e.DocNo.ToUpperInvariant())
                    || narrUpper.Contains(e.DocNo.ToUpperInvariant())));

            if (hit != null)
            {
                matches.Add(new ReconMatch(line, null, MatchReason.InBankLedgerByReference, hit));
                candidates.Remove(hit);
            }
            else
            {
                // The window is the min-to-max value date of the whole statement. It is not
                // limited to this line's date.
                var inWindow = candidates.Where(e => e.Date >= first && e.Date <= last).ToList();
                // Two or more postings of this amount in the window are ambiguous, so none is
                // chosen.
                if (inWindow.Count == 1)
                {
                    matches.Add(new ReconMatch(line, null, MatchReason.InBankLedger, inWindow[0]));
                    candidates.Remove(inWindow[0]);
                }
                else unmatched.Add(line);
            }
        }

        // Only lines not tied to the ledger go on to receipt matching, so a line is matched at
        // most once.
        var receipts = MatchReceipts(statement with { Lines = unmatched }, openItems);
        matches.AddRange(receipts.Matches);
        return new ReconResult(matches, receipts.Unmatched);
    }

    /// <summary>
    /// Credit-side matching against open items. Exact amount + reference is certain;
    /// amount + counterparty is probable; amount alone is unambiguous only when
    /// exactly one item carries that amount — otherwise it is suspense.
    /// </summary>
    public static ReconResult MatchReceipts(BankStatement statement, IReadOnlyList<OpenItem> openItems)
    {
        var opens = ByAmount(openItems.Where(i => i.IsOpen), i => i.Outstanding.Value);
        var matches = new List<ReconMatch>();
        var unmatched = new List<BankStatementLine>();

        // Only credit lines are considered here.
        foreach (var line in statement.Lines.Where(l => l.IsCredit))
        {
            var amount = line.SignedAmount.Value;
            var refUpper = line.Reference.ToUpperInvariant();
            var narrUpper = line.Narrative.ToUpperInvariant();
            var candidates = opens.GetValueOrDefault(amount) ?? [];

            var exact = candidates.FirstOrDefault(i => i.DocNo.Length > 0
                && (refUpper.Contains(i.DocNo.ToUpperInvariant())
                    || narrUpper.Contains(i.DocNo.ToUpperInvariant())));
            if (exact != null)
            {
                matches.Add(new(line, exact, MatchReason.ExactAmountAndReference));
                candidates.Remove(exact);
                continue;
            }
            var byParty = candidates.FirstOrDefault(i => i.Counterparty.Length > 0
                && narrUpper.Contains(i.Counterparty.ToUpperInvariant()));
            if (byParty != null)
            {
                matches.Add(new(line, byParty, MatchReason.ExactAmountAndCounterparty));
                candidates.Remove(byParty);
                continue;
            }
            // The list has already shrunk from earlier matches, so a second line with the same
            // amount can match by amount alone once only one item is left.
            if (candidates.Count == 1)
            {
                matches.Add(new(line, candidates[0], MatchReason.ExactAmount));
                candidates.RemoveAt(0);
                continue;
            }
            unmatched.Add(line);
        }
        return new ReconResult(matches, unmatched);
    }

    /// <summary>
    /// Groups items by exact amount in minor units and keeps input order within each group.
    /// </summary>
    private static Dictionary<long, List<T>> ByAmount<T>(IEnumerable<T> items, Func<T, long> amount)
    {
        var dict = new Dictionary<long, List<T>>();
        foreach (var item in items)
        {
            var key = amount(item);
            if (!dict.TryGetValue(key, out var list)) dict[key] = list = [];
            list.Add(item);
        }
        return dict;
    }
}
