/*
 * Defines the three-person sweatshop crew on top of the shared ConstructionCrew: ids, names, spawn
 * point, looks, spoken lines, and work and contact points per phase. One static MingCrew instance
 * backs the public static methods, so Initialize, Update, Tick and Cleanup all act on the same
 * crew state; MingSite's crew adapter calls through here. Workers are addressed by index in the
 * order of Ids and Names, 0 foreman, 1 carpenter, 2 fitter. The crew claims NPCs whose type
 * derives from MingWorkerNpc, and each worker subclass reports one of the three ids.
 */
using Based.Content.SiteCrews;
using Based.Core;
using Based.UI;
using Personnel;
using Personnel.Model;
using UnityEngine;

namespace Based.Content.Ming;

/// <summary>Three construction workers: foreman, carpenter, fitter.</summary>
public static class MingWorkers
{
    public const string ForemanId = "based_ming_foreman";
    public const string CarpenterId = "based_ming_carpenter";
    public const string FitterId = "based_ming_fitter";

    /// <summary>Public compatibility setting; the shared crew owns the safe timing.</summary>
    public static float HammerContactNormalizedTime
    {
        // Reads and writes the static value on ConstructionCrew, so a change here affects every
        // crew that reads it, not only this one.
        get => ConstructionCrew.HammerContact;
        set => ConstructionCrew.HammerContact = value;
    }
    public static int ActiveCount => Crew.ActiveCount;

    /// <summary>
    /// The single crew instance that all static members below forward to.
    /// </summary>
    private static readonly MingCrew Crew = new();
    public static void Initialize(System.Action<string>? info = null, System.Action<string>? warn = null) => Crew.Initialize(info, warn);
    public static void Update(UpgradeStage stage, string phase) => Crew.Update(stage, phase);
    public static void Tick() => Crew.Tick();
    public static void Cleanup() => Crew.Cleanup();

    private sealed class MingCrew : ConstructionCrew
    {
        protected override string Tag => "workers";
        protected override string BaseId => MingDefinition.BaseId;
        /// <summary>
        /// This order fixes which index is foreman, carpenter and fitter in every index switch
        /// below.
        /// </summary>
        protected override string[] Ids { get; } = { ForemanId, CarpenterId, FitterId };
        protected override string[] Names { get; } = { "Frank Mercer", "Joe Ellis", "Luis Moreno" };
        protected override Vector3 SpawnPosition => new(-63.949f, -0.25f, 140.19f);

        /// <summary>
        /// Only NPCs of the three worker types below count as this crew's members.
        /// </summary>
        protected override bool Owns(PersonnelNpc npc) => npc is MingWorkerNpc;

        protected override NpcAppearance CreateAppearance(int index)
        {
            // Index 2 and any higher index fall to the default arms, so they all get the fitter's
            // skin, height and shirt tint.
            var skin = index switch { 0 => new Color(0.72f, 0.53f, 0.4f, 1f), 1 => new Color(0.79f, 0.59f, 0.43f, 1f), _ => new Color(0.56f, 0.39f, 0.28f, 1f) };
            return new()
            {
                Gender = 0f,
                Height = index switch { 0 => 1.02f, 1 => 0.98f, _ => 1.04f },
                Weight = index == 0 ? 0.63f : 0.5f,
                SkinColor = skin,
                LeftEyeLidColor = skin,
                RightEyeLidColor = skin,
                HairPath = index == 0 ? "Avatar/Hair/Balding/Balding" : "Avatar/Hair/BuzzCut/BuzzCut",
                HairColor = index == 0 ? new Color(0.24f, 0.2f, 0.17f, 1f) : new Color(0.15f, 0.11f, 0.08f, 1f),
                EyebrowScale = 1.05f,
                EyebrowThickness = 1.1f,
                LeftEyeTop = 0.55f,
                RightEyeTop = 0.55f,
                LeftEyeBottom = 0.08f,
                RightEyeBottom = 0.08f,
                PupilDilation = 0.6f,
                FaceLayers =
                [
                    new() { Path = "Avatar/Layers/Face/Face_Neutral", Tint = Color.black },
                    new() { Path = "Avatar/Layers/Face/FacialHair_Stubble", Tint = Color.black },
                ],
                BodyLayers =
                [
                    new()
                    {
                        // Only the carpenter wears overalls; the other two get T-shirts in their
                        // own tints.
                        Path = index == 1 ? "Avatar/Layers/Top/Overalls" : "Avatar/Layers/Top/T-Shirt",
                        Tint = index switch { 0 => new Color(0.62f, 0.39f, 0.14f, 1f), 1 => new Color(0.21f, 0.3f, 0.44f, 1f), _ => new Color(0.51f, 0.23f, 0.17f, 1f) },
                    },
                    new() { Path = "Avatar/Layers/Bottom/Jeans", Tint = new Color(0.25f, 0.31f, 0.38f, 1f) },
                ],
                Accessories =
                [
                    new() { Path = "Avatar/Accessories/Feet/CombatBoots/CombatBoots", Tint = new Color(0.22f, 0.16f, 0.11f, 1f) },
                ],
            };
        }

        /// <summary>
        /// The foreman gives a line for each known phase and a fallback for any other phase; the
        /// other two share a roof line and a general line. Each string passes through Text.T.
        /// </summary>
        protected override string Line(int index, string phase) => index == 0
            ? Text.T(phase switch
            {
                "breakthrough" => "We're opening the wall today. Stay behind the barrier.",
                "frame" => "Floor's in. Walls go up today.",
                "roof" => "Roof and finishing today. You can move in tomorrow.",
                _ => "Talk to Mrs. Ming about the expansion.",
            })
            : Text.T(phase == "roof" ? "Just the last few fittings. Mind the tools." : "Keep the site clear, please.");

        /// <summary>
        /// Precedence groups this as (index 1 and not (breakthrough and secondary)) or (index 2 and
        /// not breakthrough). So the carpenter hammers everywhere except the secondary spot during
        /// breakthrough, the fitter hammers outside breakthrough, and the foreman never hammers.
        /// </summary>
        protected override bool WantsHammer(int index, bool secondary, string phase) =>
            index == 1 && !(phase == "breakthrough" && secondary) || index == 2 && phase != "breakthrough";
        protected override Vector3 WorkPoint(int index, bool secondary, string phase)
        {
            // Every work point shares this height, the same y as the spawn position; the phase
            // argument does not change any position here.
            var y = -0.25f;
            return index switch
            {
                0 => new(-57.5f, y, 143.2f),
                1 => secondary ? new(-56.4f, y, 143.45f) : new(-57.8f, y, 137.55f),
                _ => secondary ? new(-54.7f, y, 138.4f) : new(-54.7f, y, 140.1f),
            };
        }

        /// <summary>
        /// The carpenter's contact follows his work point: the primary spot at z 137.55 is below
        /// 140, so it maps to z 136.95, while the secondary spot at z 143.45 maps to z 144.05
        /// outside breakthrough and to z 142.05 during it. The fitter keeps the work point's z,
        /// moving to x -54.1 at height 0.9.
        /// </summary>
        protected override Vector3 ContactPoint(int index, bool secondary, string phase)
        {
            var work = WorkPoint(index, secondary, phase);
            return index switch
            {
                0 => secondary ? new(-58.85f, 0.1f, 144f) : new(-57.5f, 0.45f, 142.4f),
                1 when work.z < 140f => new(-57.8f, 0.45f, 136.95f),
                1 when phase != "breakthrough" => new(-56.4f, 0.45f, 144.05f),
                1 => new(-57.2f, 0.45f, 142.05f),
                _ => new(-54.1f, 0.9f, work.z),
            };
        }
    }
}

/// <summary>One outdoor worker.</summary>
public abstract class MingWorkerNpc : PersonnelNpc;

/// <summary>
/// Each concrete worker returns its matching id from MingWorkers, which links the NPC to that
/// worker's definition.
/// </summary>
public sealed class MingForeman : MingWorkerNpc { protected override string DefId => MingWorkers.ForemanId; }

public sealed class MingCarpenter : MingWorkerNpc { protected override string DefId => MingWorkers.CarpenterId; }

public sealed class MingFitter : MingWorkerNpc { protected override string DefId => MingWorkers.FitterId; }
