/*
 * Checks that scanned contracts map to lease proposals. The sample PDF shipped with the tests is
 * read by LeaseRailContractSource and mapped, and a contract given as fixed text lines with a
 * blank tenant is refused.
 */
using GardeLia.ContractScan;
using GardeLia.RealEstate;
using LeaseRail.Core;

namespace GardeLia.Tests;

public class ContractScanTests
{
    /// <summary>
    /// Charge codes are keyed case-insensitively, and the lease is mapped onto the Tower property
    /// under the id L-SCAN in AED.
    /// </summary>
    private static MappingContext Context(TestBooks t) => new(TestBooks.EntityId, TestBooks.Tower, "L-SCAN", "AED",
        t.Books.GetChargeCodes(TestBooks.EntityId).ToDictionary(c => c.Code, c => c, StringComparer.OrdinalIgnoreCase),
        ScanRates.From(t.Books, TestBooks.EntityId));

    [Fact]
    public void TheSampleContractMapsToALeaseWithItsChequesAndCharges()
    {
        using var t = TestBooks.Create();
        using var source = new LeaseRailContractSource();
        var scanned = source.Read(Path.Combine(AppContext.BaseDirectory, "SampleContract", "sample-contract.pdf"));
        Assert.False(source.ReadsScans);
        Assert.Equal(("commercial-lease", ScanTier.Validated), (scanned.FormFamily, scanned.Tier));

        var result = ContractMapper.Map(scanned, Context(t));

        Assert.True(result.Mapped, string.Join("; ", result.Refusals));
        var p = result.Proposal!;
        Assert.Equal(("SAMPLE TENANT DESIGN LLC", LeaseType.CommercialStandard), (p.Lease.TenantName, p.Lease.Type));
        Assert.Equal(4, p.Pdcs.Count);
        // Each of the four cheques carries 3_307_500 gross against 3_150_000 net, a difference of
        // 157_500, which is 5% of net.
        Assert.All(p.Pdcs, c => Assert.Equal((new Fils(3_307_500), new Fils(3_150_000)), (c.GrossAmount, c.NetAmount)));
        Assert.Equal(3, p.Charges.Count);
    }

    [Fact]
    public void AContractWithABlankTenantIsRefused()
    {
        using var t = TestBooks.Create();
        string[] lines =
        [
            "Form: commercial-lease", "Tenant:", "Property usage: Office", "Start date: 2025-07-01",
            "End date: 2026-06-30", "Annual rent: 120,000.00", "Currency: AED", "Payment schedule",
            "1 | 2025-07-01 | Rent | CHQ-1 | Bank | 2025-07-01 to 2026-06-30 | 120,000.00 | 6,000.00 | 126,000.00",
        ];
        // The engine's first argument ignores the name it is given and returns the lines above, so
        // "blank.pdf" only labels the text; the Tenant line has a label and no value.
        var scanned = LeaseRailContractSource.Map(new LeaseRailEngine(_ => lines, null, null).Process("blank.pdf"));

        var result = ContractMapper.Map(scanned, Context(t));

        Assert.False(result.Mapped);
        Assert.Contains(result.Refusals, r => r.Contains(ContractFields.TenantNameEn, StringComparison.Ordinal));
    }
}
