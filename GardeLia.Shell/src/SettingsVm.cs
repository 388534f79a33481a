using System.ComponentModel;

using System.IO;

using System.Linq;


using GardeLia.Kernel;

using GardeLia.RealEstate;

using CommunityToolkit.Mvvm.ComponentModel;

namespace GardeLia.Shell;

/// <summary>
/// Settings: the groups of the settings screen, the display, theme, start-up
/// and backup choices saved to the settings file, and the books' own facts
/// (company, base currency, financial year, tax rates) read from the open
/// books. Also takes a backup on demand and changes the books' password.
/// </summary>
public partial class SettingsVm : ObservableObject
{
    public const string BackUpNowLabel = "Back up now";
    public const string BackUpNowTip = "Copies the open books, still encrypted, into the backup folder now, and says the file's name and where it went. Nothing is deleted.";
    public const string ChangePasswordLabel = "Change password";
    public const string CurrentPasswordLabel = "Current password";
    public const string NewPasswordLabel = "New password";
    public const string ConfirmPasswordLabel = "Confirm new password";
    public const string CurrentPasswordHint = "The password these books open with now.";
    public const string NewPasswordHint = "What these books will open with from now on. Keep it safe: GardeLia cannot recover it.";
    public const string ConfirmPasswordHint = "The new password again, so a slip of the keyboard is caught.";
    public const string ChangePasswordTip = "Takes a backup of these books first and checks it opens with the current password, then changes the password these books open with. The backup keeps the current password.";
    public const string BooksLineTag = "settings-books-line";
    public const string BrowseFolderTip = "Choose the folder your backups go into. It is checked and saved as soon as you choose it; the next backup is taken there when you close your books.";

    private BooksFile? _books;
    private string? _entityId;
    private string? _path;

    [ObservableProperty] private AppSettings _settings = new();

    [ObservableProperty] private string? _loadWarning;

    [ObservableProperty] private EntitlementView _entitlement = EntitlementView.FreeTier;

    /// <summary>
    /// The base currency of the open books: what this company's books record
    /// amounts in.
    /// </summary>
    [ObservableProperty] private string _baseCurrency = "AED";

    /// <summary>
    /// Whether the base currency is fixed: true once the books carry a
    /// posted line for this company.
    /// </summary>
    [ObservableProperty] private bool _baseCurrencyLocked;

    /// <summary>
    /// The country this company files under, as a code, read from the books'
    /// jurisdiction. Decides which statutory profile the settings name.
    /// </summary>
    [ObservableProperty] private string _country = "AE";

    /// <summary>
    /// One line naming the tax rates in force. Set by ReadBooksState; until a
    /// books file is open it says when it will be shown.
    /// </summary>
    [ObservableProperty] private string _taxRates = "Shown once a books file is open";

    /// <summary>
    /// The company's financial year end month, 1 to 12, read from and kept
    /// on the company.
    /// </summary>
    [ObservableProperty] private int _yearEndMonth = FinancialYear.DefaultEndMonth;

    /// <summary>
    /// Read from the vault each time it is asked for, so the count is never cached here.
    /// </summary>
    public int RememberedCount => PasswordVault.RememberedFiles().Count;

    /// <summary>The password this computer remembers for the books that are open, or null.</summary>
    public string? RememberedPassword => BooksPath is null ? null : PasswordVault.Recall(BooksPath);

    /// <summary>Whether the tax registration date may still be corrected on the Company card.</summary>
    public bool CanCorrectRegistrationDate => Company?.CanCorrectDate ?? false;

    /// <summary>The day the open books start, their earliest posting, as dates are shown; blank without one.</summary>
    public string GoLiveText => HasBooks && _books!.EarliestPostingDate(_entityId!) is { } start
        ? new DisplayFormat(Settings).Date(start) : "";

    public string ForgetLabel
    {
        get
        {
            var count = RememberedCount;
            return count switch
            {
                0 => "No remembered passwords",
                1 => "Forget the remembered password",
                _ => $"Forget {count} remembered passwords",
            };
        }
    }

    public virtual IReadOnlyList<SettingsGroup> Groups()
    {
        var company = new SettingsGroup("Company",
            HasBooks ? CompanyCardVm.Summary(_books!, _entityId!) : "Set once a books file is open",
            null, HasBooks ? SettingsGroupKind.Company : SettingsGroupKind.ReadOnly);
        var profile = new SettingsGroup("Statutory profile",
            Countries.IsUae(Country)
                ? Settings.StatutoryProfile + " · the only profile installed"
                : "None installed for " + Countries.NameOf(Country),
            "other profiles come as add-on packs, which a later version of GardeLia will let you install",
            SettingsGroupKind.ReadOnly);
        var currency = new SettingsGroup("Base currency",
            BaseCurrencyLocked
                ? BaseCurrency + ", fixed: the books carry transactions"
                : BaseCurrency + ", chosen when the books were created",
            null, SettingsGroupKind.ReadOnly);
        var year = new SettingsGroup("Financial year",
            HasBooks
                ? "Ends on " + FinancialYear.EndWords(YearEndMonth) + " · reports open on the year so far, and Close the year offers its year ends"
                : "Set once a books file is open",
            null, HasBooks ? SettingsGroupKind.FinancialYear : SettingsGroupKind.ReadOnly);
        var rates = new SettingsGroup("Tax rates", TaxRates, null, SettingsGroupKind.ReadOnly);
        var formats = new SettingsGroup("Display formats", DisplayFormatsSentence(), null, SettingsGroupKind.DisplayFormats);
        var theme = Settings.Theme switch
        {
            ThemeChoice.Light => "Light",
            ThemeChoice.Dark => "Dark",
            _ => $"System: follows {SystemName}, which is {(SystemIsDark() ? "dark" : "light")} now",
        };
        return
        [
            company,
            profile,
            currency,
            year,
            rates,
            formats,
            new SettingsGroup("Appearance", theme, null, SettingsGroupKind.Appearance),
            new SettingsGroup("Interface language", "English (only language pack installed)", null, SettingsGroupKind.ReadOnly),
            new SettingsGroup("Backups",
                $"{(Settings.BackupOnClose ? "On close" : "Manual only")} · keep {Settings.BackupRetention} · {Settings.BackupFolder ?? "beside the books file"}",
                null, SettingsGroupKind.Backups),
            new SettingsGroup("Security",
                "Books file is encrypted · " + Words.Count(RememberedCount, "file") + " with a remembered password",
                null, SettingsGroupKind.Security),
            new SettingsGroup("Starting GardeLia",
                Settings.OpenLastAtStart ? "Opens the last books, asking for their password" : "Opens on the welcome screen",
                null, SettingsGroupKind.StartUp),
            new SettingsGroup("Licence", Entitlement.StatusText + " · buy or restore on the About page", null, SettingsGroupKind.ReadOnly),
            new SettingsGroup("Packs",
                "Bank formats and statutory versions · the contract-reading models come with the app",
                "installing a pack comes in a later version of GardeLia", SettingsGroupKind.ReadOnly),
            new SettingsGroup("Temporary files", AppSettings.ShownPrivateDirectory, null, SettingsGroupKind.ReadOnly),
            new SettingsGroup("Third-party notices",
                "QuestPDF (Community), ClosedXML, SQLitePCLRaw, CommunityToolkit.Mvvm, three OFL fonts",
                null, SettingsGroupKind.ReadOnly),
        ];
    }

    internal string DisplayFormatsSentence()
    {
        var format = new DisplayFormat(Settings);
        var currency = Settings.CurrencyDisplay == CurrencyDisplay.Symbol
            ? "currency shown as its symbol where the font has one, otherwise its code"
            : "currency shown as its code (" + BaseCurrency + ")";
        // Fixed sample values, so the sentence shows how any date and amount will look under the
        // chosen formats.
        return $"Dates {format.Date(new DateOnly(2025, 6, 30))} · amounts {format.Amount(Fils.FromMajor(1234.56m))} · {currency}";
    }

    public void ReadBooksState(BooksFile books, string entityId)
    {
        // When the entity is not found the base currency keeps its previous value, while the other
        // facts are still read.
        var entity = books.GetEntities().FirstOrDefault(e => e.Id == entityId);
        if (entity is not null)
        {
            BaseCurrency = entity.BaseCurrency;
        }
        Country = EntityJurisdiction.CountryOf(books, entityId);
        // Any posted line for this company fixes the currency; lines of other companies in the
        // same books do not count.
        BaseCurrencyLocked = books.GetAllPostedLines().Any(l => l.EntityId == entityId);
        TaxRates = TaxRatesSentence(books, entityId, DateOnly.FromDateTime(DateTime.Today));
        // The books and entity are stored only after the facts above are read, so HasBooks stays
        // false if any of those reads throws.
        _books = books;
        _entityId = entityId;
        // The company card takes the date format in force now; a later format change does not
        // reach an existing card.
        Company = new CompanyCardVm(books, entityId, new DisplayFormat(Settings).DateFormat);
        YearEndMonth = FinancialYear.EndMonthOf(books, entityId);
    }

    public bool HasBooks => _books is not null && _entityId is not null;

    public CompanyCardVm? Company { get; private set; }

    public void CompanyWritten()
    {
        if (_books is null || _entityId is null)
        {
            return;
        }
        // Rates can depend on the company's registration, so they are read again on today's date
        // after the company is written.
        TaxRates = TaxRatesSentence(_books, _entityId, DateOnly.FromDateTime(DateTime.Today));
    }

    public void SetYearEndMonth(int month)
    {
        if (_books is null || _entityId is null)
        {
            return;
        }
        // The month is written to the books first, then mirrored here, then listeners are told;
        // with no books open nothing changes and no event fires.
        FinancialYear.SetEndMonth(_books, _entityId, month);
        YearEndMonth = month;
        YearEndChanged?.Invoke();
    }

    public Action? YearEndChanged { get; set; }

    /// <summary>
    /// A sentence about the close already recorded for the last financial
    /// year, once the year end changes out from under it: the reports would
    /// read its journal lines as the current year's income, and nothing
    /// moves a recorded close's journals. Null when there is nothing to
    /// say.
    /// </summary>
    public string? YearEndWarning
    {
        get
        {
            if (_books is null || _entityId is null)
            {
                return null;
            }
            // The closes still standing: a close whose reversal (REV-<close
            // number>) is on the books no longer counts.
            var closing = Reports.ClosingJournals(_books);
            // Reversals are matched by number, not by id: a close numbered J-7 counts as reversed
            // when a header numbered REV-J-7 exists among the closing journals.
            var reversed = _books.GetJournalHeaders()
                .Where(h => h.SourceType == "reversal" && closing.Contains(h.Id))
                .Select(h => h.DocNo)
                .ToHashSet(StringComparer.Ordinal);
            // This entity's own lines: another company's close would
            // otherwise count as this company's.
            var entityId = _entityId;
            var ours = _books.GetAllPostedLines()
                .Where(l => l.EntityId == entityId && closing.Contains(l.JournalId))
                .Select(l => l.JournalId).ToHashSet();
            // Ordered by posting date so the last element is the most recent close still standing.
            var live = _books.GetJournalHeaders()
                .Where(h => h.SourceType == "year_end_close"
                       && ours.Contains(h.Id) && !reversed.Contains("REV-" + h.DocNo))
                .OrderBy(h => h.PostingDate).ToList();
            if (live.Count == 0)
            {
                return null;
            }
            var last = live[^1];
            // A close posted in the year end month already agrees with the current setting, so no
            // warning is given; only the month is compared, not the day.
            if (last.PostingDate.Month == YearEndMonth)
            {
                return null;
            }
            var format = new DisplayFormat(Settings);
            // The next year to close is the one holding the day after the last close. For example,
            // a close on 31 December with the year end moved to March gives a next end of 31 March
            // of the following year.
            var nextEnd = FinancialYear.YearContaining(last.PostingDate.AddDays(1), YearEndMonth).To;
            return $"The year was last closed at {format.Date(last.PostingDate)} ({last.DocNo}). " +
                   $"Changing the year end moves no journal: that close stays where it is, and the next " +
                   $"year to close ends on {format.Date(nextEnd)}. To close at the new year end " +
                   $"instead, reverse that close first.";
        }
    }

    /// <summary>
    /// One line naming the tax rates in force on a date: the standard rate,
    /// or the commercial and residential rates where the company has both,
    /// with "none in force" said plainly rather than as a blank.
    /// </summary>
    internal static string TaxRatesSentence(BooksFile books, string entityId, DateOnly on)
    {
        string Pct(string code)
        {
            var rate = books.GetTaxRate(entityId, code, on);
            return rate is null ? "none in force" : VatRates.Percent(rate.RateBasisPoints);
        }
        var sent = VatRates.HasSecondRate(books, entityId)
            ? $"Commercial rent and services {Pct("SR")} (SR) · residential rent {Pct("SR-RES")} (SR-RES)"
            : $"Standard rate {Pct("SR")} (SR)";
        return sent + " · listed under Master data, Tax rates; to register later, use Company above";
    }

    public void Load(string? path = null)
    {
        _path = path;
        var (settings, warning) = AppSettings.Load(path);
        Settings = settings;
        LoadWarning = warning;
    }

    public void Save(string? path = null)
    {
        Settings.Save(path ?? _path);
    }

    public void SetDateOrder(DateOrder v) => Mutate(Settings with { DateOrder = v });
    public void SetGroupDigits(bool v) => Mutate(Settings with { GroupDigits = v });
    public void SetDecimalSeparator(DecimalSeparator v) => Mutate(Settings with { DecimalSeparator = v });
    public void SetCurrencyDisplay(CurrencyDisplay v) => Mutate(Settings with { CurrencyDisplay = v });

    public void SetBackupOnClose(bool v) => Mutate(Settings with { BackupOnClose = v });
    public void SetOpenLastAtStart(bool v) => Mutate(Settings with { OpenLastAtStart = v });

    /// <summary>
    /// Remember that these books were opened. Path.GetFullPath, so the same
    /// file found from two working directories is one entry in the settings,
    /// not two. Saved only when the path actually changes, so reopening the
    /// same books does not touch disk.
    /// </summary>
    public void RememberLastBooks(string booksPath)
    {
        var full = Path.GetFullPath(booksPath);
        // Comparing full paths means one file reached by relative and absolute paths counts as
        // unchanged.
        if (Settings.LastBooksPath != full)
        {
            Mutate(Settings with { LastBooksPath = full });
        }
    }

    /// <summary>
    /// The Settings sentence for the backup group: what takes one and when,
    /// in checkable words. Says plainly when the setting is off instead of
    /// going quiet.
    /// </summary>
    public string BackupBehaviourSentence()
        => !Settings.BackupOnClose
            ? "GardeLia will not take backups on its own. Nothing is copied and nothing is deleted; keeping a copy of your books file is yours to do."
            : "When you close your books, GardeLia copies the whole encrypted file " +
              $"{(string.IsNullOrWhiteSpace(Settings.BackupFolder) ? "beside your books file, in the same folder" : "into " + Settings.BackupFolder)}. " +
              "Each copy is named after the books file, with .backup- and the date and time it was taken, on this computer's clock. " +
              $"It then keeps the newest {Settings.BackupRetention} " +
              "and DELETES any older ones. A backup opens with the same password as the books it came from.";

    /// <summary>
    /// Apply a theme choice, save it, and tell whoever listens so it shows
    /// at once. A null handler means nothing is listening and the setting
    /// still persists for the next launch.
    /// </summary>
    public void SetTheme(ThemeChoice v)
    {
        Mutate(Settings with { Theme = v });
        ThemeChanged?.Invoke(v);
    }

    public Action<ThemeChoice>? ThemeChanged { get; set; }

    public Func<bool> SystemIsDark { get; set; } = () => false;

    public string SystemName { get; set; } = "Windows";

    /// <summary>
    /// Retention is at least 1: zero or a negative count would let a backup delete every copy,
    /// including the one just taken.
    /// </summary>
    public void SetBackupRetention(int v) => Mutate(Settings with { BackupRetention = Math.Max(1, v) });

    /// <summary>
    /// Set the backup folder; empty or blank text means beside the books.
    /// </summary>
    public void SetBackupFolder(string? folder) => Mutate(Settings with
    {
        BackupFolder = string.IsNullOrWhiteSpace(folder) ? null : folder.Trim(),
    });

    public enum FolderChoice { Cancelled, Saved, Refused }

    /// <summary>
    /// The path of the open books, or null when none is open.
    /// </summary>
    public string? BooksPath => _books?.Path;

    /// <summary>
    /// The line naming the open books: the company's name, or the file's name
    /// without extension when there is none, then the full path.
    /// </summary>
    public static string BooksLine(string? entityName, string path) =>
        (string.IsNullOrWhiteSpace(entityName) ? Path.GetFileNameWithoutExtension(path) : entityName)
        + " · " + Path.GetFullPath(path);

    /// <summary>
    /// Remove every remembered password for this computer; the remembered
    /// count follows.
    /// </summary>
    public void RevokeRememberedPasswords()
    {
        PasswordVault.ForgetAll();
        OnPropertyChanged(nameof(RememberedCount));
    }

    /// <summary>
    /// Lets the caller decide what "writable" means instead of owning a folder
    /// picker; the default probes with a real create-and-delete.
    /// </summary>
    public FolderChoice ChooseBackupFolder(string? chosen, Func<string, bool> canWriteIn, out string? refusal)
    {
        refusal = null;
        // Blank text means the picker was cancelled, not a request to go back beside the books.
        if (string.IsNullOrWhiteSpace(chosen))
        {
            return FolderChoice.Cancelled;
        }
        // Trimmed and stripped of a trailing separator, so "D:\Backups\" and "D:\Backups" are
        // saved as the same folder.
        var folder = Path.TrimEndingDirectorySeparator(chosen!.Trim());
        // On refusal the saved folder is left as it was; refusal names the folder that stays in
        // use.
        if (!canWriteIn(folder))
        {
            var kept = string.IsNullOrWhiteSpace(Settings.BackupFolder)
                ? "beside your books file" : "into " + Settings.BackupFolder;
            refusal = $"GardeLia cannot write in {folder}, so nothing was changed and backups still go {kept}. " +
                      $"Choose a folder of your own, for example one in your Documents folder.";
            return FolderChoice.Refused;
        }
        SetBackupFolder(folder);
        return FolderChoice.Saved;
    }

    public static bool CanCreateFileIn(string? folder)
    {
        // A folder that does not exist is refused rather than created.
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
        {
            return false;
        }
        try
        {
            // CreateNew with a random name never overwrites an existing file, and DeleteOnClose
            // removes the probe when the stream is disposed, so a successful check leaves nothing
            // behind.
            using var probe = new FileStream(
                Path.Combine(folder, $".gardelia-probe-{Guid.NewGuid():N}"),
                FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// Take a backup of the open books into their current backup folder, on
    /// demand, as the same copy that closing takes. Returns the backup's path.
    /// Null until books are open.
    /// </summary>
    public Func<string?>? TakeBackup { get; set; }

    public string BackUpNow()
    {
        if (TakeBackup is null)
        {
            return "Open a books file first: Back up now copies the books that are open.";
        }
        try
        {
            // Only IO and access failures are turned into words; anything else TakeBackup throws
            // escapes to the caller.
            return BackedUpWords(TakeBackup());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A locked or full folder is said in words, with the next step.
            return $"Not backed up: {ex.Message} Choose a backup folder you can write in, " +
                   $"or Beside the books, then press {BackUpNowLabel} again.";
        }
    }

    public static string BackedUpWords(string path) =>
        $"Backed up as {Path.GetFileName(path)}, in {Path.GetDirectoryName(path)}. " +
        $"It opens with the same password as these books.";

    /// <summary>
    /// Change the password these books open with, on demand: take a backup
    /// that must open with the CURRENT password first, then re-key. Returns
    /// null when the current password is not the one the books open with.
    /// A failed change leaves the books opening with their current password.
    /// </summary>
    public Func<string, string, PasswordChanged?>? ChangePassword { get; set; }

    /// <summary>
    /// The safety backup's path, and what became of a remembered password
    /// for these books.
    /// </summary>
    public sealed record PasswordChanged(string SafetyBackup, RememberedAfterChange Remembered);

    /// <summary>
    /// How remembering the new password went: a remembered password is moved
    /// to the new one, or forgotten when the new one could not be stored.
    /// </summary>
    public enum RememberedAfterChange { NotRemembered, Updated, Forgotten }

    /// <summary>
    /// Thrown when a backup taken of the books did not open with the
    /// current password, so the password was left alone. The books still
    /// open with the current password, untouched.
    /// </summary>
    public sealed class SafetyBackupDidNotOpen(string backupPath, Exception inner)
        : Exception("the safety backup did not open with the current password", inner)
    {
        public string BackupPath { get; } = backupPath;
    }

    /// <summary>
    /// Thrown when re-keying failed after a safety backup was taken.
    /// The backup opens with the current password.
    /// </summary>
    public sealed class RekeyFailed(string backupPath, Exception inner)
        : Exception(inner.Message, inner)
    {
        public string BackupPath { get; } = backupPath;
    }

    public static PasswordChanged? ChangePasswordSafely(
        BooksFile books, string openWith, string current, string next, Func<string> takeBackup)
    {
        // The check runs before any backup is taken, so a wrong current password leaves no backup
        // file behind and returns null rather than throwing. Ordinal: passwords differ by case and
        // culture must not fold them.
        if (!string.Equals(current, openWith, StringComparison.Ordinal))
        {
            return null;
        }
        // The backup is taken before anything else changes, so there is always a copy that opens
        // with the current password; an IO or access failure here escapes uncaught, and
        // ChangePasswordNow reports it as "Not changed".
        var backupPath = takeBackup();
        try
        {
            // Opening the copy with the current password and reading its schema proves the backup
            // is usable; any failure, of whatever kind, stops here before the books are re-keyed.
            using var verified = BooksFile.Open(backupPath, current);
            verified.ReadSchemaVersion();
        }
        catch (Exception ex)
        {
            throw new SafetyBackupDidNotOpen(backupPath, ex);
        }
        try
        {
            // Only reached once the backup has opened, so a failure here still leaves a copy that
            // opens with the current password, carried in RekeyFailed.
            books.ChangePassphrase(next);
        }
        catch (Exception ex)
        {
            throw new RekeyFailed(backupPath, ex);
        }
        // The rekey is done: updating the remembered password may not change
        // the outcome reported, only say what became of it.
        var remembered = RememberedAfterChange.NotRemembered;
        try
        {
            // Only a password already remembered for this file is touched; a file that never had
            // one stays NotRemembered, and no new entry is made.
            if (PasswordVault.IsRemembered(books.Path))
            {
                try
                {
                    PasswordVault.Remember(books.Path, next);
                    remembered = RememberedAfterChange.Updated;
                }
                catch
                {
                    // A remembered old password that cannot be replaced is removed, so the vault
                    // never keeps a password the books no longer open with; a failing Forget is
                    // swallowed because the rekey has already succeeded.
                    remembered = RememberedAfterChange.Forgotten;
                    try { PasswordVault.Forget(books.Path); }
                    catch { }
                }
            }
        }
        catch
        {
            // A vault that cannot be read must not turn a completed rekey
            // into an error reported as if the books had not changed.
        }
        return new PasswordChanged(backupPath, remembered);
    }

    public string ChangePasswordNow(string current, string next, string confirm)
    {
        if (ChangePassword is null)
        {
            return "Open a books file first: Change password changes the password of the books that are open.";
        }
        if (string.IsNullOrEmpty(current))
        {
            return $"Not changed: {CurrentPasswordLabel} is empty. Type the password these books open with now, " +
                   $"then press {ChangePasswordLabel} again.";
        }
        if (string.IsNullOrEmpty(next))
        {
            return $"Not changed: {NewPasswordLabel} is empty. Books always have a password: type the new one " +
                   $"in {NewPasswordLabel} and {ConfirmPasswordLabel}, then press {ChangePasswordLabel} again.";
        }
        if (!string.Equals(next, confirm, StringComparison.Ordinal))
        {
            return $"Not changed: {NewPasswordLabel} and {ConfirmPasswordLabel} are not the same. Type the new " +
                   $"password again in both boxes, then press {ChangePasswordLabel} again.";
        }
        // Checked after the confirmation, so a mismatch is reported before the sameness of old and
        // new.
        if (string.Equals(next, current, StringComparison.Ordinal))
        {
            return $"Not changed: the new password is the same as the current one. Type a different new password " +
                   $"in both boxes, then press {ChangePasswordLabel} again.";
        }
        try
        {
            // A null outcome means the current password did not match and nothing was written, not
            // even a backup.
            var outcome = ChangePassword(current, next);
            if (outcome is null)
            {
                return $"Not changed: {CurrentPasswordLabel} is not the password these books open with. " +
                       $"Type it again (the eye shows what you typed), then press {ChangePasswordLabel} again.";
            }
            // The remembered passwords may have changed: the count follows.
            OnPropertyChanged(nameof(RememberedCount));
            var statement = $"Password changed: these books now open with the new password, and no longer " +
                   $"with the old one. A safety backup was taken first, as {Path.GetFileName(outcome.SafetyBackup)}, " +
                   $"in {Path.GetDirectoryName(outcome.SafetyBackup)}; that backup still opens with the old password.";
            return outcome.Remembered switch
            {
                RememberedAfterChange.Updated =>
                    statement + " This computer remembered the old password for these books, and now remembers the new one instead.",
                RememberedAfterChange.Forgotten =>
                    statement + " This computer remembered the old password for these books and could not store the " +
                    "new one, so it has forgotten it: type the new password when you next open these books, " +
                    "and tick Remember to keep it again.",
                _ => statement,
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The safety backup could not be written (full or locked folder).
            // The books still open with the current password, untouched.
            return $"Not changed: the safety backup could not be written ({ex.Message}). " +
                   $"The books still open with the current password. " +
                   $"Choose a backup folder you can write in on the Backups card, or Beside the books, " +
                   $"then press {ChangePasswordLabel} again.";
        }
        catch (SafetyBackupDidNotOpen ex)
        {
            // The backup did not open with the current password, so it
            // proves nothing and the password was left alone.
            return $"Not changed: the safety backup {Path.GetFileName(ex.BackupPath)} did not open with " +
                   $"the current password, so the password was left as it was. " +
                   $"The books still open with the current password. " +
                   $"Choose another backup folder on the Backups card, then press {ChangePasswordLabel} again.";
        }
        catch (RekeyFailed ex)
        {
            // The rekey itself failed after the backup was taken; the
            // backup opens with the current password.
            return $"The password could not be changed ({ex.Message}). " +
                   $"A safety backup was taken first, as {Path.GetFileName(ex.BackupPath)}, " +
                   $"in {Path.GetDirectoryName(ex.BackupPath)}, and it opens with the current password. " +
                   $"Close these books and open them with the current " +
                   $"password to check them; if they do not open, restore that backup from " +
                   $"Restore from a backup.";
        }
    }

    private void Mutate(AppSettings next)
    {
        // Every change is saved at once; the save goes to the path last given to Load, or the
        // default when none was given.
        Settings = next;
        Save();
    }
}
