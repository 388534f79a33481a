// Stand-in for QuestPDF, written for GardeLia (no registry here serves QuestPDF). It holds only the
// members GardeLia.Rendering/src/PdfExports.cs calls. This file: the fluent API that builds the
// element tree (Elements.cs, Text.cs) and the PDF / PNG generation entry points (Output.cs).
using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class Document : IDocument
{
    internal readonly List<PageDescriptor> Pages = new();
    private Document() { }

    public static Document Create(Action<DocumentContainer> handler)
    {
        var document = new Document();
        handler(new DocumentContainer(document.Pages));
        return document;
    }
}

public sealed class DocumentContainer
{
    private readonly List<PageDescriptor> _pages;
    internal DocumentContainer(List<PageDescriptor> pages) => _pages = pages;

    // One page set: its content flows over as many pages as it needs.
    public void Page(Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        _pages.Add(page);
    }
}

public sealed class PageDescriptor
{
    internal PageSize PageSize = PageSizes.A4;
    internal float MarginPt;
    internal TextStyle Style = TextStyle.Empty;
    internal readonly Slot HeaderSlot = new(), ContentSlot = new(), FooterSlot = new();
    internal PageDescriptor() { }

    public void Size(PageSize size) => PageSize = size;
    /// <summary>
    /// Only centimetres are converted to points here, and the unit must always be given. Real
    /// QuestPDF also accepts points, inches and other units, and uses points when no unit is
    /// passed.
    /// </summary>
    public void Margin(float value, Unit unit) =>
        MarginPt = value * (unit == Unit.Centimetre ? 72 / 2.54f : throw new ArgumentOutOfRangeException(nameof(unit)));
    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Style = handler(Style);
    public IContainer Header() => HeaderSlot;   // laid out again at the top of every page
    public IContainer Content() => ContentSlot;
    public IContainer Footer() => FooterSlot;   // laid out again at the bottom of every page
}

public sealed class ColumnDescriptor
{
    internal readonly List<Element> Items = new();
    internal ColumnDescriptor() { }
    public IContainer Item() => Slot.In(Items);
}

public sealed class RowDescriptor
{
    internal readonly List<float> Sizes = new();
    internal readonly List<Element> Items = new();
    internal RowDescriptor() { }

    public IContainer RelativeItem(float size = 1)
    {
        Sizes.Add(size);
        return Slot.In(Items);
    }
}

public sealed class TableDescriptor
{
    internal readonly List<float> Columns = new();
    internal readonly List<Element> HeaderCells = new(), Cells = new();
    internal TableDescriptor() { }

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(new TableColumnsDefinitionDescriptor(Columns));
    // Header cells are laid out again at the top of every page the table reaches.
    public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(HeaderCells));
    // Cells fill the rows left to right, one column each.
    public IContainer Cell() => Slot.In(Cells);
}

public sealed class TableColumnsDefinitionDescriptor
{
    private readonly List<float> _columns;
    internal TableColumnsDefinitionDescriptor(List<float> columns) => _columns = columns;
    public void RelativeColumn(float width = 1) => _columns.Add(width);
}

public sealed class TableCellDescriptor
{
    private readonly List<Element> _cells;
    internal TableCellDescriptor(List<Element> cells) => _cells = cells;
    public IContainer Cell() => Slot.In(_cells);
}

public sealed class TextDescriptor
{
    private readonly TextEl _text;
    internal TextDescriptor(TextEl text) => _text = text;

    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => _text.Style = handler(_text.Style);
    public TextSpanDescriptor Span(string? text) => Add(SpanKind.Text, text);
    public TextSpanDescriptor CurrentPageNumber() => Add(SpanKind.PageNumber, null);
    public TextSpanDescriptor TotalPages() => Add(SpanKind.TotalPages, null);

    private TextSpanDescriptor Add(SpanKind kind, string? text)
    {
        var span = new SpanModel { Kind = kind, Text = text ?? "" };
        _text.Spans.Add(span);
        return new TextSpanDescriptor(span);
    }
}

public class TextSpanDescriptor
{
    internal readonly SpanModel Span;
    internal TextSpanDescriptor(SpanModel span) => Span = span;
}

public sealed class TextBlockDescriptor : TextSpanDescriptor
{
    private readonly TextEl _text;
    internal TextBlockDescriptor(TextEl text, SpanModel span) : base(span) => _text = text;

    // Every line of the block sits against the right edge of the space it gets.
    public TextBlockDescriptor AlignRight()
    {
        _text.Align = 1;
        return this;
    }
}

public static class TextSpanDescriptorExtensions
{
    public static T FontSize<T>(this T span, float size) where T : TextSpanDescriptor => Set(span, s => s.Size = size);
    public static T FontFamily<T>(this T span, params string[] families) where T : TextSpanDescriptor => Set(span, s => s.Families = families);
    public static T FontColor<T>(this T span, Color color) where T : TextSpanDescriptor => Set(span, s => s.Colour = color.Value);
    public static T SemiBold<T>(this T span) where T : TextSpanDescriptor => Set(span, s => s.Weight = 600);
    public static T Bold<T>(this T span) where T : TextSpanDescriptor => Set(span, s => s.Weight = 700);

    private static T Set<T>(T span, Action<TextStyle> change) where T : TextSpanDescriptor
    {
        span.Span.Style = span.Span.Style.With(change);
        return span;
    }
}

public static class TextStyleExtensions
{
    public static TextStyle FontSize(this TextStyle style, float size) => style.With(s => s.Size = size);
    // Families in order of preference: a character is drawn in the first that has a glyph for it.
    public static TextStyle FontFamily(this TextStyle style, params string[] families) => style.With(s => s.Families = families);
    public static TextStyle FontColor(this TextStyle style, Color color) => style.With(s => s.Colour = color.Value);
}

public static class ElementExtensions
{
    public static void Column(this IContainer container, Action<ColumnDescriptor> handler) =>
        Put(container, Build(new ColumnDescriptor(), handler, c => new ColumnEl(c.Items)));
    public static void Row(this IContainer container, Action<RowDescriptor> handler) =>
        Put(container, Build(new RowDescriptor(), handler, r => new RowEl(r.Sizes.ToArray(), r.Items.ToArray())));
    public static void Table(this IContainer container, Action<TableDescriptor> handler) =>
        Put(container, Build(new TableDescriptor(), handler, t => TableEl.From(t.Columns.ToArray(), t.HeaderCells, t.Cells)));

    public static TextBlockDescriptor Text(this IContainer container, string? text)
    {
        var block = Put(container, new TextEl());
        var span = new SpanModel { Text = text ?? "" };
        block.Spans.Add(span);
        return new TextBlockDescriptor(block, span);
    }

    public static void Text(this IContainer container, Action<TextDescriptor> handler) => handler(new TextDescriptor(Put(container, new TextEl())));

    // Fills the whole space the container is given (in a table cell: the full row height).
    public static IContainer Background(this IContainer container, Color color) => Put(container, new BackgroundEl { Colour = color.Value });

    public static IContainer Padding(this IContainer container, float value) => Put(container, new PaddingEl { L = value, T = value, R = value, B = value });
    public static IContainer PaddingTop(this IContainer container, float value) => Put(container, new PaddingEl { T = value });
    public static IContainer PaddingVertical(this IContainer container, float value) => Put(container, new PaddingEl { T = value, B = value });

    // Consecutive Border* calls shape one border; its lines are drawn inside the edges and take no room.
    public static IContainer BorderTop(this IContainer container, float value) => Border(container, b => b.T = value);
    public static IContainer BorderBottom(this IContainer container, float value) => Border(container, b => b.B = value);
    public static IContainer BorderLeft(this IContainer container, float value) => Border(container, b => b.L = value);
    public static IContainer BorderColor(this IContainer container, Color color) => Border(container, b => b.Colour = color.Value);

    public static IContainer AlignCenter(this IContainer container) => Put(container, new AlignEl { At = 0.5f });
    public static IContainer AlignRight(this IContainer container) => Put(container, new AlignEl { At = 1 });

    private static IContainer Border(IContainer container, Action<BorderEl> set)
    {
        var border = container as BorderEl ?? Put(container, new BorderEl());
        set(border);
        return border;
    }

    private static Element Build<T>(T descriptor, Action<T> handler, Func<T, Element> make)
    {
        handler(descriptor);
        return make(descriptor);
    }

    private static T Put<T>(IContainer container, T element) where T : Element
    {
        var slot = (Slot)container;
        if (slot.Child != null) throw new InvalidOperationException("a container holds one child; wrap several in a Column or Row");
        slot.Child = element;
        return element;
    }
}

public static class GenerateExtensions
{
    /// <summary>
    /// Only a Document built by Document.Create works here: any other IDocument fails the cast and
    /// throws InvalidCastException. Real QuestPDF generates any IDocument implementation by calling
    /// its Compose method.
    /// </summary>
    public static void GeneratePdf(this IDocument document, string filePath) => Output.Pdf((Document)document, filePath);

    // imagePathSource gets the zero-based page index and returns where that page's PNG goes.
    public static void GenerateImages(this IDocument document, Func<int, string> imagePathSource, ImageGenerationSettings settings) =>
        Output.Images((Document)document, imagePathSource, settings);
}
