/*
 * Hosts the application's window and swaps each screen into one content host: GoTo rebuilds the
 * chosen section from scratch on every change, and puts back field, button or grid focus when the
 * same screen is redrawn. Each successful way of opening books (wizard, file dialog, remembered
 * file, sample, backup restore) ends in Adopt, which resets per-books state and lands on Home;
 * CloseBooks backs up, disposes and clears that same state. Books, Queue and Entry throw while
 * nothing is open, so screens built on them run only after Adopt. Form state that must outlive a
 * rebuild, and one-shot notices cleared once drawn, lives in fields here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using GardeLia.Kernel;
using GardeLia.Rendering;
using Microsoft.Win32;

namespace GardeLia.Shell;

/// <summary>
/// Holds the shell's state for at most one open books file. The internal Route, Live and State
/// members let code outside the window drive screens and read their view models without clicks, and
/// each chooser hook, once set, is used in place of its file or folder dialog.
/// </summary>
internal sealed class MainWindow : Window
{
    /// <summary>
    /// Created on first use by OpenDirectDoor or DoorUnlock and then kept, so the key door chosen
    /// the first time is used for the life of the window.
    /// </summary>
    private DirectLicence _direct;
    /// <summary>
    /// Result text of the last unlock attempt; _doorMessageOk says whether it reports success, for
    /// the About section to style it.
    /// </summary>
    private string _doorMessage;
    private bool _doorMessageOk;
    /// <summary>
    /// Outcome of the last attempt to open a web page from the About section; an unlock attempt
    /// clears it.
    /// </summary>
    private string _doorLinkMessage;

    /// <summary>
    /// With no folder given, the door for the current user is opened; otherwise the one in doorDir.
    /// The standing is read again on every call, even when _direct already existed.
    /// </summary>
    internal void OpenDirectDoor(string doorDir = null)
    {
        // ??= keeps an existing DirectLicence, so a doorDir passed on a later call is ignored once
        // one has been made.
        _direct ??= new DirectLicence(doorDir is null
            ? OfflineKeyDoor.TryOpenForThisUser()
            : OfflineKeyDoor.TryOpen(doorDir));
        _directStanding = _direct.Read();
    }

    /// <summary>
    /// Until OpenDirectDoor or DoorUnlock runs, the standing is NoDoor, which DirectEntitlement
    /// treats like any other standing without lifted caps.
    /// </summary>
    private DirectStanding _directStanding = DirectStanding.NoDoor;

    /// <summary>
    /// The entitlement every screen sees goes through here: only a standing with caps lifted gives
    /// a live entitlement holding the single feature "caps.remove"; every other standing gives
    /// FreeTier.
    /// </summary>
    private EntitlementView DirectEntitlement(EntitlementView a)
    {
        if (!DirectLicence.CapsLifted(_directStanding))
            return EntitlementView.FreeTier;
        return new EntitlementView(
            new HashSet<string>(StringComparer.Ordinal) { "caps.remove" },
            EntitlementSource.Live);
    }

    /// <summary>
    /// Hands the About section the standing, both message lines and the three actions, so the
    /// section can be drawn both with and without open books.
    /// </summary>
    private void DirectAboutSection(StackPanel body) =>
        DirectDoorSurface.LicenceSection(body, _directStanding,
            CurrentLicence.StatusText, _doorMessage, _doorMessageOk,
            DoorUnlock, DoorBuy, DoorLatest, _doorLinkMessage);

    /// <summary>
    /// The pasted key goes to the door for the current user, creating it if OpenDirectDoor never
    /// ran; the standing and the result text are replaced together from one Unlock call.
    /// </summary>
    private void DoorUnlock(string pasted)
    {
        _direct ??= new DirectLicence(OfflineKeyDoor.TryOpenForThisUser());
        (_directStanding, _doorMessage, _doorMessageOk) = _direct.Unlock(pasted);
        // A stale page-opening message would otherwise still show under the new unlock result.
        _doorLinkMessage = null;
        // The About section is drawn once from these fields, so it is rebuilt to show the new
        // standing.
        GoTo(Section.About);
    }

    /// <summary>
    /// DoorBuy and DoorLatest differ only in the page and the words naming it that they pass to
    /// DoorLink.
    /// </summary>
    private void DoorBuy() => DoorLink("https://vendor.example/", "vendor.example");

    private void DoorLatest() =>
        DoorLink("https://vendor.example/download/", "vendor.example's download page");

    /// <summary>
    /// OpenUrl reports whether the page could be opened; the message names the page on success and
    /// repeats the address on failure, so the person can open it by hand.
    /// </summary>
    private void DoorLink(string url, string what)
    {
        _doorLinkMessage = OpenUrl(url)
            ? DirectLicence.Words.Opened(what)
            : DirectLicence.Words.NotOpened(url);
        GoTo(Section.About);
    }

    /// <summary>
    /// Settable, so a caller can replace browser opening with its own function returning success or
    /// failure.
    /// </summary>
    internal Func<string, bool> OpenUrl { get; set; } = DirectDoorSurface.OpenInBrowser;

    /// <summary>
    /// Empty until Adopt sets the entity of the open books; every Books query is scoped by it.
    /// </summary>
    private string _entityId = "";

    /// <summary>
    /// The navigation model starts with books closed, which limits the sections it lets GoTo reach
    /// until Adopt sets BooksOpen.
    /// </summary>
    private readonly ShellVm _nav = new() { BooksOpen = false };
    private readonly ContentControl _host = new();
    private readonly HelpVm _help = new();
    /// <summary>
    /// Holds the loaded statement and pending remove request across rebuilds of the Banking screen;
    /// Adopt restores it and CloseBooks clears it.
    /// </summary>
    private readonly BankingSession _banking = new();
    /// <summary>
    /// One filter object per history tab, shared across rebuilds so a typed Find survives
    /// redrawing.
    /// </summary>
    private readonly HistoryFilters _history = new();
    /// <summary>
    /// The open books' password, kept for backups, restores and password changes; CloseBooks blanks
    /// it.
    /// </summary>
    private string _passphrase = "";

    /// <summary>
    /// Today by default; a constructor may set another day, and every default date, report and
    /// catch-up below reads from it.
    /// </summary>
    internal DateOnly AsOf { get; private init; } = DateOnly.FromDateTime(DateTime.Today);

    // Register lines the user was writing but has left. A form whose lines
    // are kept is not open, so writing elsewhere cannot lose them.
    private readonly Dictionary<RegisterForm, RegisterEntryVm> _registerKept = new();

    /// <summary>
    /// A factory rather than a source, so each scan asks for a new source and a replaced factory
    /// takes effect on the next scan.
    /// </summary>
    internal Func<GardeLia.ContractScan.IContractSource> ContractSource { get; set; } =
        () => new GardeLia.ContractScan.LeaseRailContractSource();

    // The master rows the user was writing but has left, one per kind and
    // each keyed by the master being edited ("" for a new one).
    private readonly Dictionary<(MasterKind Kind, string Key), MasterEntryVm> _masterKept = new();

    /// <summary>
    /// Runs first in every constructor chain, so each window starts on the welcome screen before
    /// any books are adopted.
    /// </summary>
    public MainWindow()
    {
        // Closing the window backs the open books up.
        Closed += delegate { BackUpOpenBooks(); };

        // The 1280 by 800 size matches CaptureTo's default render size.
        Title = "GardeLia";
        Width = 1280;
        Height = 800;
        Background = Surfaces.PaperBrush;
        Content = _host;
        // WindowIcon returns null when the icon cannot be read, which leaves the platform's
        // default icon.
        Icon = WindowIcon();

        // Attached once here, for the whole window, not per screen.
        ClickAway.Attach(this);
        // The window handle only exists from SourceInitialized on, so the chrome theme is applied
        // then rather than in the constructor.
        SourceInitialized += (_, _) => OsTheme.ApplyToWindowChrome(this);

        ShowWelcome();
    }

    /// <summary>
    /// The saved entitlement file sits beside the settings file; with no settings path there is
    /// nowhere to keep it and the path is null.
    /// </summary>
    private string LicenceSavedPath
    {
        get
        {
            if (_settingsPath is null)
                return null;
            // GetFullPath first, so a bare file name such as "settings.json" still gives a
            // directory, the current one, to combine with.
            return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_settingsPath)), "entitlement.lkg.json");
        }
    }

    /// <summary>
    /// Read through DirectEntitlement every time, so a change of standing shows on the next rebuild
    /// without storing it again.
    /// </summary>
    private EntitlementView CurrentLicence => DirectEntitlement(_entitlement);
    private LicenceService _licence;
    private EntitlementView _entitlement;
    private string _price;
    private string _licenceMessage;
    private bool _licenceBusy;

    /// <summary>
    /// Created lazily, once, because it needs the settings path, which is set only after the
    /// parameterless constructor has run.
    /// </summary>
    private LicenceService Licence =>
        _licence ??= new LicenceService(MsStoreLicence.For(this), LicenceSavedPath);

    /// <summary>
    /// Two awaits in order: the entitlement is refreshed before the displayed price is asked for.
    /// </summary>
    private async Task ResolveLicenceAsync()
    {
        _entitlement = await Licence.RefreshAsync();
        _price = await Licence.Store.DisplayPriceAsync();
        // The Settings and About sections are built from the entitlement
        // once; if one is on screen, build it again with the new one.
        if (_nav.Selected is Section.Settings or Section.About)
            GoTo(_nav.Selected);
    }

    /// <summary>
    /// async void, as a click target; the await happens in LicenceClick.
    /// </summary>
    private async void BuyLicence()
    {
        await LicenceClick(l => l.BuyAsync());
    }

    private async void RestoreLicence()
    {
        await LicenceClick(l => l.RestoreAsync());
    }

    /// <summary>
    /// Runs one store call at a time and shows About before and after it, so the busy state and
    /// then the result are visible.
    /// </summary>
    private async Task LicenceClick(Func<LicenceService, Task<(EntitlementView, string)>> act)
    {
        // A second click while a call is running is dropped rather than queued.
        if (_licenceBusy)
            return;

        _licenceBusy = true;
        _licenceMessage = null;
        // Drawn before the await, so About shows the busy state and no old message while the call
        // runs.
        GoTo(Section.About);
        try
        {
            (_entitlement, _licenceMessage) = await act(Licence);
        }
        finally
        {
            // In finally, so the busy flag is cleared and About redrawn even when the call throws;
            // the exception still leaves this method.
            _licenceBusy = false;
            GoTo(Section.About);
        }
    }

    /// <summary>
    /// A new view model on every build, filled from the current entitlement, price, message and
    /// busy flag.
    /// </summary>
    private AboutVm AboutFor()
    {
        var vm = new AboutVm { Entitlement = CurrentLicence, Price = _price, LicenceMessage = _licenceMessage, LicenceBusy = _licenceBusy };
        // Replaces whatever the view model would list for the network contacts made by this copy.
        vm.TouchpointsOverride =
            ["Nothing. This copy checks its licence key on this computer and makes no connection of its own."];
        return vm;
    }

    /// <summary>
    /// Throws rather than returning null, so code that runs with no books open fails at once;
    /// _books is the field to test for openness.
    /// </summary>
    private BooksFile Books => _books
        ?? throw new InvalidOperationException("no books file is open");

    private ReviewQueue Queue => _queue
        ?? throw new InvalidOperationException("no books file is open");

    private JournalEntryVm Entry => _entry
        ?? throw new InvalidOperationException("no books file is open");

    // The shared filter behind a Find box, read in the user's date format.
    private HistoryFilterVm History(HistoryTab tab, Section section) =>
        _history.For(Books, tab, AsOf, DateFormatNow(), () => GoTo(section));

    // The Find box built for this tab since the screen was last drawn, or
    // null.
    internal HistoryFilterVm HistoryOf(HistoryTab tab) => _history.Peek(tab);

    /// <summary>
    /// Opens straight onto the given books, with today as AsOf and the application's own settings.
    /// </summary>
    public MainWindow(BooksFile books, string entityId, string passphrase)
        : this(books, entityId, passphrase, null)
    {
    }

    /// <summary>
    /// Chains to the settings-path constructor, which chains to the parameterless one, so the
    /// welcome screen is built first and then replaced by Adopt's Home.
    /// </summary>
    internal MainWindow(BooksFile books, string entityId, string passphrase, DateOnly? asOf, string settingsPath = null)
        : this(settingsPath)
    {
        if (asOf is not null)
            AsOf = asOf.Value;
        Adopt(books, entityId, passphrase);
    }

    /// <summary>
    /// _settingsPath is readonly, so it can only be set here, after the parameterless constructor
    /// body has already run.
    /// </summary>
    internal MainWindow(string settingsPath) : this()
    {
        _settingsPath = settingsPath;
    }

    /// <summary>
    /// The single place books become the open ones; every successful open path, and both outcomes
    /// of a backup restore, go through it.
    /// </summary>
    private void Adopt(BooksFile books, string entityId, string passphrase)
    {
        // Other books open here are closed first.
        if (_books is not null && !ReferenceEquals(_books, books))
            CloseBooks();

        // _books and _entityId are set before NewEntry below, because NewEntry reads the books
        // through Books and the entity id.
        _books = books;
        _entityId = entityId;
        _passphrase = passphrase;
        // Only when RemembersLastBooks is set; recording failures are swallowed there.
        RememberLastBooks(books.Path);
        // Stops any timer left from earlier books before deciding whether these need one.
        StartHeartbeat(books);
        // The queue is built over the new books; the old one would still refer to the closed file.
        _queue = new ReviewQueue(books);
        // The fields cleared below hold view models read from the previous books; keeping them
        // would show or save that file's data against these.
        _entry = NewEntry();
        _leaseEntry = null;
        _chargeCodes = null;
        _masterKept.Clear();
        _masterData = null;
        _masterEntry = null;
        _registerEntry = null;
        _billEntry = null;
        _registerNotice = null;
        _registerKept.Clear();
        _openLeaseId = null;
        _scan = null;
        _wizard = null;
        // Set before the first GoTo, so the navigation model lets the book sections through.
        _nav.BooksOpen = true;
        // Must follow _entityId and _books, since it reads both to bring back this entity's last
        // statement.
        RestoreStatement();
        GoTo(Section.Home);
    }

    // The last statement for these books comes back.
    private void RestoreStatement() => _banking.Restore(Books, _entityId);

    private void ShowWelcome() => ShowWelcome(null);

    /// <summary>
    /// The notice, when given, is shown once on the start screen; the next plain ShowWelcome drops
    /// it.
    /// </summary>
    private void ShowWelcome(string notice)
    {
        // False here on the normal path, but the window can also come back to the start screen
        // from a password prompt or refusal while books are still open.
        _nav.BooksOpen = _books is not null;
        _nav.Selected = Section.Home;
        _host.Content = AppSurfaces.NoBooks(_nav, GoTo, StartWizard, OpenExisting, OpenSample, notice);
    }

    private FirstRunVm _wizard;
    private LeaseEntryVm _leaseEntry;
    private ChargeCodesVm _chargeCodes;
    private string _openLeaseId;
    private ExportDialogVm _export;
    private string _exportFolder;

    private ManualDoc _manual;
    private bool _manualRead;
    // Where settings live; null means the application's own settings.
    private readonly string _settingsPath;

    internal bool RemembersLastBooks { get; set; }

    /// <summary>
    /// Records the opened file as the last books in settings, when the window is set to remember
    /// them.
    /// </summary>
    private void RememberLastBooks(string booksPath)
    {
        if (!RemembersLastBooks)
            return;
        // Both paths are made full and compared ignoring case, so a relative path or different
        // casing of the sample's path still matches it.
        if (string.Equals(Path.GetFullPath(booksPath),
            Path.GetFullPath(Path.Combine(SampleBooks.DefaultFolder, "Sample books.books")),
            StringComparison.OrdinalIgnoreCase))
            return; // the sample is offered in its own button, never as a last books
        // Settings are loaded before recording, so only the last-books entry changes and other
        // choices are kept.
        try
        {
            var settings = new SettingsVm();
            settings.Load(_settingsPath);
            settings.RememberLastBooks(booksPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A filing convenience: it never stops the books opening.
            Console.WriteLine("Last books not recorded: " + ex.Message);
        }
    }

    /// <summary>
    /// Called at start-up; LastBooks.AtStart decides from settings whether a file should open,
    /// returning a path, or no path and perhaps a reason.
    /// </summary>
    internal void OpenLastBooksIfAsked()
    {
        // The second argument to AtStart is null here; what it stands for is not used by this
        // window.
        var (path, refusal) = LastBooks.AtStart(AppSettings.Load(_settingsPath).Settings, null);
        if (path is null)
        {
            // A remembered file that cannot be used is named once on the
            // start screen.
            if (refusal is not null)
                ShowWelcome(refusal);
            return;
        }
        // A password kept in the vault is tried silently; remember is false because it is already
        // kept.
        var saved = PasswordVault.Recall(path);
        if (saved is not null && TryOpen(path, saved, remember: false))
            return;
        // Remembered but not opened: ask for the password.
        ShowPasswordPrompt(path, null);
    }

    /// <summary>
    /// Writes the wizard's open-at-start answer only if the window remembers last books and the
    /// person answered at all.
    /// </summary>
    private void ApplyStartUpAnswer(FirstRunVm vm)
    {
        if (!RemembersLastBooks || vm.OpenAtStart is not { } open)
            return;
        var settings = new SettingsVm();
        settings.Load(_settingsPath);
        settings.SetOpenLastAtStart(open);
    }

    /// <summary>
    /// The wizard step and content last drawn; ShowWizard uses them to tell a redraw of the same
    /// step from a move to another.
    /// </summary>
    private WizardStep? _wizardStepShown;
    private object _wizardContent;

    /// <summary>
    /// A fresh wizard in the current date format; the null step forces the first draw not to try
    /// restoring focus.
    /// </summary>
    private void StartWizard()
    {
        _wizard = new FirstRunVm { DateFormat = DateFormatNow() };
        _wizardStepShown = null;
        ShowWizard();
    }

    /// <summary>
    /// Lets a caller supply a prepared wizard, with the same reset of the last-drawn step.
    /// </summary>
    internal void StartWizardWith(FirstRunVm vm)
    {
        _wizard = vm;
        _wizardStepShown = null;
        ShowWizard();
    }

    // Redrawing the same step keeps the field the person was typing in.
    private void ShowWizard()
    {
        // Captured in a local so the callbacks below keep working on this wizard even if _wizard
        // is replaced later.
        var vm = _wizard;
        // Both the step and the host content must match: a step drawn earlier but replaced by
        // another screen counts as a new screen.
        var sameStep = _wizardStepShown == vm.Step && ReferenceEquals(_host.Content, _wizardContent);
        var focus = sameStep ? FieldFocus.Capture(_host.Content as DependencyObject, this) : null;
        _wizardStepShown = vm.Step;
        // The arguments after the view model are, in order: next, back, redraw, cancel, save
        // template, import.
        _host.Content = AppSurfaces.Wizard(vm,
            () =>
            {
                // On the Security step, a successful Next means the answers are complete and the
                // books are created; a refused Next redraws the step with its error.
                if (vm.Step == WizardStep.Security)
                {
                    if (!vm.Next())
                        ShowWizard();
                    else
                        CreateFromWizard(vm);
                }
                else
                {
                    vm.Next();
                    ShowWizard();
                }
            },
            () => { vm.Back(); ShowWizard(); },
            ShowWizard,
            CancelWizard,
            () =>
            {
                // A cancelled dialog returns null and leaves the wizard as it was, with no redraw.
                var path = ChooseTemplateSave("Save the opening balances template",
                    "gardelia-opening-balances-template.xlsx");
                if (path is null)
                    return;
                vm.ValidationError = vm.SaveOpeningTemplate(path);
                ShowWizard();
            },
            () =>
            {
                var path = ChooseSpreadsheet("Import opening balances");
                if (path is null)
                    return;
                vm.ValidationError = vm.ImportOpening(path);
                ShowWizard();
            });
        // Kept after drawing, so the next call can compare it with the host content.
        _wizardContent = _host.Content;
        // Restored only when it was captured, that is, when the same step was redrawn.
        focus?.RestoreInto(_host.Content as DependencyObject, this);
    }

    // Out of the first-launch wizard without a books file. There is no
    // half-finished books file to throw away, because CreateFromWizard is
    // the only thing that writes one and it runs at the end.
    internal void CancelWizard()
    {
        // Safe to call with no wizard running: it does nothing, so a second cancel does not show
        // the notice again.
        if (_wizard is null)
            return;
        _wizard = null;
        _wizardStepShown = null;
        _wizardContent = null;
        ShowWelcome("Setup was cancelled. Your answers were discarded and no books file was made. Choose an option below to start again.");
    }

    // Where a new set of books is saved. The choice can be taken over by a
    // test.
    internal Func<string, string> DestinationChooser { get; set; }

    /// <summary>
    /// Suggests the entity's English name plus ".books" in the sample folder; the hook, when set,
    /// gets that suggestion and its answer is used as the path, null meaning cancelled.
    /// </summary>
    private string ChooseDestination(FirstRunVm vm)
    {
        var folder = SampleBooks.DefaultFolder;
        var suggestion = Path.Combine(folder, vm.NameEn + ".books");
        // The hook runs before the folder is created, so a caller using it makes no folder.
        if (DestinationChooser is not null)
            return DestinationChooser(suggestion);
        // Created because the dialog starts in it and it may not exist yet.
        Directory.CreateDirectory(folder);
        var dialog = new SaveFileDialog
        {
            Title = "Where should these books be saved?",
            Filter = "GardeLia books (*.books)|*.books",
            FileName = Path.GetFileName(suggestion),
            InitialDirectory = folder,
            OverwritePrompt = true,
            AddExtension = true,
            DefaultExt = ".books",
        };
        // Any result other than true, including a closed dialog, counts as cancelled.
        return dialog.ShowDialog() is not true ? null : dialog.FileName;
    }

    internal Func<string, string> BackupFolderChooser { get; set; }

    /// <summary>
    /// Starts in the current backup folder when it exists, otherwise in the sample folder; null
    /// means cancelled.
    /// </summary>
    private string ChooseBackupFolder(string current)
    {
        if (BackupFolderChooser is not null)
            return BackupFolderChooser(current);
        var dialog = new OpenFolderDialog
        {
            Title = "Where should GardeLia keep its backups?",
            InitialDirectory = Directory.Exists(current) ? current : SampleBooks.DefaultFolder,
        };
        return dialog.ShowDialog(this) is not true ? null : dialog.FolderName;
    }

    // Where a template is saved, and which spreadsheet is read back in.
    // Either can be taken over by a test.
    internal Func<string, string> TemplateSaveChooser { get; set; }
    internal Func<string> SpreadsheetChooser { get; set; }

    /// <summary>
    /// The hook receives only the suggested file name, not the title.
    /// </summary>
    private string ChooseTemplateSave(string title, string suggested)
    {
        if (TemplateSaveChooser is not null)
            return TemplateSaveChooser(suggested);
        var dialog = new SaveFileDialog
        {
            Title = title,
            FileName = suggested,
            Filter = "Excel workbook (*.xlsx)|*.xlsx",
            OverwritePrompt = true,
            AddExtension = true,
            DefaultExt = ".xlsx",
        };
        return dialog.ShowDialog(this) is not true ? null : dialog.FileName;
    }

    private string ChooseSpreadsheet(string title)
    {
        if (SpreadsheetChooser is not null)
            return SpreadsheetChooser();
        var dialog = new OpenFileDialog
        {
            Title = title,
            Filter = "Excel workbook (*.xlsx)|*.xlsx",
        };
        return dialog.ShowDialog(this) is not true ? null : dialog.FileName;
    }

    /// <summary>
    /// Creates the books only at the wizard's end; until then no file exists, so every refusal here
    /// can send the person back without anything to delete.
    /// </summary>
    private void CreateFromWizard(FirstRunVm vm)
    {
        // A destination already chosen on an earlier attempt is reused, so going back and forward
        // does not ask again.
        if (vm.Destination is null)
        {
            var chosen = ChooseDestination(vm);
            if (chosen is null)
            {
                vm.Back();
                ShowWizard();
                return;
            }
            // The classification is passed in so the wizard can judge the location.
            vm.SetDestination(chosen, GardeLia.Kernel.BooksLocations.Classify(chosen));
            // A location to advise against sends the person back a step; a
            // network location is refused on its own screen.
            if (vm.DestinationAdvice is not null)
            {
                // Classified again here to tell a network location, which gets its own refusal
                // screen, from other advice, which is shown in the wizard.
                var onNetwork = GardeLia.Kernel.BooksLocations.Classify(chosen).Kind == GardeLia.Kernel.LocationKind.NetworkDrive;
                vm.Back();
                if (onNetwork)
                    ShowOnNetwork(chosen, new BooksOnNetworkException(chosen));
                else
                    ShowWizard();
                return;
            }
        }
        // Read from the wizard rather than the local, because it may have been set on an earlier
        // attempt.
        var path = vm.Destination;
        try
        {
            // Create, Adopt, then the start-up answer, so that answer is only saved once the books
            // really exist.
            var books = vm.Create(path);
            Adopt(books, vm.EntityId, vm.Password);
            ApplyStartUpAnswer(vm);
        }
        catch (BooksOnNetworkException onNetwork)
        {
            ShowOnNetwork(path, onNetwork);
        }
        catch (Exception ex) when (ex is InvalidOperationException or PostingException or IOException)
        {
            // Nothing was created or opened, so the person can go back to
            // the questions.
            _host.Content = AppSurfaces.Refused("Your books could not be created",
                ex.Message,
                "Go back to the questions and correct the answer it names.",
                new HomeVm(), _nav,
                s => GoTo(s),
                "Setting up your books",
                null,
                "Back to the questions",
                () =>
                {
                    // From the Done step, Back first so the person lands on the last question
                    // rather than the end screen.
                    if (vm.Step == WizardStep.Done)
                        vm.Back();
                    ShowWizard();
                });
        }
    }

    /// <summary>
    /// Recreates the sample file each time and opens it with the fixed password "sample", on its
    /// first entity.
    /// </summary>
    private void OpenSample()
    {
        var path = SampleBooks.Create();
        // No try here: a failure to open the sample leaves this method with the exception.
        var books = BooksFile.Open(path, "sample");
        var entityId = books.GetEntities().First().Id;
        Adopt(books, entityId, "sample");
        // The sample is meant to be worked, so it opens on a lease rather
        // than on Home.
        OpenLedgerFirst();
    }

    private FrameworkElement _reviewPane;

    // Opens the sample's lease L-MARINA-07 and brings its review into view.
    internal void OpenLedgerFirst()
    {
        // Does nothing when the lease is absent, such as when the sample's content has been
        // changed.
        if (!Books.GetLeases(_entityId).Any(l => l.Id == "L-MARINA-07"))
            return;
        _openLeaseId = "L-MARINA-07";
        // Cleared so that after GoTo a non-null _reviewPane proves this rebuild drew the review.
        _reviewPane = null;
        // Removing the remembered tab makes Leases open on its first tab, where the review is
        // drawn.
        _nav.TabOf.Remove(Section.Leases);
        GoTo(Section.Leases);
        var pane = _reviewPane;
        // Deferred to Loaded priority, so scrolling happens after layout has sized the new screen.
        if (pane is not null)
            Dispatcher.BeginInvoke(() => pane.BringIntoView(), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    internal FrameworkElement ReviewPane => _reviewPane;

    /// <summary>
    /// Starts in the sample folder when it exists; otherwise the empty initial directory leaves the
    /// choice to the dialog.
    /// </summary>
    private void OpenExisting()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Open a GardeLia file",
            Filter = "GardeLia books (*.books)|*.books",
            InitialDirectory = Directory.Exists(SampleBooks.DefaultFolder) ? SampleBooks.DefaultFolder : ""
        };
        if (dialog.ShowDialog() is not true)
            return;

        // A remembered password is tried first. If it no longer opens the
        // file the prompt appears holding the path.
        var remembered = PasswordVault.Recall(dialog.FileName);
        if (remembered is not null && TryOpen(dialog.FileName, remembered, remember: false))
            return;
        ShowPasswordPrompt(dialog.FileName, null);
    }

    // The prompt comes back with the failure said once, under the box.
    private void ShowPasswordPrompt(string booksPath, string problem)
    {
        _host.Content = AppSurfaces.PasswordPrompt(Path.GetFileName(booksPath), problem,
            (password, remember) =>
            {
                if (!TryOpen(booksPath, password, remember))
                    ShowPasswordPrompt(booksPath, DescribeOpenFailure(booksPath, password));
            },
            () => ShowWelcome());
    }

    // True when the books opened or a screen saying why they cannot was
    // shown; false when the password or the file did not open them.
    private bool TryOpen(string booksPath, string password, bool remember)
    {
        // Declared outside the try so the catch can dispose a file that opened but failed later.
        BooksFile? books = null;
        try
        {
            books = BooksFile.Open(booksPath, password);
            // A file that opens but holds no entity is not a set of books; it is closed and
            // reported as not opened.
            var entity = books.GetEntities().FirstOrDefault();
            if (entity is null)
            {
                books.Dispose();
                return false;
            }

            // The password is remembered only once the file has opened and has an entity.
            if (remember)
                PasswordVault.Remember(booksPath, password);
            Adopt(books, entity.Id, password);
            return true;
        }
        catch (BooksInUseException inUse)
        {
            // Open, by someone else or by this person's second window: said
            // on its own screen, with the way to clear it.
            ShowInUse(booksPath, inUse);
            return true;
        }
        catch (BooksOnNetworkException onNetwork)
        {
            // On a shared drive: said on its own screen until the file is
            // moved.
            ShowOnNetwork(booksPath, onNetwork);
            return true;
        }
        catch (Exception ex) when (ex is Microsoft.Data.Sqlite.SqliteException or IOException or InvalidOperationException)
        {
            // Wrong password, damaged file, or not a books file at all. The
            // books stay exactly as they were on disk.
            if (!ReferenceEquals(books, _books))
                books?.Dispose();
            // A file opened in this attempt was disposed just above unless Adopt had already made
            // it the open books; false sends callers to the password prompt.
            return false;
        }
    }

    /// <summary>
    /// A refusal screen with one way out, back to the start screen; nothing is opened.
    /// </summary>
    private void ShowOnNetwork(string booksPath, BooksOnNetworkException onNetwork) =>
        _host.Content = AppSurfaces.Refused(Path.GetFileName(booksPath) + " is in a shared location",
            onNetwork.Message,
            "Copy the file to a folder on this machine's own disk and open it from there. A shared drive is a good place to keep a backup.",
            new HomeVm(), _nav, s => GoTo(s),
            "Opening a books file",
            null, "Back to the start", () => ShowWelcome());

    /// <summary>
    /// HeldBy null means the lock names no holder, read as another window; a holder on another
    /// machine gets the ask-them-to-close advice, this machine the close-your-other-window advice.
    /// </summary>
    private void ShowInUse(string booksPath, BooksInUseException inUse)
    {
        var lead = inUse.HeldBy is null
            ? "Another GardeLia window has them open."
            : $"They are open by {inUse.HeldBy.Describe()}.";
        var detail = inUse.HeldBy is not null && !inUse.HeldBy.IsThisMachine
            ? "Ask them to close GardeLia, then try again. Two people writing to one books file at the same time is how work goes missing, so only one may have it open."
            : "Close the books in the other window, then try again. Only one window may have a books file open at a time.";
        _host.Content = AppSurfaces.Refused(Path.GetFileName(booksPath) + " is already open",
            lead, detail,
            new HomeVm(), _nav, s => GoTo(s),
            "Opening a books file",
            null, "Back to the start", () => ShowWelcome());
    }

    // Said on the password prompt only: why the file did not open.
    private static string DescribeOpenFailure(string booksPath, string password)
    {
        // Opens the file a second time just to find a reason; using closes that copy again.
        try
        {
            using var files = BooksFile.Open(booksPath, password);
            // Only a zero entity count gets its own message, matching TryOpen's refusal of books
            // with no entity; any other successful open reads as a general failure.
            return files.GetEntities().Count == 0
                ? "That file opened, but there is no entity in it, so it is not a set of books yet."
                : "That file could not be opened.";
        }
        catch (BooksInUseException inUse)
        {
            return inUse.Message;
        }
        catch (BooksOnNetworkException onNetwork)
        {
            return onNetwork.Message;
        }
        catch (Microsoft.Data.Sqlite.SqliteException)
        {
            return "That password did not open the file. If the password is right, the file may not be a GardeLia file, or it may be damaged.";
        }
        catch (FileNotFoundException)
        {
            return "That file is no longer there.";
        }
        catch (IOException ex)
        {
            return "The file could not be read: " + ex.Message;
        }
        catch (InvalidOperationException)
        {
            return "That file could not be opened.";
        }
    }
    /// <summary>
    /// Reads settings from disk on every call, so a date format changed in Settings applies to the
    /// next screen drawn.
    /// </summary>
    private string DateFormatNow() => new DisplayFormat(AppSettings.Load(_settingsPath).Settings).DateFormat;

    /// <summary>
    /// The one entry and handler currently watched; kept so the handler can be taken off when a new
    /// panel is drawn.
    /// </summary>
    private (JournalEntryVm entry, System.ComponentModel.PropertyChangedEventHandler handler)? _entryHeaderWatch;

    /// <summary>
    /// Each journal panel build calls this; unhooking the previous handler first stops handlers
    /// from piling up on the same entry across rebuilds.
    /// </summary>
    private void WatchEntryHeader(JournalEntryVm entry, Action onChange)
    {
        if (_entryHeaderWatch is { } previous)
            previous.entry.PropertyChanged -= previous.handler;
        var handler = new System.ComponentModel.PropertyChangedEventHandler((_, e) =>
        {
            // Only header fields trigger onChange; line edits refresh through the grid's own
            // events.
            if (JournalEntryVm.IsHeaderField(e.PropertyName))
                onChange();
        });
        entry.PropertyChanged += handler;
        _entryHeaderWatch = (entry, handler);
    }

    /// <summary>
    /// A blank journal for the open entity with today's date in the user's format and the next
    /// document number issued from the books.
    /// </summary>
    private JournalEntryVm NewEntry()
    {
        var format = new DisplayFormat(AppSettings.Load(_settingsPath).Settings).DateFormat;
        var vm = new JournalEntryVm(_entityId, Books.GetAccounts(_entityId),
            Books.GetProperties(_entityId).Select(p => p.Id).ToList())
        {
            DateFormat = format,
            AsOf = AsOf,
            PostingDateText = AsOf.ToString(format, System.Globalization.CultureInfo.InvariantCulture),
        };
        // The document number comes from the books, so it must be issued after _books is set.
        vm.IssueDocNo(Books);
        return vm;
    }

    // The home figures. Reports themselves run when a report screen is
    // opened, and on Refresh.
    private HomeVm Context()
    {
        // GlyphAvailable decides which money glyph can be drawn; settings are read again on every
        // call.
        var settings = new DisplayFormat(AppSettings.Load(_settingsPath).Settings,
            Surfaces.GlyphAvailable);
        // The account codes here and in Unreconciled are passed as they stand; BuildHome reads
        // their meaning.
        var vm = MoneyPath.BuildHome(Books, _entityId, AsOf, ["1800", "2500"], "1100", "1200", "2300", settings, "2310");
        var (unmatchedIn, unmatchedOut, statements) = _banking.Unreconciled(Books, _entityId, "1200");
        // With no statement loaded there is nothing to reconcile, and the count and detail stay
        // unset. With 2 unmatched in, 1 out and 3 statements, the count is 3 and the detail ends
        // with ", across 3 statements"; a single statement adds no suffix.
        if (statements > 0)
        {
            vm.UnreconciledCount = unmatchedIn + unmatchedOut;
            vm.UnreconciledDetail = $"{Words.Count(unmatchedIn, "unmatched receipt")} and {Words.Count(unmatchedOut, "payment out", "payments out")} not considered{(statements > 1 ? $", across {statements} statements" : "")}";
        }
        return vm;
    }

    // The same Context, or, with no books open, a bare carrier that only
    // keeps the shell working.
    private HomeVm Figures() => _books is null ? new HomeVm() : Context();

    private Section? _shown;
    private object _shownContent;

    /// <summary>
    /// Every screen change and every redraw comes through here; the screen is always rebuilt from
    /// the view models, never patched.
    /// </summary>
    private void GoTo(Section section)
    {
        // A surface is rebuilt on every change. Capture what the person is
        // at and put it back on the new copy, only when this surface is
        // already on screen.
        var sameScreen = _shown == section && ReferenceEquals(_host.Content, _shownContent);
        // Only one kind of focus is put back: a text field first, else a button, else a grid cell.
        var focus = sameScreen ? FieldFocus.Capture(_host.Content as DependencyObject, this) : null;
        var button = sameScreen && focus is null ? ButtonFocus.Capture(_host.Content as DependencyObject, this) : null;
        var grid = sameScreen && focus is null && button is null ? GridFocus.Capture(_host.Content as DependencyObject, this) : null;
        // Cleared before building, so if the build throws, the next call does not treat the
        // half-built screen as the same one.
        _shown = null;
        _shownContent = null;

        // A refused move does not change the selected section; Availability other than default
        // means the section is planned and shown as awaiting.
        if (!_nav.Navigate(section))
        {
            // Refused rather than silently landing somewhere else.
            var item = ShellVm.AllSections.First(s => s.Section == section);
            _host.Content = item.Availability != default
                ? AppSurfaces.Awaiting(item, Figures(), _nav, s => GoTo(s))
                : AppSurfaces.Refused($"{item.Label} is not available yet", _nav.LastRefusal ?? "Unavailable.",
                    "Everything else in GardeLia works without it.",
                    Figures(), _nav, s => GoTo(s), item.Label, item.Section, "Go to Home", () => GoTo(Section.Home));
            AddChromeActions();
            return;
        }

        // With no books, only Home, Settings, Help and About can be drawn; Home becomes the start
        // screen and every other section falls through to About.
        if (_books is null)
        {
            if (section == Section.Home)
            {
                ShowWelcome();
                return;
            }
            _host.Content = section switch
            {
                Section.Settings => SettingsSurface(Figures()),
                Section.Help => HelpSurfaceElement(Figures()),
                _ => AppSurfaces.About(AboutFor(), Figures(), _nav, s => GoTo(s), DirectAboutSection),
            };
            // Returns without setting _shown, so a later redraw without books never counts as the
            // same screen and restores no focus.
            return;
        }

        // The review count is in the strip on every drawing.
        var ctx = Context();
        // Context does not fill the review count; it is set here so every book screen shows it.
        ctx.ReviewCount = Queue.PendingCount(_entityId);
        _host.Content = section switch
        {
            Section.Home => Surfaces.Home(WithLeasesBehind(ctx), _nav, s => GoTo(s),
                () => ShowReviewQueue(), OpenStartStep),
            Section.Journals => JournalsWithEntry(ctx),
            Section.Banking => WithAllocation(Surfaces.Reconciliation(BankingVm(), ctx, _nav, s => GoTo(s),
                () => ImportStatement(), BankingActions())),
            Section.Sales => Surfaces.Sales(
                MoneyPath.BuildSales(Books, _entityId, "1200", "2210", AsOf, History(HistoryTab.Sales, Section.Sales)), ctx, _nav,
                s => GoTo(s), Registers(Section.Sales)),
            Section.Purchases => PurchasesScreen(ctx),
            Section.PdcRegister => PdcRegisterWithPayments(ctx),
            Section.Leases => LeasesWithPanels(ctx),
            Section.Properties => AppSurfaces.Properties(
                SurfaceData.BuildProperties(Books, _entityId, AsOf, "1230"), ctx, _nav, s => GoTo(s),
                () => OpenStartStep(new StartStep("", "", Section.MasterData, "", null, MasterKind.Property)),
                Registers(Section.Properties)),
            Section.MonthlyRuns => MonthlyRunsScreen(ctx),
            Section.MasterData => MasterDataScreen(ctx),
            Section.ContractScan => ContractScanScreen(ctx),
            Section.Reports => Surfaces.ReportsSurface(
                MoneyPath.BuildReports(EntityJurisdiction.IsUae(Books, _entityId)), ctx, _nav,
                s => GoTo(s), ShowExport, _pin ??= new TilePinVm { DateFormat = DateFormatNow() },
                RefreshReports, PinTile, UnpinTile),
            Section.Settings => SettingsSurface(ctx),
            Section.About => AppSurfaces.About(AboutFor(), ctx, _nav, s => GoTo(s), DirectAboutSection),
            Section.Help => HelpSurfaceElement(ctx),
            _ => AppSurfaces.Awaiting(ShellVm.AllSections.First(s => s.Section == section), ctx, _nav, s => GoTo(s)),
        };
        // Tabbed sections get their tab strip added after the screen is built, which requires the
        // screen's root to be a Panel.
        if (ShellVm.TabbedSections.Contains(section))
            Surfaces.Tabbed((Panel)_host.Content, section, _nav, s => GoTo(s));
        AddChromeActions();
        // Recorded only after a full build, for the next call's same-screen test.
        _shown = section;
        _shownContent = _host.Content;
        // Restoring after _host.Content is set, since focus is found by walking the new visual
        // tree.
        focus?.RestoreInto(_host.Content as DependencyObject, this);
        button?.RestoreInto(_host.Content as DependencyObject, this);
        grid?.RestoreInto(_host.Content as DependencyObject, this);
    }

    // The count of leases behind, kept until the books change.
    private ((BooksFile, string, DateOnly, long) key, int count)? _behind;

    /// <summary>
    /// The key holds the books, entity, AsOf and ChangeCount, so the count of leases behind is
    /// recomputed only when one of them differs from the last call.
    /// </summary>
    private HomeVm WithLeasesBehind(HomeVm ctx)
    {
        var key = (Books, _entityId, AsOf, Books.ChangeCount);
        var behind = _behind is { } kept && kept.key.Equals(key)
            ? kept.count
            : (_behind = (key, LeaseCatchUpVm.Behind(Books, _entityId, AsOf))).Value.count;
        ctx.LeasesBehind = behind;
        return ctx;
    }

    // A step that names a master opens Master data on that kind.
    internal void OpenStartStep(StartStep step)
    {
        // A half-typed master row is parked before the kind changes, so it is kept rather than
        // dropped.
        if (step.Kind is { } kind)
        {
            ParkMasterEntry();
            MasterData.Selected = kind;
        }
        GoTo(step.Target);
    }

    // The chrome offers a way out of the open books, behind a
    // confirmation.
    private void AddChromeActions()
    {
        // The chrome slot exists only on book screens whose root is a Panel; the start screen and
        // dialogs without books get nothing.
        if (_books is null || _host.Content is not Panel screen)
            return;
        var slot = Surfaces.ChromeActionsOf(screen);
        // Cleared first, so repeated redraws and the Stay button leave exactly one button.
        slot.Children.Clear();

        slot.Children.Add(Surfaces.ActionButton("Open another…", false,
            () => AskBeforeClosing(slot)));
    }

    // Closing the books is asked about first: unposted work on screen would
    // go with them.
    private void AskBeforeClosing(StackPanel slot)
    {
        // The question replaces the button in the same slot; the screen underneath is not rebuilt.
        slot.Children.Clear();
        slot.Children.Add(new TextBlock
        {
            Text = "This will close your company books and take you to the start screen. Continue?",
            FontFamily = Surfaces.Body,
            FontSize = 12,
            Foreground = Surfaces.OnChromeBrush,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
        });
        slot.Children.Add(Surfaces.ActionButton("Close books", true, () =>
        {
            CloseBooks();
            ShowWelcome();
        }));
        // Stay just redraws the single button; nothing is closed.
        var stay = Surfaces.ActionButton("Stay", false, AddChromeActions);
        slot.Children.Add(stay);
        // Focus starts on Stay, so a key press on the prompt keeps the books open.
        stay.Focus();
    }

    // A backup of the open books, made now, into the chosen backup folder.
    private string BackUpNow() =>
        Backups.Create(Books, _passphrase, AppSettings.Load(_settingsPath).Settings.BackupFolder);

    // Changes the books' password; the new one is used from then on, for
    // backups and later changes.
    private SettingsVm.PasswordChanged ChangePassword(string current, string next)
    {
        // BackUpNow runs inside the change while _passphrase still holds the old password.
        var changed = SettingsVm.ChangePasswordSafely(Books, _passphrase, current, next, BackUpNow);
        // Only a non-null result means the password changed; otherwise the old one stays in use.
        if (changed is not null)
            _passphrase = next;
        return changed;
    }

    private BooksFile _books;
    private ReviewQueue _queue;

    /// <summary>
    /// Used both when the window closes and by CloseBooks; with no books open it does nothing.
    /// </summary>
    private void BackUpOpenBooks()
    {
        if (_books is null)
            return;
        // Whether to back up, how many to keep and where all come from settings read at close
        // time.
        var settings = AppSettings.Load(_settingsPath).Settings;
        try
        {
            Backups.OnClose(_books, _passphrase,
                settings.BackupOnClose, settings.BackupRetention, settings.BackupFolder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A backup that cannot be written never stops the books closing.
            Console.WriteLine("Backup on close skipped: " + ex.Message);
        }
    }

    /// <summary>
    /// Only runs for books in a location classified as this machine; null otherwise.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer _heartbeat;

    // Keeps the lock on the open books fresh while they are in a private
    // location. An IO failure on a tick is ignored, so it never closes the
    // application.
    private void StartHeartbeat(BooksFile books)
    {
        // Stopped and dropped first, so books moving from a local to another location leave no
        // timer behind.
        _heartbeat?.Stop();
        _heartbeat = null;
        if (BooksLocations.Classify(books.Path).Kind != LocationKind.ThisPc)
            return;
        _heartbeat = new System.Windows.Threading.DispatcherTimer { Interval = BooksLock.HeartbeatEvery };
        _heartbeat.Tick += delegate
        {
            // Reads _books at tick time, so after CloseBooks nulls it a late tick does nothing.
            try { _books?.HeartbeatLock(); }
            catch (IOException) { }
        };
        _heartbeat.Start();
    }

    // Backs up and releases the books, and forgets everything that was
    // read from them.
    private void CloseBooks()
    {
        // The backup needs the books open, so it comes before Dispose; the timer is stopped before
        // disposing.
        BackUpOpenBooks();
        _heartbeat?.Stop();
        _heartbeat = null;
        _books?.Dispose();
        _books = null;
        _entry = null;
        _leaseEntry = null;
        _chargeCodes = null;
        _masterKept.Clear();
        _masterData = null;
        _masterEntry = null;
        _registerEntry = null;
        _billEntry = null;
        _registerNotice = null;
        _registerKept.Clear();
        _openLeaseId = null;
        _scan = null;
        // The same per-books fields Adopt resets are cleared here, plus the statement, export and
        // queue.
        _banking.Clear();

        _export = null;
        _queue = null;
        // The password is blanked so nothing keeps it once the books are closed.
        _passphrase = "";
        // Puts the navigation model back into its no-books state, limiting the sections reachable.
        _nav.CloseBooks();
    }

    // Where the review queue was opened from; Back returns there. The queue
    // seam calls with no argument and means Home.
    private Section _queueFrom = Section.Home;

    /// <summary>
    /// No origin given means Home, so Back from the queue returns to Home.
    /// </summary>
    private void ShowReviewQueue() => ShowReviewQueueFrom(Section.Home);

    private void ShowReviewQueueFrom(Section from)
    {
        _queueFrom = from;
        ShowReviewQueue(null);
    }

    private object _queueContent;

    /// <summary>
    /// Rebuilt after each action with the message the action left; the origin stays in _queueFrom
    /// so Back keeps working across redraws.
    /// </summary>
    private void ShowReviewQueue(string said)
    {
        var vm = new ReviewQueueVm(Queue, _entityId)
        {
            LastMessage = said,
            From = _queueFrom,
        };
        var ctx = Context();
        ctx.ReviewCount = vm.PendingCount;

        // A button is captured only when the queue itself is on screen, so the next ticked action
        // keeps focus.
        var button = _queueContent is not null && ReferenceEquals(_host.Content, _queueContent)
            ? ButtonFocus.Capture(_host.Content as DependencyObject, this) : null;
        _host.Content = AppSurfaces.ReviewQueue(vm, ctx, _nav, s => GoTo(s),
            () => { vm.AcceptTicked(); ShowReviewQueue(vm.LastMessage); },
            reason => { vm.RejectTicked(reason); ShowReviewQueue(vm.LastMessage); },
            () => { vm.AcceptAll(); ShowReviewQueue(vm.LastMessage); },
            () => GoTo(_queueFrom));
        AddChromeActions();
        _queueContent = _host.Content;
        button?.RestoreInto(_host.Content as DependencyObject, this);
    }

    /// <summary>
    /// Built over the session's statement and the Banking Find box on every draw.
    /// </summary>
    private ReconciliationVm BankingVm()
        => _banking.Build(Books, _entityId, "1200", History(HistoryTab.Banking, Section.Banking));

    // The Banking screen's actions on statements and their accounts.
    private BankingActions BankingActions() => new(
        id => { _banking.ImportBankAccountId = id; GoTo(Section.Banking); },
        id => ShowStatement(id),
        id => { _banking.RequestRemove(id); GoTo(Section.Banking); },
        () => { _banking.ConfirmRemove(Books, _entityId); GoTo(Section.Banking); },
        () => { _banking.CancelRemove(); GoTo(Section.Banking); },
        (id, bank) => { _banking.SetBankAccount(Books, _entityId, id, bank); GoTo(Section.Banking); },
        () => OpenStartStep(new StartStep("", "", Section.MasterData, "", null, MasterKind.BankAccount)));

    // Asks for a statement file once an account to import into is chosen.
    private void ImportStatement()
    {
        // Without a chosen account to import into, the Banking screen is drawn again instead of
        // the file dialog.
        if (!_banking.ReadyToImport(Books, _entityId))
        {
            GoTo(Section.Banking);
            return;
        }
        var dialog = new OpenFileDialog
        {
            Title = "Import a bank statement",
            Filter = "MT940 statement (*.sta;*.txt;*.mt940)|*.sta;*.txt;*.mt940|All files (*.*)|*.*",
        };
        // A cancelled dialog leaves the Banking screen as it is, with no redraw.
        if (dialog.ShowDialog() is not true)
            return;
        LoadStatement(dialog.FileName);
        GoTo(Section.Banking);
    }

    // Returns whether it fully imported.
    internal bool LoadStatement(string path, string bankAccountId = null) =>
        _banking.Load(Books, _entityId, path, bankAccountId);

    /// <summary>
    /// Returns whether the statement was found and shown, and redraws Banking either way.
    /// </summary>
    internal bool ShowStatement(string statementId)
    {
        var has = _banking.Show(Books, _entityId, statementId);
        GoTo(Section.Banking);
        return has;
    }

    internal void RemoveStatement()
    {
        // Does nothing when no statement is shown.
        if (_banking.ShownId is not { } id)
            return;
        // Request and confirm back to back, skipping the confirmation the Banking screen asks for.
        _banking.RequestRemove(id);
        _banking.ConfirmRemove(Books, _entityId);
        GoTo(Section.Banking);
    }

    internal BankingSession Banking => _banking;
    internal string ImportProblem => _banking.Problem;
    internal ReconciliationVm BankingState =>
        _banking.HasStatement ? BankingVm() : null;

    // Export whatever report is on screen. Nothing on the dialog writes a
    // file without being pressed.
    private void ShowExport(string reportName)
    {
        // The dialog for the same report is reused, so its choices survive a redraw; another
        // report gets a new dialog starting in the last folder used.
        _export = _export?.ReportName == reportName
            ? _export
            : new ExportDialogVm(reportName, AsOf, DateFormatNow(),
                FinancialYear.EndMonthOf(Books, _entityId), _exportFolder);
        RenderExport();
    }

    private void RenderExport()
    {
        // Reads _export, so ShowExport or RouteToExportAndRun must have set it first.
        var vm = _export;
        _host.Content = AppSurfaces.ExportDialog(vm.ReportName, Context(), _nav, s => GoTo(s),
            vm,
            () =>
            {
                var browse = new Microsoft.Win32.OpenFolderDialog
                {
                    Title = $"Where should {vm.ReportName} go?",
                    InitialDirectory = Directory.Exists(vm.Folder) ? vm.Folder : SampleBooks.DefaultFolder,
                };
                // A new folder is kept both on the dialog and in _exportFolder, so later reports
                // start there.
                if (browse.ShowDialog() is true)
                {
                    vm.Folder = _exportFolder = browse.FolderName;
                    RenderExport();
                }
            },
            ExportNow, () => { _export = null; GoTo(Section.Reports); },
            OpenExportFolder);
        AddChromeActions();
    }

    private void ExportNow()
    {
        // Only a successful run moves the remembered folder to where the files were written.
        if (_export.Run(Books, _entityId))
            _exportFolder = _export.WrittenFolder;
        RenderExport();
    }

    // Open the folder the last export was written to.
    private void OpenExportFolder()
    {
        var folder = _export?.WrittenFolder;
        if (folder is null || !Directory.Exists(folder))
            return;
        try
        {
            // The folder is quoted so a path with spaces reaches explorer as one argument.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{folder}\"")
            {
                UseShellExecute = true,
            });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Said where the person is looking, not left for them to find.
            _export.Problem = $"The folder could not be opened ({ex.Message}). The files are in {folder}.";
            RenderExport();
        }
    }

    /// <summary>
    /// Opens the export dialog for the report, sets the folder, runs the export and returns the
    /// files written.
    /// </summary>
    internal IReadOnlyList<string> RouteToExportAndRun(string reportName, string folder)
    {
        ShowExport(reportName);
        _export.Folder = folder;
        ExportNow();
        return _export.Written;
    }

    internal ExportDialogVm ExportState => _export;

    /// <summary>
    /// _manualRead records that a lookup was made, so a missing manual, held as null, is not
    /// searched for on every access.
    /// </summary>
    private ManualDoc Manual
    {
        get
        {
            if (_manualRead)
                return _manual;
            _manualRead = true;
            _manual = ManualDoc.Beside(AppContext.BaseDirectory);
            return _manual;
        }
    }

    /// <summary>
    /// Search and chapter changes update the shared help model, clear its notice and redraw;
    /// picking a chapter also empties the query.
    /// </summary>
    private FrameworkElement HelpSurfaceElement(HomeVm ctx) => HelpSurface.Build(
        Manual, _help, ctx, _nav,
        s => GoTo(s),
        q => { _help.Query = q; _help.Notice = null; GoTo(Section.Help); },
        i => { _help.Chapter = i; _help.Query = ""; _help.Notice = null; GoTo(Section.Help); },
        PrintManual, SaveManualCopy);

    /// <summary>
    /// Without a manual there is nothing to print and no redraw.
    /// </summary>
    private void PrintManual()
    {
        if (Manual is not { } doc)
            return;
        _help.Notice = ManualPrint.Print(doc, new AboutVm().Version);
        GoTo(Section.Help);
    }

    private void SaveManualCopy()
    {
        if (Manual is not { } doc)
            return;
        var dialog = new SaveFileDialog
        {
            Title = "Where should the manual go?",
            FileName = "GardeLia-user-manual.pdf",
            DefaultExt = ".pdf",
            Filter = "PDF document (*.pdf)|*.pdf",
            InitialDirectory = SampleBooks.DefaultFolder,
        };
        if (dialog.ShowDialog() is not true)
            return;
        _help.Notice = SaveManualTo(doc, dialog.FileName);
        GoTo(Section.Help);
    }

    /// <summary>
    /// Every failure is turned into the notice text rather than thrown, so the Help screen always
    /// shows a result.
    /// </summary>
    private static string SaveManualTo(ManualDoc doc, string path)
    {
        try
        {
            ManualPdf.Save(doc, path, new AboutVm().Version);
            return "Saved a copy to " + path;
        }
        catch (Exception ex)
        {
            return "The copy could not be saved: " + ex.Message;
        }
    }

    /// <summary>
    /// Shows Help first, saves to the given path without a dialog and returns the notice; the
    /// second GoTo redraws Help with that notice.
    /// </summary>
    internal string RouteToHelpAndSaveCopy(string path)
    {
        GoTo(Section.Help);
        if (Manual is not { } doc)
            return "there is no manual in this build";
        _help.Notice = SaveManualTo(doc, path);
        GoTo(Section.Help);
        return _help.Notice;
    }

    /// <summary>
    /// The first GoTo puts Help on screen; the second rebuilds it with the query, as the same
    /// screen.
    /// </summary>
    internal void RouteToHelpSearch(string query)
    {
        GoTo(Section.Help);
        _help.Query = query;
        _help.Notice = null;
        GoTo(Section.Help);
    }

    internal void RouteToHelpChapter(int index)
    {
        GoTo(Section.Help);
        _help.Chapter = index;
        _help.Query = "";
        GoTo(Section.Help);
    }

    internal ManualDoc ManualState => Manual;

    internal void RouteTo(Section section) => GoTo(section);

    // The same gate the shell's own click handler uses.
    internal bool RouteToSection(Section section)
    {
        // Refused moves return false without drawing; the result is whether Help, Leases or any
        // other target ended up selected.
        if (!_nav.CanNavigateTo(section))
            return false;
        GoTo(section);
        return _nav.Selected == section;
    }

    internal FrameworkElement RoutedContent => _host.Content as FrameworkElement;

    /// <summary>
    /// The title must match a tab of that section; the chosen tab is drawn on the next GoTo.
    /// </summary>
    internal void RouteToTab(Section section, string title)
    {
        _nav.TabOf[section] = title;
        GoTo(section);
    }

    internal string ChosenTab(Section section) => _nav.TabOf.GetValueOrDefault(section);

    internal IReadOnlyList<string> RoutedTabs =>
        _host.Content is not Panel p ? Array.Empty<string>() : Surfaces.TabTitles(p);

    internal void RouteToReviewQueue() => ShowReviewQueue();
    internal void RouteToReviewQueue(Section from) => ShowReviewQueueFrom(from);

    /// <summary>
    /// Removing the tab choice puts Leases on its first tab, where the review of the opened lease
    /// is drawn.
    /// </summary>
    internal void RouteToLease(string leaseId)
    {
        _openLeaseId = leaseId;
        _nav.TabOf.Remove(Section.Leases);
        GoTo(Section.Leases);
    }

    /// <summary>
    /// Opens the charge code in its form and selects the Charge codes tab on Leases.
    /// </summary>
    internal void RouteToChargeCode(string code)
    {
        _chargeCodes ??= NewChargeCodes();
        _chargeCodes.BeginEdit(Books, code);
        _nav.TabOf[Section.Leases] = "Charge codes";
        GoTo(Section.Leases);
    }

    /// <summary>
    /// Replaces any bill being typed with a fresh one and shows its tab.
    /// </summary>
    internal void RouteToNewBill()
    {
        _billEntry = NewBillEntry();
        _nav.TabOf[Section.Purchases] = "Enter a supplier bill";
        GoTo(Section.Purchases);
    }

    internal void CloseBill()
    {
        _billEntry = null;
        GoTo(Section.Purchases);
    }

    internal void RefreshBill()
    {
        _billEntry?.Refresh(Books);
        GoTo(Section.Purchases);
    }

    internal JournalEntryVm LiveEntry => _entry;
    internal PurchaseEntryVm LiveBill => _billEntry;
    internal Section? ShownSection => _shown;
    internal MasterKind? LiveMasterKind => _masterData?.Selected;

    internal MasterEntryVm RouteToNewMasterEntry(MasterKind kind)
    {
        MasterData.Selected = kind;
        _masterEntry = NewMasterEntry();
        GoTo(Section.MasterData);
        return _masterEntry;
    }

    internal void SaveMasterEntryNow() => SaveMasterEntry();

    internal void RouteToWelcome() => ShowWelcome();

    // The application icon. A decode failure falls back to the default
    // icon, which never stops the window opening.
    internal static System.Windows.Media.ImageSource WindowIcon()
    {
        try { return System.Windows.Media.Imaging.BitmapFrame.Create(
            new Uri("pack://application:,,,/GardeLia.ico")); }
        catch (Exception ex) when (ex is IOException or UriFormatException or NotSupportedException or InvalidOperationException) { return null; }
    }

    /// <summary>
    /// Returns TryOpen's result: true also when a screen explaining the refusal was shown.
    /// </summary>
    internal bool OpenBooksFile(string booksPath, string password)
        => TryOpen(booksPath, password, remember: false);

    internal void RouteToPasswordPrompt(string booksPath, string problem)
        => ShowPasswordPrompt(booksPath, problem);

    internal void RouteToWizard() => StartWizard();

    /// <summary>
    /// Advances without checking the result, then redraws the step.
    /// </summary>
    internal void WizardNextStep()
    {
        _wizard?.Next();
        ShowWizard();
    }

    internal FirstRunVm LiveWizard => _wizard;

    // Rebuilds the screen the wizard is on, reading whatever the fields
    // hold now.
    internal void RefreshWizard()
    {
        if (_wizard is not null)
            ShowWizard();
    }

    internal void RouteToExport(string reportName) => ShowExport(reportName);

    internal LeaseEntryVm LiveLeaseEntry => _leaseEntry;
    internal ChargeCodesVm LiveChargeCodes => _chargeCodes;

    internal void RefreshLeases() =>GoTo(Section.Leases);

    // Rebuilding the screen reruns every report on it.
    private void RefreshReports() => GoTo(Section.Reports);

    // The Reports screen's "make this my start screen": takes whatever is
    // typed in the form, pins it, and comes back to Reports.
    private void PinTile()
    {
        if (_pin is not { } p)
            return;
        // A tile the form already refuses is never written; the reason goes on the form.
        if (p.Refusal is { } refusal) { p.Problem = refusal; GoTo(Section.Reports); return; }
        try
        {
            // The id is a new GUID in "N" format, 32 hex digits with no hyphens; the period is
            // stored only for reports that need one, else both ends are null.
            Books.AddDashboardTile(new DashboardTile(
                Guid.NewGuid().ToString("N"), _entityId, p.Name.Trim(), p.Report, p.Figure,
                p.NeedsPeriod ? p.From : null, p.NeedsPeriod ? p.To : null,
                Books.NextDashboardTileSeq(_entityId)));
        }
        catch (PostingException ex) { p.Problem = ex.Message; GoTo(Section.Reports); return; }
        // Cleared only after the tile was added, so a failed pin keeps what was typed.
        _pin.Name = "";
        _pin.FromText = "";
        _pin.ToText = "";
        _pin.Problem = "";
        GoTo(Section.Reports);
    }

    private void UnpinTile(string tileId)
    {
        Books.RemoveDashboardTile(tileId);
        GoTo(Section.Reports);
    }

    // Brings in a statement that is already parsed, without the file
    // dialog.
    internal void AdoptStatement(GardeLia.Banking.BankStatement statement, string label,
        string bankAccountId = null)
        => _banking.Adopt(statement, label,
            bankAccountId ?? Books.GetBankAccountByGl(_entityId, "1100")?.Id);

    // Renders the current screen to a PNG, with no window on screen.
    internal void CaptureTo(string path, int width = 1280, int height = 800)
    {
        // Does nothing unless the host holds a FrameworkElement.
        if (_host.Content is FrameworkElement screen)
            Surfaces.RenderToPng(screen, path, width, height);
    }

    // Choosing a theme repaints the window and rebuilds Settings, where the
    // chooser is.
    internal void ApplyTheme(ThemeChoice choice)
    {
        // The theme is applied to shared brushes, then the window background and chrome, since
        // those were set from the old brushes.
        Surfaces.UseTheme(OsTheme.Resolve(choice));
        Background = Surfaces.PaperBrush;
        OsTheme.ApplyToWindowChrome(this);
        // The Settings rebuild is queued on the dispatcher, so it runs after the current call has
        // returned.
        Dispatcher.BeginInvoke(() => GoTo(Section.Settings));
    }

    private FrameworkElement SettingsSurface(HomeVm ctx)
    {
        var vm = new SettingsVm();
        // Load first: a fresh vm holds the defaults and would otherwise show
        // them as if nothing had been chosen.
        vm.Load(_settingsPath);
        // Entitlement and theme are set for every Settings build; the books state, backup and
        // password actions only when books are open.
        vm.Entitlement = CurrentLicence;
        vm.SystemIsDark = OsTheme.WindowsIsDark;
        vm.ThemeChanged = ApplyTheme;
        if (_books is not null)
            vm.ReadBooksState(Books, _entityId);
        if (_books is not null)
            vm.TakeBackup = BackUpNow;
        if (_books is not null)
            vm.ChangePassword = ChangePassword;
        var surface = AppSurfaces.Settings(vm, ctx, _nav,
            s => GoTo(s), ChooseBackupFolder);
        if (_books is not null)
        {
            // The year-end panel is built by a local function so it can be rebuilt in place.
            var content = Surfaces.ContentOf((Panel)surface);
            UIElement yearClose() => YearCloseSurface.Panel(
                new YearCloseVm(Books, _entityId, AsOf, new DisplayFormat(vm.Settings)));
            var yearEnd = yearClose();
            content.Children.Add(yearEnd);
            // Rebuilds only the year-end panel at its current index; if it is no longer in the
            // content, nothing happens.
            vm.YearEndChanged = () =>
            {
                var at = content.Children.IndexOf(yearEnd);
                if (at < 0) return;
                content.Children.RemoveAt(at);
                yearEnd = yearClose();
                content.Children.Insert(at, yearEnd);
            };
            Surfaces.ContentOf((Panel)surface).Children.Add(
                PeriodCloseSurface.Panel(new PeriodCloseVm(Books, _entityId, AsOf, new DisplayFormat(vm.Settings))));
            // The restore panel checks a backup with the typed password or, when none is typed,
            // the open books' password.
            Surfaces.ContentOf((Panel)surface).Children.Add(BackupRestoreSurface.Panel(
                new BackupRestoreVm(Books.Path, vm.Settings.BackupFolder, new DisplayFormat(vm.Settings),
                    RestoreFromBackup, line => { _restoreNotice = line; GoTo(Section.Settings); },
                    _restoreNotice,
                    (backup, password) => Backups.Opens(backup, password ?? _passphrase))));
            // The restore notice is shown once: cleared after being drawn.
            _restoreNotice = null;
        }
        return surface;
    }

    internal BooksFile OpenBooks => _books;

    // The books as their copy holds them, opened in place of whatever is
    // open now. The file that was open is moved aside, not erased, and the
    // copy is checked against its password before anything is touched.
    private string RestoreFromBackup(string backupPath, string backupPassword)
    {
        var path = Books.Path;
        var words = _passphrase;
        var entityId = _entityId;
        // With no password typed, the backup is assumed to share the open books' password.
        var used = backupPassword ?? words;
        if (!Backups.Opens(backupPath, used))
            throw new BackupPasswordMismatch(backupPath);

        // The open books are released before the restore writes to their path.
        _heartbeat?.Stop();
        _heartbeat = null;
        _books.Dispose();
        _books = null;
        _banking.Clear();
        _export = null;

        string set;
        try
        {
            set = Backups.Restore(backupPath, path, used);
        }
        catch
        {
            // Put the books back the way they were, so a failure never loses
            // them.
            if (!File.Exists(path))
            {
                // The newest moved-aside copy is found by sorting matching
                // "<name>.replaced-*.books" names and taking the last, then moved back to the
                // books path.
                var rested = Directory.GetFiles(Path.GetDirectoryName(Path.GetFullPath(path)) ?? ".",
                        Path.GetFileNameWithoutExtension(path) + ".replaced-*.books")
                    .Order().LastOrDefault();
                if (rested is not null)
                    File.Move(rested, path);
            }
            // The books are reopened with the old password and the same entity, then the failure
            // is passed on to the caller.
            Adopt(BooksFile.Open(path, words), entityId, words);
            throw;
        }

        // A remembered password that no longer opens these books is
        // forgotten.
        var rebooks = BooksFile.Open(path, used);
        // When the backup used another password, the vault entry for this path is forgotten; a
        // failure to forget is ignored.
        if (used != words)
            try { PasswordVault.Forget(path); }
            catch { }
        // The same entity is kept if the restored file has it; otherwise its first entity is
        // opened.
        Adopt(rebooks, rebooks.GetEntities().Any(e => e.Id == entityId)
            ? entityId : rebooks.GetEntities().First().Id, used);
        return set;
    }

    // Post-dated cheques with the action that records a payment, and the
    // clearance of every cheque below them.
    private FrameworkElement PdcRegisterWithPayments(HomeVm ctx)
    {
        // Built over the shared PDC Find box; a pending notice is shown once and cleared.
        var register = SurfaceData.BuildPdcRegister(Books, _entityId, History(HistoryTab.Pdc, Section.PdcRegister));
        register.Notice = _pdcNotice;
        _pdcNotice = null;
        var format = DateFormatNow();
        var screen = AppSurfaces.PdcRegister(register, ctx, _nav, s => GoTo(s),
            (chequeNo, paidOnText) =>
            {
                // Returns the refusal as text for the form to show; null means recorded, after
                // which the screen is rebuilt with the notice.
                if (DateInput.ParseDate(paidOnText, format) is not { } paidOn)
                    return $"\"{paidOnText}\" is not a date. Write it as {format.ToLowerInvariant()}.";
                var outcome = GardeLia.RealEstate.ChequePayments.Record(Books, Queue, _entityId, chequeNo, paidOn);
                if (!outcome.Recorded)
                    return outcome.Message;
                _pdcNotice = outcome.Message;
                GoTo(Section.PdcRegister);
                return null;
            },
            format);
        var clearance = ChequeClearanceVm.Build(Books, _entityId);
        // The clearance panel is added only when there is at least one row.
        if (clearance is { Rows.Count: > 0 })
            Surfaces.ContentOf((Panel)screen).Children.Add(ClearancePanel(clearance));
        return screen;
    }

    /// <summary>
    /// Static: built from the view model alone, so it can be drawn outside the window.
    /// </summary>
    internal static FrameworkElement ClearancePanel(ChequeClearanceVm vm)
    {
        var panel = new StackPanel { Margin = new Thickness(18, 6, 18, 18) };
        panel.Children.Add(Surfaces.Heading("Cheque clearance"));
        panel.Children.Add(Surfaces.Line(
            "Every cheque you have received, with the day it was deposited and the day it cleared or "
            + "bounced. The dates come from the postings that moved each cheque; a bounced cheque is "
            + "tinted.", System.Windows.Media.Colors.Transparent));
        panel.Children.Add(Surfaces.Line(vm.Summary, System.Windows.Media.Colors.Transparent));
        // Each tuple gives a header and the row property shown; NeedsAttention names the row
        // property passed as the grid's last argument.
        panel.Children.Add(Surfaces.Grid(vm.Rows,
            new[]
            {
                ("Cheque", nameof(ClearanceRowVm.ChequeNo), false, false, true),
                ("Lease", nameof(ClearanceRowVm.Lease), false, false, false),
                ("Due", nameof(ClearanceRowVm.Due), false, false, true),
                ("Amount", nameof(ClearanceRowVm.Amount), true, false, true),
                ("State", nameof(ClearanceRowVm.State), false, false, false),
                ("Deposited", nameof(ClearanceRowVm.Deposited), false, false, true),
                ("Cleared or bounced", nameof(ClearanceRowVm.Settled), false, false, false),
                ("Days to clear", nameof(ClearanceRowVm.DaysToClear), true, false, true),
            },
            nameof(ClearanceRowVm.NeedsAttention)));
        return panel;
    }

    // The monthly runs, with the lease catch up below them.
    private FrameworkElement MonthlyRunsScreen(HomeVm ctx)
    {
        // Uses the cached leases-behind count, so reopening Monthly runs does not recount.
        var screen = AppSurfaces.MonthlyRuns(WithLeasesBehind(ctx).LeasesBehind, ctx, _nav, s => GoTo(s));
        var format = DateFormatNow();
        var notice = _catchUpNotice;
        _catchUpNotice = null;
        Surfaces.ContentOf((Panel)screen).Children.Add(
            LeaseSurfaces.CatchUpPanel(AsOf.ToString(format, System.Globalization.CultureInfo.InvariantCulture),
                format,
                text => LeaseCatchUpVm.Describe(Books, _entityId, text, format, AsOf),
                text =>
                {
                    // Run returns whether anything posted and one line; a refusal line goes back
                    // to the panel, a success becomes the notice on the rebuilt screen.
                    var (posted, line) = LeaseCatchUpVm.Run(Books, Queue, _entityId, text, format, AsOf);
                    if (!posted)
                        return line;
                    _catchUpNotice = line;
                    GoTo(Section.MonthlyRuns);
                    return null;
                }, notice, () => ShowReviewQueueFrom(Section.MonthlyRuns)));
        return screen;
    }

    private FrameworkElement LeasesWithPanels(HomeVm ctx)
    {
        // Opening a lease from the list also drops the chosen tab, so its review shows on the
        // first tab.
        var screen = AppSurfaces.Leases(
            SurfaceData.BuildLeases(Books, _entityId, History(HistoryTab.Leases, Section.Leases)), ctx, _nav,
            s => GoTo(s),
            id => { _openLeaseId = id; _nav.TabOf.Remove(Section.Leases); GoTo(Section.Leases); },
            _openLeaseId);
        var root = Surfaces.ContentOf((Panel)screen);
        // The banner is drawn once and cleared; inserted at the top so it comes before the list.
        if (_leaseSaveBanner is { } saved)
        {
            _leaseSaveBanner = null;
            // The banner is the first thing said once the entry form has
            // closed behind it.
            root.Children.Insert(0, LeaseSurfaces.SaveBanner(saved.done, saved.text));
        }
        if (_openLeaseId is not null)
        {
            // A lease that no longer builds a review is skipped, and the review pane stays as it
            // was.
            var review = LeaseReviewVm.Build(Books, _entityId, _openLeaseId);
            if (review is not null)
                root.Children.Add(_reviewPane = LeaseSurfaces.ReviewPane(review,
                    () => { _openLeaseId = null; GoTo(Section.Leases); }));
        }
        // Termination, amendment and catch-up are drawn only once the entity has at least one
        // lease.
        if (Books.GetLeases(_entityId).Count > 0)
        {
            // Ending and amending stay under the list, on the first tab: the catch-up panel below
            // opens a tab of its own.
            var changes = new StackPanel { Margin = new Thickness(18, 0, 18, 18) };
            Registers(Section.Leases).Draw(changes, RegisterForm.Termination, RegisterForm.Amendment);
            root.Children.Add(changes);
            var format = DateFormatNow();
            var notice = _catchUpNotice;
            _catchUpNotice = null;
            root.Children.Add(LeaseSurfaces.CatchUpPanel(AsOf.ToString(format, System.Globalization.CultureInfo.InvariantCulture),
                format,
                text => LeaseCatchUpVm.Describe(Books, _entityId, text, format, AsOf),
                text =>
                {
                    var (posted, line) = LeaseCatchUpVm.Run(Books, Queue, _entityId, text, format, AsOf);
                    if (!posted)
                        return line;
                    _catchUpNotice = line;
                    GoTo(Section.Leases);
                    return null;
                }, notice, () => ShowReviewQueueFrom(Section.Leases)));
        }
        _leaseEntry ??= NewLeaseEntry();
        // When properties or charge codes changed since the form was made, it is rebuilt over the
        // new lists with what was typed carried over.
        if (_leaseEntry.ListsAreStale(
                Books.GetProperties(_entityId), Books.GetChargeCodes(_entityId)))
            _leaseEntry = CarryOver(_leaseEntry);
        var lookups = new Lookups(Books, _entityId);
        root.Children.Add(LeaseSurfaces.EntryPanel(_leaseEntry, SaveLease,
            () =>
            {
                // After a save: the new lease is opened for review, the banner names it, and a
                // fresh form keeps the save's notice.
                _openLeaseId = _leaseEntry.Build()?.Id;
                var note = _leaseEntry.Notice;
                _leaseSaveBanner = (true, note ?? $"Lease {_openLeaseId} saved.");
                _leaseEntry = NewLeaseEntry();
                _leaseEntry.Notice = note;
                _nav.TabOf.Remove(Section.Leases);
                GoTo(Section.Leases);
            }, lookups));
        // Charge code deletes and saves rebuild the lease form over the changed list through
        // RefreshLeasePanels.
        _chargeCodes ??= NewChargeCodes();
        root.Children.Add(LeaseSurfaces.ChargeCodePanel(_chargeCodes,
            code => { _chargeCodes.BeginEdit(Books, code); GoTo(Section.Leases); },
            () => { _chargeCodes.BeginNew(); GoTo(Section.Leases); },
            code => { _chargeCodes.Delete(Books, code); RefreshLeasePanels(); },
            () => { var saved = _chargeCodes.Save(Books); RefreshLeasePanels(); return saved; },
            () => { _chargeCodes.Cancel(); GoTo(Section.Leases); },
            _chargeCodes.Problems(Books), _chargeCodes.Warnings(), () => { }, lookups));
        return screen;
    }

    // On a refusal the features entered are kept and the reason is put over
    // the form, so nothing has to be copied over again.
    private bool SaveLease()
    {
        if (_leaseEntry.Save(Books, Queue, AsOf))
            return true;
        // The refusal travels into the banner the rebuilt screen puts above
        // the form; the tab label still names what was attempted.
        _leaseSaveBanner = (false, LeaseEntryVm.RefusalBanner(_leaseEntry.SaveError));
        // Keeps the New lease tab selected so the person lands back on the form.
        _nav.TabOf[Section.Leases] = "New lease";
        GoTo(Section.Leases);
        return false;
    }

    // After a charge code is edited or deleted, the lease entry is rebuilt
    // over the current lists, keeping what has been typed.
    private void RefreshLeasePanels()
    {
        // With no lease form yet, only the screen is redrawn.
        if (_leaseEntry is not null)
            _leaseEntry = CarryOver(_leaseEntry);
        GoTo(Section.Leases);
    }

    /// <summary>
    /// Reads settings once but formats the date through a new DisplayFormat for each use.
    /// </summary>
    private LeaseEntryVm NewLeaseEntry()
    {
        var settings = AppSettings.Load(_settingsPath).Settings;
        return new LeaseEntryVm(_entityId, Books.GetProperties(_entityId), Books.GetChargeCodes(_entityId),
            Books.GetLeases(_entityId).Select(l => l.Id).ToList(), new DisplayFormat(settings).DateFormat,
            LeaseEntryVm.RateFrom(Books, _entityId))
        {
            // Read when it is needed, so buying a licence unlocks the screen
            // already shown, without restarting.
            Licence = () => CurrentLicence,
            Today = () => AsOf,
            // Only an entity with jurisdiction UAE carries an emirate.
            EmirateRequired = Kernel.EntityJurisdiction.IsUae(Books, _entityId),
            StartDateText = AsOf.ToString(new DisplayFormat(settings).DateFormat, System.Globalization.CultureInfo.InvariantCulture),
        };
    }

    // A fresh lease entry over the current lists, holding what was typed
    // into the old one.
    private LeaseEntryVm CarryOver(LeaseEntryVm old)
    {
        var fresh = NewLeaseEntry();
        fresh.LeaseId = old.LeaseId;
        fresh.PropertyId = old.PropertyId;
        fresh.TenantName = old.TenantName;
        fresh.LeaseType = old.LeaseType;

        fresh.StartDateText = old.StartDateText;
        fresh.EndDateText = old.EndDateText;
        fresh.PredecessorLeaseId = old.PredecessorLeaseId;

        // Cleared first, so the fresh form's own payment rows are replaced, not added to.
        fresh.Payments.Clear();
        foreach (var p in old.Payments)
            fresh.Payments.Add(p);
        return fresh;
    }

    // A fresh set of charge codes, read over the entity's current list.
    private ChargeCodesVm NewChargeCodes()
    {
        var codes = new ChargeCodesVm(_entityId, Books.GetAccounts(_entityId))
            { ArabicNames = EntityJurisdiction.IsArabicSpeaking(Books, _entityId) };
        codes.Load(Books);
        return codes;
    }

    private PurchaseEntryVm _billEntry;

    /// <summary>
    /// A bill form dated today in the user's format for both invoice and posting date; the account
    /// codes are passed as they stand.
    /// </summary>
    private PurchaseEntryVm NewBillEntry()
    {
        var format = new DisplayFormat(AppSettings.Load(_settingsPath).Settings).DateFormat;
        var asOf   = AsOf.ToString(format, System.Globalization.CultureInfo.InvariantCulture);
        var vm = new PurchaseEntryVm(
            _entityId,
            Books.GetAccounts(_entityId),
            Books.GetProperties(_entityId).Select(p => p.Id).ToList(),
            "2100", "2310", "2300")
        {
            DateFormat     = format,
            InvoiceDateText = asOf,
            PostOnText     = asOf,
            RateOptions    = PurchaseEntryVm.RateChoices(Books, _entityId),
        };
        // Refreshed once over the books before the form is first drawn.
        vm.Refresh(Books);
        return vm;
    }

    // The bills on record, with the form that enters a supplier bill.
    private FrameworkElement PurchasesScreen(HomeVm ctx)
    {
        return AppSurfaces.Purchases(
            SurfaceData.BuildPurchases(Books, _entityId, "2100",
            History(HistoryTab.Purchases, Section.Purchases)), ctx, _nav, s => GoTo(s),
            _billEntry,
            () => { _billEntry = NewBillEntry(); _nav.TabOf[Section.Purchases] = "Enter a supplier bill"; GoTo(Section.Purchases); },
            () => { _billEntry?.Refresh(Books); GoTo(Section.Purchases); },
            () => { _billEntry?.AddLine(); _billEntry?.Refresh(Books); GoTo(Section.Purchases); },
            i => { _billEntry?.RemoveLine(i); _billEntry?.Refresh(Books); GoTo(Section.Purchases); },
            PostBill,
            () => { _billEntry = null; GoTo(Section.Purchases); },
            new Lookups(Books, _entityId));
    }

    // Posting leaves the bill form open and ready for the next one.
    private void PostBill()
    {
        // Post returning null means refused: the form stays with its errors; otherwise the next
        // bill starts in the same form.
        if (_billEntry is null)
            return;
        if (_billEntry.Post(Books) is null)
        {
            GoTo(Section.Purchases);
            return;
        }
        _billEntry.StartNext();
        _billEntry.Refresh(Books);
        GoTo(Section.Purchases);
    }

    private MasterDataVm _masterData;

    /// <summary>
    /// Created on first use over the open books and kept until Adopt or CloseBooks clears it.
    /// </summary>
    private MasterDataVm MasterData
    {
        get
        {
            _masterData ??= new MasterDataVm(Books, _entityId)
            {
                DateFormat = new DisplayFormat(AppSettings.Load(_settingsPath).Settings).DateFormat,
            };
            return _masterData;
        }
    }

    // ---- registers ------------------------------------------------------
    private RegisterEntryVm _registerEntry;
    private (RegisterForm form, string text)? _registerNotice;

    // The register strip resolved against the open books, drawn on the
    // given section.
    private RegisterHost Registers(Section section) => new(_registerEntry, _registerNotice?.text,
        form =>
        {
            _registerNotice = null;
            _registerEntry = _registerKept.Remove(form, out var kept)
                ? kept
                : new RegisterEntryVm(form, Books, _entityId, AsOf, DateFormatNow());
            GoTo(section);
        },
        () =>
        {
            if (_registerEntry is null) return;
            // A non-null result becomes the notice on the form's strip, closes the form and drops
            // the cached leases-behind count.
            var problem = _registerEntry.Save(Queue);
            if (problem is not null)
            {
                _registerNotice = (_registerEntry.Form, problem);
                _registerEntry = null;
                _behind = null;
            }
            GoTo(section);
        },
        () =>
        {
            // Only a form with something typed in it is kept.
            var entry = _registerEntry;
            if (entry is { Typed: true })
            {
                _registerKept[entry.Form] = entry;
                _registerNotice = (entry.Form, RegisterEntryVm.KeptNote(RegisterEntrySurface.OpenLabel(entry.Form)));
            }
            _registerEntry = null;
            GoTo(section);
        })
    { LastForm = _registerNotice?.form ?? 0 };

    // The allocation register, below the reconciliation.
    private FrameworkElement WithAllocation(FrameworkElement root)
    {
        // The allocation form goes in its own padded panel at the end of the Banking content.
        var body = new StackPanel { Margin = new Thickness(18, 0, 18, 18) };
        Surfaces.ContentOf((Panel)root).Children.Add(body);
        Registers(Section.Banking).Draw(body, RegisterForm.Allocation);
        return root;
    }

    private ContractScanVm _scan;

    /// <summary>
    /// Made on first use and kept until the books change; the licence is read when needed, so
    /// unlocking takes effect on this screen.
    /// </summary>
    private ContractScanVm Scan => _scan ??= new ContractScanVm(
        Books, _entityId, AsOf, () => ContractSource(), DateFormatNow())
        { Licence = () => CurrentLicence };

    private FrameworkElement ContractScanScreen(HomeVm ctx) =>
        ContractScanSurface.Build(Scan, ctx, _nav,
            s => GoTo(s), ChooseContract,
            id => { Scan.ChooseProperty(id); GoTo(Section.ContractScan); },
            id => { Scan.SetLeaseId(id); GoTo(Section.ContractScan); },
            () => ConfirmContract(),
            () => { Scan.StartAgain(); GoTo(Section.ContractScan); },
            UseSampleContract);

    private void ChooseContract()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose a contract PDF",
            Filter = "Contract (*.pdf)|*.pdf",
        };
        if (dialog.ShowDialog() is not true)
            return;
        // A cancelled dialog leaves the scan as it was, with no redraw.
        ScanContract(dialog.FileName);
    }

    internal void ScanContract(string path)
    {
        Scan.Read(path);
        GoTo(Section.ContractScan);
    }

    internal void UseSampleContract()
    {
        Scan.UseSample();
        GoTo(Section.ContractScan);
    }

    // Confirming a contract records it; the count of leases behind is then
    // read again.
    internal string ConfirmContract()
    {
        // A non-null result means the contract was recorded, so the cached leases-behind count is
        // dropped.
        var income = Scan.Confirm(Queue);
        if (income is not null)
            _behind = null;
        GoTo(Section.ContractScan);
        return income;
    }

    internal ContractScanVm ScanModel => Scan;

    // ---- master data ----------------------------------------------------

    // The master row being typed, or null.
    private MasterEntryVm _masterEntry;

    // Null to start a new row.
    private MasterEntryVm ReopenMaster(string key)
        => _masterKept.Remove((MasterData.Selected, key ?? ""), out var kept) ? kept : null;

    /// <summary>
    /// A row with anything typed is kept under its kind and key and noted on the screen; an
    /// untouched row is just dropped.
    /// </summary>
    private void ParkMasterEntry()
    {
        if (_masterEntry is { Typed: true } partial)
        {
            _masterKept[(partial.Kind, partial.EditingKey ?? "")] = partial;
            MasterData.Note(partial.KeptNote);
        }
        _masterEntry = null;
    }

    private MasterEntryVm NewMasterEntry()
        => new(MasterData.Selected, _entityId);

    /// <summary>
    /// Picking another kind drops the open row without parking it; deleting a record also drops any
    /// kept row under that key.
    /// </summary>
    private FrameworkElement MasterDataScreen(HomeVm ctx) => MasterDataSurface.Build(
        MasterData, ctx, _nav,
        s => GoTo(s),
        k => { MasterData.Selected = k; _masterEntry = null; GoTo(Section.MasterData); },
        key => { MasterData.ToggleBlock(key); GoTo(Section.MasterData); },
        key => { MasterData.Delete(key); _masterKept.Remove((MasterData.Selected, key)); GoTo(Section.MasterData); },
        EditMasterRecord,
        DownloadMasterTemplate,
        UploadMasterData,
        () => { _masterEntry = ReopenMaster(null) ?? NewMasterEntry(); GoTo(Section.MasterData); },
        _masterEntry, SaveMasterEntry,
        () => { ParkMasterEntry(); GoTo(Section.MasterData); },
        new Lookups(Books, _entityId));

    // Opens the form over a record exactly as it is in the books. A record
    // no longer in the books is named rather than recreated.
    private void EditMasterRecord(string key)
    {
        // The record is read fresh from the books each time, so the form starts from stored
        // values, unless a kept row for that key exists.
        var record = MasterEdits.Current(Books, MasterData.Selected, _entityId, key);
        if (record is null)
        {
            MasterData.Note($"{MasterRegister.Label(MasterData.Selected)} {key} is no longer in these books.");
            GoTo(Section.MasterData);
            return;
        }
        _masterEntry = ReopenMaster(key) ?? MasterEntryVm.ForEdit(
            MasterData.Selected, _entityId, key, record);
        GoTo(Section.MasterData);
    }

    private void SaveMasterEntry()
    {
        if (_masterEntry is null)
            return;
        // Save returns the message for a saved record or null for a refusal.
        var saved = _masterEntry.Save(Books);
        if (saved is null)
            // Stays open: the screen repaints over the refusal.
            GoTo(Section.MasterData);
        else
        {
            _masterEntry = null;
            MasterData.Note(saved);
            GoTo(Section.MasterData);
        }
    }

    private void DownloadMasterTemplate()
    {
        var kind = MasterData.Selected;
        // The file name is built from the kind's enum name in lower case.
        var save = new SaveFileDialog
        {
            Title = "Save the " + MasterRegister.Label(kind).ToLowerInvariant() + " template",
            FileName = $"gardelia-{kind.ToString().ToLowerInvariant()}-template.csv",
            Filter = "Comma-separated values (*.csv)|*.csv",
        };
        if (save.ShowDialog() is not true)
            return; // cancelled: no question about a file that was not chosen
        MasterData.SaveTemplate(save.FileName);
        GoTo(Section.MasterData);
    }

    private void UploadMasterData()
    {
        var open = new OpenFileDialog
        {
            Title = "Upload " + MasterRegister.Label(MasterData.Selected).ToLowerInvariant() + " records",
            Filter = "Comma-separated values (*.csv)|*.csv|All files (*.*)|*.*",
        };
        // The import runs only on a chosen file.
        if (open.ShowDialog() is not true)
            return; // cancelled: nothing is proposed or refused
        MasterData.Import(open.FileName);
        GoTo(Section.MasterData);
    }

    /// <summary>
    /// Made the first time Reports is drawn and kept, so typed pin values survive redraws.
    /// </summary>
    private TilePinVm _pin;

    private string _restoreNotice;
    private string _pdcNotice;
    private string _catchUpNotice;
    private (bool done, string text)? _leaseSaveBanner;

    private JournalEntryVm _entry;

    private string _reverseMessage;

    // The journals in the file, with a reversal on each and the form that
    // enters a new journal below them.
    private FrameworkElement JournalsWithEntry(HomeVm ctx)
    {
        // A reversal returns the refusal text for the row, or null after posting REV-<doc> dated
        // AsOf: reversing "J-7" posts "REV-J-7".
        var screen = AppSurfaces.Journals(
        SurfaceData.BuildJournals(Books, _entityId, History(HistoryTab.Journals, Section.Journals)), ctx, _nav, s => GoTo(s),
        (row, reason) =>
        {
            var refused = JournalReversal.Reverse(Books, row, AsOf, reason);
            if (refused is not null)
                return refused;
            _reverseMessage = $"{row.Doc} reversed by REV-{row.Doc}, dated {AsOf.ToString(DateFormatNow(), System.Globalization.CultureInfo.InvariantCulture)}.";
            GoTo(Section.Journals);
            return null;
        },
        AsOf.ToString(DateFormatNow(), System.Globalization.CultureInfo.InvariantCulture),
        _reverseMessage);
        _reverseMessage = null;
        // The entry's account and property lists are refreshed on every draw, so changes in master
        // data reach a journal already being typed.
        Entry.UseLists(Books.GetAccounts(_entityId),
            Books.GetProperties(_entityId).Select(p => p.Id).ToList());
        Surfaces.ContentOf((Panel)screen).Children.Add(EntryPanel());
        return screen;
    }

    // The form for a new journal: its header, the grid of lines, the
    // totals, and the actions. The keys on the grid move the cursor the way
    // the hint line above it says.
    private FrameworkElement EntryPanel()
    {
        var panel = new StackPanel { Margin = new Thickness(18, 0, 18, 18) };
        panel.Children.Add(Surfaces.TabHeading("New journal"));
        panel.Children.Add(Surfaces.Line("Tab moves across, Enter starts the next line, F9 fills the balancing amount, Escape clears the line, Ctrl+Tab leaves the lines, Ctrl+Enter posts.", System.Windows.Media.Colors.Transparent));
        var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        var lookups = new Lookups(Books, _entityId);
        // A fixed day in the current format as a hint: with "dd/MM/yyyy" it reads "31/03/2025".
        var example = new DateOnly(2025, 3, 31).ToString(Entry.DateFormat, System.Globalization.CultureInfo.InvariantCulture);
        header.Children.Add(Field("Date (" + Entry.DateFormat.ToLowerInvariant() + ")", "PostingDateText", 130,
            box => Pickers.DateBox(box, () => Entry.DateFormat), "e.g. " + example));
        header.Children.Add(IssuedField("Document", Entry.DocNo, 150, "Numbered for you, in order."));
        header.Children.Add(Field("Description", "Description", 320, null, "What the entry is for, e.g. Opening balances"));
        header.Children.Add(Field("Counterparty", "Counterparty", 220,
            box => Pickers.TypeAhead(box, lookups.Counterparties, false), "Optional: the customer or supplier."));
        // Every header field binds to the entry through this one data context.
        header.DataContext = Entry;
        panel.Children.Add(header);
        panel.Children.Add(new TextBlock
        {
            Text = "Each line: an account (type its code or name), the property it belongs to, and a debit or a credit, e.g. account 1100 (bank), a property from the list, debit 8,400.00. Amounts are shown grouped, with two decimals, once you leave the cell.",
            FontFamily = Surfaces.Body,
            FontSize = 11,
            Foreground = Surfaces.InkSoftBrush,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 720,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 4),
        });

        var grid = BuildEntryGrid();
        // Only the first two columns, Account and Property, get the type-ahead list while editing.
        grid.PreparingCellForEdit += (_, e) =>
        {
            if (e.EditingElement is not TextBox box)
                return;
            if (e.Column == grid.Columns[0])
                Pickers.TypeAheadInCell(box, lookups.Accounts, true);
            else if (e.Column == grid.Columns[1])
                Pickers.TypeAheadInCell(box, lookups.Properties, true);
        };
        panel.Children.Add(grid);

        var totals = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        var drText = Surfaces.Pair("Debits", Entry.TotalDebitText);
        var crText = Surfaces.Pair("Credits", Entry.TotalCreditText);
        var diffText = Surfaces.Pair("Difference", Entry.DifferenceText);
        totals.Children.Add(drText);
        totals.Children.Add(crText);
        totals.Children.Add(diffText);
        panel.Children.Add(totals);
        var status = Surfaces.Line("", System.Windows.Media.Colors.Transparent);
        panel.Children.Add(status);

        // Declared null and filled further down; Refresh reads it, so no Refresh may run before
        // the Post button is made.
        Button post = null;
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };

        // Pushes a cell still being edited into the line before any action reads the lines.
        void CommitRow() => grid.CommitEdit(DataGridEditingUnit.Row, true);

        // The totals, the status line and whether Post can be pressed.
        void Refresh()
        {
            ((TextBlock)drText.Children[1]).Text = Entry.TotalDebitText;
            ((TextBlock)crText.Children[1]).Text = Entry.TotalCreditText;
            ((TextBlock)diffText.Children[1]).Text = Entry.DifferenceText;
            // Status order: a post error first; then, on an untouched form, its notice or the
            // starting prompt; then the first problem or ready.
            var problems = Entry.Problems();
            status.Text = Entry.PostError
                ?? (Entry.IsUntouched
                    ? Entry.Notice ?? "Type a description and at least two lines, then post."
                    : problems.Count == 0 ? "Ready to post (Ctrl+Enter)." : problems[0].Message);
            // An untouched form is never shown in error colours, even when it has problems.
            var wrong = Entry.PostError is not null || problems.Count != 0 && !Entry.IsUntouched;
            status.Background = System.Windows.Media.Brushes.Transparent;
            status.Foreground = wrong ? Surfaces.EndpaperBrush : Surfaces.InkBrush;
            status.FontFamily = wrong ? Surfaces.BodySemiBold : Surfaces.Body;
            // Post can be pressed only with no problems, touched or not.
            post.IsEnabled = problems.Count == 0;
        }

        void PostEntry()
        {
            CommitRow();
            var entry = Entry;
            // A posted journal is replaced by a fresh form carrying the confirmation as its
            // notice; a refused one stays with its error.
            if (entry.Post(Books) is not null)
            {
                _entry = NewEntry();
                _entry.Notice = entry.Confirmation;
                GoTo(Section.Journals);
                return;
            }
            Refresh();
        }

        void AddLine()
        {
            CommitRow();
            Entry.AddBlankLine();
            GoTo(Section.Journals);
        }

        void Clear()
        {
            _entry = NewEntry();
            GoTo(Section.Journals);
        }

        void DownloadTemplate()
        {
            var path = ChooseTemplateSave("Save the journal template", "gardelia-journal-template.xlsx");
            if (path is null)
                return;
            CommitRow();
            Entry.SaveTemplate(path);
            GoTo(Section.Journals);
        }

        void ImportLines()
        {
            CommitRow();
            var path = ChooseSpreadsheet("Import a journal");
            if (path is null)
                return;
            // A non-null result means the spreadsheet's lines went to the review queue as one
            // journal; the form is then reset with that result as notice.
            var imported = Entry.Import(path, Books, Queue);
            if (imported is not null)
            {
                _entry = NewEntry();
                _entry.Notice = imported;
            }
            GoTo(Section.Journals);
        }

        // Out of the lines: forward to the first action that can be
        // pressed, back to the last header field that can be typed in.
        void LeaveLines(bool back)
        {
            // Backwards: the last header box that can be typed in; forwards: the first enabled
            // action button.
            UIElement target = back
                ? TextBoxesIn(header).LastOrDefault(b => b.IsEnabled && !b.IsReadOnly)
                : actions.Children.OfType<System.Windows.Controls.Primitives.ButtonBase>().FirstOrDefault(b => b.IsEnabled);
            target?.Focus();
        }

        post = Surfaces.ActionButton("Post", true, PostEntry);
        actions.Children.Add(Surfaces.ActionButton("Add a line", false, AddLine));
        actions.Children.Add(post);
        actions.Children.Add(Surfaces.ActionButton("Clear", false, Clear));
        actions.Children.Add(Surfaces.ActionButton("Download template", false, DownloadTemplate));
        actions.Children.Add(Surfaces.ActionButton("Import from spreadsheet", false, ImportLines));
        panel.Children.Add(actions);
        panel.Children.Add(Surfaces.Hint("Many lines? Download the template, fill it in a spreadsheet and import it: its lines become one journal, with the date, description and counterparty above, in the review queue.", 720));

        // The first handler shapes Debit or Credit text in the box before it is committed; others
        // pass through.
        grid.CellEditEnding += (_, e) =>
        {
            if (e.EditAction == DataGridEditAction.Commit && e.EditingElement is TextBox box
                && e.Column.Header is "Debit" or "Credit")
                box.Text = JournalEntryVm.ShapeAmount(box.Text);
        };
        // Deferred so the commit has reached the line before the account is resolved, amounts
        // shaped and totals refreshed.
        grid.CellEditEnding += (_, e) => Dispatcher.BeginInvoke(() =>
        {
            Entry.ResolveAccount(Entry.CursorRow);
            if (e.Row.Item is JournalLineEntryVm line)
                Entry.ShapeAmounts(Entry.Lines.IndexOf(line));
            Refresh();
        });
        // Ctrl+Enter posts from anywhere in the panel, not only the grid.
        panel.InputBindings.Add(new KeyBinding(new Invoke(PostEntry), Key.Enter, ModifierKeys.Control));
        grid.PreviewKeyDown += (_, e) =>
        {
            // While a type-ahead list is open, Escape only closes it; Tab and Enter take the
            // highlighted item, then go on to their normal handling below.
            if (Keyboard.FocusedElement is TextBox box && Pickers.IsListOpen(box))
            {
                if (e.Key == Key.Escape)
                {
                    Pickers.CloseList(box);
                    e.Handled = true;
                    return;
                }
                if (e.Key is Key.Tab or Key.Enter)
                    Pickers.AcceptHighlighted(box);
            }
            // Ctrl+Tab leaves the lines, forwards, or backwards with Shift as well.
            if (e.Key == Key.Tab && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                CommitRow();
                LeaveLines((Keyboard.Modifiers & ModifierKeys.Shift) != 0);
                e.Handled = true;
                return;
            }
            switch (e.Key)
            {
                case Key.Tab:
                    CommitRow();
                    if (Keyboard.Modifiers == ModifierKeys.Shift)
                    {
                        // When MovePrevious leaves the cursor where it was, it is at the first
                        // cell, so Shift+Tab leaves the grid for the header.
                        var was = (Entry.CursorRow, Entry.CursorColumn);
                        Entry.MovePrevious();
                        if (was == (Entry.CursorRow, Entry.CursorColumn))
                            LeaveLines(true);
                        else
                            FocusCursor(grid);
                    }
                    else
                    {
                        Entry.MoveNext();
                        FocusCursor(grid);
                    }
                    e.Handled = true;
                    return;
                // Enter commits the line; the entry decides where the cursor goes next.
                case Key.Enter:
                    CommitRow();
                    Entry.CommitLine();
                    FocusCursor(grid);
                    e.Handled = true;
                    return;
                // F9 and Escape change line values through the entry; Items.Refresh redraws the
                // rows before the cursor is focused.
                case Key.F9:
                    CommitRow();
                    Entry.BalanceCurrentLine();
                    grid.Items.Refresh();
                    FocusCursor(grid);
                    Refresh();
                    e.Handled = true;
                    return;
                case Key.Escape:
                    CommitRow();
                    Entry.ClearOrRemoveCurrentLine();
                    grid.Items.Refresh();
                    FocusCursor(grid);
                    Refresh();
                    e.Handled = true;
                    return;
            }
        };
        // Any header edit clears a stale post error and refreshes the status.
        WatchEntryHeader(Entry, () =>
        {
            Entry.PostError = null;
            Refresh();
        });
        Refresh();
        return panel;
    }

    /// <summary>
    /// One column per EntryColumns entry, in that order, so column indexes match its Cell values.
    /// </summary>
    private DataGrid BuildEntryGrid()
    {
        var grid = new DataGrid
        {
            ItemsSource = Entry.Lines,
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            IsReadOnly = false,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            Background = Surfaces.CardBrush,
            RowHeight = 32,
            FontFamily = Surfaces.Body,
            FontSize = 12,
            SelectionUnit = DataGridSelectionUnit.Cell,
            MaxHeight = Surfaces.GridHeightFor(8),
            BorderBrush = Surfaces.RuleBrush,
        };
        Surfaces.PaintGrid(grid, true, true);
        foreach (var (header, path, _, number) in EntryColumns)
        {
            var column = new DataGridTextColumn
            {
                Header = header,
                Binding = new Binding(path) { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus },
                HeaderStyle = Surfaces.GridHeaderStyle(number),
                EditingElementStyle = Surfaces.GridEditingStyle(number),
            };
            var style = new Style(typeof(TextBlock));
            style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(6, 0, 6, 0)));
            style.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
            style.Setters.Add(new Setter(TextBlock.ForegroundProperty, Surfaces.InkBrush));
            if (number)
            {
                style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
                style.Setters.Add(new Setter(System.Windows.Documents.TextElement.FontFamilyProperty, Surfaces.Figures));
            }
            column.ElementStyle = style;
            // Description is 320 wide, the other four 130, so the grid is 4 × 130 + 320 + 2 = 842
            // wide.
            column.Width = header == "Description" ? 320d : 130d;
            grid.Columns.Add(column);
        }
        grid.HorizontalAlignment = HorizontalAlignment.Left;
        grid.Width = grid.Columns.Sum(c => c.Width.Value) + 2;
        ScrollViewer.SetHorizontalScrollBarVisibility(grid, ScrollBarVisibility.Disabled);
        // A click on a cell moves the entry's cursor there, mapping the column index through
        // EntryColumns.
        SpreadsheetGrid.Attach(grid, (row, col) =>
        {
            Entry.CursorRow = row;
            Entry.CursorColumn = EntryColumns[col].Cell;
            FocusCursor(grid);
        });
        return grid;
    }

    // Puts the grid's editing cell where the entry's cursor is.
    private void FocusCursor(DataGrid grid)
    {
        // A line just added may not be in the grid's items yet; a refresh picks it up, and a
        // cursor still beyond the rows is left alone.
        if (Entry.CursorRow >= grid.Items.Count)
            grid.Items.Refresh();
        if (Entry.CursorRow >= grid.Items.Count)
            return;
        // Assumes the grid columns are in EntryColumns order, as BuildEntryGrid makes them.
        var column = Array.FindIndex(EntryColumns, c => c.Cell == Entry.CursorColumn);
        grid.CurrentCell = new DataGridCellInfo(grid.Items[Entry.CursorRow], grid.Columns[column]);
        grid.ScrollIntoView(grid.Items[Entry.CursorRow], grid.Columns[column]);
        // Opens the cell for editing, so typing goes straight into it.
        grid.BeginEdit();
    }

    // A value the books issue, shown where a field would be.
    private static StackPanel IssuedField(string label, string value, double width, string hint = null)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
        panel.Children.Add(new TextBlock
        {
            Text = label,
            FontFamily = Surfaces.Body,
            FontSize = 11,
            Foreground = Surfaces.InkSoftBrush,
        });
        panel.Children.Add(new TextBlock
        {
            Text = value,
            FontFamily = Surfaces.Figures,
            FontSize = 12.5,
            Foreground = Surfaces.InkBrush,
            Margin = new Thickness(0, 8, 0, 0),
            Width = width,
        });
        if (hint is not null)
            panel.Children.Add(Hint(hint, width, 6));
        return panel;
    }

    private static TextBlock Hint(string text, double width, double top = 3) => new()
    {
        Text = text,
        FontFamily = Surfaces.Body,
        FontSize = 10.5,
        Foreground = Surfaces.InkSoftBrush,
        Width = width,
        TextTrimming = TextTrimming.CharacterEllipsis,
        Margin = new Thickness(0, top, 0, 0),
    };

    // A labelled text box bound to the given path, optionally wrapped by a
    // picker.
    private static StackPanel Field(string label, string path, double width,
        Func<TextBox, FrameworkElement> pick = null, string hint = null)
    {
        // The binding updates on each keystroke, so the header watch sees every change.
        var panel = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
        panel.Children.Add(new TextBlock
        {
            Text = label,
            FontFamily = Surfaces.Body,
            FontSize = 11,
            Foreground = Surfaces.InkSoftBrush,
        });
        var box = Surfaces.Dressed(new TextBox
        {
            Width = width,
            FontFamily = Surfaces.Body,
            FontSize = 12.5,
            Padding = new Thickness(6, 4, 6, 4),
            Margin = new Thickness(0, 3, 0, 0),
            BorderBrush = Surfaces.RuleBrush,
        });
        box.SetBinding(TextBox.TextProperty, new Binding(path) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        // The label also names the box for screen readers.
        System.Windows.Automation.AutomationProperties.SetName(box, label);
        panel.Children.Add(pick is null ? box : pick(box));
        if (hint is not null)
            panel.Children.Add(Hint(hint, width, 3));
        return panel;
    }

    // The columns of a new journal's lines, in Tab order.
    private static readonly (string Header, string Path, EntryColumn Cell, bool Number)[] EntryColumns =
    {
        ("Account", nameof(JournalLineEntryVm.AccountCode), EntryColumn.Account, false),
        ("Property", nameof(JournalLineEntryVm.PropertyId), EntryColumn.Property, false),
        ("Description", nameof(JournalLineEntryVm.Description), EntryColumn.Description, false),
        ("Debit", nameof(JournalLineEntryVm.DebitText), EntryColumn.Debit, true),
        ("Credit", nameof(JournalLineEntryVm.CreditText), EntryColumn.Credit, true),
    };

    /// <summary>
    /// Wraps an action as a command that can always run, for the Ctrl+Enter key binding.
    /// </summary>
    private sealed class Invoke(Action run) : System.Windows.Input.ICommand
    {
        /// <summary>
        /// The add and remove accessors do nothing, since CanExecute never changes.
        /// </summary>
        public event EventHandler CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object parameter) => true;
        public void Execute(object parameter) => run();
    }

    // Every text box within an element, in order.
    internal static IEnumerable<TextBox> TextBoxesIn(DependencyObject at) => at is TextBox box
            ? new[] { box } : System.Linq.Enumerable.SelectMany(System.Windows.LogicalTreeHelper.GetChildren(at).OfType<DependencyObject>(), TextBoxesIn);
}
