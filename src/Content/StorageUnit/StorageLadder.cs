/*
 * Keeps one clone of a ladder from the map beside the storage unit while the "based_storage_upper"
 * world state is at level FromLevel or higher, and removes it otherwise. Tick is meant to be
 * called over and over, but it checks at most once per second of unscaled time. Refresh makes the
 * next Tick check at once, and Reset destroys the clone and clears the flags. Place clones the
 * template, lowers its yellow part, strips its off-mesh links and clears the Ladder script's
 * links. It keeps the clone only if that script is present. Describe reports the clone's position,
 * trigger bounds and climb height.
 */
namespace Based.Content.StorageUnit;

using Il2CppScheduleOne.Map;
using MapExpansions;
using UnityEngine;
using UnityEngine.AI;

internal static class StorageLadder
{
    /// <summary>
    /// Resolved by StorageVfx.FindInMap: the root object "Map" first, then the rest of the path
    /// below it.
    /// </summary>
    private const string Template = "Map/Hyland Point/Region_Westville/ChemicalPlant/Functional Ladder";
    /// <summary>
    /// Degrees about world up, applied on top of the template's own rotation in Place.
    /// </summary>
    internal const float Yaw = 90f;
    internal const float BackX = -2.25f;
    internal const float SouthRail = 100.18f;
    internal const float NorthRail = 100.74f;
    private const string Visual = "ladder_a";
    /// <summary>
    /// StorageWorld.LevelOf of the world state must reach this value for the ladder to exist.
    /// </summary>
    internal const int FromLevel = 6;
    private const float CheckInterval = 1f;

    internal static readonly Vector3 Origin = new(-2.49f, 0.1f, 100.74f);

    /// <summary>
    /// The only placed clone. Unity's == treats a destroyed object as null, so if the scene
    /// destroys it, the next check places a new one.
    /// </summary>
    private static GameObject? _live;
    /// <summary>
    /// Limits the missing-template warning to one until the template is found again or Reset runs.
    /// </summary>
    private static bool _missingReported;
    private static float _next;
    internal static GameObject? Live => _live;

    internal static void Tick()
    {
        // Unscaled time keeps the checks going while the game's time scale is zero. A check at
        // 12.3 s sets the next one to 13.3 s.
        if (Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + CheckInterval;

        // When the state is not applied, LevelOf receives null.
        string? state = MapExpansionsApi.IsWorldStateApplied("based_storage_upper")
            ? MapExpansionsApi.GetWorldState("based_storage_upper")
            : null;
        bool wanted = StorageWorld.LevelOf(state) >= FromLevel;

        // Acts only on a change: it places when the ladder is wanted and missing, and removes when
        // it is unwanted and present.
        if (wanted && _live == null)
        {
            Place(state);
        }
        else if (!wanted && _live != null)
        {
            Remove($"stage {state ?? "none"}");
        }
    }

    internal static string Describe()
    {
        if (_live == null) return "no ladder";

        Ladder? ladder = _live.GetComponent<Ladder>();
        BoxCollider? trigger = _live.GetComponent<BoxCollider>();
        return $"ladder at {_live.transform.position}, trigger {(trigger == null ? "missing" : $"{trigger.bounds.min}..{trigger.bounds.max}")}, climb height {(ladder == null ? "no Ladder script" : ladder.LadderSize.y.ToString("F2"))}.";
    }

    /// <summary>
    /// Setting the time to zero makes the next Tick pass the throttle at once.
    /// </summary>
    internal static void Refresh() => _next = 0f;

    internal static void Reset()
    {
        if (_live != null) Remove("the game returned to the menu");
        _live = null;
        // Cleared so a missing template is warned about again in the next session.
        _missingReported = false;
        _next = 0f;
    }

    private static void Place(string? state)
    {
        GameObject? template = StorageVfx.FindInMap(Template);
        if (template == null)
        {
            if (!_missingReported) Mod.Warn("Storage ladder skipped: the template " + Template + " is not in the scene.");
            _missingReported = true;
            return;
        }
        // Cleared so a later disappearance of the template is reported again.
        _missingReported = false;

        GameObject ladder = UnityEngine.Object.Instantiate(template);
        ladder.name = "Based_StorageLadder";
        ladder.transform.SetParent((Transform?)null, false);
        // Euler(0, 90, 0) multiplied on the left turns the template's orientation 90° about world
        // Y.
        ladder.transform.SetPositionAndRotation(Origin, Quaternion.Euler(0f, Yaw, 0f) * template.transform.rotation);
        // The clone has no parent, so the template's world scale is copied into its local scale.
        ladder.transform.localScale = template.transform.lossyScale;
        string lowered = LowerToFloor(ladder);

        // The clone's off-mesh links are removed so no one is routed onto the ladder.
        int linksRemoved = 0;
        foreach (var link in ladder.GetComponentsInChildren<OffMeshLink>(true))
        {
            UnityEngine.Object.Destroy(link);
            linksRemoved++;
        }

        // Without a Ladder script, the clone is destroyed and _live stays null, so the next check
        // tries again.
        Ladder? script = ladder.GetComponent<Ladder>();
        if (script == null)
        {
            UnityEngine.Object.Destroy(ladder);
            Mod.Error("Storage ladder not placed: the clone of " + Template + " has no Ladder script.");
            return;
        }
        // Instantiate keeps references to objects outside the clone, so these would still point at
        // the original ladder's link and manhole cover.
        script.OffMeshLink = null;
        script.LinkedManholeCover = null;
        // Activated in case the template itself was inactive.
        ladder.SetActive(true);
        _live = ladder;
        Mod.Log($"Storage ladder placed at {Origin} for stage {state}: {linksRemoved} off-mesh link(s) removed, " +
                $"{ladder.GetComponentsInChildren<Renderer>(true).Length} renderer(s), {lowered}. {Describe()}");
    }

    /// <summary>
    /// Lowers the yellow ladder part so its top meets the walkway floor at 3.25 m.
    /// </summary>
    private static string LowerToFloor(GameObject clone)
    {
        // Transform.Find looks only at direct children named "ladder_a".
        Transform? part = clone.transform.Find(Visual);
        Renderer? parts = part != null ? part.GetComponentInChildren<Renderer>(true) : null;
        if (parts == null)
        {
            Mod.Warn("Storage ladder: the clone has no ladder_a renderer; its top stays 0.27 m over the walkway floor.");
            return "top not lowered";
        }

        // A renderer top at 3.52 gives a dip of 0.27. The part then moves down 0.27 so its top
        // sits at 3.25.
        float dip = parts.bounds.max.y - 3.25f;
        // Only a downward shift of 0 to 1 m is applied. A top below the floor, or more than 1 m
        // above it, is left alone.
        if (dip < 0f || dip > 1f)
        {
            Mod.Warn($"Storage ladder: the yellow ladder's top is {dip:F2} m from the walkway floor; it is left as cloned.");
            return "top not lowered";
        }

        // Here part is non-null, because parts was only found through it.
        part!.position -= new Vector3(0f, dip, 0f);
        return $"yellow ladder lowered {dip:F2} m to top {parts.bounds.max.y:F2}";
    }

    private static void Remove(string why)
    {
        // Destroy takes effect at the end of the frame, but _live is cleared at once so Describe
        // and Tick see no ladder.
        if (_live != null) UnityEngine.Object.Destroy(_live);
        _live = null;
        Mod.Log("Storage ladder removed: " + why + ".");
    }
}
