/*
 * Adds wall lamps and point lights to the motel cellar once its upgrade is complete, and adjusts
 * lighting and render settings around the camera. Tick runs every frame: it advances any flicker,
 * then once a second builds, shows or hides the lamp root and sweeps nearby renderers onto a fixed
 * underground light. LateTick blends the scene's ambient colours towards the cellar's by camera
 * height, and switches anisotropic filtering and camera dithering on while the camera is inside.
 * Reset clears the shared static state so the next Tick starts over.
 */
using System;
using System.Collections.Generic;
using Based.Core;
using Based.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Based.Content.MotelRoom;

/// <summary>
/// Wall lamps in the motel cellar, shown once the cellar upgrade is complete, together with the cellar's own darker ambient light
/// while the camera is inside it.
/// </summary>
internal static class MotelCellarLights
{
    private const string Name = "Based_MotelCellarLights";
    private const string Group = "cellar";

    /// <summary>
    /// Warm bulb tint, used both for the lights and, at 55%, for the unlit bulb glass.
    /// </summary>
    private static readonly Color Bulb = new Color(1f, 0.78f, 0.5f);
    /// <summary>
    /// True while LateTick has written cellar ambient into RenderSettings, so the weather's colours
    /// in _sky, _equator and _ground must be put back on leaving.
    /// </summary>
    private static bool _dark;
    private static Color _sky, _equator, _ground;
    private static Color _wroteSky; // what this class wrote back, to notice the weather having changed underneath it

    /// <summary>
    /// The cellar rooms themselves, spanning x -73.95 to -68.05, y -2.45 to 0.45 and z 75.9 to
    /// 86.5; renderers and props count as the cellar's only when their centre falls in here.
    /// </summary>
    private static readonly Bounds Inside = new Bounds(new Vector3(-71f, -1f, 81.2f), new Vector3(5.9f, 2.9f, 10.6f));
    /// <summary>
    /// A taller box reaching up to y 3.7 above the stair, used for the ambient blend and the
    /// filtering switch.
    /// </summary>
    private static readonly Bounds Near = new Bounds(new Vector3(-71f, 0.6f, 81.2f), new Vector3(7f, 6.2f, 12f));
    private static int _ownAmbient = -1; // renderers counted inside the cellar at the last sweep; -1 not measured yet

    /// <summary>
    /// Inside grown by 30 m on each horizontal side and 15 m up and down; outside it, prop sweeps
    /// stop.
    /// </summary>
    private static readonly Bounds Approach = new Bounds(Inside.center, Inside.size + new Vector3(60f, 30f, 60f));
    private static bool _near;
    private static float _nextProbeSweep;
    private const float CheckInterval = 1f;
    /// <summary>
    /// Buildable items already handled in the current OwnPlaced pass, keyed by instance id.
    /// </summary>
    private static readonly HashSet<int> SeenItems = new HashSet<int>();
    /// <summary>
    /// Last time each log line was written and how often it was held back since, for LogBlend.
    /// </summary>
    private static readonly Dictionary<string, (float At, int Suppressed)> BlendLogs = new Dictionary<string, (float At, int Suppressed)>();
    /// <summary>
    /// Fraction of the weather's ambient kept in the cellar; also used as the 0.12 m distance a
    /// bare bulb stands off its wall.
    /// </summary>
    private const float CellarAmbient = 0.12f;

    /// <summary>
    /// Floors under the blended ambient, so a dark sky cannot make walls and ceilings go black.
    /// </summary>
    private static readonly Color MinWalls = new Color(0.17f, 0.16f, 0.14f);
    private static readonly Color MinCeilings = new Color(0.42f, 0.39f, 0.34f);

    /// <summary>
    /// Built once, lazily, by BuildUnderground; null until then.
    /// </summary>
    private static SphericalHarmonicsL2? _underground, _undergroundTimber;
    /// <summary>
    /// Once set, every later renderer falls back to the flat scene ambient and no rebuild is tried.
    /// </summary>
    private static bool _undergroundFailed;
    /// <summary>
    /// Timber's flat ambient is the walls' level times this: (0.05, 0.043, 0.033) becomes (0.12,
    /// 0.1032, 0.0792).
    /// </summary>
    private const float TimberSide = 2.4f;
    private static readonly Color AmbientWalls = new Color(0.05f, 0.043f, 0.033f);
    private static readonly Color AmbientCeilings = new Color(0.18f, 0.155f, 0.115f);

    /// <summary>
    /// Camera heights where the blend starts (share 0) and where it is full (share 1).
    /// </summary>
    private const float BlendTop = 1.4f;
    private const float BlendBottom = -0.6f;
    private static float _blend;

    /// <summary>
    /// Zero when the lamps are not built or hidden, so the ambient is only darkened after the
    /// upgrade is complete.
    /// </summary>
    private static float CellarShare()
    {
        if (_root == null || !_root.activeSelf || !PlayerSingleton<PlayerCamera>.InstanceExists)
            return 0f;
        return ShareAt(PlayerSingleton<PlayerCamera>.Instance.transform.position);
    }

    // The cellar's own share of the light at this point: zero outside the cellar's bounds, rising as the point goes down the stair.
    internal static float ShareAt(Vector3 at)
    {
        if (!Near.Contains(at))
            return 0f;
        // InverseLerp runs from top to bottom, so lower means more: y 1.4 gives 0, y 0.4 gives 0.5
        // (SmoothStep keeps 0.5), y -0.6 or below gives 1.
        return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(BlendTop, BlendBottom, at.y));
    }

    /// <summary>
    /// Writes a line at most once per 5 s of unscaled time, and the next one written reports how
    /// many were dropped.
    /// </summary>
    private static void LogBlend(string line)
    {
        BlendLogs.TryGetValue(line, out var last);
        // An unseen line reads as (0, 0) and is always logged.
        if (last.At > 0f && Time.unscaledTime - last.At < 5f)
        {
            BlendLogs[line] = (last.At, last.Suppressed + 1);
            return;
        }
        Mod.Log(line + (last.Suppressed > 0 ? " (" + last.Suppressed + " more times in the 5 s before, not logged)" : ""));
        BlendLogs[line] = (Time.unscaledTime, 0);
    }

    /// <summary>
    /// Runs after the game's own lighting updates each frame, so its ambient changes are laid over
    /// whatever the weather set.
    /// </summary>
    internal static void LateTick()
    {
        float share = CellarShare();
        if (share > 0f)
        {
            // The weather's colours are recaptured on entry, and again whenever the sky no longer
            // matches what this method wrote, meaning the game changed it meanwhile; otherwise the
            // last captured base is kept so the blend does not compound on itself.
            if (!_dark || RenderSettings.ambientSkyColor != _wroteSky)
            {
                _sky = RenderSettings.ambientSkyColor;
                _equator = RenderSettings.ambientEquatorColor;
                _ground = RenderSettings.ambientGroundColor;
            }
            // Example: sky (0.5, 0.6, 0.8) becomes (0.06, 0.072, 0.096); an equator of 0.4 grey
            // gives 0.048, so MinWalls wins for the walls.
            var sky = _sky * CellarAmbient;
            var walls = Max(_equator * CellarAmbient, MinWalls);
            var ceilings = Max(Color.Lerp(_ground, _sky, 0.7f) * CellarAmbient, MinCeilings);
            // With share 0.5 that sky ends at (0.28, 0.336, 0.448); _wroteSky keeps it for the
            // change check above.
            RenderSettings.ambientSkyColor = _wroteSky = Color.Lerp(_sky, sky, share);
            RenderSettings.ambientEquatorColor = Color.Lerp(_equator, walls, share);
            RenderSettings.ambientGroundColor = Color.Lerp(_ground, ceilings, share);
            if (!_dark && share < 1f)
                LogBlend("Motel cellar: ambient light fading towards " + (CellarAmbient * 100f).ToString("0") + "% as the camera goes down the stair.");
            if (share >= 1f && _blend < 1f)
                LogBlend("Motel cellar: ambient light at the cellar's " + (CellarAmbient * 100f).ToString("0") + "%.");
            _dark = true;
        }
        else if (_dark)
        {
            // Leaving puts the captured weather colours back exactly, not a blended value.
            RenderSettings.ambientSkyColor = _sky;
            RenderSettings.ambientEquatorColor = _equator;
            RenderSettings.ambientGroundColor = _ground;
            _dark = false;
            LogBlend("Motel cellar: ambient light back to the weather's.");
        }
        _blend = share;

        // Filtering uses the same Near box but no height, so it is on anywhere in the box, even
        // where the share is still zero.
        bool inside = _root != null && _root.activeSelf && PlayerSingleton<PlayerCamera>.InstanceExists
            && Near.Contains(PlayerSingleton<PlayerCamera>.Instance.transform.position);
        if (inside && !_filtering)
        {
            EnterFiltering();
            return;
        }
        if (!inside)
            LeaveFiltering();
    }

    /// <summary>
    /// Per-channel maximum with alpha forced to 1.
    /// </summary>
    private static Color Max(Color a, Color b) =>
        new Color(Mathf.Max(a.r, b.r), Mathf.Max(a.g, b.g), Mathf.Max(a.b, b.b), 1f);

    /// <summary>
    /// Switches any renderer the game has placed inside the motel cellar over to the cellar's own ambient.
    /// </summary>
    private static void SweepNear()
    {
        // Called from Tick once _nextProbeSweep has passed: rechecks every 1 s while far away,
        // every 10 s once near.
        if (!(PlayerSingleton<PlayerCamera>.InstanceExists && Approach.Contains(PlayerSingleton<PlayerCamera>.Instance.transform.position)))
        {
            if (_near)
                Mod.Log("Motel cellar: camera left the cellar's surroundings; prop sweeps paused.");
            _near = false;
            _nextProbeSweep = Time.unscaledTime + CheckInterval;
            return;
        }
        // On each arrival near the cellar, or before any measurement, a full scene scan runs
        // instead of the cheaper placed-prop pass.
        if (!_near || _ownAmbient < 0)
        {
            _near = true;
            OwnAmbient();
            return;
        }
        _nextProbeSweep = Time.unscaledTime + 10f;
        OwnPlaced();
    }

    // The items placed in the cellar, put under the cellar's own ambient by the items themselves rather than by their renderers.
    private static void OwnPlaced()
    {
        int done = 0;
        SeenItems.Clear();
        // All layers and trigger colliders too, so any prop with some collider in the rooms is
        // found.
        foreach (var c in Physics.OverlapBox(Inside.center, Inside.extents, Quaternion.identity, ~0, QueryTriggerInteraction.Collide))
        {
            if (c == null) continue;
            var item = c.GetComponentInParent<BuildableItem>();
            if (item == null || !SeenItems.Add(item.GetInstanceID())) continue; // a prop has more than one collider
            foreach (var r in item.GetComponentsInChildren<MeshRenderer>(true))
                if (r != null && Inside.Contains(r.bounds.center) && Own(r))
                    done++;
        }
        if (done > 0)
            Mod.Log("Motel cellar: " + done + " renderer(s) of " + SeenItems.Count + " placed prop(s) switched to the cellar's ambient.");
    }

    /// <summary>
    /// Scans every active MeshRenderer in the scene, keeps those centred in the cellar rooms, adds
    /// the liner's own renderers, and records how many it looked at.
    /// </summary>
    private static void OwnAmbient()
    {
        _nextProbeSweep = Time.unscaledTime + 10f;
        int done = 0, looked = 0;
        foreach (var r in UnityEngine.Object.FindObjectsOfType<MeshRenderer>())
        {
            if (r == null) continue;
            if (!Inside.Contains(r.bounds.center)) continue; // only the cellar's own rooms
            looked++;
            if (Own(r))
                done++;
        }
        done += MotelCellarLiner.OwnAmbient();
        // Logs on the first scan even if nothing changed, later only when something did.
        if (done > 0 || _ownAmbient < 0)
            Mod.Log("Motel cellar: " + done + " renderers switched from the world's light probes to the cellar's ambient (" + looked + " in the cellar, " + (_undergroundFailed ? "flat scene ambient" : "fixed underground light") + ").");
        _ownAmbient = looked;
    }

    /// <summary>
    /// Puts the renderer under the cellar's own ambient light through a custom light probe block, or under the scene's flat ambient
    /// when the underground light could not be built. Idempotent: one already switched over is passed by.
    /// </summary>
    internal static bool Own(Renderer r)
    {
        const LightProbeUsage forced = LightProbeUsage.CustomProvided;
        // Already switched renderers are passed by, as are ones already set to Off after the
        // underground light failed, so repeated sweeps count nothing twice.
        if (r.lightProbeUsage == forced || (_undergroundFailed && r.lightProbeUsage == LightProbeUsage.Off))
            return false;
        // The underground light is built on the first renderer needing it; a failed build is
        // remembered and not retried.
        if (!_underground.HasValue && !_undergroundFailed)
            _undergroundFailed = !BuildUnderground();
        if (_undergroundFailed)
        {
            r.lightProbeUsage = LightProbeUsage.Off;
            return true;
        }
        try
        {
            // Timber, as the liner judges it, gets the brighter-sided harmonics; everything else
            // the plain ones.
            var sh = MotelCellarLiner.IsTimber(r) ? _undergroundTimber!.Value : _underground!.Value;
            // The renderer's existing block is read first so other per-renderer properties
            // survive.
            var block = new MaterialPropertyBlock();
            r.GetPropertyBlock(block);
            block.CopySHCoefficientArraysFrom(new Il2CppStructArray<SphericalHarmonicsL2>(new[] { sh }));
            r.SetPropertyBlock(block);
            r.lightProbeUsage = forced;
        }
        catch (Exception ex)
        {
            Mod.Error("Motel cellar: the underground light could not be set on " + r.name + "; the cellar takes the scene's ambient: " + ex.Message);
            // One failure switches this renderer and all later ones to the flat scene ambient;
            // earlier renderers keep their custom block.
            _undergroundFailed = true;
            r.lightProbeUsage = LightProbeUsage.Off;
        }
        return true;
    }

    // The underground's own ambient light: the walls' level everywhere, plus a directional part that lifts it to the ceilings' level.
    private static bool BuildUnderground()
    {
        // Builds two probes: walls' level everywhere plus a lift towards the ceilings, and the
        // same with timber's brighter base.
        try
        {
            // Test directions: down-facing normals (ceilings), up-facing (floors) and a sideways
            // wall.
            var dirs = new Il2CppStructArray<Vector3>(new[] { Vector3.down, Vector3.up, Vector3.right });
            var cols = new Il2CppStructArray<Color>(3);
            var probe = default(SphericalHarmonicsL2);
            probe.AddDirectionalLight(Vector3.up, Color.white, 1f);
            probe.Evaluate(dirs, cols);
            // A unit white light along up is evaluated both ways; whichever normal lights up, the
            // direction is chosen so that down-facing normals, the ceilings, receive the
            // directional part, whatever sign convention the harmonics use.
            var down = cols[0].r > cols[1].r ? Vector3.up : Vector3.down;
            // Peak response of a unit light; dividing by it makes the ceilings get exactly the
            // added colour.
            var towards = Mathf.Max(cols[0].r, cols[1].r);
            if (towards < 0.0001f)
            {
                Mod.Warn("Motel cellar: the harmonics gave no light for a test light (" + cols[0].r + ", " + cols[1].r + "); the cellar takes the scene's ambient.");
                return false;
            }
            var sh = default(SphericalHarmonicsL2);
            sh.AddAmbientLight(AmbientWalls);
            // Adds (0.13, 0.112, 0.082) at the ceilings, lifting them from the walls' (0.05,
            // 0.043, 0.033) to AmbientCeilings.
            sh.AddDirectionalLight(down, (AmbientCeilings - AmbientWalls) * (1f / towards), 1f);
            sh.Evaluate(dirs, cols);
            _underground = sh;
            Mod.Log("Motel cellar: underground light built: ceilings " + Rgb(cols[0]) + ", floors " + Rgb(cols[1]) + ", walls " + Rgb(cols[2]) + ".");
            var timber = AmbientWalls * TimberSide;
            var side = default(SphericalHarmonicsL2);
            side.AddAmbientLight(timber);
            // For timber the lift is smaller, (0.06, 0.0518, 0.0358), as its base is already
            // higher.
            side.AddDirectionalLight(down, (AmbientCeilings - timber) * (1f / towards), 1f);
            side.Evaluate(dirs, cols);
            _undergroundTimber = side;
            Mod.Log("Motel cellar: underground light for timber built: undersides " + Rgb(cols[0]) + ", tops " + Rgb(cols[1]) + ", sides " + Rgb(cols[2]) + ".");
            return true;
        }
        catch (Exception ex)
        {
            Mod.Error("Motel cellar: the underground light could not be built; the cellar takes the scene's ambient: " + ex);
            return false;
        }
    }

    private static string Rgb(Color c) => "(" + c.r.ToString("0.000") + ", " + c.g.ToString("0.000") + ", " + c.b.ToString("0.000") + ")";

    /// <summary>
    /// Makes the cellar lights stutter for a few seconds.
    /// </summary>
    internal static void Flicker(float seconds)
    {
        if (Lights.Count == 0)
        {
            Mod.Warn("Motel cellar lights cannot flicker: no bulbs are built.");
            return;
        }
        // Uses scaled time, so a paused game holds the flicker; _nextFlicker at 0 makes the first
        // stutter immediate.
        _flickerUntil = Time.time + seconds;
        _nextFlicker = 0f;
    }

    /// <summary>
    /// Order matters: the flicker runs every frame, the rest only once per CheckInterval of
    /// unscaled time.
    /// </summary>
    internal static void Tick()
    {
        if (_flickerUntil > 0f)
            Stutter();
        if (Time.unscaledTime < _next)
            return;
        _next = Time.unscaledTime + CheckInterval;

        // The lamps exist only while this upgrade's stage is Complete; any other stage hides them.
        bool want = Mod.Engine.GetUpgrade("donna.motelroom", "donna.motel-cellar").Stage == UpgradeStage.Complete;
        if (_shown != want)
        {
            Mod.Log("Motel cellar lights " + (want ? "on" : "off") + ".");
            _shown = want;
        }

        if (!want)
        {
            if (_root != null && _root.activeSelf)
                _root.SetActive(false);
            return;
        }

        // Once built, the root is only toggled, never rebuilt; sweeps run only while it is shown.
        if (_root != null)
        {
            if (!_root.activeSelf)
                _root.SetActive(true);
            if (Time.unscaledTime >= _nextProbeSweep)
                SweepNear();
            return;
        }
        // A failed build stays failed until Reset, so a missing shader is not retried every
        // second.
        if (_buildFailed)
            return;
        _root = Build();
        if (_root == null)
            _buildFailed = true;
    }

    /// <summary>
    /// _filtering is set first, so LeaveFiltering restores whatever this manages to change even if
    /// the dithering step throws.
    /// </summary>
    private static void EnterFiltering()
    {
        _filtering = true;

        // Filtering is only raised from Disable; the game's value is saved only then, so
        // LeaveFiltering touches nothing it did not change.
        if (QualitySettings.anisotropicFiltering == AnisotropicFiltering.Disable)
        {
            _gameFiltering = QualitySettings.anisotropicFiltering;
            QualitySettings.anisotropicFiltering = AnisotropicFiltering.Enable;
            Mod.Log("Motel cellar: anisotropic filtering on for the cellar's textures while the camera is inside (the game's setting is Disable).");
        }
        else
            Mod.Log("Motel cellar: anisotropic filtering left as the game has it (" + QualitySettings.anisotropicFiltering + ").");
        try
        {
            var cam = PlayerSingleton<PlayerCamera>.Instance.Camera;
            var data = cam != null ? cam.GetComponent<UniversalAdditionalCameraData>() : null;
            if (data == null)
            {
                Mod.Warn("Motel cellar: the player camera has no URP camera data; no dithering against the lamp pools' banding.");
                return;
            }
            if (data.dithering)
            {
                Mod.Log("Motel cellar: the player camera dithers already.");
                return;
            }
            // The camera is remembered only when this turned dithering on, so a camera that
            // already dithered is left alone on leaving.
            _ditherCamera = data;
            _gameDithering = false; // known to be off here, as the check above just read it
            data.dithering = true;
            Mod.Log("Motel cellar: camera dithering on while the camera is inside.");
        }
        catch (Exception ex)
        {
            Mod.Error("Motel cellar: camera dithering could not be switched on: " + ex.Message);
        }
    }

    /// <summary>
    /// Undoes EnterFiltering; a no-op when it is not active.
    /// </summary>
    private static void LeaveFiltering()
    {
        if (!_filtering)
            return;
        _filtering = false;
        if (_gameFiltering.HasValue)
        {
            QualitySettings.anisotropicFiltering = _gameFiltering.Value;
            _gameFiltering = null;
            Mod.Log("Motel cellar: anisotropic filtering back to the game's setting.");
        }
        if (_ditherCamera != null)
        {
            try
            {
                _ditherCamera.dithering = _gameDithering;
                Mod.Log("Motel cellar: camera dithering back to the game's setting.");
            }
            catch (Exception ex)
            {
                Mod.Warn("Motel cellar: camera dithering not restored, the camera is gone: " + ex.Message);
            }
            _ditherCamera = null;
        }
    }

    private static GameObject? Build()
    {
        // Lamps cannot be built without this shader; the null return marks the build failed in
        // Tick.
        var shader = Shader.Find("Universal Render Pipeline/Unlit");
        if (shader == null)
        {
            Mod.Warn("Motel cellar lights skipped: the URP Unlit shader is not loaded.");
            return null;
        }
        var glass = new Material(shader) { name = "Based_CellarBulb" };
        // Bulb × 0.55 gives (0.55, 0.429, 0.275), an unlit glow that ignores the cellar's
        // darkness.
        glass.SetColor("_BaseColor", Bulb * 0.55f);

        var root = new GameObject(Name);
        // The liner is ensured before the lamps ask it for wall surfaces.
        MotelCellarLiner.Ensure();
        int onWall = 0;
        for (int i = 0; i < Lamps.Length; i++)
        {
            var lamp = Lamps[i];
            // The liner's own face when the model carries that wall, otherwise the lamp's fallback position.
            var wall = MotelCellarLiner.Surface(lamp.From, lamp.ToWall, out var onLiner) ? onLiner : lamp.Fallback;
            var inward = -lamp.ToWall;
            Vector3 bulbAt;
            try
            {
                bulbAt = WallLamp(root.transform, lamp, wall, inward, glass, out var modelled);
                if (modelled)
                    onWall++;
            }
            catch (Exception ex)
            {
                Mod.Error("Motel cellar lamp " + lamp.Id + " failed; a bare bulb hangs in its place: " + ex);
                // A lamp that throws still gets a bulb and its light, 0.12 m out from the wall.
                bulbAt = BareBulb(root.transform, lamp.Id, wall + inward * CellarAmbient, glass);
            }

            var go = new GameObject("Light-" + lamp.Id);
            go.transform.SetParent(root.transform, false);
            go.transform.position = bulbAt;
            var light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = Bulb;
            light.range = lamp.Range;
            light.intensity = lamp.Intensity;
            // Shadows are hard, except for lamps built with Shadows false, such as the stair lamp.
            light.shadows = lamp.Shadows ? LightShadows.Hard : LightShadows.None;
            // The base intensity is kept with each light so Stutter can restore it.
            Lights.Add((light, lamp.Intensity));
        }

        Mod.Log("Motel cellar lights built: " + Lamps.Length + " lamps, " + onWall + " as wall lamps.");
        return root;
    }

    /// <summary>
    /// From is where the wall is sought, ToWall the direction towards it, Fallback where the lamp
    /// goes when the liner offers no face there.
    /// </summary>
    private sealed record Lamp(string Id, Vector3 From, Vector3 ToWall, Vector3 Fallback, float Range, float Intensity, bool Shadows = true);

    private static readonly Lamp[] Lamps =
    {
        new Lamp("annex", new Vector3(-69.6f, -0.3f, 78.2f), new Vector3(1, 0, 0), new Vector3(-68.315f, -0.3f, 78.2f), 4f, 0.6f),
        new Lamp("room", new Vector3(-72.6f, -0.3f, 83.3f), new Vector3(-1, 0, 0), new Vector3(-73.86f, -0.3f, 83.3f), 2.8f, 0.8f),
        new Lamp("stair", new Vector3(-73.45f, 0.2f, 81.15f), new Vector3(0, 0, 1), new Vector3(-73.45f, 0.2f, 81.598f), 2.6f, 0.35f, false),
        new Lamp("passage-room", new Vector3(-70.25f, -0.45f, 82.4f), new Vector3(0, 0, -1), new Vector3(-70.25f, -0.45f, 81.662f), 3f, 0.9f),
        new Lamp("passage-annex", new Vector3(-70.25f, -0.45f, 80f), new Vector3(0, 0, 1), new Vector3(-70.25f, -0.45f, 80.698f), 3f, 0.9f),
    };

    private static readonly List<(Light Light, float Intensity)> Lights = new();
    private static float _flickerUntil;
    private static float _nextFlicker;

    private static GameObject? _root;
    private static float _next;
    /// <summary>
    /// Null before the first check, so the first Tick always logs on or off.
    /// </summary>
    private static bool? _shown;
    private static bool _buildFailed;

    private static Vector3 WallLamp(Transform root, Lamp lamp, Vector3 wall, Vector3 inward, Material glass, out bool model)
    {
        model = false;
        // The model is spawned facing into the room, its back on the wall.
        var go = TalreTiaAssets.Spawn(Group, "wall_lamp", root, wall, Quaternion.LookRotation(inward));
        if (go == null)
        {
            Mod.Warn("Motel cellar lamp " + lamp.Id + ": no wall lamp model; a bare bulb hangs in its place.");
            return BareBulb(root, lamp.Id, wall + inward * CellarAmbient, glass);
        }
        go.name = "Lamp-" + lamp.Id;
        NoShadows(go);

        var bulb = TalreTiaAssets.Part(go, Group, "wall_lamp", "wall_lamp_bulb");
        if (bulb != null)
        {
            NoShadows(bulb);
            foreach (var r in bulb.GetComponentsInChildren<Renderer>(true))
                r.sharedMaterial = glass;
        }
        else
            Mod.Warn("Motel cellar lamp " + lamp.Id + ": the lamp model has no bulb; the light sits in front of its cage.");
        // The light sits 6 cm in front of the bulb's centre, or 10 cm in front of the whole lamp's
        // centre when it has no bulb part.
        var bulbAt = bulb != null ? Bounds(bulb).center + inward * 0.06f : Bounds(go).center + inward * 0.1f;

        // The cable is only looked up when the asset group has one.
        var cable = TalreTiaAssets.Has(Group, "wall_lamp_cable") ? TalreTiaAssets.Part(go, Group, "wall_lamp", "wall_lamp_cable") : null;
        if (cable != null)
        {
            NoShadows(cable);
            var cb = Bounds(cable);
            Mod.Log("Motel cellar lamp " + lamp.Id + ": cable stub as modelled, " + cb.size.y.ToString("0.00") + " m up to " + cb.max.y.ToString("0.00") + ".");
        }
        else
            Mod.Log("Motel cellar lamp " + lamp.Id + ": cage on its bracket, no cable.");

        var wb = Bounds(go);
        Mod.Log("Motel cellar lamp " + lamp.Id + " on the wall at " + wall.ToString("F2") + ", facing " + inward + ", " + wb.size.ToString("F2") + " m, bulb " + (bulb != null) + ", cable " + (cable != null) + ".");

        model = true;
        return bulbAt;
    }

    private static Vector3 BareBulb(Transform root, string id, Vector3 at, Material glass)
    {
        // The primitive sphere is 1 m across, so scale 0.045 makes a 4.5 cm bulb; its collider is
        // removed so it blocks nothing.
        var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        go.name = "Bulb-" + id;
        UnityEngine.Object.Destroy(go.GetComponent<Collider>());
        go.transform.SetParent(root, false);
        go.transform.position = at;
        go.transform.localScale = Vector3.one * 0.045f;
        var r = go.GetComponent<MeshRenderer>();
        r.sharedMaterial = glass;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        // The light hangs 8 cm below the bulb's centre.
        return at + Vector3.down * 0.08f;
    }

    // Pieces of a wall lamp cast no shadows and keep no colliders.
    private static void NoShadows(GameObject go)
    {
        // Includes inactive children, so pieces shown later are covered too.
        foreach (var c in go.GetComponentsInChildren<Collider>(true))
            UnityEngine.Object.Destroy(c);
        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    }

    // The combined bounds of all renderers under the object, or a point at its position when it has none.
    private static Bounds Bounds(GameObject go)
    {
        var renderers = go.GetComponentsInChildren<Renderer>(true);
        if (renderers.Length == 0)
            return new Bounds(go.transform.position, Vector3.zero);
        var bounds = renderers[0].bounds;
        for (int i = 1; i < renderers.Length; i++)
            bounds.Encapsulate(renderers[i].bounds);
        return bounds;
    }

    private static void Stutter()
    {
        // When time is up, one last pass restores every base intensity and ends the flicker.
        bool over = Time.time >= _flickerUntil;
        if (!over && Time.time < _nextFlicker)
            return;
        // Each step lasts 30 to 90 ms.
        _nextFlicker = Time.time + UnityEngine.Random.Range(0.03f, 0.09f);
        foreach (var (light, intensity) in Lights)
        {
            if (light != null)
                light.intensity = over ? intensity : intensity * (UnityEngine.Random.value < 0.45f ? 0.02f : UnityEngine.Random.Range(0.3f, 1.3f));
        }
        if (over)
            _flickerUntil = 0f;
    }

    /// <summary>
    /// Drops the built lamps and every cached state so the next Tick starts from scratch, and
    /// restores filtering and dithering if they were changed.
    /// </summary>
    internal static void Reset()
    {
        Lights.Clear();
        _flickerUntil = 0f;
        _root = null;
        _shown = null;
        _buildFailed = false;
        _next = 0f;
        _dark = false;
        _blend = 0f;
        BlendLogs.Clear();
        _nextProbeSweep = 0f;
        _ownAmbient = -1;
        _near = false;
        SeenItems.Clear();
        LeaveFiltering();
    }

    private static bool _filtering;
    private static AnisotropicFiltering? _gameFiltering;
    private static UniversalAdditionalCameraData? _ditherCamera;
    private static bool _gameDithering;
}
