/*
 * Exercises UpgradeEngine's payment rules directly, without a running game. A purchase is begun
 * and held as pending, then acknowledged, declined, refunded, cancelled or released, and the
 * upgrade's stage is read back after each step. Each test builds its own engine from the Ming
 * definition, with an authority whose CanMutate is true, so the tests share no state.
 */
using Based.Content.Ming;
using Based.Core;
using Xunit;

namespace Based.Tests;

/// <summary>The engine's payment rules that the purchases rest on.</summary>
public class EngineTests
{
    /// <summary>
    /// The engine takes this as its authority; CanMutate returning true lets the test act as the
    /// side allowed to change state.
    /// </summary>
    private sealed class Host : IAuthority { public bool CanMutate => true; }

    private const string Base = MingDefinition.BaseId;
    private const string Wing = MingDefinition.UpgradeId;

    private static UpgradeEngine Engine() => new(new[] { MingDefinition.Create() }, new Host());

    /// <summary>
    /// Builds a rights purchase of the wing on the Ming base. The payer defaults to p1, so a
    /// purchase by anyone else must name its payer, as c2 and c4 do.
    /// </summary>
    private static PurchaseCommand Rights(string id, string payer = "p1") => new(id, Base, Wing, PurchaseKind.Rights, payer);

    [Fact]
    public void APendingPaymentHoldsTheUpgradeAndADeclineOrAWrongAmountDoesNotApplyIt()
    {
        var engine = Engine();
        var first = engine.BeginPurchase(Rights("c1"));
        Assert.Equal(PurchaseStatus.PaymentPending, first.Status);
        Assert.Equal(MingDefinition.RightsPrice, first.Payment.Amount);
        // While c1 is pending, a second purchase of the same upgrade by another payer is turned
        // away with purchase-pending.
        Assert.Equal("purchase-pending", engine.BeginPurchase(Rights("c2", "p2")).Reason);

        Assert.Equal("payment-declined", engine.AcknowledgePayment("c1", new PaymentAcknowledgement(false, "", "p1", 0)).Reason);
        Assert.Empty(engine.PendingPurchases());

        engine.BeginPurchase(Rights("c3"));
        // The payment is accepted but its amount is 1, not the rights price, so it ends as
        // RefundRequired rather than Applied and the stage stays RightsMissing.
        var wrong = engine.AcknowledgePayment("c3", new PaymentAcknowledgement(true, "r3", "p1", 1));
        Assert.Equal(PurchaseStatus.RefundRequired, wrong.Status);
        Assert.Equal("amount-mismatch", wrong.Reason);
        Assert.Equal(UpgradeStage.RightsMissing, engine.GetUpgrade(Base, Wing).Stage);
        // A refund must quote the receipt of the payment (r3). Once it does, the purchase is
        // dropped and FindPurchase returns null.
        Assert.Equal("receipt-mismatch", engine.AcknowledgeRefund("c3", "other").Reason);
        Assert.Equal("refunded", engine.AcknowledgeRefund("c3", "r3").Reason);
        Assert.Null(engine.FindPurchase("c3"));
    }

    [Fact]
    public void ACancelledReservationIsRefundedWhenPaidAndReleasedWhenNot()
    {
        var engine = Engine();
        engine.BeginPurchase(Rights("c1"));
        // Cancelling while pending does not stop the payment from arriving. The later
        // acknowledgement, at the full rights price, becomes a refund owed and the stage is
        // unchanged.
        engine.CancelPurchase("c1");
        var paid = engine.AcknowledgePayment("c1", new PaymentAcknowledgement(true, "r1", "p1", MingDefinition.RightsPrice));
        Assert.Equal(PurchaseStatus.RefundRequired, paid.Status);
        Assert.Equal("cancelled-after-payment", paid.Reason);
        Assert.Equal(UpgradeStage.RightsMissing, engine.GetUpgrade(Base, Wing).Stage);

        engine.BeginPurchase(Rights("c2", "p2"));
        // Releasing an unpaid purchase rejects it and removes it, which frees the upgrade for a
        // new purchase c4 that is then paid in full and applied.
        Assert.Equal(PurchaseStatus.Rejected, engine.ReleasePurchase("c2").Status);
        Assert.Null(engine.FindPurchase("c2"));
        var applied = engine.BeginPurchase(Rights("c4", "p2"));
        Assert.Equal(PurchaseStatus.Applied, engine.AcknowledgePayment("c4", new PaymentAcknowledgement(true, "r4", "p2", applied.Payment.Amount)).Status);
        Assert.Equal(UpgradeStage.RightsOwned, engine.GetUpgrade(Base, Wing).Stage);
    }
}
