using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GardeLia.Shell;

/// <summary>
/// The first-run setup, as a view-model. The wizard walks its steps and
/// asks only what the books cannot be made without: who keeps these books,
/// where they live and their password, whether the entity is registered for
/// VAT (and the TRN if so), and the base currency.
///
/// Who keeps them is asked and explained, and it changes no posting.
///
/// Nothing here touches the screen: each step is a method, which is
/// the whole reason the setup is buildable and testable without opening
/// a window.
/// </summary>
public sealed partial class FirstRunVm : ObservableObject
{
    public const string DefaultCurrency = "AED";

    [ObservableProperty] private WizardStep _step;
    [ObservableProperty] private string _entityId = "";     // short code on books
    [ObservableProperty] private string _nameEn = "";
    [ObservableProperty] private string _nameAr = "";
    [ObservableProperty] private EntityKind? _kind;
    [ObservableProperty] private string _country = "AE";
    [ObservableProperty] private string _region = "Dubai";
    [ObservableProperty] private string _city = "";
    [ObservableProperty] private bool _vatRegistered;
    [ObservableProperty] private string _trn = "";
    [ObservableProperty] private string _baseCurrency = DefaultCurrency;
    [ObservableProperty] private string _commercialVat = ChargedAtARate;
    [ObservableProperty] private string _commercialRate = "5";
    [ObservableProperty] private string _residentialVat = ExemptAnswer;
    [ObservableProperty] private string _residentialRate = "";

    public const string ChargedAtARate = "Charged at a rate";
    public const string ExemptAnswer = "Exempt";

    public static readonly System.Collections.Generic.IReadOnlyList<string> LeaseVatOptions =
        [ChargedAtARate, ExemptAnswer];

    public const string PropertyRegionRule = "Optional: the state, province or region it is in.";
    public const string KindRule = "Optional. Who keeps these books; it changes no posting.";
    public const string RateRule =
        "A percentage, for example 5 or 20. Nought is zero-rated, which is not the same as exempt.";
    public const string ServicesFollowCommercial =
        "Service charges, maintenance, commission, fees and short-stay rent are charged the way commercial rent is.";
    public const string NotRegisteredNote =
        "No VAT will be charged. If you register later, record it under Settings, Company, from the date it took effect: GardeLia adds the 5% rate from that day.";
    public const string NotRegisteredNoteGeneral =
        "No tax will be charged. If you register later, record it under Settings, Company, from the date it took effect, with your rate.";
    public const string YearEndRule =
        "31 December unless your books run to another month end. You can change it later in Settings.";

    [ObservableProperty] private bool? _openAtStart;

    public const string OpenAtStartLabel = "Open these books when GardeLia starts";
    public const string OpenAtStartRule =
        "Optional. Yes goes straight to the password for these books each time GardeLia starts. You can change it in Settings.";
    public const string CancelLabel = "Cancel setup";
    public const string DiscardLabel = "Discard setup";
    public const string KeepGoingLabel = "Keep going";
    public const string CancelTip =
        "Leave setup without making any books. You are asked once before your answers are discarded.";
    public const string CancelledNotice =
        "Setup was cancelled. Your answers were discarded and no books file was made. Choose an option below to start again.";

    [ObservableProperty] private int _yearEndMonth = GardeLia.Kernel.FinancialYear.DefaultEndMonth;

    public static System.Collections.Generic.IReadOnlyList<string> YearEndOptions { get; } =
        [.. System.Linq.Enumerable.Range(1, 12).Select(GardeLia.Kernel.FinancialYear.EndWords)];

    public string YearEndText
    {
        // YearEndMonth must stay between 1 and 12, or this index throws.
        get => YearEndOptions[YearEndMonth - 1];
        set
        {
            // Text that is not one of the options is ignored and the month stays as it was.
            int at = System.Linq.Enumerable.ToList(YearEndOptions).IndexOf(value);
            if (at >= 0) YearEndMonth = at + 1;
        }
    }

    [ObservableProperty] private bool _seedRealEstateCoa = true;
    public System.Collections.Generic.List<PropertySeed> Properties { get; } = [];
    public System.Collections.Generic.List<OpeningLine> Opening { get; } = [];
    /// <summary>
    /// The default opening date is 1 January of the current UTC year.
    /// </summary>
    [ObservableProperty] private System.DateOnly _openingDate =
        new(System.DateTime.UtcNow.Year, 1, 1);

    public string DateFormat { get; init; } = "yyyy-MM-dd";

    // What the journal date field is labelled, so it says the date that
    // will be used (the one above) rather than assuming a format.
    public string OpeningDateText
    {
        get => OpeningDate.ToString(DateFormat, System.Globalization.CultureInfo.InvariantCulture);
        set
        {
            // Text that cannot be read leaves OpeningDate unchanged and only sets the message.
            System.DateOnly? typed = DateInput.ParseDate(value, DateFormat);
            if (typed is null)
            {
                ValidationError = "The opening date could not be read; type it as "
                                  + DateFormat.ToLowerInvariant() + ".";
                return;
            }
            OpeningDate = typed.Value;
        }
    }

    [ObservableProperty] private string _password = "";
    [ObservableProperty] private string _passwordConfirm = "";

    /// <summary>The wording of both identifiers, for the words on screen.</summary>
    public const string CompanyCodeRule =
        "3 to 6 letters or digits. It is stored in upper case and labels every posting.";
    public const string PasswordRule =
        "At least 8 characters, including a letter and a digit.";
    public const string CountryMissing =
        "Choose the country from the list; type part of its name or its two-letter code to find it.";
    public const string CompanyCodeMissing = "Give the company a code (it labels every posting).";
    public const string NameMissing = "The entity's English name is required.";
    public const string PasswordMismatch = "The two passwords do not match.";

    /// <summary>The field each message is about, stated once so the window
    /// marks exactly that field. A message lands on the Continue bar, so
    /// without a name the only record that a field is at fault is its border
    /// colour, which someone using a screen reader cannot see.</summary>
    public const string CountryLabel = "Country";
    public const string CompanyCodeLabel = "Company Code";
    public const string PasswordLabel = "Password";
    public const string ConfirmPasswordLabel = "Confirm password";
    public const int CompanyCodeMaxLength = 6;

    [ObservableProperty] private string? _validationError;

    public static readonly System.Collections.Generic.IReadOnlyList<string> Emirates =
        ["Abu Dhabi", "Dubai", "Sharjah", "Ajman", "Umm Al Quwain", "Ras Al Khaimah", "Fujairah"];

    public static readonly System.Collections.Generic.IReadOnlyList<string> Currencies =
        [.. System.Linq.Enumerable.Select(GardeLia.Kernel.Countries.Currencies, c => c.Iso)];

    /// <summary>
    /// The country lookup's list, built once: a widget measures whatever
    /// list it is handed whenever it repaints, so building this per call
    /// would rebuild it on every keystroke.
    /// </summary>
    private static readonly System.Collections.Generic.IReadOnlyList<LookupItem> CountryItems
        = [.. GardeLia.Kernel.Countries.All
            .Select(c => new LookupItem(c.Name, c.Code))];
    private static readonly System.Collections.Generic.IReadOnlyList<LookupItem> CurrencyItems
        = [.. GardeLia.Kernel.Countries.Currencies
            .Select(c => new LookupItem(c.Iso, c.Name))];

    /// <summary>What the lookups list: every country, and every currency.</summary>
    public static System.Collections.Generic.IReadOnlyList<LookupItem> CountryLookup() => CountryItems;
    public static System.Collections.Generic.IReadOnlyList<LookupItem> CurrencyLookup() => CurrencyItems;

    /// <summary>The country as typed into the lookup: anything else is a
    /// search, and no search is an answer.</summary>
    private string? _countryTyped;

    /// <summary>
    /// Says what the field will accept, because an unrecognised name is
    /// refused rather than guessed at.
    /// </summary>
    public const string CountryRule =
        "Type part of its name or its two-letter code. The questions that follow depend on it.";
    public const string CurrencyRule =
        "Opens on your country's currency. It cannot be changed once the books carry transactions.";

    /// <summary>The region, under the name the UAE gives it.</summary>
    public string Emirate
    {
        get => Region;
        set => Region = value;
    }

    /// <summary>The shown value is what the entity lists label: the typed
    /// answer while the lookup holds one, the country's name otherwise.</summary>
    public string CountryShown
    {
        // Until something is typed, the shown value is the settled country's name.
        get => _countryTyped ?? GardeLia.Kernel.Countries.NameOf(Country);
        set
        {
            _countryTyped = value;
            // Country is only assigned when the match is a different country. Assigning it runs
            // OnCountryChanged, which resets the currency and tax answers; an unconditional
            // assignment would undo those choices on every keystroke that still names the same
            // country.
            if (GardeLia.Kernel.Countries.Find(value) is { } typed && typed.Code != Country)
                Country = typed.Code;
        }
    }

    /// <summary>One value composed of every input the page shape is drawn
    /// from. A page that had to be redrawn rather than repainted is redrawn
    /// when this changes (see FirstRunWindow).</summary>
    public string ShapeKey =>
        $"{Country}|{CountryResolved}|{VatRegistered}|{CommercialVat}|{ResidentialVat}";

    /// <summary>Whether the typed answer names a country the wizard holds
    /// the rules for (the rest of the form is hidden until it does).</summary>
    public bool CountryResolved =>
        _countryTyped is null || (GardeLia.Kernel.Countries.Find(_countryTyped) is not null);

    /// <summary>True when the settled country is the UAE: the rules it uses,
    /// and the taxes it marks, are the UAE's.</summary>
    public bool IsUae => CountryResolved && GardeLia.Kernel.Countries.IsUae(Country);

    /// <summary>Whether an Arabic name is offered for the answer given:
    /// Arabic is offered where the books would read right, not on every
    /// install.</summary>
    public bool OffersArabic =>
        CountryResolved && GardeLia.Kernel.Countries.IsArabicSpeaking(Country);

    /// <summary>The name field's caption: it says English only where an
    /// Arabic name is offered beside it.</summary>
    public string NameLabel => OffersArabic ? "Name (English)" : "Name";

    /// <summary>The first-run's own words about the entity, changed with the
    /// country: a UAE name goes beside its Arabic form there, and the
    /// Company Code labels the posted lines everywhere.</summary>
    public string EntityBlurb => OffersArabic
        ? "Your country decides the questions that follow. The English name goes on your "
          + "reports; the Arabic name shows beside it on your screens. The Company Code "
          + "labels every posting."
        : "Your country decides the questions that follow. The name goes on your reports. "
          + "The Company Code labels every posting.";

    /// <summary>What the place is called for the country: an emirate is a UAE
    /// unit, not everyone's.</summary>
    public string RegionLabel => IsUae ? "Emirate" : "State, province or region";

    /// <summary>The Tax step's lead, which changes with the country.</summary>
    public string TaxBlurb => IsUae
        ? "If you are registered for VAT we need your TRN for the return and for your "
          + "invoices. If you are not registered, choose No; that is a normal answer, "
          + "not a missing one."
        : "If you are registered for VAT, GST or sales tax, tell us the rates that "
          + "apply to your leases. If you are not registered, choose No; that is a "
          + "normal answer, not a missing one.";

    /// <summary>The yes/no itself, worded for the named tax.</summary>
    public string RegisteredLabel => IsUae ? "Registered for VAT" : "Registered for VAT, GST or sales tax";

    /// <summary>The TRN rule names the whole rule. The UAE's TRN is a
    /// fifteen-digit number; anywhere else the same box takes whatever
    /// number the registration holds.</summary>
    public string TrnRule => IsUae
        ? "15 digits, from your FTA registration."
        : "Optional. As it appears on your registration.";
    public string NameRule => IsUae
        ? "As it should read on your reports, for example Pearl Crescent Properties LLC."
        : "As it should read on your reports, for example Northgate Properties.";

    /// <summary>The Property step's identity rules, worded for the country.</summary>
    public string PropertyCodeRule => IsUae
        ? "Short and yours: MARINA, T1, VILLA-04. It labels every posting against the property."
        : "Short and yours: T1, BLOCK-A, UNIT-04. It labels every posting against the property.";
    public string PropertyNameRule => IsUae
        ? "The name you use for it, for example Marina Heights Tower."
        : "The name you use for it, for example Riverside House.";
    public static string PropertySummary(PropertySeed p) => string.Join(" · ",
        new[] { p.Name, p.Emirate, UseClassName(p.UseClass) }
            .Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>What the Tax step says when the answer is No, worded for
    /// the named tax.</summary>
    public string NotRegisteredRule => IsUae ? NotRegisteredNote : NotRegisteredNoteGeneral;

    /// <summary>The VAT lease rows say VAT for the UAE and tax elsewhere
    /// (Settings says the same of the schedule it repeats).</summary>
    public string LeaseVatLabel(string kind) => IsUae ? $"VAT on {kind} leases" : $"Tax on {kind} leases";

    /// <summary>The question Cancel asks before discarding: it names what
    /// would be lost, so the answer is given knowing that.</summary>
    public string CancelQuestion()
    {
        var parts = new System.Collections.Generic.List<string>
        {
            string.IsNullOrWhiteSpace(NameEn) ? "the answers you have given" : "your answers for " + NameEn.Trim(),
        };
        if (!string.IsNullOrWhiteSpace(Trn))
            parts.Add("its tax registration number");
        if (Properties.Count > 0)
            parts.Add(Properties.Count == 1 ? "1 property" : $"{Properties.Count} properties");
        if (Opening.Count > 0)
            parts.Add(Opening.Count == 1 ? "1 opening balance" : $"{Opening.Count} opening balances");
        // Parts are joined as a list: one part stands alone, two read "A and B", three read "A, B
        // and C".
        string listed = parts.Count == 1
            ? parts[0]
            : string.Join(", ", parts.Take(parts.Count - 1)) + " and " + parts[^1];
        return "This discards " + listed
               + " and takes you to the start screen. No books file has been made yet. Continue?";
    }

    /// <summary>What the Company Code box keeps of what was typed: letters
    /// and digits only, no longer than a code may be.</summary>
    public static string CompanyCodeTyped(string typed)
    {
        // Anything but ASCII letters and digits is dropped and the rest cut to six: "ab-c12345"
        // gives "abc123". Case is kept here; NormaliseCompanyCode upper-cases it at Create.
        string code = new((typed ?? "").Where(char.IsAsciiLetterOrDigit).ToArray());
        return code.Length <= CompanyCodeMaxLength ? code : code[..CompanyCodeMaxLength];
    }

    /// <summary>What the take-on grid offers as the account an opening
    /// balance sits on: every account in the starting chart except the
    /// one the books compute (opening balance equity), each as its code,
    /// a separator and the name, so the grid answers in accounts rather
    /// than bare numbers.</summary>
    public static System.Collections.Generic.IReadOnlyList<string> OpeningAccountOptions
    {
        get
        {
            var rows = new System.Collections.Generic.List<string>();
            // The computed equity account 3900 is left out, so it can never be chosen as an
            // opening line.
            rows.AddRange(System.Linq.Enumerable
                .Where(GardeLia.RealEstate.CoaTemplate.AllAccounts(), a => a.Code != "3900")
                .OrderBy(a => a.Code, System.StringComparer.Ordinal)
                .Select(a => a.Code + " · " + a.Name));
            return rows;
        }
    }

    public static char UseClassLetter(string shown) => shown switch
    {
        "Commercial" => 'C',
        "Mixed" => 'M',
        _ => 'R',
    };

    public static string UseClassName(char letter) => letter switch
    {
        'C' => "Commercial",
        'M' => "Mixed",
        _ => "Residential",
    };
    public static readonly System.Collections.Generic.IReadOnlyList<string> UseClassOptions =
        ["Residential", "Commercial", "Mixed"];
    [ObservableProperty] private string _draftPropertyId = "";
    [ObservableProperty] private string _draftPropertyName = "";
    [ObservableProperty] private string _draftPropertyEmirate = "Dubai";
    [ObservableProperty] private string _draftPropertyUse = UseClassOptions[0];

    /// <summary>Adds the draft property to the list. It needs a code and a
    /// name, and the code must not already be taken.</summary>
    public string? AddProperty()
    {
        string id = DraftPropertyId.Trim();
        string name = DraftPropertyName.Trim();
        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(name))
            return "A property needs a code and a name.";
        // Codes are unique ignoring case, so "T1" and "t1" count as one property.
        if (Properties.Any(p => string.Equals(p.Id, id, System.StringComparison.OrdinalIgnoreCase)))
            return "There is already a property with the code " + id + ".";
        Properties.Add(new PropertySeed(id, name, DraftPropertyEmirate, UseClassLetter(DraftPropertyUse)));
        // Only the code and name are cleared after adding; the region and use stay for the next
        // property.
        DraftPropertyId = "";
        DraftPropertyName = "";
        // Properties is a plain list that raises no change of its own, so the change is announced
        // here for bindings to refresh.
        OnPropertyChanged(nameof(Properties));
        return null;
    }

    public void RemoveProperty(string id)
    {
        // Removal matches codes ignoring case, the same way AddProperty checks for duplicates.
        Properties.RemoveAll(p => string.Equals(p.Id, id, System.StringComparison.OrdinalIgnoreCase));
        OnPropertyChanged(nameof(Properties));
    }

    [ObservableProperty] private string _draftOpeningAccount = OpeningAccountOptions[0];

    /// <summary>
    /// What each opening lines grid shows an account as: the code, a
    /// separator and the name, because an account code alone tells the
    /// bookkeeper nothing about what it is.
    /// </summary>
    public static string OpeningAccountLabel(string code)
    {
        string name = System.Linq.Enumerable.FirstOrDefault(GardeLia.RealEstate.CoaTemplate
            .AllAccounts(), a => string.Equals(a.Code, code, System.StringComparison.OrdinalIgnoreCase))
            .Name;
        // An unknown code is shown on its own, without a name.
        return name is null ? code : code + " · " + name;
    }

    /// <summary>The other way round: the code a grid's chosen line
    /// begins with, for adding and checking what a choice names.</summary>
    public static string OpeningAccountCode(string shown)
    {
        int at = shown.IndexOf(' ');
        // The code is everything before the first space: "1100 · Cash" gives "1100". Text with no
        // space is taken whole.
        return at < 0 ? shown.Trim() : shown[..at].Trim();
    }
    [ObservableProperty] private string _draftOpeningSide = OpeningSides[0];
    [ObservableProperty] private string _draftOpeningAmount = "";

    /// <summary>
    /// The file name offered when the opening balances template is saved.
    /// </summary>
    public const string OpeningTemplateFileName = "gardelia-opening-balances-template.xlsx";

    public static readonly System.Collections.Generic.IReadOnlyList<string> OpeningSides =
        ["Debit", "Credit"];

    /// <summary>
    /// What the last spreadsheet transfer did, for the step to say
    /// where the figures went.
    /// </summary>
    [ObservableProperty] private string? _stepNotice;

    /// <summary>Adds the draft balance to the lines. The account must not
    /// be the one the books compute, and a balance enters on one side,
    /// because the balancing figure is the gap those sides leave.</summary>
    public string? AddOpeningLine()
    {
        if (string.IsNullOrWhiteSpace(DraftOpeningAccount))
            return "Choose the account this balance sits on.";
        if (!SeedRealEstateCoa)
            return "Opening balances need a chart of accounts; enable the starting chart or skip opening balances.";
        // Commas are dropped as thousands separators, so "250,000.00" reads as 250000.00 whatever
        // the machine's culture.
        if (!decimal.TryParse(
                DraftOpeningAmount.Trim().Replace(",", ""),
                System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out decimal major))
            return "Enter the amount as a number, for example 250000 or 250000.00.";
        // Zero is refused as well as negatives, because each line must carry exactly one non-zero
        // side.
        if (major <= 0)
            return "An opening amount is positive; use the other side rather than a minus sign.";
        string account = OpeningAccountCode(DraftOpeningAccount);
        if (account == "3900")
            return "Opening balance equity is the balancing figure; it is computed, not entered.";
        // Conversion of the typed amount into Fils happens here, after all checks, so a refused
        // amount never reaches the lines.
        var amount = GardeLia.Kernel.Fils.FromMajor(major);
        // Any side other than exactly "Credit" posts as a debit.
        Opening.Add(DraftOpeningSide == "Credit"
            ? new OpeningLine(account, GardeLia.Kernel.Fils.Zero, amount)
            : new OpeningLine(account, amount, GardeLia.Kernel.Fils.Zero));
        DraftOpeningAmount = "";
        // Opening is a plain list, so bindings hear of the new line only through this.
        OnPropertyChanged(nameof(Opening));
        return null;
    }

    public void RemoveOpeningLine(int index)
    {
        // An index out of range does nothing, so a stale row index cannot throw.
        if (index < 0 || index >= Opening.Count) return;
        Opening.RemoveAt(index);
        OnPropertyChanged(nameof(Opening));
    }

    public string? SaveOpeningTemplate(string path)
    {
        StepNotice = null;
        // The template lists the same accounts, in the same ordinal code order, as the grid's
        // options, so what is filled in can be imported back.
        string? saved = SpreadsheetTemplate.Save(path, () =>
            SpreadsheetTemplate.WriteOpening(path, System.Linq.Enumerable.OrderBy(
                System.Linq.Enumerable.Where(GardeLia.RealEstate.CoaTemplate.AllAccounts(), a => a.Code != "3900"),
                a => a.Code, System.StringComparer.Ordinal)));
        // Save returns null on success and a message on failure, so the notice only appears when
        // the file was written.
        if (saved == null)
            StepNotice = $"Template saved to {path}. Put a debit or a credit beside each balance you carry in, then use Import from spreadsheet.";
        return saved;
    }

    /// <summary>Imports the filled template as the opening rows; the
    /// grid's rows give way to what the sheet says. An account must be
    /// one the chart seeds; opening balance equity is refused (the
    /// balancing figure is computed).</summary>
    public string? ImportOpening(string path)
    {
        StepNotice = null;
        if (!SeedRealEstateCoa)
            return "Opening balances need a chart of accounts; enable the starting chart or skip opening balances.";
        TemplateRead read = SpreadsheetTemplate.Read(path, TemplateKind.Opening);
        var refusals = System.Linq.Enumerable.ToList(read.Refusals);
        // The lookup maps a typed code to the chart's own spelling, so "abc" is stored as the
        // chart writes it. Chart codes must be unique ignoring case, or ToDictionary throws.
        var accounts = System.Linq.Enumerable.ToDictionary(GardeLia.RealEstate.CoaTemplate
            .AllAccounts(), a => a.Code, a => a.Code,
            System.StringComparer.OrdinalIgnoreCase);
        var lines = new System.Collections.Generic.List<OpeningLine>();
        foreach (TemplateLine line in read.Lines)
        {
            if (line.AccountCode.Length == 0)
            {
                refusals.Add($"Row {line.Row}: the line needs an account code.");
                continue;
            }
            if (string.Equals(line.AccountCode, "3900", System.StringComparison.OrdinalIgnoreCase))
            {
                refusals.Add($"Row {line.Row}: opening balance equity is the balancing figure; it is computed, not entered.");
                continue;
            }
            if (!accounts.TryGetValue(line.AccountCode, out string? code))
            {
                refusals.Add($"Row {line.Row}: there is no account {line.AccountCode} in the starting chart.");
                continue;
            }
            lines.Add(new OpeningLine(code, line.Debit, line.Credit));
        }
        // All or nothing: one refused row leaves the existing lines untouched, and the reader's
        // own refusals come out beside those found here.
        if (refusals.Count > 0) return SpreadsheetTemplate.Refused(refusals);
        if (lines.Count == 0)
            return "The spreadsheet has no balance to import: put a debit or a credit beside an account.";
        // The count is taken before Clear so the notice can say how many lines were replaced.
        int replaced = Opening.Count;
        Opening.Clear();
        Opening.AddRange(lines);
        OnPropertyChanged(nameof(Opening));
        // The notice names the file it was the transfer of. Without it the
        // wizard says "imported" in words that could equally be the template
        // that was just saved, and gives the bookkeeper no way to check.
        StepNotice = $"{lines.Count} opening {(lines.Count == 1 ? "balance" : "balances")} imported from {System.IO.Path.GetFileName(path)}"
                     + (replaced > 0 ? $", in place of the {replaced} entered before" : "")
                     + ". They post with the books when setup finishes.";
        return null;
    }

    /// <summary>What the opening lines leave over once posted: debits less
    /// credits, so the grid shows the chart balancing before anything is
    /// saved.</summary>
    public GardeLia.Kernel.Fils OpeningEquity()
    {
        var debits = System.Linq.Enumerable.Aggregate(Opening, GardeLia.Kernel.Fils.Zero, (a, o) => a + o.Debit);
        var credits = System.Linq.Enumerable.Aggregate(Opening, GardeLia.Kernel.Fils.Zero, (a, o) => a + o.Credit);
        return debits - credits;
    }

    /// <summary>
    /// The tax answers, as the figures the posting reads: the exempt answer
    /// is rate 0, and VAT payable takes the commercial rate when it charges
    /// one, the residential rate otherwise.
    /// </summary>
    public GardeLia.RealEstate.TaxSetup TaxAnswers()
    {
        // A UAE registration starts from the rate's own effective date. Anywhere else it uses a
        // fixed early start, so every opening date falls inside it.
        DateOnly start = IsUae
            ? GardeLia.RealEstate.TaxSetup.Uae.EffectiveFrom : new DateOnly(2000, 1, 1);
        // Not registered means no rate at all. The treatments passed here are placeholders that no
        // charge reads.
        if (!VatRegistered)
            return new GardeLia.RealEstate.TaxSetup(
                false, GardeLia.Kernel.VatTreatment.Standard, GardeLia.Kernel.VatTreatment.Exempt, 0, start, null);
        var commercial = TaxChoice(CommercialVat, CommercialRate);
        var residential = TaxChoice(ResidentialVat, ResidentialRate);
        // Output takes the commercial rate when that is above nought, else the residential one.
        // With commercial 5 and residential exempt it is 500; with commercial exempt and
        // residential 20 it is 2000.
        int output = commercial.OutputRateBps > 0 ? commercial.OutputRateBps : residential.OutputRateBps;
        return new GardeLia.RealEstate.TaxSetup(
            true, commercial.Treatment, residential.Treatment, output, start, residential.OutputRateBps);
    }

    /// <summary>The opening lines' gate, on its own.</summary>
    private string? OpeningError()
    {
        // No opening lines is a valid answer; the other checks only apply once there is at least
        // one.
        if (Opening.Count == 0) return null;
        if (Opening.Any(o => o.Debit.IsNegative || o.Credit.IsNegative))
            return "Opening amounts cannot be negative; use the other column.";
        // This refuses a line with both sides zero or both sides set.
        if (Opening.Any(o => o.Debit.IsZero == o.Credit.IsZero))
            return "Each opening line needs exactly one of debit or credit.";
        if (Opening.Any(o => o.AccountCode == "3900"))
            return "Opening balance equity is the balancing figure; it is computed, not entered.";
        if (!SeedRealEstateCoa)
            return "Opening balances need a chart of accounts; enable the starting chart or skip opening balances.";
        return null;
    }

    public string? ValidateStep() => Step switch
    {
        WizardStep.Welcome => null,
        WizardStep.Entity => GardeLia.Kernel.Countries.Find(CountryShown) is null ? CountryMissing
            : IsUae && !Emirates.Contains(Region) ? "Choose the emirate."
            : string.IsNullOrWhiteSpace(EntityId) ? CompanyCodeMissing
            : !IsPlausibleCompanyCode(EntityId) ? CompanyCodeRule
            : string.IsNullOrWhiteSpace(NameEn) ? NameMissing
            : null,
        WizardStep.Tax => IsUae && VatRegistered && string.IsNullOrWhiteSpace(Trn)
            ? "A VAT-registered entity must carry its TRN."
            : IsUae && VatRegistered && !IsPlausibleTrn(Trn) ? "A UAE TRN is 15 digits."
            : IsUae && !VatRegistered && !string.IsNullOrWhiteSpace(Trn)
            ? "You have entered a TRN but answered No to VAT registration. Set VAT registration to Yes, or clear the TRN."
            : !VatRegistered && !string.IsNullOrWhiteSpace(Trn)
            ? "You have entered a tax registration number but answered No to registration. Set registration "
                + "to Yes, or clear the number."
            : RateError() is { } rateError ? rateError
            : string.IsNullOrWhiteSpace(BaseCurrency) ? "Base currency is required (it cannot be changed once the books carry transactions)."
            : BaseCurrency.Length != 3 ? "Base currency is an ISO 4217 code, three letters."
            : GardeLia.Kernel.Countries.IsCurrency(BaseCurrency) ? null
            : $"Choose the base currency from the list; type its code or its name to find it.",
        // A property being typed in is not one kept: Next must not carry the
        // books away from a half-entered row the bookkeeper meant to add.
        WizardStep.Properties =>
            DraftPropertyId.Trim().Length > 0 || DraftPropertyName.Trim().Length > 0
                ? "You have typed a property but not added it. Press Add property to keep it, "
                    + "or clear the boxes to skip."
                : Properties.Count == 0 ? null
            : Properties.Any(p => string.IsNullOrWhiteSpace(p.Id) || string.IsNullOrWhiteSpace(p.Name))
                ? "Every property needs a code and a name."
            : Properties.Select(p => p.Id)
                .Distinct(System.StringComparer.OrdinalIgnoreCase).Count() != Properties.Count
                ? "Property codes must be unique." : null,
        // Opening balances are a take-on: whoever keeps the books, they need
        // the starting chart and carry their own checks.
        WizardStep.Opening => DraftOpeningAmount.Trim().Length > 0
            ? "You have typed an opening balance but not added it. Press Add opening balance "
                + "to keep it, or clear the amount to skip."
            : OpeningError(),
        WizardStep.Security => !IsAcceptablePassword(Password) ? PasswordRule
            : Password != PasswordConfirm ? PasswordMismatch
            : null,
        _ => null,
    };

    /// <summary>A percentage rate the way the field takes it ("5", "20")
    /// as engine basis points: null when the field holds anything that is
    /// not a sensible rate, so the answer is questioned, not guessed at.</summary>
    public static int? ParseRate(string typed)
    {
        // Text such as "5%" or " 20 % " reads as 5 or 20. The invariant culture means a comma is
        // never a decimal point.
        if (!decimal.TryParse((typed ?? "").Trim().TrimEnd('%').Trim(),
                System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out decimal percent)) return null;
        // The range check refuses a negative rate and anything over 100. The rounding check
        // refuses a third decimal place, which basis points could not hold.
        if (percent < 0 || percent > 100 || decimal.Round(percent, 2) != percent) return null;
        // Percent to basis points: "5" gives 500 and "12.5" gives 1250. The two-decimal check
        // above makes this cast exact, so "12.505" is refused rather than cut to 1250.
        return (int)(percent * 100);
    }

    /// <summary>The registration's answers: "Exempt" is the carve-out, all
    /// else takes the typed rate, standard when it is above nought and
    /// zero-rated when it is nought or cannot be read.</summary>
    internal static (GardeLia.Kernel.VatTreatment Treatment, int OutputRateBps) TaxChoice(
        string choice, string rate)
    {
        // Only the exact Exempt answer exempts. Any other choice text takes the typed rate.
        if (choice == ExemptAnswer)
            return (GardeLia.Kernel.VatTreatment.Exempt, 0);
        // An unreadable rate counts as nought and becomes zero-rated here. ValidateStep refuses
        // such a rate on the Tax step before Create can reach this.
        int percent = ParseRate(rate) ?? 0;
        return (percent == 0 ? GardeLia.Kernel.VatTreatment.ZeroRated : GardeLia.Kernel.VatTreatment.Standard, percent);
    }

    private string? RateError()
    {
        System.Collections.Generic.IReadOnlyList<string> invalid = RateFieldsInError();
        if (invalid.Count == 0) return null;
        // Both fields faulty gives one message naming each kind; one faulty field names just its
        // own kind.
        string scope = invalid.Count == 2
            ? "commercial leases and on residential leases, each"
            : invalid[0] == CommercialRateLabel ? "commercial leases" : "residential leases";
        string kind = IsUae ? "VAT rate" : "tax rate";
        return
            $"Enter the {kind} on {scope} as a percentage, for example 5 or 20, or choose Exempt.";
    }
    public const string CommercialRateLabel = "Commercial lease rate (%)";
    public const string ResidentialRateLabel = "Residential lease rate (%)";
    public IReadOnlyList<string> RateFieldsInError()
    {
        // When not registered, no rate is asked for, so no rate field is ever in error.
        if (!VatRegistered) return [];
        var fields = new System.Collections.Generic.List<string>(2);
        if (CommercialVat != ExemptAnswer && ParseRate(CommercialRate) is null)
            fields.Add(CommercialRateLabel);
        if (ResidentialVat != ExemptAnswer && ParseRate(ResidentialRate) is null)
            fields.Add(ResidentialRateLabel);
        return fields;
    }

    /// <summary>
    /// The fields a failed check names, so the window can mark what holds it:
    /// a message alone is text under the page and says nothing about which box
    /// owns it.
    /// </summary>
    public IReadOnlyList<string> FieldsInError => ValidationError switch
    {
        null => [],
        // Which box a message is about is worked out per step.
        CountryMissing when Step == WizardStep.Entity => [CountryLabel],
        CompanyCodeMissing or CompanyCodeRule when Step == WizardStep.Entity => [CompanyCodeLabel],
        NameMissing when Step == WizardStep.Entity => [NameLabel],
        PasswordRule when Step == WizardStep.Security => [PasswordLabel],
        PasswordMismatch when Step == WizardStep.Security => [ConfirmPasswordLabel],
        var m when Step == WizardStep.Tax && m == RateError() => RateFieldsInError(),
        _ => [],
    };

    public bool Next()
    {
        ValidationError = ValidateStep();
        if (ValidationError is not null) return false;
        // Done has no further step, so Next from Done stays on Done.
        Step = Step switch
        {
            WizardStep.Welcome => WizardStep.Entity,
            WizardStep.Entity => WizardStep.Tax,
            WizardStep.Tax => WizardStep.Properties,
            WizardStep.Properties => WizardStep.Opening,
            WizardStep.Opening => WizardStep.Security,
            WizardStep.Security => WizardStep.Done,
            _ => WizardStep.Done,
        };
        return true;
    }

    /// <summary>Back clears the step's validation error: the error belongs
    /// under the page that made it; another page's error is not its to show.
    /// </summary>
    public void Back()
    {
        ValidationError = null;
        // Welcome has no earlier step, so Back from Welcome stays on Welcome.
        Step = Step switch
        {
            WizardStep.Entity => WizardStep.Welcome,
            WizardStep.Tax => WizardStep.Entity,
            WizardStep.Properties => WizardStep.Tax,
            WizardStep.Opening => WizardStep.Properties,
            WizardStep.Security => WizardStep.Opening,
            WizardStep.Done => WizardStep.Security,
            _ => WizardStep.Welcome,
        };
    }

    /// <summary>Where the books will be created. Set through SetDestination
    /// so the advice and the address never disagree.</summary>
    public string? Destination { get; private set; }

    /// <summary>What was said about the books' place when it was chosen,
    /// kept so Done's summary repeats exactly what was said then.</summary>
    public string? DestinationAdvice { get; private set; }

    public void SetDestination(string path, GardeLia.Kernel.BooksLocation where)
    {
        Destination = path;
        DestinationAdvice = where.Advice;
    }

    /// <summary>
    /// Creates the books file and the entity. Every value is validated up
    /// front, and a run that fails once the file exists removes it again.
    /// </summary>
    public GardeLia.Kernel.BooksFile Create(string path)
    {
        // Each step is checked as if it were on screen, because ValidateStep reads Step. Step is
        // put back straight after, so a failure leaves the wizard where it was. Each change of
        // Step still raises its change notice.
        foreach (WizardStep s in new[] { WizardStep.Entity, WizardStep.Tax,
                                         WizardStep.Properties, WizardStep.Opening,
                                         WizardStep.Security })
        {
            WizardStep was = Step;
            Step = s;
            string? problem = ValidateStep();
            Step = was;
            if (problem is not null)
                throw new System.InvalidOperationException("cannot create the books file: " + problem);
        }
        // The code is normalised before anything is written, so the entity, properties, chart and
        // opening lines all carry the same upper-case code.
        EntityId = NormaliseCompanyCode(EntityId);
        // From here a file exists on disk, so every failure below has to go through the catch.
        var books = GardeLia.Kernel.BooksFile.Create(path, Password);
        try
        {
            books.AddEntity(new GardeLia.Kernel.Entity(
                EntityId, NameEn,
                string.IsNullOrWhiteSpace(NameAr) || !OffersArabic ? NameEn : NameAr,
                BaseCurrency.Trim().ToUpperInvariant(),
                string.IsNullOrWhiteSpace(Trn) ? null : Trn.Trim()));
            GardeLia.Kernel.EntityJurisdiction.Record(books, EntityId, Country, Region, City);
            GardeLia.Kernel.TaxRegistration.Record(books, EntityId, VatRegistered);
            GardeLia.Kernel.FinancialYear.SetEndMonth(books, EntityId, YearEndMonth);
            foreach (PropertySeed p in Properties)
                books.AddProperty(new GardeLia.Kernel.Property(
                    p.Id, EntityId, p.Name,
                    string.IsNullOrWhiteSpace(p.Emirate)
                        ? (IsUae ? Emirate : null) : p.Emirate.Trim(),
                    p.UseClass));
            // The chart goes in before the opening balances post: they
            // are lines against those accounts, and a trial balance that
            // opens on the balance the books carried in is the point.
            if (SeedRealEstateCoa)
                GardeLia.RealEstate.CoaTemplate.SeedInto(books, EntityId, TaxAnswers());
            // The opening journal is only posted after the chart is seeded, because its lines name
            // chart accounts. OpeningError already refuses lines when there is no chart.
            if (Opening.Count > 0) PostOpening(books);
            return books;
        }
        catch
        {
            // The books are disposed before the delete so the file is no longer held open.
            // Deleting it while open could fail.
            books.Dispose();
            TryDelete(path);
            // A bare throw rethrows the original failure. The caller sees why it failed, not a
            // cleanup error.
            throw;
        }
    }

    /// <summary>Posts the opening lines as one journal: the chart's own
    /// accounts, the balance the books computed against 3900 that keeps
    /// the trial balance at zero, and a narration that says where the
    /// balance came from.</summary>
    private void PostOpening(GardeLia.Kernel.BooksFile books)
    {
        var lines = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(Opening, o =>
            new GardeLia.Kernel.LineDraft(
                EntityId, o.AccountCode,
                "__OVERHEAD__",
                o.Debit, o.Credit, "Opening balance", null, null)));
        // Debits 300,000 and credits 100,000 leave 200,000, which is credited to 3900 so both
        // sides total 300,000. A negative gap is debited to 3900 instead. A zero gap adds no line.
        var equity = OpeningEquity();
        if (!equity.IsZero)
            lines.Add(equity.Value > 0
                ? new GardeLia.Kernel.LineDraft(EntityId, "3900",
                    "__OVERHEAD__", GardeLia.Kernel.Fils.Zero, equity,
                    "Opening balance equity", null, null)
                : new GardeLia.Kernel.LineDraft(EntityId, "3900",
                    "__OVERHEAD__", new GardeLia.Kernel.Fils(-equity.Value),
                    GardeLia.Kernel.Fils.Zero, "Opening balance equity", null, null));
        new GardeLia.Kernel.PostingEngine(books).Post(new GardeLia.Kernel.JournalDraft(
            "OPEN-001", OpeningDate, OpeningDate, "opening_balance", null,
            "Opening balances", lines));
    }

    private static void TryDelete(string path)
    {
        // Every sidecar path is removed, not only the main file. A file that cannot be deleted is
        // skipped so the rest are still tried.
        foreach (string stale in GardeLia.Kernel.BooksFile.SidecarPaths(path))
        {
            try { if (System.IO.File.Exists(stale)) System.IO.File.Delete(stale); }
            catch { /* not ours to own */ }
        }
    }

    /// <summary>A new country brings its own currency and its own lease
    /// tax answers: the UAE's emirates and rates, or an open answer
    /// elsewhere.</summary>
    partial void OnCountryChanged(string value)
    {
        // Changing country replaces the base currency with that country's own, overwriting any
        // currency chosen before.
        if (GardeLia.Kernel.Countries.Find(value) is { } found && !string.IsNullOrEmpty(found.Currency))
            BaseCurrency = found.Currency;
        // Every change of country resets both lease answers, so answers given for one country
        // never carry into another.
        if (GardeLia.Kernel.Countries.IsUae(value))
        {
            if (!Emirates.Contains(Region)) Region = "Dubai";
            if (!Emirates.Contains(DraftPropertyEmirate)) DraftPropertyEmirate = "Dubai";
            CommercialVat = ChargedAtARate;
            CommercialRate = "5";
            ResidentialVat = ExemptAnswer;
            ResidentialRate = "";
            return;
        }
        // Leaving the UAE clears an emirate name. Any other region text is kept.
        if (Emirates.Contains(Region)) Region = "";
        if (Emirates.Contains(DraftPropertyEmirate)) DraftPropertyEmirate = "";
        CommercialVat = ChargedAtARate;
        CommercialRate = "";
        ResidentialVat = ChargedAtARate;
        ResidentialRate = "";
    }

    /// <summary>A UAE TRN is 15 digits.</summary>
    public static bool IsPlausibleTrn(string trn) =>
        trn.Length == 15 && System.Linq.Enumerable.All(trn, char.IsAsciiDigit);

    /// <summary>A company code is 3 to 6 letters or digits, and the posted
    /// lines label it on every report.</summary>
    public static bool IsPlausibleCompanyCode(string code) =>
        code.Length is >= 3 and <= 6 && System.Linq.Enumerable.All(code, char.IsAsciiLetterOrDigit);

    /// <summary>At least eight characters with a letter and a digit.</summary>
    public static bool IsAcceptablePassword(string password) =>
        password.Length >= 8 && System.Linq.Enumerable.Any(password, char.IsLetter)
                             && System.Linq.Enumerable.Any(password, char.IsDigit);

    /// <summary>The company code as stored: upper case and trimmed, because
    /// it labels every posted line and is matched verbatim everywhere else.</summary>
    public static string NormaliseCompanyCode(string code) => code.Trim().ToUpperInvariant();
}
