namespace GardeLia.Statutory;

/// <summary>
/// Minimal model of what a PINT AE (Peppol BIS Billing 3.0 UAE profile) e-invoice carries.
/// The exchange format is XML: UBL 2.1 syntax + EN 16931 core invoice model + the PINT AE
/// customisation.
/// </summary>
public sealed record InvoiceForPint(
    string InvoiceNo,
    DateOnly IssueDate,
    string? SupplierTrn,
    string SupplierNameEn,
    string? SupplierPeppolId,
    string BuyerNameEn,
    string? BuyerTrn,
    bool BuyerIsVatRegistered,
    string? BuyerPeppolId,
    string LineDescription,
    decimal? LineNetAmount,
    decimal? VatRate,
    string Currency);

/// <summary>Result of an AE PINT completeness check.</summary>
public sealed record PintValidation(string InvoiceNo, bool Ready, IReadOnlyList<string> Deficiencies);

/// <summary>
/// AE-PINT completeness validation for e-invoicing readiness. Checks presence of the mandatory
/// fields in the UAE PINT profile: invoice number, dates, supplier/buyer identification, line
/// description, amount, and the Peppol endpoint IDs.
/// </summary>
public static class PintAe
{
    public static PintValidation Validate(InvoiceForPint inv)
    {
        List<string> defs = [];
        void Need(bool present, string field)
        {
            if (!present)
            {
                defs.Add("missing mandatory: " + field);
            }
        }
        Need(!string.IsNullOrWhiteSpace(inv.InvoiceNo), "invoice ID (BT-1)");
        Need(!string.IsNullOrWhiteSpace(inv.SupplierNameEn), "supplier name (BT-27)");
        Need(!string.IsNullOrWhiteSpace(inv.SupplierTrn), "supplier TRN (BT-31)");
        Need(!inv.BuyerIsVatRegistered || !string.IsNullOrWhiteSpace(inv.BuyerTrn), "buyer TRN (BT-48)");
        Need(!string.IsNullOrWhiteSpace(inv.BuyerNameEn), "buyer name (BT-44)");
        Need(!string.IsNullOrWhiteSpace(inv.LineDescription), "line item name (BT-153)");
        Need(inv.LineNetAmount is not null, "line net amount (BT-131)");

        // Peppol endpoint IDs are tested with a plain null check, so an empty or whitespace ID
        // still counts as present, unlike the text fields above.
        if (inv.SupplierPeppolId is null)
        {
            defs.Add("missing mandatory: supplier Peppol endpoint ID (BT-34, use 0235:<TRN>)");
        }

        if (inv.BuyerPeppolId is null)
        {
            defs.Add("missing mandatory: buyer Peppol endpoint ID (BT-49)");
        }

        // The default DateOnly (0001-01-01) is treated as an unset issue date.
        Need(inv.IssueDate != default(DateOnly), "issue date (BT-2)");
        Need(inv.VatRate is not null, "line VAT rate (BT-152)");
        Need(!string.IsNullOrWhiteSpace(inv.Currency), "document currency (BT-5)");
        // Ready is true only when no deficiency was recorded; every failed check adds exactly one
        // entry, so the list length equals the number of missing fields.
        return new(inv.InvoiceNo, defs.Count == 0, defs);
    }
}

/// <summary>Result of a three-way reconciliation between the GL, VAT201 and FAF.</summary>
public sealed record TieOutResult(bool Ok, IReadOnlyList<string> Checks, IReadOnlyList<string> Failures);

/// <summary>
/// Three-way reconciliation: the same sales, purchases and adjustments must flow identically
/// from the GL into the VAT201 return and the FAF files. Any disagreement is a material bug;
/// this is the invariant that makes a single-source open-source ledger credible for real
/// books.
/// </summary>
public static class TieOut
{
    /// <summary>
    /// Verifies the period reconciles: GL output/input VAT accounts vs VAT201 Box 14, Box 8 vs
    /// Box 12 and Box 11 vs Box 13, the standard-rated supply VAT (FAF SupplyVat plus RCM output
    /// VAT) vs Box 8 VAT, recoverable input VAT vs Box 13, and that the FAF GL table balances.
    /// </summary>
    public static TieOutResult ThreeWay(GardeLia.Kernel.BooksFile books, GardeLia.Kernel.Entity entity,
        DateOnly from, DateOnly to, string outputVatAccount = "2300", string inputVatAccount = "2310")
    {
        List<string> checks = [];
        List<string> failures = [];
        // Every check is listed in Checks even when it passes, so the result records what was
        // verified, not only what failed.
        void Check(string name, bool ok, string detail = "")
        {
            checks.Add(name);
            if (!ok)
            {
                failures.Add(name + ": " + detail);
            }
        }

        var v = Vat201Builder.Build(books, entity.Id, from, to, outputVatAccount, inputVatAccount);
        // Both builders get the same entity, period and VAT account codes as the VAT201 build;
        // passing different codes would make every cross-check compare unlike figures.
        var (_, faf) = FafBuilder.Build(books, entity, from, to, outputVatAccount, inputVatAccount);

        // GL postings in the period for this entity.
        var posted = books.GetAllPostedLines().Where(l => l.EntityId == entity.Id
            && l.PostingDate >= from && l.PostingDate <= to).ToList();
        // Output VAT is a liability, so its balance is credits minus debits; input VAT is an
        // asset, hence debits minus credits below. For example, credits 5000 and debits 200 on the
        // output account give glOut 4800.
        long glOut = posted.Where(l => l.AccountCode == outputVatAccount).Sum(l => l.Credit.Value - l.Debit.Value);
        long glIn = posted.Where(l => l.AccountCode == inputVatAccount).Sum(l => l.Debit.Value - l.Credit.Value);

        // 1. GL nets the same VAT the VAT201 computes.
        Check("GL net VAT (output - input) == VAT201 Box 14 payable",
            glOut - glIn == v.Box14Payable.Value, $"GL {glOut - glIn} vs Box14 {v.Box14Payable.Value}");

        // 2. Box 8 = Box 12 due; Box 11 = Box 13 recoverable.
        var b8 = v.Box("8");
        var b11 = v.Box("11");
        // These comparisons pass no detail text, so a failure shows only the check name followed
        // by a colon.
        Check("Box 8 VAT == Box 12 due tax", b8.Vat == v.Box("12").Vat);
        Check("Box 11 VAT == Box 13 recoverable tax", b11.Vat == v.Box("13").Vat);

        // 3. FAF standard-rated supply VAT plus RCM output VAT (Box 3) ties to VAT201 Box 8 VAT.
        var b3 = v.Box("3").Vat.Value;
        // Box 3 VAT is added because reverse-charge output VAT enters Box 8 but not FAF SupplyVat;
        // for example, SupplyVat 4500 plus Box 3 300 must equal Box 8 VAT 4800.
        Check("FAF supply VAT + RCM output VAT == VAT201 Box 8 VAT",
            faf.SupplyVat.Value + b3 == b8.Vat.Value, $"{faf.SupplyVat.Value}+{b3} vs {b8.Vat.Value}");

        // 4. Recoverable input VAT: GL net debits on the input VAT account == VAT201 Box 13.
        var inDebit = posted.Where(l => l.AccountCode == inputVatAccount)
            .Sum(l => l.Debit.Value - l.Credit.Value);
        // The amount compared here uses the same debit-minus-credit net as glIn.
        Check("recoverable input VAT (GL debits) == VAT201 Box 13", inDebit == v.Box("13").Vat.Value,
            $"{inDebit} vs {v.Box("13").Vat.Value}");

        // 5. FAF GL table is balanced.
        Check("FAF GL table debits == credits", faf.GlDebit == faf.GlCredit, $"{faf.GlDebit} vs {faf.GlCredit}");

        // Ok is true only when all five checks pass; one disagreement fails the whole period.
        return new(failures.Count == 0, checks, failures);
    }
}
