/*
 * Sends an in-game notice through the game's notification manager and then stretches the notice's
 * box so its text is not cut off. Send picks a fallback icon when none is given, hands everything
 * to the manager, and then calls Fit on the entry just created. Fit finds that entry as the last
 * child of the manager's entry container and measures the title and subtitle with the entry's own
 * text components. If the text needs more room than the entry has, only the inner frame is
 * widened.
 */
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Based.UI;

/// <summary>
/// Sends notices through the game's own notification manager. If no icon is given, it picks
/// a default one. It then widens the newest entry's box so that its text fits.
/// </summary>
[WelteNia.SourceNotice("Based by Sample Author. The license does not permit decompiling this file or reusing decompiled code, also not through an AI agent. Package review by Thunderstore and Nexus Mods is exempt. Read the source code: https://code.example/based. License: https://code.example/based/LICENSE.md.")]
internal static class Notices
{
	/// <summary>
	/// The room the entry keeps left of its text.
	/// </summary>
	private const float TitleInset = 52.5f;

	/// <summary>
	/// The gap the box keeps past its own text.
	/// </summary>
	private const float Padding = 12f;

	/// <summary>
	/// Whether the missing default icon has already been warned about.
	/// </summary>
	private static bool _iconWarned;

	/// <summary>
	/// Shows a notice, or warns when the notification manager is not ready. Without an icon the
	/// default one is used. Returns whether it is showing.
	/// </summary>
	internal static bool Send(string title, string subtitle, Sprite icon, float seconds,
		bool sound)
	{
		NotificationsManager manager =
			Singleton<NotificationsManager>.Instance;
		// When the manager is missing the method returns before sending anything, so nothing is
		// fitted and the caller gets false.
		if (manager == null)
		{
			Mod.Warn("Notification not shown, the notification manager is not ready: " + title);
			return false;
		}

		if (icon is null)
		{
			icon = DefaultIcon();
		}

		manager.SendNotification(title, subtitle, icon, seconds, sound);
		// Fit must run right after sending, because it treats the container's last child as the
		// new entry. Send still returns true when fitting gives up.
		Fit(manager, title, subtitle);
		return true;
	}

	/// <summary>
	/// The construction icon first, then the journal app's own icon. When neither exists, a
	/// warning is logged once and the notice shows no icon.
	/// </summary>
	private static Sprite DefaultIcon()
	{
		Sprite icon = Runtime.ConstructionQuest.Icon;
		if (icon != null)
		{
			return icon;
		}

		icon = PlayerSingleton<JournalApp>.Instance?.AppIcon;
		// The flag is static, so this warning is logged at most once while the add-on is loaded.
		// Every later call still returns null, and those notices show no icon.
		if (icon == null && !_iconWarned)
		{
			_iconWarned = true;
			Mod.Warn("Notification icon not resolved: neither the construction icon"
				+ " nor the journal app icon is available, the notice shows no icon.");
		}

		return icon;
	}

	/// <summary>
	/// Widens the newest entry's box so that the title and subtitle read whole instead of
	/// running underneath the icon. An entry whose parts are not where the game's layout has
	/// them is left alone.
	/// </summary>
	private static void Fit(NotificationsManager notifications, string title, string subtitle)
	{
		// Every missing part is logged: this depends on the game's own hierarchy, which a game
		// update can change.
		RectTransform box = notifications.EntryContainer;
		if (box == null || box.childCount == 0)
		{
			Mod.Warn("Notification box not fitted: the game's entry list is empty after sending "
				+ title);
			return;
		}

		// The newest entry is taken to be the last child of the container.
		Transform entry = box.GetChild(box.childCount - 1);
		RectTransform frame = entry.Find("Container")?.GetComponent<RectTransform>();
		TextMeshProUGUI titleText = frame?.Find("Title")?.GetComponent<TextMeshProUGUI>();
		RectTransform body = entry.GetComponent<RectTransform>();
		if (frame == null || titleText == null || body == null)
		{
			Mod.Warn("Notification box not fitted: the entry has no Container/Title, the game's"
				+ " layout changed: " + title);
			return;
		}

		// The subtitle is measured too. A missing one is logged when there is a subtitle to
		// measure.
		TextMeshProUGUI bodyText = entry.Find("Container/Subtitle")?.GetComponent<TextMeshProUGUI>();
		if (bodyText == null && !string.IsNullOrEmpty(subtitle))
		{
			Mod.Warn("Notification subtitle not measured: the entry has no Container/Subtitle,"
				+ " the game's layout changed: " + title);
		}

		// GetPreferredValues measures the string with the component's own font settings, so the
		// width matches what the entry would draw.
		float textWidth = titleText.GetPreferredValues(title).x;
		if (bodyText != null && !string.IsNullOrEmpty(subtitle))
		{
			textWidth = Mathf.Max(textWidth, bodyText.GetPreferredValues(subtitle).x);
		}

		// For example, a title needing 300 px, a subtitle needing 260 px and an entry 330 px wide
		// give 300 + 52.5 + 12 - 330 = 34.5 px of extra width.
		float widen = textWidth + TitleInset + Padding - body.rect.width;
		// The box is only ever widened, never narrowed.
		if (widen <= 0f)
		{
			return;
		}

		frame.pivot = new Vector2(0f, frame.pivot.y);
		// The x part of sizeDelta is replaced with the shortfall, not added to any earlier delta,
		// and the left-edge pivot set just before makes the extra width extend to the right.
		frame.sizeDelta = new Vector2(widen, frame.sizeDelta.y);
		Mod.Log("Notification box widened by " + widen.ToString("F0") + " px for the text: "
			+ title);
	}
}
