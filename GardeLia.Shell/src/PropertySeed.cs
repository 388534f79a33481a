namespace GardeLia.Shell;

/// <summary>
/// A property to seed by hand.
/// </summary>
public sealed record PropertySeed(string Id, string Name, string Emirate, char UseClass);
