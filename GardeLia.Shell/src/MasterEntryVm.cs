using GardeLia.Kernel;

namespace GardeLia.Shell;

/// <summary>
/// One master record being typed into a form, or one that was saved and will be edited again.
/// The form is drawn from the kind's csv columns. A new record and a saved one open the same form.
/// Saving goes through the same checks as a csv dropped from a program. A saved edit goes to the
/// books file as an edit. Cancelling an add or an edit keeps the fields as typed, and the button
/// that opened the form offers them again.
/// </summary>
public sealed class MasterEntryVm
{
    /// <summary>The refusals of the last save; empty when it passed.</summary>
    public IReadOnlyList<string> Refusals { get; private set; } = [];

    /// <summary>
    /// Every cell starts as an empty string, never null, so Quote and the parser always get text
    /// for a field left blank.
    /// </summary>
    public MasterEntryVm(MasterKind kind, string entityId)
    {
        Kind = kind;
        EntityId = entityId;
        Columns = MasterCsv.Columns(kind);
        Values = new string[Columns.Count];   // string-valued, not double
        for (var i = 0; i < Values.Length; i++) Values[i] = "";
    }

    /// <summary>
    /// The form of a record that was saved before: its company is fixed, its ledger id
    /// is echoed in the saved csv and locked on the form, and its fields are what was written. A
    /// record is never renamed - this is an edit of its other fields.
    /// </summary>
    public static MasterEntryVm ForEdit(MasterKind kind, string entityId, string key, object current)
    {
        // EditingKey is set in the initializer, so IsEdit is already true before any field is
        // filled.
        var vm = new MasterEntryVm(kind, entityId) { EditingKey = key };
        var cells = MasterCsv.Cells(kind, current);
        // Only the cells both sides have are copied; if the record gives fewer cells than there
        // are columns, the rest stay empty, and extra cells are dropped.
        for (var i = 0; i < vm.Values.Length && i < cells.Count; i++) vm.Values[i] = cells[i];
        return vm;
    }

    public MasterKind Kind { get; }

    public string EntityId { get; }
    public IReadOnlyList<MasterColumn> Columns { get; }
    /// <summary>Bound to the fields, cell i the column Columns[i]; kept as typed while the form stays.</summary>
    public string[] Values { get; }

    /// <summary>The key of the saved record this form edits; null when it adds one.</summary>
    public string? EditingKey { get; private init; }
    /// <summary>True when the form edits a record that was saved before.</summary>
    public bool IsEdit => EditingKey != null;
    /// <summary>True for the record's immutable ledger id - locked on an edit, the one way a kept
    /// csv row can tell two records of a register apart.</summary>
    public bool IsLocked(int index) => IsEdit && Columns[index].Rule == MasterFieldRule.Key;

    /// <summary>A field set by the form itself; not counted as typed.</summary>
    public void Set(int index, string value) => Values[index] = value;

    /// <summary>A field changed by the person; the form may then refill itself (the
    /// "as you type" fill that earns its keep only while untouched).</summary>
    public void Type(int index, string value)
    {
        // Only a real change counts as typed. Typing the same value again leaves Typed as it was,
        // so the form's own fill keeps working.
        if (Values[index] != value) Typed = true;
        Values[index] = value;
    }
    public bool Typed { get; private set; }

    public static string AddLabel(MasterKind kind)
    {
        // The register's label is input-error prose ("the unit", "the repayment mode") - neither the
        // window title nor a settings card reads with that article.
        var word = MasterRegister.Label(kind).ToLowerInvariant();
        // The article goes by the first letter only, so "unit" gives "an unit". An empty label
        // gives "a".
        var article = word.Length > 0 && "aeiou".Contains(char.ToLowerInvariant(word[0])) ? "an" : "a";
        return "Add " + article + " " + word;
    }
    /// <summary>The card's button back to its own page from a form ("Back to properties").</summary>
    public static string BackTo(MasterKind kind) =>
        "Back to " + (kind == MasterKind.Property ? "properties" : MasterRegister.Label(kind).ToLowerInvariant() + "s");
    /// <summary>What stays said when the page is left by another route, so the typed record is
    /// known to be not saved yet.</summary>
    public string KeptNote => IsEdit
        ? "Not saved: your changes to " + MasterRegister.Label(Kind).ToLowerInvariant() + " " + EditingKey + " are kept as you left them. "
            + "Edit on its row opens them again."
        : "Not saved: your new " + MasterRegister.Label(Kind).ToLowerInvariant() + " is kept as you left it. " + AddLabel(Kind) + " opens it again.";

    /// <summary>
    /// Saves the record into the books file: CSV with the columns' headers and the fields' values,
    /// parsed and checked by the kernel - the point of parsing the text back is that a record saved
    /// here is meant for the books exactly as a csv dropped from a program is. A bank account is
    /// also checked against the books: it may post only to an account marked as a bank account.
    /// Returns null when the form is refused - the refusals are on the vm.
    /// </summary>
    public string? Save(BooksFile books)
    {
        var csv = new System.Text.StringBuilder();
        csv.AppendLine(string.Join(",", Columns.Select(c => Quote(c.Header))));
        // Values has one cell per column, so the header row and the value row always have the same
        // width.
        csv.AppendLine(string.Join(",", Values.Select(Quote)));             // a typed comma stays in its cell

        var import = MasterCsv.Parse(Kind, EntityId, csv.ToString());
        if (!import.Accepted)
        {
            // Nothing is written while refusals stand, so a refused form leaves the books as they
            // were.
            Refusals = import.Refusals.Select(StripRowPrefix).ToList();     // row one is the head, never a row a person entered
            return null;
        }
        // The bank check runs after the parse, so it only sees a record the kernel accepted. Only
        // one data row is sent, so Records[0] is the record from this form.
        if (import.Records[0] is BankAccount bank && RefuseNonBankGl(books, bank) is { } refusal)
        {
            Refusals = [refusal];
            return null;
        }

        string? saved;
        try
        {
            // a saved form gains an edit to its record, an unsaved form an addition
            if (EditingKey is { } editing)
            {
                // The record is named by the saved key, not by its first field, so an edit cannot
                // move the record to another key.
                MasterEdits.Update(books, Kind, EntityId, editing, import.Records[0]);
                Refusals = [];
                saved = MasterRegister.Label(Kind) + " " + editing + " updated.";
            }
            else
            {
                // A kind with no case here is not added, yet the save still reports it as added.
                switch (import.Records[0])
                {
                    case Account a: books.AddAccount(a); break;
                    case Property p: books.AddProperty(p); break;
                    case BankAccount b: books.AddBankAccount(b); break;
                    case ChargeCode c: books.AddChargeCode(c); break;
                    case TaxRate x: books.AddTaxRate(x); break;
                }
                Refusals = [];
                // Values[0] is the record's code as typed, since the parse has already passed.
                saved = MasterRegister.Label(Kind) + " " + Values[0] + " added.";
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or PostingException)
        {
            // Refusals from the books file come through as their own text, with no row prefix to
            // strip.
            Refusals = [ex.Message];                                        // a record named elsewhere in the file
            return null;
        }
        catch (Exception ex) when (ex.GetType().Name == "SqliteException")
        {
            // codes are unique within a company
            Refusals = [Values[0] + " is already in use. Codes are unique within a company."];
            // The exception type is matched by name, so this shell needs no reference to the
            // SQLite library.
            return null;
        }
        return saved;
    }

    /// <summary>
    /// The refusal a bank account's GL account is held to, or null when the account passes:
    /// the bank account may post to no account of the books that is not marked as a bank account.
    /// </summary>
    public static string? RefuseNonBankGl(BooksFile books, BankAccount bank)
    {
        // The code must match exactly as a member of the entity's bank GL codes. When it doesn't,
        // the message says whether the account is missing or just not marked.
        if (books.BankGlCodes(bank.EntityId).Contains(bank.GlAccountCode)) return null;
        return books.GetAccount(bank.EntityId, bank.GlAccountCode) is { } account
            ? bank.GlAccountCode + " " + account.NameEn + " is not a bank account. A bank account posts "
              + "only to an account marked as a bank account; mark it on the account's own form under "
              + "Master data, if it is one."
            : "There is no account " + bank.GlAccountCode + ". A bank account posts to one of your "
              + "bank accounts in the chart.";
    }

    // The parser numbers its rows with the csv's head as row one; behind a form's own head the
    // prefix would read as a row the person never had. Strip it, and capitalise what follows.
    private static string StripRowPrefix(string refusal) => refusal.IndexOf(": ", StringComparison.Ordinal) is > 0 and var i
        && refusal.StartsWith("Row ", StringComparison.Ordinal)
            ? char.ToUpperInvariant(refusal[i + 2]) + refusal[(i + 3)..]
            : refusal;

    /// <summary>
    /// This follows CSV quoting: a cell with a comma or a quote is wrapped in quotes, and inner
    /// quotes are doubled, so a"b becomes "a""b". A line break inside a cell is left unquoted.
    /// </summary>
    private static string Quote(string v) => v.Contains(',') || v.Contains('"') ? "\"" + v.Replace("\"", "\"\"") + "\"" : v;
}
