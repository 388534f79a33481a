using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using GardeLia.Kernel;
using GardeLia.Rendering;
namespace GardeLia.Shell;
internal static partial class Gate
{
  /// <summary>Settings as cards on the Windows screen: every group, and the three books
  /// panels, is a card of its own, at one width.</summary>
  private static void SettingsCards(string dir)
  {
    Console.WriteLine();
    Console.WriteLine("Settings as cards on the Windows screen (D-290):");
    string sp = Path.Combine(dir, "d290-settings-cards");
    Directory.CreateDirectory(sp);
    using var books = BooksFile.Create(Path.Combine(sp, "demo.books"), ScalePass);
    DemoBooks.SeedDemoBooks(books);
    string settings = Path.Combine(sp, "settings-never-written.json");
    var w = new MainWindow(books, "PCP", ScalePass, new DateOnly(2025, 6, 30), settings);

    var vm = new SettingsVm();
    vm.Load(settings);
    vm.ReadBooksState(books, "PCP");
    // The card order and count are checked against the view model's own groups, so adding a group
    // needs no change here.
    List<string> groups = [.. vm.Groups().Select(g => g.Name)];
    // These three books panels are cards with their own tag rather than "section-card", so they
    // are counted apart.
    string[] panels = ["year-close", "period-close", "backup-restore"];

    w.RouteTo(Section.Settings);
    FrameworkElement root = Measured(w);
    // Every card border, group or panel, in visual order; the spacing checks rely on that order
    // matching top to bottom.
    List<Border> all = VisualAll<Border>(root).Where(b => InCard(b, "section-card", panels)).ToList();
    List<Border> cards = all.Where(b => (string?)b.Tag == "section-card").ToList();
    Check($"every Settings group is a card of its own ({cards.Count} cards for {groups.Count} groups)",
      groups.Count > 0 && cards.Count == groups.Count);
    Check("...each card's heading is its group's name, in the order the groups are listed, Company first",
      cards.Select(c => SectionCardHeading(c)?.Text).SequenceEqual(groups) && groups[0] == "Company");
    Check("...each heading is 13 pt semibold ink, as New journal's and New lease's are",
      all.Count > 0 && all.All(c =>
      { var t = SectionCardHeading(c); return t != null && t.FontSize == 13 && t.FontFamily == Surfaces.BodySemiBold && SameColor(t.Foreground, Surfaces.InkBrush); }));
    Check($"Close the year, Close months and Restore from a backup are cards too ({all.Count - cards.Count} of 3)",
      panels.All(id => all.Any(b => (string?)b.Tag == id)));

    var widths = all.Select(b => b.ActualWidth).ToList();
    Check("every card is drawn at the one width, 760",
      widths.All(x => Math.Abs(x - 760) < 0.5), string.Join(", ", widths));
    // Positions are taken relative to the settings root, so X and Y compare across cards.
    var tops = all.Select(b => (Card: b, At: b.TranslatePoint(new Point(0, 0), root))).ToList();
    Check("...from the one left edge", tops.Select(p => Math.Round(p.At.X, 1)).Distinct().Count() == 1);
    Check("...with a hairline on the card ground, so the edge of a section is drawn",
      all.All(b => SameColor(b.Background, Surfaces.CardBrush) && SameColor(b.BorderBrush, Surfaces.RuleBrush)
        && b.BorderThickness.Left == 1));
    // Gap between each card's bottom and the next card's top, rounded to 0.1; for example a card
    // at 0 of height 100 and the next at 112 give 12.
    var gaps = tops.Zip(tops.Skip(1), (a, b) => Math.Round(b.At.Y - (a.At.Y + a.Card.ActualHeight), 1)).ToList();
    // Gaps number one fewer than cards; a count mismatch means a card was skipped.
    Check("...and the same 12 between every two cards, the books panels included",
      gaps.Count == all.Count - 1 && gaps.All(g => g == 12), string.Join(", ", gaps));
    Check("...no group heading is drawn outside its card",
      groups.All(name => !HasText(root, name) || cards.Any(c => SameText(SectionCardHeading(c)?.Text, name))));

    // On the card: the Company group's setup fields are its rows (the company card's behaviour, inside the card).
    Border? company = cards.FirstOrDefault(c => SectionCardHeading(c)?.Text == "Company");
    // The name box is sought only inside the Company card, so a box outside the card would not
    // pass.
    TextBox? name = company == null ? null : VisualAll<TextBox>(company).FirstOrDefault(t => AutomationProperties.GetName(t) == "Name (English)");
    Check("the Company card carries its editor: the name box is inside the card", name?.Text == "Pearl Crescent Properties LLC");
    if (name != null)
      name.Text = "Pearl Crescent Holdings LLC";
    SettingsFlush();
    Check("...typing in it still writes the books at once, and the card says Saved",
      books.GetEntities().Single(e => e.Id == "PCP").NameEn == "Pearl Crescent Holdings LLC"
      && company != null && VisualAll<TextBlock>(company).Any(t => t.Text == "Saved" && t.Visibility == Visibility.Visible));

    // A card is a border tagged as a group's card or as one of the named books panels.
    static bool InCard(Border b, string tag, string[] panelTags) => b.Tag is string t && (t == tag || panelTags.Contains(t));
    // A card's heading is the first text drawn in it, the group's name.
    static TextBlock? SectionCardHeading(Border card) => VisualAll<TextBlock>(card).FirstOrDefault();
    static bool SameText(string? a, string b) => string.Equals(a, b, StringComparison.Ordinal);
    // The box's edit reaches the view model and the books once the dispatcher has run what it queued.
    static void SettingsFlush() => Settle();
  }
}
