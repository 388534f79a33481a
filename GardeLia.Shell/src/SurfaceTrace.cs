namespace GardeLia.Shell;

using System.Reflection;
using System.Windows;

/// <summary>
/// Which surfaces were actually rendered on screen. Each builder reports here
/// as it builds, so what ran can be compared with every builder that could.
/// </summary>
public static class SurfaceTrace
{
    /// <summary>
    /// Names are compared ordinally, so a builder reported twice is kept once and casing must match
    /// the method name exactly.
    /// </summary>
    static readonly HashSet<string> Seen = new(StringComparer.Ordinal);

    /// <summary>
    /// With no argument the caller's member name is filled in, which is what lets the set be
    /// matched against the builder method names.
    /// </summary>
    public static void Rendered([System.Runtime.CompilerServices.CallerMemberName] string name = "")
    {
        lock (Seen) Seen.Add(name);
    }

    public static void Reset()
    {
        lock (Seen) Seen.Clear();
    }

    public static IReadOnlySet<string> SeenNames
    {
        get
        {
            // A copy is handed out under the lock, so a caller can enumerate it while builders
            // keep reporting.
            lock (Seen) return new HashSet<string>(Seen, StringComparer.Ordinal);
        }
    }

    /// <summary>The builders that could ever render a surface. A name here
    /// that <see cref="SeenNames"/> never sees was never rendered.</summary>
    public static IReadOnlySet<string> AllBuilders() =>
        new[] { typeof(Surfaces), typeof(AppSurfaces) }
            .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static))
            .Where(m => typeof(FrameworkElement).IsAssignableFrom(m.ReturnType))
            .Select(m => m.Name)
            .ToHashSet(StringComparer.Ordinal);
}
