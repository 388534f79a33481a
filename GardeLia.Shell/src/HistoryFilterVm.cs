using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GardeLia.Kernel;

namespace GardeLia.Shell;

/// <summary>
/// The filter bar on a window that lists stored records: journals,
/// cheques, leases, invoice and bill lines, statement lines. Every value
/// arrives as text.
/// </summary>
public sealed class HistoryFilterVm
{
    /// <summary>
    /// Two hundred records a page; Query, HasNext, Settle and ShowingText all count in steps of
    /// this size.
    /// </summary>
    public const int PageSize = 200;

    public HistoryFilterVm(HistoryTab tab, DateOnly asOf, string dateFormat)
    {
        Tab = tab;
        AsOf = asOf;
        DateFormat = dateFormat;
        // Reset formats the From box with DateFormat, so DateFormat must be set before it runs.
        Reset();
    }

    public string FromText { get; set; } = "";
    public string ToText { get; set; } = "";
    public string Property { get; set; } = "";
    public string Party { get; set; } = "";
    public string Account { get; set; } = "";
    public string Document { get; set; } = "";
    public string Status { get; set; } = "";

    public HistoryCriteria Applied { get; private set; } = HistoryCriteria.All;

    public string Problem { get; private set; } = "";

    public HistoryTab Tab { get; }

    public DateOnly AsOf { get; }

    // The format the date boxes are written in. A change carries the dates
    // in both boxes onto the new format; text that does not read as a date
    // stays as it was typed.
    public string DateFormat
    {
        get => _dateFormat;
        set
        {
            // The length test skips the first set from the constructor, when there is no earlier
            // format to read the boxes in.
            if (_dateFormat.Length > 0 && value != _dateFormat)
            {
                FromText = Reformat(FromText, _dateFormat, value);
                ToText = Reformat(ToText, _dateFormat, value);
            }
            _dateFormat = value;
        }
    }
    private string _dateFormat = "";

    private string Reformat(string text, string from, string to)
        => DateInput.ParseDate(text, from, AsOf) is { } day
            ? day.ToString(to, CultureInfo.InvariantCulture)
            : text;

    /// <summary>The opening window is the last three months.</summary>
    public DateOnly DefaultFrom => AsOf.AddMonths(-3);

    /// <summary>
    /// What the filter in force is, in one line, written as sentences.
    /// It walks the applied criteria, which is what the queries read.
    /// </summary>
    public string InForceText
    {
        get
        {
            static string Words(DateOnly day) => SurfaceData.AsAtWords(day);

            if (IsUnfiltered)
            {
                return $"No filter: every {Noun} {Where}.";
            }

            var clauses = new List<string>();

            var term = Applied;
            var dates = DateLabel.ToLowerInvariant();
            var range = Tab switch
            {
                // A lease runs or it does not, and that is the only reading
                // of a date range in it. "From" alone is every lease still
                // running then, "To" is the leases begun by then.
                HistoryTab.Leases when term.From is { } b && term.To is { } e
                    => $"term overlapping {Words(b)} to {Words(e)}",
                HistoryTab.Leases when term.From is { } b
                    => $"term running on or after {Words(b)}",
                HistoryTab.Leases when term.To is { } e
                    => $"term starting on or before {Words(e)}",

                _ when term.From is { } f && term.To is { } t
                    => $"{dates} {Words(f)} to {Words(t)}",
                _ when term.From is { } f
                    => $"{dates} from {Words(f)} on",
                _ when term.To is { } t
                    => $"{dates} up to {Words(t)}",
                _ => "",
            };

            if (range.Length > 0)
            {
                clauses.Add(range);
            }

            if (term.Property is { } property)
            {
                clauses.Add($"property contains \"{property}\"");
            }

            if (term.Party is { } party)
            {
                clauses.Add($"{PartyLabel.ToLowerInvariant()} contains \"{party}\"");
            }

            if (term.Account is { } account)
            {
                clauses.Add($"account contains \"{account}\"");
            }

            if (term.Document is { } document)
            {
                clauses.Add($"{DocumentLabel.ToLowerInvariant()} contains \"{document}\"");
            }

            if (term.Status is { } value)
            {
                // The label the drop down shows stands in for the stored
                // value where there is one.
                var label = Statuses.FirstOrDefault(x => x.Value == value)?.Label.ToLowerInvariant() ?? value;
                clauses.Add($"status {label}");
            }

            return (IsOpeningWindow
                       ? LatestRecord is { } latest
                           // The opening window moved back onto the latest
                           // record, and this line says so, because a window
                           // away from the books' day would otherwise read
                           // as a bug.
                           ? $"Nothing in the last three months, so the three months to {(Tab == HistoryTab.Leases ? "the end of the latest lease term" : "the latest " + Noun)}, {SurfaceData.AsAtWords(latest)}: "
                           : "Filter in force, the last three months: "
                       : "Filter in force: ")
                   + string.Join("; ", clauses) + ".";
        }
    }

    /// <summary>Whether nothing has been asked for, so the dates still stand on the three-month window.</summary>
    public bool IsOpeningWindow => Applied == new HistoryCriteria(OpeningFrom, null, null, null, null, null, null);

    /// <summary>
    /// The day the opening window begins. It is kept apart from
    /// DefaultFrom: when the books hold nothing in the last three months,
    /// the window moves back so it holds the last three months that are in
    /// them, and the From box moves with it.
    /// </summary>
    public DateOnly OpeningFrom { get; private set; }

    /// <summary>The day the opening window is built around, when it was.</summary>
    public DateOnly? LatestRecord { get; private set; }

    /// <summary>
    /// Moves the opening window to the three months before
    /// <paramref name="latest"/>, when that starts earlier. Returns whether
    /// it moved, so the caller asks the query again.
    /// </summary>
    public bool FallBack(DateOnly latest)
    {
        // With the books' day on 31 May and the latest record on 10 January, the window starts on
        // 10 October the year before.
        var later = latest.AddMonths(-3);
        // It moves only while the opening window stands and only backwards; a latest day inside
        // the current window, or a filter the user asked for, leaves everything as it is.
        if (!IsOpeningWindow || later >= OpeningFrom)
        {
            return false;
        }

        OpeningFrom = later;
        LatestRecord = latest;
        // The From box follows the moved window, so what the user sees and what the query reads
        // agree.
        FromText = later.ToString(DateFormat, CultureInfo.InvariantCulture);
        Applied = new HistoryCriteria(later, null, null, null, null, null, null);
        Page = 0;
        return true;
    }

    /// <summary>
    /// Builds the opening window afresh when it is still in force; a filter
    /// that was asked for stays and goes back to its first page.
    /// </summary>
    public void Rebase()
    {
        // Reset starts the window from the books' day again, throwing away any fallback onto an
        // older record.
        if (IsOpeningWindow)
        {
            Reset();
            return;
        }

        Page = 0;
    }

    public bool OffersProperty => Tab != HistoryTab.Banking;
    public bool OffersParty => true;

    /// <summary>Only the journals are filtered by account.</summary>
    public bool OffersAccount => Tab == HistoryTab.Journals;
    public bool OffersDocument => true;

    /// <summary>Status always offers Any, so one option is no filter at all.</summary>
    public bool OffersStatus => Statuses.Count > 1;

    public string DateLabel
        => Tab switch
        {
            HistoryTab.Pdc => "Due",
            HistoryTab.Leases => "Term",
            HistoryTab.Banking => "Value date",
            _ => "Dated",
        };

    public string PartyLabel
        => Tab switch
        {
            HistoryTab.Journals => "Counterparty",
            HistoryTab.Sales => "Customer",
            HistoryTab.Purchases => "Supplier",
            HistoryTab.Pdc or HistoryTab.Leases => "Tenant",
            _ => "Narrative or party",
        };

    public string DocumentLabel
        => Tab switch
        {
            HistoryTab.Pdc => "Cheque or lease",
            HistoryTab.Leases => "Lease",
            HistoryTab.Banking => "Matched document",
            _ => "Document number",
        };

    /// <summary>What the status drop down offers on this tab, Any first.</summary>
    public IReadOnlyList<HistoryStatus> Statuses
        => Tab switch
        {
            HistoryTab.Journals => [Any, new("Standing", "standing"),
                new("Reversed", "reversed"),
                new("Reversal", "reversal")],
            HistoryTab.Pdc =>
            [
                Any,
                ..new[] { "OnHand", "Deposited", "Cleared", "Bounced", "Replaced", "Returned" }
                    .Select(state => new HistoryStatus(SurfaceData.SplitCamel(state), state)),
            ],
            HistoryTab.Banking => [Any, ..BankStatuses.Select(state => new HistoryStatus(state, state))],
            _ => [Any],
        };

    public static readonly HistoryStatus Any = new("Any", "");

    internal static readonly string[] BankStatuses =
    [
        "In the books",
        "Matched, not posted",
        "Unmatched",
        "Not considered",
    ];

    public string Noun
        => Tab switch
        {
            HistoryTab.Journals => "journal",
            HistoryTab.Sales => "invoice line",
            HistoryTab.Purchases => "bill line",
            HistoryTab.Pdc => "cheque",
            HistoryTab.Leases => "lease",
            _ => "statement line",
        };

    public int Page { get; private set; }

    public void Reset()
    {
        FromText = DefaultFrom.ToString(DateFormat, CultureInfo.InvariantCulture);
        // Empty strings, not nulls, so Blank reads every box as no filter.
        ToText = Property = Party = Account = Document = Status = "";
        Applied = new HistoryCriteria(DefaultFrom, null, null, null, null, null, null);
        OpeningFrom = DefaultFrom;
        LatestRecord = null;
        Page = 0;
        Problem = "";
    }

    /// <summary>
    /// The query for the page on screen, which is the applied filter and
    /// the page within it.
    /// </summary>
    public HistoryCriteria Query
        => Applied with { Skip = Page * PageSize, Take = PageSize };

    /// <summary>The records matching the filter, in the books.</summary>
    public int Total { get; private set; }

    /// <summary>
    /// Every record the books hold for this tab, filter or no filter, so the
    /// line can say whether "no match" means the books are empty on that
    /// measure or only under this filter.
    /// </summary>
    public int InBooks { get; private set; }

    /// <summary>Records on this page.</summary>
    public int Shown { get; private set; }

    /// <summary>
    /// Raised when applying, clearing or paging changes what should be
    /// shown, so the page rereads. <see cref="Reset"/> does not raise it.
    /// </summary>
    public Action? Changed { get; set; }

    public bool HasPrevious => Page > 0;
    public bool HasNext => (Page + 1) * PageSize < Total;
    public bool IsUnfiltered => Applied == HistoryCriteria.All;

    public bool Apply()
    {
        DateOnly? from = null;
        DateOnly? to = null;

        // A blank box means no bound; only text that is there and fails to read is refused.
        if (FromText.Trim().Length > 0
            && (from = DateInput.ParseDate(FromText, DateFormat, AsOf)) is null)
        {
            return Refuse($"\"{FromText.Trim()}\" is not a date. Write it as {DateFormat.ToLowerInvariant()}, or leave From empty.");
        }

        if (ToText.Trim().Length > 0
            && (to = DateInput.ParseDate(ToText, DateFormat, AsOf)) is null)
        {
            return Refuse($"\"{ToText.Trim()}\" is not a date. Write it as {DateFormat.ToLowerInvariant()}, or leave To empty.");
        }

        // Equal dates pass, so a single day can be asked for.
        if (from is { } begins && to is { } ends && ends < begins)
        {
            return Refuse("To is before From, so nothing could match. Swap them, or clear one.");
        }

        // The criteria are rebuilt only after every check passes; a refusal leaves the last
        // applied filter and page as they were.
        Applied = new HistoryCriteria(
            from,
            to,
            Blank(Property),
            Blank(Party),
            OffersAccount ? Blank(Account) : null,
            Blank(Document),
            Blank(Status));

        Page = 0;
        Problem = "";
        Changed?.Invoke();
        return true;
    }

    public void Clear()
    {
        FromText = ToText = Property = Party = Account = Document = Status = "";
        Applied = HistoryCriteria.All;
        Page = 0;
        Problem = "";
        Changed?.Invoke();
    }

    public void Next()
    {
        if (!HasNext)
        {
            return;
        }

        Page++;
        Changed?.Invoke();
    }

    public void Previous()
    {
        if (!HasPrevious)
        {
            return;
        }

        Page--;
        Changed?.Invoke();
    }

    /// <summary>
    /// Records where the counts stand. A page past the last one comes back
    /// empty while the count says there are records; it steps back onto the
    /// last page there is and returns false, so the caller reads again.
    /// </summary>
    public bool Settle(int total, int inBooks, int shown)
    {
        Total = total;
        InBooks = inBooks;
        Shown = shown;

        // Only an empty page past the first with records still matching steps back: with 350
        // matches and page 3, the page becomes (350 - 1) / 200 = 1, the second page.
        if (shown == 0 && total > 0 && Page > 0)
        {
            Page = (total - 1) / PageSize;
            return false;
        }

        return true;
    }

    private bool Refuse(string why)
    {
        Problem = why;
        return false;
    }

    private static string? Blank(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>Where the records are, for the line that says no filter is in force.</summary>
    private string Where => Tab == HistoryTab.Banking ? "on this statement" : "in these books";

    private string Plural => Noun + "s";

    /// <summary>
    /// One sentence for an empty page. When the books hold records and the
    /// filter misses them all, the sentence says so and names the count.
    /// Empty when the books hold none for this tab.
    /// </summary>
    public string EmptyText
    {
        get
        {
            if (Total > 0)
            {
                return "";
            }

            // InBooks of zero leaves the line empty; BooksHoldNone is there for that case.
            return InBooks == 0
                ? ""
                : $"No {Plural} match this filter. " +
                  $"{(Tab == HistoryTab.Banking ? "This statement holds" : "These books hold")} " +
                  $"{InBooks:N0} {(InBooks == 1 ? Noun : Plural)} in all; " +
                  "change the filter, or Clear to list every one.";
        }
    }

    /// <summary>Whether the books hold nothing for this tab yet.</summary>
    public bool BooksHoldNone => InBooks == 0;

    /// <summary>"Showing 1-200 of 350 journals", or "Showing 0 of 0 journals" when nothing matches.</summary>
    public string ShowingText
        => Total == 0
            ? $"Showing 0 of 0 {Plural}"
            : $"Showing {Page * PageSize + 1:N0}-{Page * PageSize + Shown:N0} of {Total:N0} " +
              (Total == 1 ? Noun : Plural);
}

/// <summary>
/// A value the status drop down offers: the label it shows and the value
/// the filter stores.
/// </summary>
public sealed record HistoryStatus(string Label, string Value)
{
    public override string ToString() => Label;
}

/// <summary>
/// Keeps each tab's filter while the same books are open and the day has
/// not moved, so switching tabs does not lose it.
/// </summary>
public sealed class HistoryFilters
{
    private readonly Dictionary<HistoryTab, HistoryFilterVm> _tabs = [];
    private object? _books;

    public HistoryFilterVm For(
        object? books,
        HistoryTab tab,
        DateOnly asOf,
        string dateFormat,
        Action changed)
    {
        // Another set of books, compared by reference, drops every tab's filter, so none carries
        // over.
        if (!ReferenceEquals(books, _books))
        {
            _tabs.Clear();
            _books = books;
        }

        // A new books' day builds a fresh filter, so the opening window follows the day.
        if (!_tabs.TryGetValue(tab, out var draft) || draft.AsOf != asOf)
        {
            _tabs[tab] = draft = new HistoryFilterVm(tab, asOf, dateFormat);
        }

        // The format is set on a kept filter too, so its date boxes are rewritten in the current
        // format.
        draft.DateFormat = dateFormat;
        draft.Changed = changed;
        return draft;
    }

    public HistoryFilterVm? Peek(HistoryTab tab) => _tabs.GetValueOrDefault(tab);
}
