namespace GardeLia.Rendering;

/// <summary>A heading of the given level.</summary>
public sealed record ManualHeading(int Level, string Text) : ManualBlock;

/// <summary>A styled paragraph made of spans.</summary>
public sealed record ManualParagraph(IReadOnlyList<ManualSpan> Spans) : ManualBlock
{
    /// <summary>
    /// Joins the span texts in order with no separator, so spans must carry their own spacing. For
    /// example, spans "Net " and "total" give "Net total", and a paragraph with no spans gives an
    /// empty string.
    /// </summary>
    public string Text => string.Concat(Spans.Select(s => s.Text));
}

/// <summary>A small table.</summary>
public sealed record ManualTable(IReadOnlyList<string> Headers, IReadOnlyList<IReadOnlyList<string>> Rows) : ManualBlock;

/// <summary>An image, by relative path.</summary>
public sealed record ManualImage(string RelativePath, string Alt) : ManualBlock;

/// <summary>One chapter of the manual.</summary>
public sealed record ManualChapter(string FileName, string Title, IReadOnlyList<ManualBlock> Blocks);

/// <summary>One search hit — a chapter, the heading above the match, and a snippet.</summary>
public sealed record ManualHit(int ChapterIndex, string ChapterTitle, string Heading, string Snippet);
