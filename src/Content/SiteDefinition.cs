/*
 * Holds one site's static description and answers questions about it from progress the caller
 * supplies, such as each build's stage, story step and whether it was discovered. The site's first
 * build comes first, then its follow-ups in list order. That order decides which quests are
 * listed, which build is active or under construction, and how the staff limit grows. ValidateAll
 * must run before the other members are relied on, because lookups like Upgrade and Quest use
 * First and throw when an id is missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Based.Core;
using UnityEngine;

namespace Based.Content;

/// <summary>
///   Everything that names a base: its building, its staff, its story.
/// </summary>
internal sealed class SiteDefinition
{
    /// <summary>
    /// The base whose Upgrades list every id this site refers to; all upgrade lookups search it.
    /// </summary>
    public BaseDefinition Base { get; init; }
    /// <summary>The quest class of the first build; a permit has none.</summary>
    public Type? QuestType { get; init; }
    public Vector3 QuestMarker { get; init; }
    /// <summary>Staff the first build adds; without it the expanded limit applies.</summary>
    public int? FirstStaff { get; init; }
    /// <summary>The crew's class.</summary>
    public ISiteCrew? Crew { get; init; }
    /// <summary>A menu site starts with a permit and lists every build.</summary>
    public bool Menu { get; init; }
    /// <summary>The upgrade that opens it. A permit, or whatever the building needs first.</summary>
    public string UpgradeId { get; init; } = "";
    /// <summary>The property's name.</summary>
    public string PropertyName { get; init; } = "";
    /// <summary>The dealer the player orders through.</summary>
    public string VendorNpcId { get; init; } = "";
    /// <summary>The conversation the order runs through.</summary>
    public string VendorContainerId { get; init; } = "";
    /// <summary>The option that hands over the order.</summary>
    public string RequestChoice { get; init; } = "";
    /// <summary>The option that shows what it needs.</summary>
    public string ProgressChoice { get; init; } = "";
    /// <summary>The dealer's answer when all of it is there.</summary>
    public string VendorLine { get; init; } = "";
    /// <summary>The building's name on the quest.</summary>
    public string Title { get; init; } = "";
    /// <summary>The folder item.</summary>
    public string FolderItemId { get; init; } = "";
    /// <summary>The board surface.</summary>
    public string BoardSurfaceId { get; init; } = "";
    /// <summary>The line under the quest's name.</summary>
    public string OrderEntry { get; init; } = "";
    /// <summary>
    /// Validate rejects a site whose BuyFirst is empty or whitespace.
    /// </summary>
    public string BuyFirst { get; init; } = "";
    /// <summary>A title for each construction phase, by its id.</summary>
    public Dictionary<string, string> PhaseTitles { get; init; } = new();
    public IReadOnlyList<string> Restrictions { get; init; } = Array.Empty<string>();
    /// <summary>What the first build must keep clear.</summary>
    public IReadOnlyList<Bounds> KeepClear { get; init; } = Array.Empty<Bounds>();
    /// <summary>Where the first build's rooms go.</summary>
    public IReadOnlyList<PlanRoom> Plan { get; init; } = Array.Empty<PlanRoom>();
    /// <summary>Every place the crew works.</summary>
    public IReadOnlyList<StaffPlace> StaffPlaces { get; init; } = Array.Empty<StaffPlace>();
    /// <summary>The pieces this building registers by name.</summary>
    public Action RegisterWorld { get; init; } = () => { };
    /// <summary>The builds that follow the first one.</summary>
    public IReadOnlyList<SiteFollowUp> FollowUps { get; init; } = Array.Empty<SiteFollowUp>();
    /// <summary>
    /// Each story must name an upgrade of Base, and any payment it carries must be a separate
    /// permit; Validate enforces both.
    /// </summary>
    public IReadOnlyList<SiteStory> Stories { get; init; } = Array.Empty<SiteStory>();

    /// <summary>
    /// Throws if UpgradeId is not among Base.Upgrades, so code that reads it before Validate can
    /// fail here.
    /// </summary>
    public UpgradeDefinition Upgrade => Base.Upgrades.First(u => u.Id == UpgradeId);

    /// <summary>
    /// Throws for an unknown id; Needs and Shown depend on it.
    /// </summary>
    public UpgradeDefinition UpgradeOf(string upgradeId) => Base.Upgrades.First(u => u.Id == upgradeId);

    /// <summary>The first build's id, then every follow-up's.</summary>
    public IEnumerable<string> BuildIds => new[] { UpgradeId }.Concat(FollowUps.Select(f => f.UpgradeId));

    /// <summary>
    /// Yields lazily, so each enumeration rebuilds the records; the first build is left out when it
    /// is a permit.
    /// </summary>
    public IEnumerable<SiteQuest> Quests
    {
        get
        {
            if (!Upgrade.IsPermit)
                yield return new SiteQuest(UpgradeId, QuestType, Title, OrderEntry);
            foreach (var followUp in FollowUps)
            {
                // A follow-up without a quest class is built without a quest and is skipped;
                // Validate only demands a class when the upgrade has phases.
                if (followUp.QuestType != null)
                    yield return new SiteQuest(followUp.UpgradeId, followUp.QuestType, followUp.Title, followUp.OrderEntry);
            }
        }
    }

    /// <summary>
    /// Throws for a permit first build or a follow-up with no quest class, since neither appears in
    /// Quests.
    /// </summary>
    public SiteQuest Quest(string upgradeId) => Quests.First(q => q.UpgradeId == upgradeId);

    /// <summary>
    /// Any id that is neither the first build nor a follow-up gets an empty list.
    /// </summary>
    public IReadOnlyList<Bounds> KeepClearOf(string upgradeId) =>
        upgradeId == UpgradeId ? KeepClear : FollowUp(upgradeId)?.KeepClear ?? Array.Empty<Bounds>();

    /// <summary>
    /// The first build has no vehicle area, so only follow-ups return one.
    /// </summary>
    public IReadOnlyList<Bounds> VehicleClearOf(string upgradeId) =>
        FollowUp(upgradeId)?.VehicleClear ?? Array.Empty<Bounds>();

    public IReadOnlyList<PlanRoom> PlanOf(string upgradeId)
    {
        var followUp = FollowUp(upgradeId);
        // An empty follow-up plan falls back to the first build's rooms, as do the first build's
        // id and unknown ids.
        return followUp?.Plan is { Count: > 0 } plan ? plan : Plan;
    }

    /// <summary>
    /// Returns the earliest build under construction in BuildIds order, or null when none is.
    /// </summary>
    public string? ConstructingId(Func<string, UpgradeStage> stageOf) =>
        BuildIds.FirstOrDefault(id => stageOf(id) == UpgradeStage.Constructing);

    /// <summary>
    /// Starts from the vanilla limit and adds staff for each completed build. A complete follow-up
    /// counts even if the first build is not complete.
    /// </summary>
    public int StaffLimit(int vanilla, Func<string, UpgradeStage> stageOf, Func<string, int>? storyOf = null)
    {
        // For example, vanilla 10 with FirstStaff 2 gives 12 once the first build is complete.
        // Without FirstStaff the value comes from StaffLimit.Expanded, and a permit first build
        // leaves 10.
        int limit = !Upgrade.IsPermit && stageOf(UpgradeId) == UpgradeStage.Complete
            ? FirstStaff is int first ? vanilla + first : Based.Core.StaffLimit.Expanded(vanilla)
            : vanilla;
        foreach (var followUp in FollowUps)
        {
            if (stageOf(followUp.UpgradeId) != UpgradeStage.Complete)
                continue;
            // A follow-up gated on a story step adds staff only once that step is reached. For
            // example, with StaffAfterStory 2 and Staff 3, step 1 keeps 12 and step 2 gives 15.
            // Without storyOf the step reads as 0, so gated follow-ups never count.
            if (followUp.StaffAfterStory != 0 && (storyOf?.Invoke(followUp.UpgradeId) ?? 0) < followUp.StaffAfterStory)
                continue;
            limit += followUp.Staff;
        }
        return limit;
    }

    /// <summary>
    /// Treats every build as complete and every story as past any step, so each follow-up's staff
    /// is included.
    /// </summary>
    public int MaxStaffLimit(int vanilla) => StaffLimit(vanilla, _ => UpgradeStage.Complete, _ => int.MaxValue);

    /// <summary>
    /// Names the build the player works on now. The first build is active until it is complete, or
    /// always when there are no follow-ups.
    /// </summary>
    public string ActiveUpgradeId(Func<string, UpgradeStage> stageOf, Func<string, bool>? shown = null)
    {
        if (stageOf(UpgradeId) != UpgradeStage.Complete || FollowUps.Count == 0)
            return UpgradeId;
        // With no shown filter every follow-up is visible; hidden ones are skipped entirely, even
        // if incomplete.
        var visible = FollowUps.Where(f => shown?.Invoke(f.UpgradeId) ?? true).ToArray();
        foreach (var followUp in visible)
        {
            if (stageOf(followUp.UpgradeId) != UpgradeStage.Complete)
                return followUp.UpgradeId;
        }
        // When every visible follow-up is complete, the last one stays active; if none are visible
        // the first build is returned.
        return visible.Length == 0 ? UpgradeId : visible[^1].UpgradeId;
    }

    /// <summary>
    /// A build that is not Hidden is always shown; a hidden one only after discovered reports it.
    /// </summary>
    public bool Shown(string upgradeId, Func<string, bool> discovered) =>
        !UpgradeOf(upgradeId).Hidden || discovered(upgradeId);

    public SiteFollowUp? FollowUp(string upgradeId) => FollowUps.FirstOrDefault(f => f.UpgradeId == upgradeId);

    /// <summary>
    /// Validates each site first so the Quests and Upgrade lookups below cannot throw on a missing
    /// id, then checks that sites do not collide.
    /// </summary>
    public static void ValidateAll(IReadOnlyList<SiteDefinition> sites)
    {
        void Distinct(string what, Func<SiteDefinition, object> key)
        {
            // Only the first colliding group is reported; the message lists the base ids of every
            // site in it.
            var shared = sites.GroupBy(key).FirstOrDefault(g => g.Count() > 1);
            if (shared != null)
                throw new InvalidOperationException(
                    string.Join(", ", shared.Select(s => s.Base.Id)) + " share the " + what + " " + shared.Key + ".");
        }

        foreach (var site in sites)
            site.Validate();
        Distinct("base id", s => s.Base.Id);
        Distinct("property", s => s.Base.PropertyId);
        Distinct("folder item", s => s.FolderItemId);
        Distinct("board surface", s => s.BoardSurfaceId);
        Distinct("vendor conversation", s => s.VendorContainerId);

        // Pairs each quest with its site so a collision names both as base/upgrade.
        var quests = sites.SelectMany(s => s.Quests.Select(q => (Site: s, Quest: q))).ToArray();
        // Quests only yields non-null classes, since Validate requires one for a non-permit first
        // build and Quests skips follow-ups without one.
        var sharedClass = quests.GroupBy(q => q.Quest.QuestType).FirstOrDefault(g => g.Count() > 1);
        if (sharedClass != null)
            throw new InvalidOperationException(
                string.Join(", ", sharedClass.Select(q => q.Site.Base.Id + "/" + q.Quest.UpgradeId))
                + " share the quest class " + sharedClass.Key + ".");
        var sharedTitle = quests.GroupBy(q => q.Quest.Title).FirstOrDefault(g => g.Count() > 1);
        if (sharedTitle != null)
            throw new InvalidOperationException(
                string.Join(", ", sharedTitle.Select(q => q.Site.Base.Id + "/" + q.Quest.UpgradeId))
                + " share the quest title " + sharedTitle.Key + ".");
    }

    /// <summary>
    /// Throws on the first rule broken, with the base or upgrade id in the message. The existence
    /// check runs first because later checks read Upgrade.
    /// </summary>
    public void Validate()
    {
        if (!Base.Upgrades.Any(u => u.Id == UpgradeId))
            throw new InvalidOperationException(Base.Id + " has no upgrade " + UpgradeId);
        if (string.IsNullOrWhiteSpace(FolderItemId) || string.IsNullOrWhiteSpace(BoardSurfaceId))
            throw new InvalidOperationException(Base.Id + " needs a folder item and a board surface.");
        if (string.IsNullOrWhiteSpace(BuyFirst))
            throw new InvalidOperationException(Base.Id + " needs the text BuyFirst.");
        if (!Upgrade.IsPermit && (QuestType == null || string.IsNullOrWhiteSpace(OrderEntry)))
            throw new InvalidOperationException(
                Base.Id + " needs a quest class and the text OrderEntry for " + UpgradeId + ".");
        // When FirstStaff is null the lifted comparison is false, so only an explicit negative
        // value fails.
        if (FirstStaff < 0)
            throw new InvalidOperationException(Base.Id + ": FirstStaff must not be negative.");
        if (FirstStaff.HasValue && Upgrade.IsPermit)
            throw new InvalidOperationException(
                Base.Id + ": a permit adds no room, so FirstStaff needs a built first upgrade.");
        if (Menu && !Upgrade.IsPermit)
            throw new InvalidOperationException(Base.Id + ": a menu site starts with a permit.");
        // A follow-up listed twice would be counted twice by StaffLimit.
        if (FollowUps.Select(f => f.UpgradeId).Distinct().Count() != FollowUps.Count)
            throw new InvalidOperationException(Base.Id + " lists a follow-up twice.");

        foreach (var followUp in FollowUps)
        {
            var upgrade = Base.Upgrades.FirstOrDefault(u => u.Id == followUp.UpgradeId)
                ?? throw new InvalidOperationException(Base.Id + " has no follow-up upgrade " + followUp.UpgradeId);
            if (upgrade.IsPermit)
                throw new InvalidOperationException(followUp.UpgradeId + ": a follow-up is built, not a permit.");
            // An upgrade with phases is tracked through a quest, so it needs a class and an order
            // entry. One without phases may omit both.
            if (upgrade.Phases.Count > 0 && (followUp.QuestType == null || string.IsNullOrWhiteSpace(followUp.OrderEntry)))
                throw new InvalidOperationException(
                    followUp.UpgradeId + " has stages, so it needs a quest class and the text OrderEntry.");
            if (followUp.Staff < 0)
                throw new InvalidOperationException(followUp.UpgradeId + ": staff must not be negative.");
            if (followUp.StaffAfterStory < 0)
                throw new InvalidOperationException(
                    followUp.UpgradeId + ": the story step for staff must not be negative.");
            if (upgrade.Hidden && Menu)
                throw new InvalidOperationException(
                    followUp.UpgradeId + ": a menu lists every build, so it cannot hide one.");
            if (followUp.VehicleClear.Count > 0 && string.IsNullOrWhiteSpace(followUp.VehicleBlocked))
                throw new InvalidOperationException(
                    followUp.UpgradeId + " keeps vehicles off an area, so it needs the text VehicleBlocked.");
            // The follow-up must reach the first build through its prerequisite chain, directly or
            // indirectly.
            if (!Needs(upgrade, UpgradeId))
                throw new InvalidOperationException(followUp.UpgradeId + " must need " + UpgradeId + ".");
        }

        foreach (var story in Stories)
        {
            if (!Base.Upgrades.Any(u => u.Id == story.UpgradeId))
                throw new InvalidOperationException(
                    Base.Id + " has a story for the unknown build " + story.UpgradeId + ".");
            // StartAt must index an existing step. For example, with 3 steps it may be 0, 1 or 2.
            if (story.Steps.Count == 0 || story.StartAt < 0 || story.StartAt >= story.Steps.Count)
                throw new InvalidOperationException(
                    story.UpgradeId + ": a story needs steps, and its page must open before the last one.");
            var payment = story.Payment;
            if (payment != null)
            {
                var permit = Base.Upgrades.FirstOrDefault(u => u.Id == payment.PermitId);
                if (permit == null)
                    throw new InvalidOperationException(
                        story.UpgradeId + ": the story's payment names the unknown permit " + payment.PermitId + ".");
                if (!permit.IsPermit)
                    throw new InvalidOperationException(payment.PermitId + ": a story's payment is a permit.");
                // The permit must list the story's upgrade as a direct prerequisite; an indirect
                // one is not enough.
                if (!permit.Prerequisites.Contains(story.UpgradeId))
                    throw new InvalidOperationException(payment.PermitId + " must need " + story.UpgradeId + ".");
                // The payment is bought through the story, so it must not also be one of this
                // site's builds.
                if (BuildIds.Contains(payment.PermitId))
                    throw new InvalidOperationException(payment.PermitId + ": a story's payment is not in the folder.");
                // The step must strictly advance. OpenAt 2 with SetsTo 3 passes, while SetsTo 2
                // fails.
                if (payment.SetsTo <= payment.OpenAt)
                    throw new InvalidOperationException(payment.PermitId + ": a payment moves the story forward.");
            }
        }

        // These checks cover every upgrade of the base, not only this site's builds.
        foreach (var upgrade in Base.Upgrades)
        {
            foreach (var effect in upgrade.Effects)
            {
                // "world-state" is the only effect kind accepted.
                if (effect.Kind != "world-state")
                    throw new InvalidOperationException(upgrade.Id + " uses the unknown effect kind " + effect.Kind);
            }
            foreach (var phase in upgrade.Phases)
            {
                // Each phase id needs an entry in PhaseTitles for its title.
                if (!PhaseTitles.ContainsKey(phase.Id))
                    throw new InvalidOperationException(upgrade.Id + " has no title for phase " + phase.Id);
            }
        }
    }

    /// <summary>
    /// Walks prerequisites depth-first. For example, if B needs A and A needs the first build X,
    /// then Needs(B, X) is true. An unknown prerequisite id makes UpgradeOf throw.
    /// </summary>
    private bool Needs(UpgradeDefinition upgrade, string id) =>
        upgrade.Prerequisites.Any(p => p == id || Needs(UpgradeOf(p), id));
}
