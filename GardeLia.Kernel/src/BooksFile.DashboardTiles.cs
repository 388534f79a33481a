namespace GardeLia.Kernel;

public sealed partial class BooksFile
{
    /// <summary>Pin a figure to Home. The only way in: in SQL a tile can name a
    /// figure the read-set cannot run, or a From on a report that takes no period, and Home would
    /// open every time waiting on a figure it has no way to compute.</summary>
    public void AddDashboardTile(DashboardTile t)
    {
        // The name is trimmed only when stored, so a blank or whitespace name is refused here
        // rather than saved as an empty label.
        if (string.IsNullOrWhiteSpace(t.Name)) throw new PostingException(
            "a tile with no name is a figure on Home that says what it is nowhere");
        var spec = DashboardTiles.Find(t.Figure) ?? throw new PostingException(
            "there is no tile figure '" + t.Figure + "'");
        // Ordinal comparison: a report named with different case is refused, not matched.
        if (!string.Equals(spec.Report, t.Report, StringComparison.Ordinal))
            throw new PostingException($"figure '{t.Figure}' belongs to the {spec.Report} and not to the {t.Report}");

        // A report that needs a period must have both ends; a report that takes none must have
        // neither. A half-filled period is refused either way.
        bool needs = DashboardTiles.NeedsPeriod(t.Report);
        if (needs && (t.From == null || t.To == null))
            throw new PostingException("the " + t.Report + " is a statement THROUGH a period, so a tile from it needs one");
        if (!needs && (t.From != null || t.To != null))
            throw new PostingException("the " + t.Report + " takes no period, so a tile from it cannot carry one");
        // A one-day tile, with From equal to To, is allowed; only a reversed range is refused.
        if (t.From is { } a && t.To is { } b && a > b)
            throw new PostingException("the tile period runs from " + Ymd(a) + " back to " + Ymd(b));

        ExecParams("""
            INSERT INTO dashboard_tile(id,entity_id,name,report,figure,from_date,to_date,seq,created_utc)
              VALUES ($i,$e,$n,$r,$f,$fd,$td,$q,$c);
            """,
            ("$i", t.Id), ("$e", t.EntityId), ("$n", t.Name.Trim()), ("$r", t.Report),
            ("$f", t.Figure), ("$fd", t.From is { } fr ? Ymd(fr) : DBNull.Value),
            ("$td", t.To is { } to ? Ymd(to) : DBNull.Value), ("$q", t.Seq),
            ("$c", DateTime.UtcNow.ToString("O")));
    }

    public void RemoveDashboardTile(string tileId) => ExecParams(
        "DELETE FROM dashboard_tile WHERE id=$i;", ("$i", tileId));

    /// <summary>The next seq, for a tile added without one: one past the highest in use. A
    /// count would do the same until the first tile is removed, and then hand out a seq the
    /// tile still in place already wears.</summary>
    public int NextDashboardTileSeq(string entityId)
    {
        using var c = _conn.CreateCommand();
        // Example: seqs 1, 2, 3 with tile 2 removed gives 4, where a count would give 3 again.
        // With no tiles, COALESCE turns the null MAX into 0, so the first seq is 1.
        c.CommandText = "SELECT COALESCE(MAX(seq), 0) + 1 FROM dashboard_tile WHERE entity_id=$e;";
        c.Parameters.AddWithValue("$e", entityId);
        return Convert.ToInt32(c.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
    }
}
