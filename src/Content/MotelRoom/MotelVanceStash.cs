/*
 * Keeps the supplier's stash in the motel basement acting either as a dead drop or as the
 * supplier's own stash, checked at most once per CheckInterval by Tick. Tick walks from the NPC to
 * its Supplier, SupplierStash and DeadDrop, stopping with a one-time log line at the first link
 * that is absent. Hook then captures the stash's own prompt and title once per stash instance and
 * adds a subtitle listener. AsDeadDrop or AsStash swaps the texts, and _deadDropMode records the
 * result so a swap runs only when the mode has to change. Reset returns all shared state to its
 * start, so the next Tick hooks the stash again.
 */
using System;
using System.Collections.Generic;
using WelteNia.Compat;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI;
using UnityEngine;
using UnityEngine.Events;

namespace Based.Content.MotelRoom;

/// <summary>
/// Mr. Vance's stash in the motel basement.
///
/// Until Vance is unlocked the stash works as a dead drop: it takes its prompt and title from
/// another dead drop, and its subtitle is its dead drop's name. Once Vance is unlocked it is his
/// stash again, with its own prompt and title.
/// </summary>
internal static class MotelVanceStash
{
    /// <summary>
    /// Seconds of unscaled time between two checks.
    /// </summary>
    private const float CheckInterval = 1f;

    /// <summary>
    /// Unscaled time from which the next check may run; 0 after Reset, so the first Tick after it
    /// runs at once.
    /// </summary>
    private static float _nextCheck;
    /// <summary>
    /// Null means no mode applied since the last hook, true means dead-drop texts are applied,
    /// false means the stash texts are restored.
    /// </summary>
    private static bool? _deadDropMode;
    /// <summary>
    /// The stash's own prompt and title, captured by Hook before AsDeadDrop overwrites them; empty
    /// means nothing was read, and AsStash then leaves that text as it is.
    /// </summary>
    private static string _stashMessage = "";
    private static string _stashName = "";
    private static string _stashSubtitle;
    private static SupplierStash _stash;
    /// <summary>
    /// Instance ID of the stash that was last hooked; 0 means none.
    /// </summary>
    private static int _hookedStash;
    /// <summary>
    /// The flag Tick last saw; the interact listener reads it, so it can trail a change by up to
    /// one CheckInterval.
    /// </summary>
    private static bool _unlocked;

    /// <summary>
    /// Throttled to one check per <see cref="CheckInterval"/>.
    /// </summary>
    internal static void Tick(NPC native, bool unlocked)
    {
        // Unscaled time keeps the throttle running while the time scale is changed; e.g. a check
        // at 10.0 sets 11.0, and a tick at 10.5 returns here.
        if (Time.unscaledTime < _nextCheck)
            return;
        _nextCheck = Time.unscaledTime + CheckInterval;
        // Stored before any validation, so the listener sees the current flag even when a later
        // check returns early.
        _unlocked = unlocked;

        // Il2CppInterop's TryCast gives null when the NPC has no Supplier, which is the case
        // handled next.
        var vance = native.TryCast<Supplier>();
        if (vance == null)
        {
            WarnOnce("supplier", "Motel dead drop: Mr. Vance has no vanilla Supplier component; the dead drop is left as S1API set it.");
            return;
        }
        var stash = vance.Stash;
        if (stash == null || stash.IntObj == null || stash.Storage == null)
        {
            // Logged as info, not as a warning, because a later tick can find the stash bound; the
            // key is logged only once either way.
            WarnOnce("stash", "Motel dead drop: Mr. Vance's stash is not bound yet (stash=" + (stash != null) + ").", true);
            return;
        }
        var deadDrop = stash.GetComponent<DeadDrop>();
        if (deadDrop == null)
        {
            WarnOnce("deaddrop", "Motel dead drop: Mr. Vance's stash is not on a dead drop; nothing to keep open.");
            return;
        }

        // Kept only for Describe.
        _stash = stash;
        Hook(stash, deadDrop);

        // Unlocked: restore the stash unless it is already restored. Locked: apply the dead drop
        // when it is not applied yet, or when the interactable has been disabled since then.
        if (unlocked)
        {
            if (_deadDropMode != false)
                AsStash(stash);
        }
        else if (_deadDropMode != true || !stash.IntObj.enabled)
        {
            AsDeadDrop(stash, deadDrop);
        }
    }

    /// <summary>
    /// One-off setup per stash object: reads the stash's own prompt and title, and registers a
    /// listener that shows the dead drop's name as subtitle when the stash is opened before Vance
    /// is unlocked. Registered once, because <c>AddListener</c> does not deduplicate.
    /// </summary>
    private static void Hook(SupplierStash stash, DeadDrop deadDrop)
    {
        // A different stash object (another ID) is hooked anew and its mode cleared, so the next
        // step applies its texts fresh.
        int id = stash.GetInstanceID();
        if (_hookedStash == id)
            return;
        _hookedStash = id;
        _deadDropMode = null;

        // Null readings become empty, so AsStash can test Length.
        _stashMessage = GameCompat.Get<string>(stash.IntObj, "_currentMessage", "message") ?? string.Empty;
        _stashName = stash.Storage.StorageEntityName ?? string.Empty;
        _stashSubtitle = stash.Storage.StorageEntitySubtitle;

        // The dead drop's name is read here, once, and the listener shows this value on every
        // open.
        string name = deadDrop.DeadDropName;
        stash.IntObj.onInteractStart.AddListener((UnityAction)(Action)(() =>
        {
            // Checked on each interaction, so after unlock the subtitle is no longer set.
            if (_unlocked || stash == null || stash.Storage == null)
                return;
            stash.Storage.StorageEntitySubtitle = name;
        }));
        Mod.Log("Motel dead drop: hooked '" + name + "' (Mr. Vance's stash, stash text '" + _stashMessage + "').");
    }

    /// <summary>
    /// Before Vance is unlocked: the stash checks as a dead drop. Its prompt and title are copied
    /// from another dead drop where there is one, and its subtitle is its dead drop's name.
    /// </summary>
    private static void AsDeadDrop(SupplierStash stash, DeadDrop deadDrop)
    {
        // Re-enabled because Tick treats a disabled interactable as a reason to apply the dead
        // drop again.
        stash.IntObj.enabled = true;

        DeadDrop other = OtherDeadDrop(deadDrop);
        string title = string.Empty;
        string message = string.Empty;
        if (other != null)
        {
            var otherInteractable = other.Storage != null
                ? other.Storage.GetComponentInChildren<StorageEntityInteractable>(true)
                : null;
            if (otherInteractable != null)
                message = GameCompat.Get<string>(otherInteractable, "_currentMessage", "message") ?? string.Empty;
            if (other.Storage != null)
                title = other.Storage.StorageEntityName ?? string.Empty;
        }
        // An empty copied value leaves the current text; the warning shows only the first time.
        if (message.Length > 0)
            stash.IntObj.SetMessage(message);
        else
            WarnOnce("message", "Motel dead drop: no other dead drop's prompt to copy; it keeps the prompt '" + _stashMessage + "'.");
        if (title.Length > 0)
            stash.Storage.StorageEntityName = title;
        else
            WarnOnce("title", "Motel dead drop: no other dead drop's title to copy; it keeps the title '" + _stashName + "'.");
        // Set here for the current state; the listener sets it again on each open.
        stash.Storage.StorageEntitySubtitle = deadDrop.DeadDropName;

        _deadDropMode = true;
        Mod.Log("Motel dead drop: '" + deadDrop.DeadDropName + "' works as a dead drop until Mr. Vance trades (prompt '" + message + "', title '" + title + "').");
    }

    /// <summary>
    /// From the day Mr. Vance unlocks and on: the stash is his stash again, with the prompt, title
    /// and subtitle it had when it was hooked.
    /// </summary>
    private static void AsStash(SupplierStash stash)
    {
        // An empty captured text is skipped, so that text stays as AsDeadDrop left it.
        if (_stashMessage.Length > 0)
            stash.IntObj.SetMessage(_stashMessage);
        if (_stashName.Length > 0)
            stash.Storage.StorageEntityName = _stashName;
        stash.Storage.StorageEntitySubtitle = _stashSubtitle;
        stash.IntObj.enabled = true;
        _deadDropMode = false;
        Mod.Log("Motel dead drop: Mr. Vance trades; the dead drop is his stash ('" + _stashName + "').");
    }

    /// <summary>
    /// The first other registered dead drop that has a storage entity and no
    /// <see cref="SupplierStash"/> on it, so a supplier's stash never stands in for it.
    /// </summary>
    private static DeadDrop OtherDeadDrop(DeadDrop own)
    {
        // The first match in DeadDrops wins, so the order of that list decides whose prompt and
        // title are copied.
        var list = DeadDrop.DeadDrops;
        var enumerator = list.GetEnumerator();
        while (enumerator.MoveNext())
        {
            var candidate = enumerator.Current;
            if (candidate == null || candidate == own || candidate.Storage == null)
                continue;
            if (candidate.GetComponent<SupplierStash>() != null)
                continue;
            return candidate;
        }
        return null;
    }

    /// <summary>
    /// Console: how the mod sees the stash right now.
    /// </summary>
    internal static string Describe()
    {
        string stash = "no stash";
        if (_stash != null && _stash.IntObj != null && _stash.Storage != null)
            stash = "interact enabled=" + _stash.IntObj.enabled + ", prompt='" + GameCompat.Get<string>(_stash.IntObj, "_currentMessage", "message")
                     + "', title='" + _stash.Storage.StorageEntityName + "', subtitle='" + _stash.Storage.StorageEntitySubtitle + "'";

        string menu = "menu closed";
        if (StorageMenu.InstanceExists)
        {
            var storageMenu = StorageMenu.Instance;
            if (storageMenu.IsOpen)
                menu = "menu open '" + (storageMenu.TitleLabel != null ? storageMenu.TitleLabel.text : "?")
                        + "' / '" + (storageMenu.SubtitleLabel != null ? storageMenu.SubtitleLabel.text : "?") + "'";
        }

        // Mode prints "unset" while nothing has been applied since the hook.
        return "motel dead drop: mode=" + (_deadDropMode == null ? "unset" : (_deadDropMode.Value ? "dead drop" : "stash"))
               + ", vance unlocked=" + _unlocked + ", " + stash + ", " + menu;
    }

    /// <summary>
    /// Console: closes the storage menu (so a fixed prompt is verified with a fresh open).
    /// </summary>
    internal static string CloseMenu()
    {
        if (!StorageMenu.InstanceExists)
            return "motel dead drop: no storage menu";
        StorageMenu menu = StorageMenu.Instance;
        if (!menu.IsOpen)
            return "motel dead drop: storage menu was not open";
        menu.Close();
        return "motel dead drop: storage menu closed";
    }

    /// <summary>
    /// Clears the hooked ID as well, so the next Tick reads the stash's texts again; the warning
    /// keys are cleared so each warning can show once more.
    /// </summary>
    internal static void Reset()
    {
        _nextCheck = 0f;
        _deadDropMode = null;
        _hookedStash = 0;
        _stash = null;
        _unlocked = false;
        _stashMessage = _stashName = string.Empty;
        Warned.Clear();
    }

    private static void WarnOnce(string key, string message, bool info = false)
    {
        // HashSet.Add is false for a key already present, which is what limits each key to one log
        // line until Reset.
        if (!Warned.Add(key))
            return;
        if (info)
            Mod.Log(message);
        else
            Mod.Warn(message);
    }

    private static readonly HashSet<string> Warned = new HashSet<string>();
}
