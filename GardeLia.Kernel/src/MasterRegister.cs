namespace GardeLia.Kernel;


/// <summary>
/// Where each kind of master lives, which columns elsewhere in the book are a
/// reference to it — an account code, a property id, a charge code, a tax code — and
/// the words used when a delete has to be refused.
///
/// <para><b>Why the answer is a function of the kind being asked about.</b> A reference
/// column points at exactly one thing, so <c>property_id</c> and <c>tax_code</c> are not
/// interchangeable: an account code is meaningless against a charge code. A bare name
/// that ranged over other kinds would let a <c>NOT EXISTS</c> keyed on it delete a
/// record while something was still using it.</para>
/// </summary>
public static class MasterRegister
{
    /// <summary>The table a kind is stored in and the column its own key lives in.</summary>
    public static (string table, string keyColumn) Home(MasterKind kind) => kind switch
    {
        MasterKind.Account => ("account", "code"),
        MasterKind.Property => ("property", "id"),
        MasterKind.BankAccount => ("bank_account", "id"),
        MasterKind.ChargeCode => ("charge_code", "code"),
        MasterKind.TaxRate => ("tax_rate", "tax_code"),
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    /// <summary>
    /// Whether a column in some other table is a use of this kind, recognised by the
    /// column's name for that kind.
    ///
    /// <para>A bank account is deliberately absent: its uses are those of the GL
    /// account it names, which <see cref="MasterEdits.UsesOf"/> answers instead.</para>
    /// </summary>
    public static bool IsReference(MasterKind kind, string column)
    {
        // Column names are lowered first so the match ignores case.
        string c = column.ToLowerInvariant();
        // The suffix rule also counts prefixed names such as "locked_property_id" as property
        // uses. Charge codes and tax codes match only their exact column name.
        return kind switch
        {
            MasterKind.Property => c == "property_id" || c.EndsWith("_property_id", StringComparison.Ordinal),
            MasterKind.Account => c == "account_code" || c.EndsWith("_account_code", StringComparison.Ordinal),
            MasterKind.ChargeCode => c == "charge_code",
            MasterKind.TaxRate => c == "tax_code",
            _ => false,
        };
    }

    /// <summary>
    /// Whether a use list says a master may be deleted: only when nothing uses it.
    /// </summary>
    public static bool MayDelete(IReadOnlyList<MasterUse> uses) => uses.Count == 0;

    /// <summary>
    /// The reason a delete is refused, in words a bookkeeper can act on: the kind,
    /// the key, and every place it is still in use with the count from there.
    /// </summary>
    public static string RefusalFor(MasterKind kind, string key, IReadOnlyList<MasterUse> uses)
    {
        // The largest count comes first. Example: "4 in posted journal lines, 2 in documents
        // waiting in the review queue".
        string where = string.Join(", ", uses.OrderByDescending(u => u.Rows)
            .Select(u => $"{u.Rows} in {Friendly(u.Table)}"));
        return $"{Label(kind)} {key} is used and cannot be deleted: {where}. " +
               $"Block it instead — it stops appearing in pickers and keeps every entry that refers to it.";
    }

    /// <summary>The kind's name as shown in headings and refusals.</summary>
    public static string Label(MasterKind kind) => kind switch
    {
        MasterKind.Account => "Account",
        MasterKind.Property => "Property",
        MasterKind.BankAccount => "Bank account",
        MasterKind.ChargeCode => "Charge code",
        MasterKind.TaxRate => "Tax rate",
        _ => kind.ToString(),
    };

    /// <summary>A table's name read as something other than an identifier.</summary>
    public static string Friendly(string table) => table switch
    {
        "journal_line" => "posted journal lines",
        "review_line" => "documents waiting in the review queue",
        "lease" => "leases",
        "lease_charge_line" => "lease charge lines",
        "pdc" => "cheques in the PDC register",
        "prepayment" => "prepayments",
        "asset" => "fixed assets",
        "advance" => "advances",
        "bank_account" => "bank accounts",
        "charge_code" => "charge codes",
        _ => table.Replace('_', ' '),
    };
}
