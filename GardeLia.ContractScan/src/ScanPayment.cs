namespace GardeLia.ContractScan;

// One payment obligation read off the cheque roster (or, for none-cheque families, derived from
// the rent terms). ONE per cheque slot — the
// contract's #1 falsifiable invariant: the scan must yield exactly `cheque_count` of these. The
// canonical posting key is `Sequence`, the cheque slot — the identity the Lease capsule reads;
// `DueDate` is a field like any other, not the key (Lease obligation-set idempotency).
public sealed record ScanPayment(
    int Sequence,                 // cheque slot ordinal
    string DueDate,               // ISO
    string Amount,                // decimal string; the printed line amount
    string Currency,
    string ChequeNumber,
    string BankName,
    ScanConfidence Confidence,
    // The reference model carried through the posting
    // contract: a BERA cheque is one settlement across TWO charges:
    //   ChargeType    rent | utilities | service_charges | maintenance | security_deposit |
    //                 admin_fee | car_park | other | unknown
    //   ChargeLabel   printed label for `other` (otherwise a canonical default suffices)
    //   PeriodLabel   printed coverage period — 1-9-26_to_31-1-27 | Res2_01-August-2025 |
    //                 Parking_01-August-2025 | Q1_September | Maintenance_Year_2
    //   CoveredFrom/To — resolved when the source prints a span; may stay absent (prefer a null
    //                 over a guessed date).
    // Absent values mean "not read" — never guessed: an unknown charge emits no posting.
    string ChargeType = "unknown",
    string? ChargeLabel = null,
    string? PeriodLabel = null,
    string? CoveredFrom = null,
    string? CoveredTo = null,
    // VAT split carried out of the drafter's own two-column cheque roster — NOT an invited field
    // (ContractFields is a closed identity allowlist; these two columns are read positionally off
    // the roster row, exactly as the cheque number already is). Printed only observed, never
    // computed. `Amount` above stays the authoritative line total;
    // VatAmount/TotalAmount are the receivable's VAT-inclusive posting amount.
    string? VatAmount = null,
    string? TotalAmount = null,
    // Where this row came from; `Unknown` when the constructing route does not say.
    ScanPaymentOrigin Origin = ScanPaymentOrigin.Unknown);

// Where a ScanPayment came from: a cheque row the source scan printed (`Extracted`), the contract's
// own recurrence terms with no cheque list (`Derived`), or operator-corrected after a failed
// withhold (`Manual`). `Unknown` is the default when the origin is not stated.
public enum ScanPaymentOrigin { Extracted, Derived, Manual, Unknown }

public enum ScanTier { TemplateText, TemplateOcr, Generic, Unknown, Validated }

// Which input route produced a scan, the template route included. `Unknown` = legacy
// constructions that named only the reading provenance.
public enum ScanRoute { Text, Ocr, Unknown, CommercialLease }

/// <summary>
/// Fields are found by name, not by position, so a field missing from the list reads as null rather
/// than failing.
/// </summary>
public sealed record ScannedContract(
    string SourceFile,
    string FormFamily,                 // "bera" | "edarehesabeya" | "generic"
    ScanTier Tier,
    IReadOnlyList<ScanField> Fields,   // fixed order: ContractFields.All
    IReadOnlyList<ScanFlag> Flags,
    IReadOnlyList<ScanPayment> Payments,
    // Input route the reader took: `Text` = the one-pass digital-text read (the
    // already-fast line, never a page render), `Ocr` = the min-DPI OCR read. Defaults to
    // `Unknown` so every earlier construction compiles unchanged.
    ScanRoute Route = ScanRoute.Unknown)
{
    /// <summary>
    /// The match is exact and case-sensitive. If two fields share a name, the first one wins, and
    /// an absent name gives null.
    /// </summary>
    public ScanField? Field(string name) => Fields.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.Ordinal));

    // Null when a value is absent OR blank — the detect-properties blanking rule.
    // A blanked value must behave as absent downstream (LeaseTypeField,
    // LeaseReferenceModel.PeriodPosture).
    public string? Value(string name)
    {
        // A value that is only whitespace, such as "  ", comes back as null here, the same as a
        // field that was never read.
        var v = Field(name)?.Value;
        return string.IsNullOrWhiteSpace(v) ? null : v;
    }

    // Minimum confidence across the critical fields a posting depends on — the reader blocks the
    // rail's emit when this is Low ("an unreadable doc is blocked, not mis-posted").
    public ScanConfidence PostingConfidence()
    {
        // This filter checks the raw Value rather than Value(name), so a blank-but-present
        // critical field still counts towards the minimum. Only absent fields and null values are
        // skipped.
        var crit = ContractFields.PostingCritical.Select(Field)
            .Append(LeaseTypeField())
            .Where(f => f is not null && f.Value is not null)
            .Select(f => f!.Confidence)
            .ToList();
        // When no critical field carries a value, the result is Low, which blocks the emit. Min
        // relies on the enum order Low < Medium < High. For example, High, Medium and High give
        // Medium.
        return crit.Count == 0 ? ScanConfidence.Low : crit.Min();
    }

    /// <summary>
    /// property_type is used whenever property_usage is null or blank, even if property_type is
    /// itself absent. In that case this returns null and PostingConfidence skips it.
    /// </summary>
    public ScanField? LeaseTypeField() => Value("property_usage") is not null
        ? Field("property_usage") : Field("property_type");
}

public interface IContractSource
{
    ScannedContract Read(string path);
}
