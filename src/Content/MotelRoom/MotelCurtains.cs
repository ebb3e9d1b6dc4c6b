/*
 * Keeps the curtains that the annex and the back room copy from the motel room in step with the
 * room's own curtains. AddSlots, run when a world loads, takes the room's curtains as the one to
 * follow; Tick finds the copies as they appear (every object named like the room's curtains that
 * is not the room's own) and opens or draws each piece as the room's is; Reset forgets them all.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Based.Content.MotelRoom;

internal static class MotelCurtains
{
    private const string RoomCurtains = "@Properties/MotelRoom/MotelRoom/Curtains";
    private const float SearchInterval = 5f;

    private static GameObject _room;
    private static readonly List<GameObject> Copies = [];
    private static float _nextSearch;

    internal static void AddSlots()
    {
        Reset();
        _room = GameObject.Find(RoomCurtains);
        if (_room == null) Mod.Warn("Motel curtains: the room's curtains are not in the scene; the copies keep their own.");
    }

    internal static void Tick()
    {
        if (_room == null) return;
        Copies.RemoveAll(copy => copy == null);
        if (Time.unscaledTime >= _nextSearch)
        {
            _nextSearch = Time.unscaledTime + SearchInterval;
            foreach (GameObject copy in UnityEngine.Object.FindObjectsOfType<GameObject>().Where(g => g.name == _room.name && g != _room && !Copies.Contains(g)))
            {
                Copies.Add(copy);
                Mod.Log("Motel curtains: a copy follows the room's curtains (" + Copies.Count + " in all).");
            }
        }
        Transform room = _room.transform;
        foreach (GameObject copy in Copies)
        {
            Transform to = copy.transform;
            for (int i = 0; i < room.childCount && i < to.childCount; i++)
            {
                bool shown = room.GetChild(i).gameObject.activeSelf;
                if (to.GetChild(i).gameObject.activeSelf != shown) to.GetChild(i).gameObject.SetActive(shown);
            }
        }
    }

    internal static void Reset()
    {
        _room = null;
        Copies.Clear();
        _nextSearch = 0f;
    }
}
