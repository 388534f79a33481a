/*
 * Stores and reads PDC rows and reads a lease's charge lines in seq order. A PDC row holds a
 * cheque number, lease, direction, gross and net amounts, due date, covered period, state and an
 * optional replaced cheque number. AddPdc inserts one row, UpdatePdcState changes a row's state by
 * cheque number, and GetPdcs lists an entity's rows by due date, then cheque number.
 */
namespace GardeLia.Kernel;

public sealed partial class BooksFile
{
    /// <summary>
    /// A lease with no charge lines gives an empty list.
    /// </summary>
    public IReadOnlyList<LeaseChargeLineMaster> GetLeaseChargeLines(string leaseId)
    {
        var rows = new List<LeaseChargeLineMaster>();
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = @"SELECT lease_id,seq,charge_code,amount_fils,from_date,to_date
            FROM lease_charge_line WHERE lease_id = $l ORDER BY seq;";
        cmd.Parameters.AddWithValue("$l", leaseId);
        using var rd = cmd.ExecuteReader();
        while (rd.Read()) rows.Add(new LeaseChargeLineMaster(
            rd.GetString(0), rd.GetInt32(1), rd.GetString(2), new Fils(rd.GetInt64(3)),
            Ymd(rd.GetString(4)), Ymd(rd.GetString(5))));
        return rows;
    }

    public void AddPdc(PdcMaster p)
    {
        // The row is inserted as given. A null ReplacesChequeNo is written as SQL NULL, and
        // GetPdcs reads it back as null.
        ExecParams(@"INSERT INTO pdc(cheque_no,lease_id,entity_id,property_id,direction,gross_fils,net_fils,due_date,covered_from,covered_to,state,replaces_cheque_no)
            VALUES ($c,$l,$e,$p,$d,$g,$n,$due,$cf,$ct,$s,$rep);",
            ("$c", p.ChequeNo), ("$l", p.LeaseId), ("$e", p.EntityId), ("$p", p.PropertyId), ("$d", p.Direction), ("$g", p.GrossAmount.Value), ("$n", p.NetAmount.Value), ("$due", Ymd(p.DueDate)), ("$cf", Ymd(p.CoveredFrom)), ("$ct", Ymd(p.CoveredTo)), ("$s", p.State),
            ("$rep", (object?)p.ReplacesChequeNo ?? DBNull.Value));
    }

    /// <summary>PDC lifecycle: move a cheque to a new state.
    /// <paramref name="replacesChequeNo"/> links the REPLACEMENT cheque of a bounce.</summary>
    public void UpdatePdcState(string chequeNo, string newState, string replacesChequeNo = null) =>
        ExecParams("UPDATE pdc SET state=$s, replaces_cheque_no=COALESCE($rep, replaces_cheque_no) WHERE cheque_no=$c;",
            ("$s", newState), ("$rep", (object)replacesChequeNo ?? DBNull.Value), ("$c", chequeNo));

    /// <summary>
    /// An entity with no cheques gives an empty list.
    /// </summary>
    public IReadOnlyList<PdcMaster> GetPdcs(string entityId)
    {
        var rows = new List<PdcMaster>();
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = @"SELECT cheque_no,lease_id,property_id,direction,gross_fils,net_fils,due_date,covered_from,covered_to,state,replaces_cheque_no
            FROM pdc WHERE entity_id=$e ORDER BY due_date, cheque_no;";
        cmd.Parameters.AddWithValue("$e", entityId);
        using var rd = cmd.ExecuteReader();
        // replaces_cheque_no is the one nullable column read here; IsDBNull is checked first so a
        // NULL becomes null rather than being passed to GetString.
        while (rd.Read()) rows.Add(new PdcMaster(
            rd.GetString(0), rd.GetString(1), entityId, rd.GetString(2), rd.GetString(3),
            new Fils(rd.GetInt64(4)), new Fils(rd.GetInt64(5)), Ymd(rd.GetString(6)),
            Ymd(rd.GetString(7)), Ymd(rd.GetString(8)), rd.GetString(9),
            rd.IsDBNull(10) ? null : rd.GetString(10)));
        return rows;
    }
}
