/*
 * Keeps each site story's journal quest in step with its story step and wires payment permits into
 * the vendor's dialogue. Tick runs at most once a second: the host settles completed permits by
 * advancing their stories, payment choices are refreshed on every peer, and quest pages are
 * reconciled once the local player's phone apps exist. AddChoice registers an S1API conversation
 * and a disabled game choice whose selection calls Pay. Pay only requests the purchase; the story
 * moves when a later Tick finds the permit complete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppScheduleOne.UI.Phone;
using UnityEngine;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.PlayerScripts;
using Based.Content;
using Based.Core;

using S1Quests = Il2CppScheduleOne.Quests;

namespace Based.Runtime
{
    /// <summary>
    /// Keeps the journal quests of site stories in step with the story
    /// state, and settles the vendor's payment choices: buying a
    /// payment permit moves its story on.
    /// </summary>
    internal static partial class StoryQuests
    {
        /// <summary>
        /// A payment choice added to the vendor's dialogue.
        /// </summary>
        private sealed class VendorChoice
        {
            /// <summary>
            /// The choice object registered with the game's controller, kept so its Enabled flag
            /// can be read.
            /// </summary>
            public DialogueController.DialogueChoice Choice = null!;
            /// <summary>
            /// Native pointer of the NPC game object the choice was added to.
            /// </summary>
            public IntPtr Npc;
        }

        /// <summary>
        /// Keyed by site and container id, so one site can hold several payment choices.
        /// </summary>
        private static readonly Dictionary<(SiteDefinition site, string container), VendorChoice>
            Choices = new();
        /// <summary>
        /// Keys of messages WarnOnce has already logged.
        /// </summary>
        private static readonly HashSet<string> Warned = new();
        private const float Interval = 1f;
        /// <summary>
        /// Passed both on the choice and to AddDialogueChoice.
        /// </summary>
        private const int ChoicePriority = 54;
        /// <summary>
        /// Unscaled time of the next allowed pass; 0 after Reset lets the first Tick run at once.
        /// </summary>
        private static float _next;

        internal static void Reset()
        {
            Choices.Clear();
            Warned.Clear();
            _next = 0f;
        }

        /// <summary>
        /// Settles payments, refreshes payment choices and reconciles
        /// the quest pages, at most once a second.
        /// </summary>
        internal static void Tick(IEnumerable<SiteDefinition> sites)
        {
            // Unscaled time keeps the pace when the game's time scale changes.
            if (Time.unscaledTime < _next)
            {
                return;
            }

            // Set before the loops, so an exception in them still waits a full interval before the
            // next try.
            _next = Time.unscaledTime + Interval;

            // Only quest pages need the local player and the journal and contacts apps; payments
            // go ahead without them.
            bool ready = Player.Local != null
                && PlayerSingleton<JournalApp>.InstanceExists
                && PlayerSingleton<Il2CppScheduleOne.UI.Phone.ContactsApp.ContactsApp>.InstanceExists;

            foreach (SiteDefinition site in sites)
            {
                foreach (SiteStory story in site.Stories)
                {
                    // Only the host moves stories, so a permit is settled in one place.
                    if (NativeBus.IsHost && story.Payment != null)
                    {
                        SettlePayment(site, story, story.Payment);
                    }

                    if (story.Payment != null)
                    {
                        RefreshChoice(site, story, story.Payment);
                    }

                    if (!ready)
                    {
                        // Keyed per upgrade, so each story logs this once until Reset.
                        WarnOnce("phone:" + story.UpgradeId, "Story page of " + story.UpgradeId
                            + " waits for the player's phone.", info: true);
                        continue;
                    }

                    Reconcile(site, story);
                }
            }
        }

        /// <summary>
        /// Moves a story on once its payment permit is complete and the
        /// story still waits at the payment's step.
        /// </summary>
        private static void SettlePayment(SiteDefinition site, SiteStory story,
            StoryPayment payment)
        {
            // The permit is itself an upgrade of the site; its stage decides whether it is paid.
            var buyable = Mod.Engine.GetUpgrade(site.Base.Id, payment.PermitId);

            if (buyable.Stage != UpgradeStage.Complete)
            {
                return;
            }

            var page = Mod.Engine.GetUpgrade(site.Base.Id, story.UpgradeId);

            // Only a story still at the payment's opening step moves; once its step differs, later
            // ticks return here.
            if (page.StoryStep != payment.OpenAt)
            {
                return;
            }

            var result = Mod.Engine.AdvanceStory(site.Base.Id, story.UpgradeId, payment.SetsTo);
            string id = site.Base.Id + "/" + story.UpgradeId;

            // A refusal is warned once per story, but the advance is tried again every tick.
            if (!result.Applied)
            {
                WarnOnce("settle:" + id, "Story of " + id + " not moved by the paid "
                    + payment.PermitId + ": " + result.Reason + ".");
                return;
            }

            Mod.Changed();
            Mod.Log("Story of " + id + " moved to step " + payment.SetsTo
                + " by the paid " + payment.PermitId
                + "; revision " + result.Revision + ".");

            // The vendor says the paid line, if the payment has one.
            if (payment.PaidLine.Length > 0)
            {
                Secrets.VendorText(site, payment.PaidLine, "payment line of " + payment.PermitId);
            }
        }

        /// <summary>
        /// Adds the payment choice to the vendor once, and again when the vendor's object changed,
        /// and offers it only while the story waits at the payment's step and the permit is unpaid.
        /// </summary>
        private static void RefreshChoice(SiteDefinition site, SiteStory story, StoryPayment payment)
        {
            var npc = S1API.Entities.NPC.Get(site.VendorNpcId);
            if (npc == null)
            {
                return;
            }

            var key = (site, payment.ContainerId);
            if (!Choices.TryGetValue(key, out var bound) || bound.Npc != npc.gameObject.Pointer)
            {
                bound = AddChoice(site, payment, npc);
                if (bound == null)
                {
                    return;
                }

                Choices[key] = bound;
            }

            bound.Choice.Enabled = Mod.Engine.GetUpgrade(site.Base.Id, story.UpgradeId).StoryStep == payment.OpenAt
                && Mod.Engine.GetUpgrade(site.Base.Id, payment.PermitId).Stage != UpgradeStage.Complete;
        }

        /// <summary>
        /// Adds a payment choice to the vendor's dialogue. Returns null
        /// when the vendor's dialogue cannot take one.
        /// </summary>
        private static VendorChoice? AddChoice(SiteDefinition site,
            StoryPayment payment, S1API.Entities.NPC npc)
        {
            // Passing true also searches inactive children, so the components are found on a
            // disabled object.
            DialogueController? controller = npc.gameObject
                .GetComponentInChildren<DialogueController>(true);
            DialogueHandler? dialogue = npc.gameObject
                .GetComponentInChildren<DialogueHandler>(true);

            if (controller == null || dialogue == null)
            {
                WarnOnce("dialogue:" + payment.PermitId, site.VendorNpcId
                    + " has no dialogue controller or handler; the payment "
                    + payment.PermitId + " has no choice.");
                return null;
            }

            // S1API builds a conversation with a single ENTRY node showing the translated line.
            npc.Dialogue.BuildAndRegisterContainer(payment.ContainerId,
                b => b.AddNode("ENTRY",
                    Based.UI.Text.T(payment.Line)));

            Conversation? conversation = null;

            // The game's conversation is found by container id; with several matches the last one
            // wins.
            for (int i = 0; i < dialogue.dialogueContainers.Count; i++)
            {
                if (dialogue.dialogueContainers[i].name == payment.ContainerId)
                {
                    conversation = dialogue.dialogueContainers[i];
                }
            }

            if (conversation == null)
            {
                WarnOnce("container:" + payment.PermitId, "S1API did not register the conversation "
                    + payment.ContainerId + "; the payment " + payment.PermitId + " has no choice.");
                return null;
            }

            // Starts disabled and carries the shared priority; selecting it runs Pay with this
            // site and payment captured.
            var choice = new DialogueController.DialogueChoice
            {
                Conversation = conversation,
                ChoiceText = Based.UI.Text.T(payment.Choice),
                Enabled = false,
                Priority = ChoicePriority,
                onChoosen = new UnityEngine.Events.UnityEvent(),
            };
            choice.onChoosen.AddListener((UnityEngine.Events.UnityAction)(() => Pay(site, payment)));
            controller.AddDialogueChoice(choice, ChoicePriority);
            Mod.Log("Payment choice " + payment.PermitId + " added to " + site.VendorNpcId + ".");

            return new VendorChoice { Choice = choice, Npc = npc.gameObject.Pointer };
        }

        /// <summary>
        /// Requests the permit's purchase; Tick moves the story on once
        /// the permit is complete. A refused purchase is shown as a
        /// notice.
        /// </summary>
        private static void Pay(SiteDefinition site, StoryPayment payment)
        {
            try
            {
                // Returns a purchase id, or throws InvalidOperationException on a refusal; other
                // exception types are not caught here.
                string purchaseId = Payments.Request(Core.PurchaseKind.Rights,
                    site.Base.Id, payment.PermitId);
                Mod.Log("Payment " + payment.PermitId + " requested at "
                    + site.VendorNpcId + " (" + purchaseId + ").");
            }
            catch (InvalidOperationException caught)
            {
                Mod.Log("Payment " + payment.PermitId + " refused: " + caught.Message);
                Based.UI.Notices.Send(Based.UI.Text.T(site.PropertyName), caught.Message, null, 8f, false);
            }
        }

        /// <summary>
        /// Holds the quest to the story's step: creates it once the
        /// story reaches its start, completes it past the last step,
        /// and otherwise sets each entry's title and state.
        /// </summary>
        private static void Reconcile(SiteDefinition site, SiteStory story)
        {
            var state = Mod.Engine.GetUpgrade(site.Base.Id, story.UpgradeId);

            // Before its start step the story has no page.
            if (state.StoryStep < story.StartAt)
            {
                return;
            }

            string title = Based.UI.Text.T(story.Title);
            // Looked up by the translated title, so the lookup follows the current language.
            S1API.Quests.Quest? quest = S1API.Quests.QuestManager.GetQuestByName(title);
            string id = site.Base.Id + "/" + story.UpgradeId;

            // Past the last step: every entry, then the quest, is
            // completed.
            if (state.StoryStep >= story.Steps.Count)
            {
                if (quest != null)
                {
                    foreach (var entry in quest.QuestEntries)
                    {
                        if (entry.State != S1API.Quests.Constants.QuestState.Completed)
                        {
                            entry.Complete();
                        }
                    }

                    // Completed only while the quest is still registered.
                    if (S1API.Quests.QuestManager.GetQuestByName(title) != null)
                    {
                        quest.Complete();
                    }
                    Mod.Log("Story page of " + id + " completed at step " + state.StoryStep + ".");
                }
                return;
            }

            // With no S1API quest, the game's quest list is checked by title first; a quest in any
            // state other than inactive or active is left alone, not created again.
            if (quest == null)
            {
                S1Quests.Quest? game = S1Quests.Quest.GetQuest(title);

                if (game != null && game.State is not (S1Quests.EQuestState.Inactive
                    or S1Quests.EQuestState.Active))
                {
                    return;
                }

                // Created by type and returned at once; titles and entry states are set on a later
                // pass.
                S1API.Quests.QuestManager.CreateQuest(story.QuestType);
                Mod.Log("Story page of " + id + " started at step " + state.StoryStep + ".");
                return;
            }

            var entries = quest.QuestEntries;

            // The entry count must match the steps, which also keeps StoryStep a valid index
            // below.
            if (entries.Count != story.Steps.Count)
            {
                return;
            }

            for (int i = 0; i < entries.Count; i++)
            {
                // Titles are set again on each pass, so a language change reaches the entries.
                string wanted = Based.UI.Text.T(story.Steps[i]);

                if (entries[i].Title != wanted)
                {
                    entries[i].Title = wanted;
                }
            }

            // The current step's entry is active, earlier ones are
            // completed, later ones inactive.
            if (entries[state.StoryStep].State != S1API.Quests.Constants.QuestState.Active)
            {
                entries[state.StoryStep].SetState(
                    S1API.Quests.Constants.QuestState.Active);
            }

            // Example: four steps at step 2 give entries 0 and 1 completed, 2 active and 3
            // inactive.
            for (int i = 0; i < entries.Count; i++)
            {
                if (i == state.StoryStep)
                {
                    continue;
                }

                var wanted = i < state.StoryStep
                    ? S1API.Quests.Constants.QuestState.Completed
                    : S1API.Quests.Constants.QuestState.Inactive;

                // State is only set when it differs, so a page that is already right makes no
                // calls.
                if (entries[i].State != wanted)
                {
                    entries[i].SetState(wanted);
                }
            }
        }

        private static void WarnOnce(string key, string message, bool info = false)
        {
            // Add is false for a known key, which silences the repeat.
            if (!Warned.Add(key))
            {
                return;
            }

            if (info)
            {
                Mod.Log(message);
            }
            else
            {
                Mod.Warn(message);
            }
        }

        /// <summary>
        /// Diagnostic line for the local state summary.
        /// </summary>
        internal static string Describe()
        {
            // Reads the Enabled flag of each stored choice.
            return "story choices " + Choices.Count + ": "
                + string.Join(", ", Choices.Select(c => c.Key.container
                    + (c.Value.Choice.Enabled ? " offered" : " closed")));
        }
    }
}
