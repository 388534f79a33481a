using System.Security.Cryptography;
using System.Text;
using GardeLia.Kernel;

namespace GardeLia.Banking;

/// <summary>
/// Durable storage for parsed bank statements.
///
/// Identity is the SHA-256 of the statement text, so importing the same file twice maps
/// to the same statement id rather than a new one.
/// </summary>
public static class StatementStore
{
    public static string Fingerprint(string sourceText)
    {
        // Normalise line endings before hashing so the same statement from two machines maps
        // to one stored book rather than two. Stated openly: this is a convenience, not
        // tamper resistance — a deliberate edit will import as a new statement.
        var normalised = sourceText.Replace("\r\n", "\n").Replace("\r", "\n").TrimEnd('\n');
        // Lowercase hex of the 32-byte digest, 64 characters long.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalised))).ToLowerInvariant();
    }

    /// <summary>
    /// Uses the first 12 hex characters, so the fingerprint must be at least that long, and two
    /// statements sharing that prefix for one entity get the same id.
    /// </summary>
    public static string IdFor(string entityId, string fingerprint) =>
        $"BS-{entityId}-{fingerprint[..12]}";

    /// <summary>Saves a statement; returns its id, which is derived from the fingerprint.</summary>
    public static string Save(BooksFile books, string entityId, BankStatement statement,
        string sourceLabel, string sourceText, DateTime importedUtc,
        string? bankAccountId = null)
    {
        var fingerprint = Fingerprint(sourceText);
        var id = IdFor(entityId, fingerprint);
        var master = new BankStatementMaster(id, entityId, statement.Account,
            statement.Currency, statement.Opening, statement.Closing,
            sourceLabel, fingerprint, importedUtc, bankAccountId);
        // The line index is kept as the sequence number so Rebuild can return the lines in the
        // order they were imported.
        var lines = statement.Lines.Select((l, i) => new BankStatementLineMaster(id, i,
            l.ValueDate, l.SignedAmount, l.TxnCode, l.Reference, l.Narrative)).ToList();
        books.AddBankStatement(master, lines);
        return id;
    }

    /// <summary>Rebuilds the statement object from the stored rows.</summary>
    public static BankStatement Rebuild(BooksFile books, BankStatementMaster master)
    {
        var lines = books.GetBankStatementLines(master.Id)
            .Select(l => new BankStatementLine(l.ValueDate, l.SignedFils, l.TxnCode, l.Reference, l.Narrative))
            .ToList();
        return new BankStatement(master.Account, master.Currency, master.Opening, master.Closing, lines);
    }

    /// <summary>Most recently imported statement for an entity, if any.</summary>
    public static (BankStatementMaster Master, BankStatement Statement)? Latest(
        BooksFile books, string entityId)
    {
        // Takes the first row, which is the latest only if GetBankStatements returns newest first.
        var master = books.GetBankStatements(entityId).FirstOrDefault();
        return master is null ? null : (master, Rebuild(books, master));
    }
}
