namespace GardeLia.Kernel;


/// <summary>
/// Editing and deleting masters, and answering the question both of them turn on:
/// what does anything <i>use</i>?
///
/// <para>Which columns of the book count as a use of a kind is decided by
/// <see cref="MasterRegister.IsReference"/>. The rows found through them are what a
/// refused edit or delete reports back to the user.</para>
/// </summary>
public static class MasterEdits
{
    /// <summary>
    /// Every place a master is in use, as a count of the rows that refer to it.
    /// All zero means the master is deletable; otherwise this is the reason,
    /// measured rather than guessed ("4 posted lines and 2 documents in the review
    /// queue"), because the refusal has to tell the user what to fix.
    /// </summary>
    public static IReadOnlyList<MasterUse> UsesOf(this BooksFile books, MasterKind kind, string entityId, string key)
    {
        // A bank account's "gl_account_code" points at the GL account that carries
        // its balance. The entries posted there are what the bank account is used
        // for, so its uses are the uses of that account.
        if (kind == MasterKind.BankAccount)
        {
            // The GL code is read from the bank account row. If that row is missing, this returns
            // null and the method reports no uses, so Delete then reports that the record is not
            // in these books.
            string? underlying = books.BankAccountGlCode(entityId, key);
            return underlying is null
                ? Array.Empty<MasterUse>()
                : books.UsesOf(MasterKind.Account, entityId, underlying);
        }

        // Only the table is needed here. It lets ReferenceColumns leave out the master's own
        // table, and the columns that refer to the master come from that scan.
        var (table, _) = MasterRegister.Home(kind);
        var uses = new List<MasterUse>();

        foreach (var (refTable, column) in books.ReferenceColumns(kind, table))
        {
            // Zero counts are never added, so an empty list means nothing refers to the master,
            // which is the test MayDelete applies.
            int rows = books.CountReferences(refTable, column, entityId, key);
            if (rows > 0) uses.Add(new MasterUse(refTable, column, rows));
        }
        return uses;
    }

    /// <summary>The row exactly as it stands, as the editor's type — or null if this book has no such record.</summary>
    public static object? Current(this BooksFile books, MasterKind kind, string entityId, string key) => kind switch
    {
        MasterKind.Account => books.GetAccount(entityId, key),
        MasterKind.Property => books.GetProperties(entityId).FirstOrDefault(p => p.Id == key),
        MasterKind.BankAccount => books.GetBankAccounts(entityId).FirstOrDefault(b => b.Id == key),
        MasterKind.ChargeCode => books.GetChargeCode(entityId, key),
        _ => null,
    };

    /// <summary>
    /// Replace a master's mutable fields, in place.
    ///
    /// <para>The key — the column everything refers to by — is compared and refused
    /// if it changes, rather than silently ignored: silently dropping a field the
    /// form was editing would look like the edit worked. Which fields are mutable is
    /// not decided here but in <see cref="MasterCsv.Columns"/>, because it is the
    /// same list that decides what a spreadsheet is allowed to say.</para>
    /// </summary>
    public static void Update(this BooksFile books, MasterKind kind, string entityId, string key, object record)
    {
        // This check comes before the lookup because Current returns null for a tax rate, which
        // would otherwise produce a misleading "not in these books".
        if (kind == MasterKind.TaxRate)
            throw new InvalidOperationException(
                "A tax rate is not edited, it is superseded: add a rate with a later effective date. " +
                "The old one stays, because returns already filed were computed on it.");

        // The stored row is needed beyond the existence check. The field comparisons use it, and
        // it is the source of the IsBank and IsBuiltIn values carried across.
        var current = books.Current(kind, entityId, key)
            ?? throw new InvalidOperationException($"{MasterRegister.Label(kind)} {key} is not in these books.");

        var columns = MasterCsv.Columns(kind);
        var oldCells = MasterCsv.Cells(kind, current);
        var newCells = MasterCsv.Cells(kind, record);

        // Key changes are checked before settled fields, so a changed key is always reported as a
        // key change, even when settled fields differ too.
        for (var i = 0; i < columns.Count; i++)
        {
            if (columns[i].Rule == MasterFieldRule.Key
                && !string.Equals(oldCells[i], newCells[i], StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    $"\"{columns[i].Header}\" is what every entry refers to and cannot be changed. " +
                    $"Block {key} and add a new record with the code you want; everything posted " +
                    "against the old one keeps saying what it always said.");
            }
        }

        // Only settled fields that actually differ are collected. Usage is counted only when at
        // least one does, so free fields stay editable on a record that is in use.
        var settled = new List<string>();
        for (var i = 0; i < columns.Count; i++)
            if (columns[i].Rule == MasterFieldRule.Settled
                && !string.Equals(oldCells[i], newCells[i], StringComparison.Ordinal))
                settled.Add(columns[i].Header);

        if (settled.Count > 0)
        {
            // This is a total across every referring table. For a bank account, it is the total of
            // the GL account that the bank account names.
            int rows = books.UsesOf(kind, entityId, key).Sum(u => u.Rows);
            if (rows > 0)
                throw new InvalidOperationException(
                    $"{Join(settled)} cannot be changed on {MasterRegister.Label(kind).ToLowerInvariant()} {key}: " +
                    $"{rows} entr{(rows == 1 ? "y" : "ies")} already refer{(rows == 1 ? "s" : "")} to it, and changing " +
                    $"{(settled.Count == 1 ? "it" : "them")} would restate what those entries have already " +
                    "reported. Block this record and add a new one with the values you want.");
        }

        switch (record)
        {
            case Account account:
                // Clearing the bank flag is refused while any bank account posts to this code.
                // Setting the flag needs no such check.
                if (!account.IsBank)
                {
                    var held = books.GetBankAccounts(entityId).FirstOrDefault(b => b.GlAccountCode == key);
                    if (held is not null)
                        throw new InvalidOperationException(
                            $"Account {key} stays a bank account: bank account {held.Id} posts to it.");
                }

                books.ExecMaster(
                    "UPDATE account SET name_en=$en, name_ar=$ar, type=$t, is_clearing=$cl " +
                    "WHERE entity_id=$e AND code=$k;",
                    ("$en", account.NameEn), ("$ar", account.NameAr), ("$t", account.Type.ToString()),
                    ("$cl", account.IsClearing ? 1 : 0), ("$e", entityId), ("$k", key));

                // MarkBankGl runs only when the flag differs from the stored row, so an edit that
                // leaves the flag alone never touches it.
                if (account.IsBank != ((Account)current).IsBank) books.MarkBankGl(entityId, key, account.IsBank);
                break;

            case Property p:
                books.ExecMaster(
                    "UPDATE property SET name=$n, emirate=$em, use_class=$u WHERE entity_id=$e AND id=$k;",
                    ("$n", p.Name), ("$em", p.Emirate ?? (object)DBNull.Value),
                    ("$u", p.UseClass.ToString()), ("$e", entityId), ("$k", key));
                break;

            case BankAccount ba:
                {
                    books.ExecMaster(
                        "UPDATE bank_account SET gl_account_code=$g, archetype=$a, locked_property_id=$lp, " +
                        "bank_name=$bn, iban=$ib WHERE entity_id=$e AND id=$k;",
                        ("$g", ba.GlAccountCode), ("$a", ba.Archetype.ToString()),
                        ("$lp", ba.LockedPropertyId ?? (object)DBNull.Value),
                        ("$bn", ba.BankName ?? (object)DBNull.Value), ("$ib", ba.Iban ?? (object)DBNull.Value),
                        ("$e", entityId), ("$k", key));
                    break;
                }

            case ChargeCode cc:
                // Whether a charge code is built in is kept from the stored row; an edit never decides it.
                books.UpdateChargeCode(cc with { IsBuiltIn = ((ChargeCode)current).IsBuiltIn });
                break;

            default:
                throw new InvalidOperationException($"{MasterRegister.Label(kind)} cannot be edited.");
        }
    }

    /// <summary>Quoted header names joined for a sentence: "a", "b" and "c".</summary>
    private static string Join(IReadOnlyList<string> names) =>
        names.Count == 1
            ? $"\"{names[0]}\""
            : string.Join(", ", names.Take(names.Count - 1).Select(n => $"\"{n}\"")) + $" and \"{names[^1]}\"";

    // ------------------------------------------------------------- block / delete

    /// <summary>Block or unblock a master. Blocking is the non-destructive end of the
    /// register: it leaves every entry that refers to the row saying what it said.</summary>
    public static void SetBlocked(this BooksFile books, MasterKind kind, string entityId, string key, DateTime? whenUtc)
    {
        if (kind == MasterKind.TaxRate)
            throw new InvalidOperationException(
                "A tax rate is not blocked, it is superseded: add a rate with a later " +
                "effective date. The old one stays, because returns already filed were " +
                "computed on it.");
        // Only blocking (a non-null time) is refused for a built-in charge code, so unblocking one
        // is still allowed.
        if (kind == MasterKind.ChargeCode && whenUtc is not null && books.IsBuiltInChargeCode(entityId, key))
            throw new InvalidOperationException(
                $"Charge code {key} ships with the product and the posting rules address it by code. " +
                "Blocking it would stop rent posting rather than remove a choice.");

        var (table, keyColumn) = MasterRegister.Home(kind);
        // Null writes DBNull and clears the block. A time is stored in round-trip "O" format.
        int n = books.ExecMaster(
            $"UPDATE {table} SET blocked_utc=$b WHERE entity_id=$e AND {keyColumn}=$k;",
            ("$b", whenUtc is { } w ? (object)w.ToString("O") : DBNull.Value),
            ("$e", entityId), ("$k", key));
        // No matched row means the entity and key pair does not exist. The other two kinds were
        // already handled above.
        if (n == 0) throw new InvalidOperationException($"{MasterRegister.Label(kind)} {key} is not in these books.");
    }

    /// <summary>
    /// Delete a master only if nothing refers to it, answering with the reason when
    /// something does. A delete that fails names what is in the way, because the
    /// useful answer is "block it instead", and that is only reachable if the user
    /// learns what would have been lost.
    /// </summary>
    public static void Delete(this BooksFile books, MasterKind kind, string entityId, string key)
    {
        // A built-in charge code is refused before any use is looked at, so it cannot be removed
        // even when nothing refers to it.
        if (kind == MasterKind.ChargeCode && books.IsBuiltInChargeCode(entityId, key))
            throw new InvalidOperationException(
                $"Charge code {key} ships with the product and the posting rules address it by code. " +
                "It can be relabelled but not removed.");

        var (table, keyColumn) = MasterRegister.Home(kind);

        // The row is only deleted when no referring row exists. The conditions are
        // derived from the same column scan the refusal is built from, so a table
        // added later is covered without this method being touched.
        var references = new List<string>();
        var i = 0;
        var values = new List<(string, object)> { ("$e", entityId), ("$k", key) };
        foreach (var (refTable, refColumn) in books.ReferenceColumns(kind, table))
        {
            // A referring table without entity_id is matched on the key alone, so a use under any
            // entity keeps the row.
            bool entityScoped = books.ColumnNames(refTable).Contains("entity_id", StringComparer.Ordinal);
            references.Add(entityScoped
                ? $"NOT EXISTS (SELECT 1 FROM {refTable} r{i} WHERE r{i}.{refColumn}=$k AND r{i}.entity_id=$e)"
                : $"NOT EXISTS (SELECT 1 FROM {refTable} r{i} WHERE r{i}.{refColumn}=$k)");
            i++;
        }
        // Example for an account with two referring columns: "entity_id=$e AND code=$k AND NOT
        // EXISTS (… r0 …) AND NOT EXISTS (… r1 …)". The aliases r0 and r1 differ so that each
        // subquery stands alone.
        string where = string.Join(" AND ", new[] { "entity_id=$e", keyColumn + "=$k" }.Concat(references));

        // The use check and the delete are one statement, so they are evaluated together rather
        // than as a separate count followed by a delete.
        if (books.ExecMaster($"DELETE FROM {table} WHERE {where};", values.ToArray()) > 0) return;

        // Nothing was deleted. Either the row was never there — which must not
        // produce a message about what is using it — or something refers to it.
        var uses = books.UsesOf(kind, entityId, key);
        throw new InvalidOperationException(
            uses.Count > 0
                ? MasterRegister.RefusalFor(kind, key, uses)
                : $"{MasterRegister.Label(kind)} {key} is not in these books.");
    }
}

/// <summary>One place a master is referred to. <paramref name="Rows"/> is how many rows of it there are.</summary>
public sealed record MasterUse(string Table, string Column, int Rows);
