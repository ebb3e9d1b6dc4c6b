/*
 * Finished builds whose world parts MapExpansions had to skip because this game build lacks the
 * scene objects they are copied from or move: such a build stands incomplete, so Mod.Undo may take
 * it back and refund it. Tick looks at each finished build once its world state is applied and
 * reports what is missing; Of lists the missing parts of one build, Forget drops a build after an
 * undo, and Reset clears everything for the next session.
 */
using System.Collections.Generic;
using System.Linq;
using Based.Content;
using Based.Core;
using MapExpansions;
using UnityEngine;

namespace Based.Runtime;

internal static class SkippedBuilds
{
    private static readonly Dictionary<string, List<string>> Missing = new(System.StringComparer.Ordinal);

    internal static IReadOnlyList<string> Of(SiteDefinition site, string upgradeId) =>
        Missing.TryGetValue(Key(site, upgradeId), out var parts) ? parts : [];

    internal static void Forget(SiteDefinition site, string upgradeId) => Missing.Remove(Key(site, upgradeId));

    internal static void Reset() => Missing.Clear();

    internal static void Tick()
    {
        foreach (SiteDefinition site in Mod.Sites)
        {
            foreach (UpgradeDefinition upgrade in site.Base.Upgrades)
            {
                string key = Key(site, upgrade.Id);
                if (Missing.ContainsKey(key) || Mod.Engine.GetUpgrade(site.Base.Id, upgrade.Id).Stage != UpgradeStage.Complete) continue;
                var effects = upgrade.Effects.Where(e => e.Kind == UpgradeEffectKinds.WorldState).ToList();
                if (effects.Count == 0 || !effects.All(e => MapExpansionsApi.IsWorldStateApplied(e.TargetId))) continue;
                var parts = effects.SelectMany(PartsOf).Where(path => GameObject.Find(path) == null).Distinct().ToList();
                Missing[key] = parts;
                if (parts.Count > 0) Mod.Warn("Build " + key + " stands incomplete; this game build lacks: " + string.Join(", ", parts) + ".");
            }
        }
    }

    /// <summary>The scene paths a world state copies from or moves, optional moves left out.</summary>
    private static IEnumerable<string> PartsOf(UpgradeEffect effect)
    {
        if (!MapExpansionsApi.Registered.TryGetValue(effect.TargetId, out var expansion)) return [];
        var state = expansion.WorldStates.FirstOrDefault(s => s.Id == effect.StateId);
        if (state == null) return [];
        return state.Copies.Select(c => c.Template).Where(t => !string.IsNullOrEmpty(t))
            .Concat(state.Moves.Where(m => !m.Optional).Select(m => m.Path));
    }

    private static string Key(SiteDefinition site, string upgradeId) => site.Base.Id + "/" + upgradeId;
}
