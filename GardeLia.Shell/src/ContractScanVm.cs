using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using GardeLia.ContractScan;
using GardeLia.Kernel;
using GardeLia.RealEstate;
using GardeLia.Shell;

namespace GardeLia.Shell;

/// <summary>
/// Review a scanned tenancy contract and turn it into a lease and its
/// cheque register.
///
/// The screen re-runs <see cref="ContractMapper.Map"/> when you choose the
/// property or the reference: the reading cannot hand the screen a lease
/// or a cheque, only the fields to build one from, and the whole of what
/// gets written is what this screen showed you. <see cref="Confirm"/>
/// checks the lease cap and the register's duplicate cheque numbers here
/// first, so that nothing is written that breaks either rule.
/// </summary>
public sealed class ContractScanVm
{
    private readonly BooksFile _books;
    private readonly Func<IContractSource> _source;

    /// <summary>
    /// The licence the lease cap is checked against: the free tier until
    /// the caller says otherwise.
    /// </summary>
    public Func<EntitlementView> Licence { get; init; } = () => EntitlementView.FreeTier;

    /// <summary>
    /// The screen's name.
    /// </summary>
    public const string Title = "Contract scan";

    /// <summary>
    /// The field that says where the property sits, so that the screen
    /// can offer a starting point and no more.
    /// </summary>
    public const string PropertyLocationField = "property_location";

    /// <summary>
    /// What a field the contract left out reads as.
    /// </summary>
    public const string NotOnContract = "not on this contract";

    /// <summary>
    /// The heading over <see cref="Notes"/>.
    /// </summary>
    public const string NotesHeading = "Notes for the reviewer";

    /// <summary>
    /// Opens the contract the user has just chosen and reads it. What it
    /// produces is a draft to be looked at, never a lease to be written.
    /// </summary>
    public void Read(string path)
    {
        // Every result of the last contract is dropped before the read, so a failed read leaves no
        // earlier draft, refusal or cap prompt on screen.
        Notice = null;
        Refusals = [];
        CapReached = false;
        FilePath = path;
        Scanned = null;
        Mapping = null;
        IContractSource? source = null;
        try
        {
            // The source is made fresh for each read and disposed in the finally block whether or
            // not reading succeeded.
            source = _source();
            Scanned = source.Read(path);
            ReadError = null;
        }
        catch (Exception exn) when (exn is not OutOfMemoryException)
        {
            // All the user needs is that the file they chose was no use
            // and what to do instead.
            ReadError = $"GardeLia could not read {Path.GetFileName(path)}: " +
                        $"{exn.Message} Check it opens as a PDF, or enter the lease on the Leases screen.";
            // On a failed read Propose is skipped; Mapping is already null, so Confirm cannot go
            // ahead.
            return;
        }
        finally
        {
            (source as IDisposable)?.Dispose();
        }
        // Propose maps only once a property and a reference are both set; straight after a read
        // the reference is already filled in by the constructor.
        Propose();
    }

    /// <summary>
    /// Takes the property the lease is on and proposes again.
    /// </summary>
    public void ChooseProperty(string propertyId)
    {
        // Trimmed so that a name made only of spaces counts as empty and Propose clears the
        // mapping.
        PropertyId = propertyId.Trim();
        Propose();
    }

    /// <summary>
    /// Takes the reference the new lease will carry and proposes again.
    /// </summary>
    public void SetLeaseId(string leaseId)
    {
        LeaseId = leaseId.Trim();
        Propose();
    }

    /// <summary>
    /// Clears a confirmation or a refusal before the next try.
    /// </summary>
    public void StartAgain()
    {
        Notice = null;
        Clear();
    }

    /// <summary>
    /// What the button is there for.
    /// </summary>
    public const string ConfirmLabel = "Confirm and add the lease";
    public const string StartAgainLabel = "Scan another contract";
    public const string ChooseLabel = "Choose a contract PDF";
    public const string UseSampleLabel = "Use the sample contract";

    /// <summary>
    /// What the screen does, and whether a scanned page can be read on
    /// this computer.
    /// </summary>
    public static string Intro => ReadsScansHere
        ? "Choose a tenancy contract as a PDF, typed or scanned. " +
          "GardeLia reads it on this computer, nothing leaves it, and " +
          "shows you the lease and cheques it would add. Nothing is " +
          "written until you confirm."
        : "Choose a tenancy contract as a PDF with selectable text. " +
          "GardeLia reads it on this computer, nothing leaves it, and " +
          "shows you the lease and cheques it would add. Nothing is " +
          "written until you confirm. On this computer a scanned page " +
          "cannot be read yet, so enter that lease on the Leases screen.";

    /// <summary>
    /// The sample contract's words: nobody has one to hand at a first
    /// run. It names the side effects (the reviewer's name is still asked
    /// first, and nothing is written without a confirm).
    /// </summary>
    public const string UseSampleSays =
        "No contract to hand? Use the sample contract: an invented " +
        "office lease, read on this computer exactly as yours would be. " +
        "You still choose who reviewed it and confirm before anything " +
        "is written.";

    /// <summary>
    /// Whether this computer can read scanned pages as well as PDFs with
    /// a text layer.
    /// </summary>
    public static bool ReadsScansHere => LeaseRailContractSource.OcrSupportedHere;

    /// <summary>
    /// Where the sample contract is looked for.
    /// </summary>
    public static string ResourceRoot { get; set; } = AppContext.BaseDirectory;

    /// <summary>
    /// Whether the sample contract was installed with the program.
    /// </summary>
    public static bool HasSampleContract => File.Exists(SampleContractPath);
    public static string SampleContractPath =>
        Path.Combine(ResourceRoot, "SampleContract", "sample-contract.pdf");

    /// <summary>
    /// Opens the packaged sample through the same path the user's own
    /// file takes, then completes the property from its words the way a
    /// person would.
    /// </summary>
    public void UseSample()
    {
        Read(SampleContractPath);
        if (Scanned is null) return;
        // The first listed property the contract's location begins with
        // is the one a person would have picked.
        var location = Scanned.Fields
            .FirstOrDefault(f => f.Name == PropertyLocationField)?.Value ?? "";
        // A property with an empty name is skipped because every location starts with the empty
        // string, so it would always be picked. Only a prefix match counts, ignoring case; with no
        // match the property is left for the user to choose.
        var picked = Properties().FirstOrDefault(p => p.Name.Length > 0
            && location.StartsWith(p.Name, StringComparison.OrdinalIgnoreCase));
        if (picked is not null) ChooseProperty(picked.Code);
    }
    public static string ConfirmSays =>
        "Confirm writes the lease and its cheques, and puts any invoice " +
        "already due in the review queue. Nothing posts until you accept it there.";

    /// <summary>
    /// The file the user chose, what was read from it, and why it could
    /// not be read.
    /// </summary>
    public string? FilePath { get; private set; }
    public ScannedContract? Scanned { get; private set; }
    public string? ReadError { get; private set; }

    /// <summary>
    /// The property and reference the proposal is made for, and who
    /// reviewed it.
    /// </summary>
    public string PropertyId { get; private set; } = "";
    public string LeaseId { get; private set; } = "";
    public string ReviewedBy { get; set; } = "";
    public MappingResult? Mapping { get; private set; }
    public IReadOnlyList<string> Refusals { get; private set; } = Array.Empty<string>();
    public string? Notice { get; private set; }
    /// <summary>
    /// Whether the last Confirm was refused because the free version's
    /// lease cap is reached, so the upgrade path gets offered rather than
    /// a bare sentence.
    /// </summary>
    public bool CapReached { get; private set; }

    public ContractScanVm(BooksFile books, string entityId, DateOnly today,
        Func<IContractSource> source, string dateFormat = "yyyy-MM-dd")
    {
        _books = books;
        _source = source;
        EntityId = entityId;
        Today = today;
        DateFormat = dateFormat;
        // The reference is ready before any contract is read, so one choice of property is enough
        // to make a proposal.
        LeaseId = NextLeaseId(books, entityId);
    }

    public string EntityId { get; }
    public DateOnly Today { get; }
    public string DateFormat { get; }
    public bool HasContract => Scanned is not null;

    /// <summary>
    /// Which file the contract was read from and how, and whether any
    /// figure was read with low confidence.
    /// </summary>
    public string ReadLine
    {
        get
        {
            if (Scanned is not { } scanned) return "";
            var file = Path.GetFileName(scanned.SourceFile);
            var route = scanned.Route switch
            {
                ScanRoute.Text => ", a contract with a text layer.",
                ScanRoute.Ocr => ", a scanned contract read by text recognition.",
                _ => ".",
            };
            // Any confidence below High on the figures that post adds the warning to check them.
            return $"Read from {file}{route}" +
                   (scanned.PostingConfidence() == ScanConfidence.High
                       ? ""
                       : " Some figures were read with low confidence: check them against the contract before you confirm.");
        }
    }

    /// <summary>
    /// Every field a contract carries, read and shown, so that a
    /// transcription is checked against the contract before anything
    /// becomes a lease. Each row says how much the reading stood behind
    /// it, and a field the contract left out is said to be not on the
    /// contract rather than left blank, so that nobody reads an invented
    /// owner, address, email or phone number onto somebody's records.
    /// </summary>
    public IReadOnlyList<(string Label, string Value, string Sure)> FieldRows
    {
        get
        {
            string Sure(ScanField f) => f.Confidence switch
            {
                ScanConfidence.High => "sure",
                ScanConfidence.Medium => "check",
                _ => "unsure",
            };

            if (Scanned is not { } scanned) return [];
            var rows = new List<(string, string, string)>();
            foreach (var name in ContractFields.All)
            {
                var scanField = scanned.Field(name);
                // The value is asked for only when the field has one, so a field with a null value
                // is shown as not on the contract.
                var value = scanField?.Value is null ? null : scanned.Value(name);
                if (scanField is not null && value is not null)
                    rows.Add((Label(name), value, Sure(scanField)));
                else if (name == "building_name"
                         && scanned.Field(PropertyLocationField) is { Value.Length: > 0 } location)
                    rows.Add(("Property", location.Value!, Sure(location)));
                else if (name == "contract_period_months"
                         && Mapping?.Proposal is { } proposed)
                    rows.Add((Label(name), $"{proposed.Lease.TotalMonths}" +
                        $"{(proposed.Lease.Stub is { } stub ? " and " + GardeLia.Shell.Words.Count(stub.Days, "day") : "")}" +
                        ", worked out from the start and end dates", ""));
                else if (name == "cheque_count")
                {
                    // Only rent payments are counted; deposits and other charges in the schedule
                    // are not cheques for this row.
                    var rent = scanned.Payments.Count(p => ScanChargeTypes.IsRent(p.ChargeType));
                    if (rent > 0)
                        rows.Add((Label(name), $"{rent}, counted from the payment schedule", ""));
                    else
                        rows.Add((Label(name), NotOnContract, ""));
                }
                else
                    rows.Add((Label(name), NotOnContract, ""));
            }
            return rows;
        }
    }

    /// <summary>
    /// What the reading was unsure of, each with the field it is about.
    /// </summary>
    public IReadOnlyList<string> FlagRows => Scanned is not null
        ? [.. Scanned.Flags.Select(f =>
            f.FieldName is null ? f.Message : $"{Label(f.FieldName)}: {f.Message}")]
        : Array.Empty<string>();

    /// <summary>
    /// The lease the contract says, in full so that a three-calendar-month
    /// term reads as three months and not as its near ninety-three days.
    /// </summary>
    public IReadOnlyList<string> ProposalLines
    {
        get
        {
            var proposal = Mapping?.Proposal;
            if (proposal is null) return [];

            var lease = proposal.Lease;
            var lines = new List<string>
            {
                $"Lease {lease.Id}, {lease.TenantName}, on {lease.PropertyId}",
                lease.Stub is null
                    ? $"{TypeWords(lease.Type)}, from {Show(lease.StartDate)} for {lease.TotalMonths} months"
                    : $"{TypeWords(lease.Type)}, from {Show(lease.StartDate)} for {lease.TermWords}",
            };
            lines.AddRange(lease.Segments.Select(seg =>
                $"{GardeLia.Shell.Words.Count(seg.Months, "month")} at {MoneyRowVm.Money(seg.MonthlyCashRent)} a month, " +
                "net of VAT"));
            if (lease.Stub is { } stub)
                lines.Add($"the last {GardeLia.Shell.Words.Count(stub.Days, "day")} at " +
                          $"{MoneyRowVm.Money(stub.CashRent)}, net of VAT, " +
                          "worked out by days");
            return lines;
        }
    }

    /// <summary>
    /// The register that would be written, one row for each cheque.
    /// </summary>
    public IReadOnlyList<(string ChequeNo, string Due, string Amount, string Covers)> ChequeRows
    {
        get
        {
            var proposal = Mapping?.Proposal;
            return proposal is not null
                ? [.. proposal.Pdcs.Select(c => (c.ChequeNo, Show(c.DueDate),
                        MoneyRowVm.Money(c.GrossAmount), $"{Show(c.CoveredFrom)} to {Show(c.CoveredTo)}"))]
                : Array.Empty<(string, string, string, string)>();
        }
    }

    /// <summary>
    /// The non-rent money the contract names, in full.
    /// </summary>
    public IReadOnlyList<string> ChargeLines
    {
        get
        {
            var proposal = Mapping?.Proposal;
            return proposal is not null
                ? [.. proposal.Charges.Select(c =>
                    $"{ChargeName(c.ChargeCode)}: {MoneyRowVm.Money(c.Amount)}, " +
                    $"{Show(c.FromDate)} to {Show(c.ToDate)}")]
                : Array.Empty<string>();
        }
    }

    /// <summary>
    /// What the mapper warned of in the proposal.
    /// </summary>
    public IReadOnlyList<string> Warnings => Mapping?.Proposal?.Warnings ?? Array.Empty<string>();

    /// <summary>
    /// The warnings as a reviewer reads them, under <see cref="NotesHeading"/>.
    /// </summary>
    public IReadOnlyList<string> Notes => [.. Warnings.Select(Plain)];

    /// <summary>
    /// The name a charge code is saved under on the lease, or the code
    /// itself in words when the books give it none.
    /// </summary>
    public string ChargeName(string code)
    {
        var name = _books.GetChargeCodes(EntityId)
            .FirstOrDefault(c => string.Equals(c.Code, code, StringComparison.OrdinalIgnoreCase))?.LabelEn;
        return name is { Length: > 0 } ? name : Words(code);
    }

    private static string Words(string code)
    {
        var words = code.Replace('_', ' ').Trim();
        return words.Length == 0 ? words : char.ToUpperInvariant(words[0]) + words[1..];
    }

    /// <summary>
    /// A mapper's note in plain words: reading-check codes are dropped or
    /// named as such, charge codes become the names saved on the lease,
    /// and the rest is sentenced like any reason. A name swapped in is
    /// held behind a marker until every code is done, so that a shorter
    /// code is never found inside a name already swapped in.
    /// </summary>
    internal string Plain(string note)
    {
        // A reading-check code followed by its lead-in phrase is removed together with the phrase;
        // any other such code becomes the words "a reading check".
        var phrased = Regex.Replace(note, @"\bRF\d+ (?:from the scan: |means )", "");
        phrased = Regex.Replace(phrased, @"\bRF\d+\b", "a reading check");
        var names = new List<string>();
        string Hold(string name)
        {
            names.Add(name);
            // Control characters mark the slot, so the later code searches cannot match inside a
            // label that has already been swapped in.
            return $"\u0001{names.Count - 1}\u0002";
        }
        // Longest codes first, so a code that is the start of a longer one does not eat part of it
        // before the longer one is replaced.
        foreach (var code in _books.GetChargeCodes(EntityId).OrderByDescending(c => c.Code.Length))
        {
            var name = code.LabelEn is { Length: > 0 } label ? label : Words(code.Code);
            phrased = phrased
                .Replace($"charge code '{code.Code}' ({code.LabelEn})", "the charge " + Hold(name), StringComparison.Ordinal)
                .Replace("'" + code.Code + "'", Hold(name), StringComparison.Ordinal);
            // Hyphens and word characters count as part of a word here, so a code inside a longer
            // hyphenated token stays as it is.
            phrased = Regex.Replace(phrased, @"(?<![\w-])" + Regex.Escape(code.Code) + @"(?![\w-])",
                _ => Hold(name.ToLowerInvariant()));
        }
        // The names are put back only after every code has been handled.
        phrased = Regex.Replace(phrased, "\u0001(\\d+)\u0002", m => names[int.Parse(m.Groups[1].Value)]);
        phrased = Sentence(phrased);
        // Any snake_case word that is still left, such as an unknown field name, has its
        // underscores turned into spaces.
        return Regex.Replace(phrased, @"\b[a-z]+(?:_[a-z]+)+\b", m => m.Value.Replace('_', ' '));
    }

    public bool CanConfirm => Mapping is { Mapped: true };

    /// <summary>
    /// Writes the lease, its cheques and its charges, after checking the
    /// reviewer's name, the reference, the register's cheque numbers and
    /// the free version's lease cap, so that nothing is written that
    /// breaks any of them. Returns what was added, or null with the
    /// reasons in <see cref="Refusals"/>.
    /// </summary>
    public string? Confirm(ReviewQueue queue)
    {
        CapReached = false;
        var issues = new List<string>();
        if (Mapping?.Proposal is not { } proposal)
        {
            // With no proposal there is no lease to write. The reasons it could not be mapped are
            // shown instead of the generic prompt.
            Refusals = Blockers.Count > 0 ? Blockers : ["Choose a contract first."];
            return null;
        }
        if (ReviewedBy.Trim().Length == 0)
            issues.Add("Type your name as the reviewer: it is the record that someone checked this contract.");
        // Leases are compared ignoring case, the same way NextLeaseId treats them, so "l-001"
        // clashes with "L-001".
        if (_books.GetLeases(EntityId).Any(l =>
                string.Equals(l.Id, LeaseId, StringComparison.OrdinalIgnoreCase)))
            issues.Add($"Lease {LeaseId} is already in these books. Give this one another reference.");
        // A cheque number already in the register would otherwise save as
        // two cheques that call themselves the same thing.
        var inBooks = _books.GetPdcs(EntityId)
            .ToDictionary(p => p.ChequeNo, p => p.LeaseId, StringComparer.OrdinalIgnoreCase);
        foreach (var card in proposal.Pdcs)
            if (inBooks.TryGetValue(card.ChequeNo, out var owner))
                issues.Add($"Cheque {card.ChequeNo} is already in the register, on lease {owner}. " +
                           "Enter this lease on the Leases screen, where you can give the cheque " +
                           "another number.");
        // All plain refusals are collected and shown together before the cap is checked.
        // CapReached is then set only when the cap is the sole thing in the way.
        if (issues.Count > 0)
        {
            Refusals = issues;
            return null;
        }

        // The cap is checked against the licence as it stands now, because Licence is called on
        // each confirm.
        var headroom = LeaseCap.CheckNew(_books, EntityId, proposal.Lease, Today,
            proposal.Pdcs.Count(p => LeaseCap.IsOpenCheque(p.State.ToString())), Licence().CapsRemoved);
        if (!headroom.Allowed)
        {
            Refusals = [headroom.Prompt ?? "The free version's lease limit is reached."];
            CapReached = true;
            return null;
        }

        try
        {
            var outcome = ContractScanIntake.Confirm(
                _books, proposal, ReviewedBy.Trim(), queue, Today);
            var line = $"Lease {outcome.LeaseId} is added with {outcome.PdcsWritten} " +
                       $"cheque{(outcome.PdcsWritten == 1 ? "" : "s")}" +
                       (outcome.ChargeLinesWritten > 0
                           ? $" and {outcome.ChargeLinesWritten} other charge" +
                             $"{(outcome.ChargeLinesWritten == 1 ? "" : "s")}" : "") +
                       ". " +
                       (outcome.Derived.Count == 0
                           ? "Nothing has fallen due yet, so nothing is waiting for review."
                           : $"{outcome.Derived.Count} invoice" +
                             $"{(outcome.Derived.Count == 1 ? " is" : "s are")} waiting in the review queue.") +
                       (outcome.Redated.Count > 0
                           ? " " + ClosedMonthDating.Sentence(outcome.Redated)
                           : "");
            Refusals = Array.Empty<string>();
            Notice = line;
            // Clear runs after Notice is set and does not touch Notice, so the confirmation stays
            // on screen while the draft is forgotten.
            Clear();
            return line;
        }
        catch (PostingException exn)
        {
            // Only a PostingException becomes a refusal, and the draft is kept so that it can be
            // tried again. Any other exception is passed up to the caller.
            Refusals = [Sentence(exn.Message)];
            return null;
        }
    }

    /// <summary>
    /// Forgets the confirmed contract so that the next one starts clean.
    /// </summary>
    private void Clear()
    {
        FilePath = null;
        Scanned = null;
        Mapping = null;
        ReadError = null;
        Refusals = Array.Empty<string>();
        CapReached = false;
        PropertyId = "";
        // The next reference is picked after the write, so it skips the lease that was just added.
        LeaseId = NextLeaseId(_books, EntityId);
    }

    /// <summary>
    /// The proposal follows the property and reference chosen for it, and
    /// is mapped again whenever either changes.
    /// </summary>
    private void Propose()
    {
        // Earlier refusals are dropped, since they were about the proposal being replaced.
        Refusals = Array.Empty<string>();
        if (Scanned is null || PropertyId.Length == 0 || LeaseId.Length == 0)
        {
            Mapping = null;
            return;
        }

        var entity = _books.GetEntities().FirstOrDefault(e => e.Id == EntityId);
        var context = new MappingContext(
            EntityId,
            PropertyId,
            LeaseId,
            entity?.BaseCurrency ?? "AED",
            _books.GetChargeCodes(EntityId)
                .ToDictionary(c => c.Code, c => c, StringComparer.OrdinalIgnoreCase),
            ScanRates.From(_books, EntityId));

        Mapping = ContractMapper.Map(Scanned, context);
    }

    /// <summary>
    /// The properties of this entity in the books, never hardcoded.
    /// </summary>
    public IReadOnlyList<LookupItem> Properties()
    {
        return new Lookups(_books, EntityId).Properties();
    }

    /// <summary>
    /// What the mapper refused and what the screen still lacks.
    /// </summary>
    public IReadOnlyList<string> Blockers
    {
        get
        {
            if (Scanned is null) return [];
            var issues = new List<string>();
            if (PropertyId.Length == 0)
                issues.Add("Choose the property this lease is on.");
            if (LeaseId.Length == 0)
                issues.Add("Give the lease a reference.");
            if (Mapping is { Mapped: false } mapped)
                issues.AddRange(mapped.Refusals.Select(Sentence));
            return issues;
        }
    }

    /// <summary>
    /// A stable reference for a new lease: the contract in a scanned file
    /// carries none, and the user can always change it.
    /// </summary>
    internal static string NextLeaseId(BooksFile books, string entityId)
    {
        var used = books.GetLeases(entityId)
            .Select(l => l.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The first free number is used, so gaps are filled. For example, with L-001 and L-003
        // taken this returns L-002. Past 999 the number simply widens to four digits.
        for (var n = 1; ; n++)
        {
            var id = $"L-{n:000}";
            if (!used.Contains(id)) return id;
        }
    }

    /// <summary>
    /// What a read field is called on this screen. The names are the
    /// contract's own; the words around them are ours.
    /// </summary>
    public static string Label(string field) => field switch
    {
        "registration_number" => "Registration number",
        "tenant_name_en" => "Tenant",
        "landlord_name_en" => "Landlord",
        "building_name" => "Building",
        "unit_number" => "Unit",
        "property_type" => "Property type",
        "property_usage" => "Property usage",
        "start_date" => "Start date",
        "end_date" => "End date",
        "contract_period_months" => "Term in months",
        "annual_rent" => "Annual rent",
        "currency" => "Currency",
        "security_deposit" => "Security deposit",
        "cheque_count" => "Number of cheques",
        _ => field,
    };

    /// <summary>
    /// A reason made readable: the contract's field names are swapped for
    /// their labels, longest first, and it starts with a capital and ends
    /// with a full stop.
    /// </summary>
    internal static string Sentence(string reason)
    {
        var phrased = reason;
        // Longer field names go first, so a name contained in a longer one is not swapped into the
        // middle of it.
        foreach (var name in ContractFields.All.OrderByDescending(f => f.Length))
            phrased = phrased.Replace(name, Label(name).ToLowerInvariant(), StringComparison.Ordinal);
        phrased = phrased.Trim();
        // An empty or blank reason is returned empty, without a full stop.
        return phrased.Length == 0 ? phrased
            : char.ToUpperInvariant(phrased[0]) + phrased[1..] +
              (phrased.EndsWith('.') ? "" : ".");
    }

    /// <summary>
    /// Invariant culture keeps the date separators in DateFormat as they are, whatever the
    /// machine's locale.
    /// </summary>
    private string Show(DateOnly d) => d.ToString(DateFormat, CultureInfo.InvariantCulture);

    private static string TypeWords(LeaseType t) => t switch
    {
        LeaseType.ResidentialExempt => "Residential",
        LeaseType.CommercialStandard => "Commercial",
        LeaseType.ShortStayStandard => "Short stay",
        _ => t.ToString(),
    };
}
