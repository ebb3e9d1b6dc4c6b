using Personnel;

namespace Based.Content.Ming;

// ─── Shared base ─────────────────────────────────────────────────────────────

/// <summary>Shared base for all Ming worker NPCs.</summary>
public abstract class MingWorkerNpc : PersonnelNpc
{
}

// ─── Foreman ─────────────────────────────────────────────────────────────────

/// <summary>
/// Ming Foreman worker NPC.
/// </summary>
public sealed class MingForeman : MingWorkerNpc
{
    /// <summary>
    /// Each worker type needs its own DefId; two classes sharing a key would resolve to the same
    /// definition and spawn with the same look.
    /// </summary>
    protected override string DefId => "based_ming_foreman";
}

// ─── Carpenter ───────────────────────────────────────────────────────────────

/// <summary>
/// Ming Carpenter worker NPC.
/// </summary>
public sealed class MingCarpenter : MingWorkerNpc
{
    /// <summary>
    /// Keep the "based_" prefix so keys stay distinct from other definition keys.
    /// </summary>
    protected override string DefId => "based_ming_carpenter";
}

// ─── Fitter ──────────────────────────────────────────────────────────────────

/// <summary>
/// Ming Fitter worker NPC.
/// </summary>
public sealed class MingFitter : MingWorkerNpc
{
    protected override string DefId => "based_ming_fitter";
}
