using System;
using MapExpansions;
using MelonLoader;

namespace Based.Runtime
{
    /// <summary>
    /// What the MapExpansions mod offers when it is installed. Without fixture support the
    /// sink corner keeps the old tiles.
    /// </summary>
    internal static class MapExpansionsFeatures
    {
        internal const string FixturesVersion = "1.2.0";

        private static bool? _fixtures;

        /// <summary>
        /// Whether MapExpansions holds the sink corner's tiles under the moved sink. Decided
        /// once, on first use.
        /// </summary>
        internal static bool Fixtures => _fixtures ??= DetectFixtures();

        private static bool DetectFixtures()
        {
            string found = null;
            foreach (var melon in MelonBase.RegisteredMelons)
            {
                // Names are matched case-sensitively, and the first match wins.
                if (melon?.Info == null || !string.Equals(melon.Info.Name, "MapExpansions", StringComparison.Ordinal)) continue;
                found = melon.Info.Version;
                break;
            }

            if (!TryParse(found, out var version))
            {
                Mod.Warn($"The sink corner needs MapExpansions {FixturesVersion}; "
                    + $"its version '{found ?? "not loaded"}' could not be read, so the corner keeps the old tiles.");
                return false;
            }

            // A version below FixturesVersion stops here. The type check below still confirms
            // fixture support for versions that pass.
            if (version != new Version(0, 0, 0) && version < new Version(FixturesVersion))
            {
                Mod.Log($"The sink corner needs MapExpansions {FixturesVersion}; {found} is loaded, "
                    + "so the corner under the moved sink stays out of the grid.");
                return false;
            }

            if (typeof(MapExpansionsApi).Assembly.GetType("MapExpansions.PropertyFixtureDefinition") == null)
            {
                Mod.Log($"The sink corner needs MapExpansions {FixturesVersion}; {found} has no fixtures, "
                    + "so the corner under the moved sink stays out of the grid.");
                return false;
            }

            Mod.Log($"MapExpansions {found} holds the tiles under the moved sink while it stands.");
            return true;
        }

        // A version that reads as 0.0.0 does not trip the version check.
        private static bool TryParse(string text, out Version version)
        {
            version = new Version(0, 0, 0);
            if (string.IsNullOrEmpty(text)) return false;
            // Pre-release and build suffixes are cut, so "1.2.0-beta" compares equal to 1.2.0 and
            // passes.
            var cut = text.IndexOfAny(new[] { '-', '+', ' ' });
            if (cut >= 0) text = text.Substring(0, cut);
            return Version.TryParse(text, out version);
        }
    }
}
