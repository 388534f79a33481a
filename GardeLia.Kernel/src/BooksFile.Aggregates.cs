/*
 * Read-only queries over the SQLite connection in `_conn`: a paged lease register with its totals,
 * the latest dates on the journal, control accounts, cheques and leases, per-account posted
 * totals, a net credit balance, the connection's change count, the journal's source types and a
 * lease count. `LeaseListSql` is a shared filter that `QueryLeases` and `LatestLeaseEnd` each
 * prefix to their own final SELECT, with `Bind` filling its parameters. Each method creates and
 * disposes its own command.
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace GardeLia.Kernel;

public sealed partial class BooksFile : IDisposable
{
    // The lease register as a CTE named f, for one entity and the criteria bound to it. Months is the
    // sum of the segments; contracted is every segment's months times its rent, plus the stub rent.
    private const string LeaseListSql = @"WITH f AS (
        SELECT * FROM (
          SELECT l.id, l.property_id, l.tenant_name, l.lease_type,
                 CASE WHEN coalesce(l.start_date,'')='' THEN l.start_month ELSE l.start_date END AS sd,
                 (SELECT coalesce(sum(s.months),0) FROM lease_segment s WHERE s.lease_id=l.id) AS months,
                 (SELECT count(*) FROM lease_segment s WHERE s.lease_id=l.id) AS steps,
                 (SELECT s.monthly_cash_rent_fils FROM lease_segment s WHERE s.lease_id=l.id ORDER BY s.seq LIMIT 1) AS first_rent,
                 (SELECT coalesce(sum(s.months * s.monthly_cash_rent_fils),0) FROM lease_segment s WHERE s.lease_id=l.id) + l.stub_cash_rent_fils AS contracted,
                 l.stub_days AS stub_days
          FROM lease l
          WHERE l.entity_id=$e
            AND ($prop IS NULL OR l.property_id LIKE $prop ESCAPE '\')
            AND ($party IS NULL OR l.tenant_name LIKE $party ESCAPE '\')
            AND ($doc IS NULL OR l.id LIKE $doc ESCAPE '\'))
        WHERE ($to IS NULL OR sd <= $to)
          AND ($from IS NULL OR date(min(date(sd, '+' || months || ' months'), date(sd, 'start of month', '+' || (months + 1) || ' months', '-1 day')), '-1 day', '+' || stub_days || ' days') >= $from)) ";

    /// <summary>
    /// Runs the same lease filter twice. The first pass gets the count and contracted sum over
    /// every match, and the second fetches one page, so `total` and `contracted` describe the whole
    /// filtered set, not just the rows returned.
    /// </summary>
    public HistoryPage<LeaseListRow> QueryLeases(string entityId, HistoryCriteria c,
        out Fils contracted)
    {
        int total;
        using (var cq = _conn.CreateCommand())
        {
            // `coalesce` makes the sum 0 when nothing matches, so `GetInt64` never meets a NULL
            // here.
            cq.CommandText = LeaseListSql + "SELECT count(*), coalesce(sum(contracted),0) FROM f;";
            Bind(cq, entityId, c);
            using var r = cq.ExecuteReader();
            // An aggregate SELECT with no GROUP BY always yields exactly one row, so the result of
            // `Read` is not checked.
            r.Read();
            total = r.GetInt32(0);
            contracted = new Fils(r.GetInt64(1));
        }
        var rows = new List<LeaseListRow>();
        using var q = _conn.CreateCommand();
        // Ordering by id keeps pages stable between calls, so `$skip` and `$take` do not repeat or
        // drop leases.
        q.CommandText = LeaseListSql + "SELECT * FROM f ORDER BY id LIMIT $take OFFSET $skip;";
        Bind(q, entityId, c);
        using var rd = q.ExecuteReader();
        // Column positions follow the CTE's select list: id, property, tenant, type, sd, months,
        // steps, first_rent, contracted, stub_days. `first_rent` is NULL for a lease with no
        // segments and becomes `Fils.Zero`.
        while (rd.Read()) rows.Add(new LeaseListRow(
            rd.GetString(0), rd.GetString(1), rd.GetString(2), rd.GetString(3),
            Ymd(rd.GetString(4)), rd.GetInt32(5), rd.GetInt32(6),
            rd.IsDBNull(7) ? Fils.Zero : new Fils(rd.GetInt64(7)),
            new Fils(rd.GetInt64(8)), rd.GetInt32(9)));
        return new HistoryPage<LeaseListRow>(rows, total);
    }

    // The latest posting date on the journal, or null for an empty book.
    public DateOnly? LatestJournalDate(string entityId) => LatestDate(
        "SELECT max(posting_date) FROM journal_line WHERE entity_id=$e;", entityId);

    // The latest posting date on a control account, counting only lines on the given side.
    public DateOnly? LatestControlDate(string entityId, string controlAccount, ControlSide side) =>
        LatestDate("SELECT max(posting_date) FROM journal_line WHERE entity_id=$e AND account_code="
            + "$control AND " + (side == ControlSide.Debit ? "debit_fils<>0;" : "credit_fils<>0;"),
            entityId, ("$control", controlAccount));

    // The latest cheque due date.
    public DateOnly? LatestPdcDue(string entityId) => LatestDate(
        "SELECT max(due_date) FROM pdc WHERE entity_id=$e;", entityId);

    // The latest date a recorded lease runs to, or null when there is none.
    public DateOnly? LatestLeaseEnd(string entityId)
    {
        using var cq = _conn.CreateCommand();
        // Uses the same end-date expression as the CTE's `$from` test. It takes the earlier of sd
        // plus months and the last day of the month months after sd's month, steps back a day and
        // adds the stub days. For example, sd 2024-03-15 with 12 months gives min(2025-03-15,
        // 2025-03-31) = 2025-03-15, then 2025-03-14 with no stub days.
        cq.CommandText = LeaseListSql
            + "SELECT max(date(min(date(sd, '+' || months || ' months'), date(sd, 'start of month',"
            + " '+' || (months + 1) || ' months', '-1 day')), '-1 day', '+' || stub_days || ' days')) FROM f;";
        // `HistoryCriteria.All` is bound here, so this query applies no property, tenant, id or
        // date filter of its own.
        Bind(cq, entityId, HistoryCriteria.All);
        // With no leases, max() yields NULL, which `ExecuteScalar` returns as a non-string, so the
        // method returns null.
        return cq.ExecuteScalar() is string s && s.Length > 0 ? Ymd(s) : null;
    }

    /// <summary>
    /// Binds `$e` plus any extra (name, value) pairs. A NULL max from an empty table, or an empty
    /// string, gives null rather than a parsed date.
    /// </summary>
    private DateOnly? LatestDate(string sql, string entityId, params (string, object)[] extra)
    {
        using var cq = _conn.CreateCommand();
        cq.CommandText = sql;
        cq.Parameters.AddWithValue("$e", entityId);
        foreach (var (name, value) in extra) cq.Parameters.AddWithValue(name, value);
        return cq.ExecuteScalar() is string s && s.Length > 0 ? Ymd(s) : null;
    }

    // Posted debits and credits summed by account, kept apart rather than netted.
    public IReadOnlyList<(string Account, Fils Debit, Fils Credit)> PostedTotalsByAccount(string entityId)
    {
        // Debits and credits are summed per account and never netted, one row per account that has
        // lines, sorted by account code.
        var rows = new List<(string, Fils, Fils)>();
        using var q = _conn.CreateCommand();
        q.CommandText = """
            SELECT account_code, coalesce(sum(debit_fils),0), coalesce(sum(credit_fils),0)
                            FROM journal_line WHERE entity_id=$e GROUP BY account_code ORDER BY account_code;
            """;
        q.Parameters.AddWithValue("$e", entityId);
        using var r = q.ExecuteReader();
        while (r.Read()) rows.Add((r.GetString(0), new Fils(r.GetInt64(1)), new Fils(r.GetInt64(2))));
        return rows;
    }

    // The same, up to and including the date given and leaving out the journals listed.
    public IReadOnlyList<(string Account, Fils Debit, Fils Credit)> PostedTotalsByAccount(
        string entityId, DateOnly upTo, IReadOnlyCollection<long> leaveOut)
    {
        var rows = new List<(string, Fils, Fils)>();
        using var q = _conn.CreateCommand();
        // One placeholder per journal id (`$j0`, `$j1`, …). An empty list drops the NOT IN clause
        // entirely.
        var names = leaveOut.Select((_, i) => "$j" + i).ToList();
        var skip = names.Count == 0 ? "" : " AND journal_id NOT IN (" + string.Join(",", names) + ")";
        q.CommandText = "SELECT account_code, coalesce(sum(debit_fils),0), coalesce(sum(credit_fils),0)"
            + " FROM journal_line WHERE entity_id=$e AND posting_date<=$d" + skip
            + " GROUP BY account_code ORDER BY account_code;";
        q.Parameters.AddWithValue("$e", entityId);
        // The date is bound as text through `Ymd`, and the filter uses `<=`, so postings on `upTo`
        // itself are included.
        q.Parameters.AddWithValue("$d", Ymd(upTo));
        int i = 0;
        // Both loops walk `leaveOut` in the same order, so `$j`i is bound to the i-th id.
        foreach (var id in leaveOut) q.Parameters.AddWithValue("$j" + i++, id);
        using var r = q.ExecuteReader();
        while (r.Read()) rows.Add((r.GetString(0), new Fils(r.GetInt64(1)), new Fils(r.GetInt64(2))));
        return rows;
    }

    // Credits less debits posted to the given accounts up to and including the date given;
    // zero when no account is given.
    public Fils CreditNet(string entityId, IReadOnlyCollection<string> accounts, DateOnly upTo)
    {
        // Returning early means an IN list with no placeholders is never built.
        if (accounts.Count == 0) return Fils.Zero;
        using var q = _conn.CreateCommand();
        var names = accounts.Select((_, i) => "$a" + i).ToList();
        q.CommandText = """
            SELECT coalesce(sum(credit_fils - debit_fils),0) FROM journal_line
                             WHERE entity_id=$e AND posting_date<=$d AND account_code IN (
            """ + string.Join(",", names) + ");";
        q.Parameters.AddWithValue("$e", entityId);
        q.Parameters.AddWithValue("$d", Ymd(upTo));
        int i = 0;
        foreach (var a in accounts) q.Parameters.AddWithValue("$a" + i++, a);
        // `coalesce` gives 0 when no lines match. For example, credits of 500 and debits of 200 on
        // the listed accounts return 300.
        return new Fils(Convert.ToInt64(q.ExecuteScalar(), CultureInfo.InvariantCulture));
    }

    // Rows inserted, updated or deleted through this connection since it opened, as SQLite counts them.
    public long ChangeCount
    {
        get
        {
            using var q = _conn.CreateCommand();
            // `total_changes()` counts only changes made through this connection, so two reads
            // differ only if it wrote rows between them.
            q.CommandText = "SELECT total_changes();";
            return Convert.ToInt64(q.ExecuteScalar(), CultureInfo.InvariantCulture);
        }
    }

    // The distinct source types on the journal.
    public IReadOnlySet<string> JournalSourceTypes()
    {
        // The query has no entity filter, so the types come from every entity in the file. The
        // ordinal comparer keeps values that differ only in case apart.
        var types = new HashSet<string>(StringComparer.Ordinal);
        using var q = _conn.CreateCommand();
        q.CommandText = "SELECT DISTINCT source_type FROM journal;";
        using var r = q.ExecuteReader();
        while (r.Read()) types.Add(r.GetString(0));
        return types;
    }

    /// <summary>
    /// Counts every lease row for the entity, with none of the register's date or text filters.
    /// </summary>
    public int LeaseCount(string entityId) => CountWhere("SELECT count(*) FROM lease WHERE entity_id=$e;", entityId);

    /// <summary>
    /// The SQL must use `$e` as its only parameter and return a single count.
    /// </summary>
    private int CountWhere(string sql, string entityId)
    {
        using var q = _conn.CreateCommand();
        q.CommandText = sql;
        q.Parameters.AddWithValue("$e", entityId);
        return Convert.ToInt32(q.ExecuteScalar(), CultureInfo.InvariantCulture);
    }
}
