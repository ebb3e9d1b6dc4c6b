namespace Based.Content;

using System;
using System.Collections.Generic;
using System.Linq;
using Based.Core;
using MapExpansions;
using UnityEngine;

/// <summary>
/// One base site: its founding upgrade, the quest that builds it, the vendor
/// and board it is reached through, and the follow-up builds that extend it.
/// </summary>
internal sealed class SiteDefinition
{
    public BaseDefinition Base { get; init; }
    public Type? QuestType { get; init; }
    public Vector3 QuestMarker { get; init; }
    public ISiteCrew Crew { get; init; }
    public bool Menu { get; init; }
    public string UpgradeId { get; init; } = "";
    public string PropertyName { get; init; } = "";
    public string VendorNpcId { get; init; } = "";
    public string VendorContainerId { get; init; } = "";
    public string RequestChoice { get; init; } = "";
    public string ProgressChoice { get; init; } = "";
    public string VendorLine { get; init; } = "";
    public string Title { get; init; } = "";
    public string FolderItemId { get; init; } = "";
    public string BoardSurfaceId { get; init; } = "";
    public string OrderEntry { get; init; } = "";
    public string BuyFirst { get; init; } = "";
    public IReadOnlyDictionary<string, string> PhaseTitles { get; init; } = new Dictionary<string, string>();
    public IReadOnlyList<string> Restrictions { get; init; } = Array.Empty<string>();
    public IReadOnlyList<Bounds> KeepClear { get; init; } = Array.Empty<Bounds>();
    public IReadOnlyList<PlanRoom> Plan { get; init; } = Array.Empty<PlanRoom>();
    public IReadOnlyList<StaffPlace> StaffPlaces { get; init; } = Array.Empty<StaffPlace>();
    public Action RegisterWorld { get; init; } = () => { };
    public IReadOnlyList<SiteFollowUp> FollowUps { get; init; } = Array.Empty<SiteFollowUp>();

    /// <summary>
    /// First throws if UpgradeId names no upgrade of the base; Validate checks this before anything
    /// else.
    /// </summary>
    public UpgradeDefinition Upgrade => Base.Upgrades.First(u => u.Id == UpgradeId);

    public UpgradeDefinition UpgradeOf(string upgradeId) =>
        Base.Upgrades.First(u => u.Id == upgradeId);

    /// <summary>Every upgrade this site holds work for: the founding upgrade first, then the follow-ups.</summary>
    public IEnumerable<string> BuildIds => new[] { UpgradeId }.Concat(FollowUps.Select(f => f.UpgradeId));

    /// <summary>
    /// Every quest this site can give, in story order. A founding upgrade that
    /// is built (not a permit) has its own quest first; then each follow-up
    /// that has a quest class.
    /// </summary>
    public IEnumerable<SiteQuest> Quests
    {
        get
        {
            // A permit founding upgrade gives no quest. The null-forgiving QuestType holds because
            // Validate demands a quest class for every founding upgrade that is not a permit.
            if (!Upgrade.IsPermit)
            {
                yield return new SiteQuest(UpgradeId, QuestType!, Title, OrderEntry);
            }
            foreach (var follow in FollowUps)
            {
                if (follow.QuestType != null)
                {
                    yield return new SiteQuest(follow.UpgradeId, follow.QuestType, follow.Title, follow.OrderEntry);
                }
            }
        }
    }

    /// <summary>
    /// Throws for an id with no quest, such as a permit founding upgrade or a follow-up without a
    /// quest class.
    /// </summary>
    public SiteQuest Quest(string upgradeId) => Quests.First(q => q.UpgradeId == upgradeId);

    /// <summary>What one struck line keeps free of rooms: the line's own, or its follow-up's.</summary>
    public IReadOnlyList<Bounds> KeepClearOf(string upgradeId) =>
        upgradeId == UpgradeId ? KeepClear : FollowUp(upgradeId)?.KeepClear ?? Array.Empty<Bounds>();

    /// <summary>What one struck line marks: its own plan, else the site's.</summary>
    public IReadOnlyList<PlanRoom> PlanOf(string upgradeId)
    {
        var follow = FollowUp(upgradeId);
        // The founding id has no follow-up, and a follow-up with an empty plan falls back, so both
        // get the site plan.
        return follow is { Plan.Count: > 0 } ? follow.Plan : Plan;
    }

    /// <summary>The build still going: the first one the stage hands back as constructing, if any.</summary>
    public string? ConstructingId(Func<string, UpgradeStage> stageOf) =>
        BuildIds.FirstOrDefault(id => stageOf(id) == UpgradeStage.Constructing);

    /// <summary>
    /// Station slots for the stage the base is in: expanded once the founding
    /// build is complete, plus the staff of every complete follow-up.
    /// </summary>
    public int StaffLimit(int vanilla, Func<string, UpgradeStage> stageOf)
    {
        // Only a founding upgrade that is built and complete expands the vanilla limit; a permit
        // site starts from vanilla. With vanilla V and complete follow-ups of staff 2 and 3, a
        // permit site gets V + 5.
        var permit = !Upgrade.IsPermit && stageOf(UpgradeId) == UpgradeStage.Complete
            ? Based.Core.StaffLimit.Expanded(vanilla)
            : vanilla;
        foreach (var follow in FollowUps)
        {
            if (stageOf(follow.UpgradeId) == UpgradeStage.Complete)
            {
                permit += follow.Staff;
            }
        }
        return permit;
    }

    /// <summary>The site with every build finished: the ceiling commissions reach for.</summary>
    public int MaxStaffLimit(int vanilla) => StaffLimit(vanilla, _ => UpgradeStage.Complete);

    /// <summary>
    /// The line the site is working on right now: the founding upgrade until it
    /// is complete, then the first follow-up not yet complete, else the last one.
    /// </summary>
    public string ActiveUpgradeId(Func<string, UpgradeStage> stageOf)
    {
        // With no follow-ups the founding upgrade stays the active line even once complete.
        if (stageOf(UpgradeId) != UpgradeStage.Complete || FollowUps.Count == 0)
        {
            return UpgradeId;
        }
        foreach (var follow in FollowUps)
        {
            if (stageOf(follow.UpgradeId) != UpgradeStage.Complete)
            {
                return follow.UpgradeId;
            }
        }
        // Every follow-up is complete, so the last one stays the active line.
        return FollowUps[FollowUps.Count - 1].UpgradeId;
    }

    public SiteFollowUp? FollowUp(string upgradeId) =>
        FollowUps.FirstOrDefault(f => f.UpgradeId == upgradeId);

    /// <summary>
    /// Validates the sites as a whole: each site on its own, then ids,
    /// properties, folder items, board surfaces, vendor conversations, quest
    /// classes and quest titles must not be shared.
    /// </summary>
    public static void ValidateAll(IReadOnlyList<SiteDefinition> sites)
    {
        // Each site is checked first, so the Quests enumerated below can rely on Upgrade resolving
        // and on the founding quest class being set.
        foreach (var site in sites)
        {
            site.Validate();
        }
        void Distinct(string what, Func<SiteDefinition, object> key)
        {
            var clash = sites.GroupBy(key).FirstOrDefault(g => g.Count() > 1);
            if (clash != null)
            {
                throw new InvalidOperationException(
                    $"{string.Join(", ", clash.Select(s => s.Base.Id))} share the {what} {clash.Key}.");
            }
        }
        Distinct("base id", s => s.Base.Id);
        Distinct("property", s => s.Base.PropertyId);
        Distinct("folder item", s => s.FolderItemId);
        Distinct("board surface", s => s.BoardSurfaceId);
        Distinct("vendor conversation", s => s.VendorContainerId);
        var quests = sites.SelectMany(s => s.Quests.Select(q => (Site: s, Quest: q))).ToArray();
        var cls = quests.GroupBy(q => q.Quest.QuestType).FirstOrDefault(g => g.Count() > 1);
        if (cls != null)
        {
            throw new InvalidOperationException(
                $"{string.Join(", ", cls.Select(q => $"{q.Site.Base.Id}/{q.Quest.UpgradeId}"))} share the quest class {cls.Key}.");
        }
        var title = quests.GroupBy(q => q.Quest.Title).FirstOrDefault(g => g.Count() > 1);
        if (title != null)
        {
            throw new InvalidOperationException(
                $"{string.Join(", ", title.Select(q => $"{q.Site.Base.Id}/{q.Quest.UpgradeId}"))} share the quest title {title.Key}.");
        }
    }

    public void Validate()
    {
        if (!Base.Upgrades.Any(u => u.Id == UpgradeId))
        {
            throw new InvalidOperationException($"{Base.Id} has no upgrade {UpgradeId}");
        }
        if (string.IsNullOrWhiteSpace(FolderItemId) || string.IsNullOrWhiteSpace(BoardSurfaceId))
        {
            throw new InvalidOperationException($"{Base.Id} needs a folder item and a board surface.");
        }
        if (string.IsNullOrWhiteSpace(BuyFirst))
        {
            throw new InvalidOperationException($"{Base.Id} needs the text BuyFirst.");
        }
        if (!Upgrade.IsPermit && (QuestType is null || string.IsNullOrWhiteSpace(OrderEntry)))
        {
            throw new InvalidOperationException($"{Base.Id} needs a quest class and the text OrderEntry for {UpgradeId}.");
        }
        // A menu site opens with its founding upgrade: it is the permit, never one a quest builds.
        if (Menu && !Upgrade.IsPermit)
        {
            throw new InvalidOperationException($"{Base.Id}: a menu site starts with a permit.");
        }
        // Duplicates are rejected so FollowUp and UpgradeStage lookups by id hit a single entry.
        if (FollowUps.Select(f => f.UpgradeId).Distinct().Count() != FollowUps.Count)
        {
            throw new InvalidOperationException($"{Base.Id} lists a follow-up twice.");
        }
        foreach (var followUp in FollowUps)
        {
            var upgrade = Base.Upgrades.FirstOrDefault(u => u.Id == followUp.UpgradeId)
                ?? throw new InvalidOperationException($"{Base.Id} has no follow-up upgrade {followUp.UpgradeId}");
            if (upgrade.IsPermit)
            {
                throw new InvalidOperationException($"{followUp.UpgradeId}: a follow-up is built, not a permit.");
            }
            // A follow-up without phases may go without a quest class; Quests then skips it.
            if (upgrade.Phases.Count > 0 && (followUp.QuestType is null || string.IsNullOrWhiteSpace(followUp.OrderEntry)))
            {
                throw new InvalidOperationException($"{followUp.UpgradeId} has stages, so it needs a quest class and the text OrderEntry.");
            }
            if (followUp.Staff < 0)
            {
                throw new InvalidOperationException($"{followUp.UpgradeId}: staff must not be negative.");
            }
            // The follow-up may need the founding upgrade directly or through a chain of
            // prerequisites.
            if (!Needs(upgrade, UpgradeId))
            {
                throw new InvalidOperationException($"{followUp.UpgradeId} must need {UpgradeId}.");
            }
        }
        foreach (var upgrade in Base.Upgrades)
        {
            foreach (var effect in upgrade.Effects)
            {
                // "world-state" is the only effect kind accepted.
                if (effect.Kind != "world-state")
                {
                    throw new InvalidOperationException($"{upgrade.Id} uses the unknown effect kind {effect.Kind}");
                }
            }
            // Every phase of every upgrade on the base needs a title, including upgrades this site
            // does not build.
            foreach (var phase in upgrade.Phases)
            {
                if (!PhaseTitles.ContainsKey(phase.Id))
                {
                    throw new InvalidOperationException($"{upgrade.Id} has no title for phase {phase.Id}");
                }
            }
        }
    }

    /// <summary>
    /// UpgradeOf throws if a prerequisite names an upgrade the base does not have.
    /// </summary>
    private bool Needs(UpgradeDefinition upgrade, string id) =>
        upgrade.Prerequisites.Any(p => p == id || Needs(UpgradeOf(p), id));
}

/// <summary>
/// Declares building-material surfaces over rectangles of solid walls: a thin
/// box standing just proud of the wall plane and reaching a little behind it.
/// </summary>
internal static class WallSurfaces
{
    /// <summary>How far the skin stands off the wall so it wins over the hull underneath.</summary>
    private const float Proud = 0.005f;

    /// <summary>How far the surface reaches behind the wall plane.</summary>
    private const float Depth = 0.05f;

    /// <summary>Declares one solid wall as a surface across one rectangle of it.</summary>
    public static void Add(PropertyExtensionDefinition extension, string id, PropertySurfaceFace face, float plane, float from, float to, float bottom, float top)
    {
        // North and East faces point along the positive axis, South and West along the negative.
        // With plane 4 on a North face, the skin sits at 4.005 and the box reaches back to 3.95.
        var outward = face is PropertySurfaceFace.North or PropertySurfaceFace.East ? 1f : -1f;
        var surface = plane + outward * Proud;
        var behind = plane - outward * Depth;
        var alongX = face is PropertySurfaceFace.North or PropertySurfaceFace.South;
        // For North and South faces the plane value goes on x and from/to on z; East and West swap
        // them. Min and Max let from and to, and surface and behind, come in either order.
        var min = alongX
            ? new Vector3(Mathf.Min(surface, behind), bottom, Mathf.Min(from, to))
            : new Vector3(Mathf.Min(from, to), bottom, Mathf.Min(surface, behind));
        var max = alongX
            ? new Vector3(Mathf.Max(surface, behind), top, Mathf.Max(from, to))
            : new Vector3(Mathf.Max(from, to), top, Mathf.Max(surface, behind));
        var bounds = new Bounds();
        bounds.SetMinMax(min, max);
        var definition = new PropertySurfaceDefinition
        {
            Id = id,
            Bounds = bounds,
            SurfaceType = PropertySurfaceKind.BuildingMaterial
        };
        // Cleared first so the surface answers to the given face alone, whatever the definition
        // starts with.
        definition.ValidFaces.Clear();
        definition.ValidFaces.Add(face);
        extension.Surfaces.Add(definition);
    }
}
