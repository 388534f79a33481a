using System.Collections.ObjectModel;
using System.Globalization;

using GardeLia.Kernel;
using GardeLia.RealEstate;

using CommunityToolkit.Mvvm.ComponentModel;

using static GardeLia.RealEstate.LeaseTerm;

namespace GardeLia.Shell;

/// <summary>
/// The Add lease screen: one lease at a time, typed by hand with its payment schedule. It never
/// files over the lease cap: where the file would go over, <see cref="Save"/> says so and files
/// nothing.
/// </summary>
public sealed partial class LeaseEntryVm : ObservableObject
{
    private readonly IReadOnlyDictionary<string, Property> _properties;
    private readonly IReadOnlyDictionary<string, ChargeCode> _chargeCodes;
    private readonly HashSet<string> _existingLeaseIds;
    private readonly Func<ChargeCode, DateOnly, int?> _standardRate;

    public LeaseEntryVm(
        string entityId, IReadOnlyList<Property> properties, IReadOnlyList<ChargeCode> chargeCodes,
        IReadOnlyList<string> existingLeaseIds, string? dateFormat = null,
        Func<ChargeCode, DateOnly, int?>? standardRate = null)
    {
        EntityId = entityId;
        // Properties, charge codes and lease ids are matched case-blind everywhere on this screen.
        // Two ids differing only by case make ToDictionary throw here.
        _properties = properties.ToDictionary(p => p.Id, StringComparer.OrdinalIgnoreCase);
        _chargeCodes = chargeCodes.ToDictionary(c => c.Code, StringComparer.OrdinalIgnoreCase);
        _existingLeaseIds = existingLeaseIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        _standardRate = standardRate ?? ((_, _) => null);
        // A missing or blank format falls back to year-month-day.
        DateFormat = string.IsNullOrWhiteSpace(dateFormat) ? "yyyy-MM-dd" : dateFormat;
        // A new lease starts today by default, written in the books' date format so that ParseDate
        // reads it back.
        StartDateText = DateOnly.FromDateTime(DateTime.Today).ToString(DateFormat, CultureInfo.InvariantCulture);

        Payments.CollectionChanged += (_, e) =>
        {
            // Every row added to the schedule gets the rate lookup here, including the first blank
            // row added below. The handler must therefore be attached before that Add. A Clear
            // raises a reset with no new items, so NewItems is null and nothing is set; the row
            // added after it gets its lookup through this handler.
            foreach (var row in e.NewItems?.OfType<PaymentEntryVm>() ?? [])
                row.RateOf = (code, due) => _standardRate(code, ParseDate(due) ?? StartDate ?? DateOnly.FromDateTime(DateTime.Today));
        };
        Payments.Add(new PaymentEntryVm());
    }

    /// <summary>A rate in basis points as a percentage, e.g. 500 as 5%, written the same way on any
    /// system.</summary>
    public static string Percent(int basisPoints)
        => ((decimal)basisPoints / 100).ToString("0.##", CultureInfo.InvariantCulture) + "%";

    /// <summary>The books' own VAT rate rules, as the rate lookup the screen's payment rows use.</summary>
    public static Func<ChargeCode, DateOnly, int?> RateFrom(BooksFile? books, string entityId)
        => (code, on) => VatRates.RateFor(books, entityId, code, on);

    public string EntityId { get; }

    /// <summary>Whether the property and charge code lists the screen was built from no longer are
    /// the books' own: the Add lease tab caches them across visits, and a property or charge code
    /// added or removed since then means the screen has to be built again.</summary>
    public bool ListsAreStale(
        IReadOnlyList<Property> properties, IReadOnlyList<ChargeCode> chargeCodes)
        => !(_properties.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase)
                 .SetEquals(properties.Select(p => p.Id))
             && _chargeCodes.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase)
                 .SetEquals(chargeCodes.Select(c => c.Code)));

    /// <summary>The books' short date format, for placeholders and help lines.</summary>
    public string DateFormat { get; }

    /// <summary>The charge code named for the lease type's rent (<see cref="ChargeCodes"/>), or null
    /// where the chart has no such code.</summary>
    public ChargeCode? RentCode
        => _chargeCodes.TryGetValue(ChargeCodes.RentFor(LeaseType), out var code) ? code : null;

    /// <summary>The charges the payments can be for: the lease type's rent first, then every charge
    /// that is not rent, by its English label.</summary>
    public IReadOnlyList<ChargeCode> SelectableChargeCodes
    {
        get
        {
            var rent = RentCode;
            // The rent code comes first and appears only once. The other entries are filtered on
            // IsRent, so no other rent code is listed.
            return (rent is null ? [] : new[] { rent })
                .Concat(_chargeCodes.Values.Where(c => !c.IsRent)
                    .OrderBy(c => c.LabelEn, StringComparer.OrdinalIgnoreCase))
                .ToList();
        }
    }

    /// <summary>
    /// The banner shown when a save is refused: it says nothing was saved, gives the reason, and
    /// says that every typed value is kept.
    /// </summary>
    public static string RefusalBanner(string? error)
        => "The lease was not saved. " + (string.IsNullOrWhiteSpace(error) ? "The form has something to fix." : error.Trim())
           + " Everything you typed is kept on the New lease tab: fix it there and save again.";

    /// <summary>
    /// Adds a payment row that copies the last typed row's charge and amount. Where the last two
    /// typed rows are due a whole number of months apart, the new row is due the same number of
    /// months after the last; otherwise its due date is left for the author to type.
    /// </summary>
    public void AddPayment()
    {
        var row = new PaymentEntryVm();
        // Blank rows are skipped, so the copy comes from the last row the author typed, not from a
        // trailing blank row.
        var typed = Payments.Where(p => !p.IsBlank).ToList();
        if (typed.Count > 0)
        {
            var last = typed[^1];
            row.ChargeCode = last.ChargeCode;
            row.Resolved = last.Resolved;
            row.AmountText = last.AmountText;
            if (ParseDate(last.DueText) is { } due)
            {
                var months = 0;
                // Fills the next due date only when the last two typed dates are a whole number of
                // months apart. The same month gap must land exactly on the later date. For
                // example, 2024-01-15 and 2024-04-15 are 3 months apart, so the new row is due
                // 2024-07-15. From 2024-01-15 to 2024-02-20 the gap is 1, but 2024-01-15 plus one
                // month is 2024-02-15, not the typed date, so the due date is left blank. The
                // before < due test keeps a gap of zero or less from being repeated.
                if (typed.Count > 1 && ParseDate(typed[^2].DueText) is { } before
                    && before < due && before.AddMonths(GapInWholeMonths(before, due)) == due)
                    months = GapInWholeMonths(before, due);
                // A due date is written only for a positive month gap. Otherwise the author types
                // it.
                if (months > 0) row.DueText = Show(due.AddMonths(months));
            }
        }
        Payments.Add(row);
        FillPeriods();
    }

    /// <summary>
    /// The number of calendar months from one date's month to another's.
    /// </summary>
    private static int GapInWholeMonths(DateOnly earlier, DateOnly later) => (later.Year - earlier.Year) * 12 + (later.Month - earlier.Month);

    /// <summary>Takes a payment row out of the schedule. A schedule keeps one: where the last row is
    /// the one removed, a fresh blank row takes its place, so the table is never left empty.</summary>
    public void RemovePayment(PaymentEntryVm payment) => RemovePayment(Payments.IndexOf(payment));

    /// <summary>
    /// Removes the payment at a grid row. A row index out of range removes nothing.
    /// </summary>
    public void RemovePayment(int row)
    {
        // An index out of range, including -1 from IndexOf on a row not in the grid, removes
        // nothing.
        if (row < 0 || row >= Payments.Count) return;
        Payments.RemoveAt(row);
        // The grid always keeps at least one row, which keeps an empty table from ever appearing.
        if (Payments.Count == 0) Payments.Add(new PaymentEntryVm());
        FillPeriods();
    }

    /// <summary>
    /// Resolves every row's charge, then fills in each payment's period. The rent payments, in due
    /// date order, share the term evenly in whole months, the last period running to the end of the
    /// term; every other payment with a known charge covers the whole term. A row whose period may
    /// not be filled keeps what it has, unless <paramref name="overwrite"/> asks for the rent rows to
    /// be spread again.
    /// </summary>
    public void FillPeriods(bool overwrite = false)
    {
        // Charges are resolved before the date check, so the rows' charges are still resolved
        // while either lease date does not read yet.
        for (var i = 0; i < Payments.Count; i++) ResolveCharge(i);
        if (StartDate is not { } start || EndDate is not { } end) return;
        var months = Split(start, end).WholeMonths;
        // A term shorter than one whole month gives no spans, so every row keeps what it has.
        if (months <= 0) return;
        // The rent rows in due date order; an undated row goes last, rows keep their order on a tie.
        var dated = Payments
            .Select((p, i) => (payment: p, index: i))
            .Where(x => x.payment.IsRent)
            .OrderBy(x => ParseDate(x.payment.DueText) ?? DateOnly.MaxValue)
            .ThenBy(x => x.index)
            .Select(x => x.payment)
            .ToList();
        // Even whole-month spans over the term; the last is extended to the term's end so the term
        // is covered exactly.
        var periods = EvenSpans(start, months, dated.Count).ToList();
        // Only the last span is widened, and only when it ends before the term does, so the
        // leftover days after the last whole month fall to the last rent payment. With no rent
        // rows there are no spans and nothing is widened.
        if (periods.Count is > 0 && periods[^1].To < end)
            periods[^1] = (periods[^1].From, end);
        // The spans are indexed alongside the rent rows in due-date order: the i-th rent row by
        // date gets the i-th span, whatever its position in the grid.
        for (var i = 0; i < dated.Count; i++)
        {
            // A row whose period may not be filled keeps the From and To it has, so typed periods
            // survive every refill. Only an explicit respread overwrites them.
            if (overwrite || dated[i].PeriodMayBeFilled)
                dated[i].FillPeriod(Show(periods[i].From), Show(periods[i].To));
        }
        // A payment that is not rent gets the whole term only once its charge has resolved. A row
        // with an unknown charge is left alone.
        foreach (var p in Payments.Where(p => !p.IsRent && p.Resolved is not null && p.PeriodMayBeFilled))
            p.FillPeriod(Show(start), Show(end));
    }

    /// <summary>A date in the book's own form, the way every date box holds one.</summary>
    public string Show(DateOnly d) => d.ToString(DateFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// Finds the charge code a payment's charge cell names, by its code or by its English label, and
    /// holds it on the row; a cell that names a known charge is rewritten to that charge's code.
    /// </summary>
    public void ResolveCharge(int row)
    {
        if (row < 0 || row >= Payments.Count) return;
        var payment = Payments[row];
        var resolved = FindCharge(payment.ChargeCode);
        payment.Resolved = resolved;
        // Compared ordinally, so a code typed in another case (found through the case-blind
        // dictionary) is rewritten to the chart's own spelling.
        if (resolved is not null && !string.Equals(payment.ChargeCode, resolved.Code, StringComparison.Ordinal))
            payment.ChargeCode = resolved.Code;
    }

    private ChargeCode? FindCharge(string typed)
    {
        var text = typed.Trim();
        if (text.Length == 0) return null;
        // An exact code match wins before any label is tried. A label counts only when exactly one
        // charge carries it, so two charges with the same English label resolve to neither.
        if (_chargeCodes.TryGetValue(text, out var byNumber)) return byNumber;
        // A label read word for word, case blind, that exactly one charge has.
        return _chargeCodes.Values.Where(c => string.Equals(c.LabelEn.Trim(), text, StringComparison.OrdinalIgnoreCase)).ToList()
            is { Count: 1 } named ? named[0] : null;
    }

    /// <summary>An amount written with thousands separators and two decimals; text that is blank or
    /// not an amount is handed back as it is.</summary>
    public static string Grouped(string? text)
    {
        // Null comes back as an empty string; whitespace comes back unchanged.
        if (string.IsNullOrWhiteSpace(text)) return text ?? "";
        return JournalEntryVm.ParseAmount(text) is { } amount
            ? amount.ToMajor().ToString("#,##0.00", CultureInfo.InvariantCulture)
            : text;
    }

    public static Fils? ParseAmount(string text) => JournalEntryVm.ParseAmount(text);

    public DateOnly? ParseDate(string text) => DateInput.ParseDate(text, DateFormat, null);

    public DateOnly? StartDate => ParseDate(StartDateText);
    public DateOnly? EndDate => ParseDate(EndDateText);

    [ObservableProperty] private LeaseType _leaseType = LeaseType.ResidentialExempt;
    [ObservableProperty] private string _leaseId = "";
    [ObservableProperty] private string _propertyId = "";
    [ObservableProperty] private string _tenantName = "";
    [ObservableProperty] private string _startDateText = "";
    [ObservableProperty] private string _endDateText = "";

    /// <summary>The lease a renewal follows: required for one, empty otherwise.</summary>
    [ObservableProperty] private string _predecessorLeaseId = "";

    /// <summary>A change of lease type moves every row on the old type's rent to the new type's
    /// rent, where the chart has one.</summary>
    partial void OnLeaseTypeChanged(LeaseType oldValue, LeaseType newValue)
    {
        // If the chart has no rent code for the new type, every row keeps its old charge.
        if (!_chargeCodes.TryGetValue(ChargeCodes.RentFor(newValue), out var rent)) return;
        var oldRent = ChargeCodes.RentFor(oldValue);
        foreach (var payment in Payments)
        {
            // The resolved code is preferred, with the typed text as a fallback, so a row not yet
            // resolved still moves. The comparison is case-blind.
            if (string.Equals(payment.Resolved?.Code ?? payment.ChargeCode, oldRent, StringComparison.OrdinalIgnoreCase))
            {
                payment.ChargeCode = rent.Code;
                payment.Resolved = rent;
            }
        }
    }

    /// <summary>Whether the licence still allows another lease: read at save time, never at
    /// construction, so a licence loaded while the view is open is the one that applies.</summary>
    public Func<EntitlementView> Licence { get; init; } = () => EntitlementView.FreeTier;

    /// <summary>
    /// Today, by the screen's own clock, so a test takes no dependence on the machine's date.
    /// </summary>
    public Func<DateOnly> Today { get; init; } = () => DateOnly.FromDateTime(DateTime.Today);

    /// <summary>
    /// Whether a property with no emirate is warned about (<see cref="Warnings"/>): the VAT return
    /// splits by emirate, so such a lease cannot post until its property has one.
    /// </summary>
    public bool EmirateRequired { get; init; } = true;

    public IReadOnlyDictionary<string, Property> Properties => _properties;

    public ObservableCollection<PaymentEntryVm> Payments { get; } = [];

    // Document wording as UI text (Invariant 6).
    [ObservableProperty] private string? _saveError;
    [ObservableProperty] private string? _notice;

    /// <summary>
    /// The name the save banner carries in the view, so it can be found by name.
    /// </summary>
    public const string SaveBannerTag = "lease-save-banner";
    [ObservableProperty] private bool _capReached;

    /// <summary>
    /// The remove action of a payment row, in the screen's own words.
    /// </summary>
    public const string RemovePaymentLabel = "Remove";
    public const string RemovePaymentTip = "Takes this payment out of the schedule. Nothing is saved until Save this lease; the last row left is emptied, not removed.";

    /// <summary>
    /// The respread: splits the term again evenly across the rent payments and writes every rent
    /// row's From and To, overwriting any user input.
    /// </summary>
    public const string SpreadEvenlyLabel = "Spread the term evenly";
    public const string SpreadEvenlyTip = "Splits the term again across the rent payments, in whole months and in date order, and writes each rent row's From and To, replacing any you typed. Use it after adding or removing a rent payment or changing the term.";

    /// <summary>
    /// The schedule the rows describe, blank rows left out. A charge typed by name resolves to its
    /// code here; a cell that names nothing known passes its own text, which
    /// <see cref="Derivation"/> reports as unknown.
    /// </summary>
    private List<SchedulePayment> Schedule()
        => Payments.Select((payment, i) => (payment, i)).Where(x => !x.payment.IsBlank).Select(x =>
        {
            var (payment, row) = x;
            return new SchedulePayment(
                row,
                payment.Resolved?.Code ?? (payment.ChargeCode.Trim().Length == 0 ? null : payment.ChargeCode.Trim()),
                ParseDate(payment.DueText),
                payment.ChequeText.Trim().Length == 0 ? null : payment.ChequeText.Trim(),
                payment.AmountText.Trim().Length == 0 ? null : ParseAmount(payment.AmountText),
                ParseDate(payment.FromText),
                ParseDate(payment.ToText));
        }).ToList();

    /// <summary>
    /// What the payment rows and the two dates the author typed amount to, via the schedule machine.
    /// <c>Null</c> while either date does not read yet.
    /// </summary>
    public ScheduleDerivation? Derivation()
    {
        // Null until both dates read, and every preview below then shows an empty string.
        if (StartDate is not { } start || EndDate is not { } end) return null;
        var facts = new ScheduleHeader(LeaseId.Trim(), EntityId, PropertyId.Trim(), TenantName.Trim(),
            LeaseType, start, end,
            PredecessorLeaseId.Trim().Length == 0 ? null : PredecessorLeaseId.Trim());
        return PaymentSchedule.Derive(facts, Schedule(), _chargeCodes, _standardRate);
    }

    /// <summary>
    /// A lease is returned only when the schedule derived one. Every preview property rebuilds it
    /// on each read.
    /// </summary>
    public Lease? Build() => Derivation() is { Derived: true } derived ? derived.Lease : null;

    /// <summary>The derived term's whole months, and its part month in days.</summary>
    public string TotalMonthsText => Build() is { } lease ? lease.TotalMonths.ToString(CultureInfo.InvariantCulture) + (lease.Stub is { } stub ? " and " + Words.Count(stub.Days, "day", null) : "") : "";
    public string ContractedText => Build() is { } lease ? MoneyRowVm.Money(lease.TotalNetConsideration) : "";

    /// <summary>The rent steps read out of the schedule, in the shape the review screen shows.</summary>
    public IReadOnlyList<RentStepRowVm> DerivedSteps => Build() is { } lease ? LeaseReviewVm.StepRows(lease) : [];

    public string DerivedStepsText
    {
        get
        {
            if (Build() is not { } lease) return "";
            // One flat rent over the whole term is told as such, with the last month's sum.
            var text = IsRoundedFlat(lease)
                ? "GardeLia's reading of the schedule: one rent over the whole term, each rent payment less its VAT. " + LastMonthText(lease)
                : "GardeLia's reading of the schedule: each rent payment, less its VAT, spread evenly over the "
                  + "months it pays for. Months at the same rent are one step, and a rent-free period is a step at nil.";
            return lease.Stub is { } stub
                ? text + $" The part month is the {Words.Count(stub.Days, "day", null)} after the last whole month: " + (stub.CashRent.IsZero
                    ? "rent free."
                    : "its rent is those days' share of the rent payment that covers them, worked out by days.")
                : text;
        }
    }

    /// <summary>The last month's cash rent and what the months at each step's monthly rent add up
    /// to, in words, so the preview says why the total is what it is.</summary>
    public static string LastMonthText(Lease lease)
    {
        // Each segment's monthly rent times its months, summed. The multiplication is done in
        // long. For example, two segments of 10,000.00 for 6 months and 10,000.01 for 6 months sum
        // to 120,000.06.
        var paidThroughTheLastWholeMonth = lease.Segments.Aggregate(Fils.Zero,
            (a, s) => a + new Fils(s.MonthlyCashRent.Value * s.Months));

        return $"The last month is {MoneyRowVm.Money(lease.Segments[^1].MonthlyCashRent)}, so the {lease.TotalMonths} months add up "
               + $"to {MoneyRowVm.Money(paidThroughTheLastWholeMonth)}. It is one flat rent, and nothing is straight-lined.";
    }

    /// <summary>
    /// The payment schedule's mouse-over help, one line per topic.
    /// </summary>
    public IReadOnlyList<string> ScheduleHelp(string listKey) =>
    [
        $"Charge: {RentCode?.LabelEn ?? "the rent"} for each rent payment, or what else it pays for, e.g. Security deposit.",
        "Due: the date on the cheque. Cheque: its number, blank for a transfer.",
        "Amount: as on the cheque, VAT included, e.g. 31,500.00, and 0 on a rent row for a rent-free period.",
        "From and To: the period it pays for. GardeLia fills these in by splitting the term evenly across the "
        + "rent payments in whole months, in date order, and gives every other payment the whole term; change "
        + "any that differ and it leaves yours alone.",
        "Spread the term evenly: splits the term again across the rent payments and replaces every rent row's "
        + "From and To, yours included. Use it when the periods no longer fit, after adding or removing a rent "
        + "payment or changing the term.",
        $"{listKey} lists the charges; in a date cell, F4 or the cell's calendar mark opens the calendar.",
    ];

    /// <summary>How many rent steps the lease has, over its term in words: a flat rent split over
    /// several segments counts as one.</summary>
    public static string StepsInWords(Lease lease) => Words.Count(IsRoundedFlat(lease) ? 1 : lease.Segments.Count, "rent step", null) + " over " + lease.TermWords;

    /// <summary>
    /// A flat rent that the schedule still reads as more than one segment.
    /// </summary>
    internal static bool IsRoundedFlat(Lease lease) => lease.IsFlat && lease.Segments.Count > 1;

    public string RecognitionText
    {
        get
        {
            if (Build() is not { } lease) return "";
            var recognised = StraightLineEngine.Generate(lease).Count;
            // A term that starts on the first with no part month gives whole calendar months only.
            // Every other shape has one or two part periods, and the text says which.
            if (lease.StartsOnTheFirst && lease.Stub is null)
                return $"Recognised over {recognised} whole calendar months, starting {lease.StartMonth:yyyy-MM}.";
            if (lease.Stub is not null)
            {
                // A term that starts on the first has its part period only at the end; one that
                // starts mid-month has a part period at both ends.
                return lease.StartsOnTheFirst
                    ? $"The term ends part-way through a month, so its {lease.TermWords} touch {recognised} calendar "
                      + "months: the last is a part period, prorated by day."
                    : $"The term starts and ends part-way through a month, so its {lease.TermWords} touch {recognised} calendar "
                      + "months: the first and last are part periods, prorated by day.";
            }
            // Reached only when there is no part month and the term does not start on the first.
            return $"The term starts mid-month, so its {lease.TotalMonths} months touch {recognised} calendar months: "
                   + "the first and last are part periods, prorated by day.";
        }
    }

    public string StraightLineText
    {
        get
        {
            if (Build() is not { } lease) return "";
            // The lease type decides straight-lining first. Flatness matters only for a type that
            // is straight-lined.
            if (!lease.Type.IsStraightLined())
                return "Short-stay income is recognised per stay, so this lease is not straight-lined.";
            if (!lease.IsFlat)
                return "The rent steps, so it is straight-lined: recognition is level and the adjustment carries the difference.";
            return "The rent never changes, so recognition equals the rent and there is no straight-line adjustment.";
        }
    }

    /// <summary>
    /// Everything wrong with the lease, not only the first thing, each with the part, the row and
    /// the field it is in, so the screen can move the operator to the right cell.
    /// </summary>
    public IReadOnlyList<LeaseProblem> Problems()
    {
        var problems = new List<LeaseProblem>();
        var id = LeaseId.Trim();
        // Ids are trimmed before both the empty check and the duplicate check.
        if (id.Length == 0) problems.Add(new(LeasePart.Header, -1, nameof(LeaseId), "The lease needs an identifier."));
        else if (_existingLeaseIds.Contains(id))
            problems.Add(new(LeasePart.Header, -1, nameof(LeaseId), $"There is already a lease {id}. A renewal is a NEW lease that names the old one as its predecessor."));
        if (PropertyId.Trim().Length == 0) problems.Add(new(LeasePart.Header, -1, nameof(PropertyId), "The lease needs a property."));
        else if (!_properties.ContainsKey(PropertyId.Trim()))
            problems.Add(new(LeasePart.Header, -1, nameof(PropertyId), $"There is no property {PropertyId.Trim()}. Choose one from the list, or add it under Properties first."));
        if (TenantName.Trim().Length == 0) problems.Add(new(LeasePart.Header, -1, nameof(TenantName), "The lease needs a tenant."));
        if (StartDate is null) problems.Add(new(LeasePart.Header, -1, nameof(StartDateText), StartDateText.Trim().Length == 0
            ? "The lease needs the date the contract starts."
            : $"\"{StartDateText}\" is not a date. Write it as {DateFormat.ToLowerInvariant()}."));
        if (EndDate is null) problems.Add(new(LeasePart.Header, -1, nameof(EndDateText), EndDateText.Trim().Length == 0
            ? "The lease needs the date the contract ends, its last day."
            : $"\"{EndDateText}\" is not a date. Write it as {DateFormat.ToLowerInvariant()}."));
        var predecessor = PredecessorLeaseId.Trim();
        // The self-renewal check runs only when the predecessor exists among the known leases.
        if (predecessor.Length > 0 && !_existingLeaseIds.Contains(predecessor))
            problems.Add(new(LeasePart.Header, -1, nameof(PredecessorLeaseId), $"There is no lease {predecessor} for this to be a renewal of."));
        else if (predecessor.Length > 0 && string.Equals(predecessor, id, StringComparison.OrdinalIgnoreCase))
            problems.Add(new(LeasePart.Header, -1, nameof(PredecessorLeaseId), "A lease cannot be its own renewal."));

        // A cell the operator typed that cannot be read is reported here, once; the schedule's own
        // refusal of the same cell is then left out below.
        var unreadable = new HashSet<(int Row, string Field)>();
        for (var i = 0; i < Payments.Count; i++)
        {
            var payment = Payments[i];
            if (payment.IsBlank) continue;

            void Bad(string field, string text, string what)
            {
                unreadable.Add((i, field));
                problems.Add(new(LeasePart.Payment, i, field, $"Payment {i + 1}: \"{text}\" is not {what}."));
            }

            // Both the held charge and a fresh lookup must fail before the charge counts as
            // unknown.
            if (payment.ChargeCode.Trim().Length > 0 && payment.Resolved is null && FindCharge(payment.ChargeCode) is null)
            {
                unreadable.Add((i, nameof(PaymentEntryVm.ChargeText)));
                problems.Add(new(LeasePart.Payment, i, nameof(PaymentEntryVm.ChargeText), $"There is no charge called {payment.ChargeCode.Trim()}. Pick one from the list, or set it up under Charge codes first."));
            }
            if (payment.DueText.Trim().Length > 0 && ParseDate(payment.DueText) is null)
                Bad(nameof(payment.DueText), payment.DueText, $"a date. Write it as {DateFormat.ToLowerInvariant()}");
            if (payment.AmountText.Trim().Length > 0 && ParseAmount(payment.AmountText) is null)
            {
                // A negative amount gets its own sentence, not the generic one.
                var amount = payment.AmountText.Trim();
                // For example, "-5" fails to read as an amount while "5" reads, so it gets the
                // negative-amount sentence. "-abc" fails both ways and gets the generic sentence.
                if (amount.StartsWith('-') && ParseAmount(amount[1..]) is not null)
                {
                    unreadable.Add((i, nameof(PaymentEntryVm.AmountText)));
                    problems.Add(new(LeasePart.Payment, i, nameof(PaymentEntryVm.AmountText), $"Payment {i + 1} is negative. Type the amount the tenant pays; a refund is not part of the schedule."));
                }
                else Bad(nameof(payment.AmountText), payment.AmountText, "an amount");
            }
            if (payment.FromText.Trim().Length > 0 && ParseDate(payment.FromText) is null)
                Bad(nameof(payment.FromText), payment.FromText, $"a date. Write it as {DateFormat.ToLowerInvariant()}");
            if (payment.ToText.Trim().Length > 0 && ParseDate(payment.ToText) is null)
                Bad(nameof(payment.ToText), payment.ToText, $"a date. Write it as {DateFormat.ToLowerInvariant()}");
        }

        // Derivation is null while either lease date does not read. Those dates are already
        // reported above, so no schedule findings are added.
        if (Derivation() is { } derived) foreach (var finding in derived.Problems)
        {
            // Each schedule field is mapped to the screen cell that holds it. A term finding
            // points at the end date, and any field not listed points at the payment grid as a
            // whole.
            var (part, field) = finding.Field switch
            {
                ScheduleField.Term => (LeasePart.Header, nameof(EndDateText)),
                ScheduleField.Charge => (LeasePart.Payment, nameof(PaymentEntryVm.ChargeText)),
                ScheduleField.Due => (LeasePart.Payment, nameof(PaymentEntryVm.DueText)),
                ScheduleField.Cheque => (LeasePart.Payment, nameof(PaymentEntryVm.ChequeText)),
                ScheduleField.Amount => (LeasePart.Payment, nameof(PaymentEntryVm.AmountText)),
                ScheduleField.From => (LeasePart.Payment, nameof(PaymentEntryVm.FromText)),
                ScheduleField.To => (LeasePart.Payment, nameof(PaymentEntryVm.ToText)),
                _ => (LeasePart.Payment, "Payments"),
            };
            // An unreadable cell is already reported above; the schedule's refusal of the same cell
            // adds nothing.
            if (!unreadable.Contains((finding.Row, field))) problems.Add(new(part, finding.Row, field, finding.Message));
        }
        return problems;
    }

    public static string ProblemsText(IReadOnlyList<LeaseProblem> problems) => problems.Count switch
    {
        0 => "",
        1 => problems[0].Message,
        _ => $"{problems.Count} things to fix before saving: " + string.Join(" ", problems.Select(p => p.Message)),
    };

    /// <summary>
    /// Sentences about the lease worth knowing before saving: a property with no emirate, the
    /// schedule machine's own notes, and a deferring charge whose period sits inside one calendar
    /// month. Shown beside the preview before saving, not after.
    /// </summary>
    public IReadOnlyList<string> Warnings()
    {
        var warnings = new List<string>();
        if (EmirateRequired && _properties.TryGetValue(PropertyId.Trim(), out var property) && string.IsNullOrWhiteSpace(property.Emirate))
            warnings.Add($"Property {property.Id} has no emirate. Rent is a declarable supply and the return splits by "
                + "emirate, so this lease will not be able to post until the property has one.");
        if (Derivation() is { Derived: true } derived)
        {
            // The schedule machine's own notes.
            warnings.AddRange(derived.Warnings);
            // A deferring charge line that pays for a single calendar month releases in that month.
            foreach (var line in derived.ChargeLines)
                if (_chargeCodes.TryGetValue(line.ChargeCode, out var code) && code.Defers && line.MonthsCovered == 1)
                    warnings.Add($"The {code.LabelEn.ToLowerInvariant()} defers, but its period sits inside one calendar month, "
                        + "so it releases in a single month.");
        }
        return warnings;
    }

    /// <summary>
    /// Runs every check and the full derivation on each read.
    /// </summary>
    public bool CanSave => Problems().Count == 0;

    /// <summary>
    /// Saving files the lease, its cheques and its charge lines, then, when a review queue and a
    /// date (<paramref name="queue"/> plus <paramref name="asOf"/>) are given, proposes the postings
    /// that have fallen due by then into the queue. Nothing is written into the book until the
    /// posting screen posts one.
    ///
    /// <para>Everything is checked BEFORE anything is filed, so a refusal by the lease cap leaves
    /// the file exactly as it was.</para>
    /// </summary>
    public bool Save(BooksFile books, ReviewQueue? queue = null, DateOnly? asOf = null)
    {
        SaveError = null;
        CapReached = false;
        // Periods are filled before checking, so rows with blank periods are judged on the periods
        // the screen would give them.
        FillPeriods();

        // Everything incomplete or wrong is reported whole before anything else.
        var problems = Problems();
        if (problems.Count > 0)
        {
            SaveError = ProblemsText(problems);
            return false;
        }
        // A form with no problems can still fail to derive a lease; in that case nothing is filed.
        if (Derivation() is not { Derived: true } derived || derived.Lease is not { } lease)
        {
            SaveError = "The payment schedule does not describe a lease.";
            return false;
        }

        // A cheque number already in the register, on any entity, is refused.
        var takenCheques = books.GetEntities().SelectMany(e => books.GetPdcs(e.Id))
            .ToDictionary(p => p.ChequeNo, p => p.LeaseId, StringComparer.OrdinalIgnoreCase);
        foreach (var pdc in derived.Pdcs) if (takenCheques.TryGetValue(pdc.ChequeNo, out var existing))
        {
            SaveError = $"Cheque {pdc.ChequeNo} is already in the register, on lease {existing}. If this is a different "
                        + "cheque, add the bank to its number, e.g. ENBD-" + pdc.ChequeNo + ".";
            return false;
        }

        // The lease cap, against the licence in force now.
        var capDecision = LeaseCap.CheckNew(books, EntityId, lease, Today(),
            derived.Pdcs.Count(p => LeaseCap.IsOpenCheque(p.State.ToString())), Licence().CapsRemoved);
        if (!capDecision.Allowed)
        {
            SaveError = capDecision.Prompt;
            CapReached = true;
            return false;
        }

        var filed = new List<JournalDraft>();
        var failures = new List<string>();
        string? proposeError = null;
        // Postings are worked out only when a queue, a date and the lease's property in the books
        // are all present, and this happens before anything is filed. A PostingException here does
        // not stop the save; the notice reports it instead.
        if (queue is not null && asOf is { } at && books.GetProperty(lease.PropertyId) is { } propertyToPost)
        {
            try
            {
                (filed, failures) = LeaseDue.Derive(books, lease, derived.Pdcs, derived.ChargeLines, propertyToPost, at);
            }
            catch (PostingException e) { proposeError = e.Message; }
        }

        // A posting whose month is closed is re-dated to the next open month rather than refused.
        var (dated, redated) = ClosedMonthDating.Apply(books, EntityId, filed);
        filed = dated;

        try
        {
            // The lease first, then every cheque, then the charge lines, then the proposed postings.
            books.AddLease(ReMasters.ToMaster(lease));
            foreach (var pdc in derived.Pdcs)
                books.AddPdc(ReMasters.ToMaster(pdc));
            if (derived.ChargeLines.Count > 0)
                books.SetLeaseChargeLines(EntityId, lease.Id, [.. derived.ChargeLines.Select(ReMasters.ToMaster)]);
            // Filed is empty unless a queue was given, so the queue is not null whenever this loop
            // runs.
            foreach (var posting in filed) LeaseDue.File(books, queue!, lease.Id, posting);
        }
        catch (PostingException e) { SaveError = e.Message; return false; }

        // The new id joins the known leases, so saving the same id again is refused by Problems,
        // and a later renewal can name this lease as its predecessor.
        _existingLeaseIds.Add(lease.Id);
        var saved = $"Lease {lease.Id} saved: {StepsInWords(lease)}, "
                    + Words.Count(derived.Pdcs.Count, "cheque", null) + " in the register"
                    + (derived.ChargeLines.Count > 0 ? " and " + Words.Count(derived.ChargeLines.Count, "charge", null) : "")
                    + ".";
        // The notice says which of three things happened to the postings. They may not have been
        // asked for, because there was no queue or date. They may have failed, with the reason
        // given. Or they may have been proposed, with the count and any per-posting failures.
        Notice = queue is null || asOf is null
            ? saved
            : proposeError is not null
                ? $"{saved} Its postings due by {asOf:yyyy-MM-dd} were NOT proposed: {proposeError}. Fix that; recording a "
                  + "cheque's payment on the PDC register then raises its invoice."
                : filed.Count == 0
                    ? $"{saved} Nothing had fallen due by {asOf:yyyy-MM-dd}, so nothing is waiting for review yet."
                    : $"{saved} {Words.Count(filed.Count, "posting", null)} due by {asOf:yyyy-MM-dd} "
                      + $"{(filed.Count == 1 ? "is" : "are")} waiting in the review queue."
                      + (failures.Count > 0 ? " " + string.Join(" ", failures) : "");

        if (redated.Count > 0)
            Notice += " " + ClosedMonthDating.Sentence(redated);
        return true;
    }

    /// <summary>
    /// After a successful save, clears the lease's id, tenant, predecessor, error and payment
    /// schedule for the next lease. The property, the dates and the lease type stay, and so does the
    /// saved notice, which names the lease that was just saved.
    /// </summary>
    public void StartNext()
    {
        LeaseId = "";
        TenantName = "";
        PredecessorLeaseId = "";
        SaveError = null;
        // After Clear, one blank row is added, which also gets its rate lookup through the
        // collection handler.
        Payments.Clear();
        Payments.Add(new PaymentEntryVm());
    }
}
