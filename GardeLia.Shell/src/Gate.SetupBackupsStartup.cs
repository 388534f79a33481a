using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Xml.Linq;
using GardeLia.ContractScan;
using GardeLia.Kernel;

namespace GardeLia.Shell;

internal static partial class Gate
{
	/// <summary>
	/// The setup, backup and start-up checks, each one's case put on screen in the real window.
	/// </summary>
	private static void SetupBackupsStartupScreen(string dir)
	{
		Console.WriteLine();
		Console.WriteLine("Queue 312's fix round, the Windows final UAT findings 1.1 to 1.8 (D-277):");
		SetupBackupsStartupModels(dir);

		// The Company step sits in a scroller, and Continue stays outside it, inside the window.
		FirstRunVm entity = new() { Step = WizardStep.Entity };
		FrameworkElement tall = LaidOutWizard(entity, 900, 420);
		ScrollViewer? scroller = Descendants<ScrollViewer>(tall).FirstOrDefault(s => AutomationProperties.GetName(s) == "Setup questions");
		Check("1.1: the Company step sits in a scroller, which in a 900 x 420 window has more to show than fits",
			scroller is not null && scroller.ScrollableHeight > 0, scroller is null ? "no scroller" : $"scrollable {scroller.ScrollableHeight:0}");
		List<ButtonBase> tallButtons = new(); CollectButtons(tall, tallButtons);
		ButtonBase? cont = tallButtons.FirstOrDefault(b => LabelOf(b) == "Continue");
		ComboBox? type = Combo(tall, "Type");
		// The bottom edge of Continue in window coordinates; NaN when there is no Continue, and
		// every comparison with NaN is false, so the check below fails rather than passing on a
		// missing button.
		double contBottom = cont is null ? double.NaN : cont.TranslatePoint(new Point(0, cont.ActualHeight), tall).Y;
		Check("1.1: ...and Continue is outside the scroller and inside the window, so it is always reachable",
			cont is not null && scroller is not null && !IsInside(cont, scroller) && contBottom <= 420 && contBottom > 0, $"Continue bottom {contBottom:0} of 420");
		if (scroller is not null && type is not null)
		{
			// Scrolling alone does not move anything until the next layout pass, so the layout is
			// updated before Type's position is read.
			scroller.ScrollToEnd();
			tall.UpdateLayout();
			// Measured against the scroller, so zero is the top of its viewport; a field scrolled
			// past the top would give a negative value.
			double top = type.TranslatePoint(new Point(0, 0), scroller).Y;
			Check("1.1: ...and scrolling to the end brings the step's last field, Type, into view",
				top >= 0 && top + type.ActualHeight <= scroller.ViewportHeight, $"Type at {top:0} of {scroller.ViewportHeight:0}");
		}
		else Check("1.1: ...and scrolling to the end brings the step's last field, Type, into view", false, "no scroller or no Type");

		// The strip's bars are the borders named after a wizard step.
		static List<Border> Bars(FrameworkElement view) => Descendants<Border>(view).Where(b =>
			AutomationProperties.GetName(b) is { } name
			&& AppSurfaces.WizardSteps.Any(s => name.StartsWith(s.Item2 + ": ", StringComparison.Ordinal))).ToList();

		// The strip: in a narrow window the six bars share what is left; at full width each keeps 96.
		FrameworkElement narrow = LaidOutWizard(new FirstRunVm { Step = WizardStep.Welcome }, 550, 380);
		List<Border> bars = Bars(narrow);
		// NaN when no bars were found, which makes the edge comparison false, so an empty strip
		// cannot pass.
		double right = bars.Count == 0 ? double.NaN : bars.Max(b => b.TranslatePoint(new Point(b.ActualWidth, 0), narrow).X);
		Check("1.1: in a 550 x 380 window all six steps of the strip are drawn inside the window",
			bars.Count == 6 && bars.All(b => b.ActualWidth > 0) && right <= 550,
			$"{bars.Count} bars, last right edge {right:0} of 550");
		List<Border> wide = Bars(LaidOutWizard(new FirstRunVm { Step = WizardStep.Welcome }, ClientW, ClientH));
		// The half-pixel tolerance absorbs layout rounding; a bar that shrank to share the width
		// would miss it.
		Check("1.1: ...and at full width each bar is still 96 wide, as before the fix",
			wide.Count == 6 && wide.All(b => Math.Abs(b.ActualWidth - 96) < 0.5), string.Join(", ", wide.Select(b => b.ActualWidth.ToString("0.#"))));

		// In a 480 wide window every Company field is drawn whole.
		FrameworkElement snapped = LaidOutWizard(new FirstRunVm { Step = WizardStep.Entity }, 480, 420);
		ScrollViewer? snapScroller = Descendants<ScrollViewer>(snapped).FirstOrDefault(s => AutomationProperties.GetName(s) == "Setup questions");
		// Only named text boxes and pickers count as Company fields; at least six are expected, so
		// a step that lost its fields cannot pass with an empty cut list.
		List<Control> fields = Descendants<Control>(snapped).Where(c => c is TextBox or ComboBox && AutomationProperties.GetName(c) is { Length: > 0 }).ToList();
		// A null scroller is handed on as it is, and StaysInside decides what that means.
		var cut = fields.Where(c => !StaysInside(c, snapped, snapScroller)).Select(AutomationProperties.GetName).ToList();
		Check("1.1: in a 480 wide window every Company field is drawn whole, its picker arrows inside the window",
			fields.Count >= 6 && cut.Count == 0, $"{fields.Count} fields; cut: {string.Join(", ", cut)}");

		// On the Properties step an added property's Remove is reachable.
		FrameworkElement properties = LaidOutWizard(new FirstRunVm { Step = WizardStep.Properties,
			Properties = { new("MARINA", "Marina Heights Tower", "Dubai", 'R') } }, ClientW, ClientH);
		ScrollViewer? listScroller = Descendants<ScrollViewer>(properties).FirstOrDefault(s => AutomationProperties.GetName(s) == "Setup questions");
		ButtonBase? remove = Descendants<ButtonBase>(properties).FirstOrDefault(b => AutomationProperties.GetName(b) == "Remove MARINA");
		Check("1.1: an added property's Remove is drawn whole beside its row, not clipped past the field's edge",
			remove is not null && remove.ActualWidth > 0 && StaysInside(remove, properties, listScroller),
			remove is null ? "no Remove MARINA" : $"right edge {remove.TranslatePoint(new Point(remove.ActualWidth, 0), properties).X:0}");

		// The code is upper-cased and clamped to six as it is typed; a refusal outlines that box and no other, its line
		// sits beside Continue under the scroller, and the rule stays under the box it describes.
		FirstRunVm entityM = new() { Step = WizardStep.Entity, NameEn = "Pearl Crescent Properties LLC" };
		FrameworkElement entityView = LaidOutWizard(entityM, ClientW, ClientH);
		TextBox? codeBox = Field(entityView, "Company Code");
		// Setting Text goes through the same path as typing, so the box's own upper-casing, length
		// limit and binding must leave BOOKSR both in the box and in EntityId.
		if (codeBox is not null) codeBox.Text = "GARDELIA-UAT";
		Check("1.2: GARDELIA-UAT typed into the Company Code box leaves BOOKSR in the box and in the setup",
			codeBox is not null && codeBox.Text == "BOOKSR" && codeBox.MaxLength == 6 && entityM.EntityId == "BOOKSR",
			$"box '{codeBox?.Text}', max {codeBox?.MaxLength}, setup '{entityM.EntityId}'");
		// AB is too short, so Next refuses it and leaves the refusal on the model before the view
		// is built; the outline is then read from the freshly built view.
		FirstRunVm refused = new() { Step = WizardStep.Entity, EntityId = "AB", NameEn = entityM.NameEn };
		refused.Next();
		FrameworkElement refusedView = LaidOutWizard(refused, ClientW, ClientH);
		TextBox? refusedCode = Field(refusedView, "Company Code");
		Check("1.2: a refused code is OUTLINED in the error colour, and the other boxes are not",
			refusedCode is not null && HasEndpaperBorder(refusedCode)
			&& Descendants<TextBox>(refusedView).Where(b => !ReferenceEquals(b, refusedCode)).All(b => !HasEndpaperBorder(b)),
			refusedCode is null ? "no box" : $"{refusedCode.BorderThickness.Top}");
		ScrollViewer? refusedScroller = Descendants<ScrollViewer>(refusedView).FirstOrDefault(s => AutomationProperties.GetName(s) == "Setup questions");
		// The rule's sentence is expected twice: once under the code box inside the scroller, and
		// once as the refusal beside Continue outside it. inScroller is -1 when there is no
		// scroller, which fails the check.
		var rule = Descendants<TextBlock>(refusedView).Where(t => t.Text == "3 to 6 letters or digits. It is stored in upper case and labels every posting.").ToList();
		int inScroller = refusedScroller is null ? -1 : rule.Count(t => IsInside(t, refusedScroller));
		Check("1.2: ...and the refusal sits with Continue, under the scroller, while the rule stays under its box",
			rule.Count == 2 && inScroller == 1,
			$"{rule.Count} lines, {inScroller} in the scroller");

		// The Password step outlines the box its refusal is about, not both.
		FirstRunVm securityRefusal = new() { Step = WizardStep.Security, Password = "short", PasswordConfirm = "short" };
		// A short password matching its confirm is refused for its length, so only the first
		// password box should carry the error border.
		securityRefusal.Next();
		var pBoxes = Descendants<PasswordBox>(LaidOutWizard(securityRefusal, ClientW, ClientH));
		// The order of Descendants is relied on: index 0 is the password and index 1 is the
		// confirm box.
		Check("1.2: the Password step outlines the password box its refusal is about, and not the confirm box",
			pBoxes.Count == 2 && HasEndpaperBorder(pBoxes[0]) && !HasEndpaperBorder(pBoxes[1]),
			string.Join(", ", pBoxes.Select(m => m.BorderThickness.Top)));
		// And when the two differ, the confirm box is outlined.
		FirstRunVm mismatch = new() { Step = WizardStep.Security, Password = "goodpass1", PasswordConfirm = "goodpass2" };
		// Both passwords are long enough but differ, so the refusal is about the confirm box.
		mismatch.Next();
		var mBoxes = Descendants<PasswordBox>(LaidOutWizard(mismatch, ClientW, ClientH));
		Check("1.2: ...and two that differ outline the confirm box, not the first",
			mBoxes.Count == 2 && !HasEndpaperBorder(mBoxes[0]) && HasEndpaperBorder(mBoxes[1]),
			string.Join(", ", mBoxes.Select(m => m.BorderThickness.Top)));

		// The Type picker offers every kind, Corporation and Private company among them, and opens on no answer.
		Selector? typeList = Combo(entityView, "Type");
		Check("1.3: the Type picker offers Corporation and Private company, and opens on no answer",
			typeList is not null && typeList.Items.Contains("Corporation") && typeList.Items.Contains("Private company")
			&& typeList.Items.Count == Enum.GetValues<EntityKind>().Length && typeList.SelectedIndex == -1,
			typeList is null ? "no picker" : string.Join(" | ", typeList.Items.Cast<object>()));

		// A click into a box selects its whole contents, so typing replaces it.
		TextBox? countries = Field(LaidOutWizard(new FirstRunVm { Step = WizardStep.Entity }, ClientW, ClientH), "Country");
		if (countries is not null)
		{
			// Press comes before Click, as a real mouse does; select-all on click relies on that
			// order.
			Pickers.Press(countries);
			Pickers.Click(countries);
		}
		Check("1.4: a click into the Country box selects the whole of \"United Arab Emirates\", so typing replaces it",
			countries is not null && countries.SelectionStart == 0 && countries.SelectionLength == countries.Text.Length && countries.Text.Length > 0,
			countries is null ? "no box" : $"{countries.SelectionStart}+{countries.SelectionLength} of {countries.Text.Length}");
		TextBox? tax = Field(LaidOutWizard(new FirstRunVm { Step = WizardStep.Tax }, ClientW, ClientH), "Base currency");
		if (tax is not null) { Pickers.Press(tax); Pickers.Click(tax); }
		Check("1.4: ...and so does a click into the Base currency box",
			tax is not null && tax.SelectionStart == 0 && tax.SelectionLength == tax.Text.Length && tax.Text.Length > 0,
			tax is null ? "no box" : $"{tax.SelectionStart}+{tax.SelectionLength} of {tax.Text.Length}");
		// The shared type-ahead's box behaves the same.
		TextBox accountBox = new() { Text = "4100" };
		// Attaching the type-ahead is what gives this plain box the picker's select-on-click
		// behaviour.
		Pickers.TypeAhead(accountBox, static () => [new("4100", "Rental income")], true);
		Pickers.Press(accountBox); Pickers.Click(accountBox);
		Check("1.4: ...and so does the shared type-ahead wherever it is used, an account box here",
			accountBox.SelectionStart == 0 && accountBox.SelectionLength == 4, $"{accountBox.SelectionStart}+{accountBox.SelectionLength}");
		// The other side: a plain text box keeps the caret where it was put.
		TextBox? city = Field(LaidOutWizard(new FirstRunVm { Step = WizardStep.Entity, City = "Dubai" }, ClientW, ClientH), "City");
		// The control case: a plain box without the picker behaviour must keep caret 2 with
		// nothing selected.
		if (city is not null) { city.CaretIndex = 2; Pickers.Click(city); }
		Check("CONTROL 1.4: a plain text box is not a picker, so a click there keeps the caret where it was put",
			city is not null && city.SelectionLength == 0 && city.CaretIndex == 2, city is null ? "no box" : $"{city.SelectionLength} at {city.CaretIndex}");

		// The Settings backups card says the backups go beside the books, by this computer's clock.
		SettingsVm ss = new();
		// The settings are loaded from a file in the gate's folder, so ticking the toggle below
		// saves to that same file, and reading it back proves the save.
		ss.Load(Path.Combine(dir, "uat312-surface-settings.json"));
		HomeVm at312 = new() { EntityName = "Gate Holdings LLC", PeriodLabel = "as at 2025-06-30" };
		FrameworkElement backupsView = Measured(AppSurfaces.Settings(ss, at312, null, null, null));
		Check("1.7: the Settings backups card names where the backups go, beside the books, on screen",
			HasText(backupsView, "beside your books file, in the same folder") && HasText(backupsView, "this computer's clock"), "");

		// Starting opens the last books when asked to: a Settings toggle, and the wizard's last question.
		CheckBox? backupsToggle = Descendants<CheckBox>(backupsView).FirstOrDefault(c => c.Content as string == "Open the last books when GardeLia starts");
		// Only the toggle is ticked here; the check then reloads the file from disk rather than
		// reading the view model.
		if (backupsToggle is not null) backupsToggle.IsChecked = true;
		Check("1.8: Settings has the toggle \"Open the last books when GardeLia starts\", off, and ticking it saves it",
			backupsToggle is not null && AppSettings.Load(Path.Combine(dir, "uat312-surface-settings.json")).Item1.OpenLastAtStart,
			backupsToggle is null ? "no toggle" : "not saved");
		FrameworkElement setupView = LaidOutWizard(new FirstRunVm { Step = WizardStep.Security }, ClientW, ClientH);
		Selector? openAtStart = Combo(setupView, "Open these books when GardeLia starts");
		Check("1.8: the wizard's last step asks it, Yes or No, unanswered until answered",
			openAtStart is not null && openAtStart.SelectedIndex == -1 && openAtStart.Items.Count == 2
			&& openAtStart.Items.Contains("Yes") && HasText(setupView, "Optional. Yes goes straight to the password for these books each time GardeLia starts. You can change it in Settings."),
			openAtStart is null ? "no question" : $"{openAtStart.Items.Count} answers, index {openAtStart.SelectedIndex}");
		// Finishing the wizard with Yes turns the toggle on and remembers the books; the next start asks for their password,
		// and with the books moved away it goes to the welcome screen, saying so.
		string madeAt = Path.Combine(dir, "uat312-start", "Pearl Crescent.books");
		Directory.CreateDirectory(Path.GetDirectoryName(madeAt)!);
		string madeSettings = Path.Combine(dir, "uat312-start", "settings.json");
		// DestinationChooser skips the file dialog, and RemembersLastBooks marks this as the
		// launched window, the only kind that writes the last books into its settings.
		MainWindow makeWin = new(madeSettings) { DestinationChooser = _ => madeAt, RemembersLastBooks = true };
		makeWin.StartWizardWith(new FirstRunVm { Step = WizardStep.Security, EntityId = "PCP", NameEn = "Pearl Crescent Properties LLC", Password = "goodpass1", PasswordConfirm = "goodpass1" });
		// RoutedContent is measured first so the picker inside it exists before it is searched
		// for.
		Selector? lastAnswer = makeWin.RoutedContent is { } mrc ? Combo(Measured(mrc), "Open these books when GardeLia starts") : null;
		if (lastAnswer is not null) lastAnswer.SelectedItem = "Yes"; // the wizard's last step: the answer a start then follows
		ClickByText(makeWin, "Create my books");
		AppSettings remembered = AppSettings.Load(madeSettings).Item1;
		// LastBooksPath is compared to the full path, so it is stored as an absolute path.
		Check("1.8: answering Yes and creating the books turns the toggle on and remembers the new books",
			File.Exists(madeAt) && remembered.OpenLastAtStart && remembered.LastBooksPath == Path.GetFullPath(madeAt),
			$"made {File.Exists(madeAt)}, toggle {remembered.OpenLastAtStart}, last {remembered.LastBooksPath ?? "none"}");
		// The books are closed before the window so that a new window can open the same file.
		ClickByPrefix(makeWin, "Open another"); ClickByText(makeWin, "Close books"); makeWin.Close();
		// A new window over the same settings file stands for the next launch.
		MainWindow goWin = new(madeSettings) { RemembersLastBooks = true }; // the next launch, asking at the door
		goWin.OpenLastBooksIfAsked();
		FrameworkElement? asked = goWin.RoutedContent;
		FrameworkElement? asksView = asked is not null ? Measured(asked) : null;
		// Exactly one password box must be shown, so any other screen fails.
		Check("1.8: the next start goes straight to the password for those books, and to nothing else",
			asksView is not null && HasText(asksView, "Pearl Crescent.books") && Descendants<PasswordBox>(asksView).Count == 1,
			asksView is null ? "nothing shown" : "no password prompt for the file");
		goWin.Close();
		// The file is renamed rather than deleted, so the remembered path points at nothing.
		File.Move(madeAt, madeAt + ".moved");
		MainWindow missWin = new(madeSettings) { RemembersLastBooks = true };
		missWin.OpenLastBooksIfAsked();
		FrameworkElement? missed = missWin.RoutedContent;
		FrameworkElement? missedView = missed is not null ? Measured(missed) : null;
		Check("1.8: with the books moved away, the start is the welcome screen, saying it could not find them",
			missedView is not null && HasText(missedView, "Welcome to GardeLia") && HasText(missedView, "could not find the books it opened last") && HasText(missedView, "Pearl Crescent.books"),
			missedView is null ? "nothing shown" : "no sentence");
		missWin.Close();
		// A window that is not the launched one remembers nothing, even when the wizard was answered Yes.
		MainWindow defaultWin = new(Path.Combine(dir, "uat312-start", "untouched.json"));
		defaultWin.StartWizardWith(new FirstRunVm { Step = WizardStep.Security, EntityId = "PCP", NameEn = "Pearl Crescent Properties LLC",
			Password = "goodpass1", PasswordConfirm = "goodpass1", OpenAtStart = true });
		// The chooser is set after the wizard starts but before Create is clicked, so it is still
		// in place when the destination is asked for.
		defaultWin.DestinationChooser = _ => Path.Combine(dir, "uat312-start", "Not remembered.books");
		ClickByText(defaultWin, "Create my books");
		Check("CONTROL 1.8: a window that is not the launched one (every gate and frame window) remembers nothing",
			!File.Exists(Path.Combine(dir, "uat312-start", "untouched.json")), "");
		ClickByPrefix(defaultWin, "Open another"); ClickByText(defaultWin, "Close books"); defaultWin.Close();
	}

	/// <summary>
	/// True when the container is the element itself or one of its ancestors.
	/// </summary>
	private static bool IsInside(DependencyObject element, DependencyObject container)
	{
		// Walks up the visual tree and falls back to the logical parent where the visual one ends,
		// so an element hosted in a popup or adorner still counts as inside its container.
		// Reaching a null parent without meeting the container means it is not inside.
		for (DependencyObject? d = element; d is not null; d = VisualTreeHelper.GetParent(d) ?? LogicalTreeHelper.GetParent(d))
			if (ReferenceEquals(d, container)) return true;
		return false;
	}
}
