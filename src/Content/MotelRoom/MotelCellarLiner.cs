/*
 * Once the cellar upgrade is complete, this lines the motel cellar with models from TalreTiaAssets
 * and re-materials the map's concrete cellar faces. Tick runs at most once a second and drives
 * everything else. It calls Ensure, which builds the liner once under a single root: first the
 * room shell, which decides which flat panels are still needed, then the arch frame, the panels
 * and the corner fillets, and last the tally. Tick also calls DugFaces, which swaps the concrete
 * faces' materials and keeps them swapped. The static fields are shared state that only Reset
 * clears, so the liner is rebuilt after a Reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Based.Core;
using Based.Runtime;
using UnityEngine;
using UnityEngine.Rendering;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Based.Content.MotelRoom;

/// <summary>
/// Lines the motel cellar with the TalreTia models once its upgrade is complete: a room shell turned onto the
/// room's north-east corner (or flat panels where it can't be placed), an arch frame, corner fillets, a tally
/// on the main wall, and world-tiled dug-earth, floor and timber materials on the map's clean concrete faces.
/// </summary>
internal static class MotelCellarLiner
{
    private const string Group = "cellar";
    /// <summary>
    /// Every panel sits this far along its Inward from its face origin, which keeps the model faces
    /// off the map's own coplanar faces.
    /// </summary>
    private const float Gap = 0.015f;
    private const string Shell = "room_a";

    /// <summary>
    /// Set only once at least one part is placed. Built, Surface and Describe read it.
    /// </summary>
    private static GameObject? _root;
    /// <summary>
    /// Nullable so that the first Tick always logs the state, whichever way it goes.
    /// </summary>
    private static bool? _shown;
    /// <summary>
    /// Makes Ensure a single attempt, even a failed one, until Reset clears it.
    /// </summary>
    private static bool _tried;
    /// <summary>
    /// Unscaled time before which Tick does nothing, so upgrade polling and face checks run about
    /// once a second.
    /// </summary>
    private static float _next;
    /// <summary>
    /// Counts the shell, the arch and the flat panels that were placed. Corner fillets are not
    /// counted. If this stays zero, Ensure throws the whole root away.
    /// </summary>
    private static int _placed;
    private static int _expected;
    /// <summary>
    /// One of "n/a", "no &lt;surface&gt;", "missing" or "ok". Only "ok" makes HasTally true.
    /// </summary>
    private static string _tally = "n/a";

    /// <summary>
    /// World-space lines of the room, annex and stair. Panel origins, corners and the arch marker
    /// are all built from these.
    /// </summary>
    private const float West = -73.88f;
    private const float East = -68.2f;
    private const float AnnexSouth = 76.15f;
    private const float AnnexNorth = 80.7f;
    private const float AnnexEast = -68.3f;
    private const float RoomSouth = 81.66f;
    private const float RoomNorth = 86.31f;
    private const float StairSouth = 79.9f;
    private const float Floor = -2.4f;
    private const float Ceiling = 0.42f;
    private const float Overlap = 0.06f;   // how far the tall panels run past the corner lines they end on
    private const float Under = 0.04f;     // how far the tall panels sink below the floor plane
    private const float Over = 0.03f;      // same for the tops

    /// <summary>
    /// Width, Up and Inward are the world directions that the mesh's plate width, height and facing
    /// are turned onto. Start and End stretch the plate past its two ends. Tall also sinks it by
    /// Under and raises it by Over.
    /// </summary>
    private sealed record Panel(string Name, Vector3 Origin, Vector3 Width, Vector3 Up, Vector3 Inward,
        float Start = 0f, float End = 0f, bool Tall = false);

    /// <summary>
    /// Opposite corners of the room box. Their difference is (5.68, 2.82, 4.65), and the shell's
    /// north-east marker must land on RoomFar.
    /// </summary>
    private static readonly Vector3 RoomOrigin = new(West, Floor, RoomSouth);
    private static readonly Vector3 RoomFar = new(East, Ceiling, RoomNorth);

    // Walls run from their corners flush to the inner faces, inset Gap clear of the map's own faces
    private static readonly Panel[] Panels =
    {
        new("wall_a", new Vector3(West, Floor, RoomNorth), Vector3.right, Vector3.up, Vector3.back),
        new("wall_c", new Vector3(West, Floor, RoomSouth), Vector3.forward, Vector3.up, Vector3.right),
        new("wall_d", new Vector3(East, Floor, RoomNorth), Vector3.back, Vector3.up, Vector3.left),
        new("floor_a", new Vector3(West, Floor, RoomSouth), Vector3.right, Vector3.forward, Vector3.up),
        new("wall_g", new Vector3(West, Floor, RoomSouth), Vector3.right, Vector3.up, Vector3.forward),
        new("wall_b", new Vector3(AnnexEast, Floor, AnnexSouth), Vector3.left, Vector3.up, Vector3.forward, Overlap, Overlap, true),
        new("wall_e", new Vector3(AnnexEast, Floor, AnnexNorth), Vector3.back, Vector3.up, Vector3.left, Overlap, Overlap, true),
        new("wall_f", new Vector3(West, Floor, 75.95f), Vector3.forward, Vector3.up, Vector3.right, Overlap, 0.81999207f, true),
        new("floor_b", new Vector3(West, Floor, 75.95f), Vector3.right, Vector3.forward, Vector3.up),
    };

    /// <summary>
    /// Panels that the room shell already covers. They are built only when the shell could not be
    /// placed.
    /// </summary>
    private static readonly HashSet<string> ShellReplaces = new()
    {
        "wall_a", "wall_c", "wall_d", "wall_g", "floor_a"
    };

    internal static bool Built => _root != null;

    internal static bool HasTally => _tally == "ok";

    /// <summary>
    /// Ensure and DugFaces run only while the upgrade is complete. The root is only hidden, never
    /// destroyed, when the upgrade is no longer complete.
    /// </summary>
    internal static void Tick()
    {
        if (Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 1f;

        var shown = Mod.Engine.GetUpgrade("donna.motelroom", "donna.motel-cellar").Stage == UpgradeStage.Complete;
        if (_shown != shown)
        {
            _shown = shown;
            Mod.Log($"Motel cellar liner {(shown ? "shown" : "hidden")}.");
        }

        if (shown)
        {
            Ensure();
            DugFaces();
        }

        // Also hides a root that has just been built on a tick where shown is false.
        if (_root != null && _root.activeSelf != shown) _root.SetActive(shown);
    }

    /// <summary>
    /// Takes the tally as a named part of the shell, or of wall_a when the shell is absent, then
    /// quiets it and checks which way it faces.
    /// </summary>
    private static void PlaceTally(Transform? surface, string main)
    {
        if (surface == null) { _tally = $"no {main}"; return; }

        var go = TalreTiaAssets.Part(surface.gameObject, Group, main, "wall_tally");
        if (go == null) { _tally = "missing"; return; }
        Quiet(go);
        _tally = "ok";
        LogTallyFacing(go);
    }

    /// <summary>
    /// Sums Cross(b-a, c-a) over every triangle, which gives an area-weighted world normal. It then
    /// compares that normal with the flat direction from the mesh centre to the room centre,
    /// (-71.04, -0.99, 83.985). A positive dot product means the tally faces into the room.
    /// Anything else is only warned about.
    /// </summary>
    private static void LogTallyFacing(GameObject tally)
    {
        // Face normal from the triangle winding dotted with the direction to the room centre
        var mf = tally.GetComponentInChildren<MeshFilter>();
        var mesh = mf != null ? mf.sharedMesh : null;
        if (mesh == null || !mesh.isReadable)
        {
            Mod.Warn($"Motel cellar liner: tally facing not checked, its mesh is {(mesh == null ? "missing" : "not readable")}.");
            return;
        }
        var verts = mesh.vertices;
        var tris = mesh.triangles;
        var m = mf!.transform.localToWorldMatrix;
        var normal = Vector3.zero;
        // The i + 2 bound skips a trailing partial triangle, and the sum needs a readable mesh.
        for (var i = 0; i + 2 < tris.Length; i += 3)
        {
            var a = m.MultiplyPoint3x4(verts[tris[i]]);
            normal += Vector3.Cross(m.MultiplyPoint3x4(verts[tris[i + 1]]) - a, m.MultiplyPoint3x4(verts[tris[i + 2]]) - a);
        }
        normal = normal.normalized;
        var roomCenter = (RoomOrigin + RoomFar) * 0.5f;
        var worldTo = roomCenter - m.MultiplyPoint3x4(mesh.bounds.center);
        // Flattening the direction keeps the height difference between tally and room centre out
        // of the dot product.
        worldTo.y = 0f;
        var dot = Vector3.Dot(normal, worldTo.normalized);
        var faces = $"Motel cellar liner: tally faces {normal.ToString("0.00")}, {(dot > 0 ? "towards the room" : "into the wall")} ({dot.ToString("0.00")}).";
        if (dot > 0) Mod.Log(faces);
        else Mod.Warn(faces);
    }

    // World-size tiled clones of the bundle's cellar materials, on the map's clean concrete faces in the cellar
    private const string CleanConcrete = "concrete_grey2";
    /// <summary>
    /// Tile size in metres. WorldTiled scales _BaseMap by 1/tile, so 1.5 gives about 0.667.
    /// </summary>
    private const float DugTile = 1.5f;

    private static Material? _earth;   // the dug faces
    private static Material? _floor;   // the stair and the floor slabs
    private static Material? _timber;  // the timber posts
    private static bool _dugWarned;
    private static Transform? _arch;

    /// <summary>
    /// Id prefixes, after the "MapExpansions.Panel." name prefix, of the faces that DugFaces may
    /// re-material. A renderer must match one of them.
    /// </summary>
    private static readonly string[] CellarFaces =
    {
        "cellar-", "stair-", "footing-", "arch-", "slot-", "false-wall-core", "timber-"
    };

    /// <summary>
    /// Spans x -74.4 to -67.7, y -2.8 to 3.2 and z 75.5 to 86.9. A face counts only if its bounds
    /// centre lies inside.
    /// </summary>
    private static readonly Bounds CellarZone = new(new Vector3(-71.05f, 0.2f, 81.2f), new Vector3(6.7f, 6f, 11.4f));

    /// <summary>
    /// Each dressed renderer with the material it was given. Tick reapplies that material whenever
    /// the renderer's shared material has changed.
    /// </summary>
    private static readonly List<(Renderer r, Material m)> Dug = new();

    private static readonly WorldStateGate DugGate = new("Motel cellar dug faces", 3, 5f,
        new[] { "based_motel_annex", "based_motel_backroom" });

    /// <summary>
    /// Names already reported by Sharpen, so each name is logged once. OwnAmbient also uses it to
    /// pick materials not yet sharpened.
    /// </summary>
    private static readonly HashSet<string> Sharpened = new();

    /// <summary>
    /// Clones the bundle material, so the shared source asset is left unchanged. It then caps
    /// smoothness at 0.12, turns environment reflections off and sharpens the textures.
    /// DontUnloadUnusedAsset keeps the clone alive while it is referenced only by this code.
    /// Returns null when the bundle has no material by that name.
    /// </summary>
    private static Material? WorldTiled(string name, float tile = DugTile)
    {
        var source = TalreTiaAssets.MaterialFor(name);
        if (source == null) return null;

        var m = new Material(source) { name = source.name + "_world" };
        m.SetTextureScale("_BaseMap", Vector2.one / tile);
        if (m.HasProperty("_Smoothness"))
            m.SetFloat("_Smoothness", Mathf.Min(m.GetFloat("_Smoothness"), 0.12f));
        if (m.HasProperty("_EnvironmentReflections"))
            m.SetFloat("_EnvironmentReflections", 0f);
        m.EnableKeyword("_ENVIRONMENTREFLECTIONS_OFF");
        Sharpen(m, name);
        m.hideFlags |= HideFlags.DontUnloadUnusedAsset;
        return m;
    }

    /// <summary>
    /// Sets anisotropic level 8 on whichever of the four maps exist. It raises bilinear to
    /// trilinear and leaves point filtering as it is. The texture objects themselves are changed,
    /// so every material sharing them is affected.
    /// </summary>
    private static void Sharpen(Material m, string name)
    {
        var maps = 0;
        foreach (var property in new[] { "_BaseMap", "_BumpMap", "_OcclusionMap", "_MetallicGlossMap" })
        {
            if (!m.HasProperty(property)) continue;
            var texture = m.GetTexture(property);
            if (texture == null) continue;
            texture.anisoLevel = 8;
            if (texture.filterMode == FilterMode.Bilinear) texture.filterMode = FilterMode.Trilinear;
            maps++;
        }
        if (Sharpened.Add(name))
            Mod.Log($"Motel cellar: {name} textures filtered anisotropically ({maps} maps, quality setting {QualitySettings.anisotropicFiltering}).");
    }

    /// <summary>
    /// &amp;&amp; binds before ||, so this is true for a renderer using the timber clone or any
    /// renderer under the arch frame.
    /// </summary>
    internal static bool IsTimber(Renderer r) =>
        _timber != null && r.sharedMaterial == _timber || _arch != null && r.transform.IsChildOf(_arch);

    /// <summary>
    /// Hands the dressed faces and every liner renderer, including inactive ones, to
    /// MotelCellarLights.Own. It returns how many of those calls returned true. When no root
    /// exists, only the dressed faces count.
    /// </summary>
    internal static int OwnAmbient()
    {
        var changed = 0;
        foreach (var (r, _) in Dug) Own(r);
        if (_root == null) return changed;

        foreach (var r in _root.GetComponentsInChildren<Renderer>(true))
        {
            Own(r);
            foreach (var m in r.sharedMaterials)
                if (m != null && !Sharpened.Contains(m.name)) Sharpen(m, m.name);
        }
        return changed;

        void Own(Renderer renderer)
        {
            if (renderer != null && MotelCellarLights.Own(renderer)) changed++;
        }
    }

    /// <summary>
    /// Creates the materials on first use. It then either reapplies materials to the faces it
    /// tracks, or, when there are none or one was destroyed, makes a fresh scene sweep paced by
    /// DugGate.
    /// </summary>
    private static void DugFaces()
    {
        // Earth and floor are required and timber is optional. Once both required materials exist,
        // this block is skipped, so its warnings can only fire before that.
        if (_earth == null || _floor == null)
        {
            _earth ??= WorldTiled("cellar_earth", DugTile);
            _floor ??= WorldTiled("cellar_floor", DugTile);
            if (_earth == null || _floor == null)
            {
                if (!_dugWarned)
                    Mod.Warn("Motel cellar: no cellar earth or floor material; the stair and slabs stay clean grey.");
                _dugWarned = true;
                return;
            }

            _timber ??= WorldTiled("cellar_timber", 1f);
            if (_timber == null)
                Mod.Warn("Motel cellar: no cellar timber material; the lower flight's frame gets the earth.");
        }

        // A full sweep runs only when nothing is tracked or a tracked renderer has been destroyed.
        // Otherwise the tracked faces are just kept on their materials.
        var sweep = Dug.Count == 0;
        var stale = false;
        foreach (var (rDug, mDug) in Dug)
            if (rDug == null) { sweep = stale = true; continue; }
            else if (rDug.sharedMaterial != mDug) rDug.sharedMaterial = mDug;
        if (!sweep) return;

        // A destroyed renderer, as after a scene reload, calls Retry on the gate before Due is
        // checked.
        if (stale) DugGate.Retry();
        if (!DugGate.Due()) return;
        Dug.Clear();

        var n = 0;
        var stair = 0;
        foreach (var r in UnityEngine.Object.FindObjectsOfType<MeshRenderer>())
        {
            // A null check comes first because FindObjectsOfType can return Unity objects that
            // have already been destroyed.
            if (r == null || !r.name.StartsWith("MapExpansions.Panel.", StringComparison.Ordinal)) continue;
            var id = r.name.Substring("MapExpansions.Panel.".Length);
            if (!CellarFaces.Any(p => id.StartsWith(p, StringComparison.Ordinal))) continue;

            var sm = r.sharedMaterial;
            if (sm == null) continue;
            // Faces already wearing one of the clones still qualify, so a re-sweep picks up the
            // faces that an earlier sweep dressed.
            if (sm != _earth && sm != _floor && sm != _timber
                && !sm.name.StartsWith(CleanConcrete, StringComparison.Ordinal)) continue;
            if (!CellarZone.Contains(r.bounds.center)) continue;

            var onStair = id.StartsWith("stair-", StringComparison.Ordinal) || id == "cellar-floor";
            if (onStair) stair++;

            // Timber ids take timber when it exists. Stair ids and "cellar-floor" take floor.
            // Everything else, and timber ids when timber is missing, takes earth.
            var m = id.StartsWith("timber-", StringComparison.Ordinal) && _timber != null ? _timber : onStair ? _floor : _earth;
            r.sharedMaterial = m;
            // Timber faces cast no shadow and blend light probes, and are handed to the cellar
            // lights straight away.
            if (m == _timber) { r.shadowCastingMode = ShadowCastingMode.Off; r.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.BlendProbes; MotelCellarLights.Own(r); }
            Dug.Add((r, m!));
            n++;
        }

        // Dug stays empty here, so the next Tick sweeps again, but only when DugGate reports it is
        // due.
        if (n == 0)
        {
            Mod.Warn("Motel cellar: no concrete faces found to dress as dug earth; searching again in 5 s, at most 3 times per world state.");
            return;
        }
        Mod.Log($"Motel cellar: {n} concrete faces dressed as dug earth, {stair} of them as trodden floor ({string.Join(", ", Dug.Take(6).Select(s => s.r.name.Replace("MapExpansions.Panel.", "")))}{(Dug.Count > 6 ? ", ..." : "")}).");
    }

    // The arch frame, turned so its +z faces away from the annex, with mesh colliders off its own meshes
    private static void PlaceArchFrame(Transform root)
    {
        // Spawned facing -z at x -69 on the annex's north line, so the frame is meant to extend
        // north into the room.
        var archMarker = new Vector3(-69f, Floor, AnnexNorth);
        var go = TalreTiaAssets.Spawn(Group, "arch_frame", root, archMarker, Quaternion.LookRotation(Vector3.back));
        if (go == null) { Mod.Warn("Motel cellar liner: no arch frame model; the arch keeps its concrete faces."); return; }

        var before = RendererBounds(go);
        // A bounds centre south of the marker means the model extends into the annex, and a half
        // turn about the marker puts it back.
        if (before.center.z < archMarker.z)
        {
            go.transform.RotateAround(archMarker, Vector3.up, 180f);
            Mod.Warn("Motel cellar liner: the arch frame came in facing the other way; turned round.");
            before = RendererBounds(go);
        }

        // Strip the packaged prefab's own colliders first
        foreach (var own in go.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(own);
        // Object.Destroy is deferred to the end of the frame, and the list above was taken before
        // these MeshColliders were added, so the new colliders survive.
        var n = 0;
        foreach (var mf in go.GetComponentsInChildren<MeshFilter>(true))
        {
            if (mf.sharedMesh == null) continue;
            mf.gameObject.AddComponent<MeshCollider>().sharedMesh = mf.sharedMesh;
            n++;
        }
        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            r.shadowCastingMode = ShadowCastingMode.Off;
        // Kept for IsTimber, which treats every renderer under the frame as timber.
        _arch = go.transform;
        _placed++;
        Mod.Log($"Motel cellar liner: arch frame at {archMarker.ToString("F2")}, bounds {before.min.ToString("F2")} to {before.max.ToString("F2")}, {n} collider(s).");
    }

    /// <summary>
    /// World bounds of every renderer, inactive ones included. With no renderers it is a zero-size
    /// box at the object's position.
    /// </summary>
    private static Bounds RendererBounds(GameObject go)
    {
        var rs = go.GetComponentsInChildren<Renderer>(true);
        if (rs.Length == 0) return new Bounds(go.transform.position, Vector3.zero);
        var b = rs[0].bounds;
        for (var i = 1; i < rs.Length; i++) b.Encapsulate(rs[i].bounds);
        return b;
    }

    /// <summary>
    /// Placement order matters: the shell's outcome decides which panels get built, and the tally
    /// needs the shell or wall_a. Each step catches its own exceptions, so one failing part leaves
    /// the others in place.
    /// </summary>
    internal static void Ensure()
    {
        if (_root != null || _tried) return;
        _tried = true;

        if (!TalreTiaAssets.Available)
        {
            Mod.Log("Motel cellar liner: no TalreTia models; the cellar keeps its concrete faces.");
            return;
        }

        var go = new GameObject("Based_MotelCellarLiner");
        Transform? surface = null;
        // Falls back to wall_a, the first entry in Panels, as the tally host.
        var main = Panels[0].Name;
        try
        {
            surface = PlaceShell(go.transform);
            if (surface != null) main = Shell;
        }
        catch (Exception e) { Mod.Error($"Motel cellar liner: the room shell failed; the room gets panels: {e}"); }
        var build = surface != null;
        // Starts at shell plus arch when the shell was placed, or at the arch alone when it was
        // not. Each panel attempted below adds one.
        _expected = build ? 2 : 1;

        try { PlaceArchFrame(go.transform); }
        catch (Exception e) { Mod.Error($"Motel cellar liner: the arch frame failed; the arch keeps its concrete faces: {e}"); }

        // With the shell in place only the panels it doesn't replace are built
        foreach (var p in Panels)
            if (!build || !ShellReplaces.Contains(p.Name))
            {
                _expected++;
                try
                {
                    var t = Place(go.transform, p);
                    if (t != null && p.Name == "wall_a") surface = t;
                }
                catch (Exception e) { Mod.Error($"Motel cellar liner: panel {p.Name} failed: {e}"); }
            }

        try { PlaceCorners(go.transform); }
        catch (Exception e) { Mod.Error($"Motel cellar liner: the corner fillets failed; the corners stay as the panels meet: {e}"); }

        // The corner fillets alone do not keep the root, because they never add to _placed.
        if (_placed == 0) { UnityEngine.Object.Destroy(go); Mod.Warn("Motel cellar liner: no panel could be placed; the cellar keeps its concrete faces."); return; }
        _root = go;
        // The tally is placed only once the root is kept, so a discarded root leaves _tally at
        // "n/a".
        PlaceTally(surface, main);
        UnityEngine.Physics.SyncTransforms(); // the fresh colliders, for raycasts in the same frame
        Mod.Log($"Motel cellar liner built: {_placed}/{_expected} panels ({(build ? "dug shell for the room" : "flat panels only")}), tally {_tally}.");
    }

    /// <summary>
    /// Spawns the shell at RoomOrigin. It finds the quarter turn that brings the north-east marker
    /// within 0.3 m of RoomFar. It then turns the shell, scales it in depth and adds colliders.
    /// Returns null, with the shell destroyed, whenever the fit fails.
    /// </summary>
    private static Transform? PlaceShell(Transform root)
    {
        if (TalreTiaAssets.Find(Group, Shell) == null) return null;

        var go = TalreTiaAssets.Spawn(Group, Shell, root, RoomOrigin, Quaternion.identity);
        if (go == null) return null;

        var marker = TalreTiaAssets.Part(go, Group, Shell, "room_a_marker_ne");
        if (marker == null)
        {
            Mod.Warn("Motel cellar liner: the room shell has no marker; the room gets panels.");
            UnityEngine.Object.Destroy(go);
            return null;
        }

        // The marker's own world centre picks the quarter turn that puts it on the room's far corner
        var markerRenderer = marker.GetComponentInChildren<Renderer>();
        // A renderer's bounds centre gives the marker's visible position, which can differ from
        // its pivot.
        var at = markerRenderer != null ? markerRenderer.bounds.center : marker.transform.position;
        // The marker only serves for measuring and is removed from the shell.
        UnityEngine.Object.Destroy(marker);

        var turn = 0;
        var miss = float.MaxValue;
        // Turns the marker about RoomOrigin around world y. For example, a marker offset of (5.68,
        // 2.82, 4.65) gives a miss of 0 at 0°. At 90° that offset becomes (4.65, 2.82, -5.68),
        // which misses RoomFar by about 11.2 m.
        for (var degrees = 0; degrees < 360; degrees += 90)
        {
            var off = (RoomOrigin + Quaternion.Euler(0f, degrees, 0f) * (at - RoomOrigin) - RoomFar).magnitude;
            if (off < miss)
            {
                miss = off;
                turn = degrees;
            }
        }

        if (miss > 0.3f)
        {
            Mod.Warn($"Motel cellar liner: the room shell's marker misses the north-east corner by {miss:0.00} m (at {at} before turning); the room gets panels.");
            UnityEngine.Object.Destroy(go);
            return null;
        }

        // Applies the best turn on top of the spawn rotation, then pins the shell back on
        // RoomOrigin, which the turn was computed about.
        go.transform.rotation = Quaternion.Euler(0f, turn, 0f) * go.transform.rotation;
        go.transform.position = RoomOrigin;

        // Depth scale about the room origin, through a wrapper so the shell's own transform stays unscaled
        var depth = 0.9810118f;
        var fit = new GameObject("room_a-fit");
        fit.transform.SetParent(root, false);
        fit.transform.SetPositionAndRotation(RoomOrigin, Quaternion.identity);
        go.transform.SetParent(fit.transform, true);
        fit.transform.localScale = new Vector3(1f, 1f, depth);
        // Quiet runs before the MeshColliders below are added, so it removes only the bundle's own
        // colliders.
        Quiet(go);

        var colliders = 0;
        foreach (var mf in go.GetComponentsInChildren<MeshFilter>(true))
        {
            // Parts whose names contain "roots" or "marker" are skipped, so they get no collider
            // and raycasts pass through them.
            if (mf.sharedMesh == null || mf.name.Contains("roots") || mf.name.Contains("marker")) continue;
            mf.gameObject.AddComponent<MeshCollider>().sharedMesh = mf.sharedMesh;
            colliders++;
        }

        var roots = TalreTiaAssets.Part(go, Group, Shell, "room_a_roots");
        if (roots != null) Quiet(roots);
        else Mod.Warn("Motel cellar liner: the room shell has no hanging roots.");

        _placed++;
        Mod.Log($"Motel cellar liner: room shell turned {turn}°, marker off by {miss:0.000} m, depth x{depth:0.0000}, {colliders} collider(s), roots {roots != null}.");
        return go.transform;
    }

    /// <summary>
    /// Casts up to 3 m, ignoring triggers, and keeps the nearest hit on the liner's own colliders.
    /// On a miss it returns false, and point stays equal to from.
    /// </summary>
    internal static bool Surface(Vector3 from, Vector3 direction, out Vector3 point)
    {
        point = from;
        if (_root == null) return false;

        var best = float.MaxValue;
        foreach (var hit in Physics.RaycastAll(from, direction, 3f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
        {
            // Hits on map or other colliders are ignored, even when they are closer.
            if (hit.collider == null || !hit.collider.transform.IsChildOf(_root.transform) || hit.distance >= best) continue;
            best = hit.distance;
            point = hit.point;
        }
        return best < float.MaxValue;
    }

    /// <summary>
    /// Returns every field to the state before the first build, so the next Tick creates the
    /// materials and the liner again. It only drops the reference to the old root.
    /// </summary>
    internal static void Reset()
    {
        _root = null;
        _shown = null;
        _tried = false;
        _next = 0f;
        _placed = _expected = 0;
        _tally = "n/a";
        Dug.Clear();
        if (_timber != null) UnityEngine.Object.Destroy(_timber);
        if (_floor != null) UnityEngine.Object.Destroy(_floor);
        if (_earth != null) UnityEngine.Object.Destroy(_earth);
        _timber = null;
        _floor = null;
        _earth = null;
        _arch = null;
        DugGate.Reset();
        _dugWarned = false;
    }

    /// <summary>
    /// Status text. "not tried" means Ensure never ran, and "not built" means it ran without
    /// keeping a root.
    /// </summary>
    internal static string Describe() =>
        "cellar liner: " + (_root != null ? $"built, {_placed}/{_expected} panels" : _tried ? "not built" : "not tried")
        + $", tally {_tally}.";

    /// <summary>
    /// Spawns the part at the world origin and measures its world extents. It maps the thinnest
    /// axis onto Inward, the longest remaining axis onto Width and the other onto Up, and snaps the
    /// low corner onto the panel origin. A Start, End or Tall panel is then stretched through a
    /// wrapper.
    /// </summary>
    private static Transform? Place(Transform root, Panel panel)
    {
        var go = TalreTiaAssets.Spawn(Group, panel.Name, root, Vector3.zero, Quaternion.identity);
        if (go == null) return null;
        Quiet(go);

        var mf = go.GetComponentInChildren<MeshFilter>();
        var mesh = mf != null ? mf.sharedMesh : null;
        if (mesh == null || !mesh.isReadable)
        {
            Mod.Warn($"Motel cellar liner: {panel.Name} {(mesh == null ? "has no mesh" : "has a mesh that is not readable")}.");
            UnityEngine.Object.Destroy(go);
            return null;
        }

        // Measure the mesh in world space at its spawn transform
        var m = mf!.transform.localToWorldMatrix;
        // The vertices are read straight from the mesh data, so the mesh must be readable for this
        // measurement.
        var verts = mesh.vertices;
        var min = Vector3.positiveInfinity;
        var max = Vector3.negativeInfinity;
        for (var i = 0; i < verts.Length; i++)
        {
            var wp = m.MultiplyPoint3x4(verts[i]);
            min = Vector3.Min(min, wp);
            max = Vector3.Max(max, wp);
        }

        var size = max - min;
        // first is the smallest extent, meaning the plate's thickness. With a size of (0.2, 2.8,
        // 5.7), first is x, tall is z (5.7) and deep is y (2.8).
        var first = size.x <= size.y && size.x <= size.z ? 0 : size.y <= size.z ? 1 : 2;
        var second = (first + 1) % 3;
        var third = (first + 2) % 3;
        var tall = size[second] >= size[third] ? second : third;           // plate-width axis
        var deep = tall == second ? third : second;    // relief axis

        // Anchor = the low corner of the mesh along the two plate axes
        var outerMax = float.MaxValue;
        // Picks the vertex with the smallest combined offset from the minimum along tall and deep,
        // which is the one nearest the low corner, and takes its coordinate across the thickness.
        var outerFace = min[first];
        for (var i = 0; i < verts.Length; i++)
        {
            var wp = m.MultiplyPoint3x4(verts[i]);
            var rank = wp[tall] - min[tall] + (wp[deep] - min[deep]);
            if (rank < outerMax) { outerMax = rank; outerFace = wp[first]; }
        }
        // U points from that corner's face toward the middle of the thickness, so the corner's
        // face ends up on the panel's back and the rest faces Inward.
        var sign = (min[first] + max[first]) * 0.5f >= outerFace ? 1f : -1f;

        var W = Axis(deep);
        var U = Axis(first) * sign;
        var V = Axis(tall);

        // Keep the mesh's handedness matching the panel's
        var chirality = Vector3.Dot(Vector3.Cross(V, W), U);
        // The two triples have opposite handedness when the product is negative. Flipping V then
        // keeps rot a proper rotation.
        if (chirality * Vector3.Dot(Vector3.Cross(panel.Width, panel.Up), panel.Inward) < 0)
            V = -V;
        var reflected = Vector3.Dot(V, Axis(tall)) < 0;

        // Sends U onto Inward and W onto Up. V must then land on Width, otherwise the part is
        // destroyed and skipped.
        var rot = Quaternion.LookRotation(panel.Inward, panel.Up) * Quaternion.Inverse(Quaternion.LookRotation(U, W));
        if (Vector3.Dot(rot * V, panel.Width) < 0.99f)
        {
            Mod.Warn($"Motel cellar liner: {panel.Name} does not line up with its face (width {rot * V} against {panel.Width}); skipped.");
            UnityEngine.Object.Destroy(go);
            return null;
        }

        // Snap the anchor corner onto the panel's origin; a mirrored mesh anchors at the other end of its width
        var p = Vector3.zero;
        // Anchor in world space at the spawn transform. A flipped V starts its width from the max
        // end instead.
        p[tall] = reflected ? max[tall] : min[tall];
        p[deep] = min[deep];
        p[first] = outerFace;
        go.transform.rotation = rot * go.transform.rotation;
        // Because the part was spawned at the world origin, rotating it by rot moves the anchor to
        // rot * p. Subtracting that puts the anchor exactly on the inset origin.
        go.transform.position = panel.Origin + panel.Inward * Gap - rot * p;
        _placed++;

        var note = "";
        if (panel.Start > 0 || panel.End > 0 || panel.Tall)
        {
            var h = size[tall];
            var d = size[deep];
            var extraD = panel.Tall ? Under : 0f;
            var extraU = panel.Tall ? Over : 0f;

            var holder = new GameObject(panel.Name + "-fit");
            holder.transform.SetParent(root, false);
            holder.transform.SetPositionAndRotation(panel.Origin + panel.Inward * Gap, Quaternion.LookRotation(panel.Inward, panel.Up));
            go.transform.SetParent(holder.transform, true);
            // Scales about the inset origin in the face's own frame. For a plate 4 m wide with
            // Start and End at 0.06, x becomes 4.12/4 = 1.03. Tall panels also scale their height
            // by (d + 0.07)/d.
            holder.transform.localScale = new Vector3(
                (h + panel.Start + panel.End) / h, (d + extraD + extraU) / d, 1f);
            // Scaling about the start corner grows the plate only forward, so shifting back by
            // Start and down by Under spreads the overlap over both ends and below the floor.
            holder.transform.position -= panel.Width * panel.Start + panel.Up * extraD;
            note = $", reaches {panel.Start:0.00}/{panel.End:0.00} m past its ends"
                + (panel.Tall ? " and under the floor" : "");
        }
        Mod.Log($"Motel cellar liner: {panel.Name} {size[tall]:0.00} x {size[deep]:0.00} m, relief {size[first]:0.000} m, at {panel.Origin}{note}.");
        return go.transform;
    }

    // The annex cellar's corner fillets, each facing into the annex
    private static readonly (string Name, Vector3 At, Vector3 Face)[] Corners =
    {
        ("south-west", new Vector3(West, -2.44f, AnnexSouth), new Vector3(1, 0, 1)),
        ("south-east", new Vector3(AnnexEast, -2.44f, AnnexSouth), new Vector3(-1, 0, 1)),
        ("north-east", new Vector3(AnnexEast, -2.44f, AnnexNorth), new Vector3(-1, 0, -1)),
    };

    /// <summary>
    /// Corner fillets are skipped when the bundle has none. A failed spawn skips only that one
    /// corner.
    /// </summary>
    private static void PlaceCorners(Transform root)
    {
        if (TalreTiaAssets.Find(Group, "cellar_corner") == null) { Mod.Log("Motel cellar liner: the bundle has no corner fillet; the annex cellar's corners stay as the panels meet."); return; }
        var n = 0;
        foreach (var (name, at, face) in Corners)
        {
            // Each fillet sits 4 cm below Floor, turned so its +z points diagonally into the
            // annex.
            var go = TalreTiaAssets.Spawn(Group, "cellar_corner", root, at, Quaternion.LookRotation(face.normalized, Vector3.up));
            if (go == null) continue;
            go.name = "cellar_corner-" + name;
            Quiet(go);
            n++;
        }
        Mod.Log($"Motel cellar liner: {n}/{Corners.Length} corner fillets.");
    }

    /// <summary>
    /// 0 is x, 1 is y, and any other index is z.
    /// </summary>
    private static Vector3 Axis(int i) => i == 1 ? Vector3.up : i == 0 ? Vector3.right : Vector3.forward;

    // Liner parts: no colliders of their own, shadows on
    private static void Quiet(GameObject go)
    {
        // Because Destroy is deferred, a component added after this call is not in the list and
        // stays.
        foreach (var c in go.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(c);
        foreach (var r in go.GetComponentsInChildren<Renderer>(true)) r.shadowCastingMode = ShadowCastingMode.On;
    }
}
