/*
 * Drives one data-entry page for many register forms. The chosen form fixes the field list, labels
 * and defaults; the caller fills Values through Set, and Save turns the typed values into a
 * register write plus journal drafts. Save first refuses empty required fields, then hands off to
 * the form's Build method, which parses the values, asks the domain rule for its own refusals and
 * returns a message, the drafts and a write action. Each draft is then checked for unknown
 * accounts and locked months, and only when nothing is refused does the write run and the drafts
 * go to the review queue; otherwise Refusals holds the reasons. Several forms also read the
 * queue's pending drafts, so that limits and document numbers count what is proposed but not yet
 * posted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GardeLia.Banking;
using GardeLia.Kernel;
using GardeLia.RealEstate;

namespace GardeLia.Shell;

/// <summary>
/// The one page that types a register entry, whatever the form: an asset, a
/// disposal of one, a prepayment, an advance received, an advance applied, and
/// the lease and owner entries.
///
/// One page rather than many: the forms share their shape, a date, a pick, two
/// or three lines of words, and what makes each its own is its label and what
/// its rule does with the entry.
/// </summary>
public sealed class RegisterEntryVm
{
    /// <summary>Which form the register entry asks.</summary>
    public RegisterForm Form { get; }
    /// <summary>
    /// The entity that the register reads, new ids and drafts on this page are scoped to.
    /// </summary>
    public string EntityId { get; }

    /// <summary>
    /// Today: the date the date fields open on and a prepayment's opening
    /// entry is dated, so the page takes a date rather than reading the clock.
    /// </summary>
    public DateOnly Today { get; }

    /// <summary>
    /// The session's date format, so the default in each date field is in
    /// the format the page parses.
    /// </summary>
    public string DateFormat { get; }

    /// <summary>The fields, in the order they are asked.</summary>
    public IReadOnlyList<RegisterField> Fields { get; }

    /// <summary>
    /// Each field's value, index for index. The closed picks hold their
    /// option's code; the rest hold the text as it reads.
    /// </summary>
    public string[] Values { get; }

    /// <summary>
    /// The books are kept for the page's life. The closed choice lists built here are a snapshot
    /// taken at construction, while SourceOf reads the books again each time its source is called.
    /// </summary>
    public RegisterEntryVm(RegisterForm form, BooksFile books, string entityId,
                           DateOnly today, string dateFormat = "yyyy-MM-dd")
    {
        // These assignments must come before FieldsFor and DefaultFor below. The field help text
        // is built from DateFormat, the choice lists read _books, and date defaults format Today.
        Form = form;
        _books = books;
        EntityId = entityId;
        Today = today;
        DateFormat = dateFormat;
        // Lookups is built over the same books and entity, and backs the pick sources that
        // SourceOf hands out.
        _lookups = new Lookups(books, entityId);

        // The asset, lease and advance choices are computed here, once. An entry saved after the
        // page opened shows in them only on a new page.
        Fields = FieldsFor(form);
        // Values is sized to Fields once and never resized, so index i names field i for the
        // page's life.
        Values = new string[Fields.Count];
        // Dates open at today, closed picks at their first choice, and the
        // rest at their usual default or empty.
        for (int i = 0; i < Values.Length; i++)
        {
            // A Choice with no options, such as the disposal asset when every asset is already
            // disposed of, opens empty, and Save then refuses it as required.
            Values[i] = DefaultFor(i);
        }
        // What the form opened on, so Typed can tell what has changed.
        _opened = (string[])Values.Clone();
    }

    /// <summary>Fills one field with what the caller's picker returned.</summary>
    public void Set(int index, string value) => Values[index] = value;

    /// <summary>
    /// Whether anything has been typed beyond what the form opened on. A
    /// caller asks this rather than comparing <see cref="Values"/> itself, so
    /// the same test reads the same everywhere.
    /// </summary>
    public bool Typed => Values.Where((v, i) => v != _opened[i]).Any();

    /// <summary>
    /// The notice said when a form is set aside unsaved: what was typed is
    /// kept as the user left it, and <paramref name="openLabel"/> names what
    /// opens it again.
    /// </summary>
    public static string KeptNote(string openLabel)
    {
        // openLabel is inserted as given, so the caller supplies the control's label with its own
        // wording and capitals.
        return $"Not saved: what you typed is kept as you left it. {openLabel} opens it again.";
    }

    /// <summary>What the page is called at its own head.</summary>
    public string Title => Form switch
    {
        RegisterForm.Asset         => "Add an asset",
        RegisterForm.Disposal      => "Dispose of an asset",
        RegisterForm.Prepayment    => "Add a prepayment",
        RegisterForm.Advance       => "Record an advance received",
        RegisterForm.Termination   => "End a lease early",
        RegisterForm.OwnerCollection => "Record rent collected for an owner",
        RegisterForm.ManagementFee => "Charge a management fee",
        RegisterForm.OwnerPayment  => "Record a payment to an owner",
        RegisterForm.Allocation    => "Allocate pooled money to a property",
        RegisterForm.Amendment     => "Amend a lease",
        _                          => "Apply an advance to an invoice",
    };

    /// <summary>What its rule does with the entry, in a sentence or two.</summary>
    public string Intro => Form switch
    {
        RegisterForm.Asset =>
            "Adds the asset to the register and proposes its addition to the review " +
            "queue. Its depreciation or amortisation is proposed month by month " +
            "under Monthly runs, once each month has ended.",
        RegisterForm.Disposal =>
            "Records the disposal and proposes one journal to the review queue: the " +
            "cost and its accumulated depreciation leave, the proceeds arrive, and " +
            "the difference is the gain or the loss. Depreciation stops at the " +
            "disposal month.",
        RegisterForm.Prepayment =>
            "Adds the prepayment to the register and, if you name where the money " +
            "came from, proposes its opening entry to the review queue. Each " +
            "month's release to expense is proposed under Monthly runs, once the " +
            "month has ended.",
        RegisterForm.Advance =>
            "Adds the advance to the register and proposes its receipt to the " +
            "review queue: the bank in, the advances account out.",
        RegisterForm.Termination =>
            "Records the last day the tenancy ran and proposes to the review queue " +
            "the true-up that brings its recognised rent to what was contractually " +
            "due, and the penalty if there is one. Months after the last day are " +
            "not recognised; its cheques still count until each is returned or " +
            "cleared.",
        RegisterForm.OwnerCollection =>
            "Proposes to the review queue the receipt of rent collected on an " +
            "owner's behalf: the bank in, and the same amount owed to the owner " +
            "of that property. It is the owner's money, not income, and it shows " +
            "on the owner statement.",
        RegisterForm.ManagementFee =>
            "Proposes to the review queue the month's management fee: due from the " +
            "owner, to management fee income with its VAT. The fee is the office's, " +
            "so it sits on Overhead and shows on the owner statement for the whole " +
            "entity.",
        RegisterForm.OwnerPayment =>
            "Proposes to the review queue a payment of what an owner is owed: the " +
            "amount due to the owner of that property down, the bank out. It " +
            "cannot pay more than the owner is owed.",
        RegisterForm.Allocation =>
            "Proposes to the review queue one journal that moves money in a pooled " +
            "bank account from unallocated to the property it belongs to. Money " +
            "in and money out are both allocated this way; the bank balance itself " +
            "does not change.",
        RegisterForm.Amendment =>
            "Changes a lease's rent from one month on and straight-lines the rent " +
            "from that month again over the term as amended. The months before it " +
            "stay as recognised, and nothing goes to the review queue: each " +
            "month's recognition at the new rent is proposed under Monthly runs " +
            "as the month ends.",
        _ =>
            "Records which invoice the advance settles and proposes to the review " +
            "queue the journal that moves it off the advances account and onto the " +
            "invoice. An advance only settles its own customer's invoice.",
    };

    /// <summary>What the submit control is called on this form.</summary>
    public string SaveLabel => Form switch
    {
        RegisterForm.Disposal    => "Record the disposal",
        RegisterForm.Application => "Apply the advance",
        RegisterForm.Termination => "End the lease",
        RegisterForm.Amendment   => "Amend the lease",
        RegisterForm.ManagementFee => "Propose the fee",
        RegisterForm.OwnerCollection or RegisterForm.OwnerPayment => "Propose it",
        RegisterForm.Allocation => "Propose the allocation",
        _                        => "Save and propose",
    };

    /// <summary>What the back control is called.</summary>
    public string BackLabel => Form switch
    {
        RegisterForm.Advance or RegisterForm.Application => "Back to sales",
        RegisterForm.Termination or RegisterForm.Amendment => "Back to leases",
        RegisterForm.Allocation => "Back to banking",
        _ => "Back to properties",
    };

    /// <summary>
    /// Where one pick's choices come from, for the action that opens its
    /// lookup. Null for a field that is not a pick.
    /// </summary>
    public Func<IReadOnlyList<LookupItem>>? SourceOf(int index) =>
        Fields[index].Shape != RegisterFieldShape.Pick ? null : Fields[index].Label switch
        {
            "Property" when Form is RegisterForm.Asset or RegisterForm.Prepayment
                => () => { var props = _lookups.Properties(); var all = new LookupItem[props.Count + 1];
                            // The array is built each time the source runs, one slot longer than
                            // the property list, so a property added after the page opened still
                            // appears.
                            int i = 0; foreach (var p in props) { all[i++] = p; }
                            // Overhead goes last, with the same sentinel code that Property()
                            // accepts without a lookup. Only the Asset and Prepayment forms get it
                            // in this list.
                            all[i] = new LookupItem("__OVERHEAD__", "Overhead, the office's own"); return all; },
            "Property" => _lookups.Properties,
            "Customer" => _lookups.Counterparties,
            "Received into" or "Paid from" or "Bank account" => _lookups.BankGlAccounts,
            // The open invoices of the whole entity rather than one customer's:
            // an advance only settles its own customer's, and the rule says so
            // in its refusal rather than here silently hiding them away.
            "Invoice" => () => OpenInvoices(_books, EntityId),
            _ => _lookups.Accounts,
        };

    /// <summary>
    /// Whether a pick's open action is the "open the lookup" button: a
    /// closed pick is, the customer pick is not, a new name being fine there.
    /// </summary>
    public bool IsClosedPick(int index) => Fields[index].Label != "Customer";

    /// <summary>
    /// The books the page reads from and, through the write actions Save runs, writes to.
    /// </summary>
    private readonly BooksFile _books;
    /// <summary>
    /// Lookups over the same books and entity, read when a pick's source is called.
    /// </summary>
    private readonly Lookups _lookups;
    /// <summary>
    /// The values exactly as the constructor left them. Typed compares each value against this
    /// snapshot by ordinal string inequality, so typing a default back in counts as untyped.
    /// </summary>
    private readonly string[] _opened;

    /// <summary>
    /// What saving refused with: a required field left empty, a value that
    /// does not read, or a rule's refusal. Empty once an entry is saved.
    /// </summary>
    public IReadOnlyList<string> Refusals { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// The asset categories: each its label, its cost and accumulated
    /// accounts, and its kind. The category pick holds the cost account as
    /// its code.
    /// </summary>
    public static readonly IReadOnlyList<(string Label, string Cost, string Accumulated, AssetKind Kind)> Categories =
        [
            ("Furniture and fittings", "1900", "1901", AssetKind.Tangible),
            ("Office equipment", "1910", "1911", AssetKind.Tangible),
            ("Computer equipment", "1920", "1921", AssetKind.Tangible),
            ("Motor vehicles", "1930", "1931", AssetKind.Tangible),
            ("Leasehold improvements", "1940", "1941", AssetKind.Tangible),
            ("Investment property, buildings", "1955", "1956", AssetKind.Tangible),
            ("Investment property, land (not depreciated)", "1950", "1956", AssetKind.Tangible),
            ("Intangible assets (software, licences)", "1990", "1991", AssetKind.Intangible),
        ];

    /// <summary>
    /// Each category's cost account becomes its pick code, so the Category value holds a cost
    /// account and BuildAsset finds the row by matching Cost.
    /// </summary>
    private static IReadOnlyList<LookupItem> CategoryChoices() =>
        [.. Categories.Select(c => new LookupItem(c.Cost, c.Label))];

    /// <summary>
    /// Returns one form's fields in asking order. The labels are also the keys that ValueOf,
    /// SourceOf, IsClosedPick and DefaultFor match on, so a changed label changes those lookups
    /// too.
    /// </summary>
    private IReadOnlyList<RegisterField> FieldsFor(RegisterForm form)
    {
        // The date help names the format in lower case, yyyy-mm-dd under the default, and Date()
        // uses the same wording in its refusal.
        string asDate = $"As {DateFormat.ToLowerInvariant()}.";
        // A form with no case here throws, and the constructor lets that through. Application has
        // its own case, while Title and Intro reach it through their default arms.
        return form switch
        {
            RegisterForm.Asset =>
            [
                new("Property", "The property the asset belongs to. Overhead for the office's own.",
                    RegisterFieldShape.Pick, true),
                new("Description", "What it is, as the register and the journal will name it.",
                    RegisterFieldShape.Text, true),
                new("Category", "Decides the cost and accumulated accounts, and whether it is " +
                                  "depreciated or amortised.",
                    RegisterFieldShape.Choice, true, CategoryChoices()),
                new("Cost", "What it cost, before VAT that is recovered.",
                    RegisterFieldShape.Money, true),
                new("Residual value", "What it should be worth at the end of its life. " +
                                        "Depreciation stops there. Usually nil.",
                    RegisterFieldShape.Money, false),
                new("Brought into use", $"{asDate} A full month is charged in this month, whatever the day.",
                    RegisterFieldShape.Date, true),
                new("Useful life in months", "60 for five years. Land is not depreciated: its life is 0.",
                    RegisterFieldShape.Text, true),
                new("Method", "Straight line charges the same each month; reducing balance a fixed " +
                                "rate of what is left.",
                    RegisterFieldShape.Choice, true,
                    [new LookupItem("StraightLine", "Straight line"),
                     new LookupItem("ReducingBalance", "Reducing balance")]),
                new("Annual rate %", "Reducing balance only: the yearly rate, such as 25.",
                    RegisterFieldShape.Text, false),
                new("Credit the addition to",
                    "Where the money came from: accounts payable or a bank account. " +
                    "Leave it empty if a supplier bill already coded to the cost " +
                    "account carries this asset, or the asset would be counted twice.",
                    RegisterFieldShape.Pick, false),
            ],
            RegisterForm.Disposal =>
            [
                new("Asset", "An asset in the register not yet disposed of.",
                    RegisterFieldShape.Choice, true, LiveAssets()),
                new("Disposed on", asDate, RegisterFieldShape.Date, true),
                new("Proceeds", "What it was sold for. Nil for a write-off.",
                    RegisterFieldShape.Money, false),
                new("Proceeds into", "The bank or receivable account the proceeds went to.",
                    RegisterFieldShape.Pick, true),
            ],
            RegisterForm.Prepayment =>
            [
                new("Property", "The property the cost belongs to. Overhead for the office's own.",
                    RegisterFieldShape.Pick, true),
                new("Description", "Building insurance 2026-27, a maintenance contract, a trade licence.",
                    RegisterFieldShape.Text, true),
                new("Amount", "The whole amount paid for the period, before VAT that is recovered.",
                    RegisterFieldShape.Money, true),
                new("Expense account", "Where each month's release goes, such as property insurance.",
                    RegisterFieldShape.Pick, true),
                new("Covers from", asDate, RegisterFieldShape.Date, true),
                new("Covers to", asDate, RegisterFieldShape.Date, true),
                new("Credit the opening entry to",
                    "Where the money came from. Leave it empty if the supplier bill was " +
                    "coded to prepaid expenses: it already carries the prepayment.",
                    RegisterFieldShape.Pick, false),
            ],
            RegisterForm.Advance =>
            [
                new("Customer", "Who paid ahead. A new name is fine.", RegisterFieldShape.Pick, true),
                new("Property", "The property the advance is for.", RegisterFieldShape.Pick, true),
                new("Amount", "What was received.", RegisterFieldShape.Money, true),
                new("Received on", asDate, RegisterFieldShape.Date, true),
                new("Received into", "The bank account the money went to.",
                    RegisterFieldShape.Pick, true),
                new("Note", "Why it was paid ahead, for whoever reads the register next.",
                    RegisterFieldShape.Text, false),
            ],
            RegisterForm.Application =>
            [
                new("Advance", "An advance with money still unapplied.",
                    RegisterFieldShape.Choice, true, OpenAdvances()),
                new("Invoice", "The invoice it settles. It must be the same customer's.",
                    RegisterFieldShape.Pick, true),
                new("Amount", "How much of the advance to apply. No more than the invoice still owes.",
                    RegisterFieldShape.Money, true),
                new("Applied on", $"{asDate} Not before the advance was received.",
                    RegisterFieldShape.Date, true),
            ],
            RegisterForm.Termination =>
            [
                new("Lease", "A lease still running to its contractual end.",
                    RegisterFieldShape.Choice, true, RunningLeases()),
                new("Last day", $"{asDate} The last day the tenancy ran. Every month it ran into is still recognised.",
                    RegisterFieldShape.Date, true),
                new("Contractually due", "The rent the tenant owed for the time they stayed, under the " +
                                          "settlement. Leave it empty for the rent of the months the tenancy " +
                                          "ran into.",
                    RegisterFieldShape.Money, false),
                new("Penalty", "What the tenant pays for ending early, invoiced on the last day. " +
                                "Separate income, never smoothed. Leave it empty if there is none.",
                    RegisterFieldShape.Money, false),
            ],
            RegisterForm.OwnerCollection =>
            [
                new("Property", "The property the rent was collected for. Its owner is owed the money.",
                    RegisterFieldShape.Pick, true),
                new("Amount", "What was collected and is now held for the owner.", RegisterFieldShape.Money, true),
                new("Received on", asDate, RegisterFieldShape.Date, true),
                new("Received into", "The bank account the money went to.", RegisterFieldShape.Pick, true),
                new("Note", "What it was, for the owner statement. Rent collected for owner if empty.",
                    RegisterFieldShape.Text, false),
            ],
            RegisterForm.ManagementFee =>
            [
                new("Fee", "The month's fee before VAT. The VAT is worked out from the management fee code.", RegisterFieldShape.Money, true),
                new("Charged on", $"{asDate} Usually the month end. One fee per month.", RegisterFieldShape.Date, true),
                new("Property", "A property of the owner charged. Its emirate decides where the VAT is declared.",
                    RegisterFieldShape.Pick, true),
            ],
            RegisterForm.OwnerPayment =>
            [
                new("Property", "The property whose owner is paid.", RegisterFieldShape.Pick, true),
                new("Amount", "What was paid over. No more than the owner of that property is owed.",
                    RegisterFieldShape.Money, true),
                new("Paid on", asDate, RegisterFieldShape.Date, true),
                new("Paid from", "The bank account the money left.", RegisterFieldShape.Pick, true),
                new("Note", "What it was, for the owner statement. Paid to owner if empty.",
                    RegisterFieldShape.Text, false),
            ],
            RegisterForm.Allocation =>
            [
                new("Bank account", "The pooled bank account the money is in.", RegisterFieldShape.Pick, true),
                new("Property", "The property the money belongs to.", RegisterFieldShape.Pick, true),
                new("Amount", "How much to allocate. No more than is unallocated on that account.",
                    RegisterFieldShape.Money, true),
                new("Allocated on", $"{asDate} An open month, even when the money arrived in a closed one.",
                    RegisterFieldShape.Date, true),
            ],
            RegisterForm.Amendment =>
            [
                new("Lease", "A lease still running to its contractual end.",
                    RegisterFieldShape.Choice, true, RunningLeases()),
                new("From month", $"{asDate} Any day in the month the new rent starts. No month from it may be " +
                                    "recognised yet.",
                    RegisterFieldShape.Date, true),
                new("New rent steps", "Every month from then to the new end, as months at a monthly rent: " +
                                        "12 at 10,500; 12 at 11,000. A rent-free month is 1 at 0.",
                    RegisterFieldShape.Text, true),
            ],
            _ => throw new ArgumentOutOfRangeException(nameof(form)),
        };
    }

    /// <summary>
    /// What a field opens on: a closed pick its first choice, dates today,
    /// some accounts their usual default, every other field empty.
    /// </summary>
    private string DefaultFor(int index)
    {
        // Shape decides first: Choice, then Date. Only other shapes fall through to the label
        // defaults, which is why Useful life in months opens on 60 and the bank picks on a fixed
        // code. CheckDraft still refuses any such code the entity's chart lacks.
        RegisterField field = Fields[index];
        // Choice fields are closed lists fixed at construction, and their first option is the
        // default, so Method opens on StraightLine.
        if (field.Shape == RegisterFieldShape.Choice)
        {
            IReadOnlyList<LookupItem>? choices = field.Choices;
            // An empty or absent choice list gives an empty value, which Save's required check
            // then refuses.
            return choices is not null && choices.Count > 0 ? choices[0].Code : "";
        }
        if (field.Shape == RegisterFieldShape.Date)
        {
            // Formatted with the invariant culture in DateFormat, the same format Date() passes to
            // DateInput.ParseDate when the value is read back.
            return Today.ToString(DateFormat, CultureInfo.InvariantCulture);
        }
        // The accounts this register opens most often on, where it has one.
        return field.Label switch
        {
            "Credit the addition to" or "Credit the opening entry to" => "2100",
            "Received into" or "Proceeds into" or "Paid from" or "Bank account" => "1100",
            "Expense account" => "5150",
            "Useful life in months" => "60",
            _ => "",
        };
    }

    /// <summary>
    /// Feeds the Disposal form's asset choice. An asset with any recorded disposal is left out,
    /// matched by exact id.
    /// </summary>
    private IReadOnlyList<LookupItem> LiveAssets()
    {
        // Not disposed of, so the asset just sold is not offered again.
        var gone = _books.GetAssetDisposals(EntityId).Select(d => d.AssetId).ToHashSet(StringComparer.Ordinal);
        // Keeps the register's order and shows each asset by its description, with the id as the
        // code BuildDisposal looks up.
        return _books.GetAssets(EntityId).Where(a => !gone.Contains(a.Id))
            .Select(a => new LookupItem(a.Id, a.Description)).ToList();
    }

    /// <summary>Every lease that has not been ended.</summary>
    private IReadOnlyList<LookupItem> RunningLeases() =>
        [.. _books.GetLeases(EntityId).Where(l => l.TerminatedOn is null)
            .Select(ReMasters.ToLease)
            .Select(l => new LookupItem(l.Id, $"{l.Id}, {l.TenantName}, to {l.EndDate:yyyy-MM-dd}"))];

    /// <summary>
    /// Positions are taken as at DateOnly.MaxValue, so every recorded application counts whatever
    /// its date. Only advances with more than zero unapplied are offered, each labelled by
    /// counterparty and what is left.
    /// </summary>
    private IReadOnlyList<LookupItem> OpenAdvances() =>
        [.. AdvanceRegister.Positions(_books, EntityId, DateOnly.MaxValue)
            .Where(p => p.Unapplied.Value > 0)
            .Select(p => new LookupItem(p.Advance.Id,
                $"{p.Advance.Counterparty}, {JournalEntryVm.Money(p.Unapplied)} unapplied"))];

    /// <summary>
    /// The open customer invoices of the whole entity, each by its document
    /// number with its customer and what it still owes.
    /// </summary>
    public static IReadOnlyList<LookupItem> OpenInvoices(BooksFile books, string entityId) =>
        [.. Subledger.OpenItems(books, entityId, SubledgerKind.Receivable, "1200")
            .Where(i => i.Outstanding.Value > 0)
            .Select(i => new LookupItem(i.DocNo, $"{i.Counterparty}, {JournalEntryVm.Money(i.Outstanding)} outstanding"))];

    /// <summary>The trimmed value of the field with this label.</summary>
    private string ValueOf(string label) => Values[Fields.ToList().FindIndex(f => f.Label == label)].Trim();

    /// <summary>
    /// Checks the typed entry and, when it reads as one, writes it and
    /// proposes its journals. Otherwise <see cref="Refusals"/> says why.
    /// </summary>
    public string? Save(ReviewQueue queue)
    {
        // Collects every reason to refuse in one pass, so all of them can be shown together.
        var problems = new List<string>();
        // Every required field must hold something before the entry is read.
        for (int i = 0; i < Fields.Count; i++)
        {
            // A value of spaces counts as empty, which matches ValueOf, since that trims.
            if (Fields[i].Required && Values[i].Trim().Length == 0)
            {
                problems.Add($"{Fields[i].Label} is required.");
            }
        }
        // Nothing is parsed while a required field is empty, so a missing date is never also
        // reported as not a date.
        if (problems.Count > 0)
        {
            Refusals = problems;
            return null;
        }

        // A PostingException raised anywhere in this block, whether in building, writing or
        // enqueueing, becomes the only refusal. Other exceptions go to the caller.
        try
        {
            (string message, IReadOnlyList<JournalDraft> drafts, Action? write) = Form switch
            {
                RegisterForm.Asset       => BuildAsset(problems),
                RegisterForm.Disposal    => BuildDisposal(problems),
                RegisterForm.Prepayment  => BuildPrepayment(problems),
                RegisterForm.Advance     => BuildAdvance(problems),
                RegisterForm.Termination => BuildTermination(problems),
                RegisterForm.OwnerCollection or RegisterForm.OwnerPayment => BuildOwnerMove(problems, queue),
                RegisterForm.ManagementFee => BuildManagementFee(problems, queue),
                RegisterForm.Allocation  => BuildAllocation(problems, queue),
                RegisterForm.Amendment   => BuildAmendment(problems, queue),
                _                        => BuildApplication(problems),
            };
            // Drafts are checked only when the Build method refused nothing, and a Build refusal
            // always returns no drafts.
            if (problems.Count == 0)
            {
                foreach (JournalDraft draft in drafts)
                {
                    CheckDraft(draft, problems);
                }
                // write is null only on the refusal paths. The owner moves, the fee and the
                // allocation return an empty action, so their drafts are still enqueued, and an
                // amendment returns no drafts but still writes.
                if (problems.Count == 0 && write is not null)
                {
                    // The register is written before its journals are proposed.
                    write();
                    foreach (JournalDraft draft in drafts)
                    {
                        // Drafts are enqueued in the order the Build method listed them.
                        queue.Enqueue(draft);
                    }
                    // Clearing the refusals marks the entry as saved, and the returned message is
                    // the confirmation to show.
                    Refusals = [];
                    return message;
                }
            }
            // Reached with the reasons from the Build method or CheckDraft. A null return tells
            // the caller nothing was written.
            Refusals = problems;
            return null;
        }
        catch (PostingException ex)
        {
            // The exception's message is shown as it reads and replaces any reasons gathered so
            // far.
            Refusals = [ex.Message];
            return null;
        }
    }

    /// <summary>
    /// A draft the queue would only refuse is checked here first, so a fixable
    /// thing is said in words: an account that is not in the chart, and a
    /// month that has been closed.
    /// </summary>
    private void CheckDraft(JournalDraft d, List<string> problems)
    {
        // Every line is checked on its own, so a draft naming the same missing code on two lines
        // reports it twice.
        foreach (LineDraft line in d.Lines)
        {
            if (_books.GetAccount(EntityId, line.AccountCode) is null)
            {
                problems.Add($"There is no account {line.AccountCode} in your chart. " +
                             "Add it under Master data, or pick another.");
            }
        }
        // Only the posting date's period is tested. Each draft is checked separately, so a save
        // with two drafts can be refused for either one's month.
        string period = PostingEngine.PeriodKeyOf(d.PostingDate);
        if (_books.IsPeriodLocked(EntityId, period))
        {
            // The closed-month wording is PostingEngine's rather than this page's own.
            problems.Add(PostingEngine.ClosedMonthRefusal(_books, EntityId, period));
        }
    }

    /// <summary>
    /// The date a field reads as, parsed in the session's format; a date that
    /// will not read is added to the problems.
    /// </summary>
    private DateOnly? Date(string label, List<string> problems)
    {
        // Every date field is required, so by the time Save's Build methods call this, the text is
        // never empty. A null is passed with the session format.
        DateOnly? parsed = DateInput.ParseDate(ValueOf(label), DateFormat, null);
        if (parsed is null)
        {
            // Quotes the trimmed text so the user sees what failed, and names the format, such as
            // yyyy-mm-dd.
            problems.Add($"{label}: \"{ValueOf(label)}\" is not a date. Write it as {DateFormat.ToLowerInvariant()}.");
        }
        // Callers go on after a null so that more problems surface in one save, and they
        // dereference the date only once problems is empty.
        return parsed;
    }

    /// <summary>
    /// Reads with JournalEntryVm.ParseAmount, the same reader RentSteps uses for rents.
    /// </summary>
    private Fils Amount(string label, List<string> problems, bool positive = true)
    {
        if (JournalEntryVm.ParseAmount(ValueOf(label)) is not Fils amount)
        {
            problems.Add($"{label}: \"{ValueOf(label)}\" is not an amount.");
            // An amount that does not read returns zero after its problem is recorded. Every Build
            // method checks problems before it uses the value.
            return Fils.Zero;
        }
        // With positive set, zero is refused as well as anything below it. Residual value,
        // proceeds, the amount due and the penalty pass false so that nil is accepted.
        if (positive && amount.Value <= 0)
        {
            problems.Add($"{label} must be more than nil.");
        }
        return amount;
    }

    /// <summary>
    /// The one property, or Overhead. A register entry's property is checked
    /// here, or a typo would live in the file.
    /// </summary>
    private string Property(List<string> problems)
    {
        // The Overhead sentinel passes without a lookup. Any other code must be a property the
        // books hold.
        string propertyId = ValueOf("Property");
        if (propertyId != "__OVERHEAD__" && _books.GetProperty(propertyId) is null)
        {
            problems.Add($"There is no property {propertyId} in these books.");
        }

        // The id is returned even when it is refused, so callers can keep collecting problems.
        // They use it only once problems is empty.
        return propertyId;
    }

    /// <summary>
    /// The id a register entry takes, one greater than the highest of its
    /// prefix among those taken.
    /// </summary>
    internal static string NextId(string prefix, IEnumerable<string> taken)
    {
        // Only ids of the form prefix, dash, digits count, and the dash keeps other prefixes out.
        // A suffix that is not all digits counts as 0.
        IEnumerable<int> used = taken.Where(t => t.StartsWith(prefix + "-", StringComparison.Ordinal))
                                     .Select(t => int.TryParse(t.AsSpan(prefix.Length + 1),
                                         NumberStyles.None, CultureInfo.InvariantCulture, out int n) ? n : 0);
        // One above the highest, padded to four digits. With FA-0003 and FA-0010 taken the next is
        // FA-0011; with none taken it is FA-0001; past 9999 it grows to FA-10000. Gaps are never
        // reused.
        return $"{prefix}-{used.DefaultIfEmpty(0).Max() + 1:D4}";
    }

    /// <summary>
    /// Each Build method returns the confirmation message, the drafts to enqueue and the register
    /// write. On a refusal it adds to problems and returns an empty message, no drafts and a null
    /// write.
    /// </summary>
    private (string, IReadOnlyList<JournalDraft>, Action?) BuildAsset(List<string> problems)
    {
        (string label, string costAccount, string accumulatedAccount, AssetKind kind) =
            Categories.FirstOrDefault(c => c.Cost == ValueOf("Category"));
        // No row matched, so FirstOrDefault gave the default tuple, whose label is null.
        if (label is null)
        {
            problems.Add("Pick a category.");
            return ("", [], null);
        }

        string propertyId = Property(problems);
        Fils cost = Amount("Cost", problems);
        Fils residual = Amount("Residual value", problems, positive: false);
        DateOnly? inService = Date("Brought into use", problems);
        if (!int.TryParse(ValueOf("Useful life in months"), NumberStyles.None, CultureInfo.InvariantCulture,
                out int life))
        {
            problems.Add("Useful life in months is a whole number of months, such as 60.");
        }
        // Land is told apart by its cost account, since both investment property categories share
        // one accumulated account.
        bool isLand = costAccount == "1950";
        // Land must carry a life of exactly 0, so it is never charged.
        if (isLand && life != 0)
        {
            problems.Add("Land is not depreciated: give it a useful life of 0.");
        }
        // Checked only when nothing else has failed: a life that did not parse is left at 0 and
        // would otherwise draw this message as well.
        if (!isLand && life == 0 && problems.Count == 0)
        {
            problems.Add("A useful life of 0 means never depreciated, which is land. "
                       + "Give the asset its life in months.");
        }
        // The Method value is a choice code, StraightLine or ReducingBalance, which matches the
        // enum by name.
        DepreciationMethod method = Enum.Parse<DepreciationMethod>(ValueOf("Method"));
        // Straight line keeps a rate of 0, and any typed Annual rate % is then ignored.
        int rateBps = 0;
        if (method == DepreciationMethod.ReducingBalance)
        {
            // Reads a plain number with an optional decimal point and no sign or grouping. The
            // rate must be above 0 and at most 100.
            if (!decimal.TryParse(ValueOf("Annual rate %"), NumberStyles.AllowDecimalPoint,
                    CultureInfo.InvariantCulture, out decimal percent) || percent <= 0 || percent > 100)
            {
                problems.Add("Reducing balance needs its annual rate, such as 25.");
            }
            else
            {
                // Percent to basis points, rounded: 25 gives 2500, 12.5 gives 1250, 33.333 gives
                // 3333.
                rateBps = (int)decimal.Round(percent * 100);
            }
        }
        if (problems.Count > 0)
        {
            return ("", [], null);
        }

        // Tangible assets are numbered under FA and intangible ones under IA, each sequence
        // counting only its own prefix among the entity's assets.
        string assetId = NextId(kind == AssetKind.Tangible ? "FA" : "IA", _books.GetAssets(EntityId).Select(a => a.Id));
        // The charge account follows the kind, not the category, so every tangible category
        // charges to one account.
        string chargeAccount = kind == AssetKind.Tangible ? "5500" : "5510";
        // inService has a value here: Date() would have added a problem otherwise, and problems
        // was empty.
        var asset = new Asset(assetId, EntityId, propertyId, ValueOf("Description"), kind,
            costAccount, accumulatedAccount, chargeAccount, cost, residual,
            inService!.Value, life, method, rateBps);

        string credit = ValueOf("Credit the addition to");
        // An empty credit means a supplier bill already carries the cost. No acquisition journal
        // is drafted, but the asset is still written to the register.
        IReadOnlyList<JournalDraft> draft = credit.Length == 0
            ? []
            : [AssetRules.Acquire(asset, credit, asset.InServiceDate)];
        // The monthly-charge sentence is added only for a positive life, so land's confirmation
        // leaves it out.
        return ((credit.Length == 0
                ? $"Asset {assetId} added to the register; no addition was proposed, as its supplier bill carries it."
                : $"Asset {assetId} added to the register, and its addition went to the review queue.")
                  + (life > 0 ? " Its monthly charge is proposed under Monthly runs as each month ends." : ""),
            draft, () => _books.AddAsset(asset));
    }

    private (string, IReadOnlyList<JournalDraft>, Action?) BuildDisposal(List<string> problems)
    {
        // Looks up among all the entity's assets by exact id; the choice list has already left
        // disposed ones out.
        Asset? asset = _books.GetAssets(EntityId).FirstOrDefault(a => a.Id == ValueOf("Asset"));
        if (asset is null)
        {
            problems.Add("Pick the asset to dispose of.");
            return ("", [], null);
        }

        DateOnly? disposedOn = Date("Disposed on", problems);
        // Proceeds may be nil for a write-off.
        Fils proceeds = Amount("Proceeds", problems, positive: false);
        if (problems.Count > 0)
        {
            return ("", [], null);
        }

        var disposal = new AssetDisposal(asset.Id, disposedOn!.Value, proceeds);
        // The proceeds account comes straight from the pick. 4720 and 5990 are passed to the rule
        // as fixed accounts alongside the asset's own.
        JournalDraft draft = AssetRules.Dispose(asset, disposal, ValueOf("Proceeds into"), "4720", "5990");
        // The stop month shown is the disposal date's, in year-month form.
        return ($"The disposal of {asset.Id} is recorded and its journal went to the review queue. "
                + $"Depreciation stops at {disposedOn:yyyy-MM}.",
            [draft], () => _books.AddAssetDisposal(EntityId, disposal));
    }

    private (string, IReadOnlyList<JournalDraft>, Action?) BuildPrepayment(List<string> problems)
    {
        string propertyId = Property(problems);
        Fils amount = Amount("Amount", problems);
        DateOnly? from = Date("Covers from", problems);
        DateOnly? to = Date("Covers to", problems);
        // Compared only when both dates read. A cover where from equals to is allowed.
        if (from is not null && to is not null && to < from)
        {
            problems.Add("Covers to is before covers from.");
        }
        string expenseAccount = ValueOf("Expense account");
        if (expenseAccount.Length > 0 && _books.GetAccount(EntityId, expenseAccount) is null)
        {
            // Caught here rather than after saving: each monthly release
            // against an account that does not exist could not post.
            problems.Add(NoSuchExpenseAccount(expenseAccount));
        }
        if (problems.Count > 0)
        {
            return ("", [], null);
        }

        // Ids run from PP-0001 upward across this entity's prepayments.
        string id = NextId("PP", _books.GetPrepayments(EntityId).Select(a => a.Id));
        // The prepayment account is fixed at 1230, and the last argument is the first day of
        // Today's month, not of Covers from.
        var prepayment = new Prepayment(id, EntityId, propertyId, ValueOf("Description"), amount,
            "1230", ValueOf("Expense account"), from!.Value, to!.Value, new DateOnly(Today.Year, Today.Month, 1));

        // As with assets, an empty credit writes the prepayment without an opening entry. When a
        // credit is given, the opening entry is dated Today.
        string credit = ValueOf("Credit the opening entry to");
        IReadOnlyList<JournalDraft> drafts = credit.Length == 0
            ? []
            : [PrepaymentRules.Recognise(prepayment, credit, Today)];
        return ((credit.Length == 0
                ? $"Prepayment {id} added to the register; no opening entry was proposed, as its bill carries it."
                : $"Prepayment {id} added to the register, and its opening entry went to the review queue.")
              + " Each month's release is proposed under Monthly runs as the month ends.",
            drafts, () => _books.AddPrepayment(prepayment));
    }

    /// <summary>The refusal for an expense account that is not in the chart.</summary>
    internal static string NoSuchExpenseAccount(string code) =>
        $"Expense account: there is no account {code} in your chart, so its " +
        "monthly releases could not post. Pick one from the list, or add it " +
        "under Master data first.";

    private (string, IReadOnlyList<JournalDraft>, Action?) BuildAdvance(List<string> problems)
    {
        // The Customer pick is open, so its trimmed text is stored as typed as the advance's
        // counterparty, with no lookup.
        string propertyId = Property(problems);
        Fils amount = Amount("Amount", problems);
        DateOnly? receivedOn = Date("Received on", problems);
        if (problems.Count > 0)
        {
            return ("", [], null);
        }

        string id = NextId("ADV", _books.GetAdvances(EntityId).Select(a => a.Id));
        // The advance is recorded against the fixed account 2210, with the trimmed note.
        var advance = new Advance(id, EntityId, propertyId, ValueOf("Customer"), amount, receivedOn!.Value,
            "2210", ValueOf("Note"));
        // Receive is given the picked bank account and the received date.
        return ($"Advance {id} from {advance.Counterparty} added to the register, and its receipt went to the review queue.",
            [AdvanceRules.Receive(advance, ValueOf("Received into"), receivedOn!.Value)],
            () => _books.AddAdvance(advance));
    }

    private (string, IReadOnlyList<JournalDraft>, Action?) BuildApplication(List<string> problems)
    {
        // The advance is matched by exact id from the closed choice.
        if (_books.GetAdvances(EntityId).FirstOrDefault(a => a.Id == ValueOf("Advance")) is not { } advance)
        {
            problems.Add("Pick the advance to apply.");
            return ("", [], null);
        }
        // The outstanding is the invoice's as the sales ledger reads it, so an
        // application never asks for more than the invoice still owes.
        OpenItem? invoice = Subledger.OpenItems(
                _books, EntityId, SubledgerKind.Receivable, "1200")
            .FirstOrDefault(i => string.Equals(i.DocNo, ValueOf("Invoice"), StringComparison.OrdinalIgnoreCase));
        // Invoices are matched case-insensitively against the receivable open items read on 1200,
        // so inv-12 finds INV-12.
        if (invoice is null)
        {
            problems.Add($"There is no open invoice {ValueOf("Invoice")}.");
            return ("", [], null);
        }
        Fils amount = Amount("Amount", problems);
        DateOnly? appliedOn = Date("Applied on", problems);
        if (problems.Count > 0)
        {
            return ("", [], null);
        }

        // The refusal acceptance tells a blocked application with, so the page
        // says it instead of showing the queue nothing because it never was.
        if (AdvanceRegister.RefusalFor(_books, advance, invoice.DocNo, amount,
                appliedOn!.Value, invoice.Outstanding, invoice.Counterparty) is { } reason)
        {
            // The rule's reason is shown exactly as the rule words it.
            problems.Add(reason);
            return ("", [], null);
        }

        // The application takes the next APP id and stores the ledger's document number rather
        // than the typed text, so its case follows the ledger.
        var application = new AdvanceApplication(NextId("APP",
            _books.GetAdvanceApplications(EntityId).Select(a => a.Id)), EntityId, advance.Id,
            invoice.DocNo, amount, appliedOn!.Value);
        return ($"{JournalEntryVm.Money(amount)} of advance {advance.Id} applied to {invoice.DocNo}, " +
                "and its journal went to the review queue.",
            [AdvanceRules.Apply(advance, application, "1200")],
            () => _books.AddAdvanceApplication(application));
    }

    private (string, IReadOnlyList<JournalDraft>, Action?) BuildTermination(List<string> problems)
    {
        // Only a lease master the books hold is accepted. Its conversion to Lease supplies what
        // the termination rules read.
        if (_books.GetLeases(EntityId).FirstOrDefault(l => l.Id == ValueOf("Lease")) is not { } master)
        {
            problems.Add("Pick the lease that ended.");
            return ("", [], null);
        }
        Lease lease = ReMasters.ToLease(master);

        DateOnly? last = Date("Last day", problems);
        // Left empty, the amount due stays null and is later filled with CashRentRunTo for the
        // last day. When typed, nil is allowed.
        Fils? due = ValueOf("Contractually due").Length == 0 ? null : Amount("Contractually due", problems, positive: false);
        // An empty penalty is zero, and only a penalty above zero is resolved and drafted.
        Fils penaltyAmount = ValueOf("Penalty").Length == 0 ? Fils.Zero : Amount("Penalty", problems, positive: false);
        if (problems.Count > 0)
        {
            return ("", [], null);
        }

        // The number of recognition journals already standing for this lease, 0 when there are
        // none, lets the rule weigh the last day against what is already recognised.
        int recognised = _books.StandingJournalsBySource("rent_recognition").GetValueOrDefault(lease.Id);
        if (LeaseTermination.RefusalFor(lease, last!.Value, recognised) is { } reason)
        {
            problems.Add(reason);
            return ("", [], null);
        }

        ChargeTerms? penalty = null;
        if (penaltyAmount.Value > 0)
        {
            // The penalty's terms need the lease's property, so a lease whose property the books
            // lack is refused here.
            if (_books.GetProperty(lease.PropertyId) is not { } penaltyProperty)
            {
                problems.Add($"There is no property {lease.PropertyId} in these books.");
                return ("", [], null);
            }
            // Resolved as a penalty charge dated the last day.
            penalty = ChargeResolver.Resolve(_books, EntityId, "penalty", penaltyAmount, last!.Value, penaltyProperty);
        }

        Fils cashDue = due ?? LeaseTermination.CashRentRunTo(lease, last!.Value);
        IReadOnlyList<JournalDraft> drafts = LeaseTermination.Proposals(lease, last!.Value, cashDue, penalty);
        // The message follows the draft count. None means nothing was queued; one without a
        // penalty is the true-up; one with a penalty is the penalty alone; two are both. The write
        // records the last day.
        return (($"Lease {lease.Id} ends on {last.Value:yyyy-MM-dd}; months after it are no longer recognised.") +
                (drafts.Count == 0 ? " Its recognised rent already equals what was due, so nothing went to the review queue."
                 : drafts.Count == 1 && penalty is null ? " Its true-up went to the review queue."
                 : drafts.Count == 1 ? " Its penalty went to the review queue; no true-up was needed."
                 : " Its true-up and its penalty went to the review queue."),
            drafts, () => _books.SetLeaseTermination(EntityId, lease.Id, last.Value));
    }

    private (string, IReadOnlyList<JournalDraft>, Action?) BuildAmendment(List<string> problems, ReviewQueue queue)
    {
        if (_books.GetLeases(EntityId).FirstOrDefault(l => l.Id == ValueOf("Lease")) is not { } master)
        {
            problems.Add("Pick the lease to amend.");
            return ("", [], null);
        }
        // The master is converted so the amendment rules see the lease's start month and segments.
        Lease lease = ReMasters.ToLease(master);

        DateOnly? from = Date("From month", problems);
        // RentSteps reports its own problems, so both the date and the steps are read before
        // either is acted on.
        IReadOnlyList<RentSegment> steps = RentSteps(ValueOf("New rent steps"), problems);
        if (problems.Count > 0)
        {
            return ("", [], null);
        }

        // The from date becomes a month index counted from the lease's start month, and fromMonth
        // below turns it back into a month.
        int fromIndex = LeaseAmendments.IndexOf(lease, from!.Value);
        int recognised = _books.StandingJournalsBySource("rent_recognition").GetValueOrDefault(lease.Id);
        // The earliest queued recognition at or after the amendment month, or null when there is
        // none. Casting to int? makes Min return null on an empty sequence instead of throwing.
        int? pendingAt = WaitingIndices(queue, lease.Id).Where(i => i >= fromIndex).Cast<int?>().Min();
        if (LeaseAmendments.RefusalFor(lease, fromIndex, recognised, pendingAt) is { } reason)
        {
            problems.Add(reason);
            return ("", [], null);
        }

        IReadOnlyList<RentSegment> amended = LeaseAmendments.Amended(lease, fromIndex, steps);
        // The preview records the amendment with the segments it replaces, then swaps in the
        // amended ones, so EndDate and TotalMonths in the message show the lease as it will run.
        Lease preview = lease with { Amendments = [.. lease.Amendments ?? Array.Empty<LeaseAmendment>(), new LeaseAmendment(fromIndex, lease.Segments)], Segments = amended };
        // Run over the preview and its result not kept. A PostingException from it becomes a
        // refusal in Save before anything is written.
        StraightLineEngine.Generate(preview);
        DateOnly fromMonth = lease.StartMonth.AddMonths(fromIndex);
        // No drafts are returned. The write stores the amendment as plain month-and-rent segments
        // from the from index.
        return ($"Lease {lease.Id} is amended from {fromMonth:yyyy-MM} and now runs to " +
                $"{preview.EndDate:yyyy-MM-dd}, {preview.TotalMonths} months. " +
                "Its rent from that month is straight-lined again; each month is proposed under Monthly runs as it ends.",
            [],
            () => _books.AmendLease(EntityId, lease.Id, fromIndex,
                [.. amended.Select(s => new LeaseSegment(s.Months, s.MonthlyCashRent))]));
    }

    /// <summary>
    /// The new steps, each a month count (a number, the word months optional),
    /// then "at" and the monthly rent.
    /// </summary>
    internal static IReadOnlyList<RentSegment> RentSteps(string typed, List<string> problems)
    {
        var steps = new List<RentSegment>();
        // Split on semicolons and new lines, not commas, so an amount such as 10,500 stays whole.
        // Blank parts are dropped.
        foreach (string part in typed.Split([';', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // The first " at " with a space on each side, in any case, splits the count from the
            // rent.
            int at = part.IndexOf(" at ", StringComparison.OrdinalIgnoreCase);
            string months = at < 0 ? "" : part[..at].Trim();
            // An optional trailing months or month after the count is stripped, so "12 months at
            // 11,000" reads as 12 at 11,000.
            if (months.EndsWith("months", StringComparison.OrdinalIgnoreCase)) months = months[..^6].Trim();
            else if (months.EndsWith("month", StringComparison.OrdinalIgnoreCase)) months = months[..^5].Trim();
            // The count must be a positive whole number with no sign. A rent of 0 is a rent-free
            // month, and only a negative rent is refused.
            if (at < 0 || !int.TryParse(months, NumberStyles.None, CultureInfo.InvariantCulture, out int count) || count <= 0
                || JournalEntryVm.ParseAmount(part[(at + 4)..].Trim()) is not Fils rent || rent.Value < 0)
            {
                problems.Add($"New rent steps: \"{part}\" is not months at a rent. Write it as 12 at 10,500.");
                // A bad part is reported and skipped, so the remaining parts are still checked.
                continue;
            }
            steps.Add(new RentSegment(count, rent));
        }
        // The empty-list message appears only when no other problem was reported, whether from a
        // bad part or from earlier fields.
        if (steps.Count == 0 && problems.Count == 0)
        {
            problems.Add("New rent steps: give at least one, such as 12 at 10,500.");
        }
        return steps;
    }

    /// <summary>
    /// The month indices of a lease's recognition rows waiting in the queue,
    /// for an amendment to check against.
    /// </summary>
    private IEnumerable<int> WaitingIndices(ReviewQueue queue, string leaseId)
    {
        // Only the pending items of this page's entity are scanned.
        foreach (ReviewItem item in queue.Pending(EntityId))
        {
            // Both recognition prefixes are tried. The trailing dash keeps lease L7 from matching
            // rows of lease L71.
            foreach (string prefix in new[] { "REC-" + leaseId + "-", "SL-" + leaseId + "-" })
            {
                if (item.Draft.DocNo.StartsWith(prefix, StringComparison.Ordinal)
                    && int.TryParse(item.Draft.DocNo.AsSpan(prefix.Length), NumberStyles.None,
                        CultureInfo.InvariantCulture, out int i))
                {
                    // REC-L7-14 yields 14. A suffix with anything but digits is skipped.
                    yield return i;
                }
            }
        }
    }

    /// <summary>Every document number already in the books or proposed in the queue.</summary>
    private HashSet<string> TakenDocNos(ReviewQueue queue)
    {
        // Starts from the first item of every journal source in the books, taken as its document
        // number.
        var taken = _books.GetJournalSources().Select(j => j.Item1).ToHashSet(StringComparer.Ordinal);
        foreach (ReviewItem pending in queue.Pending(EntityId))
        {
            // Pending numbers are added so that NextId never reuses one already proposed.
            taken.Add(pending.Draft.DocNo);
        }
        return taken;
    }

    /// <summary>
    /// What the owner of a property is owed in the books, less payments to
    /// them waiting in the queue: the most one more payment may pay.
    /// </summary>
    internal static Fils OwedToOwner(BooksFile books, ReviewQueue queue, string entityId, string propertyId)
    {
        // Credits less debits on this entity's 2500 lines tagged with the property, so collections
        // raise it and posted payments lower it.
        Fils inBooks = books.GetAllPostedLines()
            .Where(l => l.EntityId == entityId && l.AccountCode == "2500" && l.PropertyId == propertyId)
            .Aggregate(Fils.Zero, (a, l) => a + l.Credit - l.Debit);
        // Only the debits of queued owner_payment drafts on that property are taken off. Queued
        // collections are not added, so pending receipts do not raise the limit.
        Fils pending = queue.Pending(entityId)
            .Where(i => i.Draft.SourceType == "owner_payment")
            .SelectMany(i => i.Draft.Lines)
            .Where(l => l.AccountCode == "2500" && l.PropertyId == propertyId)
            .Aggregate(Fils.Zero, (a, l) => a + l.Debit);
        // Example: 5,000 credited and 1,000 debited in the books, with 1,500 queued for payment,
        // leaves 2,500 that may be paid.
        return inBooks - pending;
    }

    private (string, IReadOnlyList<JournalDraft>, Action?) BuildOwnerMove(List<string> problems, ReviewQueue queue)
    {
        // Collection and payment share their fields apart from the date and bank labels, which
        // this flag picks.
        bool paid = Form == RegisterForm.OwnerPayment;
        string propertyId = Property(problems);
        Fils amount = Amount("Amount", problems);
        DateOnly? on = Date(paid ? "Paid on" : "Received on", problems);
        if (problems.Count > 0)
        {
            return ("", [], null);
        }
        string bank = ValueOf(paid ? "Paid from" : "Received into");
        if (paid)
        {
            // Only payments are capped, and paying exactly what is owed is allowed.
            Fils owed = OwedToOwner(_books, queue, EntityId, propertyId);
            if (amount.Value > owed.Value)
            {
                problems.Add($"The owner of {propertyId} is owed {JournalEntryVm.Money(owed)}, counting " +
                             "payments waiting in the review queue, so this would pay more than they are owed.");
                return ("", [], null);
            }
        }
        // The document number is the next free one against the file and the
        // queue both, so it never collides with one already proposed.
        string docNo = NextId(paid ? "OP" : "OC", TakenDocNos(queue));
        JournalDraft draft = paid
            ? PostingRules.OwnerPayment(EntityId, docNo, propertyId, bank, amount, on!.Value, ValueOf("Note"))
            : PostingRules.OwnerCollection(EntityId, docNo, propertyId, bank, amount, on!.Value, ValueOf("Note"));
        // The write is an empty action, since nothing goes to a register, yet being non-null it
        // lets Save enqueue the draft.
        return ((paid
                ? $"Payment {docNo} of {JournalEntryVm.Money(amount)} to the owner of {propertyId} went to the review queue."
                : $"Collection {docNo} of {JournalEntryVm.Money(amount)} for the owner of {propertyId} went to the review queue."),
            [draft],
            () => { });
    }

    private (string, IReadOnlyList<JournalDraft>, Action?) BuildManagementFee(List<string> problems, ReviewQueue queue)
    {
        Fils fee = Amount("Fee", problems);
        DateOnly? on = Date("Charged on", problems);
        // The property is read directly rather than through Property(), so Overhead is refused
        // here as no property.
        Property? property = _books.GetProperty(ValueOf("Property"));
        if (property is null)
        {
            problems.Add($"There is no property {ValueOf("Property")} in these books.");
        }
        if (problems.Count > 0)
        {
            return ("", [], null);
        }

        // Resolved as a management_fee charge on the chosen property and date. It carries the
        // gross amount used in the message.
        ChargeTerms charge = ChargeResolver.Resolve(_books, EntityId,
            "management_fee", fee, on!.Value, property!);
        JournalDraft draft = PostingRules.ManagementFee(EntityId, charge, on!.Value);
        // The rule fixes the document number, so a number already posted or queued refuses the
        // save. This is what keeps the fee to one per month.
        if (TakenDocNos(queue).Contains(draft.DocNo))
        {
            problems.Add($"The management fee for {on.Value:yyyy-MM} ({draft.DocNo}) is already in the books or the review queue.");
            return ("", [], null);
        }
        return ($"The management fee {draft.DocNo}, {JournalEntryVm.Money(charge.Gross)} with VAT, went to the review queue.",
            [draft],
            () => { });
    }

    /// <summary>
    /// What sits unallocated on a pooled bank account, counting allocations
    /// waiting in the queue: the most one more may allocate.
    /// </summary>
    internal static Fils UnallocatedOn(BooksFile books, ReviewQueue queue, string entityId, string bankAccount)
    {
        // Debits less credits on the bank account's lines tagged unallocated. A positive pool is
        // money in still waiting; a negative one is money out.
        Fils inBooks = books.GetAllPostedLines()
            .Where(l => l.EntityId == entityId && l.AccountCode == bankAccount && l.PropertyId == "__UNALLOCATED__")
            .Aggregate(Fils.Zero, (a, l) => a + l.Debit - l.Credit);
        // Queued allocations are added with the same sign, since their lines already move the
        // pool.
        Fils queued = queue.Pending(entityId)
            .Where(i => i.Draft.SourceType == "allocation")
            .SelectMany(i => i.Draft.Lines)
            .Where(l => l.AccountCode == bankAccount && l.PropertyId == "__UNALLOCATED__")
            .Aggregate(Fils.Zero, (a, l) => a + l.Debit - l.Credit);
        return inBooks + queued;
    }

    private (string, IReadOnlyList<JournalDraft>, Action?) BuildAllocation(List<string> problems, ReviewQueue queue)
    {
        string bank = ValueOf("Bank account");
        string propertyId = Property(problems);
        Fils amount = Amount("Amount", problems);
        DateOnly? on = Date("Allocated on", problems);
        // Overhead passes Property() but is refused here.
        if (propertyId == "__OVERHEAD__")
        {
            problems.Add("Pooled money is allocated to a property, not to Overhead.");
        }
        if (problems.Count > 0)
        {
            return ("", [], null);
        }
        Fils pool = UnallocatedOn(_books, queue, EntityId, bank);
        // Refused when the pool is zero or smaller in size than the amount. The pool's sign only
        // sets the direction.
        if (pool.IsZero || Math.Abs(pool.Value) < amount.Value)
        {
            problems.Add($"{JournalEntryVm.Money(new Fils(Math.Abs(pool.Value)))} is unallocated on {bank}, counting allocations " +
                         "waiting in the review queue, so this would allocate more than is there.");
            return ("", [], null);
        }

        // Money in moves unallocated down and the property's up; money out the
        // reverse: one account each way, so the bank balance itself is unmoved.
        bool inward = pool.Value > 0;
        // ALLOC numbers are checked against the books and the queue together.
        string docNo = NextId("ALLOC", TakenDocNos(queue));
        // Example, pool +3,000 and amount 1,000: debit the bank tagged to the property and credit
        // it tagged unallocated, so the pool reads 2,000 with this queued. A pool of −500 swaps
        // the tags and brings it to 0.
        var draft = new JournalDraft(docNo, on!.Value, on.Value, "allocation", null,
            "Allocate pooled money",
            [new(EntityId, bank, inward ? propertyId : "__UNALLOCATED__", amount, Fils.Zero,
                 inward ? "Allocate to " + propertyId : "Clear unallocated"),
             new(EntityId, bank, inward ? "__UNALLOCATED__" : propertyId, Fils.Zero, amount,
                 inward ? "Clear unallocated" : "Allocate to " + propertyId)]);
        // Like the owner moves, nothing goes to a register; the empty write only lets Save enqueue
        // the draft.
        return ($"Allocation {docNo} of {JournalEntryVm.Money(amount)} on {bank} to {propertyId} went to the review queue.",
            [draft], () => { });
    }
}
