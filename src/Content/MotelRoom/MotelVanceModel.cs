/*
 * Gives one NPC an imported skinned body that rides the vanilla skeleton, poses it from its own
 * clips, and restores the vanilla look if anything goes wrong. Attach finds the vanilla body and
 * fits the imported skeleton onto it (Align). It then rebinds each imported mesh to the vanilla
 * bones (Bind), decodes the pose clips and hides the vanilla renderers; every failure path ends in
 * Detach, which undoes all of this. Each frame Keep reasserts the hide, and LateTick, run after
 * the Animator, writes clip poses over its output. SetStanding moves him between the kneeling
 * loop, the get-up, standing under the Animator and the get-up played in reverse. All state is
 * static, so only one avatar carries the model at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Based.Runtime;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.NPCs;
using UnityEngine;
using Avatar = Il2CppScheduleOne.AvatarFramework.Avatar;
using Object = UnityEngine.Object;

namespace Based.Content.MotelRoom;

// DOCS: MotelRoom.md | Mr. Vance's own body, riding on the vanilla Avatar. The vanilla body is not replaced: `Animator.CrossFade` writes the
//       whole skeleton per frame, so any driver that tried to own the bones gets reset before the frame is drawn. The TalreTia model is
//       parented under the Avatar's container instead and follows it bone for bone, skinned straight against the vanilla skeleton; the
//       vanilla body renderers are hidden while it is on. If anything fails to attach, the vanilla body stays.

internal static class MotelVanceModel
{
    /// <summary>
    /// Asset group searched in TalreTiaAssets for the body model.
    /// </summary>
    private const string Group = "vance";
    /// <summary>
    /// Degrees added about the head's local z axis on frames where the head was freshly written.
    /// </summary>
    private const float HeadTilt = 11f;

    // This much of the get-up's time goes on turning the head at his caller.
    private const float HeadLead = 0.25f;

    /// <summary>
    /// Renderers created by Bind; a non-empty list is what makes the model count as Active.
    /// </summary>
    private static readonly List<SkinnedMeshRenderer> Ours = [];
    /// <summary>
    /// Vanilla renderers switched off by Hide, re-enabled by Detach.
    /// </summary>
    private static readonly List<Renderer> Hidden = [];
    /// <summary>
    /// Native pointers of our renderers, so Hide recognises them by pointer rather than by wrapper
    /// reference.
    /// </summary>
    private static readonly HashSet<IntPtr> OurPointers = [];
    /// <summary>
    /// Vanilla bones that Pose writes, sorted parents first by BuildTargets.
    /// </summary>
    private static readonly List<Target> Targets = [];
    private static readonly Dictionary<string, Clip> Clips = [];
    /// <summary>
    /// Per clip, bone name to column in that clip's rotation table; kept apart from Clip so Pose
    /// can look a bone up by name.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, int>> ClipBones = [];

    private static NPC? _native;
    private static Transform? _container;
    private static Animator? _animator;
    private static Transform? _hips;
    private static Transform? _head;
    /// <summary>
    /// Rest position of the vanilla hips in container space, the origin that clip hip offsets are
    /// added to.
    /// </summary>
    private static Vector3 _hipsRest;

    // The two spaces differ: clip rotations are on the Mixamo skeleton, which is the model's scale, so they conjugate with the
    // model-to-container rotation only; hip translations are in that same scale and need the whole transform.
    private static Quaternion _modelToContainer = Quaternion.identity;
    /// <summary>
    /// Maps the import root's space into the container's space, including the fitted scale; set by
    /// Align and used by Bind and Pose.
    /// </summary>
    private static Matrix4x4 _rootToContainer = Matrix4x4.identity;
    private static Mode _mode = Mode.Off;
    /// <summary>
    /// Time.time at which the current clip started; LateTick measures clip time from it.
    /// </summary>
    private static float _clipStart;
    /// <summary>
    /// Unscaled time of the next full Hide rescan in Keep.
    /// </summary>
    private static float _nextScan;
    /// <summary>
    /// Last visibility Keep applied to our meshes, so the renderers are only touched when it
    /// changes.
    /// </summary>
    private static bool _shown = true;
    /// <summary>
    /// Where the caller stands; stored by SetStanding even while inactive and read by LeadWithHead.
    /// </summary>
    private static Vector3? _lookAt;

    // The crack moments of the get-up, computed once; the kneel-down takes the same list played back from the clip's end.
    private static float[]? _cracks;

    /// <summary>
    /// True as soon as Bind has created at least one renderer.
    /// </summary>
    internal static bool Active => Ours.Count > 0;
    /// <summary>
    /// Set by Bind when a mesh named vance_lamp is bound; cleared by Detach.
    /// </summary>
    internal static bool HasLamp { get; private set; }
    private static string _state = "not attached";

    /// <summary>
    /// Kneel loops kneel_scratch, StandUp and KneelDown play stand_up forwards and backwards, and
    /// Standing leaves the pose to the Animator.
    /// </summary>
    private enum Mode
    {
        Off,
        Kneel,
        StandUp,
        Standing,
        KneelDown,
    }

    /// <summary>
    /// One decoded clip. Rotations is frame-major: frame f, bone i sits at f * Bones.Length + i.
    /// Hips holds one offset per frame.
    /// </summary>
    private sealed class Clip
    {
        public string Name = "";
        public string[] Bones = Array.Empty<string>();
        public float Fps;
        public int Frames;
        public Vector3[] Hips = Array.Empty<Vector3>();
        public Quaternion[] Rotations = Array.Empty<Quaternion>();
        /// <summary>
        /// Seconds from the first to the last frame: 61 frames at 30 fps give 2 s, and a single
        /// frame gives 0.
        /// </summary>
        public float Length => (Frames - 1) / Fps;
    }

    /// <summary>
    /// One vanilla bone to pose. Rest is the rotation of its bind transform in container space, and
    /// Depth counts its ancestors below the container.
    /// </summary>
    private sealed class Target
    {
        public string Name = "";
        public Transform? Bone;
        public Quaternion Rest;
        public int Depth;
    }

    internal static bool Attach(NPC native)
    {
        // Re-attaching to the NPC that already carries the model is a no-op, so calling this every
        // frame costs nothing.
        if (ReferenceEquals(_native, native) && Active)
        {
            return true;
        }

        // Any earlier attachment, to this NPC or another, is undone first, because all state here
        // is shared.
        Detach();
        _native = native;

        try
        {
            if (!TalreTiaAssets.Available)
            {
                return Fail("no TalreTia models");
            }

            Avatar? avatar = native.Avatar;
            _animator = avatar != null ? avatar.GetComponentInChildren<Animator>(true) : null;

            if (avatar == null || _animator == null)
            {
                return Fail("no avatar or animator");
            }

            _container = _animator.transform;

            SkinnedMeshRenderer? vanilla = VanillaBody(avatar.transform);

            if (vanilla == null)
            {
                return Fail("no vanilla body mesh with bones");
            }

            // Bone name to the vanilla bone and its rest transform in container space; Align, Bind
            // and BuildTargets all read this one map.
            Dictionary<string, (Transform Bone, Matrix4x4 RestPose)> rest = VanillaRest(vanilla, _container);

            if (rest.Count == 0)
            {
                return Fail("the vanilla body has no readable bind poses");
            }

            Transform? bodyModel = TalreTiaAssets.Find(Group, "vance_body");

            if (bodyModel == null)
            {
                return Fail("no vance_body in the bundle");
            }

            // The bundle asset is only read from a throwaway copy: Bind makes its own mesh copies
            // and new hosts under the container, so the copy is destroyed in the finally block
            // whether the attach succeeds or fails.
            GameObject import = Object.Instantiate(bodyModel.root.gameObject);
            import.name = "Based_VanceModelImport";

            try
            {
                SkinnedMeshRenderer[] all = import.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                SkinnedMeshRenderer? skin = null;

                // With several renderers named vance_body, the last one found is used for the fit.
                foreach (SkinnedMeshRenderer candidate in all)
                {
                    if (candidate.name == "vance_body")
                    {
                        skin = candidate;
                    }
                }

                if (skin == null || skin.sharedMesh == null)
                {
                    return Fail("the vance model has no skinned vance_body mesh");
                }

                // Only vance_body is used to fit the skeleton; every other mesh in the import
                // reuses that fit through the import root's space.
                if (!Align(skin, import.transform, rest, out float residual))
                {
                    return Fail("the model's skeleton does not match the vanilla one");
                }

                // Every mesh in the import is rebound, not only vance_body; renderers without a
                // mesh are skipped.
                foreach (SkinnedMeshRenderer renderer in all)
                {
                    if (renderer.sharedMesh != null)
                    {
                        Bind(renderer, import.transform, rest);
                    }
                }

                if (Ours.Count == 0)
                {
                    return Fail("no skinned mesh could be bound");
                }

                // Clips load before BuildTargets and Hide, and the mode choice below depends on
                // them; a missing or unreadable library leaves him Standing under the Animator.
                LoadClips();
                BuildTargets(rest);
                Hide(avatar.transform);

                // He starts kneeling only when the kneel loop exists.
                _mode = Clips.ContainsKey("kneel_scratch") ? Mode.Kneel : Mode.Standing;

                _clipStart = Time.time;

                if (_mode == Mode.Kneel)
                {
                    // The first frames would otherwise be the vanilla crouch, since the avatar's render runs before the game's
                    // LateUpdate hook does.
                    _animator.enabled = false;
                }

                _state =
                    "on: "
                    + Ours.Count
                    + " meshes ("
                    + string.Join(", ", Ours.Select(o => o.name.Replace("Based_Vance_", "")))
                    + "), "
                    + Hidden.Count
                    + " vanilla parts off, clips "
                    + (Clips.Count == 0 ? "none" : string.Join(", ", Clips.Keys))
                    + ", skeleton residual "
                    + residual.ToString("0.000")
                    + " m";

                Mod.Log("Mr. Vance's own model " + _state + ".");
                return true;
            }
            finally
            {
                // Object.Destroy is deferred to the end of the frame, so the import is still
                // readable during the early returns above.
                Object.Destroy(import);
            }
        }
        catch (Exception e)
        {
            Mod.Error("Mr. Vance's own model failed to attach; he keeps the vanilla look: " + e);
            // Restores the vanilla renderers and Animator after a partial attach.
            Detach();
            _state = "failed: " + e.Message;
            return false;
        }
    }

    /// <summary>
    /// Detach runs before the state is written, so the reason survives for Describe.
    /// </summary>
    private static bool Fail(string why)
    {
        // Warn, not Error: he only keeps the vanilla body.
        Mod.Warn("Mr. Vance keeps the vanilla look: " + why + ".");
        Detach();
        _state = "off: " + why;
        return false;
    }

    /// <summary>
    /// Leaves Clips, ClipBones and the crack timings in place, so a later Attach reuses the decoded
    /// library without reading it again.
    /// </summary>
    internal static void Detach()
    {
        // Each entry is checked against null, since the engine may already have destroyed it.
        foreach (SkinnedMeshRenderer part in Ours)
        {
            if (part != null)
            {
                Object.Destroy(part.gameObject);
            }
        }

        foreach (Renderer part in Hidden)
        {
            if (part != null)
            {
                part.enabled = true;
            }
        }

        if (_animator != null)
        {
            _animator.enabled = true;
        }

        Ours.Clear();
        Hidden.Clear();
        OurPointers.Clear();
        Targets.Clear();
        _native = null;
        _container = null;
        _animator = null;
        _head = null;
        _hips = null;
        _mode = Mode.Off;
        _lookAt = null;
        HasLamp = false;
    }

    internal static void Reset()
    {
        // A full clear: unlike Detach, it also drops the decoded clips and crack timings, so the
        // next Attach reloads them.
        Detach();
        Clips.Clear();
        ClipBones.Clear();
        _cracks = null;
        MotelVanceCracks.Reset();
        _state = "not attached";
    }

    internal static string Describe() => "vance model: " + _state + ", mode " + _mode + ".";

    // The game still enables the vanilla body for its route states, so the hide is reapplied rather than set once.
    internal static void Keep(bool shown)
    {
        if (!Active)
        {
            return;
        }

        // The full rescan picks up vanilla renderers created after Attach, at most once every 2 s
        // of unscaled time.
        if (Time.unscaledTime >= _nextScan && _native != null && _native.Avatar != null)
        {
            _nextScan = Time.unscaledTime + 2f;
            Hide(_native.Avatar.transform);
        }

        // Runs on every call, not only on rescans, because the game can switch a hidden renderer
        // back on in between.
        foreach (Renderer part in Hidden)
        {
            if (part != null && part.enabled)
            {
                part.enabled = false;
            }
        }

        if (_shown == shown)
        {
            return;
        }

        _shown = shown;

        foreach (SkinnedMeshRenderer part in Ours)
        {
            if (part != null)
            {
                part.enabled = shown;
            }
        }
    }

    /// <summary>
    /// Moves him towards standing or kneeling, and records where his caller is.
    /// </summary>
    internal static void SetStanding(bool stand, Vector3? lookAt)
    {
        _lookAt = lookAt;

        if (!Active || _animator == null)
        {
            return;
        }

        // Ignores a request for the direction he is already in or heading towards; KneelDown and
        // Kneel both count as down.
        if (stand == (_mode == Mode.Standing || _mode == Mode.StandUp))
        {
            return;
        }

        // Every transition below restarts clip time from now.
        _clipStart = Time.time;

        if (stand)
        {
            // No get-up clip means the down never plays either; the model stands him where he sat and hands him back to the Animator.
            _mode = Clips.ContainsKey("stand_up") ? Mode.StandUp : Mode.Standing;

            if (_mode == Mode.Standing)
            {
                Release();
            }
        }
        else
        {
            // The Animator is switched off before the down starts so it cannot overwrite the first
            // frames of the reversed clip.
            _animator.enabled = false;
            _mode = Clips.ContainsKey("stand_up") ? Mode.KneelDown : Mode.Kneel;
        }

        Mod.Log("Mr. Vance's model: " + _mode + ".");

        // Both transitions play the get-up, the down just backwards, so both take the same crack moments, mirrored for the down.
        if ((_mode == Mode.StandUp || _mode == Mode.KneelDown) && Clips.TryGetValue("stand_up", out var standUp))
        {
            // The crack moments are computed only on the first transition and reused until Reset.
            _cracks ??= MotelVanceCracks.Moments(standUp.Bones, standUp.Rotations, standUp.Frames, standUp.Fps);

            // Mirroring maps each moment m to Length − m and resorts them: with Length 2 and
            // moments 0.5 and 1.2 the down fires at 0.8 and 1.5.
            float[] order =
                _mode == Mode.StandUp
                    ? _cracks
                    : [.. _cracks.Select(m => standUp.Length - m).OrderBy(m => m)];

            // Crack effects are anchored on the hips bone, or on the container when no hips were
            // found.
            MotelVanceCracks.Begin(_mode.ToString(), order, _hips ?? (Transform)_container!);
        }
    }

    // Anything outside `Standing` is a clip he is currently playing.
    internal static bool Posing => Active && _mode != Mode.Standing;

    // After the Animator has written the pose.
    internal static void LateTick()
    {
        // Runs once per frame after the Animator has written its pose.
        if (!Active || _container == null)
        {
            return;
        }

        float time = Time.time - _clipStart;
        // When the Animator is running it has rewritten the head this frame, so the head tilt may
        // be added on top.
        bool headMoved = _animator != null && _animator.enabled;

        switch (_mode)
        {
            case Mode.Kneel:
                headMoved |= Pose("kneel_scratch", time, loop: true);
                break;

            case Mode.StandUp:
                if (Clips.TryGetValue("stand_up", out var rise) && time < rise.Length)
                {
                    headMoved |= Pose("stand_up", time, loop: false);
                    // The head weight reaches 1 after HeadLead seconds of clip time, and
                    // LeadWithHead squares it: at 0.1 s the weight is 0.4 and the turn is 0.16.
                    LeadWithHead(Mathf.Clamp01(time / HeadLead));
                    MotelVanceCracks.Tick(time);
                }
                else
                {
                    // Every crack left is fired before he straightens.
                    MotelVanceCracks.Tick(float.MaxValue);
                    // End runs only after the final Tick, so every remaining moment is played
                    // before the sequence closes.
                    MotelVanceCracks.End(false);

                    // Writes the clip's last frame once more, so the Animator takes him over from
                    // the final standing pose.
                    Pose("stand_up", float.MaxValue, loop: false);
                    _mode = Mode.Standing;
                    _clipStart = Time.time;
                    Release();
                    headMoved = false; // hand the head back to the Animator this same frame
                }

                break;

            case Mode.KneelDown:
                if (Clips.TryGetValue("stand_up", out var fall) && time < fall.Length)
                {
                    // The get-up played backwards.
                    headMoved |= Pose("stand_up", fall.Length - time, loop: false);
                    // Crack time runs forwards here; the moments were already mirrored in
                    // SetStanding.
                    MotelVanceCracks.Tick(time);
                }
                else
                {
                    MotelVanceCracks.Tick(float.MaxValue);
                    MotelVanceCracks.End(false);
                    _mode = Mode.Kneel;
                    _clipStart = Time.time;
                    // Writes the loop's first frame in the same frame, so no gap opens between the
                    // end of the down and the start of the kneel.
                    headMoved |= Pose("kneel_scratch", 0f, loop: true);
                }

                break;
        }

        if (_head == null)
        {
            return;
        }

        // The tilt is multiplied onto the local rotation, so it is added only when something
        // rewrote the head this frame; otherwise it would pile up frame after frame.
        if (headMoved)
        {
            _head.localRotation *= Quaternion.Euler(0f, 0f, HeadTilt);
        }
    }

    // DOCS: MotelRoom.md | Runs `action` with him in the get-up's final, standing pose whenever he is not already standing; the next
    //       `LateTick` poses him again.
    internal static void WithStandingPose(Action action)
    {
        // In Standing the pose belongs to the Animator and is left as it is.
        if (Active && Clips.ContainsKey("stand_up") && _mode != Mode.Standing)
        {
            Pose("stand_up", float.MaxValue, loop: false);
        }

        action();
    }

    internal static Transform? Head => _head;

    internal static IReadOnlyList<SkinnedMeshRenderer> Meshes => Ours;

    /// <summary>
    /// Gives him back to the game: the Animator runs again, and the avatar's crouch flag is cleared
    /// so the Animator does not return him to a crouch.
    /// </summary>
    private static void Release()
    {
        if (_animator == null)
        {
            return;
        }

        _animator.enabled = true;

        AvatarAnimation? animation = _native?.Avatar?.Animation;

        if (animation != null)
        {
            animation.SetCrouched(false);
        }
        else
        {
            Mod.Warn("Mr. Vance's model: no avatar animation to stand him up after his clip.");
        }
    }

    // Turns the head towards his caller by `weight`, eased in.
    private static void LeadWithHead(float weight)
    {
        if (_head == null || _lookAt == null || _container == null)
        {
            return;
        }

        // Callers closer than 0.1 m to the head, which is 0.01 in squared length, give no usable
        // direction, and the head is left alone.
        Vector3 toTarget = _lookAt.Value - _head.position;

        if (toTarget.sqrMagnitude < 0.01f)
        {
            return;
        }

        Quaternion own = _head.rotation;
        // The head's facing direction, taken as its rotation without the container's, is turned
        // onto the direction to the caller; the result is a world-space delta applied in front of
        // the head's own rotation.
        Quaternion aim = Quaternion.FromToRotation(own * Quaternion.Inverse(_container.rotation) * Vector3.forward, toTarget.normalized);

        // The turn is capped at 75 degrees.
        float angle = Quaternion.Angle(Quaternion.identity, aim);

        if (angle > 75f)
        {
            // Scales the turn back along its own arc: a 100-degree turn is slerped by 0.75 down to
            // 75 degrees.
            aim = Quaternion.Slerp(Quaternion.identity, aim, 75f / angle);
        }

        // Squaring the weight eases the turn in slowly at the start.
        _head.rotation = Quaternion.Slerp(own, aim * own, weight * weight);
    }

    // Writes one sample of a named clip for this frame. Returns whether the head was among the bones written.
    private static bool Pose(string name, float time, bool loop)
    {
        if (!Clips.TryGetValue(name, out Clip clip) || _container == null || !ClipBones.TryGetValue(name, out var index))
        {
            return false;
        }

        // Clamped to the last frame rather than wrapped: a get-up held past its end should hold him at his feet, not fold him over.
        int last = clip.Frames - 1;
        // Clip time is clamped to between 0 and Length + 1 s, then turned into frames. At 30 fps
        // with 61 frames, a time of 2.5 s gives frame 75. A looping clip wraps that to 75 % 60 =
        // 15; a clip that does not loop holds frame 60 with a blend of 1.
        float at = Mathf.Max(0f, Mathf.Min(time, clip.Length + 1f)) * clip.Fps;

        if (loop && last > 0)
        {
            at %= last;
        }

        // a and b are the two frames blended; b stays on the last frame at the clip's end.
        int a = Mathf.Clamp(Mathf.FloorToInt(at), 0, last);
        int b = Mathf.Min(a + 1, last);
        float t = Mathf.Clamp01(at - a);

        int n = clip.Bones.Length;
        Quaternion world = _container.rotation;
        Quaternion toModel = Quaternion.Inverse(_modelToContainer);
        bool moved = false;

        // Targets are in parent-first order, so each world-space write sees its parent already
        // posed for this frame.
        foreach (Target target in Targets)
        {
            // Bones missing from the vanilla skeleton or from this clip are left as the Animator
            // wrote them.
            if (target.Bone == null || !index.TryGetValue(target.Name, out int bone))
            {
                continue;
            }

            Quaternion pose = Quaternion.Slerp(clip.Rotations[a * n + bone], clip.Rotations[b * n + bone], t);
            // The clip rotation is carried into container space by conjugating it with the
            // model-to-container rotation, applied on top of the bone's rest rotation, and made
            // world-space with the container's rotation.
            target.Bone.rotation = world * (_modelToContainer * pose * toModel) * target.Rest;

            if (target.Bone == _head)
            {
                moved = true;
            }
        }

        if (_hips != null)
        {
            Vector3 hip = Vector3.Lerp(clip.Hips[a], clip.Hips[b], t);
            // The clip's hip offset goes through the full fitted transform, scale included, then
            // gets added to the vanilla hips' rest position and placed in world space through the
            // container.
            _hips.position = _container.TransformPoint(_hipsRest + _rootToContainer.MultiplyVector(hip));
        }

        return moved;
    }

    // Prefers the vanilla `Body_LOD0`; only where an avatar has no LOD0 body is the one with the largest bone set taken instead.
    private static SkinnedMeshRenderer? VanillaBody(Transform avatar)
    {
        SkinnedMeshRenderer? fallback = null;

        foreach (SkinnedMeshRenderer candidate in avatar.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            // Our own parts live under the same avatar and carry the Based_ prefix, so they are
            // never taken for the vanilla body.
            if (candidate.sharedMesh == null || candidate.name.StartsWith("Based_", StringComparison.Ordinal))
            {
                continue;
            }

            if (candidate.name == "Body_LOD0")
            {
                return candidate;
            }

            // On a tie in bone count the first candidate found is kept.
            if (fallback == null || candidate.bones.Length > fallback.bones.Length)
            {
                fallback = candidate;
            }
        }

        return fallback;
    }

    // The vanilla body's own rest pose, per bone, as that bone's bind transform in the container's space.
    private static Dictionary<string, (Transform Bone, Matrix4x4 RestPose)> VanillaRest(SkinnedMeshRenderer vanilla, Transform container)
    {
        var rest = new Dictionary<string, (Transform Bone, Matrix4x4 RestPose)>();
        Il2CppStructArray<Matrix4x4> binds = vanilla.sharedMesh.bindposes;
        Il2CppReferenceArray<Transform> bones = vanilla.bones;

        // Bind poses pair with bones by index, so mismatched lengths give an empty map, and Attach
        // treats that as a failure.
        if (binds == null || bones == null || binds.Length != bones.Length)
        {
            Mod.Warn(
                "Mr. Vance's model: the vanilla body has "
                    + (binds?.Length ?? 0)
                    + " bind poses for "
                    + (bones?.Length ?? 0)
                    + " bones."
            );

            return rest;
        }

        // Maps the vanilla mesh's own space into the container's space.
        Matrix4x4 toContainer = container.worldToLocalMatrix * vanilla.transform.localToWorldMatrix;

        for (int i = 0; i < bones.Length; i++)
        {
            if (bones[i] != null)
            {
                // An inverted bind pose is the bone's transform at bind time in mesh space;
                // carried into container space it becomes that bone's rest transform. A repeated
                // bone name keeps the last index.
                rest[bones[i].name] = (bones[i], toContainer * binds[i].inverse);
            }
        }

        return rest;
    }

    // DOCS: MotelRoom.md | Three bones, the hips, the head and the left arm, fix a similarity transform from the model's skeleton onto the
    //       vanilla one. Every bone the two share is then measured against the vanilla rest pose; the largest offset is reported, and
    //       the fit is refused when it is too large.
    private static bool Align(SkinnedMeshRenderer body, Transform importRoot, Dictionary<string, (Transform Bone, Matrix4x4 RestPose)> rest, out float residual)
    {
        residual = float.MaxValue;
        Dictionary<string, Vector3> own = OwnRest(body);
        string[] witnesses = ["mixamorig:Hips", "mixamorig:Head", "mixamorig:LeftArm"];

        foreach (string bone in witnesses)
        {
            if (!own.ContainsKey(bone) || !rest.ContainsKey(bone))
            {
                Mod.Warn("Mr. Vance's model: bone " + bone + " is missing on " + (!own.ContainsKey(bone) ? "the model" : "the vanilla body") + ".");
                return false;
            }
        }

        Vector3 ownPelvis = own[witnesses[0]];
        Vector3 ownHeadBone = own[witnesses[1]];
        Vector3 ownArm = own[witnesses[2]];
        Vector3 vanilla = rest[witnesses[0]].RestPose.GetColumn(3);
        Vector3 vanillaHead = rest[witnesses[1]].RestPose.GetColumn(3);
        Vector3 vanillaArm = rest[witnesses[2]].RestPose.GetColumn(3);

        // The scale is the ratio of hips-to-head distances: 0.6 m on the vanilla skeleton against
        // 0.3 on the model gives 2. The 1e-6 floor keeps a degenerate model from dividing by zero.
        float scale = (vanillaHead - vanilla).magnitude / Mathf.Max(1e-6f, (ownHeadBone - ownPelvis).magnitude);

        // Each frame looks along the normal of the plane through hips, head and left arm, with the
        // hips-to-head line as up; turn maps the model's frame onto the vanilla one.
        Quaternion ownFrame = Quaternion.LookRotation(Vector3.Cross(ownArm - ownPelvis, ownHeadBone - ownPelvis), ownHeadBone - ownPelvis);
        Quaternion vanillaFrame = Quaternion.LookRotation(Vector3.Cross(vanillaArm - vanilla, vanillaHead - vanilla), vanillaHead - vanilla);
        Quaternion turn = vanillaFrame * Quaternion.Inverse(ownFrame);

        // Scales and turns the model's hips onto the vanilla hips, then moves them to the same
        // point.
        Matrix4x4 similarity = Matrix4x4.TRS(vanilla - turn * (ownPelvis * scale), turn, Vector3.one * scale);

        residual = 0f;
        string worst = "";

        // Only bones both skeletons share are measured; residual ends up as the largest distance
        // between a fitted model bone and its vanilla rest position.
        foreach (KeyValuePair<string, Vector3> bone in own)
        {
            if (!rest.TryGetValue(bone.Key, out var at))
            {
                continue;
            }

            float off = (similarity.MultiplyPoint3x4(bone.Value) - (Vector3)at.RestPose.GetColumn(3)).magnitude;

            if (off > residual)
            {
                residual = off;
                worst = bone.Key;
            }
        }

        Matrix4x4 toContainer = importRoot.worldToLocalMatrix * body.transform.localToWorldMatrix;
        // The fit was measured in vance_body's mesh space; undoing that mesh's place under the
        // import root gives a map from the root's space, which every imported mesh can share.
        _rootToContainer = similarity * toContainer.inverse;
        _modelToContainer = _rootToContainer.rotation;

        Mod.Log(
            "Mr. Vance's model: skeleton fitted, scale "
                + scale.ToString("0.000")
                + ", largest bone offset "
                + residual.ToString("0.000")
                + " m ("
                + worst
                + ")."
        );

        if (residual > 0.05f)
        {
            Mod.Warn(
                "Mr. Vance's model: bone " + worst + " lies " + residual.ToString("0.000") + " m off the vanilla skeleton; his skin may stretch there."
            );
        }

        return residual < HeadLead;
    }

    private static Dictionary<string, Vector3> OwnRest(SkinnedMeshRenderer skin)
    {
        var own = new Dictionary<string, Vector3>();
        Il2CppStructArray<Matrix4x4> binds = skin.sharedMesh.bindposes;
        Il2CppReferenceArray<Transform> bones = skin.bones;

        // Reads only as far as the shorter of the two arrays, and records each bone's rest
        // position in the mesh's own space.
        for (int i = 0; i < bones.Length && i < binds.Length; i++)
        {
            if (bones[i] != null)
            {
                own[bones[i].name] = binds[i].inverse.GetColumn(3);
            }
        }

        return own;
    }

    // The imported mesh is re-bound against the vanilla bones, with bind poses that map it into the container's space; bones the
    // vanilla skeleton lacks are bound to the hips.
    private static void Bind(SkinnedMeshRenderer skin, Transform importRoot, Dictionary<string, (Transform Bone, Matrix4x4 RestPose)> rest)
    {
        Il2CppReferenceArray<Transform> skinBones = skin.bones;
        // Takes this mesh's vertices through the import root into container space, using the fit
        // from Align.
        Matrix4x4 toContainer = _rootToContainer * (importRoot.worldToLocalMatrix * skin.transform.localToWorldMatrix);
        var bones = new Transform?[skinBones.Length];
        var binds = new Matrix4x4[skinBones.Length];
        var unknown = new List<string>();

        // Bones the vanilla skeleton lacks fall back to this entry; Align has already required the
        // hips to be present.
        rest.TryGetValue("mixamorig:Hips", out var hips);

        for (int i = 0; i < skinBones.Length; i++)
        {
            string bone = skinBones[i] != null ? skinBones[i].name : "";

            if (!rest.TryGetValue(bone, out var at))
            {
                unknown.Add(bone);
                at = hips;
            }

            bones[i] = at.Bone;
            // New bind pose: container space into the vanilla bone's rest space. At rest, each
            // vertex therefore lands where the fitted model placed it.
            binds[i] = at.RestPose.inverse * toContainer;
        }

        // The bind poses are written on a copy, so the bundle's mesh is left unchanged.
        // DontUnloadUnusedAsset keeps the copy alive when unused assets are unloaded.
        Mesh mesh = Object.Instantiate(skin.sharedMesh);
        mesh.name = "Based_" + skin.sharedMesh.name;
        mesh.bindposes = binds;
        mesh.hideFlags |= HideFlags.DontUnloadUnusedAsset;

        var host = new GameObject("Based_Vance_" + skin.name);
        // Parented under the container, so the new renderer moves with the avatar.
        host.transform.SetParent(_container, false);

        SkinnedMeshRenderer part = host.AddComponent<SkinnedMeshRenderer>();
        part.sharedMesh = mesh;
        part.bones = bones;
        part.rootBone = hips.Bone;

        Il2CppReferenceArray<Material> materials = skin.sharedMaterials;
        var resolved = new Material[materials.Length];

        for (int i = 0; i < materials.Length; i++)
        {
            Material? material = materials[i];
            // A material supplied by TalreTiaAssets under the same name takes precedence; otherwise
            // the imported material is kept.
            resolved[i] = (material != null ? TalreTiaAssets.MaterialFor(material.name) : null) ?? material!;

            // His head lamp's glass is emissive; its glow is dimmed to 30 per cent.
            if (material != null && material.name.StartsWith("vance_lamp_glass", StringComparison.Ordinal))
            {
                resolved[i] = DimGlass(resolved[i]);
            }
        }

        part.sharedMaterials = resolved;
        // Keeps bounds recomputed from the animated bones even off screen, so the body is not
        // culled while posed away from its rest volume.
        part.updateWhenOffscreen = true;

        part.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;

        Ours.Add(part);
        // Recorded by pointer, so Hide never switches our own parts off.
        OurPointers.Add(part.Pointer);

        if (skin.name == "vance_lamp")
        {
            HasLamp = true;
        }

        if (unknown.Count > 0)
        {
            // Duplicate names are listed once.
            Mod.Warn(
                "Mr. Vance's model: "
                    + skin.name
                    + " uses bones the vanilla skeleton lacks, bound to the hips: "
                    + string.Join(", ", unknown.Distinct())
                    + "."
            );
        }
    }

    // Emissive to 30 per cent.
    private static Material DimGlass(Material glass)
    {
        // The dimming works on a new material copied from the glass, so the shared one keeps its
        // full glow.
        var copy = new Material(glass) { name = glass.name + "_dim" };
        Color emission = copy.GetColor("_EmissionColor");
        copy.SetColor("_EmissionColor", emission * 0.3f);

        copy.hideFlags |= HideFlags.DontUnloadUnusedAsset;
        Mod.Log("Mr. Vance's model: head lamp glass glow " + emission + " dimmed to 30%.");

        return copy;
    }

    // Hides every vanilla renderer under the avatar that is not ours; the game turns renderers back on, so `Keep` reapplies this.
    private static void Hide(Transform avatar)
    {
        foreach (Renderer renderer in avatar.GetComponentsInChildren<Renderer>(true))
        {
            // Skips our own renderers, matched by native pointer or by the Based_ prefix.
            if (renderer == null || OurPointers.Contains(renderer.Pointer) || renderer.name.StartsWith("Based_", StringComparison.Ordinal))
            {
                continue;
            }

            // Already-hidden renderers are matched by native pointer, so a rescan never adds one
            // twice.
            if (Hidden.Any(h => h != null && h.Pointer == renderer.Pointer))
            {
                continue;
            }

            Hidden.Add(renderer);
            renderer.enabled = false;
        }
    }

    private static void BuildTargets(Dictionary<string, (Transform Bone, Matrix4x4 RestPose)> rest)
    {
        Targets.Clear();

        foreach (KeyValuePair<string, (Transform Bone, Matrix4x4 RestPose)> bone in rest)
        {
            // Bones from VanillaRest were null-checked when the map was built.
            Transform t = bone.Value.Bone!;
            int depth = 0;

            // Depth counts the ancestors between the bone and the container; it is only used for
            // sorting.
            for (Transform p = t.parent; p != null && p != _container; p = p.parent)
            {
                depth++;
            }

            Targets.Add(new Target { Name = bone.Key, Bone = t, Rest = bone.Value.RestPose.rotation, Depth = depth });

            if (bone.Key == "mixamorig:Hips")
            {
                _hips = t;
                // The translation column of the rest transform, in container space.
                _hipsRest = bone.Value.RestPose.GetColumn(3);
            }

            if (bone.Key == "mixamorig:Head")
            {
                _head = t;
            }
        }

        // Parents are written before their children so nothing downstream multiplies back through a stale world matrix.
        Targets.Sort((a, b) => a.Depth.CompareTo(b.Depth));
    }

    // The pose library is decoded once.
    private static void LoadClips()
    {
        // Once a library has decoded, later attaches reuse it. A missing or failed library leaves
        // Clips empty, so the next Attach tries again.
        if (Clips.Count > 0)
        {
            return;
        }

        byte[]? library = TalreTiaAssets.Bytes("vance_poses");

        if (library == null)
        {
            return;
        }

        try
        {
            // Layout: four ASCII bytes "SDP1", a clip count, then per clip a length-prefixed name,
            // fps, frame count, bone count and bone names, followed by per frame three hip floats
            // and four rotation floats per bone.
            using var r = new BinaryReader(new MemoryStream(library), Encoding.UTF8);

            if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "SDP1")
            {
                throw new InvalidDataException("not a pose file");
            }

            int count = r.ReadInt32();

            for (int c = 0; c < count; c++)
            {
                var clip = new Clip { Name = r.ReadString(), Fps = r.ReadSingle(), Frames = r.ReadInt32() };
                int nBones = r.ReadInt32();
                clip.Bones = new string[nBones];
                var index = new Dictionary<string, int>();

                for (int i = 0; i < nBones; i++)
                {
                    clip.Bones[i] = r.ReadString();
                    // A bone name that repeats maps to its last column.
                    index[clip.Bones[i]] = i;
                }

                clip.Hips = new Vector3[clip.Frames];
                clip.Rotations = new Quaternion[clip.Frames * nBones];

                for (int f = 0; f < clip.Frames; f++)
                {
                    clip.Hips[f] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

                    for (int i = 0; i < nBones; i++)
                    {
                        clip.Rotations[f * nBones + i] = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    }
                }

                Clips[clip.Name] = clip;
                ClipBones[clip.Name] = index;
                Mod.Log("Mr. Vance's model: clip '" + clip.Name + "' " + clip.Length.ToString("0.00") + " s, " + clip.Frames + " frames, " + nBones + " bones.");
            }
        }
        catch (Exception e)
        {
            // A truncated or malformed library clears everything, so no partly read clip is ever
            // posed.
            Clips.Clear();
            ClipBones.Clear();
            Mod.Warn("Mr. Vance's model: his clips did not load (" + e.Message + "); he uses the vanilla crouch.");
        }
    }
}
