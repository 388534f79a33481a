using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace GardeLia.Kernel;

public sealed partial class BooksFile : IDisposable
{
    /// <summary>Each journal's id, doc_no, dates, source, counterparty, description and who posted it, in id order.</summary>
    public IReadOnlyList<(long Id, string DocNo, DateOnly DocDate, DateOnly PostingDate, string SourceType, string? CounterpartyName, string Description, string? PostedBy)> GetJournalHeaders()
    {
        var rows = new List<(long, string, DateOnly, DateOnly, string, string?, string, string?)>();
        using var cmd = Connection.CreateCommand();
        cmd.CommandText = "SELECT id,doc_no,doc_date,posting_date,source_type,counterparty_name,description,posted_by FROM journal ORDER BY id;";
        using var r = cmd.ExecuteReader();
        while (r.Read())
            rows.Add((r.GetInt64(0), r.GetString(1), Ymd(r.GetString(2)),
                Ymd(r.GetString(3)), r.GetString(4), r.IsDBNull(5) ? null : r.GetString(5), r.GetString(6), r.IsDBNull(7) ? null : r.GetString(7)));
        return rows;
    }

    /// <summary>The number of currently effective journals (not a reversal, not reversed by another journal) for each source document id of one source type.</summary>
    public IReadOnlyDictionary<string, int> StandingJournalsBySource(string sourceType)
    {
        // Keys use ordinal comparison, so source ids that differ only in case stay separate.
        var map = new Dictionary<string, int>(StringComparer.Ordinal);
        using var cmd = Connection.CreateCommand();
        // A journal counts as standing only if it is not itself a reversal and no other journal
        // points back at it through reverses_journal_id.
        cmd.CommandText = """
            SELECT j.source_doc_id, count(*) FROM journal j
            WHERE j.source_type = $t AND j.source_doc_id IS NOT NULL AND j.is_reversal = 0
              AND NOT EXISTS (SELECT 1 FROM journal r WHERE r.reverses_journal_id = j.id)
            GROUP BY j.source_doc_id;
            """;
        cmd.Parameters.AddWithValue("$t", sourceType);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            map[r.GetString(0)] = r.GetInt32(1);
        return map;
    }

    /// <summary>The number of audit records in this file.</summary>
    public int AuditCount()
    {
        using var cmd = Connection.CreateCommand();
        cmd.CommandText = "SELECT count(*) FROM audit_log;";
        // count(*) comes back as a long, so it is converted with the invariant culture.
        return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>The next document number for a prefix: the highest numeric suffix after "prefix-", plus one, as five digits.</summary>
    public string NextDocumentNumber(string prefix)
    {
        // A blank or whitespace prefix throws here, before any query runs.
        ArgumentException.ThrowIfNullOrWhiteSpace(prefix);
        using var cmd = Connection.CreateCommand();
        // SUBSTR starts at LENGTH(prefix)+2, which skips the prefix and its dash. For "INV" and
        // "INV-00041" it reads "00041", and CAST gives 41. A suffix that isn't numeric casts to 0.
        // With no matching rows, COALESCE gives 0.
        cmd.CommandText = "SELECT COALESCE(MAX(CAST(SUBSTR(doc_no, LENGTH($p) + 2) AS INTEGER)), 0) FROM journal WHERE doc_no LIKE $p || '-%';";
        cmd.Parameters.AddWithValue("$p", prefix);
        // The next number is the highest existing suffix plus one. If the highest is 41, this
        // returns 42; if there are no matching rows, it returns 1.
        var next = Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) + 1;
        // D5 pads to at least five digits, so 42 becomes "INV-00042". It does not truncate, so
        // 123456 stays six digits.
        return prefix + "-" + next.ToString("D5", CultureInfo.InvariantCulture);
    }

    // ---- record-history surface ------------------
    // Reads a file's structure from the file itself: its tables and their
    // columns; the columns that claim to be references to masters, and whether
    // anything still points at a given value.

    /// <summary>All tables this file holds.</summary>
    public IReadOnlyList<string> TableNames()
    {
        var names = new List<string>();
        using var cmd = Connection.CreateCommand();
        cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' ORDER BY name;";
        using var r = cmd.ExecuteReader();
        while (r.Read()) names.Add(r.GetString(0));
        return names;
    }

    /// <summary>The column names of one table, in schema order.</summary>
    public IReadOnlyList<string> ColumnNames(string table)
    {
        var cols = new List<string>();
        using var cmd = Connection.CreateCommand();
        cmd.CommandText = "PRAGMA table_info(\"" + table.Replace("\"", "\"\"") + "\");";
        using var r = cmd.ExecuteReader();
        while (r.Read()) cols.Add(r.GetString(1)); // column 1 is "name"
        return cols;
    }

    /// <summary>Every other table and column that references a given master kind, as declared by name in <see cref="MasterRegister"/>.</summary>
    public IReadOnlyList<(string Table, string Column)> ReferenceColumns(MasterKind kind, string home)
    {
        var found = new List<(string, string)>();
        foreach (var table in TableNames())
        {
            // The master's own table and SQLite's internal sqlite_ tables are skipped, so only
            // other tables count as references.
            if (table == home || table.StartsWith("sqlite_", StringComparison.Ordinal)) continue;
            foreach (var col in ColumnNames(table))
                if (MasterRegister.IsReference(kind, col)) found.Add((table, col));
        }
        return found;
    }

    /// <summary>Count the rows still pointing at a given master key; a table with an `entity_id` column scopes by building too.</summary>
    public int CountReferences(string table, string column, string entityId, string key)
    {
        // Only tables that have an entity_id column are limited to the given building. Other
        // tables count matches across every entity.
        var scoped = ColumnNames(table).Contains("entity_id", StringComparer.Ordinal);
        var quotedTable = table.Replace("\"", "\"\"");
        var quotedColumn = column.Replace("\"", "\"\"");
        using var cmd = Connection.CreateCommand();
        cmd.CommandText = scoped
            ? $"SELECT COUNT(*) FROM \"{quotedTable}\" WHERE \"{quotedColumn}\"=$k AND entity_id=$e;"
            : $"SELECT COUNT(*) FROM \"{quotedTable}\" WHERE \"{quotedColumn}\"=$k;";
        cmd.Parameters.AddWithValue("$k", key);
        if (scoped) cmd.Parameters.AddWithValue("$e", entityId);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>Execute a master statement with its parameters; returns the number of rows affected.</summary>
    public int ExecMaster(string sql, params (string Name, object? Value)[] ps)
    {
        using var cmd = Connection.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (n, v) in ps) cmd.Parameters.AddWithValue(n, v);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>A bank account's pinned GL code, for the books GL-cross-check.</summary>
    public string? BankAccountGlCode(string entityId, string id)
    {
        using var cmd = Connection.CreateCommand();
        cmd.CommandText = "SELECT gl_account_code FROM bank_account WHERE entity_id=$e AND id=$id;";
        cmd.Parameters.AddWithValue("$e", entityId);
        cmd.Parameters.AddWithValue("$id", id);
        return cmd.ExecuteScalar() as string;
    }

    /// <summary>Whether a charge code is built-in — not deletable. Missing → false (not built-in).</summary>
    public bool IsBuiltInChargeCode(string entityId, string code)
    {
        using var cmd = Connection.CreateCommand();
        cmd.CommandText = "SELECT is_builtin FROM charge_code WHERE entity_id=$e AND code=$c;";
        cmd.Parameters.AddWithValue("$e", entityId);
        cmd.Parameters.AddWithValue("$c", code);
        // SQLite returns integers as long, so only a stored 1 counts as built-in. A missing row or
        // NULL gives false.
        return cmd.ExecuteScalar() is long b && b == 1;
    }

    /// <summary>When a master row was blocked; null when it is not blocked. tax_rate carries no blocked_utc column, so that kind is always null rather than reaching its home table.</summary>
    public DateTime? BlockedAt(MasterKind kind, string entityId, string key)
    {
        // tax_rate has no blocked_utc column, so querying its home table would fail.
        if (kind == MasterKind.TaxRate) return null;
        var (home, pkCol) = MasterRegister.Home(kind);
        using var cmd = Connection.CreateCommand();
        cmd.CommandText = $"SELECT blocked_utc FROM \"{home}\" WHERE entity_id=$e AND \"{pkCol}\"=$k;";
        cmd.Parameters.AddWithValue("$e", entityId);
        cmd.Parameters.AddWithValue("$k", key);
        // RoundtripKind keeps the stored kind, such as UTC, instead of converting to local time. A
        // missing row or NULL gives null.
        return cmd.ExecuteScalar() is string s ? DateTime.Parse(s, null, DateTimeStyles.RoundtripKind) : null;
    }

    internal SqliteConnection Connection => _conn;

    void ExecParams(string sql, params (string Name, object? Value)[] ps)
        => ExecParams((SqliteTransaction?)null, sql, ps);

    void ExecParams(SqliteTransaction? tx, string sql, params (string Name, object? Value)[] ps)
    {
        using var cmd = _conn.CreateCommand();
        if (tx is not null) cmd.Transaction = tx;
        cmd.CommandText = sql;
        foreach (var (n, v) in ps) cmd.Parameters.AddWithValue(n, v);
        cmd.ExecuteNonQuery();
    }

    static string Scalar(SqliteConnection conn, string sql)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        return cmd.ExecuteScalar()?.ToString() ?? "";
    }

    static void Exec(SqliteConnection conn, string sql, SqliteTransaction? tx = null)
    {
        using var cmd = conn.CreateCommand();
        if (tx is not null) cmd.Transaction = tx;
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    public void Dispose()
    {
        try
        {
            // TRUNCATE folds the write-ahead log into the main file and empties the log. That
            // leaves the database self-contained on disk. A failure here must not stop the close.
            Exec(_conn, "PRAGMA wal_checkpoint(TRUNCATE);");
        }
        catch
        {
            // best effort: the connection is closed regardless
        }
        _conn.Dispose();
        // Pooled handles would otherwise keep the file open after this object is disposed.
        SqliteConnection.ClearAllPools();
        // The lock is released last, only after the connection and the pools no longer hold the
        // file.
        _lock?.Dispose();
    }

    // ---- SQL-native paged drawer reads -------------------------------------
    // All three history tabs page and filter in SQL. Each criteria field's NULL
    // sentinel neutralises the filter so the same statement serves filtered and
    // unfiltered queries.

    /// <summary>
    /// The journals tab: document identity, AGGREGATED amount (sum of debit lines),
    /// aggregated line count, and the "corrected ±" flag. Corrected = the document number appears in
    /// some reversal journal's doc_no (reversal used in full: REV- + document number) — the
    /// amount is the document's own total, so both the grand and the original of a reverse-then-repost
    /// correction read the same; the flag names which lines are corrections.
    /// </summary>
    public HistoryPage<JournalListRow> QueryJournals(string entityId, HistoryCriteria c, out Fils netTotal)
    {
        int total;
        {
            // Grand totals over the filtered set, computed before the page — users must see the
            // grand totals of the filtered set too. Reversals and reversed documents net to zero,
            // so they are excluded from the net total.
            using var cmd = Connection.CreateCommand();
            // The count and net total come from the whole filtered set, because LIMIT/OFFSET is
            // left out of this statement. The page query below repeats the same CTE and status
            // filter, so the two statements must be edited together or total will disagree with
            // the rows. The unary + on entity_id is SQLite's way of keeping that column's index
            // out of the query plan. substr(r.doc_no,5) drops the four characters "REV-", so
            // "REV-INV-00042" marks "INV-00042" as reversed. The net sum zeroes both reversal
            // journals and the journals they reversed, because together those pairs cancel.
            cmd.CommandText = """
WITH f AS (
        SELECT j.id, j.doc_no, j.posting_date, j.source_type, j.description, j.counterparty_name, j.posted_by,
               (SELECT coalesce(sum(x.debit_fils),0) FROM journal_line x WHERE x.journal_id=j.id AND +x.entity_id=$e) AS amount,
               (SELECT count(*) FROM journal_line x WHERE x.journal_id=j.id AND +x.entity_id=$e) AS nlines,
               (j.doc_no IN (SELECT substr(r.doc_no,5) FROM journal r WHERE r.source_type='reversal' AND substr(r.doc_no,1,4)='REV-')) AS reversed
        FROM journal j
        WHERE EXISTS(SELECT 1 FROM journal_line l WHERE l.journal_id=j.id AND +l.entity_id=$e
                       AND ($prop IS NULL OR l.property_id LIKE $prop ESCAPE '\')
                       AND ($acct IS NULL OR l.account_code LIKE $acct ESCAPE '\'))
          AND ($from IS NULL OR j.posting_date >= $from)
          AND ($to IS NULL OR j.posting_date <= $to)
          AND ($party IS NULL OR coalesce(j.counterparty_name,'') LIKE $party ESCAPE '\')
          AND ($doc IS NULL OR j.doc_no LIKE $doc ESCAPE '\'))
                SELECT count(*), coalesce(sum(CASE WHEN source_type='reversal' OR reversed=1 THEN 0 ELSE amount END),0)
                FROM f WHERE 
        ($status IS NULL
         OR ($status='reversal' AND substr(doc_no,1,4)='REV-')
         OR ($status='reversed' AND reversed=1)
         OR ($status='standing' AND reversed=0 AND substr(doc_no,1,4)<>'REV-'));
""";
            Bind(cmd, entityId, c);
            using var r = cmd.ExecuteReader();
            // An aggregate with no GROUP BY always yields exactly one row, so this single Read is
            // enough even when nothing matches. In that case the count is 0 and COALESCE makes the
            // sum 0.
            r.Read();
            total = r.GetInt32(0);
            netTotal = new Fils(r.GetInt64(1));
        }
        var rows = new List<JournalListRow>();
        {
            using var cmd = Connection.CreateCommand();
            // Rows are newest first. id breaks ties on the same posting_date, so OFFSET paging
            // stays stable across pages.
            cmd.CommandText = """
WITH f AS (
        SELECT j.id, j.doc_no, j.posting_date, j.source_type, j.description, j.counterparty_name, j.posted_by,
               (SELECT coalesce(sum(x.debit_fils),0) FROM journal_line x WHERE x.journal_id=j.id AND +x.entity_id=$e) AS amount,
               (SELECT count(*) FROM journal_line x WHERE x.journal_id=j.id AND +x.entity_id=$e) AS nlines,
               (j.doc_no IN (SELECT substr(r.doc_no,5) FROM journal r WHERE r.source_type='reversal' AND substr(r.doc_no,1,4)='REV-')) AS reversed
        FROM journal j
        WHERE EXISTS(SELECT 1 FROM journal_line l WHERE l.journal_id=j.id AND +l.entity_id=$e
                       AND ($prop IS NULL OR l.property_id LIKE $prop ESCAPE '\')
                       AND ($acct IS NULL OR l.account_code LIKE $acct ESCAPE '\'))
          AND ($from IS NULL OR j.posting_date >= $from)
          AND ($to IS NULL OR j.posting_date <= $to)
          AND ($party IS NULL OR coalesce(j.counterparty_name,'') LIKE $party ESCAPE '\')
          AND ($doc IS NULL OR j.doc_no LIKE $doc ESCAPE '\'))
                SELECT id, doc_no, posting_date, source_type, description, counterparty_name, posted_by, amount, nlines, reversed
                FROM f WHERE 
        ($status IS NULL
         OR ($status='reversal' AND substr(doc_no,1,4)='REV-')
         OR ($status='reversed' AND reversed=1)
         OR ($status='standing' AND reversed=0 AND substr(doc_no,1,4)<>'REV-'))
                ORDER BY posting_date DESC, id DESC LIMIT $take OFFSET $skip;
""";
            Bind(cmd, entityId, c);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                rows.Add(new JournalListRow(r.GetInt64(0), r.GetString(1), Ymd(r.GetString(2)),
                    r.GetString(3), r.GetString(4), r.IsDBNull(5) ? null : r.GetString(5),
                    r.IsDBNull(6) ? null : r.GetString(6), new Fils(r.GetInt64(7)),
                    r.GetInt32(8), r.GetInt64(9) != 0));
        }
        return new HistoryPage<JournalListRow>(rows, total);
    }

    /// <summary>
    /// The side picks which amount column must be non-zero, so a line with both columns non-zero
    /// appears on both tabs. When a journal has no counterparty name, the party filter falls back
    /// to matching its description. The $control parameter is bound separately by each caller, not
    /// by Bind.
    /// </summary>
    static string ControlSet(ControlSide side) => $"""
        SELECT l.id, l.journal_id, l.posting_date, j.doc_no, j.source_type, j.description, j.counterparty_name,
               l.property_id, l.account_code, l.debit_fils, l.credit_fils
        FROM journal_line l CROSS JOIN journal j ON j.id = l.journal_id
        WHERE l.entity_id=$e AND l.account_code=$control AND {(side == ControlSide.Debit ? "l.debit_fils<>0" : "l.credit_fils<>0")}
          AND ($from IS NULL OR l.posting_date >= $from)
          AND ($to IS NULL OR l.posting_date <= $to)
          AND ($prop IS NULL OR l.property_id LIKE $prop ESCAPE '\')
          AND ($doc IS NULL OR j.doc_no LIKE $doc ESCAPE '\')
          AND ($party IS NULL OR coalesce(j.counterparty_name,'') LIKE $party ESCAPE '\'
               OR (coalesce(j.counterparty_name,'')='' AND j.description LIKE $party ESCAPE '\'))
        """;

    /// <summary>The control tabs: one side of the named control account's lines in this
    /// entity, with the journal's description; the filtered side-total is returned with the page for
    /// the drawer's ±{total} label.</summary>
    public HistoryPage<ControlLineRow> QueryControlLines(string entityId, string controlAccount,
        ControlSide side, HistoryCriteria c, out Fils sideTotal)
    {
        int total;
        {
            using var cmd = Connection.CreateCommand();
            // The side-total sums only the chosen side's column over the filtered set, with no
            // paging. For example, debit lines of 500 and 250 give 750.
            cmd.CommandText = $"""
WITH f AS ({ControlSet(side)})
                SELECT count(*), coalesce(sum({(side == ControlSide.Debit ? "debit_fils" : "credit_fils")}),0) FROM f;
""";
            Bind(cmd, entityId, c);
            cmd.Parameters.AddWithValue("$control", controlAccount);
            using var r = cmd.ExecuteReader();
            r.Read();
            total = r.GetInt32(0);
            sideTotal = new Fils(r.GetInt64(1));
        }
        var rows = new List<ControlLineRow>();
        {
            using var cmd = Connection.CreateCommand();
            cmd.CommandText = $"""
WITH f AS ({ControlSet(side)})
                SELECT * FROM f ORDER BY posting_date, journal_id, id LIMIT $take OFFSET $skip;
""";
            Bind(cmd, entityId, c);
            cmd.Parameters.AddWithValue("$control", controlAccount);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                rows.Add(new ControlLineRow(r.GetInt64(0), r.GetInt64(1), Ymd(r.GetString(2)),
                    r.GetString(3), r.GetString(4), r.GetString(5),
                    r.IsDBNull(6) ? null : r.GetString(6), r.GetString(7), r.GetString(8),
                    new Fils(r.GetInt64(9)), new Fils(r.GetInt64(10))));
        }
        return new HistoryPage<ControlLineRow>(rows, total);
    }

    /// <summary>The PDCs tab: register slice with tenant resolved from the lease, plus
    /// the filtered set's amounts and counts (on-hand = sum of OnHand gross; bounced carries its
    /// stored amount).</summary>
    public HistoryPage<(PdcMaster Pdc, string Tenant)> QueryPdcs(string entityId, HistoryCriteria c,
        out Fils onHand, out int bouncedCount, out Fils bounced)
    {
        int total;
        {
            using var cmd = Connection.CreateCommand();
            // The LEFT JOIN keeps cheques whose lease row is missing; their tenant reads as ''.
            // The document filter matches either the cheque number or the lease id. Status is an
            // exact match on state, not a LIKE. On-hand and bounced amounts both sum gross_fils,
            // and bounced also gets a row count.
            cmd.CommandText = """
WITH f AS (
        SELECT p.cheque_no, p.lease_id, p.property_id, p.direction, p.gross_fils, p.net_fils, p.due_date,
               p.covered_from, p.covered_to, p.state, p.replaces_cheque_no, coalesce(l.tenant_name,'') AS tenant
        FROM pdc p LEFT JOIN lease l ON l.id = p.lease_id
        WHERE p.entity_id=$e
          AND ($from IS NULL OR p.due_date >= $from)
          AND ($to IS NULL OR p.due_date <= $to)
          AND ($prop IS NULL OR p.property_id LIKE $prop ESCAPE '\')
          AND ($party IS NULL OR coalesce(l.tenant_name,'') LIKE $party ESCAPE '\')
          AND ($doc IS NULL OR p.cheque_no LIKE $doc ESCAPE '\' OR p.lease_id LIKE $doc ESCAPE '\')
          AND ($status IS NULL OR p.state = $status))
                SELECT count(*), coalesce(sum(CASE WHEN state='OnHand' THEN gross_fils ELSE 0 END),0),
                       coalesce(sum(CASE WHEN state='Bounced' THEN 1 ELSE 0 END),0),
                       coalesce(sum(CASE WHEN state='Bounced' THEN gross_fils ELSE 0 END),0) FROM f;
""";
            Bind(cmd, entityId, c);
            using var r = cmd.ExecuteReader();
            r.Read();
            total = r.GetInt32(0);
            onHand = new Fils(r.GetInt64(1));
            bouncedCount = r.GetInt32(2);
            bounced = new Fils(r.GetInt64(3));
        }
        var rows = new List<(PdcMaster, string)>();
        {
            using var cmd = Connection.CreateCommand();
            cmd.CommandText = """
WITH f AS (
        SELECT p.cheque_no, p.lease_id, p.property_id, p.direction, p.gross_fils, p.net_fils, p.due_date,
               p.covered_from, p.covered_to, p.state, p.replaces_cheque_no, coalesce(l.tenant_name,'') AS tenant
        FROM pdc p LEFT JOIN lease l ON l.id = p.lease_id
        WHERE p.entity_id=$e
          AND ($from IS NULL OR p.due_date >= $from)
          AND ($to IS NULL OR p.due_date <= $to)
          AND ($prop IS NULL OR p.property_id LIKE $prop ESCAPE '\')
          AND ($party IS NULL OR coalesce(l.tenant_name,'') LIKE $party ESCAPE '\')
          AND ($doc IS NULL OR p.cheque_no LIKE $doc ESCAPE '\' OR p.lease_id LIKE $doc ESCAPE '\')
          AND ($status IS NULL OR p.state = $status)) SELECT * FROM f ORDER BY due_date, cheque_no LIMIT $take OFFSET $skip;
""";
            Bind(cmd, entityId, c);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                rows.Add((new PdcMaster(r.GetString(0), r.GetString(1), entityId, r.GetString(2),
                    r.GetString(3), new Fils(r.GetInt64(4)), new Fils(r.GetInt64(5)),
                    Ymd(r.GetString(6)), Ymd(r.GetString(7)), Ymd(r.GetString(8)), r.GetString(9),
                    r.IsDBNull(10) ? null : r.GetString(10)), r.GetString(11)));
        }
        return new HistoryPage<(PdcMaster, string)>(rows, total);
    }

    // ---- shared filter binding ---------------------------------------------
    static object Like(string? text) => string.IsNullOrWhiteSpace(text) ? DBNull.Value
        : "%" + text.Trim().Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";

    static object DateParam(DateOnly? d) => d is { } x ? Ymd(x) : DBNull.Value;

    /// <summary>
    /// Blank status becomes NULL, which means "any status". Otherwise the value is trimmed and
    /// compared exactly.
    /// </summary>
    static object Text(string? s) => string.IsNullOrWhiteSpace(s) ? DBNull.Value : s.Trim();

    /// <summary>
    /// Every history statement gets the same parameter set, including parameters a particular
    /// statement may not reference.
    /// </summary>
    void Bind(SqliteCommand cmd, string entityId, HistoryCriteria c)
    {
        cmd.Parameters.AddWithValue("$e", entityId);
        cmd.Parameters.AddWithValue("$from", DateParam(c.From));
        cmd.Parameters.AddWithValue("$to", DateParam(c.To));
        cmd.Parameters.AddWithValue("$prop", Like(c.Property));
        cmd.Parameters.AddWithValue("$party", Like(c.Party));
        cmd.Parameters.AddWithValue("$acct", Like(c.Account));
        cmd.Parameters.AddWithValue("$doc", Like(c.Document));
        cmd.Parameters.AddWithValue("$status", Text(c.Status));
        cmd.Parameters.AddWithValue("$take", c.Take);
        cmd.Parameters.AddWithValue("$skip", c.Skip);
    }
}
