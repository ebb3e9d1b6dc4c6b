/*
 * Validates a sequence of base definitions and returns them keyed by base ID, with each upgrade's
 * lists copied into read-only arrays. For each base, Create checks IDs, uniqueness, nonnegative
 * prices and cycles, phase thresholds and effect targets per upgrade. It then confirms that every
 * prerequisite names an upgrade of the same base, and runs a depth-first search to reject
 * prerequisite cycles. Any failure throws DefinitionException, so no partial dictionary is
 * returned. RequireId supplies the shared non-blank ID check.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Based.Core;

/// <summary>Validates and deep-copies definitions at a platform boundary.</summary>
internal static class DefinitionRegistry
{
    /// <summary>Builds a dictionary of validated definitions; rejects duplicates and dependency cycles.</summary>
    internal static Dictionary<string, BaseDefinition> Create(IEnumerable<BaseDefinition> definitions)
    {
        ArgumentNullException.ThrowIfNull(definitions);
        // Ordinal comparison makes IDs case-sensitive, so "Farm" and "farm" are distinct bases.
        var result = new Dictionary<string, BaseDefinition>(StringComparer.Ordinal);
        foreach (var definition in definitions)
        {
            if (definition == null) throw new DefinitionException("A base definition is null.");
            RequireId(definition.Id, "base");
            RequireId(definition.PropertyId, definition.Id + " property");
            if (result.ContainsKey(definition.Id)) throw new DefinitionException("Duplicate base: " + definition.Id);
            if (definition.Upgrades == null) throw new DefinitionException(definition.Id + ": upgrades are null.");
            var upgrades = new Dictionary<string, UpgradeDefinition>(StringComparer.Ordinal);
            foreach (var upgrade in definition.Upgrades)
            {
                if (upgrade == null) throw new DefinitionException(definition.Id + ": upgrade is null.");
                RequireId(upgrade.Id, "upgrade");
                var context = definition.Id + "/" + upgrade.Id;
                if (upgrades.ContainsKey(upgrade.Id)) throw new DefinitionException("Duplicate upgrade: " + context);
                if (upgrade.RightsPrice < 0 || upgrade.ConstructionPrice < 0 || upgrade.ConstructionCycles < 0)
                    throw new DefinitionException(context + ": prices and cycles must be nonnegative.");
                if (upgrade.IsPermit && (upgrade.RightsPrice == 0 || upgrade.ConstructionPrice != 0 || upgrade.Phases?.Count > 0 || upgrade.Effects?.Count > 0))
                    throw new DefinitionException(context + ": an upgrade without construction cycles is a permit: a rights price only, no construction price, phases or effects.");
                if (upgrade.Prerequisites == null || upgrade.Phases == null || upgrade.Effects == null) throw new DefinitionException(context + ": definition lists must not be null.");
                // The prerequisites are materialized once so that the same array is validated and
                // later stored. The upgrade is rebuilt with read-only copies, so later changes to
                // the caller's lists do not reach the result.
                var prerequisites = upgrade.Prerequisites.ToArray();
                foreach (var prerequisite in prerequisites) RequireId(prerequisite, context + " prerequisite");
                // A repeated ID makes the distinct count smaller than the array length. For
                // example, ["a","a"] gives 1 against 2.
                if (prerequisites.Distinct(StringComparer.Ordinal).Count() != prerequisites.Length)
                    throw new DefinitionException(context + ": duplicate prerequisite.");
                var phases = new HashSet<string>(StringComparer.Ordinal);
                var previousPhase = 0;
                foreach (var phase in upgrade.Phases)
                {
                    if (phase == null) throw new DefinitionException(context + ": phase is null.");
                    RequireId(phase.Id, context + " phase");
                    RequireId(phase.WorldStateId, context + " world state");
                    // Thresholds must rise strictly and stay below ConstructionCycles. With 5
                    // cycles, phases at 1, 3, 4 pass, while 1, 1 or a phase at 5 fail. Because
                    // previousPhase starts at 0, a first threshold of 0 or less is rejected. Add
                    // returns false on a repeated phase ID.
                    if (!phases.Add(phase.Id) || phase.AfterSleepCycles <= previousPhase || phase.AfterSleepCycles >= upgrade.ConstructionCycles)
                        throw new DefinitionException(context + ": phases need unique IDs and increasing cycle thresholds before completion.");
                    previousPhase = phase.AfterSleepCycles;
                }
                // The tuple set compares strings ordinally. Effects may share a kind or a target,
                // but not both together.
                var targets = new HashSet<(string Kind, string Target)>();
                foreach (var effect in upgrade.Effects)
                {
                    if (effect == null) throw new DefinitionException(context + ": effect is null.");
                    RequireId(effect.Kind, context + " effect kind");
                    RequireId(effect.TargetId, context + " effect target");
                    RequireId(effect.StateId, context + " effect state");
                    if (!targets.Add((effect.Kind, effect.TargetId)))
                        throw new DefinitionException(context + ": duplicate effect target.");
                }
                upgrades.Add(upgrade.Id, upgrade with
                {
                    Prerequisites = Array.AsReadOnly(prerequisites),
                    Phases = Array.AsReadOnly(upgrade.Phases.ToArray()),
                    Effects = Array.AsReadOnly(upgrade.Effects.ToArray())
                });
            }

            // This check runs only after all of the base's upgrades are collected, because a
            // prerequisite may name an upgrade listed later. Prerequisites resolve only within the
            // same base.
            foreach (var upgrade in upgrades.Values)
                foreach (var prerequisite in upgrade.Prerequisites)
                    if (!upgrades.ContainsKey(prerequisite))
                        throw new DefinitionException(definition.Id + "/" + upgrade.Id + ": missing prerequisite " + prerequisite);

            // visiting holds the IDs on the current search path, and visited holds upgrades
            // already proven acyclic. Reaching an ID still on the path throws, for example when a
            // needs b and b needs a.
            var visited = new HashSet<string>(StringComparer.Ordinal);
            var visiting = new HashSet<string>(StringComparer.Ordinal);
            void Visit(string id)
            {
                if (visited.Contains(id)) return;
                if (!visiting.Add(id)) throw new DefinitionException(definition.Id + ": cyclic prerequisite at " + id);
                // The indexer cannot miss, because the loop above confirmed that every
                // prerequisite exists.
                foreach (var prerequisite in upgrades[id].Prerequisites) Visit(prerequisite);
                visiting.Remove(id);
                visited.Add(id);
            }
            foreach (var id in upgrades.Keys) Visit(id);
            // Duplicate base IDs were rejected earlier, so this Add does not throw.
            result.Add(definition.Id, definition with { Upgrades = Array.AsReadOnly(upgrades.Values.ToArray()) });
        }
        return result;
    }

    internal static void RequireId(string value, string context)
    {
        // Null, empty and whitespace-only values all fail, and context names the offending ID in
        // the message.
        if (string.IsNullOrWhiteSpace(value)) throw new DefinitionException(context + ": ID must not be empty.");
    }
}
