using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;

namespace GardeLia.Rendering;

/// <summary>
/// Keeps Excel from deciding what a code in the accounting output is.
/// </summary>
/// <remarks>
/// Codes such as property, lease or cheque numbers are written as text, and Excel flags
/// such cells with the green "number stored as text" triangle. The fix belongs in the
/// file: an ignoredError entry that says the cells were stored as text on purpose.
/// </remarks>
public static class XlsxNumberAsText
{
    /// <summary>The last row a worksheet can hold.</summary>
    public const int LastSheetRow = 1048576;

    /// <summary>
    /// Writes the cells of a block - header included - as an excel cell range.
    /// </summary>
    /// <remarks>
    /// A block is a rectangle, so the range is the two corner references: column letters
    /// are base-26 over A-Z.
    /// </remarks>
    public static string Area(int firstRow, int firstColumn, int lastRow, int lastColumn)
    {
        // Row 0 or a reversed row range is rejected before any letters are built.
        if (firstRow < 1 || lastRow < firstRow) throw new ArgumentOutOfRangeException(nameof(lastRow));
        if (lastColumn < firstColumn) throw new ArgumentOutOfRangeException(nameof(lastColumn));
        return $"{ColumnLetters(firstColumn)}{firstRow}:{ColumnLetters(lastColumn)}{lastRow}";
    }

    /// <summary>The whole column, header and all, from the first row to the last.</summary>
    public static string WholeColumn(int column) => Area(1, column, LastSheetRow, column);

    public static string ColumnLetters(int column)
    {
        if (column < 1) throw new ArgumentOutOfRangeException(nameof(column));
        var letters = "";
        // Base 26 with no zero digit, so subtract one before each step: 27 gives AA, 52 gives AZ,
        // 703 gives AAA.
        for (var n = column; n > 0; n = (n - 1) / 26)
            letters = (char)('A' + (n - 1) % 26) + letters;
        return letters;
    }

    /// <summary>
    /// Marks every cell of every named block in <paramref name="path"/> as text.
    /// </summary>
    /// <remarks>
    /// The work ClosedXML has no API for. The file is read into memory, each worksheet part
    /// named by a block is rewritten with its ignoredError entries, and the result is
    /// written back over the file.
    /// </remarks>
    public static void Ignore(string path, params Block[] blocks)
    {
        // With no blocks the file is neither read nor rewritten.
        if (blocks.Length == 0) return;
        using var buffer = new MemoryStream();
        // The copy lets the archive update in memory; the file is only overwritten once every
        // sheet has been edited, so a throw leaves it untouched.
        using (var source = File.OpenRead(path)) source.CopyTo(buffer);
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Update, leaveOpen: true))
        {
            // A workbook has its sheets' parts at paths of its own choosing, so the
            // block names are looked up through the relationships the way a reader finds
            // them, and a named block that matches no sheet throws rather than
            // marking nothing.
            var parts = SheetParts(zip);
            // Sheet names compare ordinally, so a block's sheet name must match the workbook's
            // name exactly, case included.
            foreach (var sheet in blocks.GroupBy(b => b.Sheet, StringComparer.Ordinal))
            {
                if (!parts.TryGetValue(sheet.Key, out var part))
                    throw new InvalidOperationException(Path.GetFileName(path) + " has no worksheet named '" + sheet.Key + "'.");
                var entry = zip.GetEntry(part) ?? throw new InvalidOperationException(Path.GetFileName(path)
                    + " names a worksheet part it does not hold: " + part + ".");
                var ranges = sheet.Select(b => b.Cells).ToList();
                // All ranges for one sheet go in a single rewrite so the part is opened once.
                Rewrite(entry, doc => AddIgnoredErrors(doc, ranges));
            }
        }
        // The archive is disposed before this line so its central directory is written into the
        // buffer first.
        File.WriteAllBytes(path, buffer.ToArray());
    }

    /// <summary>
    /// Puts the ignoredErrors element where the schema allows, without reordering anything
    /// already there, and adds one ignoredError per range.
    /// </summary>
    /// <remarks>
    /// CT_Worksheet is a sequence, so a sheet that has no ignoredErrors element gets it right
    /// after the last child that the schema places before it, or first if there is none.
    /// </remarks>
    public static void AddIgnoredErrors(XDocument worksheet, IEnumerable<string> ranges)
    {
        var sheet = worksheet.Root ?? throw new InvalidOperationException("the worksheet part has no root element.");
        XNamespace ns = sheet.Name.Namespace;
        // An existing ignoredErrors element is reused and extended, not replaced.
        var errors = sheet.Element(ns + "ignoredErrors");
        if (errors == null)
        {
            errors = new XElement(ns + "ignoredErrors");
            var last = sheet.Elements()
                .LastOrDefault(e => e.Name.Namespace == ns && !AfterIgnoredErrors.Contains(e.Name.LocalName));
            // A sheet holding only elements that belong after ignoredErrors gets it as its first
            // child.
            if (last == null) sheet.AddFirst(errors); else last.AddAfterSelf(errors);
        }
        var lists = errors.Element(ns + "extLst");
        foreach (var range in ranges)
        {
            var mark = new XElement(ns + "ignoredError",
                new XAttribute("sqref", range), new XAttribute("numberStoredAsText", "1"));
            // Inside ignoredErrors the ignoredError entries must precede any extLst, so new ones
            // go before it when present.
            if (lists == null) errors.Add(mark); else lists.AddBeforeSelf(mark);
        }
    }

    /// <summary>
    /// The package's workbook-to-sheet-part map, read through the relationships parts rather
    /// than guessed.
    /// </summary>
    private static Dictionary<string, string> SheetParts(ZipArchive zip)
    {
        var top = Load(zip, "_rels/.rels");
        var workbook = top.Root!.Elements()
            .Where(r => ((string?)r.Attribute("Type") ?? "").EndsWith("/officeDocument", StringComparison.Ordinal))
            .Select(r => (string?)r.Attribute("Target"))
            .FirstOrDefault(t => !string.IsNullOrEmpty(t))
            ?? throw new InvalidOperationException("the package names no workbook part.");
        // The package-level relationships resolve against the root, hence the empty base
        // directory.
        var workbookPart = Resolve("", workbook);

        var refs = Load(zip, RelationshipsOf(workbookPart));
        var targets = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var r in refs.Root!.Elements())
        {
            var id = (string?)r.Attribute("Id");
            var target = (string?)r.Attribute("Target");
            // A repeated Id keeps its last Target.
            if (id != null && target != null) targets[id] = target;
        }

        var parts = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var sheet in Load(zip, workbookPart).Root!.Descendants().Where(e => e.Name.LocalName == "sheet"))
        {
            var name = (string?)sheet.Attribute("name");
            // the relationship id is the namespaced "id" attribute (r:id); the plain
            // attributes of the sheet element are in no namespace.
            var id = sheet.Attributes().FirstOrDefault(a => a.Name.LocalName == "id" && a.Name.Namespace != XNamespace.None)?.Value;
            // Sheets whose relationship cannot be found are left out, so blocks naming them throw
            // in Ignore.
            if (name != null && id != null && targets.TryGetValue(id, out var target))
                parts[name] = Resolve(DirectoryOf(workbookPart), target);
        }
        return parts;
    }

    private static XDocument Load(ZipArchive zip, string partName)
    {
        using var stream = (zip.GetEntry(partName) ?? throw new InvalidOperationException(
            "the package has no part named " + partName + ".")).Open();
        // Whitespace is kept so rewritten parts differ only where edited.
        return XDocument.Load(stream, LoadOptions.PreserveWhitespace);
    }

    /// <summary>Rewrites one part in place with the edited document.</summary>
    private static void Rewrite(ZipArchiveEntry entry, Action<XDocument> edit)
    {
        using var stream = entry.Open();
        var document = XDocument.Load(stream, LoadOptions.PreserveWhitespace);
        edit(document);
        // The part is truncated before saving; a shorter document would otherwise leave old bytes
        // at its end.
        stream.Position = 0;
        stream.SetLength(0);
        // UTF-8 without a byte-order mark is written.
        using var writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new System.Text.UTF8Encoding(false) });
        document.Save(writer);
    }

    private static string DirectoryOf(string partName)
    {
        var at = partName.LastIndexOf('/');
        return at < 0 ? "" : partName[..at];
    }

    private static string RelationshipsOf(string partName)
    {
        var directory = DirectoryOf(partName);
        // For xl/workbook.xml this gives xl/_rels/workbook.xml.rels; a root-level part gives
        // _rels/name.rels.
        var file = partName[(directory.Length == 0 ? 0 : directory.Length + 1)..];
        return (directory.Length == 0 ? "" : directory + "/") + "_rels/" + file + ".rels";
    }

    /// <summary>Joins a part's directory to a relationship target, which is written
    /// relative to the part it belongs to - to the package root, when it starts with '/'.</summary>
    private static string Resolve(string baseDirectory, string target)
    {
        if (target.StartsWith('/')) return target.TrimStart('/');
        var parts = new List<string>(baseDirectory.Split('/', StringSplitOptions.RemoveEmptyEntries));
        foreach (var step in target.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (step == ".") continue;
            // A '..' beyond the root is dropped rather than failing, so the result never climbs
            // above the package.
            if (step == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); }
            else parts.Add(step);
        }
        return string.Join("/", parts);
    }

    /// <summary>
    /// The elements CT_Worksheet's sequence puts after ignoredErrors.
    /// </summary>
    private static readonly HashSet<string> AfterIgnoredErrors = new(StringComparer.Ordinal)
    {
        "smartTags", "drawing", "legacyDrawing", "legacyDrawingHF", "drawingHF",
        "picture", "oleObjects", "controls", "webPublishItems", "tableParts", "extLst",
    };

    /// <summary>A named block of cells inside a worksheet, given as a cell range.</summary>
    public readonly record struct Block(string Sheet, string Cells);
}
