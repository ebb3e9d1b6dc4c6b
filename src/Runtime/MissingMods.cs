/*
 * Runs the requirements check and keeps its results: whether an S1API assembly is loaded, and the
 * missing-mods line from Require.Check. Line and Any read as empty and false until Check has run.
 */
using System;
using System.Linq;
using WelteNia.Requirements;
using MelonLoader;

namespace Based.Runtime;

/// <summary>
/// The requirements check: whether the S1API assembly is loaded and which required mods are missing.
/// </summary>
internal static class MissingMods
{
    /// <summary>The missing-mods line; empty when nothing is missing.</summary>
    internal static string Line { get; private set; } = "";

    /// <summary>Whether anything is missing.</summary>
    internal static bool Any => Line.Length > 0;

    internal static void Check()
    {
        // Either assembly name counts as S1API being loaded.
        S1ApiLoaded = AppDomain.CurrentDomain.GetAssemblies()
                          .Any(a => a.GetName().Name is "S1API" or "S1API.Il2Cpp.MelonLoader");
        if (!S1ApiLoaded)
            MelonLogger.Warning("The S1API assembly is not loaded; only the missing-mods notice runs.");
        // A null result from Require.Check means nothing is missing and is stored as an empty
        // line.
        Line = Require.Check() ?? "";
    }

    /// <summary>Whether the S1API assembly was loaded when <see cref="Check"/> ran.</summary>
    internal static bool S1ApiLoaded { get; private set; }
}
