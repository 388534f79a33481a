/*
 * Picks a run mode from the first command-line word and either opens the interactive window or
 * does one console job and returns an exit status. Main maps the arguments to a Mode, reattaches
 * the parent console for every mode that has no window, builds the single WPF Application, applies
 * theme and registration setup, then dispatches on the mode. The frame modes seed a throwaway demo
 * book in the output folder and drive a MainWindow through its routing methods, rendering PNGs
 * off-screen and checking them. They list what failed and return nonzero. The layout helpers at
 * the end give that checking a fixed layout and a depth-first search of the visual tree.
 */
using System;

using System.Collections.Generic;

using System.Linq;

using System.Windows;

using System.Windows.Controls;

using System.Windows.Media.Imaging;

using System.IO;

using System.Runtime.InteropServices;

using GardeLia.Kernel;

using GardeLia.Rendering;

namespace GardeLia.Shell;



/// <summary>

/// The program's entry point. It picks a mode from the command line and opens

/// the window for the modes that have one. The other modes attach to the

/// parent's console, so what they print reaches the command line that

/// started them.

/// </summary>

internal static class EntryPoint

{

    /// <summary>
    /// The Win32 STD_OUTPUT_HANDLE value that GetStdHandle takes for standard output.
    /// </summary>
    private const int StdOutputHandle = -11;

    /// <summary>
    /// The Win32 ATTACH_PARENT_PROCESS value: AttachConsole then attaches to the console of the
    /// process that started this one.
    /// </summary>
    private const int AttachParentProcess = -1;



    /// <summary>
    /// Returns zero when the process has no such handle and INVALID_HANDLE_VALUE (-1) on failure;
    /// ReattachConsole treats both as "no console".
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]

    private static extern IntPtr GetStdHandle(int nStdHandle);



    /// <summary>
    /// False when the parent has no console or this process already has one; ReattachConsole then
    /// just returns.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]

    private static extern bool AttachConsole(int dwProcessId);



    /// <summary>
    /// OpensWindow must list each member that opens a window; Main's switch has a case for every
    /// member except Usage, which falls to the default.
    /// </summary>
    internal enum Mode

    {

        Gate,

        OpenBooks,

        Demo,

        Frames,

        StoreFrames,

        Shots,

        SelfTest,

        VirtProbe,

        ExcelProbe,

        Theme,

        NoBooks,

        Usage,

        DoorCheck

    }



    /// <summary>
    /// The first matching test wins, and option names compare exactly and case-sensitively. Modes
    /// that need a path or file check for at least two arguments, so "--open" alone fails its test
    /// and, because arguments exist, ends as Usage. Extra arguments after a mode that takes none
    /// are ignored.
    /// </summary>
    internal static Mode ModeFor(string[] args)

    {

        if (args.Length > 0 && args[0] == "--gate") return Mode.Gate;



        if (args.Length >= 2 && args[0] == "--open") return Mode.OpenBooks;



        if (args.Length > 0 && args[0] == "--demo") return Mode.Demo;



        if (args.Length >= 2 && args[0] == "--frames") return Mode.Frames;



        if (args.Length >= 2 && args[0] == "--store-frames") return Mode.StoreFrames;



        if (args.Length >= 2 && args[0] == "--shots") return Mode.Shots;



        if (args.Length > 0 && args[0] == "--selftest") return Mode.SelfTest;

        if (args.Length > 0 && args[0] == "--door-check") return Mode.DoorCheck;



        if (args.Length > 0 && args[0] == "--virt-probe") return Mode.VirtProbe;



        if (args.Length > 0 && args[0] == "--excel-probe") return Mode.ExcelProbe;



        if (args.Length > 0 && args[0] == "--theme") return Mode.Theme;



        // No arguments at all is what a Start Menu launch gives: the window,

        // with no books file open.

        if (args.Length == 0) return Mode.NoBooks;



        // Any non-empty argument list that matched nothing above, including a mode name missing
        // its required argument, gets the usage text and exit code 2.
        return Mode.Usage;

    }



    [STAThread]

    public static int Main(string[] args)

    {

        // The mode is decided before anything else, because whether to reattach the console
        // depends on it.
        Mode mode = ModeFor(args);

        // Only when something below opens a window is there a window; the rest

        // print what they have and leave.

        if (!OpensWindow(mode)) ReattachConsole();



        // Set only for the three off-screen rendering modes, and before the Application and the
        // setup calls below.
        if (mode is Mode.Frames or Mode.StoreFrames or Mode.Shots)

            AppSettings.StandInHome = true;

        // Exactly once per process: WPF forbids a second Application instance.

        var app = new Application();

        // These three run for every mode, console modes included, after the Application exists and
        // before any window or probe is created.
        OsTheme.Apply();

        FocusSelect.Register();

        ContractScanWindows.Compose();



        // Within this file, 0 means success, 1 a failed check or an unopenable file, and 2 a
        // malformed command line.
        switch (mode)

        {

            case Mode.Gate:

                return Gate.Run();

            case Mode.OpenBooks:

                return Interactive(app, args[1]);

            case Mode.Demo:

                return Demo(app);

            // Arguments are dir, then optional palette, width and height at indices 2, 3 and 4.
            // "--frames out dark 1600" gives dark, width 1600 and no height. Any palette word
            // other than "dark", in any case, gives the light palette.
            case Mode.Frames:

            {

                // 1280 is the friendly size's own width: the frames a bookkeeper's

                // screenshot will look like.

                if (!Dimension(args, 3, out int? width) || !Dimension(args, 4, out int? height))

                {

                    Console.WriteLine("--frames: width and height must be whole numbers of logical units");

                    return 2;

                }

                return Frames(

                    args[1],

                    args.Length > 2 && args[2].Equals("dark", StringComparison.OrdinalIgnoreCase)

                        ? Brand.Dark : Brand.Light,

                    width,

                    height);

            }

            case Mode.StoreFrames:

                // Takes no width or height: the Store size is fixed inside StoreFrames.
                return StoreFrames(

                    args[1],

                    args.Length > 2 && args[2].Equals("dark", StringComparison.OrdinalIgnoreCase)

                        ? Brand.Dark : Brand.Light);

            case Mode.Shots:

                return Shots.Run(

                    args[1],

                    args.Length > 2 && args[2].Equals("dark", StringComparison.OrdinalIgnoreCase)

                        ? Brand.Dark : Brand.Light);

            case Mode.SelfTest:

                // args[1], when there is one, is where this copy ran from.

                return SelfTest.Run(args.Length > 1 ? args[1] : null);

            case Mode.DoorCheck:

                // Every argument but the mode's own name.

                return DirectDoorCheck.Run(args.Skip(1).ToArray());

            case Mode.VirtProbe:

                // Missing or non-integer row counts fall back to 100,000 rows.
                return Probes.Virtualization(

                    args.Length > 1 && int.TryParse(args[1], out int rows) ? rows : 100_000);

            case Mode.ExcelProbe:

                return Probes.ExcelLock();

            case Mode.Theme:

                Console.WriteLine($"Windows AppsUseLightTheme says dark: {OsTheme.WindowsIsDark()}");

                // Surfaces.Active here reflects whatever OsTheme.Apply chose in Main, since no
                // palette is forced for this mode.
                Console.WriteLine("Palette in use:                      " + Surfaces.Active.Name);

                Console.WriteLine(

                    $"  canvas {Surfaces.Active.Paper}  ink {Surfaces.Active.Ink}  " +

                    $"chrome {Surfaces.Active.Chrome}  accent {Surfaces.Active.Accent}");

                return 0;

            case Mode.NoBooks:

                return NoBooks(app);

            default:

                // Only Usage reaches here, since every other Mode has its own case; exit 2 marks a
                // command line that was not understood.
                Console.WriteLine("GardeLia.Shell: application surfaces (C6, read-first).");

                Console.WriteLine("usage: (no arguments)                        open the app, no books file (Start Menu equivalent)");

                Console.WriteLine("       GardeLia.Shell --frames <dir> [light|dark] [w] [h]  render every surface off-screen");

                Console.WriteLine("       GardeLia.Shell --store-frames <dir> [light|dark]  the Microsoft Store screenshots, 1366x768");

                Console.WriteLine("       GardeLia.Shell --shots <dir> [light|dark]  every screen empty, half-filled, in error, filled (N9)");

                Console.WriteLine("       GardeLia.Shell --theme                 report which palette the OS setting selects");

                Console.WriteLine("       GardeLia.Shell --gate                  run the C6-UI gate");

                Console.WriteLine("       GardeLia.Shell --selftest [dir]        prove THIS copy works, wherever it runs from");

                Console.WriteLine("       GardeLia.Shell --door-check [dir] [--key-file f]  check the offline key door in a folder");

                Console.WriteLine("       GardeLia.Shell --virt-probe [rows]     measure DataGrid virtualization at scale");

                Console.WriteLine("       GardeLia.Shell --excel-probe           export with the target open in Excel (local only)");

                Console.WriteLine("       GardeLia.Shell --open <books-file>      open the real window on a specific file");

                Console.WriteLine("       GardeLia.Shell --demo                   build a demo book and open the window");

                return 2;

        }

    }



    /// <summary>

    /// Opens the window with no books file, the way a Start Menu launch does,

    /// and reopens the last session's books when the settings ask for it.

    /// </summary>

    private static int NoBooks(Application app)

    {

        // The order matters to the calls below: the door is opened with no argument first, then
        // the last books are offered, and only then does Run show the window and block until the
        // app shuts down.
        var window = new MainWindow { RemembersLastBooks = true };

        window.OpenDirectDoor(null);

        window.OpenLastBooksIfAsked();

        return app.Run(window);

    }



    /// <summary>

    /// Whether this mode opens a window at all, and so whether it is worth

    /// claiming the console the operating system would otherwise not give it.

    /// Listed rather than defaulted, so a mode added to the enum has to say which

    /// it is in here too.

    /// </summary>

    internal static bool OpensWindow(Mode mode) =>

        mode is Mode.OpenBooks or Mode.Demo or Mode.NoBooks;



    /// <summary>
    /// Called only for modes without a window. Without it, Console.WriteLine output from a process
    /// with no console of its own reaches nothing.
    /// </summary>
    private static void ReattachConsole()

    {

        // Already attached, which is what a command line launch is: keep it.

        IntPtr handle = GetStdHandle(StdOutputHandle);

        // A real handle means a console is already there, as when output is redirected or the
        // process already owns one, so nothing is replaced.
        if (handle != IntPtr.Zero && handle != new IntPtr(-1)) return;



        // No console of our own: ask for the parent's, if there is one.

        if (!AttachConsole(AttachParentProcess)) return;



        // The output and error streams were taken from the std handles when they

        // did not exist, so they still point nowhere: point them at what was

        // just attached.

        Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });

        // Both writers AutoFlush so each line appears at once; a console job that returns without
        // flushing would otherwise lose buffered output.
        Console.SetError(new StreamWriter(Console.OpenStandardError()) { AutoFlush = true });

    }



    /// <summary>

    /// What this file is FOR, read from the file rather than trusted from its

    /// name: the PE subsystem word, which says whether Windows draws a console

    /// window before <c>Main</c> has run.

    /// </summary>

    internal static ushort? PeSubsystem(string? exe)

    {

        // Null means "could not tell": no path, no file, or an I/O error while reading.
        if (exe is null || !File.Exists(exe)) return null;

        try

        {

            using var stream = File.OpenRead(exe);

            using var reader = new BinaryReader(stream);

            // Offset 0x3C of the DOS header holds the file offset of the "PE\0\0" signature.
            stream.Position = 0x3C;

            int peAt = reader.ReadInt32();

            // Skips the 4-byte signature, the 20-byte COFF header and 68 bytes of the optional
            // header, landing on the Subsystem field at signature + 92; that offset is the same
            // for PE32 and PE32+.
            stream.Position = peAt + 4 + 88;

            return reader.ReadUInt16();

        }

        catch (IOException)

        {

            // A file too short to reach these offsets throws EndOfStreamException, an IOException,
            // and so also gives null.
            return null;

        }

    }



    /// <summary>
    /// Three outcomes: argument absent gives true with null, so the caller uses its default; a
    /// positive integer gives true with that value; anything else gives false, which Main reports
    /// as usage error 2. "0" and "-5" both give false.
    /// </summary>
    internal static bool Dimension(string[] args, int index, out int? value)

    {

        value = null;

        if (args.Length <= index) return true;

        if (!int.TryParse(args[index], out int parsed) || parsed <= 0) return false;

        value = parsed;

        return true;

    }



    private static int Interactive(Application app, string booksPath)

    {

        // With no environment variable the password is "demo", the same default Demo uses when it
        // creates its book.
        string? password = Environment.GetEnvironmentVariable("GARDELIA_PASSWORD") ?? "demo";

        BooksFile books;

        try

        {

            // Every exception, not only a wrong password, is reported as the file failing to open,
            // with exit code 1.
            books = BooksFile.Open(booksPath, password);

        }

        catch (Exception e)

        {

            Console.WriteLine($"Could not open {booksPath}: {e.Message}");

            Console.WriteLine("Set GARDELIA_PASSWORD if the file uses a different password.");

            return 1;

        }

        // The books stay open for the window's whole life and are disposed only after app.Run
        // returns at shutdown.
        using (books)

        {

            // Only the first entity the file lists is shown; the window gets its Id.
            Entity entity = books.GetEntities().FirstOrDefault()!;

            if (entity is null)

            {

                Console.WriteLine("That books file has no entity in it.");

                return 1;

            }

            var window = new MainWindow(books, entity.Id, password);

            return app.Run(window);

        }

    }



    /// <summary>

    /// Seeds a fresh demo books file in the temp folder and opens it.

    /// </summary>

    private static int Demo(Application app)

    {

        // A fixed temp folder, so each run overwrites the previous demo.
        string dir = Path.Combine(Path.GetTempPath(), "gardelia-demo");

        Directory.CreateDirectory(dir);

        string path = Path.Combine(dir, "demo.books");

        // Each path SidecarPaths gives for demo.books is deleted first, so Create starts from
        // nothing instead of finding an older demo.
        foreach (string sidecar in BooksFile.SidecarPaths(path))

            if (File.Exists(sidecar)) File.Delete(sidecar);



        // The using block closes the book once seeded, before Interactive opens the same path
        // again with the same password rule.
        using (var book = BooksFile.Create(path, Environment.GetEnvironmentVariable("GARDELIA_PASSWORD") ?? "demo"))

        {

            DemoBooks.SeedDemoBooks(book);

            DemoBooks.SeedReviewQueue(new ReviewQueue(book));

        }



        Console.WriteLine("Demo books at " + path);

        return Interactive(app, path);

    }



    /// <summary>

    /// Renders every surface, the Leases panels, both first-run states, the

    /// refusal and the export state to PNG files in <paramref name="outDir"/>,

    /// off-screen, through the real window's own routing methods.

    /// <paramref name="width"/> defaults to 1280; with no

    /// <paramref name="height"/> each frame is as tall as its content asks.

    /// </summary>

    private static int Frames(string outDir, Brand.Palette palette, int? width, int? height)

    {

        // Width defaults to 1280 and must lie in 640..2560; height is optional but, when given,
        // must lie in 480..3600. Both failures are usage errors, exit 2.
        int w = width ?? 1280;

        if (w is < 640 or > 2560)

        {

            Console.WriteLine($"--frames: width {w} is outside 640..2560 logical units");

            return 2;

        }

        if (height is { } requestedHeight &&

            requestedHeight is < 480 or > 3600)

        {

            Console.WriteLine($"--frames: height {requestedHeight} is outside 480..3600 logical units");

            return 2;

        }



        Surfaces.UseTheme(palette);

        // The pixel width printed is twice the logical width, the same 200 % scale StoreFrames
        // checks in its PNG files.
        Console.WriteLine(

            $"Rendering the {palette.Name} palette into {outDir} at {w}x{height?.ToString() ?? "natural"} logical" +

            $" ({w * 2} px wide)");



        Directory.CreateDirectory(outDir);

        // A throwaway book inside the output folder, never the user's own.

        string path = Path.Combine(outDir, "frames.books");

        // The throwaway book is recreated from scratch each run; the same deletion runs again
        // after the book is disposed.
        foreach (string sidecar in BooksFile.SidecarPaths(path))

            if (File.Exists(sidecar)) File.Delete(sidecar);



        // One fixed date, so picture N is always picture N.

        var demonstrationAsOf = new DateOnly(2025, 06, 30);

        // written counts PNG files produced. missing collects frames that routed nothing, lack
        // required text or rendered blank; any entry makes the exit status 1.
        int written = 0;

        var missing = new List<string>();

        bool balances;

        using (var books = BooksFile.Create(path, "frames"))

        {

            DemoBooks.SeedDemoBooks(books);

            DemoBooks.SeedReviewQueue(new ReviewQueue(books));

            // Opens entity "PCP" with the password Create just used, the pinned date and a
            // settings path inside outDir.
            var window = new MainWindow(books, "PCP", "frames", demonstrationAsOf, FramesSettings(outDir));

            window.AdoptStatement(DemoBooks.DemoStatement(books, "PCP"), "account …3456, from the file statement-2025-06.sta");

            var cropped = new List<string>();



            // The height the element asks for at the frame's width, kept within

            // what a frame may be.

            int Natural(FrameworkElement element)

            {

                // Measures at the frame width with unbounded height, rounds up, then clamps to
                // 800..3600. A desired height of 612.4 becomes 613 and then 800; one of 4100
                // becomes 3600.
                element.Measure(new Size(w, double.PositiveInfinity));

                return Math.Clamp((int)Math.Ceiling(element.DesiredSize.Height), 800, 3600);

            }



            // Captures whatever the window has routed, at the asked height or,

            // failing that, at the height the surface needs.

            void Capture(string name)

            {

                // Renders the window's currently routed content. An asked height shorter than the
                // content is recorded in cropped but still used, so the picture is cut off rather
                // than refused.
                if (window.RoutedContent is not { } content)

                {

                    missing.Add($"{name}: nothing routed");

                    return;

                }

                int natural = Natural(content);

                if (height is { } given && natural > given)

                    cropped.Add($"{name}: the surface wants {natural}, the frame is {given}");

                window.CaptureTo(Path.Combine(outDir, name), w, height ?? natural);

                written++;

            }



            void Screen(string name, Section section)

            {

                window.RouteTo(section);

                Capture(name);

            }



            // A frame that does not say what it is a picture of is reported.

            void Check(string frame, string[] mustSay)

            {

                // Lays the content out at a fixed 1280x4000 whatever the frame width, then
                // requires each string somewhere in its tree. It produces no file and adds nothing
                // to written.
                if (window.RoutedContent is not { } top)

                {

                    missing.Add($"{frame}: nothing routed");

                    return;

                }

                Lay(top, 1280, 4000);

                foreach (string said in mustSay)

                    if (!Gate.HasText(top, said))

                        missing.Add($"{frame}: nothing on it says \"{said}\"");

            }



            void LeasePanel(string tab, string says, string name)

            {

                window.RouteToTab(Section.Leases, tab);

                // The Leases surface must route as a Panel whose Surfaces.ContentOf is itself a
                // Panel; the first direct child containing the text is rendered on its own,
                // without the window around it.
                if (window.RoutedContent is not Panel stack)

                {

                    missing.Add($"{name}: the Leases surface did not route");

                    return;

                }

                Lay(stack, 1280, 4000);

                FrameworkElement? panel = ((Panel)Surfaces.ContentOf(stack)).Children

                    .OfType<FrameworkElement>()

                    .FirstOrDefault(p => Gate.HasText(p, says));

                if (panel is null)

                {

                    missing.Add($"{name}: that panel is not on the routed surface");

                    return;

                }

                string file = Path.Combine(outDir, name);

                int natural = Natural(panel);

                if (height is { } given && natural > given)

                    cropped.Add($"{name}: the panel wants {natural}, the frame is {given}");

                Surfaces.RenderToPng(panel, file, w, height ?? natural);

                written++;

                // A rendered-but-empty panel still counts in written, but the blank check puts it
                // in missing and so fails the run.
                if (Surfaces.IsBlank(file))

                    missing.Add($"{name}: rendered, and every pixel of it is empty");

            }



            Screen("surface-01-home.png", Section.Home);



            // Routed and checked before capture, so a surface lacking its labels is reported while
            // its PNG is still written; Screen does the same routing with no text check.
            window.RouteTo(Section.Journals);

            Check("surface-02-journals", ["Posted journals", "New journal", "Open another"]);

            Capture("surface-02-journals.png");



            Screen("surface-03-banking.png", Section.Banking);

            Screen("surface-04-sales.png", Section.Sales);



            // A supplier bill half-typed, one line of it apportioned.

            window.RouteToNewBill();

            // Relies on a new bill starting with one line at index 0; AddLine supplies index 1.
            // ResolveAccount follows each account code, and RefreshBill runs once after all edits
            // so the captured view shows them.
            if (window.LiveBill is { } bill)

            {

                bill.Supplier = "Vertex Elevator Services LLC";

                bill.InvoiceNo = "INV-4471";

                bill.Description = "Lift maintenance contract Q2";

                bill.Lines[0].AccountCode = "5195";

                bill.Lines[0].PropertyId = "PCP-01";

                bill.Lines[0].Description = "Q2 contract";

                bill.Lines[0].NetText = "8400.00";

                bill.ResolveAccount(0);

                bill.AddLine();

                bill.Lines[1].AccountCode = "5110";

                bill.Lines[1].PropertyId = "PCP-01";

                bill.Lines[1].Description = "Villa block, part-exempt use";

                bill.Lines[1].NetText = "2000.00";

                bill.Lines[1].Treatment = PurchaseVatTreatment.Apportioned;

                bill.Lines[1].RecoveryPercentText = "60";

                bill.ResolveAccount(1);

                window.RefreshBill();

            }

            Check("surface-05-purchases", ["Enter a supplier bill", "What will post", "Owed to supplier"]);

            Capture("surface-05-purchases.png");



            Screen("surface-06-pdc-register.png", Section.PdcRegister);



            // Types a sample lease into the lease entry, routes to a charge code, then returns to
            // the Leases tab so the surface and its first panel are captured from that tab.
            // LeasePanel then switches tabs itself, and the last call restores the Leases tab.
            window.RouteToLease("L-MARINA-07");

            if (window.LiveLeaseEntry is { } leaseEntry)

                LeaseEntrySample.Type(leaseEntry);

            window.RouteToChargeCode("service_charge");

            window.RouteToTab(Section.Leases, "Leases");

            Check("surface-07-leases", ["How it recognises", "New lease", "Charge codes"]);

            Capture("surface-07-leases.png");

            LeasePanel("Leases", "How it recognises", "panel-2-lease-open.png");

            LeasePanel("New lease", "Payment schedule", "panel-1-lease-entry.png");

            LeasePanel("Charge codes", "Charge code: Service charge", "panel-3-charge-codes.png");

            window.RouteToTab(Section.Leases, "Leases");



            Screen("surface-08-properties.png", Section.Properties);



            window.RouteTo(Section.MasterData);

            Check("surface-15-master-data", ["Add a", "Download template", "Upload a file"]);

            Capture("surface-15-master-data.png");



            Screen("surface-09-contract-scan.png", Section.ContractScan);

            Screen("surface-10-reports.png", Section.Reports);

            Screen("surface-11-settings.png", Section.Settings);

            Screen("surface-12-about.png", Section.About);



            window.RouteTo(Section.Help);

            window.RouteToHelpChapter(2);

            Check("surface-14-help", ["Contents", "Save a copy"]);

            Capture("surface-14-help.png");



            // Captured without a text check, like every frame taken through Screen.
            window.RouteToReviewQueue();

            Capture("surface-13-review-queue.png");



            window.RouteToExport("Trial balance");

            Capture("state-3-export.png");



            // The first-run wizard, its own surface, in BOTH states: empty, and

            // partly typed.

            var plain = new MainWindow(FramesSettings(outDir));

            // A second window built from the settings path alone, with no books, gives the
            // no-books state; 900 is its height when none was asked.
            plain.CaptureTo(

                Path.Combine(outDir, "state-1-no-books.png"),

                w,

                height ?? 900);

            written++;



            // The wizard fields are filled and the step set to Tax before RefreshWizard, so the
            // second capture shows a partly completed run.
            plain.RouteToWizard();

            if (plain.LiveWizard is { } wizard)

            {

                wizard.EntityId = "PCP";

                wizard.NameEn = "Pearl Crescent Properties LLC";

                wizard.NameAr = "شركة بيرل كريسنت للعقارات";

                wizard.VatRegistered = true;

                wizard.Trn = "100000000000047";

                wizard.Emirate = "Dubai";

                wizard.Step = WizardStep.Tax;

                plain.RefreshWizard();

            }

            plain.CaptureTo(

                Path.Combine(outDir, "state-4-first-run.png"),

                w,

                height ?? 900);

            written++;



            // The refusal.

            string refusedPath = Path.Combine(outDir, "state-2-refused.png");

            // The refusal surface is built and rendered directly rather than routed through a
            // window; its back action is a no-op because nothing is clicked off-screen. Its height
            // defaults to 720.
            Surfaces.RenderToPng(

                AppSurfaces.Refused(

                    "This entry cannot be posted",

                    $"period 2024-12 is closed for entity PCP; corrections must " +

                    $"reverse into an open period",

                    "Reverse the original entry into an open period instead, or " +

                    "reopen 2024-12 if it was closed by mistake.",

                    new HomeVm

                    {

                        EntityName = "Pearl Crescent Properties LLC",

                        PeriodLabel = $"as at {demonstrationAsOf:yyyy-MM-dd}",

                    },

                    new ShellVm { BooksOpen = true, Selected = Section.Journals },

                    null,

                    "Journals",

                    Section.Journals,

                    "Back to the journal",

                    () => { }),

                refusedPath,

                w,

                height ?? 720);

            written++;



            // Builds the home figures from the seeded book at the pinned date with these account
            // codes; BooksBalance feeds the exit status, so an unbalanced demo book fails the run
            // even when every frame passed.
            HomeVm home = MoneyPath.BuildHome(books, "PCP", demonstrationAsOf,

                ["1800", "2500"], "1100", "1200", "2300", null, "2310");

            balances = home.BooksBalance;



            Console.WriteLine(

                $"{written} surfaces, panels and states rendered off-screen (no window) to {Path.GetFullPath(outDir)}");

            Console.WriteLine(

                $"  through the real window's own routing, clock pinned to {demonstrationAsOf:yyyy-MM-dd}, the demo book's as-of date");

            Console.WriteLine(

                $"  home: cash {home.CashText}, receivables {home.ReceivablesText}, " +

                $"due to owners {home.DueToOwnersText}, balances {home.BooksBalance}");

            // Cropping is printed only as a note and never affects the exit status.
            if (cropped.Count > 0)

            {

                Console.WriteLine($"  {cropped.Count} frame(s) are SHORTER THAN THEIR CONTENT at the height you asked for:");

                foreach (string line in cropped) Console.WriteLine("    " + line);

                Console.WriteLine("  not an error — you asked for a fixed height — but nothing in the picture says so.");

            }

        }



        // Runs after the using block has disposed the book.
        foreach (string sidecar in BooksFile.SidecarPaths(path))

            if (File.Exists(sidecar)) File.Delete(sidecar);



        if (missing.Count > 0)

        {

            Console.WriteLine("A FRAME IS NOT A PICTURE OF WHAT IT IS OF:");

            foreach (string line in missing) Console.WriteLine("  " + line);

        }

        // Zero only when every frame passed its checks and the book balanced.
        return missing.Count == 0 && balances ? 0 : 1;

    }



    /// <summary>

    /// A settings path inside the output folder, so rendering frames never

    /// reads or writes the user's own settings.

    /// </summary>

    private static string FramesSettings(string outDir) =>

        Path.Combine(outDir, "frames-settings-never-written.json");



    /// <summary>

    /// The Microsoft Store screenshots: one frame per claim, in a fixed order,

    /// rendered at 1366 x 768 logical units (2732 x 1536 pixels). A frame whose

    /// claimed text does not sit whole in the visible area, that rendered

    /// blank, or whose pixel size is not exactly that is reported, and the exit

    /// status says so.

    /// </summary>

    private static int StoreFrames(string outDir, Brand.Palette palette)

    {

        // At 200 % scale, 1366x768 logical is 2732x1536 pixels. UsableHeight is 768 - 34 = 734:
        // claimed text must end above the bottom 34 units of the frame.
        const int width = 1366;

        const int height = 768;

        const int StorePixelWidth = 2732; // 1366 logical at 200 % scale

        const int StorePixelHeight = 1536;

        const double UsableHeight = height - 34;



        Surfaces.UseTheme(palette);

        Directory.CreateDirectory(outDir);

        Console.WriteLine($"Store frames, {palette.Name} palette, {width}x{height} logical ({StorePixelWidth}x{StorePixelHeight} px) into {outDir}");



        // Same throwaway-book pattern as Frames: a book in the output folder, its paths deleted
        // before creation and again after disposal.
        string path = Path.Combine(outDir, "store.books");

        foreach (string sidecar in BooksFile.SidecarPaths(path))

            if (File.Exists(sidecar)) File.Delete(sidecar);

        var demonstrationAsOf = new DateOnly(2025, 06, 30);



        var failures = new List<string>();

        var written = new List<string>();



        using (var books = BooksFile.Create(path, "frames"))

        {

            DemoBooks.SeedDemoBooks(books);

            DemoBooks.SeedReviewQueue(new ReviewQueue(books));

            var window = new MainWindow(books, "PCP", "frames", demonstrationAsOf, FramesSettings(outDir));

            window.AdoptStatement(DemoBooks.DemoStatement(books, "PCP"), "account …3456, from the file statement-2025-06.sta");



            // Structure is a local function declared further down; C# allows calling it before its
            // declaration. Each call captures whatever was routed just before it.
            window.RouteToLease("L-MARINA-11");

            Structure(

                "store-01-rent-roll.png",

                "a lease with a rent-free period and a step, and how it straight-lines",

                "Lease L-MARINA-11",

                ["Lease L-MARINA-11", "Rent steps", "rent free", "16,000.00", "16,800.00", "How it recognises"]);



            window.RouteTo(Section.Journals);

            Structure(

                "store-02-reversal.png",

                "a correction posted as a linked reversal, the original still listed",

                null,

                ["REV-JV-00001", "Reversal of JV-00001", "Reallocate Q2 lift maintenance to Cedar Court"]);



            window.RouteTo(Section.Banking);

            Structure(

                "store-03-banking.png",

                "mid-match against a statement file, one line unmatched, waiting in suspense in plain view",

                null,

                ["statement-2025-06.sta", "Matched", "Unmatched", "Suspense", "wait here in suspense, in plain view"]);



            window.RouteTo(Section.PdcRegister);

            Structure(

                "store-05-pdc-register.png",

                "post-dated cheques across the lifecycle: cleared, on hand, bounced",

                null,

                ["CHQ-004182", "Cleared", "On hand", "Bounced"]);



            // Lays the routed surface out at the Store's size, scrolls to

            // <scrollTo> when asked, and checks that every claimed text sits

            // whole inside the frame and the visible area.

            void Structure(string name, string claim, string? scrollTo, string[] mustShow)

            {

                if (window.RoutedContent is not { } el)

                {

                    failures.Add($"{name}: nothing routed");

                    return;

                }

                // Layout at exactly the Store size, so placements computed below match what
                // CaptureTo draws.
                Lay(el, width, height);



                // The first ScrollViewer in depth-first order, or null when the surface has none.
                ScrollViewer? scroller = Find<ScrollViewer>(el, _ => true);

                if (scrollTo is not null)

                {

                    // The scroll target must match a TextBlock's text exactly, unlike the claimed
                    // texts below, which need only be contained.
                    TextBlock? to = Find<TextBlock>(el, t => t.Text == scrollTo);

                    UIElement? item = scroller?.Content as UIElement;

                    if (to is null || item is null)

                    {

                        failures.Add($"{name}: nothing to scroll to called \"{scrollTo}\"");

                        return;

                    }

                    // The target's y is taken relative to the scroller's content, and the offset
                    // stops 12 units above it, never below zero. A heading at y 950 gives offset
                    // 938; one at y 5 gives 0. Layout runs again so placements reflect the scroll.
                    double item_y = to.TransformToAncestor(item).Transform(new Point(0, 0)).Y;

                    scroller!.ScrollToVerticalOffset(Math.Max(0, item_y - 12));

                    Lay(el, width, height);

                }

                // With no scroller the whole frame is the viewport; otherwise it is the scroller's
                // visible rectangle, placed in the surface's coordinates.
                Rect viewport = scroller is null

                    ? new Rect(0, 0, width, height)

                    : new Rect(

                        scroller.TransformToAncestor(el).Transform(new Point(0, 0)),

                        new Size(scroller.ViewportWidth, scroller.ViewportHeight));



                foreach (string text in mustShow)

                {

                    // Every TextBlock containing the text, compared ordinally, is a candidate; the
                    // text passes if any one of them is visible.
                    var matches = All<TextBlock>(el, t => t.Text.Contains(text, StringComparison.Ordinal)).ToList();

                    if (matches.Count == 0)

                    {

                        failures.Add($"{name}: nothing on it says \"{text}\"");

                        continue;

                    }

                    var placements = matches

                        .Select(t =>

                        {

                            Rect placement = t.TransformToAncestor(el).TransformBounds(

                                new Rect(0, 0, t.ActualWidth, t.ActualHeight));

                            bool inScroller = scroller is not null && t.IsDescendantOf(scroller);

                            // Visible means a drawn width, whole inside 0..1366 across and 0..734
                            // down, and, inside the scroller, also within its viewport. A block
                            // spanning y 720..740 fails because 740 is past 734.
                            bool visible = t.ActualWidth > 0

                                && placement.Left >= 0 && placement.Right <= width

                                && placement.Top >= 0 && placement.Bottom <= UsableHeight

                                && (!inScroller

                                    || (placement.Top >= viewport.Top && placement.Bottom <= viewport.Bottom

                                        && placement.Right <= viewport.Right));

                            return (placement, visible);

                        })

                        .ToList();

                    // When no candidate is visible, only the first match's position is reported.
                    if (!placements.Any(p => p.visible))

                        failures.Add(

                            $"{name}: \"{text}\" is drawn at y {placements[0].placement.Top:0}..{placements[0].placement.Bottom:0}, " +

                            $"x to {placements[0].placement.Right:0}; it must sit whole inside y 0..{UsableHeight:0} and the visible area");

                }



                string shot = Path.Combine(outDir, name);

                window.CaptureTo(shot, width, height);

                // A blank frame listed as written is as bad as no frame.

                if (Surfaces.IsBlank(shot))

                    failures.Add($"{name}: rendered, and every pixel of it is empty");

                // Reads the written PNG back with OnLoad caching, so the pixels are decoded before
                // the stream closes and the size check sees the actual file.
                using (FileStream stream = File.OpenRead(shot))

                {

                    BitmapFrame bitmap = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);

                    if (bitmap.PixelWidth != StorePixelWidth || bitmap.PixelHeight != StorePixelHeight)

                        failures.Add($"{name}: {bitmap.PixelWidth}x{bitmap.PixelHeight}, not {StorePixelWidth}x{StorePixelHeight}");

                }

                // A frame is listed as written even when it failed a check; failures alone set the
                // exit status.
                written.Add(name);

                Console.WriteLine($"  {name}  {claim}");

            }

        }



        foreach (string sidecar in BooksFile.SidecarPaths(path))

            if (File.Exists(sidecar)) File.Delete(sidecar);



        Console.WriteLine($"{written.Count} store frame(s) written to {Path.GetFullPath(outDir)}");

        if (failures.Count > 0)

        {

            Console.WriteLine("A STORE FRAME DOES NOT CARRY ITS CLAIM:");

            foreach (string line in failures) Console.WriteLine("  " + line);

        }

        return failures.Count == 0 ? 0 : 1;

    }



    /// <summary>
    /// Measures and arranges at a fixed size, then forces layout, so ActualWidth, ActualHeight and
    /// TransformToAncestor give settled values without showing a window.
    /// </summary>
    private static void Lay(System.Windows.FrameworkElement el, int w, int h)

    {

        el.Measure(new System.Windows.Size(w, h));

        el.Arrange(new System.Windows.Rect(0, 0, w, h));

        el.UpdateLayout();

    }



    /// <summary>
    /// The first match in the same depth-first pre-order as All, or null when there is none.
    /// </summary>
    private static T? Find<T>(System.Windows.DependencyObject root, Func<T, bool> match)

        where T : System.Windows.DependencyObject =>

        All<T>(root, match).FirstOrDefault();



    /// <summary>
    /// Walks the visual tree depth-first, testing each child before its descendants; the root
    /// itself is never tested. Lazy, so Find stops at the first hit. The tree is only filled in
    /// after layout, which is why callers run Lay first.
    /// </summary>
    private static IEnumerable<T> All<T>(System.Windows.DependencyObject root, Func<T, bool> match)

        where T : System.Windows.DependencyObject

    {

        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)

        {

            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);

            if (child is T wanted && match(wanted)) yield return wanted;

            foreach (T deeper in All(child, match)) yield return deeper;

        }

    }

}
