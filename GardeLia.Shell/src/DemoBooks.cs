/*
 * Seeds a BooksFile with a sample book for one managed entity and builds two other demo inputs: a
 * review queue and a bank statement. SeedDemoBooks first registers master records (entity,
 * properties, chart, bank accounts, year-end month, leases, charge lines, cheques) and then posts
 * every journal through one PostingEngine whose user is the demo poster, so entries take the
 * normal posting path. Asset, prepayment and advance journals come from their rule classes, and
 * recurring runs stop at 30 June 2025. DemoStatement reads open receivables from the seeded books,
 * so on a book with no open items it returns only the charge and unidentified lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GardeLia.Banking;
using GardeLia.Kernel;
using GardeLia.RealEstate;

namespace GardeLia.Shell;

/// <summary>
///     Puts a small real-estate book into the database so the screens can be used with data: one managed entity,
///     two properties, three leases with different rent shapes, post-dated cheques, rent invoices and receipts,
///     owner collections, a management fee, fixed assets, a prepayment, advances, a dashboard tile and a reversed
///     manual journal.
/// </summary>
public static class DemoBooks
{
    // A poster string that is not a device identifier, so demo rows are recognisable.
    internal const string DemoPoster = "demo";

    /// <summary>
    /// The order matters: masters are registered before any journal that names them by id, and
    /// every posting shares the single engine created below.
    /// </summary>
    internal static void SeedDemoBooks(BooksFile books)
    {
        // This cut-off equals the last day of June, which is the year-end month set below.
        // Recurring runs are trimmed to it so the book has no entries after 30 June 2025.
        var demoAsOf = new DateOnly(2025, 6, 30);
        // Only the posting date is compared, so a draft dated exactly 30 June is kept.
        bool inDemoWindow(JournalDraft d) => d.PostingDate <= demoAsOf;

        books.AddEntity(new Entity("PCP", "Pearl Crescent Properties LLC", "شركة بيرل كريسنت للعقارات", "AED", "100000000000047"));
        books.AddProperty(new Property("PCP-01", "PCP", "Marina Vista Tower", "Dubai", 'C'));
        books.AddProperty(new Property("PCP-02", "PCP", "Cedar Court Residences", "Dubai", 'R'));
        // The chart is seeded for "PCP" only, so it must come after AddEntity.
        CoaTemplate.SeedInto(books, "PCP");

        books.AddBankAccount(new BankAccount("BK-POOL-1", "PCP", "1100", BankArchetype.Pooled, null, "Demo Bank", "AE32" + "9990000012345678901"));
        // The pooled account has no property, while the dedicated one is tied to "PCP-01".
        books.AddBankAccount(new BankAccount("BK-DEP-1", "PCP", "1150", BankArchetype.Dedicated, "PCP-01", "Demo Bank", "AE82" + "9990000098765432101"));

        FinancialYear.SetEndMonth(books, "PCP", 6);

        // The master is kept in a local and also used by the charge lines and cheques below, all
        // keyed "L-MARINA-07".
        var lease = ReMasters.ToMaster(DemoLease);
        books.AddLease(lease);
        // The single ten-month segment of 740,000 gives the 7,400,000 net that cheque CHQ-771904
        // covers from May 2025 to February 2026.
        books.AddLease(ReMasters.ToMaster(new Lease(
            Id: "L-CEDAR-14", EntityId: "PCP", PropertyId: "PCP-02", TenantName: "Harbour Point Cafe LLC",
            Type: LeaseType.CommercialStandard, StartDate: new DateOnly(2025, 5, 1),
            Segments: new RentSegment[] { new(10, new Fils(740_000)) })));
        // Charge lines are numbered from 0 within each lease; commission on L-CEDAR-14 starts and
        // ends on the same day.
        books.SetLeaseChargeLines("PCP", "L-MARINA-07", new[]
        {
            new LeaseChargeLineMaster("L-MARINA-07", 0, "security_deposit", new Fils(2_100_000), new DateOnly(2025, 4, 1), new DateOnly(2026, 3, 31)),
            new LeaseChargeLineMaster("L-MARINA-07", 1, "service_charge", new Fils(1_800_000), new DateOnly(2025, 4, 1), new DateOnly(2026, 3, 31))
        });
        books.SetLeaseChargeLines("PCP", "L-CEDAR-14", new[]
        {
            new LeaseChargeLineMaster("L-CEDAR-14", 0, "commission", new Fils(370_000), new DateOnly(2025, 5, 1), new DateOnly(2025, 5, 1))
        });

        // Net is the six months at 2,100,000, which is 12,600,000. Gross adds 5% VAT of 630,000 to
        // reach 13,230,000. The same figures appear in invoice INV-2025-0391.
        var pdc1 = new Pdc("CHQ-004182", "L-MARINA-07", "PCP", "PCP-01", PdcDirection.Received, GrossAmount: new Fils(13_230_000), NetAmount: new Fils(12_600_000),
            DueDate: new DateOnly(2025, 4, 1), CoveredFrom: new DateOnly(2025, 4, 1), CoveredTo: new DateOnly(2025, 9, 30), State: PdcState.Bounced);
        // Covers the stepped-up half of DemoLease: 6 × 2,300,000 = 13,800,000 net, plus 690,000
        // VAT.
        var pdc2 = new Pdc("CHQ-004183", "L-MARINA-07", "PCP", "PCP-01", PdcDirection.Received, GrossAmount: new Fils(14_490_000), NetAmount: new Fils(13_800_000),
            DueDate: new DateOnly(2025, 10, 1), CoveredFrom: new DateOnly(2025, 10, 1), CoveredTo: new DateOnly(2026, 3, 31), State: PdcState.OnHand);
        var pdc3 = new Pdc("CHQ-771904", "L-CEDAR-14", "PCP", "PCP-02", PdcDirection.Received, GrossAmount: new Fils(7_770_000), NetAmount: new Fils(7_400_000),
            DueDate: new DateOnly(2025, 5, 1), CoveredFrom: new DateOnly(2025, 5, 1), CoveredTo: new DateOnly(2026, 2, 28), State: PdcState.Replaced);
        foreach (var p in new[] { pdc1, pdc2, pdc3 }) books.AddPdc(ReMasters.ToMaster(p));

        var eng = new PostingEngine(books, user: () => DemoPoster);
        // The same date is passed as both dates of the draft, and the source document falls back
        // to the document number when none is given.
        void Post(string doc, DateOnly d, string src, string desc, string cp, LineDraft[] lines, string? srcDoc = null) =>
            eng.Post(new JournalDraft(doc, d, d, src, srcDoc ?? doc, desc, lines, cp));

        // The invoice balances: the 13,230,000 debit equals the 12,600,000 rent credit plus the
        // 630,000 VAT credit. It is linked to its cheque through srcDoc.
        Post("INV-2025-0391", new DateOnly(2025, 4, 1), "rent_invoice", "Rent invoice", "Northwind Interiors LLC", new[]
        {
            new LineDraft("PCP", "1200", "PCP-01", new Fils(13_230_000), Fils.Zero, "Rent invoice"),
            new LineDraft("PCP", "2200", "PCP-01", Fils.Zero, new Fils(12_600_000), "Unearned rental income"),
            new LineDraft("PCP", "2300", "PCP-01", Fils.Zero, new Fils(630_000), "Output VAT 5%", TaxCode: "SR", Emirate: "Dubai")
        }, srcDoc: "CHQ-004182");

        // 7,400,000 × 5% = 370,000 VAT, so the debit is 7,770,000, matching cheque CHQ-771904's
        // gross amount.
        Post("INV-2025-0402", new DateOnly(2025, 5, 1), "rent_invoice", "Rent invoice", "Harbour Point Cafe LLC", new[]
        {
            new LineDraft("PCP", "1200", "PCP-02", new Fils(7_770_000), Fils.Zero, "Rent invoice"),
            new LineDraft("PCP", "2200", "PCP-02", Fils.Zero, new Fils(7_400_000), "Unearned rental income"),
            new LineDraft("PCP", "2300", "PCP-02", Fils.Zero, new Fils(370_000), "Output VAT 5%", TaxCode: "SR", Emirate: "Dubai")
        }, srcDoc: "CHQ-771904");

        // This clears the full 13,230,000 receivable of INV-2025-0391, even though that cheque's
        // state is Bounced.
        Post("RCT-1108", new DateOnly(2025, 4, 30), "pdc_clear", "Cheque cleared", "Northwind Interiors LLC", new[]
        {
            new LineDraft("PCP", "1100", "PCP-01", new Fils(13_230_000), Fils.Zero, "Funds received"),
            new LineDraft("PCP", "1200", "PCP-01", Fils.Zero, new Fils(13_230_000), "Settle receivable")
        }, srcDoc: "CHQ-004182");

        // No counterparty is given, and nothing here posts against the receivable raised for
        // INV-2025-0402.
        Post("RCT-1119", new DateOnly(2025, 5, 12), "owner_collection", "Rent collected for owner", null, new[]
        {
            new LineDraft("PCP", "1100", "PCP-02", new Fils(7_400_000), Fils.Zero, "Collected to bank"),
            new LineDraft("PCP", "2500", "PCP-02", Fils.Zero, new Fils(7_400_000), "Due to owner")
        });

        // The fee is 1,000,000 plus 5% VAT of 50,000, so the debit is 1,050,000.
        Post("MGT-202505", new DateOnly(2025, 5, 31), "management_fee", "Monthly management fee", null, new[]
        {
            new LineDraft("PCP", "1800", "PCP-01", new Fils(1_050_000), Fils.Zero, "Fee due from owner"),
            new LineDraft("PCP", "4200", "PCP-01", Fils.Zero, new Fils(1_000_000), "Management fee income", TaxCode: "SR", Emirate: "Dubai"),
            new LineDraft("PCP", "2300", "PCP-01", Fils.Zero, new Fils(50_000), "Output VAT 5%", TaxCode: "SR", Emirate: "Dubai")
        });

        Post("BILL-8841", new DateOnly(2025, 6, 3), "supplier_bill", "Lift maintenance contract Q2", "Vertex Elevator Services LLC", new[]
        {
            new LineDraft("PCP", "5195", "PCP-01", new Fils(840_000), Fils.Zero, "Lift maintenance contract Q2"),
            new LineDraft("PCP", "2100", "PCP-01", Fils.Zero, new Fils(840_000), "Supplier bill")
        });

        // Fixed assets and prepayments driven through the real posting path, so the screens have data to
        // show: a plant replacement bought upfront and depreciated straight-line, a software licence over a
        // shorter life, and an annual insurance premium spread evenly across its cover.
        foreach (var asset in new[]
        {
            new Asset("FA-0007", "PCP", "PCP-01", "Chiller plant replacement", AssetKind.Tangible,
                "1955", "1956", "5500", new Fils(9_600_000), Fils.Zero,
                new DateOnly(2025, 4, 15), 120, DepreciationMethod.StraightLine),
            new Asset("IA-0002", "PCP", "PCP-01", "Property management software licence", AssetKind.Intangible,
                "1990", "1991", "5510", new Fils(2_400_000), Fils.Zero,
                new DateOnly(2025, 5, 10), 24, DepreciationMethod.StraightLine)
        })
        {
            // The asset is stored before its journals are posted, and the acquisition is dated on
            // its in-service date.
            books.AddAsset(asset);
            eng.Post(AssetRules.Acquire(asset, "2100", asset.InServiceDate));
            // MonthlyRun yields the full depreciation schedule; only the part dated on or before
            // demoAsOf is posted.
            foreach (var d in AssetRules.MonthlyRun(asset, null).Where(inDemoWindow)) eng.Post(d);
        }

        var insurance = new Prepayment("PP-0003", "PCP", "PCP-01", "Building insurance 2025-26", new Fils(1_800_000),
            "1230", "5150",
            new DateOnly(2025, 4, 1), new DateOnly(2026, 3, 31), new DateOnly(2025, 4, 1));
        books.AddPrepayment(insurance);
        // The premium is recognised on the cover start, 1 April 2025, and credited to "2100" like
        // the asset purchases.
        eng.Post(PrepaymentRules.Recognise(insurance, "2100", new DateOnly(2025, 4, 1)));
        // Only months up to 30 June are released, so the rest of the 1,800,000 stays prepaid at
        // the demo date.
        foreach (var d in PrepaymentRules.Release(insurance).Where(inDemoWindow)) eng.Post(d);

        // Two advances. One is applied straight away, the other left open so the balance is visible.
        var afterTheBounce = new Advance("ADV-0001", "PCP", "PCP-02", "Harbour Point Cafe LLC", new Fils(4_000_000), new DateOnly(2025, 6, 10), "2210", "Paid ahead after the cheque bounced");
        books.AddAdvance(afterTheBounce);
        eng.Post(AdvanceRules.Receive(afterTheBounce, "1100", afterTheBounce.ReceivedOn));
        // The application is for the full 4,000,000 advance and is set against invoice
        // INV-2025-0402, whose receivable was 7,770,000.
        var application = new AdvanceApplication("APP-0001", "PCP", afterTheBounce.Id, "INV-2025-0402", new Fils(4_000_000), new DateOnly(2025, 6, 12));
        books.AddAdvanceApplication(application);
        // This journal uses both the advance and its application, so both must exist first.
        eng.Post(AdvanceRules.Apply(afterTheBounce, application, "1200"));

        var q3Rent = new Advance("ADV-0002", "PCP", "PCP-01", "Northwind Interiors LLC", new Fils(2_100_000), new DateOnly(2025, 6, 20), "2210", "Rent for the quarter ahead");
        books.AddAdvance(q3Rent);
        // No application is posted for this advance, so its 2,100,000 stays open.
        eng.Post(AdvanceRules.Receive(q3Rent, "1100", q3Rent.ReceivedOn));

        books.AddDashboardTile(new DashboardTile("TILE-DEMO-1", "PCP", "Result to date", "Profit and loss", "pl.result", null, null, 1));

        // This lease starts on 1 July 2025, after demoAsOf, and no journals are posted for it. Its
        // segments cover 3 + 12 + 12 = 27 months.
        books.AddLease(ReMasters.ToMaster(RentFreeLease));

        // One manual journal with a reversal, so an audit trail exists for every source a client might have
        // used.
        var jvId = books.NextDocumentNumber("JV");
        // The posted journal returned here is what Reverse receives; the 420,000 moves between the
        // two properties on the same account, so the totals balance.
        var reversed = eng.Post(new JournalDraft(jvId, new DateOnly(2025, 6, 27), new DateOnly(2025, 6, 27), "manual", null,
            "Reallocate Q2 lift maintenance to Cedar Court", new[]
            {
                new LineDraft("PCP", "5195", "PCP-02", new Fils(420_000), Fils.Zero, "Share of Q2 lift contract"),
                new LineDraft("PCP", "5195", "PCP-01", Fils.Zero, new Fils(420_000), "Share of Q2 lift contract")
            }));
        // The reversal is dated 30 June, three days after the original, and both fall inside the
        // demo window.
        eng.Reverse(reversed, new DateOnly(2025, 6, 30), "posted to the wrong property");
    }

    // A lease that opens with three months rent-free and then steps up to two annual rents.
    static readonly Lease RentFreeLease = new(
        Id: "L-MARINA-11", EntityId: "PCP", PropertyId: "PCP-01", TenantName: "Kestrel Analytics LLC",
        Type: LeaseType.CommercialStandard, StartDate: new DateOnly(2025, 7, 1),
        Segments: new RentSegment[] { new(3, Fils.Zero), new(12, new Fils(1_600_000)), new(12, new Fils(1_680_000)) });

    // The main demo lease: twelve months from 1 April 2025, with the rent stepping up after six months.
    static readonly Lease DemoLease = new(
        Id: "L-MARINA-07", EntityId: "PCP", PropertyId: "PCP-01", TenantName: "Northwind Interiors LLC",
        Type: LeaseType.CommercialStandard, StartDate: new DateOnly(2025, 4, 1),
        Segments: new RentSegment[] { new(6, new Fils(2_100_000)), new(6, new Fils(2_300_000)) });

    // A cash recognition for the third month of the demo lease and, where one is due, its straight-line
    // adjustment, queued for review.
    internal static void SeedReviewQueue(ReviewQueue queue)
    {
        // Index 2 is the third generated entry, so a schedule with fewer than three entries would
        // throw here.
        var recognised = StraightLineEngine.Generate(DemoLease)[2];
        // The cash recognition is always queued first, and any adjustment follows it.
        queue.Enqueue(PostingRules.RecogniseCash(DemoLease, recognised));
        var adjustment = PostingRules.StraightLineAdjustment(DemoLease, recognised);
        if (adjustment is not null)
            queue.Enqueue(adjustment);
    }

    /// <summary>
    ///     A bank statement for the reconciliation exercise: transfers settling up to two open customer
    ///     items, a bank charge and a transfer bearing no trace at all.
    /// </summary>
    internal static BankStatement DemoStatement(BooksFile books, string entityId)
    {
        // Items come in the order Subledger returns them, and only those still open are kept.
        var open = Subledger.OpenItems(books, entityId, SubledgerKind.Receivable, "1200").Where(i => i.IsOpen).ToList();
        var lines = new List<BankStatementLine>();
        // Each transfer carries the item's outstanding amount and its document number as the
        // reference, so it can be traced to that item.
        foreach (var item in open.Take(2))
            lines.Add(new BankStatementLine(new DateOnly(2025, 6, 5), item.Outstanding, "NTRF", item.DocNo, "TFR IN " + item.Counterparty));
        // A negative amount marks money out; the 31,500 charge has no matching book entry.
        lines.Add(new BankStatementLine(new DateOnly(2025, 6, 3), new Fils(-31_500), "NCHG", "CHG1", "BANK CHARGES QTR"));
        lines.Add(new BankStatementLine(new DateOnly(2025, 6, 12), new Fils(1_234_567), "NTRF", "UNKNOWN1", "TFR IN UNIDENTIFIED"));
        // The net is the signed sum of all lines. With no open items this is -31,500 + 1,234,567 =
        // 1,203,067.
        var net = new Fils(lines.Aggregate(0L, (a, l) => a + l.SignedAmount.Value));
        // With an opening balance of zero, the closing balance equals the net of the lines.
        return new BankStatement("AE070331234567890123456", "AED", Fils.Zero, net, lines);
    }
}
