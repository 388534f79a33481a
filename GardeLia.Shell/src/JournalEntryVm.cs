/*
 * Holds one hand-keyed journal: header fields, an editable list of lines and a cell cursor that
 * the movement methods step through. Amount text becomes Fils (hundredths) through ParseAmount,
 * which feeds the totals, the balancing fill, validation and posting. Problems checks every line
 * against the account and property lists that UseLists loads, and Post refuses while any problem
 * is left; otherwise it sends the non-blank lines to PostingEngine and leaves either Confirmation
 * or PostError. Import runs the same account and property checks on spreadsheet rows, then puts
 * one balanced draft in the review queue instead of posting it.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using GardeLia.Kernel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GardeLia.Shell;

/// <summary>
/// One manual journal, as the bookkeeper keys it: account, property, description,
/// debit, credit, one row per line.
/// </summary>
public sealed partial class JournalEntryVm : ObservableObject
{
    /// <summary>The series a hand-keyed journal is numbered in.</summary>
    public const string ManualSeries = "JV";

    public const string StartHint = "Type a description and at least two lines, then post.";
    /// <summary>
    /// Source type stamped on drafts built by Import; Post uses "manual" instead.
    /// </summary>
    public const string ImportSourceType = "spreadsheet_import";
    public const string TemplateFileName = "gardelia-journal-template.xlsx";

    [ObservableProperty] private string _docNo = "";
    [ObservableProperty] private string _description = "";
    [ObservableProperty] private string _counterparty = "";

    /// <summary>
    /// The scheme the journal's date is written and read in; ISO unless set.
    /// </summary>
    public string DateFormat {
        get => _dateFormat;
        init
        {
            // An init accessor runs after the field initializers, so PostingDateText already holds
            // today's ISO text here. If that text no longer parses as ISO, it is left as it is.
            _dateFormat = value;
            // The posting date starts out in ISO form; it is rewritten in the chosen scheme.
            if (DateOnly.TryParseExact(PostingDateText, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var current))
            {
                PostingDateText = current.ToString(value, CultureInfo.InvariantCulture);
            }
        }
    }

    /// <summary>
    /// Read-only, so only the init accessor can change it from ISO.
    /// </summary>
    private readonly string _dateFormat = "yyyy-MM-dd";

    /// <summary>
    /// Starts as today in ISO form. A DateFormat set in an object initializer rewrites it.
    /// </summary>
    [ObservableProperty] private string _postingDateText = DateOnly.FromDateTime(DateTime.Today)
        .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Holds at least one row after the constructor and after StartNext. ClearOrRemoveCurrentLine
    /// never removes the last row. Blank rows stay in the list and are skipped by validation and
    /// posting.
    /// </summary>
    public ObservableCollection<JournalLineEntryVm> Lines { get; } = [];

    /// <summary>
    /// Keyed by account code, ignoring case. UseLists replaces it, and Problems, ResolveAccount,
    /// Import and SaveTemplate all read it.
    /// </summary>
    private IReadOnlyDictionary<string, Account> _accounts = new Dictionary<string, Account>();
    private IReadOnlySet<string> _propertyIds = new HashSet<string>();

    public JournalEntryVm(string entityId, IReadOnlyList<Account> accounts,
        IReadOnlyList<string> propertyIds)
    {
        EntityId = entityId;
        // Loads the lists before the first row exists, so validation works from the start.
        UseLists(accounts, propertyIds);
        // One blank row, so cursor row 0 is valid from the outset.
        Lines.Add(new JournalLineEntryVm());
    }

    /// <summary>
    /// Hands the view model the account and property lists once they exist.
    /// </summary>
    public void UseLists(IReadOnlyList<Account> accounts, IReadOnlyList<string> propertyIds)
    {
        // ToDictionary throws if two account codes differ only in case.
        _accounts = accounts.ToDictionary(a => a.Code, StringComparer.OrdinalIgnoreCase);
        // The two reserved ids are always accepted as properties. They also appear in the saved
        // template.
        _propertyIds = propertyIds.Concat(["__OVERHEAD__", "__UNALLOCATED__"])
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The entity the journal will post into.</summary>
    public string EntityId { get; }

    /// <summary>
    /// Reads text in the current DateFormat. A null result means the text is not a date, and
    /// Problems and Import both check for that.
    /// </summary>
    public DateOnly? ParseDate(string text) => DateInput.ParseDate(text, DateFormat, null);

    /// <summary>
    /// Parsed again on every read, so it follows each edit of PostingDateText.
    /// </summary>
    public DateOnly? PostingDate => ParseDate(PostingDateText);

    // ---- Cell cursor -------------------------------------------------------

    /// <summary>Column order for Enter/Tab movement. The view binds one TextBox per cell.</summary>
    private static readonly EntryColumn[] Order =
        [EntryColumn.Account, EntryColumn.Property, EntryColumn.Description, EntryColumn.Debit, EntryColumn.Credit];

    [ObservableProperty] private int _cursorRow;
    [ObservableProperty] private EntryColumn _cursorColumn;
    [ObservableProperty] private string? _postError;

    public void MoveNext()
    {
        // If the column is not in Order, the index is -1 and the cursor moves to the first column.
        var i = Array.IndexOf(Order, CursorColumn);
        if (i < Order.Length - 1)
        {
            CursorColumn = Order[i + 1];
            return;
        }
        // Past Credit the cursor wraps to Account on the next row. For example, Credit on row 2 of
        // three rows adds a fourth row and lands on row 3.
        CursorColumn = Order[0];
        if (CursorRow == Lines.Count - 1)
        {
            AddLine();
        }
        else
        {
            CursorRow++;
        }
    }

    public void MovePrevious()
    {
        var i = Array.IndexOf(Order, CursorColumn);
        if (i > 0)
        {
            CursorColumn = Order[i - 1];
            return;
        }
        // On the first cell of the first row there is nowhere to go back to, so nothing changes.
        if (CursorRow == 0)
        {
            return;
        }
        CursorRow--;
        // Moving back from the Account column lands on the Credit column of the row above.
        CursorColumn = Order[^1];
    }

    /// <summary>Enter on the last cell of a row: finish the row, start the next one.</summary>
    public void CommitLine()
    {
        if (CursorRow == Lines.Count - 1)
        {
            AddLine();
        }
        else
        {
            CursorRow++;
        }
        // Unlike MoveNext, this always lands on Account, whatever column the cursor was in.
        CursorColumn = EntryColumn.Account;
    }

    public void AddBlankLine() => AddLine();

    private void AddLine()
    {
        // A new row starts on the same property as the previous one.
        var previous = Lines.Count > 0 ? Lines[^1] : null;
        var next = new JournalLineEntryVm();
        // Copied only when the last row has a property; the new row's other cells stay blank.
        if (previous is not null && previous.PropertyId.Length > 0)
        {
            next.PropertyId = previous.PropertyId;
        }
        Lines.Add(next);
        // Moves the cursor row only. Callers that need a particular column set it themselves.
        CursorRow = Lines.Count - 1;
    }

    /// <summary>
    /// Fill the balancing figure into the current line: positive differences go on the
    /// credit side, negative ones on the debit side.
    /// </summary>
    /// <returns>False when the journal already balances with this line as it is.</returns>
    public bool BalanceCurrentLine()
    {
        // The difference includes this row. Taking off this row's own debit minus credit leaves
        // the net of the other rows. For example, if the others hold Dr 1,000.00 and Cr 400.00 and
        // this row is blank, needed is 60000 fils and the Credit cell gets "600.00".
        var difference = TotalDebit - TotalCredit;
        var line = Lines[CursorRow];
        // Unparseable cells count as zero here, as they do in the totals.
        var otherSide = (ParseAmount(line.DebitText) ?? Fils.Zero) -
                        (ParseAmount(line.CreditText) ?? Fils.Zero);
        var needed = new Fils(difference.Value - otherSide.Value);
        if (needed.IsZero)
        {
            return false;
        }
        if (needed.Value > 0)
        {
            line.Set(EntryColumn.Credit, Money(needed));
            CursorColumn = EntryColumn.Credit;
        }
        else
        {
            line.Set(EntryColumn.Debit, Money(new Fils(-needed.Value)));
            CursorColumn = EntryColumn.Debit;
        }
        // Raises a change for TotalDebit after the cell is rewritten.
        OnPropertyChanged(nameof(TotalDebit));
        return true;
    }

    public void ClearOrRemoveCurrentLine()
    {
        var line = Lines[CursorRow];
        // The first press on a row with text empties every cell and the account name; a second
        // press on the now-blank row removes it.
        if (!line.IsBlank)
        {
            foreach (var c in Order)
            {
                line.Set(c, "");
            }
            line.AccountName = null;
            return;
        }
        // The only row is never removed, so Lines keeps at least one row.
        if (Lines.Count == 1)
        {
            return;
        }
        Lines.RemoveAt(CursorRow);
        // After the last row is removed, the cursor is pulled back onto the new last row.
        if (CursorRow >= Lines.Count)
        {
            CursorRow = Lines.Count - 1;
        }
    }

    public void ResolveAccount(int row)
    {
        var line = Lines[row];
        // The lookup ignores case. An unknown or empty code clears the shown name.
        line.AccountName = _accounts.TryGetValue(line.AccountCode, out var account)
            ? account.NameEn
            : null;
    }

    // ---- Amounts ------------------------------------------------------------

    /// <summary><c>null</c> for text that is not an amount (shown, not hidden).</summary>
    public static Fils? ParseAmount(string text)
    {
        // A blank cell is zero, not an error, so an empty debit or credit side counts as nothing.
        if (string.IsNullOrWhiteSpace(text))
        {
            return Fils.Zero;
        }
        // Commas are removed wherever they appear, because the number styles allow no group
        // separators. For example, "1,234.5" parses as 1234.5 and gives 123450 fils.
        var clean = text.Trim().Replace(",", "", StringComparison.Ordinal);
        // A leading sign is accepted by the parse, but a negative value is then refused.
        if (!decimal.TryParse(clean, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign,
            CultureInfo.InvariantCulture, out var major) || major < 0)
        {
            return null;
        }
        // More than two decimal places is not a fils amount: refuse it, do not drop
        // a fraction of a fils.
        if (decimal.Round(major, 2) != major)
        {
            return null;
        }
        // The rounding check means the value has at most two decimals, so multiplying by 100 gives
        // a whole number.
        return new Fils((long)(major * 100));
    }

    /// <summary>
    /// Writes grouped thousands and two decimals. ParseAmount reads this text back, because it
    /// strips the commas.
    /// </summary>
    internal static string Money(Fils f) =>
        f.ToMajor().ToString("#,##0.00", CultureInfo.InvariantCulture);

    public static string ShapeAmount(string text)
    {
        var fils = ParseAmount(text);
        // Zero and invalid text are left as typed, so a blank cell stays blank and bad text stays
        // visible to Problems.
        return fils is null || fils.Value.IsZero ? text : Money(fils.Value);
    }

    /// <summary>Rewrites a row's amount cells in the money format.</summary>
    public void ShapeAmounts(int row)
    {
        // Rows outside the list are ignored.
        if (row < 0 || row >= Lines.Count)
        {
            return;
        }
        var line = Lines[row];
        line.DebitText = ShapeAmount(line.DebitText);
        line.CreditText = ShapeAmount(line.CreditText);
    }

    /// <summary>
    /// Every cell is parsed again on each read. Invalid cells add zero, so the totals can balance
    /// while Problems still reports a bad amount.
    /// </summary>
    public Fils TotalDebit =>
        Sum(l => l.DebitText);

    public Fils TotalCredit =>
        Sum(l => l.CreditText);

    public Fils Difference => TotalDebit - TotalCredit;

    private Fils Sum(Func<JournalLineEntryVm, string> pick) =>
        Lines.Aggregate(Fils.Zero, (a, l) => a + (ParseAmount(pick(l)) ?? Fils.Zero));

    public string TotalDebitText => Money(TotalDebit);
    public string TotalCreditText => Money(TotalCredit);

    /// <summary>
    /// Dr means debits exceed credits. For example, Dr 500.00 against Cr 300.00 reads "200.00 Dr".
    /// </summary>
    public string DifferenceText => TotalDebit.IsZero && TotalCredit.IsZero
        ? "nothing entered"
        : Difference.IsZero
            ? "balanced"
            : Money(new Fils(Math.Abs(Difference.Value))) + (Difference.Value > 0 ? " Dr" : " Cr");

    // ---- Validity -----------------------------------------------------------

    /// <summary>No line and no header text: the screen is still the screen it opens on.</summary>
    public bool IsUntouched =>
        string.IsNullOrWhiteSpace(Description) && string.IsNullOrWhiteSpace(Counterparty) &&
        Lines.All(l => l.IsBlank);

    public IReadOnlyList<EntryProblem> Problems()
    {
        var problems = new List<EntryProblem>();
        if (string.IsNullOrWhiteSpace(DocNo))
        {
            // Row -1 with no column marks a problem with the journal as a whole, not with one
            // line.
            problems.Add(new EntryProblem(-1, null, "The journal needs a document number."));
        }
        if (string.IsNullOrWhiteSpace(Description))
        {
            problems.Add(new EntryProblem(-1, null, "The journal needs a description."));
        }
        if (PostingDate is null)
        {
            problems.Add(new EntryProblem(-1, null,
                PostingDateText.Trim().Length == 0
                    ? "The journal needs a date."
                    : $"\"{PostingDateText}\" is not a date. Write it as {DateFormat.ToLowerInvariant()}."));
        }
        var filled = Lines.Where(l => !l.IsBlank).ToList();
        if (filled.Count == 0)
        {
            problems.Add(new EntryProblem(-1, null, "The journal has no lines."));
        }
        // The row number counts blank rows too, so it matches the row index in Lines.
        for (var r = 0; r < Lines.Count; r++)
        {
            var l = Lines[r];
            if (l.IsBlank)
            {
                continue;
            }
            if (!_accounts.ContainsKey(l.AccountCode))
            {
                problems.Add(new EntryProblem(r, EntryColumn.Account,
                    l.AccountCode.Length == 0
                        ? "This line needs an account."
                        : $"There is no account {l.AccountCode}."));
            }
            if (l.PropertyId.Length == 0)
            {
                problems.Add(new EntryProblem(r, EntryColumn.Property,
                    "Every line needs a property (or the overhead bucket)."));
            }
            else if (!_propertyIds.Contains(l.PropertyId))
            {
                problems.Add(new EntryProblem(r, EntryColumn.Property,
                    $"There is no property {l.PropertyId}. Choose one from the list, or add " +
                    "it under Properties first."));
            }
            var debit = ParseAmount(l.DebitText);
            var credit = ParseAmount(l.CreditText);
            if (debit is null)
            {
                problems.Add(new EntryProblem(r, EntryColumn.Debit, $"\"{l.DebitText}\" is not an amount."));
            }
            if (credit is null)
            {
                problems.Add(new EntryProblem(r, EntryColumn.Credit, $"\"{l.CreditText}\" is not an amount."));
            }
            // Two zeros are as wrong as two amounts. This also catches a row with an account but
            // no amount.
            if (debit is not null && credit is not null && debit.Value.IsZero == credit.Value.IsZero)
            {
                problems.Add(new EntryProblem(r, EntryColumn.Debit,
                    "A line carries either a debit or a credit, not both and not neither."));
            }
        }
        // The balance is checked only when some row has text, so an empty journal gets only the
        // "no lines" problem.
        if (filled.Count > 0 && !Difference.IsZero)
        {
            problems.Add(new EntryProblem(-1, null,
                "The journal is out of balance by " + DifferenceText +
                ". Add a line for the difference (F9 fills it), or correct an amount."));
        }
        return problems;
    }

    /// <summary>
    /// Runs every check again each time it is read.
    /// </summary>
    public bool CanPost => Problems().Count == 0;

    /// <summary>
    /// The assurance a successful post leaves behind: the document number, the date as
    /// typed, the line count and the total, and where the entry sits in Posted journals.
    /// Null before a post.
    /// </summary>
    public string? Confirmation { get; private set; }

    /// <summary>Whether a property name is one of the journal's header fields.</summary>
    public static bool IsHeaderField(string? propertyName) =>
        propertyName is nameof(Description) or nameof(Counterparty)
            or nameof(PostingDateText) or nameof(DocNo);

    /// <summary>
    /// The date the posted-journals list is filtered to, or null with no filter.
    /// </summary>
    public DateOnly? AsOf { get; init; }

    private string ConfirmationOf(BooksFile books, int lineCount)
    {
        // Called only after a successful post, when PostingDate has already passed validation.
        var date = PostingDate!.Value;
        var asTyped = date.ToString(DateFormat, CultureInfo.InvariantCulture);
        var latest = books.LatestJournalDate(EntityId);
        string where;
        // If nothing is dated after the new entry, it sorts first in the list.
        if (latest is null || latest.Value <= date)
        {
            where = "It is at the top of Posted journals.";
        }
        else
        {
            // The filter the new entry really sits under.
            DateOnly? from = AsOf is { } asOf
                ? latest.Value >= asOf.AddMonths(-3) ? asOf.AddMonths(-3) : latest.Value.AddMonths(-3)
                : null;
            where = from is { } start && date < start
                ? $"Posted journals opens on entries dated from {start.ToString(DateFormat, CultureInfo.InvariantCulture)}, " +
                  $"so to see it there press Clear filter, or set Dated from to {asTyped} or earlier."
                : "Posted journals runs most recent first, so it is listed under " + asTyped + ".";
        }
        return $"Posted {DocNo} on {asTyped}: {lineCount} lines, debits = credits {TotalDebitText}. {where}";
    }

    /// <summary>Posts the journal through the one posting path; returns the posted journal id.</summary>
    public long? Post(BooksFile books, Func<DateTime>? clock = null)
    {
        // The previous outcome is cleared first, so a failed post never shows an older
        // confirmation.
        PostError = null;
        Confirmation = null;
        if (Problems() is { Count: > 0 } problems)
        {
            // Only the first problem is shown; Problems lists all of them.
            PostError = problems[0].Message;
            return null;
        }
        // Blank rows are dropped. A row without its own description takes the journal's
        // description. The null-forgiving reads rely on Problems having passed.
        var lines = Lines.Where(l => !l.IsBlank)
            .Select(l => new LineDraft(EntityId, l.AccountCode, l.PropertyId,
                ParseAmount(l.DebitText)!.Value, ParseAmount(l.CreditText)!.Value,
                l.Description.Length > 0 ? l.Description : Description,
                null, null))
            .ToList();
        try
        {
            // The posting date is passed for both date arguments. A blank counterparty is sent as
            // null.
            var id = new PostingEngine(books, clock).Post(new JournalDraft(
                DocNo, PostingDate!.Value, PostingDate.Value, "manual", null, Description, lines,
                string.IsNullOrWhiteSpace(Counterparty) ? null : Counterparty));
            Confirmation = ConfirmationOf(books, lines.Count);
            return id;
        }
        catch (PostingException e)
        {
            // Only PostingException is turned into a message; any other exception propagates to
            // the caller.
            PostError = e.Message;
            return null;
        }
    }

    /// <summary>
    /// Issues the next JV number from the manual series.
    /// </summary>
    public void IssueDocNo(BooksFile books) => DocNo = NextNumber(books);

    public static string NextNumber(BooksFile books)
    {
        // Removes the series prefix and the separator from the engine's next number and parses the
        // rest.
        var n = int.Parse(books.NextDocumentNumber(ManualSeries)[(ManualSeries.Length + 1)..],
            CultureInfo.InvariantCulture);
        // A queued spreadsheet import already holds its number: issue past it.
        foreach (var item in books.GetReviewItems(ReviewState.Pending))
        {
            // NumberStyles.None refuses signs and spaces, so a held number in any other form is
            // ignored. For example, if the engine gives JV-00012 and a pending import holds
            // JV-00015, n becomes 16 and the result is "JV-00016".
            if (item.Draft.DocNo is { } held && held.StartsWith(ManualSeries + "-", StringComparison.Ordinal) &&
                int.TryParse(held[(ManualSeries.Length + 1)..], NumberStyles.None, CultureInfo.InvariantCulture,
                    out var taken))
            {
                n = Math.Max(n, taken + 1);
            }
        }
        // Pads to five digits; a larger number simply has more digits.
        return ManualSeries + "-" + n.ToString("D5", CultureInfo.InvariantCulture);
    }

    // ---- Spreadsheet --------------------------------------------------------

    public string? Notice { get; set; }

    /// <summary>Saves a journal template listing the accounts and properties; returns the error, or null.</summary>
    public string? SaveTemplate(string path)
    {
        Notice = null;
        // Save returns the error text, or null on success. The template lists accounts by code in
        // ordinal order, then the property ids, including the two reserved buckets.
        PostError = SpreadsheetTemplate.Save(path, () => SpreadsheetTemplate.WriteJournal(path,
            _accounts.Values.OrderBy(a => a.Code, StringComparer.Ordinal).Select(a => (a.Code, a.NameEn)),
            _propertyIds.OrderBy(p => p, StringComparer.Ordinal)));
        if (PostError is null)
        {
            Notice = "Template saved to " + path +
                     ". One row is one line; fill it in, then use Import from spreadsheet.";
        }
        return PostError;
    }

    /// <summary>
    /// Reads a filled template into one journal under this journal's description and date,
    /// and sends it to the review queue. Returns the notice, or null when nothing was imported.
    /// </summary>
    public string? Import(string path, BooksFile books, ReviewQueue queue)
    {
        PostError = null;
        Notice = null;
        // The description, the date and the period lock are all checked before the file is opened,
        // so a refusal leaves the file unread.
        if (string.IsNullOrWhiteSpace(Description))
        {
            PostError = "Type the journal's description first: the spreadsheet's lines become one journal under it.";
            return null;
        }
        if (PostingDate is not { } date)
        {
            PostError = "Type the journal's date first, as " + DateFormat.ToLowerInvariant() +
                        ": the spreadsheet's lines become one journal on it.";
            return null;
        }
        var period = PostingEngine.PeriodKeyOf(date);
        if (books.IsPeriodLocked(EntityId, period))
        {
            PostError = "Nothing was imported. " + PostingEngine.ClosedMonthRefusal(books, EntityId, period);
            return null;
        }
        var read = SpreadsheetTemplate.Read(path, TemplateKind.Journal);
        var refusals = read.Refusals.ToList();
        var lines = new List<LineDraft>();
        // Every row is checked and all refusals are collected, so one bad row rejects the whole
        // import but all errors are reported together.
        foreach (var line in read.Lines)
        {
            Account? account = null;
            if (line.AccountCode.Length == 0)
            {
                refusals.Add($"Row {line.Row}: the line needs an account code.");
            }
            else if (!_accounts.TryGetValue(line.AccountCode, out account))
            {
                refusals.Add($"Row {line.Row}: there is no account {line.AccountCode}.");
            }
            // Matched ignoring case. The stored spelling goes into the draft, just as the
            // account's stored Code does.
            var property = _propertyIds.FirstOrDefault(p =>
                string.Equals(p, line.PropertyId, StringComparison.OrdinalIgnoreCase));
            if (line.PropertyId.Length == 0)
            {
                refusals.Add($"Row {line.Row}: every line needs a property (or the overhead bucket).");
            }
            else if (property is null)
            {
                refusals.Add($"Row {line.Row}: there is no property {line.PropertyId}.");
            }
            // A row with both an account and a property becomes a draft line. Rows that fail were
            // already added to refusals, which stops the import below.
            if (account is not null && property is not null)
            {
                lines.Add(new LineDraft(EntityId, account.Code, property, line.Debit, line.Credit,
                    line.Description.Length > 0 ? line.Description : Description.Trim(), null, null));
            }
        }
        if (refusals.Count > 0)
        {
            PostError = SpreadsheetTemplate.Refused(refusals);
            return null;
        }
        if (lines.Count == 0)
        {
            PostError = "The spreadsheet has no lines to import: one row is one line, below the headings.";
            return null;
        }
        // Uses the amounts as read from the file. The balance is checked before a number is
        // issued, so an unbalanced file never gets a number.
        var debit = lines.Aggregate(Fils.Zero, (a, l) => a + l.Debit);
        var credit = lines.Aggregate(Fils.Zero, (a, l) => a + l.Credit);
        if (debit != credit)
        {
            var off = debit - credit;
            PostError = "Nothing was imported. The spreadsheet's lines are out of balance by " +
                        $"{Money(new Fils(Math.Abs(off.Value)))} {(off.Value > 0 ? "Dr" : "Cr")}.";
            return null;
        }
        var docNo = NextNumber(books);
        // The source is the import type, and the reference is the file name without its folder.
        var draft = new JournalDraft(docNo, date, date, ImportSourceType, Path.GetFileName(path),
            Description.Trim(), lines,
            string.IsNullOrWhiteSpace(Counterparty) ? null : Counterparty.Trim());
        // The draft is checked against the posting rules before it is queued, so the queue only
        // receives a draft the engine would accept at that moment.
        var refusal = new PostingEngine(books, null, null).RefusalOf(draft);
        if (refusal is not null)
        {
            PostError = "Nothing was imported. " + refusal;
            return null;
        }
        try
        {
            queue.Enqueue(draft);
        }
        catch (PostingException e)
        {
            PostError = e.Message;
            return null;
        }
        // The assignment also returns the notice, so the caller and the Notice property get the
        // same text.
        return Notice = $"Journal {docNo}, {lines.Count} lines from {Path.GetFileName(path)}, went to the review queue. " +
                        "It posts when you accept it on Review.";
    }

    /// <summary>Clears the journal for the next one, keeping its date.</summary>
    public void StartNext()
    {
        // Clearing DocNo means a new number must be issued before the next post, because Problems
        // requires one.
        DocNo = "";
        Description = "";
        Counterparty = "";
        PostError = null;
        // Resets to a single blank row. The cursor returns to its first cell, and PostingDateText
        // is left untouched.
        Lines.Clear();
        Lines.Add(new JournalLineEntryVm());
        CursorRow = 0;
        CursorColumn = EntryColumn.Account;
    }
}
