using System;
using System.Linq;
using WelteNia.Requirements;
using MelonLoader;

namespace Based.Runtime
{
    /// <summary>
    /// The missing-mods check: whether S1API is loaded and which required mods are
    /// missing, as one notice line (empty when nothing is missing).
    /// </summary>
    internal static class MissingMods
    {
        /// <summary>
        /// False until Check has run.
        /// </summary>
        internal static bool Any => Line.Length > 0;
        internal static bool S1ApiLoaded { get; private set; }

        internal static void Check()
        {
            // Either assembly name counts as S1API.
            S1ApiLoaded = AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name is "S1API" or "S1API.Il2Cpp.MelonLoader");
            if (!S1ApiLoaded)
                MelonLogger.Warning("The S1API assembly is not loaded; only the missing-mods notice runs.");
            // A null from Require.Check means nothing is missing and is stored as empty.
            Line = Require.Check() ?? "";
        }

        internal static string Line { get; private set; } = "";
    }
}
