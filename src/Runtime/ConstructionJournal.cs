using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using S1API.Quests;
using S1API.Quests.Constants;
using Il2CppScheduleOne.UI.Phone;
using Based.Content;
using Based.Core;
using Based.UI;

namespace Based.Runtime
{
    /// the construction site, reported in the player's phone
    /// the journal keeps the commission in order: available until we hand over work,
    /// active while a crew walks the yard, done when the upgrade stands
    /// and the phone sends a notice on its own - morning reports, ready to move in
    internal static class ConstructionJournal
    {
        /// how often we look at the game for changes we did not make ourselves
        private const float Interval = 1.0f;
        /// how long a notice stays in the notification banner
        private const float NoticeSeconds = 8.0f;
        /// how long we wait before a notice is shown
        private const float NoticeDelay = 4.0f;

        private static float _next;
        private static bool _waiting;
        private static readonly Dictionary<(SiteDefinition Site, string UpgradeId), Seen> Last = new();
        private static readonly Dictionary<(SiteDefinition Site, string UpgradeId), UpgradeStage> LastFollowUp = new();
        private static readonly List<Notice> Pending = new();

        /// called on a new run: nothing is remembered about the last one
        internal static void Reset()
        {
            Last.Clear();
            LastFollowUp.Clear();
            Pending.Clear();
            ConstructionSounds.Reset();
            // Zero lets the first Tick after a reset do its work at once.
            _next = 0f;
            _waiting = false;
        }

        /// runs on every Update; cheap most of the time, thinks once a second
        internal static void Tick(IEnumerable<SiteDefinition> sites)
        {
            // sounds and report are independent: no phone is needed for a hammer
            ConstructionSounds.Tick();
            // Unscaled time keeps the once-a-second check running regardless of the game's time
            // scale.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + Interval;

            // no phone, no place to put a quest: reports wait for the phone, once logged
            if (Il2CppScheduleOne.PlayerScripts.Player.Local == null
                || !Il2CppScheduleOne.DevUtilities.PlayerSingleton<JournalApp>.InstanceExists
                || !Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.UI.Phone.ContactsApp.ContactsApp>.InstanceExists)
            {
                // Logged once per wait; clearing the flag below lets a later loss of the phone log
                // again.
                if (!_waiting) Mod.Log("Construction quest waits for the player's phone.");
                _waiting = true;
                return;
            }
            _waiting = false;

            foreach (var site in sites)
            {
                foreach (var page in site.Quests)
                {
                    Reconcile(site, page);
                    Report(site, page);
                }
                // Follow-ups that have a quest type are left out here.
                foreach (var followUp in site.FollowUps.Where(f => f.QuestType == null))
                    Report(site, followUp);
            }
            // Reached only while the phone exists. Notices queued earlier stay pending while it is
            // missing, and any overdue ones all show on the first tick it is back.
            ShowDue();
        }

        /// the translated journal line; importable so the plural rule stays in one place
        internal static string NightsLeft(int nights)
            => nights == 1
                ? Based.UI.Text.T("One night left")
                : Based.UI.Text.T("{0} nights left", nights);

        /// the quest follows the engine: started while ordered or building, completed when done,
        /// cancelled when nothing is ordered behind it
        private static void Reconcile(SiteDefinition site, SiteQuest page)
        {
            var state = Mod.Engine.GetUpgrade(site.Base.Id, page.UpgradeId);
            var quest = QuestManager.GetQuestByName(Text.T(page.Title));
            var name = site.Base.Id + "/" + page.UpgradeId;

            switch (state.Stage)
            {
                case UpgradeStage.RightsOwned:
                case UpgradeStage.Constructing:
                    // The new quest is not shaped here. Apply runs on a later tick, once the quest
                    // can be found by its title.
                    if (quest == null) { QuestManager.CreateQuest(page.QuestType); Mod.Log("Construction quest of " + name + " started."); }
                    else Apply(site, page, quest, state);
                    break;
                case UpgradeStage.Complete:
                    if (quest != null) Finish(page, quest, name);
                    break;
                default:    // Available: no order behind the quest; cancelled, not completed
                    if (quest != null) Cancel(page, name);
                    break;
            }
        }

        /// the order entry, then one entry per phase of the upgrade
        /// the active entry shows the phase title and the nights left; earlier entries are
        /// completed, later ones inactive
        private static void Apply(SiteDefinition site, SiteQuest page, Quest quest, UpgradeState state)
        {
            var upgrade = site.UpgradeOf(page.UpgradeId);
            var phases = upgrade.Phases;
            var entries = quest.QuestEntries;
            // One entry for the order plus one per phase. Every index below, including active,
            // relies on this count.
            if (entries.Count != phases.Count + 1) return;   // quest created with other phases: leave alone

            var phase = Mod.Engine.CurrentPhase(state.BaseId, state.UpgradeId) ?? "";
            // RightsOwned points at the order entry. Otherwise it is one past the phase index, and
            // an unknown or empty phase gives FindIndex -1, clamped to the first phase: with three
            // phases and the second one current, active is 2.
            var active = state.Stage == UpgradeStage.RightsOwned ? 0
                : 1 + Math.Max(0, phases.ToList().FindIndex(p => p.Id == phase));

            SetTitle(entries[0], Text.T(page.OrderEntry));
            for (var i = 0; i < phases.Count; i++)
                SetTitle(entries[i + 1], Text.T(site.PhaseTitles[phases[i].Id]));
            // The loop above wrote plain phase titles into every entry; the active entry gets its
            // fuller line here.
            SetTitle(entries[active], ActiveTitle(site, page, upgrade, state, active));
            SetState(entries[active], QuestState.Active);
            for (var i = 0; i < entries.Count; i++)
                if (i != active) SetState(entries[i], i < active ? QuestState.Completed : QuestState.Inactive);
        }

        /// the line of the active entry: while the staff are on hold it says so first, because
        /// that is the question the player has; otherwise the phase and the nights left
        private static string ActiveTitle(SiteDefinition site, SiteQuest page, UpgradeDefinition upgrade,
            UpgradeState state, int active)
        {
            // The hold takes the place of the phase line only while constructing, not while just
            // ordered.
            if (Mod.HeldAt(site).Length > 0 && state.Stage == UpgradeStage.Constructing) return Hold(site);
            if (active == 0) return Text.T(page.OrderEntry);
            var title = Text.T(site.PhaseTitles[upgrade.Phases[active - 1].Id]);
            // Nights left are the upgrade's cycles minus those completed: 5 cycles with 3 done
            // gives "2 nights left".
            return Progress(title, upgrade.ConstructionCycles - state.CompletedCycles);
        }

        /// who has to go off the walls so the yard can proceed
        private static string Hold(SiteDefinition site) => Text.T("On hold: move {0} off the red walls.", Text.Items(Mod.HeldAt(site)));

        /// the journal line of an entry with nights left on it
        private static string Progress(string title, int nights)
            => nights == 1
                ? Text.T("{0}, one night left", title)
                : Text.T("{0}, {1} nights left", title, nights);

        private static void SetTitle(QuestEntry entry, string title)
        {
            // Apply runs every second, so entries are written only when their title actually
            // differs.
            if (entry.Title != title) entry.Title = title;
        }

        private static void SetState(QuestEntry entry, QuestState state)
        {
            // Likewise, the state is set only when it changes.
            if (entry.State != state) entry.SetState(state);
        }

        private static void Cancel(SiteQuest page, string name)
        {
            var quest = Il2CppScheduleOne.Quests.Quest.GetQuest(Text.T(page.Title));
            if (quest == null) { Mod.Warn("Construction quest of " + name + " not cancelled: the game has no quest titled '" + Text.T(page.Title) + "'."); return; }

            var state = quest.State;
            // Only a quest that is still inactive or active is cancelled; one that has already
            // ended is only logged.
            if (state != Il2CppScheduleOne.Quests.EQuestState.Inactive && state != Il2CppScheduleOne.Quests.EQuestState.Active)
            {
                Mod.Log("Construction quest of " + name + " already ended as " + state + ".");
                return;
            }

            Mod.Warn("Construction quest of " + name + " cancelled: nothing ordered behind it.");
            quest.Cancel(false);
        }

        private static void Finish(SiteQuest page, Quest quest, string name)
        {
            // Every entry is completed before the quest itself.
            foreach (var entry in quest.QuestEntries)
                if (entry.State != QuestState.Completed) entry.Complete();
            if (QuestManager.GetQuestByName(Text.T(page.Title)) != null) quest.Complete();
            Mod.Log("Construction quest of " + name + " completed.");
        }

        /// compare against last seen; a first look at a finished site is a reload, not news
        private static void Report(SiteDefinition site, SiteQuest page)
        {
            var state = Mod.Engine.GetUpgrade(site.Base.Id, page.UpgradeId);
            var upgrade = site.UpgradeOf(page.UpgradeId);
            // Held and RainedOut count only while constructing. Leaving that stage clears them, so
            // a later hold or rain shows up as new again.
            var seen = new Seen(state.Stage, state.CompletedCycles,
                state.Stage == UpgradeStage.Constructing ? Mod.HeldAt(site) : "",
                state.Stage == UpgradeStage.Constructing && state.WasRainedOut());
            var key = (site, page.UpgradeId);

            // The first look only records the state, so a reload sends no notices.
            if (!Last.TryGetValue(key, out var before)) { Last[key] = seen; return; }
            // Record struct equality compares all four fields.
            if (seen == before) return;
            Last[key] = seen;

            // Without a follow-up, the stock line is used; it is translated where it is queued.
            var done = site.FollowUp(page.UpgradeId)?.Done ?? "Ready to move in";
            // Only one notice per change, in this order of precedence: hold, rain, completion,
            // then a new night. A night that ends together with a new hold reports the hold only.
            if (seen.Held.Length > 0 && before.Held.Length == 0)
                Queue(Text.T(page.Title), Text.T("Construction on hold"));
            else if (seen.RainedOut && !before.RainedOut)
                Queue(Text.T(page.Title), Text.T("Rain soaked the site. One more night."), work: true);
            else if (seen.Stage == UpgradeStage.Complete && before.Stage != UpgradeStage.Complete)
                Queue(Text.T(page.Title), Text.T(done), work: true);
            else if (seen.Stage == UpgradeStage.Constructing && seen.Cycles > before.Cycles)
            {
                var phase = Mod.Engine.CurrentPhase(state.BaseId, state.UpgradeId) ?? "";
                if (site.PhaseTitles.TryGetValue(phase, out var title))
                    Queue(Text.T(title), NightsLeft(upgrade.ConstructionCycles - seen.Cycles), work: true);
                else Mod.Warn("Morning notice skipped: phase " + phase + " has no title.");
            }
        }

        /// follow-ups without a quest of their own: a change of stage after the first look is news
        private static void Report(SiteDefinition site, SiteFollowUp followUp)
        {
            var stage = Mod.Engine.GetUpgrade(site.Base.Id, followUp.UpgradeId).Stage;
            var key = (site, followUp.UpgradeId);
            var hadSeen = LastFollowUp.TryGetValue(key, out var before);
            LastFollowUp[key] = stage;
            // The stage is stored before the comparison, so the next tick compares against this
            // one. The first look is silent.
            if (!hadSeen || stage == before) return;

            // Only completion sends a notice; any other change of stage is just logged.
            if (stage == UpgradeStage.Complete) Queue(Text.T(followUp.Title), Text.T(followUp.Done), work: true);
            Mod.Log("Follow-up " + followUp.UpgradeId + " of " + site.Base.Id + " is now " + stage + ".");
        }

        private static void Queue(string title, string subtitle, bool work = false)
            => Pending.Add(new Notice(title, subtitle, Time.unscaledTime + NoticeDelay, work));

        private static void ShowDue()
        {
            // Walking backwards keeps RemoveAt from skipping an entry. Notices due in the same
            // tick are therefore shown newest first.
            for (var i = Pending.Count - 1; i >= 0; i--)
            {
                if (Pending[i].Due > Time.unscaledTime) continue;
                var notice = Pending[i];
                Pending.RemoveAt(i);
                Notify(notice);
                // the hammer follows its own notice, not before
                if (notice.Work) ConstructionSounds.Play();
            }
        }

        private static void Notify(Notice notice)
        {
            // our icon first, the journal's icon as the fallback
            var icon = ConstructionQuest.Icon != null ? ConstructionQuest.Icon : JournalApp.Instance.AppIcon;

            // through our own notice queue
            if (Based.UI.Notices.Send(notice.Title, notice.Subtitle, icon, NoticeSeconds, true))
                Mod.Log("Construction notice shown: " + notice.Title + " / " + notice.Subtitle);
        }

        /// what was last seen of an upgrade
        private readonly record struct Seen(UpgradeStage Stage, int Cycles, string Held, bool RainedOut);

        /// a notice waiting for its time
        private readonly record struct Notice(string Title, string Subtitle, float Due, bool Work);
    }
}
