namespace Based.Core;

/// <summary>A request to buy one base or one upgrade.</summary>
public sealed record PurchaseCommand(string CommandId, string BaseId, string UpgradeId, PurchaseKind Kind, string PayerId);
