/*
 * Declares two plain data holders used around payments: a packet carrying an operation name
 * together with an optional command, acknowledgement or result, and a journal entry recording one
 * session's command, state, amount, balances and refund totals before and after, receipt and
 * detail.
 */
using System;
using MelonLoader;
using Based.Content;
using Based.Core;
using Based.Runtime;
using Based.UI;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Based.Runtime
{
    public sealed class PaymentPacket
    {
        public string Op { get; set; } = "";
        public PurchaseCommand Command { get; set; }
        public string SessionId { get; set; } = "";
        public string ReceiptId { get; set; } = "";
        public PaymentAcknowledgement Acknowledgement { get; set; }
        public PurchaseResult Result { get; set; }
    }

    public sealed class PaymentJournalEntry
    {
        public string SessionId { get; set; } = "";
        public PurchaseCommand Command { get; set; }
        public LocalPaymentState State { get; set; }
        public int Amount { get; set; }
        public float Before { get; set; }
        public float After { get; set; }
        public float RefundBefore { get; set; }
        public float RefundAfter { get; set; }
        public string ReceiptId { get; set; } = "";
        public string Detail { get; set; } = "";
        public bool AttentionCleared { get; set; }
        /// <summary>
        /// Set once, to the UTC time the entry object is constructed. String properties start empty
        /// rather than null.
        /// </summary>
        public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    }
}
