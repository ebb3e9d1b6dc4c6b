using System.Text.Json;
using System.Text.Json.Serialization;

namespace Based.Core;

/// <summary>A purchase names its command, base, upgrade, kind and payer.</summary>
public sealed record PurchaseCommand(string CommandId, string BaseId, string UpgradeId, PurchaseKind Kind, string PayerId);
/// <summary>A payment asked of a payer for one command.</summary>
public sealed record PaymentRequest(string CommandId, string PayerId, int Amount);
/// <summary>The outcome of a payment, with its receipt, payer and amount.</summary>
public sealed record PaymentAcknowledgement(bool Succeeded, string ReceiptId, string PayerId, int Amount);
/// <summary>The outcome of a purchase step: its status, reason, the state revision and the payment it concerns.</summary>
public sealed record PurchaseResult(PurchaseStatus Status, string Reason, long Revision, PaymentRequest? Payment = null, string ReceiptId = "");
/// <summary>The outcome of a sleep, rain, tip or story change.</summary>
public sealed record TransitionResult(bool Applied, string Reason, long Revision);
/// <summary>The outcome of an undo, with the refund owed and to whom.</summary>
public sealed record UndoResult(bool Applied, string Reason, long Revision, int Refund, string PayerId);

/// <summary>One purchase command and its latest result.</summary>
public sealed class PurchaseRecord
{
    public PurchaseCommand Command { get; set; }
    public PurchaseResult Result { get; set; }
    public PurchaseRecord Copy() => new() { Command = Command, Result = Result };
}

/// <summary>The progress of one upgrade of one base.</summary>
public sealed class UpgradeState
{
    public string BaseId { get; set; } = "";
    public string UpgradeId { get; set; } = "";
    public UpgradeStage Stage { get; set; }
    public int RightsPaid { get; set; }
    public int ConstructionPaid { get; set; }
    public int CompletedCycles { get; set; }
    public long LastSleepCycle { get; set; } = -1;
    public bool RainDelayed { get; set; }
    public long RainDelayedCycle { get; set; }
    public int Tips { get; set; }
    public bool Discovered { get; set; }
    public long NoticeCycle { get; set; } = -1;
    public int StoryStep { get; set; }
    public List<string> SeenBy { get; set; } = new();
    public bool WasRainedOut() => RainDelayed;
    public UpgradeState Copy() { var copy = (UpgradeState)MemberwiseClone(); copy.SeenBy = new List<string>(SeenBy ?? new List<string>()); return copy; }
}

/// <summary>Everything the engine keeps: upgrades, purchases and the processed sleep cycle.</summary>
public sealed class BasedState
{
    public int SchemaVersion { get; set; } = 1;
    public long Revision { get; set; }
    public long LastSleepCycle { get; set; } = -1;
    public List<UpgradeState> Upgrades { get; set; } = new();
    public List<PurchaseRecord> Purchases { get; set; } = new();
    public List<string> TipIds { get; set; } = new();
}
