using Based.Core;
using Based.Runtime;

using UnityEngine;

namespace Based.Content;

/// <summary>
/// Where the static plan says rooms are.
/// </summary>
/// <param name="MinX">Smaller x bound.</param>
/// <param name="MinZ">Smaller z bound.</param>
/// <param name="MaxX">Larger x bound.</param>
/// <param name="MaxZ">Larger z bound.</param>
internal readonly record struct PlanRoom(
    PlanRoomKind Kind, float MinX, float MinZ, float MaxX, float MaxZ, string? Label = null);

/// <summary>
/// A build that earns its contract extension after the site is done.
/// </summary>
/// <param name="UpgradeId">The build; finished itself, with no phases.</param>
/// <param name="Title">Its contract extension.</param>
/// <param name="Done">The blue order's last line.</param>
/// <param name="Notes">The what-you-gain notes.</param>
internal sealed record SiteFollowUp(
    string UpgradeId, string Title, string Done, IReadOnlyList<string> Notes);

/// <summary>
/// Everything that makes one site its own, handed to the shared system.
/// </summary>
internal sealed class SiteDefinition
{
    public BaseDefinition Base { get; init; }

    /// <summary>
    /// The quest class that runs the construction.
    /// </summary>
    public Type? QuestType { get; init; }

    /// <summary>
    /// Where the quest marker points.
    /// </summary>
    public Vector3 QuestMarker { get; init; }

    /// <summary>
    /// The upgrade the built-in quest builds; phases in order.
    /// </summary>
    public string UpgradeId { get; init; } = "";

    /// <summary>
    /// The property's display name.
    /// </summary>
    public string PropertyName { get; init; } = "";

    /// <summary>
    /// The vendor's npc id; Mrs. Ming is 'ming'.
    /// </summary>
    public string VendorNpcId { get; init; } = "";

    /// <summary>
    /// The vendor conversation's container id.
    /// </summary>
    public string VendorContainerId { get; init; } = "";

    /// <summary>
    /// The conversation option that orders the upgrade.
    /// </summary>
    public string RequestChoice { get; init; } = "";

    /// <summary>
    /// The option that shows how far it is done.
    /// </summary>
    public string ProgressChoice { get; init; } = "";

    /// <summary>
    /// Their line after the order.
    /// </summary>
    public string VendorLine { get; init; } = "";

    /// <summary>
    /// The order board's line for the upgrade.
    /// </summary>
    public string Title { get; init; } = "";

    /// <summary>
    /// The folder's asset id.
    /// </summary>
    public string FolderItemId { get; init; } = "";

    /// <summary>
    /// The world board surface's id.
    /// </summary>
    public string BoardSurfaceId { get; init; } = "";

    /// <summary>
    /// The line that says where to order the construction...
    /// </summary>
    public string OrderEntry { get; init; } = "";

    /// <summary>
    /// ...and the line that asks to buy the property first.
    /// </summary>
    public string BuyFirst { get; init; } = "";

    /// <summary>
    /// The quest's own display name per phase.
    /// </summary>
    public IReadOnlyDictionary<string, string> PhaseTitles { get; init; } = new Dictionary<string, string>();

    /// <summary>
    /// The rules the player is told about during the quest, if any.
    /// </summary>
    public IReadOnlyList<string> Restrictions { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Spaces the builders need, in local coordinates.
    /// </summary>
    public IReadOnlyList<Bounds> KeepClear { get; init; } = Array.Empty<Bounds>();

    /// <summary>
    /// The site's rooms at their finished size; renders the board plan.
    /// </summary>
    public IReadOnlyList<PlanRoom> Plan { get; init; } = Array.Empty<PlanRoom>();

    /// <summary>
    /// Places for the site's staff.
    /// </summary>
    public IReadOnlyList<Vector3> StaffPlaces { get; init; } = Array.Empty<Vector3>();

    /// <summary>
    /// Additional builds for this site, once the quest is done.
    /// </summary>
    public IReadOnlyList<SiteFollowUp> FollowUps { get; init; } = Array.Empty<SiteFollowUp>();

    /// <summary>
    /// Registers the site's own map expansions, if it has any.
    /// </summary>
    public Action RegisterWorld { get; init; } = () => { };

    /// <summary>
    /// The crew that drives the site's own staff.
    /// </summary>
    public ISiteCrew? Crew { get; init; }

    /// <summary>
    /// Throws when no upgrade has this id; Validate checks that first, so call it only on a
    /// validated site.
    /// </summary>
    public Based.Core.UpgradeDefinition Upgrade =>
        Base.Upgrades.First(u => u.Id == UpgradeId);

    /// <summary>
    /// Throws for an unknown id, unlike FollowUp, which answers null.
    /// </summary>
    public Based.Core.UpgradeDefinition UpgradeOf(string upgradeId) =>
        Base.Upgrades.First(u => u.Id == upgradeId);

    /// <summary>
    /// The build worth doing next: the main one while it stands, then the
    /// first follow-up still open; the last one once everything is in.
    /// </summary>
    public string ActiveUpgradeId(Func<string, UpgradeStage> stageOf)
    {
        // A done main build with no follow-ups keeps answering the main id, so callers never get
        // an empty or unknown id.
        if (stageOf(UpgradeId) != UpgradeStage.Complete || FollowUps.Count == 0) return UpgradeId;

        foreach (var f in FollowUps)
            if (stageOf(f.UpgradeId) != UpgradeStage.Complete) return f.UpgradeId;

        // With every follow-up complete, the last one is returned rather than null; a single
        // follow-up returns that one either way.
        return FollowUps[^1].UpgradeId;
    }

    /// <summary>
    /// Null when the id is not a follow-up, including the main build's own id.
    /// </summary>
    public SiteFollowUp? FollowUp(string upgradeId) =>
        FollowUps.FirstOrDefault(f => f.UpgradeId == upgradeId);

    /// <summary>
    /// Every site must be consistent, and different from every other one.
    /// </summary>
    public static void ValidateAll(IReadOnlyList<SiteDefinition> sites)
    {
        // Each site is checked on its own first, so a broken site fails with its own message
        // before any clash between sites is looked for.
        foreach (var site in sites) site.Validate();

        void Distinct(string what, Func<SiteDefinition, object?> key)
        {
            // GroupBy on a null key still groups, so two sites with no quest class clash here too;
            // only the first clashing group is reported.
            var clash = sites.GroupBy(key).FirstOrDefault(g => g.Count() > 1);
            if (clash != null)
                throw new InvalidOperationException(
                    string.Join(", ", clash.Select(s => s.Base.Id))
                    + " share the " + what + " " + clash.Key + ".");
        }

        Distinct("base id", s => s.Base.Id);
        Distinct("property", s => s.Base.PropertyId);
        Distinct("folder item", s => s.FolderItemId);
        Distinct("board surface", s => s.BoardSurfaceId);
        Distinct("vendor conversation", s => s.VendorContainerId);
        Distinct("quest class", s => s.QuestType);
    }

    public void Validate()
    {
        // Upgrade and UpgradeOf rely on this lookup succeeding.
        if (!Base.Upgrades.Any(u => u.Id == UpgradeId))
            throw new InvalidOperationException(Base.Id + " has no upgrade " + UpgradeId);
        if (string.IsNullOrWhiteSpace(FolderItemId)
            || string.IsNullOrWhiteSpace(BoardSurfaceId)
            || QuestType is null)
            throw new InvalidOperationException(
                Base.Id + " needs a folder item, a board surface and a quest class.");
        // Both texts are shown to the player, so blank or whitespace-only values are refused.
        if (string.IsNullOrWhiteSpace(BuyFirst) || string.IsNullOrWhiteSpace(OrderEntry))
            throw new InvalidOperationException(
                Base.Id + " needs the texts BuyFirst and OrderEntry.");

        foreach (var followUp in FollowUps)
        {
            var upgrade = Base.Upgrades.FirstOrDefault(u => u.Id == followUp.UpgradeId);
            if (upgrade is null)
                throw new InvalidOperationException(
                    Base.Id + " has no follow-up upgrade " + followUp.UpgradeId);
            // A follow-up is a single finished build; phases would need titles and a quest to run
            // them.
            if (upgrade.Phases.Count > 0)
                throw new InvalidOperationException(followUp.UpgradeId + ": follow-ups have no phases.");
            // The main build must be a prerequisite, so a follow-up can only be ordered after the
            // site is done.
            if (!upgrade.Prerequisites.Contains(UpgradeId))
                throw new InvalidOperationException(
                    followUp.UpgradeId + " must need " + UpgradeId + ".");
        }

        // Checks every upgrade of the base, follow-ups included, not only the main one.
        foreach (var upgrade in Base.Upgrades)
        {
            // Every effect an upgrade grants is a world state.
            foreach (var effect in upgrade.Effects)
                if (effect.Kind != "world-state")
                    throw new InvalidOperationException(
                        upgrade.Id + " uses the unknown effect kind " + effect.Kind);

            // A phase without its own title shows its raw id on the quest line.
            foreach (var phase in upgrade.Phases)
                if (!PhaseTitles.ContainsKey(phase.Id))
                    throw new InvalidOperationException(
                        upgrade.Id + " has no title for phase " + phase.Id);
        }
    }
}
