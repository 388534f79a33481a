/*
 * Covers the lease side of the books. It derives a lease, its post-dated cheques and its other
 * charges from a payment schedule; turns cheques that have come due into invoices and
 * deferred-charge releases; and runs the catch-up that files due postings for review. It also
 * records cheque payments, drives the cheque state machine, and checks termination, amendment and
 * the free-tier lease cap. Most tests build fresh books around a 2025 commercial lease in Tower,
 * post or queue the drafts, then check balances and messages.
 */
using GardeLia.RealEstate;
using static GardeLia.Tests.TestBooks;

namespace GardeLia.Tests;

public class LeaseScheduleTests
{
    /// <summary>
    /// A calendar-2025 commercial lease header shared by the schedule tests.
    /// </summary>
    private static readonly ScheduleHeader Year2025 = new("L-MARINA-07", EntityId, Tower, "Northwind Interiors LLC",
        LeaseType.CommercialStandard, D(2025, 1, 1), D(2025, 12, 31));

    /// <summary>
    /// Builds one rent row whose cheque is dated on its first day and which covers whole months:
    /// from January 1 for 3 months runs to March 31.
    /// </summary>
    private static SchedulePayment Rent(int row, string cheque, DateOnly from, int months, long gross) =>
        new(row, ChargeCodes.RentCommercial, from, cheque, new Fils(gross), from, from.AddMonths(months).AddDays(-1));

    /// <summary>The lease screen's derivation: the entity's charge codes and the rate in force on each.</summary>
    private static ScheduleDerivation Derive(TestBooks t, ScheduleHeader header, params SchedulePayment[] payments) =>
        PaymentSchedule.Derive(header, payments,
            t.Books.GetChargeCodes(EntityId).ToDictionary(c => c.Code, StringComparer.OrdinalIgnoreCase),
            (code, on) => VatRates.RateFor(t.Books, EntityId, code, on));

    [Fact]
    public void PaymentScheduleDerivesOneFlatRentItsChequesAndItsDeposit()
    {
        using var t = Create();
        // Four quarterly cheques at 5% VAT, the last a fil over: still one flat rent.
        var derived = Derive(t, Year2025,
            Rent(0, "CHQ-1", D(2025, 1, 1), 3, 3_150_000), Rent(1, "CHQ-2", D(2025, 4, 1), 3, 3_150_000),
            Rent(2, "CHQ-3", D(2025, 7, 1), 3, 3_150_000), Rent(3, "CHQ-4", D(2025, 10, 1), 3, 3_150_001),
            new SchedulePayment(4, ChargeCodes.SecurityDeposit, D(2025, 1, 1), null, new Fils(2_000_000), null, null));

        // Derived is true when the schedule produced a lease.
        Assert.True(derived.Derived);
        var lease = derived.Lease!;
        // A gross quarter of 3_150_000 at 5% VAT is 3_000_000 net, or 1_000_000 a month. The last
        // cheque's extra fil lands in the final month, giving 11 months at 1_000_000 and one at
        // 1_000_001.
        Assert.Equal([new RentSegment(11, new Fils(1_000_000)), new RentSegment(1, new Fils(1_000_001))], lease.Segments);
        Assert.Equal(D(2025, 12, 31), lease.EndDate);
        // The one-fil difference still counts as a flat rent, and a warning says nothing is
        // straight-lined.
        Assert.True(lease.IsFlat);
        Assert.Contains(derived.Warnings, w => w.StartsWith("The rent is one flat rent of") && w.Contains("Nothing is straight-lined."));
        Assert.Equal(["CHQ-1", "CHQ-2", "CHQ-3", "CHQ-4"], derived.Pdcs.Select(p => p.ChequeNo));
        // Every derived cheque starts on hand and received.
        Assert.All(derived.Pdcs, p => Assert.Equal((PdcState.OnHand, PdcDirection.Received), (p.State, p.Direction)));
        Assert.Equal(3_000_001, derived.Pdcs[3].NetAmount.Value);
        var deposit = Assert.Single(derived.ChargeLines);
        // The deposit row has no cheque, so it becomes a charge line running to the lease end, not
        // a cheque.
        Assert.Equal((ChargeCodes.SecurityDeposit, 2_000_000L, D(2025, 12, 31)), (deposit.ChargeCode, deposit.Amount.Value, deposit.ToDate));
        // One flat rent is recognised as it is invoiced: nothing to straight-line.
        Assert.All(StraightLineEngine.Generate(lease), m => Assert.True(m.StraightLineAdjustment.IsZero));
    }

    [Fact]
    public void SteppedRentIsStraightLinedOverTheTermToTheSameTotal()
    {
        using var t = Create();
        var lease = Derive(t, Year2025,
            Rent(0, "CHQ-1", D(2025, 1, 1), 6, 6_300_000), Rent(1, "CHQ-2", D(2025, 7, 1), 6, 7_560_000)).Lease!;

        // 6_300_000 and 7_560_000 over six months each at 5% VAT give 1_000_000 and 1_200_000 a
        // month.
        Assert.Equal([new RentSegment(6, new Fils(1_000_000)), new RentSegment(6, new Fils(1_200_000))], lease.Segments);
        Assert.False(lease.IsFlat);
        var schedule = StraightLineEngine.Generate(lease);
        // 6 × 1_000_000 + 6 × 1_200_000 = 13_200_000, spread evenly as 1_100_000 a month.
        Assert.All(schedule, m => Assert.Equal(1_100_000, m.StraightLine.Value));
        Assert.Equal(lease.TotalNetConsideration.Value, schedule.Sum(m => m.StraightLine.Value));
        // In January recognition is 100_000 above cash, so the adjustment debits 2600. In December
        // cash is 100_000 above it, so the adjustment debits 4100.
        var first = PostingRules.StraightLineAdjustment(lease, schedule[0])!;
        Assert.Equal(("2600", 100_000L), (first.Lines[0].AccountCode, first.Lines[0].Debit.Value));
        var last = PostingRules.StraightLineAdjustment(lease, schedule[11])!;
        Assert.Equal(("4100", 100_000L), (last.Lines[0].AccountCode, last.Lines[0].Debit.Value));
    }

    [Fact]
    public void PaymentScheduleWithAGapAWrongChargeAndAChequeWrittenTwiceReportsEveryProblem()
    {
        using var t = Create();
        // The schedule has four problems: CHQ-1 is used twice, nothing covers April to June, there
        // is a residential-rent row on a commercial lease, and one charge code is unknown.
        var derived = Derive(t, Year2025,
            Rent(0, "CHQ-1", D(2025, 1, 1), 3, 3_150_000), Rent(1, "CHQ-1", D(2025, 7, 1), 6, 6_300_000),
            new SchedulePayment(2, ChargeCodes.RentResidential, D(2025, 1, 1), null, new Fils(100), null, null),
            new SchedulePayment(3, "parking", D(2025, 1, 1), null, new Fils(100), null, null));

        // Any problem means no lease and no cheques.
        Assert.False(derived.Derived);
        Assert.Null(derived.Lease);
        Assert.Empty(derived.Pdcs);
        // The problems are checked in order of row, then field.
        Assert.Collection(derived.Problems.OrderBy(p => p.Row).ThenBy(p => p.Field),
            p => Assert.Equal((1, ScheduleField.Cheque), (p.Row, p.Field)),
            p => Assert.Contains("Nothing pays rent for 2025-04-01 to 2025-06-30", p.Message),
            p => Assert.Contains("this is a commercial lease, whose rent is Commercial rent", p.Message),
            p => Assert.Contains("There is no charge called parking", p.Message));
    }
}

public class LeaseDueTests
{
    /// <summary>
    /// Builds books with commercial lease L-1 and four quarterly cheques from 2025-01-01. The
    /// amounts are 3_000_000, except the last two, which are 3_600_000 when the rent has more than
    /// one step.
    /// </summary>
    private static TestBooks WithLease(out Lease lease, out Pdc[] cheques, params RentSegment[] steps)
    {
        var t = Create();
        // With no steps given, the rent is 12 months at 1_000_000.
        var l = CommercialLease("L-1", steps.Length > 0 ? steps : [new RentSegment(12, new Fils(1_000_000))]);
        cheques = [.. Enumerable.Range(0, 4).Select(q => QuarterCheque(l, $"CHQ-{q + 1}", D(2025, 1, 1).AddMonths(3 * q),
            l.Segments.Count > 1 && q >= 2 ? 3_600_000 : 3_000_000))];
        lease = t.AddLease(l, cheques);
        return t;
    }

    [Fact]
    public void LeaseDueInvoicesEachChequeComeDueAndReleasesItsDeferredCharges()
    {
        using var t = WithLease(out var lease, out var cheques);
        // A face a fil over net plus VAT is rounding: the invoice takes the cheque's own split.
        cheques[1] = cheques[1] with { GrossAmount = new Fils(3_150_001) };
        // A 1_200_000 service charge for the year, invoiced once and released month by month.
        var service = new LeaseChargeLine(lease.Id, 0, ChargeCodes.ServiceCharge, new Fils(1_200_000), D(2025, 1, 1), D(2025, 12, 31));

        // As of 2025-04-30 the January and April cheques are due, and the July and October cheques
        // are not.
        var (drafts, unreadable) = LeaseDue.Derive(t.Books, lease, cheques, [service], t.Books.GetProperty(Tower)!, D(2025, 4, 30));

        Assert.Empty(unreadable);
        Assert.Equal(["INV-CHQ-1", "INV-CHQ-2", "INV-L-1-C00", "DEF-service_charge-L-1-000", "DEF-service_charge-L-1-001",
            "DEF-service_charge-L-1-002", "DEF-service_charge-L-1-003"], drafts.Select(d => d.DocNo));
        foreach (var d in drafts) t.Engine.Post(d);
        // 1200 holds the two invoiced faces: 3_150_000 + 3_150_001 = 6_300_001.
        Assert.Equal(6_300_001, t.Balance("1200"));
        // 1210 holds the service charge plus 5% VAT: 1_260_000.
        Assert.Equal(1_260_000, t.Balance("1210"));
        // VAT is 150_000 + 150_001 on the cheques plus 60_000 on the service charge, all credited,
        // giving -360_001.
        Assert.Equal(-360_001, t.Balance("2300"));
        // 2200 holds 6_000_000 of rent plus the 1_200_000 service charge, less the 400_000
        // released, all as a credit.
        Assert.Equal(-6_800_000, t.Balance("2200"));
        // Four months of 100_000 service charge have been released to 4600.
        Assert.Equal(-400_000, t.Balance("4600"));
        // Every VAT line carries tax code SR and the emirate Dubai.
        Assert.All(t.Books.GetAllPostedLines().Where(l => l.AccountCode == "2300"), l => Assert.Equal(("SR", "Dubai"), (l.TaxCode, l.Emirate)));
    }

    [Fact]
    public void LeaseDueRefusesAnIssuedChequeAndNamesAFaceThatIsNotNetPlusVat()
    {
        using var t = WithLease(out var lease, out var cheques);
        var property = t.Books.GetProperty(Tower)!;

        // A face of 3_200_000 is not 3_000_000 + 150_000, so the message names the gap and the
        // invoice still raises 3_150_000.
        var (draft, unread) = LeaseDue.Invoice(t.Books, lease, cheques[0] with { GrossAmount = new Fils(3_200_000) }, property);
        Assert.Equal("cheque CHQ-1: its face value 32000.00 is not its net 30000.00 plus 1500.00 VAT at the rate in force, so the invoice raises 31500.00", unread);
        Assert.Equal(3_150_000, draft.Lines[0].Debit.Value);

        // An issued cheque makes Derive throw instead of invoicing it.
        var issued = cheques[0] with { Direction = PdcDirection.Issued };
        Assert.Contains("ISSUED cheque", Assert.Throws<PostingException>(() =>
            LeaseDue.Derive(t.Books, lease, [issued], [], property, D(2025, 4, 30))).Message);
    }

    [Fact]
    public void CatchUpFilesWhatFellDueForReviewOnce()
    {
        using var t = WithLease(out _, out _, new RentSegment(6, new Fils(1_000_000)), new RentSegment(6, new Fils(1_200_000)));
        var q = t.Queue;

        // A run for February 28 finds CHQ-1 due, and January and February each need a recognition
        // and a straight-lining draft.
        var run = LeaseCatchUp.Run(t.Books, q, EntityId, D(2025, 2, 28), D(2025, 2, 28));

        Assert.Equal((1, 2, 2), (run.Count(CatchUpKind.RentInvoice), run.Count(CatchUpKind.Recognition), run.Count(CatchUpKind.StraightLining)));
        Assert.Equal(["INV-CHQ-1", "REC-L-1-000", "SL-L-1-000", "REC-L-1-001", "SL-L-1-001"], run.Proposed.Select(p => p.Draft.DocNo));
        // All five drafts wait as pending review items; none is posted by the run.
        Assert.Equal(5, q.PendingCount(EntityId));
        // The run's date is recorded and read back by LastRun.
        Assert.Equal(D(2025, 2, 28), LeaseCatchUp.LastRun(t.Books, EntityId));
        Assert.All(q.AcceptAll(EntityId), o => Assert.True(o.Posted, o.Message));
        // Two months straight-lined at 1_100_000 each leave 4100 at -2_200_000.
        Assert.Equal(-2_200_000, t.Balance("4100"));

        // A second run proposes nothing and counts the five it already handled.
        var again = LeaseCatchUp.Run(t.Books, q, EntityId, D(2025, 2, 28), D(2025, 2, 28));
        Assert.Empty(again.Proposed);
        Assert.Equal(5, again.AlreadyHandled);
    }

    [Fact]
    public void CatchUpDatesAClosedMonthForwardAndProposesARejectedPostingAgain()
    {
        using var t = WithLease(out _, out _);
        // January is closed before the run, so its postings must be dated later.
        t.Engine.ClosePeriod(EntityId, "2025-01");
        var q = t.Queue;

        var run = LeaseCatchUp.Run(t.Books, q, EntityId, D(2025, 1, 31), D(2025, 1, 31));

        // Both January drafts are listed as redated, and each is proposed for 2025-02-01.
        Assert.Equal(["INV-CHQ-1", "REC-L-1-000"], run.Redated.Select(r => r.DocNo));
        Assert.All(run.Proposed, p => Assert.Equal(D(2025, 2, 1), p.Draft.PostingDate));
        var recognition = q.Pending(EntityId).Single(i => i.Draft.DocNo == "REC-L-1-000");
        // Rejecting the recognition makes the next run propose it again, while the still-pending
        // invoice is not proposed a second time.
        q.Reject(recognition.Id, "not yet");

        var again = LeaseCatchUp.Run(t.Books, q, EntityId, D(2025, 1, 31), D(2025, 1, 31));
        Assert.Equal("REC-L-1-000", Assert.Single(again.Proposed).Draft.DocNo);
        Assert.Equal("REC-L-1-000", Assert.Single(again.ReproposedAfterRejection).DocNo);
    }
}

public class ChequeTests
{
    private static TestBooks WithCheques(out Lease lease, out Pdc[] cheques)
    {
        var t = Create();
        var l = CommercialLease("L-1", new RentSegment(12, new Fils(1_000_000)));
        cheques = [QuarterCheque(l, "CHQ-1", D(2025, 1, 1), 3_000_000), QuarterCheque(l, "CHQ-2", D(2025, 4, 1), 3_000_000)];
        lease = t.AddLease(l, cheques);
        return t;
    }

    [Fact]
    public void ChequePaidPostsTheReceiptClearsTheChequeAndQueuesItsMissingInvoice()
    {
        using var t = WithCheques(out _, out _);
        var q = t.Queue;

        // The cheque number matches without regard to case: chq-1 finds CHQ-1.
        var paid = ChequePayments.Record(t.Books, q, EntityId, "chq-1", D(2025, 1, 5));

        Assert.True(paid.Recorded, paid.Message);
        // The receipt posts even though the invoice was never raised, and that invoice is queued
        // for review.
        Assert.Contains("Its invoice INV-CHQ-1 had not been raised", paid.Message);
        Assert.Equal("CLR-CHQ-1", t.Books.GetJournal(paid.ReceiptJournalId!.Value)!.DocNo);
        Assert.Equal("Cleared", t.Books.GetPdcs(EntityId).Single(p => p.ChequeNo == "CHQ-1").State);
        Assert.True(q.Accept(paid.InvoiceReviewId!.Value).Posted);
        // Accepting the queued invoice debits 1200 and the receipt credits it, leaving zero, while
        // 1100 holds the 3_150_000 received.
        Assert.Equal(0, t.Balance("1200"));
        Assert.Equal(3_150_000, t.Balance("1100"));
    }

    [Fact]
    public void ChequePaymentIsRefusedForAnUnknownAnEarlyOrAnAlreadyPaidCheque()
    {
        using var t = WithCheques(out _, out _);
        var q = t.Queue;
        Assert.True(ChequePayments.Record(t.Books, q, EntityId, "CHQ-1", D(2025, 1, 5)).Recorded);
        var posted = t.Books.GetJournalHeaders().Count;

        // Each refusal returns a message without throwing, posting or queuing: an unknown number,
        // a payment before the cheque's date, and a cheque already cleared.
        Assert.Equal("There is no cheque CHQ-9 in the register.", ChequePayments.Record(t.Books, q, EntityId, "CHQ-9", D(2025, 4, 5)).Message);
        Assert.Contains("cannot be paid before then", ChequePayments.Record(t.Books, q, EntityId, "CHQ-2", D(2025, 3, 31)).Message);
        Assert.Contains("is already cleared", ChequePayments.Record(t.Books, q, EntityId, "CHQ-1", D(2025, 1, 6)).Message);
        Assert.Equal(posted, t.Books.GetJournalHeaders().Count);
        // The only pending item is the invoice queued by the first payment.
        Assert.Equal(1, q.PendingCount());
    }

    [Fact]
    public void ChequeStateMachinePostsEachLegalStepAndRefusesAnIllegalOne()
    {
        using var t = WithCheques(out var lease, out var cheques);
        var pdc = cheques[0];
        // Clear cannot fire from OnHand.
        Assert.Contains("illegal PDC transition: OnHand --Clear--> ?",
            Assert.Throws<PostingException>(() => PdcStateMachine.Fire(lease, pdc, PdcEvent.Clear, D(2025, 1, 2))).Message);

        var drafts = new List<JournalDraft>();
        // Deposit, then bounce, then replacement, each firing from the cheque the previous step
        // returned, with a bounce charge of 50_000.
        foreach (var (ev, on) in new[] { (PdcEvent.Deposit, D(2025, 1, 2)), (PdcEvent.Bounce, D(2025, 1, 4)), (PdcEvent.Replace, D(2025, 1, 6)) })
        {
            (pdc, var posts) = PdcStateMachine.Fire(lease, pdc, ev, on, bounceCharge: new Fils(50_000));
            drafts.AddRange(posts);
        }

        Assert.Equal((PdcState.Replaced, "CHQ-1"), (pdc.State, pdc.ReplacesChequeNo));
        // The three events produce three drafts in this order.
        Assert.Equal(["DEP-CHQ-1", "BNC-CHQ-1", "BCG-CHQ-1"], drafts.Select(d => d.DocNo));
        foreach (var d in drafts) t.Engine.Post(d);
        // After deposit and bounce, 1190 nets to zero, and 1210 keeps the 50_000 bounce charge.
        Assert.Equal((0L, 50_000L), (t.Balance("1190"), t.Balance("1210")));
        // A replaced cheque cannot be deposited.
        Assert.Throws<PostingException>(() => PdcStateMachine.Fire(lease, pdc, PdcEvent.Deposit, D(2025, 1, 7)));
        // A cheque fired against a lease with another Id is refused as a mismatch.
        Assert.Contains("mismatch", Assert.Throws<PostingException>(() =>
            PdcStateMachine.Fire(lease with { Id = "L-2" }, cheques[1], PdcEvent.Deposit, D(2025, 4, 2))).Message);
    }
}

public class LeaseChangeTests
{
    /// <summary>
    /// Stepped is 6 months at 1_000_000 then 6 at 1_200_000; Flat is 12 at 1_000_000.
    /// </summary>
    private static readonly Lease Stepped = CommercialLease("L-2", new RentSegment(6, new Fils(1_000_000)), new RentSegment(6, new Fils(1_200_000)));
    private static readonly Lease Flat = CommercialLease("L-3", new RentSegment(12, new Fils(1_000_000)));

    [Fact]
    public void TerminationTruesUpRecognisedRentToWhatWasDueAndChargesThePenalty()
    {
        using var t = Create();
        var lease = t.AddLease(Stepped);
        foreach (var month in StraightLineEngine.Generate(lease).Take(3))
        {
            t.Engine.Post(PostingRules.RecogniseCash(lease, month)!);
            t.Engine.Post(PostingRules.StraightLineAdjustment(lease, month)!);
        }
        var lastDay = D(2025, 3, 31);
        // The number of recognition journals standing for this lease, or 0 when it has none.
        var standing = t.Books.StandingJournalsBySource(PostingRules.RecognitionSource).GetValueOrDefault(lease.Id);
        Assert.Null(LeaseTermination.RefusalFor(lease, lastDay, standing));

        var penalty = ChargeResolver.Resolve(t.Books, EntityId, ChargeCodes.Penalty, new Fils(500_000), lastDay, t.Books.GetProperty(Tower)!);
        // The proposals true recognised rent up to the cash due through the last day, and then
        // invoice the penalty.
        var proposals = LeaseTermination.Proposals(lease, lastDay, LeaseTermination.CashRentRunTo(lease, lastDay), penalty);
        foreach (var d in proposals) t.Engine.Post(d);
        t.Books.SetLeaseTermination(EntityId, lease.Id, lastDay);

        Assert.Equal(["TERM-L-2", "INV-L-2"], proposals.Select(d => d.DocNo));
        // The true-up takes the 300_000 off 2600, so 4100 holds only the cash due, 3 × 1_000_000,
        // and 4500 holds the 500_000 penalty.
        Assert.Equal((0L, -3_000_000L, -500_000L), (t.Balance("2600"), t.Balance("4100"), t.Balance("4500")));
        var ended = t.Books.GetLeases(EntityId).Single().ToLease();
        Assert.Equal(lastDay, ended.LastDay);
        // Three months are kept, January to March.
        Assert.Equal(3, LeaseTermination.Kept(ended).Count);
    }

    [Fact]
    public void TerminationIsRefusedOnceEndedWhenNotEarlyOrOverRecognisedMonths()
    {
        Assert.Contains("not early", LeaseTermination.RefusalFor(Stepped, D(2025, 12, 31), 0));
        Assert.Contains("already recognised", LeaseTermination.RefusalFor(Stepped, D(2025, 3, 31), 4));
        // Ending on the last scheduled day is not early, ending on March 31 with four months
        // recognised is refused, and a lease already ended early cannot be ended again.
        Assert.Contains("already ended early on 2025-03-31",
            LeaseTermination.RefusalFor(Stepped with { TerminatedOn = D(2025, 3, 31) }, D(2025, 2, 28), 0));
    }

    [Fact]
    public void AmendmentStraightLinesTheRestOfTheTermAgain()
    {
        using var t = Create();
        var lease = t.AddLease(Flat);
        // IndexOf maps a date to its month index, so July 2025 is 6.
        var from = LeaseAmendments.IndexOf(lease, D(2025, 7, 15));
        Assert.Null(LeaseAmendments.RefusalFor(lease, from, standingRecognitions: 6, firstWaitingIndex: null));

        // The last six months become 3 × 1_200_000 and 3 × 1_500_000, which is 8_100_000.
        var amended = LeaseAmendments.Amended(lease, from, [new RentSegment(3, new Fils(1_200_000)), new RentSegment(3, new Fils(1_500_000))]);
        t.Books.AmendLease(EntityId, lease.Id, from, [.. amended.Select(s => new LeaseSegment(s.Months, s.MonthlyCashRent))]);

        var stored = t.Books.GetLeases(EntityId).Single().ToLease();
        var amendment = Assert.Single(stored.Amendments!);
        // The amendment keeps the earlier single 12-month segment.
        Assert.Equal((6, 12), (amendment.FromIndex, amendment.PriorSegments.Single().Months));
        var schedule = StraightLineEngine.Generate(stored);
        Assert.Equal(Enumerable.Repeat(1_000_000L, 6).Concat(Enumerable.Repeat(1_350_000L, 6)), schedule.Select(m => m.StraightLine.Value));
        Assert.Equal([1_200_000L, 1_500_000L], schedule.Skip(6).Select(m => m.CashRent.Value).Distinct());
        // 6_000_000 + 8_100_000 = 14_100_000.
        Assert.Equal(14_100_000, schedule.Sum(m => m.StraightLine.Value));
    }

    [Fact]
    public void AmendmentIsRefusedOverRecognisedOrWaitingMonthsOrPastTheEnd()
    {
        // From index 6, with 7 months recognised, July is already recognised. With 6 recognised
        // and index 8 waiting, September sits in the queue. Index 12 is past the end.
        Assert.Contains("from 2025-07 are already recognised", LeaseAmendments.RefusalFor(Flat, 6, 7, null));
        Assert.Contains("for 2025-09 waits in the review queue", LeaseAmendments.RefusalFor(Flat, 6, 6, 8));
        Assert.Contains("its renewal", LeaseAmendments.RefusalFor(Flat, 12, 0, null));
    }

    [Fact]
    public void FreeTierRefusesASixthActiveLeaseAndCountsAnEndedLeaseWithAChequeOnHand()
    {
        using var t = Create();
        var today = D(2025, 6, 1);
        // Four current leases plus a 2024 lease that still has a cheque on hand make five active.
        foreach (var n in Enumerable.Range(1, 4)) t.AddLease(Flat with { Id = $"L-{n}" });
        var ended = Flat with { Id = "L-2024", StartDate = D(2024, 1, 1) };
        t.AddLease(ended, QuarterCheque(ended, "CHQ-OLD", D(2024, 10, 1), 3_000_000));
        var sixth = Flat with { Id = "L-6" };

        // The number after today is the new lease's own open cheques.
        var decision = LeaseCap.CheckNew(t.Books, EntityId, sixth, today, 0, capsRemoved: false);

        Assert.False(decision.Allowed);
        Assert.Equal(5, decision.ActiveNow);
        Assert.Contains("this lease would make 6", decision.Prompt);
        // With caps removed, the same sixth lease is allowed.
        Assert.True(LeaseCap.CheckNew(t.Books, EntityId, sixth, today, 0, capsRemoved: true).Allowed);
        // A past-dated lease counts while a cheque of its own is open, and not once they are all cleared.
        Assert.False(LeaseCap.CheckNew(t.Books, EntityId, ended with { Id = "L-7" }, today, 1, capsRemoved: false).Allowed);
        Assert.True(LeaseCap.CheckNew(t.Books, EntityId, ended with { Id = "L-7" }, today, 0, capsRemoved: false).Allowed);
        // Clearing CHQ-OLD drops the 2024 lease from the count, leaving four active, so a new
        // lease fits.
        t.Books.UpdatePdcState("CHQ-OLD", PdcState.Cleared.ToString());
        var afterClearing = LeaseCap.CheckNew(t.Books, EntityId, sixth, today, 0, capsRemoved: false);
        Assert.Equal((true, 4), (afterClearing.Allowed, afterClearing.ActiveNow));
    }
}
