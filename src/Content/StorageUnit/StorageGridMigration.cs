using System.Security.Cryptography;
using System.Text;
using Based.Core;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Persistence.Loaders;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Tiles;
using UnityEngine;

namespace Based.Content.StorageUnit;

/// <summary>Moves saved items of the removed loft and south floor grids onto the upper floor's grid while a save loads,
/// and checks that the upper floor's grid sits at its expected index on the property.</summary>
internal static class StorageGridMigration
{
    // The stable guid of an expansion grid: the MD5 of the path the grid is keyed by.
    private static Guid StableGridGuid(string extensionId) =>
        new(MD5.HashData(Encoding.UTF8.GetBytes("mapexpansions/based_storage_upper/grid/" + extensionId)));

    /// <summary>The upper floor's grid: the east floor's stable guid.</summary>
    internal static readonly Guid UpperGrid = StableGridGuid("storage-east-floor");

    // Each removed floor's grid: stable guid → name and the tile shift onto the upper floor's grid.
    private static readonly Dictionary<Guid, GridMove.OldGrid> OldGrids = new()
    {
        [StableGridGuid("storage-loft-floor")] = new("loft", 11f, 0f),
        [StableGridGuid("storage-south-floor")] = new("south room", 0f, 20f),
    };

    // A property's objects load before its world-state expansions are ensured and so before their grids exist:
    // GridItemLoader.LoadAndCreate finds no grid by the saved guid and destroys the item.
    [HarmonyPatch(typeof(PropertyLoader), nameof(PropertyLoader.Load), typeof(PropertyData), typeof(string))]
    private static class BeforeStorageObjects
    {
        /// <summary>
        /// Rewrites the saved JSON in place before the loader reads it. Only the Storage Unit's
        /// entries are touched, and null entries are skipped.
        /// </summary>
        private static void Prefix(PropertyData propertyData)
        {
            if (propertyData == null || propertyData.PropertyCode != "storageunit") return;
            var saved = propertyData.Objects;
            if (saved == null) { Mod.Log("Storage Unit: the save holds no object list for the property; no grid item to move."); return; }
            int moved = 0, failed = 0;
            for (int i = 0; i < saved.Length; i++)
            {
                var entry = saved[i];
                if (entry == null) continue;
                try
                {
                    // A null edit means the item names no old grid, so the entry stays as saved.
                    var edit = GridMove.Rewrite(entry.BaseData, UpperGrid, OldGrids);
                    if (edit == null) continue;
                    entry.BaseData = edit.Json;
                    ++moved;
                    Mod.Log($"Storage Unit: grid item {edit.ItemGuid} ({entry.DataType}) moved from the {edit.OldGridName}'s old grid tile ({edit.FromX}, {edit.FromY}) onto the upper floor's grid tile ({edit.ToX}, {edit.ToY}).");
                }
                catch (Exception ex)
                {
                    // A failed entry is counted and left unchanged, so one bad object does not
                    // stop the rest from loading.
                    ++failed;
                    Mod.Error($"Storage Unit: saved object {i} ({entry.DataType}) could not be checked for an old grid, so it loads as saved: {ex}");
                }
            }
            Mod.Log($"Storage Unit: {saved.Length} saved objects checked before loading, {moved} moved onto the upper floor's grid, {failed} failed.");
        }
    }

    // Items that still name an old grid are moved onto the upper floor's grid just before the loader looks the grid up.
    [HarmonyPatch(typeof(GridItemLoader), nameof(GridItemLoader.LoadAndCreate), typeof(GridItemData))]
    private static class BeforeGridLookup
    {
        /// <summary>
        /// Second pass for items the JSON rewrite missed. The tile shift is added to the origin: a
        /// loft item at (3, 4) lands on (14, 4), and a south-room item at (3, 4) lands on (3, 24).
        /// </summary>
        private static void Prefix(GridItemData data)
        {
            // Items with an unparsable grid guid, or a grid that is not an old one, load
            // unchanged.
            if (data == null || !Guid.TryParse(data.GridGUID, out var grid) || !OldGrids.TryGetValue(grid, out var old)) return;
            try
            {
                var from = data.OriginCoordinate;
                var to = from + new Vector2(old.ShiftX, old.ShiftY);
                data.GridGUID = UpperGrid.ToString();
                data.OriginCoordinate = to;
                Mod.Log($"Storage Unit: grid item {data.GUID} moved from the {old.Name}'s old grid tile {from} onto the upper floor's grid tile {to} at the grid lookup.");
            }
            catch (Exception ex)
            {
                Mod.Error($"Storage Unit: grid item {data.GUID} on the {old.Name}'s old grid could not be moved onto the upper floor's grid, so it does not load: {ex}");
            }
        }
    }

    /// <summary>Once the third or a later state of the upper floor's expansion is applied, checks that the property's
    /// second grid is the upper floor's grid and logs the result.</summary>
    internal static void CheckUpperGridIndex(string expansion, string state)
    {
        if (expansion != "based_storage_upper") return;
        // This is the 1-based position in StorageWorld.States. A state not in the list gives
        // IndexOf -1 and order 0, and is skipped.
        int order = Array.IndexOf(StorageWorld.States, state) + 1;
        if (order < 3) return;
        Property? property = null;
        // The first Storage Unit property found is the one checked.
        foreach (Property candidate in Property.Properties)
        {
            if (candidate != null && candidate.PropertyCode == "storageunit") { property = candidate; break; }
        }
        if (property == null) { Mod.Error($"Storage Unit: state '{state}' applied, but the property is not in the scene; the upper grid is not checked."); return; }
        Il2CppSystem.Collections.Generic.List<Grid>? grids = property.Grids;
        // Fewer than two grids reads as "none", which fails the parse below and logs the mismatch.
        Grid? grid = grids != null && grids.Count > 1 ? grids[1] : null;
        string guid = grid == null ? "none" : grid.GUID.ToString();
        if (Guid.TryParse(guid, out var parsed) && parsed == UpperGrid)
            Mod.Log($"Storage Unit: state '{state}': the upper floor's grid is grid {1} of the property, GUID {UpperGrid}.");
        else
            Mod.Error($"Storage Unit: state '{state}': grid {1} of the property is {guid}, not the upper floor's grid {UpperGrid}; the rooms' tiles lie on the wrong grid.");
    }
}
