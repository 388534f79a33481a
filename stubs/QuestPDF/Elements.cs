// Stand-in for QuestPDF, written for GardeLia (no registry here serves QuestPDF). It holds only the
// members GardeLia.Rendering/src/PdfExports.cs calls. This file: the layout elements. Each element
// places what fits in the room it is given and hands back the rest for the next page.
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Elements;

// Draws a laid-out part into the box (x, y, width, height) its parent gives it: at least W x H.
internal delegate void Painter(SKCanvas canvas, float x, float y, float width, float height);

internal sealed record Frag(float W, float H, Painter Paint)
{
    internal static readonly Frag Nothing = new(0, 0, (_, _, _, _, _) => { });
}

// What layout needs to know about the page being filled.
internal sealed class Ctx
{
    internal int Page, Total;
    internal float Room;  // the height a page offers its content
    internal bool Force;  // set when the content would otherwise not start on an empty page
    internal TextStyle PageStyle = TextStyle.Empty;
}

internal abstract class Element
{
    internal const float Slack = 0.01f;

    // Lays out within width x height. Returns null when nothing fits (rest is then the whole
    // element); otherwise the part placed, never taller than height, with rest set to what
    // continues on the next page, or null once everything is placed.
    internal abstract Frag? Place(Ctx ctx, float width, float height, out Element? rest);
}

// A container with at most one child; the decorating elements below derive from it.
internal class Slot : Element, IContainer
{
    internal Element? Child;

    internal static Slot In(List<Element> items)
    {
        var slot = new Slot();
        items.Add(slot);
        return slot;
    }

    internal override Frag? Place(Ctx ctx, float width, float height, out Element? rest) => PlaceChild(ctx, width, height, out rest);

    private Frag? PlaceChild(Ctx ctx, float width, float height, out Element? rest)
    {
        rest = null;
        if (Child != null) return Child.Place(ctx, width, height, out rest);
        if (height >= -Slack) return Frag.Nothing;
        rest = this;
        return null;
    }

    // Places the child in a box smaller by dw x dh and dresses the result; the rest keeps this decoration.
    protected Frag? Through(Ctx ctx, float width, float height, float dw, float dh, out Element? rest, Func<Frag, Frag> dress)
    {
        var inner = PlaceChild(ctx, Math.Max(0, width - dw), height - dh, out var childRest);
        rest = this;
        if (inner == null || inner.H + dh > height + Slack) return null;
        rest = childRest == null ? null : (Slot)MemberwiseClone();
        if (rest is Slot copy) copy.Child = childRest;
        return dress(inner);
    }
}

internal sealed class PaddingEl : Slot
{
    internal float L, T, R, B;

    internal override Frag? Place(Ctx ctx, float width, float height, out Element? rest) =>
        Through(ctx, width, height, L + R, T + B, out rest,
            f => new Frag(f.W + L + R, f.H + T + B, (c, x, y, w, h) => f.Paint(c, x + L, y + T, w - L - R, h - T - B)));
}

internal sealed class BackgroundEl : Slot
{
    internal SKColor Colour;

    internal override Frag? Place(Ctx ctx, float width, float height, out Element? rest) =>
        Through(ctx, width, height, 0, 0, out rest, f => new Frag(f.W, f.H, (c, x, y, w, h) =>
        {
            using var paint = new SKPaint { Color = Colour };
            c.DrawRect(x, y, w, h, paint);
            f.Paint(c, x, y, w, h);
        }));
}

internal sealed class BorderEl : Slot
{
    internal float L, T, B;
    internal SKColor Colour = SKColors.Black;

    internal override Frag? Place(Ctx ctx, float width, float height, out Element? rest) =>
        Through(ctx, width, height, 0, 0, out rest, f => new Frag(f.W, f.H, (c, x, y, w, h) =>
        {
            f.Paint(c, x, y, w, h);
            using var paint = new SKPaint { Color = Colour };
            if (T > 0) c.DrawRect(x, y, w, T, paint);
            if (B > 0) c.DrawRect(x, y + h - B, w, B, paint);
            if (L > 0) c.DrawRect(x, y, L, h, paint);
        }));
}

// Horizontal placement of the child in the width given: At 0 left, 0.5 centre, 1 right.
internal sealed class AlignEl : Slot
{
    internal float At;

    internal override Frag? Place(Ctx ctx, float width, float height, out Element? rest) =>
        Through(ctx, width, height, 0, 0, out rest,
            f => new Frag(width, f.H, (c, x, y, w, h) => f.Paint(c, x + Math.Max(0, w - f.W) * At, y, Math.Min(f.W, w), h)));
}

// Items stacked top to bottom; an item that does not fit goes on, whole or in part, to the next page.
internal sealed class ColumnEl(IReadOnlyList<Element> items) : Element
{
    internal override Frag? Place(Ctx ctx, float width, float height, out Element? rest)
    {
        rest = null;
        var placed = new List<(Frag Part, float Y)>();
        float used = 0;
        for (int i = 0; i < items.Count && rest == null; i++)
        {
            var part = items[i].Place(ctx, width, height - used, out var itemRest);
            if (part == null)
            {
                rest = placed.Count == 0 ? this : new ColumnEl(items.Skip(i).ToList());
                if (placed.Count == 0) return null;
                break;
            }
            placed.Add((part, used));
            used += part.H;
            if (itemRest != null) rest = new ColumnEl(items.Skip(i + 1).Prepend(itemRest).ToList());
        }
        return new Frag(placed.Select(p => p.Part.W).DefaultIfEmpty(0).Max(), used, Stack(placed));
    }

    internal static Painter Stack(List<(Frag Part, float Y)> placed) => (c, x, y, w, _) =>
    {
        foreach (var (part, top) in placed) part.Paint(c, x, y + top, w, part.H);
    };
}

// Items side by side, widths in proportion to their sizes; as tall as the tallest.
internal sealed class RowEl(float[] sizes, Element[] items) : Element
{
    internal override Frag? Place(Ctx ctx, float width, float height, out Element? rest)
    {
        var (xs, ws) = Split(sizes, width);
        var part = PlaceCells(ctx, items, xs, ws, height, out var rests);
        rest = part == null ? this : rests == null ? null : new RowEl(sizes, rests);
        return part;
    }

    // Left edges and widths of proportional columns.
    internal static (float[] Xs, float[] Ws) Split(float[] sizes, float width)
    {
        float sum = sizes.Sum();
        var ws = sizes.Select(s => sum > 0 ? width * s / sum : 0).ToArray();
        return (ws.Select((_, i) => ws.Take(i).Sum()).ToArray(), ws);
    }

    // One line of cells; null when a cell places nothing. rests is null when every cell is done,
    // else what each cell continues with (a finished cell continues empty).
    internal static Frag? PlaceCells(Ctx ctx, Element[] cells, float[] xs, float[] ws, float height, out Element[]? rests)
    {
        var parts = new Frag[cells.Length];
        rests = new Element[cells.Length];
        bool more = false;
        for (int i = 0; i < cells.Length; i++)
        {
            var part = cells[i].Place(ctx, ws[i], height, out var cellRest);
            if (part == null)
            {
                rests = null;
                return null;
            }
            (parts[i], rests[i]) = (part, cellRest ?? new Slot());
            more |= cellRest != null;
        }
        if (!more) rests = null;
        float rowHeight = parts.Select(p => p.H).DefaultIfEmpty(0).Max();
        return new Frag(ws.Sum(), rowHeight, (c, x, y, _, h) =>
        {
            for (int i = 0; i < parts.Length; i++) parts[i].Paint(c, x + xs[i], y, ws[i], Math.Max(h, rowHeight));
        });
    }
}

// Header rows first on every page the table reaches, then the body rows that fit. A row that does
// not fit moves whole to the next page, unless it could not fit on any page: then it is split.
internal sealed class TableEl(float[] columns, List<Element[]> header, List<Element[]> body) : Element
{
    internal static TableEl From(float[] columns, List<Element> headerCells, List<Element> cells)
    {
        if (columns.Length == 0) throw new InvalidOperationException("a table needs ColumnsDefinition with at least one column");
        List<Element[]> Rows(List<Element> all) => all.Chunk(columns.Length)
            .Select(r => r.Concat(Enumerable.Range(r.Length, columns.Length - r.Length).Select(_ => new Slot())).ToArray()).ToList();
        return new TableEl(columns, Rows(headerCells), Rows(cells));
    }

    internal override Frag? Place(Ctx ctx, float width, float height, out Element? rest)
    {
        rest = this;
        var (xs, ws) = RowEl.Split(columns, width);
        var placed = new List<(Frag Part, float Y)>();
        float used = 0;
        foreach (var row in header)
        {
            var part = RowEl.PlaceCells(ctx, row, xs, ws, height - used, out var rests);
            if (part == null || rests != null) return null;
            placed.Add((part, used));
            used += part.H;
        }
        float headerHeight = used;
        int next = 0;
        List<Element[]>? left = null;
        for (; next < body.Count && left == null; next++)
        {
            var part = RowEl.PlaceCells(ctx, body[next], xs, ws, height - used, out var rests);
            if (part != null && rests != null && (ctx.Force
                || headerHeight + (RowEl.PlaceCells(ctx, body[next], xs, ws, float.PositiveInfinity, out _)?.H ?? 0) > ctx.Room))
                left = body.Skip(next + 1).Prepend(rests).ToList();
            else if (part == null || rests != null) break;
            placed.Add((part, used));
            used += part.H;
        }
        if (placed.Count == header.Count && body.Count > 0) return null;
        left ??= body.Skip(next).ToList();
        rest = left.Count == 0 ? null : new TableEl(columns, header, left);
        return new Frag(width, used, ColumnEl.Stack(placed));
    }
}
