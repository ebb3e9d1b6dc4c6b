using System.Text.Json;
using System.Text.Json.Serialization;

namespace Based.Core;

/// <summary>A purchase names its command, base, upgrade, kind and payer.</summary>
public sealed record PurchaseCommand(string CommandId, string BaseId, string UpgradeId, PurchaseKind Kind, string PayerId);
/// <summary>A payment asked of a payer for one command.</summary>
public sealed record PaymentRequest(string CommandId, string PayerId, int Amount);
/// <summary>The outcome of a payment, with its receipt, payer and amount.</summary>
public sealed record PaymentAcknowledgement(bool Succeeded, string ReceiptId, string PayerId, int Amount);
