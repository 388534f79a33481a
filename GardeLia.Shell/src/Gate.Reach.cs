using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using GardeLia.Kernel;

namespace GardeLia.Shell;

internal static partial class Gate
{
    static void Reachability(string dir)
    {
        Console.WriteLine();
        Console.WriteLine("Reachability through the real window's routing:");

        // The tracer is cleared first so coverage counts only the surfaces that this routing pass
        // builds.
        SurfaceTrace.Reset();
        var home = Path.Combine(dir, "reach");
        var path = SampleBooks.Create(home);
        const string pw = "sample";
        using var bf = BooksFile.Open(path, pw);
        // Single throws unless the sample holds exactly one entity, so a sample with none or
        // several stops the gate here instead of routing the wrong books.
        var entity = bf.GetEntities().Single();
        var window = new MainWindow(bf, entity.Id, pw);

        // A zero pending count would let the review-queue checks below pass on an empty queue, so
        // this check makes sure the routes have real documents to draw.
        var pending = new ReviewQueue(bf).PendingCount(entity.Id);
        Check("the sample opens in the window with documents actually waiting",
              pending > 0, $"{pending}");

        // Every section routes and draws. RouteTo is the same routing
        // entry the nav list and the keyboard use, so this is the
        // user's path, not a call into a pane builder.
        int drawn = 0;
        foreach (var section in ShellVm.AllSections.Select(s => s.Section))
        {
            var file = Path.Combine(home, $"route-{section}.png");
            try
            {
                window.RouteTo(section);
                window.CaptureTo(file, 1100, 700);
                // A section counts as drawn only when its PNG lands on disk; an exception is
                // reported under that section's own name and the loop carries on, so one bad
                // section does not hide the rest.
                if (File.Exists(file)) drawn++;
            }
            catch (Exception ex)
            {
                Check($"routing to {section} did not throw", false, ex.Message);
            }
        }
        int total = ShellVm.AllSections.Count;
        Check($"every one of the fifteen A6.1 sections routes and renders ({drawn}/{total})",
              drawn == total, $"{drawn}");

        // The review queue must be reached through the application.
        var rq = Path.Combine(home, "route-review-queue.png");
        window.RouteToReviewQueue();
        window.CaptureTo(rq, 1100, 700);
        // The byte floors on each capture are a rough proxy for content: a blank or nearly empty
        // render compresses far below 20,000 bytes, the smaller surfaces get lower floors.
        Check("the review queue is REACHABLE from the application, not only from the frame renderer",
              File.Exists(rq) && new FileInfo(rq).Length > 20_000,
              File.Exists(rq) ? $"{new FileInfo(rq).Length} bytes" : "not rendered");

        // And it shows the documents the engine actually holds, read
        // through ReviewQueueVm — the same projection a frame uses —
        // so the user's surface and the designer's frame cannot
        // drift apart.
        var q = new ReviewQueueVm(new ReviewQueue(bf), entity.Id);
        Check("...and it shows the real pending documents with their posting lines",
              q.PendingCount == pending && q.Items.All(i => i.Lines.Count > 0),
              $"{q.PendingCount}");

        // A lease opens, reachable from the application.
        var lease = bf.GetLeases(entity.Id).FirstOrDefault();
        Check("the sample has a lease to open", lease is not null);
        // With no lease the failure is already recorded above, and the lease routes are skipped
        // rather than dereferencing null.
        if (lease is not null)
        {
            var lo = Path.Combine(home, "route-lease-open.png");
            window.RouteToLease(lease.Id);
            window.CaptureTo(lo, 1100, 900);
            Check("opening a lease is REACHABLE from the application, not only from the pane builder",
                  File.Exists(lo) && new FileInfo(lo).Length > 20_000,
                  File.Exists(lo) ? $"{new FileInfo(lo).Length} bytes" : "not rendered");

            var body = LeaseReviewVm.Build(bf, entity.Id, lease.Id);
            Check("...and it is that lease's own schedule, built from the engine",
                  body is not null && body.Schedule.Count > 0 && body.LeaseId == lease.Id);
        }

        // Charge-Code Editor reachable, opened on a real code.
        var ce = Path.Combine(home, "route-charge-code.png");
        window.RouteToChargeCode("service_charge");
        window.CaptureTo(ce, 1100, 900);
        Check("the charge-code editor is reachable, opened on a real code",
              File.Exists(ce) && new FileInfo(ce).Length > 20_000,
              File.Exists(ce) ? $"{new FileInfo(ce).Length} bytes" : "not rendered");

        // The first-run path, end to end: the app opens to the
        // welcome screen, and choosing to create a set of books
        // reaches the wizard.
        var nb = new MainWindow();
        nb.RouteToWelcome();
        var wel = Path.Combine(home, "route-welcome.png");
        nb.CaptureTo(wel, 1100, 700);
        Check("the app opens with no books file at all and shows the welcome state",
              File.Exists(wel) && new FileInfo(wel).Length > 15_000,
              File.Exists(wel) ? $"{new FileInfo(wel).Length} bytes" : "not rendered");

        nb.RouteToWizard();
        // The wizard is advanced one step before capture, so the image shows that it moves past
        // its opening page, not only that it opens.
        nb.WizardNextStep();
        var wz = Path.Combine(home, "route-wizard.png");
        nb.CaptureTo(wz, 1100, 700);
        Check("\"Create a new set of books\" reaches the first-run wizard, which was built and unreachable",
              File.Exists(wz) && new FileInfo(wz).Length > 15_000,
              File.Exists(wz) ? $"{new FileInfo(wz).Length} bytes" : "not rendered");

        // The password prompt renders, with the failure it explains.
        var pwPng = Path.Combine(home, "route-password.png");
        // The prompt is rendered directly, with no window route; the null arguments leave out the
        // optional parts it can show.
        Surfaces.RenderToPng(AppSurfaces.PasswordPrompt("Sample books.books", "That password did not open the file.", null, null),
                             pwPng, 900, 500);
        Check("the password prompt renders, with the failure it has to explain",
              File.Exists(pwPng) && new FileInfo(pwPng).Length > 10_000,
              File.Exists(pwPng) ? $"{new FileInfo(pwPng).Length} bytes" : "not rendered");
        nb.Close();

        Check("a bare invocation (Start Menu equivalent) dispatches to the no-books window, not CLI usage",
              EntryPoint.ModeFor(Array.Empty<string>()) == EntryPoint.Mode.NoBooks);
        Check("--gate/--open/--demo/--frames still dispatch as headless CI expects, unaffected by the bare-invocation fix",
              EntryPoint.ModeFor(new[] { "--gate" }) == EntryPoint.Mode.Gate
              && EntryPoint.ModeFor(new[] { "--open", "x.books" }) == EntryPoint.Mode.OpenBooks
              && EntryPoint.ModeFor(new[] { "--demo" }) == EntryPoint.Mode.Demo
              && EntryPoint.ModeFor(new[] { "--frames", "dir" }) == EntryPoint.Mode.Frames
              && EntryPoint.ModeFor(new[] { "--virt-probe" }) == EntryPoint.Mode.VirtProbe
              && EntryPoint.ModeFor(new[] { "--nonsense" }) == EntryPoint.Mode.Usage);

        // PeSubsystem returns null when the header cannot be read; a null fails the check like a
        // console build and is reported as "unreadable" rather than thrown.
        var pe = EntryPoint.PeSubsystem(Environment.ProcessPath);
        Check("the executable is a WINDOWS-subsystem program, so a Start Menu launch opens no terminal",
            pe == 2, $"PE subsystem {pe?.ToString() ?? "unreadable"} (2 is GUI, 3 is console)");

        // The three window modes must open a window, and the
        // developer batteries must not.
        Check("the window modes are exactly the three that pump a message loop; every other mode reattaches to its caller's console",
            EntryPoint.OpensWindow(EntryPoint.Mode.NoBooks)
            && EntryPoint.OpensWindow(EntryPoint.Mode.OpenBooks)
            && EntryPoint.OpensWindow(EntryPoint.Mode.Demo)
            && !EntryPoint.OpensWindow(EntryPoint.Mode.Gate)
            && !EntryPoint.OpensWindow(EntryPoint.Mode.Usage)
            && !EntryPoint.OpensWindow(EntryPoint.Mode.Frames));

        Check("--frames still dispatches with a palette and a size after it",
            EntryPoint.ModeFor(new[] { "--frames", "dir", "light", "1240", "760" }) == EntryPoint.Mode.Frames);

        Check("--store-frames dispatches to the Store pass and needs a directory, never falling into --frames",
            EntryPoint.ModeFor(new[] { "--store-frames", "dir" }) == EntryPoint.Mode.StoreFrames
            && EntryPoint.ModeFor(new[] { "--store-frames", "dir", "dark" }) == EntryPoint.Mode.StoreFrames
            && EntryPoint.ModeFor(new[] { "--store-frames" }) == EntryPoint.Mode.Usage);

        // The index 3 is the argument position after "--frames dir light". Zero and negative
        // values are refused along with non-numeric text such as "124O".
        Check("an omitted frame dimension is a legitimate answer and comes back as none",
            EntryPoint.Dimension(new[] { "--frames", "dir" }, 3, out int? unset) && unset is null);
        Check("a frame dimension that is given IS read, and not merely tolerated",
            EntryPoint.Dimension(new[] { "--frames", "dir", "light", "1240" }, 3, out int? given) && given == 1240);
        Check("and one that cannot be read is REFUSED rather than silently defaulted",
            !EntryPoint.Dimension(new[] { "--frames", "dir", "light", "124O" }, 3, out _)
            && !EntryPoint.Dimension(new[] { "--frames", "dir", "light", "0" }, 3, out _)
            && !EntryPoint.Dimension(new[] { "--frames", "dir", "light", "-40" }, 3, out _));

        // Coverage runs before the main window closes, after every route and capture above has fed
        // the tracer.
        SurfaceCoverage();
        window.Close();
    }

    static string ManualHome => AppContext.BaseDirectory;

    /// <summary>
    /// SURFACE COVERAGE: a surface is built, and unreachable — or
    /// reachable only from a path a user never walks.
    ///
    /// The surface builders found by reflection are compared with the
    /// distinct set the tracer observed while the app was driven
    /// above. builders - built = the surfaces nobody reaches; each of
    /// those must be named in UnroutedOnPurpose with its reason, and
    /// no exemption may outlive that reason.
    /// </summary>
    static void SurfaceCoverage()
    {
        Console.WriteLine();
        Console.WriteLine("Surface coverage (nothing built and unreachable — the D-69 guardrail):");

        var builders = SurfaceTrace.AllBuilders();
        // SeenNames only holds what was traced since the Reset at the start of Reachability, so
        // this must run after the app has been driven above and never on its own.
        var built = SurfaceTrace.SeenNames;

        // These floors stop a broken reflection scan or a dead tracer from passing vacuously; with
        // zero builders found, every later set difference would be empty and pass.
        Check("reflection found the surface builders, so the guardrail has something to check",
              builders.Count >= 15, $"{builders.Count} builders");
        Check("driving the app exercised most of them",
              built.Count >= 10, $"{built.Count} ran");

        // Ordinal ordering keeps the printed list stable from run to run, whatever the culture of
        // the machine running the gate.
        var builtNotUsed = builders.Except(built).OrderBy(x => x, StringComparer.Ordinal).ToList();
        var undeclared = builtNotUsed.Where(s => !UnroutedOnPurpose.ContainsKey(s)).ToList();
        Check("every surface that exists is either reached by the app or exempted WITH A REASON",
              undeclared.Count == 0,
              undeclared.Count > 0
                  ? "unreachable and unexplained: " + string.Join(", ", undeclared)
                  : "");

        // THE EXEMPTION LIST MAY NOT OUTLIVE ITS REASON.
        // Unused entries here are stale instructions that make the next
        // maintainer doubt a live signal.
        var stale = UnroutedOnPurpose.Keys
            .Where(k => built.Contains(k) || !builders.Contains(k))
            .OrderBy(x => x, StringComparer.Ordinal).ToList();
        Check("no STALE exemptions: the list may not outlive the reason for it",
              stale.Count == 0,
              stale.Count > 0
                  ? "now reachable or gone: " + string.Join(", ", stale)
                  : "");

        // Printed, because a maintainer reads this gate's output. A
        // reason sitting in source nobody prints is the same defect
        // one level down.
        foreach (var name in builtNotUsed.Where(UnroutedOnPurpose.ContainsKey))
        {
            Console.WriteLine($"        not routed yet, on purpose: {name} — {UnroutedOnPurpose[name]}");
        }
    }

    /// <summary>
    /// Counts the flag-tint pixels in a rendered surface.
    ///
    /// Reads the PNG the harness wrote rather than trusting an
    /// internal, because the image is the thing a reviewer opens.
    /// The surface is rendered at 900x300.
    /// </summary>
    static int TintPixels(FrameworkElement surface, string pngPath)
    {
        Surfaces.RenderToPng(surface, pngPath, 900, 300);
        // OnLoad decodes the whole image now and releases the file, so the PNG is not left locked
        // after this returns.
        var frame = BitmapFrame.Create(new Uri(Path.GetFullPath(pngPath)),
                                       BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        int w = frame.PixelWidth;
        // Stride is width times four with no padding, which matches a 32-bit frame; a frame in
        // another pixel format would make CopyPixels refuse this buffer or misread it.
        int stride = w * 4;
        var px = new byte[stride * frame.PixelHeight];
        frame.CopyPixels(px, stride, 0);
        int n = 0;
        // Steps four bytes per pixel, assuming the decoded frame is 32 bits per pixel with blue,
        // green and red first; alpha at i + 3 is ignored, so any opacity of the tint still counts.
        for (int i = 0; i < px.Length; i += 4)
        {
            if (px[i] == Surfaces.FlagTint.B
                && px[i + 1] == Surfaces.FlagTint.G
                && px[i + 2] == Surfaces.FlagTint.R)
            {
                n++;
            }
        }
        return n;
    }
}
