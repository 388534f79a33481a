using GardeLia.Kernel;

namespace GardeLia.RealEstate;

/// <summary>
/// The named GL routings, each returning a <see cref="JournalDraft"/>. Lease-bound GL lines carry the
/// lease's <see cref="Lease.PropertyId"/>, so rollups can group by property.
/// </summary>
public static class PostingRules
{
    /// <summary>
    /// Source tags that tie recognition and deferred-release journals together; changing either
    /// string changes how those journals are tagged.
    /// </summary>
    public const string RecognitionSource = "rent_recognition";
    public const string DeferredReleaseSource = "deferred_release";

    static LineDraft Dr(Lease l, string acct, Fils amt, string desc) => new(l.EntityId, acct, l.PropertyId, amt, Fils.Zero, desc);
    static LineDraft Cr(Lease l, string acct, Fils amt, string desc) => new(l.EntityId, acct, l.PropertyId, Fils.Zero, amt, desc);

    static LineDraft DrP(string e, string acct, string prop, Fils amt, string desc) => new(e, acct, prop, amt, Fils.Zero, desc);
    static LineDraft CrP(string e, string acct, string prop, Fils amt, string desc) => new(e, acct, prop, Fils.Zero, amt, desc);

    /// <summary>A supply credit line carrying the charge's tax code and emirate.</summary>
    static LineDraft CrSupply(Lease l, string acct, Fils amt, string desc, ChargeTerms terms)
        => new(l.EntityId, acct, l.PropertyId, Fils.Zero, amt, desc, terms.TaxCode, terms.Emirate);

    /// <summary>A priced charge: Dr receivable for the gross, Cr the charge's account for the net (2200
    /// unearned when the charge defers), and a 2300 VAT line when there is VAT. Unless a receivable is
    /// given, rent goes to 1200 and every other charge to 1210.</summary>
    public static JournalDraft InvoiceCharge(Lease lease, ChargeTerms terms, DateOnly date, string docRef,
        string? receivableAccount = null)
    {
        // An explicit receivable always wins; otherwise rent goes to 1200 and every other charge
        // to 1210.
        var receivable = receivableAccount ?? (terms.Code.IsRent ? "1200" : "1210");
        // A deferred charge is credited to the unearned account 2200; anything else to its own account.
        var acct = terms.Code.Defers ? "2200" : terms.Code.AccountCode;
        var lines = new List<LineDraft>
        {
            Dr(lease, receivable, terms.Gross, $"{terms.Code.LabelEn} {docRef}"),
            CrSupply(lease, acct, terms.Net,
                terms.Code.Defers ? $"Unearned {terms.Code.LabelEn.ToLowerInvariant()}" : terms.Code.LabelEn, terms),
        };
        // The journal balances only when Gross equals Net plus Vat. With zero VAT the journal has
        // two lines and Gross must equal Net.
        if (!terms.Vat.IsZero) lines.Add(CrSupply(lease, "2300", terms.Vat, terms.VatDescription, terms));
        return Journal(lease, $"INV-{docRef}", date, "rent_invoice", docRef,
            $"{terms.Code.LabelEn} for {lease.TenantName}", lines);
    }

    /// <summary>An invoice raised on a PDC's due date, referenced by its cheque number.</summary>
    public static JournalDraft InvoiceOnDue(Lease lease, Pdc pdc, ChargeTerms terms)
        => InvoiceCharge(lease, terms, pdc.DueDate, pdc.ChequeNo);

    /// <summary>One contracted month's cash rent recognised: Dr 2200 deferred rent / Cr 4100 rental income.</summary>
    public static JournalDraft? RecogniseCash(Lease lease, ScheduleMonth sm)
    {
        // A month with no cash rent, such as a rent-free month, yields null rather than a
        // zero-value journal.
        if (sm.CashRent.IsZero) return null;
        // The document number carries the month index padded to three digits, so month 7 gives
        // REC-{lease}-007.
        return Journal(lease, $"REC-{lease.Id}-{sm.Index:D3}", sm.Month, RecognitionSource, lease.Id,
            $"Rent recognised {sm.Month:yyyy-MM}",
            new[] { Dr(lease, "2200", sm.CashRent, "Amortise unearned rental income"),
                    Cr(lease, "4100", sm.CashRent, "Rental income for the month") });
    }

    /// <summary>Spread a charge held in the unearned account (<c>2200</c>) over the months it covers, one
    /// journal per month: Dr 2200 (release) / Cr the charge's own account.</summary>
    public static IReadOnlyList<JournalDraft> ReleaseDeferred(Lease lease, ChargeCode code, Fils net, DateOnly firstMonth, int months)
    {
        // Zero or negative months would leave the unearned balance in 2200 with nothing to release
        // it, so they are rejected.
        if (months < 1) throw new PostingException($"a deferred {code.Code} must cover at least one month");
        // Assuming the split name holds, the even share goes to each month and any remainder lands
        // in the last month, so the releases total exactly net.
        var amounts = StraightLineEngine.EvenSplitFinalRemainder(net, months);
        var acct = code.AccountCode;
        var drafts = new List<JournalDraft>();
        for (var m = 0; m < months; m++)
        {
            // AddMonths clamps to the end of a shorter month, so a first month on the 31st drifts
            // to the 28th, 29th or 30th in later months.
            var month = firstMonth.AddMonths(m);
            drafts.Add(Journal(lease, $"DEF-{code.Code}-{lease.Id}-{m:D3}", month, DeferredReleaseSource, lease.Id,
                $"{code.LabelEn} recognised {month:yyyy-MM}",
                new[] { Dr(lease, "2200", amounts[m], $"Release unearned {code.LabelEn.ToLowerInvariant()}"),
                        Cr(lease, acct, amounts[m], code.LabelEn) }));
        }
        return drafts;
    }

    /// <summary>Book the straight-lining adjustment for a month: positive → Dr 2600 / Cr 4100;
    /// negative → Dr 4100 / Cr 2600 for its magnitude.</summary>
    public static JournalDraft? StraightLineAdjustment(Lease lease, ScheduleMonth sm)
    {
        var adj = sm.StraightLineAdjustment;
        if (adj.IsZero) return null;

        var lines = new List<LineDraft>();
        // Zero is already returned above, so this branch only ever sees a strictly negative
        // adjustment and flips the sign to post a positive magnitude.
        if (adj.Value <= 0)
        {
            var mag = new Fils(-adj.Value);
            lines.Add(Dr(lease, "4100", mag, "Straight-line deferral"));
            lines.Add(Cr(lease, "2600", mag, "Straight-line accrual released"));
        }
        else
        {
            lines.Add(Dr(lease, "2600", adj, "Straight-line accrual"));
            lines.Add(Cr(lease, "4100", adj, "Straight-line rental income"));
        }
        return Journal(lease, $"SL-{lease.Id}-{sm.Index:D3}", sm.Month, "straight_lining", lease.Id,
            $"Straight-lining {sm.Month:yyyy-MM}", lines);
    }

    /// <summary>End-of-term true-up to contractually due. <paramref name="trueUp"/> is the signed delta:
    /// negative → reverse over-recognised rent (Dr rental income / Cr 2600);
    /// positive → recognise the shortfall (Dr 2600 / Cr rental income).</summary>
    public static JournalDraft TerminationTrueUp(Lease lease, DateOnly date, Fils trueUp)
    {
        // A zero true-up throws instead of returning null as the monthly routines do, so callers
        // must check the delta first.
        if (trueUp.IsZero) throw new PostingException("no true-up needed");
        var lines = new List<LineDraft>();
        // Zero is excluded above, so this branch is strictly negative; for example a true-up of
        // -500 fils posts Dr 4100 / Cr 2600 for 500.
        if (trueUp.Value <= 0)
        {
            var mag = new Fils(-trueUp.Value);
            lines.Add(Dr(lease, "4100", mag, "Reverse to contractually due"));
            lines.Add(Cr(lease, "2600", mag, "Termination true-up"));
        }
        else
        {
            lines.Add(Dr(lease, "2600", trueUp, "Termination true-up"));
            lines.Add(Cr(lease, "4100", trueUp, "Recognize to contractually due"));
        }
        return Journal(lease, $"TERM-{lease.Id}", date, "termination", lease.Id, "Termination true-up", lines);
    }

    /// <summary>Early termination penalty: Dr tenant receivable (1210) / Cr penalty income, with its own VAT
    /// when the terms carry it.</summary>
    public static JournalDraft TerminationPenalty(Lease lease, ChargeTerms terms, DateOnly date)
        => InvoiceCharge(lease, terms, date, lease.Id, receivableAccount: "1210");

    // ---- PDC lifecycle -------------------------------------------------------

    public static JournalDraft PdcDeposit(Lease lease, Pdc pdc, DateOnly date)
        => Journal(lease, $"DEP-{pdc.ChequeNo}", date, "pdc_deposit", pdc.ChequeNo, "Cheque deposited",
            new[] { Dr(lease, "1190", pdc.GrossAmount, "Cheque lodged"),
                    Cr(lease, "1200", pdc.GrossAmount, "Clear receivable to CICC") });

    /// <summary>
    /// Clear and DirectClear share the CLR- document number and the pdc_clear source; only the
    /// credit account differs, 1190 after a deposit and 1200 without one.
    /// </summary>
    public static JournalDraft PdcClear(Lease lease, Pdc pdc, DateOnly date)
        => Journal(lease, $"CLR-{pdc.ChequeNo}", date, "pdc_clear", pdc.ChequeNo, "Cheque cleared",
            new[] { Dr(lease, "1100", pdc.GrossAmount, "Funds received"),
                    Cr(lease, "1190", pdc.GrossAmount, "Release CICC") });

    /// <summary>
    /// A direct clear skips 1190, so the receivable in 1200 is settled straight to the bank account
    /// 1100.
    /// </summary>
    public static JournalDraft PdcDirectClear(Lease lease, Pdc pdc, DateOnly date)
        => Journal(lease, $"CLR-{pdc.ChequeNo}", date, "pdc_clear", pdc.ChequeNo, "Cheque cleared",
            new[] { Dr(lease, "1100", pdc.GrossAmount, "Funds received"),
                    Cr(lease, "1200", pdc.GrossAmount, "Settle receivable") });

    /// <summary>Bounce: reinstate the receivable; the charge is a separate event the caller decides.</summary>
    public static JournalDraft PdcBounceReinstate(Lease lease, Pdc pdc, DateOnly date)
        => Journal(lease, $"BNC-{pdc.ChequeNo}", date, "pdc_bounce", pdc.ChequeNo, "Cheque bounced",
            new[] { Dr(lease, "1200", pdc.GrossAmount, "Reinstate receivable"),
                    Cr(lease, "1190", pdc.GrossAmount, "Reverse CICC") });

    /// <summary>Bounce charge — a charge outside the scope of VAT, raised on its own account (4300) and
    /// its own receivable (1210).</summary>
    public static JournalDraft BounceCharge(Lease lease, Pdc pdc, DateOnly date, Fils chargeAmount)
        => Journal(lease, $"BCG-{pdc.ChequeNo}", date, "bounce_charge", pdc.ChequeNo,
            "Bounce charge (outside scope of VAT)",
            new[] { Dr(lease, "1210", chargeAmount, $"Bounce charge {pdc.ChequeNo}"),
                    Cr(lease, "4300", chargeAmount, "Bounce charge income") });

    /// <summary>Issued cheque presented: settle the payable (Dr 2100 / Cr 1100).</summary>
    public static JournalDraft IssuedChequePresented(Lease lease, Pdc pdc, DateOnly date)
        => Journal("PAY-" + pdc.ChequeNo, date, "pdc_issued_clear", pdc.ChequeNo, "Issued cheque cleared",
            new[] { Dr(lease, "2100", pdc.GrossAmount, "Settle payable"),
                    Cr(lease, "1100", pdc.GrossAmount, "Bank paid") });

    // ---- Deposits (VAT-free: a deposit is security, not a supply) ----------------

    /// <summary>Deposit received: Dr the lease's designated bank / Cr deposit liability (2400).</summary>
    public static JournalDraft DepositReceive(Lease lease, DateOnly date, Fils amount)
        => Journal(lease, $"DEP-RCV-{lease.Id}", date, "deposit", lease.Id, "Security deposit received",
            new[] { Dr(lease, "1150", amount, "Deposit to designated bank"),
                    Cr(lease, "2400", amount, "Deposit liability") });

    /// <summary>Deposit refunded at termination.</summary>
    public static JournalDraft DepositRefund(Lease lease, DateOnly date, Fils amount)
        => Journal(lease, $"DEP-RFD-{lease.Id}", date, "deposit_refund", lease.Id, "Security deposit refunded",
            new[] { Dr(lease, "2400", amount, "Release liability"),
                    Cr(lease, "1150", amount, "Refund from designated bank") });

    /// <summary>Deposit forfeited: Dr 2400 for the gross / Cr the charge's own account for the net, plus
    /// a 2300 VAT line when the terms carry VAT.</summary>
    public static JournalDraft DepositForfeit(Lease lease, ChargeTerms terms, DateOnly date)
    {
        // Unlike InvoiceCharge, the credit is always the charge's own account and never 2200, even
        // when the code defers.
        var lines = new List<LineDraft>
        {
            Dr(lease, "2400", terms.Gross, "Forfeit deposit"),
            CrSupply(lease, terms.Code.AccountCode, terms.Net, terms.Code.LabelEn, terms),
        };
        // The journal balances only when Gross equals Net plus Vat.
        if (!terms.Vat.IsZero) lines.Add(CrSupply(lease, "2300", terms.Vat, terms.VatDescription, terms));
        return Journal(lease, $"DEP-FFT-{lease.Id}", date, "deposit_forfeit", lease.Id, "Deposit forfeiture", lines);
    }

    /// <summary>Monthly management fee: Dr 1800 Due from Owner / Cr the fee's income account, plus the
    /// 2300 VAT line, all on the overhead ledger.</summary>
    public static JournalDraft ManagementFee(string entityId, ChargeTerms terms, DateOnly date)
        => new($"MGT-{date:yyyyMM}", date, date, "management_fee", null, "Monthly management fee",
            new[] { DrP(entityId, "1800", "__OVERHEAD__", terms.Gross, "Fee due from owner"),
                    new LineDraft(entityId, terms.Code.AccountCode, "__OVERHEAD__", Fils.Zero,
                        terms.Net, "Management fee income", TaxCode: terms.TaxCode, Emirate: terms.Emirate),
                    new LineDraft(entityId, "2300", "__OVERHEAD__", Fils.Zero, terms.Vat,
                        terms.VatDescription, TaxCode: terms.TaxCode, Emirate: terms.Emirate) });

    /// <summary>Owner collection: Dr the manager's bank / Cr 2500 Due to Owners, both lines carrying the
    /// property.</summary>
    public static JournalDraft OwnerCollection(string entityId, string docNo, string propertyId, string bankAccount,
        Fils amount, DateOnly date, string? note = null)
        => new(docNo, date, date, "owner_collection", null, string.IsNullOrEmpty(note) ? "Rent collected for owner" : note,
            new[] { DrP(entityId, bankAccount, propertyId, amount, "Collected to bank"),
                    CrP(entityId, "2500", propertyId, amount, "Due to owner") });

    /// <summary>Payment to owner: Dr 2500 Due to Owners / Cr the manager's payout bank.</summary>
    public static JournalDraft OwnerPayment(string entityId, string docNo, string propertyId, string bankAccount,
        Fils amount, DateOnly date, string? note = null)
        => new(docNo, date, date, "owner_payment", null, string.IsNullOrEmpty(note) ? "Paid to owner" : note,
            new[] { DrP(entityId, "2500", propertyId, amount, "Paid to owner"),
                    CrP(entityId, bankAccount, propertyId, amount, "Paid from bank") });

    // ---- infrastructure ---------------------------------------------------

    /// <summary>
    /// A lease-bound journal: the header and every line are narrated with the lease's tenant, which is
    /// also set as <see cref="JournalDraft.CounterpartyName"/>.
    /// </summary>
    static JournalDraft Journal(Lease lease, string docNo, DateOnly date, string? src, string? srcDoc,
        string desc, IReadOnlyList<LineDraft> lines)
    {
        // A blank or whitespace tenant name becomes null, so WithTenant adds nothing; a real name
        // is trimmed before it is appended.
        var tenant = NonBlank(lease.TenantName);
        return new JournalDraft(docNo, date, date, src, srcDoc,
            WithTenant(desc, tenant), lines.Select(l => l with { Description = WithTenant(l.Description, tenant) }).ToList(),
            CounterpartyName: tenant);
    }

    /// <summary>The narration rule: the tenant is appended where one is known; a missing label, or one
    /// already present in the description, is left alone.</summary>
    public static string WithTenant(string description, string? tenant)
        => tenant is { Length: > 0 } t && !description.Contains(t, StringComparison.OrdinalIgnoreCase)
            ? $"{description}, {t}" : description;

    /// <summary>
    /// This overload skips the tenant narration and sets no CounterpartyName; only IssuedChequePresented
    /// uses it.
    /// </summary>
    static JournalDraft Journal(string docNo, DateOnly date, string? src, string? srcDoc, string desc,
        IReadOnlyList<LineDraft> lines) => new(docNo, date, date, src, srcDoc, desc, lines);

    /// <summary>
    /// Whitespace-only names count as missing, so they never appear in narrations.
    /// </summary>
    static string? NonBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
