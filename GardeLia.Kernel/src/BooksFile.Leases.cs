/*
 * Stores and reads leases, their rent segments and amendments, lease charge lines, prepayments,
 * bank statements and dashboard tiles in a SQLite database, all through the shared connection
 * _conn. Dates go to the database as fixed-width yyyy-MM-dd text through the two Ymd helpers, and
 * money goes as the integer Value of Fils. Writes that touch several rows (a lease with its
 * segments, an amendment, a charge-line set, a statement with its lines, a statement removal) run
 * in one transaction, so a failure before Commit leaves none of them behind when the transaction
 * is disposed. AmendLease reads the current lease through GetLeases before writing, and
 * AddBankStatement checks the entity, the account and the content hash against stored rows before
 * inserting anything.
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace GardeLia.Kernel;

public sealed partial class BooksFile : IDisposable
{
    /// <summary>
    /// Returns every entity row in id order, with a NULL trn read back as null; AddBankStatement
    /// calls this to confirm that a statement's entity exists.
    /// </summary>
    public IReadOnlyList<Entity> GetEntities()
    {
        var list = new List<Entity>();
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = "SELECT id,name_en,name_ar,base_ccy,trn FROM entity ORDER BY id;";
        using var rd = cmd.ExecuteReader();
        while (rd.Read()) list.Add(new Entity(rd.GetString(0), rd.GetString(1), rd.GetString(2), rd.GetString(3), rd.IsDBNull(4) ? null : rd.GetString(4)));
        return list;
    }

    /// <summary>
    /// Invariant culture and a fixed-width pattern make stored dates sort correctly as text, which
    /// the ORDER BY on covers_from relies on; for example, 5 March 2024 is stored as "2024-03-05".
    /// </summary>
    private static string Ymd(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    /// <summary>
    /// Any text not in exactly the yyyy-MM-dd shape throws FormatException, so a malformed stored
    /// date fails the whole read that meets it.
    /// </summary>
    private static DateOnly Ymd(string s) => DateOnly.ParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Inserts the lease master row and then one lease_segment row per segment, all under one
    /// transaction, so a lease is never stored without its segments.
    /// </summary>
    public void AddLease(LeaseMaster l)
    {
        using var tx = _conn.BeginTransaction();
        using (var cmd = _conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = @"INSERT INTO lease(id,entity_id,property_id,tenant_name,lease_type,start_month,predecessor_lease_id,start_date,stub_days,stub_cash_rent_fils)
                VALUES ($id,$e,$p,$t,$lt,$sm,$pred,$sd,$stubd,$stubr);";
            cmd.Parameters.AddWithValue("$id", l.Id); cmd.Parameters.AddWithValue("$e", l.EntityId);
            cmd.Parameters.AddWithValue("$p", l.PropertyId); cmd.Parameters.AddWithValue("$t", l.TenantName);
            cmd.Parameters.AddWithValue("$lt", l.LeaseType); cmd.Parameters.AddWithValue("$sm", Ymd(l.StartMonth));
            // A C# null predecessor is swapped for DBNull.Value so the column receives SQL NULL.
            cmd.Parameters.AddWithValue("$pred", (object?)l.PredecessorLeaseId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$sd", Ymd(l.StartDate));
            cmd.Parameters.AddWithValue("$stubd", l.StubDays); cmd.Parameters.AddWithValue("$stubr", l.StubCashRent.Value);
            cmd.ExecuteNonQuery();
        }
        // Segments are numbered from 0 in list order, and GetLeases reads them back ORDER BY seq,
        // so list order is the term order; three segments get seq 0, 1 and 2.
        int seq = 0;
        foreach (var s in l.Segments)
        {
            using var cmd = _conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "INSERT INTO lease_segment(lease_id,seq,months,monthly_cash_rent_fils) VALUES ($l,$s,$m,$r);";
            cmd.Parameters.AddWithValue("$l", l.Id); cmd.Parameters.AddWithValue("$s", seq++);
            cmd.Parameters.AddWithValue("$m", s.Months); cmd.Parameters.AddWithValue("$r", s.MonthlyCashRent.Value);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// Runs three queries scoped to the entity (segments, amendment rows, then lease masters) and
    /// stitches them together in memory by lease id. A lease with no segment rows gets an empty
    /// list, and a lease with no amendment rows gets null rather than an empty list.
    /// </summary>
    public IReadOnlyList<LeaseMaster> GetLeases(string entityId)
    {
        var byLease = new Dictionary<string, List<LeaseSegment>>();
        using (var cmd = _conn.CreateCommand())
        {
            cmd.CommandText = @"SELECT s.lease_id, s.months, s.monthly_cash_rent_fils FROM lease_segment s
                JOIN lease l ON l.id = s.lease_id WHERE l.entity_id = $e ORDER BY s.lease_id, s.seq;";
            cmd.Parameters.AddWithValue("$e", entityId);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                var id = rd.GetString(0);
                // The first row seen for a lease creates its list, and because rows arrive sorted
                // by lease_id then seq, each list ends up in seq order.
                if (!byLease.TryGetValue(id, out var segs)) byLease[id] = segs = new List<LeaseSegment>();
                segs.Add(new LeaseSegment(rd.GetInt32(1), new Fils(rd.GetInt64(2))));
            }
        }
        // amendments per lease: amendment_no -> (from_index, segments in seq order)
        var byAmend = new Dictionary<string, SortedDictionary<int, (int FromIndex, List<LeaseSegment> Segs)>>();
        using (var cmd = _conn.CreateCommand())
        {
            cmd.CommandText = @"SELECT a.lease_id, a.amendment_no, a.from_index, a.months, a.monthly_cash_rent_fils FROM lease_amendment a
                JOIN lease l ON l.id = a.lease_id WHERE l.entity_id = $e ORDER BY a.lease_id, a.amendment_no, a.seq;";
            cmd.Parameters.AddWithValue("$e", entityId);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                var id = rd.GetString(0);
                // The SortedDictionary keys on amendment_no, so its Values come out in ascending
                // amendment number.
                if (!byAmend.TryGetValue(id, out var amends)) byAmend[id] = amends = new SortedDictionary<int, (int, List<LeaseSegment>)>();
                int no = rd.GetInt32(1);
                // from_index is taken from the first row of each amendment number; am is a copy of
                // the tuple, but its Segs refers to the same List, so the Add below updates the
                // stored entry.
                if (!amends.TryGetValue(no, out var am)) amends[no] = am = (rd.GetInt32(2), new List<LeaseSegment>());
                am.Segs.Add(new LeaseSegment(rd.GetInt32(3), new Fils(rd.GetInt64(4))));
            }
        }
        var list = new List<LeaseMaster>();
        using (var cmd = _conn.CreateCommand())
        {
            cmd.CommandText = "SELECT id,property_id,tenant_name,lease_type,start_month,predecessor_lease_id,start_date,terminated_date,stub_days,stub_cash_rent_fils FROM lease WHERE entity_id=$e ORDER BY id;";
            cmd.Parameters.AddWithValue("$e", entityId);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                var id = rd.GetString(0);
                // Uses start_date when it is present and non-empty, and falls back to start_month
                // otherwise. AddLease always writes start_date, so the fallback only applies to
                // rows where that column is NULL or empty.
                var firstRent = !rd.IsDBNull(6) && rd.GetString(6).Length > 0 ? rd.GetString(6) : rd.GetString(4);
                list.Add(new LeaseMaster(id, entityId, rd.GetString(1), rd.GetString(2), rd.GetString(3), Ymd(firstRent),
                    byLease.TryGetValue(id, out var segs) ? segs : new List<LeaseSegment>(),
                    rd.IsDBNull(5) ? null : rd.GetString(5),
                    rd.IsDBNull(7) ? (DateOnly?)null : Ymd(rd.GetString(7)),
                    byAmend.TryGetValue(id, out var amends)
                        ? amends.Values.Select(a => new LeaseAmendmentMaster(a.FromIndex, a.Segs)).ToList()
                        : null,
                    rd.GetInt32(8), new Fils(rd.GetInt64(9))));
            }
        }
        return list;
    }

    // Booking a rent change: the lease's existing segment set is preserved
    // under the next amendment number, and the lease's segments are replaced
    // by the amended set.
    public void AmendLease(string entityId, string leaseId, int fromIndex, IReadOnlyList<LeaseSegment> amended)
    {
        // SingleOrDefault throws if two leases share the id. A missing lease throws
        // InvalidOperationException before any transaction starts, so nothing is written.
        var lease = GetLeases(entityId).SingleOrDefault(l => l.Id == leaseId)
            ?? throw new InvalidOperationException("no lease " + leaseId + " in " + entityId);
        // The snapshot takes the next number after the stored amendments; a lease with two
        // amendments gets number 3.
        int no = (lease.Amendments?.Count ?? 0) + 1;
        using var tx = _conn.BeginTransaction();
        int seq = 0;
        // Copies the current segment set into lease_amendment under that number and the given
        // fromIndex, renumbering seq from 0, before the live segments are touched.
        foreach (var s in lease.Segments)
            ExecParams(tx, @"INSERT INTO lease_amendment(lease_id,amendment_no,from_index,seq,months,monthly_cash_rent_fils)
                             VALUES ($l,$n,$f,$s,$m,$r);",
                ("$l", leaseId), ("$n", no), ("$f", fromIndex), ("$s", seq++),
                ("$m", s.Months), ("$r", s.MonthlyCashRent.Value));
        // Only after the snapshot is written are the live segments deleted and the amended set
        // inserted from seq 0, all inside the same transaction.
        ExecParams(tx, "DELETE FROM lease_segment WHERE lease_id=$l;", ("$l", leaseId));
        seq = 0;
        foreach (var s in amended)
            ExecParams(tx, "INSERT INTO lease_segment(lease_id,seq,months,monthly_cash_rent_fils) VALUES ($l,$s,$m,$r);",
                ("$l", leaseId), ("$s", seq++), ("$m", s.Months), ("$r", s.MonthlyCashRent.Value));
        tx.Commit();
    }

    // A lease just ends. The last effective day is recorded against the lease
    // master; null clears the date (the tenant stayed).
    public void SetLeaseTermination(string entityId, string leaseId, DateOnly? lastDay)
        => ExecParams("UPDATE lease SET terminated_date=$t WHERE id=$l AND entity_id=$e;",
            ("$t", lastDay is { } d ? Ymd(d) : DBNull.Value), ("$l", leaseId), ("$e", entityId));

    // Lease charge lines: the contract's defined amounts and flat periods.
    // Stated through the whole desired set (see LeaseChargeLineMaster).
    public void SetLeaseChargeLines(string entityId, string leaseId, IReadOnlyList<LeaseChargeLineMaster> lines)
    {
        // Rent lives on the lease's rent segments, where the straight-line
        // schedule recognises it. A charge line naming a rent code would
        // recognise the same rent a second time, so it cannot be stated.
        foreach (var line in lines)
        {
            // Validation runs over every line before the transaction starts, so one bad line
            // rejects the whole set and the stored lines stay as they were. An unknown charge code
            // and a rent code both raise PostingException.
            if ((GetChargeCode(entityId, line.ChargeCode)
                    ?? throw new PostingException($"charge code '{line.ChargeCode}' is not set up for {entityId}, so a charge line naming it " +
                        "could never be posted; set the code up first")).IsRent)
                throw new PostingException($"charge line {line.Seq} on {leaseId} names '{line.ChargeCode}', which is a rent code: rent " +
                    "belongs on the lease's rent steps, where the straight-line schedule recognises it. A rent charge line would recognise the same rent a second time");
            // A line whose start and end fall on the same day passes this check.
            if (line.ToDate < line.FromDate)
                throw new PostingException($"charge line {line.Seq} on {leaseId} ends {line.ToDate:yyyy-MM-dd}, before it starts {line.FromDate:yyyy-MM-dd}");
        }
        using var tx = _conn.BeginTransaction();
        using (var cmd = _conn.CreateCommand())
        {
            cmd.Transaction = tx;
            // The stored set is replaced wholesale: existing lines are deleted and the given lines
            // inserted, so passing an empty list clears every charge line on the lease.
            cmd.CommandText = "DELETE FROM lease_charge_line WHERE lease_id = $l;";
            cmd.Parameters.AddWithValue("$l", leaseId);
            cmd.ExecuteNonQuery();
        }
        foreach (var line in lines)
        {
            using var cmd = _conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = @"INSERT INTO lease_charge_line(lease_id,seq,charge_code,amount_fils,from_date,to_date)
                VALUES ($l,$s,$c,$a,$f,$t);";
            cmd.Parameters.AddWithValue("$l", line.LeaseId); cmd.Parameters.AddWithValue("$s", line.Seq);
            cmd.Parameters.AddWithValue("$c", line.ChargeCode); cmd.Parameters.AddWithValue("$a", line.Amount.Value);
            cmd.Parameters.AddWithValue("$f", Ymd(line.FromDate)); cmd.Parameters.AddWithValue("$t", Ymd(line.ToDate));
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    // --- prepayments -------------------------------------------------------------
    public void AddPrepayment(Prepayment p)
    {
        // A prepayment covering a single day, with CoversFrom equal to CoversTo, is allowed, but
        // the amount must be above zero.
        if (p.CoversTo < p.CoversFrom)
            throw new PostingException($"prepayment '{p.Id}' ends {p.CoversTo:yyyy-MM-dd}, before it starts {p.CoversFrom:yyyy-MM-dd}");
        if (p.Amount.Value <= 0)
            throw new PostingException($"prepayment '{p.Id}' is {p.Amount.ToMajor()}; a prepayment of nil or less is not a prepayment");
        // This is a single INSERT, so no explicit transaction is opened; a duplicate id fails
        // through whatever key constraint the table has.
        ExecParams(@"INSERT INTO prepayment(id,entity_id,property_id,description,amount_fils,
                prepaid_account_code,expense_account_code,covers_from,covers_to,entered_month)
              VALUES ($i,$e,$p,$d,$a,$pa,$ea,$cf,$ct,$em);",
            ("$i", p.Id), ("$e", p.EntityId), ("$p", p.PropertyId), ("$d", p.Description),
            ("$a", p.Amount.Value), ("$pa", p.PrepaidAccountCode), ("$ea", p.ExpenseAccountCode),
            ("$cf", Ymd(p.CoversFrom)), ("$ct", Ymd(p.CoversTo)), ("$em", Ymd(p.EnteredMonth)));
    }

    /// <summary>
    /// Returns rows in order of cover start date, then id, which works because the dates are stored
    /// as sortable yyyy-MM-dd text.
    /// </summary>
    public IReadOnlyList<Prepayment> GetPrepayments(string entityId)
    {
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = @"SELECT id,property_id,description,amount_fils,prepaid_account_code,
                            expense_account_code,covers_from,covers_to,entered_month
                            FROM prepayment WHERE entity_id=$e ORDER BY covers_from, id;";
        cmd.Parameters.AddWithValue("$e", entityId);
        using var rd = cmd.ExecuteReader();
        var list = new List<Prepayment>();
        while (rd.Read()) list.Add(new Prepayment(rd.GetString(0), entityId, rd.GetString(1), rd.GetString(2),
            new Fils(rd.GetInt64(3)), rd.GetString(4), rd.GetString(5),
            Ymd(rd.GetString(6)), Ymd(rd.GetString(7)), Ymd(rd.GetString(8))));
        return list;
    }

    /// <summary>
    /// Matches on both entity and id; an unknown id deletes nothing and raises no error.
    /// </summary>
    public void DeletePrepayment(string entityId, string id) =>
        ExecParams("DELETE FROM prepayment WHERE entity_id=$e AND id=$i;", ("$e", entityId), ("$i", id));

    // --- bank statements ---------------------------------------------------------
    // Written in one transaction: an import is the whole statement or it is nothing.
    public void AddBankStatement(BankStatementMaster st, IReadOnlyList<BankStatementLineMaster> lines)
    {
        // The checks run in order (no lines, unknown entity, unknown bank account, already
        // imported), and all of them run before the transaction opens.
        if (lines.Count == 0)
            throw new PostingException("statement '" + st.Id + "' carries no lines; an empty statement is a failed import, not a statement");
        if (!GetEntities().Any(e => e.Id == st.EntityId))
            throw new PostingException("entity '" + st.EntityId + "' is not in these books");
        if (st.BankAccountId != null && BankAccountGlCode(st.EntityId, st.BankAccountId) == null)
            throw new PostingException("bank account '" + st.BankAccountId + "' is not in these books");
        // A repeat import is detected by an equal ContentSha256 among the entity's stored
        // statements. The message shortens the earlier statement's source label by replacing ",
        // from the file " with ", file ".
        var already = GetBankStatements(st.EntityId).FirstOrDefault(x => x.ContentSha256 == st.ContentSha256);
        if (already != null)
            throw new PostingException($"this statement ({already.SourceLabel.Replace(", from the file ", ", file ", StringComparison.Ordinal)}) " +
                $"was already imported on {already.ImportedUtc:yyyy-MM-dd}. Importing it again would double every " +
                "figure on the reconciliation");
        using var tx = _conn.BeginTransaction();
        ExecParams(tx, @"INSERT INTO bank_statement(id,entity_id,account,currency,opening_fils,closing_fils,
                source_label,content_sha256,imported_utc,bank_account_id) VALUES ($i,$e,$a,$c,$o,$cl,$s,$h,$t,$b);",
            ("$i", st.Id), ("$e", st.EntityId), ("$a", st.Account), ("$c", st.Currency),
            ("$o", st.Opening.Value), ("$cl", st.Closing.Value), ("$s", st.SourceLabel),
            ("$h", st.ContentSha256), ("$t", st.ImportedUtc.ToString("O")),
            ("$b", (object?)st.BankAccountId ?? DBNull.Value));
        foreach (var line in lines)
            ExecParams(tx, @"INSERT INTO bank_statement_line(statement_id,seq,value_date,signed_fils,txn_code,
                    reference,narrative) VALUES ($i,$q,$d,$a,$c,$r,$n);",
                ("$i", st.Id), ("$q", line.Seq), ("$d", Ymd(line.ValueDate)), ("$a", line.SignedFils.Value),
                ("$c", line.TxnCode), ("$r", line.Reference), ("$n", line.Narrative));
        tx.Commit();
    }

    /// <summary>
    /// Returns the entity's statements newest first by the stored import time text, with id
    /// descending breaking ties.
    /// </summary>
    public IReadOnlyList<BankStatementMaster> GetBankStatements(string entityId)
    {
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = @"SELECT id,account,currency,opening_fils,closing_fils,source_label,
                            content_sha256,imported_utc,bank_account_id FROM bank_statement WHERE entity_id=$e
                            ORDER BY imported_utc DESC, id DESC;";
        cmd.Parameters.AddWithValue("$e", entityId);
        using var rd = cmd.ExecuteReader();
        var list = new List<BankStatementMaster>();
        while (rd.Read()) list.Add(new BankStatementMaster(rd.GetString(0), entityId, rd.GetString(1), rd.GetString(2),
            new Fils(rd.GetInt64(3)), new Fils(rd.GetInt64(4)), rd.GetString(5), rd.GetString(6),
            DateTime.Parse(rd.GetString(7), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
            rd.IsDBNull(8) ? null : rd.GetString(8)));
        return list;
    }

    /// <summary>
    /// Both the bank account and the statement must exist under the entity before the link is
    /// overwritten; otherwise a PostingException is raised and nothing is updated.
    /// </summary>
    public void SetBankStatementBankAccount(string entityId, string statementId, string bankAccountId)
    {
        if (BankAccountGlCode(entityId, bankAccountId) == null)
            throw new PostingException("bank account '" + bankAccountId + "' is not in these books");
        if (!GetBankStatements(entityId).Any(s => s.Id == statementId))
            throw new PostingException("statement '" + statementId + "' is not in these books");
        ExecParams("UPDATE bank_statement SET bank_account_id=$b WHERE entity_id=$e AND id=$i;",
            ("$b", bankAccountId), ("$e", entityId), ("$i", statementId));
    }

    /// <summary>
    /// Looks up by statement id alone, in seq order; an unknown id returns an empty list.
    /// </summary>
    public IReadOnlyList<BankStatementLineMaster> GetBankStatementLines(string statementId)
    {
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = @"SELECT seq,value_date,signed_fils,txn_code,reference,narrative
                            FROM bank_statement_line WHERE statement_id=$i ORDER BY seq;";
        cmd.Parameters.AddWithValue("$i", statementId);
        using var rd = cmd.ExecuteReader();
        var list = new List<BankStatementLineMaster>();
        while (rd.Read()) list.Add(new BankStatementLineMaster(statementId, rd.GetInt32(0), Ymd(rd.GetString(1)),
            new Fils(rd.GetInt64(2)), rd.GetString(3), rd.GetString(4), rd.GetString(5)));
        return list;
    }

    /// <summary>
    /// Deletes the lines before the header inside one transaction, so a statement is never left
    /// half-removed. No entity is checked here.
    /// </summary>
    public void RemoveBankStatement(string statementId)
    {
        using var tx = _conn.BeginTransaction();
        ExecParams(tx, "DELETE FROM bank_statement_line WHERE statement_id=$i;", ("$i", statementId));
        ExecParams(tx, "DELETE FROM bank_statement WHERE id=$i;", ("$i", statementId));
        tx.Commit();
    }

    // --- dashboard ---------------------------------------------------------------
    public IReadOnlyList<DashboardTile> GetDashboardTiles(string entityId)
    {
        // Returns tiles ordered by seq, then id. A NULL from_date or to_date is read back as a
        // null DateOnly.
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = @"SELECT id,name,report,figure,from_date,to_date,seq FROM dashboard_tile
                            WHERE entity_id=$e ORDER BY seq, id;";
        cmd.Parameters.AddWithValue("$e", entityId);
        using var rd = cmd.ExecuteReader();
        var list = new List<DashboardTile>();
        while (rd.Read()) list.Add(new DashboardTile(rd.GetString(0), entityId, rd.GetString(1), rd.GetString(2), rd.GetString(3),
            rd.IsDBNull(4) ? (DateOnly?)null : Ymd(rd.GetString(4)),
            rd.IsDBNull(5) ? (DateOnly?)null : Ymd(rd.GetString(5)),
            rd.GetInt32(6)));
        return list;
    }
}
