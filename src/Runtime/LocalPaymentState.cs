/*
 * States a local payment can take, from request through debit, refund or decline.
 */
namespace Based.Runtime;

public enum LocalPaymentState
{
    Requested,
    DebitStarted,
    Debited,
    RefundStarted,
    Refunded,
    Settled,
    Declined,
    ReconcileRequired,
    PaymentDeclined,
}
