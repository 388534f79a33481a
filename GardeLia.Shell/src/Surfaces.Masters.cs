namespace GardeLia.Shell;

using GardeLia.Kernel;

using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

/// <summary>
/// Master data, which is something a bookkeeper actually has to do rather than read about. Each register
/// can be tried by hand, uploaded from a file, downloaded as a template, or typed from scratch. For books
/// kept in the UAE, a property's jurisdiction is picked from the emirates.
/// </summary>
public static class MasterDataSurface
{
    private const double ActionsWidth = 210;

    // One table, so a long register scrolls inside itself while the heading row stays put, and the
    // Actions column keeps its width on every row rather than drifting with each button's own size.
    private static readonly (string Heading, double Width)[] Headings =
        [("Code", 130), ("Name", 240), ("Detail", 160), ("Status", 100), ("Used by", 60)];

    public static FrameworkElement Build(
        MasterDataVm vm, HomeVm ctx, ShellVm nav,
        Action<Section> onNavigate,
        Action<MasterKind>? onSelectKind = null,
        Action<string>? onToggleBlock = null,
        Action<string>? onDelete = null,
        Action<string>? onEdit = null,
        Action? onDownloadTemplate = null,
        Action? onUpload = null,
        Action? onNew = null,
        MasterEntryVm? entry = null,
        Action? onSaveEntry = null,
        Action? onCancelEntry = null,
        Lookups? lookups = null)
    {
        SurfaceTrace.Rendered(nameof(Build));
        var page = Surfaces.Shellframe("Master data", ctx, nav, onNavigate);
        var stack = new StackPanel { Margin = new Thickness(18) };

        var banner = Surfaces.Heading("Master data");

        // With an entry open, the form replaces the whole register view. Only the banner is
        // pinned, the register tabs are not shown, and the save and cancel actions are assumed to
        // be supplied alongside the entry.
        if (entry is not null)
        {
            Surfaces.PinTabs(page, banner);
            stack.Children.Add(EntryPanel(entry, onSaveEntry!, onCancelEntry!, lookups, vm.DateFormat, vm.Country));
            Surfaces.ContentOf(page).Children.Add(stack);
            return page;
        }

        stack.Children.Add(new TextBlock
        {
            Text = "Everything the rest of the product picks from. Set it up here, and change it here for as "
                 + "long as these books are open. Block stops an item being picked for new entries; what is "
                 + "already posted keeps it, and Unblock brings it back. Delete is only for an item nothing "
                 + "uses yet (Used by 0); the accounts GardeLia ships are never deleted, so block one you do "
                 + "not use. Point at a dimmed Delete to see why.",
            FontFamily = Surfaces.Body, FontSize = 12, Foreground = Surfaces.InkSoftBrush,
            Margin = new Thickness(0, 0, 0, 12), TextWrapping = TextWrapping.Wrap, MaxWidth = 720,
            HorizontalAlignment = HorizontalAlignment.Left,
        });

        var kinds = new WrapPanel();

        foreach (var kind in MasterDataVm.Kinds)
        {
            var active = kind == vm.Selected;
            var k = kind;
            var tab = Surfaces.ActionButton(
                $"{MasterRegister.Label(kind)} ({vm.Rows(kind).Count})",
                active,
                active || onSelectKind is null ? null : () => onSelectKind(k), current: active);

            if (active)
                AutomationProperties.SetItemStatus(tab, "Selected");

            kinds.Children.Add(tab);
        }

        Surfaces.PinTabs(page, banner, kinds);

        if (vm.Selected == MasterKind.TaxRate)
        {
            stack.Children.Add(Surfaces.Wrap(
                "Each row is the percentage a tax code charges from the date shown. Whether a "
                + "charge is standard-rated, zero-rated, exempt or out of scope is set on its "
                + "charge code, so those treatments are not listed here."));
        }

        // The rows of the selected register. The tab captions above count every register, not only
        // this one.
        var rows = vm.Rows();

        if (rows.Count == 0)
        {
            stack.Children.Add(Surfaces.EmptyState(
                $"No {MasterRegister.Label(vm.Selected).ToLowerInvariant()} records yet. Add one, or download "
                + "the template and upload what you already have."));
        }
        else
        {
            stack.Children.Add(Grid(rows, vm, onToggleBlock, onDelete, onEdit));
        }

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };

        actions.Children.Add(Surfaces.ActionButton(MasterEntryVm.AddLabel(vm.Selected), primary: true, onClick: onNew));
        actions.Children.Add(Surfaces.ActionButton("Download template", onClick: onDownloadTemplate));
        actions.Children.Add(Surfaces.ActionButton("Upload a file", onClick: onUpload));

        stack.Children.Add(actions);
        stack.Children.Add(new TextBlock
        {
            Text = "Moving from another system? Download the template, paste your data into it, and upload it. "
                 + "Nothing is written unless every row reads correctly.",
            FontFamily = Surfaces.Body, FontSize = 11.5, Foreground = Surfaces.InkSoftBrush,
            Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap, MaxWidth = 720,
            HorizontalAlignment = HorizontalAlignment.Left,
        });

        // One message line shows the last outcome: a refusal is styled as one, and anything else
        // as a plain note.
        if (vm.LastMessage is not null)
        {
            stack.Children.Add(vm.LastWasRefusal
                ? Surfaces.Refusal(vm.LastMessage)
                : Surfaces.Line(vm.LastMessage, Surfaces.PaperShade));
        }

        Surfaces.ContentOf(page).Children.Add(stack);

        return page;
    }

    /// <summary>
    /// One entry, on the page, the way everything else on the product is filled in: the fields a
    /// bookkeeper needs to know about, in the order they would be read off the paper, with anything
    /// that reads from another register shown as its name rather than its code. A date is written
    /// into a date box in the books' own date format.
    ///
    /// The things that decide how an entry is reported - a property's use, an account's type,
    /// a tax code's treatment - can only be chosen while nothing refers to the record yet, because
    /// what that record has already been reported as would not be brought back in line with it.
    /// </summary>
    private static FrameworkElement EntryPanel(
        MasterEntryVm entry, Action onSave, Action onCancel,
        Lookups? lookups, string dateFormat, string country)
    {
        var form = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };

        form.Children.Add(new TextBlock
        {
            Text = entry.IsEdit
                ? $"Edit {MasterRegister.Label(entry.Kind).ToLowerInvariant()} {entry.EditingKey}"
                : $"New {MasterRegister.Label(entry.Kind).ToLowerInvariant()}",
            FontFamily = Surfaces.Display, FontSize = 16, Foreground = Surfaces.InkBrush,
            Margin = new Thickness(0, 0, 0, 8),
        });

        if (entry.IsEdit)
        {
            form.Children.Add(new TextBlock
            {
                Text = "The code cannot change: everything posted refers to it. Labels can be changed whenever. "
                     + "Anything that decides how an entry is reported - an account type, a property's use, a "
                     + "VAT treatment - can only change while nothing refers to this record yet, because "
                     + "changing it later would restate what has already been reported.",
                FontFamily = Surfaces.Body, FontSize = 11, Foreground = Surfaces.InkSoftBrush,
                TextWrapping = TextWrapping.Wrap, MaxWidth = 560, HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 10),
            });
        }

        for (var i = 0; i < entry.Columns.Count; i++)
        {
            var column = entry.Columns[i];
            // The loop counter is copied because the closures below run after the loop has
            // finished. Capturing i itself would point every field at the final count.
            var index = i;

            // The Arabic description belongs to the countries that read Arabic. A product sold
            // elsewhere is not made to fill in, or be measured for, a field nobody there needs.
            if (column.Header.Contains("(Arabic)", StringComparison.Ordinal)
                && !Countries.IsArabicSpeaking(country))
            {
                continue;
            }

            var field = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };

            field.Children.Add(new TextBlock
            {
                Text = column.Header + (column.Required ? string.Empty : "  (optional)"),
                FontFamily = Surfaces.Body, FontSize = 11, Foreground = Surfaces.InkSoftBrush,
            });

            field.Children.Add(new TextBlock
            {
                Text = MasterWords.Note(column, dateFormat), FontFamily = Surfaces.Body, FontSize = 10.5,
                Foreground = Surfaces.InkSoftBrush, TextWrapping = TextWrapping.Wrap, MaxWidth = 460,
                HorizontalAlignment = HorizontalAlignment.Left,
            });

            // A locked column is shown read-only and has no setter, so its value cannot be changed
            // from this form.
            field.Children.Add(entry.IsLocked(index)
                ? Locked(column, entry.Values[index])
                : Editor(entry.Kind, column, entry.Values[index], v => entry.Set(index, v), v => entry.Type(index, v),
                         lookups, dateFormat, Countries.IsUae(country)));

            form.Children.Add(field);
        }

        foreach (var refusal in entry.Refusals)
            form.Children.Add(Surfaces.Refusal(refusal));

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };

        buttons.Children.Add(Surfaces.ActionButton("Save", primary: true, onSave));
        buttons.Children.Add(Surfaces.ActionButton(MasterEntryVm.BackTo(entry.Kind), onClick: onCancel));
        form.Children.Add(buttons);

        var formBorder = new Border
        {
            Background = Surfaces.CardBrush, BorderBrush = Surfaces.RuleBrush,
            BorderThickness = new Thickness(1), Padding = new Thickness(16), Child = form,
        };

        // Asking for an entry scrolls it into view rather than leaving the page where it was: the form
        // opens under the list, so arriving at it with the list still on screen meant scrolling for
        // something that was never shown to the user, and the click looked as though it had done nothing.
        formBorder.Loaded += (_, _) => formBorder.BringIntoView();

        return formBorder;
    }

    /// <summary>
    /// A code, in the same box a typed entry uses, read-only, with a tooltip that says why it
    /// cannot be changed.
    /// </summary>
    private static FrameworkElement Locked(MasterColumn column, string value)
    {
        var shown = Surfaces.Dressed(new TextBox
        {
            Text = value, FontFamily = Surfaces.Body, FontSize = 12.5,
            Width = 460, Padding = new Thickness(9, 6, 9, 6), Margin = new Thickness(0, 3, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left, IsReadOnly = true, Focusable = false,
            Background = new SolidColorBrush(Surfaces.PaperShade),
        });

        shown.ToolTip = "This is what every entry refers to, so it cannot be changed here.";
        AutomationProperties.SetName(shown, column.Header);

        return shown;
    }

    /// <summary>
    /// The box a person types into. A column that takes one of a fixed set of words is a drop-down, and
    /// a column that reads across another register is a type-ahead over that register's real records,
    /// which is how the rest of the product lists what an entry picks from. A dated column is written
    /// into a date box.
    /// </summary>
    private static FrameworkElement Editor(
        MasterKind kind, MasterColumn column, string value,
        Action<string> set, Action<string> type,
        Lookups? lookups, string dateFormat, bool uae)
    {
        var choices = ClosedChoices(column, uae);

        if (choices is not null)
        {
            // A drop-down because a person can only mean one of these words. It shows the words she
            // reads on the paper and keeps the stored word underneath, so what is on the page is the
            // information and not how the system happens to store it.
            var pick = Surfaces.Picker(460);

            pick.HorizontalAlignment = HorizontalAlignment.Left;
            pick.Margin = new Thickness(0, 3, 0, 0);

            foreach (var choice in choices)
                pick.Items.Add(MasterWords.Choice(column, choice));

            // Matching ignores case, so a stored "pooled" still selects "Pooled".
            var index = choices.ToList()
                .FindIndex(o => string.Equals(o, value, StringComparison.OrdinalIgnoreCase));

            // A value that matches none of the words, an empty one on a new entry for example,
            // falls back to the column's default. This relies on DefaultChoice returning an index
            // inside choices.
            pick.SelectedIndex = index >= 0 ? index : MasterWords.DefaultChoice(column.Header, choices);
            set(choices[pick.SelectedIndex]);

            pick.SelectionChanged += (_, _) =>
            {
                // The guard skips the -1 index the selection passes through when it is cleared,
                // which would otherwise index outside choices.
                if (pick.SelectedIndex >= 0)
                    type(choices[pick.SelectedIndex]);
            };

            AutomationProperties.SetName(pick, column.Header);

            return pick;
        }

        var box = new TextBox
        {
            Text = column.Header == "Effective from" && DateOnly.TryParseExact(value, "yyyy-MM-dd", out var typed)
                ? typed.ToString(dateFormat, System.Globalization.CultureInfo.InvariantCulture)
                : value,
            FontFamily = Surfaces.Body, FontSize = 12.5,
            Width = 460, Padding = new Thickness(9, 6, 9, 6), Margin = new Thickness(0, 3, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
        };

        Surfaces.Dressed(box);
        AutomationProperties.SetName(box, column.Header);

        var dated = column.Header == "Effective from";

        box.TextChanged += (_, _) =>
        {
            if (dated)
            {
                var when = DateInput.ParseDate(box.Text, dateFormat);
                // Text that does not read as a date is passed on untouched rather than dropped, so
                // the entry still holds what was typed and can refuse it on save instead of
                // silently saving a blank.
                type(when is null ? box.Text : when.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
            }
            else
            {
                type(box.Text);
            }
        };

        // A reference column becomes a type-ahead even if it is also dated, because the lookup is
        // checked first.
        var source = ReferenceSource(kind, column, lookups);

        if (source is not null)
            return Pickers.TypeAhead(box, source);

        return dated ? Pickers.DateBox(box, () => dateFormat) : box;
    }

    /// <summary>
    /// Where a column reads from: the books already registered, which is what the rest of the product
    /// lists - names alone, with the code where a duplicated name needs it - rather than asking someone
    /// who has just named a property to retype its name to find out what they had already called it.
    /// </summary>
    internal static Func<IReadOnlyList<LookupItem>>? ReferenceSource(MasterKind kind, MasterColumn column, Lookups? lookups)
    {
        // Without lookups, every reference column is plain typing.
        if (lookups is null)
            return null;

        return column.Header switch
        {
            "Posts to account" => kind == MasterKind.BankAccount ? lookups.BankGlAccounts : lookups.Accounts,
            "Property"         => lookups.Properties,
            _                  => null,
        };
    }

    /// <summary>
    /// The words a column will take when it is one of a fixed set, and null when anyone may type
    /// anything: a name, a number, a date, a figure from a page. A word like Pooled or Commercial is
    /// not free text - it decides what an entry means - so it is offered as a drop-down.
    /// </summary>
    internal static string[]? ClosedChoices(MasterColumn column, bool uae)
    {
        // The validation message names the words a column will take, so the same words fill its drop-down:
        // nothing that can be typed into a column can also be absent from its boxes.
        var named = column.Note.IndexOf("One of: ", StringComparison.Ordinal);

        if (named >= 0)
        {
            return column.Note[(named + "One of: ".Length)..]
                .TrimEnd('.')
                .Split(',')
                .Select(x => x.Trim())
                .Where(x => x.Length > 0)
                .ToArray();
        }

        if (column.Header == "Use")
            return ["Commercial", "Residential"];

        if (column.Header == "Jurisdiction")
            return uae ? FirstRunVm.Emirates.ToArray() : null; // elsewhere this is already asked for once, and written for every row

        if (column.Header == "Kind")
            return ["Pooled", "Dedicated"];

        // Any header starting with "Is " is treated as a yes/no question, along with the named
        // columns listed here.
        if (column.Header.StartsWith("Is ", StringComparison.Ordinal)
            || column.Header is "Clearing account" or "Spread over the period" or "Bank account")
        {
            return ["No", "Yes"];
        }

        return null;
    }

    /// <summary>
    /// A table whose widths are known before the rows are counted: every cell takes its width from
    /// the heading, whatever length has to be written into it, and Actions costs its width whether
    /// or not it has a button on it.
    /// </summary>
    private static FrameworkElement Grid(
        IReadOnlyList<MasterRow> rows, MasterDataVm vm,
        Action<string>? onToggleBlock, Action<string>? onDelete, Action<string>? onEdit)
    {
        var body = new StackPanel();

        body.Children.Add(HeaderRow());

        var banded = false;

        foreach (var row in rows)
        {
            body.Children.Add(BodyRow(row, banded, vm, onToggleBlock, onDelete, onEdit));
            banded = !banded;
        }

        // Sixteen rows until the table has been fitted to the window.
        var scroller = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = Surfaces.GridHeightFor(16), Content = body };

        // The banner above the table grows with the window's width, so the fit is refigured after
        // every resize of the window rather than worked out once.
        var fitted = false;

        void Fit()
        {
            // The search starts at the scroller's parent, so this finds the page's own viewer
            // outside the table and never the table's scroller.
            var viewer = Ancestor<ScrollViewer>(scroller);

            // No viewer means measuring against zero, which turned the table into a one-pixel strip the
            // first time this ran off a window's first, unmeasured pass.
            if (viewer is null || viewer.ViewportHeight <= 0)
                return;

            // VerticalOffset is added back so the table's top is measured from the start of the
            // content, not from where the page happens to be scrolled. Otherwise scrolling down
            // before a resize would make the table look higher up and earn it extra rows.
            var top = scroller.TranslatePoint(new Point(0, 0), viewer).Y + viewer.VerticalOffset;

            // 110 is a short lead-in kept below the table; what is left of the viewport is measured
            // because the banner's height depends on the window's width.
            var space = viewer.ViewportHeight - top - 110 - Surfaces.GridHeightFor(0);
            // Worked example: a viewport of 900, a table top of 180 and a header height of 60
            // leave 900 - 180 - 110 - 60 = 550, and 550 / 32 floors to 17 rows. The divisor
            // matches the 32 MinHeight each body row is given.
            var rowsThatFit = (int)Math.Floor(space / 32.0);

            // Never fewer than 8 rows, even on a short window. The upper bound is the row count,
            // but never below 8, so a 5-row register still keeps an 8-row ceiling and the clamp's
            // range is never inverted.
            scroller.MaxHeight = Surfaces.GridHeightFor(Math.Clamp(rowsThatFit, 8, Math.Max(8, rows.Count)));
            fitted = true;
        }

        // LayoutUpdated fires after every layout pass anywhere in the window. The flag limits the
        // fit to once per resize; without it every pass would refigure MaxHeight, and each change
        // would set off another layout pass.
        scroller.LayoutUpdated += (_, _) => { if (!fitted) Fit(); };

        // A resize only marks the fit as stale. The next layout pass, once the new sizes are
        // known, does the measuring.
        void OnResize(object sender, SizeChangedEventArgs _) => fitted = false;

        // The handler is held in one variable so the instance removed on Unloaded is the same one
        // added on Loaded. Two separate lambdas would not unsubscribe, and the window would keep
        // this table alive.
        SizeChangedEventHandler resize = OnResize;

        // The window can only be found once the table is in the visual tree, so the subscription
        // waits for Loaded.
        Window? subscribed = null;

        scroller.Loaded += (_, _) =>
        {
            if (subscribed is null && Window.GetWindow(scroller) is { } window)
            {
                window.SizeChanged += resize;
                subscribed = window;
            }
        };

        scroller.Unloaded += (_, _) =>
        {
            if (subscribed is { } window)
            {
                window.SizeChanged -= resize;
                subscribed = null;
            }
        };

        var stack = new Border
        {
            Background = Surfaces.CardBrush, BorderBrush = Surfaces.RuleBrush, BorderThickness = new Thickness(1),
            Child = scroller,
        };

        return stack;
    }

    private static T? Ancestor<T>(DependencyObject from) where T : DependencyObject
    {
        for (var parent = VisualTreeHelper.GetParent(from); parent is not null; parent = VisualTreeHelper.GetParent(parent))
        {
            if (parent is T found)
                return found;
        }

        return null;
    }

    private static FrameworkElement HeaderRow()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Background = Surfaces.ChromeBrush };

        foreach (var (text, width) in Headings)
        {
            row.Children.Add(new TextBlock
            {
                Text = text, Width = width, FontFamily = Surfaces.BodySemiBold, FontSize = 11.5,
                Foreground = Surfaces.OnChromeBrush,
                Margin = new Thickness(8, 6, 8, 6), TextAlignment = text == "Used by" ? TextAlignment.Right : TextAlignment.Left,
            });
        }

        // WRITTEN, never blank, so a column that holds no buttons still looks like one that does.
        row.Children.Add(new TextBlock
        {
            Text = "Actions", Width = ActionsWidth, FontFamily = Surfaces.BodySemiBold, FontSize = 11.5,
            Foreground = Surfaces.OnChromeBrush, Margin = new Thickness(8, 6, 8, 6),
        });

        return row;
    }

    private static FrameworkElement BodyRow(
        MasterRow row, bool banded, MasterDataVm vm,
        Action<string>? onToggleBlock, Action<string>? onDelete, Action<string>? onEdit)
    {
        // A blocked row takes the flag tint whatever its band, while banding still alternates
        // underneath, so the stripes stay in step on either side of it.
        var line = new StackPanel { Orientation = Orientation.Horizontal, MinHeight = 32, Background = row.Blocked is null ? (banded ? new SolidColorBrush(Surfaces.PaperShade) : Surfaces.CardBrush) : Surfaces.FlagTintBrush };

        void Cell(string text, double width, bool number = false)
        {
            line.Children.Add(new TextBlock
            {
                Text = text, Width = width, FontFamily = Surfaces.Body,
                FontSize = 12, Foreground = Surfaces.InkBrush,
                Margin = new Thickness(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = text,
                TextAlignment = number ? TextAlignment.Right : TextAlignment.Left,
            });
        }

        // Each cell reads its width from the same heading entry, so the body lines up with the
        // header row. Reordering Headings means reordering these calls as well.
        Cell(row.Key, Headings[0].Width);
        Cell(row.Name, Headings[1].Width);
        Cell(row.Detail, Headings[2].Width);
        Cell(row.Status, Headings[3].Width);
        Cell(row.Uses.ToString(), Headings[4].Width, number: true);

        // The column is always written and always the same width, because a column that only holds its
        // buttons on some rows is a ragged table the moment any row has to say something else.
        var trailing = new StackPanel { Orientation = Orientation.Horizontal, Width = ActionsWidth, VerticalAlignment = VerticalAlignment.Center };

        // Tax rates get an explanation in place of the buttons, so this column is filled on every
        // row either way.
        if (vm.Selected == MasterKind.TaxRate)
        {
            // A rate keeps what was charged before it: revising it means adding a row with the later
            // date, so a rate has no actions of its own.
            trailing.Children.Add(new TextBlock
            {
                Text = "Change it by adding a later rate", FontFamily = Surfaces.Body, FontSize = 11,
                Foreground = Surfaces.InkSoftBrush, Margin = new Thickness(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
            });
        }
        else
        {
            // The automation names carry the row's code so each row's buttons can be told apart,
            // where a screen reader would otherwise hear the same "Edit" on every row.
            var edit = Surfaces.ActionButton("Edit", onClick: onEdit is null ? null : () => onEdit(row.Key), compact: true);
            AutomationProperties.SetName(edit, $"Edit {row.Key}");
            trailing.Children.Add(edit);

            // A refused action is shown, not hidden: the button stays, dimmed, when it cannot be used.
            var block = Surfaces.ActionButton(row.Blocked is null ? "Block" : "Unblock",
                onClick: onToggleBlock is null || !row.MayBlock ? null : () => onToggleBlock(row.Key), compact: true);
            AutomationProperties.SetName(block, $"{(row.Blocked is null ? "Block" : "Unblock")} {row.Key}");
            trailing.Children.Add(block);

            var delete = Surfaces.ActionButton("Delete",
                onClick: onDelete is null || !row.MayDelete ? null : () => onDelete(row.Key), compact: true);
            AutomationProperties.SetName(delete, $"Delete {row.Key}");

            // The dimmed control says what refused it, so a person is not left guessing.
            if (row.WhyNotDeletable is not null)
                delete.ToolTip = row.WhyNotDeletable;

            // WPF does not show a tooltip on a disabled control by default. Without this, the
            // reason on a dimmed Delete would never appear.
            ToolTipService.SetShowOnDisabled(delete, true);
            trailing.Children.Add(delete);
        }

        line.Children.Add(trailing);

        return line;
    }
}
