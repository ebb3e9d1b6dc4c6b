/*
 * Every two seconds of real time, once the motel's cellar upgrade is complete, wakes the sleeping
 * rigidbodies of trash items whose position MotelCellar.InAir accepts, so physics moves them
 * again.
 */
using Il2CppScheduleOne.Trash;
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;
using Based.Core;

namespace Based.Content.MotelRoom;

/// <summary>
/// Once the cellar is built, trash left hanging in the cellar's air may have
/// a sleeping rigidbody that never falls. Every two seconds this wakes such
/// bodies so they drop to the cellar's floor.
/// </summary>
internal static class MotelCellarTrash
{
    private const float CheckInterval = 2f;

    /// <summary>
    /// The unscaled time before which Tick returns at once. Starting at 0 lets the first call check
    /// straight away, and Reset sets it back to 0.
    /// </summary>
    private static float _next;

    internal static void Tick()
    {
        if (Time.unscaledTime < _next)
        {
            return;
        }

        // Set before the checks below, so an incomplete cellar or a missing manager is also
        // rechecked only two seconds later.
        _next = Time.unscaledTime + CheckInterval;

        if (Mod.Engine.GetUpgrade(
            "donna.motelroom", "donna.motel-cellar").Stage
            != UpgradeStage.Complete)
        {
            return;
        }

        if (!NetworkSingleton<TrashManager>.InstanceExists)
        {
            return;
        }

        var trash = NetworkSingleton<TrashManager>.Instance._trashItems;

        if (trash == null)
        {
            return;
        }

        int woken = 0;

        foreach (var item in trash)
        {
            if (item == null || !MotelCellar.InAir(item.transform.position))
            {
                continue;
            }

            var body = item.GetComponent<Rigidbody>();

            // Physics does not move kinematic bodies, and awake ones already move, so only
            // sleeping dynamic bodies are woken.
            if (body == null || body.isKinematic || !body.IsSleeping())
            {
                continue;
            }

            body.WakeUp();
            woken++;
        }

        if (woken > 0)
        {
            Mod.Log("Motel cellar: woke " + woken
                + " trash item(s) hanging in the cellar's air; they fall"
                + " to its floor.");
        }
    }

    internal static void Reset()
    {
        _next = 0f;
    }
}
