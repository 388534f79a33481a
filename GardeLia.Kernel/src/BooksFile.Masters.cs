namespace GardeLia.Kernel;

/// <summary>The books file: the whole portfolio in one SQLite file, encrypted with SQLCipher.</summary>
public sealed partial class BooksFile : IDisposable
{
    /// <summary>
    /// Re-encrypts the books file under a new passphrase, in place.
    /// The book encryption: refuses an empty passphrase, because a books file left without one would
    /// be an unprotected ledger once the protection has been turned on.
    /// </summary>
    public void ChangePassphrase(string newPassphrase)
    {
        // Both null and "" are refused before anything touches the file.
        if (string.IsNullOrEmpty(newPassphrase))
            throw new ArgumentException("a books file cannot be left without a passphrase", nameof(newPassphrase));

        // Checkpoint first, so every committed page is in the file being re-keyed.
        Exec(_conn, "PRAGMA wal_checkpoint(TRUNCATE);", null);
        // Re-encrypting rewrites the whole file, so its cost grows with the size of the books.
        using (var cmd = _conn.CreateCommand())
        {
            cmd.CommandText = "PRAGMA rekey = '" + newPassphrase.Replace("'", "''") + "';";
            cmd.ExecuteNonQuery();
        }
        // Prove the connection can still read with the new key.
        Exec(_conn, "SELECT count(*) FROM sqlite_master;", null);
    }

    public void AddEntity(Entity e) =>
        ExecParams("INSERT INTO entity(id,name_en,name_ar,base_ccy,trn) VALUES ($id,$en,$ar,$c,$trn);",
            ("$id", e.Id), ("$en", e.NameEn), ("$ar", e.NameAr), ("$c", e.BaseCurrency), ("$trn", e.Trn ?? (object)DBNull.Value));

    /// <summary>
    /// Setting up a legal entity is an edit as well as an entry: the header is where you
    /// correct a name or a TRN without opening one column in SQL. The entity's id is left alone, it
    /// is the handle every ledger row already points at.
    /// </summary>
    public void UpdateEntity(Entity e) =>
        ExecParams("UPDATE entity SET name_en=$en, name_ar=$ar, base_ccy=$c, trn=$trn WHERE id=$id;",
            ("$id", e.Id), ("$en", e.NameEn), ("$ar", e.NameAr), ("$c", e.BaseCurrency), ("$trn", e.Trn ?? (object)DBNull.Value));

    public void AddProperty(Property p) =>
        ExecParams("INSERT INTO property(id,entity_id,name,emirate,use_class) VALUES ($id,$e,$n,$em,$u);",
            ("$id", p.Id), ("$e", p.EntityId), ("$n", p.Name), ("$em", p.Emirate ?? (object)DBNull.Value), ("$u", p.UseClass.ToString()));

    public void AddAccount(Account a)
    {
        ExecParams(
            "INSERT INTO account(entity_id,code,name_en,name_ar,type,is_clearing) VALUES ($e,$c,$en,$ar,$t,$cl);",
            ("$e", a.EntityId), ("$c", a.Code), ("$en", a.NameEn), ("$ar", a.NameAr), ("$t", a.Type.ToString()),
            ("$cl", a.IsClearing ? 1 : 0));

        // A bank account's GL account is marked in the bank-GL setting, so it is told apart from any
        // other account.
        if (a.IsBank)
            MarkBankGl(a.EntityId, a.Code, true);
    }

    /// <summary>
    /// Every account marked as a bank account: the codes in the setting plus the codes of any bank
    /// account already added, so the two can never disagree however the account came to exist.
    /// </summary>
    public IReadOnlySet<string> BankGlCodes(string entityId)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        using (var cmd = _conn.CreateCommand())
        {
            cmd.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name='setting';";
            // A file without the setting table gives an empty set and skips the bank_account
            // lookup too, so no account reads as a bank account there.
            if (cmd.ExecuteScalar() is null) return set; // a pre-settings books file
        }
        // With no stored setting the list is empty, and only bank accounts already added count.
        var stored = GetSetting(entityId, BankGlSetting) ?? "";
        foreach (var code in stored.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            set.Add(code);
        foreach (var b in GetBankAccounts(entityId))
            set.Add(b.GlAccountCode);
        return set;
    }

    /// <summary>
    /// Marks or unmarks a GL account as the books of a bank account, in the setting.
    /// </summary>
    public void MarkBankGl(string entityId, string code, bool isBank)
    {
        var codes = (GetSetting(entityId, BankGlSetting) ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        // Removing the code first makes marking idempotent and makes unmarking a code that was
        // never marked a no-op.
        codes.RemoveAll(c => string.Equals(c, code, StringComparison.Ordinal));
        if (isBank) codes.Add(code);
        // The list is de-duplicated and sorted ordinally, so the stored text depends only on which
        // codes are marked. For example, "1100,1020" plus 1010 is stored as "1010,1020,1100".
        // Marking the same code twice leaves a single entry.
        SetSetting(entityId, BankGlSetting, string.Join(",", codes.Order(StringComparer.Ordinal)));
    }

    public void AddBankAccount(BankAccount b) =>
        ExecParams("INSERT INTO bank_account(id,entity_id,gl_account_code,archetype,locked_property_id,bank_name,iban) VALUES ($id,$e,$g,$a,$lp,$bn,$ib);",
            ("$id", b.Id), ("$e", b.EntityId), ("$g", b.GlAccountCode), ("$a", b.Archetype.ToString()),
            ("$lp", b.LockedPropertyId ?? (object)DBNull.Value), ("$bn", b.BankName ?? (object)DBNull.Value), ("$ib", b.Iban ?? (object)DBNull.Value));

    public Account? GetAccount(string entityId, string code)
    {
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = "SELECT name_en,name_ar,type,is_clearing FROM account WHERE entity_id=$e AND code=$c;";
        cmd.Parameters.AddWithValue("$e", entityId);
        cmd.Parameters.AddWithValue("$c", code);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        var acct = new Account(entityId, code, r.GetString(0), r.GetString(1), Enum.Parse<AccountType>(r.GetString(2)),
            r.GetInt32(3) == 1, false);
        // The reader is closed here, before BankGlCodes runs its own queries on the same
        // connection.
        r.Close();
        // IsBank is taken from BankGlCodes, so a code marked in the setting or used by a bank
        // account both count.
        return acct with { IsBank = BankGlCodes(entityId).Contains(code) };
    }

    public Property? GetProperty(string id)
    {
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = "SELECT entity_id,name,emirate,use_class FROM property WHERE id=$id;";
        cmd.Parameters.AddWithValue("$id", id);
        using var r = cmd.ExecuteReader();
        // use_class is written as the char's ToString, so its first character restores the char.
        return r.Read() ? new Property(id, r.GetString(0), r.GetString(1), r.IsDBNull(2) ? null : r.GetString(2), r.GetString(3)[0]) : null;
    }

    /// <summary>
    /// Adds a charge code. Only a built-in code may carry the rent flag, <c>IsRent</c>:
    /// rent feeds the straight-line schedule and the posting rules address rent codes by name.
    /// </summary>
    public void AddChargeCode(ChargeCode c)
    {
        // Only this check guards the rent flag on insert. Built-in codes can set it, user codes
        // cannot.
        if (c.IsRent && !c.IsBuiltIn)
            throw new PostingException(
                $"charge code '{c.Code}' is a user code and cannot set the rent flag: rent feeds the straight-line " +
                "schedule and the posting rules address rent codes by name, so only the built-in rent codes may carry it");
        ExecParams(
            @"INSERT INTO charge_code(entity_id,code,label_en,label_ar,vat_treatment,account_code,is_rent,defers,is_builtin)
              VALUES ($e,$c,$en,$ar,$t,$a,$r,$d,$b);",
            ("$e", c.EntityId), ("$c", c.Code), ("$en", c.LabelEn), ("$ar", c.LabelAr), ("$t", c.Treatment.ToString()),
            ("$a", c.AccountCode), ("$r", c.IsRent ? 1 : 0), ("$d", c.Defers ? 1 : 0), ("$b", c.IsBuiltIn ? 1 : 0));
    }

    /// <summary>
    /// Edits a charge code. Built-in codes keep their VAT treatment, account, rent flag and deferral:
    /// the posting rules address them by those names and the treatment decides the tax computation,
    /// so both are fixed below the built register. Their wording is the user's to choose.
    /// </summary>
    public void UpdateChargeCode(ChargeCode c)
    {
        var current = GetChargeCode(c.EntityId, c.Code)
            ?? throw new PostingException($"charge code '{c.Code}' is not set up for {c.EntityId}, so there is nothing to edit");

        // For a built-in code every field but the labels must match what is stored. So the UPDATE
        // below rewrites those fields with their current values and in effect changes only the
        // wording.
        if (current.IsBuiltIn)
        {
            if (c.Treatment != current.Treatment)
                throw new PostingException(
                    $"'{c.Code}' is a built-in charge code and its VAT treatment cannot be changed: the posting rules " +
                    "address it by name, so re-treating it would change what every existing lease has already declared. " +
                    "Add your own charge code instead");
            if (c.AccountCode != current.AccountCode || c.IsRent != current.IsRent || c.Defers != current.Defers)
                throw new PostingException(
                    $"'{c.Code}' is a built-in charge code: its account, rent flag and deferral are fixed. " +
                    "Only its labels may be edited. Add your own charge code instead");
        }
        else if (c.IsRent)
        {
            throw new PostingException(
                $"charge code '{c.Code}' is a user code and cannot set the rent flag: rent feeds the straight-line " +
                "schedule and the posting rules address rent codes by name");
        }

        // The code and entity are the key and are never rewritten; a rename is a delete plus an
        // add.
        ExecParams(
            @"UPDATE charge_code SET label_en=$en, label_ar=$ar, vat_treatment=$t, account_code=$a,
              is_rent=$r, defers=$d WHERE entity_id=$e AND code=$c;",
            ("$e", c.EntityId), ("$c", c.Code), ("$en", c.LabelEn), ("$ar", c.LabelAr), ("$t", c.Treatment.ToString()),
            ("$a", c.AccountCode), ("$r", c.IsRent ? 1 : 0), ("$d", c.Defers ? 1 : 0));
    }

    /// <summary>
    /// Deletes a charge code. Built-in codes are required by the posting rules; a code still named by
    /// a lease line would leave that lease unpostable, so it is refused too.
    /// </summary>
    public void DeleteChargeCode(string entityId, string code)
    {
        var current = GetChargeCode(entityId, code)
            ?? throw new PostingException($"charge code '{code}' is not set up for {entityId}");
        // A built-in code is refused before the usage count, so it cannot be deleted even when no
        // line names it.
        if (current.IsBuiltIn)
            throw new PostingException(
                $"'{code}' is a built-in charge code and cannot be deleted: the posting rules address it by name and a lease that uses it would stop posting");

        using var check = _conn.CreateCommand();
        // This counts lines by code alone, across every entity, so a code of the same name used
        // under another entity also blocks the delete.
        check.CommandText = "SELECT count(*) FROM lease_charge_line WHERE charge_code = $c;";
        check.Parameters.AddWithValue("$c", code);
        // The invariant conversion keeps the count parse independent of the thread culture.
        var used = Convert.ToInt64(check.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
        if (used > 0)
            throw new PostingException(
                $"charge code '{code}' is named by {used} charge line(s) and cannot be deleted; " +
                "remove those lines first, or the charges would be left unpostable");

        // Deleting a code that is not there is already caught above, so this always removes
        // exactly one row.
        ExecParams("DELETE FROM charge_code WHERE entity_id=$e AND code=$c;", ("$e", entityId), ("$c", code));
    }

    public ChargeCode? GetChargeCode(string entityId, string code)
    {
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = @"SELECT label_en,label_ar,vat_treatment,account_code,is_rent,defers,is_builtin
                            FROM charge_code WHERE entity_id=$e AND code=$c;";
        cmd.Parameters.AddWithValue("$e", entityId);
        cmd.Parameters.AddWithValue("$c", code);
        using var r = cmd.ExecuteReader();
        return r.Read()
            ? new ChargeCode(entityId, code, r.GetString(0), r.GetString(1),
                Enum.Parse<VatTreatment>(r.GetString(2)), r.GetString(3), r.GetInt32(4) == 1, r.GetInt32(5) == 1, r.GetInt32(6) == 1)
            : null;
    }

    public IReadOnlyList<ChargeCode> GetChargeCodes(string entityId)
    {
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = @"SELECT code,label_en,label_ar,vat_treatment,account_code,is_rent,defers,is_builtin
                            FROM charge_code WHERE entity_id=$e ORDER BY code;";
        cmd.Parameters.AddWithValue("$e", entityId);
        using var r = cmd.ExecuteReader();
        var list = new List<ChargeCode>();
        while (r.Read())
            list.Add(new ChargeCode(entityId, r.GetString(0), r.GetString(1), r.GetString(2),
                Enum.Parse<VatTreatment>(r.GetString(3)), r.GetString(4), r.GetInt32(5) == 1, r.GetInt32(6) == 1, r.GetInt32(7) == 1));
        return list;
    }

    public void AddTaxRate(TaxRate t) =>
        ExecParams("INSERT INTO tax_rate(entity_id,tax_code,effective_from,rate_bp) VALUES ($e,$t,$f,$r);",
            ("$e", t.EntityId), ("$t", t.TaxCode), ("$f", Ymd(t.EffectiveFrom)), ("$r", t.RateBasisPoints));

    /// <summary>Counts the posted entries dated on or after a date.</summary>
    public int PostedJournalsFrom(string entityId, DateOnly on)
    {
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = "SELECT count(DISTINCT journal_id) FROM journal_line WHERE entity_id=$e AND posting_date>=$on;";
        cmd.Parameters.AddWithValue("$e", entityId);
        cmd.Parameters.AddWithValue("$on", Ymd(on));
        // The count is of distinct journals, not lines, so a journal with several lines counts
        // once.
        return Convert.ToInt32(cmd.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Moves a rate that is not yet in force: the one dated <paramref name="from"/> to <paramref name="to"/>.
    /// Refused when any entry is dated on or after the rate's own date, because that rate has already
    /// been applied and the ledger is never rewritten.
    /// </summary>
    /// <param name="setting">
    /// A setting to write in the same transaction as the move, so a setting that names the moved
    /// rate is never left pointing at a rate no longer here.
    /// </param>
    public void MoveUnusedTaxRate(string entityId, string taxCode, DateOnly from, DateOnly to,
        (string Key, string Value)? setting = null, DateTime? nowUtc = null)
    {
        // This guard counts every posted journal of the entity dated on or after the rate's
        // current date, whatever tax code its lines carry. So a single such entry blocks the move.
        var applied = PostedJournalsFrom(entityId, from);
        if (applied > 0)
            throw new InvalidOperationException(
                $"The {taxCode} rate from {from:yyyy-MM-dd} has {applied} posted entr{(applied == 1 ? "y" : "ies")} dated on or after it and is never rewritten.");

        var rates = GetTaxRates(entityId).Where(r => r.TaxCode == taxCode).ToList();
        var row = rates.SingleOrDefault(r => r.EffectiveFrom == from)
            ?? throw new InvalidOperationException($"No {taxCode} rate is dated {from:yyyy-MM-dd}.");
        // The target date must be free. Otherwise two rows for one code and day would leave the
        // in-force lookup with no single answer.
        if (rates.Any(r => r.EffectiveFrom == to))
            throw new InvalidOperationException($"A {taxCode} rate is already dated {to:yyyy-MM-dd}.");

        // The delete, the insert, the optional setting and the audit entry commit together. If any
        // step throws before Commit, disposing the transaction rolls all of them back, so the rate
        // is never lost halfway.
        using var tx = _conn.BeginTransaction();
        ExecParams(tx, "DELETE FROM tax_rate WHERE entity_id=$e AND tax_code=$t AND effective_from=$f;",
            ("$e", entityId), ("$t", taxCode), ("$f", Ymd(from)));
        // The moved row keeps its basis points; only its effective date changes.
        ExecParams(tx, "INSERT INTO tax_rate(entity_id,tax_code,effective_from,rate_bp) VALUES ($e,$t,$f,$r);",
            ("$e", entityId), ("$t", taxCode), ("$f", Ymd(to)), ("$r", row.RateBasisPoints));
        if (setting is { } s)
            ExecParams(tx,
                "INSERT INTO setting(entity_id,key,value) VALUES ($e,$k,$v) ON CONFLICT(entity_id,key) DO UPDATE SET value=$v;",
                ("$e", entityId), ("$k", s.Key), ("$v", s.Value));
        // nowUtc lets a caller fix the audit timestamp; otherwise the current UTC time is used.
        AppendAudit(tx, nowUtc ?? DateTime.UtcNow, "TAX_RATE_MOVE", null,
            $"{entityId} {taxCode} {row.RateBasisPoints}bp {from:yyyy-MM-dd} -> {to:yyyy-MM-dd}, unused");
        tx.Commit();
    }

    /// <summary>The rate in force on a date: the latest row on or before it.</summary>
    public TaxRate? GetTaxRate(string entityId, string taxCode, DateOnly on)
    {
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = @"SELECT effective_from,rate_bp FROM tax_rate
                            WHERE entity_id=$e AND tax_code=$t AND effective_from<=$on
                            ORDER BY effective_from DESC LIMIT 1;";
        cmd.Parameters.AddWithValue("$e", entityId);
        cmd.Parameters.AddWithValue("$t", taxCode);
        cmd.Parameters.AddWithValue("$on", Ymd(on));
        using var r = cmd.ExecuteReader();
        return r.Read() ? new TaxRate(entityId, taxCode, DateOnly.Parse(r.GetString(0)), r.GetInt32(1)) : null;
    }

    // ---------------------------------------------------------------------------------------
    // Settings, per entity.
    // ---------------------------------------------------------------------------------------

    /// <summary>Creates any display settings an entity does not yet have, at their defaults.</summary>
    public void SeedSettingDefaults(string entityId)
    {
        // Only missing keys are written. A value the user has already set is left as it is, so
        // this can run repeatedly.
        foreach (var (key, value) in DisplaySettings.Defaults)
            if (GetSetting(entityId, key) is null) SetSetting(entityId, key, value);
    }

    /// <summary>The setting's value, or <paramref name="fallback"/> when none is stored.</summary>
    public string SettingOr(string entityId, string key, string fallback) => GetSetting(entityId, key) ?? fallback;

    /// <summary>
    /// The upsert replaces the value on a repeated key, so each entity holds at most one value per
    /// key.
    /// </summary>
    public void SetSetting(string entityId, string key, string value) =>
        ExecParams("INSERT INTO setting(entity_id,key,value) VALUES ($e,$k,$v) ON CONFLICT(entity_id,key) DO UPDATE SET value=$v;",
            ("$e", entityId), ("$k", key), ("$v", value));

    /// <summary>Removes a stored value so the key falls back to its default.</summary>
    public void RemoveSetting(string entityId, string key) =>
        ExecParams("DELETE FROM setting WHERE entity_id=$e AND key=$k;", ("$e", entityId), ("$k", key));

    public string? GetSetting(string entityId, string key)
    {
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = "SELECT value FROM setting WHERE entity_id=$e AND key=$k;";
        cmd.Parameters.AddWithValue("$e", entityId);
        cmd.Parameters.AddWithValue("$k", key);
        using var r = cmd.ExecuteReader();
        return r.Read() ? r.GetString(0) : null;
    }

    public BankAccount? GetBankAccountByGl(string entityId, string glCode)
    {
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = "SELECT id,archetype,locked_property_id,bank_name,iban FROM bank_account WHERE entity_id=$e AND gl_account_code=$g;";
        cmd.Parameters.AddWithValue("$e", entityId);
        cmd.Parameters.AddWithValue("$g", glCode);
        using var r = cmd.ExecuteReader();
        return r.Read()
            ? new BankAccount(r.GetString(0), entityId, glCode, Enum.Parse<BankArchetype>(r.GetString(1)),
                r.IsDBNull(2) ? null : r.GetString(2), r.IsDBNull(3) ? null : r.GetString(3), r.IsDBNull(4) ? null : r.GetString(4))
            : null;
    }

    public IReadOnlyList<BankAccount> GetBankAccounts(string entityId)
    {
        var list = new List<BankAccount>();
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = "SELECT id,gl_account_code,archetype,locked_property_id,bank_name,iban FROM bank_account WHERE entity_id=$e ORDER BY id;";
        cmd.Parameters.AddWithValue("$e", entityId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new BankAccount(r.GetString(0), entityId, r.GetString(1), Enum.Parse<BankArchetype>(r.GetString(2)),
                r.IsDBNull(3) ? null : r.GetString(3), r.IsDBNull(4) ? null : r.GetString(4), r.IsDBNull(5) ? null : r.GetString(5)));
        return list;
    }

    public IReadOnlyList<TaxRate> GetTaxRates(string entityId)
    {
        var list = new List<TaxRate>();
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = "SELECT tax_code,effective_from,rate_bp FROM tax_rate WHERE entity_id=$e ORDER BY tax_code, effective_from;";
        cmd.Parameters.AddWithValue("$e", entityId);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(new TaxRate(entityId, r.GetString(0), DateOnly.Parse(r.GetString(1)), r.GetInt32(2)));
        return list;
    }

    public bool PropertyExists(string id)
    {
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM property WHERE id=$id;";
        cmd.Parameters.AddWithValue("$id", id);
        return cmd.ExecuteScalar() is not null;
    }

    public IReadOnlyList<Account> GetAccounts(string entityId)
    {
        var list = new List<Account>();
        // The bank codes are gathered before this reader opens, so no other query runs while it is
        // reading.
        var bankCodes = BankGlCodes(entityId);
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = "SELECT code,name_en,name_ar,type,is_clearing FROM account WHERE entity_id=$e ORDER BY code;";
        cmd.Parameters.AddWithValue("$e", entityId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new Account(entityId, r.GetString(0), r.GetString(1), r.GetString(2),
                Enum.Parse<AccountType>(r.GetString(3)), r.GetInt32(4) == 1, bankCodes.Contains(r.GetString(0))));
        return list;
    }

    public IReadOnlyList<Property> GetProperties(string entityId)
    {
        var list = new List<Property>();
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = "SELECT id,name,emirate,use_class FROM property WHERE entity_id=$e ORDER BY id;";
        cmd.Parameters.AddWithValue("$e", entityId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new Property(r.GetString(0), entityId, r.GetString(1), r.IsDBNull(2) ? null : r.GetString(2), r.GetString(3)[0]));
        return list;
    }
}
