using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using GardeLia.Kernel;

namespace GardeLia.Shell;

/// <summary>
/// The Review queue: everything documents have proposed, waiting for a human.
/// Accept posts the entry through the engine; Reject keeps the document with a
/// reason. Nothing here writes to the ledger itself.
/// </summary>
public sealed partial class ReviewQueueVm : ObservableObject
{
    /// <summary>
    /// Pending is read with this id, and a null id means the queue shows whichever entities Pending
    /// returns.
    /// </summary>
    private readonly ReviewQueue _queue;
    private readonly string? _entityId;

    public ObservableCollection<ReviewItemVm> Items { get; } = new();

    /// <summary>VAT per output rate over the queued VAT lines (account 2300).</summary>
    public IReadOnlyList<VatRateTotal> VatByRate { get; private set; } = Array.Empty<VatRateTotal>();

    [ObservableProperty] private int _pendingCount;
    [ObservableProperty] private string _pendingTotalText = "";
    [ObservableProperty] private string? _lastMessage;
    [ObservableProperty] private int _tickedCount;

    /// <summary>
    /// Account names per entity, from code to English name. Filled lazily by AccountNames and
    /// emptied on every Refresh, so renamed accounts show after the next refresh.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyDictionary<string, string>> _names = new();

    public ReviewQueueVm(ReviewQueue queue, string? entityId = null)
    {
        _queue = queue;
        _entityId = entityId;
        Refresh();
    }

    /// <summary>The section the user was on when this queue opened.</summary>
    public Section From { get; init; }

    /// <summary>The label of the section the queue was opened from; "Home" when
    /// no section matches.</summary>
    public string FromLabel => LabelOf(From);

    /// <summary>
    /// FirstOrDefault gives null when no section matches From, and "Home" covers that case.
    /// </summary>
    public static string LabelOf(Section from)
        => ShellVm.AllSections.FirstOrDefault(s => s.Section == from)?.Label ?? "Home";

    /// <summary>Spoken once, near the head: which road the user took in.</summary>
    public string OpenedFromLine => OpenedFrom(From);

    /// <summary>Which road opened the queue, in the words of the control that
    /// was pressed: the lease accounting run on Leases or Monthly runs, or the
    /// flagged line on Home.</summary>
    public static string OpenedFrom(Section from)
    {
        // Only Leases and Monthly runs get the lease-run wording; every other section, Home
        // included, gets the flagged-line wording.
        if (from == Section.Leases || from == Section.MonthlyRuns)
            return $"You opened this from \"Open the review queue\" under " +
                   $"Run lease accounting on {LabelOf(from)}.";
        return "You opened this from the \"flagged for review\" line on Home.";
    }

    /// <summary>
    /// Every document the user has ticked, by its document number. Empty when
    /// nothing is ticked.
    /// </summary>
    public IReadOnlyList<string> TickedDocs
    {
        get
        {
            // A fresh list on every read, so a caller's copy does not change when ticks change
            // later.
            var docs = new List<string>();
            docs.AddRange(Items.Where(i => i.IsTicked).Select(i => i.Doc));
            return docs;
        }
    }

    /// <summary>
    /// The assignment expression stores the names and returns them, so each entity's accounts are
    /// read from the books once per refresh.
    /// </summary>
    private IReadOnlyDictionary<string, string> AccountNames(string entityId)
        => _names.TryGetValue(entityId, out var n)
            ? n
            : _names[entityId] = _queue.Books.GetAccounts(entityId)
                .ToDictionary(a => a.Code, a => a.NameEn, StringComparer.Ordinal);

    public void Refresh()
    {
        // Rows are rebuilt from scratch, so ticks never survive a refresh; TickedCount is reset to
        // match further down.
        Items.Clear();
        _names.Clear();
        var all = _queue.Pending(_entityId);
        var books = _queue.Books;
        // With no entity set, the first line of the first pending draft picks the entity for
        // document labels. This assumes every draft has at least one line, and it stays null when
        // the queue is empty.
        var entityId = _entityId ?? all.FirstOrDefault()?.Draft.Lines[0].EntityId;
        var docs = DerivedDocs.Labels(books, entityId);
        var total = Fils.Zero;

        foreach (var item in all)
        {
            var row = new ReviewItemVm
            {
                Id = item.Id,
                Date = item.Draft.PostingDate.ToString("yyyy-MM-dd"),
                Doc = item.Draft.DocNo,
                DocLabel = DerivedDocs.LabelOf(item.Draft.DocNo, item.Draft.Description, docs),
                Source = PreparedFrom(item.Draft.SourceType, item.Draft.Description),
                Description = item.Draft.Description,
                Counterparty = item.Draft.CounterpartyName ?? "",
                Amount = MoneyRowVm.Money(item.Total),
                StateText = item.State.ToString(),
                IsPending = item.State == ReviewState.Pending,
                Note = item.Note,
            };
            // Each row reports its own tick, and the count is taken again over all rows, so it
            // stays right whatever order ticks change in.
            row.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(ReviewItemVm.IsTicked))
                    TickedCount = Items.Count(i => i.IsTicked);
            };
            foreach (var l in item.Draft.Lines)
                row.Lines.Add(new ReviewLineVm
                {
                    Account = l.AccountCode,
                    AccountName = AccountNames(l.EntityId).GetValueOrDefault(l.AccountCode, ""),
                    Property = l.PropertyId,
                    Description = l.Description,
                    Debit = MoneyRowVm.Money(l.Debit),
                    Credit = MoneyRowVm.Money(l.Credit),
                });
            Items.Add(row);
            // The total is summed over every item Pending returned, whatever its state, not only
            // the Pending ones.
            total += item.Total;
        }

        // Counts everything Pending returned, matching the total above.
        PendingCount = all.Count;
        TickedCount = 0;
        PendingTotalText = MoneyRowVm.Money(total);

        // VAT the queued invoices would yield, seen before they are signed off.
        // Only over the queued VAT lines (account 2300), on whichever entity the
        // queue is showing.
        var entity = _entityId ?? all.FirstOrDefault()?.Draft.Lines[0].EntityId;
        // The net credit on account 2300 is used, so a credit of 500 with a debit of 0 counts as
        // 500. Lines of other entities are left out even when the queue holds several entities.
        VatByRate = entity == null ? Array.Empty<VatRateTotal>()
            : VatTotals.ByRate(_queue.Books, entity,
                all.SelectMany(i => i.Draft.Lines).Where(l => l.EntityId == entity && l.AccountCode == "2300").Select(l => (l.TaxCode, l.Credit - l.Debit)),
                DateOnly.FromDateTime(DateTime.Today));
    }

    public ReviewOutcome Accept(long id)
    {
        var outcome = _queue.Accept(id);
        // The closed-month hint is appended only when the refusal text names a closed period.
        // Otherwise it adds nothing.
        LastMessage = outcome.Posted
            ? $"Posted as journal #{outcome.JournalId}."
            : $"Could not post: {outcome.Message}{ClosedMonthHint(outcome.Message)}";
        // Refresh comes after the message so the accepted row drops out; LastMessage is not
        // touched by Refresh.
        Refresh();
        return outcome;
    }

    public void Reject(long id, string reason)
    {
        var note = _queue.Reject(id, reason);
        LastMessage = "Document rejected. Nothing was posted." + (note == null ? "" : " " + note);
        Refresh();
    }

    /// <summary>
    /// Post everything pending in one pass, and say what happened. A refusal
    /// comes back named, and the batch does not stop at it.
    /// </summary>
    public IReadOnlyList<ReviewOutcome> AcceptAll()
    {
        // Held before the pass, so each result can be named by its document
        // after the rows have been refreshed.
        var docs = Items.ToDictionary(i => i.Id, i => i.Doc);
        // One queue call covers every pending item for the entity, including rows not shown, and
        // each outcome is reported on its own.
        var results = _queue.AcceptAll(_entityId);
        LastMessage = Said(results, docs);
        Refresh();
        return results;
    }

    /// <summary>
    /// Post exactly the documents the user ticked, and say what happened:
    /// "Posted 2 entries: RC-12, RC-13. 1 entry could not post and stayed in
    /// the queue: ..." The refusals come back verbatim.
    /// </summary>
    public IReadOnlyList<ReviewOutcome> AcceptTicked()
    {
        var ticked = Items.Where(i => i.IsTicked).ToList();
        if (ticked.Count == 0)
        {
            LastMessage = "Nothing is ticked, so nothing was posted. " +
                          "Tick the entries you want to post first.";
            return Array.Empty<ReviewOutcome>();
        }
        // Names are taken before posting because Refresh replaces the rows, and the ids would then
        // have no document left to look up.
        var docs = ticked.ToDictionary(i => i.Id, i => i.Doc);
        // ToList forces every Accept to run here, in tick order, before the message is built. A
        // refusal does not stop the later ones.
        var results = ticked.Select(i => _queue.Accept(i.Id)).ToList();
        LastMessage = Said(results, docs);
        Refresh();
        return results;
    }

    /// <summary>Reject the ticked documents, each with the reason; an empty
    /// reason rejects nothing.</summary>
    public int RejectTicked(string reason)
    {
        var ticked = Items.Where(i => i.IsTicked).ToList();
        if (ticked.Count == 0)
        {
            LastMessage = "Nothing is ticked, so nothing was rejected. Tick the entries to reject first.";
            return 0;
        }
        // Checked after the tick check, so with nothing ticked the message is about ticking, not
        // about the reason.
        if (string.IsNullOrWhiteSpace(reason))
        {
            LastMessage = "Write the reason first: a rejection is refused without one. Nothing was rejected.";
            return 0;
        }
        // A non-null return from Reject is a note, not a failure. Every ticked item still counts
        // as rejected, and each note is appended verbatim.
        var refused = ticked
            .Select(i => _queue.Reject(i.Id, reason.Trim()))
            .OfType<string>().ToList();
        LastMessage = $"Rejected {Count(ticked.Count)}: {string.Join(", ", ticked.Select(i => i.Doc))}. Nothing was posted." +
                      string.Concat(refused.Select(s => " " + s));
        Refresh();
        return ticked.Count;
    }

    /// <summary>
    /// The batch result, named by document rather than by id: "Posted 2 entries:
    /// JV-46, JV-47. 1 entry could not post and stayed in the queue: RC-12, ..."
    /// When a refusal is the closed-period gate's, the hint is appended once.
    /// </summary>
    private string Said(IReadOnlyList<ReviewOutcome> results, IReadOnlyDictionary<long, string> docs)
    {
        // An outcome whose id is missing from docs is named "#id" instead of by its document.
        var posted = results.Where(r => r.Posted).ToList();
        var withheld = results.Where(r => !r.Posted).ToList();
        var said = posted.Count == 0 ? "Nothing was posted."
            : $"Posted {Count(posted.Count)}: {string.Join(", ", posted.Select(r => docs.GetValueOrDefault(r.ReviewId, $"#{r.ReviewId}")))}.";
        if (withheld.Count > 0)
            said += $" {Count(withheld.Count)} could not post and stayed in the queue: " +
                    string.Join("; ", withheld.Select(r => $"{docs.GetValueOrDefault(r.ReviewId, $"#{r.ReviewId}")}, {r.Message}")) + ".";
        // Read after the pass but before Refresh, so the count includes anything added by other
        // means.
        var left = _queue.PendingCount(_entityId);
        said += left == 0 ? " Nothing else is waiting." : $" {Count(left)} still waiting.";
        // Only the first non-empty hint is added, so several closed-period refusals give the hint
        // once.
        return said + withheld.Select(r => ClosedMonthHint(r.Message))
                              .FirstOrDefault(h => h.Length > 0, "");
    }

    /// <summary>
    /// How to get a refused posting into an open month, when the refusal is the
    /// closed-period gate's. Empty for any other refusal, so nothing is appended
    /// where there is nothing to point at.
    /// </summary>
    internal static string ClosedMonthHint(string? refusal)
        => refusal != null && refusal.Contains("is a closed period", StringComparison.Ordinal)
            ? " If it is a posting your leases or registers proposed, reject it and choose Run lease accounting on Leases or Monthly runs: it comes back dated in the first open month."
            : "";

    /// <summary>
    /// Example: Count(1) is "1 entry" and Count(3) is "3 entries".
    /// </summary>
    private static string Count(int n) => n == 1 ? "1 entry" : $"{n} entries";

    /// <summary>
    /// The operator's words for who prepared an entry: a rent invoice names its
    /// charge ("Rent invoice", "Parking invoice") when its description opens with
    /// one. Anything else goes through Humanize.
    /// </summary>
    internal static string PreparedFrom(string sourceType, string description)
    {
        if (sourceType == "rent_invoice")
        {
            var charge = ChargeOf(description);
            // A rent invoice whose description has no " for " falls through to Humanize and shows
            // as "Rent invoice".
            if (charge != null) return $"{charge} invoice";
        }
        return Humanize(sourceType);
    }

    /// <summary>
    /// The charge a document is for: the words before " for " in its description.
    /// Null when the description has no " for " after its first character.
    /// </summary>
    internal static string? ChargeOf(string description)
    {
        var i = description.IndexOf(" for ", StringComparison.Ordinal);
        // The check i > 0 rejects a " for " at position 0, so the charge is never empty.
        return i > 0 ? description[..i] : null;
    }

    /// <summary>
    /// The tenant a document is attributed to, when its description names one: the
    /// words after " for ", as in "cheque &lt;no&gt; for &lt;tenant&gt;". Null when
    /// there is no " for " with something after it.
    /// </summary>
    internal static string? TenantOf(string description)
    {
        var i = description.IndexOf(" for ", StringComparison.Ordinal);
        // The second condition makes a description ending in " for " give null, not an empty
        // tenant.
        return i > 0 && i + " for ".Length < description.Length
            ? description[(i + " for ".Length)..].Trim()
            : null;
    }

    /// <summary>
    /// Unknown types get an upper-case first letter and spaces for underscores, so "late_fee" shows
    /// as "Late fee". An empty type stays empty, which avoids indexing an empty string.
    /// </summary>
    private static string Humanize(string sourceType) => sourceType switch
    {
        "rent_invoice" => "Rent invoice",
        "pdc_deposit" => "Cheque deposited",
        "pdc_clear" => "Cheque cleared",
        "pdc_bounce" => "Cheque bounced",
        "termination" or "termination_trueup" => "Termination true-up",
        "termination_penalty" => "Termination penalty",
        "rent_recognition" => "Revenue recognition",
        "deferred_release" => "Deferred charge released",
        "management_fee" => "Management fee",
        "deposit_refund" => "Deposit refunded",
        "deposit_receive" => "Deposit received",
        "deposit_forfeit" => "Deposit forfeited",
        "bounce_charge" => "Bounce charge",
        "straight_lining" => "Straight-lining",
        "contract_scan" => "Scanned contract",
        _ => sourceType.Length == 0 ? "" :
            char.ToUpperInvariant(sourceType[0]) + sourceType[1..].Replace('_', ' '),
    };
}
