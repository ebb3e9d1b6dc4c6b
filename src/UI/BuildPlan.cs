/*
 * The construction plan on screen. Open mounts a Sideload surface over a screen canvas that shows
 * the site's plan: its rooms, each build with its stage, prices and nights, what holds the work
 * up and how the last payment went. The surface asks for that state itself ("plan.state") and is
 * told when it changes (Tick); its buttons call back into the mod: a build shown, a purchase, an
 * undo and closing.
 * WallState is the same state for the project folder's page on the wall.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Based.Content;
using Based.Core;
using Based.Runtime;
using Newtonsoft.Json;
using Sideload.Api;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Based.UI;

internal static class BuildPlan
{
    private const string SurfaceId = "based-build-plan";
    private const float CheckInterval = 1f;

    /// <summary>The site whose plan is open, or null.</summary>
    internal static SiteDefinition Site { get; private set; }

    /// <summary>Opened from the project folder rather than in a vendor conversation.</summary>
    internal static bool Standalone { get; private set; }

    private static GameObject _root;
    private static SurfaceHandle _surface;
    private static string _lastState = "";
    private static float _nextCheck;

    internal static void Open(SiteDefinition site, bool standalone)
    {
        if (Site != null) Close("another plan opened");
        if (!Surfaces.Available) { Mod.Warn("Sideload Surfaces is missing; the construction plan cannot open."); return; }
        _root = new GameObject("Based_BuildPlan");
        Canvas canvas = _root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        Payments.ClearSettledStatus();
        RectTransform plan = new GameObject("Plan").AddComponent<RectTransform>();
        plan.SetParent(_root.transform, false);
        _surface = Surfaces.Mount(plan, SurfaceId, "Based.Assets.based", 1f, null)
            .OnCall("plan.state", new Func<string, string>(_ => State(site)))
            .OnCall("plan.show", new Func<string, string>(id => { Mod.PlanShows(site, id ?? ""); return ""; }))
            .OnCall("plan.buy", new Func<string, string>(id => Mod.Purchase(site, id, PurchaseKind.Construction)))
            .OnCall("plan.rights", new Func<string, string>(id => Mod.Purchase(site, id, PurchaseKind.Rights)))
            .OnCall("plan.undo", new Func<string, string>(id => Mod.Undo(site, id)))
            .OnCall("plan.close", new Func<string, string>(_ => { Mod.EndPlan(); return ""; }));
        Site = site;
        Standalone = standalone;
        _lastState = State(site);
        _nextCheck = Time.unscaledTime + CheckInterval;
        Mod.PlanOpened(site, Mod.ActiveUpgradeId(site));
        Mod.Log("Construction plan opened: " + site.Base.Id + (standalone ? " (project folder)." : "."));
    }

    internal static void Close(string reason)
    {
        if (Site == null) return;
        Surfaces.Unmount(SurfaceId);
        if (_root != null) Object.Destroy(_root);
        Mod.Log("Construction plan of " + Site.Base.Id + " closed: " + reason + ".");
        _root = null;
        _surface = null;
        Site = null;
        Standalone = false;
        Mod.ClearOutlines();
    }

    /// <summary>Once a second, an open plan whose state changed is told so.</summary>
    internal static void Tick()
    {
        if (Site == null || Time.unscaledTime < _nextCheck) return;
        _nextCheck = Time.unscaledTime + CheckInterval;
        string state = State(Site);
        if (state == _lastState) return;
        _lastState = state;
        _surface?.Emit("plan.changed", state);
    }

    /// <summary>The plan as the folder's page on the wall shows it.</summary>
    internal static string WallState(SiteDefinition site) => State(site);

    private static string State(SiteDefinition site)
    {
        string active = Mod.ActiveUpgradeId(site);
        var builds = site.BuildIds.Where(id => Mod.Shown(site, id)).Select(id =>
        {
            UpgradeDefinition definition = site.UpgradeOf(id);
            UpgradeState state = Mod.Engine.GetUpgrade(site.Base.Id, id);
            return new
            {
                id,
                name = Text.T(id == site.UpgradeId ? site.Title : site.FollowUp(id)?.Title ?? id),
                stage = state.Stage.ToString(),
                rights = definition.RightsPrice,
                price = definition.ConstructionPrice,
                nights = definition.ConstructionCycles,
                done = state.CompletedCycles,
                rained = state.WasRainedOut(),
            };
        }).ToList();
        var rooms = site.PlanOf(active.Length > 0 ? active : site.UpgradeId).Select(room => new
        {
            kind = room.Kind.ToString(), room.MinX, room.MinZ, room.MaxX, room.MaxZ, label = room.Label == null ? null : Text.T(room.Label),
        }).ToList();
        return JsonConvert.SerializeObject(new
        {
            site = site.Base.Id,
            title = Text.T(site.Title),
            owned = Mod.Owns(site),
            active,
            builds,
            rooms,
            restrictions = site.Restrictions.Select(r => Text.T(r)).ToList(),
            held = Mod.HeldAt(site),
            payment = Payments.StatusText,
        });
    }
}
