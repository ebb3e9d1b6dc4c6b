/*
 * Registers a hidden cellar tenant as a supplier NPC, finds his spawned instance, and drives his
 * presence in the motel cellar every frame. Initialize must run first, because Tick does nothing
 * until the definition is registered. Tick then scans for the spawned NPC once a second and
 * attaches to it, building the talk, the lamp and the flies. Once attached, Tick shows him only
 * while the cellar upgrade is complete, and the host warps him into his corner. Posture and the
 * lamp and fly animation follow each frame, and the dialogue is rebuilt whenever the upgrade's
 * story step changes. Reset clears the per-session state but keeps the registration.
 */
using Based.Core;
using Based.Runtime;
using Based.UI;
using Personnel;
using Personnel.Model;
using S1API.Entities;
using S1API.Entities.Dialogue;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using Il2CppFishNet;
using Il2CppFishNet.Managing.Client;
using Il2CppFishNet.Managing.Connection;
using Il2CppFishNet.Managing.Object;
using Il2CppFishNet.Object;
using Il2CppFishNet.Serializing;
using Il2CppFishNet.Transporting;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.UI.Shop;

namespace Based.Content.MotelRoom
{
    internal static class MotelVance
    {
        internal static void Initialize()
        {
            // Registration happens once per process, and Reset does not clear this flag. If the
            // API already holds a definition with this Id, that definition is kept and only the
            // flag is set.
            if (_registered) return;
            if (!API.TryGet(Id, out _))
            {
                // Auto is false and the contact is hidden with no map marker, so he starts unknown
                // to the player. The supplier stock comes from MotelVanceWares.Ids, and his stash
                // is tied to the DeadDrop id.
                NpcDef def = new NpcDef
                {
                    Id = Id,
                    SaveId = Id,
                    Source = "Based",
                    DisplayName = "Mr. Vance",
                    Spawn = new NpcSpawn
                    {
                        Physical = true,
                        Auto = false,
                        Region = "Northtown",
                        Position = SpawnAt
                    },
                    Contact = new NpcContact { Visible = false, MapMarker = false },
                    Behavior = new NpcBehavior { Aggression = 0f, Conversation = "none", MaxHealth = 100f, Scale = 1f },
                    Supplier = new NpcSupplier
                    {
                        Items = MotelVanceWares.Ids.ToList(),
                        StashDeadDrop = DeadDrop
                    },
                    Appearance = Look()
                };
                // A failed registration throws before _registered is set, so a later Initialize
                // call tries again.
                if (!API.Register(def))
                    throw new InvalidOperationException("Based could not register the Personnel definition " + Id);
            }
            _registered = true;
            Mod.Log("Mr. Vance: Personnel definition " + Id + " registered (supplier of " + string.Join(", ", MotelVanceWares.Ids) + ", dead drop " + DeadDrop + ").");
        }

        private static NpcAppearance Look()
        {
            // The same grey-green tone is used for skin and both eyelids, so the lids blend into
            // the face.
            Color greyish = new Color(0.55f, 0.58f, 0.45f, 1f);
            // The left and right eye openings are set unevenly on purpose. The distortion at the
            // end widens both shoulders by 22% and shrinks the head to 95%.
            return new NpcAppearance
            {
                Gender = 0f,
                Height = 1.06f,
                Weight = 0f,
                SkinColor = greyish,
                LeftEyeLidColor = greyish,
                RightEyeLidColor = greyish,
                HairPath = "Avatar/Hair/Balding/Balding",
                HairColor = new Color(0.12f, 0.11f, 0.09f, 1f),
                EyebrowScale = 0.3f,
                EyebrowThickness = 0.4f,
                LeftEyeTop = 0.78f,
                LeftEyeBottom = 0.3f,
                RightEyeTop = 0.32f,
                RightEyeBottom = 0.08f,
                EyeBallTint = new Color(0.9f, 0.86f, 0.62f, 1f),
                PupilDilation = 1f,
                FaceLayers = new List<NpcLayer>
                {
                    new NpcLayer { Path = "Avatar/Layers/Face/Face_Agape", Tint = Color.black },
                    new NpcLayer { Path = "Avatar/Layers/Face/TiredEyes", Tint = new Color(0.2f, 0.12f, 0.1f, 1f) },
                    new NpcLayer { Path = "Avatar/Layers/Face/OldPersonWrinkles", Tint = new Color(0.25f, 0.22f, 0.16f, 1f) },
                    new NpcLayer { Path = "Avatar/Layers/Face/EyeShadow", Tint = new Color(0.12f, 0.1f, 0.08f, 1f) },
                    new NpcLayer { Path = "Avatar/Layers/Face/FaceTattoos1", Tint = new Color(0.42f, 0.05f, 0.04f, 1f) }
                },
                BodyLayers = new List<NpcLayer>
                {
                    new NpcLayer { Path = "Avatar/Layers/Top/UpperBodyTattoos", Tint = new Color(0.3f, 0.16f, 0.08f, 1f) },
                    new NpcLayer { Path = "Avatar/Layers/Top/V-Neck", Tint = new Color(0.78f, 0.72f, 0.45f, 1f) },
                    new NpcLayer { Path = "Avatar/Layers/Bottom/MaleUnderwear", Tint = new Color(0.74f, 0.68f, 0.46f, 1f) }
                },
                Accessories = new List<NpcLayer>
                {
                    new NpcLayer { Path = "Avatar/Accessories/Waist/PriestGown/PriestGown", Tint = new Color(0.3f, 0.26f, 0.19f, 1f) }
                },
                Distortion = new Dictionary<string, BoneDistortion>
                {
                    ["LeftShoulder"] = new BoneDistortion { Scale = new Vector3(1.22f, 1.22f, 1.22f) },
                    ["RightShoulder"] = new BoneDistortion { Scale = new Vector3(1.22f, 1.22f, 1.22f) },
                    ["HeadBone"] = new BoneDistortion { Scale = new Vector3(0.95f, 0.95f, 0.95f) }
                }
            };
        }

        internal static void Tick()
        {
            // The first ticks after registration go to mixing and scanning. Wares are reported
            // only once per session, because Reset clears _waresReported.
            if (!_registered) return;
            if (!_waresReported)
            {
                _waresReported = true;
                MotelVanceWares.ReportMixing();
            }
            // The scan runs only while no live NPC is attached. It is throttled by unscaled time,
            // so pausing or time scaling does not change the one-second rate.
            if (_npc is null || _npc.gameObject == null)
            {
                if (Time.unscaledTime >= _nextScan)
                {
                    _nextScan = Time.unscaledTime + ScanInterval;
                    Scan();
                }
            }

            // The stash ticks whenever he is attached, even while hidden or inactive, and it is
            // passed whether his contact is unlocked.
            if (_npc is not null && _native != null && _npc.gameObject != null)
                MotelVanceStash.Tick(_native, _npc.Relationship.IsUnlocked);

            if (_npc is null || _native == null || _npc.gameObject == null || !_npc.gameObject.activeInHierarchy) return;

            // The story step is compared with the step the current dialogue was built for. The
            // rebuild waits until no conversation is running, so a talk is never swapped out
            // mid-sentence.
            UpgradeState upgrade = Mod.Engine.GetUpgrade("donna.motelroom", "donna.motel-cellar");
            if (upgrade.StoryStep != _dialogueStep && !_npc.Dialogue.IsDialogueInProgress)
                RefreshDialogue();

            // Until the cellar is complete he is hidden, and _placed is cleared. This makes the
            // next completion warp him to his corner again instead of running only the drift
            // check.
            if (upgrade.Stage != UpgradeStage.Complete)
            {
                if (_shown || _placed)
                    Mod.Log("Mr. Vance leaves sight: the cellar is not finished.");
                SetShown(false);
                MotelVanceModel.Keep(false);
                _placed = false;
                return;
            }

            // Only the host warps him; other machines only toggle visibility, posture and effects.
            if (InstanceFinder.IsServer) Place();
            SetShown(true);
            MotelVanceModel.Keep(true);
            Posture();
            Animate();
        }

        private static void Scan()
        {
            // The method stops after the first MotelVanceNpc with a live object, whether it is
            // attached or not. An unspawned or inactive instance is retried on the next scan, one
            // second later. After one failed attach, scanning keeps finding him but never tries
            // again until Reset clears _attachFailed.
            foreach (NPC npc in NPC.All)
                if (npc is MotelVanceNpc vance && vance.gameObject != null)
                {
                    NetworkObject networkObject = vance.gameObject.GetComponent<NetworkObject>();
                    if (networkObject == null || !networkObject.IsSpawned || !vance.gameObject.activeInHierarchy)
                    {
                        WarnOnce("spawn", "Mr. Vance waits for his network spawn: " +
                            (networkObject == null ? "no NetworkObject" : "spawned=" + networkObject.IsSpawned + ", active=" + vance.gameObject.activeInHierarchy) + ".", true);
                        return;
                    }
                    if (_attachFailed) return;
                    try
                    {
                        Attach(vance);
                    }
                    catch (Exception ex)
                    {
                        _attachFailed = true;
                        Mod.Error("Mr. Vance could not be attached: " + ex);
                    }
                    return;
                }
        }

        private static void Attach(PersonnelNpc npc)
        {
            // The game's own NPC component is required. Visibility, schedule, avatar and NavMesh
            // work all go through it.
            Il2CppScheduleOne.NPCs.NPC native =
                npc.gameObject!.GetComponent<Il2CppScheduleOne.NPCs.NPC>() ??
                throw new InvalidOperationException("Mr. Vance has no vanilla NPC component.");
            _npc = npc;
            _native = native;
            _placed = false;
            // _shown starts from the real visibility, so the first SetShown call logs and toggles
            // colliders only if the state actually changes.
            _shown = native.isVisible;
            Colliders.Clear();
            // Every collider is recorded with its enabled state at attach time, including inactive
            // ones. SetShown can then restore that state instead of turning on colliders that
            // started disabled.
            foreach (Collider collider in npc.gameObject.GetComponentsInChildren<Collider>(true))
                Colliders.Add((collider, collider.enabled));

            InteractableObject? interactable =
                npc.gameObject.GetComponentInChildren<Il2CppScheduleOne.Dialogue.DialogueController>(true)?._interactable;
            if (interactable != null)
            {
                // Turning off the angle limit lets the player talk to him from any side, not only
                // from his front. That matters because he faces the wall.
                interactable.LimitInteractionAngle = false;
                interactable.Priority = 1;
                // The new name marks an interactable that already has the hover listener, so
                // attaching again to the same object does not add a second one.
                if (interactable.gameObject.name != "Based_VanceTalk")
                {
                    interactable.gameObject.name = "Based_VanceTalk";
                    InteractableObject prompt = interactable;
                    interactable.onHovered.AddListener((Action)(() =>
                    {
                        // The custom prompt is set only in the default state, so other prompts
                        // such as a disabled state are left alone.
                        if (prompt._interactionState == InteractableObject.EInteractableState.Default)
                            prompt.SetMessage(Text.T("Talk to Mr. Vance"));
                    }));
                }
            }
            else
            {
                Mod.Warn("Mr. Vance has no talk interaction; he can only be talked to from his front.");
            }
            // The conversation and choice callbacks are added once per session. Reset clears
            // _hooked, so a new NPC instance gets its own hooks. Choosing "pay" moves the story to
            // step 1, and telling him the rent is paid moves it to step 3. Step 2 is not set here.
            if (!_hooked)
            {
                npc.Dialogue.OnConversationStart((Action)(() => RefreshDialogue()));
                npc.Dialogue.OnChoiceSelected(ChoicePay, (Action)(() => Advance(1, "he named his deal")));
                npc.Dialogue.OnChoiceSelected(ChoiceTold, (Action)(() => Advance(3, "the player told him the rent is paid")));
                _hooked = true;
            }
            RefreshDialogue();
            MotelVanceModel.Attach(native);
            BuildLamp();
            BuildFlies();
            Mod.Log("Mr. Vance attached (" + npc.ID + "); host=" +
                InstanceFinder.IsServer + ", supplier root=" + npc.Supplier.IsSupplier +
                ".");
        }

        /// <summary>
        /// The first call, or any call after _placed was cleared, warps him. After that, his
        /// distance from Spot is checked every three seconds and never during a conversation.
        /// Within 1.2 m he only gets turned back to the wall; beyond that he is warped again. For
        /// example, a measured drift of 2.0 m is above 1.2, so he is put back.
        /// </summary>
        private static void Place()
        {
            if (_npc is null) return;
            if (_placed)
            {
                if (Time.unscaledTime < _nextDrift || _npc.Dialogue.IsDialogueInProgress) return;
                _nextDrift = Time.unscaledTime + DriftCheck;
                float drift = Vector3.Distance(_npc.Position, Spot);
                if (drift <= DriftLimit)
                {
                    _missedWarps = 0;
                    FaceWall("check");
                    return;
                }
                Mod.Log("Mr. Vance drifted " + drift.ToString("F1") + " m from his corner; put back.");
            }
            // The schedule and NavMesh area are fixed before the warp, so the schedule cannot walk
            // him away and the agent may stand on the interior map.
            HoldStill();
            _npc.Movement!.Warp(Spot);
            _npc.Movement.FacePoint(Wall);
            _placed = true;
            _nextDrift = Time.unscaledTime + DriftCheck;
            float distance = Vector3.Distance(_npc.Position, Spot);
            // _missedWarps counts warps that land more than 1.2 m away. It resets only after a
            // drift check passes, or on Reset. The == 3 test makes the warning fire once per
            // streak, not on every later miss.
            if (distance > DriftLimit && ++_missedWarps == 3)
                Mod.Warn("Mr. Vance's warp to his corner lands " + distance.ToString("F1") + " m off at " +
                    _npc.Position + " three times in a row; the cellar's walking map is out of his reach.");
            Mod.Log("Mr. Vance placed in the cellar at " + Spot.ToString() +
                (distance > DriftLimit ? ", landed " + distance.ToString("F1") + " m off" : "") + ".");
        }

        private static void FaceWall(string why)
        {
            if (_npc is null || _npc.gameObject == null) return;
            float off = WallOff();
            // Turns under 15 degrees are left alone, so small jitter does not keep re-aiming him
            // at the wall.
            if (off < 15f) return;
            if (_npc.Dialogue.IsDialogueInProgress)
            {
                Mod.Log("Mr. Vance stays turned " + off.ToString("F0") + " deg from the wall while he talks (" + why + ").");
                return;
            }
            _npc.Movement!.FacePoint(Wall);
            Mod.Log("Mr. Vance turns back to the wall from " + off.ToString("F0") + " deg (" + why + ").");
        }

        /// <summary>
        /// Returns the horizontal angle, from 0 to 180 degrees, between his forward direction and
        /// the direction to Wall, with height ignored on both. Wall lies 0.65 m along +z from Spot,
        /// so a tenant standing there and facing +x gives 90 degrees.
        /// </summary>
        private static float WallOff()
        {
            if (_npc is null || _npc.gameObject == null) return 0f;
            Vector3 facing = _npc.gameObject.transform.forward;
            Vector3 toWall = Wall - _npc.Position;
            toWall.y = 0f;
            return Vector3.Angle(new Vector3(facing.x, 0f, facing.z), toWall);
        }

        private static void HoldStill()
        {
            NavMeshAgent? agent = _native?.GetComponentInChildren<NavMeshAgent>(true);
            // GetAreaFromName returns -1 for an unknown area name. Otherwise its index is a bit in
            // the agent's mask: area 3, for example, is bit 1 << 3 = 8. The bit is added only when
            // it is missing.
            int area = NavMesh.GetAreaFromName(InteriorArea);
            if (agent == null)
                WarnOnce("agent", "Mr. Vance has no NavMesh agent; his warp cannot reach the cellar's walking map.");
            else if (area < 0)
                WarnOnce("area", "Mr. Vance: this game defines no NavMesh area '" + InteriorArea + "'; his warp may miss the cellar.");
            else if ((agent.areaMask & (1 << area)) == 0)
            {
                agent.areaMask |= 1 << area;
                Mod.Log("Mr. Vance may now stand on the property interior area (agent type " + agent.agentTypeID + ", mask " + agent.areaMask + ").");
            }
            Il2CppScheduleOne.NPCs.NPCScheduleManager? schedule = _native?.GetComponentInChildren<Il2CppScheduleOne.NPCs.NPCScheduleManager>(true);
            if (schedule == null)
            {
                WarnOnce("schedule", "Mr. Vance has no schedule manager; nothing to switch off.", true);
                return;
            }
            // If the schedule is already off and no action is running, the method returns early,
            // so repeated warps do not log or stop movement again.
            if (!schedule.ScheduleEnabled && schedule.ActiveAction == null) return;
            string activity = schedule.ActiveAction != null ? schedule.ActiveAction.GetName() : "none";
            schedule.DisableSchedule();
            // Disabling the schedule is not taken to end a running action, so a still-set action
            // is interrupted and cleared by hand, and any movement is stopped.
            if (schedule.ActiveAction != null)
            {
                schedule.ActiveAction.Interrupt();
                schedule.ActiveAction = null;
            }
            if (_native != null && _native.Movement != null && _native.Movement.IsMoving)
                _native.Movement.Stop();
            Mod.Log("Mr. Vance's schedule switched off (active action " + activity + ").");
        }

        private static void SetShown(bool shown)
        {
            if (_native == null) return;
            // Visibility, lamp and flies are checked on every call, so they follow the state even
            // if something else toggles them.
            if (_native.isVisible != shown) _native.SetVisible(shown, false);
            if (_lamp != null && _lamp!.enabled != shown) _lamp!.enabled = shown;
            foreach ((Transform fly, _, _, _) in Flies)
                if (fly != null && fly.gameObject.activeSelf != shown) fly.gameObject.SetActive(shown);
            // Colliders and the log change only when the shown state flips. Each collider is
            // enabled only if it is shown and it was enabled at attach time.
            if (_shown == shown) return;
            _shown = shown;
            foreach ((Collider collider, bool original) in Colliders)
                if (collider != null) collider.enabled = shown && original;
            Mod.Log("Mr. Vance " + (shown ? "shown in the cellar." : "hidden."));
        }

        private static void Posture()
        {
            Il2CppScheduleOne.AvatarFramework.Avatar? avatar = _native?.Avatar;
            Il2CppScheduleOne.PlayerScripts.Player? player = Il2CppScheduleOne.PlayerScripts.Player.Local;
            if (avatar == null || player == null || _npc is null) return;
            // He looks at the camera when one exists; otherwise he looks at a point 1.6 m above
            // the player's feet.
            Vector3 target = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerCamera>.InstanceExists
                ? Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerCamera>.Instance.transform.position
                : player.transform.position + Vector3.up * 1.6f;
            Vector3 delta = target - _npc.Position;
            // && binds tighter than ||, so he stands when the target is within 3 m vertically and
            // 4 m horizontally, or at any time during a conversation. For example, a camera 3 m
            // away and 1 m higher counts as close, while one 5 m away counts as close only while
            // he talks.
            bool standing = Mathf.Abs(delta.y) < 3f && new Vector2(delta.x, delta.z).magnitude < StandDistance || _npc.Dialogue.IsDialogueInProgress;
            // Work happens only when the stance changes. _standSince records when he rose or
            // knelt, and kneeling turns him back to the wall.
            if (standing != _standing)
            {
                _standing = standing;
                _standSince = Time.time;
                MotelVanceModel.SetStanding(standing, target);
                if (!standing) FaceWall("kneel");
                // The avatar crouch is used only when MotelVanceModel is not active; otherwise the
                // model handles the stance itself.
                if (!MotelVanceModel.Active)
                {
                    if (avatar.Animation != null)
                        avatar.Animation.SetCrouched(!standing);
                    else
                        WarnOnce("anim", "Mr. Vance has no avatar animation; he cannot kneel.");
                }
            }
            else if (!standing && !MotelVanceModel.Active && avatar.Animation != null && Time.frameCount % 30 == 0)
            {
                avatar.Animation.SetCrouched(true);
            }
            // The last argument turns true only after he has stood for more than HeadFirst (0.7
            // s), so the first moments of standing pass false.
            if (standing && avatar.LookController != null)
                avatar.LookController.OverrideLookTarget(target, 100, Time.time - _standSince > HeadFirst);
        }

        private static void BuildLamp()
        {
            // The lamp is built once per session; a later Attach keeps the existing one. Without a
            // head bone he gets no lamp, and Animate skips the flicker.
            if (_lamp != null || _native?.Avatar == null) return;
            Animator? animator = _native.Avatar.GetComponentInChildren<Animator>(true);
            Transform? head = animator != null ? animator.GetBoneTransform(HumanBodyBones.Head) : null;
            if (head == null)
            {
                Mod.Warn("Mr. Vance's head lamp skipped: no head bone.");
                return;
            }

            Transform actor = _native.transform;
            GameObject lamp = new GameObject("Based_VanceHeadLamp");
            // The lamp is placed 0.11 m in front of and 0.10 m above the head bone, pointed
            // forward and tilted down by 0.25. It is parented with world position kept, so it
            // keeps this placement and then follows the head.
            lamp.transform.position = head.position + actor.forward * 0.11f + actor.up * 0.10f;
            lamp.transform.rotation = Quaternion.LookRotation(actor.forward + Vector3.down * 0.25f);
            lamp.transform.SetParent(head, true);

            // When the model brings its own lamp mesh, only the light is added.
            if (MotelVanceModel.HasLamp)
            {
                AddLampLight(lamp, head);
                return;
            }

            // The primitive colliders are destroyed so the lamp parts do not block the player or
            // the interaction. The cylinder is turned 90 degrees on x so its axis points forward,
            // and its scale makes a disc about 5 cm wide and 3 cm deep.
            GameObject housing = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            housing.name = "Housing";
            UnityEngine.Object.Destroy(housing.GetComponent<Collider>());
            housing.transform.SetParent(lamp.transform, false);
            housing.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            housing.transform.localScale = new Vector3(0.05f, 0.015f, 0.05f);
            // Both shaders are looked up by name, and each part is skipped if its shader is
            // missing. A housing without a lit shader keeps the primitive's default material.
            Shader? lit = Shader.Find("Universal Render Pipeline/Lit");
            Shader? unlit = Shader.Find("Universal Render Pipeline/Unlit");
            if (lit != null)
            {
                Material dark = new Material(lit) { name = "Based_VanceLampHousing" };
                dark.SetColor("_BaseColor", new Color(0.08f, 0.08f, 0.07f));
                housing.GetComponent<MeshRenderer>().sharedMaterial = dark;
            }
            if (unlit != null)
            {
                GameObject glass = GameObject.CreatePrimitive(PrimitiveType.Quad);
                glass.name = "Glass";
                UnityEngine.Object.Destroy(glass.GetComponent<Collider>());
                glass.transform.SetParent(lamp.transform, false);
                glass.transform.localPosition = new Vector3(0f, 0f, 0.016f);
                // A Unity quad shows its face toward local -z, so the 180-degree turn makes the
                // glass face forward. The colour is doubled past 1 so the unlit glass reads as
                // glowing.
                glass.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                glass.transform.localScale = Vector3.one * 0.04f;
                Material bright = new Material(unlit) { name = "Based_VanceLampGlass" };
                bright.SetColor("_BaseColor", new Color(1f, 0.86f, 0.45f) * 2f);
                glass.GetComponent<MeshRenderer>().sharedMaterial = bright;
            }
            AddLampLight(lamp, head);
        }

        private static void AddLampLight(GameObject lamp, Transform head)
        {
            // The spot is wide and short, from 110 degrees and 2.5 m. It starts at _lampBase, the
            // value the flicker scales around, and casts no shadows.
            _lamp = lamp.AddComponent<Light>();
            _lamp.type = LightType.Spot;
            _lamp.color = new Color(1f, 0.9f, 0.72f);
            _lamp.range = 2.5f;
            _lamp.spotAngle = 110f;
            _lamp.innerSpotAngle = 1f;
            _lamp.intensity = _lampBase;
            _lamp.shadows = LightShadows.None;
            Mod.Log("Mr. Vance's head lamp built on " + head.name + (MotelVanceModel.HasLamp ? " (the model's lamp)" : " (primitive lamp)") + ".");
        }

        private static void BuildFlies()
        {
            // Flies are built once per session. If the shader is missing, none are built, and the
            // next Attach tries again.
            if (Flies.Count > 0) return;
            Shader? lit = Shader.Find("Universal Render Pipeline/Lit");
            if (lit == null)
            {
                Mod.Warn("Mr. Vance's flies skipped: the URP Lit shader is not loaded.");
                return;
            }
            Material dark = new Material(lit) { name = "Based_VanceFly" };
            dark.SetColor("_BaseColor", new Color(0.02f, 0.02f, 0.02f));
            GameObject parent = new GameObject("Based_VanceFlies");
            // Nine flies are made. Each one is an asset from TalreTiaAssets.Spawn if that returns
            // an object, and otherwise a small dark sphere. The parent is not attached to the NPC,
            // because Animate sets world positions every frame.
            for (int i = 0; i < 9; i++)
            {
                GameObject? asset = TalreTiaAssets.Spawn("corner", "fly", parent.transform, Vector3.zero, Quaternion.identity);
                if (asset != null)
                {
                    asset.name = "Fly-" + i;
                    foreach (Renderer renderer in asset.GetComponentsInChildren<Renderer>(true))
                        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    // Phase steps by 2.399 rad, about 137.5 degrees, to spread the flies around
                    // the circle. Radius cycles 0.25, 0.35, 0.45 with i % 3, and height cycles 0.9
                    // to 1.56 with i % 4. For fly 5 this gives phase 11.995, radius 0.45 and
                    // height 1.12.
                    Flies.Add((asset.transform, i * 2.399f, 0.25f + (i % 3) * 0.1f, 0.9f + (i % 4) * 0.22f));
                    continue;
                }
                GameObject quad = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                quad.name = "Fly-" + i;
                UnityEngine.Object.Destroy(quad.GetComponent<Collider>());
                quad.transform.SetParent(parent.transform, false);
                quad.transform.localScale = new Vector3(0.012f, 0.008f, 0.016f);
                MeshRenderer renderer2 = quad.GetComponent<MeshRenderer>();
                renderer2.sharedMaterial = dark;
                renderer2.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                Flies.Add((quad.transform, i * 2.399f, 0.25f + (i % 3) * 0.1f, 0.9f + (i % 4) * 0.22f));
            }
        }

        private static void Animate()
        {
            if (_npc is null) return;
            float t = Time.time;
            Vector3 center = _npc.Position;
            foreach ((Transform fly, float phase, float radius, float height) in Flies)
            {
                if (fly == null) continue;
                // Each fly circles at 2.6 + (phase mod 1.3) rad/s; fly 1, for example, has phase
                // 2.399 and so moves at about 3.70 rad/s. Perlin noise, shifted to about -0.5 to
                // 0.5, bends the radius and height so the orbits are not perfect circles.
                float a = t * (2.6f + phase % 1.3f) + phase;
                float wobble = Mathf.PerlinNoise(phase, t * 3f) - 0.5f;
                fly.position = center + new Vector3(
                    Mathf.Cos(a) * (radius + wobble * 0.12f),
                    height + Mathf.Sin(a * 1.7f) * 0.12f + wobble * 0.1f,
                    Mathf.Sin(a) * (radius - wobble * 0.1f));
                // (-sin a, 0, cos a) is the tangent of the circle, so each fly faces the way it is
                // moving.
                fly.rotation = Quaternion.LookRotation(new Vector3(-Mathf.Sin(a), 0f, Mathf.Cos(a)));
            }
            // The flicker picks a new intensity only when its timer runs out. There is a 12%
            // chance of a sputter to 5–35% of base, which lasts 0.04–0.12 s. Otherwise the light
            // sits at 85–105% of base for 0.15–0.6 s. With base 0.18, a sputter gives 0.009 to
            // 0.063.
            if (_lamp == null || t < _nextFlicker) return;
            bool sputter = UnityEngine.Random.value < 0.12f;
            _lamp.intensity = sputter
                ? _lampBase * UnityEngine.Random.Range(0.05f, 0.35f)
                : _lampBase * UnityEngine.Random.Range(0.85f, 1.05f);
            _nextFlicker = t + (sputter ? UnityEngine.Random.Range(0.04f, 0.12f) : UnityEngine.Random.Range(0.15f, 0.6f));
        }

        private static void RefreshDialogue()
        {
            if (_npc is null) return;
            try
            {
                // The container is rebuilt under the same Id for the current step. At step 0 the
                // chain runs through found, room, rent and deal. Step 1 repeats the rent line.
                // Step 2 offers the choice to say the rent is paid. From step 3 on, only a random
                // general line is shown. Because this also runs at each conversation start, the
                // general line changes from talk to talk.
                int step = Mod.Engine.GetUpgrade("donna.motelroom", "donna.motel-cellar").StoryStep;
                if (step != _dialogueStep) Mod.Log("Mr. Vance's talk follows story step " + step + ".");
                _dialogueStep = step;
                _npc.Dialogue.BuildAndRegisterContainer(Id, b =>
                {
                    switch (step)
                    {
                        case 0:
                            b.AddNode("ENTRY", Text.T(LineFound), choices =>
                                choices.Add(ChoiceWho, Text.T(ChoiceWhoText), "ROOM"));
                            b.AddNode("ROOM", Text.T(LineRoomOne), choices =>
                                choices.Add(ChoiceWant, Text.T(ChoiceWantText), "RENT"));
                            b.AddNode("RENT", Text.T(LineRent), choices =>
                                choices.Add(ChoicePay, Text.T(ChoicePayText), "DEAL"));
                            b.AddNode("DEAL", Text.T(LineDeal));
                            break;
                        case 1:
                            b.AddNode("ENTRY", Text.T(LineRent));
                            break;
                        case 2:
                            b.AddNode("ENTRY", Text.T(NextGeneral()), choices =>
                                choices.Add(ChoiceTold, Text.T(ChoiceToldText), "PAID"));
                            b.AddNode("PAID", Text.T(LinePaid));
                            break;
                        default:
                            b.AddNode("ENTRY", Text.T(NextGeneral()));
                            break;
                    }
                });
                // A binding failure only logs. Exceptions are caught so a broken talk never stops
                // Tick.
                if (!_npc.Dialogue.UseContainerOnInteract(Id))
                    Mod.Warn("Mr. Vance's talk could not bind to his interaction (story step " + step + ").");
            }
            catch (Exception ex)
            {
                Mod.Error("Mr. Vance's talk could not be built: " + ex);
            }
        }

        private static string NextGeneral()
        {
            // An immediate repeat is avoided by moving to the next line with wraparound. With
            // eight lines, rolling 7 right after 7 gives 0.
            int i = UnityEngine.Random.Range(0, General.Length);
            if (i == _lastLine) i = (i + 1) % General.Length;
            _lastLine = i;
            return General[i];
        }

        private static void Advance(int step, string why)
        {
            // The story is advanced through the registered site object. If the site is missing,
            // the step stays as it is and the dialogue is not rebuilt.
            SiteDefinition? site = Mod.Sites.FirstOrDefault(s => s.Base.Id == "donna.motelroom");
            if (site is null)
            {
                Mod.Warn("Mr. Vance's story could not move to step " + step + ": the motel site is not registered.");
                return;
            }
            Secrets.AdvanceStory(site, "donna.motel-cellar", step);
            Mod.Log("Mr. Vance's story asked to move to step " + step + ": " + why + ".");
        }

        internal static void SleepEnded()
        {
            // The morning unlock happens only from story step 3 onward. It needs the attached NPC
            // and skips a contact that is already unlocked, so repeated sleeps do not send the
            // text again.
            if (Mod.Engine.GetUpgrade("donna.motelroom", "donna.motel-cellar").StoryStep < 3) return;
            if (_npc is null)
            {
                Mod.Warn("Mr. Vance could not open his trade this morning: he is not in this save yet.");
                return;
            }
            if (_npc.Relationship.IsUnlocked)
            {
                Mod.Log("Mr. Vance's trade is open already.");
                return;
            }
            UnlockSupplier("the morning after he was told");
        }

        internal static void UnlockSupplier(string why)
        {
            // This throws when he is not attached, so callers must check first, as SleepEnded
            // does. Each call unlocks the supplier and sends the text again.
            if (_npc is null) throw new InvalidOperationException("Mr. Vance is not attached.");
            _npc.Supplier.Unlock();
            _npc.SendTextMessage(Text.T(LineSupplier));
            Mod.Log("Mr. Vance's trade opened (" + why + ") and he texted: " + LineSupplier);
        }

        /// <summary>
        /// Builds a one-line status for diagnosis, stopping early when he is not registered or not
        /// attached.
        /// </summary>
        internal static string Describe()
        {
            if (!_registered) return "Mr. Vance: not registered";
            if (_npc is null) return "Mr. Vance: not attached" + (_attachFailed ? " (attach failed)" : "");
            UpgradeState upgrade = Mod.Engine.GetUpgrade("donna.motelroom", "donna.motel-cellar");
            return "Mr. Vance: at " + _npc.Position +
                ", shown=" + _shown +
                ", placed=" + _placed +
                ", standing=" + _standing +
                ", off wall " + WallOff().ToString("F0") + " deg" +
                ", story=" + upgrade.StoryStep +
                ", supplier=" + _npc.Supplier.IsSupplier +
                ", contact unlocked=" + _npc.Relationship.IsUnlocked +
                ", deliveries=" + _npc.Supplier.DeliveriesEnabled +
                ", lamp=" + (_lamp != null) +
                ", flies=" + Flies.Count +
                ", talking=" + _npc.Dialogue.IsDialogueInProgress +
                ", open ui=[" + OpenUi() + "]";
        }

        private static string OpenUi()
        {
            if (!Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerCamera>.InstanceExists)
                return "no camera";
            List<string> names = new List<string>();
            foreach (string name in Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerCamera>.Instance.ActiveUIElements)
                names.Add(name);
            return string.Join(", ", names);
        }

        /// <summary>
        /// Clears the per-session state so the next Tick scans and attaches from scratch.
        /// _registered, _lastLine and the drift and flicker timers are kept. The flies' shared
        /// parent is destroyed, which removes all of them at once; the lamp reference is only
        /// dropped.
        /// </summary>
        internal static void Reset()
        {
            _dialogueStep = -1;
            _npc = null;
            _native = null;
            _placed = false;
            _missedWarps = 0;
            _shown = false;
            _standing = false;
            _attachFailed = false;
            _hooked = false;
            _waresReported = false;
            _lamp = null;
            MotelVanceModel.Reset();
            Colliders.Clear();
            foreach ((Transform fly, _, _, _) in Flies)
                if (fly != null) UnityEngine.Object.Destroy(fly.parent != null ? fly.parent!.gameObject : fly.gameObject);
            Flies.Clear();
            Warned.Clear();
            _nextScan = 0f;
        }

        private static void WarnOnce(string key, string message, bool info = false)
        {
            // Each key is reported once per session, since Reset clears the set. With info set,
            // the message goes to the normal log instead of the warning log.
            if (!Warned.Add(key)) return;
            if (info) Mod.Log(message);
            else Mod.Warn(message);
        }

        internal const string Id = "based_motel_vance";
        internal const string DeadDrop = "d66b3fd6-7b7f-4e98-b000-6d5a197f7437";
        /// <summary>
        /// Spot is where the host keeps him. Wall is a point 0.65 m further along z and 0.8 m
        /// higher, and it sets his facing. SpawnAt is only the spawn position before the first
        /// warp.
        /// </summary>
        internal static readonly Vector3 Spot = new Vector3(-72.55f, -2.40f, 85.85999f);
        private static readonly Vector3 Wall = new Vector3(-72.55f, -1.60f, 86.509995f);
        private static readonly Vector3 SpawnAt = new Vector3(-67.4f, 0f, 73.4f);
        private const float StandDistance = 4f;
        private const float HeadFirst = 0.7f;
        private const float ScanInterval = 1f;
        private const float DriftCheck = 3f;
        private const float DriftLimit = 1.2f;
        /// <summary>
        /// The InteriorArea name is looked up with NavMesh.GetAreaFromName in HoldStill.
        /// </summary>
        private const string Container = "based_motel_vance";
        private const string InteriorArea = "PropertyInterior";

        internal const string LineFound = "Landlord! You found me. I found you first. Years ago.";
        internal const string LineRoomOne = "Room one. Paid through ninety-four. After that the walls started paying me.";
        internal const string LineRent = "Donna wants her rent. Thirty years. Nineteen hundred and ninety-four dollars. I counted. I count everything. I counted your steps up there.";
        internal const string LineDeal = "You pay her, I work for you. I don't sleep. I haven't slept since ninety-four.";
        internal const string LinePaid = "Paid? Paid. I'm a tenant. I'll be so quiet, landlord. You'll never know where I am.";
        internal const string LineSupplier = "Got a guy. Well. I am the guy. Text me. I know you're awake.";
        /// <summary>
        /// These choice ids link the choices added in RefreshDialogue to the callbacks hooked in
        /// Attach.
        /// </summary>
        private const string ChoiceWho = "VANCE_WHO";
        private const string ChoiceWant = "VANCE_WANT";
        private const string ChoicePay = "VANCE_IF_I_PAY";
        private const string ChoiceTold = "VANCE_RENT_PAID";
        internal const string ChoiceWhoText = "Who are you?";
        internal const string ChoiceWantText = "What do you want?";
        internal const string ChoicePayText = "And if I pay?";
        internal const string ChoiceToldText = "Donna got her rent.";

        private static readonly string[] General =
        {
            "I watch you sleep sometimes. Not every night. Most nights.",
            "You got anything? Anything. I'm not picky. Look around. I'm not picky.",
            "Those are my teeth. By year. Ninety-eight was a bad year.",
            "Rain comes in through the grate. I drink it before it touches the floor.",
            "Don't sit on the mattress. Something still lives in it. It doesn't pay rent either.",
            "You smell like outside. Stand closer. Closer.",
            "I dug all this with a spoon. You got a bigger spoon?",
            "The last guy who came down here left. He left. Most of him."
        };

        private static bool _registered;
        private static bool _hooked;
        private static bool _placed;
        private static bool _shown;
        private static bool _standing;
        private static bool _attachFailed;
        private static bool _waresReported;
        private static PersonnelNpc? _npc;
        private static Il2CppScheduleOne.NPCs.NPC? _native;
        internal static Il2CppScheduleOne.NPCs.NPC? Native => _native;
        internal static bool Present => _shown;
        private static float _nextScan;
        private static float _nextDrift;
        private static float _standSince;
        private static int _missedWarps;
        /// <summary>
        /// This is -1 so the first random general line can be any line.
        /// </summary>
        private static int _lastLine = -1;
        /// <summary>
        /// This is -1 so the first Tick after attach always sees a changed step and rebuilds.
        /// </summary>
        private static int _dialogueStep = -1;
        private static UnityEngine.Light? _lamp;
        private static float _nextFlicker;
        /// <summary>
        /// This is the lamp's resting intensity; the flicker only scales it and never changes it.
        /// </summary>
        private static float _lampBase = 0.18f;
        /// <summary>
        /// Each entry pairs a collider with its enabled state at attach time, for SetShown to
        /// restore.
        /// </summary>
        private static readonly List<(Collider, bool)> Colliders = new List<(Collider, bool)>();
        private static readonly List<(Transform fly, float phase, float radius, float height)> Flies =
            new List<(Transform, float, float, float)>();
        private static readonly HashSet<string> Warned = new HashSet<string>();
    }
}
