/*
 * Swaps the back room's ceiling face onto a low-gloss copy of the game's ceiling tiles, one poll
 * per Tick. Tick stops early while the face still wears the copy. If the face's material was
 * swapped out, Tick drops the face and calls the gate's Retry. It searches the scene only when the
 * gate reports Due. Reset clears the found face and the one-time warning, but keeps the cached
 * copy so later finds reuse it.
 */
using Based.Runtime;
using UnityEngine;

namespace Based.Content.MotelRoom;

/// <summary>
/// The motel back room's ceiling face wears the game's 'ceiling' tiles. It gets a matte copy of them, so the
/// face shows no highlights. Polled: a face whose material was replaced is looked for again.
/// </summary>
internal static class MotelBackRoomCeiling
{
    private const string FaceName = "MapExpansions.Panel.paper-ceiling";
    private const string Tiles = "ceiling";

    private static readonly WorldStateGate Gate = new(
        "Motel back room ceiling", 3, 2f, ["based_motel_backroom", "based_motel_annex"]);

    private static Renderer _face;
    private static Material _matte;
    private static bool _wrongWarned;

    internal static void Reset()
    {
        _face = null;
        _wrongWarned = false;
        Gate.Reset();
    }

    internal static void Tick()
    {
        // Unity's overloaded == makes a destroyed renderer compare equal to null, so a destroyed
        // face skips this early return and the one below, and goes straight to a fresh search.
        if (_face != null && _face.sharedMaterial == _matte)
        {
            return;
        }

        if (_face != null) // replaced under it
        {
            Mod.Log("Motel back room: the matte ceiling face was replaced; looking for it again.");
            _face = null;
            Gate.Retry();
        }

        if (!Gate.Due())
        {
            return;
        }

        var renderer = GameObject.Find(FaceName)?.GetComponent<MeshRenderer>();
        if (renderer == null)
        {
            return;
        }

        var shared = renderer.sharedMaterial;
        // Two materials are accepted: the matte copy, which the face still wears when it is found
        // again after Reset, and the original tiles, matched by name; anything else is left alone.
        if (shared == null || (shared != _matte && shared.name != Tiles))
        {
            if (!_wrongWarned)
            {
                Mod.Warn("Motel back room: the ceiling face wears '" + (shared == null ? "nothing" : shared.name)
                    + "', not the game's 'ceiling' tiles; left as it is.");
            }

            // The flag is set outside the if, so the warning is printed once per Reset while the
            // search goes on polling.
            _wrongWarned = true;
            return;
        }

        // The copy is made once from the first tiles found and reused on every later find, even
        // after Reset.
        _matte ??= Matte(shared);
        renderer.sharedMaterial = _matte;
        _face = renderer;
        Mod.Log("Motel back room: ceiling tiles made matte (smoothness " + _matte.GetFloat("_Smoothness").ToString("0.00")
            + ", bump " + _matte.GetFloat("_BumpScale").ToString("0.00") + ").");
    }

    private static Material Matte(Material tiles) // a copy: the game's tiles stay put
    {
        var matte = new Material(tiles) { name = tiles.name + "_matte" };
        // the stippled tiles' micro-facets catch the light and read as a grid of highlights
        matte.SetFloat("_Smoothness", 0.15f);
        matte.SetFloat("_Glossiness", 0.15f); // the Standard shader's twin
        // less relief as well
        matte.SetFloat("_BumpScale", 0.6f);
        matte.hideFlags |= HideFlags.DontUnloadUnusedAsset; // survives the unloading of unused assets
        return matte;
    }
}
