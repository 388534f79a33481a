/*
 * Builds the supplier-bill entry form as a one-shot tree of WPF controls over a PurchaseEntryVm,
 * reading every value from the entry when Build runs. Each edit writes straight back into the
 * entry or one of its lines and then calls the optional onChanged callback; the controls never
 * refresh themselves, so the preview, error text and Post button show the entry's state at build
 * time. LineHeadings and LineRow share the column-width constants so the headings line up with the
 * row controls. Placed is the one place where a text box's edits are routed back into the model.
 */
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace GardeLia.Shell;

/// <summary>
/// The supplier-bill entry surface. The header fields come first, then one row per cost line, then
/// the posting preview the bill will write. The lines are plain panels of controls, not a <c>DataGrid</c>,
/// so each line keeps its own account, property, net, VAT treatment and recovery boxes.
/// </summary>
public static class PurchaseEntrySurface
{
    internal const string Title = "Enter a supplier bill";

    /// <summary>
    /// Every callback may be null, in which case the matching edit or button does nothing beyond
    /// updating the entry. The currency string only decorates money column headings; an empty
    /// string leaves them bare.
    /// </summary>
    public static FrameworkElement Build(
        PurchaseEntryVm entry,
        System.Action? onChanged = null,
        System.Action? onAddLine = null,
        System.Action<int>? onRemoveLine = null,
        System.Action? onPost = null,
        System.Action? onCancel = null,
        Lookups? lookups = null,
        string currency = "")
    {
        // Children are added in display order: header fields, optional rate, line rows, preview,
        // then actions, all wrapped in one bordered card at the end.
        var stack = new StackPanel();
        stack.Children.Add(Surfaces.AsTab(SectionHeading(Title, 0)));
        stack.Children.Add(Note("Type what the invoice says: the net amount and how its VAT is treated. The input VAT, any part of it you cannot recover, and the amount owed to the supplier are worked out and shown below before anything is posted.", 720));

        // The supplier block: the name (with type-ahead over earlier counterparties when lookups
        // are given), their invoice number, and the invoice date.
        var supplierRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 4) };
        // Without lookups the plain box is used; with them, the box is handed to the type-ahead
        // wrapper over earlier counterparties.
        supplierRow.Children.Add(Field("Supplier", entry.Supplier, 230, v => { entry.Supplier = v; onChanged?.Invoke(); }, "Type the name, or pick one used before.", lookups == null
            ? null
            : box => Pickers.TypeAhead(box, lookups.Counterparties)));
        supplierRow.Children.Add(Field("Invoice number", entry.InvoiceNo, 150, v => { entry.InvoiceNo = v; onChanged?.Invoke(); }, "Theirs, not ours."));
        // The date picker gets a function rather than the format string, so it reads
        // entry.DateFormat when it needs it instead of keeping the value from build time.
        supplierRow.Children.Add(Field($"Invoice date ({entry.DateFormat.ToLowerInvariant()})", entry.InvoiceDateText, 150,
            v => { entry.InvoiceDateText = v; onChanged?.Invoke(); }, "The tax point.", box => Pickers.DateBox(box, () => entry.DateFormat)));
        // Post on follows the invoice date unless the user types a date of its own.
        supplierRow.Children.Add(Field($"Post on ({entry.DateFormat.ToLowerInvariant()})", entry.PostOnText, 150,
            v => { entry.PostOnEditedByUser(v); onChanged?.Invoke(); }, "Follows the invoice date.", box => Pickers.DateBox(box, () => entry.DateFormat)));
        stack.Children.Add(supplierRow);
        stack.Children.Add(Field("Description", entry.Description, 716, v => { entry.Description = v; onChanged?.Invoke(); }));

        // The supplier's rate, offered only when there are rates to choose from.
        if (entry.RateOptions.Count > 0)
        {
            var rateColumn = new StackPanel { Margin = new Thickness(0, 0, 12, 6) };
            rateColumn.Children.Add(new TextBlock { Text = "Rate", FontFamily = Surfaces.BodySemiBold, FontSize = 11, Foreground = Surfaces.InkBrush });
            rateColumn.Children.Add(Note("The rate the supplier charged on this bill.", 230));
            var rate = Surfaces.Picker(230);
            rate.Margin = new Thickness(0, 3, 0, 0);
            rate.HorizontalAlignment = HorizontalAlignment.Left;
            foreach (var option in entry.RateOptions) rate.Items.Add(option.Label);
            // FindIndex yields -1 when the entry's RateCode matches no option, which leaves the
            // picker empty. The index is set before the handler is attached, so building the form
            // does not raise onChanged.
            rate.SelectedIndex = entry.RateOptions.ToList().FindIndex(o => o.Code == entry.RateCode);
            AutomationProperties.SetName(rate, "Rate");
            rate.SelectionChanged += (_, _) =>
            {
                // A cleared selection (index -1) is ignored rather than written back, so RateCode
                // keeps its last value.
                if (rate.SelectedIndex < 0) return;
                entry.RateCode = entry.RateOptions[rate.SelectedIndex].Code;
                onChanged?.Invoke();
            };
            rateColumn.Children.Add(rate);
            stack.Children.Add(rateColumn);
        }

        stack.Children.Add(SectionHeading("What the bill is for", 10));
        stack.Children.Add(Note("One line per cost: the cost account (type its code or name), the property, what it was for, the net amount before VAT (e.g. 8,400.00), and how its VAT is treated.", 720));
        stack.Children.Add(LineHeadings());

        // Each row receives the entry and its index rather than the line alone, so the row can ask
        // the entry to resolve the account and can report which index to remove.
        for (var i = 0; i < entry.Lines.Count; i++)
            stack.Children.Add(LineRow(entry, i, onChanged, onRemoveLine, lookups));

        var rowActions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        rowActions.Children.Add(Surfaces.ActionButton("Add a line", false, onAddLine));
        stack.Children.Add(rowActions);

        stack.Children.Add(SectionHeading("What will post", 12));
        // The preview area shows exactly one of three states. An untouched entry shows any notice
        // plus a placeholder, an entry with a preview problem shows the refusal, and otherwise the
        // derived posting lines and totals are shown.
        if (entry.IsUntouched)
        {
            // The notice is shown only while the entry is untouched. It carries PostedNoticeName
            // as its automation name so it can be found by that name.
            if ((entry.Notice ?? "").Length > 0)
            {
                var posted = Surfaces.Line(entry.Notice!, System.Windows.Media.Colors.Transparent);
                AutomationProperties.SetName(posted, PostedNoticeName);
                stack.Children.Add(posted);
            }
            stack.Children.Add(Surfaces.Line("The posting preview (VAT, the part you cannot recover, and the amount owed) appears here as the bill is typed.", System.Windows.Media.Colors.Transparent));
        }
        else if (entry.PreviewProblem.Length > 0)
        {
            stack.Children.Add(Surfaces.Refusal(entry.PreviewProblem));
            stack.Children.Add(Surfaces.Line("The posting preview (VAT, the part you cannot recover, and the amount owed) appears here once the items above are fixed.", System.Windows.Media.Colors.Transparent));
        }
        else
        {
            // Only the Debit and Credit headings carry the currency suffix. The other columns show
            // account, property, description and VAT label text from each derived line.
            stack.Children.Add(Surfaces.Grid(entry.Preview, [
                ("Account", nameof(PurchaseDerivedLineVm.AccountCode), false, false, false),
                ("Name", nameof(PurchaseDerivedLineVm.AccountName), false, false, false),
                ("Property", nameof(PurchaseDerivedLineVm.PropertyId), false, false, false),
                ("Description", nameof(PurchaseDerivedLineVm.Description), false, false, false),
                ("VAT", nameof(PurchaseDerivedLineVm.TaxLabel), false, false, false),
                (WithCurrency(currency, "Debit"), nameof(PurchaseDerivedLineVm.DebitText), true, false, true),
                (WithCurrency(currency, "Credit"), nameof(PurchaseDerivedLineVm.CreditText), true, false, true),
            ]));
            var summary = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            summary.Children.Add(Surfaces.Pair(WithCurrency(currency, "Net"), entry.PreviewNetText));
            summary.Children.Add(Surfaces.Pair("VAT recoverable", entry.PreviewRecoverableVatText));
            summary.Children.Add(Surfaces.Pair("VAT expensed", entry.PreviewIrrecoverableVatText));
            summary.Children.Add(Surfaces.Pair(WithCurrency(currency, "Owed to supplier"), entry.PreviewPayableText));
            stack.Children.Add(summary);
        }

        // A post error is shown whatever state the preview is in, below it and above the buttons.
        if ((entry.PostError ?? "").Length > 0)
            stack.Children.Add(Surfaces.Refusal(entry.PostError!));

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        // When the bill cannot post, the button gets no handler and is also disabled. The tooltip
        // then gives the preview problem if there is one, and a generic reason otherwise.
        var post = Surfaces.ActionButton("Post the bill", true, entry.CanPost ? onPost : null);
        post.IsEnabled = entry.CanPost;
        if (!entry.CanPost)
            post.ToolTip = entry.PreviewProblem.Length > 0 ? entry.PreviewProblem : "The bill is not ready to post.";
        AutomationProperties.SetName(post, "Post the bill");
        actions.Children.Add(post);
        actions.Children.Add(Surfaces.ActionButton("Back to bills", false, onCancel));
        stack.Children.Add(actions);

        var border = new Border { Background = Surfaces.CardBrush, BorderBrush = Surfaces.RuleBrush, BorderThickness = new Thickness(1), Padding = new Thickness(16), Margin = new Thickness(0, 14, 0, 0) };
        border.Child = stack;
        return border;
    }

    /// <summary>
    /// For example, currency "EUR" with heading "Debit" gives "Debit (EUR)", while an empty
    /// currency gives plain "Debit".
    /// </summary>
    private static string WithCurrency(string currency, string heading) => currency.Length == 0 ? heading : $"{heading} ({currency})";

    private static TextBlock SectionHeading(string text, double top)
    {
        var heading = Surfaces.Heading(text);
        heading.Margin = new Thickness(0, top, 0, 4);
        return heading;
    }

    // One header row over the line controls (columns sized to the rows beneath).
    private const double WAccount = 100, WName = 175, WProperty = 110, WDescription = 150, WNet = 100, WTreatment = 150, WRecovery = 75, WRemove = 80;
    // The one height shared by every control in a line row.
    private const double RowControlHeight = 30;
    /// <summary>
    /// Horizontal paddings for the column headings, so each heading's text starts where the content
    /// of the box or picker beneath it does. TextInset is also the right padding of a right-aligned
    /// heading.
    /// </summary>
    private const double TextInset = 9, PickerInset = 11;
    // The gap to the right of each control in a row.
    private static readonly Thickness Gutter = new(0, 0, 4, 0);
    /// <summary>
    /// The automation name under which the notice in the untouched state is exposed.
    /// </summary>
    internal const string PostedNoticeName = "Bill posted";

    private static FrameworkElement LineHeadings()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 2) };
        // Each heading gets the same width and gutter as its column's control, which keeps the two
        // rows aligned as long as the widths stay in step with LineRow.
        void add(string text, double width, bool rightAlign = false, double inset = 0)
            => row.Children.Add(new TextBlock
            {
                Text = text,
                Width = width,
                Margin = Gutter,
                FontFamily = Surfaces.Body,
                FontSize = 11,
                Foreground = Surfaces.InkSoftBrush,
                TextAlignment = rightAlign ? TextAlignment.Right : TextAlignment.Left,
                Padding = new Thickness(inset, 0, rightAlign ? TextInset : 0, 0),
            });
        add("Account", WAccount, inset: TextInset);
        add("Name", WName, inset: 4);
        add("Property", WProperty, inset: TextInset);
        add("Description", WDescription, inset: TextInset);
        // Net is right-aligned with a right inset to sit over the right-aligned figure box. It
        // takes no left inset.
        add("Net", WNet, rightAlign: true);
        add("VAT treatment", WTreatment, inset: PickerInset);
        add("Recover %", WRecovery, inset: TextInset);
        // An empty heading keeps the remove button's column width so the header row spans the same
        // width as the rows.
        add("", WRemove);
        return row;
    }

    /// <summary>
    /// The lambdas below capture index and line as they are at build time. The remove callback
    /// therefore reports the line's position in entry.Lines when the row was built.
    /// </summary>
    private static FrameworkElement LineRow(PurchaseEntryVm entry, int index, System.Action? onChanged, System.Action<int>? onRemove, Lookups? lookups)
    {
        var line = entry.Lines[index];
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };

        // One account box; the name beside it echoes what the typed account resolved to.
        row.Children.Add(Placed(Box(line.AccountCode, WAccount, $"Line {index + 1} account"), v =>
        {
            line.AccountCode = v;
            // ResolveAccount runs after the new code is stored, so it sees the typed value. The
            // name block beside the box still shows line.AccountName as read when the row was
            // built.
            entry.ResolveAccount(index);
            onChanged?.Invoke();
        }, lookups == null ? null : box => Pickers.TypeAhead(box, lookups.Accounts)));
        var nameBlock = new TextBlock
        {
            Text = line.AccountName ?? "Shown once chosen",
            Width = WName,
            FontFamily = Surfaces.Body,
            FontSize = 11.5,
            Foreground = line.AccountName == null ? Surfaces.InkSoftBrush : Surfaces.InkBrush,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            // The read-only echo sits flush under its column heading.
            Padding = new Thickness(4, 0, 0, 0),
            Margin = Gutter
        };
        AutomationProperties.SetName(nameBlock, $"Line {index + 1} account name");
        row.Children.Add(nameBlock);
        row.Children.Add(Placed(Box(line.PropertyId, WProperty, $"Line {index + 1} property"), v => { line.PropertyId = v; onChanged?.Invoke(); }, lookups == null ? null : box => Pickers.TypeAhead(box, lookups.Properties)));
        row.Children.Add(Placed(Box(line.Description, WDescription, $"Line {index + 1} description"), v => { line.Description = v; onChanged?.Invoke(); }));
        var net = Box(line.NetText, WNet, $"Line {index + 1} net", figure: true);
        row.Children.Add(Placed(net, v => { line.NetText = v; onChanged?.Invoke(); }));
        // Once focus has left the net box, the typed amount is reshaped to its standard form;
        // the text is never touched while it is being edited.
        var netName = AutomationProperties.GetName(net);
        // The reshape is deferred to application-idle priority so it runs after focus has finished
        // moving. It then checks focus by automation name ("Line n net"), not by reference, so any
        // text box carrying this line's net name counts as still editing.
        net.LostKeyboardFocus += (_, _) => net.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new System.Action(() =>
        {
            if (System.Windows.Input.Keyboard.FocusedElement is System.Windows.Controls.TextBox focused
                && AutomationProperties.GetName(focused) == netName) return;
            var shaped = JournalEntryVm.ShapeAmount(line.NetText);
            // onChanged fires only when shaping actually changes the text, so leaving an
            // already-standard amount causes no extra change notification.
            if (shaped == line.NetText) return;
            line.NetText = shaped;
            onChanged?.Invoke();
        }));

        var picker = Surfaces.Picker(WTreatment);
        picker.Margin = Gutter;
        picker.Height = RowControlHeight;
        picker.VerticalAlignment = VerticalAlignment.Center;
        foreach (var (_, label) in PurchaseEntryVm.Treatments) picker.Items.Add(label);
        // As with the rate picker, the index is set before the handler is attached, and a
        // treatment with no match leaves the picker unselected.
        picker.SelectedIndex = PurchaseEntryVm.Treatments.ToList().FindIndex(t => t.Treatment == line.Treatment);
        AutomationProperties.SetName(picker, $"Line {index + 1} VAT treatment");
        picker.SelectionChanged += (_, _) =>
        {
            if (picker.SelectedIndex < 0) return;
            line.Treatment = PurchaseEntryVm.Treatments[picker.SelectedIndex].Treatment;
            onChanged?.Invoke();
        };
        row.Children.Add(picker);

        var recovery = Box(line.RecoveryPercentText, WRecovery, $"Line {index + 1} recover percent");
        // Only lines whose treatment needs a typed percentage get an enabled box. The others show
        // the treatment's implied value in a disabled box.
        recovery.IsEnabled = line.NeedsRecoveryPercent;
        if (!line.NeedsRecoveryPercent)
        {
            recovery.Text = line.ImpliedRecoveryText; // show the recover-all the treatment implies
            recovery.ToolTip = "Only an apportioned line takes a recovery percentage you type.";
        }
        // The handler is attached after the implied text is placed, so showing that text at build
        // time does not overwrite line.RecoveryPercentText or raise onChanged.
        recovery.TextChanged += (_, _) => { line.RecoveryPercentText = recovery.Text; onChanged?.Invoke(); };
        row.Children.Add(recovery);

        var remove = Surfaces.ActionButton($"Remove line {index + 1}", false, () => onRemove?.Invoke(index));
        remove.Width = WRemove;
        remove.Margin = Gutter;
        remove.Height = RowControlHeight;
        remove.VerticalAlignment = VerticalAlignment.Center;
        // The button is built with its long text as content; when that content is a TextBlock it
        // is shortened to "Remove". The full text is still kept as the automation name below.
        if (remove.Content is TextBlock tb) tb.Text = "Remove";
        AutomationProperties.SetName(remove, $"Remove line {index + 1}");
        row.Children.Add(remove);

        return row;
    }

    // A text control bound to nothing: read its text back into its line on every change.
    private static FrameworkElement Placed(TextBox box, System.Action<string> set, System.Func<TextBox, FrameworkElement>? pick = null)
    {
        // The picker wrapper, when given, may wrap the box in another element. That element is
        // what gets placed in the layout, while the change handler always goes on the inner box.
        var element = pick == null ? box : pick(box);
        // The handler is attached after pick has run, so any text the wrapper sets while building
        // is not written back.
        box.TextChanged += (_, _) => set(box.Text);
        return element;
    }

    /// <summary>
    /// Line-row boxes are compact (fixed row height, smaller padding). A figure box right-aligns
    /// its text.
    /// </summary>
    private static TextBox Box(string value, double width, string automationName, bool figure = false)
    {
        var box = new TextBox
        {
            Text = value,
            FontFamily = Surfaces.Body,
            FontSize = 12,
            Width = width,
            Padding = new Thickness(6, 4, 6, 4),
            // Every row control shares the gutter and the one row height, centred in the row.
            Margin = Gutter,
            Height = RowControlHeight,
            VerticalAlignment = VerticalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            TextAlignment = figure ? TextAlignment.Right : TextAlignment.Left,
        }.Dressed();
        AutomationProperties.SetName(box, automationName);
        return box;
    }

    private static FrameworkElement Field(string label, string value, double width, System.Action<string> set, string? note = null, System.Func<TextBox, FrameworkElement>? pick = null)
    {
        // Bottom alignment lines up the boxes of header fields that share a row even when only
        // some of them carry a note, since a note adds height above the box.
        var column = new StackPanel { Margin = new Thickness(0, 0, 12, 6), VerticalAlignment = VerticalAlignment.Bottom };
        column.Children.Add(new TextBlock { Text = label, FontFamily = Surfaces.BodySemiBold, FontSize = 11, Foreground = Surfaces.InkBrush });
        if (note != null) column.Children.Add(Note(note, width));
        var box = new TextBox
        {
            Text = value,
            FontFamily = Surfaces.Body,
            FontSize = 12.5,
            Width = width,
            Padding = new Thickness(9, 6, 9, 6),
            Margin = new Thickness(0, 3, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
        }.Dressed();
        // The visible label doubles as the automation name, so two fields with the same label
        // would share a name.
        AutomationProperties.SetName(box, label);
        column.Children.Add(Placed(box, set, pick));
        return column;
    }

    /// <summary>
    /// Notes wrap within maxWidth and stay left-aligned, so long guidance stays under the field or
    /// section it belongs to.
    /// </summary>
    private static TextBlock Note(string text, double maxWidth) => new()
    {
        Text = text,
        FontFamily = Surfaces.Body,
        FontSize = 10.5,
        Foreground = Surfaces.InkSoftBrush,
        TextWrapping = TextWrapping.Wrap,
        MaxWidth = maxWidth,
        HorizontalAlignment = HorizontalAlignment.Left
    };
}
