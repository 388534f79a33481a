using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using ClosedXML.Excel;
using Microsoft.Win32;
using GardeLia.Kernel;
using GardeLia.Banking;
using GardeLia.ContractScan;
using GardeLia.RealEstate;
using GardeLia.Rendering;
using GardeLia.Statutory;

namespace GardeLia.Shell;

internal static partial class Gate
{
    private static void ShippedManualMatchesTheRepo(string shippedRoot)
    {
        // Walk up from the executable's folder until a folder holding GardeLia.sln turns up; an
        // installed or staged copy never finds one and the check is skipped rather than failed.
        var repo = new DirectoryInfo(AppContext.BaseDirectory);
        while (repo != null && !File.Exists(Path.Combine(repo.FullName, "GardeLia.sln"))) repo = repo.Parent;
        string? source = repo is null ? null : Path.Combine(repo.FullName, "manual");
        if (source == null || !Directory.Exists(source))
        {
            Skip("the manual beside the executable is the repo's, file for file and byte for byte",
                 "no source tree beside this build, so there is nothing to compare against");
            return;
        }

        List<string> Tree(string root, Func<string, bool> keep) =>
            Directory.GetFiles(root, "*", SearchOption.AllDirectories)
                     .Select(f => Path.GetRelativePath(root, f).Replace(Path.DirectorySeparatorChar, '/'))
                     .Where(keep)
                     .Order(StringComparer.Ordinal)
                     .ToList();

        // Only Markdown pages, PNG images and the image manifest count as manual sources, so any
        // other file in the source folder is ignored.
        bool Carried(string rel) =>
            rel.EndsWith(".md", StringComparison.OrdinalIgnoreCase)
            || rel.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
            || rel.Equals("images/manifest.tsv", StringComparison.OrdinalIgnoreCase);

        List<string> sourceTree = Tree(source, Carried);
        // The shipped side takes every file, so a stray file in the package is reported as extra.
        List<string> shipped = Tree(shippedRoot, _ => true);   // everything that is in the package, and nothing else

        // Membership ignores case, so files differing only in case of their names still pair up
        // for the byte comparison.
        var have = new HashSet<string>(shipped, StringComparer.OrdinalIgnoreCase);
        var want = new HashSet<string>(sourceTree, StringComparer.OrdinalIgnoreCase);
        var gaps = new List<string>();

        foreach (string rel in sourceTree.Where(r => !have.Contains(r))) gaps.Add("missing from the build: " + rel);
        foreach (string rel in shipped.Where(r => !want.Contains(r))) gaps.Add("in the build and not in the repo: " + rel);

        foreach (string rel in sourceTree.Where(have.Contains))
        {
            string fromRepo = Path.Combine(source, rel.Replace('/', Path.DirectorySeparatorChar));
            string fromBuild = Path.Combine(shippedRoot, rel.Replace('/', Path.DirectorySeparatorChar));
            // Both files are read whole and compared byte for byte, so a change in line endings
            // alone already counts as a difference.
            if (!File.ReadAllBytes(fromRepo).AsSpan().SequenceEqual(File.ReadAllBytes(fromBuild)))
                gaps.Add("differs from the repo's: " + rel);
        }

        // Only the first six gaps go into the detail, to keep a failure line readable; the count
        // in the title is of source files, not gaps.
        Check($"the manual beside the executable is the repo's, file for file and byte for byte ({sourceTree.Count} files)",
              gaps.Count == 0, string.Join("; ", gaps.Take(6)));
    }

    private static void ReportsNameTheCompany(string folder, string companyName)
    {
        Console.WriteLine();
        Console.WriteLine("A report says whose books it is:");

        int named = 0;
        int bareStillChecked = 0;
        int reportsSeen = 0;
        foreach (var entry in ReportRunner.All)
        {
            string reportBase = entry.Name.Replace(' ', '-');
            string dir = Path.Combine(folder, "out", reportBase);
            if (!Directory.Exists(dir)) continue;

            string? formatted = Directory.GetFiles(dir, "*-formatted.xlsx").FirstOrDefault();
            // The plain export is any xlsx in the folder whose name does not end in
            // -formatted.xlsx; a report folder lacking either file is left out of every count
            // below.
            string? bare = Directory.GetFiles(dir, "*.xlsx").FirstOrDefault(f => !f.EndsWith("-formatted.xlsx", StringComparison.OrdinalIgnoreCase));
            if (formatted == null || bare == null) continue;
            reportsSeen++;

            using (var wb = new XLWorkbook(formatted))
            {
                IXLWorksheet ws = wb.Worksheet(1);
                if (ws.Cell(2, 1).GetString() == companyName) named++;
            }
            using (var wb = new XLWorkbook(bare))
            {
                IXLWorksheet ws = wb.Worksheet(1);
                bool keptItsShape = !string.IsNullOrWhiteSpace(ws.Cell(1, 1).GetString());
                // The plain workbook must not carry the company name on row 1 or row 2, so a data
                // feed reading from row 1 keeps its columns; row 1 must still be non-blank.
                bool headingChangedColumns = ws.Cell(1, 1).GetString() != companyName
                                          && ws.Cell(2, 1).GetString() != companyName;
                if (keptItsShape && headingChangedColumns) bareStillChecked++;
            }
        }

        // Fewer than eight inspected reports fails, so an export run that produced almost nothing
        // cannot pass the checks that follow.
        Check($"the export run left reports to inspect ({reportsSeen})", reportsSeen >= 8, $"{reportsSeen}");
        // reportsSeen > 0 stops "0 of 0" from passing as all named.
        Check($"every formatted xlsx names the company on row 2 ({named}/{reportsSeen})",
              reportsSeen > 0 && named == reportsSeen, $"{named} of {reportsSeen}");
        Check($"...and NO plain xlsx does, so the data feed keeps its shape ({bareStillChecked}/{reportsSeen})",
              reportsSeen > 0 && bareStillChecked == reportsSeen, $"{bareStillChecked} of {reportsSeen}");
    }

    private static string Mt940(OpenItem item)
    {
        // MT940 amounts: two decimals with a comma separator and no thousands separator.
        string Amt(Fils f) => f.ToMajor().ToString("0.00", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',');

        // Paying the whole outstanding amount lets one statement line settle the item in full.
        Fils paid = item.Outstanding;                                                  // one receipt settles in full
        Fils charges = Fils.FromMajor(315.00m);                                        // and a charge the item does not claim
        Fils reversal = Fils.FromMajor(12345.67m);                                     // a receipt nobody can match
        // The opening balance on :60F: is zero, so closing is credits minus debits: with 1000.00
        // paid, 1000.00 - 315.00 + 12345.67 = 13030.67, written as 13030,67.
        Fils closing = new(paid.Value - charges.Value + reversal.Value);               // the closing balance

        return ":20:GATE01\r\n" +
               ":25:AE070331234567890123456\r\n" +
               ":28C:1/1\r\n" +
               ":60F:C250101AED0,00\r\n" +
               $":61:250102C{Amt(paid)}NTRF//{item.DocNo}\r\n" +
               $":86:TFR IN {item.Counterparty}\r\n" +
               ":61:250103D" + Amt(charges) + "NTRF//CHG1\r\n" +
               ":86:BANK CHARGES QTR\r\n" +
               ":61:250104C" + Amt(reversal) + "NTRF//UNKNOWN1\r\n" +
               ":86:TFR IN UNIDENTIFIED\r\n" +
               ":62F:C250104AED" + Amt(closing) + "\r\n";
    }

    private static void HouseStyle()
    {
        Console.WriteLine();
        Console.WriteLine("House style in shipped copy:");

        var about = new AboutVm();
        var settings = new SettingsVm();

        var copy = new List<string>();
        copy.AddRange(ShellVm.AllSections.Select(s => s.Label));
        copy.AddRange(ShellVm.AllSections.Where(s => s.WaitingOn != null).Select(s => s.WaitingOn!));
        copy.AddRange(about.Notices);
        copy.AddRange(about.NetworkTouchpoints);
        copy.Add(about.LaterTouchpoints);
        copy.AddRange(ShellVm.AllSections.Where(s => s.Coming != null).Select(s => s.Coming!));
        copy.Add(about.Publisher);
        copy.Add(about.Website);
        copy.AddRange(settings.Groups().Select(g => g.Name));
        copy.AddRange(settings.Groups().Select(g => g.Value));
        copy.AddRange(settings.Groups().Where(g => g.BlockedReason != null).Select(g => g.BlockedReason!));
        copy.AddRange(Enum.GetValues<ExportArtifact>().Select(ExportPolicy.Describe));
        copy.AddRange(EntitlementSourceStatuses());

        // The dashes are written as escapes so the check is unaffected by how this file is
        // encoded; the control below proves Contains does find one.
        var flagged = copy.Where(s => s.Contains('\u2014') || s.Contains('\u2013')).ToList();
        Check("no shipped UI string uses an em or en dash (estate writing rule)", flagged.Count == 0, flagged.FirstOrDefault() ?? "");
        Check("control: the scan really can see a dash when one is present", "a \u2014 b".Contains('\u2014'), "");
        // At least 40 strings are required, so the scans cannot pass by reading an almost empty
        // list.
        Check("the scan covers a meaningful amount of shipped copy", copy.Count >= 40, $"{copy.Count} strings");

        // No shipped UI string shows a ticket id, a build section, an enum name, a project name, or "(s)".
        var internalish = new System.Text.RegularExpressions.Regex(@"\(s\)|\bC[0-9]\b|\bB[0-9]+\.[0-9]|IsoCode|LeaseRail|\bX[0-9]\b|schema");
        var leaks = copy.Where(s => internalish.IsMatch(s)).ToList();
        Check("no shipped UI string carries a ticket id, build section, enum name, project name or \"(s)\"", leaks.Count == 0, leaks.FirstOrDefault() ?? "");
        // Both samples must match, so a regex that has stopped matching anything is caught.
        Check("control: that scan sees a ticket id and a \"(s)\"",
              internalish.IsMatch("lands with the C8 packaging work") && internalish.IsMatch("3 file(s)"), "");

        // Each platform's About names its own store as a network touchpoint and never the other platform's; both values are
        // checked, since this run is on only one of them.
        IReadOnlyList<string> ownTouchpoints = AboutVm.NetworkTouchpointsOn(true);
        // The argument chooses the platform; true is the one checked for the App Store, false the
        // one checked for the Microsoft Store.
        IReadOnlyList<string> otherTouchpoints = AboutVm.NetworkTouchpointsOn(false);
        Check("the Mac's About names the App Store, and not the Microsoft Store, as its store touchpoint",
              ownTouchpoints.Any(p => p.Contains("App Store", StringComparison.Ordinal)) &&
              !ownTouchpoints.Any(p => p.Contains("Microsoft", StringComparison.Ordinal)),
              ownTouchpoints[0]);
        Check("...and the Windows About still names the Microsoft Store",
              otherTouchpoints.Any(p => p.Contains("Microsoft Store", StringComparison.Ordinal)), otherTouchpoints[0]);
        // The licence notices follow the platform too: Avalonia ships only in the Mac build, so both values are checked.
        Check("the Mac's notices name Avalonia, which only the Mac build ships, and the Windows notices do not",
              AboutVm.NoticesOn(true).Any(n => n.StartsWith("Avalonia", StringComparison.Ordinal)) &&
              !AboutVm.NoticesOn(false).Any(n => n.StartsWith("Avalonia", StringComparison.Ordinal)), "");
        // These platform lines are added only after the first dash scan, so the scan below is the
        // one that covers them.
        copy.AddRange(ownTouchpoints);
        copy.AddRange(AboutVm.NoticesOn(true));
        Check("...and neither platform's lines use an em or en dash",
              !copy.Any(s => s.Contains('—') || s.Contains('–')), "");

        // The Store description frames the product by the need it serves, never by a geography.
        string? manifest = FindRepoFile("packaging/AppxManifest.xml");
        if (manifest == null)
            Console.WriteLine("  SKIP  Store-description check: running outside the repo (staged or installed layout).");
        else
        {
            string description = "";
            bool wellFormed = true;
            try
            {
                // Matching on LocalName finds VisualElements whatever XML namespace the manifest
                // puts it in.
                var vx = System.Xml.Linq.XDocument.Load(manifest).Descendants().FirstOrDefault(e => e.Name.LocalName == "VisualElements");
                description = vx?.Attribute("Description")?.Value ?? "";
            }
            catch (System.Xml.XmlException ex) { wellFormed = false; Check("the packaging manifest is well-formed XML", false, ex.Message); }
            if (wellFormed) Check("the packaging manifest is well-formed XML", true, "");
            // The match ignores case, so "uae" or "dubai" anywhere in the description is caught.
            string? geo = new[] { "GCC", "Gulf", "MENA", "Dubai", "Emirates", "UAE" }
                          .FirstOrDefault(g => description.Contains(g, StringComparison.OrdinalIgnoreCase));
            Check("the Store description does not frame the product by geography (owner ruling)",
                  description.Length > 0 && geo == null, geo == null ? description : $"contains \"{geo}\": {description}");
        }

        // No logo file under design/identity carries a comment of its own.
        string? artwork = FindRepoDirectory("design/identity");
        if (artwork == null)
            Console.WriteLine("  SKIP  SVG-comment check: running outside the repo (staged or installed layout).");
        else
        {
            var svgs = Directory.GetFiles(artwork, "*.svg");
            var withComments = svgs.Where(f => File.ReadAllText(f).Contains("<!--", StringComparison.Ordinal)).ToList();
            // An empty folder fails, so a moved artwork folder cannot pass with zero files
            // checked.
            Check($"no shipped SVG carries a comment ({svgs.Length} checked)", svgs.Length > 0 && withComments.Count == 0,
                  withComments.Count > 0 ? Path.GetFileName(withComments[0]) : "none found to check");
        }
    }

    /// <summary>
    /// Every word the Upgrade screen shows for every source, and what it offers beside the pay route - read off the
    /// pieces that own them, not redeclared, so this gate cannot agree with a copy of the strings it is checking.
    /// </summary>
    private static IEnumerable<string> EntitlementSourceStatuses()
    {
        foreach (EntitlementSource src in Enum.GetValues<EntitlementSource>())
        {
            // Each source is viewed once with no capabilities and once with caps.remove, so the
            // status text for both states is scanned.
            yield return new EntitlementView(new HashSet<string>(), src).StatusText;
            yield return new EntitlementView(new HashSet<string> { "caps.remove" }, src).StatusText;

            // The notice a source shows beside the pay route is shipped copy too.
            if (new EntitlementView(new HashSet<string>(), src).Notice is { } notice)
                yield return notice;
        }
    }

    private static void HeadingsSitOverTheirText(FrameworkElement? bill, string theme)
    {
        // A column heading sits over where the text of its box starts, so it reads as belonging to its column even before
        // the box holds a single character.
        if (bill == null) { Check($"S7 ({theme}): the bill form is open", false, ""); return; }
        Measured(bill);

        var texts = Descendants<TextBlock>(bill);
        var boxes = Descendants<TextBox>(bill);
        foreach ((string heading, string box) in new[] { ("Property", "Line 1 property"), ("Description", "Line 1 description") })
        {
            // The heading that stands over the box: the padded TextBlock whose words are this heading.
            var head = texts.FirstOrDefault(t => t.Text == heading && t.Padding.Left > 0);
            // The box is found by its automation name, not by its place in the tree.
            var input = boxes.FirstOrDefault(x => AutomationProperties.GetName(x) == box);
            if (head == null || input == null) { Check($"S7 ({theme}): '{heading}' heading and its box are drawn", false, ""); continue; }

            // The heading's text starts after its left padding, and the box's text starts after
            // border, padding and two more units; both points are taken in the bill's coordinates.
            double headX = head.TranslatePoint(new Point(head.Padding.Left, 0), bill).X;
            double columnX = input.TranslatePoint(new Point(input.BorderThickness.Left + input.Padding.Left + 2, 0), bill).X;
            // Up to 1.5 units of difference still counts as aligned, to allow for rounding in
            // layout.
            Check($"S7 ({theme}): '{heading}' starts over its column's text ({headX:0.0} vs {columnX:0.0})",
                  Math.Abs(headX - columnX) <= 1.5, "");
        }
    }

    private static System.Windows.Media.Color FaceColour(System.Windows.Controls.Button button)
    {
        // Lay this control's own chrome out on its own, with no window around it.
        button.Measure(new Size(200, 40));
        // The button is laid out at least 60 by 30 so it fills the 60 by 30 bitmap and the sampled
        // pixel falls on the button.
        button.Arrange(new Rect(0, 0, Math.Max(button.DesiredSize.Width, 60), Math.Max(button.DesiredSize.Height, 30)));
        button.UpdateLayout();

        var bmp = new RenderTargetBitmap(60, 30, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bmp.Render(button);
        var pixel = new byte[4];
        bmp.CopyPixels(new Int32Rect(5, 15, 1, 1), pixel, 4, 0);        // left of the glyph, inside the chrome
        // Pbgra32 stores bytes as blue, green, red, alpha, so the order is reversed here and alpha
        // is dropped.
        return System.Windows.Media.Color.FromRgb(pixel[2], pixel[1], pixel[0]);
    }
}
