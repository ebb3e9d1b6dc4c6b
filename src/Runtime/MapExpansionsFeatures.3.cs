using System;
using MelonLoader;
using MapExpansions;

namespace Based.Runtime;

/// <summary>
/// The optional cooperation with MapExpansions: the version of the installed mod is read once and
/// decides whether the sink corner keeps its own tiles.
/// </summary>
internal static class MapExpansionsFeatures
{
    /// <summary>The first MapExpansions version that ships the fixture layer.</summary>
    internal const string FixturesVersion = "1.2.0";

    /// <summary>Whether the installed MapExpansions holds the tiles under the moved sink while it
    /// stands. Absent or older: the corner under the moved sink stays out of the grid. Read once
    /// per session.</summary>
    internal static bool Fixtures => _fixtures ??= DetectFixtures();
    /// <summary>
    /// Null until the first read. The result is then kept for the session.
    /// </summary>
    private static bool? _fixtures;

    private static bool DetectFixtures()
    {
        // Found by name among the registered mods; the loaded copy is the truth.
        string? installed = null;
        foreach (MelonBase melon in MelonBase.RegisteredMelons)
        {
            // Matches the exact registered name and takes the first match.
            if (melon?.Info is { Name: "MapExpansions" } info)
            {
                installed = info.Version;
                break;
            }
        }

        // A missing, empty or unreadable version turns the feature off.
        if (!TryParse(installed, out Version version))
        {
            Mod.Warn($"The sink corner needs MapExpansions {FixturesVersion}; " +
                $"its version '{installed ?? "not loaded"}' could not be read, so the corner keeps the old tiles.");
            return false;
        }

        // 0.0.0 leaves the decision to the type check.
        if (version != new Version(0, 0, 0) && version < new Version(FixturesVersion))
        {
            Mod.Log($"The sink corner needs MapExpansions {FixturesVersion}; " +
                $"{installed} is loaded, so the corner under the moved sink stays out of the grid.");
            return false;
        }

        // The type is the truth about whether the layer shipped.
        if (typeof(MapExpansionsApi).Assembly.GetType("MapExpansions.PropertyFixtureDefinition") == null)
        {
            Mod.Log($"The sink corner needs MapExpansions {FixturesVersion}; " +
                $"{installed} has no fixtures, so the corner under the moved sink stays out of the grid.");
            return false;
        }

        Mod.Log($"MapExpansions {installed} holds the tiles under the moved sink while it stands.");
        return true;
    }

    /// <summary>
    /// Reads installed "1.6.0" or pre-release "1.6.0-beta.1" as 1.6.0. Missing text cannot be read.
    /// </summary>
    private static bool TryParse(string? text, out Version version)
    {
        // The default is 0.0.0. A failed Version.TryParse leaves the value null, and callers
        // ignore it on false.
        version = new Version(0, 0, 0);
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        // Pre-release, metadata and anything after a space are dropped, the part before decides.
        int cut = text!.IndexOfAny(new[] { '-', '+', ' ' });
        if (cut >= 0)
        {
            // "1.6.0+abc" becomes "1.6.0", "1.6.0 beta" becomes "1.6.0".
            text = text.Substring(0, cut);
        }

        // Needs two to four numeric parts, so a bare "1" cannot be read.
        if (Version.TryParse(text, out version))
        {
            return true;
        }

        return false;
    }
}
