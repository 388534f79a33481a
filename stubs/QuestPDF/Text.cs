// Stand-in for QuestPDF, written for GardeLia (no registry here serves QuestPDF). It holds only the
// members GardeLia.Rendering/src/PdfExports.cs calls. This file: registered fonts and glyph
// fallback, shaping with HarfBuzz, line wrapping, right-to-left word order, and the text element.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using QuestPDF.Infrastructure;
using SkiaSharp;
using SkiaSharp.HarfBuzz;

namespace QuestPDF.Elements;

internal static class Fonts
{
    private static readonly object Gate = new();
    private static readonly List<(string Family, SKTypeface Face)> Registered = new();
    private static readonly Dictionary<string, SKTypeface> Faces = new();
    private static readonly Dictionary<string, List<SKTypeface>> CandidateCache = new();
    private static readonly Dictionary<SKTypeface, SKShaper> Shapers = new();

    internal static void Register(string? family, Stream stream)
    {
        using var copy = new MemoryStream(); // copied: the caller may dispose the stream on return
        stream.CopyTo(copy);
        var bytes = copy.ToArray();
        var hash = Convert.ToHexString(SHA256.HashData(bytes));
        lock (Gate)
        {
            // The same file under two names is one typeface, so a PDF embeds it once.
            if (!Faces.TryGetValue(hash, out var face))
            {
                Faces[hash] = face = SKTypeface.FromData(SKData.CreateCopy(bytes))
                    ?? throw new ArgumentException("the stream holds no font that can be read", nameof(stream));
            }
            Registered.Add((family ?? face.FamilyName, face));
            CandidateCache.Clear();
        }
    }

    // Typefaces to try, in order: each requested family, then every other registered family, each at
    // the registered weight nearest the one asked for. A requested family that was not registered is
    // looked up among the machine's fonts.
    internal static List<SKTypeface> Candidates(string[]? families, int weight)
    {
        var key = weight + "|" + string.Join("|", families ?? []);
        lock (Gate)
        {
            if (CandidateCache.TryGetValue(key, out var cached)) return cached;
            var list = new List<SKTypeface>();
            foreach (var name in (families ?? []).Concat(Registered.Select(r => r.Family)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var face = Registered.Where(r => string.Equals(r.Family, name, StringComparison.OrdinalIgnoreCase)).Select(r => r.Face)
                    .OrderBy(f => Math.Abs(f.FontStyle.Weight - weight)).ThenByDescending(f => f.FontStyle.Weight).FirstOrDefault();
                face ??= SKFontManager.Default.MatchFamily(name, Style(weight)) is { } system
                    && string.Equals(system.FamilyName, name, StringComparison.OrdinalIgnoreCase) ? system : null;
                if (face != null && !list.Contains(face)) list.Add(face);
            }
            return CandidateCache[key] = list;
        }
    }

    // The first candidate with a glyph for the character, else whatever font the machine offers.
    internal static SKTypeface For(List<SKTypeface> candidates, int codepoint, int weight) =>
        candidates.FirstOrDefault(f => f.ContainsGlyph(codepoint))
        ?? SKFontManager.Default.MatchCharacter(null, Style(weight), null, codepoint)
        ?? candidates.FirstOrDefault() ?? SKTypeface.Default;

    internal static SKShaper Shaper(SKTypeface face)
    {
        lock (Gate)
        {
            if (!Shapers.TryGetValue(face, out var shaper)) Shapers[face] = shaper = new SKShaper(face);
            return shaper;
        }
    }

    private static SKFontStyle Style(int weight) => new((SKFontStyleWeight)weight, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright);
}

internal enum SpanKind { Text, PageNumber, TotalPages }

internal sealed class SpanModel
{
    internal SpanKind Kind;
    internal string Text = "";
    internal TextStyle Style = TextStyle.Empty;
}

// One font's shaped glyphs, drawn as a text blob so the PDF keeps real text in embedded fonts.
internal sealed record Run(SKTextBlob? Blob, SKColor Colour, float X, float Width, float Ascent, float Descent);

// Text between spaces: the unit of wrapping. Parts keep their source for re-shaping when split.
internal sealed class Word
{
    internal readonly List<(string Text, TextStyle Style)> Parts = new();
    internal List<Run> Runs = new();
    internal float Width, Space;
    internal int NewLines, Dir, ParagraphDir; // directions: 0 neutral, 1 left-to-right, 2 right-to-left
}

internal sealed record Line(List<(Word Word, float X)> Words, float Width, float Ascent, float Descent)
{
    internal float Height => Ascent + Descent;

    internal void Paint(SKCanvas canvas, float x, float baseline)
    {
        using var paint = new SKPaint { IsAntialias = true };
        foreach (var (word, wx) in Words)
            foreach (var run in word.Runs.Where(r => r.Blob != null))
            {
                paint.Color = run.Colour;
                canvas.DrawText(run.Blob, x + wx + run.X, baseline, paint);
            }
    }
}

internal sealed class TextEl : Element
{
    internal readonly List<SpanModel> Spans = new();
    internal TextStyle Style = TextStyle.Empty; // the block's default, under each span's own
    internal float Align;                       // 0 left, 1 right
    private int _skip;                          // lines placed on earlier pages
    private (float Width, int Page, int Total, TextStyle Style, List<Line> Lines)? _laid;

    internal override Frag? Place(Ctx ctx, float width, float height, out Element? rest)
    {
        bool numbered = Spans.Any(s => s.Kind != SpanKind.Text);
        if (_laid is not { } laid || laid.Width != width || laid.Style != ctx.PageStyle || (numbered && (laid.Page, laid.Total) != (ctx.Page, ctx.Total)))
            _laid = laid = (width, ctx.Page, ctx.Total, ctx.PageStyle, TextLayout.Lines(this, ctx, width));
        var lines = laid.Lines;
        int end = _skip;
        float used = 0;
        while (end < lines.Count && used + lines[end].Height <= height + Slack) used += lines[end++].Height;
        rest = this;
        if (end == _skip) return null;
        rest = null;
        if (end < lines.Count)
        {
            var copy = (TextEl)MemberwiseClone();
            copy._skip = end;
            rest = copy;
        }
        var shown = lines.GetRange(_skip, end - _skip);
        return new Frag(Align > 0 ? width : Math.Min(width, shown.Max(l => l.Width)), used, (c, x, y, w, _) =>
        {
            foreach (var line in shown)
            {
                line.Paint(c, x + (w - line.Width) * Align, y + line.Ascent);
                y += line.Height;
            }
        });
    }
}

internal static class TextLayout
{
    internal static List<Line> Lines(TextEl text, Ctx ctx, float maxWidth)
    {
        // Words, each with the space and the line breaks written before it.
        var words = new List<Word>();
        Word? current = null;
        float space = 0;
        int newLines = 0;
        var chars = new StringBuilder();
        var first = text.Style.Over(ctx.PageStyle).Over(TextStyle.Base);
        foreach (var span in text.Spans)
        {
            var style = span.Style.Over(text.Style).Over(ctx.PageStyle).Over(TextStyle.Base);
            if (span == text.Spans[0]) first = style;
            var content = span.Kind switch
            {
                SpanKind.PageNumber => ctx.Page.ToString(CultureInfo.InvariantCulture),
                SpanKind.TotalPages => ctx.Total.ToString(CultureInfo.InvariantCulture),
                _ => span.Text,
            };
            for (int i = 0; i <= content.Length; i++)
            {
                if (i < content.Length && content[i] is not (' ' or '\t' or '\n' or '\r'))
                {
                    chars.Append(content[i]);
                    continue;
                }
                if (chars.Length > 0) // the word so far; at the span's end it may go on in the next span
                {
                    current ??= new Word { Space = space, NewLines = newLines };
                    (space, newLines) = (0, 0);
                    current.Parts.Add((chars.ToString(), style));
                    chars.Clear();
                }
                if (i == content.Length) break;
                if (current != null) words.Add(Shape(current));
                current = null;
                if (content[i] == '\n') newLines++;
                else if (content[i] != '\r') space += SpaceWidth(style);
            }
        }
        if (current != null) words.Add(Shape(current));

        // Each paragraph (text between line breaks) reads in the direction of its first letter.
        for (int i = 0, dir = 1; i < words.Count; i++)
        {
            if (i == 0 || words[i].NewLines > 0)
                dir = words.Skip(i).TakeWhile((w, k) => k == 0 || w.NewLines == 0).Select(w => w.Dir).FirstOrDefault(d => d != 0, 1);
            words[i].ParagraphDir = dir;
        }

        var lines = new List<Line>();
        var line = new List<Word>();
        float lineWidth = 0;
        void Close()
        {
            lines.Add(Arrange(line, first));
            (line, lineWidth) = (new List<Word>(), 0);
        }
        foreach (var whole in words)
        {
            var word = whole;
            for (int i = 0; i < word.NewLines; i++) Close();
            if (line.Count > 0 && lineWidth + word.Space + word.Width > maxWidth + Element.Slack) Close();
            while (line.Count == 0 && word.Width > maxWidth + Element.Slack && word.Parts.Sum(p => p.Text.Length) > 1)
            {
                var (head, tail) = SplitWord(word, maxWidth);
                line.Add(head);
                Close();
                word = tail;
            }
            lineWidth += (line.Count > 0 ? word.Space : 0) + word.Width;
            line.Add(word);
        }
        Close();
        return lines;
    }

    private static float SpaceWidth(TextStyle style)
    {
        int weight = style.Weight ?? 400;
        using var font = new SKFont(Fonts.For(Fonts.Candidates(style.Families, weight), ' ', weight), style.Size ?? 12);
        return font.MeasureText(" ");
    }

    // Shapes each part, one run per stretch of characters that one typeface covers.
    private static Word Shape(Word word)
    {
        var runs = new List<Run>();
        float x = 0;
        foreach (var (text, style) in word.Parts)
        {
            int weight = style.Weight ?? 400, start = 0;
            var candidates = Fonts.Candidates(style.Families, weight);
            SKTypeface? face = null;
            for (int i = 0; i <= text.Length; i += i < text.Length && char.IsHighSurrogate(text[i]) ? 2 : 1)
            {
                SKTypeface? next = null;
                if (i < text.Length)
                {
                    int cp = char.ConvertToUtf32(text, i);
                    if (word.Dir == 0) word.Dir = Direction(cp);
                    // Marks and joiners stay in the run of the letter they belong to.
                    next = face != null && CharUnicodeInfo.GetUnicodeCategory(cp) is UnicodeCategory.NonSpacingMark
                        or UnicodeCategory.EnclosingMark or UnicodeCategory.Format ? face : Fonts.For(candidates, cp, weight);
                }
                if (face != null && next != face)
                {
                    runs.Add(ShapeRun(text[start..i], face, style, weight, x));
                    x += runs[^1].Width;
                    start = i;
                }
                face = next;
            }
        }
        float rx = x; // the runs of a right-to-left word read from the right
        word.Runs = word.Dir == 2 ? runs.Select(r => r with { X = rx -= r.Width }).ToList() : runs;
        word.Width = x;
        return word;
    }

    private static Run ShapeRun(string text, SKTypeface face, TextStyle style, int weight, float x)
    {
        // Faux bold only when no registered weight comes near the one asked for.
        using var font = new SKFont(face, style.Size ?? 12) { Subpixel = true, Embolden = weight >= 600 && face.FontStyle.Weight < weight - 150 };
        var shaped = Fonts.Shaper(face).Shape(text, font);
        SKTextBlob? blob = null;
        if (shaped.Codepoints.Length > 0)
        {
            using var builder = new SKTextBlobBuilder();
            var buffer = builder.AllocatePositionedRun(font, shaped.Codepoints.Length);
            shaped.Points.CopyTo(buffer.Positions);
            var glyphs = buffer.Glyphs;
            for (int i = 0; i < glyphs.Length; i++) glyphs[i] = (ushort)shaped.Codepoints[i];
            blob = builder.Build();
        }
        return new Run(blob, style.Colour ?? SKColors.Black, x, shaped.Width, -font.Metrics.Ascent, font.Metrics.Descent);
    }

    // Cuts an over-wide word after as many characters as fit (at least one).
    private static (Word Head, Word Tail) SplitWord(Word word, float maxWidth)
    {
        var flat = word.Parts.SelectMany(p => p.Text.Select(ch => (Ch: ch, p.Style))).ToList();
        Word Make(IEnumerable<(char Ch, TextStyle Style)> chars, float space, int newLines)
        {
            var made = new Word { Space = space, NewLines = newLines, ParagraphDir = word.ParagraphDir };
            foreach (var (ch, style) in chars)
            {
                if (made.Parts.Count > 0 && made.Parts[^1].Style == style) made.Parts[^1] = (made.Parts[^1].Text + ch, style);
                else made.Parts.Add((ch.ToString(), style));
            }
            return Shape(made);
        }
        int cut = Math.Clamp((int)(flat.Count * maxWidth / word.Width) + 1, 1, flat.Count - 1);
        while (cut > 1 && (char.IsLowSurrogate(flat[cut].Ch) || Make(flat.Take(cut), 0, 0).Width > maxWidth + Element.Slack)) cut--;
        return (Make(flat.Take(cut), word.Space, word.NewLines), Make(flat.Skip(cut), 0, 0));
    }

    private static int Direction(int cp) =>
        cp is >= 0x0590 and <= 0x08FF or >= 0xFB1D and <= 0xFDFF or >= 0xFE70 and <= 0xFEFF ? 2
        : char.IsLetter(char.ConvertFromUtf32(cp), 0) ? 1 : 0;

    // Places a line's words in visual order: a reduced form of the Unicode bidi algorithm, by words.
    // Neutral words take the direction around them (a number after right-to-left text goes with it),
    // then runs of levels are reversed from the highest level down.
    private static Line Arrange(List<Word> words, TextStyle emptyStyle)
    {
        if (words.Count == 0)
        {
            int weight = emptyStyle.Weight ?? 400;
            var empty = ShapeRun(" ", Fonts.For(Fonts.Candidates(emptyStyle.Families, weight), ' ', weight), emptyStyle, weight, 0);
            return new Line(new(), 0, empty.Ascent, empty.Descent);
        }
        int paragraphDir = words[0].ParagraphDir;
        var dirs = words.Select(w => w.Dir).ToArray();
        for (int i = 0; i < dirs.Length; i++)
        {
            if (dirs[i] != 0) continue;
            int before = words.Take(i).Select(w => w.Dir).LastOrDefault(d => d != 0, paragraphDir);
            int after = words.Skip(i + 1).Select(w => w.Dir).FirstOrDefault(d => d != 0, paragraphDir);
            bool number = words[i].Parts.Any(p => p.Text.Any(char.IsDigit));
            dirs[i] = number && before == 2 ? 2 : before == after ? before : paragraphDir;
        }
        var levels = dirs.Select(d => paragraphDir == 2 ? (d == 1 ? 2 : 1) : (d == 2 ? 1 : 0)).ToArray();
        var order = Enumerable.Range(0, words.Count).ToArray();
        for (int level = levels.Max(); level >= 1; level--)
            for (int i = 0, j; i < order.Length; i = Math.Max(j, i + 1))
            {
                for (j = i; j < order.Length && levels[order[j]] >= level; j++) { }
                Array.Reverse(order, i, j - i);
            }
        var placed = new List<(Word, float)>();
        float x = 0;
        for (int v = 0; v < order.Length; v++)
        {
            // The gap between visual neighbours is the space written before the later of the two.
            if (v > 0) x += words[Math.Max(order[v], order[v - 1])].Space;
            placed.Add((words[order[v]], x));
            x += words[order[v]].Width;
        }
        var runs = words.SelectMany(w => w.Runs).ToList();
        return new Line(placed, x, runs.Select(r => r.Ascent).DefaultIfEmpty(0).Max(), runs.Select(r => r.Descent).DefaultIfEmpty(0).Max());
    }
}
