/*
 * Builds the Help surface inside the shared shell frame. A missing or chapterless manual gets a
 * short notice; otherwise it shows a toolbar, an optional notice line, and a two-column grid with
 * the contents on the left. The right column holds search results when the query is non-blank, and
 * otherwise the selected chapter rendered block by block. HelpVm is read only at build time.
 * Searching, choosing a chapter, printing and saving just invoke the caller's callbacks, and the
 * placeholder text in the search box is the only thing that updates in place.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GardeLia.Rendering;

namespace GardeLia.Shell;

/// <summary>
/// The help document: a contents list, a whole-document search box, and a
/// chapter read in a bounded column.
/// </summary>
internal static class HelpSurface
{
    /// <summary>Width of the contents column.</summary>
    private const double ContentsWidth = 216;

    /// <summary>The Help surface, read against the manual's document.</summary>
    /// <param name="doc">The document root; null or empty shows that the manual is missing.</param>
    /// <param name="vm">The reading position and the search box.</param>
    public static FrameworkElement Build(ManualDoc? doc, HelpVm vm,
        HomeVm ctx, ShellVm? nav = null, Action<Section>? onNavigate = null,
        Action<string>? onSearch = null, Action<int>? onChapter = null,
        Action? onPrint = null, Action? onSave = null)
    {
        SurfaceTrace.Rendered(nameof(Build));
        var shell = Surfaces.Shellframe("Help", ctx, nav, onNavigate);
        var panel = new StackPanel { Margin = new Thickness(18) };

        // A null document and an empty chapter list both return early here. This also keeps the
        // Clamp below from getting an upper bound of -1, which would throw.
        if (doc is null || doc.Chapters.Count == 0)
        {
            panel.Children.Add(Surfaces.Heading("The manual is not in this build"));
            panel.Children.Add(Surfaces.Line(
                "Help reads a set of documents installed with GardeLia, and this " +
                "copy of the app does not have them. Nothing else is affected: " +
                "every surface works without it.", Colors.Transparent));
            Surfaces.ContentOf(shell).Children.Add(panel);
            return shell;
        }

        // This keeps an out-of-range Chapter from indexing past the list. With 5 chapters, -2
        // reads chapter 0 and 9 reads chapter 4.
        var selected = Math.Clamp(vm.Chapter, 0, doc.Chapters.Count - 1);
        // Search runs on every build, even with an empty query, and its hits are used only when
        // searching is true.
        var hits = doc.Search(vm.Query, 60);
        // Only an all-whitespace query counts as no query: "  " shows the chapter, while " recon "
        // searches. Search and Results still receive the untrimmed text.
        var searching = vm.Query.Trim().Length > 0;

        panel.Children.Add(Toolbar(vm, onSearch, onPrint, onSave));
        var note = vm.Notice;
        // A null or empty notice adds no line at all.
        if (note is { Length: > 0 })
            panel.Children.Add(Surfaces.Line(note, Surfaces.FlagTint));

        var columns = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ContentsWidth) });
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var contents = Contents(doc, selected, searching, onChapter);
        Grid.SetColumn(contents, 0);
        _ = columns.Children.Add(contents);

        // Results replace the chapter entirely while searching, so the selected chapter is not
        // rendered at that point.
        var body = searching
            ? Results(doc, vm.Query, hits, onChapter)
            : Chapter(doc, doc.Chapters[selected]);
        Grid.SetColumn(body, 1);
        _ = columns.Children.Add(body);

        panel.Children.Add(columns);
        Surfaces.ContentOf(shell).Children.Add(panel);
        return shell;
    }

    /// <summary>
    /// Enter and the Search button both send the box's live text, not the Query the toolbar was
    /// built from. Clear sends an empty string and is offered only when the built query is
    /// non-blank.
    /// </summary>
    private static FrameworkElement Toolbar(HelpVm state, Action<string>? onSearch,
        Action? onPrint, Action? onSave)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        var box = Surfaces.Dressed(new TextBox
        {
            Text = state.Query,
            FontFamily = Surfaces.Body, FontSize = 12.5,
            Width = 300,
            Padding = new Thickness(9, 6, 9, 6),
            BorderBrush = Surfaces.RuleBrush,
            VerticalAlignment = VerticalAlignment.Center,
        });
        System.Windows.Automation.AutomationProperties.SetName(box, "Search the manual");

        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) onSearch?.Invoke(box.Text); };
        // The placeholder is not hit-testable, so clicks on it fall through to the text box
        // beneath it.
        var placeholder = new TextBlock
        {
            Text = "Search the manual, for example opening balances",
            FontFamily = Surfaces.Body, FontSize = 12.5,
            Foreground = Surfaces.InkSoftBrush,
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
            Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed,
        };
        // This keeps the placeholder in step with typing without a rebuild. The initial Visibility
        // above covers the text the box starts with.
        box.TextChanged += (_, _) =>
            placeholder.Visibility = box.Text.Length == 0
                ? Visibility.Visible : Visibility.Collapsed;
        // The box and the placeholder share the single cell of this grid, so the placeholder sits
        // over the box.
        var field = new Grid { VerticalAlignment = VerticalAlignment.Center };
        field.Children.Add(box);
        field.Children.Add(placeholder);
        _ = row.Children.Add(field);
        _ = row.Children.Add(Space(Surfaces.ActionButton("Search", false,
            () => onSearch?.Invoke(box.Text))));
        if (state.Query.Trim().Length > 0)
            _ = row.Children.Add(Space(Surfaces.ActionButton("Clear", false,
                () => onSearch?.Invoke(""))));
        // A bare 24-wide element acts as a gap separating the search actions from Print and Save.
        _ = row.Children.Add(new FrameworkElement { Width = 24 });
        _ = row.Children.Add(Space(Surfaces.ActionButton("Print…", false,
            () => onPrint?.Invoke())));
        _ = row.Children.Add(Space(Surfaces.ActionButton("Save a copy…", true,
            () => onSave?.Invoke())));
        return row;
    }

    /// <summary>
    /// Changes margin and alignment on the element it is given and returns that same element, so it
    /// can wrap a call inline.
    /// </summary>
    private static FrameworkElement Space(FrameworkElement el)
    {
        el.Margin = new Thickness(8, 0, 0, 0);
        el.VerticalAlignment = VerticalAlignment.Center;
        return el;
    }

    /// <summary>
    /// The contents column: every chapter, the open one marked in semibold ink.
    /// </summary>
    private static FrameworkElement Contents(ManualDoc doc, int selected, bool searching,
        Action<int>? onChapter)
    {
        var card = new Border
        {
            Background = Surfaces.CardBrush,
            BorderBrush = Surfaces.RuleBrush, BorderThickness = new Thickness(1),
            Padding = new Thickness(12, 4, 12, 10), Margin = new Thickness(0, 0, 18, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        var content = new StackPanel();
        content.Children.Add(Surfaces.Heading("Contents"));
        content.Children.Add(new TextBlock
        {
            Text = "Chapters of the manual",
            FontFamily = Surfaces.Body, FontSize = 11,
            Foreground = Surfaces.InkSoftBrush,
            Margin = new Thickness(0, -4, 0, 6)
        });
        // No chapter highlighted while searching: the column is then a way
        // out of a result, and all of its chapters are equally a way there.
        for (var i = 0; i < doc.Chapters.Count; i++)
        {
            // A fresh local per pass gives each lambda its own index. The loop variable i is one
            // variable shared by every iteration, so capturing it would open the last value for
            // every row.
            var index = i;
            // This is false for every row while searching, which is why no title is highlighted
            // during a search.
            var current = !searching && i == selected;
            var title = new TextBlock
            {
                Text = doc.Chapters[i].Title,
                FontFamily = current ? Surfaces.BodySemiBold : Surfaces.Body,
                FontSize = 12,
                Foreground = current ? Surfaces.InkBrush : Surfaces.InkSoftBrush,
                TextWrapping = TextWrapping.Wrap,
            };
            content.Children.Add(Surfaces.NavRow(title, doc.Chapters[index].Title,
                () => onChapter?.Invoke(index)));
        }
        card.Child = content;
        return card;
    }

    /// <summary>The search results as link-able rows that open their chapter.</summary>
    private static FrameworkElement Results(ManualDoc doc, string query,
        IReadOnlyList<ManualHit> hits, Action<int>? onChapter)
    {
        var panel = new StackPanel();
        // Heading grammar follows the count: 1 hit reads "1 place", 3 read "3 places". The query
        // is trimmed only for display.
        panel.Children.Add(Surfaces.Heading(hits.Count == 0
            ? "Nothing in the manual matches “" + query.Trim() + "”"
            : $"{hits.Count} place{(hits.Count == 1 ? "" : "s")} in the manual " +
              "mention “" + query.Trim() + "”"));
        if (hits.Count == 0)
        {
            panel.Children.Add(Surfaces.Line(
                "Try a shorter word. The search matches part of a word, so " +
                "“recon” finds reconciliation.", Colors.Transparent));
            return panel;
        }

        foreach (var hit in hits)
        {
            var row = new StackPanel();
            row.Children.Add(new TextBlock
            {
                Text = hit.ChapterTitle + " · " + hit.Heading,
                FontFamily = Surfaces.BodySemiBold, FontSize = 11.5,
                Foreground = Surfaces.InkBrush,
            });
            row.Children.Add(new TextBlock
            {
                Text = hit.Snippet,
                FontFamily = Surfaces.Body, FontSize = 12,
                Foreground = Surfaces.InkSoftBrush,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0),
                MaxWidth = 720,
                HorizontalAlignment = HorizontalAlignment.Left,
            });
            // Opening a result goes through the same onChapter callback as the contents column,
            // using the hit's own chapter index.
            var index = hit.ChapterIndex;
            panel.Children.Add(Surfaces.NavRow(row, hit.Heading,
                () => onChapter?.Invoke(index)));
        }
        return panel;
    }

    /// <summary>
    /// A chapter's blocks, read in a column narrower than the window.
    /// </summary>
    private static FrameworkElement Chapter(ManualDoc doc, ManualChapter chapter)
    {
        // MaxWidth with left alignment keeps lines from stretching across a wide window.
        var column = new StackPanel
        {
            MaxWidth = 760,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        foreach (var block in chapter.Blocks)
            _ = column.Children.Add(Block(doc, block));
        return column;
    }

    /// <summary>
    /// Level-1 headings get the display face at 22 with no top margin; level 2 gets 14.5, and every
    /// other level gets 12.5. A block type that matches no case renders as an empty TextBlock.
    /// </summary>
    private static UIElement Block(ManualDoc doc, ManualBlock block) => block switch
    {
        ManualHeading heading => new TextBlock
        {
            Text = heading.Text,
            FontFamily = heading.Level == 1 ? Surfaces.Display : Surfaces.BodySemiBold,
            FontSize = heading.Level == 1 ? 22 : heading.Level == 2 ? 14.5 : 12.5,
            Foreground = Surfaces.InkBrush,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, heading.Level == 1 ? 0 : 16, 0, 4),
        },
        ManualParagraph paragraph => Paragraph(paragraph),
        ManualTable table => Table(table),
        ManualImage image => Image(doc, image),
        _ => new TextBlock(),
    };

    private static UIElement Paragraph(ManualParagraph paragraph)
    {
        var text = new TextBlock
        {
            FontFamily = Surfaces.Body, FontSize = 12.5,
            Foreground = Surfaces.InkBrush,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 19,
            Margin = new Thickness(0, 6, 0, 0),
        };
        foreach (var span in paragraph.Spans)
        {
            var run = new Run(span.Text);
            if (span.Bold) run.FontFamily = Surfaces.BodySemiBold;
            // Code is checked after Bold, so a span that is both ends up in the Figures face at
            // 11.5 and the bold face is overridden.
            if (span.Code)
            {
                run.FontFamily = Surfaces.Figures;
                run.FontSize = 11.5;
            }
            text.Inlines.Add(run);
        }
        return text;
    }

    /// <summary>
    /// The number of headers fixes the column count. A short row is padded with "", and cells past
    /// the last header are dropped: with 3 headers, a 2-cell row gets an empty third cell, and a
    /// 4-cell row loses its fourth.
    /// </summary>
    private static UIElement Table(ManualTable table)
    {
        var grid = new Grid { Margin = new Thickness(0, 10, 0, 4) };
        foreach (var _ in table.Headers)
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star),
            });
        // The <= adds one row beyond Rows.Count, because row 0 holds the headers and data starts
        // at row 1.
        for (var r = 0; r <= table.Rows.Count; r++)
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        for (var c = 0; c < table.Headers.Count; c++)
            grid.Children.Add(Cell(table.Headers[c], 0, c, header: true));
        for (var r = 0; r < table.Rows.Count; r++)
        {
            var row = table.Rows[r];
            for (var c = 0; c < table.Headers.Count; c++)
                grid.Children.Add(Cell(c < row.Count ? row[c] : "", r + 1, c, header: false));
        }
        return grid;
    }

    private static UIElement Cell(string text, int row, int column, bool header)
    {
        // Only a bottom rule is drawn, so cells are separated by horizontal lines alone.
        var cell = new Border
        {
            Background = header ? Surfaces.CardBrush : Brushes.Transparent,
            BorderBrush = Surfaces.GridLineBrush,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(8, 6, 8, 6),
        };
        cell.Child = new TextBlock
        {
            Text = text,
            FontFamily = header ? Surfaces.BodySemiBold : Surfaces.Body,
            FontSize = 12,
            Foreground = Surfaces.InkBrush,
            TextWrapping = TextWrapping.Wrap,
        };
        Grid.SetRow(cell, row);
        Grid.SetColumn(cell, column);
        return cell;
    }

    /// <summary>
    /// A screenshot from the help tree, shown at most at its own size and
    /// bounded by the reading column; a missing file is a named note rather
    /// than a broken image.
    /// </summary>
    private static UIElement Image(ManualDoc doc, ManualImage image)
    {
        // Manual paths use '/', which is converted to the platform separator before joining with
        // the document root.
        var path = Path.Combine(doc.Root,
            image.RelativePath.Replace('/', Path.DirectorySeparatorChar));
        // A missing file becomes a flagged text note naming the relative path, instead of an empty
        // image.
        if (!File.Exists(path))
            return Surfaces.Line("[missing screenshot: " + image.RelativePath + "]", Surfaces.FlagTint);

        var holder = new StackPanel { Margin = new Thickness(0, 10, 0, 4) };
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad reads the whole file during EndInit, so the file is not held open afterwards.
        // Freeze then makes the bitmap immutable, which WPF requires before it can be used across
        // threads.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.UriSource = new Uri(path);
        bitmap.EndInit();
        bitmap.Freeze();
        holder.Children.Add(new System.Windows.Controls.Image
        {
            Source = bitmap, Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            MaxWidth = 720,
            HorizontalAlignment = HorizontalAlignment.Left,
        });
        // The caption appears only when alt text is present.
        if (image.Alt.Length > 0)
            holder.Children.Add(new TextBlock
            {
                Text = image.Alt,
                FontFamily = Surfaces.Body, FontSize = 11,
                Foreground = Surfaces.InkSoftBrush,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 720,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 4, 0, 0),
            });
        return holder;
    }
}
