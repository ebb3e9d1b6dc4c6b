/*
 * Harmony prefixes and a join-progress helper. The dialogue prefix skips ContinueSubmitted
 * whenever Mod.HoldsConversation is true for that handler. The save prefix skips both
 * SaveManager.Save overloads while Mod.Failure is non-empty and calls Mod.WarnSaveBlocked instead.
 * JoinProgress checks once, by reflection, whether MapExpansionsApi has
 * ReportPeerWorldStateProgress(int, long), and callers should read Available before calling
 * Report.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Il2CppFishNet;
using Il2CppScheduleOne.Console;
using Il2CppScheduleOne.Core;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.UI;
using UnityEngine;

namespace Based
{
    /// A click under the construction plan does not end the conversation.
    [HarmonyPatch(typeof(DialogueHandler), nameof(DialogueHandler.ContinueSubmitted))]
    internal static class KeepConversationUnderPlan
    {
        /// <summary>
        /// When a Harmony prefix returns false, the original method is skipped; returning true lets
        /// it run.
        /// </summary>
        private static bool Prefix(DialogueHandler __instance)
        {
            if (!Mod.HoldsConversation(__instance)) return true;

            Mod.Log("Click under the construction plan ignored; the conversation stays open.");
            return false;
        }
    }

    /// Reports join progress to MapExpansions where its API supports it.
    internal static class JoinProgress
    {
        private static bool? _available;

        /// <summary>
        /// Detect runs only on the first read. Its result, true or false, is cached in the nullable
        /// field, so the log message appears once.
        /// </summary>
        internal static bool Available
        {
            get
            {
                if (_available.HasValue) return _available.Value;

                var found = Detect();
                _available = found;
                return found;
            }
        }

        private static bool Detect()
        {
            // Only the exact (int, long) overload counts; a method with other parameter types is
            // treated as absent.
            var found = typeof(MapExpansions.MapExpansionsApi).GetMethod(
                "ReportPeerWorldStateProgress", new[] { typeof(int), typeof(long) }) != null;

            Mod.Log(found
                ? "MapExpansions takes join progress; a slow join is kept alive."
                : "This MapExpansions has no join progress; a slow join can run into its time limit.");

            return found;
        }

        /// A method of its own, so JIT builds it only when Detect proved the
        /// method exists.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static bool Report(int peer, long revision)
        {
            // Call this only after Available returned true.
            return MapExpansions.MapExpansionsApi.ReportPeerWorldStateProgress(peer, revision);
        }
    }

    /// After a failure the save is not written; a warning is shown instead.
    [HarmonyPatch]
    internal static class PreventUnsafeSave
    {
        /// <summary>
        /// Harmony applies the same prefix to each method returned here: the overload with no
        /// arguments and the one taking a string.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return new[]
            {
                AccessTools.Method(typeof(SaveManager), "Save", Type.EmptyTypes, null),
                AccessTools.Method(typeof(SaveManager), "Save", new[] { typeof(string) }, null)
            };
        }

        private static bool Prefix()
        {
            // An empty Failure means no failure is recorded, so the save proceeds.
            if (Mod.Failure.Length == 0) return true;

            Mod.WarnSaveBlocked();
            return false;
        }
    }
}
