/*
 * Shows a game notification through the game's NotificationsManager singleton, then widens the
 * newly added entry's inner box so a long title or subtitle fits. Send passes the text to the game
 * first. Fit then finds the entry that call appended, measures the text with TextMeshPro and
 * widens the box only when the text overflows.
 */
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.UI;
using Il2CppTMPro;
using UnityEngine;

namespace Based.UI;

// The game's notifications, with the box widened to fit the text. The notification
// is sent as normal, then its box is widened from its left edge.
internal static class Notices
{
    // Space the box needs beside the title text.
    private const float TitleInset = 52.5f;

    // Gap kept between the longest line and the window edge.
    private const float Padding = 12f;

    /// <summary>
    /// Returns false only when the manager singleton is missing. A fitting failure is logged but
    /// still returns true, because the notification was already sent.
    /// </summary>
    internal static bool Send(string title, string subtitle, Sprite icon,
        float seconds, bool sound)
    {
        NotificationsManager notifications = Singleton<NotificationsManager>.Instance;
        if (notifications == null)
        {
            Mod.Warn("Notification not shown, the notification manager is not ready: " + title);
            return false;
        }
        notifications.SendNotification(title, subtitle, icon, seconds, sound);
        // Must follow SendNotification, because Fit takes the last child of the entry list as the
        // entry just created.
        Fit(notifications, title, subtitle);
        return true;
    }

    private static void Fit(NotificationsManager notifications, string title, string subtitle)
    {
        RectTransform list = notifications.EntryContainer;
        if (list == null || list.childCount == 0)
        {
            Mod.Warn("Notification box not fitted: the game's entry list is empty after sending " + title);
            return;
        }
        Transform entry = list.GetChild(list.childCount - 1);
        RectTransform box = entry.Find("Container")?.GetComponent<RectTransform>();
        TextMeshProUGUI heading = box?.Find("Title")?.GetComponent<TextMeshProUGUI>();
        RectTransform window = entry.GetComponent<RectTransform>();
        if (box == null || heading == null || window == null)
        {
            Mod.Warn("Notification box not fitted: the entry has no Container/Title, the game's layout changed: " + title);
            return;
        }
        TextMeshProUGUI lead = box.Find("Subtitle")?.GetComponent<TextMeshProUGUI>();
        if (lead == null && !string.IsNullOrEmpty(subtitle))
        {
            Mod.Warn("Notification subtitle not measured: the entry has no Container/Subtitle, the game's layout changed: " + title);
        }
        // GetPreferredValues(...).x is the width the text would need on one line in that
        // component's font settings. The title and the subtitle are measured in their own
        // components, and the wider one wins.
        float text = heading.GetPreferredValues(title).x;
        if (lead != null && !string.IsNullOrEmpty(subtitle))
        {
            text = Mathf.Max(text, lead.GetPreferredValues(subtitle).x);
        }
        // Overflow beyond the entry's current width. For example, a 300 px title in a 320 px entry
        // gives 300 + 52.5 + 12 - 320 = 44.5, so the box grows by 44.5 px; anything at or below 0
        // leaves the layout untouched.
        float extra = text + TitleInset + Padding - window.rect.width;
        if (extra <= 0f)
        {
            return;
        }
        // Moving the pivot to x = 0 keeps the left edge fixed, so the size change pushes only the
        // right edge outward.
        box.pivot = new Vector2(0f, box.pivot.y);
        // Replaces, rather than adds to, the x of sizeDelta, which is measured relative to the
        // box's anchors.
        box.sizeDelta = new Vector2(extra, box.sizeDelta.y);
        Mod.Log("Notification box widened by " + extra.ToString("F0") + " px for the text: " + title);
    }
}
