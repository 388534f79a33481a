/*
 * Creates or opens a passphrase-keyed SQLite books file in WAL mode, holds its lock sidecar
 * through BooksLock, and brings its schema to the wanted version. Create and Open follow the same
 * order: refuse a network location, check whether the file exists, open the connection and apply
 * the key, take the lock, then build the instance. Create then writes the whole schema in one
 * transaction. Open instead backs the file up and applies each registered migration in turn. The
 * DDL arrays are used twice: picked element by element into the fresh-file list, and registered
 * whole as migration steps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;

namespace GardeLia.Kernel;

/// <summary>A single .books file: an encrypted SQLite database in WAL mode.</summary>
public sealed partial class BooksFile : IDisposable
{
    /// <summary>
    /// The version a new file is stamped with, and the default target for Open. The loop in
    /// MigrateIfNeeded looks up every version from the file's version plus one up to this number.
    /// If this is raised without a Migrations entry for the new number, opening any older file
    /// throws "no migration registered".
    /// </summary>
    public const int SchemaVersion = 18;

    /// <summary>The books file's extension; backups and replaced copies keep it too.</summary>
    public const string Extension = ".books";

    // One live connection per open file.
    private readonly SqliteConnection _conn;
    private readonly string _path;
    /// <summary>
    /// Null when Hold let the file open on an advisory basis only; HeartbeatLock is then a no-op.
    /// </summary>
    private readonly BooksLock? _lock;

    /// <summary>
    /// Private, so instances exist only after Create or Open has opened the connection and settled
    /// the lock.
    /// </summary>
    private BooksFile(SqliteConnection conn, string path, BooksLock? held, bool advisoryOnly, string journalMode)
    {
        _conn = conn;
        _path = path;
        _lock = held;
        LockIsAdvisoryOnly = advisoryOnly;
        JournalMode = journalMode;
    }

    public string Path => _path;

    /// <summary>What this file holds: the books, its WAL and its shared-memory index, and the
    /// lock sidecar. Backup, move, and deletion treat these as one unit — copying only the
    /// first is the one way to lose committed work and call it restored.</summary>
    public static IReadOnlyList<string> SidecarPaths(string booksPath) =>
        new[] { booksPath, booksPath + "-wal", booksPath + "-shm", BooksLock.PathFor(booksPath) };

    /// <summary>Create a new encrypted .books file at <paramref name="path"/>.</summary>
    public static BooksFile Create(string path, string passphrase)
    {
        RefuseNetworkLocation(path);      // before the file is created, not after
        // A new books file never overwrites an existing one; Open is the path for a file already
        // on disk.
        if (File.Exists(path)) throw new InvalidOperationException("file already exists: " + path);
        // create: true maps to ReadWriteCreate, so SQLite makes the file here; the network check
        // above has already run.
        var conn = OpenConnection(path, passphrase, create: true, out string mode);
        // If another holder has the lock, Hold disposes the connection and throws, so no instance
        // is built.
        var (held, advisory) = Hold(path, conn);
        var f = new BooksFile(conn, path, held, advisory, mode);
        // The schema and its version row are committed together at SchemaVersion, so a new file
        // never runs a migration.
        f.CreateSchema();
        return f;
    }

    /// <summary>Open an existing .books file. Migrates forward if needed.</summary>
    public static BooksFile Open(string path, string passphrase, int? targetVersionOverride = null)
    {
        RefuseNetworkLocation(path);      // first: no handle before the answer is no
        // Checked up front because the connection opens in ReadWrite mode and will not create a
        // missing file.
        if (!File.Exists(path)) throw new FileNotFoundException("books file not found", path);
        var conn = OpenConnection(path, passphrase, create: false, out string mode);
        var (held, advisory) = Hold(path, conn);
        var f = new BooksFile(conn, path, held, advisory, mode);
        // An override can aim below SchemaVersion, but a target below the file's own version still
        // throws. On any failure the instance is disposed before the exception propagates, which
        // releases the connection and the lock.
        try { f.MigrateIfNeeded(targetVersionOverride ?? SchemaVersion); }
        catch { f.Dispose(); throw; }
        return f;
    }

    /// <summary>A books file on a network drive is refused, and this is the code that refuses
    /// it — not the drive's name and not a caller's courtesy. SQLite's own documentation says
    /// WAL is unsafe over networks, and SMB reports nothing when an oplock breaks mid-transfer:
    /// the connection keeps writing through its mapping after the link is gone, and the data
    /// never arrives. Mapped drives and UNC paths are both SMB.</summary>
    private static void RefuseNetworkLocation(string path)
    {
        // Only the NetworkDrive kind is refused; every other classification is allowed to open.
        if (BooksLocations.Classify(path).Kind == LocationKind.NetworkDrive)
            throw new BooksOnNetworkException(path);
    }

    /// <summary>
    /// There are three outcomes from TryAcquire. A non-null lock means the file is held. A null
    /// lock with advisory true means the file opens anyway and LockIsAdvisoryOnly reports it. A
    /// null lock with advisory false means someone else holds it, and the holder is reported in
    /// BooksInUseException.
    /// </summary>
    private static (BooksLock? held, bool advisory) Hold(string path, SqliteConnection conn)
    {
        var held = BooksLock.TryAcquire(path, out var holder, out bool advisory);
        if (held == null && !advisory)
        {
            // Do not leave an open connection behind a file we failed to hold.
            conn.Dispose();
            // Also clears pooled connections, so no handle stays open on the file the caller was
            // refused.
            SqliteConnection.ClearAllPools();
            throw new BooksInUseException(path, holder);
        }
        return (held, advisory);
    }

    /// <summary>
    /// Pooling is off, so disposing this connection closes the file handle itself. Steps run in a
    /// fixed order: open, key, journal mode, foreign keys, then a read. The key must come before
    /// any statement that reads the database.
    /// </summary>
    private static SqliteConnection OpenConnection(string path, string passphrase, bool create, out string journalMode)
    {
        var csb = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = create ? SqliteOpenMode.ReadWriteCreate : SqliteOpenMode.ReadWrite,
            Pooling = false,
        };
        var conn = new SqliteConnection(csb.ConnectionString);
        conn.Open();
        using (var c = conn.CreateCommand())
        {
            c.CommandText = "PRAGMA key = '" + passphrase.Replace("'", "''") + "';";
            c.ExecuteNonQuery();
        }
        journalMode = Scalar(conn, "PRAGMA journal_mode=WAL;");
        // foreign_keys is a per-connection setting in SQLite, so it must be set on every open, not
        // once per file.
        Exec(conn, "PRAGMA foreign_keys=ON;", null);
        Exec(conn, "SELECT count(*) FROM sqlite_master;", null); // forces key check now
        return conn;
    }

    /// <summary>
    /// Runs every fresh-file statement and inserts the single schema_info row in one transaction.
    /// If any statement throws, the disposed, uncommitted transaction rolls back, so no half-built
    /// schema is committed.
    /// </summary>
    private void CreateSchema()
    {
        using var tx = _conn.BeginTransaction();
        foreach (var ddl in SchemaV1Ddl) Exec(_conn, ddl, tx);
        using var ins = _conn.CreateCommand();
        ins.Transaction = tx;
        ins.CommandText = "INSERT INTO schema_info(version) VALUES ($v);";
        ins.Parameters.AddWithValue("$v", SchemaVersion);
        ins.ExecuteNonQuery();
        tx.Commit();
    }

    public int ReadSchemaVersion()
    {
        using var c = _conn.CreateCommand();
        c.CommandText = "SELECT version FROM schema_info;";
        // ExecuteScalar returns the first column of the first row; schema_info is written with
        // exactly one row and only updated afterwards.
        return Convert.ToInt32(c.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>Columns of a table, in file order.</summary>
    public IReadOnlyList<string> ColumnNamesOf(string table)
    {
        var names = new List<string>();
        using var c = _conn.CreateCommand();
        // The name is double-quoted with embedded quotes doubled, so any text is read as one
        // identifier; null becomes the empty name. An unknown table returns no rows and so an
        // empty list.
        c.CommandText = "PRAGMA table_info(\"" + (table ?? "").Replace("\"", "\"\"") + "\");";
        using var r = c.ExecuteReader();
        while (r.Read()) names.Add(r.GetString(1));
        return names;
    }

    private void MigrateIfNeeded(int target)
    {
        int current = ReadSchemaVersion();
        // An up-to-date file returns here without taking a backup.
        if (current == target) return;
        if (current > target)
            throw new InvalidOperationException($"file schema v{current} is newer than this build (v{target}); upgrade the app.");

        // Steps only move forward and there is nothing to undo, so the pre-migration file is
        // what goes back if the work is finished but wrong — and if a step fails.
        string bak = BackupPath(current);
        // The backup is taken once, before the first step. For example, a file at v15 opened for
        // v18 is copied to a name with premigrate-v15, then steps 16, 17 and 18 run.
        Backup(bak);
        // Each version commits in its own transaction. If step 17 fails, versions 16 stays
        // committed, the file reads v16, and a later Open resumes at 17.
        for (int v = current + 1; v <= target; v++)
        {
            // This throw happens after the backup and after any earlier steps have committed.
            if (!Migrations.TryGetValue(v, out var ddl))
                throw new InvalidOperationException($"no migration registered to schema v{v}");
            using var tx = _conn.BeginTransaction();
            foreach (var stmt in ddl) Exec(_conn, stmt, tx);
            using var up = _conn.CreateCommand();
            up.Transaction = tx;
            // No WHERE clause is needed because schema_info holds one row.
            up.CommandText = "UPDATE schema_info SET version = $v;";
            up.Parameters.AddWithValue("$v", v);
            up.ExecuteNonQuery();
            tx.Commit();
        }
    }

    /// <summary>
    /// The backup sits in the same directory and keeps the .books extension. For example,
    /// acme.books from v15 becomes acme.premigrate-v15-&lt;UTC stamp&gt;.books, with the stamp to
    /// the second. A missing directory part falls back to ".".
    /// </summary>
    private string BackupPath(int fromVersion) =>
        System.IO.Path.Combine(System.IO.Path.GetDirectoryName(_path) ?? ".",
            System.IO.Path.GetFileNameWithoutExtension(_path)
            + $".premigrate-v{fromVersion}-{DateTime.UtcNow:yyyyMMddHHmmss}"
            + System.IO.Path.GetExtension(_path));


    /// <summary>File copy to <paramref name="destinationPath"/> after a WAL checkpoint.</summary>
    public void Backup(string destinationPath)
    {
        // Backup never overwrites a target. Two backups from the same version in the same second
        // get the same name, so the second one throws here.
        if (File.Exists(destinationPath)) throw new InvalidOperationException("backup target exists: " + destinationPath);
        // Checkpoint first so the copied file is self-contained without its WAL.
        Exec(_conn, "PRAGMA wal_checkpoint(TRUNCATE);", null);
        // After a TRUNCATE checkpoint the WAL is emptied into the main file, so copying the main
        // file alone captures committed work.
        File.Copy(_path, destinationPath);
    }

    /// <summary>True when the file's lock could not be taken and the file was opened on an
    /// advisory basis only. Surface this rather than hiding it.</summary>
    public bool LockIsAdvisoryOnly { get; }

    /// <summary>Keep the advisory lock fresh. Call periodically while the file is open.</summary>
    public void HeartbeatLock() => _lock?.Heartbeat();

    public string JournalMode { get; }

    /// <summary>
    /// This array and the ones below each serve as a migration step and also feed SchemaV1Ddl
    /// element by element. A statement added to one of them must also be added by index to that
    /// list, or new files will lack it. Money columns are whole fils in INTEGER columns.
    /// </summary>
    private static readonly string[] ReviewQueueDdl =
    {
        // The sign-off queue holds the decision until a person ratifies.
        "CREATE TABLE review_item(\r\n            id INTEGER PRIMARY KEY AUTOINCREMENT, entity_id TEXT NOT NULL, doc_no TEXT NOT NULL,\r\n            doc_date TEXT NOT NULL, posting_date TEXT NOT NULL, source_type TEXT NOT NULL,\r\n            source_doc_id TEXT, description TEXT NOT NULL, counterparty_name TEXT,\r\n            state TEXT NOT NULL, created_utc TEXT NOT NULL, resolved_utc TEXT,\r\n            posted_journal_id INTEGER REFERENCES journal(id), note TEXT);",
        "CREATE TABLE review_line(\r\n            review_id INTEGER NOT NULL REFERENCES review_item(id), line_no INTEGER NOT NULL,\r\n            entity_id TEXT NOT NULL, account_code TEXT NOT NULL, property_id TEXT NOT NULL,\r\n            debit_fils INTEGER NOT NULL, credit_fils INTEGER NOT NULL, description TEXT NOT NULL,\r\n            tax_code TEXT, emirate TEXT, PRIMARY KEY(review_id, line_no));",
        "CREATE INDEX ix_review_state ON review_item(state);",
    };

    /// <summary>
    /// Migration 8.
    /// </summary>
    internal static readonly string[] PrepaymentDdl =
    {
        "CREATE TABLE prepayment(id TEXT PRIMARY KEY, entity_id TEXT NOT NULL REFERENCES entity(id),\r\n            property_id TEXT NOT NULL, description TEXT NOT NULL, amount_fils INTEGER NOT NULL,\r\n            prepaid_account_code TEXT NOT NULL, expense_account_code TEXT NOT NULL,\r\n            covers_from TEXT NOT NULL, covers_to TEXT NOT NULL, entered_month TEXT NOT NULL);",
        "CREATE INDEX ix_prepayment_entity ON prepayment(entity_id);",
    };

    /// <summary>
    /// Migration 9. asset_disposal is keyed by asset_id, so an asset has at most one disposal row.
    /// reducing_rate_bp is an integer rate in basis points.
    /// </summary>
    internal static readonly string[] AssetDdl =
    {
        "CREATE TABLE asset(id TEXT PRIMARY KEY, entity_id TEXT NOT NULL REFERENCES entity(id),\r\n            property_id TEXT NOT NULL, description TEXT NOT NULL, kind TEXT NOT NULL,\r\n            cost_account_code TEXT NOT NULL, accumulated_account_code TEXT NOT NULL,\r\n            charge_account_code TEXT NOT NULL, cost_fils INTEGER NOT NULL, residual_fils INTEGER NOT NULL,\r\n            in_service_date TEXT NOT NULL, useful_life_months INTEGER NOT NULL,\r\n            method TEXT NOT NULL, reducing_rate_bp INTEGER NOT NULL);",
        "CREATE TABLE asset_disposal(asset_id TEXT PRIMARY KEY REFERENCES asset(id),\r\n            disposed_on TEXT NOT NULL, proceeds_fils INTEGER NOT NULL);",
        "CREATE INDEX ix_asset_entity ON asset(entity_id);",
    };

    /// <summary>
    /// Migration 10.
    /// </summary>
    internal static readonly string[] AdvanceDdl =
    {
        // What arrives ahead of being earned. The receipt is money today and a
        // liability tomorrow; each invoice it is set against is one movement out
        // of that liability.
        "CREATE TABLE advance(id TEXT PRIMARY KEY, entity_id TEXT NOT NULL REFERENCES entity(id),\r\n            property_id TEXT NOT NULL, counterparty TEXT NOT NULL, amount_fils INTEGER NOT NULL,\r\n            received_on TEXT NOT NULL, advance_account_code TEXT NOT NULL, description TEXT NOT NULL);",
        "CREATE TABLE advance_application(id TEXT PRIMARY KEY, entity_id TEXT NOT NULL REFERENCES entity(id),\r\n            advance_id TEXT NOT NULL REFERENCES advance(id), invoice_doc_no TEXT NOT NULL,\r\n            amount_fils INTEGER NOT NULL, applied_on TEXT NOT NULL);",
        "CREATE INDEX ix_advance_entity ON advance(entity_id);",
        "CREATE INDEX ix_advance_app_advance ON advance_application(advance_id);",
    };

    /// <summary>
    /// Migration 11. With signed lines, an opening of 1,000 fils and lines of +500 and −200 gives a
    /// closing of 1,300.
    /// </summary>
    internal static readonly string[] BankStatementDdl =
    {
        "CREATE TABLE bank_statement(id TEXT PRIMARY KEY, entity_id TEXT NOT NULL REFERENCES entity(id),\r\n            account TEXT NOT NULL, currency TEXT NOT NULL, opening_fils INTEGER NOT NULL,\r\n            closing_fils INTEGER NOT NULL, source_label TEXT NOT NULL, content_sha256 TEXT NOT NULL,\r\n            imported_utc TEXT NOT NULL);",
        // Withdrawals are negative, so that the closing balance is the opening
        // balance plus the sum — no sign convention to explain when it is audited.
        "CREATE TABLE bank_statement_line(statement_id TEXT NOT NULL REFERENCES bank_statement(id),\r\n            seq INTEGER NOT NULL, value_date TEXT NOT NULL, signed_fils INTEGER NOT NULL,\r\n            txn_code TEXT NOT NULL, reference TEXT NOT NULL, narrative TEXT NOT NULL,\r\n            PRIMARY KEY(statement_id, seq));",
        "CREATE INDEX ix_bank_statement_entity ON bank_statement(entity_id);",
    };

    /// <summary>
    /// Migration 15 pairs this column with BankStatementBackfill. A statement whose entity has zero
    /// or several bank accounts keeps a null bank_account_id. A new file gets the column but no
    /// backfill, because it has no rows yet.
    /// </summary>
    internal static readonly string[] BankStatementBankAccountDdl =
    {
        "ALTER TABLE bank_statement ADD COLUMN bank_account_id TEXT;",
    };

    // Each existing statement goes to its entity's bank account, where the entity has
    // exactly one.
    internal const string BankStatementBackfill =
        "UPDATE bank_statement SET bank_account_id =\r\n            (SELECT b.id FROM bank_account b WHERE b.entity_id = bank_statement.entity_id)\r\n          WHERE bank_account_id IS NULL\r\n            AND (SELECT count(*) FROM bank_account b WHERE b.entity_id = bank_statement.entity_id) = 1;";

    /// <summary>
    /// Migration 16, together with the lease_amendment table.
    /// </summary>
    internal static readonly string[] LeaseTerminatedDdl =
    {
        // A lease can come to an end in the middle of its term. Null until the end date is known.
        "ALTER TABLE lease ADD COLUMN terminated_date TEXT;",
    };

    /// <summary>
    /// Keyed by lease, amendment number and seq, so one amendment can carry several segments, each
    /// starting at from_index.
    /// </summary>
    internal static readonly string[] LeaseAmendmentDdl =
    {
        "CREATE TABLE lease_amendment(lease_id TEXT NOT NULL REFERENCES lease(id), amendment_no INTEGER NOT NULL,\r\n            from_index INTEGER NOT NULL, seq INTEGER NOT NULL, months INTEGER NOT NULL, monthly_cash_rent_fils INTEGER NOT NULL,\r\n            PRIMARY KEY(lease_id, amendment_no, seq));",
    };

    /// <summary>
    /// Migration 17.
    /// </summary>
    internal static readonly string[] BankAccountDetailsDdl =
    {
        // Where the account is and its number.
        "ALTER TABLE bank_account ADD COLUMN bank_name TEXT;",
        "ALTER TABLE bank_account ADD COLUMN iban TEXT;",
    };

    /// <summary>
    /// The migration to SchemaVersion itself. SQLite needs a non-null default to add a NOT NULL
    /// column to a table that already has rows, which is why both columns default to 0.
    /// </summary>
    internal static readonly string[] LeaseStubDdl =
    {
        // A lease that starts mid-month pays a part month: stub_days counts the odd days,
        // stub_cash_rent_fils is what those days are charged. Both zero by default.
        "ALTER TABLE lease ADD COLUMN stub_days INTEGER NOT NULL DEFAULT 0;",
        "ALTER TABLE lease ADD COLUMN stub_cash_rent_fils INTEGER NOT NULL DEFAULT 0;",
    };

    /// <summary>
    /// Migration 7.
    /// </summary>
    internal static readonly string[] LeaseChargeLineDdl =
    {
        "CREATE TABLE lease_charge_line(lease_id TEXT NOT NULL REFERENCES lease(id), seq INTEGER NOT NULL,\r\n            charge_code TEXT NOT NULL, amount_fils INTEGER NOT NULL,\r\n            from_date TEXT NOT NULL, to_date TEXT NOT NULL, PRIMARY KEY(lease_id, seq));",
        "CREATE INDEX ix_charge_line_lease ON lease_charge_line(lease_id);",
    };

    /// <summary>
    /// Migration 12; it covers four master tables.
    /// </summary>
    internal static readonly string[] MasterBlockedDdl =
    {
        // Blocked, never deleted.
        "ALTER TABLE property ADD COLUMN blocked_utc TEXT;",
        "ALTER TABLE account ADD COLUMN blocked_utc TEXT;",
        "ALTER TABLE bank_account ADD COLUMN blocked_utc TEXT;",
        "ALTER TABLE charge_code ADD COLUMN blocked_utc TEXT;",
    };

    /// <summary>
    /// Migration 13.
    /// </summary>
    internal static readonly string[] JournalPostedByDdl =
    {
        // Who posted the journal. Null on every row posted before the column existed.
        "ALTER TABLE journal ADD COLUMN posted_by TEXT;",
    };

    /// <summary>
    /// Migration 14.
    /// </summary>
    internal static readonly string[] DashboardTileDdl =
    {
        "CREATE TABLE dashboard_tile(id TEXT PRIMARY KEY, entity_id TEXT NOT NULL REFERENCES entity(id),\r\n            name TEXT NOT NULL, report TEXT NOT NULL, figure TEXT NOT NULL,\r\n            from_date TEXT, to_date TEXT, seq INTEGER NOT NULL, created_utc TEXT NOT NULL);",
        "CREATE INDEX ix_dashboard_tile_entity ON dashboard_tile(entity_id);",
    };

    /// <summary>
    /// Migration 5; it is listed first in Migrations, but steps are looked up by key, so order
    /// there does not matter.
    /// </summary>
    internal static readonly string[] MasterDataDdl =
    {
        "CREATE TABLE charge_code(entity_id TEXT NOT NULL REFERENCES entity(id), code TEXT NOT NULL,\r\n            label_en TEXT NOT NULL, label_ar TEXT NOT NULL, vat_treatment TEXT NOT NULL,\r\n            account_code TEXT NOT NULL, is_rent INTEGER NOT NULL DEFAULT 0, defers INTEGER NOT NULL DEFAULT 0,\r\n            is_builtin INTEGER NOT NULL DEFAULT 0, PRIMARY KEY(entity_id, code));",
        // A percentage changes by effective date, never by editing a past row.
        "CREATE TABLE tax_rate(entity_id TEXT NOT NULL REFERENCES entity(id), tax_code TEXT NOT NULL,\r\n            effective_from TEXT NOT NULL, rate_bp INTEGER NOT NULL,\r\n            PRIMARY KEY(entity_id, tax_code, effective_from));",
        "CREATE TABLE setting(entity_id TEXT NOT NULL, key TEXT NOT NULL, value TEXT NOT NULL,\r\n            PRIMARY KEY(entity_id, key));",
    };

    // ------------------------------------------------------------------ DDL

    private static readonly string[] SchemaV1Ddl =
    {
        "CREATE TABLE schema_info(version INTEGER NOT NULL);",
        "CREATE TABLE entity(id TEXT PRIMARY KEY, name_en TEXT NOT NULL, name_ar TEXT NOT NULL, base_ccy TEXT NOT NULL, trn TEXT);",
        "CREATE TABLE property(id TEXT PRIMARY KEY, entity_id TEXT NOT NULL REFERENCES entity(id), name TEXT NOT NULL, emirate TEXT, use_class TEXT NOT NULL);",
        "CREATE TABLE account(entity_id TEXT NOT NULL REFERENCES entity(id), code TEXT NOT NULL, name_en TEXT NOT NULL,\r\n            name_ar TEXT NOT NULL, type TEXT NOT NULL, is_clearing INTEGER NOT NULL DEFAULT 0, PRIMARY KEY(entity_id, code));",
        "CREATE TABLE bank_account(id TEXT PRIMARY KEY, entity_id TEXT NOT NULL REFERENCES entity(id), gl_account_code TEXT NOT NULL,\r\n            archetype TEXT NOT NULL, locked_property_id TEXT);",
        "CREATE TABLE journal(\r\n            id INTEGER PRIMARY KEY AUTOINCREMENT, doc_no TEXT NOT NULL, doc_date TEXT NOT NULL, posting_date TEXT NOT NULL,\r\n            source_type TEXT NOT NULL, source_doc_id TEXT, description TEXT NOT NULL, created_utc TEXT NOT NULL,\r\n            is_reversal INTEGER NOT NULL DEFAULT 0, reverses_journal_id INTEGER REFERENCES journal(id), counterparty_name TEXT);",
        "CREATE TABLE journal_line(\r\n            id INTEGER PRIMARY KEY AUTOINCREMENT, journal_id INTEGER NOT NULL REFERENCES journal(id), line_no INTEGER NOT NULL,\r\n            entity_id TEXT NOT NULL, account_code TEXT NOT NULL, property_id TEXT NOT NULL,\r\n            debit_fils INTEGER NOT NULL, credit_fils INTEGER NOT NULL, description TEXT NOT NULL, posting_date TEXT NOT NULL,\r\n            tax_code TEXT, emirate TEXT);",
        "CREATE INDEX ix_line_journal ON journal_line(journal_id);",
        "CREATE INDEX ix_line_entity ON journal_line(entity_id);",
        "CREATE INDEX ix_line_posting ON journal_line(posting_date);",
        // The lease and the cheque register (PDC) are saved INSIDE the .books file, so
        // they travel with the ledger.
        "CREATE TABLE lease(id TEXT PRIMARY KEY, entity_id TEXT NOT NULL REFERENCES entity(id),\r\n            property_id TEXT NOT NULL REFERENCES property(id), tenant_name TEXT NOT NULL, lease_type TEXT NOT NULL,\r\n            start_month TEXT NOT NULL, predecessor_lease_id TEXT, start_date TEXT NOT NULL DEFAULT '');",
        "CREATE TABLE lease_segment(lease_id TEXT NOT NULL REFERENCES lease(id), seq INTEGER NOT NULL,\r\n            months INTEGER NOT NULL, monthly_cash_rent_fils INTEGER NOT NULL, PRIMARY KEY(lease_id, seq));",
        "CREATE TABLE pdc(cheque_no TEXT PRIMARY KEY, lease_id TEXT NOT NULL REFERENCES lease(id),\r\n            entity_id TEXT NOT NULL, property_id TEXT NOT NULL, direction TEXT NOT NULL,\r\n            gross_fils INTEGER NOT NULL, net_fils INTEGER NOT NULL, due_date TEXT NOT NULL,\r\n            covered_from TEXT NOT NULL, covered_to TEXT NOT NULL, state TEXT NOT NULL, replaces_cheque_no TEXT);",
        "CREATE INDEX ix_lease_entity ON lease(entity_id);",
        "CREATE INDEX ix_pdc_entity ON pdc(entity_id);",
        ReviewQueueDdl[0], ReviewQueueDdl[1], ReviewQueueDdl[2],
        MasterDataDdl[0], MasterDataDdl[1], MasterDataDdl[2],
        LeaseChargeLineDdl[0], LeaseChargeLineDdl[1],
        PrepaymentDdl[0], PrepaymentDdl[1],
        AssetDdl[0], AssetDdl[1], AssetDdl[2],
        AdvanceDdl[0], AdvanceDdl[1], AdvanceDdl[2], AdvanceDdl[3],
        BankStatementDdl[0], BankStatementDdl[1], BankStatementDdl[2],
        MasterBlockedDdl[0], MasterBlockedDdl[1], MasterBlockedDdl[2], MasterBlockedDdl[3],
        JournalPostedByDdl[0],
        DashboardTileDdl[0], DashboardTileDdl[1],
        BankStatementBankAccountDdl[0],
        LeaseTerminatedDdl[0],
        LeaseAmendmentDdl[0],
        BankAccountDetailsDdl[0], BankAccountDetailsDdl[1],
        LeaseStubDdl[0], LeaseStubDdl[1],
        "CREATE TABLE period_lock(entity_id TEXT NOT NULL, period_key TEXT NOT NULL, locked_utc TEXT NOT NULL, PRIMARY KEY(entity_id, period_key));",
        "CREATE TABLE audit_log(id INTEGER PRIMARY KEY AUTOINCREMENT, ts_utc TEXT NOT NULL, action TEXT NOT NULL, journal_id INTEGER, detail TEXT NOT NULL);",
        // Append-only enforcement at the DB layer (trade: reverse + re-enter, never delete).
        "CREATE TRIGGER journal_no_update BEFORE UPDATE ON journal BEGIN SELECT RAISE(ABORT, 'journal is append-only'); END;",
        "CREATE TRIGGER journal_no_delete BEFORE DELETE ON journal BEGIN SELECT RAISE(ABORT, 'journal is append-only'); END;",
        "CREATE TRIGGER line_no_update BEFORE UPDATE ON journal_line BEGIN SELECT RAISE(ABORT, 'journal_line is append-only'); END;",
        "CREATE TRIGGER line_no_delete BEFORE DELETE ON journal_line BEGIN SELECT RAISE(ABORT, 'journal_line is append-only'); END;",
    };

    /// <summary>
    /// Keyed by the version a step reaches; there is no key 1, so the loop only serves files
    /// already at v1 or later. Step 3 creates lease without start_date, and step 6 adds it and
    /// fills it from start_month. That is why the fresh-file lease statement carries start_date
    /// with DEFAULT ''.
    /// </summary>
    internal static readonly Dictionary<int, string[]> Migrations = new()
    {
        { 5, MasterDataDdl },
        { 2, new[]
            {
                "ALTER TABLE journal_line ADD COLUMN tax_code TEXT;",
                "ALTER TABLE journal_line ADD COLUMN emirate TEXT;",
                "ALTER TABLE journal ADD COLUMN counterparty_name TEXT;",
            }
        },
        { 3, new[]
            {
                "CREATE TABLE lease(id TEXT PRIMARY KEY, entity_id TEXT NOT NULL REFERENCES entity(id),\r\n                property_id TEXT NOT NULL REFERENCES property(id), tenant_name TEXT NOT NULL, lease_type TEXT NOT NULL,\r\n                start_month TEXT NOT NULL, predecessor_lease_id TEXT);",
                "CREATE TABLE lease_segment(lease_id TEXT NOT NULL REFERENCES lease(id), seq INTEGER NOT NULL,\r\n                months INTEGER NOT NULL, monthly_cash_rent_fils INTEGER NOT NULL, PRIMARY KEY(lease_id, seq));",
                "CREATE TABLE pdc(cheque_no TEXT PRIMARY KEY, lease_id TEXT NOT NULL REFERENCES lease(id),\r\n                entity_id TEXT NOT NULL, property_id TEXT NOT NULL, direction TEXT NOT NULL,\r\n                gross_fils INTEGER NOT NULL, net_fils INTEGER NOT NULL, due_date TEXT NOT NULL,\r\n                covered_from TEXT NOT NULL, covered_to TEXT NOT NULL, state TEXT NOT NULL, replaces_cheque_no TEXT);",
                "CREATE INDEX ix_lease_entity ON lease(entity_id);",
                "CREATE INDEX ix_pdc_entity ON pdc(entity_id);",
            }
        },
        { 4, ReviewQueueDdl },
        { 6, new[]
            {
                // start_date is the day the term commences; existing leases take their
                // start month.
                "ALTER TABLE lease ADD COLUMN start_date TEXT NOT NULL DEFAULT '';",
                "UPDATE lease SET start_date = start_month WHERE start_date = '';",
            }
        },
        { 7, LeaseChargeLineDdl },
        { 8, PrepaymentDdl },
        { 9, AssetDdl },
        { 10, AdvanceDdl },
        { 11, BankStatementDdl },
        { 12, MasterBlockedDdl },
        { 13, JournalPostedByDdl },
        { 14, DashboardTileDdl },
        { 15, new[] { BankStatementBankAccountDdl[0], BankStatementBackfill } },
        { 16, new[] { LeaseTerminatedDdl[0], LeaseAmendmentDdl[0] } },
        { 17, BankAccountDetailsDdl },
        { SchemaVersion, LeaseStubDdl },
    };

    public const string BankGlSetting = "bank-gl-accounts";

    /// <summary>
    /// Every $ filter is skipped when null. LIKE uses a backslash escape, so literal % and _ must
    /// be escaped by the caller. The unary + on entity_id stops SQLite using an index on that
    /// column, leaving the join on journal_id to the planner. amount and nlines count only the $e
    /// entity's lines. A journal is reversed when a reversal's doc_no is REV- plus its own:
    /// substr(…,5) turns REV-INV-7 into INV-7.
    /// </summary>
    private const string JournalSet =
        "\r\n        SELECT j.id, j.doc_no, j.posting_date, j.source_type, j.description, j.counterparty_name, j.posted_by,\r\n               (SELECT coalesce(sum(x.debit_fils),0) FROM journal_line x WHERE x.journal_id=j.id AND +x.entity_id=$e) AS amount,\r\n               (SELECT count(*) FROM journal_line x WHERE x.journal_id=j.id AND +x.entity_id=$e) AS nlines,\r\n               (j.doc_no IN (SELECT substr(r.doc_no,5) FROM journal r WHERE r.source_type='reversal' AND substr(r.doc_no,1,4)='REV-')) AS reversed\r\n        FROM journal j\r\n        WHERE EXISTS(SELECT 1 FROM journal_line l WHERE l.journal_id=j.id AND +l.entity_id=$e\r\n                       AND ($prop IS NULL OR l.property_id LIKE $prop ESCAPE '\\')\r\n                       AND ($acct IS NULL OR l.account_code LIKE $acct ESCAPE '\\'))\r\n          AND ($from IS NULL OR j.posting_date >= $from)\r\n          AND ($to IS NULL OR j.posting_date <= $to)\r\n          AND ($party IS NULL OR coalesce(j.counterparty_name,'') LIKE $party ESCAPE '\\')\r\n          AND ($doc IS NULL OR j.doc_no LIKE $doc ESCAPE '\\')";

    /// <summary>
    /// This condition reads the reversed column, so it applies to rows produced by JournalSet, not
    /// to the journal table. "standing" means neither a reversal nor reversed.
    /// </summary>
    private const string JournalStatus =
        "\r\n        ($status IS NULL\r\n         OR ($status='reversal' AND substr(doc_no,1,4)='REV-')\r\n         OR ($status='reversed' AND reversed=1)\r\n         OR ($status='standing' AND reversed=0 AND substr(doc_no,1,4)<>'REV-'))";

    /// <summary>
    /// The LEFT JOIN keeps cheques whose lease row is missing, with the tenant shown as ''. $doc
    /// matches either the cheque number or the lease id, and $status must match exactly.
    /// </summary>
    private const string PdcSet =
        "\r\n        SELECT p.cheque_no, p.lease_id, p.property_id, p.direction, p.gross_fils, p.net_fils, p.due_date,\r\n               p.covered_from, p.covered_to, p.state, p.replaces_cheque_no, coalesce(l.tenant_name,'') AS tenant\r\n        FROM pdc p LEFT JOIN lease l ON l.id = p.lease_id\r\n        WHERE p.entity_id=$e\r\n          AND ($from IS NULL OR p.due_date >= $from)\r\n          AND ($to IS NULL OR p.due_date <= $to)\r\n          AND ($prop IS NULL OR p.property_id LIKE $prop ESCAPE '\\')\r\n          AND ($party IS NULL OR coalesce(l.tenant_name,'') LIKE $party ESCAPE '\\')\r\n          AND ($doc IS NULL OR p.cheque_no LIKE $doc ESCAPE '\\' OR p.lease_id LIKE $doc ESCAPE '\\')\r\n          AND ($status IS NULL OR p.state = $status)";

    // The last day of a lease's term, stub days included.
    private const string TermEnd =
        "date(min(date(sd, '+' || months || ' months'), date(sd, 'start of month', '+' || (months + 1) || ' months', '-1 day')), '-1 day', '+' || stub_days || ' days')";

    /// <summary>
    /// The inner select is needed so the outer WHERE can use sd, months and stub_days. sd falls
    /// back to start_month when start_date is empty. contracted adds the stub to every segment's
    /// months × rent: 12 × 10,000 plus 12 × 11,000 plus a 2,000 stub gives 254,000 fils. TermEnd
    /// takes the earlier of sd plus months and the last day of the month months later, minus a day,
    /// plus stub days. A 12-month lease from the 15th with 3 stub days ends on the 17th. A start on
    /// day 31 that would roll into the next month is held back to month end. The outer filter keeps
    /// leases that start by $to and end on or after $from.
    /// </summary>
    private const string LeaseSet =
        "\r\n        SELECT * FROM (\r\n          SELECT l.id, l.property_id, l.tenant_name, l.lease_type,\r\n                 CASE WHEN coalesce(l.start_date,'')='' THEN l.start_month ELSE l.start_date END AS sd,\r\n                 (SELECT coalesce(sum(s.months),0) FROM lease_segment s WHERE s.lease_id=l.id) AS months,\r\n                 (SELECT count(*) FROM lease_segment s WHERE s.lease_id=l.id) AS steps,\r\n                 (SELECT s.monthly_cash_rent_fils FROM lease_segment s WHERE s.lease_id=l.id ORDER BY s.seq LIMIT 1) AS first_rent,\r\n                 (SELECT coalesce(sum(s.months * s.monthly_cash_rent_fils),0) FROM lease_segment s WHERE s.lease_id=l.id) + l.stub_cash_rent_fils AS contracted,\r\n                 l.stub_days AS stub_days\r\n          FROM lease l\r\n          WHERE l.entity_id=$e\r\n            AND ($prop IS NULL OR l.property_id LIKE $prop ESCAPE '\\')\r\n            AND ($party IS NULL OR l.tenant_name LIKE $party ESCAPE '\\')\r\n            AND ($doc IS NULL OR l.id LIKE $doc ESCAPE '\\'))\r\n        WHERE ($to IS NULL OR sd <= $to)\r\n          AND ($from IS NULL OR " + TermEnd + " >= $from)";

    /// <summary>
    /// Runs once, before the type is first used, so the SQLite native provider is registered before
    /// Create or Open opens any connection.
    /// </summary>
    static BooksFile()
    {
        SQLitePCL.Batteries_V2.Init();
    }
}
