/*
 * Decides once, on the first read of Fixtures, whether the loaded MapExpansions mod offers
 * property fixtures, and caches the answer. It finds the mod by exact name among the registered
 * melons and parses its version. A version below 1.2.0 is rejected, while a reported 0.0.0 skips
 * that test. It then also requires a PropertyFixtureDefinition type in the mod's assembly. Each
 * negative outcome is logged and gives false.
 */
using System;
using MelonLoader;

namespace Based.Runtime;

/// <summary>
/// Whether the loaded MapExpansions has property fixtures (from 1.2.0 on), which keep the tiles
/// under the moved sink.
/// </summary>
internal static class MapExpansionsFeatures
{
    internal const string FixturesVersion = "1.2.0";

    /// <summary>
    /// Null until the first read; ??= caches false as well as true, so detection and its log line
    /// happen only once.
    /// </summary>
    private static bool? _fixtures;

    internal static bool Fixtures => _fixtures ??= DetectFixtures();

    private static bool DetectFixtures()
    {
        string? installed = null;
        // The first registered melon named exactly MapExpansions, compared case-sensitively,
        // supplies the version; if none matches, installed stays null.
        foreach (MelonBase melon in MelonBase.RegisteredMelons)
        {
            if (melon?.Info != null && string.Equals(melon.Info.Name, "MapExpansions", StringComparison.Ordinal))
            {
                installed = melon.Info.Version;
                break;
            }
        }

        if (!TryParse(installed, out Version version))
        {
            Mod.Warn($"The sink corner needs MapExpansions {FixturesVersion}; its version '{installed ?? "not loaded"}' could not be read, so the corner keeps the old tiles.");
            return false;
        }

        // A reported 0.0.0 skips the version test and is decided by the type check alone.
        if (version != new Version(0, 0, 0) && version < new Version(FixturesVersion))
        {
            Mod.Log($"The sink corner needs MapExpansions {FixturesVersion}; {installed} is loaded, so the corner under the moved sink stays out of the grid.");
            return false;
        }

        // The type is looked up by name in the mod's assembly, so a build of the mod without it
        // yields null rather than a load failure here.
        if (typeof(MapExpansions.MapExpansionsApi).Assembly.GetType("MapExpansions.PropertyFixtureDefinition") == null)
        {
            Mod.Log($"The sink corner needs MapExpansions {FixturesVersion}; {installed} has no fixtures, so the corner under the moved sink stays out of the grid.");
            return false;
        }

        Mod.Log("MapExpansions " + installed + " holds the tiles under the moved sink while it stands.");
        return true;
    }

    /// <summary>Reads the version number, cutting off any pre-release or build suffix.</summary>
    private static bool TryParse(string? text, out Version version)
    {
        version = new Version(0, 0, 0);
        if (string.IsNullOrEmpty(text))
            return false;

        // Example: "1.2.0-beta+7" is cut at the hyphen to "1.2.0", and "2.0 rc" becomes "2.0".
        var cut = text.IndexOfAny(['-', '+', ' ']);
        if (cut >= 0)
            text = text.Substring(0, cut);

        // Version.TryParse needs at least a major and a minor part, so a bare "1" fails and the
        // caller returns false.
        return Version.TryParse(text, out version);
    }
}
