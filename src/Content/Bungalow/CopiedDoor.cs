using System.Globalization;
using Based.UI;
using WelteNia.Compat;
using Il2CppFishNet.Connection;
using Il2CppScheduleOne.Doors;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using MapExpansions;
using MelonLoader;
using Based.Runtime;
using UnityEngine;
using UnityEngine.Events;
using Object = UnityEngine.Object;

namespace Based.Content.Bungalow;

/// <summary>
/// One copied door of the bungalow. While the expansion's world state is one
/// of the door's states, the copy is found near its house door, its leaf gets
/// a collider and an interactable of its own, and the leaf slides or swings as
/// the host says. A peer asks the host for the state once bound; a press asks
/// the host, which hands every player the resulting side.
/// </summary>
internal sealed class CopiedDoor
{
    /// <summary>
    /// Used when the house door has no readable slide script: 1.05 m along world -z, over the
    /// default 1 s.
    /// </summary>
    private static readonly Vector3 FallbackSlide = new(0f, 0f, -1.05f);
    private const float FallbackSwing = 100f;
    private const float SwingSpeed = 220f;
    private const float SearchInterval = 5f;
    private const float InteractionRange = 2.5f;
    private const float NpcCheckInterval = 0.25f;
    /// <summary>
    /// An NPC counts as in the doorway within 1.3 m across the floor of the doorway point, and
    /// within NpcHeight of a point 1 m below it.
    /// </summary>
    private const float NpcReach = 1.3f;
    private const float NpcHeight = 1.6f;

    internal readonly string Name;
    private readonly string _wire;
    private readonly string _expansion;
    private readonly string _housePath;
    private readonly string _copyName;
    private readonly Vector3? _copyRoot;   // pinned copy root, or null for the house door plus Offset
    private readonly bool _swing;
    private readonly string[] _states;     // world states in which the copy is bound
    internal Vector3 Offset { get; init; } = new(0f, 3f, 0f);  // copy root relative to the house door when none is pinned

    private Transform _leaf;
    private InteractableObject _interaction;
    /// <summary>
    /// World positions of the sliding leaf when closed and fully open, captured at bind.
    /// </summary>
    private Vector3 _closed;
    private Vector3 _open;
    private Quaternion _closedTurn;
    /// <summary>
    /// Swing frame captured at bind: the leaf's pivot, the horizontal unit from it towards the
    /// leaf's middle, and that middle brought to pivot height as the point NPCs are measured from.
    /// </summary>
    private Vector3 _hinge;
    private Vector3 _across;
    private Vector3 _doorway;
    private float _promptOffset = -1f;     // metres from the leaf's middle to the prompt, across the floor
    private float _swingAngle = FallbackSwing;
    private float _duration = 1f;
    private float _angle;
    private AnimationCurve _curve;
    private int _side;                     // 0 closed, else the side it opens to; the host's word
    private int _npcSide;                  // the side an NPC in the doorway holds it open to, on this peer
    private float _progress;
    private float _nextNpcCheck;
    private readonly WorldStateGate _search;
    /// <summary>
    /// Set once a client has asked for the state after binding; Release clears it so each new bind
    /// asks again.
    /// </summary>
    private bool _queried;
    private string _lastMiss = "";
    private string _lastState;
    /// <summary>
    /// Whether the prompt currently reads Close; null makes Move rewrite it after a bind.
    /// </summary>
    private bool? _shownOpen;

    internal CopiedDoor(string name, string wire, string expansion, string housePath,
                        Vector3? copyRoot, bool swing, params string[] states)
    {
        Name = name;
        _wire = wire;
        _expansion = expansion;
        _housePath = housePath;
        // The copy carries the house door's own name: '.../Sliding Glass Door' gives 'Sliding
        // Glass Door'.
        _copyName = housePath[(housePath.LastIndexOf('/') + 1)..];
        _copyRoot = copyRoot;
        _swing = swing;
        _states = states;
        _search = new WorldStateGate(name + " copy search", 3, SearchInterval, expansion);
    }

    internal void Tick()
    {
        string state = MapExpansionsApi.IsWorldStateApplied(_expansion) ? MapExpansionsApi.GetWorldState(_expansion) : null;
        // The state is null when the expansion is not applied, which releases the door like any
        // state outside its list.
        if (state == null || System.Array.IndexOf(_states, state) < 0)
        {
            // Outside its door states the stand-in lets go of the copy.
            if (_leaf != null || _interaction != null) Mod.Log(Name + " released: its build stage is " + (state ?? "none") + " on this peer.");
            else if (state != null && state != _lastState)
                Mod.Log(Name + " not bound: world state '" + state + "' is none of its door states (" + string.Join(", ", _states) + ").");
            // Recording the state lets the not-bound line log once per change, not every frame.
            _lastState = state;
            Release();
            return;
        }
        _lastState = state;
        if (_leaf == null)
        {
            // An interaction left without a leaf means the bound copy went away, so the door
            // releases and retries the search.
            if (_interaction != null)
            {
                Mod.Log(Name + " lost its copy; searching again.");
                Release();
                _search.Retry();
            }
            // Nothing below runs until a copy is bound, and Bind is tried only when Due() allows a
            // search.
            if (!_search.Due() || !Bind()) return;
        }
        // A connected client asks once per bind, and the host answers that peer alone with its
        // side, so a door opened earlier shows open here too.
        if (!_queried && !NativeBus.IsHost && NativeBus.IsConnected)
        {
            NativeBus.SendToHost(_wire + "query");
            _queried = true;
            Mod.Log(Name + " asked the host for its state.");
        }
        if (_swing) WatchNpcs();
        Move();
    }

    internal void Reset()
    {
        // The side is cleared before Release, so progress and angle snap to closed.
        _side = 0;
        _nextNpcCheck = 0f;
        _search.Reset();
        _lastMiss = "";
        Release();
    }

    /// <summary>
    /// Lets go of the bound leaf and destroys the collider, interactable and prompt point added at
    /// bind; a sliding leaf goes back to its closed place, so the next bind reads it there. The
    /// copy is otherwise left as it is, and progress and angle snap to the current side.
    /// </summary>
    private void Release()
    {
        if (_interaction != null)
        {
            if (_interaction.displayLocationPoint != null) Object.Destroy(_interaction.displayLocationPoint.gameObject);
            Object.Destroy(_interaction.gameObject);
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

    private bool Bind()
    {
        GameObject house = GameObject.Find(_housePath);
        if (house == null) { Miss("the house door '" + _housePath + "' is not in the scene"); return false; }

        // Pinned root, or the house door's position plus Offset, which is 3 m up by default.
        Vector3 root = _copyRoot ?? house.transform.position + Offset;
        Transform copy = FindCopy(root);
        if (copy == null) { Miss("no copy named '" + _copyName + "' stands at " + root); return false; }

        // Leaf path and slide stay at these defaults when the house door's script can't be read.
        string leafPath = "Container";
        Vector3 slide = FallbackSlide;
        if (_swing)
        {
            PivotDoor pivot = house.GetComponentInChildren<PivotDoor>(true);
            if (pivot != null && pivot.DoorTransform != null)
            {
                leafPath = PathBelow(house.transform, pivot.DoorTransform);
                // A readable angle of 1 degree or less counts as none; -90 gives 90, and the sign
                // comes later from the side.
                _swingAngle = Mathf.Abs(pivot.OpenOutwardsAngle) > 1f ? Mathf.Abs(pivot.OpenOutwardsAngle) : FallbackSwing;
            }
            else
            {
                Mod.Warn(Name + ": the house door at '" + _housePath + "' has no readable pivot script; the leaf '" +
                         leafPath + "' swings by " + FallbackSwing + " degrees.");
            }
        }
        else
        {
            SlidingDoor slider = house.GetComponentInChildren<SlidingDoor>(true);
            if (slider != null && slider.DoorTransform != null && slider.OpenPosition != null && slider.ClosedPosition != null)
            {
                // World-space slide from the house door's closed marker to its open one, applied
                // to the copy as is.
                slide = slider.OpenPosition.position - slider.ClosedPosition.position;
                leafPath = PathBelow(house.transform, slider.DoorTransform);
                // Floored at 0.2 s, which also keeps Move's division by the duration finite.
                _duration = Mathf.Max(0.2f, slider.SlideDuration);
                _curve = slider.SlideCurve;
            }
            else
            {
                Mod.Warn(Name + ": the house door at '" + _housePath + "' has no readable slide script; the leaf slides by " +
                         FallbackSlide + " over 1 s.");
            }
        }

        // The path found under the house door is looked up under the copy, so the copy must share
        // the house door's hierarchy.
        Transform leaf = copy.Find(leafPath);
        if (leaf == null) { Miss("the copy has no leaf at '" + leafPath + "'"); return false; }

        // A swinging leaf starts from zero rotation on the copy.
        if (_swing) leaf.localRotation = Quaternion.identity;

        // Size to the leaf itself, not the copy's root.
        Bounds bounds = new(leaf.position, Vector3.zero);
        int renderers = 0;
        foreach (Renderer renderer in leaf.GetComponentsInChildren<Renderer>(true))
        {
            // The first renderer replaces the zero-size start, so the leaf's pivot is not pulled
            // into the bounds.
            if (renderers++ == 0) bounds = renderer.bounds;
            else bounds.Encapsulate(renderer.bounds);
        }
        if (renderers == 0) { Miss("the leaf at '" + leafPath + "' has no renderers to size its collider"); return false; }

        GameObject blocker = new("Based " + Name);
        // Parented to the leaf without keeping world position, so the collider moves and swings
        // with the leaf.
        blocker.transform.SetParent(leaf, false);
        int door = LayerMask.NameToLayer("Door");
        blocker.layer = door >= 0 ? door : 0;
        BoxCollider collider = blocker.AddComponent<BoxCollider>();              // no mesh: no GPU cost
        collider.center = leaf.InverseTransformPoint(bounds.center);
        // World bounds are turned into leaf space; a rotated or mirrored leaf can give negative
        // components, hence the absolute values.
        Vector3 half = leaf.InverseTransformVector(bounds.size);
        collider.size = new Vector3(Mathf.Abs(half.x), Mathf.Abs(half.y), Mathf.Abs(half.z));

        InteractableObject interaction = blocker.AddComponent<InteractableObject>();
        interaction.MaxInteractionRange = InteractionRange;
        interaction.RequiresUniqueClick = true;
        // The listener reads _side at press time: a closed door asks to open, and an open one asks
        // to close.
        interaction.onInteractStart.AddListener((UnityAction)new System.Action(() => Request(_side == 0)));

        Transform display = new GameObject("Based " + Name + " knob").transform;
        display.SetParent(leaf, false);
        display.position = Knob(house, leaf, leafPath, bounds, slide, out string from);
        interaction.displayLocationPoint = display;
        Vector3 offset = display.position - bounds.center;
        offset.y = 0f;
        _promptOffset = offset.magnitude;

        _leaf = leaf;
        _interaction = interaction;
        _closed = leaf.position;
        _open = _closed + slide;
        _closedTurn = leaf.localRotation;
        _hinge = leaf.position;
        // Edge is the horizontal leg from pivot to leaf middle; under 1 cm it falls back to world
        // forward.
        Vector3 edge = bounds.center - _hinge;
        edge.y = 0f;
        _across = edge.sqrMagnitude > 1e-4f ? edge.normalized : Vector3.forward;
        _doorway = _hinge + edge;
        // The leaf starts at the side already known, with no animation, and Place puts it there.
        _progress = _side != 0 ? 1f : 0f;
        _angle = _side * _swingAngle;
        _lastMiss = "";
        Place();
        Mod.Log(Name + " bound: leaf '" + leafPath + "' at " + _closed +
                (_swing ? ", swings " + _swingAngle.ToString("0") + " degrees"
                        : ", slides by " + slide + " in " + _duration.ToString("0.0") + " s") +
                ", collider " + collider.size + " on layer " + LayerMask.LayerToName(blocker.layer) + ", " +
                (_side != 0 ? "open" : "closed") + ", prompt at " + display.position + " (" + from + ").");
        return true;
    }

    /// <summary>
    /// Where the prompt shows: the house door's display point mapped onto the
    /// leaf, else just inside the edge the leaf closes with.
    /// </summary>
    private Vector3 Knob(GameObject house, Transform leaf, string leafPath, Bounds bounds, Vector3 slide, out string from)
    {
        // The house door's own leaf; the display point is mapped from its local space into the
        // copy's leaf, keeping the same relative spot.
        Transform copied = house.transform.Find(leafPath);
        foreach (InteractableObject candidate in house.GetComponentsInChildren<InteractableObject>(true))
        {
            Transform point = candidate.displayLocationPoint;
            // The first interactable with a display point wins; without a house leaf, none can be
            // mapped.
            if (point == null || copied == null) continue;
            from = "the house door's display point";
            return leaf.TransformPoint(copied.InverseTransformPoint(point.position));
        }

        from = copied == null ? "the closing edge; the house door has no leaf at '" + leafPath + "'"
                              : "the closing edge; the house door has no display point";
        Vector3 middle = bounds.center;
        // A swinging leaf's prompt goes from the pivot towards its middle; a sliding leaf's goes
        // against the slide, towards the edge that leads when closing.
        Vector3 direction = _swing ? middle - leaf.position : -slide;
        direction.y = 0f;
        if (direction.sqrMagnitude < 1e-4f) return middle;
        Vector3 unit = direction.normalized;
        // Half the leaf's size along that horizontal direction: extents (0.5, 1, 0.05) and unit
        // (1, 0, 0) give 0.5, so the prompt sits 0.42 m from the middle.
        float extent = Mathf.Abs(Vector3.Dot(bounds.extents, new Vector3(Mathf.Abs(unit.x), 0f, Mathf.Abs(unit.z))));
        Vector3 point2 = middle + unit * Mathf.Max(0f, extent - 0.08f);
        point2.y = bounds.min.y + 1f;   // at the handle's height, not knee height
        return point2;
    }

    /// <summary>An active transform with the house door's name, standing within half a metre of the root.</summary>
    private Transform FindCopy(Vector3 root)
    {
        foreach (Transform transform in Object.FindObjectsOfType<Transform>(true))
        {
            if (transform.name != _copyName) continue;
            // A squared distance under 0.25 keeps matches within 0.5 m of the expected root.
            if ((transform.position - root).sqrMagnitude >= NpcCheckInterval) continue;
            if (!transform.gameObject.activeInHierarchy) continue;
            return transform;
        }
        return null;
    }

    private static string PathBelow(Transform root, Transform child)
    {
        string path = child.name;
        // Walks up to root, leaving it out: house/Frame/Leaf gives 'Frame/Leaf'.
        for (Transform transform = child.parent; transform != null && transform != root; transform = transform.parent)
            path = transform.name + "/" + path;
        return path;
    }

    private void Miss(string reason)
    {
        if (reason == _lastMiss) return;
        _lastMiss = reason;
        Mod.Warn(Name + " not bound yet: " + reason + "; retrying every " + SearchInterval + " s, at most 3 times per world state.");
    }

    /// <summary>-1 or 1 for the side of the hinge line a point lies on, by the leaf's resting frame.</summary>
    private int SideOf(Vector3 point)
    {
        // Cross(up, across) is the horizontal normal of the resting leaf line; a point exactly on
        // the line counts as side 1.
        float side = Vector3.Dot(point - _hinge, Vector3.Cross(Vector3.up, _across));
        return side >= 0f ? 1 : -1;
    }

    /// <summary>Holds a swinging door open, away from the first NPC found in its doorway, on this peer.</summary>
    private void WatchNpcs()
    {
        if (Time.unscaledTime < _nextNpcCheck) return;
        _nextNpcCheck = Time.unscaledTime + NpcCheckInterval;
        int side = 0;
        Il2CppSystem.Collections.Generic.List<NPC> npcs = NPCManager.NPCRegistry;
        for (int i = 0; npcs != null && i < npcs.Count; i++)
        {
            NPC npc = npcs[i];
            if (npc == null || !npc.gameObject.activeInHierarchy) continue;
            Vector3 from = npc.transform.position - _doorway;
            if (Mathf.Abs(from.y + 1f) > NpcHeight) continue;                   // a ground reference, not an exact height
            if (new Vector2(from.x, from.z).sqrMagnitude > NpcReach * NpcReach) continue;
            // The NPC's side is negated, so the leaf swings away from it.
            side = -SideOf(npc.transform.position);
            break;
        }
        if (side != 0 && _npcSide == 0) Mod.Log(Name + " opens for an NPC on this peer.");
        // No NPC found gives 0, letting Move return the leaf to the host's side; this side is
        // never sent to other peers.
        _npcSide = side;
    }

    /// <summary>
    /// The door's side, its leaf and its prompt. Open and close first act as
    /// though a player pressed the prompt.
    /// </summary>
    internal string Debug(string action)
    {
        switch (action)
        {
            case "open": Request(open: true); break;
            case "close": Request(open: false); break;
            case "state": break;
            default: return "unknown action '" + action + "'; use open, close or state";
        }
        string leaf = _leaf == null ? "no leaf bound"
            : _swing ? "leaf at " + _leaf.position.ToString("F2") + ", angle " + _angle.ToString("0") + (_npcSide != 0 ? ", held open for an NPC" : "")
                     : "leaf at " + _leaf.position.ToString("F2") + ", progress " + _progress.ToString("0.00");
        string prompt = _interaction == null ? "no interaction"
            : "interaction '" + _interaction.Get<string>("_currentMessage", "message") + "' in " + InteractionRange +
              " m, prompt " + _promptOffset.ToString("0.00", CultureInfo.InvariantCulture) + " m from the leaf's middle";
        return (_side != 0 ? "open" : "closed") + "; " + leaf + "; " + prompt + ".";
    }

    /// <summary>Asks for the door to open or close; a swinging door opens away from the local player.</summary>
    private void Request(bool open)
    {
        try
        {
            int side;
            // Closing is 0; a sliding door opens to 1, and a swinging one opens away from the
            // local player, or to 1 when no player or leaf is at hand.
            if (!open) side = 0;
            else if (!_swing) side = 1;
            else if (Player.Local != null && _leaf != null) side = -SideOf(Player.Local.transform.position);
            else side = 1;
            // The host sends straight to every player, while a client asks with 'set:' and waits
            // for the host's 'state:'; neither changes _side here.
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
        catch (System.Exception ex) { MelonLogger.Error("[Based] " + Name + " request failed: " + ex); }
    }

    internal bool OnHost(int peer, string payload)
    {
        // Returning false lets BungalowDoors offer the message to the next door.
        if (!payload.StartsWith(_wire, System.StringComparison.Ordinal)) return false;
        try
        {
            string text = payload[_wire.Length..];
            // A query is answered to the asking peer only; for 'set:', Sign clamps any number, so
            // 'set:5' broadcasts 1 and 'set:-3' broadcasts -1.
            if (text == "query")
                NativeBus.SendToPeer(peer, _wire + "state:" + _side);
            else if (text.StartsWith("set:", System.StringComparison.Ordinal) && int.TryParse(text[4..], out int side))
                Broadcast(System.Math.Sign(side), "peer " + peer);
            else
                Mod.Warn(Name + ": unknown message from peer " + peer + ": " + text);
        }
        catch (System.Exception ex) { MelonLogger.Error("[Based] " + Name + " message from peer " + peer + " failed: " + ex); }
        // Returns true even for unknown or failing text, since the prefix marks the message as
        // this door's.
        return true;
    }

    private void Broadcast(int side, string by)
    {
        Il2CppSystem.Collections.Generic.List<Player> players = Player.PlayerList;
        int sent = 0;
        for (int i = 0; players != null && i < players.Count; i++)
        {
            // Players without a connection are skipped; each send is caught alone so one failure
            // still lets the rest go out, and sent counts only successes.
            NetworkConnection connection = players[i]?.Connection;
            if (connection == null) continue;
            try
            {
                NativeBus.SendToPeer(connection.ClientId, _wire + "state:" + side);
                sent++;
            }
            catch (System.Exception ex) { MelonLogger.Error("[Based] " + Name + " state to peer " + connection.ClientId + " failed: " + ex.Message); }
        }
        Mod.Log(Name + " " + (side != 0 ? "opened" : "closed") + " by " + by + "; sent to " + sent + " peers.");
    }

    internal bool OnClient(string payload)
    {
        if (!payload.StartsWith(_wire, System.StringComparison.Ordinal)) return false;
        string text = payload[_wire.Length..];
        // Only 'state:' followed by an integer is taken; anything else under this prefix is logged
        // and still claimed.
        if (!text.StartsWith("state:", System.StringComparison.Ordinal) || !int.TryParse(text[6..], out int side))
        {
            Mod.Warn(Name + ": unknown message from the host: " + text);
            return true;
        }
        side = System.Math.Sign(side);
        if (side != _side)
            Mod.Log(Name + " is now " + (side != 0 ? "open" : "closed") + (_leaf == null ? " (no copy bound on this peer yet)" : "") + ".");
        // Besides Reset, this is the only place _side changes; a side received before binding is
        // used by the next Bind.
        _side = side;
        return true;
    }

    private void Move()
    {
        // The message is rewritten only when open or closed flips, or after a bind, when
        // _shownOpen is null.
        if (_interaction != null && _shownOpen != (_side != 0))
        {
            _interaction.SetMessage(Text.T(_side != 0 ? "Close" : "Open"));
            _shownOpen = _side != 0;
        }
        if (_swing)
        {
            // The host's side wins; NPCs hold the door open only while it is closed.
            float target = (_side != 0 ? _side : _npcSide) * _swingAngle;
            if (Mathf.Approximately(_angle, target)) return;
            _angle = Mathf.MoveTowards(_angle, target, Time.deltaTime * SwingSpeed);
        }
        else
        {
            float target = _side != 0 ? 1f : 0f;
            if (Mathf.Approximately(_progress, target)) return;
            // Progress moves 1 / duration per second: a 1.5 s slide moves it about 0.67 each
            // second.
            _progress = Mathf.MoveTowards(_progress, target, Time.deltaTime / _duration);
        }
        Place();
    }

    private void Place()
    {
        if (_leaf == null) return;
        if (_swing)
        {
            // The angle is added about the leaf's local up, on top of its rotation at bind.
            _leaf.localRotation = _closedTurn * Quaternion.Euler(0f, _angle, 0f);
            return;
        }
        // The house door's slide curve when it has one, else smoothstep.
        float eased = _curve != null && _curve.length > 0 ? _curve.Evaluate(_progress) : Mathf.SmoothStep(0f, 1f, _progress);
        // Unclamped, so a curve that leaves the 0 to 1 range carries the leaf past its closed or
        // open point.
        _leaf.position = Vector3.LerpUnclamped(_closed, _open, eased);
    }
}
