/*
 * Lets the player buy back a lost building-plan folder from Ray for a flat cash price. Tick keeps
 * trying to bind to Ray's dialogue until he exists, then on every call enables or disables the
 * added choice depending on whether any site qualifies. A Harmony postfix on the choice-list
 * builder also inserts the offer into Ray's menu, but only while the last Tick found something to
 * offer. Selecting the offer builds a fresh conversation from the current cash and sites, and Sell
 * checks everything again before handing over a folder and charging. Reset must run before a new
 * load so the static bindings are rebuilt.
 */
using Il2CppScheduleOne.Dialogue;
using Il2CppInterop.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using S1API.Entities;
using S1API.Entities.Dialogue;
using S1API.Money;
using Based.Content;
using Based.Core;
using Based.UI;

namespace Based.Runtime
{
    internal static class PlanCopies
    {
        // Ray keeps a second copy of every deed: the player can buy one back.
        internal const string RayId = "ray_hoffman", AgentConversation = "Realtor_SellProperty";
        internal const int Price = 200;
        const string ContainerId = "based_ray_plans", OfferLabel = "based_ray_plans_offer",
            CopyChoice = "based_ray_copy_", NeverMind = "based_ray_never_mind";
        const float WarnAfter = 30f;

        static NPC _ray;
        static DialogueController _controller;
        static DialogueController.DialogueChoice _choice;
        static DialogueHandler _handler;
        static bool _missingReported, _offered;

        /// <summary>
        /// Clears every static binding so the next Tick binds again against fresh objects, and
        /// resets the two menu helpers with it.
        /// </summary>
        internal static void Reset() { _ray = null; _controller = null; _choice = null; _handler = null; _missingReported = _offered = false; RayAgentMenu.Reset(); RayMenuGuard.Reset(); }

        internal static void Tick(float sinceLoad)
        {
            // Once bound, a non-null _controller skips Bind. A failed or throwing Bind leaves it
            // null, so a later Tick tries again.
            if (_controller == null && !Bind(sinceLoad)) return;
            bool any = Eligible().Length > 0;
            // Logs only when availability flips. _offered is also what AddChoice reads.
            if (any != _offered) Mod.Log(any ? "Ray offers copies of the building plans." : "Ray has no building plans to offer.");
            _offered = any;
            _choice.Enabled = any;  // the choice pops up only when the player is short of a folder
        }

        /// <summary>
        /// A site qualifies when its folder is not present, the player owns it, and its upgrade
        /// stage is not Free.
        /// </summary>
        static SiteDefinition[] Eligible() =>
            Mod.Sites.Where(site => !ProjectFolder.Present(site) && Mod.Owns(site) && Mod.Engine.GetUpgrade(site.Base.Id, site.UpgradeId).Stage != UpgradeStage.Free).ToArray();

        static bool Bind(float sinceLoad)
        {
            var ray = NPC.Get(RayId);
            // The warning waits until 30 seconds after load and fires once, so a late-spawning Ray
            // is not reported early.
            if (ray == null) { if (sinceLoad > WarnAfter && !_missingReported) { Mod.Warn("Ray is missing from this save; copies of the building plans stay unavailable."); _missingReported = true; } return false; }
            var controller = ray.gameObject.GetComponentInChildren<DialogueController>(true);
            _handler = ray.gameObject.GetComponentInChildren<DialogueHandler>(true);
            // _handler is already assigned here, but _controller stays null, so the next Tick
            // retries the whole binding.
            if (controller == null || _handler == null) throw new InvalidOperationException("Ray has no dialogue controller or handler.");
            _ray = ray;
            ray.Dialogue.OnChoiceSelected(OfferLabel, Open);
            foreach (var site in Mod.Sites)
            {
                // Handlers are registered for every site up front. Build lists only eligible ones,
                // and Sell checks again.
                ray.Dialogue.OnChoiceSelected(CopyChoice + site.Base.Id, () => Sell(site));
            }
            ray.Dialogue.OnChoiceSelected(NeverMind, () => Mod.Log("The player left Ray without a copy of the plans."));
            var choice = new DialogueController.DialogueChoice
            {
                ChoiceText = Text.T("I lost my building plans."), Conversation = Build(),
                Priority = 55, onChoosen = new UnityEvent()
            };
            // Prepare runs on selection so the conversation reflects cash and sites at that
            // moment, not at bind time.
            choice.onChoosen.AddListener((UnityAction)(Action)Prepare);
            controller.AddDialogueChoice(choice, 55);
            _handler.onConversationStart.AddListener((UnityAction)(Action)(() => Mod.Log("Ray starts a conversation.")));
            _choice = choice; _controller = controller;
            Mod.Log("Ray's dialogue extended with copies of the building plans.");
            return true;
        }

        // rebuild the offer right when the player picks the choice
        static void Prepare()
        {
            // On failure, the previously built Conversation stays on the choice.
            try { _choice.Conversation = Build(); }
            catch (Exception ex) { Mod.Warn("Ray's offer could not be prepared: " + ex.Message); }
        }

        internal static void AddChoice(DialogueController controller, string nodeLabel, Il2CppSystem.Collections.Generic.List<DialogueChoiceData> choices)
        {
            if (!RayAgentMenu.Accepts("Plan copies", _controller, controller, nodeLabel))
                return;
            // Mirrors the last Tick, so the menu entry and the choice's Enabled flag agree.
            if (!_offered) { Mod.Log("Ray's menu stays as it is: no building plans to offer."); return; }
            // Stops a second entry from being added when the list is modified again.
            for (int i = 0; i < choices.Count; i++)
                if (choices[i]?.ChoiceLabel == OfferLabel) { Mod.Log("Ray's menu already lists the building plan copies."); return; }
            var entry = new DialogueChoiceData
            {
                Guid = Guid.NewGuid().ToString(), ChoiceLabel = OfferLabel,
                ChoiceText = Text.T("I lost my building plans.")
            };
            // Inserts before the last choice: with 3 choices it goes to index 2. Math.Max keeps an
            // empty list at index 0.
            choices.Insert(Math.Max(0, choices.Count - 1), entry);
            RayMenuGuard.Added(controller, entry);
            Mod.Log("Ray's menu lists the building plan copies.");
        }

        static void Open()
        {
            try { _handler.StartDialogue(Build()); Mod.Log("Ray opened the building plan offer."); }
            catch (Exception ex) { Mod.Warn("Ray's offer could not be opened: " + ex); }
        }

        static Conversation Build()
        {
            var sites = Eligible();
            // Cash is read once, and the builder lambda uses that snapshot.
            float cash = Money.GetCashBalance();
            string price = "$" + Price;
            _ray.Dialogue.BuildAndRegisterContainer(ContainerId, b =>
            {
                // With cash 150 against a price of 200, only the come-back node is built and no
                // choices appear.
                if (cash < Price)
                {
                    Mod.Log($"Ray's offer: cash {cash} is below ${Price}; he asks the player to come back.");
                    b.AddNode("ENTRY", Text.T("Copies are {0}, cash. Come back when you have it.", price));
                    return;
                }
                // When no site qualifies, the room check falls back to all sites. The listing
                // below still iterates only the eligible ones.
                var offered = sites.Length > 0 ? (IReadOnlyList<SiteDefinition>)sites : Mod.Sites;
                if (!offered.Any(ProjectFolder.Fits))
                {
                    Mod.Log("Ray's offer: the inventory has no room for a folder; he asks the player to make room.");
                    b.AddNode("ENTRY", Text.T("Make some room in your pockets first."));
                    return;
                }
                Mod.Log($"Ray's offer: {sites.Length} copies at ${Price}, cash {cash}.");
                b.AddNode("ENTRY", Text.T("Lost your plans? I keep a copy of every deed. {0} a set, cash.", price), choices =>
                {
                    foreach (var site in sites)
                        choices.Add(CopyChoice + site.Base.Id, Text.T("{0} - {1}", Text.T(site.PropertyName), price), "DONE");
                    choices.Add(NeverMind, Text.T("Never mind."));
                });
                b.AddNode("DONE", Text.T("Here you go. Keep them somewhere safe this time."));
            });
            // BuildAndRegisterContainer returns nothing usable here, so the conversation is found
            // by name among the handler's containers, and a missing one throws.
            for (int i = 0; i < _handler.dialogueContainers.Count; i++)
                if (_handler.dialogueContainers[i].name == ContainerId) return _handler.dialogueContainers[i];
            throw new InvalidOperationException("S1API did not register the conversation " + ContainerId + ".");
        }

        static void Sell(SiteDefinition site)
        {
            try
            {
                // The player's state may have changed between opening the menu and picking, so
                // eligibility and cash are checked again.
                if (!Eligible().Contains(site)) { Mod.Warn("Plan copy for " + site.Base.Id + " refused: the player no longer qualifies."); return; }
                float cash = Money.GetCashBalance();
                if (cash < Price) { Mod.Warn("Plan copy for " + site.Base.Id + " refused: cash " + cash + " is below " + Price + "."); return; }
                // A non-empty reason counts as failure. Because the folder is given before
                // charging, a failed handover never costs cash.
                string reason = ProjectFolder.Give(site);  // first the goods, then the cash
                if (reason.Length > 0) { Mod.Warn("Plan copy for " + site.Base.Id + " not handed over (" + reason + "); no cash taken."); return; }
                Money.ChangeCashBalance(-Price, true, true);
                Mod.Log("Ray sold a copy of the " + site.Base.Id + " plans for $" + Price + "; cash " + cash + " -> " + Money.GetCashBalance() + ".");
            }
            catch (Exception ex) { Mod.Warn("Plan copy for " + site.Base.Id + " failed: " + ex); }
        }

    }

    // Ray's own menu gets the expansion entry and the copies entry.
    [HarmonyLib.HarmonyPatch(typeof(DialogueController), nameof(DialogueController.ModifyChoiceList))]
    static class RayPlanCopiesChoice
    {
        /// <summary>
        /// Skips a null list. Each addition has its own try, so a failure in Ray's expansion entry
        /// does not block the plan copies, which are added after it.
        /// </summary>
        static void Postfix(DialogueController __instance, string dialogueLabel, ref Il2CppSystem.Collections.Generic.List<DialogueChoiceData> existingChoices)
        {
            if (existingChoices == null) return;
            try { RayMenu.AddChoice(__instance, dialogueLabel, existingChoices); }
            catch (Exception ex) { Mod.Warn("Ray's menu could not list the expansion entry: " + ex); }
            try { PlanCopies.AddChoice(__instance, dialogueLabel, existingChoices); }
            catch (Exception ex) { Mod.Warn("Ray's menu could not list the plan copies: " + ex); }
        }
    }
}
