/*
 * Keeps Based's entries in Ray's choice list when another mod's Harmony patch removes them between
 * building the list and showing the node. RayMenu calls Added for each entry it inserts, and the
 * entries are kept together with the controller pointer and frame number. A last-priority prefix
 * on DialogueCanvas.DisplayDialogueNode then calls BeforeDisplay, which compares the list with
 * those entries in the same frame. Missing entries are inserted again. On the first loss only, the
 * patches on the menu's path are inspected: prefixes and postfixes on ModifyChoiceList are
 * test-called on copies of the entries, and those that drop them are unpatched. Everything that
 * cannot be tested is named in a warning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.UI;
using MelonLoader;
using UnityEngine;
using Il2List = Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Dialogue.DialogueChoiceData>;

namespace Based.Runtime;

internal static class RayMenuGuard
{
    /// <summary>
    /// Entries added during the current frame for a single controller; the batch restarts whenever
    /// the frame or the controller changes.
    /// </summary>
    private static readonly List<DialogueChoiceData> Pending = new();
    private static nint _pendingController;
    private static int _pendingFrame = -1;
    /// <summary>
    /// Set on the first loss and not touched by Reset, so the patch search runs at most once while
    /// this type stays loaded.
    /// </summary>
    private static bool _cleared;

    internal static void Reset() { Pending.Clear(); _pendingController = 0; _pendingFrame = -1; }

    /// <summary>
    /// Notes an entry Based put into a choice list, so the display that follows in the same frame
    /// can check it is still there.
    /// </summary>
    internal static void Added(DialogueController controller, DialogueChoiceData entry)
    {
        // A new frame or another controller starts a fresh batch, so entries meant for an earlier
        // menu are never restored into this one.
        if (_pendingFrame != Time.frameCount || _pendingController != controller.Pointer)
        {
            Pending.Clear();
        }
        Pending.Add(entry);
        _pendingController = controller.Pointer;
        _pendingFrame = Time.frameCount;
    }

    /// <summary>
    /// Before the node is displayed: Based's entries of this frame that are gone from the list are
    /// put back; the first time, the patches that drop them are looked for and removed.
    /// </summary>
    internal static void BeforeDisplay(DialogueHandler diag, Il2List choices)
    {
        // Entries left over from an earlier frame are stale: they are dropped and nothing is
        // restored.
        if (Pending.Count == 0 || _pendingFrame != Time.frameCount)
        {
            Pending.Clear();
            return;
        }
        var controller = diag.GetComponent<DialogueController>();
        // A display for another handler returns without clearing, so a later display of the right
        // controller in the same frame can still use the batch.
        if (controller == null || controller.Pointer != _pendingController)
        {
            return;
        }
        // Matching is by ChoiceLabel, not by object, so a copy carrying the same label counts as
        // present.
        var missing = Pending.Where(entry => !choices.ToArray().Any(c => c?.ChoiceLabel == entry.ChoiceLabel)).ToList();
        Pending.Clear();
        if (missing.Count == 0)
        {
            return;
        }
        string labels = string.Join(", ", missing.Select(m => m.ChoiceLabel));
        // Patch removal is tried only on the first loss; later losses are simply restored.
        if (!_cleared)
        {
            _cleared = true;
            RemoveDroppingPatches(diag, controller, missing, labels);
        }
        foreach (var entry in missing)
        {
            // Same insertion rule as RayMenu: just before the last choice, or at index 0 in an
            // empty list.
            choices.Insert(Math.Max(0, choices.Count - 1), entry);
        }
        Mod.Log($"Ray's menu: put back {labels}.");
    }

    private static void RemoveDroppingPatches(
        DialogueHandler diag,
        DialogueController? controller,
        List<DialogueChoiceData> missing,
        string labels)
    {
        var ours = Mod.Instance.HarmonyInstance.Id;
        int freed = 0;
        var unverifiable = new List<string>();
        foreach (var original in PathMethods())
        {
            Patches info;
            try { info = Harmony.GetPatchInfo(original); }
            catch (Exception ex) { Mod.Warn($"The patches on {Name(original)} could not be read: {ex.Message}"); continue; }
            if (info == null)
            {
                continue;
            }
            // Only the choice list entry points are put through a test call.
            bool run = original.Name == nameof(DialogueController.ModifyChoiceList);
            foreach (var (patch, kind) in Everything(info))
            {
                // Based's own patches and any from an assembly named S1API are neither tested nor
                // removed.
                if (patch.owner == ours || IsS1Api(patch))
                {
                    continue;
                }
                string mod = ModName(patch);
                string name = (patch.PatchMethod?.DeclaringType?.FullName ?? "?") + "." + (patch.PatchMethod?.Name ?? "?");
                string who = $"{name} of {mod} on {Name(original)}";
                // Transpilers, finalizers and every patch on ShowNode or DisplayDialogueNode are
                // only listed as untested.
                if (!run || kind is not ("prefix" or "postfix"))
                {
                    unverifiable.Add($"{who} ({kind})");
                    continue;
                }

                // A null result means the test call could not be made; why then gives the reason.
                bool? drops = Drops(patch.PatchMethod!, original, diag, controller, missing, out string why);
                if (drops == null)
                {
                    unverifiable.Add($"{who} ({why})");
                    continue;
                }
                if (drops.Value == false)
                {
                    Mod.Log($"Ray's menu: the patch {who} keeps Based's entries; it stays.");
                    continue;
                }
                try
                {
                    // A Harmony instance carrying the owner's id removes only this patch method
                    // from this original.
                    new Harmony(patch.owner).Unpatch(original, patch.PatchMethod);
                    freed++;
                    Mod.Warn($"Removed the patch {who}: it dropped Based's entries from Ray's menu. Please report this to the author of {mod}.");
                }
                catch (Exception ex)
                {
                    Mod.Error($"The patch {who} drops Based's entries from Ray's menu and could not be removed: {ex.Message}");
                }
            }
        }
        // After at least one removal the summary warning is skipped; BeforeDisplay still puts the
        // entries back.
        if (freed > 0)
        {
            return;
        }

        Mod.Warn($"Ray's menu lost Based's entries ({labels}), and no other mod's patch on the choice lists drops them; they are put back. " +
            (unverifiable.Count > 0
                ? $"Untested patches on the menu's path: {string.Join("; ", unverifiable)}."
                : "No other mod patches the menu's path."));
    }

    // Invokes the patch's own static method on a copy of the entries and tells whether any of them is missing afterwards.
    private static bool? Drops(
        MethodInfo method,
        MethodBase original,
        DialogueHandler diag,
        DialogueController? controller,
        List<DialogueChoiceData> entries,
        out string why)
    {
        // GetCopy keeps the test call away from the real entries, and only the missing entries go
        // in, not the rest of the menu.
        why = "";
        var copies = new Il2List();
        foreach (var c in entries)
        {
            copies.Add(c.GetCopy());
        }
        // The controller stands in for DialogueController originals, the handler cast to
        // ControlledDialogueHandler for the others; TryCast gives null when the cast fails.
        var instance = original.DeclaringType == typeof(DialogueController)
            ? (Il2CppSystem.Object?)controller
            : diag.TryCast<ControlledDialogueHandler>();
        var parameters = method.GetParameters();
        var args = new object?[parameters.Length];
        int list = -1;
        for (int i = 0; i < parameters.Length; i++)
        {
            var p = parameters[i];
            // By-ref parameters are matched by their element type.
            var type = p.ParameterType.IsByRef ? p.ParameterType.GetElementType()! : p.ParameterType;
            if (p.Name == "__instance")
            {
                if (instance == null || !type.IsInstanceOfType(instance))
                {
                    why = $"its __instance is a {type.Name}"; return null;
                }
                args[i] = instance;
                continue;
            }
            // A postfix taking (DialogueController __instance, string label, Il2List choices) gets
            // the controller, "ENTRY" and the copies; value types get their defaults and other
            // parameters stay null.
            if (type == typeof(Il2List)) { args[i] = copies; list = i; continue; }
            if (type == typeof(string)) { args[i] = "ENTRY"; continue; }
            if (p.Name == "__originalMethod") { args[i] = original; continue; }
            if (p.Name == "__runOriginal") { args[i] = true; continue; }
            if (type.IsValueType) { args[i] = Activator.CreateInstance(type); continue; }
        }
        // With no list parameter there is nothing to inspect afterwards.
        if (list < 0) { why = "it takes no choice list"; return null; }
        try
        {
            // The target is null, since Harmony patch methods are static.
            method.Invoke(null, args);
        }
        catch (Exception ex)
        {
            why = $"the test call threw {(ex.InnerException ?? ex).GetType().Name}";
            return null;
        }
        // A by-ref list may have been replaced through args; a null result counts as dropping
        // everything.
        var result = args[list] as Il2List;
        if (result == null)
        {
            return true;
        }
        foreach (var e in entries)
        {
            bool kept = false;
            // Each tested entry must reappear by label; a single missing label is enough to return
            // true.
            for (int i = 0; i < result.Count && !kept; i++)
            {
                kept = result[i]?.ChoiceLabel == e.ChoiceLabel;
            }
            if (!kept)
            {
                return true;
            }
        }
        return false;
    }

    private static IEnumerable<MethodBase> PathMethods()
    {
        // The four methods between building the choice list and showing it; a method
        // DeclaredMethod cannot find is warned about and skipped.
        MethodBase?[] found =
        {
            AccessTools.DeclaredMethod(typeof(DialogueController), nameof(DialogueController.ModifyChoiceList)),
            AccessTools.DeclaredMethod(typeof(ControlledDialogueHandler), nameof(ControlledDialogueHandler.ModifyChoiceList)),
            AccessTools.DeclaredMethod(typeof(DialogueHandler), nameof(DialogueHandler.ShowNode)),
            AccessTools.DeclaredMethod(typeof(DialogueCanvas), nameof(DialogueCanvas.DisplayDialogueNode))
        };
        foreach (var method in found)
        {
            if (method == null)
            {
                Mod.Warn("A method on the path of Ray's menu was not found; its patches stay unchecked.");
            }
            else
            {
                yield return method;
            }
        }
    }

    /// <summary>
    /// Each patch is tagged with the Harmony list it came from, so callers can test prefixes and
    /// postfixes only.
    /// </summary>
    private static IEnumerable<(Patch Patch, string Kind)> Everything(Patches info)
    {
        foreach (var p in info.Prefixes)
        {
            yield return (p, "prefix");
        }
        foreach (var p in info.Postfixes)
        {
            yield return (p, "postfix");
        }
        foreach (var p in info.Transpilers)
        {
            yield return (p, "transpiler");
        }
        foreach (var p in info.Finalizers)
        {
            yield return (p, "finalizer");
        }
    }

    // S1API is the shared runtime for those mods, so its core assembly is no accusation.
    private static bool IsS1Api(Patch patch) =>
        patch.PatchMethod?.DeclaringType?.Assembly.GetName().Name is { } name &&
        name.StartsWith("S1API", StringComparison.OrdinalIgnoreCase);

    private static string ModName(Patch patch)
    {
        // Looks first for a match on the Harmony id, then for the patch method's assembly
        // (excluding Based itself), and otherwise falls back to the quoted owner id.
        foreach (var melon in MelonBase.RegisteredMelons)
        {
            if (melon.HarmonyInstance?.Id == patch.owner)
            {
                return $"{melon.Info.Name} {melon.Info.Version}";
            }
        }
        var assembly = patch.PatchMethod?.DeclaringType?.Assembly;
        foreach (var melon in MelonBase.RegisteredMelons)
        {
            if (melon != Mod.Instance && assembly != null && melon.MelonAssembly?.Assembly == assembly)
            {
                return $"{melon.Info.Name} {melon.Info.Version}";
            }
        }
        return $"'{patch.owner}'";
    }

    private static string Name(MethodBase method) => method.DeclaringType?.Name + "." + method.Name;
}

[HarmonyPatch(typeof(DialogueCanvas), nameof(DialogueCanvas.DisplayDialogueNode))]
internal static class RayMenuGuardPatch
{
    /// <summary>
    /// Priority.Last runs this prefix after the other prefixes, so removals they make are seen
    /// before the node is displayed.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static void Prefix(DialogueHandler diag, Il2List choices)
    {
        // Any exception is logged so that the dialogue display goes on.
        try { RayMenuGuard.BeforeDisplay(diag, choices); }
        catch (Exception ex) { Mod.Warn($"Ray's menu could not be checked for Based's entries: {ex}"); }
    }
}
