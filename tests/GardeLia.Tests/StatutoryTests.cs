/*
 * Checks that the VAT 201 return, the VAT summary and the FTA audit file all agree with one
 * quarter of books posted through the posting engine, and that the PINT check accepts a complete
 * invoice and names each missing field. Quarter builds fresh books for each VAT test. Each test
 * then builds a report over From to To and checks its boxes, rows or totals against figures traced
 * by hand from those postings. The PINT test works on an in-memory invoice record only.
 */
using GardeLia.RealEstate;
using GardeLia.Statutory;
using static GardeLia.Tests.TestBooks;

namespace GardeLia.Tests;

public class VatReturnTests
{
    /// <summary>
    /// The period is the first quarter of 2025, so the CHQ-2 invoice dated 1 April must stay out of
    /// every report.
    /// </summary>
    private static readonly DateOnly From = D(2025, 1, 1), To = D(2025, 3, 31);

    /// <summary>
    /// A quarter of books as the program posts them: a commercial rent cheque invoiced at 5%, an
    /// exempt residential one, the management fee on overhead, a supplier bill with recoverable input
    /// VAT, and April's invoice outside the quarter.
    /// </summary>
    private static TestBooks Quarter()
    {
        var t = Create();
        var commercial = CommercialLease("L-1", new RentSegment(12, new Fils(1_000_000)));
        var residential = new Lease("L-R1", EntityId, Court, "Harbour Point Cafe LLC", LeaseType.ResidentialExempt, From,
            [new RentSegment(12, new Fils(800_000))]);
        var cheques = new[]
        {
            QuarterCheque(commercial, "CHQ-1", From, 3_000_000), QuarterCheque(commercial, "CHQ-2", D(2025, 4, 1), 3_000_000),
            QuarterCheque(residential, "CHQ-R1", From, 2_400_000) with { GrossAmount = new Fils(2_400_000) },
        };
        t.AddLease(commercial, cheques[..2]);
        t.AddLease(residential, cheques[2]);
        // CHQ-2 is invoiced and posted too, so the tests can show that postings outside the period
        // are excluded.
        foreach (var (lease, pdc) in new[] { (commercial, cheques[0]), (commercial, cheques[1]), (residential, cheques[2]) })
        {
            var (invoice, unread) = LeaseDue.Invoice(t.Books, lease, pdc, t.Books.GetProperty(lease.PropertyId)!);
            Assert.Null(unread);
            t.Engine.Post(invoice);
        }
        // The management fee of 1,000,000 fils is resolved against the tower and posted on 31
        // January, inside the quarter.
        var fee = ChargeResolver.Resolve(t.Books, EntityId, ChargeCodes.ManagementFee, new Fils(1_000_000), D(2025, 1, 31), t.Books.GetProperty(Tower)!);
        t.Engine.Post(PostingRules.ManagementFee(EntityId, fee, D(2025, 1, 31)));
        // The bill balances: a 200,000 expense plus 10,000 input VAT on 2310 (5%), against a
        // 210,000 credit to 2100.
        t.Post("BILL-8841", D(2025, 2, 3), Dr("5195", 200_000, tax: "SR"), Dr("2310", 10_000, tax: "SR"), Cr("2100", 210_000));
        return t;
    }

    [Fact]
    public void Vat201BoxesComeFromTheInvoicedSuppliesAndTheInputTax()
    {
        using var t = Quarter();

        var vat = Vat201Builder.Build(t.Books, EntityId, From, To);

        (long, long) Box(string id) => (vat.Box(id).Amount.Value, vat.Box(id).Vat.Value);
        // Box 1b is CHQ-1's 3,000,000 plus the 1,000,000 fee, giving 4,000,000 with 200,000 VAT.
        // Box 8 adds the exempt 2,400,000 to make 6,400,000. Box 14 is 200,000 output VAT less
        // 10,000 input VAT.
        Assert.Equal((4_000_000, 200_000), Box("1b"));
        Assert.Equal((0, 0), Box("1a"));
        Assert.Equal((2_400_000, 0), Box("5"));
        Assert.Equal((6_400_000, 200_000), Box("8"));
        Assert.Equal((200_000, 10_000), Box("9"));
        Assert.Equal((0, 190_000), Box("14"));
        Assert.Equal(190_000, vat.Box14Payable.Value);
        Assert.Empty(vat.Warnings);
    }

    [Fact]
    public void OverheadInputVatRecoveredInFullBesideExemptSuppliesIsWarned()
    {
        using var t = Quarter();
        // The extra overhead bill adds 100,000 net and 5,000 VAT, so box 9 rises to 300,000 and
        // 15,000. Amounts are in fils, so 5,000 shows as "50.00" in the warning.
        t.Post("BILL-AUDIT", D(2025, 3, 10), Dr("5420", 100_000, ReservedProperty.Overhead, "SR"),
            Dr("2310", 5_000, ReservedProperty.Overhead, "SR"), Cr("2100", 105_000, ReservedProperty.Overhead));

        var vat = Vat201Builder.Build(t.Books, EntityId, From, To);

        Assert.True(vat.Warns(Vat201Builder.OverheadRecoveryWarningId));
        Assert.Contains("Input VAT of 50.00 on overhead costs", vat.Warnings.Single().Detail);
        Assert.Equal((300_000, 15_000), (vat.Box("9").Amount.Value, vat.Box("9").Vat.Value));
    }

    [Fact]
    public void VatSummaryShowsEachRateAndAgreesWithTheReturn()
    {
        using var t = Quarter();

        var summary = VatSummaryBuilder.Build(t.Books, EntityId, From, To);

        var sr = summary.Row(VatSummarySide.Output, TaxCodes.StandardRated)!;
        Assert.Equal(("5%", 4_000_000L, 200_000L), (sr.Rate, sr.Net.Value, sr.Vat.Value));
        Assert.Equal(2_400_000, summary.Row(VatSummarySide.Output, TaxCodes.Exempt)!.Net.Value);
        Assert.Equal((200_000L, 10_000L), (summary.Row(VatSummarySide.Input, TaxCodes.StandardRated)!.Net.Value, summary.InputVat.Value));
        Assert.Null(summary.Row(VatSummarySide.Output, TaxCodes.StandardRatedResidential));
        // The summary's payable must match box 14 of the return built from the same books and
        // period.
        Assert.Equal(Vat201Builder.Build(t.Books, EntityId, From, To).Box14Payable, summary.Payable);
    }

    [Fact]
    public void FtaAuditFileCarriesEveryLineOfThePeriodAndTiesToTheReturn()
    {
        using var t = Quarter();
        var entity = t.Books.GetEntities().Single();

        var (csv, totals) = FafBuilder.Build(t.Books, entity, From, To);

        var rows = csv.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal("CompInfoStart", rows[0]);
        Assert.StartsWith("Pearl Crescent Properties LLC,Pearl Crescent Properties LLC,100000000000047,", rows[1]);
        Assert.Contains("PurcDataEnd,2000.00,100.00,1", rows);
        // 6,400,000 fils of supplies and 200,000 fils of VAT appear as 64000.00 and 2000.00 across
        // the three in-period supply lines.
        Assert.Contains("SuppDataEnd,64000.00,2000.00,3", rows);
        // Equal debit and credit totals show the eleven GL rows balance.
        Assert.Contains("GLDataEnd,68100.00,68100.00,11,AED", rows);
        Assert.Equal(11, totals.GlRows);
        Assert.DoesNotContain(rows, r => r.Contains("INV-CHQ-2"));
        var tie = TieOut.ThreeWay(t.Books, entity, From, To);
        Assert.True(tie.Ok, string.Join("; ", tie.Failures));
    }
}

public class PintTests
{
    /// <summary>
    /// Every mandatory field is filled, and each endpoint ID is 0235: followed by the party's TRN.
    /// </summary>
    private static readonly InvoiceForPint Complete = new("INV-CHQ-1", D(2025, 1, 1), "100000000000047",
        "Pearl Crescent Properties LLC", "0235:100000000000047", "Northwind Interiors LLC", "100000000000099", true,
        "0235:100000000000099", "Commercial rent Q1 2025", 30_000.00m, 5m, "AED");

    [Fact]
    public void PintCheckPassesACompleteInvoiceAndNamesEachMissingMandatoryField()
    {
        var ready = PintAe.Validate(Complete);
        Assert.True(ready.Ready);
        Assert.Empty(ready.Deficiencies);

        // A blank name counts as missing just as null does. The three missing fields are expected
        // in exactly the order asserted below.
        var short_ = PintAe.Validate(Complete with { BuyerNameEn = " ", LineNetAmount = null, SupplierPeppolId = null });

        Assert.False(short_.Ready);
        Assert.Equal(
        [
            "missing mandatory: buyer name (BT-44)",
            "missing mandatory: line net amount (BT-131)",
            "missing mandatory: supplier Peppol endpoint ID (BT-34, use 0235:<TRN>)",
        ], short_.Deficiencies);
    }
}
