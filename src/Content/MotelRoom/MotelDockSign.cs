/*
 * The sign that marks the motel's new loading dock: it stands at the bay's back edge while the
 * dock is built and applied, and is taken down when the dock goes or the session ends.
 */
using MapExpansions;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Based.Content.MotelRoom;

internal static class MotelDockSign
{
    private static readonly Vector3 At = new(-60.35f, 1.6f, 87.1f);
    private static GameObject _sign;

    internal static void Tick()
    {
        bool stands = MapExpansionsApi.IsWorldStateApplied(MotelDock.ExpansionId)
            && MapExpansionsApi.GetWorldState(MotelDock.ExpansionId) == "complete";
        if (stands == (_sign != null)) return;
        if (!stands) { Reset(); return; }
        _sign = GameObject.CreatePrimitive(PrimitiveType.Quad);
        _sign.name = "Based_MotelDockSign";
        _sign.transform.position = At;
        _sign.transform.localScale = new Vector3(1.2f, 0.4f, 1f);
        Mod.Log("Motel dock sign put up at " + At + ".");
    }

    internal static void Reset()
    {
        if (_sign != null) Object.Destroy(_sign);
        _sign = null;
    }
}
