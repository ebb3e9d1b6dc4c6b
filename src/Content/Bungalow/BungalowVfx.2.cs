using System.Collections.Generic;
using System.Linq;
using Based.Content.StorageUnit;
using UnityEngine;

namespace Based.Content.Bungalow;

/// <summary>
/// Site effects while the Bungalow is being built: a fire at the site at night
/// and welding sparks where the welder works.  Checked once a second.
/// </summary>
internal static class BungalowVfx
{
    /// <summary>
    /// The interval is read against unscaled time, so checks still run while game time is slowed or
    /// stopped.
    /// </summary>
    private const float CheckInterval = 1f;

    private const string FireId = "site-fire";
    private const string SparksId = "weld-sparks";

    private static readonly Dictionary<string, GameObject> Live = new Dictionary<string, GameObject>();
    private static float _next;
    private static string _shown = "";

    internal static void Tick(bool constructing)
    {
        if (Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + CheckInterval;
        // The stage is null when the storey state is not applied.
        var stage = MapExpansions.MapExpansionsApi.IsWorldStateApplied("based_bungalow_storey")
            ? MapExpansions.MapExpansionsApi.GetWorldState("based_bungalow_storey") : null;
        var level = BungalowSiteProps.LevelOf(stage);
        bool night = StorageVfx.IsNight(), forced = StorageVfx.Current == StorageVfx.Mode.Force, off = StorageVfx.Current == StorageVfx.Mode.Off;

        var want = new Dictionary<string, (string, Vector3)>();
        // The fire shows for levels 1 to 5 at night, or at any hour when forced.
        if (!off && level >= 1 && level <= 5 && (night || forced))
            want[FireId] = ("Map/Hyland Point/Recyclers/Recycler (10)/Recycler/recycler/Exhaust.001/FX_Fire_01", BungalowSiteProps.FireSpot);
        var weld = BungalowSiteProps.Weld(level);
        bool welder = BungalowCrew.WelderAtSpot;
        // && binds first: sparks show when constructing with the welder at the spot, or whenever
        // forced.
        if (!off && weld.HasValue && (constructing && welder || forced))
            want[SparksId] = ("Map/Hyland Point/ATMs/ATM (3)/FX_Sparks_01", weld.Value.Item2);

        // Keys are copied first because Remove changes the dictionary. An effect also goes when
        // Unity has destroyed it or when its wanted point moves more than 0.1 m.
        foreach (var id in Live.Keys.ToList())
            if (!want.TryGetValue(id, out var source) || Live[id] == null
                || (Live[id].transform.position - source.Item2).sqrMagnitude > 0.01f)
                Remove(id);
        foreach (var (id, (path, point)) in want)
            if (!Live.ContainsKey(id))
            {
                var particles = StorageVfx.Place("Based_BungalowVfx_" + id, path, point, 0f, id == FireId);
                // A failed placement is not stored, so the next tick tries again and warns again.
                if (particles != null) Live[id] = particles;
                else Mod.Warn("Bungalow site effect " + id + " could not be placed; its source is missing.");
            }
        // Sparks are short bursts: rearm when the burst's particles are gone.
        if (Live.TryGetValue(SparksId, out var sparks) && sparks != null && StorageVfx.Particles(sparks) == 0)
            foreach (var particle in sparks.GetComponentsInChildren<ParticleSystem>(true)) particle.Play(true);

        // Log only when the live effects, the stage or the welder change.
        var shown = string.Join(",", Live.Keys.OrderBy(k => k)) + "@" + level
            + (welder ? "+welder" : "");
        // The key holds the sorted effect ids, the level and the welder flag. Other changes, such
        // as night, do not trigger a log line.
        if (shown != _shown)
        {
            _shown = shown;
            Mod.Log("Bungalow site effects: " + (Live.Count == 0 ? "none" : string.Join(", ", Live.Keys)) + " at stage " + (stage ?? "none")
                + (constructing ? ", constructing" : "") + (night ? ", night" : ", day") + (welder ? ", welder at the weld" : ", no welder")
                + ", mode " + StorageVfx.Current + ".");
        }
    }

    /// <summary>Diagnostics: the live effects with their positions and particle counts.</summary>
    internal static string Describe()
        => "live " + (Live.Count == 0 ? "none" : string.Join(", ", Live.Select(p => p.Key + " at "
            + (p.Value == null ? "destroyed" : p.Value.transform.position + " with " + StorageVfx.Particles(p.Value) + " particle(s)"))));

    /// <summary>Makes the next tick check at once rather than after the interval.</summary>
    internal static void Refresh() => _next = 0f;

    /// <summary>Removes every live effect and clears the state.</summary>
    internal static void Reset()
    {
        foreach (var id in Live.Keys.ToList()) Remove(id);
        _next = 0f;
        _shown = "";
    }

    private static void Remove(string id)
    {
        // The key is dropped even when the object is already destroyed.
        if (Live.TryGetValue(id, out var go) && go != null) Object.Destroy(go);
        Live.Remove(id);
        Mod.Log("Bungalow site effect " + id + " removed.");
    }
}
