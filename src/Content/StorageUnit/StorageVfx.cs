/*
 * Keeps up to two cloned particle effects at the storage site in step with the world state, the
 * time of day and the crew: a yard fire and welding sparks. Tick runs at most once per second. It
 * builds the set of wanted effects and removes live ones that are unwanted or misplaced. It then
 * spawns the missing ones, restarts burnt-out sparks and logs when the set changes. Place clones a
 * scene object found through FindInMap, keeps only interval events and audio controllers, and can
 * add a light. Templates are cached per path, and Reset clears everything.
 */
namespace Based.Content.StorageUnit;

using System.Collections.Generic;
using System.Linq;
using Il2CppScheduleOne.Audio;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Tools;
using MapExpansions;
using UnityEngine;

internal static class StorageVfx
{
    /// <summary>
    /// Normal follows the conditions and Off shows nothing. Force skips the night, constructing and
    /// welder checks, but still needs level 1 or a spark spot.
    /// </summary>
    internal enum Mode { Normal, Off, Force }

    internal const string Fire = "Map/Hyland Point/Recyclers/Recycler (10)/Recycler/recycler/Exhaust.001/FX_Fire_01";
    internal const string Sparks = "Map/Hyland Point/ATMs/ATM (3)/FX_Sparks_01";
    private const string FireTemplate = Fire;
    private const string SparksTemplate = Sparks;
    private const float CheckInterval = 1f;
    /// <summary>
    /// The Live key of the fire. Spawn also uses it to choose the fire light.
    /// </summary>
    private const string FireId = "yard-fire";

    internal static Mode Current = Mode.Normal;

    /// <summary>
    /// Placed effects by ID ("yard-fire", "work-sparks"). A key is present only while its clone was
    /// created.
    /// </summary>
    private static readonly Dictionary<string, GameObject> Live = new();
    /// <summary>
    /// Cached by path. A cached object that was destroyed counts as null and is looked up again.
    /// </summary>
    private static readonly Dictionary<string, GameObject> Templates = new();
    private static readonly HashSet<string> Missing = new();
    /// <summary>
    /// The last logged shape. It starts empty, so the first Tick logs.
    /// </summary>
    private static string _shown = "";
    private static float _next;

    internal static void Tick(bool constructing)
    {
        if (Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + CheckInterval;

        string? state = MapExpansionsApi.IsWorldStateApplied("based_storage_upper")
            ? MapExpansionsApi.GetWorldState("based_storage_upper")
            : null;
        int level = StorageWorld.LevelOf(state);
        bool night = IsNight();

        var want = new Dictionary<string, (string Path, Vector3 At, float Yaw)>();

        // The fire needs stage level 1 or more, plus night or Force. Off always suppresses it.
        if (Current != Mode.Off
            && level >= 1
            && (night || Current == Mode.Force))
        {
            want[FireId] = (FireTemplate, StorageWorld.FireSpot, 0f);
        }

        (Vector3 At, float Yaw)? spark = StorageWorld.SparkSpot(level);
        bool welding = StorageCrew.WelderAtSpot;
        // && binds tighter than ||, so the test is (constructing and welder at the spot) or Force,
        // given a spot for this level.
        if (Current != Mode.Off && spark.HasValue && (constructing && welding || Current == Mode.Force))
        {
            want["work-sparks"] = (SparksTemplate, spark.Value.At, spark.Value.Yaw);
        }

        // Keys are copied because Remove changes Live inside the loop. An effect stays only if it
        // is still wanted and within 0.1 m (squared 0.01) of its spot. A spot 0.5 m away gives
        // 0.25, so the effect is removed and respawned at the new spot.
        foreach (string key in Live.Keys.ToList())
        {
            if (want.TryGetValue(key, out var spot)
                && Live[key] != null
                && (Live[key].transform.position - spot.At).sqrMagnitude <= 0.01f)
            {
                continue;
            }
            Remove(key);
        }

        foreach (var (key, spot) in want)
        {
            // If Spawn finds no template, the key stays absent and is tried again on the next
            // check.
            if (!Live.ContainsKey(key)) Spawn(key, spot.Path, spot.At, spot.Yaw);
        }

        // Sparks that have burnt out are started again.
        if (Live.TryGetValue("work-sparks", out GameObject? cutSparks) && cutSparks != null && Particles(cutSparks) == 0)
        {
            foreach (ParticleSystem system in cutSparks.GetComponentsInChildren<ParticleSystem>(true)) system.Play(true);
        }

        // A shape such as "work-sparks,yard-fire@3+welder" holds only the keys, level and welder
        // flag. A change of day or construction that leaves those alone is not logged.
        string shape = string.Join(",", Live.Keys.OrderBy(k => k)) + "@" + level + (welding ? "+welder" : "");
        if (shape != _shown)
        {
            _shown = shape;
            Mod.Log($"Storage site effects: {(Live.Count == 0 ? "none" : string.Join(", ", Live.Keys))} at stage {state ?? "none"}{(constructing ? ", constructing" : "")}{(night ? ", night" : ", day")}{(welding ? ", welder at the cut" : ", no welder")}, mode {Current}.");
        }
    }

    internal static string Describe()
    {
        return "mode " + Current + ", live " +
               (Live.Count == 0
                   ? "none"
                   : string.Join(", ", Live.Select(p => p.Key + " at " + (p.Value == null ? "destroyed" : p.Value.transform.position + " with " + Particles(p.Value) + " particle(s)"))));
    }

    /// <summary>The total particle count of an effect, so the report tells a working fire from an empty clone.</summary>
    internal static int Particles(GameObject effect)
    {
        int count = 0;
        // Includes inactive children, so a clone whose systems have all stopped counts 0.
        foreach (ParticleSystem system in effect.GetComponentsInChildren<ParticleSystem>(true)) count += system.particleCount;
        return count;
    }

    internal static void Refresh() => _next = 0f;

    internal static void Reset()
    {
        // Clears the template cache too, so objects are found afresh in the next scene.
        foreach (string key in Live.Keys.ToList()) Remove(key);
        Templates.Clear();
        Missing.Clear();
        _next = 0f;
        _shown = "";
    }

    internal static bool IsNight()
    {
        // Without a TimeManager it counts as day, so the fire shows only under Force.
        if (!NetworkSingleton<TimeManager>.InstanceExists) return false;
        int now = NetworkSingleton<TimeManager>.Instance.CurrentTime;
        // 2200 and 430 count as night, while 1200 does not.
        return now >= 1800 || now < 600;
    }

    private static void Spawn(string id, string path, Vector3 at, float yaw)
    {
        GameObject? live = Place("Based_StorageVfx_" + id, path, at, yaw, id == FireId);
        if (live != null) Live[id] = live;
    }

    /// <summary>
    /// Clones <paramref name="path"/> from the scene to <paramref name="at"/>, turned by
    /// <paramref name="yaw"/>. Only its interval events and audio controllers are kept;
    /// every other script is removed.
    /// </summary>
    internal static GameObject? Place(string name, string path, Vector3 at, float yaw, bool fireLight)
    {
        GameObject? template = Template(path);
        if (template == null) return null;

        GameObject live = UnityEngine.Object.Instantiate(template);
        live.name = name;
        live.transform.SetParent((Transform?)null, false);
        live.transform.position = at;
        live.transform.rotation = Quaternion.Euler(0f, yaw, 0f) * template.transform.rotation;
        live.transform.localScale = template.transform.lossyScale;

        int kept = 0;
        int cut = 0;
        // TryCast is the Il2Cpp type check. It returns null when the script is not of that type.
        foreach (var script in live.GetComponentsInChildren<MonoBehaviour>(true))
        {
            // The work cycle repeats quickly, every 0.4 to 1.6 seconds.
            RandomIntervalEvent? cycler = script.TryCast<RandomIntervalEvent>();
            if (cycler != null)
            {
                cycler.MinInterval = 0.4f;
                cycler.MaxInterval = 1.6f;
                cycler.ExecuteOnEnable = true;
                kept++;
                continue;
            }
            if (script.TryCast<RandomizedAudioSourceController>() != null)
            {
                kept++;
                continue;
            }
            // Destroy is deferred, so removed scripts disappear at the end of the frame.
            UnityEngine.Object.Destroy(script);
            cut++;
        }

        // The fire gets a warm point light on a child of its own.
        if (fireLight)
        {
            var holder = new GameObject(name + "-light");
            holder.transform.SetParent(live.transform, false);
            // The world position is set after parenting, so the light sits 0.5 m above the spot
            // whatever the clone's rotation.
            holder.transform.position = at + new Vector3(0f, 0.5f, 0f);
            var glow = holder.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = new Color(1f, 0.55f, 0.22f);
            glow.range = 5f;
            glow.intensity = 2.2f;
            glow.shadows = LightShadows.None;
        }

        live.SetActive(true);
        // Play(true) also starts child systems, in case the template's systems were stopped.
        foreach (ParticleSystem system in live.GetComponentsInChildren<ParticleSystem>(true)) system.Play(true);

        int renderers = live.GetComponentsInChildren<Renderer>(true).Length;
        Mod.Log($"Site effect {name} placed at {at} from {path}: {renderers} renderer(s), {kept} script(s) kept, {cut} removed.");
        return live;
    }

    private static void Remove(string id)
    {
        // The key is removed even when its object was already destroyed.
        if (Live.TryGetValue(id, out GameObject? gameObject) && gameObject != null)
        {
            UnityEngine.Object.Destroy(gameObject);
        }
        Live.Remove(id);
        Mod.Log("Storage site effect " + id + " removed.");
    }

    private static GameObject? Template(string path)
    {
        if (Templates.TryGetValue(path, out GameObject? cached) && cached != null) return cached;

        GameObject? template = FindInMap(path);
        if (template == null)
        {
            // HashSet.Add returns false for a path already recorded, so each missing path warns
            // once until it is found again or Reset runs.
            if (Missing.Add(path)) Mod.Warn("Storage site effect skipped: the source " + path + " is not in the scene or not active.");
            return null;
        }

        Missing.Remove(path);
        Templates[path] = template;
        return template;
    }

    /// <summary>
    /// Finds the root object by its name, then the rest of the path below it.
    /// </summary>
    internal static GameObject? FindInMap(string path)
    {
        // GameObject.Find with a leading "/" looks only at active root objects. Transform.Find
        // then also reaches inactive children, so only the root must be active.
        int slash = path.IndexOf('/');
        // A path without a slash is a plain name search over active objects.
        if (slash < 0) return GameObject.Find(path);
        var root = GameObject.Find("/" + path[..slash]);
        var below = root == null ? null : root.transform.Find(path[(slash + 1)..]);
        return below == null ? null : below.gameObject;
    }
}
