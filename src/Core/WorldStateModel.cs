/*
 * States for an upgrade's progress and its purchases, plus an interface that says whether state
 * may be changed.
 */
namespace Based.Core;

public enum UpgradeStage
{
    RightsMissing,
    Locked = RightsMissing,
    Discovered = RightsMissing,
    Free = RightsMissing,
    None = RightsMissing,
    RightsOwned,
    Constructing,
    Complete,
}

public enum PurchaseStatus
{
    PaymentPending,
    Authorized = PaymentPending,
    Applied,
    Rejected,
    RefundRequired,
}

public enum PurchaseKind
{
    Rights,
    Construction,
}

public interface IAuthority
{
    bool CanMutate { get; }
}
