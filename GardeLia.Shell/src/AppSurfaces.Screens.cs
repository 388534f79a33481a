using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace GardeLia.Shell;

/// <summary>
/// The screens MainWindow routes to that are not drawn elsewhere: the start screen and the
/// refusal cards, About, Settings, and the books' registers (journals, cheques, bills,
/// properties, leases, monthly runs, the review queue and the export form). Each is built from
/// its view model inside the shell frame, and every action it offers is the handler the window
/// hands in.
/// </summary>
public static partial class AppSurfaces
{
    // --- the measures and names the other parts share -----------------------------------------

    /// <summary>The width a wizard or settings field is capped at, and the hints under it.</summary>
    internal const double WizardFieldW = 460;

    /// <summary>The most one step of the wizard's progress strip takes; its bar is this less its
    /// 6 right margin.</summary>
    internal const double StripCellW = 102;

    /// <summary>The accessible name of the wizard's scrolled questions.</summary>
    internal const string WizardScrollName = "Setup questions";

    /// <summary>The label of the financial-year picker, in the wizard and in Settings.</summary>
    internal const string YearEndLabel = "Financial year ends on";

    /// <summary>Tags the line that says why a chosen backup folder was refused.</summary>
    internal const string BackupFolderRefusalTag = "backup-folder-refusal";

    /// <summary>Tags the line that says what Back up now did.</summary>
    internal const string BackUpNowNoticeTag = "backup-now-notice";

    /// <summary>Tags the line that says what Change password did.</summary>
    internal const string ChangePasswordNoticeTag = "change-password-notice";

    /// <summary>Tags the band above Settings' scroller that names the open books.</summary>
    private const string SettingsBandTag = "settings-frozen-band";

    /// <summary>Tags each Settings group's card.</summary>
    private const string SectionCardTag = "section-card";

    // --- small pieces the other parts call -----------------------------------------------------

    /// <summary>A button label carrying how many entries it acts on: "Post ticked (2)".</summary>
    internal static string TickedLabel(string verb, int ticked) =>
        $"{verb} ({ticked.ToString(CultureInfo.InvariantCulture)})";

    /// <summary>
    /// Gives a button a new label and says whether it can be pressed. The label is written where
    /// the button shows it and where Narrator reads it, so the two never part.
    /// </summary>
    internal static void Relabel(System.Windows.Controls.Button button, string label, bool enabled)
    {
        // A button drawn with a text block keeps its text block; anything else takes the words
        // as its content.
        if (button.Content is TextBlock face)
        {
            face.Text = label;
        }
        else
        {
            button.Content = label;
        }
        AutomationProperties.SetName(button, label);
        button.IsEnabled = enabled;
    }

    /// <summary>
    /// The actions of a bar's menu, one button each, added to <paramref name="host"/>. A name,
    /// when given, is what Narrator calls the group; an item's hint is its tooltip and help text.
    /// </summary>
    internal static void FileMenu(Panel host, string? name, (string Label, Action? Run, string? Hint)[] items)
    {
        if (name is not null)
        {
            AutomationProperties.SetName(host, name);
        }
        foreach (var (label, run, hint) in items)
        {
            var item = Surfaces.ActionButton(label, false, run);
            // The hint is said before the click, on hover and to Narrator alike.
            if (hint is not null)
            {
                item.ToolTip = hint;
                AutomationProperties.SetHelpText(item, hint);
            }
            host.Children.Add(item);
        }
    }

    /// <summary>
    /// A line that says what is wrong with a card as it stands, hidden while nothing is. The
    /// view is added where the card wants it; <see cref="StatusView.Show"/> writes it.
    /// </summary>
    private static StatusView StatusArea()
    {
        var line = Surfaces.Line("", Surfaces.FlagTint);
        line.TextWrapping = TextWrapping.Wrap;
        line.MaxWidth = WizardFieldW;
        line.HorizontalAlignment = HorizontalAlignment.Left;
        line.Visibility = Visibility.Collapsed;
        return new StatusView(line);
    }

    /// <summary>The status line of a card: the problem it shows, or nothing.</summary>
    internal sealed class StatusView
    {
        internal StatusView(TextBlock line) => View = line;

        /// <summary>The line itself, to place on the card.</summary>
        internal TextBlock View { get; }

        /// <summary>Shows the problem, or hides the line when there is none.</summary>
        internal void Show(string? problem)
        {
            View.Text = problem ?? "";
            View.Visibility = string.IsNullOrEmpty(problem) ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>
    /// One masked box of the change-password area, named for Narrator by its label. The box sits
    /// in a block of its own under its label, with the eye beside it and the hint under it; the
    /// block is the box's grandparent once wrapped.
    /// </summary>
    private static PasswordBox ChangePasswordField(string label, string hint)
    {
        var box = Surfaces.Dressed(new PasswordBox
        {
            Width = WizardFieldW, FontFamily = Surfaces.Body, FontSize = 12.5,
            Padding = new Thickness(9, 6, 9, 6), Margin = new Thickness(0, 3, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left, BorderBrush = Surfaces.RuleBrush,
        });
        AutomationProperties.SetName(box, label);
        AutomationProperties.SetHelpText(box, hint);
        box.SetValue(Surfaces.ProductControlProperty, true);
        var block = new StackPanel { Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        block.Children.Add(new TextBlock
        {
            Text = label, FontFamily = Surfaces.Body, FontSize = 11, Foreground = Surfaces.InkSoftBrush,
            HorizontalAlignment = HorizontalAlignment.Left,
        });
        // The name and the marker go on the box before it is wrapped, so the shown text box
        // takes the same name.
        block.Children.Add(PasswordReveal.Wrap(box));
        block.Children.Add(Surfaces.Hint(hint, WizardFieldW));
        return box;
    }

    /// <summary>What the Forget button offers: a choice only while a password is remembered.</summary>
    internal sealed record ForgetOffer(bool Choice);

    /// <summary>Whether there is anything for Forget to forget on this computer.</summary>
    internal static ForgetOffer ForgetState(SettingsVm vm) => new(vm.RememberedCount > 0);

    /// <summary>What the Forget button does, said before the click.</summary>
    internal static string ForgetButtonTooltip(SettingsVm vm) => vm.RememberedCount switch
    {
        0 => "No password is remembered on this computer. One is remembered only when Remember is"
             + " ticked on the password prompt.",
        1 => "Forgets the password this computer remembers. Those books then ask for their password"
             + " when they are next opened; the books themselves are not changed.",
        var n => $"Forgets the {n} passwords this computer remembers. Each of those books then asks for"
             + " its password when it is next opened; the books themselves are not changed.",
    };

    /// <summary>
    /// Forgets the remembered passwords through <paramref name="forget"/>, puts the button's new
    /// face on through <paramref name="relabel"/>, and says in <paramref name="said"/> what was
    /// forgotten, counted before and after, so the words are what happened and not what was
    /// meant to. True when anything was forgotten.
    /// </summary>
    internal static bool ForgetRememberedPasswordVoiced(Action forget, out string said, Action relabel)
    {
        var before = PasswordVault.RememberedFiles().Count;
        forget();
        var after = PasswordVault.RememberedFiles().Count;
        var gone = Math.Max(0, before - after);
        said = gone switch
        {
            0 when before == 0 => "No password was remembered on this computer, so there was nothing to forget.",
            0 => "Nothing was forgotten: this computer still remembers " + Words.Count(after, "password") + ".",
            _ => "Forgot " + Words.Count(gone, "remembered password") + " on this computer."
                 + (after == 0 ? " Every set of books now asks for its password when it is opened." : ""),
        };
        relabel();
        return gone > 0;
    }

    /// <summary>The engine's words as a sentence: a capital first, a full stop last.</summary>
    internal static string AsSentence(string words)
    {
        var text = words.Trim();
        if (text.Length == 0)
        {
            return text;
        }
        text = char.ToUpperInvariant(text[0]) + text[1..];
        // A sentence already closed is left as it is.
        return text[^1] is '.' or '!' or '?' ? text : text + ".";
    }

    // --- the start screen -----------------------------------------------------------------------

    /// <summary>
    /// The start screen with no books open: the three ways in, as cards, and what was said the
    /// last time something did not open.
    /// </summary>
    public static FrameworkElement NoBooks(ShellVm nav, Action<Section> goTo, Action onCreate,
        Action onOpen, Action onSample, string? notice = null)
    {
        SurfaceTrace.Rendered(nameof(NoBooks));
        var shell = Surfaces.Shellframe("Home", new HomeVm(), nav, goTo, Section.Home);
        var panel = new StackPanel { Margin = new Thickness(28, 24, 18, 18) };

        var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        var mark = Surfaces.Mark(44, Surfaces.AccentBrush);
        mark.Margin = new Thickness(0, 0, 14, 0);
        mark.VerticalAlignment = VerticalAlignment.Center;
        head.Children.Add(mark);
        head.Children.Add(new TextBlock
        {
            Text = "Welcome to GardeLia", FontFamily = Surfaces.Display, FontSize = 26,
            Foreground = Surfaces.InkBrush, VerticalAlignment = VerticalAlignment.Center,
        });
        panel.Children.Add(head);
        panel.Children.Add(new TextBlock
        {
            Text = "The books of a real-estate company: leases, post-dated cheques, owners and VAT, kept in"
                 + " one encrypted file on this computer.",
            FontFamily = Surfaces.Body, FontSize = 12.5, Foreground = Surfaces.InkSoftBrush,
            TextWrapping = TextWrapping.Wrap, MaxWidth = 720, HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 16),
        });

        // What the last attempt said, such as a cancelled setup or books that are no longer
        // where they were, stays on the screen it led back to.
        if (!string.IsNullOrEmpty(notice))
        {
            var said = Surfaces.Line(notice, Surfaces.FlagTint);
            said.TextWrapping = TextWrapping.Wrap;
            said.MaxWidth = 760;
            said.HorizontalAlignment = HorizontalAlignment.Left;
            said.Margin = new Thickness(0, 0, 0, 14);
            panel.Children.Add(said);
        }

        var cards = new WrapPanel { Orientation = Orientation.Horizontal };
        cards.Children.Add(Choice("Create a new set of books",
            "A few questions about the company, its tax and its properties, then you can post.",
            "Create books", primary: true, onClick: onCreate));
        cards.Children.Add(Choice("Open an existing file",
            "A GardeLia books file on this computer. It asks for the file's password.",
            "Open a file", onClick: onOpen));
        cards.Children.Add(Choice("Explore the sample books",
            "Invented books of a property company, to try every screen on. Nothing done there touches"
            + " your own books.",
            "Open the sample", onClick: onSample));
        panel.Children.Add(cards);

        panel.Children.Add(new TextBlock
        {
            Text = "The other sections open once a set of books is open. Settings, Help and About work now.",
            FontFamily = Surfaces.Body, FontSize = 11.5, Foreground = Surfaces.InkSoftBrush,
            TextWrapping = TextWrapping.Wrap, MaxWidth = 720, HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 16, 0, 0),
        });
        Surfaces.ContentOf(shell).Children.Add(panel);
        return shell;
    }

    /// <summary>
    /// A section that cannot open yet: what it is waiting on and what it will do, with the way
    /// back to Home.
    /// </summary>
    public static FrameworkElement Awaiting(NavItem item, HomeVm ctx, ShellVm nav, Action<Section> goTo)
    {
        SurfaceTrace.Rendered(nameof(Awaiting));
        var shell = Surfaces.Shellframe(item.Label, ctx, nav, goTo, item.Section);
        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(Surfaces.Heading($"{item.Label} is not available yet"));
        // A section with nothing named to wait on says only that it is not built.
        panel.Children.Add(Surfaces.Line(item.WaitingOn is { Length: > 0 } waiting
            ? $"It comes in {waiting}."
            : "It is not part of this version.", Colors.Transparent));
        if (item.Coming is { Length: > 0 } coming)
        {
            panel.Children.Add(Surfaces.Wrap(coming));
        }
        panel.Children.Add(Surfaces.Line("Everything else in GardeLia works without it.", Colors.Transparent));
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        actions.Children.Add(Button("Go to Home", true, goTo is null ? null : () => goTo(Section.Home)));
        panel.Children.Add(actions);
        Surfaces.ContentOf(shell).Children.Add(panel);
        return shell;
    }

    /// <summary>
    /// Something the person asked for could not be done: what it was, the reason GardeLia gave
    /// in its own words, what to do about it, and the one way on. The frame names where the
    /// person was and lights that section.
    /// </summary>
    public static FrameworkElement Refused(string title, string reason, string whatToDo, HomeVm ctx,
        ShellVm nav, Action<Section>? goTo, string where, Section? section, string actionLabel, Action action)
    {
        SurfaceTrace.Rendered(nameof(Refused));
        var shell = Surfaces.Shellframe(where, ctx, nav, goTo, section);
        var panel = new StackPanel { Margin = new Thickness(18), MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(Surfaces.Heading(title));

        panel.Children.Add(Caption("The reason GardeLia gave"));
        var said = Surfaces.Refusal(AsSentence(reason));
        said.HorizontalAlignment = HorizontalAlignment.Left;
        panel.Children.Add(said);

        panel.Children.Add(Caption("What you can do"));
        panel.Children.Add(Surfaces.Wrap(whatToDo));

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 14, 0, 0) };
        actions.Children.Add(SafeAnswer(Button(actionLabel, true, action)));
        panel.Children.Add(actions);
        Surfaces.ContentOf(shell).Children.Add(panel);
        return shell;
    }

    // --- About and licence ----------------------------------------------------------------------

    /// <summary>
    /// About and licence: who makes GardeLia and which version this is, the licence and how it is
    /// bought, when GardeLia connects to anything, and the notices owed. The licence part is the
    /// window's own when it hands one in; otherwise the store's buy and restore are offered.
    /// </summary>
    public static FrameworkElement About(AboutVm vm, HomeVm ctx, ShellVm? nav, Action<Section>? goTo,
        Action<StackPanel>? licenceSection)
    {
        SurfaceTrace.Rendered(nameof(About));
        var shell = Surfaces.Shellframe("About and licence", ctx, nav, goTo, Section.About);
        var body = new StackPanel { Margin = new Thickness(18), MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left };

        body.Children.Add(Surfaces.Heading(vm.Product));
        var facts = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        facts.Children.Add(Surfaces.Pair("Version", vm.Version));
        facts.Children.Add(Surfaces.Pair("Publisher", vm.Publisher));
        facts.Children.Add(Surfaces.Pair("Website", vm.Website));
        body.Children.Add(facts);
        body.Children.Add(Surfaces.Line($"{vm.LicenceNo} · {vm.Jurisdiction}", Colors.Transparent));

        if (licenceSection is not null)
        {
            licenceSection(body);
        }
        else
        {
            StoreLicence(body, vm);
        }

        body.Children.Add(Surfaces.Heading("When GardeLia connects"));
        foreach (var touchpoint in vm.NetworkTouchpoints)
        {
            body.Children.Add(Surfaces.Wrap(touchpoint));
        }
        body.Children.Add(Surfaces.Wrap(vm.LaterTouchpoints));

        body.Children.Add(Surfaces.Heading("Third-party notices"));
        foreach (var notice in vm.Notices)
        {
            body.Children.Add(Surfaces.Line(notice, Colors.Transparent));
        }
        Surfaces.ContentOf(shell).Children.Add(body);
        return shell;
    }

    /// <summary>
    /// The store's licence: the tier, why it is showing, and Buy and Restore purchase where the
    /// window gives them. Buy goes once the caps are lifted; while the store is answering neither
    /// can be pressed again.
    /// </summary>
    private static void StoreLicence(StackPanel body, AboutVm vm)
    {
        body.Children.Add(Surfaces.Heading("Licence"));
        body.Children.Add(Surfaces.Line(vm.Entitlement.StatusText, Colors.Transparent));
        if (vm.Entitlement.Notice is { } saved)
        {
            body.Children.Add(Surfaces.Wrap(saved));
        }
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        if (!vm.Entitlement.CapsRemoved && vm.OnBuy is { } buy)
        {
            var button = Button(vm.BuyLabel ?? "Buy GardeLia Real Estate", true, buy);
            button.IsEnabled = !vm.LicenceBusy;
            buttons.Children.Add(button);
        }
        if (vm.OnRestore is { } restore)
        {
            var button = Button("Restore purchase", false, restore);
            button.IsEnabled = !vm.LicenceBusy;
            buttons.Children.Add(button);
        }
        if (buttons.Children.Count > 0)
        {
            body.Children.Add(buttons);
        }
        if (vm.LicenceMessage is { Length: > 0 } message)
        {
            body.Children.Add(Surfaces.Refusal(message));
        }
    }

    // --- Settings -------------------------------------------------------------------------------

    /// <summary>
    /// Settings: one card per group the settings hold, in their order, each saying what it is set
    /// to and, where the group can be changed here, its editor. A change is saved as it is made
    /// and the card says Saved. With books open the band above the cards names them; the
    /// window adds its books panels under the cards.
    /// </summary>
    public static FrameworkElement Settings(SettingsVm vm, HomeVm ctx, ShellVm? nav, Action<Section>? goTo,
        Func<string, string?>? browseFolder)
    {
        SurfaceTrace.Rendered(nameof(Settings));
        var shell = Surfaces.Shellframe("Settings", ctx, nav, goTo, Section.Settings);

        // The books line stands above the scroller, so the cards scroll under it: the frame's
        // last child is its scrolled page, and the band is docked just before it.
        if (vm.HasBooks && vm.BooksPath is { } booksPath)
        {
            var band = BooksLine(SettingsVm.BooksLine(ctx.EntityName, booksPath));
            band.Tag = SettingsBandTag;
            DockPanel.SetDock(band, Dock.Top);
            shell.Children.Insert(shell.Children.Count - 1, band);
        }

        var content = Surfaces.ContentOf(shell);
        var intro = new StackPanel { Margin = new Thickness(18, 18, 18, 12) };
        intro.Children.Add(Surfaces.Wrap("Every change here is saved as you make it: there is no Save button to press."));
        if (vm.LoadWarning is { Length: > 0 } warning)
        {
            intro.Children.Add(Surfaces.Refusal(warning));
        }
        content.Children.Add(intro);

        foreach (var group in vm.Groups())
        {
            content.Children.Add(GroupCard(vm, group, goTo, browseFolder));
        }
        return shell;
    }

    /// <summary>
    /// One group's card: its name with the Saved mark beside it, what it is set to, why it cannot
    /// be changed yet where that is so, and its editor where it can be changed here.
    /// </summary>
    private static FrameworkElement GroupCard(SettingsVm vm, SettingsGroup group, Action<Section>? goTo,
        Func<string, string?>? browseFolder)
    {
        var card = Surfaces.SectionFrame(SectionCardTag);
        card.Margin = new Thickness(18, 0, 18, 12);
        var panel = new StackPanel();

        var head = new StackPanel { Orientation = Orientation.Horizontal };
        head.Children.Add(Surfaces.Heading(group.Name));
        // Hidden until this card's setting is changed, then it stays for as long as the page does.
        var saved = new TextBlock
        {
            Text = "Saved", FontFamily = Surfaces.BodySemiBold, FontSize = 11, Foreground = Surfaces.InkSoftBrush,
            Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed,
        };
        head.Children.Add(saved);
        panel.Children.Add(head);

        var value = Surfaces.Line(group.Value, Colors.Transparent);
        value.TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(value);
        if (group.BlockedReason is { } blocked)
        {
            panel.Children.Add(Surfaces.Hint("Not yet: " + blocked + ".", 720));
        }

        // The card's line is read again from the settings, so it says what is now set.
        void Reread()
        {
            if (vm.Groups().FirstOrDefault(g => g.Name == group.Name) is { } now)
            {
                value.Text = now.Value;
            }
        }
        void Saved()
        {
            Reread();
            saved.Visibility = Visibility.Visible;
        }

        if (group.IsEditable && Editor(vm, group.Kind, Saved, Reread, saved, goTo, browseFolder) is { } editor)
        {
            panel.Children.Add(editor);
        }
        card.Child = panel;
        return card;
    }

    /// <summary>The editor of one kind of group, wired to save and say so.</summary>
    private static FrameworkElement? Editor(SettingsVm vm, SettingsGroupKind kind, Action saved, Action reread,
        TextBlock savedMark, Action<Section>? goTo, Func<string, string?>? browseFolder) => kind switch
    {
        SettingsGroupKind.DisplayFormats => DisplayFormatEditor(vm, saved),
        SettingsGroupKind.Appearance => AppearanceEditor(vm, saved),
        SettingsGroupKind.Backups => BackupEditor(vm, saved, browseFolder),
        SettingsGroupKind.StartUp => StartUpEditor(vm, saved),
        SettingsGroupKind.Security => SecurityCard(vm, reread),
        SettingsGroupKind.FinancialYear => FinancialYearCard(vm, saved),
        SettingsGroupKind.Company when vm.Company is { } company => CompanyCardOn(vm, company, saved, savedMark, goTo),
        _ => null,
    };

    /// <summary>
    /// The security editor, with its Forget button kept true to the vault: after a press, and
    /// after the password changes, the button says how many passwords are remembered and is
    /// pressed only while there are some, and the card's line counts them.
    /// </summary>
    private static FrameworkElement SecurityCard(SettingsVm vm, Action reread)
    {
        System.Windows.Controls.Button? forget = null;
        void Follow()
        {
            if (forget is not null)
            {
                Relabel(forget, vm.ForgetLabel, ForgetState(vm).Choice);
            }
            reread();
        }
        var editor = SecurityEditor(vm, Follow);
        // The Forget button is the first the editor draws; its own press relabels it, and this
        // one, added after, makes the rest of the card follow.
        forget = LogicalDescendants(editor).OfType<System.Windows.Controls.Button>().FirstOrDefault();
        if (forget is not null)
        {
            forget.Click += (_, _) => Follow();
            Relabel(forget, vm.ForgetLabel, ForgetState(vm).Choice);
        }
        return editor;
    }

    /// <summary>
    /// The year-end editor, with the choice written to the books: the reminder under the picker
    /// and the warning about a close already made follow the month chosen.
    /// </summary>
    private static FrameworkElement FinancialYearCard(SettingsVm vm, Action saved)
    {
        var editor = YearEndEditor(vm, saved);
        var panel = new StackPanel();
        panel.Children.Add(editor);
        var closeWarning = Surfaces.Line(vm.YearEndWarning ?? "", Surfaces.FlagTint);
        closeWarning.TextWrapping = TextWrapping.Wrap;
        closeWarning.MaxWidth = 720;
        closeWarning.HorizontalAlignment = HorizontalAlignment.Left;
        closeWarning.Visibility = vm.YearEndWarning is null ? Visibility.Collapsed : Visibility.Visible;
        panel.Children.Add(closeWarning);

        var combo = LogicalDescendants(editor).OfType<ComboBox>().FirstOrDefault();
        var reminder = (editor as Panel)?.Children.OfType<TextBlock>().LastOrDefault();
        if (combo is not null)
        {
            combo.SelectionChanged += (_, _) =>
            {
                // Months 1 to 12 sit at 0 to 11; an unchanged month writes nothing.
                if (combo.SelectedIndex < 0 || combo.SelectedIndex + 1 == vm.YearEndMonth)
                {
                    return;
                }
                vm.SetYearEndMonth(combo.SelectedIndex + 1);
                // The editor's own handler ran before the month was written, so the reminder is
                // said again for the month now set.
                if (reminder is not null)
                {
                    reminder.Text = GateOutcomes.AccountingPeriodReminder(
                        vm.CanCorrectRegistrationDate, vm.GoLiveText, vm.YearEndMonth);
                }
                closeWarning.Text = vm.YearEndWarning ?? "";
                closeWarning.Visibility = vm.YearEndWarning is null ? Visibility.Collapsed : Visibility.Visible;
                saved();
            };
        }
        return panel;
    }

    /// <summary>
    /// The company card inside its settings card: each edit is saved to the books at once, a
    /// refusal is said under it and takes the Saved mark away, and a registration or a corrected
    /// date draws Settings again, since the tax rates follow them.
    /// </summary>
    private static FrameworkElement CompanyCardOn(SettingsVm vm, CompanyCardVm company, Action saved,
        TextBlock savedMark, Action<Section>? goTo)
    {
        var status = Surfaces.Line("", Surfaces.FlagTint);
        status.TextWrapping = TextWrapping.Wrap;
        status.MaxWidth = 720;
        status.HorizontalAlignment = HorizontalAlignment.Left;
        status.Visibility = Visibility.Collapsed;
        var page = new CompanyPageState
        {
            status = status, card = company,
            refresh = () => { vm.CompanyWritten(); saved(); },
            unsaved = () => savedMark.Visibility = Visibility.Collapsed,
        };
        var panel = new StackPanel();
        panel.Children.Add(CompanyCard(company,
            () => { vm.CompanyWritten(); goTo?.Invoke(Section.Settings); },
            // The card asks nothing of its own today; a question it puts is left unanswered.
            (_, _) => { },
            page.SaveCard));
        panel.Children.Add(status);
        page.holder = panel;
        return panel;
    }

    // --- Journals -------------------------------------------------------------------------------

    /// <summary>
    /// The journals posted in these books, the newest first, with the filter above and the pager
    /// below, and the reversal of the entry selected. The window adds the new-journal form as the
    /// next tab.
    /// </summary>
    public static FrameworkElement Journals(JournalsVm vm, HomeVm ctx, ShellVm nav, Action<Section>? goTo,
        Func<JournalRowVm, string, string?>? onReverse, string reversedOn, string? message)
    {
        SurfaceTrace.Rendered(nameof(Journals));
        var shell = Surfaces.Shellframe("Journals", ctx, nav, goTo, Section.Journals);
        var tab = new StackPanel { Margin = new Thickness(18) };
        tab.Children.Add(Surfaces.TabHeading("Posted journals, most recent first"));
        tab.Children.Add(Surfaces.Wrap("Every entry in these books. An entry is never edited or deleted: Reverse"
            + " the selected entry posts its mirror image, with the reason you give, and both stay listed."));
        if (message is { Length: > 0 })
        {
            var said = Surfaces.Line(message, Surfaces.PaperShade);
            said.FontFamily = Surfaces.BodySemiBold;
            tab.Children.Add(said);
        }

        DataGrid? grid = null;
        if (HistoryPanel.BooksEmpty(vm.History, vm.Rows.Count))
        {
            tab.Children.Add(Surfaces.EmptyState("No journals yet. Post the first one on the New journal tab."));
        }
        else
        {
            HistoryPanel.Above(tab, vm.History);
            grid = Surfaces.Grid(vm.Rows, new[]
            {
                ("Date", nameof(JournalRowVm.Date), false, false, true),
                ("Document", nameof(JournalRowVm.DocShown), false, false, true),
                ("Source", nameof(JournalRowVm.Source), false, false, false),
                ("Description", nameof(JournalRowVm.Description), false, false, false),
                ("Counterparty", nameof(JournalRowVm.Counterparty), false, false, false),
                (ctx.WithCurrency("Amount"), nameof(JournalRowVm.Amount), true, false, true),
                ("Lines", nameof(JournalRowVm.Lines), true, false, true),
                ("Posted by", nameof(JournalRowVm.PostedBy), false, false, false),
            });
            // Reverse acts on the row chosen here, so the list keeps its selection.
            grid.SelectionMode = DataGridSelectionMode.Single;
            grid.SelectionUnit = DataGridSelectionUnit.FullRow;
            tab.Children.Add(grid);
            HistoryPanel.Below(tab, vm.History, grid);
            var totals = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
            totals.Children.Add(Surfaces.Pair("Entries", vm.Count.ToString("N0", CultureInfo.InvariantCulture)));
            totals.Children.Add(Surfaces.Pair(ctx.WithCurrency("Amount listed"), vm.TotalText));
            tab.Children.Add(totals);
        }

        tab.Children.Add(ReversalArea(grid, onReverse, reversedOn));
        Surfaces.ContentOf(shell).Children.Add(tab);
        return shell;
    }

    /// <summary>
    /// The reason box and the button that reverses the selected journal, dimmed until one is
    /// selected. A refusal is said under the button; a reversal redraws the screen.
    /// </summary>
    private static FrameworkElement ReversalArea(DataGrid? grid, Func<JournalRowVm, string, string?>? onReverse,
        string reversedOn)
    {
        var area = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
        area.Children.Add(Caption("Reason for reversing"));
        var reason = Surfaces.Dressed(new TextBox
        {
            Width = 420, FontFamily = Surfaces.Body, FontSize = 12.5, Padding = new Thickness(6, 4, 6, 4),
            Margin = new Thickness(0, 3, 0, 0), BorderBrush = Surfaces.RuleBrush,
            HorizontalAlignment = HorizontalAlignment.Left,
        });
        AutomationProperties.SetName(reason, "Reason for reversing");
        reason.SetValue(Surfaces.ProductControlProperty, true);
        area.Children.Add(reason);
        area.Children.Add(Surfaces.Hint(reversedOn.Length > 0
            ? $"Required. The reversal is dated {reversedOn} and names the entry it reverses."
            : "Required. The reversal names the entry it reverses.", 420));
        var said = Surfaces.Line("", Surfaces.FlagTint);
        said.Visibility = Visibility.Collapsed;

        var reverse = Button("Reverse the selected entry", false, () =>
        {
            string? refusal;
            if (grid?.SelectedItem is not JournalRowVm row)
            {
                refusal = "Select the entry to reverse in the list above.";
            }
            else
            {
                refusal = onReverse?.Invoke(row, reason.Text);
            }
            said.Text = refusal ?? "";
            said.Visibility = refusal is null ? Visibility.Collapsed : Visibility.Visible;
        });
        reverse.HorizontalAlignment = HorizontalAlignment.Left;
        reverse.Margin = new Thickness(0, 8, 0, 0);
        // Dimmed until a row is chosen, so a press never reaches for nothing.
        reverse.IsEnabled = grid?.SelectedItem is JournalRowVm;
        if (grid is not null)
        {
            grid.SelectionChanged += (_, _) => reverse.IsEnabled = grid.SelectedItem is JournalRowVm;
        }
        area.Children.Add(reverse);
        area.Children.Add(said);
        return area;
    }

    // --- the PDC register -----------------------------------------------------------------------

    /// <summary>
    /// Every post-dated cheque in the books with where it stands, a cheque needing attention
    /// tinted, and the way to record the selected received cheque as paid. The window adds
    /// cheque clearance under it.
    /// </summary>
    public static FrameworkElement PdcRegister(PdcRegisterVm vm, HomeVm ctx, ShellVm nav, Action<Section>? goTo,
        Func<string, string, string?>? onRecordPaid, string dateFormat)
    {
        SurfaceTrace.Rendered(nameof(PdcRegister));
        var shell = Surfaces.Shellframe("PDC register", ctx, nav, goTo, Section.PdcRegister);
        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(Surfaces.Wrap("Every cheque the books hold, received and issued, with the period it"
            + " covers and where it stands. A bounced cheque is tinted."));
        if (vm.Notice is { Length: > 0 } notice)
        {
            var said = Surfaces.Line(notice, Surfaces.PaperShade);
            said.FontFamily = Surfaces.BodySemiBold;
            panel.Children.Add(said);
        }

        DataGrid? grid = null;
        if (HistoryPanel.BooksEmpty(vm.History, vm.Rows.Count))
        {
            panel.Children.Add(Surfaces.EmptyState("No cheques yet. A lease's cheques are listed here once the lease is saved."));
        }
        else
        {
            HistoryPanel.Above(panel, vm.History);
            grid = Surfaces.Grid(vm.Rows, new[]
            {
                ("Cheque", nameof(PdcRowVm.ChequeNo), false, false, true),
                ("Due", nameof(PdcRowVm.Due), false, false, true),
                ("Lease", nameof(PdcRowVm.Lease), false, false, false),
                ("Tenant", nameof(PdcRowVm.Tenant), false, false, false),
                ("Property", nameof(PdcRowVm.Property), false, false, false),
                ("Direction", nameof(PdcRowVm.Direction), false, false, false),
                ("Covers", nameof(PdcRowVm.Covers), false, false, true),
                (ctx.WithCurrency("Amount"), nameof(PdcRowVm.Gross), true, false, true),
                ("State", nameof(PdcRowVm.State), false, false, false),
            }, nameof(PdcRowVm.NeedsAttention));
            // Record as paid acts on the row chosen here, so the list keeps its selection.
            grid.SelectionMode = DataGridSelectionMode.Single;
            grid.SelectionUnit = DataGridSelectionUnit.FullRow;
            panel.Children.Add(grid);
            HistoryPanel.Below(panel, vm.History, grid);
            var totals = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
            totals.Children.Add(Surfaces.Pair(ctx.WithCurrency("On hand"), vm.OnHandTotalText));
            totals.Children.Add(Surfaces.Pair("Bounced", Words.Count(vm.BouncedCount, "cheque")));
            totals.Children.Add(Surfaces.Pair(ctx.WithCurrency("Bounced"), vm.BouncedTotalText));
            panel.Children.Add(totals);
        }

        panel.Children.Add(RecordPaidArea(grid, onRecordPaid, dateFormat));
        Surfaces.ContentOf(shell).Children.Add(panel);
        return shell;
    }

    /// <summary>
    /// The day the selected cheque was paid, and the button that records it, dimmed until a
    /// received cheque still on hand is selected. A refusal is said under the button.
    /// </summary>
    private static FrameworkElement RecordPaidArea(DataGrid? grid, Func<string, string, string?>? onRecordPaid,
        string dateFormat)
    {
        var area = new StackPanel { Margin = new Thickness(0, 14, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        area.Children.Add(Caption("Paid on"));
        var paidOn = Surfaces.Dressed(new TextBox
        {
            Width = 150, FontFamily = Surfaces.Body, FontSize = 12.5, Padding = new Thickness(6, 4, 6, 4),
            Margin = new Thickness(0, 3, 0, 0), BorderBrush = Surfaces.RuleBrush,
            HorizontalAlignment = HorizontalAlignment.Left,
        });
        AutomationProperties.SetName(paidOn, "Paid on");
        paidOn.SetValue(Surfaces.ProductControlProperty, true);
        area.Children.Add(Pickers.DateBox(paidOn, () => dateFormat));
        area.Children.Add(Surfaces.Hint($"The day the cheque's money reached the bank, as {dateFormat.ToLowerInvariant()}.", 420));
        var said = Surfaces.Line("", Surfaces.FlagTint);
        said.Visibility = Visibility.Collapsed;

        var record = Button("Record the selected cheque as paid", false, () =>
        {
            string? refusal = grid?.SelectedItem switch
            {
                PdcRowVm { CanRecordPayment: true } row => onRecordPaid?.Invoke(row.ChequeNo, paidOn.Text),
                PdcRowVm row => $"Cheque {row.ChequeNo} is {row.State.ToLowerInvariant()}: only a received cheque"
                    + " still on hand can be recorded as paid.",
                _ => "Select the cheque to record in the list above.",
            };
            said.Text = refusal ?? "";
            said.Visibility = refusal is null ? Visibility.Collapsed : Visibility.Visible;
        });
        record.HorizontalAlignment = HorizontalAlignment.Left;
        record.Margin = new Thickness(0, 8, 0, 0);
        record.IsEnabled = grid?.SelectedItem is PdcRowVm { CanRecordPayment: true };
        if (grid is not null)
        {
            grid.SelectionChanged += (_, _) => record.IsEnabled = grid.SelectedItem is PdcRowVm { CanRecordPayment: true };
        }
        area.Children.Add(record);
        area.Children.Add(said);
        return area;
    }

    // --- Purchases ------------------------------------------------------------------------------

    /// <summary>
    /// The bills received, with what is still owed and the VAT paid at each rate, and Enter a
    /// bill. While a bill is being entered its form is a tab of its own beside the list.
    /// </summary>
    public static FrameworkElement Purchases(PurchasesVm vm, HomeVm ctx, ShellVm nav, Action<Section>? goTo,
        PurchaseEntryVm? bill, Action? onEnter, Action? onChanged, Action? onAddLine, Action<int>? onRemoveLine,
        Action? onPost, Action? onCancel, Lookups? lookups)
    {
        SurfaceTrace.Rendered(nameof(Purchases));
        var shell = Surfaces.Shellframe("Purchases", ctx, nav, goTo, Section.Purchases);
        var list = new StackPanel { Margin = new Thickness(18) };
        // The list is a tab only beside an open bill: alone it is the whole screen.
        list.Children.Add(bill is null ? Surfaces.Heading("Bills received") : Surfaces.TabHeading("Bills received"));
        list.Children.Add(Surfaces.Wrap("Every supplier bill posted to what you owe, the newest first."));

        if (bill is null)
        {
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 8) };
            actions.Children.Add(Button("Enter a bill", true, onEnter));
            list.Children.Add(actions);
        }

        if (HistoryPanel.BooksEmpty(vm.History, vm.Rows.Count))
        {
            list.Children.Add(Surfaces.EmptyState("No bills yet. Enter a bill, and it is listed here once posted."));
        }
        else
        {
            HistoryPanel.Above(list, vm.History);
            var grid = Surfaces.Grid(vm.Rows, FilledColumns(vm.Rows, new (string, string, bool, bool, bool, Func<MoneyRowVm, string>)[]
            {
                ("Date", nameof(MoneyRowVm.Date), false, false, true, r => r.Date),
                ("Document", nameof(MoneyRowVm.DocShown), false, false, true, r => r.DocShown),
                ("Supplier", nameof(MoneyRowVm.Counterparty), false, false, false, r => r.Counterparty),
                ("Description", nameof(MoneyRowVm.Description), false, false, false, r => r.Description),
                ("Property", nameof(MoneyRowVm.Property), false, false, false, r => r.Property),
                (ctx.WithCurrency("Billed"), nameof(MoneyRowVm.CreditText), true, false, true, r => r.CreditText),
            }));
            list.Children.Add(grid);
            HistoryPanel.Below(list, vm.History, grid);
        }

        var totals = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        totals.Children.Add(Surfaces.Pair(ctx.WithCurrency("Billed"), vm.TotalBilledText));
        totals.Children.Add(Surfaces.Pair(ctx.WithCurrency("Outstanding"), vm.TotalOutstandingText));
        foreach (var rate in vm.VatByRate)
        {
            totals.Children.Add(Surfaces.Pair(rate.Label, rate.Value));
        }
        list.Children.Add(totals);
        list.Children.Add(Surfaces.Wrap(vm.OutstandingNote));
        Surfaces.ContentOf(shell).Children.Add(list);

        if (bill is not null)
        {
            var entry = PurchaseEntrySurface.Build(bill, onChanged, onAddLine, onRemoveLine, onPost, onCancel,
                lookups, ctx.Currency);
            entry.Margin = new Thickness(18, 0, 18, 18);
            Surfaces.ContentOf(shell).Children.Add(entry);
        }
        return shell;
    }

    /// <summary>The columns that have something in them on at least one row: a column blank on
    /// every row would be a heading over nothing.</summary>
    private static (string, string, bool, bool, bool)[] FilledColumns<T>(IEnumerable<T> rows,
        (string Header, string Path, bool Right, bool Arabic, bool Figures, Func<T, string> Read)[] columns)
        => columns.Where(c => rows.Any(r => !string.IsNullOrWhiteSpace(c.Read(r))))
            .Select(c => (c.Header, c.Path, c.Right, c.Arabic, c.Figures)).ToArray();

    // --- Properties -----------------------------------------------------------------------------

    /// <summary>
    /// The properties and their registers, a tab each: the properties themselves, the assets and
    /// intangibles, the prepayments, and the owners' money. Each register's forms open under it
    /// and, while one is open, in place of the register.
    /// </summary>
    public static FrameworkElement Properties(PropertiesVm vm, HomeVm ctx, ShellVm nav, Action<Section>? goTo,
        Action? onAddProperty, RegisterHost registers)
    {
        SurfaceTrace.Rendered(nameof(Properties));
        var shell = Surfaces.Shellframe("Properties", ctx, nav, goTo, Section.Properties);
        var content = Surfaces.ContentOf(shell);

        var holdings = Tab("Properties");
        if (vm.Rows.Count == 0)
        {
            holdings.Children.Add(Surfaces.EmptyState("No properties yet. Add a property, and it is listed here."));
        }
        else
        {
            holdings.Children.Add(Surfaces.Grid(vm.Rows, new[]
            {
                ("Code", nameof(PropertyRowVm.Id), false, false, true),
                ("Name", nameof(PropertyRowVm.Name), false, false, false),
                (vm.RegionHeader, nameof(PropertyRowVm.Emirate), false, false, false),
                ("Use", nameof(PropertyRowVm.UseClass), false, false, false),
                ("Leases", nameof(PropertyRowVm.Leases), true, false, true),
                (ctx.WithCurrency("Net position"), nameof(PropertyRowVm.NetPosition), true, false, true),
            }));
            holdings.Children.Add(Surfaces.Wrap("Net position is all posted debits less credits on the property's"
                + " lines, income and costs alike; nil means nothing has been posted to it yet."));
        }
        var add = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        add.Children.Add(Button("Add a property", vm.Rows.Count == 0, onAddProperty));
        holdings.Children.Add(add);
        content.Children.Add(holdings);

        var assets = Tab("Assets and intangibles");
        assets.Children.Add(Surfaces.Wrap(vm.AssetNote));
        if (vm.AssetRows.Count > 0)
        {
            assets.Children.Add(Surfaces.Grid(vm.AssetRows, new[]
            {
                ("Asset", nameof(AssetRowVm.Id), false, false, true),
                ("Description", nameof(AssetRowVm.Description), false, false, false),
                ("Property", nameof(AssetRowVm.Property), false, false, false),
                ("Kind", nameof(AssetRowVm.Kind), false, false, false),
                ("In use from", nameof(AssetRowVm.InService), false, false, true),
                ("Method", nameof(AssetRowVm.Method), false, false, false),
                ("Life", nameof(AssetRowVm.Life), false, false, false),
                (ctx.WithCurrency("Cost"), nameof(AssetRowVm.Cost), true, false, true),
                ("Depreciation to date", nameof(AssetRowVm.Accumulated), true, false, true),
                ("Net book value", nameof(AssetRowVm.NetBookValue), true, false, true),
                ("State", nameof(AssetRowVm.State), false, false, false),
            }));
            if (vm.AssetTotalsText.Length > 0)
            {
                assets.Children.Add(Surfaces.Line(vm.AssetTotalsText, Colors.Transparent));
            }
        }
        registers.Draw(assets, new[] { RegisterForm.Asset, RegisterForm.Disposal });
        content.Children.Add(assets);

        var prepayments = Tab("Prepayments");
        prepayments.Children.Add(Surfaces.Wrap(vm.PrepaymentNote));
        if (vm.PrepaymentRows.Count > 0)
        {
            prepayments.Children.Add(Surfaces.Grid(vm.PrepaymentRows, new[]
            {
                ("Prepayment", nameof(PrepaymentRowVm.Id), false, false, true),
                ("Description", nameof(PrepaymentRowVm.Description), false, false, false),
                ("Property", nameof(PrepaymentRowVm.Property), false, false, false),
                ("Covers", nameof(PrepaymentRowVm.Covers), false, false, true),
                ("Months", nameof(PrepaymentRowVm.Months), true, false, true),
                (ctx.WithCurrency("Amount"), nameof(PrepaymentRowVm.Amount), true, false, true),
                ("Released", nameof(PrepaymentRowVm.Released), true, false, true),
                ("Unreleased", nameof(PrepaymentRowVm.Unreleased), true, false, true),
            }));
        }
        // The tie-out is flagged only when the register and the ledger disagree.
        if (vm.PrepaymentTieText.Length > 0)
        {
            prepayments.Children.Add(Surfaces.Line(vm.PrepaymentTieText,
                vm.PrepaymentTies ? Colors.Transparent : Surfaces.FlagTint));
        }
        registers.Draw(prepayments, new[] { RegisterForm.Prepayment });
        content.Children.Add(prepayments);

        var owners = Tab("Owners");
        owners.Children.Add(Surfaces.Wrap("Rent collected for an owner is the owner's money, held for them, not"
            + " income. A management fee is charged against it, and paying the owner settles what is left."
            + " Each goes to the review queue before it posts."));
        registers.Draw(owners, new[] { RegisterForm.OwnerCollection, RegisterForm.ManagementFee, RegisterForm.OwnerPayment });
        content.Children.Add(owners);
        return shell;
    }

    // --- Leases ---------------------------------------------------------------------------------

    /// <summary>
    /// The leases in the books, with Open the selected lease, and their charges beyond rent on a
    /// tab of their own. The window adds the open lease's review under the list, the ways to end
    /// or amend a lease, and the tabs that run lease accounting, enter a lease and keep the
    /// charge codes.
    /// </summary>
    public static FrameworkElement Leases(LeasesVm vm, HomeVm ctx, ShellVm nav, Action<Section>? goTo,
        Action<string>? onOpen, string? openLeaseId)
    {
        SurfaceTrace.Rendered(nameof(Leases));
        var shell = Surfaces.Shellframe("Leases", ctx, nav, goTo, Section.Leases);
        var content = Surfaces.ContentOf(shell);

        var list = Tab("Leases");
        if (HistoryPanel.BooksEmpty(vm.History, vm.Rows.Count))
        {
            list.Children.Add(Surfaces.EmptyState("No leases yet. Enter the first one on the New lease tab; it opens here once saved."));
        }
        else
        {
            HistoryPanel.Above(list, vm.History);
            var grid = Surfaces.Grid(vm.Rows, new[]
            {
                ("Lease", nameof(LeaseRowVm.Id), false, false, true),
                ("Property", nameof(LeaseRowVm.Property), false, false, false),
                ("Tenant", nameof(LeaseRowVm.Tenant), false, false, false),
                ("Type", nameof(LeaseRowVm.Type), false, false, false),
                ("Starts", nameof(LeaseRowVm.Start), false, false, true),
                ("Months", nameof(LeaseRowVm.Months), true, false, true),
                (ctx.WithCurrency("First monthly rent"), nameof(LeaseRowVm.MonthlyRent), true, false, true),
                ("Steps", nameof(LeaseRowVm.Steps), true, false, true),
                (ctx.WithCurrency("Contracted"), nameof(LeaseRowVm.Contracted), true, false, true),
            });
            grid.SelectionMode = DataGridSelectionMode.Single;
            grid.SelectionUnit = DataGridSelectionUnit.FullRow;
            list.Children.Add(grid);
            HistoryPanel.Below(list, vm.History, grid);
            list.Children.Add(Surfaces.Pair(ctx.WithCurrency("Contracted"), vm.ContractedTotalText));

            void OpenSelected()
            {
                if (grid.SelectedItem is LeaseRowVm row)
                {
                    onOpen?.Invoke(row.Id);
                }
            }
            var open = Button("Open the selected lease", false, OpenSelected);
            open.HorizontalAlignment = HorizontalAlignment.Left;
            open.Margin = new Thickness(0, 8, 0, 0);
            // The lease open below the list is the one selected in it.
            grid.SelectedItem = vm.Rows.FirstOrDefault(r => r.Id == openLeaseId);
            open.IsEnabled = grid.SelectedItem is LeaseRowVm;
            grid.SelectionChanged += (_, _) => open.IsEnabled = grid.SelectedItem is LeaseRowVm;
            // Enter on a selected lease opens it, as the button does.
            grid.PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter && grid.SelectedItem is LeaseRowVm)
                {
                    e.Handled = true;
                    OpenSelected();
                }
            };
            list.Children.Add(open);
        }
        content.Children.Add(list);

        var charges = Tab("Lease charges");
        charges.Children.Add(Surfaces.Wrap(vm.ChargesNote));
        if (vm.ChargeRows.Count > 0)
        {
            charges.Children.Add(Surfaces.Grid(vm.ChargeRows, new[]
            {
                ("Lease", nameof(LeaseChargeRowVm.Lease), false, false, true),
                ("Charge", nameof(LeaseChargeRowVm.Label), false, false, false),
                (ctx.WithCurrency("Amount"), nameof(LeaseChargeRowVm.Amount), true, false, true),
                ("Period covered", nameof(LeaseChargeRowVm.Period), false, false, true),
                ("VAT treatment", nameof(LeaseChargeRowVm.Treatment), false, false, false),
                ("Defers", nameof(LeaseChargeRowVm.Defers), false, false, false),
            }));
        }
        content.Children.Add(charges);

        // A tab runs to the next tab heading, so the Leases tab is taken up again here: what the
        // window adds straight after this screen, the open lease's review, stands under the list
        // and not under the charges.
        var resumed = new StackPanel { Margin = new Thickness(18, 0, 18, 0) };
        resumed.Children.Add(Surfaces.TabHeading("Leases"));
        content.Children.Add(resumed);
        return shell;
    }

    // --- Monthly runs ---------------------------------------------------------------------------

    /// <summary>
    /// What falls due month by month and how many postings wait to be proposed. The window adds
    /// the run itself under it.
    /// </summary>
    public static FrameworkElement MonthlyRuns(int behind, HomeVm ctx, ShellVm nav, Action<Section>? goTo)
    {
        SurfaceTrace.Rendered(nameof(MonthlyRuns));
        var shell = Surfaces.Shellframe("Monthly runs", ctx, nav, goTo, Section.MonthlyRuns);
        var panel = new StackPanel { Margin = new Thickness(18, 18, 18, 6) };
        panel.Children.Add(Surfaces.Wrap("Everything that falls due month by month is proposed from here: each rent"
            + " cheque's invoice once its date has come, each month's rent recognition and straight-lining, charge"
            + " releases, and each ended month of depreciation, amortisation and prepayment release. Leases and the"
            + " registers on Properties say what is owed; this runs them forward. Leases has the same button for the"
            + " same run."));
        var due = Surfaces.Line(LeaseCatchUpVm.DueLine(behind), Colors.Transparent);
        due.FontFamily = Surfaces.BodySemiBold;
        panel.Children.Add(due);
        Surfaces.ContentOf(shell).Children.Add(panel);
        return shell;
    }

    // --- the review queue -----------------------------------------------------------------------

    /// <summary>
    /// The entries waiting for a person: one row each with its own tick, the lines each would
    /// post, and Post ticked, Confirm all (which asks first) and Reject ticked (which needs a
    /// reason). The frame lights the section the queue was opened from.
    /// </summary>
    public static FrameworkElement ReviewQueue(ReviewQueueVm vm, HomeVm ctx, ShellVm nav, Action<Section>? goTo,
        Action? onAcceptTicked, Action<string>? onReject, Action? onAcceptAll, Action? onBack)
    {
        SurfaceTrace.Rendered(nameof(ReviewQueue));
        var shell = Surfaces.Shellframe("Entries to review", ctx, nav, goTo, vm.From);
        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(Surfaces.Line(vm.OpenedFromLine, Colors.Transparent));
        if (vm.LastMessage is { Length: > 0 } last)
        {
            var said = Surfaces.Line(last, Surfaces.PaperShade);
            said.FontFamily = Surfaces.BodySemiBold;
            said.TextWrapping = TextWrapping.Wrap;
            said.MaxWidth = 900;
            said.HorizontalAlignment = HorizontalAlignment.Left;
            panel.Children.Add(said);
        }

        var back = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 14, 0, 0) };
        back.Children.Add(Button("Back to " + vm.FromLabel, false, onBack));

        if (vm.Items.Count == 0)
        {
            panel.Children.Add(Surfaces.EmptyState("Nothing is waiting. What leases, registers and scans propose"
                + " waits here until a person posts or rejects it."));
            panel.Children.Add(back);
            Surfaces.ContentOf(shell).Children.Add(panel);
            return shell;
        }

        panel.Children.Add(Surfaces.Wrap("Each entry below was proposed by a document or a run and is not in the"
            + " books yet. Tick the ones to post: each posts exactly as its lines show."));

        var state = new ReviewQueueState
        {
            vm = vm, count = vm.Items.Count, onAccept = onAcceptTicked!, onReject = onReject!, onAcceptAll = onAcceptAll!,
        };
        state.proposals = ProposalGrid(vm, ctx);
        state.proposals.PreviewKeyDown += state.ToggleOnSpace;
        panel.Children.Add(state.proposals);

        // How every entry would post, so Confirm all never posts a line that was not shown.
        foreach (var item in vm.Items)
        {
            var title = new TextBlock
            {
                Text = $"{item.DocShown} · {item.Date} · {item.Source}: {item.Description}",
                FontFamily = Surfaces.BodySemiBold, FontSize = 12, Foreground = Surfaces.InkBrush,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 4),
            };
            panel.Children.Add(title);
            panel.Children.Add(Surfaces.Grid(item.Lines, new[]
            {
                ("Account", nameof(ReviewLineVm.Account), false, false, true),
                ("Account name", nameof(ReviewLineVm.AccountName), false, false, false),
                ("Property", nameof(ReviewLineVm.Property), false, false, false),
                ("Description", nameof(ReviewLineVm.Description), false, false, false),
                ("Debit", nameof(ReviewLineVm.Debit), true, false, true),
                ("Credit", nameof(ReviewLineVm.Credit), true, false, true),
            }));
        }
        if (vm.VatByRate.Count > 0)
        {
            var vat = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            foreach (var rate in vm.VatByRate)
            {
                vat.Children.Add(Surfaces.Pair(rate.Label, rate.Value));
            }
            panel.Children.Add(vat);
        }

        state.says = Surfaces.Line("", Colors.Transparent);
        state.says.TextWrapping = TextWrapping.Wrap;
        state.says.MaxWidth = 900;
        state.says.HorizontalAlignment = HorizontalAlignment.Left;
        state.says.Margin = new Thickness(0, 12, 0, 0);
        panel.Children.Add(state.says);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        state.postTicked = Button(TickedLabel("Post ticked", 0), true, onAcceptTicked);
        actions.Children.Add(state.postTicked);
        state.asked = Button("Confirm all", false, onAcceptAll is null ? null : new Action(state.AskToPostAll));
        actions.Children.Add(state.asked);
        panel.Children.Add(actions);
        state.prompt = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        panel.Children.Add(state.prompt);

        var rejecting = new StackPanel { Margin = new Thickness(0, 14, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        rejecting.Children.Add(Caption("Reason for rejecting"));
        state.reason = Surfaces.Dressed(new TextBox
        {
            Width = 420, FontFamily = Surfaces.Body, FontSize = 12.5, Padding = new Thickness(6, 4, 6, 4),
            Margin = new Thickness(0, 3, 0, 0), BorderBrush = Surfaces.RuleBrush,
            HorizontalAlignment = HorizontalAlignment.Left,
        });
        AutomationProperties.SetName(state.reason, "Reason for rejecting");
        state.reason.SetValue(Surfaces.ProductControlProperty, true);
        rejecting.Children.Add(state.reason);
        rejecting.Children.Add(Surfaces.Hint("Required. It is kept with each rejected document; nothing is posted.", 420));
        state.reject = Button(TickedLabel("Reject ticked", 0), false, onReject is null ? null : new Action(state.RejectTicked));
        state.reject.HorizontalAlignment = HorizontalAlignment.Left;
        state.reject.Margin = new Thickness(0, 8, 0, 0);
        rejecting.Children.Add(state.reject);
        state.rejectSaid = new StackPanel();
        rejecting.Children.Add(state.rejectSaid);
        panel.Children.Add(rejecting);
        panel.Children.Add(back);

        // The buttons and the sentence above them follow every tick from here on.
        state.RefreshTicked();
        vm.PropertyChanged += state.OnQueueChanged;
        Surfaces.ContentOf(shell).Children.Add(panel);
        return shell;
    }

    /// <summary>
    /// The waiting entries, one row each, with the tick that chooses it first. The tick is named
    /// for its document, so Narrator says what ticking it does.
    /// </summary>
    private static DataGrid ProposalGrid(ReviewQueueVm vm, HomeVm ctx)
    {
        // The party column is drawn only when some entry names one.
        var named = vm.Items.Any(i => !string.IsNullOrWhiteSpace(i.Counterparty));
        var grid = Surfaces.Grid(vm.Items, new[]
            {
                ("Date", nameof(ReviewItemVm.Date), false, false, true),
                ("Document", nameof(ReviewItemVm.DocShown), false, false, true),
                ("Prepared from", nameof(ReviewItemVm.Source), false, false, false),
                ("Description", nameof(ReviewItemVm.Description), false, false, false),
                ("Counterparty", nameof(ReviewItemVm.Counterparty), false, false, false),
                (ctx.WithCurrency("Amount"), nameof(ReviewItemVm.Amount), true, false, true),
            }.Where(c => named || c.Item2 != nameof(ReviewItemVm.Counterparty)).ToArray());
        var tick = new FrameworkElementFactory(typeof(CheckBox));
        tick.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(ReviewItemVm.IsTicked))
        {
            Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
        });
        tick.SetBinding(AutomationProperties.NameProperty, new Binding(nameof(ReviewItemVm.TickName)));
        tick.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        tick.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        grid.Columns.Insert(0, new DataGridTemplateColumn
        {
            Header = "Post", CellTemplate = new DataTemplate { VisualTree = tick }, Width = 54,
        });
        // Space ticks the selected row, so the grid keeps its selection.
        grid.SelectionMode = DataGridSelectionMode.Single;
        grid.SelectionUnit = DataGridSelectionUnit.FullRow;
        return grid;
    }

    // --- the export form ------------------------------------------------------------------------

    /// <summary>
    /// Export one report: the dates it is run for, what it covers, the folder its four files go
    /// into, and Export. After a run, the files written and the way to their folder. The frame
    /// lights Reports, where the form is opened from and goes back to.
    /// </summary>
    public static FrameworkElement ExportDialog(string reportName, HomeVm ctx, ShellVm nav, Action<Section>? goTo,
        ExportDialogVm vm, Action? onBrowse, Action? onExport, Action? onBack, Action? onOpenFolder)
    {
        SurfaceTrace.Rendered(nameof(ExportDialog));
        var shell = Surfaces.Shellframe("Export " + reportName, ctx, nav, goTo, Section.Reports);
        var panel = new StackPanel { Margin = new Thickness(18), MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(Surfaces.Wrap("The report is written as four files together: a CSV, a plain workbook, a"
            + " formatted workbook and a PDF, named after the report."));

        if (vm.Inputs != ReportInputs.None)
        {
            panel.Children.Add(DateCard(vm));
        }
        if (vm.Covers is { } covers)
        {
            panel.Children.Add(Surfaces.Wrap(covers));
        }

        panel.Children.Add(Caption("Files go into"));
        var folder = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 0) };
        folder.Children.Add(new TextBlock
        {
            Text = vm.Folder, FontFamily = Surfaces.Figures, FontSize = 12, Foreground = Surfaces.InkBrush,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0),
            TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 520,
        });
        folder.Children.Add(Button("Choose a folder…", false, onBrowse));
        panel.Children.Add(folder);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 14, 0, 0) };
        actions.Children.Add(Button("Export " + reportName, true, onExport));
        // The folder can be opened only once something was written into it.
        if (vm.WrittenFolder is not null)
        {
            actions.Children.Add(Button(ExportDialogVm.OpenFolderLabel, false, onOpenFolder));
        }
        actions.Children.Add(Button("Back to reports", false, onBack));
        panel.Children.Add(actions);

        if (vm.Problem is { Length: > 0 } problem)
        {
            panel.Children.Add(Surfaces.Refusal(problem));
        }
        if (vm.DoneText is { } done)
        {
            var said = Surfaces.Line(done, Surfaces.Jade);
            said.FontFamily = Surfaces.BodySemiBold;
            panel.Children.Add(said);
            foreach (var file in vm.Written)
            {
                panel.Children.Add(Surfaces.Line(file, Colors.Transparent));
            }
        }
        Surfaces.ContentOf(shell).Children.Add(panel);
        return shell;
    }

    /// <summary>
    /// The report's dates on a card: one box for a report as at a date, two for a period, each
    /// under its label and each with its calendar, and one line of example under them.
    /// </summary>
    private static FrameworkElement DateCard(ExportDialogVm vm)
    {
        var boxes = new StackPanel { Orientation = Orientation.Horizontal };
        if (vm.Inputs == ReportInputs.AsOf)
        {
            boxes.Children.Add(DateField("As at", vm.AsOfText, v => vm.AsOfText = v, vm.DateFormat));
        }
        else
        {
            boxes.Children.Add(DateField("From", vm.FromText, v => vm.FromText = v, vm.DateFormat));
            boxes.Children.Add(DateField("To", vm.ToText, v => vm.ToText = v, vm.DateFormat));
        }
        var example = new TextBlock
        {
            Text = ExportDialogVm.DateExample(vm.DateFormat), Tag = ExportDialogVm.DateExampleTag,
            FontFamily = Surfaces.Body, FontSize = 10.5, Foreground = Surfaces.InkSoftBrush,
            TextWrapping = TextWrapping.NoWrap,
        };
        var under = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        under.Children.Add(example);
        var card = new StackPanel();
        card.Children.Add(boxes);
        card.Children.Add(under);
        return new Border
        {
            Background = Surfaces.CardBrush, BorderBrush = Surfaces.RuleBrush, BorderThickness = new Thickness(1),
            Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 10, 0, 8),
            HorizontalAlignment = HorizontalAlignment.Left, Child = card,
        };
    }

    /// <summary>A date box under its label, with its calendar, writing what is typed as it is
    /// typed.</summary>
    private static FrameworkElement DateField(string label, string text, Action<string> write, string format)
    {
        var field = new StackPanel { Margin = new Thickness(0, 0, 16, 0) };
        field.Children.Add(new TextBlock
        {
            Text = label, FontFamily = Surfaces.Body, FontSize = 11, Foreground = Surfaces.InkSoftBrush,
            HorizontalAlignment = HorizontalAlignment.Left,
        });
        var box = Surfaces.Dressed(new TextBox
        {
            Text = text, Width = 150, FontFamily = Surfaces.Body, FontSize = 12.5,
            Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(0, 3, 0, 0),
            BorderBrush = Surfaces.RuleBrush, HorizontalAlignment = HorizontalAlignment.Left,
        });
        AutomationProperties.SetName(box, label);
        box.SetValue(Surfaces.ProductControlProperty, true);
        box.TextChanged += (_, _) => write(box.Text);
        var picker = Pickers.DateBox(box, () => format);
        picker.HorizontalAlignment = HorizontalAlignment.Left;
        field.Children.Add(picker);
        return field;
    }

    // --- pieces the screens above share ---------------------------------------------------------

    /// <summary>A tab of a tabbed section: its panel, with the tab's title first.</summary>
    private static StackPanel Tab(string title)
    {
        var tab = new StackPanel { Margin = new Thickness(18) };
        tab.Children.Add(Surfaces.TabHeading(title));
        return tab;
    }

    /// <summary>The small label over a field or a part of a screen.</summary>
    private static TextBlock Caption(string text) => new()
    {
        Text = text, FontFamily = Surfaces.Body, FontSize = 11, Foreground = Surfaces.InkSoftBrush,
        Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Left,
    };
}
