/*
 * Plays a one-time scare at the cellar hole once the cellar upgrade is complete. Tick runs from
 * the site tick. It first expires any apparition on show, then checks the upgrade stage, the
 * save's seen list for the local id and the player's position over the hole, and only then calls
 * Play. Play can record the scare as seen, flickers the cellar lights, and runs the apparition,
 * camera shake and sound one after another; each effect reports its own result, so one failing
 * does not stop the others. The apparition is built inside the NPC's borrowed standing pose by
 * baking his visible renderers into a new object set, and HideApparition removes it and its baked
 * meshes when its time runs out. Static fields hold the session flag, the current apparition with
 * its timing, and a cached clip and audio source.
 */
using Based.Core;
using Based.Runtime;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System;
using System.Linq;
using UnityEngine;

namespace Based.Content.MotelRoom
{
    /// <summary>
    /// The cellar jumpscare (upgrade "donna.motel-cellar"): once TalreTia is complete, every player
    /// gets it once. When they come close to the hole, Mr. Vance shows up in front of them, the
    /// camera shakes and a screech plays.
    /// </summary>
    /// <remarks>
    /// The apparition is Mr. Vance's own body: the scare borrows his standing pose
    /// (<see cref="MotelVanceModel.WithStandingPose"/>) and bakes every drawn part into its own
    /// object. The baked copy faces the player, its head just in front of the camera and a little
    /// below eye height, with a small light over its face, until the time runs out.
    /// </remarks>
    internal static class MotelJumpscare
    {
        /// <summary>The hole and the apparition's stand.</summary>
        private static readonly Vector3 Foot = new Vector3(-73.45f, -2.4f, 79f);

        /// <summary>
        /// Horizontal radius in metres around the hole, measured over x and z only.
        /// </summary>
        private const float Reach = 1f;
        /// <summary>
        /// Seconds the apparition stays when Tick fires the scare.
        /// </summary>
        private const float Show = 1.1f;
        /// <summary>
        /// Horizontal distance in metres ahead of the camera where the apparition's head is placed.
        /// </summary>
        private const float FaceDistance = 0.45f;
        /// <summary>
        /// Metres the head sits below the camera's height.
        /// </summary>
        private const float FaceDrop = 0.04f;

        /// <summary>How long the apparition stays, in seconds.</summary>
        internal const float ShowSeconds = Show;

        /// <summary>
        /// Name prefix that marks meshes created by baking. BuildApparition uses it to tell baked
        /// meshes from shared ones when setting scale. HideApparition destroys only meshes carrying
        /// it, so shared meshes taken from the NPC's own mesh filters stay.
        /// </summary>
        private const string BakedPrefix = "Based_VanceBaked_";

        /// <summary>
        /// Set once the scare has played, or was found already seen, in this session. While it is
        /// set, Tick stops checking; Rearm or Reset clears it.
        /// </summary>
        private static bool _doneHere;
        private static GameObject? _apparition;
        /// <summary>
        /// Time.time at which Tick hides the apparition; set together with _shownAt whenever one is
        /// placed.
        /// </summary>
        private static float _hideAt;
        private static float _shownAt;
        /// <summary>
        /// Loaded on the first sound and kept. A null load leaves it null, so the next scare tries
        /// again.
        /// </summary>
        private static AudioClip? _screech;
        private static AudioSource? _source;

        private const string ScareSound = "cellar_scare";

        /// <summary>Run by the site tick (<see cref="Secrets"/>).</summary>
        internal static void Tick()
        {
            // The expiry check comes before the done flag, so an apparition still disappears after
            // the scare has set _doneHere.
            if (_apparition != null && Time.time >= _hideAt)
                HideApparition();

            if (_doneHere) return;

            var state = Mod.Engine.GetUpgrade("donna.motelroom", "donna.motel-cellar");
            if (state.Stage != UpgradeStage.Complete) return; // TalreTia is still hidden
            var me = Player.Local;
            if (me == null) return;
            // With an empty local id the save record is not consulted and only the position test
            // decides. A known id already in SeenBy marks the scare done for the session without
            // playing it.
            var seen = NativeBus.LocalPlayerId;
            if (seen.Length > 0 && state.SeenBy.Contains(seen))
            {
                _doneHere = true;
                Mod.Log("Cellar scare: " + seen + " had it already in this save.");
                return;
            }

            var pos = me.transform.position;
            // Somewhat above the hole's floor level and within reach of it.
            float above = pos.y - Foot.y;
            // Example: with the player at (-73.0, -1.4, 79.5), above is 1.0 and the horizontal
            // distance is about 0.67 m, so the scare fires; at y -2.2, above is 0.2 and nothing
            // happens.
            if (above < 0.3f || above > 1.6f || new Vector2(pos.x - Foot.x, pos.z - Foot.z).magnitude > Reach) return;

            // Play sets _doneHere itself, so the scare fires on one tick only.
            Play(Show, record: true);
        }

        /// <summary>
        /// Plays the scare once: Mr. Vance's baked body in front of the player for
        /// <paramref name="seconds"/>, a shake and a screech. Record = marked as seen (the
        /// once-only scare); without it the scare replays without marking.
        /// </summary>
        internal static void Play(float seconds, bool record)
        {
            // Set first, so a scare whose effects fail is not attempted again on every later tick.
            _doneHere = true;

            if (record)
            {
                // The seen record is kept through the registered motel site. Without the site the
                // scare still plays, but the save does not remember it.
                var site = Mod.Sites.FirstOrDefault(s => s.Base.Id == "donna.motelroom");
                if (site != null) Secrets.MarkSeen(site, "donna.motel-cellar");
                else Mod.Warn("Cellar scare not recorded: the motel site is not registered.");
            }

            MotelCellarLights.Flicker(1.4f);
            // Each effect returns whether it ran; the results are only used in the log line below.
            bool shown = ShowApparition(seconds);
            bool shake = Shake();
            bool sound = Screech();
            Mod.Log("Cellar scare played for " + NativeBus.LocalPlayerId + (record ? "" : " (replay)") +
                    ": apparition " + shown + ", shake " + shake + ", sound " + sound + ".");
        }

        /// <summary>Builds his baked body in his standing pose and shows it.</summary>
        private static bool ShowApparition(float seconds)
        {
            bool shown = false;
            // shown stays false if the callback is never run; otherwise it carries what
            // BuildApparition returned inside the pose.
            MotelVanceModel.WithStandingPose(() => shown = BuildApparition(seconds));
            return shown;
        }

        /// <summary>Bakes his drawn parts into one fresh object set and places the copy.</summary>
        private static bool BuildApparition(float seconds)
        {
            // Any earlier apparition and its baked meshes are removed first, so at most one exists
            // at a time.
            HideApparition();
            NPC? vance = MotelVance.Native;
            if (vance?.Avatar == null)
            {
                Mod.Warn("Cellar scare without the apparition: Mr. Vance is not in this save yet.");
                return false;
            }
            // The camera is needed to place the figure, so without it nothing is built.
            if (!PlayerSingleton<PlayerCamera>.InstanceExists)
            {
                Mod.Warn("Cellar scare without the apparition: no player camera.");
                return false;
            }
            var camera = PlayerSingleton<PlayerCamera>.Instance.transform;

            // Everything the body draws right now: meshes are copied, skinned meshes are baked
            // with their pose applied, other renderers are left out.
            var holder = new GameObject("Based_VanceApparition");
            // The holder starts at the avatar's own position and rotation. Parts parented with
            // world positions kept then keep their layout, and the head offset below is measured
            // in this frame.
            holder.transform.SetPositionAndRotation(vance.Avatar.transform.position, vance.Avatar.transform.rotation);
            var baked = new System.Collections.Generic.List<string>();
            var left = new System.Collections.Generic.List<string>();

            // Renderers of the lower-detail LOD levels are left out; only the first level is drawn.
            var distant = new System.Collections.Generic.HashSet<nint>();
            // LOD index 0 is the most detailed level. Renderers listed at index 1 and above are
            // collected by native pointer and skipped, so the copy does not draw several detail
            // levels over each other.
            foreach (var lodGroup in vance.Avatar.GetComponentsInChildren<LODGroup>(true))
            {
                var levels = lodGroup.GetLODs();
                for (int i = 1; i < levels.Length; i++)
                    foreach (var renderer in levels[i].renderers)
                        if (renderer != null) distant.Add(renderer.Pointer);
            }

            foreach (var renderer in vance.Avatar.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null) continue;
                if (distant.Contains(renderer.Pointer)) { left.Add(renderer.name + " (lower detail)"); continue; }
                // Renderers that are inactive or disabled are not drawn now, so they are left out
                // too.
                if (!renderer.gameObject.activeInHierarchy || !renderer.enabled) { left.Add(renderer.name + " (off)"); continue; }

                Mesh mesh;
                var skinned = renderer.TryCast<SkinnedMeshRenderer>();
                if (skinned != null)
                {
                    if (skinned.sharedMesh == null) { left.Add(renderer.name + " (no mesh)"); continue; }
                    mesh = new Mesh { name = BakedPrefix + skinned.name };
                    // The bake captures the current pose, which is why building runs inside
                    // WithStandingPose.
                    skinned.BakeMesh(mesh, true);
                }
                else if (renderer.TryCast<MeshRenderer>() != null)
                {
                    // A MeshRenderer without a MeshFilter or mesh is left out.
                    mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh!;
                    if (mesh == null) { left.Add(renderer.name + " (no mesh)"); continue; }
                }
                else { left.Add(renderer.name + " (" + renderer.GetIl2CppType().Name + ")"); continue; }

                var part = new GameObject(renderer.name);
                part.transform.SetPositionAndRotation(renderer.transform.position, renderer.transform.rotation);
                // With useScale true the bake already includes the renderer's scale, so baked
                // parts keep scale 1. Shared meshes from a MeshFilter get the renderer's
                // lossyScale instead.
                if (!mesh.name.StartsWith(BakedPrefix, StringComparison.Ordinal))
                    part.transform.localScale = renderer.transform.lossyScale;
                // Parented keeping world position, so each part keeps the original renderer's
                // place relative to the holder.
                part.transform.SetParent(holder.transform, true);

                var filter = part.AddComponent<MeshFilter>();
                filter.sharedMesh = mesh;
                var drawn = part.AddComponent<MeshRenderer>();
                // The materials are the NPC's shared ones, so the copy draws exactly what he draws
                // and nothing new is created for them.
                drawn.sharedMaterials = renderer.sharedMaterials;
                var block = new MaterialPropertyBlock();   // carries the renderer's per-object overrides
                renderer.GetPropertyBlock(block);
                drawn.SetPropertyBlock(block);
                baked.Add(renderer.name);
            }

            // With no part baked, the empty holder is destroyed and the scare goes on without a
            // figure.
            if (baked.Count == 0)
            {
                UnityEngine.Object.Destroy(holder);
                Mod.Warn("Cellar scare without the apparition: Mr. Vance has no drawn body parts; left out " + string.Join(", ", left) + ".");
                return false;
            }
            Mod.Log("Cellar scare apparition: " + baked.Count + " parts (" + string.Join(", ", baked) + "); left out " + (left.Count == 0 ? "nothing" : string.Join(", ", left)) + ".");

            // The figure is turned to face the player. His head meets them at FaceDistance in
            // front of the camera, a little below its height; a small light goes before his face.
            Vector3 flat = Vector3.ProjectOnPlane(camera.forward, Vector3.up);
            // When the camera looks nearly straight up or down, the horizontal forward is shorter
            // than 0.1. camera.up, which is then close to horizontal, stands in for the facing
            // direction.
            if (flat.sqrMagnitude < 0.01f) flat = camera.up;
            flat.Normalize();
            // The figure is turned against the player's view direction, that is, toward the
            // player.
            var rotation = Quaternion.LookRotation(-flat);
            // The head comes from the model helper or, failing that, from the humanoid Animator's
            // head bone.
            Transform? head = MotelVanceModel.Head
                              ?? vance.Avatar.GetComponentInChildren<Animator>(true)?.GetBoneTransform(HumanBodyBones.Head);
            if (head != null)
            {
                // Where the head sits under the pose, as an offset in the apparition's own frame;
                // placing the holder back by the rotated offset puts the head where we want it.
                var headOffset = holder.transform.InverseTransformPoint(head.position);
                // Example: a camera at height 1.7 looking north gives a headAim 0.45 m north of it
                // at height 1.66.
                var headAim = camera.position + flat * FaceDistance + Vector3.down * FaceDrop;
                holder.transform.SetPositionAndRotation(headAim - rotation * headOffset, rotation);

                // A small lamp between the head and the camera, so the face is seen in the dark.
                var lampObject = new GameObject("FaceGlow");
                lampObject.transform.SetParent(holder.transform, false);
                // Parented without keeping world position, then placed in world space: 0.3 m from
                // headAim back toward the camera and 0.1 m higher. That leaves it 0.15 m ahead of
                // the camera.
                lampObject.transform.position = headAim - flat * 0.3f + Vector3.up * 0.1f;
                var lamp = lampObject.AddComponent<Light>();
                lamp.type = LightType.Point;
                lamp.color = new Color(0.92f, 0.92f, 0.88f);
                lamp.range = 1.4f;
                lamp.intensity = 1.6f;
                lamp.shadows = LightShadows.None;

                // Only a placed apparition is stored and timed, so Tick knows when to hide it.
                _apparition = holder;
                _shownAt = Time.time;
                _hideAt = _shownAt + seconds;
                Mod.Log("Cellar scare: his face at " + FaceDistance.ToString("0.00") + " m in front of the camera (" + (MotelVanceModel.Active ? "own model" : "vanilla look") + ").");
                return true;
            }
            Mod.Warn("Cellar scare: no head bone; the apparition stands on the floor a metre away instead of face to face.");
            var aim = camera.position + flat * 1f;
            // The ray starts 0.5 m above a spot one metre ahead, reaches 4 m down and ignores
            // triggers, so the figure stands on the first solid surface hit.
            if (Physics.Raycast(aim + Vector3.up * 0.5f, Vector3.down, out RaycastHit too, 4f, Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore))
                aim.y = too.point.y;
            else
            {
                aim.y = camera.position.y - 1.6f;
                Mod.Warn("Cellar scare: no floor under the apparition's spot " + aim + "; it stands 1.6 m under the camera.");
            }
            // This path places no face lamp.
            holder.transform.SetPositionAndRotation(aim, rotation);
            _apparition = holder;
            _shownAt = Time.time;
            _hideAt = _shownAt + seconds;
            return true;
        }

        /// <summary>Takes the apparition away and frees its baked meshes.</summary>
        private static void HideApparition()
        {
            // Returns at once when nothing is shown, so it can run before every build and from
            // Reset.
            if (_apparition == null) return;
            foreach (var filter in _apparition.GetComponentsInChildren<MeshFilter>(true))
                if (filter.sharedMesh != null && filter.sharedMesh.name.StartsWith(BakedPrefix, StringComparison.Ordinal))
                    UnityEngine.Object.Destroy(filter.sharedMesh);
            UnityEngine.Object.Destroy(_apparition);
            _apparition = null;
            Mod.Log("Cellar scare: apparition gone after " + (Time.time - _shownAt).ToString("0.00") + " s.");
        }

        private static bool Shake()
        {
            // The shake is started on the player camera, so it is skipped without one.
            if (!PlayerSingleton<PlayerCamera>.InstanceExists)
            {
                Mod.Warn("Cellar scare without the shake: no player camera.");
                return false;
            }
            PlayerSingleton<PlayerCamera>.Instance.StartCameraShake(1.4f, 0.6f, true);
            return true;
        }

        /// <summary>Plays the scare sound from the TalreTia bundle at the camera.</summary>
        private static bool Screech()
        {
            if (!PlayerSingleton<PlayerCamera>.InstanceExists)
            {
                Mod.Warn("Cellar scare without the sound: no player camera.");
                return false;
            }
            // A failed load leaves _screech null, so the next scare retries the bundle.
            _screech ??= TalreTiaAssets.Audio(ScareSound);
            if (_screech == null)
            {
                Mod.Error("Cellar scare without the sound: no 'cellar_scare' in the TalreTia bundle.");
                return false;
            }
            if (_source == null)
            {
                var holder = new GameObject("Based_CellarScreech");
                // The source lives on its own object kept across scene loads; it is created once
                // and reused for every later scare.
                UnityEngine.Object.DontDestroyOnLoad(holder);
                _source = holder.AddComponent<AudioSource>();
                _source.spatialBlend = 0f;      // straight into the ears, wherever the player stands
                _source.playOnAwake = false;
                _source.volume = 0.9f;
            }
            _source.transform.position = PlayerSingleton<PlayerCamera>.Instance.transform.position;
            // PlayOneShot lets a replay overlap a screech still playing rather than cut it off.
            _source.PlayOneShot(_screech);
            Mod.Log("Cellar scare: sound cellar_scare played (" + _screech.length.ToString("0.00") + " s).");
            return true;
        }

        /// <summary>Lets the scare run again here in this session.</summary>
        internal static void Rearm()
        {
            // Only the session flag is cleared. The save's seen record stays, so Tick finds an
            // already recorded local id and stops again; Play with record false replays
            // regardless.
            _doneHere = false;
        }

        internal static string Describe()
        {
            // Reads the upgrade record fresh each call to list who has seen the scare, next to the
            // session flag and the local id.
            var state = Mod.Engine.GetUpgrade("donna.motelroom", "donna.motel-cellar");
            return "cellar scare: done here=" + _doneHere + ", seen by " +
                (state.SeenBy.Count == 0 ? "nobody" : string.Join(", ", state.SeenBy)) +
                ", local id " + NativeBus.LocalPlayerId;
        }

        internal static void Reset()
        {
            // Unlike Rearm, this also removes any apparition still on show.
            HideApparition();
            _doneHere = false;
        }
    }
}
