/*
 * Holds the book's custom report designs as a list of read-only display rows for the reports view.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GardeLia.Shell;

/// <summary>The custom report designs on the book.</summary>
public sealed class ReportsVm : ObservableObject
{
    /// <summary>
    /// The collection is created once and cannot be replaced, so bindings keep this instance while
    /// it is cleared and refilled.
    /// </summary>
    public ObservableCollection<ReportRowVm> Rows { get; } = [];
}

public sealed class ReportRowVm : ObservableObject
{
    public bool Protected { get; init; }
    public required string Name { get; init; }
    public required string Scope { get; init; }
    public required string Tiers { get; init; }
}
