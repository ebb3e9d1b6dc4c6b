/*
 * Adds two rules to a world state that disable the map tree instance and its rustle sound inside a
 * small box around a ground point.
 */
using UnityEngine;
using MapExpansions;
using Object = UnityEngine.Object;

namespace Based.Content.Bungalow;

internal static class MapTrees
{
    public static void Remove(WorldStateDefinition state, string id, float x, float z)
    {
        // The box is 1.6 units square and spans heights -20 to 40; for x 10 and z 5 it runs from
        // (9.2, -20, 4.2) to (10.8, 40, 5.8).
        var area = new Bounds();
        area.SetMinMax(new Vector3(x - 0.8f, -20f, z - 0.8f), new Vector3(x + 0.8f, 40f, z + 0.8f));
        state.Rules.Add(new ObjectRule
        {
            Id = id,
            Name = "InstanceWorldObject",
            Parent = "InstancedMapTrees",
            Side = WorldSide.Shared,
            Effect = ObjectEffect.DisableByConstraint,
            Area = area,
        });
        state.Rules.Add(new ObjectRule
        {
            Id = id + "-trunk",
            Name = "Tree rustle sound",
            Parent = "Tree rustle sounds",
            Side = WorldSide.Shared,
            Effect = ObjectEffect.DisableByConstraint,
            Area = area,
        });
    }
}
