using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using GardeLia.Kernel;

namespace GardeLia.Shell;

/// <summary>
/// One entry in the left rail. A section that cannot open is still shown and is refused with a
/// reason, rather than being absent or opening blank. <see cref="Availability"/> says whether the
/// section is built or what it is still waiting on.
/// </summary>
public sealed record NavItem(
    Section Section,
    string Label,
    bool RequiresBooks,
    Availability Availability,
    string? WaitingOn = null,
    string? Coming = null)
{
    /// <summary>
    /// True when activating the entry changes the view. A section that requires books is still
    /// clickable with none open, because activating it states the condition in the refusal rather
    /// than doing nothing; opening a books file is the remedy, which is why the refusal names it.
    /// A section whose prerequisite is missing cannot be opened at all.
    /// </summary>
    public bool IsEnabled(bool booksOpen) => Availability == Availability.Built && (!RequiresBooks || booksOpen);
}

/// <summary>The one piece of shell state: whether a books file is open and which section is showing.</summary>
public sealed partial class ShellVm : ObservableObject
{
    [ObservableProperty] private bool _booksOpen;
    [ObservableProperty] private Section _selected = Section.Home;
    [ObservableProperty] private string? _lastRefusal;

    /// <summary>
    /// Every section, in the rail's order.
    /// </summary>
    public static readonly IReadOnlyList<NavItem> AllSections = [
        new(Section.Home,          "Home",               false, Availability.Built),
        new(Section.Journals,      "Journals",           true,  Availability.Built),
        new(Section.Banking,       "Banking",            true,  Availability.Built),
        new(Section.Sales,         "Sales",              true,  Availability.Built),
        new(Section.Purchases,     "Purchases",          true,  Availability.Built),
        new(Section.PdcRegister,   "PDC register",       true,  Availability.Built),
        new(Section.Leases,        "Leases",             true,  Availability.Built),
        new(Section.Properties,    "Properties",         true,  Availability.Built),
        new(Section.MonthlyRuns,   "Monthly runs",       true,  Availability.Built),
        new(Section.MasterData,    "Master data",        true,  Availability.Built),
        new(Section.ContractScan,  "Contract scan",      true,  Availability.Built),
        new(Section.Reports,       "Reports",            true,  Availability.Built),
        new(Section.Settings,      "Settings",           false, Availability.Built),
        new(Section.About,         "About and licence",  false, Availability.Built),
        new(Section.Help,          "Help",               false, Availability.Built),
    ];

    public IReadOnlyList<NavItem> Sections => AllSections;
    /// <summary>
    /// First throws if Selected is a Section with no entry in AllSections, so every section value
    /// needs a rail entry.
    /// </summary>
    public NavItem Current => AllSections.First(s => s.Section == Selected);

    /// <summary>
    /// This asks the same question as Navigate without setting LastRefusal.
    /// </summary>
    public bool CanNavigateTo(Section s) =>
        AllSections.First(x => x.Section == s).IsEnabled(BooksOpen);

    /// <summary>
    /// Selects a section if it can be shown. Returns false and records the reason when it
    /// cannot, which is how a section whose prerequisite is missing is kept unreachable without
    /// being hidden. A section still waiting on something and a section that needs open books
    /// give different reasons.
    /// </summary>
    public bool Navigate(Section s)
    {
        var item = AllSections.First(x => x.Section == s);
        // Waiting sections are checked before the books check, so an unbuilt section gives its own
        // reason even with no books open.
        if (item.Availability is Availability.AwaitingDependency or Availability.AwaitingPhase)
        {
            // With WaitingOn null the message ends in "comes in ." since concatenation treats null
            // as empty.
            LastRefusal = item.Label + " is not available yet. It comes in " + item.WaitingOn + ".";
            return false;
        }
        if (item.RequiresBooks && !BooksOpen)
        {
            LastRefusal = item.Label + " needs an open books file. Create one or open an existing file from Home.";
            return false;
        }
        // A successful move clears any old refusal, so the message shown always belongs to the
        // last attempt.
        LastRefusal = null;
        Selected = s;
        return true;
    }

    /// <summary>
    /// Closing books goes back to Home, which needs no books, and forgets the saved tabs, since
    /// they belonged to the closed file.
    /// </summary>
    public void CloseBooks()
    {
        BooksOpen = false;
        Selected = Section.Home;
        TabOf.Clear();
    }

    /// <summary>
    /// Which tab is showing in each tabbed section, recorded here rather than read off a
    /// selection control.
    /// </summary>
    public Dictionary<Section, string> TabOf { get; } = new();

    /// <summary>Sections that hold more than one surface, and so have tabs to remember.</summary>
    public static readonly IReadOnlySet<Section> TabbedSections = new HashSet<Section>
    {
        Section.Journals, Section.Sales, Section.Purchases, Section.Leases,
        Section.Properties, Section.Reports,
    };
}
