/*
 * Drives a copy of a house door: it finds the copy near a set point, gives its leaf a collider and
 * an interaction prompt, and slides or swings that leaf. Tick keeps the door bound only while the
 * expansion's world state is one of the allowed stages, retries binding on a timer, and lets it go
 * otherwise. Opening is decided by the host: a client sends "set:" and the host broadcasts
 * "state:" to every connected player. OnClient stores that state in _side, and Move then eases the
 * leaf toward it. Swing doors also open locally for a nearby NPC, and this is not networked.
 */
using MelonLoader;
using Il2CppFishNet.Connection;
using Il2CppScheduleOne.Doors;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using MapExpansions;
using UnityEngine;
using UnityEngine.Events;
using Based.Runtime;
using Based.UI;
using System;
using System.Globalization;

namespace Based.Content.Bungalow;

internal sealed class CopiedDoor
{
    internal readonly string Name;

    /// <summary>
    /// Every bus message for this door starts with this prefix, and OnHost and OnClient claim only
    /// payloads that carry it.
    /// </summary>
    private readonly string _wire;
    private readonly string _expansion;
    private readonly string _housePath;
    private readonly string _copyName;
    /// <summary>
    /// When this is null, Bind looks 3 units above the house door's position.
    /// </summary>
    private readonly Vector3? _copyRoot;
    private readonly bool _swing;
    /// <summary>
    /// The world states of the expansion in which the door is bound. In any other state Tick
    /// releases it.
    /// </summary>
    private readonly string[] _states;

    private Transform _leaf;
    private InteractableObject _interaction;
    private Vector3 _closed;
    private Vector3 _open;
    private Quaternion _closedTurn;
    private Vector3 _hinge;
    private Vector3 _across;
    /// <summary>
    /// The leaf's centre moved level with the hinge, used as the point that nearby NPCs are
    /// measured from.
    /// </summary>
    private Vector3 _doorway;
    private float _angle;
    private AnimationCurve _curve;
    /// <summary>
    /// The host's state: 0 is closed, 1 is open for a slide, and ±1 is the swing direction. It
    /// changes only in OnClient.
    /// </summary>
    private int _side;
    /// <summary>
    /// A swing direction for an NPC on this peer only, and 0 when no NPC is near.
    /// </summary>
    private int _npcSide;
    /// <summary>
    /// How far the slide has gone, from 0 (closed) to 1 (open).
    /// </summary>
    private float _progress;
    private float _nextSearch;
    private float _nextNpcCheck;
    private bool _queried;
    /// <summary>
    /// A null value forces the prompt text to be set again after the next bind.
    /// </summary>
    private bool? _shownOpen;

    /// <summary>
    /// Stays at -1 until the first bind and is used only by the debug report.
    /// </summary>
    private float _promptOffset = -1f;
    private static readonly Vector3 FallbackSlide = new Vector3(0, 0, -1.05f);
    private float _swingAngle = 100f;
    private float _duration = 1f;
    private const float FallbackSwing = 100f;
    private const float SwingSpeed = 220f;
    private const float SearchInterval = 5f;
    private const float InteractionRange = 2.5f;
    private const float NpcCheckInterval = 0.25f;
    private const float NpcReach = 1.3f;
    private const float NpcHeight = 1.6f;
    private string _lastMiss = "";

    internal CopiedDoor(string name, string wire, string expansion, string housePath, Vector3? copyRoot, bool swing, params string[] states)
    {
        Name = name;
        _wire = wire;
        _expansion = expansion;
        _housePath = housePath;
        // Keeps the last path segment, so "…/Classical Wooden door (1)" becomes "Classical Wooden
        // door (1)". A path with no '/' gives -1 + 1 = 0 and keeps the whole string.
        _copyName = housePath[(housePath.LastIndexOf('/') + 1)..];
        _copyRoot = copyRoot;
        _swing = swing;
        _states = states;
    }

    internal void Tick()
    {
        string stage = MapExpansionsApi.IsWorldStateApplied(_expansion) ? MapExpansionsApi.GetWorldState(_expansion) : null;
        if (stage == null || Array.IndexOf(_states, stage) < 0)
        {
            // The log appears only if something was bound, so ticks in the wrong stage stay quiet
            // while Release runs again with no effect.
            if (_leaf != null || _interaction != null)
                Mod.Log(Name + " released: its build stage is " + (stage ?? "none") + " on this peer.");
            Release();
            return;
        }

        if (_leaf == null)
        {
            // The leaf has gone while the prompt is still held, so the stale state is cleared
            // before searching again.
            if (_interaction != null)
            {
                Mod.Log(Name + " lost its copy; searching again.");
                Release();
            }

            if (Time.unscaledTime < _nextSearch) return;
            // The next attempt is scheduled before Bind runs, so failed binds retry only every 5 s
            // of unscaled time.
            _nextSearch = Time.unscaledTime + SearchInterval;
            if (!Bind()) return;
        }

        // A client asks once per binding, and Release clears the flag so that a rebind asks again.
        if (!_queried && !NativeBus.IsHost && NativeBus.IsConnected)
        {
            NativeBus.SendToHost(_wire + "query");
            _queried = true;
            Mod.Log(Name + " asked the host for its state.");
        }

        if (_swing) WatchNpcs();
        Move();
    }

    /// <summary>
    /// Destroys only the objects Bind added, and puts a slide leaf back at its closed position.
    /// Progress and angle are set to match _side, so the next bind shows the current state at once
    /// without animating.
    /// </summary>
    private void Release()
    {
        if (_interaction != null)
        {
            if (_interaction.displayLocationPoint != null) UnityEngine.Object.Destroy(_interaction.displayLocationPoint.gameObject);
            UnityEngine.Object.Destroy(_interaction.gameObject);
        }
        if (_leaf != null && !_swing) _leaf.position = _closed;
        _leaf = null;
        _interaction = null;
        _shownOpen = null;
        _queried = false;
        _npcSide = 0;
        _progress = _side != 0 ? 1f : 0f;
        _angle = _side * _swingAngle;
    }

    /// <summary>
    /// Each failure goes through Miss and returns false, and Tick calls again after the search
    /// interval. On success, all leaf state is captured and the leaf is placed at the current
    /// state.
    /// </summary>
    private bool Bind()
    {
        GameObject house = GameObject.Find(_housePath);
        if (house == null)
        {
            Miss("the house door '" + _housePath + "' is not in the scene");
            return false;
        }

        Vector3 root = _copyRoot ?? house.transform.position + new Vector3(0, 3f, 0);
        Transform copy = FindCopy(root);
        if (copy == null)
        {
            Miss("no copy named '" + _copyName + "' stands at " + root);
            return false;
        }

        // The leaf path used when the house door has no readable script.
        string leafPath = "Container";
        Vector3 slide = FallbackSlide;
        if (_swing)
        {
            var pivot = house.GetComponentInChildren<PivotDoor>(true);
            if (pivot != null && pivot.DoorTransform != null)
            {
                leafPath = PathBelow(house.transform, pivot.DoorTransform);
                // Pivot angles of 1 degree or less fall back to 100 degrees.
                _swingAngle = Mathf.Abs(pivot.OpenOutwardsAngle) > 1f ? Mathf.Abs(pivot.OpenOutwardsAngle) : FallbackSwing;
            }
            else
            {
                Mod.Warn(Name + ": the house door at '" + _housePath + "' has no readable pivot script; the leaf '" + leafPath + "' swings by " + FallbackSwing + " degrees.");
            }
        }
        else
        {
            var sliding = house.GetComponentInChildren<SlidingDoor>(true);
            if (sliding != null && sliding.DoorTransform != null && sliding.OpenPosition != null && sliding.ClosedPosition != null)
            {
                slide = sliding.OpenPosition.position - sliding.ClosedPosition.position;
                leafPath = PathBelow(house.transform, sliding.DoorTransform);
                // The duration is kept at 0.2 s or more, so the per-frame step in Move stays
                // bounded.
                _duration = Mathf.Max(0.2f, sliding.SlideDuration);
                _curve = sliding.SlideCurve;
            }
            else
            {
                Mod.Warn(Name + ": the house door at '" + _housePath + "' has no readable slide script; the leaf slides by " + FallbackSlide + " over 1 s.");
            }
        }

        // The leaf is found in the copy at the same relative path as the animated transform under
        // the house door.
        Transform leaf = copy.Find(leafPath);
        if (leaf == null)
        {
            Miss("the copy has no leaf at '" + leafPath + "'");
            return false;
        }

        // Swing leaves start from zero local rotation, so the closed turn stored below is the
        // identity.
        if (_swing) leaf.localRotation = Quaternion.identity;

        var bounds = new Bounds(leaf.position, Vector3.zero);
        int renderers = 0;
        foreach (var renderer in leaf.GetComponentsInChildren<Renderer>(true))
        {
            // The first renderer replaces the empty start bounds, so the leaf's pivot point is not
            // part of the box.
            if (renderers++ == 0) bounds = renderer.bounds;
            else bounds.Encapsulate(renderer.bounds);
        }

        if (renderers == 0)
        {
            Miss("the leaf at '" + leafPath + "' has no renderers to size its collider");
            return false;
        }

        var holder = new GameObject("Based " + Name);
        // Parented to the leaf, so the collider and prompt move with it.
        holder.transform.SetParent(leaf, false);
        int layer = LayerMask.NameToLayer("Door");
        holder.layer = layer >= 0 ? layer : 0;

        var collider = holder.AddComponent<BoxCollider>();
        collider.center = leaf.InverseTransformPoint(bounds.center);
        // World bounds are turned into the leaf's local axes. The size is made positive, since
        // rotation or mirrored scale can give negative components.
        Vector3 size = leaf.InverseTransformVector(bounds.size);
        collider.size = new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z));

        var interaction = holder.AddComponent<InteractableObject>();
        interaction.MaxInteractionRange = InteractionRange;
        interaction.RequiresUniqueClick = true;
        // One prompt toggles the door: it asks to open while _side is 0 and to close otherwise.
        interaction.onInteractStart.AddListener((UnityAction)new Action(() => Request(_side == 0)));

        Transform knob = new GameObject("Based " + Name + " knob").transform;
        knob.SetParent(leaf, false);
        knob.position = Knob(house, leaf, leafPath, bounds, slide, out string from);
        interaction.displayLocationPoint = knob;

        // The horizontal distance from the prompt to the leaf's middle, kept only for the debug
        // report.
        Vector3 promptOffset = knob.position - bounds.center;
        promptOffset.y = 0;
        _promptOffset = promptOffset.magnitude;

        _leaf = leaf;
        _interaction = interaction;
        _closed = leaf.position;
        _open = _closed + slide;
        _closedTurn = leaf.localRotation;
        _hinge = leaf.position;

        Vector3 across = bounds.center - _hinge;
        across.y = 0;
        _across = across.sqrMagnitude > 0.0001f ? across.normalized : Vector3.forward;
        // This adds the unnormalised offset, so the doorway point is the leaf's centre at hinge
        // height.
        _doorway = _hinge + across;

        _progress = _side != 0 ? 1f : 0f;
        _angle = _side * _swingAngle;
        _lastMiss = "";
        Place();

        string motion = _swing
            ? ", swings " + _swingAngle.ToString("0") + " degrees"
            : ", slides by " + slide + " in " + _duration.ToString("0.0") + " s";
        Mod.Log(Name + " bound: leaf '" + leafPath + "' at " + _closed + motion
            + ", collider " + collider.size + " on layer " + LayerMask.LayerToName(holder.layer)
            + ", " + (_side != 0 ? "open" : "closed") + ", prompt at " + knob.position + " (" + from + ").");
        return true;
    }

    /// <summary>
    /// Uses the display point of the first house interaction that has one, moved from the house
    /// leaf's space into the copy leaf's space. Otherwise it puts the prompt near the closing edge,
    /// 1 unit above the leaf's bottom.
    /// </summary>
    private Vector3 Knob(GameObject house, Transform leaf, string leafPath, Bounds bounds, Vector3 slide, out string from)
    {
        Transform houseLeaf = house.transform.Find(leafPath);
        foreach (var houseInteraction in house.GetComponentsInChildren<InteractableObject>(true))
        {
            Transform point = houseInteraction.displayLocationPoint;
            if (point != null && houseLeaf != null)
            {
                from = "the house door's display point";
                return leaf.TransformPoint(houseLeaf.InverseTransformPoint(point.position));
            }
        }

        from = houseLeaf == null
            ? "the closing edge; the house door has no leaf at '" + leafPath + "'"
            : "the closing edge; the house door has no display point";

        Vector3 center = bounds.center;
        // A swing leaf's free edge lies away from the hinge, and a slide's leading edge lies
        // opposite the opening direction.
        Vector3 toward = _swing ? center - leaf.position : -slide;
        toward.y = 0;
        if (toward.sqrMagnitude < 0.0001f) return center;

        Vector3 direction = toward.normalized;
        // Half the box width along that direction. With extents (0.5, 1, 0.05) and direction (1,
        // 0, 0), reach is 0.5 and the edge sits 0.42 from the centre.
        float reach = Mathf.Abs(Vector3.Dot(bounds.extents, new Vector3(Mathf.Abs(direction.x), 0, Mathf.Abs(direction.z))));
        Vector3 edge = center + direction * Mathf.Max(0, reach - 0.08f);
        edge.y = bounds.min.y + 1f;
        return edge;
    }

    private Transform FindCopy(Vector3 root)
    {
        foreach (var candidate in UnityEngine.Object.FindObjectsOfType<Transform>(true))
        {
            // Returns the first active transform with the copy's name within 0.5 units of the
            // root.
            if (candidate.name == _copyName && (candidate.position - root).sqrMagnitude < 0.25f && candidate.gameObject.activeInHierarchy)
                return candidate;
        }

        return null;
    }

    /// <summary>
    /// With root house and child house/Frame/Leaf, this gives "Frame/Leaf". A child not under root
    /// gets its full hierarchy path.
    /// </summary>
    private static string PathBelow(Transform root, Transform child)
    {
        string path = child.name;
        for (Transform parent = child.parent; parent != null && parent != root; parent = parent.parent)
            path = parent.name + "/" + path;
        return path;
    }

    /// <summary>
    /// Warns only when the reason changes, so retries every 5 s do not flood the log. A successful
    /// bind clears the reason.
    /// </summary>
    private void Miss(string reason)
    {
        if (reason == _lastMiss) return;
        _lastMiss = reason;
        Mod.Warn(Name + " not bound yet: " + reason + "; retrying every " + SearchInterval + " s.");
    }

    /// <summary>
    /// Tells which side of the leaf's vertical plane through the hinge the point is on. A point
    /// exactly on the plane counts as 1.
    /// </summary>
    private int SideOf(Vector3 point)
    {
        return Vector3.Dot(point - _hinge, Vector3.Cross(Vector3.up, _across)) >= 0f ? 1 : -1;
    }

    private void WatchNpcs()
    {
        // Checked four times a second at most.
        if (Time.unscaledTime < _nextNpcCheck) return;
        _nextNpcCheck = Time.unscaledTime + NpcCheckInterval;

        int side = 0;
        var npcs = NPCManager.NPCRegistry;
        for (int i = 0; npcs is not null && i < npcs.Count; i++)
        {
            NPC npc = npcs[i];
            if (npc == null || !npc.gameObject.activeInHierarchy) continue;

            Vector3 offset = npc.transform.position - _doorway;
            // The NPC counts only if its position is within 1.6 of a point 1 unit below the
            // doorway.
            if (Mathf.Abs(offset.y + 1f) > NpcHeight) continue;
            if (new Vector2(offset.x, offset.z).sqrMagnitude > NpcReach * NpcReach) continue;

            // The first close NPC wins, and the door swings away from it.
            side = -SideOf(npc.transform.position);
            break;
        }

        if (side != 0 && _npcSide == 0) Mod.Log(Name + " opens for an NPC on this peer.");
        _npcSide = side;
    }

    internal string Debug(string action)
    {
        switch (action)
        {
            case "open":
                Request(true);
                break;
            case "close":
                Request(false);
                break;
            case "state":
                break;
            default:
                return "unknown action '" + action + "'; use open, close or state";
        }

        string leaf = _leaf == null
            ? "no leaf bound"
            : _swing
                ? "leaf at " + _leaf.position.ToString("F2") + ", angle " + _angle.ToString("0") + (_npcSide != 0 ? ", held open for an NPC" : "")
                : "leaf at " + _leaf.position.ToString("F2") + ", progress " + _progress.ToString("0.00");
        string interaction = _interaction == null
            ? "no interaction"
            : "interaction '" + _interaction.message + "' in " + InteractionRange + " m, prompt "
                + _promptOffset.ToString("0.00", CultureInfo.InvariantCulture) + " m from the leaf's middle";
        return (_side != 0 ? "open" : "closed") + "; " + leaf + "; " + interaction + ".";
    }

    /// <summary>
    /// Does not change _side here. The leaf moves only once the host's state message comes back
    /// through OnClient. A swing opens away from the local player, or toward side 1 when there is
    /// no player or no leaf.
    /// </summary>
    private void Request(bool open)
    {
        try
        {
            int side = !open ? 0
                : !_swing ? 1
                : Player.Local != null && _leaf != null ? -SideOf(Player.Local.transform.position) : 1;

            if (NativeBus.IsHost)
            {
                Broadcast(side, "the host");
            }
            else
            {
                NativeBus.SendToHost(_wire + "set:" + side);
                Mod.Log(Name + ": asked the host to " + (open ? "open" : "close") + " it.");
            }
        }
        catch (Exception exception)
        {
            MelonLogger.Error("[Based] " + Name + " request failed: " + exception);
        }
    }

    /// <summary>
    /// Returns true for any payload with this door's prefix, malformed or not, so no other door is
    /// tried. A query is answered only to the asking peer, and "set:-5" is stored as -1.
    /// </summary>
    internal bool OnHost(int peer, string payload)
    {
        if (!payload.StartsWith(_wire, StringComparison.Ordinal)) return false;

        try
        {
            string message = payload[_wire.Length..];
            if (message == "query")
                NativeBus.SendToPeer(peer, _wire + "state:" + _side);
            else if (message.StartsWith("set:", StringComparison.Ordinal) && int.TryParse(message[4..], out int side))
                Broadcast(Math.Sign(side), "peer " + peer);
            else
                Mod.Warn(Name + ": unknown message from peer " + peer + ": " + message);
        }
        catch (Exception exception)
        {
            MelonLogger.Error("[Based] " + Name + " message from peer " + peer + " failed: " + exception);
        }

        return true;
    }

    private void Broadcast(int side, string by)
    {
        // Sends to every player that has a connection. A failure for one peer is logged and left
        // out of the sent count.
        var players = Player.PlayerList;
        int sent = 0;
        for (int i = 0; players is not null && i < players.Count; i++)
        {
            NetworkConnection connection = players[i]?.Connection;
            if (connection == null) continue;

            try
            {
                NativeBus.SendToPeer(connection.ClientId, _wire + "state:" + side);
                sent++;
            }
            catch (Exception exception)
            {
                MelonLogger.Error("[Based] " + Name + " state to peer " + connection.ClientId + " failed: " + exception.Message);
            }
        }

        Mod.Log(Name + " " + (side != 0 ? "opened" : "closed") + " by " + by + "; sent to " + sent + " peers.");
    }

    /// <summary>
    /// Claims any payload with the prefix, even one it cannot read, and stores the sign of the
    /// side.
    /// </summary>
    internal bool OnClient(string payload)
    {
        if (!payload.StartsWith(_wire, StringComparison.Ordinal)) return false;

        string message = payload[_wire.Length..];
        if (!message.StartsWith("state:", StringComparison.Ordinal) || !int.TryParse(message[6..], out int side))
        {
            Mod.Warn(Name + ": unknown message from the host: " + message);
            return true;
        }

        side = Math.Sign(side);
        if (side != _side)
            Mod.Log(Name + " is now " + (side != 0 ? "open" : "closed") + (_leaf == null ? " (no copy bound on this peer yet)" : "") + ".");
        _side = side;
        return true;
    }

    private void Move()
    {
        if (_interaction != null)
        {
            bool open = _side != 0;
            // The prompt text is set only when the state changes.
            if (_shownOpen != open) { _interaction.SetMessage((open ? "Close" : "Open").T()); _shownOpen = open; }
        }

        if (_swing)
        {
            // A side from the host takes priority over an NPC's side.
            float wanted = (_side != 0 ? _side : _npcSide) * _swingAngle;
            if (Mathf.Approximately(_angle, wanted)) return;
            _angle = Mathf.MoveTowards(_angle, wanted, Time.deltaTime * SwingSpeed);  // 100 degrees in under half a second
        }
        else
        {
            float wanted = _side != 0 ? 1f : 0f;
            if (Mathf.Approximately(_progress, wanted)) return;
            // Moves at 1/_duration per second, so a 1 s slide takes one second. Reaching the
            // target returns early and skips Place.
            _progress = Mathf.MoveTowards(_progress, wanted, Time.deltaTime / _duration);
        }

        Place();
    }

    private void Place()
    {
        if (_leaf == null) return;

        if (_swing)
        {
            _leaf.localRotation = _closedTurn * Quaternion.Euler(0, _angle, 0);
            return;
        }

        // Uses the house door's curve if it has keys, otherwise smoothstep. LerpUnclamped lets
        // curve values above 1 carry the leaf past its open position.
        float eased = _curve is not null && _curve.length > 0 ? _curve.Evaluate(_progress) : Mathf.SmoothStep(0, 1, _progress);
        _leaf.position = Vector3.LerpUnclamped(_closed, _open, eased);
    }
}
