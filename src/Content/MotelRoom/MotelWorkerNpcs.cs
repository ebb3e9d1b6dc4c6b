/*
 * Defines the four crew NPC types. MotelCrew.Owns recognises them by their shared base class, and
 * each DefId string matches one entry of MotelCrew's IdList.
 */
using Personnel;

namespace Based.Content.MotelRoom;

// Four workers, one construction crew; each is his own NPC definition,
// identified by its DefId.
public abstract class MotelWorkerNpc : PersonnelNpc
{
    protected MotelWorkerNpc()
    {
    }
}

public sealed class MotelForeman : MotelWorkerNpc
{
    /// <summary>
    /// Must equal IdList[0] in MotelCrew; the other three subclasses pair with their entries by
    /// index in the same way.
    /// </summary>
    protected override string DefId
    {
        get { return "based_motel_foreman"; }
    }

    public MotelForeman()
    {
    }
}

public sealed class MotelCarpenter : MotelWorkerNpc
{
    protected override string DefId
    {
        get { return "based_motel_carpenter"; }
    }

    public MotelCarpenter()
    {
    }
}

public sealed class MotelLumberjackA : MotelWorkerNpc
{
    protected override string DefId
    {
        get { return "based_motel_lumberjack_a"; }
    }

    public MotelLumberjackA()
    {
    }
}

public sealed class MotelLumberjackB : MotelWorkerNpc
{
    protected override string DefId
    {
        get { return "based_motel_lumberjack_b"; }
    }

    public MotelLumberjackB()
    {
    }
}
