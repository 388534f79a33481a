/*
 * Reads the Markdown files of a manual folder into chapters of blocks, finds text in them for
 * Help, and prints them as a PDF. Beside sorts the files and hands each to Read, which walks its
 * lines and gathers plain lines into a paragraph until a blank, heading, image or table line
 * closes it. Lines that look like lists, quotes, fences or markup are kept as text and also noted
 * in one list shared by every chapter. Search and ManualPdf both flatten blocks through TextOf.
 */
using System.Text.RegularExpressions;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace GardeLia.Rendering;

/// <summary>
/// The user manual: the Markdown chapters of the <c>manual/</c> folder, in file-name order, read into
/// the blocks Help and the printed copy draw. A line no block can hold is listed in <see cref="Unsupported"/>.
/// </summary>
public sealed partial class ManualDoc
{
    public string Root { get; }
    public IReadOnlyList<ManualChapter> Chapters { get; }
    public IReadOnlyList<string> Unsupported { get; }

    private ManualDoc(string root, IReadOnlyList<ManualChapter> chapters, IReadOnlyList<string> unsupported)
        => (Root, Chapters, Unsupported) = (root, chapters, unsupported);

    /// <summary>The manual in the <c>manual/</c> folder under <paramref name="dir"/>, or null when there is none.</summary>
    public static ManualDoc? Beside(string dir)
    {
        var root = Path.Combine(dir, "manual");
        if (!Directory.Exists(root)) return null;
        var unsupported = new List<string>();
        // Ordinal order compares character by character, so "02-…" comes before "10-…", but "10-…"
        // comes before "2-…".
        var chapters = Directory.GetFiles(root, "*.md").Order(StringComparer.Ordinal)
            .Select(f => Read(Path.GetFileName(f), File.ReadAllLines(f), unsupported)).ToList();
        return new ManualDoc(root, chapters, unsupported);
    }

    private static ManualChapter Read(string fileName, string[] lines, List<string> unsupported)
    {
        var blocks = new List<ManualBlock>();
        var paragraph = new List<string>();
        // Collected lines are joined with single spaces, so a paragraph wrapped over several
        // source lines becomes one; with nothing collected no block is added, so runs of blank
        // lines add nothing.
        void EndParagraph()
        {
            if (paragraph.Count > 0) blocks.Add(new ManualParagraph(Spans(string.Join(" ", paragraph))));
            paragraph.Clear();
        }
        for (var i = 0; i < lines.Length; i++)
        {
            // Trimmed first, so indented text reads as flush text and the anchored patterns below
            // match it.
            var line = lines[i].Trim();
            Match m;
            if (line.Length == 0) EndParagraph();
            else if ((m = HeadingLine().Match(line)).Success)
            {
                EndParagraph();
                // Group 1 is the run of '#', so "### Backups" becomes a level-3 heading with the
                // text "Backups".
                blocks.Add(new ManualHeading(m.Groups[1].Length, m.Groups[2].Value.Trim()));
            }
            else if ((m = ImageLine().Match(line)).Success)
            {
                EndParagraph();
                // The path comes from group 2 and the alt text from group 1; only a line holding
                // nothing but the image matches.
                blocks.Add(new ManualImage(m.Groups[2].Value, m.Groups[1].Value));
            }
            else if (line.StartsWith('|'))
            {
                EndParagraph();
                var rows = new List<IReadOnlyList<string>>();
                // Takes every following line that starts with '|', skipping divider rows made only
                // of pipes, dashes, colons and spaces; "| Key | Does |" becomes ["Key", "Does"].
                for (; i < lines.Length && lines[i].Trim().StartsWith('|'); i++)
                    if (!Regex.IsMatch(lines[i], @"^\s*\|[\s:|-]+\|\s*$"))
                        rows.Add(lines[i].Trim().Trim('|').Split('|').Select(c => c.Trim()).ToList());
                // The loop stopped one past the table, so this step back lets the outer loop's i++
                // land on that line instead of skipping it.
                i--;
                // The first kept row is the header; the rest are data rows.
                blocks.Add(new ManualTable(rows[0], rows.Skip(1).ToList()));
            }
            else
            {
                // Lists, quotes, code fences and markup have no block of their own.
                if (Regex.IsMatch(line, @"^([-*+>]\s|\d+\.\s|```|<)"))
                    unsupported.Add($"{fileName}:{i + 1}: {line}");
                // The noted line still joins the paragraph, so its words, markers included, are
                // shown.
                paragraph.Add(line);
            }
        }
        EndParagraph();
        // The first level-1 heading anywhere in the chapter names it; without one, a file
        // "03-leases.md" is titled "03-leases".
        var title = blocks.OfType<ManualHeading>().FirstOrDefault(h => h.Level == 1)?.Text
            ?? Path.GetFileNameWithoutExtension(fileName);
        return new ManualChapter(fileName, title, blocks);
    }

    /// <summary>Plain text, with <c>**bold**</c> and <c>`code`</c> spans.</summary>
    private static List<ManualSpan> Spans(string text)
        => SpanParts().Split(text).Where(p => p.Length > 0).Select(p =>
            p.Length > 4 && p.StartsWith("**") && p.EndsWith("**") ? new ManualSpan(p[2..^2], Bold: true)
            : p.Length > 2 && p.StartsWith('`') && p.EndsWith('`') ? new ManualSpan(p[1..^1], Code: true)
            : new ManualSpan(p)).ToList();

    /// <summary>The blocks whose text holds <paramref name="query"/>, ignoring case, each with the heading above
    /// it and about <paramref name="snippetLength"/> characters around the match.</summary>
    public IReadOnlyList<ManualHit> Search(string query, int snippetLength)
    {
        var hits = new List<ManualHit>();
        // A blank query returns no hits without scanning.
        if (string.IsNullOrWhiteSpace(query)) return hits;
        query = query.Trim();
        for (var c = 0; c < Chapters.Count; c++)
        {
            var heading = Chapters[c].Title;
            foreach (var block in Chapters[c].Blocks)
            {
                // Starts as the chapter title and moves to each heading met, so a hit names the
                // nearest heading at or above it, a heading naming itself.
                if (block is ManualHeading h) heading = h.Text;
                var text = TextOf(block);
                var at = text.IndexOf(query, StringComparison.OrdinalIgnoreCase);
                if (at < 0) continue;
                // Centres the match in the window, pulled back to end at the text's end and never
                // before 0: snippet 40, query 6, match at 100 in 300 characters gives 100 - 17 =
                // 83; in 110 characters it gives 70.
                var start = Math.Max(0, Math.Min(at - (snippetLength - query.Length) / 2, text.Length - snippetLength));
                var length = Math.Min(snippetLength, text.Length - start);
                // Only the first match in a block counts; an ellipsis marks each end where the
                // snippet cuts the text.
                hits.Add(new ManualHit(c, Chapters[c].Title, heading,
                    (start > 0 ? "…" : "") + text.Substring(start, length).Trim() + (start + length < text.Length ? "…" : "")));
            }
        }
        return hits;
    }

    /// <summary>
    /// Table cells are joined by spaces, headers first; any other block kind gives "", which a
    /// non-blank query never matches.
    /// </summary>
    internal static string TextOf(ManualBlock block) => block switch
    {
        ManualHeading h => h.Text,
        ManualParagraph p => p.Text,
        ManualTable t => string.Join(" ", t.Headers.Concat(t.Rows.SelectMany(r => r))),
        ManualImage i => i.Alt,
        _ => "",
    };

    /// <summary>
    /// At least one space must follow the hashes, so "#Title" stays a paragraph line.
    /// </summary>
    [GeneratedRegex(@"^(#{1,6})\s+(.+)$")]
    private static partial Regex HeadingLine();

    [GeneratedRegex(@"^!\[([^\]]*)\]\(([^)]+)\)$")]
    private static partial Regex ImageLine();

    /// <summary>
    /// The capture group makes Split keep each bold or code piece as its own part between the plain
    /// text.
    /// </summary>
    [GeneratedRegex(@"(\*\*[^*]+\*\*|`[^`]+`)")]
    private static partial Regex SpanParts();
}

/// <summary>The manual as an A4 PDF, with the version and page numbers in the footer.</summary>
public static class ManualPdf
{
    public static void Save(ManualDoc doc, string path, string version)
    {
        PdfExports.EnsureFonts();
        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(2, Unit.Centimetre);
                page.DefaultTextStyle(t => t.FontSize(10.5f).FontFamily(PdfExports.ArabicFont));
                page.Content().Column(col =>
                {
                    // Every chapter flows into one column with no break between chapters; an image
                    // is printed as its alt text.
                    foreach (var block in doc.Chapters.SelectMany(c => c.Blocks))
                    {
                        if (block is ManualHeading h)
                            col.Item().PaddingTop(h.Level == 1 ? 18 : 10).Text(h.Text).FontSize(h.Level == 1 ? 18 : 13).Bold();
                        else if (block is ManualTable table)
                            col.Item().PaddingTop(6).Table(t =>
                            {
                                t.ColumnsDefinition(c => { foreach (var _ in table.Headers) c.RelativeColumn(1); });
                                t.Header(hd => { foreach (var head in table.Headers) hd.Cell().Background("#E6EEF4").Padding(3).Text(head).Bold(); });
                                foreach (var row in table.Rows)
                                    for (var i = 0; i < table.Headers.Count; i++)
                                        t.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Medium).Padding(3).Text(i < row.Count ? row[i] : "");
                            });
                        else
                            col.Item().PaddingTop(6).Text(ManualDoc.TextOf(block));
                    }
                });
                // Reads, for example, "GardeLia 2.1 user manual · page 3 of 12".
                page.Footer().AlignCenter().Text(x =>
                {
                    x.Span($"GardeLia {version} user manual · page ");
                    x.CurrentPageNumber();
                    x.Span(" of ");
                    x.TotalPages();
                });
            });
        }).GeneratePdf(path);
    }
}
