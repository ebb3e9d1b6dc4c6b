/*
 * Adds an extra choice to a game character's dialogue so the player can buy a plan folder for an
 * owned site. Tick runs repeatedly and keeps retrying Bind until a dialogue controller is stored.
 * Bind finds the character, registers a handler for each choice label and adds the dialogue
 * choice. After that, Tick only switches the choice's Enabled flag. Build recreates the
 * conversation from current cash, inventory room and eligibility each time it is called. Sell
 * checks eligibility and cash again and charges only after the hand-over succeeds. Reset clears
 * all shared static state so the next load binds from scratch.
 */
using System;
using System.Linq;
using HarmonyLib;
using Based.Content;
using Based.UI;
using S1DialogueController = Il2CppScheduleOne.Dialogue.DialogueController;
using S1DialogueHandler = Il2CppScheduleOne.Dialogue.DialogueHandler;

namespace Based.Runtime
{
    // Ray Hoffman sells copies of the building plans of the sites the player already
    // owns when the plans were lost. A failed hand-over takes no cash.
    static partial class PlanCopies
    {
        internal const string RayId = "ray_hoffman";
        internal const int Price = 200;
        internal const string AgentConversation = "Realtor_SellProperty";

        const string ContainerId = "based_ray_plans";
        const string OfferLabel = "based_ray_plans_offer";
        const string CopyChoice = "based_ray_copy_";
        const string NeverMind = "based_ray_never_mind";
        const float WarnAfter = 30f;

        static S1API.Entities.NPC _ray;
        static S1DialogueController _controller;
        static S1DialogueController.DialogueChoice _choice;
        static S1DialogueHandler _handler;
        static bool _missingReported;
        static bool _offered;

        internal static void Reset()
        {
            _ray = null;
            _controller = null;
            _choice = null;
            _handler = null;
            _missingReported = _offered = false;
        }

        /// <summary>
        /// A site qualifies when its folder is not already present, the player owns it, and its
        /// upgrade is not at the Planned stage. An owned site that is still Planned gets no copy.
        /// </summary>
        static SiteDefinition[] Eligible() =>
            Mod.Sites.Where(site => !ProjectFolder.Present(site) && Mod.Owns(site)
                && Mod.Engine.GetUpgrade(site.Base.Id, site.UpgradeId).Stage != UpgradeStage.Planned).ToArray();

        internal static void Tick(float sinceLoad)
        {
            // _controller is assigned near the end of Bind, so while it is null every tick calls
            // Bind again.
            if (_controller == null && !Bind(sinceLoad)) return;
            bool offered = Eligible().Length > 0;
            // Logs only when eligibility changes, not on every tick. _offered starts false, so a
            // first tick with nothing eligible stays silent.
            if (offered != _offered)
                Mod.Log(offered ? "Ray offers copies of the building plans." : "Ray has no building plans to offer.");
            _offered = offered;
            _choice.Enabled = offered;
        }

        static bool Bind(float sinceLoad)
        {
            var ray = S1API.Entities.NPC.Get(RayId);
            // The object cast compares the reference directly and bypasses any overloaded equality
            // on the NPC type.
            if ((object)ray == null)
            {
                // The warning appears at most once, and only after 30 seconds since load. Earlier
                // ticks return false without logging.
                if (sinceLoad > WarnAfter && !_missingReported)
                {
                    Mod.Warn("Ray is missing from this save; copies of the building plans stay unavailable.");
                    _missingReported = true;
                }
                return false;
            }
            // Passing true also searches inactive child objects.
            var controller = ray.gameObject.GetComponentInChildren<S1DialogueController>(true);
            _handler = ray.gameObject.GetComponentInChildren<S1DialogueHandler>(true);
            if (controller == null || _handler == null)
                throw new InvalidOperationException("Ray has no dialogue controller or handler.");

            _ray = ray;
            ray.Dialogue.OnChoiceSelected(OfferLabel, Open);
            // Each lambda captures its own loop site. The labels match the ones Build emits,
            // CopyChoice plus the site id.
            foreach (var site in Mod.Sites)
                ray.Dialogue.OnChoiceSelected(CopyChoice + site.Base.Id, () => Sell(site));
            ray.Dialogue.OnChoiceSelected(NeverMind, () => Mod.Log(
                "The player left Ray without a copy of the plans."));

            var choice = new S1DialogueController.DialogueChoice
            {
                ChoiceText = Text.T("I lost my building plans."),
                Conversation = Build(),
                Priority = 55,
                onChoosen = new()
            };
            // Choosing the entry rebuilds the conversation first, so it reflects cash and
            // eligibility at that moment.
            choice.onChoosen.AddListener((Action)Prepare);
            controller.AddDialogueChoice(choice, 55);
            _choice = choice;
            _controller = controller;
            Mod.Log("Ray's dialogue extended with copies of the building plans.");
            return true;
        }

        static void Prepare()
        {
            // On failure the previous conversation stays attached and only a warning is logged.
            try { _choice.Conversation = Build(); }
            catch (Exception e) { Mod.Warn("Ray's offer could not be prepared: " + e.Message); }
        }

        static void Open()
        {
            try { _handler.StartDialogue(Build()); Mod.Log("Ray opened the building plan offer."); }
            catch (Exception e) { Mod.Warn("Ray's offer could not be opened: " + e); }
        }

        /// <summary>
        /// Registers the container under one fixed id on every call, then finds it by name among
        /// the handler's containers. If no container matches, it throws, which Prepare and Open
        /// catch. With cash 150 against a price of 200, the conversation is a single refusal node.
        /// </summary>
        static Il2CppScheduleOne.Dialogue.Conversation Build()
        {
            var eligible = Eligible();
            float cash = S1API.Money.Money.GetCashBalance();
            string price = "$" + Price;
            _ray.Dialogue.BuildAndRegisterContainer(ContainerId, builder =>
            {
                if (cash < Price)
                {
                    Mod.Log("Ray's offer: cash " + cash + " is below $" + Price + "; he asks the player to come back.");
                    builder.AddNode("ENTRY", Text.T("Copies are {0}, cash. Come back when you have it.", price));
                    return;
                }
                // When nothing is eligible, room is checked against all sites, so the make-room
                // reply can still appear.
                var candidates = eligible.Length > 0 ? (System.Collections.Generic.IReadOnlyList<SiteDefinition>)eligible : Mod.Sites;
                if (!candidates.Any(ProjectFolder.Fits))
                {
                    Mod.Log("Ray's offer: the inventory has no room for a folder; he asks the player to make room.");
                    builder.AddNode("ENTRY", Text.T("Make some room in your pockets first."));
                    return;
                }
                Mod.Log("Ray's offer: " + eligible.Length + " copies at $" + Price + ", cash " + cash + ".");
                builder.AddNode("ENTRY", Text.T("Lost your plans? I keep a copy of every deed. {0} a set, cash.", price),
                    choices =>
                    {
                        foreach (var site in eligible)
                            choices.Add(CopyChoice + site.Base.Id, Text.T("{0} - {1}", Text.T(site.PropertyName), price), "DONE");
                        choices.Add(NeverMind, Text.T("Never mind."), null);
                    });
                builder.AddNode("DONE", Text.T("Here you go. Keep them somewhere safe this time."));
            });
            for (int i = 0; i < _handler.dialogueContainers.Count; i++)
                if (_handler.dialogueContainers[i].name == ContainerId) return _handler.dialogueContainers[i];
            throw new InvalidOperationException("S1API did not register the conversation " + ContainerId + ".");
        }

        static void Sell(SiteDefinition site)
        {
            try
            {
                // Checks are repeated here because cash or eligibility may have changed since
                // Build. Cash is deducted only after Give returns an empty failure string. For
                // example, with cash 250 the successful hand-over leaves 50.
                if (!Eligible().Contains(site)) { Mod.Warn("Plan copy for " + site.Base.Id + " refused: the player no longer qualifies."); return; }
                float cash = S1API.Money.Money.GetCashBalance();
                if (cash < Price) { Mod.Warn("Plan copy for " + site.Base.Id + " refused: cash " + cash + " is below " + Price + "."); return; }
                string failure = ProjectFolder.Give(site);
                if (failure.Length > 0) { Mod.Warn("Plan copy for " + site.Base.Id + " not handed over (" + failure + "); no cash taken."); return; }
                S1API.Money.Money.ChangeCashBalance(-Price, true, true);
                Mod.Log("Ray sold a copy of the " + site.Base.Id + " plans for $" + Price + "; cash " + cash + " -> " + S1API.Money.Money.GetCashBalance() + ".");
            }
            catch (Exception e) { Mod.Warn("Plan copy for " + site.Base.Id + " failed: " + e); }
        }
    }

    /// <summary>
    /// Runs after the game's ModifyChoiceList. A null list is skipped, and any exception is logged
    /// so the menu still opens.
    /// </summary>
    [HarmonyPatch(typeof(S1DialogueController), nameof(S1DialogueController.ModifyChoiceList))]
    static class RayPlanCopiesChoice
    {
        static void Postfix(S1DialogueController __instance, string dialogueLabel,
            ref Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Dialogue.DialogueChoiceData> existingChoices)
        {
            try
            {
                if ((object)existingChoices != null)
                    PlanCopies.AddChoice(__instance, dialogueLabel, existingChoices);
            }
            catch (Exception e) { Mod.Warn("Ray's menu could not list the plan copies: " + e); }
        }
    }
}
