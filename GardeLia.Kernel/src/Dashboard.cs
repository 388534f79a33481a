namespace GardeLia.Kernel;

/// <summary>One figure the dashboard shows. The figure names a Reports section; the label overrides its own title.</summary>
public sealed record TileFigureSpec(string Report, string Figure, string? Label);

/// <summary>
/// A figure block on an entity's dashboard, with an optional period of its own and its place in the order.
/// </summary>
public sealed record DashboardTile(
    string Id, string EntityId, string Name,
    string Report, string Figure, DateOnly? From, DateOnly? To, int Seq);
