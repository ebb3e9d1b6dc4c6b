/*
 * Adds an entry for expanding a property to Ray's dialogue for sites marked Menu, and keeps it in
 * step with what the player can still build. Tick runs repeatedly and retries Bind until it
 * succeeds; Bind registers a vendor conversation and choice callbacks for each menu site and adds
 * one choice to Ray's controller. After that, Tick enables the choice only while some owned site
 * has a build stage that is not Complete. AddChoice inserts the same entry into choice lists built
 * at runtime and tells RayMenuGuard about it. Choosing the entry rebuilds the conversation: one
 * eligible site leads straight to its vendor conversation and plan request, several to a picker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Based.Core;
using Based.Content;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.Dialogue;
using MelonLoader;
using S1API.Entities;
using S1API.Entities.Dialogue;
using UnityEngine.Events;
using static Based.UI.Text;
using Il2List = Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Dialogue.DialogueChoiceData>;

namespace Based.Runtime;

internal static class RayMenu
{
    private const string ContainerId = "based_ray_expand";
    private const string OfferLabel = "based_ray_expand_offer";
    private const string SiteChoice = "based_ray_expand_";
    private const string NeverMind = "based_ray_expand_never_mind";
    private const string Entry = "I want to expand one of my properties.";
    /// <summary>
    /// Seconds after load before a missing Ray is warned about; _missingReported limits the warning
    /// to once until Reset.
    /// </summary>
    private const float WarnAfter = 30f;

    private static NPC? _ray;
    private static DialogueController? _controller;
    private static DialogueController.DialogueChoice? _choice;
    private static DialogueHandler? _handler;
    private static bool _missingReported;
    private static bool _offered;

    internal static void Reset() { _ray = null; _controller = null; _choice = null; _handler = null; _missingReported = _offered = false; }

    private static IEnumerable<SiteDefinition> MenuSites => Mod.Sites.Where(s => s.Menu);

    internal static void Tick(float sinceLoad)
    {
        if (!MenuSites.Any())
        {
            return;
        }
        // Bind is retried on each tick until _controller is set; Reset clears it, so the next load
        // binds again.
        if (_controller == null && !Bind(sinceLoad))
        {
            return;
        }
        // Eligibility is recomputed on every tick, but the log line appears only when it flips,
        // e.g. from false to true once a site becomes owned.
        bool offered = Eligible().Length > 0;
        if (offered != _offered)
        {
            Mod.Log(offered ? "Ray offers to expand a property." : "Ray has no property to expand.");
        }
        _offered = offered;
        // Bind sets _choice together with _controller, so it is non-null once binding has
        // succeeded.
        _choice!.Enabled = offered;
    }

    private static SiteDefinition[] Eligible() => MenuSites
        .Where(site => Mod.Owns(site) && site.BuildIds.Any(id => Mod.StageOf(site, id) != UpgradeStage.Complete))
        .ToArray();

    private static bool Bind(float sinceLoad)
    {
        NPC? ray = NPC.Get("ray_hoffman");
        if (ray == null)
        {
            if (sinceLoad > WarnAfter && !_missingReported)
            {
                Mod.Warn("Ray is missing from this save; his properties cannot be expanded.");
                _missingReported = true;
            }
            return false;
        }
        var controller = ray.gameObject.GetComponentInChildren<DialogueController>(true);
        _handler = ray.gameObject.GetComponentInChildren<DialogueHandler>(true);
        // Throws instead of returning false; _controller then stays null.
        if (controller == null || _handler == null)
        {
            throw new InvalidOperationException("Ray has no dialogue controller or handler.");
        }
        _ray = ray;
        var sites = MenuSites.ToArray();
        foreach (var site in sites)
        {
            ray.Dialogue.BuildAndRegisterContainer(site.VendorContainerId, container =>
                container.AddNode("ENTRY", T(site.VendorLine)));
            Mod.RegisterMenuVendor(site, ray, _handler);

            var chosen = site;
            ray.Dialogue.OnChoiceSelected(SiteChoice + site.Base.Id, () => Request(chosen));
        }
        ray.Dialogue.OnChoiceSelected(OfferLabel, Open);
        ray.Dialogue.OnChoiceSelected(NeverMind, () =>
            Mod.Log("The player left Ray without expanding a property."));
        // The conversation built here reflects eligibility at bind time; Prepare replaces it each
        // time the entry is chosen.
        var choice = new DialogueController.DialogueChoice
        {
            ChoiceText = T(Entry),
            Conversation = Build(),
            Priority = 55,
            onChoosen = new UnityEvent(),
        };

        // The double cast turns the method group into an Action and then into the Il2Cpp
        // UnityAction that AddListener takes.
        choice.onChoosen.AddListener((UnityEngine.Events.UnityAction)(Action)Prepare);
        controller.AddDialogueChoice(choice, 55);
        _choice = choice;
        _controller = controller;
        Mod.Log($"Ray's dialogue extended with the expansion of {string.Join(", ", sites.Select(s => s.Base.Id))}.");
        return true;
    }

    private static void Prepare()
    {
        try
        {
            // Rebuilding here shows the site list as it is now, not as it was when Bind ran.
            _choice!.Conversation = Build();
            RequestSingle();
        }
        catch (Exception ex)
        {
            Mod.Warn($"Ray's expansion entry could not be prepared: {ex.Message}");
        }
    }

    internal static void AddChoice(DialogueController? controller, string nodeLabel, Il2List choices)
    {
        if (!RayAgentMenu.Accepts("Expansion entry", _controller, controller, nodeLabel))
        {
            return;
        }
        // _offered holds the result of the last Tick, so this list reflects state at most one tick
        // old.
        if (!_offered)
        {
            Mod.Log("Ray's menu stays as it is: no property to expand.");
            return;
        }
        // A label match means the entry is already there, so repeated calls on one list add it
        // only once.
        for (int i = 0; i < choices.Count; i++)
        {
            if (choices[i]?.ChoiceLabel == OfferLabel)
            {
                Mod.Log("Ray's menu already lists the expansion entry.");
                return;
            }
        }
        var entry = new Il2CppScheduleOne.Dialogue.DialogueChoiceData
        {
            Guid = Guid.NewGuid().ToString(),
            ChoiceLabel = OfferLabel,
            ChoiceText = T(Entry),
        };
        // Inserts before the last choice: a list of 3 gets the entry at index 2, while an empty
        // list gets it at 0 through Math.Max.
        choices.Insert(Math.Max(0, choices.Count - 1), entry);
        // Lets RayMenuGuard put the entry back if it disappears before the node is displayed in
        // this frame.
        RayMenuGuard.Added(controller!, entry);
        Mod.Log("Ray's menu lists the expansion entry.");
    }

    private static void Open()
    {
        try
        {
            // Runs when the runtime-added choice carrying OfferLabel is picked, and starts the
            // built conversation directly on the handler.
            _handler!.StartDialogue(Build());
            RequestSingle();
            Mod.Log("Ray opened the expansion entry.");
        }
        catch (Exception ex)
        {
            Mod.Warn($"Ray's expansion entry could not be opened: {ex}");
        }
    }

    private static void RequestSingle()
    {
        var sites = Eligible();
        // With several sites, Request runs later from the callback of the site the player picks.
        if (sites.Length == 1)
        {
            Request(sites[0]);
        }
    }

    private static void Request(SiteDefinition site)
    {
        // Eligibility is checked again because ownership or stages may change between building the
        // menu and picking a site.
        if (!Eligible().Contains(site))
        {
            Mod.Warn($"Plan of {site.Base.Id} not opened at Ray: nothing left to build or not owned.");
            return;
        }
        Mod.RequestPlan(site);
        Mod.Log($"Ray hands over the plan of {site.Base.Id}.");
    }

    private static Conversation Build()
    {
        var sites = Eligible();
        if (sites.Length == 1)
        {
            // A single site skips the picker and uses the vendor conversation registered for it in
            // Bind.
            return Find(sites[0].VendorContainerId);
        }
        // Registers the picker under ContainerId on each call: one choice per site leading to node
        // PLAN_<id>, plus Never mind.
        _ray!.Dialogue.BuildAndRegisterContainer(ContainerId, container =>
        {
            container.AddNode("ENTRY", T("Which one?"), choices =>
            {
                foreach (var site in sites)
                {
                    choices.Add(SiteChoice + site.Base.Id, T(site.PropertyName), "PLAN_" + site.Base.Id);
                }
                choices.Add(NeverMind, T("Never mind."));
            });
            foreach (var site in sites)
            {
                container.AddNode("PLAN_" + site.Base.Id, T(site.VendorLine));
            }
        });
        Mod.Log($"Ray asks which of {sites.Length} properties to expand.");
        return Find(ContainerId);
    }

    private static Conversation Find(string containerId)
    {
        // Looks the conversation up by name in the handler's list; the first match wins, and a
        // missing name throws.
        for (int i = 0; i < _handler!.dialogueContainers.Count; i++)
        {
            if (_handler.dialogueContainers[i].name == containerId)
            {
                return _handler.dialogueContainers[i];
            }
        }
        throw new InvalidOperationException($"S1API did not register the conversation {containerId}.");
    }
}
