/*
 * Opens a saved .xlsx package and reports cells whose text would parse as a number but is stored
 * as a string, together with the numberStoredAsText ranges on each sheet. Read loads the shared
 * string table first, then walks each worksheet part. For each sheet it collects the ignored-error
 * rectangles and checks every string cell against them with ReadsAsNumber. TryCell and TryArea
 * turn A1-style references into column and row numbers for that containment test.
 */
using System.IO.Compression;
using System.Xml.Linq;

namespace GardeLia.Rendering;

/// <summary>
/// 保存済みの .xlsx を読み直し、数値に見えるのに文字列として入っているセルを探します。
/// Excel の「数値が文字列に格納されています」警告の付け根です。
///
/// シートごとに <c>&lt;ignoredError&gt;</c> のうち <c>numberStoredAsText</c> が付いた範囲 <c>sqref</c> を集め、
/// その範囲に覆われていないセルを指摘します。
/// </summary>
public static class XlsxTextAudit
{
    /// <summary>
    /// 監査結果です。
    /// </summary>
    /// <param name="Ranges"><c>numberStoredAsText</c> 付きの <c>&lt;ignoredError&gt;</c> に指定された矩形の数</param>
    /// <param name="Flaggable">数値に見える文字列セルの数</param>
    /// <param name="Uncovered">矩形に覆われていない、数値に見える文字列セル(シートのファイル名!セル参照 "値")</param>
    /// <param name="Strings">文字列セルの(セル参照, 値)</param>
    /// <param name="Numbers">数値セルのセル参照</param>
    public sealed record Result(
        int Ranges,
        int Flaggable,
        IReadOnlyList<string> Uncovered,
        IReadOnlyList<(string, string)> Strings,
        IReadOnlyList<string> Numbers);

    /// <summary>
    /// 文字列が数値として読めるかどうかを返します。末尾の <c>%</c> は外して判定します。
    /// </summary>
    public static bool ReadsAsNumber(string text)
    {
        // The text is trimmed before the percent sign is checked, so " 12.5 % " becomes "12.5 %"
        // and then "12.5", which parses as a number.
        var value = text.Trim();
        if (value.EndsWith('%'))
        {
            value = value[..^1].TrimEnd();
        }

        // A lone "%" leaves an empty value and is rejected here. Thousands separators and
        // exponents are allowed, so "1,234" and "1e3" count as numbers, but "(5)" does not,
        // because parentheses are not allowed.
        return value.Length > 0
            && decimal.TryParse(
                value,
                System.Globalization.NumberStyles.AllowLeadingWhite
                | System.Globalization.NumberStyles.AllowTrailingWhite
                | System.Globalization.NumberStyles.AllowLeadingSign
                | System.Globalization.NumberStyles.AllowTrailingSign
                | System.Globalization.NumberStyles.AllowDecimalPoint
                | System.Globalization.NumberStyles.AllowThousands
                | System.Globalization.NumberStyles.AllowExponent,
                System.Globalization.CultureInfo.InvariantCulture,
                out _);
    }

    /// <summary>
    /// .xlsx を読み、監査結果を返します。
    /// </summary>
    /// <param name="path">.xlsx ファイルのパス</param>
    public static Result Read(string path)
    {
        var uncovered = new List<string>();
        var strings = new List<(string Reference, string Text)>();
        var numbers = new List<string>();
        var ranges = 0;
        var flaggable = 0;

        using var document = ZipFile.OpenRead(path);
        var shared = new List<string>();
        // Only the first entry whose path ends in sharedStrings.xml is used; without one, every
        // "s" cell reads as an empty string through SharedAt.
        var sharedEntry = document.Entries.FirstOrDefault(entry => entry.FullName.EndsWith("/sharedStrings.xml", StringComparison.OrdinalIgnoreCase));
        if (sharedEntry is not null)
        {
            using var stream = sharedEntry.Open();
            // Whitespace is preserved and every t descendant of an si item is joined, so rich-text
            // runs yield one string and leading or trailing spaces stay in it.
            foreach (var item in XDocument.Load(stream, LoadOptions.PreserveWhitespace).Root!.Elements().Where(e => e.Name.LocalName == "si"))
            {
                shared.Add(string.Concat(item.Descendants().Where(e => e.Name.LocalName == "t").Select(e => e.Value)));
            }
        }

        foreach (var entry in document.Entries.Where(IsWorksheetPart))
        {
            XElement sheet;
            using (var stream = entry.Open())
            {
                sheet = XDocument.Load(stream, LoadOptions.PreserveWhitespace).Root!;
            }

            // Cells are reported under the part's file name, such as sheet1.xml, not the sheet's
            // display name.
            var name = Path.GetFileName(entry.FullName);
            var covered = new List<(int FirstColumn, int FirstRow, int LastColumn, int LastRow)>();
            foreach (var error in sheet.Descendants().Where(e => e.Name.LocalName == "ignoredError"))
            {
                var flag = (string?)error.Attribute("numberStoredAsText");
                // Only the exact attribute values "1" and "true" count; an error element without
                // the attribute, or with any other value, adds no rectangle.
                if (flag is not ("1" or "true"))
                {
                    continue;
                }

                // sqref holds references separated by spaces; pieces that TryArea cannot parse are
                // dropped without notice.
                foreach (var range in ((string?)error.Attribute("sqref") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    if (TryArea(range, out var area))
                    {
                        covered.Add(area);
                    }
                }
            }

            // The count adds up rectangles across all sheets, not ignoredError elements.
            ranges += covered.Count;

            foreach (var cell in sheet.Descendants().Where(e => e.Name.LocalName == "c"))
            {
                var reference = (string?)cell.Attribute("r") ?? "";
                // A cell with no t attribute is numeric by default.
                var type = (string?)cell.Attribute("t") ?? "n";
                var stored = cell.Elements().FirstOrDefault(e => e.Name.LocalName == "v")?.Value;
                // Numeric, boolean, error and any other cell types give null and are not treated
                // as text.
                var text = type switch
                {
                    "s" => SharedAt(shared, stored),
                    "inlineStr" => string.Concat(cell.Descendants().Where(e => e.Name.LocalName == "t").Select(e => e.Value)),
                    "str" => stored ?? "",
                    _ => null
                };
                if (text is null)
                {
                    // Numeric cells without a v element, such as styled empty cells, are not
                    // counted.
                    if (type == "n" && stored is not null)
                    {
                        numbers.Add(reference);
                    }

                    continue;
                }

                // Every text cell is recorded here, whether or not it looks numeric.
                strings.Add((reference, text));
                if (!ReadsAsNumber(text))
                {
                    continue;
                }

                flaggable++;
                // A reference that TryCell cannot parse makes the cell count as uncovered.
                if (TryCell(reference, out var column, out var row)
                    && covered.Any(a => column >= a.FirstColumn && column <= a.LastColumn && row >= a.FirstRow && row <= a.LastRow))
                {
                    continue;
                }

                // An entry looks like: sheet1.xml!B3 "42".
                uncovered.Add($"{name}!{reference} \"{text}\"");
            }
        }

        return new Result(ranges, flaggable, uncovered, strings, numbers);
    }

    /// <summary>
    /// NumberStyles.None accepts digits only, so a signed, blank or out-of-range index yields "".
    /// </summary>
    static string SharedAt(List<string> shared, string? stored)
        => int.TryParse(stored, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var index) && index < shared.Count ? shared[index] : "";

    /// <summary>
    /// Relationship parts under _rels are excluded, even when their paths also contain
    /// /worksheets/.
    /// </summary>
    public static bool IsWorksheetPart(ZipArchiveEntry entry)
        => entry.FullName.Contains("/worksheets/", StringComparison.OrdinalIgnoreCase)
            && entry.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
            && !entry.FullName.Contains("/_rels/", StringComparison.OrdinalIgnoreCase);

    public static bool TryCell(string reference, out int column, out int row)
    {
        column = 0;
        row = 0;
        // Dollar signs for absolute references are removed, so "$AB$12" is read as "AB12".
        var plain = reference.Replace("$", "");
        var index = 0;
        while (index < plain.Length && char.IsAsciiLetter(plain[index]))
        {
            // Letters form a base-26 number with no zero digit: for AB, A gives 1 and B gives
            // 1*26+2=28.
            column = column * 26 + (char.ToUpperInvariant(plain[index]) - 'A' + 1);
            index++;
        }

        // The reference needs at least one letter, then a positive run of digits only, so "A0",
        // "12" and "A" all fail.
        return index > 0 && index < plain.Length && int.TryParse(plain.AsSpan(index), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out row) && row > 0;
    }

    public static bool TryArea(string range, out (int FirstColumn, int FirstRow, int LastColumn, int LastRow) area)
    {
        area = default;
        var ends = range.Split(':');
        if (ends.Length is < 1 or > 2 || !TryCell(ends[0], out var firstColumn, out var firstRow))
        {
            return false;
        }

        // A single reference such as "C5" gives a rectangle whose first and last corners are the
        // same cell.
        var lastColumn = firstColumn;
        var lastRow = firstRow;
        if (ends.Length == 2 && !TryCell(ends[1], out lastColumn, out lastRow))
        {
            return false;
        }

        area = (firstColumn, firstRow, lastColumn, lastRow);
        return true;
    }
}
