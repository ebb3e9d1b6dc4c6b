/*
 * Matches the false wall's skirting boards to a board found at the side wall's foot, makes the
 * trim round the stair's opening matte, and adds the motel room to the hiring location choices.
 * Tick is polled: Matched checks that the Done list still holds both boards wearing the cached
 * _board material, and work only proceeds when Gate.Due() allows it. FindSideBoard fills the
 * shared _board, _top and _anchor fields once, and then each board is recoloured, raised and
 * anchored. Matte builds materials through a name-keyed cache. Reset empties all this state. The
 * Postfix separately checks the dialogue label, initialization, annex stage, ownership and
 * duplicates before adding a choice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Il2CppScheduleOne.Dialogue;
using Based.UI;
using Based.Runtime;
using Based.Core;
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Based.Content.MotelRoom;

/// <summary>
/// Gives the false wall's two skirting boards (MapExpansions' <c>false-wall</c> and
/// <c>false-wall-east</c> faces) the material of the board at the side wall's foot, raises them
/// to that board's top and lights them and the wall's faces from that board's probe anchor.
/// Trim faces round the stair's opening get a matte copy of their own material.
/// </summary>
internal static class MotelFalseWallSkirting {
    /// <summary>
    /// Exact scene object names; their count also defines how many entries Done must hold to count
    /// as matched.
    /// </summary>
    private static readonly string[] Boards = {
        "MapExpansions.Panel.false-wall-skirting",
        "MapExpansions.Panel.false-wall-east-skirting"
    };
    private static readonly string[] Lit = {
        "MapExpansions.Panel.false-wall",
        "MapExpansions.Panel.false-wall-east"
    };
    /// <summary>The stair's opening: only trim faces whose centre lies inside it are made matte.</summary>
    private static readonly Bounds Breakthrough = new(new Vector3(-69.140f, 1.60f, 81.180f), new(2.2f, 2.4f, 1.4f));
    /// <summary>
    /// Only renderers with these names are candidates for matting, and then only when their centre
    /// lies inside Breakthrough.
    /// </summary>
    private static readonly HashSet<string> StairFacing = new() {
        "MapExpansions.Panel.gap-threshold",
        "MapExpansions.Panel.gap-jamb-west-south",
        "MapExpansions.Panel.gap-jamb-west-north",
        "MapExpansions.Panel.gap-jamb-west-casing-head",
    };
    /// <summary>
    /// Keyed by source material name, so every face sharing one source shares one matte.
    /// </summary>
    private static readonly Dictionary<string, Material> Mattes = new();
    private static readonly WorldStateGate Gate = new("Motel false wall skirting", 3, 3f,
        new[] { "based_motel_annex", "based_motel_backroom" });
    private static readonly List<Renderer> Done = new();

    /// <summary>One matte per source material, shared by its faces.</summary>
    private static Material Matte(Material source) {
        // A cached matte that Unity has destroyed compares equal to null and is rebuilt.
        if (Mattes.TryGetValue(source.name, out var matte) && matte != null) {
            return matte;
        }
        matte = new Material(source) { name = source.name + "_matte" };
        // Cap the smoothness so the face reads matte.
        if (matte.HasProperty("_Smoothness")) {
            // Only lowers the value: a source at 0.5 becomes 0.12, while one at 0.05 stays 0.05.
            matte.SetFloat("_Smoothness", Mathf.Min(matte.GetFloat("_Smoothness"), 0.12f));
        }
        if (matte.HasProperty("_Glossiness")) {
            matte.SetFloat("_Glossiness", Mathf.Min(matte.GetFloat("_Glossiness"), 0.12f));
        }
        // No environment reflections either.
        if (matte.HasProperty("_EnvironmentReflections")) {
            matte.SetFloat("_EnvironmentReflections", 0);
        }
        matte.EnableKeyword("_ENVIRONMENTREFLECTIONS_OFF");
        // Keeps the unshared copy alive through unused-asset unloading while the cache still
        // refers to it.
        matte.hideFlags |= HideFlags.DontUnloadUnusedAsset;
        Mattes[source.name] = matte;
        return matte;
    }

    private static Material? _board;
    private static float _top;
    private static Renderer? _anchor;
    private static bool _reported;

    internal static void Reset() {
        Done.Clear();
        _board = null;
        _anchor = null;
        _reported = false;
        Gate.Reset();
    }

    /// <summary>
    /// Returns false if a board renderer was destroyed or its material no longer equals _board,
    /// which starts the match again.
    /// </summary>
    private static bool Matched() {
        if (Done.Count != Boards.Length) {
            return false;
        }
        foreach (var board in Done) {
            if (board == null || board.sharedMaterial != _board) {
                return false;
            }
        }
        return true;
    }

    internal static void Tick() {
        if (Matched()) {
            return;
        }
        // Two entries held but not matched means a matched board was replaced or its material
        // changed, so the list is emptied and the gate retried.
        if (Done.Count == Boards.Length) {
            Mod.Log("Motel annex: a matched skirting board was replaced; matching again.");
            Done.Clear();
            Gate.Retry();
        }
        if (!Gate.Due()) {
            return;
        }

        // Boards not yet in the scene are dropped; at least one must exist to proceed.
        var boards = Boards.Select(n => GameObject.Find(n)?.GetComponent<MeshRenderer>())
            .Where(r => r != null).Cast<Renderer>().ToList();
        if (boards.Count == 0) {
            return;
        }
        // The side board is searched only while nothing is cached; later passes reuse the cached
        // material, top and anchor.
        if (_board == null || _anchor == null) {
            if (!FindSideBoard()) {
                return;
            }
        }

        Done.Clear();
        foreach (var board in boards) {
            board.sharedMaterial = _board;
            Raise(board, _top);
            Anchor(board);
            Done.Add(board);
        }
        // The wall's own faces take the side board's probe anchor too.
        var litAnchored = 0;
        foreach (var name in Lit) {
            var face = GameObject.Find(name)?.GetComponent<MeshRenderer>();
            if (face == null) {
                continue;
            }
            Anchor(face);
            litAnchored++;
        }
        // The trim round the stair's opening is made matte, only within the opening.
        var stairFaces = 0;
        // Scans every mesh renderer in the scene on each pass that reaches this point.
        foreach (var face in Object.FindObjectsOfType<MeshRenderer>()) {
            if (face == null || !StairFacing.Contains(face.name)) {
                continue;
            }
            // The opening spans x −70.24 to −68.04, y 0.40 to 2.80 and z 80.48 to 81.88, so a
            // listed face centred at y 0.3 keeps its material.
            var bounds = Breakthrough;
            if (bounds.Contains(face.bounds.center)) {
                var source = face.sharedMaterial;
                // Skipping names ending in _matte stops a later pass from building a matte of a
                // matte.
                if (source != null && !source.name.EndsWith("_matte", StringComparison.Ordinal)) {
                    face.sharedMaterial = Matte(source);
                    stairFaces++;
                }
            }
        }
        if (stairFaces > 0) {
            Mod.Log($"Motel annex: {stairFaces} trim face(s) round the stair's opening made matte.");
        }
        Mod.Log("Motel annex: false wall's skirting matched to the side wall's board ('" + _board!.name + "', top at " +
            _top.ToString("0.000") + ", " + boards.Count + " board(s), light from '" + _anchor!.name + "' for " +
            (boards.Count + litAnchored) + " face(s)).");
    }

    /// <summary>Lights the renderer from the side board's probe anchor (or its transform).</summary>
    private static void Anchor(Renderer r) {
        if (_anchor == null) {
            return;
        }
        r.lightProbeUsage = _anchor.lightProbeUsage;
        // Falls back to the side board's own transform when it has no explicit probe anchor.
        r.probeAnchor = _anchor.probeAnchor != null ? _anchor.probeAnchor : _anchor.transform;
    }

    /// <summary>
    /// Looks for the board at the west wall's foot: a flat sub-mesh whose bottom sits near 0.72,
    /// checked through its own sub-mesh bounds in world space. A later renderer only replaces the
    /// candidate when it is not a MapExpansions piece and the candidate is. Every sub-mesh near the
    /// foot is logged once.
    /// </summary>
    private static bool FindSideBoard() {
        // The foot of the west wall, one line above the floor.
        var zone = new Bounds(new Vector3(-73.84f, 0.84f, 79.400f), new(0.3f, 0.30f, 2.4f));
        var across = new List<string>();
        (Renderer r, Material m, Bounds b)? candidate = null;
        foreach (var r in Object.FindObjectsOfType<MeshRenderer>()) {
            // The false wall's own boards are skipped so they cannot be chosen as their own
            // source.
            if (r == null || !r.bounds.Intersects(zone) || Boards.Contains(r.name)) {
                continue;
            }
            var mesh = r.GetComponent<MeshFilter>()?.sharedMesh;
            var mats = r.sharedMaterials;
            if (mesh == null) {
                continue;
            }
            // Stops at whichever of sub-meshes or materials runs out first, so each sub-mesh is
            // paired with its material slot.
            for (var i = 0; i < mesh.subMeshCount && i < mats.Length; i++) {
                if (mats[i] == null) {
                    continue;
                }
                // Sub-mesh bounds are local, so they are converted before testing against the
                // world-space zone.
                var p = World(r.transform, mesh.GetSubMesh(i).bounds);
                if (p.Intersects(zone)) {
                    across.Add(r.name + "[" + i + "] '" + mats[i].name + "' y " + p.min.y.ToString("0.000") + ".." + p.max.y.ToString("0.000"));
                    // A flat piece whose bottom sits at the board's height.
                    if (p.size.y is > 0.06f and < 0.30f && Mathf.Abs(p.min.y - 0.72f) < 0.06f) {
                        // A piece that is not MapExpansions' own is preferred over one that is.
                        if (candidate == null || (!r.name.StartsWith("MapExpansions.Panel.", StringComparison.Ordinal)
                                && candidate.Value.r.name.StartsWith("MapExpansions.Panel.", StringComparison.Ordinal))) {
                            candidate = (r, mats[i], p);
                        }
                    }
                }
            }
        }
        if (!_reported) {
            // At most ten entries are logged, and only once until Reset clears _reported.
            Mod.Log("Motel annex: near the west wall's foot: " + (across.Count == 0 ? "nothing" : string.Join("; ", across.Take(10))) + ".");
            _reported = true;
        }
        if (candidate == null) {
            Mod.Warn("Motel annex: no skirting board found at the west wall's foot; the false wall keeps its own skirting.");
            return false;
        }
        _board = candidate.Value.m;
        _top = candidate.Value.b.max.y;
        _anchor = candidate.Value.r;
        return true;
    }

    private static Bounds World(Transform t, Bounds local) {
        // Starts as an empty box at the transformed centre, which lies inside the final box
        // anyway.
        var w = new Bounds(t.TransformPoint(local.center), Vector3.zero);
        for (var i = 0; i < 8; i++) {
            // Each bit of i picks a sign per axis: i = 5 (binary 101) gives the corner at +x, −y,
            // +z; all eight transformed corners give an axis-aligned world box.
            w.Encapsulate(t.TransformPoint(local.center +
                Vector3.Scale(local.extents, new Vector3(
                    (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
        }
        return w;
    }

    /// <summary>
    /// Scales the renderer along its local axis closest to world up so that its top reaches
    /// <paramref name="world"/>, then moves it back so its bottom stays where it was.
    /// </summary>
    private static void Raise(Renderer r, float world) {
        var game = r.bounds;
        var intended = game.size.y;
        var target = world - game.min.y;
        // Skips degenerate boards, targets at or below the bottom, and changes under 0.002; a
        // board from 0.70 to 0.80 with a top of 0.84 has target 0.14 against 0.10.
        if (intended < 0.02f || target < 0.02f || Mathf.Abs(target - intended) < 0.002f) {
            return;
        }
        var t = r.transform;
        var axis = 0;
        var best = 0f;
        // Picks the local axis whose world direction is most nearly vertical; on a tie the lower
        // index stays, because the comparison is strict.
        for (var a = 0; a < 3; a++) {
            var dir = Vector3.zero;
            dir[a] = 1;
            var f = Mathf.Abs(Vector3.Dot(t.TransformDirection(dir).normalized, Vector3.up));
            if (f > best) {
                best = f;
                axis = a;
            }
        }
        var scale = t.localScale;
        // In the example the axis scale is multiplied by 1.4; a lower top shrinks the board
        // instead.
        scale[axis] *= target / intended;
        t.localScale = scale;
        // Scaling about the pivot moves the bottom, so the renderer is shifted by the difference
        // between the old and new bottoms.
        t.position += Vector3.up * (game.min.y - r.bounds.min.y);
    }
}

/// <summary>
/// Adds the motel room to the places offered when hiring staff, once its annex is finished
/// and the room is owned.
/// </summary>
[HarmonyPatch(typeof(DialogueController_Fixer), nameof(DialogueController_Fixer.ModifyChoiceList))]
internal static class MotelFixerChoice {
    private static bool _offLogged;
    private const string SelectLocation = "SELECT_LOCATION";

    /// <summary>
    /// Runs after the game builds its choice list, and only touches the list for the
    /// location-selection dialogue.
    /// </summary>
    private static void Postfix(string dialogueLabel,
        ref Il2CppSystem.Collections.Generic.List<DialogueChoiceData> existingChoices) {
        if (dialogueLabel != SelectLocation) {
            return;
        }
        if (!Mod.Initialized) {
            // Logs once while uninitialized; later calls return quietly.
            if (!_offLogged) {
                Mod.Log("Hiring: Based is not initialized (see its start-up lines); the motel room is not offered.");
            }
            _offLogged = true;
            return;
        }
        try {
            var site = Mod.FindSite("donna.motelroom")!;
            // Each refusal below is logged every time the location list is built.
            if (Mod.StageOf(site, "donna.motel-annex") != UpgradeStage.Complete) {
                Mod.Log("Hiring: the motel room is not offered, its annex is not finished.");
                return;
            }
            if (!Mod.Owns(site)) {
                Mod.Log("Hiring: the motel room is not offered, it is not owned.");
                return;
            }
            if (existingChoices == null) {
                Mod.Warn("Hiring: the motel room cannot be offered, the game passed no choice list.");
                return;
            }
            var id = site.Base.PropertyId;
            // A choice whose label already equals the property id stops a second copy from being
            // added.
            for (var i = 0; i < existingChoices.Count; i++) {
                if (existingChoices[i]?.ChoiceLabel == id) {
                    Mod.Log("Hiring: the motel room is already among the places.");
                    return;
                }
            }
            existingChoices.Add(new DialogueChoiceData {
                ChoiceText = Text.T(site.PropertyName),
                ChoiceLabel = id
            });
            Mod.Log("Hiring: the motel room is offered as a place for staff.");
        } catch (Exception ex) {
            Mod.Warn("Hiring: adding the motel room to Manny's places failed: " + ex);
        }
    }
}
