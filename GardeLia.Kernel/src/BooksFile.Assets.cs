/*
 * Keeps the fixed asset register and its disposals in the database behind _conn. AddAsset checks
 * an asset's figures before inserting it, and GetAssets reads an entity's assets back.
 * AddAssetDisposal finds the asset through GetAssets and the existing disposals through
 * GetAssetDisposals before it inserts one. StrikeRegisterRowOf takes a journal draft's source type
 * and document id, then removes the register row that draft came from or deliberately leaves it,
 * and returns the sentence to show the caller. Every read and every strike is scoped to one entity
 * id.
 */
namespace GardeLia.Kernel;

public sealed partial class BooksFile
{
    // ===== FIXED ASSETS REGISTER =====

    public void AddAsset(Asset a)
    {
        if (a.Cost.Value <= 0) throw new PostingException(
            $"asset '{a.Id}' costs {a.Cost.ToMajor()}; an asset of nil or less is not an asset");
        if (a.Residual.Value < 0) throw new PostingException(
            "asset '" + a.Id + "' has a negative residual value");
        // Only a residual above cost is refused: cost 500 fils with residual 600 fils fails here.
        // A residual equal to cost passes and leaves nothing to depreciate.
        if (a.Residual.Value > a.Cost.Value) throw new PostingException(
            $"asset '{a.Id}' has a residual of {a.Residual.ToMajor()} above its cost of {a.Cost.ToMajor()}; " +
            "depreciation would run upwards");
        // Zero months passes this check; only a negative life is refused.
        if (a.UsefulLifeMonths < 0) throw new PostingException(
            "asset '" + a.Id + "' has a negative useful life");
        // A reducing balance asset carrying NO rate would never be charged any depreciation, so
        // it would sit on the register at full cost for ever while looking like a depreciating
        // asset. Refuse it at the door, the way a zero-cost asset is refused.
        if (a.Method == DepreciationMethod.ReducingBalance && a.ReducingRateBasisPoints <= 0)
            throw new PostingException(
                "asset '" + a.Id + "' uses reducing balance and carries no rate; it would charge " +
                "nothing for ever while sitting on the register as a live asset");

        // Kind and Method are stored as their enum names, and GetAssets turns them back into enums
        // with Enum.Parse. Renaming a member of either enum therefore leaves rows already written
        // unreadable.
        ExecParams("""
            INSERT INTO asset(id,entity_id,property_id,description,kind,cost_account_code,
                accumulated_account_code,charge_account_code,cost_fils,residual_fils,in_service_date,
                useful_life_months,method,reducing_rate_bp)
              VALUES ($i,$e,$p,$d,$k,$ca,$aa,$ha,$c,$r,$s,$l,$m,$rb);
            """,
            ("$i", a.Id), ("$e", a.EntityId), ("$p", a.PropertyId), ("$d", a.Description),
            ("$k", a.Kind.ToString()), ("$ca", a.CostAccountCode), ("$aa", a.AccumulatedAccountCode),
            ("$ha", a.ChargeAccountCode), ("$c", a.Cost.Value), ("$r", a.Residual.Value),
            ("$s", Ymd(a.InServiceDate)), ("$l", a.UsefulLifeMonths), ("$m", a.Method.ToString()),
            ("$rb", a.ReducingRateBasisPoints));
    }

    /// <summary>
    /// Returns an entity's assets ordered by in-service date, then id; an entity with none gives an
    /// empty list.
    /// </summary>
    public IReadOnlyList<Asset> GetAssets(string entityId)
    {
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = """
            SELECT id,property_id,description,kind,cost_account_code,accumulated_account_code,
                            charge_account_code,cost_fils,residual_fils,in_service_date,useful_life_months,
                            method,reducing_rate_bp FROM asset WHERE entity_id=$e ORDER BY in_service_date, id;
            """;
        cmd.Parameters.AddWithValue("$e", entityId);
        using var rd = cmd.ExecuteReader();
        var output = new List<Asset>();
        // The reader takes columns by position, so these indexes must follow the SELECT list
        // exactly; inserting a column in the middle shifts every index after it.
        while (rd.Read()) output.Add(new Asset(rd.GetString(0), entityId, rd.GetString(1),
            rd.GetString(2), Enum.Parse<AssetKind>(rd.GetString(3)), rd.GetString(4), rd.GetString(5),
            rd.GetString(6), new Fils(rd.GetInt64(7)), new Fils(rd.GetInt64(8)), Ymd(rd.GetString(9)),
            rd.GetInt32(10), Enum.Parse<DepreciationMethod>(rd.GetString(11)), rd.GetInt32(12)));
        return output;
    }

    /// <summary>Record an asset's DISPOSAL. A disposal dated before the asset was brought into
    /// use is refused, and so is a second disposal of one asset.</summary>
    ///
    /// <remarks>
    /// The proceeds are carried, but no gain or loss is journalled here.
    /// </remarks>
    public void AddAssetDisposal(string entityId, AssetDisposal d)
    {
        // The lookup is made within the entity, so an asset id that belongs to another entity is
        // reported as not existing.
        var asset = GetAssets(entityId).FirstOrDefault(a => a.Id == d.AssetId)
            ?? throw new PostingException($"there is no asset '{d.AssetId}' for {entityId} to dispose of");
        // The comparison is strict, so a disposal dated the very day the asset went into service
        // passes.
        if (d.DisposedOn < asset.InServiceDate) throw new PostingException(
            $"asset '{d.AssetId}' is disposed of on {d.DisposedOn:yyyy-MM-dd}, before it was brought " +
            $"into use on {asset.InServiceDate:yyyy-MM-dd}");
        // The whole entity's disposals are read, and any row for this asset refuses the new one.
        // Because an asset has at most one disposal, StrikeRegisterRowOf can delete a disposal by
        // asset id alone.
        if (GetAssetDisposals(entityId).Any(x => x.AssetId == d.AssetId))
            throw new PostingException("asset '" + d.AssetId + "' has already been disposed of; an asset leaves once");

        // The disposal row carries no entity id; it reaches its entity only through the asset it
        // names, which is how GetAssetDisposals joins it. Proceeds are stored as given.
        ExecParams("""
            INSERT INTO asset_disposal(asset_id,disposed_on,proceeds_fils) VALUES ($a,$d,$p);
            """,
            ("$a", d.AssetId), ("$d", Ymd(d.DisposedOn)), ("$p", d.Proceeds.Value));
    }

    public IReadOnlyList<AssetDisposal> GetAssetDisposals(string entityId)
    {
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = """
            SELECT d.asset_id,d.disposed_on,d.proceeds_fils FROM asset_disposal d
                            JOIN asset a ON a.id = d.asset_id WHERE a.entity_id=$e ORDER BY d.disposed_on;
            """;
        cmd.Parameters.AddWithValue("$e", entityId);
        using var rd = cmd.ExecuteReader();
        var output = new List<AssetDisposal>();
        while (rd.Read()) output.Add(new AssetDisposal(rd.GetString(0), Ymd(rd.GetString(1)),
            new Fils(rd.GetInt64(2))));
        return output;
    }

    /// <summary>What STRIKING a rejected row does to the register it was entered into, and what
    /// the caller is told about it. A disposal, an advance application, an advance that nothing
    /// applies, and a lease's early end are struck from their registers; an asset and a
    /// prepayment stay.</summary>
    public string StrikeRegisterRowOf(JournalDraft d, string entityId)
    {
        // A draft with no source document id touches no register and gets null back; so does any
        // source type not listed below.
        var id = d.SourceDocumentId;
        if (id == null) return null;
        switch (d.SourceType)
        {
            case "asset_disposal":
                // The subquery keeps the delete from reaching an asset with the same id under
                // another entity.
                ExecParams(
                    """
                    DELETE FROM asset_disposal WHERE asset_id=$a
                     AND asset_id IN (SELECT id FROM asset WHERE entity_id=$e);
                    """, ("$a", id), ("$e", entityId));
                return "The disposal of " + id + " is struck from the register too: the asset is live again and its depreciation resumes.";
            case "advance_application":
                ExecParams(
                    "DELETE FROM advance_application WHERE id=$i AND entity_id=$e;",
                    ("$i", id), ("$e", entityId));
                return "Application " + id + " is struck from the advance register too: that money is unapplied again.";
            case "advance_receipt":
                // An advance still named by any application is left in place, and the caller is
                // told which application ids hold it. This way no application is left pointing at
                // a deleted advance.
                var applications = GetAdvanceApplications(entityId)
                    .Where(x => x.AdvanceId == id).Select(x => x.Id).ToList();
                if (applications.Count > 0) return $"Advance {id} stays in the register, because " +
                    $"{string.Join(", ", applications)} applies it. " +
                    "Reject those applications, then record the advance again if it was received.";
                ExecParams("DELETE FROM advance WHERE id=$i AND entity_id=$e;",
                    ("$i", id), ("$e", entityId));
                return "Advance " + id + " is struck from the register too.";
            case "termination":
                SetLeaseTermination(entityId, id, null);
                return "The early end of " + id + " is struck too: the lease runs to its contractual end again. End it again with the right amount if it did end.";
            // These two source types change nothing in the database; only the message is returned.
            case "asset_addition":
                return "Asset " + id + " stays in the register: if a supplier bill carries its cost, nothing more is needed.";
            case "prepayment_opening":
                return "Prepayment " + id + " stays in the register: if a supplier bill was coded to prepaid expenses, nothing more is needed.";
            default: return null;
        }
    }
}
