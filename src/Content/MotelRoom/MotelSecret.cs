/*
 * Supplies the grate geometry for the annex wall vent, and shows an amber glow with a look target
 * there while the cellar waits to be discovered. Grate adds the frame, slats and black back as
 * boxes to the site geometry: once on the outer wall and, with the cellar, mirrored on the inner
 * side. Tick flickers the light every frame while it is shown. Twice a second it decides from
 * reveal state, game time and weather whether the glow should show; it builds the glow strips,
 * point light and trigger on first need and afterwards only toggles them. Interacting with the
 * vent runs Look, which discovers the cellar through the motel site, and Reset forgets the built
 * objects so the next tick starts over.
 */
using Based.Core;
using Based.Runtime;
using Based.UI;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.Weather;
using MapExpansions;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;

namespace Based.Content.MotelRoom
{
    /// <summary>
    /// The barred vent in the annex wall (upgrade "donna.motel-cellar"): a small grate with five
    /// evenly spaced slats, and an amber glow behind them while the cellar waits to be found.
    /// </summary>
    /// <remarks>
    /// The glow only shows at night, between 20:00 and 04:00 game time, and only in rain. Looking
    /// through the vent discovers the cellar.
    /// </remarks>
    internal static class MotelSecret
    {
        private const string Name = "Based_MotelSecretLight";
        private static readonly Color Amber = new Color(1.0f, 0.62f, 0.22f);
        /// <summary>
        /// Seconds of unscaled time between visibility checks.
        /// </summary>
        private const float CheckInterval = 0.5f;
        /// <summary>
        /// Night wraps past midnight, so ShouldShow counts a time at or after NightFrom, or before
        /// NightTo, as night.
        /// </summary>
        private const int NightFrom = 2000;   // 20:00
        private const int NightTo = 400;      // 04:00

        // The wall face the outer grate sits on (world x).
        private const float Face = -74.3058f;
        // A 40 cm wide, 25 cm high vent.
        private const float GrateSouth = 77.60f;
        /// <summary>
        /// The opening spans 0.40 m along z and 0.25 m in height, in world coordinates.
        /// </summary>
        private const float GrateNorth = 78.00f;
        private const float GrateBottom = -0.07f;
        private const float GrateTop = 0.18f;
        /// <summary>
        /// The frame bars are 3 cm wide; the slats and glow strips share the 0.19 m left between
        /// the top and bottom bars.
        /// </summary>
        private const float FrameWidth = 0.03f;
        private const int Slats = 5;
        private const string Metal = "metal_darkgrey_mat";
        private const string Dark = "metal light black";  // the vent's back, flat black

        private const float LightIntensity = 2.2f;
        private const float LightRange = 3f;

        /// <summary>
        /// Built objects and the glow material, kept so Tick can toggle and flicker them.
        /// </summary>
        private static GameObject? _root;
        private static Light? _light;
        private static Material? _glow;
        private static float _next;
        /// <summary>
        /// Null until the first check, so the first result always counts as a change and is logged.
        /// </summary>
        private static bool? _shown;
        /// <summary>
        /// Once Build returns null, no further build is tried until Reset clears this.
        /// </summary>
        private static bool _buildFailed;
        private static string _why = "not checked yet";

        /// <summary>
        /// Adds the grate's boxes to the annex geometry: the outer one on the wall face and, with
        /// the cellar, a mirrored one on the cellar's side of the wall.
        /// </summary>
        internal static void Grate(CopyDefinition geometry, bool cellar)
        {
            // side -1 moves each depth toward smaller x from the wall face; side 1 moves toward
            // larger x from the inner plane.
            GrateBoxes(geometry, "vent", Face, -1f);            // outer: bars go east (-x)
            if (cellar) GrateBoxes(geometry, "vent-inside", -73.88f, 1f);  // inner: mirrored (bars go west)
        }

        /// <summary>One 40 cm vent: the dark back plus the metal frame pieces and slats, all standing off toward
        /// side * x.</summary>
        private static void GrateBoxes(CopyDefinition geometry, string id, float x, float side)
        {
            float X(float depth) { return x + side * depth; }  // a depth off the wall plane x

            // The black back of the opening, 3 mm inside the outer edge.
            SiteKit.Face(geometry, id + "-back", Dark,
                X(0.002f), GrateBottom + 0.003f, GrateSouth + 0.003f,
                X(0.004f), GrateTop - 0.003f, GrateNorth - 0.003f);

            // The frame: four bars around the opening.
            SiteKit.Face(geometry, id + "-frame-bottom", Metal, X(-0.001f), GrateBottom, GrateSouth, X(0.022f), GrateBottom + FrameWidth, GrateNorth);
            // Frame bars run from 1 mm behind the wall plane to 22 mm out. Top and bottom span the
            // full width, and the side bars fit between them.
            SiteKit.Face(geometry, id + "-frame-top", Metal, X(-0.001f), GrateTop - FrameWidth, GrateSouth, X(0.022f), GrateTop, GrateNorth);
            SiteKit.Face(geometry, id + "-frame-south", Metal, X(-0.001f), GrateBottom + FrameWidth, GrateSouth, X(0.022f), GrateTop - FrameWidth, GrateSouth + FrameWidth);
            SiteKit.Face(geometry, id + "-frame-north", Metal, X(-0.001f), GrateBottom + FrameWidth, GrateNorth - FrameWidth, X(0.022f), GrateTop - FrameWidth, GrateNorth);

            // Five slats evenly spaced across the opening inside the frame, one per equal share of
            // its height, each 45% of its share high, starting 30% up the share.
            float slatH = (GrateTop - GrateBottom - 2f * FrameWidth) / Slats;          // 0.19 / 5 = 0.038 m
            for (int i = 0; i < Slats; i++)
            {
                // Example: slat 0 runs from -0.0286 to -0.0115 m, starting 30% of 0.038 m above
                // the bottom bar's top at -0.04 and 45% of the share high. The 30% gap under each
                // slat is where Build puts a glow strip.
                float bottom = GrateBottom + FrameWidth + i * slatH + slatH * 0.3f;
                // Slats stand 5 to 16 mm out, inside the frame's 22 mm depth, so they sit recessed
                // in it.
                SiteKit.Face(geometry, id + "-slat-" + i, Metal, X(0.005f), bottom, GrateSouth + FrameWidth, X(0.016f), bottom + slatH * 0.45f, GrateNorth - FrameWidth);
            }
        }

        /// <summary>Run by the site tick (<see cref="Secrets"/>): watches reveal, time and rain, and flickers
        /// the grate's light when it is shown.</summary>
        internal static void Tick()
        {
            // Runs every frame while the built light is active, unlike the throttled checks below.
            if (_light != null && _root != null && _root.activeSelf)
            {
                // Damped jitter around the base power; the glow's colour follows the light's ratio.
                float t = Time.time;
                float wave = Mathf.PerlinNoise(t * 3.1f, 0.4f) * 0.75f + Mathf.PerlinNoise(t * 23f, 2.1f) * 0.25f;
                // A slow Perlin octave weighted 0.75 and a fast one weighted 0.25 give a wave of
                // about 0 to 1. Flicker then runs from about 0.55 to 1.05, so the intensity moves
                // between roughly 1.2 and 2.3.
                float flicker = 0.55f + 0.5f * wave;
                _light.intensity = LightIntensity * flicker;
                // The strip colour's multiplier follows the same flicker, about 2.08 to 2.88, so
                // it stays above 1 for bloom.
                _glow?.SetColor("_BaseColor", Amber * (1.2f + 1.6f * flicker));
            }

            // The checks below run only twice a second.
            if (Time.unscaledTime < _next) return;
            // Unscaled time keeps the checks running on schedule whatever the game's time scale
            // is.
            _next = Time.unscaledTime + CheckInterval;

            bool show = ShouldShow(out string why);
            // A changed reason is stored silently; the log line is written only when visibility
            // itself flips.
            if (_shown != show || why != _why)
            {
                if (_shown != show) Mod.Log("Motel secret light " + (show ? "shown" : "hidden") + ": " + why + ".");
                _shown = show;
                _why = why;
            }

            if (!show)
            {
                // Hiding only deactivates the root; the objects stay built and are reactivated on
                // the next shown check.
                if (_root != null && _root.activeSelf) _root.SetActive(false);
                return;
            }
            if (_root != null)
            {
                if (!_root.activeSelf) _root.SetActive(true);
                return;
            }
            // The objects are built on the first check that says show.
            if (_buildFailed) return;
            _root = Build();
            if (_root == null) _buildFailed = true;
        }

        private static bool ShouldShow(out string why)
        {
            // Only while the cellar is ready to be found.
            if (!Mod.Engine.IsRevealReady("donna.motelroom", "donna.motel-cellar"))
            { why = "the cellar is not waiting to be found"; return false; }
            if (!TimeManager.InstanceExists)
            { why = "no time manager"; return false; }
            int t = TimeManager.Instance.CurrentTime;
            // Example: 2130 and 0330 pass as night, while 1200 is below 2000 and at least 400, so
            // it counts as day.
            if (t < NightFrom && t >= NightTo)
            { why = "daytime " + t.ToString("0000"); return false; }
            // Only at night and in rain.
            if (!RainsNow(out string detail))
            { why = "dry at " + t.ToString("0000") + " (" + detail + ")"; return false; }
            why = "rain at " + t.ToString("0000") + " (" + detail + ")";
            return true;
        }

        /// <summary>Whether the map's live weather is the rain preset: its precipitation settings say active (rain,
        /// drizzle, hurricane). <c>detail</c> carries what had been read, for the reports.</summary>
        internal static bool RainsNow(out string detail)
        {
            if (!EnvironmentManager.InstanceExists)
            { detail = "no environment manager"; return false; }
            var env = EnvironmentManager.Instance;
            if (!env.HasActiveWeatherVolumes())
            { detail = "no active weather volume"; return false; }
            env.GetCurrentWeather(out string primary, out string secondary, out float blend);
            // The secondary weather wins once the blend reaches halfway: at blend 0.7 the
            // secondary is read, at 0.3 the primary.
            string active = blend >= 0.5f && !string.IsNullOrEmpty(secondary) ? secondary : primary;
            var profile = env.GetWeatherProfile(active);
            detail = "weather " + active + (blend > 0f ? ", blend " + blend.ToString("0.00") : "");
            // A missing profile or missing rain settings count as dry.
            return profile != null && profile.RainSettings?.IsActive == true;
        }

        private static GameObject? Build()
        {
            // Without the URP unlit shader nothing is built, and _buildFailed stops further
            // attempts.
            var shader = Shader.Find("Universal Render Pipeline/Unlit");
            if (shader == null)
            {
                Mod.Warn("Motel secret light skipped: the URP Unlit shader is not loaded.");
                return null;
            }
            var root = new GameObject(Name);

            // The strips glow with a colour above 1 so the bloom picks it up; the light below
            // lights the surroundings.
            _glow = new Material(shader) { name = "Based_SecretVentGlow" };
            _glow.SetColor("_BaseColor", Amber * 2f);

            // One glowing strip under each slat, evenly spaced.
            float slatH = (GrateTop - GrateBottom - 2f * FrameWidth) / Slats;          // 0.19 / 5 = 0.038 m
            // middle is 77.80 and width is 0.34 m, the opening inside the side bars.
            float middle = (GrateSouth + GrateNorth) * 0.5f;
            float width = GrateNorth - GrateSouth - 2f * FrameWidth;
            for (int i = 0; i < Slats; i++)
            {
                float low = GrateBottom + FrameWidth + i * slatH;
                // Example: strip 0 spans -0.04 to -0.0286, exactly the gap below slat 0, so each
                // strip shows between its slat and the one beneath.
                float high = low + slatH * 0.3f;
                // Each strip is 1 mm thick, centred 5 mm out from the wall face, and fills the
                // inner width.
                GlowStrip(root, "gap-" + i, new Vector3(Face - 0.005f, (low + high) * 0.5f, middle), new Vector3(0.001f, high - low, width));
            }

            // One point light behind the grate.
            var lamp = new GameObject("Glow");
            lamp.transform.SetParent(root.transform, false);
            // The light stands 0.4 m out from the wall face, at the grate's bottom height.
            lamp.transform.position = new Vector3(Face - 0.4f, GrateBottom, middle);
            _light = lamp.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = Amber;
            _light.range = LightRange;
            _light.intensity = LightIntensity;
            _light.shadows = LightShadows.None;

            // The look target: a trigger box over the grate the player can interact with.
            var box = new GameObject("Look");
            box.transform.SetParent(root.transform, false);
            int doorLayer = LayerMask.NameToLayer("Door");
            // The trigger goes on the Door layer when that layer exists, otherwise on layer 0.
            box.layer = doorLayer >= 0 ? doorLayer : 0;
            box.transform.position = new Vector3(Face - 0.05f, (GrateBottom + GrateTop) * 0.5f, middle);
            var trigger = box.AddComponent<BoxCollider>();
            trigger.isTrigger = true;
            // The trigger is 0.1 m deep, 0.35 m high and 0.5 m wide, reaching 5 cm past the grate
            // on every edge.
            trigger.size = new Vector3(0.1f, 0.35f, GrateNorth - GrateSouth + 0.1f);
            var interactable = box.AddComponent<InteractableObject>();
            interactable.SetMessage(Text.T("Look through the vent"));
            interactable.SetInteractableState(InteractableObject.EInteractableState.Default);
            interactable.MaxInteractionRange = LightIntensity;
            // Look is wrapped as a System.Action before the cast to the UnityAction the event
            // takes.
            interactable.onInteractStart.AddListener((UnityAction)(System.Action)Look);

            Mod.Log("Motel secret light built at the vent in the annex's west plinth, x " + Face.ToString("0.000") + ", z " + GrateSouth.ToString() + ".." + GrateNorth.ToString() + ".");
            return root;
        }

        /// <summary>One flat glowing strip.</summary>
        private static void GlowStrip(GameObject root, string name, Vector3 at, Vector3 size)
        {
            var strip = GameObject.CreatePrimitive(PrimitiveType.Cube);
            strip.name = name;
            // The cube's collider is removed, so the strip is visual only.
            UnityEngine.Object.Destroy(strip.GetComponent<Collider>());
            strip.transform.SetParent(root.transform, false);
            strip.transform.position = at;
            strip.transform.localScale = size;
            var renderer = strip.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = _glow;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
        }

        private static void Look()
        {
            var site = Mod.Sites.FirstOrDefault(s => s.Base.Id == "donna.motelroom");
            // Without the registered site the discovery cannot be recorded, so the look is
            // dropped.
            if (site == null) { Mod.Error("Look through the motel vent lost: the motel site is not registered."); return; }
            Mod.Log("The player looked through the motel vent.");
            Secrets.Discover(site, "donna.motel-cellar");
            // Clearing _next makes the very next Tick rerun the checks instead of waiting out the
            // half second.
            _next = 0f;   // check again on the next tick
        }

        internal static void Reset()
        {
            // References are only dropped, nothing is destroyed here; the next shown check builds
            // a fresh set.
            _root = null;
            _light = null;
            _glow = null;
            _shown = null;
            _buildFailed = false;
            _next = 0f;
            _why = "not checked yet";
        }

        internal static string Describe()
        {
            // The reason text is the one from the last check, next to a fresh reveal-ready
            // reading.
            return "light " + (_root == null ? "not built" : _root.activeSelf ? "shown" : "hidden") +
                " (" + _why + "), ready " + Mod.Engine.IsRevealReady("donna.motelroom", "donna.motel-cellar");
        }
    }
}
