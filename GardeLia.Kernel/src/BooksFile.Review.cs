/*
 * Queues a journal draft for review. InsertReviewItem writes one review_item header, one
 * review_line per draft line and a REVIEW_ENQUEUE audit row, all inside one transaction, so they
 * are committed together or not at all.
 */
namespace GardeLia.Kernel;

public sealed partial class BooksFile
{
    /// <summary>Insert a review_item + its lines atomically and write a REVIEW audit row.</summary>
    internal long InsertReviewItem(JournalDraft d, string entityId, DateTime nowUtc)
    {
        // If any insert throws, the transaction is disposed without Commit and none of the rows
        // stay.
        using var tx = _conn.BeginTransaction();
        long reviewId;
        using (var cmd = _conn.CreateCommand()) { cmd.Transaction = tx;
            // The header starts in state Pending, and the same command returns its new rowid,
            // which every line below uses as review_id.
            cmd.CommandText = @"INSERT INTO review_item(entity_id,doc_no,doc_date,posting_date,source_type,source_doc_id,description,counterparty_name,state,created_utc)
                VALUES ($e,$dn,$dd,$pd,$st,$sd,$de,$cp,'Pending',$cu); SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("$e", entityId);
            cmd.Parameters.AddWithValue("$dn", d.DocNo);
            cmd.Parameters.AddWithValue("$dd", Ymd(d.DocDate));
            cmd.Parameters.AddWithValue("$pd", Ymd(d.PostingDate));
            cmd.Parameters.AddWithValue("$st", d.SourceType);
            cmd.Parameters.AddWithValue("$sd", (object?)d.SourceDocumentId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$de", d.Description);
            cmd.Parameters.AddWithValue("$cp", (object?)d.CounterpartyName ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$cu", nowUtc.ToString("O"));
            reviewId = Convert.ToInt64(cmd.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture); }
        // Line numbers start at 1 and follow the order of d.Lines.
        int n = 0;
        foreach (var l in d.Lines) { n++;
            using var cmd = _conn.CreateCommand(); cmd.Transaction = tx;
            cmd.CommandText = @"INSERT INTO review_line(review_id,line_no,entity_id,account_code,property_id,debit_fils,credit_fils,description,tax_code,emirate)
                VALUES ($r,$ln,$e,$a,$p,$d,$c,$de,$tc,$em);";
            cmd.Parameters.AddWithValue("$r", reviewId);
            cmd.Parameters.AddWithValue("$ln", n);
            cmd.Parameters.AddWithValue("$e", l.EntityId);
            cmd.Parameters.AddWithValue("$a", l.AccountCode);
            cmd.Parameters.AddWithValue("$p", l.PropertyId);
            cmd.Parameters.AddWithValue("$d", l.Debit.Value);
            cmd.Parameters.AddWithValue("$c", l.Credit.Value);
            cmd.Parameters.AddWithValue("$de", l.Description);
            cmd.Parameters.AddWithValue("$tc", (object?)l.TaxCode ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$em", (object?)l.Emirate ?? DBNull.Value);
            cmd.ExecuteNonQuery(); }
        // The audit row goes through the same transaction, so an item is never committed without
        // its audit entry. Its text holds the review id, document number and line count, for
        // example review 7 with three lines.
        AppendAudit(tx, nowUtc, "REVIEW_ENQUEUE", null, $"review {reviewId} {d.DocNo} {d.Lines.Count} lines");
        tx.Commit(); return reviewId;
    }
}
