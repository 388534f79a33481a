using System.Linq;

namespace GardeLia.Kernel;

public sealed partial class BooksFile
{
    // ===== the ADVANCE REGISTER. One advance, received from one counterparty, applied against
    // many invoices over months.

    public void AddAdvance(Advance a)
    {
        // A zero or negative advance is not an advance: it is nothing at all, or an INVOICE of
        // money coming back the other way. Refuse it here.
        if (a.Amount.Value <= 0) throw new PostingException(
            $"advance '{a.Id}' is {a.Amount.ToMajor()}; an advance of nil or less is not an advance");
        // Checked after the amount, so an advance that is both nil and nameless is reported for
        // its amount.
        if (string.IsNullOrWhiteSpace(a.Counterparty)) throw new PostingException(
            "advance '" + a.Id + "' names no counterparty; an advance that belongs to nobody " +
            "cannot be applied to anybody");
        ExecParams("""
            INSERT INTO advance(id,entity_id,property_id,counterparty,amount_fils,received_on,
                advance_account_code,description) VALUES ($i,$e,$p,$c,$a,$r,$ac,$d);
            """,
            ("$i", a.Id), ("$e", a.EntityId), ("$p", a.PropertyId), ("$c", a.Counterparty),
            ("$a", a.Amount.Value), ("$r", Ymd(a.ReceivedOn)),
            ("$ac", a.AdvanceAccountCode), ("$d", a.Description));
    }

    public IReadOnlyList<Advance> GetAdvances(string entityId)
    {
        using var cmd = _conn.CreateCommand();
        // Rows come back oldest first, with id breaking ties on the same day, so the order is
        // stable between calls.
        cmd.CommandText = """
            SELECT id,property_id,counterparty,amount_fils,received_on,
                            advance_account_code,description
                            FROM advance WHERE entity_id=$e ORDER BY received_on, id;
            """;
        cmd.Parameters.AddWithValue("$e", entityId);
        using var rd = cmd.ExecuteReader();
        var output = new List<Advance>();
        while (rd.Read()) output.Add(new Advance(rd.GetString(0), entityId, rd.GetString(1),
            rd.GetString(2), new Fils(rd.GetInt64(3)), Ymd(rd.GetString(4)),
            rd.GetString(5), rd.GetString(6)));
        return output;
    }

    /// <summary>Apply part of an advance against an invoice. Refuses an application that would
    /// over-apply the advance.</summary>
    public void AddAdvanceApplication(AdvanceApplication app)
    {
        // A zero or negative application is refused: undoing an application is striking that
        // row, not recording a negative one.
        if (app.Amount.Value <= 0) throw new PostingException(
            $"application '{app.Id}' is for {app.Amount.ToMajor()}; nothing to apply");

        // The advance is looked up only within the application's own entity, so an application
        // cannot draw on another entity's advance.
        var advance = GetAdvances(app.EntityId).FirstOrDefault(a => a.Id == app.AdvanceId)
            ?? throw new PostingException("advance '" + app.AdvanceId + "' does not exist");
        // The sum covers every application already stored for this advance, whatever its date.
        // Example: an advance of 1,000 with 600 applied refuses 401 and accepts 400, leaving
        // nothing unapplied.
        long applied = GetAdvanceApplications(app.EntityId)
            .Where(x => x.AdvanceId == app.AdvanceId).Sum(x => x.Amount.Value);
        // Exactly reaching the advance amount is allowed; only going past it is refused.
        if (applied + app.Amount.Value > advance.Amount.Value)
            throw new PostingException(
                $"advance '{app.AdvanceId}' is {advance.Amount}, with {new Fils(applied)} already " +
                $"applied; applying {app.Amount} would over-apply it");

        // The check and the insert are separate statements with no transaction between them.
        ExecParams("""
            INSERT INTO advance_application(id,entity_id,advance_id,invoice_doc_no,amount_fils,applied_on)
              VALUES ($i,$e,$a,$d,$m,$o);
            """,
            ("$i", app.Id), ("$e", app.EntityId), ("$a", app.AdvanceId),
            ("$d", app.InvoiceDocNo), ("$m", app.Amount.Value), ("$o", Ymd(app.AppliedOn)));
    }

    public IReadOnlyList<AdvanceApplication> GetAdvanceApplications(string entityId)
    {
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = """
            SELECT id,advance_id,invoice_doc_no,amount_fils,applied_on
                            FROM advance_application WHERE entity_id=$e ORDER BY applied_on, id;
            """;
        cmd.Parameters.AddWithValue("$e", entityId);
        using var rd = cmd.ExecuteReader();
        var output = new List<AdvanceApplication>();
        while (rd.Read()) output.Add(new AdvanceApplication(rd.GetString(0), entityId,
            rd.GetString(1), rd.GetString(2), new Fils(rd.GetInt64(3)), Ymd(rd.GetString(4))));
        return output;
    }
}
