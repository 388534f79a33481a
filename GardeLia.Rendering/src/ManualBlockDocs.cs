/*
 * Declares an abstract base for manual blocks and a text span with formatting flags.
 */
namespace GardeLia.Rendering;

public abstract record ManualBlock;

/// <summary>
/// Bold and Code default to false, so plain text needs only Text.
/// </summary>
public sealed record ManualSpan(string Text, bool Bold = false, bool Code = false);
