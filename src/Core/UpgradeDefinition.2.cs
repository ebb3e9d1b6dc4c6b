/*
 * Validates a sequence of base definitions and builds a lookup from base ID to a normalized copy
 * of each base. For each base it checks IDs and duplicates, then each upgrade's prices, lists,
 * phases and effects, and finally checks that every prerequisite names an upgrade of the same base
 * and that prerequisites form no cycle. Any failure throws DefinitionException, so no partial
 * registry is returned. The stored copies hold their upgrade, prerequisite, phase and effect lists
 * as read-only arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Based.Core;


internal static class DefinitionRegistry
{
    internal static Dictionary<string, BaseDefinition> Create(IEnumerable<BaseDefinition> definitions)
    {
        ArgumentNullException.ThrowIfNull(definitions);
        // Keys compare ordinally, so IDs differing only in case count as distinct bases.
        var registry = new Dictionary<string, BaseDefinition>(StringComparer.Ordinal);
        foreach (var definition in definitions)
        {
            if (definition is null) throw new DefinitionException("A base definition is null.");
            RequireId(definition.Id, "base");
            RequireId(definition.PropertyId, definition.Id + " property");
            if (registry.ContainsKey(definition.Id)) throw new DefinitionException("Duplicate base: " + definition.Id);
            if (definition.Upgrades is null) throw new DefinitionException(definition.Id + ": upgrades are null.");
            var upgrades = new Dictionary<string, UpgradeDefinition>(StringComparer.Ordinal);
            foreach (var source in definition.Upgrades)
            {
                if (source is null) throw new DefinitionException(definition.Id + ": upgrade is null.");
                RequireId(source.Id, "upgrade");
                var label = definition.Id + "/" + source.Id;
                if (upgrades.ContainsKey(source.Id)) throw new DefinitionException("Duplicate upgrade: " + label);
                // Zero is allowed for each price and for the cycle count; only negatives are
                // rejected.
                if (source.RightsPrice < 0 || source.ConstructionPrice < 0 || source.ConstructionCycles < 0)
                    throw new DefinitionException(label + ": prices and construction cycles must be nonnegative.");
                if (source.Prerequisites is null || source.Phases is null || source.Effects is null)
                    throw new DefinitionException(label + ": definition lists must not be null.");
                // The prerequisites are copied to an array once, so the checks below and the
                // stored copy see the same elements.
                var prerequisites = source.Prerequisites.ToArray();
                foreach (var prerequisite in prerequisites) RequireId(prerequisite, label + " prerequisite");
                // A duplicate shows up as a distinct count smaller than the array length.
                if (prerequisites.Distinct(StringComparer.Ordinal).Count() != prerequisites.Length)
                    throw new DefinitionException(label + ": duplicate prerequisite.");
                var phaseIds = new HashSet<string>(StringComparer.Ordinal);
                var previousCycle = 0;
                foreach (var phase in source.Phases)
                {
                    if (phase is null) throw new DefinitionException(label + ": phase is null.");
                    RequireId(phase.Id, label + " phase"); RequireId(phase.WorldStateId, label + " world state");
                    // Thresholds must be strictly increasing, above zero and below
                    // ConstructionCycles. With 5 cycles, phases at 1 and 3 pass; a phase at 0, at
                    // 5, or at 3 after 3 throws.
                    if (!phaseIds.Add(phase.Id) || phase.AfterSleepCycles <= previousCycle || phase.AfterSleepCycles >= source.ConstructionCycles)
                        throw new DefinitionException(label + ": phases need unique IDs and increasing cycle thresholds before completion.");
                    previousCycle = phase.AfterSleepCycles;
                }
                var effectTargets = new HashSet<(string Kind, string TargetId)>();
                foreach (var effect in source.Effects)
                {
                    if (effect is null) throw new DefinitionException(label + ": effect is null.");
                    RequireId(effect.Kind, label + " effect kind"); RequireId(effect.TargetId, label + " effect target"); RequireId(effect.StateId, label + " effect state");
                    // Two effects with the same kind and target are rejected even when their
                    // StateId differs.
                    if (!effectTargets.Add((effect.Kind, effect.TargetId))) throw new DefinitionException(label + ": duplicate effect target.");
                }
                upgrades.Add(source.Id, source with { Prerequisites = Array.AsReadOnly(prerequisites), Phases = Array.AsReadOnly(source.Phases.ToArray()), Effects = Array.AsReadOnly(source.Effects.ToArray()) });
            }
            // This runs only after all upgrades of the base are collected, so prerequisites may
            // name upgrades listed later. It also ensures that the lookup in Visit finds every ID.
            foreach (var upgrade in upgrades.Values)
                foreach (var prerequisite in upgrade.Prerequisites)
                    if (!upgrades.ContainsKey(prerequisite)) throw new DefinitionException(definition.Id + "/" + upgrade.Id + ": missing prerequisite " + prerequisite);
            var visited = new HashSet<string>(StringComparer.Ordinal);
            var visiting = new HashSet<string>(StringComparer.Ordinal);
            // Depth-first search in which visiting holds the current path and visited holds
            // finished upgrades. If A needs B and B needs A, Visit(A) adds A, Visit(B) adds B, and
            // the second Visit(A) fails to add A and throws.
            void Visit(string id)
            {
                if (visited.Contains(id)) return;
                if (!visiting.Add(id)) throw new DefinitionException(definition.Id + ": cyclic prerequisite at " + id);
                foreach (var prerequisite in upgrades[id].Prerequisites) Visit(prerequisite);
                visiting.Remove(id); visited.Add(id);
            }
            foreach (var id in upgrades.Keys) Visit(id);
            registry.Add(definition.Id, definition with { Upgrades = Array.AsReadOnly(upgrades.Values.ToArray()) });
        }
        return registry;
    }
    /// <summary>
    /// Rejects null, empty and whitespace-only values, and puts the context at the front of the
    /// message.
    /// </summary>
    internal static void RequireId(string value, string context)
    {
        if (string.IsNullOrWhiteSpace(value)) throw new DefinitionException(context + ": ID must not be empty.");
    }
}
