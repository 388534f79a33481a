/*
 * Builds the settings editors and the company details field list, each as a view over a
 * view-model. Every editor takes a SettingsVm and a refresh action. Its controls hand each change
 * to a SettingsVm setter and then call refresh, so the caller can repaint. CompanyFields instead
 * returns WizardField records in display order, with a setter lambda for editable fields and null
 * for shown-only ones. The shared builders Picker, Toggle and Field do the wiring: Picker maps
 * enum values to combo positions, and Field commits only when its box loses focus, then shows back
 * whatever the commit returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GardeLia.Kernel;

namespace GardeLia.Shell;

/// <summary>
/// Each page of the app that is not the books. Every one is a view of view-models and
/// services.
/// </summary>
public static partial class AppSurfaces
{
    // --- the company details card --------------------------------------------------------
    private static WizardField[] CompanyFields(CompanyCardVm c)
    {
        // The English name always comes first; every field after it is added only when the card's
        // flags call for it, so the array's length and order follow the card's current state.
        var fields = new List<WizardField>
        {
            new(c.NameLabel, c.NameEn, v => c.NameEn = v, Rule: c.NameRule),
        };
        // AddRange of a one-item array or an empty array keeps the field order fixed whichever way
        // the flag falls.
        fields.AddRange(c.OffersArabic
            ? new[] { new WizardField("Name (Arabic)", c.NameAr, v => c.NameAr = v,
                Rule: "Optional. Left blank, only the English name is shown.") }
            : Array.Empty<WizardField>());
        // A recorded registration is shown, not asked again.
        fields.Add(c.RegistrationRecorded
            ? new WizardField(c.RegisteredLabel, c.RegisteredShown, null,
                Rule: c.CorrectLockedRule)
            : new WizardField(c.RegisteredLabel, c.Registered ? "Yes" : "No",
                v => c.Registered = v == "Yes", Options: YesNo,
                Rule: c.Registered ? null : c.NotRegisteredRule));
        // The date correction field appears only while CanCorrectDate holds, and it checks its
        // value with the same rule as the registered-from field.
        fields.AddRange(c.CanCorrectDate
            ? new[] { new WizardField(c.CorrectFromLabel, c.CorrectFromText,
                v => c.CorrectFromText = v, Rule: c.RegisteredFromRule) }
            : Array.Empty<WizardField>());
        // The tax number is asked only when Registered is true. The Yes/No setter above sets
        // Registered to whether the value equals "Yes", so any other value counts as not
        // registered. The number is trimmed as it is stored.
        fields.AddRange(c.Registered
            ? new[] { new WizardField("Tax registration number", c.Trn,
                v => c.Trn = v.Trim(), Rule: c.TrnRule) }
            : Array.Empty<WizardField>());
        // The registered-from date is asked only while the registration is pending.
        fields.AddRange(c.RegistrationPending
            ? new[] { new WizardField(c.RegisteredFromLabel, c.RegisteredFromText,
                v => c.RegisteredFromText = v, Rule: c.RegisteredFromRule) }
            : Array.Empty<WizardField>());
        // The standard rate is asked only for a pending registration outside the UAE, so a UAE
        // company never sees this field.
        fields.AddRange(c.RegistrationPending && !c.IsUae
            ? new[] { new WizardField("Standard rate (%)", c.RateText, v => c.RateText = v,
                Rule: "A percentage above nought, for example 5 or 20: charged on commercial rent" +
                      " and services from that day.") }
            : Array.Empty<WizardField>());
        // Country gets a null setter: it is shown with its rule but given no way to change it.
        fields.Add(new WizardField("Country", c.CountryName, null,
            Rule: "Set when the books were created."));
        // A UAE company picks its emirate from FirstRunVm.Emirates with the emirate rule. Any
        // other country gets a free-text region under RegionLabel, marked optional.
        fields.AddRange(c.IsUae
            ? new[] { new WizardField("Emirate", c.Region, v => c.Region = v,
                Options: FirstRunVm.Emirates, Rule: c.EmirateRule) }
            : new[] { new WizardField(c.RegionLabel, c.Region, v => c.Region = v, Rule: "Optional.") });
        fields.Add(new WizardField("City", c.City, v => c.City = v, Rule: "Optional."));
        // Base currency, like country, is passed no setter.
        fields.Add(new WizardField("Base currency", c.BaseCurrency, null,
            Rule: "Set when the books were created. It cannot be changed once the books carry" +
                  " transactions."));
        return fields.ToArray();
    }

    // --- the Settings panels -------------------------------------------------------------
    private static FrameworkElement StartUpEditor(SettingsVm vm, Action refresh)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        // Each tick or untick is stored through the view-model first, and only then is the
        // caller's refresh run.
        var openLast = Toggle("Open the last books when GardeLia starts", vm.Settings.OpenLastAtStart,
            v => { vm.SetOpenLastAtStart(v); refresh(); });
        openLast.Margin = new Thickness(0, 2, 16, 0);
        panel.Children.Add(openLast);
        return panel;
    }

    private static FrameworkElement YearEndEditor(SettingsVm vm, Action refresh)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        var label = new StackPanel { HorizontalAlignment = HorizontalAlignment.Left };
        label.Children.Add(new TextBlock { Text = AppSurfaces.YearEndLabel, FontFamily = Surfaces.Body,
            FontSize = 11, Foreground = Surfaces.InkSoftBrush });
        var combo = Surfaces.Picker(220);
        combo.Margin = new Thickness(0, 3, 0, 0);
        System.Windows.Automation.AutomationProperties.SetName(combo, AppSurfaces.YearEndLabel);
        // Month m lands at combo index m - 1, so the selection below maps a year-end month to its
        // index: month 3 selects index 2, month 12 selects index 11.
        for (int m = 1; m <= 12; m++)
        {
            combo.Items.Add(FinancialYear.EndWords(m));
        }
        combo.SelectedIndex = vm.YearEndMonth - 1;
        label.Children.Add(combo);
        panel.Children.Add(label);
        var warning = new TextBlock
        {
            FontFamily = Surfaces.Body, FontSize = 11, Foreground = Surfaces.InkSoftBrush,
            Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap, MaxWidth = 720,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // The reminder is rebuilt from the view-model each time, using whether the registration
        // date can still be corrected, the go-live text and the year-end month.
        string ShowDate() => GateOutcomes.AccountingPeriodReminder(
            vm.CanCorrectRegistrationDate, vm.GoLiveText, vm.YearEndMonth);
        warning.Text = ShowDate();
        panel.Children.Add(warning);
        // SelectedIndex is -1 when the selection is cleared, and the reminder is left as it was in
        // that case.
        combo.SelectionChanged += (_, _) => { if (combo.SelectedIndex >= 0) { warning.Text = ShowDate(); } };
        return panel;
    }

    private static FrameworkElement DisplayFormatEditor(SettingsVm vm, Action refresh)
    {
        // A choice applies at once; the caller repaints the books underneath.
        var panel = new StackPanel { Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 6, 0, 0) };
        // Each picker reads its current value through the getter and writes through a setter that
        // stores it and then refreshes. The widths differ per picker: 220, 150 and 130.
        panel.Children.Add(Picker<DateOrder>("Dates", () => vm.Settings.DateOrder,
            v => { vm.SetDateOrder(v); refresh(); }, 220));
        panel.Children.Add(Picker<DecimalSeparator>("Decimal point", () => vm.Settings.DecimalSeparator,
            v => { vm.SetDecimalSeparator(v); refresh(); }, 150));
        panel.Children.Add(Picker<CurrencyDisplay>("Currency", () => vm.Settings.CurrencyDisplay,
            v => { vm.SetCurrencyDisplay(v); refresh(); }, 130));
        // Digit grouping is a plain tick box rather than a picker, but it follows the same
        // store-then-refresh order.
        panel.Children.Add(Toggle("Group digits", vm.Settings.GroupDigits,
            v => { vm.SetGroupDigits(v); refresh(); }));
        return panel;
    }

    private static FrameworkElement AppearanceEditor(SettingsVm vm, Action refresh)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 6, 0, 0) };
        // Theme is the only choice on this panel; it goes through the same Picker as the display
        // formats.
        panel.Children.Add(Picker<ThemeChoice>("Theme", () => vm.Settings.Theme,
            v => { vm.SetTheme(v); refresh(); }, 140));
        return panel;
    }

    /// <summary>
    /// browseFolder is given the current folder and returns the chosen path. When it is null, the
    /// Browse button is built with a null action.
    /// </summary>
    private static FrameworkElement BackupEditor(SettingsVm vm, Action refresh,
        Func<string, string?>? browseFolder = null)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(Toggle("Back up when I close the books", vm.Settings.BackupOnClose,
            v => { vm.SetBackupOnClose(v); refresh(); }));
        // The retention count is shown and parsed in the invariant culture, so its digits do not
        // depend on the computer's regional settings.
        row.Children.Add(Field("Keep", vm.Settings.BackupRetention.ToString(
            System.Globalization.CultureInfo.InvariantCulture), 70,
            "How many backups, for example 10.", text =>
        {
            // The number shows back as the settings now hold it.
            if (int.TryParse(text, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out int kept) && kept >= 1)
            {
                // Only a whole number of at least 1 is stored. "0", "-3" or "ten" leave the
                // setting as it was, and the box falls back to the held number, for example 10.
                vm.SetBackupRetention(kept);
            }
            // Refresh runs whether or not the typed number was accepted.
            refresh();
            return vm.Settings.BackupRetention.ToString(
                System.Globalization.CultureInfo.InvariantCulture);
        }));
        panel.Children.Add(row);
        // A null folder shows as an empty box, and the label says blank keeps backups beside the
        // books file.
        var folder = Field("Backup folder (blank keeps them beside the books file)", vm.Settings.BackupFolder ?? "",
            520, "A folder on this computer, for example D:\\Backups\\GardeLia.", text =>
        {
            // Saved when the field loses focus, then shown back as kept.
            vm.SetBackupFolder(text);
            refresh();
            // The box shows the folder the settings now hold, which may differ from what was typed
            // if the view-model adjusted or refused it.
            return vm.Settings.BackupFolder ?? "";
        });
        panel.Children.Add(folder);
        var choose = new StackPanel { Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0) };
        // The folder field's own box, updated when Browse saves a choice.
        var folderBox = folder.Children.OfType<TextBox>().First();
        // Hidden until a choice of folder is refused, then says why.
        var refused = Surfaces.Line("", Surfaces.FlagTint);
        // Collapsed rather than hidden, so the refusal line takes no space until a folder is
        // refused.
        refused.Visibility = Visibility.Collapsed;
        refused.Tag = BackupFolderRefusalTag;
        // The folder dialogue; the choice is checked and saved at once.
        var browse = Button("Browse…", false, browseFolder == null ? null : () =>
        {
            // The dialogue opens at the current folder. The view-model checks the choice with
            // SettingsVm.CanCreateFileIn and reports any refusal reason through issue.
            var choice = vm.ChooseBackupFolder(browseFolder(vm.Settings.BackupFolder),
                SettingsVm.CanCreateFileIn, out string? issue);
            // A cancelled dialogue changes nothing, including a refusal message left over from an
            // earlier choice.
            if (choice == SettingsVm.FolderChoice.Cancelled)
            {
                return;
            }
            // A Saved choice sets the message from issue and collapses the line; a Refused choice
            // shows it.
            refused.Text = issue ?? "";
            refused.Visibility = choice == SettingsVm.FolderChoice.Refused
                ? Visibility.Visible : Visibility.Collapsed;
            // The folder box only commits when it loses focus, so a folder saved by Browse is
            // written into it here to keep the field in step with the settings.
            if (choice == SettingsVm.FolderChoice.Saved)
            {
                folderBox.Text = vm.Settings.BackupFolder ?? "";
                refresh();
            }
        });
        // The same sentence is used as the tooltip and as automation help text, so screen readers
        // hear what the mouse user reads.
        browse.ToolTip = "Choose the folder your backups go into. It is checked and saved as soon as"
            + " you choose it; the next backup is taken there when you close your books.";
        System.Windows.Automation.AutomationProperties.SetHelpText(browse,
            "Choose the folder your backups go into. It is checked and saved as soon as"
            + " you choose it; the next backup is taken there when you close your books.");
        choose.Children.Add(browse);
        // Back up now is offered only where the window can take a backup.
        TextBlock? backedUp = null;
        // Without TakeBackup there is no Back up now button and no notice line, and only the
        // Browse button stands in the row.
        if (vm.TakeBackup != null)
        {
            // What the last press said it did: blank until one is pressed.
            backedUp = Surfaces.Line("", Colors.Transparent);
            backedUp.Tag = AppSurfaces.BackUpNowNoticeTag;
            // A non-nullable copy for the button's closure, since backedUp itself is declared
            // nullable.
            var backedUpShown = backedUp;
            // The notice shows whatever text BackUpNow returns for that press, replacing the
            // previous press's text.
            var backNow = Button("Back up now", false, () => backedUpShown.Text = vm.BackUpNow());
            backNow.ToolTip = "Copies the open books, still encrypted, into the backup folder now, and"
                + " says the file's name and where it went. Nothing is deleted.";
            System.Windows.Automation.AutomationProperties.SetHelpText(backNow,
                "Copies the open books, still encrypted, into the backup folder now, and"
                + " says the file's name and where it went. Nothing is deleted.");
            // Only the left margin is widened to 16, to set the button apart from Browse; the
            // other sides keep the button's own margins.
            backNow.Margin = new Thickness(16, backNow.Margin.Top, backNow.Margin.Right, backNow.Margin.Bottom);
            choose.Children.Add(backNow);
        }
        panel.Children.Add(choose);
        // Panel order is the button row, then the refusal line, the backup notice when present,
        // and the sentence on how backups behave.
        panel.Children.Add(refused);
        if (backedUp != null)
        {
            panel.Children.Add(backedUp);
        }
        panel.Children.Add(Surfaces.Wrap(AppSurfaces.BackupBehaviourSentence(vm)));
        return panel;
    }

    /// <summary>The settings sheet's sentence on how backups behave.</summary>
    internal static string BackupBehaviourSentence(SettingsVm vm)
        => vm.BackupBehaviourSentence();

    // --- the books' security: forget on this computer -------------------------------------
    private static FrameworkElement SecurityEditor(SettingsVm vm, Action refresh)
    {
        // The forget button sits in this row. When a change-password area is offered, the row is
        // wrapped in a panel above it.
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        var again = refresh;
        // The button is declared before it is built so that the click lambda can refer to it; that
        // lambda only runs on a click, after the assignment.
        System.Windows.Controls.Button button = null!;
        // After the forget action, the callback resets the button's label from the view-model so
        // it shows the new state.
        button = Button(vm.ForgetLabel, false, () =>
            AppSurfaces.ForgetRememberedPasswordVoiced(vm.RevokeRememberedPasswords, out _,
                () => button.Content = vm.ForgetLabel));
        // again wraps the caller's refresh. It first renews the label, tooltip and help text, and
        // shows or hides the row's second child by ForgetState's Choice, checking that a second
        // child exists. It calls the original refresh, not itself, so it cannot recurse.
        again = () => { button.Content = vm.ForgetLabel; button.ToolTip = AppSurfaces.ForgetButtonTooltip(vm);
            System.Windows.Automation.AutomationProperties.SetHelpText(button, AppSurfaces.ForgetButtonTooltip(vm)); if (row.Children.Count >= 2) row.Children[1].Visibility = AppSurfaces.ForgetState(vm).Choice ? Visibility.Visible : Visibility.Collapsed; refresh(); };
        button.ToolTip = ForgetButtonTooltip(vm);
        System.Windows.Automation.AutomationProperties.SetHelpText(button, ForgetButtonTooltip(vm));
        row.Children.Add(button);
        // The change-password area is built only when ChangePassword is set, and it gets again as
        // its refresh, so a change also renews the forget button.
        if (vm.ChangePassword != null)
        {
            var panel = new StackPanel();
            panel.Children.Add(row);
            panel.Children.Add(ChangePasswordArea(vm, again));
            return panel;
        }
        return row;
    }

    /// <summary>
    /// A full-width strip with a rule under it. Its text is tagged "settings-books-line" so it can
    /// be found by tag.
    /// </summary>
    private static FrameworkElement BooksLine(string text)
    {
        var line = new Border { Background = Surfaces.PaperBrush,
            BorderBrush = Surfaces.RuleBrush, BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(18, 10, 18, 9) };
        line.Child = new TextBlock { Text = text, Tag = "settings-books-line",
            FontFamily = Surfaces.Body, FontSize = 12, Foreground = Surfaces.InkBrush,
            TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Left };
        return line;
    }

    // --- change password -----------------------------------------------------------------
    private static FrameworkElement ChangePasswordArea(SettingsVm vm, Action refresh)
    {
        var area = new StackPanel { Margin = new Thickness(0, 12, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left };
        area.Children.Add(new TextBlock { Text = "Change the password these books open with",
            FontFamily = Surfaces.BodySemiBold, FontSize = 12, Foreground = Surfaces.InkBrush,
            HorizontalAlignment = HorizontalAlignment.Left });
        // Each field is a password box. Its parent is a reveal wrapper and the wrapper's parent is
        // the labelled block, which is what the loop below adds.
        var current = ChangePasswordField("Current password", "The password these books open with now.");
        var next = ChangePasswordField("New password",
            "What these books will open with from now on. Keep it safe: GardeLia cannot recover it.");
        var confirm = ChangePasswordField("Confirm new password",
            "The new password again, so a slip of the keyboard is caught.");
        // Each box stands in its labelled block, the block holding the box's reveal wrapper.
        foreach (var box in new[] { current, next, confirm })
            area.Children.Add((UIElement)((FrameworkElement)box.Parent).Parent);
        // The notice stays collapsed until the first press and is tagged so it can be found by
        // tag.
        var said = Surfaces.Line("", Colors.Transparent);
        said.Tag = ChangePasswordNoticeTag;
        said.Visibility = Visibility.Collapsed;
        var change = Button("Change password", false, () =>
        {
            // Whether a remembered password is held is read before ChangePasswordNow runs, so the
            // added note reflects the state beforehand.
            bool remembered = vm.RememberedPassword != null;
            // The flag tint is the default: any reply is shown as a refusal unless it proves to be
            // a success.
            said.Foreground = new SolidColorBrush(Surfaces.FlagTint);
            said.Text = vm.ChangePasswordNow(current.Password, next.Password, confirm.Password);
            // Success is recognised only by the reply starting with "Password changed", compared
            // ordinally. Any other reply keeps the typed passwords for another try.
            if (said.Text.StartsWith("Password changed", StringComparison.Ordinal))
            {
                // After a success all three boxes are cleared so the passwords do not stay in the
                // form.
                current.Password = next.Password = confirm.Password = "";
                // Said only where a remembered password is held.
                said.Text += remembered ? "  Your other books still open where a remembered password"
                    + " has been removed: they ask for this one." : "";
                said.Foreground = new SolidColorBrush(Surfaces.Jade);
            }
            said.Visibility = Visibility.Visible;
            // Refresh runs after every press, successful or not.
            refresh();
        });
        // The tooltip and help text share one sentence, as on the backup buttons.
        change.ToolTip = "Takes a backup of these books first and checks it opens with the current password,"
            + " then changes the password these books open with. The backup keeps the current password.";
        System.Windows.Automation.AutomationProperties.SetHelpText(change,
            "Takes a backup of these books first and checks it opens with the current password,"
            + " then changes the password these books open with. The backup keeps the current password.");
        change.HorizontalAlignment = HorizontalAlignment.Left;
        change.Margin = new Thickness(change.Margin.Left, 10, change.Margin.Right, change.Margin.Bottom);
        area.Children.Add(change);
        area.Children.Add(said);
        return area;
    }

    // --- small builders shared by the panels ---------------------------------------------
    private static StackPanel Picker<T>(string label, Func<T> get, Action<T> set, double width)
        where T : struct, Enum
    {
        // The label sits above the combo in a small stack, with a 12 margin on the right to
        // separate pickers laid side by side.
        var panel = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
        panel.Children.Add(new TextBlock { Text = label, FontFamily = Surfaces.Body, FontSize = 11,
            Foreground = Surfaces.InkSoftBrush });
        var combo = Surfaces.Picker(width);
        combo.Margin = new Thickness(0, 3, 0, 0);
        // The combo items follow the order of Enum.GetValues, so an item's index is also its
        // position in values, and that ties selection back to the enum value.
        var values = Enum.GetValues<T>();
        foreach (var value in values)
        {
            combo.Items.Add(SettingsWords.Of(value));
        }
        // A current value not found in values gives -1, which leaves the combo with no selection.
        combo.SelectedIndex = Array.IndexOf(values, get());
        combo.SelectionChanged += (_, _) =>
        {
            // A cleared selection (-1) is ignored, so set is never called with an out-of-range
            // index.
            if (combo.SelectedIndex >= 0)
            {
                set(values[combo.SelectedIndex]);
            }
        };
        panel.Children.Add(combo);
        return panel;
    }

    private static CheckBox Toggle(string label, bool initial, Action<bool> set)
    {
        // IsChecked is set in the initializer before the handlers are attached, so building the
        // box never fires set.
        var check = new CheckBox
        {
            Content = label, IsChecked = initial,
            FontFamily = Surfaces.Body, FontSize = 12, Foreground = Surfaces.InkBrush,
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 21, 16, 0),
        };
        // Checked and Unchecked are handled separately, so set receives true or false directly.
        check.Checked += (_, _) => set(true);
        check.Unchecked += (_, _) => set(false);
        return check;
    }

    /// <summary>A settings field: its label, the box on its own line under it, then the hint.</summary>
    private static StackPanel Field(string label, string initial, double width,
        string hint, Func<string, string> commit)
    {
        // Label, box and hint stack in that order, left-aligned.
        var panel = new StackPanel { Margin = new Thickness(0, 0, 12, 0), HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(new TextBlock { Text = label, FontFamily = Surfaces.Body, FontSize = 11,
            Foreground = Surfaces.InkSoftBrush, HorizontalAlignment = HorizontalAlignment.Left });
        var box = new TextBox
        {
            Width = width, FontFamily = Surfaces.Body, FontSize = 12.5, Text = initial,
            Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(0, 3, 0, 0),
            BorderBrush = Surfaces.RuleBrush, Foreground = Surfaces.InkBrush,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // The box is replaced by what Surfaces.Dressed returns, and the focus handler is attached
        // to that returned box.
        box = Surfaces.Dressed(box);
        box.LostFocus += (_, _) =>
        {
            // Whatever commit returns replaces the typed text, so the box shows what was actually
            // kept, not what was typed.
            box.Text = commit(box.Text);
        };
        panel.Children.Add(box);
        // The hint is drawn at the shared wizard field width, not the box's own width.
        panel.Children.Add(Surfaces.Hint(hint, WizardFieldW));
        return panel;
    }
}
