using System;
using System.Collections.Generic;
using System.Linq;
using Based.Content;
using Based.Core;
using Based.UI;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.UI.Phone.ContactsApp;
using S1API.Quests;
using S1API.Quests.Constants;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Based.Runtime;

/// <summary>
/// Mirrors the construction states onto the quests: checks the crew's progress every second and
/// notices the player each morning the walls rise by one stage. Until the player's phone is there,
/// nothing is checked.
/// </summary>
internal static class ConstructionJournal
{
    /// <summary>How often the crew checks for progress.</summary>
    private const float Interval = 1.0f;

    /// <summary>How long a construction notice stays visible.</summary>
    private const float NoticeSeconds = 8.0f;

    /// <summary>How long a notice waits before it is shown.</summary>
    private const float NoticeDelay = 4.0f;

    /// <summary>Next check, in unscaled seconds.</summary>
    private static float _next;
    /// <summary>
    /// Logs the wait only once per spell of waiting. It is cleared once the phone is there, so a
    /// later loss logs again.
    /// </summary>
    private static bool _waiting;

    /// <summary>What was last seen per site, so an advance is only noticed once.</summary>
    private static readonly Dictionary<SiteDefinition, Seen> Last = new();

    /// <summary>What was last seen per follow-up, so its completion is only noticed once.</summary>
    private static readonly Dictionary<(SiteDefinition, string), UpgradeStage> LastFollowUp = new();

    /// <summary>Queued notices, each with the time it is due.</summary>
    private static readonly List<Notice> Pending = new();

    /// <summary>Called on reset: the field marks start over.</summary>
    internal static void Reset()
    {
        // Clearing the last-seen maps makes the next check record a fresh baseline and queue no
        // notices for it.
        Last.Clear();
        LastFollowUp.Clear();
        Pending.Clear();
        ConstructionSounds.Reset();
        _next = 0;
        _waiting = false;
    }

    /// <summary>Checks periodically and remembers every advance in the quest log.</summary>
    internal static void Tick(IEnumerable<SiteDefinition> sites)
    {
        // Runs before the one-second gate so queued hits keep their spacing. Hits also play while
        // the phone is missing.
        ConstructionSounds.Tick();
        if (Time.unscaledTime < _next)
        {
            return;
        }

        // Set before the phone check, so a missing phone is also retried only once per second.
        _next = Time.unscaledTime + Interval;
        if (Player.Local == null || !PlayerSingleton<JournalApp>.InstanceExists
            || !PlayerSingleton<ContactsApp>.InstanceExists)
        {
            if (!_waiting)
            {
                Mod.Log("Construction quest waits for the player's phone.");
            }

            _waiting = true;
            return;
        }

        _waiting = false;
        foreach (SiteDefinition site in sites)
        {
            Reconcile(site);
            Report(site);
            foreach (SiteFollowUp followUp in site.FollowUps)
            {
                Report(site, followUp);
            }
        }

        // Runs only inside the one-second gate. A notice due after 4 s can therefore appear up to
        // a second later.
        ShowDue();
    }

    /// <summary>The nights left, as the notice shows them.</summary>
    internal static string NightsLeft(int nights)
    {
        // Everything but exactly one takes the plural form, including 0 and negative counts.
        if (nights != 1)
        {
            return "{0} nights left".T(nights);
        }

        return "One night left".T();
    }

    /// <summary>Makes the quest log show the given state of the site.</summary>
    private static void Reconcile(SiteDefinition site)
    {
        UpgradeState state = Mod.Engine.GetUpgrade(site.Base.Id, site.UpgradeId);
        // Found by the translated title, so it must match what ConstructionQuest.Title returns.
        Quest? quest = QuestManager.GetQuestByName(site.Title.T());
        switch (state.Stage)
        {
            case UpgradeStage.RightsOwned or UpgradeStage.Constructing:
                if (quest == null)
                {
                    // The entries of a newly created quest are only filled by Apply on the next
                    // check, a second later.
                    QuestManager.CreateQuest(site.QuestType);
                    Mod.Log($"Construction quest of {site.Base.Id} started.");
                }
                else
                {
                    Apply(site, quest, state);
                }
                break;

            case UpgradeStage.Complete when quest != null:
                Finish(site, quest);
                break;

            // Any other stage, and Complete without a quest. Only a quest that still exists is
            // cancelled.
            default:
                if (quest != null)
                {
                    // Rights withdrawn: the crew does not work on a base the player does not own.
                    Mod.Warn($"Construction quest of {site.Base.Id} cancelled: no rights behind it.");
                    quest.Cancel();
                }

                break;
        }
    }

    /// <summary>Shows the rights and the finished phases as done, the one after them as active.</summary>
    private static void Apply(SiteDefinition site, Quest quest, UpgradeState state)
    {
        IReadOnlyList<ConstructionPhase> phases = site.Upgrade.Phases;
        List<QuestEntry> entries = quest.QuestEntries;
        // The quest holds one rights entry plus one entry per phase, as OnCreated adds them. With
        // 3 phases there are 4 entries. A quest with any other count is left untouched.
        if (entries.Count != phases.Count + 1)
        {
            return;
        }

        // What stands now, in the quest's own terms: 0 = rights (the first entry), phase i+1 = phase i.
        string phase = Mod.Engine.CurrentPhase(state.BaseId, state.UpgradeId) ?? "";
        // With phases [a, b, c] and current phase "b", FindIndex gives 1, so active is 2. An empty
        // or unknown phase gives -1, which Max turns into 0, so active is 1.
        int active = state.Stage == UpgradeStage.RightsOwned
            ? 0
            : 1 + Math.Max(0, phases.ToList().FindIndex(p => p.Id == phase));
        // Every title is reset to its plain form first. This drops a progress suffix left on a
        // formerly active entry.
        SetTitle(entries[0], site.OrderEntry.T());
        for (int i = 0; i < phases.Count; i++)
        {
            SetTitle(entries[i + 1], site.PhaseTitles[phases[i].Id].T());
        }

        // Set after the loop, so the plain titles do not overwrite the active one.
        SetTitle(entries[active], ActiveTitle(site, state, active));
        SetState(entries[active], QuestState.Active);
        for (int i = 0; i < entries.Count; i++)
        {
            if (i != active)
            {
                SetState(entries[i], i < active ? QuestState.Completed : QuestState.Inactive);
            }
        }
    }

    /// <summary>The title of the active entry: what stands and how many nights are left.</summary>
    private static string ActiveTitle(SiteDefinition site, UpgradeState state, int active)
    {
        // A hold overrides every other title, even the rights entry.
        if (Mod.HeldBy.Length > 0)
        {
            return Hold();
        }

        if (active == 0)
        {
            return site.OrderEntry.T();
        }

        // The nights count covers the whole upgrade, not the phase. With 5 cycles and 3 completed,
        // the title shows 2 nights left.
        return Progress(site.PhaseTitles[site.Upgrade.Phases[active - 1].Id].T(),
            site.Upgrade.ConstructionCycles - state.CompletedCycles);
    }

    /// <summary>The title while someone holds the walls.</summary>
    private static string Hold()
    {
        return "On hold: move {0} off the red walls.".T(Mod.HeldBy);
    }

    /// <summary>A phase title with its nights left.</summary>
    private static string Progress(string title, int nights)
    {
        if (nights != 1)
        {
            return "{0}, {1} nights left".T(title, nights);
        }

        return "{0}, one night left".T(title);
    }

    /// <summary>Sets the title only when it differs, so the log does not jump when nothing changed.</summary>
    private static void SetTitle(QuestEntry entry, string title)
    {
        if (entry.Title != title)
        {
            entry.Title = title;
        }
    }

    /// <summary>Sets the state only when it differs.</summary>
    private static void SetState(QuestEntry entry, QuestState state)
    {
        if (entry.State != state)
        {
            entry.SetState(state);
        }
    }

    /// <summary>Closes a completed quest: all its entries, then the quest itself.</summary>
    private static void Finish(SiteDefinition site, Quest quest)
    {
        // Entries are completed before the quest. This runs on every check while the stage is
        // Complete and the quest is found.
        foreach (QuestEntry entry in quest.QuestEntries)
        {
            if (entry.State != QuestState.Completed)
            {
                entry.Complete();
            }
        }

        // The quest itself is only completed while it can still be found by its title.
        if (QuestManager.GetQuestByName(site.Title.T()) != null)
        {
            quest.Complete();
        }

        Mod.Log($"Construction quest of {site.Base.Id} completed.");
    }

    /// <summary>
    /// Reports a step of the construction: the stage that was last seen is compared with the engine
    /// state once per second. A new hold, the property's completion or a finished night is queued
    /// as a notice.
    /// </summary>
    private static void Report(SiteDefinition site)
    {
        UpgradeState state = Mod.Engine.GetUpgrade(site.Base.Id, site.UpgradeId);
        var seen = new Seen(state.Stage, state.CompletedCycles, Mod.HeldBy);
        // First sight only records the baseline, so a state found at load or reset is never
        // announced.
        if (!Last.TryGetValue(site, out Seen old))
        {
            Last[site] = seen;
            return;
        }

        // Record equality compares stage, cycles and holder text together.
        if (seen == old)
        {
            return;
        }

        Last[site] = seen;
        // At most one notice per change, checked in this order. A hold that ends, or a switch from
        // one holder to another, is stored without a notice.
        if (seen.Held.Length > 0 && old.Held.Length == 0)
        {
            Queue(site.Title.T(), "Construction on hold".T(), false);
            return;
        }

        if (seen.Stage == UpgradeStage.Complete && old.Stage != UpgradeStage.Complete)
        {
            Queue(site.Title.T(), "Ready to move in".T(), true);
            return;
        }

        // Only rising cycles are announced. A drop is stored silently.
        if (seen.Stage == UpgradeStage.Constructing && seen.Cycles > old.Cycles)
        {
            string phase = Mod.Engine.CurrentPhase(state.BaseId, state.UpgradeId) ?? "";
            if (site.PhaseTitles.TryGetValue(phase, out string? title))
            {
                Queue(title.T(), NightsLeft(site.Upgrade.ConstructionCycles - seen.Cycles), true);
            }
            else
            {
                Mod.Warn($"Morning notice skipped: phase {phase} has no title.");
            }
        }
    }

    /// <summary>Reports a finished follow-up item once its stage changed to complete.</summary>
    private static void Report(SiteDefinition site, SiteFollowUp followUp)
    {
        UpgradeStage stage = Mod.Engine.GetUpgrade(site.Base.Id, followUp.UpgradeId).Stage;
        var key = (site, followUp.UpgradeId);
        // The stage is stored before the comparison, so each change is reported once. A first
        // sighting only sets the baseline.
        bool known = LastFollowUp.TryGetValue(key, out UpgradeStage old);
        LastFollowUp[key] = stage;
        if (!known || stage == old)
        {
            return;
        }

        // Only completion raises a notice. Other changes are just logged.
        if (stage == UpgradeStage.Complete)
        {
            Queue(followUp.Title.T(), followUp.Done.T(), true);
        }

        Mod.Log($"Follow-up {followUp.UpgradeId} of {site.Base.Id} is now {stage}.");
    }

    /// <summary>What was last seen of a site, enough to find the next change.</summary>
    private readonly record struct Seen(UpgradeStage Stage, int Cycles, string Held);

    /// <summary>A notice waiting for its time.</summary>
    private readonly record struct Notice(string Title, string Subtitle, float Due, bool Work);

    /// <summary>Queues a notice to be shown after a short delay.</summary>
    private static void Queue(string title, string subtitle, bool work = false)
    {
        Pending.Add(new Notice(title, subtitle, Time.unscaledTime + NoticeDelay, work));
    }

    /// <summary>Shows every queued notice whose time has come.</summary>
    private static void ShowDue()
    {
        // Walks backwards so RemoveAt does not skip the following item.
        for (int i = Pending.Count - 1; i >= 0; i--)
        {
            if (Pending[i].Due <= Time.unscaledTime)
            {
                Notice notice = Pending[i];
                Pending.RemoveAt(i);
                Notify(notice);
                if (notice.Work)
                {
                    // Play replaces any unplayed burst. Two work notices in one check give one
                    // burst.
                    ConstructionSounds.Play();
                }
            }
        }
    }

    /// <summary>The notice itself; without the notification manager nothing is shown.</summary>
    private static void Notify(Notice notice)
    {
        NotificationsManager manager = Singleton<NotificationsManager>.Instance;
        if (manager == null)
        {
            Mod.Warn($"Construction notice not shown, the notification manager is not ready: {notice.Title}");
            return;
        }

        // Icon stays null until some quest's QuestIcon was read. JournalApp exists here because
        // Tick checks for it.
        Sprite icon = ConstructionQuest.Icon != null
            ? ConstructionQuest.Icon
            : PlayerSingleton<JournalApp>.Instance.AppIcon;
        manager.SendNotification(notice.Title, notice.Subtitle, icon, NoticeSeconds, true);
        Mod.Log($"Construction notice shown: {notice.Title} / {notice.Subtitle}");
    }
}
