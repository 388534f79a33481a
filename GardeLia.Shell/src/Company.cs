using System.Linq;

namespace GardeLia.Shell;

/// <summary>
/// Clears keyboard focus from a text or password field when the user presses
/// somewhere in the window that does not take the click itself.
/// </summary>
internal static class ClickAway
{
    /// <summary>
    /// handledEventsToo is needed because controls that mark the press as handled would otherwise
    /// stop focus from clearing.
    /// </summary>
    internal static void Attach(System.Windows.Window window) =>
        window.AddHandler(System.Windows.UIElement.PreviewMouseDownEvent,
            new System.Windows.Input.MouseButtonEventHandler((_, e) =>
                Pressed(window, e.OriginalSource as System.Windows.DependencyObject)),
            handledEventsToo: true);

    internal static void Pressed(System.Windows.Window window, System.Windows.DependencyObject hit)
    {
        // A press on the field itself, or on any control that handles the click, keeps the focus
        // where it is.
        if (hit is null || TakesTheClick(hit)) return;
        var field = System.Windows.Input.Keyboard.FocusedElement as System.Windows.Controls.Control;
        var scope = System.Windows.Input.FocusManager.GetFocusedElement(window) as System.Windows.Controls.Control;
        // Keyboard focus can rest on something other than the field, such as a menu, so the
        // window's logical focus is tried in its place.
        if (field is not (System.Windows.Controls.Primitives.TextBoxBase or System.Windows.Controls.PasswordBox)) field = scope;
        if (field is not (System.Windows.Controls.Primitives.TextBoxBase or System.Windows.Controls.PasswordBox)) return;
        System.Windows.Input.FocusManager.SetFocusedElement(
            System.Windows.Input.FocusManager.GetFocusScope(field), null);
        // When the field sits in a nested focus scope, the window's own logical focus is cleared
        // too, so that WPF does not hand focus back to the field when the window is reactivated.
        if (!ReferenceEquals(System.Windows.Input.FocusManager.GetFocusScope(field), window))
            System.Windows.Input.FocusManager.SetFocusedElement(window, null);
        // Clearing logical focus alone leaves keyboard focus in place; this final step takes it
        // away only if it is still inside the field.
        if (field.IsKeyboardFocusWithin) System.Windows.Input.Keyboard.ClearFocus();
    }

    internal static bool TakesTheClick(System.Windows.DependencyObject hit)
    {
        // The walk climbs to the root through the visual parent, falling back to the logical
        // parent, so content elements such as a Hyperlink inside a TextBlock are reached too.
        for (var d = hit; d is not null; d = Parent(d))
        {
            if (d is System.Windows.Controls.Primitives.TextBoxBase or System.Windows.Controls.PasswordBox
                or System.Windows.Controls.Primitives.ButtonBase or System.Windows.Controls.Primitives.Selector
                or System.Windows.Controls.ListBoxItem or System.Windows.Controls.DataGridCell
                or System.Windows.Controls.Calendar or System.Windows.Controls.Primitives.ScrollBar
                or System.Windows.Controls.Primitives.Thumb or System.Windows.Controls.Slider
                or System.Windows.Documents.Hyperlink)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Non-visual elements such as Run or Hyperlink have no visual parent, so only the logical tree
    /// can be climbed from them.
    /// </summary>
    private static System.Windows.DependencyObject Parent(System.Windows.DependencyObject d) =>
        d is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
            ? System.Windows.Media.VisualTreeHelper.GetParent(d) ?? System.Windows.LogicalTreeHelper.GetParent(d)
            : System.Windows.LogicalTreeHelper.GetParent(d);
}

/// <summary>The books' own file: who it is, where it stands, what its rate is.</summary>
public sealed class CompanyCardVm
{
    private readonly GardeLia.Kernel.BooksFile _books;
    private readonly FirstRunVm _shape = new();
    private bool _registered;

    /// <summary>The UAE standard rate: 5%, expressed in basis points.</summary>
    public const int UaeStandardRateBasisPoints = 500;

    public const string RateLabel = "Standard rate (%)";
    public const string RateRule = "A percentage above nought, for example 5 or 20: charged on commercial rent and services from that day.";
    public const string CountryFixedRule = "Set when the books were created.";
    public const string CurrencyFixedRule = "Set when the books were created. It cannot be changed once the books carry transactions.";

    public string RegisteredFromText { get; set; } = "";
    public string RateText { get; set; } = "";
    public string CorrectFromText { get; set; } = "";

    public const string CorrectLabel = "Correct the date";

    public CompanyCardVm(GardeLia.Kernel.BooksFile books, string entityId, string? dateFormat = null)
    {
        _books = books;
        EntityId = entityId;
        DateFormat = dateFormat ?? "yyyy-MM-dd";
        var entity = books.GetEntities().First(x => x.Id == entityId);
        Country = GardeLia.Kernel.EntityJurisdiction.CountryOf(books, entityId);
        _shape.CountryShown = GardeLia.Kernel.Countries.NameOf(Country);
        NameEn = entity.NameEn;
        // An Arabic name that matches the English one, ignoring case and surrounding spaces, is
        // shown blank, so the field reads as unset rather than as a copy.
        NameAr = string.Equals(entity.NameAr.Trim(), entity.NameEn.Trim(), System.StringComparison.OrdinalIgnoreCase) ? "" : entity.NameAr;
        Trn = entity.Trn ?? "";
        Region = GardeLia.Kernel.EntityJurisdiction.RegionOf(books, entityId) ?? "";
        City = GardeLia.Kernel.EntityJurisdiction.CityOf(books, entityId) ?? "";
        BaseCurrency = entity.BaseCurrency;
        // Registration is judged as of today, so a registration dated in the future reads as not
        // recorded and can be entered again from the card.
        RegistrationRecorded = GardeLia.Kernel.TaxRegistration.IsRegistered(books, entityId,
            System.DateOnly.FromDateTime(System.DateTime.Today));
        _registered = RegistrationRecorded;
    }

    public string EntityId { get; }
    /// <summary>
    /// The format drawn for every date.
    /// </summary>
    public string DateFormat { get; }
    /// <summary>The country the books were created for.</summary>
    public string Country { get; }
    public string CountryName => GardeLia.Kernel.Countries.NameOf(Country);
    public bool IsUae => GardeLia.Kernel.Countries.IsUae(Country);
    public bool OffersArabic => _shape.OffersArabic;
    public string NameLabel => _shape.NameLabel;
    public string NameRule => _shape.NameRule;
    public string RegionLabel => _shape.RegionLabel;
    public string RegisteredLabel => _shape.RegisteredLabel;
    public string TrnRule => _shape.TrnRule;

    public string NameEn { get; set; }
    public string NameAr { get; set; }
    public string Trn { get; set; }
    public string Region { get; set; }
    public string City { get; set; }
    public string BaseCurrency { get; }
    /// <summary>Whether these books have already recorded a registration date.</summary>
    public bool RegistrationRecorded { get; private set; }

    /// <summary>The day the recorded registration began, or nothing when unrecorded.</summary>
    public System.DateOnly? RegisteredFrom =>
        GardeLia.Kernel.TaxRegistration.RegisteredFrom(_books, EntityId);

    public bool Registered
    {
        get => _registered;
        set
        {
            // A recorded registration cannot be switched off or changed from the card.
            if (RegistrationRecorded) return;   // a recorded registration is fixed
            _registered = value;
            // Turning registration off also clears the typed TRN, so it is not kept for later.
            if (!value) Trn = "";               // a TRN only means something while registered
        }
    }

    /// <summary>
    /// A pending registration is local to this card until it is recorded.
    /// </summary>
    public bool RegistrationPending => Registered && !RegistrationRecorded;

    public string RegisteredFromLabel =>
        IsUae ? "Registered for VAT from"
              : "Registered for VAT, GST or sales tax from";
    public string RegisteredFromRule =>
        "The day your registration took effect, as " +
        DateFormat.ToLowerInvariant() + ".";
    public string RegisterLabel =>
        IsUae ? "Register for VAT from this date" : "Register from this date";
    public string RegisterSays =>
        IsUae ? "Adds the 5% standard rate from that day and records the TRN above. Entries already posted are not changed."
              : "Adds your rate from that day and records the number above, if you gave one. Entries already posted are not changed.";
    public string NotRegisteredRule =>
        IsUae ? "No VAT will be charged. If you register later, record it under Settings, Company, from the date it took effect: GardeLia adds the 5% rate from that day."
              : "No tax will be charged. If you register later, record it under Settings, Company, from the date it took effect, with your rate.";
    /// <summary>Read-only headline for recorded registration state.</summary>
    public string RegisteredShown
    {
        get
        {
            // A registration can be in force with no start date available, and then only "Yes" is
            // shown.
            if (RegisteredFrom is { } from)
                return "Yes, from " + from.ToString(DateFormat, System.Globalization.CultureInfo.InvariantCulture);
            return "Yes";
        }
    }
    /// <summary>The emirate is a UAE concept; other jurisdictions carry a state or region.</summary>
    public string? EmirateRule =>
        Region.Length == 0 ? "Not recorded for these books. Choose it to record it." : null;

    /// <summary>The duties this card shows, so the view redraws when they change.</summary>
    public string ShapeKey => $"{Registered}|{RegistrationRecorded}|{IsUae && Region.Length == 0}";

    /// <summary>
    /// The reason nothing is saved, or null.
    /// </summary>
    public string? Problem()
    {
        // An empty emirate is allowed, so books without one can still save; a non-empty emirate
        // must be one from the list.
        if (IsUae && Region.Length > 0 && !FirstRunVm.Emirates.Contains(Region))
            return "Choose the emirate from the list.";
        if (string.IsNullOrWhiteSpace(NameEn))
            return "Type the company's name: it heads every report and document.";
        if (IsUae && RegistrationRecorded && string.IsNullOrWhiteSpace(Trn))
            return "A VAT-registered entity must carry its TRN.";
        // The TRN is trimmed before the check, matching how Save() stores it.
        if (IsUae && RegistrationRecorded && !FirstRunVm.IsPlausibleTrn(Trn.Trim()))
            return "A UAE TRN is 15 digits.";
        return null;
    }

    /// <summary>
    /// Saves the identity fields. Registration is deliberately not behind
    /// this save — Register() records it through its own ceremony.
    /// </summary>
    public string? Save()
    {
        var problem = Problem();
        if (problem is not null) return problem;
        var entity = _books.GetEntities().First(x => x.Id == EntityId);
        var nameEn = NameEn.Trim();
        // Until a registration is recorded, the TRN typed on the card is not saved: the stored TRN
        // is written back unchanged, and only Register() records a new one.
        var trn = RegistrationRecorded ? (string.IsNullOrWhiteSpace(Trn) ? null : Trn.Trim())
                                       : entity.Trn;
        _books.UpdateEntity(new GardeLia.Kernel.Entity(EntityId, nameEn,
            string.IsNullOrWhiteSpace(NameAr) || !OffersArabic ? nameEn : NameAr.Trim(),
            entity.BaseCurrency, trn));
        GardeLia.Kernel.EntityJurisdiction.Rewrite(_books, EntityId, Country,
            Region, City);
        return null;
    }

    /// <summary>
    /// The standard-rated rate row in force on the latest day, or nothing when
    /// the books carry none. A rate is a dated row and is never overwritten, so
    /// the latest one sets the earliest day a new registration may begin.
    /// </summary>
    private GardeLia.Kernel.TaxRate? LatestStandardRate() =>
        _books.GetTaxRates(EntityId).Where(r => r.TaxCode == "SR")
            .OrderBy(r => r.EffectiveFrom).LastOrDefault();

    /// <summary>
    /// The reason registration cannot be recorded, or null. The UAE standard
    /// rate is fixed, so a UAE entity needs no rate typed; any other entity must
    /// give its rate, and it must be a percentage above nought.
    /// </summary>
    public string? RegisterProblem()
    {
        // Once a registration is recorded it cannot be recorded again; the date is changed only
        // through CorrectDate.
        if (RegistrationRecorded)
        {
            if (RegisteredFrom is not { } recorded)
                return "These books are already registered, so nothing was added.";
            return "These books are already registered from " +
                recorded.ToString(DateFormat, System.Globalization.CultureInfo.InvariantCulture) +
                ", so nothing was added.";
        }
        if (DateInput.ParseDate(RegisteredFromText, DateFormat) is not { } from)
            return "Type the date your registration took effect, as " + DateFormat.ToLowerInvariant() + ".";
        var latest = LatestStandardRate();
        // A new registration must start strictly after the latest standard rate. Rate rows are
        // never rewritten, so the same day would clash with an existing row.
        if (latest is not null && from <= latest.EffectiveFrom)
            return "Choose a day after " + latest.EffectiveFrom.ToString(DateFormat, System.Globalization.CultureInfo.InvariantCulture) +
                ": the books already hold a rate from that day, and a rate is never rewritten.";
        if (IsUae && string.IsNullOrWhiteSpace(Trn))
            return "A VAT-registered entity must carry its TRN. Type it above.";
        if (IsUae && !FirstRunVm.IsPlausibleTrn(Trn.Trim()))
            return "A UAE TRN is 15 digits. Type it above as it reads on your FTA registration.";
        // The pattern "is not > 0" rejects both a null (unparseable) rate and a rate of zero or
        // below.
        if (!IsUae && FirstRunVm.ParseRate(RateText) is not > 0)
            return "Type the rate your registration charges as a percentage above nought, for example 5 or 20.";
        // The identity checks come last, so registration also fails on anything that would block
        // Save().
        return Problem();
    }

    /// <summary>
    /// The deliberate step that records a registration: saves the identity
    /// fields and the TRN, then adds the standard rate dated from the date typed.
    /// Refused while the books already carry a recorded registration. Entries
    /// already posted on or after the new date are not changed; the message
    /// counts them.
    /// </summary>
    public (bool ok, string message) Register()
    {
        var problem = RegisterProblem();
        if (problem is not null) return (false, "Not registered yet: " + problem);

        // RegisterProblem has already parsed this date, so the value is never null here.
        var from = DateInput.ParseDate(RegisteredFromText, DateFormat)!.Value;
        // The UAE standard rate is fixed at 5%;
        // another entity's rate is the percentage it was typed as.
        var basisPoints = IsUae ? UaeStandardRateBasisPoints
                                : FirstRunVm.ParseRate(RateText)!.Value;
        // Recorded here so the save below carries it, and so the shape changes
        // the moment the rate row exists — the two are one step.
        RegistrationRecorded = true;
        _registered = true;
        Save();
        // RegisterFrom can return false when a rate already exists from that day; the registration
        // still counts as recorded, and the message says that nothing was added.
        var added = GardeLia.Kernel.TaxRegistration.RegisterFrom(_books, EntityId, from, basisPoints);
        var start = from.ToString(DateFormat, System.Globalization.CultureInfo.InvariantCulture);
        var rate = GardeLia.RealEstate.VatRates.Percent(basisPoints);
        var message = added
            ? $"Registered from {start}: the standard rate of {rate} applies to entries dated from that day."
            : $"Registered from {start}: the books already held the {rate} rate from that day, so nothing was added.";
        // Lines are grouped by JournalId, so a journal with many lines counts as one entry.
        var worked = _books.GetAllPostedLines()
            .Where(l => l.EntityId == EntityId && l.PostingDate >= from).Select(l => l.JournalId).Distinct().Count();
        if (worked > 0)
            message += worked == 1
                ? " One entry already posted from that day was worked out without it and is not changed; reverse it and post it again to charge the tax."
                : $" {worked} entries already posted from that day were worked out without it and are not changed; reverse them and post them again to charge the tax.";
        return (true, message);
    }

    /// <summary>"Correct the VAT registration date", kept without the country word.</summary>
    public string CorrectFromLabel => IsUae ? "Correct the VAT registration date" : "Correct the registration date";

    /// <summary>
    /// The number of posted entries dated on or after the registration date:
    /// each was worked out on the rate set that day, and a rate an entry was
    /// worked out on cannot be rewritten.
    /// </summary>
    public int EntriesFromRegistration =>
        RegisteredFrom is not { } from ? 0 : _books.PostedJournalsFrom(EntityId, from);

    /// <summary>
    /// Correction is allowed only while a date is recorded and no posted entry falls on or after
    /// it.
    /// </summary>
    public bool CanCorrectDate => RegisteredFrom is not null && EntriesFromRegistration == 0;

    private string Day(System.DateOnly d) =>
        d.ToString(DateFormat, System.Globalization.CultureInfo.InvariantCulture);
    public string CorrectSays
    {
        get
        {
            if (RegisteredFrom is not { } from) return "";
            return $"Moves the registration, and the standard rate it added, from {Day(from)} to the date typed. " +
                $"Allowed only while no entry is dated on or after {Day(from)}.";
        }
    }

    /// <summary>Why the date cannot be corrected any more, or null while it can.</summary>
    public string? CorrectLockedRule
    {
        get
        {
            if (RegisteredFrom is not { } from) return null;
            if (EntriesFromRegistration is var n and not 0)
            {
                var entries = n == 1 ? "one entry is" : $"{n} entries are";
                return $"This date can no longer be corrected: {entries} dated on or after {Day(from)} and {(n == 1 ? "was" : "were")} worked out on the rate it set, and a rate an entry was worked out on is never rewritten.";
            }
            return null;
        }
    }

    /// <summary>
    /// The reason the date cannot be corrected in place, or null while it can.
    /// Refused once any entry is dated on or after the recorded date — each was
    /// worked out on the rate set that day and recorded tax would have to be
    /// reclassified — and refused where the new date would touch another of the
    /// entity's own rate rows.
    /// </summary>
    public string? CorrectProblem()
    {
        if (RegisteredFrom is not { } from)
            return "No registration date is recorded on these books, so there is none to correct.";
        // Any entry dated on or after the recorded date locks the correction, before the typed
        // date is even parsed.
        if (CorrectLockedRule is { } locked) return locked;
        if (DateInput.ParseDate(CorrectFromText, DateFormat) is not { } to)
            return "Type the date your registration took effect, as " + DateFormat.ToLowerInvariant() + ".";
        if (to == from)
            return "That is the date already recorded, " + Day(from) + ", so nothing was changed.";
        // The rate row being moved is left out, so it does not block its own correction.
        var rates = _books.GetTaxRates(EntityId)
            .Where(r => r.TaxCode == "SR" && r.EffectiveFrom != from).ToList();
        // The new date must fall strictly between the nearest earlier and nearest later
        // standard-rate rows. For example, with rows from 2018-01-01 and 2025-01-01 around the
        // recorded date, only days in 2018-01-02 to 2024-12-31 are allowed.
        if (rates.Where(r => r.EffectiveFrom < from).Select(r => (System.DateOnly?)r.EffectiveFrom).Max() is { } after
            && to <= after)
            return "Choose a day after " + Day(after) + ": the books already hold a rate from that day, and a rate is never rewritten.";
        if (rates.Where(r => r.EffectiveFrom > from).Select(r => (System.DateOnly?)r.EffectiveFrom).Min() is { } before
            && to >= before)
            return "Choose a day before " + Day(before) + ": the books hold a later rate from that day.";
        return null;
    }

    /// <summary>
    /// Corrects the registration date in place: the registration and its
    /// standard rate move together to the restated day, as if it had been typed
    /// correctly from the start. Allowed only while nothing was worked out on
    /// the date being removed.
    /// </summary>
    public (bool ok, string message) CorrectDate()
    {
        if (CorrectProblem() is { } problem) return (false, "Not corrected: " + problem);
        var from = RegisteredFrom!.Value;
        var to = DateInput.ParseDate(CorrectFromText, DateFormat)!.Value;
        // The registration and its rate move together here; the message below is built only after
        // the move succeeds.
        GardeLia.Kernel.TaxRegistration.CorrectFrom(_books, EntityId, to);
        CorrectFromText = "";
        var message = $"Corrected: registered from {Day(to)}, not {Day(from)}. The standard rate applies to entries dated from {Day(to)}.";
        // Entries counted here are on or after the new date; this matters only when the date moves
        // earlier, because the lock guarantees none exist from the old date.
        var worked = _books.PostedJournalsFrom(EntityId, to);
        if (worked > 0)
            message += worked == 1
                ? " One entry already posted from that day was worked out without it and is not changed; reverse it and post it again to charge the tax."
                : $" {worked} entries already posted from that day were worked out without it and are not changed; reverse them and post them again to charge the tax.";
        return (true, message);
    }

    /// <summary>
    /// A short summary for the books' header strip, from the recorded fields.
    /// </summary>
    public static string Summary(GardeLia.Kernel.BooksFile books, string entityId)
    {
        var entity = books.GetEntities().First(x => x.Id == entityId);
        var country = GardeLia.Kernel.EntityJurisdiction.CountryOf(books, entityId);
        var where = string.Join(", ", new[]
            {
                GardeLia.Kernel.EntityJurisdiction.CityOf(books, entityId),
                GardeLia.Kernel.EntityJurisdiction.RegionOf(books, entityId),
                GardeLia.Kernel.Countries.NameOf(country),
            }.Where(s => !string.IsNullOrWhiteSpace(s)));
        // The header reads "registered" only if registration is in force today, the same test the
        // constructor uses.
        var tax = !GardeLia.Kernel.TaxRegistration.IsRegistered(books, entityId, System.DateOnly.FromDateTime(System.DateTime.Today))
            ? "not registered for tax"
            : entity.Trn is { Length: > 0 } trn ? "registered, " + trn : "registered";
        return $"{entity.NameEn} · {where} · {tax} · Company Code {entity.Id}";
    }
}
