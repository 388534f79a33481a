/*
 * Provides the gate's shared helpers and three of its checks. Check and Skip print PASS, FAIL or
 * SKIP lines, and only Check moves the pass and fail counters. ParseMoney and Flatten normalise
 * amounts and headings, and FindUp searches upward from the running binary for files of the source
 * tree. ManualCoverage matches the manual's markdown headings against the sections, reports and
 * settings groups read from code. Navigation drives one ShellVm through closed and open books.
 * ReviewQueueWorkflow seeds a books file with queued drafts, reopens it, then confirms, refuses
 * and rejects them through ReviewQueue.
 */
using System.IO;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using GardeLia.Banking;
using GardeLia.ContractScan;
using GardeLia.Kernel;
using GardeLia.Rendering;
using GardeLia.Statutory;
using GardeLia.RealEstate;

namespace GardeLia.Shell;

/// <summary>
/// The acceptance gate. It drives the real view models against a real books
/// file it writes and reopens. On a failure it reports what it computed
/// compared with what was required.
/// </summary>
internal static partial class Gate
{
    // A formatted amount in, its value out; an amount in brackets is negative.
    // Text that is not an amount yields decimal.MinValue.
    private static decimal ParseMoney(string s)
    {
        // Null becomes empty and thousands separators are dropped, so "1,234.50" parses as 1234.50
        // under the invariant culture. Empty text is treated as zero, not as a failure.
        var text = (s ?? "").Replace(",", "").Trim();
        if (text.Length == 0) return 0m;
        // Example: "(1,234.50)" becomes "(1234.50)", the brackets are detected and stripped,
        // "1234.50" parses, and the result is -1234.50.
        var accounting = text.StartsWith('(') && text.EndsWith(')');
        if (accounting) text = text[1..^1];
        // decimal.MinValue marks unparseable text so callers can tell it apart from zero, which
        // empty text returns.
        if (!decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var value)) return decimal.MinValue;
        return accounting ? -value : value;
    }

    /// <summary>
    /// Lower-cases the text, turns every character other than a-z, 0-9 and space into a space, then
    /// trims. Both labels and headings pass through it, so "Contract-scan" and "## Contract Scan"
    /// compare equal as "contract scan".
    /// </summary>
    private static string Flatten(string s)
        => Regex.Replace(s.ToLowerInvariant(), "[^a-z0-9 ]", " ").Replace("  ", " ").Trim();
        

    // No hand-written list of sections here, on reports, or on settings
    // groups. Every one is read from the code, so adding a
    // surface to a list but not the manual — or the other way around — fails
    // this check.
    private static void ManualCoverage()
    {
        Console.WriteLine();
        Console.WriteLine("Manual coverage (PRD criterion 1: discovered from the code, never listed by hand):");
        // When no ancestor holds the solution file, dir keeps the start folder rather than
        // becoming null, so the existence test below is repeated instead of relying on the null
        // check.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        for (var d = dir; d is not null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "GardeLia.sln"))) { dir = d; break; }
        if (dir is null || !File.Exists(Path.Combine(dir.FullName, "GardeLia.sln")))
        {   // A report that checked nothing is not a check: say so and visit nothing.
            Check("the repo root is findable, so coverage is checkable", false, "not running from a source tree; this is not a pass");
            return;
        }
        var manualDir = Path.Combine(dir.FullName, "manual");
        // Ordinal sorting fixes the order the files are read in. A missing manual folder yields an
        // empty list, which the branch below reports as a skip.
        var files = Directory.Exists(manualDir)
            ? Directory.GetFiles(manualDir, "*.md").OrderBy(f => f, StringComparer.Ordinal).ToList()
            : new List<string>();

        // Only Built sections are held to coverage; the loop below lists the rest without checking
        // them.
        var built = ShellVm.AllSections.Where(s => s.Availability == Availability.Built).ToList();
        var reports = ReportRunner.All;
        var groups = new SettingsVm().Groups();
        // Each list must hold at least eight entries, so a list read back empty or short fails
        // here.
        Check($"the section list was read and is non-empty ({built.Count} built sections)", built.Count >= 8, $"{built.Count} of {ShellVm.AllSections.Count} are Built");
        Check($"the report list was read and is non-empty ({reports.Count} reports)", reports.Count >= 8, "");
        Check($"the settings group list was read and is non-empty ({groups.Count} groups)", groups.Count >= 8, "");
        foreach (var s in ShellVm.AllSections.Where(s => s.Availability != Availability.Built))
            Console.WriteLine($"        outside coverage while it is not built: {s.Label} — {s.Availability}");

        if (files.Count == 0)
        {   // Nothing here to check them against — and deciding that is the
            // `manual` gate's job, not this one's.
            Console.WriteLine("  SKIP  every built section, report and settings group has a heading  [no manual source yet; the `manual` gate owns that finding and fails on it]");
            return;
        }

        var headings = new List<string>();
        foreach (var f in files)
            foreach (Match m in Regex.Matches(File.ReadAllText(f).Replace("\r\n","\n"), @"^#{1,6}\s*(.+)$", RegexOptions.Multiline))
                headings.Add(Flatten(m.Groups[1].Value));
        Check($"the manual's headings were read ({headings.Count} across {files.Count} files)", headings.Count > 0, "a manual with no heading at all is not a manual");

        // Matching is exact after flattening both sides. A label "Monthly runs" matches "##
        // Monthly Runs" but not "## Monthly runs overview".
        var missingSections = built.Where(s => !headings.Contains(Flatten(s.Label))).Select(s => s.Label).ToList();
        Check("every BUILT section has a heading in the manual",
              missingSections.Count == 0, string.Join(", ", missingSections));

        var missingReports = reports.Where(r => !headings.Contains(Flatten(r.Name))).Select(r => r.Name).ToList();
        Check("every report the runner offers has a heading in the manual",
              missingReports.Count == 0, string.Join(", ", missingReports));
        var missingGroups = groups.Where(g => !headings.Contains(Flatten(g.Name))).Select(g => g.Name).ToList();
        Check("every settings group the surface builds has a heading in the manual",
              missingGroups.Count == 0, string.Join(", ", missingGroups));
    }

    /// <summary>
    /// Detail text is printed only on failure, and only when it is non-empty.
    /// </summary>
    private static void Check(string what, bool ok, string detail = "")
    {
        if (ok) { _passed++; Console.WriteLine("  PASS  " + what); }
        else { _failed++; Console.WriteLine("  FAIL  " + what + (detail.Length > 0 ? "  [" + detail + "]" : "")); }
    }

    /// <summary>
    /// Skip prints a line but leaves both counters unchanged, so a skipped check neither passes nor
    /// fails the run.
    /// </summary>
    private static void Skip(string what, string why) => Console.WriteLine($"  SKIP  {what}  [{why}]");

    // Walks up from the running binary's folder to find a file or directory
    // of the source tree by its relative path.
    private static string? FindRepoFile(string relative)
        => FindUp(relative, File.Exists);

    /// <summary>
    /// Same upward walk as FindRepoFile, testing for a directory instead of a file.
    /// </summary>
    private static string? FindRepoDirectory(string relative)
        => FindUp(relative, Directory.Exists);

    private static string? FindUp(string relative, Func<string, bool> exists)
    {
        // The trailing separator is trimmed so the first GetDirectoryName call moves up a level.
        // The loop ends when it returns null at the root, and the nearest match wins.
        var start = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        for (var d = start; d is not null; d = Path.GetDirectoryName(d))
        {
            // Forward slashes in the relative path are converted, so callers can write
            // "manual/x.md" on any platform.
            var candidate = Path.Combine(d, relative.Replace('/', Path.DirectorySeparatorChar));
            if (exists(candidate)) return candidate;
        }
        return null;
    }

    private static void Navigation()
    {
        Console.WriteLine("Navigation (A6.1 surface list):");
        // SequenceEqual checks membership and order together, so a reordered or extra section
        // fails.
        var expected = new[] { Section.Home, Section.Journals, Section.Banking, Section.Sales,
            Section.Purchases, Section.PdcRegister, Section.Leases, Section.Properties, Section.MonthlyRuns,
            Section.MasterData, Section.ContractScan, Section.Reports,
            Section.Settings, Section.About, Section.Help };
        Check("the navigation is exactly the fifteen A6.1 surfaces, in order",
              ShellVm.AllSections.Select(s => s.Section).SequenceEqual(expected),
              string.Join(",", ShellVm.AllSections.Select(s => s.Section)));

        // No file open: the books-only surfaces must not be reachable, and the
        // housekeeping ones must be.
        var vm = new ShellVm { BooksOpen = false };
        // Sections are checked with IsEnabled(false). Because the comparison is ordered, the four
        // housekeeping surfaces must also keep this relative order.
        Check("with no books open, only Home, Settings, About and Help are reachable",
              ShellVm.AllSections.Where(s => s.IsEnabled(false)).Select(s => s.Section)
                  .SequenceEqual(new[] { Section.Home, Section.Settings, Section.About, Section.Help }),
              string.Join(",", ShellVm.AllSections.Where(s => s.IsEnabled(false)).Select(s => s.Section)));
        // A refusal must do three things: return false, leave Selected at Home, and record a
        // message containing that exact phrase (ordinal, case-sensitive).
        Check("navigating to a books-only surface with no file open is refused, and says what to do",
              !vm.Navigate(Section.Sales) && vm.Selected == Section.Home
              && vm.LastRefusal?.Contains("needs an open books file", StringComparison.Ordinal) == true,
              vm.LastRefusal ?? "no refusal recorded");

        // The same view model is reused, so state from the refused attempt carries into these
        // navigations.
        vm.BooksOpen = true;
        Check("with a file open, Sales is reachable",
              vm.Navigate(Section.Sales) && vm.Selected == Section.Sales);

        Check("Contract scan is reachable with an open file (C7, D-248)",
              vm.Navigate(Section.ContractScan) && vm.Selected == Section.ContractScan,
              vm.LastRefusal ?? vm.Selected.ToString());

        // Requires every section to be Built. When that holds, the waiting-on check at the end
        // runs over no sections.
        Check("...and no surface waits on anything any more", ShellVm.AllSections.All(s => s.Availability == Availability.Built),
              string.Join(",", ShellVm.AllSections.Where(s => s.Availability != Availability.Built).Select(s => s.Section)));

        // CloseBooks must reset the selection to Home and clear BooksOpen.
        vm.CloseBooks();
        Check("closing the file returns to Home rather than leaving the last entity's figures on screen",
              vm.Selected == Section.Home && !vm.BooksOpen);

        Check("every unavailable surface states what it is waiting on",
              ShellVm.AllSections.Where(s => s.Availability != Availability.Built).All(s => !string.IsNullOrWhiteSpace(s.WaitingOn)));
    }

    // Through the real engine and a real books file: a lease recogniser's
    // proposal is queued, reviewed and only then posted.
    private static void ReviewQueueWorkflow(string dir)
    {
        Console.WriteLine();
        Console.WriteLine("Review queue (D-14 review-before-post):");
        var booksPath = Path.Combine(dir, "review.books");
        // The same pass phrase is needed both to create and to reopen the file.
        const string pass = "gate-pass-phrase";

        // A twelve-month lease with a step-up after six months; its first
        // scheduled month is the recognition under review.
        var lease = new GardeLia.RealEstate.Lease("L-1", "E1", "E1-P1", "Falcon Trading DMCC",
            GardeLia.RealEstate.LeaseType.CommercialStandard, new DateOnly(2025, 1, 1),
            new[] { new GardeLia.RealEstate.RentSegment(6, new Fils(1_000_000)), new GardeLia.RealEstate.RentSegment(6, new Fils(1_200_000)) });
        // The two segments total 13,200,000 fils over twelve months. Only the first generated
        // month is used below.
        var months = GardeLia.RealEstate.StraightLineEngine.Generate(lease);

        long recognitionId, lockedId, feeId;
        // The seeded file is disposed before it is reopened, so the pending checks test what was
        // persisted, not in-memory state. The three ids are kept for use after the reopen.
        using (var seed = BooksFile.Create(booksPath, pass))
        {
            seed.AddEntity(new Entity("E1", "Gate Holdings LLC", "شركة جيت القابضة", "AED", "100000000000003"));
            seed.AddProperty(new Property("E1-P1", "E1", "Gate Tower", "Dubai", 'C'));
            GardeLia.RealEstate.CoaTemplate.SeedInto(seed, "E1");
            seed.AddLease(GardeLia.RealEstate.ReMasters.ToMaster(lease));

            var queue = new ReviewQueue(seed);
            // The recognition draft for the first month is queued; a fresh one is built again
            // later to compare line counts.
            var recogniser = GardeLia.RealEstate.PostingRules.RecogniseCash(lease, months[0]);
            recognitionId = queue.Enqueue(recogniser);
            var management = GardeLia.RealEstate.ChargeResolver.Resolve(seed, "E1", "management_fee", new Fils(200_000),
                new DateOnly(2025, 1, 31), seed.GetProperty(lease.PropertyId));
            feeId = queue.Enqueue(GardeLia.RealEstate.PostingRules.ManagementFee("E1", management, new DateOnly(2025, 1, 31)));

            // A period the operator has closed: a draft that would post inside
            // it is a state the arithmetic is blind to.
            var backdated = GardeLia.RealEstate.ChargeResolver.Resolve(seed, "E1", "management_fee", new Fils(50_000),
                new DateOnly(2024, 12, 31), seed.GetProperty(lease.PropertyId));
            lockedId = queue.Enqueue(GardeLia.RealEstate.PostingRules.ManagementFee("E1", backdated, new DateOnly(2024, 12, 31)));
            // The period is closed after its draft was enqueued. Enqueueing therefore succeeds,
            // and the refusal has to surface at accept time.
            new PostingEngine(seed).ClosePeriod("E1", "2024-12");
        }

        using var file = BooksFile.Open(booksPath, pass);
        var rq = new ReviewQueue(file);
        var proposals = rq.Pending();
        // Three drafts are expected: the recognition, the fee and the backdated fee.
        Check("proposed documents survive closing and reopening the books file (B3.5)",
              proposals.Count == 3, $"{proposals.Count} pending");
        var stored = proposals.First(p => p.Id == recognitionId);
        // Debits and credits are each summed from Fils.Zero, and the totals must be equal.
        Check("the stored draft carries its full double entry, not just a total",
              stored.Draft.Lines.Count == GardeLia.RealEstate.PostingRules.RecogniseCash(lease, months[0]).Lines.Count
              && stored.Draft.Lines.Aggregate(Fils.Zero, (a, l) => a + l.Debit) == stored.Draft.Lines.Aggregate(Fils.Zero, (a, l) => a + l.Credit),
              $"{stored.Draft.Lines.Count} lines");

        // This baseline is used to prove that exactly one journal is added across all the accept
        // attempts below.
        var headersBefore = file.GetJournalHeaders().Count;
        var posted = rq.Accept(recognitionId);
        // JournalId is nullable; with no id, journal stays null and the check below fails.
        var journal = posted.JournalId is { } jid ? file.GetJournal(jid) : null;
        Check("confirming a document posts it through the normal pipeline", posted.Posted && journal is not null, posted.Message ?? "");
        // Zip pairs lines by position, so the posted journal must keep the draft's line order.
        Check("what posted is exactly what was shown for review (line for line, to the fils)",
              journal is not null && journal.Lines.Count == stored.Draft.Lines.Count
              && journal.Lines.Zip(stored.Draft.Lines).All(p => p.First.AccountCode == p.Second.AccountCode && p.First.PropertyId == p.Second.PropertyId
                                                              && p.First.Debit == p.Second.Debit && p.First.Credit == p.Second.Credit), "");

        var alreadyPosted = false;
        // Only PostingException counts as the expected refusal; any other exception escapes this
        // method.
        try { rq.Accept(recognitionId); } catch (PostingException) { alreadyPosted = true; }
        Check("a document already confirmed cannot be confirmed again", alreadyPosted && file.GetJournalHeaders().Count == headersBefore + 1,
              $"{file.GetJournalHeaders().Count - headersBefore} journals added");

        // Unlike the repeated accept, a guardrail refusal comes back as a result with Posted false
        // rather than an exception.
        var locked = rq.Accept(lockedId);
        var stillThere = rq.Pending().FirstOrDefault(p => p.Id == lockedId);
        Check("a document a guardrail refuses is NOT posted", !locked.Posted && file.GetJournalHeaders().Count == headersBefore + 1, locked.Message ?? "");
        // The queued item's note must mention "period" in any case, tying it to the closed period.
        Check("...and stays in the queue carrying the engine's own reason", stillThere?.Note?.Contains("period", StringComparison.OrdinalIgnoreCase) == true, stillThere?.Note ?? "no note recorded");

        // Only the fee and the backdated drafts remain pending here, so two outcomes are expected:
        // one posted, one not.
        var outcomes = rq.AcceptAll();
        Check("confirm-all posts what it can and reports what it could not",
              outcomes.Count == 2 && outcomes.Count(r => r.Posted) == 1 && outcomes.Count(r => !r.Posted) == 1,
              $"{outcomes.Count(r => r.Posted)} posted of {outcomes.Count}");
        Check("the fee document posted; the closed-period one is still waiting",
              file.GetReviewItem(feeId).State == ReviewState.Accepted && file.GetReviewItem(lockedId).State == ReviewState.Pending, "");

        // Rejection records a reason and posts nothing.
        var op = GardeLia.RealEstate.ChargeResolver.Resolve(file, "E1", "management_fee", new Fils(75_000),
            new DateOnly(2025, 2, 28), file.GetProperty(lease.PropertyId));
        var disputed = rq.Enqueue(GardeLia.RealEstate.PostingRules.ManagementFee("E1", op, new DateOnly(2025, 2, 28)));
        var headers = file.GetJournalHeaders().Count;
        // The reason is compared verbatim against the stored note below.
        rq.Reject(disputed, "Owner disputes the fee for February");
        var rejected = file.GetReviewItem(disputed);
        Check("rejecting a document posts nothing and records why",
              rejected.State == ReviewState.Rejected && rejected.Note == "Owner disputes the fee for February" && file.GetJournalHeaders().Count == headers, "");
        var refusedReason = false;
        var more = rq.Enqueue(GardeLia.RealEstate.PostingRules.ManagementFee("E1",
            GardeLia.RealEstate.ChargeResolver.Resolve(file, "E1", "management_fee", new Fils(75_000), new DateOnly(2025, 3, 31), file.GetProperty(lease.PropertyId)), new DateOnly(2025, 3, 31)));
        // A whitespace-only reason must be refused with PostingException.
        try { rq.Reject(more, "   "); } catch (PostingException) { refusedReason = true; }
        Check("a rejection without a reason is refused (the reason is the audit trail)", refusedReason, "");

        Check("every queue decision is written to the audit log", file.AuditCount() >= 8, $"{file.AuditCount()} audit rows");

        var vm = new ReviewQueueVm(rq, null);
        // PendingCount is compared with a fresh Pending() call on the queue, and the item count
        // must agree with it.
        Check("the review surface shows the real pending count, not a cached one", vm.PendingCount == rq.Pending().Count && vm.Items.Count == vm.PendingCount, $"{vm.PendingCount}");
        Check("the surface shows each proposal's own posting lines", vm.Items.All(i => i.Lines.Count > 0), "");
    }
}
