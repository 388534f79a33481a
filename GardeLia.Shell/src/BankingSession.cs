using System.Globalization;
using System.IO;
using GardeLia.Banking;
using GardeLia.Kernel;

namespace GardeLia.Shell;

/// <summary>
/// The Banking screen's hold on the statements in the books: which one is on screen, which bank
/// account the next import is for, a removal waiting for its yes, and the last refusal. The
/// statements themselves live in the books (<see cref="StatementStore"/>); this keeps only the
/// choices made on the screen, and builds the reconciliation from them.
/// </summary>
/// <remarks>
/// A statement is for one bank account and is matched against that account's own ledger
/// (<see cref="Reconciliation.BankLedger"/>); one that names no bank account is matched against
/// the open invoices only, until the bank account is set.
/// </remarks>
public sealed class BankingSession
{
    /// <summary>
    /// A statement brought in already parsed, without a file: held for this session only and
    /// never written to the books.
    /// </summary>
    private sealed record Adopted(BankStatement Statement, string Label, string? BankAccountId);

    private Adopted? _adopted;
    private string? _pendingRemoveId;

    // The statement the last build was for, so a change of statement puts the history filter
    // back on its opening window.
    private object? _builtFor;

    /// <summary>The stored statement on screen, or null when none is (or an adopted one is).</summary>
    public string? ShownId { get; private set; }

    /// <summary>
    /// The bank account chosen for the next import. Null until chosen; with exactly one bank
    /// account in the books, <see cref="EffectiveImportBank"/> takes that one instead.
    /// </summary>
    public string? ImportBankAccountId { get; set; }

    /// <summary>The last refusal, in words for the screen; null when the last action went through.</summary>
    public string? Problem { get; private set; }

    /// <summary>Whether a statement is on screen, stored or adopted.</summary>
    public bool HasStatement => _adopted is not null || ShownId is not null;

    /// <summary>
    /// The label a statement was stored under, in the bank's words: the :25: account is the bank's
    /// own account number, so "account 1, from the file old.sta" is never read as ledger account 1.
    /// </summary>
    public static string StatementWords(string sourceLabel) =>
        sourceLabel.StartsWith("account ", StringComparison.Ordinal)
            ? "the bank's account number " + sourceLabel["account ".Length..]
            : sourceLabel;

    /// <summary>
    /// A statement the books refused as already imported, as a sentence, with what to do next.
    /// </summary>
    public static string ImportRefusal(string reason) =>
        (Sentence(reason) + " Choose another file, or remove the earlier import from the list below first.").TrimStart();

    /// <summary>Forgets everything chosen on the screen, as when the books close.</summary>
    public void Clear()
    {
        _adopted = null;
        _pendingRemoveId = null;
        _builtFor = null;
        ShownId = null;
        ImportBankAccountId = null;
        Problem = null;
    }

    /// <summary>Puts the most recently imported statement of these books back on screen.</summary>
    public void Restore(BooksFile books, string entityId)
    {
        Clear();
        ShownId = StatementStore.Latest(books, entityId)?.Master.Id;
    }

    /// <summary>
    /// The bank account the next import goes to: the one chosen, while it is in the books;
    /// otherwise the only one there is; otherwise none, since two or more are never guessed between.
    /// </summary>
    public string? EffectiveImportBank(BooksFile books, string entityId) =>
        EffectiveImportBank(books.GetBankAccounts(entityId));

    private string? EffectiveImportBank(IReadOnlyList<BankAccount> accounts)
    {
        if (ImportBankAccountId is { } chosen && accounts.Any(b => b.Id == chosen))
            return chosen;
        return accounts.Count == 1 ? accounts[0].Id : null;
    }

    /// <summary>
    /// Whether an import can be asked for: the books hold a bank account and it is known which one
    /// the statement is for. When not, <see cref="Problem"/> says what to do.
    /// </summary>
    public bool ReadyToImport(BooksFile books, string entityId)
    {
        var accounts = books.GetBankAccounts(entityId);
        if (accounts.Count == 0)
        {
            Problem = "There is no bank account in these books yet, so a statement has nowhere to go. "
                + "Add one in Master data, under Bank account, then import its statement.";
            return false;
        }
        if (EffectiveImportBank(accounts) is null)
        {
            Problem = $"Choose which bank account the statement is for, under Bank account for the next import: "
                + $"these books hold {accounts.Count}, and a statement is matched only against its own account's ledger.";
            return false;
        }
        Problem = null;
        return true;
    }

    /// <summary>
    /// Reads an MT940 file, saves its statement in the books for a bank account, and puts it on
    /// screen. A file is imported whole or not at all; on a refusal nothing is stored and
    /// <see cref="Problem"/> says why. Returns whether it imported.
    /// </summary>
    public bool Load(BooksFile books, string entityId, string path, string? bankAccountId = null)
    {
        var accounts = books.GetBankAccounts(entityId);
        if (bankAccountId is null)
        {
            if (!ReadyToImport(books, entityId))
                return false;
            bankAccountId = EffectiveImportBank(accounts);
        }
        else if (!accounts.Any(b => b.Id == bankAccountId))
        {
            Problem = $"Bank account {bankAccountId} is not in these books, so nothing was imported. "
                + "Choose one of the bank accounts listed, or add it in Master data, under Bank account.";
            return false;
        }

        var name = Path.GetFileName(path);
        string text;
        try
        {
            text = File.ReadAllText(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Problem = $"The file {name} could not be read, so nothing was imported: {ex.Message}";
            return false;
        }

        var parsed = Mt940Import.Parse(text);
        if (!parsed.Clean)
        {
            Problem = parsed.Exceptions.Count == 0
                ? $"{name} is not an MT940 statement, so nothing was imported. A statement starts with its :20: reference."
                : $"{name} was not imported: "
                    + string.Join("; ", parsed.Exceptions.SelectMany(e => e.Errors.Select(err => $"message {e.Reference}: {err}")))
                    + ". A statement is imported whole or not at all.";
            return false;
        }
        // The books know a statement by its file's text, so one file is one statement.
        if (parsed.Statements.Count > 1)
        {
            Problem = $"{name} holds {parsed.Statements.Count} statements, so nothing was imported. "
                + "Import one statement per file, each for its own bank account.";
            return false;
        }

        var statement = parsed.Statements[0];
        if (statement.Lines.Count == 0)
        {
            Problem = $"The statement in {name} has no lines, so there is nothing to reconcile and nothing was imported.";
            return false;
        }
        var kept = books.GetEntities().FirstOrDefault(e => e.Id == entityId)?.BaseCurrency;
        if (kept is not null && statement.Currency != kept)
        {
            Problem = $"This statement is in {statement.Currency} and these books are kept in {kept}, so nothing was imported: "
                + "multi-currency is not in this version, and converting here would invent a rate. "
                + $"Import the statement of a bank account held in {kept}, or keep the {statement.Currency} account "
                + $"in books of its own, created in {statement.Currency}.";
            return false;
        }

        try
        {
            ShownId = StatementStore.Save(books, entityId, statement,
                $"account {statement.Account}, from the file {name}", text, DateTime.UtcNow, bankAccountId);
        }
        catch (PostingException ex)
        {
            // What is left for the books to refuse here is a statement already imported.
            Problem = ImportRefusal(ex.Message);
            return false;
        }
        _adopted = null;
        Problem = null;
        return true;
    }

    /// <summary>Brings in a statement already parsed, held for this session only, and shows it.</summary>
    public void Adopt(BankStatement statement, string label, string? bankAccountId)
    {
        _adopted = new Adopted(statement, label, bankAccountId);
        ShownId = null;
        Problem = null;
    }

    /// <summary>Puts a stored statement on screen. Returns false, changing nothing, when it is not in these books.</summary>
    public bool Show(BooksFile books, string entityId, string statementId)
    {
        if (!books.GetBankStatements(entityId).Any(s => s.Id == statementId))
            return false;
        ShownId = statementId;
        _adopted = null;
        Problem = null;
        return true;
    }

    /// <summary>Asks before removing a statement; <see cref="ConfirmRemove"/> does it.</summary>
    public void RequestRemove(string statementId) => _pendingRemoveId = statementId;

    public void CancelRemove() => _pendingRemoveId = null;

    /// <summary>
    /// Removes the statement asked about from the books. Nothing posted is touched. When it was
    /// the one on screen, the latest remaining statement takes its place. Returns whether one was removed.
    /// </summary>
    public bool ConfirmRemove(BooksFile books, string entityId)
    {
        var id = _pendingRemoveId;
        _pendingRemoveId = null;
        if (id is null || !books.GetBankStatements(entityId).Any(s => s.Id == id))
            return false;
        books.RemoveBankStatement(id);
        if (ShownId == id)
            ShownId = books.GetBankStatements(entityId).FirstOrDefault()?.Id;
        Problem = null;
        return true;
    }

    /// <summary>Records in the books which bank account a stored statement is for. Returns whether it did.</summary>
    public bool SetBankAccount(BooksFile books, string entityId, string statementId, string bankAccountId)
    {
        try
        {
            books.SetBankStatementBankAccount(entityId, statementId, bankAccountId);
        }
        catch (PostingException ex)
        {
            Problem = Sentence(ex.Message);
            return false;
        }
        Problem = null;
        return true;
    }

    /// <summary>
    /// Home's count over every statement held, whichever is on screen: the receipts left unmatched
    /// and the payments out not considered, and how many statements they come from.
    /// </summary>
    public (int Unmatched, int Out, int Statements) Unreconciled(BooksFile books, string entityId, string arAccount)
    {
        var accounts = books.GetBankAccounts(entityId);
        var open = Subledger.OpenItems(books, entityId, SubledgerKind.Receivable, arAccount);
        var ledgers = new Dictionary<string, IReadOnlyList<BankLedgerEntry>>(StringComparer.Ordinal);
        int unmatched = 0, paidOut = 0, statements = 0;

        void Add(BankStatement statement, string? bankAccountId)
        {
            var (_, receipts, payments) = Tally(statement, Ledger(books, entityId, accounts, bankAccountId, ledgers), open);
            unmatched += receipts;
            paidOut += payments;
            statements++;
        }

        foreach (var master in books.GetBankStatements(entityId))
            Add(StatementStore.Rebuild(books, master), master.BankAccountId);
        if (_adopted is { } adopted)
            Add(adopted.Statement, adopted.BankAccountId);
        return (unmatched, paidOut, statements);
    }

    /// <summary>
    /// The Banking screen: the statement on screen reconciled against its bank account's ledger and
    /// the open invoices on <paramref name="arAccount"/>, with the bank accounts, every statement
    /// held, a removal waiting for its yes, and the last refusal.
    /// </summary>
    public ReconciliationVm Build(BooksFile books, string entityId, string arAccount, HistoryFilterVm? history = null)
    {
        var accounts = books.GetBankAccounts(entityId);
        var stored = books.GetBankStatements(entityId);
        var ledgers = new Dictionary<string, IReadOnlyList<BankLedgerEntry>>(StringComparer.Ordinal);
        IReadOnlyList<OpenItem>? open = null;
        IReadOnlyList<OpenItem> Open() => open ??= Subledger.OpenItems(books, entityId, SubledgerKind.Receivable, arAccount);

        var master = _adopted is null && ShownId is { } shownId ? stored.FirstOrDefault(s => s.Id == shownId) : null;
        (BankStatement Statement, string Label, string? BankAccountId)? shown =
            _adopted is { } adopted ? (adopted.Statement, adopted.Label, adopted.BankAccountId)
            : master is not null ? (StatementStore.Rebuild(books, master), master.SourceLabel, master.BankAccountId)
            : null;

        // Another statement on screen opens on its own first page and its own latest line.
        object? builtFor = (object?)_adopted ?? master?.Id;
        if (!Equals(builtFor, _builtFor))
        {
            history?.Rebase();
            _builtFor = builtFor;
        }

        ReconciliationVm vm;
        if (shown is { } s)
        {
            vm = SurfaceData.BuildReconciliation(s.Statement, s.Label, books, entityId, arAccount,
                Ledger(books, entityId, accounts, s.BankAccountId, ledgers), Open(), history);
            var bank = accounts.FirstOrDefault(b => b.Id == s.BankAccountId);
            vm.BankAccountText = bank is not null
                ? $"For bank account {Named(bank)}, matched against its own ledger, ledger account {bank.GlAccountCode}."
                : s.BankAccountId is null
                    ? "This statement names no bank account, so it is matched against the open invoices only. "
                        + "Choose the bank account it is for, once, and it is matched against that account's ledger."
                    : $"For bank account {s.BankAccountId}, which is no longer in these books, so it is matched against the open invoices only.";
            vm.NeedsBankAccount = master is not null && master.BankAccountId is null;
        }
        else
        {
            vm = new ReconciliationVm { History = history };
        }

        vm.NoBankAccounts = accounts.Count == 0;
        foreach (var b in accounts)
            vm.BankAccounts.Add(new BankChoiceVm(b.Id, $"{Named(b)} (ledger account {b.GlAccountCode})"));
        vm.ImportBankAccountId = EffectiveImportBank(accounts) ?? "";
        vm.ShownStatementId = master?.Id ?? "";
        vm.Problem = Problem ?? "";

        if (stored.FirstOrDefault(x => x.Id == _pendingRemoveId) is { } doomed)
        {
            vm.PendingRemoveId = doomed.Id;
            vm.RemoveConfirmText = $"Remove this statement ({StatementWords(doomed.SourceLabel)}), for bank account {doomed.BankAccountId ?? "not set"}, "
                + $"imported on {doomed.ImportedUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}? "
                + "Its lines leave this screen and Home's count. Nothing posted is touched: every entry in the ledger stays as it is, "
                + "and the file can be imported again.";
        }

        foreach (var m in stored)
        {
            var isShown = m.Id == master?.Id;
            var statement = isShown ? shown!.Value.Statement : StatementStore.Rebuild(books, m);
            var matched = isShown
                ? vm.MatchedCount
                : Tally(statement, Ledger(books, entityId, accounts, m.BankAccountId, ledgers), Open()).Matched;
            var count = statement.Lines.Count;
            var period = count == 0 ? "no lines"
                : $"{Day(statement.Lines.Min(l => l.ValueDate))} - {Day(statement.Lines.Max(l => l.ValueDate))}";
            var bankAccount = m.BankAccountId ?? "not set";
            vm.Statements.Add(new StatementRowVm
            {
                Id = m.Id,
                BankAccount = bankAccount,
                Period = period,
                LineCount = count,
                Lines = Words.Count(count, "line"),
                Reconciled = $"{matched} of {count} matched",
                Imported = m.ImportedUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                Shown = isShown ? "on screen" : "",
                IsShown = isShown,
                Label = $"{m.SourceLabel} - account {bankAccount}, {period}, {Words.Count(count, "line")}",
            });
        }
        return vm;
    }

    /// <summary>
    /// One statement matched as the screen matches it: lines matched, receipts left unmatched, and
    /// payments out that nothing placed.
    /// </summary>
    private static (int Matched, int Unmatched, int Out) Tally(BankStatement statement, IReadOnlyList<BankLedgerEntry>? ledger, IReadOnlyList<OpenItem> open)
    {
        var result = Reconciliation.Reconcile(statement, ledger ?? [], open);
        // Compared by reference: two lines alike in every field are still two lines.
        var placed = result.Matches.Select(m => m.Line).ToHashSet(ReferenceEqualityComparer.Instance);
        return (result.MatchedCount,
            result.Unmatched.Count,
            statement.Lines.Count(l => !l.IsCredit && !placed.Contains(l)));
    }

    /// <summary>
    /// The ledger a statement is matched against: its bank account's ledger account, read once per
    /// account; none when the statement names no bank account in these books.
    /// </summary>
    private static IReadOnlyList<BankLedgerEntry>? Ledger(BooksFile books, string entityId,
        IReadOnlyList<BankAccount> accounts, string? bankAccountId,
        Dictionary<string, IReadOnlyList<BankLedgerEntry>> read)
    {
        if (accounts.FirstOrDefault(b => b.Id == bankAccountId) is not { } bank)
            return null;
        if (!read.TryGetValue(bank.GlAccountCode, out var ledger))
            read[bank.GlAccountCode] = ledger = Reconciliation.BankLedger(books, entityId, bank.GlAccountCode);
        return ledger;
    }

    private static string Named(BankAccount b) =>
        string.IsNullOrWhiteSpace(b.BankName) ? b.Id : $"{b.Id}, {b.BankName}";

    private static string Day(DateOnly d) => d.ToString("d MMM yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// The books' reasons start in lower case and have no closing stop; on the screen they are
    /// sentences.
    /// </summary>
    private static string Sentence(string reason)
    {
        var said = reason.Trim();
        if (said.Length == 0)
            return said;
        said = char.ToUpperInvariant(said[0]) + said[1..];
        return said.EndsWith('.') ? said : said + ".";
    }
}
