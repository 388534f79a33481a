using System;
using GardeLia.Kernel;

namespace GardeLia.RealEstate;

/// <summary>
/// The property charge codes seeded into a file's chart of posting codes. These are
/// finance data, not schema: any deployment may extend or replace them. Residential rent
/// is exempt by default, commercial and short-stay rent and the recharges and fees are
/// standard-rated, and recoveries, penalties, forfeitures and deposits are outside scope.
/// </summary>
public static class ChargeCodes
{
    /// <summary>
    /// These strings are what gets stored and compared with == in BuiltInTreatment, so matching is
    /// exact and case-sensitive.
    /// </summary>
    public const string RentResidential = "rent_residential";
    public const string RentCommercial = "rent_commercial";
    public const string RentShortStay = "rent_short_stay";
    public const string ServiceCharge = "service_charge";
    public const string Maintenance = "maintenance";
    public const string Commission = "commission";
    public const string AdminFee = "admin_fee";
    public const string RegistrationRecoveryCode = "ejari_recovery";
    public const string Penalty = "penalty";
    public const string BounceCharge = "bounce_charge";
    public const string Forfeiture = "forfeiture";
    public const string ManagementFee = "management_fee";
    public const string SecurityDeposit = "security_deposit";

    /// <summary>Which built-in code a lease rents under. Exhaustive over the known
    /// kinds, because a forgotten branch here posts rent under the wrong line — so this
    /// one answers or throws.</summary>
    public static string RentFor(LeaseType t) => t switch
    {
        LeaseType.ResidentialExempt => RentResidential,
        LeaseType.CommercialStandard => RentCommercial,
        LeaseType.ShortStayStandard => RentShortStay,
        _ => throw new PostingException($"no rent charge code for lease type {t}"),
    };

    /// <summary>
    /// Seeds the built-in property charge codes into a file, together with the tax rates
    /// they post under, using the default setup with the given standard rate and start date.
    /// </summary>
    public static void SeedInto(
        BooksFile books, string entityId, int standardRateBasisPoints = 500, DateOnly? effectiveFrom = null)
    {
        // Only the standard rate and start date change; registration, both treatments and the
        // residential rate keep the Uae baseline. 500 basis points is 5%, and a null date falls
        // back to the baseline's start.
        SeedInto(books, entityId, TaxSetup.Uae with
        {
            StandardRateBasisPoints = standardRateBasisPoints,
            EffectiveFrom = effectiveFrom ?? TaxSetup.Uae.EffectiveFrom,
        });
    }

    /// <summary>The full form: which treatments, which rates from which date.</summary>
    public static void SeedInto(BooksFile books, string entityId, TaxSetup setup)
    {
        // Each row is added under the setup's treatment rather than the table's, though a row the
        // table marks outside scope stays outside scope. Under the Uae baseline, residential rent
        // stays exempt and every other row not outside scope is standard-rated.
        foreach (var (code, en, ar, treatment, account, isRent, defers) in BuiltIn)
            books.AddChargeCode(new ChargeCode(
                entityId, code, en, ar, setup.TreatmentFor(code, treatment), account, isRent, defers, true));
        // Rate rows exist only for SR and ZR, both from the same date, and are added even if no
        // seeded code uses them; exempt and outside-scope codes never get one here.
        books.AddTaxRate(new TaxRate(entityId, TaxCodeFor(VatTreatment.Standard),
            setup.EffectiveFrom, setup.StandardRateBasisPoints));
        books.AddTaxRate(new TaxRate(entityId, TaxCodeFor(VatTreatment.ZeroRated),
            setup.EffectiveFrom, 0));
        // A residential rate that differs from the standard one gets its own code, so
        // residential tax stays separable.
        if (setup.SecondRateBasisPoints is { } second)
            books.AddTaxRate(new TaxRate(entityId, "SR-RES", setup.EffectiveFrom, second));
    }

    /// <summary>
    /// The built-in treatment a code is seeded under — null for a code the file
    /// registered itself.
    /// </summary>
    public static VatTreatment? BuiltInTreatment(string code)
    {
        // The first matching row wins. This is the table's own treatment, not the one a TaxSetup
        // would apply when seeding.
        foreach (var b in BuiltIn)
            if (b.code == code) return b.treatment;
        return null;
    }

    /// <summary>The tax code a treatment's charge posts under.</summary>
    public static string TaxCodeFor(VatTreatment t) => t switch
    {
        VatTreatment.Standard => "SR",
        VatTreatment.ZeroRated => "ZR",
        VatTreatment.Exempt => "EX",
        VatTreatment.OutOfScope => "OS",
        _ => throw new PostingException($"no tax code for treatment {t}"),
    };

    // Revenue accounts: split across treatments so the income statement says what it means.
    private static readonly (string code, string en, string ar, VatTreatment treatment, string account, bool isRent, bool defers)[] BuiltIn =
    {
        (RentResidential, "Residential rent", "إيجار سكني", VatTreatment.Exempt, "4100", true, true),
        (RentCommercial, "Commercial rent", "إيجار تجاري", VatTreatment.Standard, "4100", true, true),
        (RentShortStay, "Short-stay rent", "إيجار قصير الأمد", VatTreatment.Standard, "4100", true, false),
        (ServiceCharge, "Service charge", "رسوم الخدمة", VatTreatment.Standard, "4600", false, true),
        (Maintenance, "Maintenance recharge", "إعادة تحميل الصيانة", VatTreatment.Standard, "4610", false, false),
        (Commission, "Agency commission", "عمولة الوساطة", VatTreatment.Standard, "4620", false, false),
        (AdminFee, "Administrative fee", "رسوم إدارية", VatTreatment.Standard, "4630", false, false),
        (RegistrationRecoveryCode, "Registration fee recovery", "استرداد رسوم التسجيل", VatTreatment.OutOfScope, "4640", false, false),
        (Penalty, "Termination penalty", "غرامة الإنهاء", VatTreatment.OutOfScope, "4500", false, false),
        (BounceCharge, "Cheque bounce charge", "رسوم ارتداد الشيك", VatTreatment.OutOfScope, "4300", false, false),
        (Forfeiture, "Deposit forfeiture", "مصادرة الوديعة", VatTreatment.OutOfScope, "4400", false, false),
        (ManagementFee, "Management fee", "رسوم الإدارة", VatTreatment.Standard, "4200", false, false),
        (SecurityDeposit, "Security deposit", "وديعة تأمين", VatTreatment.OutOfScope, "2400", false, false),
    };
}
