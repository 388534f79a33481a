/*
 * Reads and appends posting data in the books file through the shared SQLite connection `_conn`:
 * review items awaiting a decision, journals with their lines, period locks and the audit trail.
 * ResolveReview, AppendJournal and LockPeriod each open a transaction, make their change and then
 * call AppendAudit with that same transaction, so the audit row commits or rolls back with the
 * change. Readers query without a transaction and map rows into ReviewItem, PostedLine and
 * PostedJournal values, converting dates through Ymd and parsing timestamps written in the
 * round-trip "O" format. GetAllPostedLines fills a reversal line's missing tax code and emirate
 * from the journal it reverses, and GetJournal takes its lines from that method.
 * LeaseTenantsOfUnnamedJournals recovers counterparty names from lease and pdc rows.
 */
namespace GardeLia.Kernel;

using System.Globalization;
using Microsoft.Data.Sqlite;

/// <summary>
/// The customer's file — an SQLite database holding their books. Writes
/// append rows instead of rewriting the whole file.
///
/// Tables used here: a journal → journal; its lines → journal_line; the
/// audit trail → audit_log; review → review_item/review_line; formal period
/// closes → period_lock; tenancy links → lease/pdc.
/// </summary>
public sealed partial class BooksFile : IDisposable
{
    /// <summary>
    /// Builds review items in two passes: every review line in the file, then the review_item rows
    /// matching the filters. A null state or entityId turns that filter off, so calling with no
    /// arguments returns every item in id order.
    /// </summary>
    public IReadOnlyList<ReviewItem> GetReviewItems(ReviewState? state = null, string? entityId = null)
    {
        // Lines for every review id are loaded, even for items the filters will drop; they are
        // grouped by review_id and kept in line_no order by the ORDER BY.
        var lines = new Dictionary<long, List<LineDraft>>();
        using (var c = _conn.CreateCommand())
        {
            c.CommandText = @"SELECT review_id,entity_id,account_code,property_id,debit_fils,credit_fils,description,tax_code,emirate
                FROM review_line ORDER BY review_id, line_no;";
            using var r = c.ExecuteReader();
            while (r.Read())
            {
                var rid = r.GetInt64(0);
                // Creates the list the first time a review_id is seen, so each id maps to exactly
                // one list.
                if (!lines.TryGetValue(rid, out var ln)) lines[rid] = ln = new List<LineDraft>();
                ln.Add(new LineDraft(r.GetString(1), r.GetString(2), r.GetString(3),
                    new Fils(r.GetInt64(4)), new Fils(r.GetInt64(5)), r.GetString(6),
                    r.IsDBNull(7) ? null : r.GetString(7), r.IsDBNull(8) ? null : r.GetString(8)));
            }
        }

        var items = new List<ReviewItem>();
        using var q = _conn.CreateCommand();
        q.CommandText = @"SELECT id,entity_id,doc_no,doc_date,posting_date,source_type,source_doc_id,description,
                counterparty_name,state,created_utc,resolved_utc,posted_journal_id,note FROM review_item
                WHERE ($s IS NULL OR state = $s) AND ($e IS NULL OR entity_id = $e) ORDER BY id;";
        // The state is matched against the enum's name as text, which is the form ResolveReview
        // writes and Enum.Parse reads back below.
        q.Parameters.AddWithValue("$s", (object?)state?.ToString() ?? DBNull.Value);
        q.Parameters.AddWithValue("$e", (object?)entityId ?? DBNull.Value);
        using var r2 = q.ExecuteReader();
        while (r2.Read())
        {
            var id = r2.GetInt64(0);
            var draft = new JournalDraft(
                DocNo: r2.GetString(2),
                DocDate: Ymd(r2.GetString(3)),
                PostingDate: Ymd(r2.GetString(4)),
                SourceType: r2.GetString(5),
                SourceDocumentId: r2.IsDBNull(6) ? null : r2.GetString(6),
                Description: r2.GetString(7),
                Lines: lines.TryGetValue(id, out var dl) ? dl : new List<LineDraft>(),
                CounterpartyName: r2.IsDBNull(8) ? null : r2.GetString(8));
            items.Add(new ReviewItem(id, r2.GetString(1), draft,
                Enum.Parse<ReviewState>(r2.GetString(9)),
                DateTime.Parse(r2.GetString(10), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                r2.IsDBNull(11) ? null : DateTime.Parse(r2.GetString(11), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                r2.IsDBNull(12) ? null : r2.GetInt64(12),
                r2.IsDBNull(13) ? null : r2.GetString(13)));
        }
        return items;
    }

    /// <summary>
    /// Loads all items through GetReviewItems with no filter and picks the one with the matching
    /// id. Returns null when no item has that id.
    /// </summary>
    public ReviewItem? GetReviewItem(long id) => GetReviewItems().FirstOrDefault(i => i.Id == id);

    /// <summary>
    /// In-file review resolution: stamp the pending row in the customer's own
    /// file and append an audit_log row — one transaction.
    /// </summary>
    internal bool ResolveReview(long id, ReviewState to, long? journalId, string? note, DateTime nowUtc)
    {
        // The update and its audit row share this transaction, so a failure in either leaves the
        // item unchanged and unaudited.
        using var tx = _conn.BeginTransaction();
        int n;
        using (var c = _conn.CreateCommand())
        {
            c.Transaction = tx;
            c.CommandText = @"UPDATE review_item SET state=$to, resolved_utc=$t, posted_journal_id=$j, note=$n
                WHERE id=$id AND state='Pending';";
            c.Parameters.AddWithValue("$to", to.ToString());
            c.Parameters.AddWithValue("$t", nowUtc.ToString("O"));
            c.Parameters.AddWithValue("$j", (object?)journalId ?? DBNull.Value);
            c.Parameters.AddWithValue("$n", (object?)note ?? DBNull.Value);
            c.Parameters.AddWithValue("$id", id);
            n = c.ExecuteNonQuery();
        }
        // Zero rows means the id is unknown or the item has already left Pending. Rolling back
        // here means no audit row is written.
        if (n == 0)
        {
            tx.Rollback();
            return false; // already resolved, or unknown id
        }
        // Only Accepted is logged as REVIEW_ACCEPT; every other target state is logged as
        // REVIEW_REJECT. For example, id 7 with note "dup" gives the detail "review 7: dup", and
        // with a null note gives "review 7".
        AppendAudit(tx, nowUtc,
            to == ReviewState.Accepted ? "REVIEW_ACCEPT" : "REVIEW_REJECT", journalId,
            $"review {id}{(note == null ? "" : ": " + note)}");
        tx.Commit();
        return true;
    }

    /// <summary>
    /// A guardrail bounce during accept records the reason (the item stays
    /// Pending) and an audit row.
    /// </summary>
    internal void RecordReviewFailure(long id, string error, DateTime nowUtc)
    {
        // The note is overwritten only while the item is still Pending, and the state is not
        // changed, so the item can still be accepted later.
        ExecParams("UPDATE review_item SET note=$n WHERE id=$id AND state='Pending';",
            ("$n", error), ("$id", id));
        // The audit row is written in its own transaction after the note update, whether or not
        // that update matched a row.
        using var tx = _conn.BeginTransaction();
        AppendAudit(tx, nowUtc, "REVIEW_REJECTED_BY_GUARDRAIL", null, $"review {id}: {error}");
        tx.Commit();
    }

    /// <summary>
    /// The single write path: validation runs in the caller; this method
    /// appends the journal, its lines, and an audit row in ONE transaction.
    /// </summary>
    internal long AppendJournal(JournalDraft d, bool isReversal, long? reverses, DateTime nowUtc,
        string? postedBy = null)
    {
        // If any insert below throws, the transaction is disposed without Commit. This rolls back
        // the journal row and any lines already inserted.
        using var tx = _conn.BeginTransaction();
        long journalId;
        using (var c = _conn.CreateCommand())
        {
            c.Transaction = tx;
            c.CommandText = @"INSERT INTO journal(doc_no,doc_date,posting_date,source_type,source_doc_id,description,created_utc,is_reversal,reverses_journal_id,counterparty_name,posted_by)
                VALUES ($dn,$dd,$pd,$st,$sd,$de,$cu,$ir,$rj,$cp,$pb); SELECT last_insert_rowid();";
            c.Parameters.AddWithValue("$dn", d.DocNo);
            c.Parameters.AddWithValue("$dd", Ymd(d.DocDate));
            c.Parameters.AddWithValue("$pd", Ymd(d.PostingDate));
            c.Parameters.AddWithValue("$st", d.SourceType);
            c.Parameters.AddWithValue("$sd", (object?)d.SourceDocumentId ?? DBNull.Value);
            c.Parameters.AddWithValue("$de", d.Description);
            c.Parameters.AddWithValue("$cu", nowUtc.ToString("O"));
            c.Parameters.AddWithValue("$ir", isReversal ? 1 : 0);
            c.Parameters.AddWithValue("$rj", (object?)reverses ?? DBNull.Value);
            c.Parameters.AddWithValue("$cp", (object?)d.CounterpartyName ?? DBNull.Value);
            // Actor of the write; null where the caller had no actor.
            c.Parameters.AddWithValue("$pb", string.IsNullOrWhiteSpace(postedBy) ? (object)DBNull.Value : postedBy);
            // ExecuteScalar returns the rowid as a boxed value; Convert turns it into a long
            // whatever numeric type the provider boxes.
            journalId = Convert.ToInt64(c.ExecuteScalar()!, CultureInfo.InvariantCulture);
        }
        // Line numbers start at 1 and follow the order of d.Lines. GetAllPostedLines pairs a
        // reversal line with its original by this line_no.
        var lineNo = 0;
        foreach (var ln in d.Lines)
        {
            lineNo++;
            using var lc = _conn.CreateCommand();
            lc.Transaction = tx;
            lc.CommandText = @"INSERT INTO journal_line(journal_id,line_no,entity_id,account_code,property_id,debit_fils,credit_fils,description,posting_date,tax_code,emirate)
                VALUES ($j,$ln,$e,$a,$p,$d,$c,$de,$pd,$tc,$em);";
            lc.Parameters.AddWithValue("$j", journalId);
            lc.Parameters.AddWithValue("$ln", lineNo);
            lc.Parameters.AddWithValue("$e", ln.EntityId);
            lc.Parameters.AddWithValue("$a", ln.AccountCode);
            lc.Parameters.AddWithValue("$p", ln.PropertyId);
            lc.Parameters.AddWithValue("$d", ln.Debit.Value);
            lc.Parameters.AddWithValue("$c", ln.Credit.Value);
            lc.Parameters.AddWithValue("$de", ln.Description);
            // Each line stores the journal's posting date, so EarliestPostingDate and PostedTotals
            // can filter on journal_line alone without joining journal.
            lc.Parameters.AddWithValue("$pd", Ymd(d.PostingDate));
            lc.Parameters.AddWithValue("$tc", (object?)ln.TaxCode ?? DBNull.Value);
            lc.Parameters.AddWithValue("$em", (object?)ln.Emirate ?? DBNull.Value);
            lc.ExecuteNonQuery();
        }
        // For example, a draft with DocNo "INV-1" and 3 lines is logged as "INV-1 3 lines" under
        // POST, or under REVERSE when isReversal is set.
        AppendAudit(tx, nowUtc, isReversal ? "REVERSE" : "POST", journalId, $"{d.DocNo} {d.Lines.Count} lines");
        tx.Commit();
        return journalId;
    }

    /// <summary>
    /// Runs on the caller's transaction and never commits, so the audit row becomes durable only
    /// when the caller's change does.
    /// </summary>
    private void AppendAudit(SqliteTransaction tx, DateTime nowUtc, string action, long? journalId, string detail)
    {
        using var c = _conn.CreateCommand();
        c.Transaction = tx;
        c.CommandText = "INSERT INTO audit_log(ts_utc,action,journal_id,detail) VALUES ($t,$a,$j,$d);";
        c.Parameters.AddWithValue("$t", nowUtc.ToString("O"));
        c.Parameters.AddWithValue("$a", action);
        c.Parameters.AddWithValue("$j", (object?)journalId ?? DBNull.Value);
        c.Parameters.AddWithValue("$d", detail);
        c.ExecuteNonQuery();
    }

    public bool IsPeriodLocked(string entityId, string periodKey)
    {
        using var c = _conn.CreateCommand();
        c.CommandText = "SELECT 1 FROM period_lock WHERE entity_id=$e AND period_key=$p;";
        c.Parameters.AddWithValue("$e", entityId);
        c.Parameters.AddWithValue("$p", periodKey);
        // ExecuteScalar returns null when no period_lock row exists, so any row for the entity and
        // period key counts as locked.
        return c.ExecuteScalar() != null;
    }

    public IReadOnlyList<string> GetLockedPeriods(string entityId)
    {
        var list = new List<string>();
        using var c = _conn.CreateCommand();
        // Keys are returned sorted as text, in the form LockPeriod stored them.
        c.CommandText = "SELECT period_key FROM period_lock WHERE entity_id=$e ORDER BY period_key;";
        c.Parameters.AddWithValue("$e", entityId);
        using var r = c.ExecuteReader();
        while (r.Read()) list.Add(r.GetString(0));
        return list;
    }

    /// <summary>
    /// Entity-scoped earliest posting date, read from the journal lines
    /// themselves. Null when the entity has no lines yet.
    /// </summary>
    public DateOnly? EarliestPostingDate(string entityId)
    {
        using var c = _conn.CreateCommand();
        c.CommandText = "SELECT MIN(posting_date) FROM journal_line WHERE entity_id=$e;";
        c.Parameters.AddWithValue("$e", entityId);
        // MIN over no rows yields SQL NULL, which is not a string, so an entity with no lines
        // gives null.
        return c.ExecuteScalar() is string s ? Ymd(s) : null;
    }

    public (Fils Debits, Fils Credits) PostedTotals(string entityId, DateOnly upTo)
    {
        using var c = _conn.CreateCommand();
        // COALESCE turns the NULL sums of an entity with no lines up to that date into 0. The
        // aggregate always returns one row, so the single Read below always finds data.
        c.CommandText = "SELECT COALESCE(SUM(debit_fils),0), COALESCE(SUM(credit_fils),0) FROM journal_line WHERE entity_id=$e AND posting_date<=$d;";
        c.Parameters.AddWithValue("$e", entityId);
        c.Parameters.AddWithValue("$d", Ymd(upTo));
        using var r = c.ExecuteReader();
        r.Read();
        return (new Fils(r.GetInt64(0)), new Fils(r.GetInt64(1)));
    }

    public Fils UnallocatedBalance(string entityId)
    {
        using var c = _conn.CreateCommand();
        // The result is net debit minus credit on lines tagged with the unallocated marker
        // property. For example, debits of 500 and credits of 200 give 300, and a credit-heavy
        // balance comes out negative.
        c.CommandText = "SELECT COALESCE(SUM(debit_fils - credit_fils),0) FROM journal_line WHERE entity_id=$e AND property_id=$p;";
        c.Parameters.AddWithValue("$e", entityId);
        c.Parameters.AddWithValue("$p", "__UNALLOCATED__");
        return new Fils(Convert.ToInt64(c.ExecuteScalar()));
    }

    /// <summary>
    /// Formal period close: the lock writes one period_lock row plus its
    /// audit_log row in a single transaction.
    /// </summary>
    internal void LockPeriod(string entityId, string periodKey, DateTime nowUtc)
    {
        using var tx = _conn.BeginTransaction();
        using (var c = _conn.CreateCommand())
        {
            c.Transaction = tx;
            // The lock row and its CLOSE_PERIOD audit row share one transaction, so a period is
            // never shown as locked without its audit entry.
            c.CommandText = "INSERT INTO period_lock(entity_id,period_key,locked_utc) VALUES ($e,$p,$t);";
            c.Parameters.AddWithValue("$e", entityId);
            c.Parameters.AddWithValue("$p", periodKey);
            c.Parameters.AddWithValue("$t", nowUtc.ToString("O"));
            c.ExecuteNonQuery();
        }
        AppendAudit(tx, nowUtc, "CLOSE_PERIOD", null, $"{entityId} {periodKey}");
        tx.Commit();
    }

    /// <summary>
    /// Every line in the file, in line id order. A reversal line that carries
    /// neither tax code nor emirate takes them from the matching line of the
    /// journal it reverses (same line_no, account, property and entity, with
    /// debit and credit swapped).
    /// </summary>
    public IReadOnlyList<PostedLine> GetAllPostedLines()
    {
        var list = new List<PostedLine>();
        using var c = _conn.CreateCommand();
        // Tax code and emirate come from the line itself when present, otherwise from the joined
        // original line, or stay null when no original matched.
        c.CommandText = @"SELECT l.id,l.journal_id,l.line_no,l.entity_id,l.account_code,l.property_id,l.debit_fils,l.credit_fils,
                                   l.description,l.posting_date,COALESCE(l.tax_code,o.tax_code),COALESCE(l.emirate,o.emirate)
                            FROM journal_line l
                            JOIN journal j ON j.id = l.journal_id
                            LEFT JOIN journal_line o ON j.is_reversal = 1 AND l.tax_code IS NULL AND l.emirate IS NULL
                                 AND o.journal_id = j.reverses_journal_id AND o.line_no = l.line_no
                                 AND o.account_code = l.account_code AND o.property_id = l.property_id AND +o.entity_id = l.entity_id
                                 AND o.debit_fils = l.credit_fils AND o.credit_fils = l.debit_fils
                            ORDER BY l.id;";
        using var r = c.ExecuteReader();
        while (r.Read())
            list.Add(new PostedLine(r.GetInt64(0), r.GetInt64(1), r.GetInt32(2), r.GetString(3), r.GetString(4), r.GetString(5),
                new Fils(r.GetInt64(6)), new Fils(r.GetInt64(7)), r.GetString(8), Ymd(r.GetString(9)),
                r.IsDBNull(10) ? null : r.GetString(10), r.IsDBNull(11) ? null : r.GetString(11)));
        return list;
    }

    /// <summary>
    /// One stored journal with its lines, exactly as the books file holds
    /// it. Null if absent.
    /// </summary>
    public PostedJournal? GetJournal(long id)
    {
        using var c = _conn.CreateCommand();
        c.CommandText = @"SELECT doc_no,doc_date,posting_date,source_type,source_doc_id,description,created_utc,is_reversal,reverses_journal_id,posted_by,counterparty_name FROM journal WHERE id=$id;";
        c.Parameters.AddWithValue("$id", id);
        using var r = c.ExecuteReader();
        // Returns null when no journal has this id, before any lines are read.
        if (!r.Read()) return null;
        var docNo = r.GetString(0);
        var docDate = Ymd(r.GetString(1));
        var postingDate = Ymd(r.GetString(2));
        var sourceType = r.GetString(3);
        var sourceDocumentId = r.IsDBNull(4) ? null : r.GetString(4);
        var description = r.GetString(5);
        var createdUtc = DateTime.Parse(r.GetString(6), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        // is_reversal is stored as 0 or 1, as AppendJournal writes it.
        var isReversal = r.GetInt32(7) == 1;
        long? reversesJournalId = r.IsDBNull(8) ? null : r.GetInt64(8);
        var postedBy = r.IsDBNull(9) ? null : r.GetString(9);
        var counterpartyName = r.IsDBNull(10) ? null : r.GetString(10);
        // Lines come from GetAllPostedLines, filtered to this journal, so reversal lines carry the
        // tax code and emirate inherited from their original.
        var lines = GetAllPostedLines().Where(l => l.JournalId == id).ToList();
        return new PostedJournal(id, docNo, docDate, postingDate, sourceType, sourceDocumentId, description, createdUtc,
            isReversal, reversesJournalId, lines, postedBy, counterpartyName);
    }

    /// <summary>
    /// Every journal's source identity (doc_no, posting_date, source_type,
    /// source_doc_id) in id order — four columns per journal, not the lines.
    /// </summary>
    public IReadOnlyList<(string DocNo, DateOnly PostingDate, string SourceType, string? SourceDocumentId)> GetJournalSources()
    {
        var list = new List<(string, DateOnly, string, string?)>();
        using var c = _conn.CreateCommand();
        // Only journal header columns are read; lines are not joined.
        c.CommandText = "SELECT doc_no,posting_date,source_type,source_doc_id FROM journal ORDER BY id;";
        using var r = c.ExecuteReader();
        while (r.Read())
            list.Add((r.GetString(0), Ymd(r.GetString(1)), r.GetString(2), r.IsDBNull(3) ? null : r.GetString(3)));
        return list;
    }

    /// <summary>
    /// Counterparty recovery for journals stored without a counterparty
    /// name. Walk the Lease→PDC→journal chain: a PDC-linked journal's source
    /// document resolves through a received cheque or a lease id to the
    /// lease's tenant, and reversal journals inherit their original's
    /// recovered name by reverses_journal_id. No generic name-matching.
    /// </summary>
    public IReadOnlyDictionary<long, string> LeaseTenantsOfUnnamedJournals(string entityId)
    {
        var result = new Dictionary<long, string>();
        // Tenant names are trimmed, blank or null names are skipped, and lease ids match without
        // regard to case. The same map serves the cheque lookup and the direct lease-id lookup
        // below.
        var leases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using (var cm = _conn.CreateCommand())
        {
            cm.CommandText = "SELECT id, tenant_name FROM lease WHERE entity_id=$e;";
            cm.Parameters.AddWithValue("$e", entityId);
            using var r = cm.ExecuteReader();
            while (r.Read())
                if (!r.IsDBNull(1))
                {
                    var t = r.GetString(1).Trim();
                    if (t.Length > 0) leases[r.GetString(0)] = t;
                }
        }
        // With no tenant names there is nothing to recover, so the pdc and journal queries are
        // skipped.
        if (leases.Count == 0) return result;

        // A cheque whose lease has no tenant is simply left unrecovered.
        var cheque = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using (var pc = _conn.CreateCommand())
        {
            // Only received cheques are mapped, each cheque number to the tenant of its lease. A
            // duplicate cheque number keeps the tenant of the last row read.
            pc.CommandText = "SELECT cheque_no, lease_id FROM pdc WHERE entity_id=$e AND direction='Received';";
            pc.Parameters.AddWithValue("$e", entityId);
            using var r = pc.ExecuteReader();
            while (r.Read())
                if (leases.TryGetValue(r.GetString(1), out var tn))
                    cheque[r.GetString(0)] = tn;
        }

        // Only journals with one of these source types, or reversals, are resolved; other unnamed
        // journals are left out of the result.
        var pdcLinked = new[] { "rent_invoice", "pdc_deposit", "pdc_clear", "pdc_bounce", "bounce_charge", "deposit", "deposit_refund", "deposit_forfeit" };
        using (var jc = _conn.CreateCommand())
        {
            // id order matters: a reversal looks up its ORIGINAL's resolved
            // id, which must already be in result.
            jc.CommandText = @"SELECT id, source_type, source_doc_id, reverses_journal_id FROM journal
                WHERE counterparty_name IS NULL OR TRIM(counterparty_name) = '' ORDER BY id;";
            using var r = jc.ExecuteReader();
            while (r.Read())
            {
                var id = r.GetInt64(0); var st = r.GetString(1);
                var did = r.IsDBNull(2) ? null : r.GetString(2);
                // A reversal inherits a name only when its original was itself unnamed and already
                // recovered in this pass. A reversal of a journal that has a stored name is not in
                // the result.
                if (st == "reversal")
                {
                    if (!r.IsDBNull(3) && result.TryGetValue(r.GetInt64(3), out var o)) result[id] = o;
                }
                else if (did != null && Array.IndexOf(pdcLinked, st) >= 0)
                {
                    // The cheque number is tried before the lease id, so a document id that
                    // matches both resolves through the cheque.
                    if (cheque.TryGetValue(did, out var tn) || leases.TryGetValue(did, out tn))
                        result[id] = tn;
                    else if (st == "rent_invoice")
                    {
                        // A rent invoice's document id may carry a -C<digits>
                        // tail after the lease id; the part before it is
                        // looked up as the lease id.
                        int c = did.LastIndexOf("-C", StringComparison.Ordinal);
                        // c > 0 requires a non-empty lease id before the tail. For example,
                        // "L100-C3" looks up lease "L100"; "L100-C" has an empty suffix and
                        // "L100-C3a" has a non-digit, so neither is resolved. LastIndexOf splits
                        // at the final "-C", so "A-C1-C2" looks up "A-C1".
                        if (c > 0)
                        {
                            var sfx = did[(c + 2)..];
                            if (sfx.Length > 0 && sfx.All(char.IsDigit) && leases.TryGetValue(did[..c], out tn)) result[id] = tn;
                        }
                    }
                }
            }
        }
        // Maps journal id to recovered tenant name; journals that could not be resolved are absent
        // rather than mapped to null.
        return result;
    }
}
