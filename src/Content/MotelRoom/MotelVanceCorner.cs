/*
 * Mr. Vance's corner in the dug cellar: his mattress from the "corner" asset group, or a plain
 * stand-in when the assets are missing, laid at his spot while the cellar stands. Reset takes it
 * away.
 */
using MapExpansions;
using Based.Runtime;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Based.Content.MotelRoom;

internal static class MotelVanceCorner
{
    private static GameObject _corner;

    internal static void Tick()
    {
        bool cellar = MapExpansionsApi.IsWorldStateApplied(MotelDefinition.ExpansionId)
            && MapExpansionsApi.GetWorldState(MotelDefinition.ExpansionId) == "cellar";
        if (cellar == (_corner != null)) return;
        if (!cellar) { Reset(); return; }
        Vector3 at = MotelVance.Spot + new Vector3(0.6f, 0f, 0f);
        _corner = TalreTiaAssets.Spawn("corner", "mattress", null, at, Quaternion.identity);
        if (_corner == null)
        {
            _corner = GameObject.CreatePrimitive(PrimitiveType.Cube);
            _corner.transform.position = at;
            _corner.transform.localScale = new Vector3(0.9f, 0.15f, 1.9f);
        }
        _corner.name = "Based_VanceCorner";
        Mod.Log("Mr. Vance's corner laid out at " + at + ".");
    }

    internal static void Reset()
    {
        if (_corner != null) Object.Destroy(_corner);
        _corner = null;
    }
}
