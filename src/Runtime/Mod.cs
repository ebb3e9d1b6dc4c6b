/*
 * Two plain data holders for payments, with no logic of their own. A journal entry records one
 * purchase command for a session and receipt: its local state, amount, before and after values,
 * refund before and after values, a detail text and whether attention was cleared. A packet
 * carries an operation name with a command, acknowledgement and result.
 */
using Based.Core;
using System;

namespace Based.Runtime
{
    public sealed class PaymentJournalEntry
    {
        public string SessionId { get; set; } = "";
        public string ReceiptId { get; set; } = "";
        public PurchaseCommand Command { get; set; }
        public LocalPaymentState State { get; set; }
        public int Amount { get; set; }
        public float Before { get; set; }
        public float After { get; set; }
        public float RefundBefore { get; set; }
        public float RefundAfter { get; set; }
        public string Detail { get; set; } = "";
        public bool AttentionCleared { get; set; }
        /// <summary>
        /// Set in UTC when the entry is constructed unless the caller overwrites it.
        /// </summary>
        public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    }

    public sealed class PaymentPacket
    {
        public string Op { get; set; } = "";
        public string SessionId { get; set; } = "";
        public string ReceiptId { get; set; } = "";
        public PurchaseCommand Command { get; set; }
        public PaymentAcknowledgement Acknowledgement { get; set; }
        public PurchaseResult Result { get; set; }
    }
}
