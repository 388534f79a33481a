using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using GardeLia.RealEstate;

namespace GardeLia.Shell;

public static partial class AppSurfaces
{
    /// <summary>The input a wizard field is: a READ-ONLY value, a CHOICE from the closed list the step
    /// offers (so the pick can never be mistyped), a masked secret, or a text box. One widget, so every
    /// step's fields answer the keyboard and the automation tree alike.</summary>
    private static FrameworkElement WizardControl(WizardField field)
    {
        // A field with no setter is read-only. Every field built without a Set, such as summaries
        // and the calculated equity, takes this path.
        if (field.Set is null)
        {
            // READ-ONLY, and rendered that way: the value sits in a card surface rather than a disabled box.
            return new Border
            {
                Background = Surfaces.CardBrush, BorderBrush = Surfaces.RuleBrush,
                BorderThickness = new Thickness(1), Padding = new Thickness(9, 6, 9, 6),
                Margin = new Thickness(0, 3, 0, 0), Width = WizardFieldW,
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = new TextBlock
                {
                    Text = field.Value, FontFamily = Surfaces.Body, FontSize = 12.5,
                    Foreground = string.IsNullOrEmpty(field.Value) ? Surfaces.InkSoftBrush : Surfaces.InkBrush
                }
            };
        }

        // Copied to a local so the change handlers below capture a non-null delegate.
        var set = field.Set;
        // A non-empty option list makes the field a dropdown, even if it also has a Lookup or
        // Typed. An empty list falls through to the text box.
        if (field.Options is { Count: > 0 } options)
        {
            var combo = Surfaces.Picker(WizardFieldW);
            combo.Margin = new Thickness(0, 3, 0, 0);
            combo.HorizontalAlignment = HorizontalAlignment.Left;
            foreach (var option in options) combo.Items.Add(option);
            // Set before the SelectionChanged handler is attached, so showing the stored answer
            // never writes it back. An empty value shows no pick (-1). A non-empty value missing
            // from the list also shows no pick, so every option can still be chosen and stored.
            combo.SelectedIndex = field.Value.Length == 0 ? -1 : IndexOfOption(options, field.Value);
            combo.SelectionChanged += (_, _) =>
            {
                // SelectedIndex goes to -1 when the selection is cleared, and that must not index
                // options or store anything.
                if (combo.SelectedIndex >= 0) set(options[combo.SelectedIndex]);
            };
            // The field label becomes the automation name, so Narrator announces the same label
            // that is shown.
            AutomationProperties.SetName(combo, field.Label);
            combo.SetValue(Surfaces.ProductControlProperty, true);
            return combo;
        }

        if (field.Masked)
        {
            var secret = Surfaces.Dressed(new PasswordBox
            {
                FontFamily = Surfaces.Body, FontSize = 12.5, Padding = new Thickness(9, 6, 9, 6),
                Margin = new Thickness(0, 3, 0, 0), Width = WizardFieldW,
                HorizontalAlignment = HorizontalAlignment.Left, BorderBrush = Surfaces.RuleBrush
            });
            secret.Password = field.Value;
            // Every keystroke in the password box writes the whole password back. There is no
            // separate commit step.
            secret.PasswordChanged += (_, _) => set(secret.Password);
            AutomationProperties.SetName(secret, field.Label);
            secret.SetValue(Surfaces.ProductControlProperty, true);
            // The caller receives the reveal wrapper, not the PasswordBox itself. The name and
            // marker are set on the inner box before wrapping.
            return PasswordReveal.Wrap(secret);
        }

        var text = Surfaces.Dressed(new TextBox
        {
            Text = field.Value, FontFamily = Surfaces.Body, FontSize = 12.5,
            Padding = new Thickness(9, 6, 9, 6), Margin = new Thickness(0, 3, 0, 0),
            Width = WizardFieldW, HorizontalAlignment = HorizontalAlignment.Left,
            BorderBrush = Surfaces.RuleBrush
        });

        // A code that has to fit a column is bounded AS IT IS TYPED rather than refused at the end:
        // each keystroke is corrected, with the caret put back where it was.
        if (field.MaxLength > 0) text.MaxLength = field.MaxLength;
        text.TextChanged += (_, _) =>
        {
            // Without a Typed corrector, text is stored exactly as entered. MaxLength still bounds
            // its length.
            if (field.Typed is { } typed)
            {
                var corrected = typed(text.Text);
                // Assigning the corrected text raises TextChanged again. On that second pass the
                // text already equals its correction, so set runs exactly once, with the corrected
                // value.
                if (corrected != text.Text)
                {
                    // The correction can be shorter than what was typed, so the caret is clamped
                    // to its length. For example, a caret at 5 over a correction of length 4 lands
                    // at 4.
                    var at = Math.Min(text.CaretIndex, corrected.Length);
                    text.Text = corrected;
                    text.CaretIndex = at;
                    // Return here so set is not also called with the uncorrected text. The nested
                    // TextChanged has already stored the corrected one.
                    return;
                }
            }
            set(text.Text);
        };
        // The name goes on the inner TextBox even when it is returned inside a type-ahead wrapper.
        AutomationProperties.SetName(text, field.Label);
        text.SetValue(Surfaces.ProductControlProperty, true);

        // A free-text answer with a list behind it gets the same type-ahead lookup as every other
        // typed value in the product.
        return field.Lookup is { } source ? Pickers.TypeAhead(text, source, true) : text;
    }

    /// <summary>
    /// Options match regardless of case, so a stored "yes" still selects "Yes". The first match
    /// wins, and -1 means none was found.
    /// </summary>
    private static int IndexOfOption(IReadOnlyList<string> options, string value)
    {
        for (var i = 0; i < options.Count; i++)
            if (string.Equals(options[i], value, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }

    private static (string Heading, string Intro, WizardField[] Fields, WizardAction[] Actions) StepContent(FirstRunVm vm)
    {
        // The fields and the actions are both read from the same vm.Step, so a step's buttons
        // always match its fields.
        var (heading, intro, fields) = StepFields(vm);
        return (heading, intro, fields, StepActions(vm));
    }

    /// <summary>The actions a step offers beside its fields.</summary>
    private static WizardAction[] StepActions(FirstRunVm vm) => vm.Step switch
    {
        WizardStep.Properties => [new WizardAction("Add property", vm.AddProperty)],
        WizardStep.Opening => [new WizardAction("Add opening balance", vm.AddOpeningLine)],
        _ => []
    };

    private static (string Heading, string Intro, WizardField[] Fields) StepFields(FirstRunVm vm)
    {
        // Any step not named here, including the final one, falls to the last arm, which asks for
        // nothing.
        return vm.Step switch
        {
            WizardStep.Welcome => (
                "Let's set up your books",
                "A few questions, then you can post. Everything you enter here can be changed later except the base currency, " +
                "which is locked once you post your first transaction.",
                []),

            WizardStep.Entity => (
                "Whose books are these?",
                vm.EntityBlurb,
                [
                    // A COUNTRY is a lookup like every other value with a list behind it: the shopper
                    // types part of its name or its code and picks from the matches.
                    new WizardField("Country", vm.CountryShown, v => vm.CountryShown = v, Lookup: FirstRunVm.CountryLookup,
                        Rule: "Type part of its name or its two-letter code. The questions that follow depend on it."),
                    // The regional question, named the local way: a dropdown of emirates for the UAE,
                    // otherwise a free answer under the country's own label.
                    .. (vm.IsUae
                        ? new[] { new WizardField("Emirate", vm.Region, v => vm.Region = v, FirstRunVm.Emirates) }
                        : new[] { new WizardField(vm.RegionLabel, vm.Region, v => vm.Region = v, Rule: "Optional.") }),
                    new WizardField("City", vm.City, v => vm.City = v, Rule: "Optional."),
                    // The code is FORMATTED WHILE IT IS TYPED and held to six characters.
                    new WizardField("Company Code", vm.EntityId, v => vm.EntityId = FirstRunVm.NormaliseCompanyCode(v),
                        Typed: FirstRunVm.CompanyCodeTyped, MaxLength: FirstRunVm.CompanyCodeMaxLength,
                        Rule: "3 to 6 letters or digits. It is stored in upper case and labels every posting."),
                    new WizardField(vm.NameLabel, vm.NameEn, v => vm.NameEn = v, Rule: vm.NameRule),
                    .. (vm.OffersArabic
                        ? new[] { new WizardField("Name (Arabic)", vm.NameAr, v => vm.NameAr = v, Rule: "Optional. Left blank, only the English name is shown.") }
                        : []),
                    new WizardField("Type", vm.Kind is { } k ? SurfaceData.SplitCamel(k.ToString()) : "", v => vm.Kind = ParseKind(v),
                        EntityKindOptions, Rule: "Optional. Who keeps these books; it changes no posting.")
                ]),

            WizardStep.Tax => (
                "Tax and currency",
                vm.TaxBlurb,
                [
                    new WizardField(vm.RegisteredLabel, vm.VatRegistered ? "Yes" : "No", v => vm.VatRegistered = v == "Yes",
                        YesNo, Rule: vm.VatRegistered ? null : vm.NotRegisteredRule),
                    // The registration number and the lease questions, asked only once VAT is switched on.
                    .. (vm.VatRegistered ? TaxAnswerFields(vm) : []),
                    new WizardField("Base currency", vm.BaseCurrency, v => vm.BaseCurrency = v.Trim().ToUpperInvariant(),
                        Lookup: FirstRunVm.CurrencyLookup,
                        Rule: "Opens on your country's currency. It cannot be changed once the books carry transactions."),
                    // The year end is one dropdown, so picking is never typing.
                    new WizardField(YearEndLabel, vm.YearEndText, v => vm.YearEndText = v,
                        FirstRunVm.YearEndOptions.ToArray(),
                        Rule: "31 December unless your books run to another month end. You can change it later in Settings.")
                ]),

            WizardStep.Properties => (
                "Your properties",
                "Type one, press Add property, and repeat for each. To skip, leave the boxes empty and press Continue; you can add them later. A property is where a posting lands, so your first entries need at least one.",
                [
                    .. vm.Properties.Select(p => new WizardField(p.Id, FirstRunVm.PropertySummary(p), null, Act: () => vm.RemoveProperty(p.Id), ActLabel: "Remove")),
                    new WizardField("Property code", vm.DraftPropertyId, v => vm.DraftPropertyId = v, Rule: vm.PropertyCodeRule),
                    new WizardField("Property name", vm.DraftPropertyName, v => vm.DraftPropertyName = v, Rule: vm.PropertyNameRule),
                    vm.IsUae
                        ? new WizardField("Emirate", vm.DraftPropertyEmirate, v => vm.DraftPropertyEmirate = v, FirstRunVm.Emirates)
                        : new WizardField("Region", vm.DraftPropertyEmirate, v => vm.DraftPropertyEmirate = v, Rule: "Optional: the state, province or region it is in."),
                    // A CLOSED list, so the shopper CHOOSES the use rather than typing one.
                    new WizardField("Use", vm.DraftPropertyUse, v => vm.DraftPropertyUse = v, FirstRunVm.UseClassOptions)
                ]),

            WizardStep.Opening => (
                "Opening balances",
                "If you are moving from another system, enter the balances you are carrying in. The equity figure is calculated, not entered. " +
                "If it is not what you expect, the balances are wrong.",
                [
                    new WizardField("Opening balances dated", vm.OpeningDateText, v => vm.OpeningDateText = v,
                        Rule: "The date the balances are carried in at: the day before your first entry here."),
                    .. vm.Opening.Select((o, i) => new WizardField(FirstRunVm.OpeningAccountLabel(o.AccountCode),
                        o.Debit.IsZero ? $"{o.Credit} Cr" : $"{o.Debit} Dr", null, Act: () => vm.RemoveOpeningLine(i), ActLabel: "Remove")),
                    .. (vm.Opening.Count == 0 ? [] : new[] { new WizardField("Balancing equity", vm.OpeningEquity().ToString()) }),
                    // A CLOSED list: the account and the side are chosen, the amount a typed figure.
                    new WizardField("Account", vm.DraftOpeningAccount, v => vm.DraftOpeningAccount = v, FirstRunVm.OpeningAccountOptions),
                    new WizardField("Debit or credit", vm.DraftOpeningSide, v => vm.DraftOpeningSide = v, FirstRunVm.OpeningSides),
                    new WizardField("Amount", vm.DraftOpeningAmount, v => vm.DraftOpeningAmount = v,
                        Rule: "The figure in your base currency, for example 250000 or 250000.00.")
                ]),

            WizardStep.Security => (
                "Protect the file",
                "Your books file is encrypted with this password. It is not sent anywhere.",
                [
                    new WizardField("Password", vm.Password, v => vm.Password = v, Masked: true,
                        Rule: "At least 8 characters, including a letter and a digit."),
                    new WizardField("Confirm password", vm.PasswordConfirm, v => vm.PasswordConfirm = v, Masked: true,
                        Rule: "Type the same password again."),
                    new WizardField("Open these books when GardeLia starts",
                        vm.OpenAtStart is { } start ? start ? "Yes" : "No" : "", v => vm.OpenAtStart = v == "Yes",
                        YesNo, Rule: "Optional. Yes goes straight to the password for these books each time GardeLia starts. You can change it in Settings."),
                    .. DestinationFields(vm)
                ]),

            _ => (
                "Your books are ready",
                "You can post your first entry now.",
                [])
        };
    }

    /// <summary>
    /// The answers asked once the books are VAT registered: the registration number, then for
    /// commercial and residential leases how each is charged, with a rate asked beneath whichever
    /// is charged at a rate.
    /// </summary>
    private static WizardField[] TaxAnswerFields(FirstRunVm vm)
    {
        // Each rate field appears only while its lease treatment reads exactly "Charged at a
        // rate". Changing the treatment rebuilds the list without it.
        List<WizardField> fields =
        [
            new WizardField("Tax registration number", vm.Trn, v => vm.Trn = v.Trim(),
                Rule: vm.TrnRule),

            new WizardField(vm.LeaseVatLabel("commercial"), vm.CommercialVat, v => vm.CommercialVat = v,
                FirstRunVm.LeaseVatOptions,
                Rule: "Service charges, maintenance, commission, fees and short-stay rent are charged the way commercial rent is."),
            .. vm.CommercialVat == "Charged at a rate"
                ? new[] { new WizardField("Commercial lease rate (%)", vm.CommercialRate, v => vm.CommercialRate = v,
                    Rule: "A percentage, for example 5 or 20. Nought is zero-rated, which is not the same as exempt.") }
                : [],
            new WizardField(vm.LeaseVatLabel("residential"), vm.ResidentialVat, v => vm.ResidentialVat = v,
                FirstRunVm.LeaseVatOptions),
            .. vm.ResidentialVat == "Charged at a rate"
                ? new[] { new WizardField("Residential lease rate (%)", vm.ResidentialRate, v => vm.ResidentialRate = v,
                    Rule: "A percentage, for example 5 or 20. Nought is zero-rated, which is not the same as exempt.") }
                : [],
        ];
        // The list is copied to an array so the result can be spread into the step's field array.
        return fields.ToArray();
    }

    /// <summary>Where the books will be saved, and what there is to know about that folder.</summary>
    private static IEnumerable<WizardField> DestinationFields(FirstRunVm vm)
    {
        // Without a destination on offer (a wizard driven outside the opened shell) the question is
        // left out rather than shown with nothing in it.
        if (vm.Destination is null) yield break;

        // Given no setter, both destination fields render as read-only cards.
        yield return new WizardField("Where these books will be saved", vm.Destination);
        if (vm.DestinationAdvice is not null) yield return new WizardField("About that folder", vm.DestinationAdvice);
    }

    /// <summary>The warning a step shows, if it has one.</summary>
    internal static string? StepWarning(FirstRunVm vm)
        => vm.Step == WizardStep.Security
            ? "This password cannot be recovered. If you lose it, nobody can reset it or open these books for you. Keep it where you keep your other important credentials."
            : null;

    /// <summary>
    /// The shown text is matched against each kind run through the same SplitCamel used to display
    /// it. The cast to EntityKind? makes a miss, including an empty answer, come back null rather
    /// than the first enum value.
    /// </summary>
    private static EntityKind? ParseKind(string shown)
        => Enum.GetValues<EntityKind>().Select(k => (EntityKind?)k)
            .FirstOrDefault(k => SurfaceData.SplitCamel(k!.Value.ToString()) == shown);

    /// <summary>
    /// One of the wizard's answers, styled the way the product's other action buttons are, so every
    /// answer renders alike and is found on screen and by Narrator alike.
    /// </summary>
    internal static Button Button(string text, bool primary = false, Action? onClick = null)
        => Surfaces.ActionButton(text, primary, onClick);

    /// <summary>
    /// Waits until the button is on screen and then TAKES THE FOCUS HERE, rather than relying on the
    /// launcher's own first-focus pass.
    /// </summary>
    internal static Button SafeAnswer(Button b)
    {
        // Deferred to Input priority so the focus is taken after the Loaded pass settles. The
        // button is checked again because it may have been hidden by the time this runs.
        b.Loaded += (_, _) => b.Dispatcher.BeginInvoke(DispatcherPriority.Input, () => { if (b.IsVisible) b.Focus(); });
        return b;
    }
}
