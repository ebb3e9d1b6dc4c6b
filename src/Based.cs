/*
 * Harmony prefixes swallow a dialogue continue click while Mod holds the conversation, and cancel
 * both SaveManager.Save overloads while Mod.Failure is non-empty. Whether the map add-on accepts
 * join progress is probed once by reflection and cached; Report should run only after Available is
 * true.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Persistence;
using MelonLoader;

namespace Based;

[HarmonyPatch(typeof(DialogueHandler), "ContinueSubmitted")]
internal static class KeepConversationUnderPlan
{
    /// <summary>
    /// Returning false makes Harmony skip the original ContinueSubmitted, so the conversation does
    /// not advance.
    /// </summary>
    static bool Prefix(DialogueHandler __instance)
    {
        if (!Mod.HoldsConversation(__instance)) return true;
        Mod.Log("Click under the construction plan ignored; the conversation stays open.");
        return false;
    }
}

internal static class JoinProgress
{
    static bool? _available;

    /// <summary>
    /// The null field means not yet checked, so Detect runs on first read and its result is reused.
    /// </summary>
    internal static bool Available => (_available ??= Detect());

    static bool Detect()
    {
        bool present = typeof(MapExpansions.MapExpansionsApi)
            .GetMethod("ReportPeerWorldStateProgress", new Type[] { typeof(int), typeof(long) })
            != null;
        Mod.Log(present
            ? "MapExpansions takes join progress; a slow join is kept alive."
            : "This MapExpansions has no join progress; a slow join can run into its time limit.");
        return present;
    }

    /// <summary>
    /// Kept out of line so the add-on method is bound only when Report itself runs, not when its
    /// caller compiles.
    /// </summary>
    [MethodImplAttribute(MethodImplOptions.NoInlining)]
    internal static bool Report(int peer, long revision) =>
        MapExpansions.MapExpansionsApi.ReportPeerWorldStateProgress(peer, revision);
}

[HarmonyPatch]
internal static class PreventUnsafeSave
{
    /// <summary>
    /// Only overloads that are found are yielded, so a missing one is logged rather than breaking
    /// the patch.
    /// </summary>
    static IEnumerable<MethodBase> TargetMethods()
    {
        MethodInfo sm = AccessTools.Method(typeof(SaveManager), nameof(SaveManager.Save), Type.EmptyTypes);
        MethodInfo sp = AccessTools.Method(typeof(SaveManager), nameof(SaveManager.Save), new[] { typeof(string) });
        if (sm == null) MelonLogger.Warning("[Based] SaveManager.Save() was not found; a failed load can be saved over through it.");
        else yield return sm;
        if (sp == null) MelonLogger.Warning("[Based] SaveManager.Save(string) was not found; a failed load can be saved over through it.");
        else yield return sp;
    }

    static bool Prefix()
    {
        // An empty Failure lets the save run; otherwise returning false cancels it.
        if (Mod.Failure.Length == 0) return true;
        Mod.WarnSaveBlocked();
        return false;
    }
}
