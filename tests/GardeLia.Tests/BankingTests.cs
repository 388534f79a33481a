/*
 * Checks bank statement handling and receivable aging against books built by TestBooks. An MT940
 * message is parsed, stored, reloaded and reconciled against the bank ledger on account 1100 and
 * the open receivables on 1200, and whatever receipt stays unmatched is counted as suspense.
 * Statements inside a message are checked to be accepted or rejected one at a time. Aging is
 * checked to bucket each tenant's balance after receipts and advances and to total the 1200
 * balance.
 */
using GardeLia.Banking;
using GardeLia.RealEstate;
using static GardeLia.Tests.TestBooks;

namespace GardeLia.Tests;

public class StatementTests
{
    /// <summary>
    /// The :61: lines move the zero opening balance by +10,000.00, −2,100.00, +31,500.00, +777.00
    /// and −315.00, which gives the 39,862.00 closing balance that :62F: states, so the message
    /// ties. Amounts are read into fils, hence 3_986_200 below.
    /// </summary>
    private const string July = """
        :20:STMT-2025-07
        :25:AE070331234567890123456
        :28C:7/1
        :60F:C250701AED0,00
        :61:250702C10000,00NTRFRCT-1108//BK1
        :86:OWNER COLLECTION MARINA VISTA
        :61:250703D2100,00NTRFPAY-0042//BK2
        :86:SUPPLIER PAYMENT VERTEX
        :61:250705C31500,00NTRFNONREF//BK3
        :86:TFR IN NORTHWIND INTERIORS LLC
        :61:250706C777,00NTRFNONREF//BK4
        :86:TFR IN UNIDENTIFIED
        :61:250707D315,00NCHGCHG1//BK5
        :86:BANK CHARGES QTR
        :62F:C250707AED39862,00
        """;

    [Fact]
    public void Mt940StatementImportsAndReconcilesWithWhatIsUnmatchedLeftInSuspense()
    {
        using var t = Create();
        var lease = t.AddLease(CommercialLease("L-1", new RentSegment(12, new Fils(1_000_000))));
        var cheque = QuarterCheque(lease, "CHQ-3", D(2025, 7, 1), 3_000_000);
        // The invoice for CHQ-3 is the open receivable that the 31,500.00 receipt must match by
        // amount and counterparty. RCT-1108 and PAY-0042 go to account 1100 so that their
        // statement lines match the bank ledger by reference.
        t.Engine.Post(LeaseDue.Invoice(t.Books, lease, cheque, t.Books.GetProperty(Tower)!).Draft);
        t.Engine.Post(PostingRules.OwnerCollection(EntityId, "RCT-1108", Tower, "1100", new Fils(1_000_000), D(2025, 7, 2)));
        t.Post("PAY-0042", D(2025, 7, 3), Dr("2100", 210_000), Cr("1100", 210_000));

        var import = Mt940Import.Parse(July);
        Assert.True(import.Clean);
        var id = StatementStore.Save(t.Books, EntityId, import.Statements[0], "July statement", July, new DateTime(2025, 7, 8, 0, 0, 0, DateTimeKind.Utc), "BK-POOL-1");
        var (master, statement) = StatementStore.Latest(t.Books, EntityId)!.Value;
        Assert.Equal((id, "AE070331234567890123456", 3_986_200L), (master.Id, statement.Account, statement.Closing.Value));
        Assert.Equal(import.Statements[0].Lines, statement.Lines);

        var result = Reconciliation.Reconcile(statement, Reconciliation.BankLedger(t.Books, EntityId, "1100"),
            Subledger.OpenItems(t.Books, EntityId, SubledgerKind.Receivable, "1200"));

        Assert.Equal(
            [("RCT-1108", MatchReason.InBankLedgerByReference), ("PAY-0042", MatchReason.InBankLedgerByReference),
             ("INV-CHQ-3", MatchReason.ExactAmountAndCounterparty)],
            result.Matches.Select(m => (m.Entry?.DocNo ?? m.Item!.DocNo, m.Reason)));
        // The unidentified receipt alone is suspense; the bank charge, a payment out, is in neither list.
        Assert.Equal([77_700L], result.Unmatched.Select(l => l.SignedAmount.Value));
        Assert.Equal(77_700, result.SuspenseTotal.Value);
        Assert.DoesNotContain(result.Matches, m => m.Line.SignedAmount.Value == -31_500);
    }

    [Fact]
    public void OfTwoLikeReceiptsOnlyTheOneLeftOverIsSuspense()
    {
        // `receipt with { }` gives a second line equal by value, so the two receipts cannot be
        // told apart by content. With one open item of the same 500.00, only one receipt may match
        // and the other is left over.
        var receipt = new BankStatementLine(D(2025, 7, 2), new Fils(50_000), "NTRF", "NONREF", "TFR IN");
        var statement = new BankStatement("AE070331234567890123456", "AED", Fils.Zero, new Fils(100_000), [receipt, receipt with { }]);

        var result = Reconciliation.Reconcile(statement, [], [new OpenItem("Tenant", "INV-1", D(2025, 7, 1), new Fils(50_000), Fils.Zero)]);

        Assert.Single(result.Matches);
        Assert.Single(result.Unmatched);
    }

    [Fact]
    public void Mt940MessageThatDoesNotTieOrLacksABalanceIsRejectedWhole()
    {
        // Each message opens at 100.00 and adds one 50.00 credit. GOOD closes at 150.00 and ties,
        // SHORT claims 140.00 and fails, and OPEN has no :62F: line at all.
        string Message(string reference, string closing) =>
            "{4:\n:20:" + reference + "\n:25:AE070331234567890123456\n:60F:C250701AED100,00\n"
            + ":61:250702C50,00NTRFREF//X\n:86:TFR IN\n" + closing + "-}";

        var import = Mt940Import.Parse(Message("GOOD", ":62F:C250702AED150,00\n")
            + Message("SHORT", ":62F:C250702AED140,00\n") + Message("OPEN", ""));

        Assert.False(import.Clean);
        // Only the accepted statement counts toward LineCount and Statements; the rejected ones
        // appear only in Exceptions, in message order.
        Assert.Equal(1, import.LineCount);
        Assert.Equal(15_000, Assert.Single(import.Statements).Closing.Value);
        Assert.Collection(import.Exceptions,
            e => Assert.Equal(("SHORT", "balance does not tie: 100.00 + moves = 150.00 != 140.00"), (e.Reference, Assert.Single(e.Errors))),
            e => Assert.Equal(("OPEN", "no closing balance"), (e.Reference, Assert.Single(e.Errors))));
    }
}

public class SubledgerTests
{
    [Fact]
    public void DebtorAgingBucketsWhatEachTenantStillOwesAfterReceiptsAndAdvances()
    {
        using var t = Create();
        var commercial = t.AddLease(CommercialLease("L-1", new RentSegment(12, new Fils(1_000_000))));
        var residential = t.AddLease(new Lease("L-R1", EntityId, Court, "Harbour Point Cafe LLC", LeaseType.ResidentialExempt,
            D(2025, 5, 1), [new RentSegment(12, new Fils(800_000))]));
        foreach (var (lease, pdc) in new[]
        {
            (commercial, QuarterCheque(commercial, "CHQ-1", D(2025, 1, 1), 3_000_000)),
            (commercial, QuarterCheque(commercial, "CHQ-2", D(2025, 4, 1), 3_000_000)),
            (residential, QuarterCheque(residential, "CHQ-R1", D(2025, 5, 1), 2_400_000) with { GrossAmount = new Fils(2_400_000) }),
        })
            t.Engine.Post(LeaseDue.Invoice(t.Books, lease, pdc, t.Books.GetProperty(lease.PropertyId)!).Draft);
        t.Engine.Post(Journal("RCT-0301", D(2025, 3, 1), Dr("1100", 1_000_000), Cr("1200", 1_000_000))
            with { CounterpartyName = "Northwind Interiors LLC" });
        var advance = new Advance("ADV-1", EntityId, Court, "Harbour Point Cafe LLC", new Fils(500_000), D(2025, 4, 20), "2210", "Paid ahead");
        var applied = new AdvanceApplication("APP-1", EntityId, advance.Id, "INV-CHQ-R1", new Fils(500_000), D(2025, 5, 5));
        t.Books.AddAdvance(advance);
        t.Books.AddAdvanceApplication(applied);
        t.Engine.Post(AdvanceRules.Receive(advance, "1100", advance.ReceivedOn));
        t.Engine.Post(AdvanceRules.Apply(advance, applied, "1200"));

        var items = Subledger.OpenItems(t.Books, EntityId, SubledgerKind.Receivable, "1200");
        var aging = Subledger.AgeAll(items, D(2025, 6, 30)).ToDictionary(a => a.Counterparty);

        // The 1_000_000 receipt reduces the oldest commercial invoice from 3_150_000 to 2_150_000,
        // and the 500_000 advance reduces the residential one from 2_400_000 to 1_900_000; CHQ-2
        // stays whole.
        Assert.Equal([2_150_000L, 3_150_000L, 1_900_000L], items.Select(i => i.Outstanding.Value));
        // At 30 June, CHQ-1 (1 January) is 180 days old and falls in the last of the five buckets,
        // CHQ-2 (1 April) at 90 days falls in the fourth, and CHQ-R1 (1 May) at 60 days falls in
        // the one labelled 31-60.
        Assert.Equal([0L, 0L, 0L, 3_150_000L, 2_150_000L], aging["Northwind Interiors LLC"].Buckets.Select(b => b.Amount.Value));
        Assert.Equal(1_900_000, aging["Harbour Point Cafe LLC"].Buckets.Single(b => b.Label == "31-60").Amount.Value);
        // Aging must account for every fils on 1200: its total equals both the ledger balance and
        // the sum of the open items.
        Assert.Equal(t.Balance("1200"), Subledger.AgingTotal(aging.Values).Value);
        Assert.Equal(Subledger.OpenBalance(items), Subledger.AgingTotal(aging.Values));
    }
}
