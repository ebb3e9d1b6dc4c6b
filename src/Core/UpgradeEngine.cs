/*
 * Holds the state of every base upgrade and every purchase record behind one lock, and changes it
 * only through checked transitions that return a reason string instead of throwing. A purchase is
 * reserved by BeginPurchase as PaymentPending with a PaymentRequest. AcknowledgePayment then
 * either applies it to the upgrade or turns it into a RefundRequired record. CancelPurchase,
 * ReleasePurchase and AcknowledgeRefund end or remove such records. AdvanceSleep moves
 * construction forward, and rain delays, tips, discovery, notices, story steps and seen marks act
 * on the same upgrade records. RestoreState validates a copied save and adapts it to the current
 * definitions before swapping it in.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Based.Core;

/// <summary>
/// Two counters are kept apart: the state's Revision moves on upgrade and sleep changes and is
/// saved with the state, while the purchase version moves whenever the purchase records change and
/// is not saved.
/// </summary>
public sealed class UpgradeEngine
{
    /// <summary>
    /// Guards _state and _purchaseVersion; the private helpers such as FindState, Exists and
    /// RevealReady take no lock and rely on their callers holding this one.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Only CanMutate is consulted, and only by the methods that change state; the read methods,
    /// RestoreState and Reset skip the check.
    /// </summary>
    private readonly IAuthority _authority;
    /// <summary>
    /// Keyed by base id; FindDefinition indexes it directly, so an unknown base id there throws
    /// instead of returning a reason.
    /// </summary>
    private readonly Dictionary<string, BaseDefinition> _definitions;
    /// <summary>
    /// Replaced whole by Reset and RestoreState; readers get Copy results or rebuilt lists, never
    /// this object itself.
    /// </summary>
    private BasedState _state = new();
    /// <summary>
    /// Also moves on changes that leave Revision alone, such as a new reservation, a cancellation
    /// request or a released payment, and on every RestoreState.
    /// </summary>
    private long _purchaseVersion;
    /// <summary>
    /// Upper bound for a single tip in AddTip; the running total is separately capped at
    /// int.MaxValue.
    /// </summary>
    private const int MaxTip = 1_000_000;
    /// <summary>
    /// Only this many tip ids are kept, oldest first out, so an id that has left the list is no
    /// longer recognised as a duplicate.
    /// </summary>
    private const int MaxTipIds = 64;
    /// <summary>
    /// Same trimming as the tip ids, applied to each upgrade's own SeenBy list.
    /// </summary>
    private const int MaxSeenBy = 64;

    // Raised once for each adjustment made while restoring an older state.
    public event Action<string>? MigrationWarning;

    /// <summary>
    /// A null authority throws at once; the definitions pass through DefinitionRegistry.Create, and
    /// Reset then seeds one fresh UpgradeState for each upgrade of each base.
    /// </summary>
    public UpgradeEngine(IEnumerable<BaseDefinition> definitions, IAuthority authority)
    {
        _authority = authority ?? throw new ArgumentNullException(nameof(authority));
        _definitions = DefinitionRegistry.Create(definitions);
        Reset();
    }

    /// <summary>
    /// Read without the lock because _definitions is only assigned in the constructor; each call
    /// builds a new array in the dictionary's enumeration order.
    /// </summary>
    public IReadOnlyList<BaseDefinition> Definitions
    {
        get
        {
            return Array.AsReadOnly(_definitions.Values.ToArray());
        }
    }

    public long Revision
    {
        get
        {
            lock (_gate)
            {
                return _state.Revision;
            }
        }
    }

    public long PurchaseVersion
    {
        get
        {
            lock (_gate)
            {
                return _purchaseVersion;
            }
        }
    }

    /// <summary>
    /// Throws KeyNotFoundException for an unknown base and upgrade pair; the caller receives the
    /// record's Copy result rather than the live object held in the state.
    /// </summary>
    public UpgradeState GetUpgrade(string baseId, string upgradeId)
    {
        lock (_gate)
        {
            return FindState(baseId, upgradeId).Copy();
        }
    }

    /// <summary>
    /// Picks the last phase, in list order, whose AfterSleepCycles is at most CompletedCycles. For
    /// example, with phases at 0, 2 and 4 and 3 completed cycles it returns the phase at 2. The
    /// result is null when the upgrade is not constructing or no phase has been reached yet.
    /// </summary>
    public string? CurrentPhase(string baseId, string upgradeId)
    {
        lock (_gate)
        {
            var state = FindState(baseId, upgradeId);
            if (state.Stage != UpgradeStage.Constructing) return null;
            var definition = FindDefinition(baseId, upgradeId);
            return definition.Phases
                .LastOrDefault(phase => phase.AfterSleepCycles <= state.CompletedCycles)?.Id;
        }
    }

    /// <summary>
    /// Lists the effects of each Complete upgrade at the base, in state order and then effect
    /// order, and returns an empty array when none is complete. An unknown base throws rather than
    /// yielding an empty list.
    /// </summary>
    public IReadOnlyList<AppliedEffect> CompletedEffects(string baseId)
    {
        lock (_gate)
        {
            if (!_definitions.ContainsKey(baseId))
            {
                throw new KeyNotFoundException("Unknown base: " + baseId);
            }

            return _state.Upgrades
                .Where(state => state.BaseId == baseId && state.Stage == UpgradeStage.Complete)
                .SelectMany(state =>
                {
                    var definition = FindDefinition(state.BaseId, state.UpgradeId);
                    return definition.Effects.Select(
                        effect => new AppliedEffect(state.BaseId, state.UpgradeId, effect));
                })
                .ToArray();
        }
    }

    /// <summary>
    /// The checks run in this order: authority, required ids, replay of a known command id,
    /// replacement of the same payer's pending reservation, purchase rules, and only then pricing.
    /// Nothing in the upgrade state changes here, so Revision stays as it is and only the purchase
    /// version moves.
    /// </summary>
    public PurchaseResult BeginPurchase(PurchaseCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);

        lock (_gate)
        {
            if (!_authority.CanMutate) return Reject("host-required");
            if (string.IsNullOrWhiteSpace(command.CommandId)
                || string.IsNullOrWhiteSpace(command.PayerId))
            {
                return Reject("invalid-command");
            }

            // The lookup covers every stored record. Declined, released and refunded records are
            // removed from the list, so their command ids can be used again.
            var existing = _state.Purchases.Find(p => p.Command.CommandId == command.CommandId);
            if (existing is not null)
            {
                // A retry whose command compares equal with == gets the stored result back
                // unchanged, so a repeated request never reserves twice.
                return existing.Command == command ? existing.Result : Reject("command-id-conflict");
            }

            // A new request replaces the same payer's pending reservation of the same upgrade.
            if (_state.Purchases.RemoveAll(p =>
                    p.Result.Status == PurchaseStatus.PaymentPending
                    && p.Command.PayerId == command.PayerId
                    && p.Command.BaseId == command.BaseId
                    && p.Command.UpgradeId == command.UpgradeId) > 0)
            {
                // The old reservation is gone even if the checks below reject the new request, so
                // a rejected replacement leaves the payer with no reservation at all.
                _purchaseVersion++;
            }

            // With checkReservation set, any other payer's pending reservation of this upgrade
            // blocks the request, and so does any pending construction at the same base when this
            // is a construction.
            var rejection = CanPurchase(command, checkReservation: true);
            if (rejection is not null) return Reject(rejection);

            var definition = FindDefinition(command.BaseId, command.UpgradeId);
            // Rights pay RightsPrice; construction pays ConstructionPrice, including an upgrade
            // with free rights that goes straight from Locked to construction.
            var amount = command.Kind == PurchaseKind.Rights
                ? definition.RightsPrice
                : definition.ConstructionPrice;
            // Records the current Revision and the amount to charge; the PaymentRequest reuses the
            // command id so the acknowledgement can find this record.
            var result = new PurchaseResult(
                PurchaseStatus.PaymentPending,
                "payment-required",
                _state.Revision,
                new PaymentRequest(command.CommandId, command.PayerId, amount));
            _state.Purchases.Add(new PurchaseRecord { Command = command, Result = result });
            _purchaseVersion++;
            return result;
        }
    }

    /// <summary>
    /// Settles one reservation. An unknown id goes to AcknowledgeWithoutRecord, and a record that
    /// is already settled returns its stored result. A failed payment removes the record. A success
    /// is either applied or turned into a RefundRequired record.
    /// </summary>
    public PurchaseResult AcknowledgePayment(string commandId, PaymentAcknowledgement acknowledgement)
    {
        ArgumentNullException.ThrowIfNull(acknowledgement);

        lock (_gate)
        {
            if (!_authority.CanMutate) return Reject("host-required");

            var record = _state.Purchases.Find(p => p.Command.CommandId == commandId);
            if (record is null)
            {
                return AcknowledgeWithoutRecord(commandId, acknowledgement);
            }

            // Repeated acknowledgements of a settled purchase return the same result even when
            // their details differ.
            if (record.Result.Status != PurchaseStatus.PaymentPending)
            {
                return record.Result;
            }

            // Pending records always carry a request: BeginPurchase sets it, CancelPurchase keeps
            // it through with, and ValidateState rejects restored pending records that lack it.
            var request = record.Result.Payment!;
            // A decline after a cancellation request reports cancelled-before-payment, and any
            // other decline reports payment-declined; in both cases the reservation ends.
            if (!acknowledgement.Succeeded)
            {
                var rejection = Reject(record.Result.Reason == "cancellation-requested"
                    ? "cancelled-before-payment"
                    : "payment-declined");
                _state.Purchases.Remove(record);
                _purchaseVersion++;
                return rejection;
            }

            // These rejections leave the record pending, so a corrected acknowledgement for the
            // same command can still settle it.
            if (string.IsNullOrWhiteSpace(acknowledgement.ReceiptId))
            {
                return Reject("receipt-required");
            }
            if (acknowledgement.Amount < 0 || string.IsNullOrWhiteSpace(acknowledgement.PayerId))
            {
                return Reject("invalid-payment-acknowledgement");
            }
            // Receipts must be unique among the stored records; a receipt held by a RefundRequired
            // record stays blocked until AcknowledgeRefund removes that record.
            if (_state.Purchases.Any(p => !ReferenceEquals(p, record)
                && p.Result.ReceiptId == acknowledgement.ReceiptId))
            {
                return Reject("receipt-already-used");
            }

            // The first matching case wins: a cancellation, then a payer mismatch, then an amount
            // mismatch, then any purchase rule that now fails. For example, a cancelled
            // reservation paid in full yields cancelled-after-payment. The reservation check is
            // skipped because this record would otherwise block itself.
            var resultReason = record.Result.Reason == "cancellation-requested"
                ? "cancelled-after-payment"
                : acknowledgement.PayerId != request.PayerId
                    ? "payer-mismatch"
                    : acknowledgement.Amount != request.Amount
                        ? "amount-mismatch"
                        : CanPurchase(record.Command, checkReservation: false);
            if (resultReason is not null)
            {
                // The refund record stores the payer and amount that were actually acknowledged,
                // not the requested ones, together with the receipt that AcknowledgeRefund must
                // later match.
                record.Result = new PurchaseResult(
                    PurchaseStatus.RefundRequired,
                    resultReason,
                    _state.Revision,
                    new PaymentRequest(
                        commandId,
                        acknowledgement.PayerId,
                        acknowledgement.Amount),
                    acknowledgement.ReceiptId);
                _purchaseVersion++;
                return record.Result;
            }

            var state = FindState(record.Command.BaseId, record.Command.UpgradeId);
            // A permit is finished by buying its rights alone, so it skips RightsOwned and
            // construction; any other upgrade waits for a construction purchase.
            if (record.Command.Kind == PurchaseKind.Rights)
            {
                state.RightsPaid = request.Amount;
                state.Stage = FindDefinition(record.Command.BaseId, record.Command.UpgradeId).IsPermit
                    ? UpgradeStage.Complete
                    : UpgradeStage.RightsOwned;
            }
            else
            {
                // Construction starts from the engine's last slept cycle and clears any old rain
                // delay; CompletedCycles is left as it is and counts up in AdvanceSleep.
                state.ConstructionPaid = request.Amount;
                state.Stage = UpgradeStage.Constructing;
                state.LastSleepCycle = _state.LastSleepCycle;
                state.RainDelayed = false;
                state.RainDelayedCycle = 0;
            }
            // Revision is raised before the result is built, so the Applied result carries the
            // revision that includes this change.
            _state.Revision++;
            _purchaseVersion++;
            record.Result = new PurchaseResult(
                PurchaseStatus.Applied,
                "applied",
                _state.Revision,
                request,
                acknowledgement.ReceiptId);
            return record.Result;
        }
    }

    /// <summary>
    /// Only flags the pending record; it stays PaymentPending, so a payment already under way can
    /// still be acknowledged and then ends as cancelled-before-payment or cancelled-after-payment.
    /// Settled records are returned unchanged.
    /// </summary>
    public PurchaseResult CancelPurchase(string commandId)
    {
        lock (_gate)
        {
            if (!_authority.CanMutate) return Reject("host-required");

            var record = _state.Purchases.Find(p => p.Command.CommandId == commandId);
            if (record is null) return Reject("unknown-command");
            if (record.Result.Status != PurchaseStatus.PaymentPending) return record.Result;
            // The with copy keeps the status, revision and payment request, and changes only the
            // reason that AcknowledgePayment inspects.
            record.Result = record.Result with { Reason = "cancellation-requested" };
            _purchaseVersion++;
            return record.Result;
        }
    }

    // Releases a reservation that was never charged or whose charge was refused.
    public PurchaseResult ReleasePurchase(string commandId)
    {
        lock (_gate)
        {
            if (!_authority.CanMutate) return Reject("host-required");

            var record = _state.Purchases.Find(p => p.Command.CommandId == commandId);
            if (record is null) return Reject("unknown-command");
            if (record.Result.Status != PurchaseStatus.PaymentPending) return record.Result;

            // Once the record is removed, a later successful acknowledgement for this id reaches
            // AcknowledgeWithoutRecord and comes back as RefundRequired.
            _state.Purchases.Remove(record);
            _purchaseVersion++;
            return Reject("payment-released");
        }
    }

    /// <summary>
    /// Null for an unknown id; otherwise a Copy of the stored record, whatever its status.
    /// </summary>
    public PurchaseRecord? FindPurchase(string commandId)
    {
        lock (_gate)
        {
            return _state.Purchases.Find(p => p.Command.CommandId == commandId)?.Copy();
        }
    }

    /// <summary>
    /// Includes reservations flagged by CancelPurchase, since they keep the PaymentPending status.
    /// </summary>
    public IReadOnlyList<PurchaseRecord> PendingPurchases()
    {
        lock (_gate)
        {
            return _state.Purchases
                .Where(p => p.Result.Status == PurchaseStatus.PaymentPending)
                .Select(p => p.Copy())
                .ToArray();
        }
    }

    // Used when a payment succeeded but the product state could not be applied.
    // A receipt stays attached to its refund requirement until it is returned.
    public PurchaseResult AcknowledgeRefund(string commandId, string receiptId)
    {
        lock (_gate)
        {
            if (!_authority.CanMutate) return Reject("host-required");

            var record = _state.Purchases.Find(p => p.Command.CommandId == commandId);
            // An unknown id also reports refunded, so repeating the call after the record is gone
            // gives the same answer.
            if (record is null) return Reject("refunded");
            if (record.Result.Status != PurchaseStatus.RefundRequired) return record.Result;
            // The receipt must be the one stored when the refund became required; any other
            // receipt leaves the record in place.
            if (record.Result.ReceiptId != receiptId) return Reject("receipt-mismatch");

            _state.Purchases.Remove(record);
            _purchaseVersion++;
            // The returned value keeps the payment and receipt for the caller's reference, but the
            // record itself is no longer stored.
            return record.Result with { Status = PurchaseStatus.Rejected, Reason = "refunded" };
        }
    }

    /// <summary>
    /// Cycles must rise strictly: the cycle has to be at least zero and greater than the last
    /// processed one, so the same night cannot be counted twice.
    /// </summary>
    public TransitionResult AdvanceSleep(
        long cycle,
        IReadOnlyCollection<string>? heldBases = null)
    {
        lock (_gate)
        {
            if (!_authority.CanMutate) return new TransitionResult(false, "host-required", _state.Revision);
            if (cycle < 0) return new TransitionResult(false, "invalid-cycle", _state.Revision);
            if (cycle <= _state.LastSleepCycle) return new TransitionResult(false, "cycle-already-processed", _state.Revision);

            // The engine cycle and Revision move even when nothing is under construction.
            _state.LastSleepCycle = cycle;
            foreach (var state in _state.Upgrades.Where(s => s.Stage == UpgradeStage.Constructing))
            {
                // Every constructing upgrade is stamped, even when delayed or held. Once an
                // upgrade completes the stamp stops moving and keeps its completion cycle, which
                // RevealReady reads for prerequisites.
                state.LastSleepCycle = cycle;
                // A rain delay for this cycle skips its progress.
                if (state.RainDelayed && state.RainDelayedCycle == cycle) continue;
                // Construction at a held base makes no progress.
                if (heldBases is not null && heldBases.Contains(state.BaseId)) continue;
                // For example, with ConstructionCycles 3 and construction paid after sleep 10,
                // sleeps 11, 12 and 13 complete it, and a rain delay on 12 moves completion to 14.
                state.CompletedCycles++;
                var definition = FindDefinition(state.BaseId, state.UpgradeId);
                // The >= test means a definition with zero construction cycles completes on the
                // first sleep after payment.
                if (state.CompletedCycles >= definition.ConstructionCycles)
                {
                    state.Stage = UpgradeStage.Complete;
                    state.RainDelayed = false;
                    state.RainDelayedCycle = 0;
                }
            }
            _state.Revision++;
            return new TransitionResult(true, "sleep-processed", _state.Revision);
        }
    }

    // The current construction phase decides; before the first phase the
    // order-day setting applies.
    public bool IsOpenToRain(string baseId, string upgradeId)
    {
        lock (_gate)
        {
            var state = FindState(baseId, upgradeId);
            if (state.Stage != UpgradeStage.Constructing) return false;
            var definition = FindDefinition(baseId, upgradeId);
            return definition.Phases
                .LastOrDefault(phase => phase.AfterSleepCycles <= state.CompletedCycles)?.OpenToRain
                ?? definition.OpenToRainOnOrderDay;
        }
    }

    // A construction can be delayed by rain once, for a cycle not yet slept.
    public TransitionResult DelayForRain(string baseId, string upgradeId, long cycle)
    {
        lock (_gate)
        {
            if (!_authority.CanMutate)
                return new TransitionResult(false, "host-required", _state.Revision);
            if (cycle < 0) return new TransitionResult(false, "invalid-cycle", _state.Revision);
            if (cycle <= _state.LastSleepCycle)
                return new TransitionResult(false, "cycle-already-processed", _state.Revision);
            var state = FindState(baseId, upgradeId);
            if (state.Stage != UpgradeStage.Constructing)
                return new TransitionResult(false, "not-constructing", _state.Revision);
            if (state.RainDelayed) return new TransitionResult(false, "already-delayed", _state.Revision);
            // Called while _gate is already held; C# lock is reentrant on the same thread, so the
            // nested lock in IsOpenToRain does not block.
            if (!IsOpenToRain(baseId, upgradeId))
                return new TransitionResult(false, "not-open-to-rain", _state.Revision);
            state.RainDelayed = true;
            state.RainDelayedCycle = cycle;
            _state.Revision++;
            return new TransitionResult(true, "rain-delayed", _state.Revision);
        }
    }

    // Tips are counted once per id; the total saturates and only the most
    // recent ids are remembered.
    public TransitionResult AddTip(string tipId, string baseId, string upgradeId, int amount)
    {
        lock (_gate)
        {
            if (!_authority.CanMutate) return new TransitionResult(false, "host-required", _state.Revision);
            if (string.IsNullOrEmpty(tipId) || amount <= 0 || amount > MaxTip)
                return new TransitionResult(false, "invalid-amount", _state.Revision);
            if (_state.TipIds.Contains(tipId)) return new TransitionResult(false, "duplicate", _state.Revision);
            if (!_definitions.TryGetValue(baseId, out var definition)
                || !definition.Upgrades.Any(u => u.Id == upgradeId))
                return new TransitionResult(false, "unknown-upgrade", _state.Revision);
            var state = FindState(baseId, upgradeId);
            if (state.Stage != UpgradeStage.Constructing)
                return new TransitionResult(false, "not-constructing", _state.Revision);
            // Summed in long and capped. For example, Tips of int.MaxValue minus 5 plus a tip of
            // 10 stays at int.MaxValue instead of wrapping negative.
            state.Tips = (int)Math.Min(int.MaxValue, (long)state.Tips + amount);
            _state.TipIds.Add(tipId);
            const int keptTips = MaxTipIds;
            if (_state.TipIds.Count > keptTips)
            {
                // Removes from the front, which holds the oldest ids, leaving exactly 64 entries.
                _state.TipIds.RemoveRange(0, _state.TipIds.Count - keptTips);
            }
            _state.Revision++;
            return new TransitionResult(true, "tipped", _state.Revision);
        }
    }

    // Sets the tip total outright, without tip id bookkeeping.
    public TransitionResult SetTips(string baseId, string upgradeId, int total)
    {
        lock (_gate)
        {
            if (!_authority.CanMutate) return new TransitionResult(false, "host-required", _state.Revision);
            if (total < 0) return new TransitionResult(false, "invalid-amount", _state.Revision);
            FindState(baseId, upgradeId).Tips = total;
            _state.Revision++;
            return new TransitionResult(true, "tips-set", _state.Revision);
        }
    }

    // Reverts a completed construction when no later build depends on it and
    // no purchase is pending. Reports the construction payment and its payer
    // so the caller can refund it.
    public UndoResult Undo(string baseId, string upgradeId)
    {
        lock (_gate)
        {
            if (!_authority.CanMutate) return new UndoResult(false, "host-required", _state.Revision, 0, "");
            if (!_definitions.TryGetValue(baseId, out var baseDefinition)
                || !baseDefinition.Upgrades.Any(u => u.Id == upgradeId))
                return new UndoResult(false, "unknown-upgrade", _state.Revision, 0, "");
            var definition = FindDefinition(baseId, upgradeId);
            if (definition.IsPermit)
                return new UndoResult(false, "permit-has-no-construction", _state.Revision, 0, "");
            var state = FindState(baseId, upgradeId);
            if (state.Stage != UpgradeStage.Complete)
                return new UndoResult(false, "not-complete", _state.Revision, 0, "");
            // Any upgrade at the same base that names this one as a prerequisite and has left
            // Locked blocks the undo, even if it only owns rights.
            if (baseDefinition.Upgrades.Any(u =>
                    u.Prerequisites.Contains(upgradeId)
                    && FindState(baseId, u.Id).Stage != UpgradeStage.Locked))
            {
                return new UndoResult(false, "needed-by-later-build", _state.Revision, 0, "");
            }
            if (_state.Purchases.Any(p =>
                    p.Result.Status == PurchaseStatus.PaymentPending
                    && p.Command.BaseId == baseId
                    && p.Command.UpgradeId == upgradeId))
            {
                return new UndoResult(false, "purchase-pending", _state.Revision, 0, "");
            }

            var refund = state.ConstructionPaid;
            // The payer comes from the most recent Applied construction record for this upgrade
            // and is empty when there is none, for example after a restore from a snapshot without
            // purchases.
            var buyer = _state.Purchases.LastOrDefault(p =>
                p.Result.Status == PurchaseStatus.Applied
                && p.Command.BaseId == baseId
                && p.Command.UpgradeId == upgradeId
                && p.Command.Kind == PurchaseKind.Construction)?.Command.PayerId ?? "";
            // Paid rights survive the undo and RightsPaid is kept; free rights drop back to
            // Locked, from which CanPurchase again allows construction. Discovery, story and seen
            // marks are left as they are.
            state.Stage = definition.RightsPrice > 0 ? UpgradeStage.RightsOwned : UpgradeStage.Locked;
            state.CompletedCycles = 0;
            state.ConstructionPaid = 0;
            state.Tips = 0;
            state.RainDelayed = false;
            state.RainDelayedCycle = 0;
            _state.Revision++;
            return new UndoResult(true, "undone", _state.Revision, refund, buyer);
        }
    }

    // Whether a hidden upgrade may be discovered now.
    public bool IsRevealReady(string baseId, string upgradeId)
    {
        lock (_gate)
        {
            return RevealReady(baseId, upgradeId);
        }
    }

    // Marks a hidden upgrade as discovered once it is ready to be revealed.
    public TransitionResult Discover(string baseId, string upgradeId)
    {
        lock (_gate)
        {
            if (!_authority.CanMutate) return new TransitionResult(false, "host-required", _state.Revision);
            if (!Exists(baseId, upgradeId)) return new TransitionResult(false, "unknown-upgrade", _state.Revision);
            var definition = FindDefinition(baseId, upgradeId);
            var state = FindState(baseId, upgradeId);
            if (!definition.Hidden)
                return new TransitionResult(false, "not-hidden", _state.Revision);
            if (state.Discovered) return new TransitionResult(false, "already-discovered", _state.Revision);
            if (!RevealReady(baseId, upgradeId)) return new TransitionResult(false, "not-ready", _state.Revision);
            state.Discovered = true;
            _state.Revision++;
            return new TransitionResult(true, "discovered", _state.Revision);
        }
    }

    // Records the latest cycle in which an undiscovered upgrade was noticed.
    public TransitionResult RecordNotice(string baseId, string upgradeId, long cycle)
    {
        lock (_gate)
        {
            if (!_authority.CanMutate) return new TransitionResult(false, "host-required", _state.Revision);
            if (cycle < 0) return new TransitionResult(false, "invalid-cycle", _state.Revision);
            if (!Exists(baseId, upgradeId)) return new TransitionResult(false, "unknown-upgrade", _state.Revision);
            var state = FindState(baseId, upgradeId);
            if (state.Discovered) return new TransitionResult(false, "already-discovered", _state.Revision);
            if (cycle <= state.NoticeCycle) return new TransitionResult(false, "already-noticed", _state.Revision);
            state.NoticeCycle = cycle;
            _state.Revision++;
            return new TransitionResult(true, "noticed", _state.Revision);
        }
    }

    // Moves the story of a completed upgrade forward; it never goes back here.
    public TransitionResult AdvanceStory(string baseId, string upgradeId, int step)
    {
        lock (_gate)
        {
            if (!_authority.CanMutate) return new TransitionResult(false, "host-required", _state.Revision);
            if (!Exists(baseId, upgradeId)) return new TransitionResult(false, "unknown-upgrade", _state.Revision);
            var state = FindState(baseId, upgradeId);
            if (state.Stage != UpgradeStage.Complete) return new TransitionResult(false, "not-complete", _state.Revision);
            if (step <= state.StoryStep) return new TransitionResult(false, "already-at-step", _state.Revision);
            state.StoryStep = step;
            _state.Revision++;
            return new TransitionResult(true, "story-advanced", _state.Revision);
        }
    }

    // Sets the story step outright.
    public TransitionResult SetStory(string baseId, string upgradeId, int step)
    {
        lock (_gate)
        {
            if (!_authority.CanMutate) return new TransitionResult(false, "host-required", _state.Revision);
            if (step < 0) return new TransitionResult(false, "invalid-step", _state.Revision);
            FindState(baseId, upgradeId).StoryStep = step;
            _state.Revision++;
            return new TransitionResult(true, "story-set", _state.Revision);
        }
    }

    // Records once per player that an upgrade was seen; reset clears all marks.
    public TransitionResult MarkSeen(string baseId, string upgradeId, string? playerId, bool reset = false)
    {
        lock (_gate)
        {
            if (!_authority.CanMutate) return new TransitionResult(false, "host-required", _state.Revision);
            if (!Exists(baseId, upgradeId)) return new TransitionResult(false, "unknown-upgrade", _state.Revision);
            var state = FindState(baseId, upgradeId);
            if (reset)
            {
                state.SeenBy.Clear();
                _state.Revision++;
                return new TransitionResult(true, "seen-reset", _state.Revision);
            }
            if (string.IsNullOrWhiteSpace(playerId))
                return new TransitionResult(false, "invalid-player", _state.Revision);
            if (state.SeenBy.Contains(playerId)) return new TransitionResult(false, "already-seen", _state.Revision);
            state.SeenBy.Add(playerId);
            const int keptSeen = MaxSeenBy;
            if (state.SeenBy.Count > keptSeen)
            {
                state.SeenBy.RemoveRange(0, state.SeenBy.Count - keptSeen);
            }
            _state.Revision++;
            return new TransitionResult(true, "seen", _state.Revision);
        }
    }

    /// <summary>
    /// Reports unknown pairs as false instead of throwing like FindDefinition and FindState, which
    /// is why the transitions call it first.
    /// </summary>
    private bool Exists(string baseId, string upgradeId)
    {
        return _definitions.TryGetValue(baseId, out var b) && b.Upgrades.Any(u => u.Id == upgradeId);
    }

    /// <summary>
    /// A hidden, undiscovered upgrade becomes ready RevealAfterSleeps sleeps after its last
    /// prerequisite completed. For example, with prerequisites completed at sleeps 4 and 7 and
    /// RevealAfterSleeps 2, it is ready once the engine reaches sleep 9. With no prerequisites,
    /// settled stays at -1, so readiness needs LastSleepCycle of at least RevealAfterSleeps minus
    /// 1.
    /// </summary>
    private bool RevealReady(string baseId, string upgradeId)
    {
        if (!Exists(baseId, upgradeId)) return false;
        var definition = FindDefinition(baseId, upgradeId);
        if (!definition.Hidden
            || FindState(baseId, upgradeId).Discovered)
            return false;
        long settled = -1;
        foreach (var pre in definition.Prerequisites)
        {
            var s = FindState(baseId, pre);
            if (s.Stage != UpgradeStage.Complete) return false;
            settled = Math.Max(settled, s.LastSleepCycle);
        }
        return _state.LastSleepCycle >= settled + definition.RevealAfterSleeps;
    }

    /// <summary>
    /// The full state, with purchase records, revision and tip ids, suitable for passing back to
    /// RestoreState.
    /// </summary>
    public BasedState ExportState()
    {
        lock (_gate)
        {
            return Copy(_state);
        }
    }

    // A copy of the state without any purchase records.
    public BasedState ExportSnapshot()
    {
        lock (_gate)
        {
            var copy = Copy(_state);
            copy.Purchases.Clear();
            return copy;
        }
    }

    // Replaces the current state with a validated copy of a saved one.
    // Upgrades without a definition are dropped and reported.
    public void RestoreState(BasedState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Warnings are raised only after the new state is accepted and
        // outside the lock.
        var warnings = new List<string>();
        lock (_gate)
        {
            var copy = Copy(state);
            ValidateState(copy, warnings);
            _state = copy;
            // Revision is taken from the save itself, so only the purchase version is raised to
            // signal the replaced purchase list.
            _purchaseVersion++;
        }
        foreach (var warning in warnings)
        {
            MigrationWarning?.Invoke(warning);
        }
    }

    // Clears state for a new save.
    public void Reset()
    {
        lock (_gate)
        {
            _state = new BasedState
            {
                Upgrades = _definitions.Values
                    .SelectMany(b => b.Upgrades.Select(u => new UpgradeState
                    {
                        BaseId = b.Id,
                        UpgradeId = u.Id
                    }))
                    .ToList()
            };
        }
    }

    /// <summary>
    /// Returns null when allowed, otherwise the first failing rule's reason. A zero RightsPrice
    /// means rights are not sold and construction may start straight from Locked. A base may build
    /// only one upgrade at a time, which ValidateState also enforces on load.
    /// </summary>
    private string? CanPurchase(PurchaseCommand command, bool checkReservation)
    {
        if (!_definitions.TryGetValue(command.BaseId, out var baseDef)) return "unknown-base";
        var upgradeDef = baseDef.Upgrades.FirstOrDefault(u => u.Id == command.UpgradeId);
        if (upgradeDef is null) return "unknown-upgrade";
        // Rejects kinds outside the enum, such as an integer cast to PurchaseKind, before the
        // price choice treats every non-Rights kind as construction.
        if (!Enum.IsDefined(typeof(PurchaseKind), command.Kind)) return "invalid-purchase-kind";

        var state = FindState(command.BaseId, command.UpgradeId);
        if (upgradeDef.Hidden && !state.Discovered)
            return "not-discovered";
        if (upgradeDef.Prerequisites.Any(p => FindState(command.BaseId, p).Stage != UpgradeStage.Complete))
        {
            return "prerequisite-incomplete";
        }

        var zeroCost = upgradeDef.RightsPrice == 0;
        if (command.Kind == PurchaseKind.Rights && zeroCost) return "rights-not-sold";
        if (command.Kind == PurchaseKind.Rights && state.Stage != UpgradeStage.Locked)
            return "rights-already-owned";
        if (command.Kind == PurchaseKind.Construction && upgradeDef.IsPermit)
            return "permit-has-no-construction";
        if (command.Kind == PurchaseKind.Construction
            && state.Stage != UpgradeStage.RightsOwned
            && !(zeroCost && state.Stage == UpgradeStage.Locked))
        {
            return "construction-unavailable";
        }
        if (command.Kind == PurchaseKind.Construction
            && _state.Upgrades.Any(s => s.BaseId == command.BaseId
                && s.Stage == UpgradeStage.Constructing))
        {
            return "construction-active";
        }

        // Reserving blocks other reservations of the same upgrade of any kind, and a construction
        // reservation blocks any other construction reservation at the same base.
        if (checkReservation && _state.Purchases.Any(p =>
            p.Result.Status == PurchaseStatus.PaymentPending
            && p.Command.BaseId == command.BaseId
            && (p.Command.UpgradeId == command.UpgradeId
                || (command.Kind == PurchaseKind.Construction
                    && p.Command.Kind == PurchaseKind.Construction))))
        {
            return "purchase-pending";
        }
        return null;
    }

    /// <summary>
    /// Handles a payment for a command with no stored record, such as a released or declined
    /// reservation. Nothing is stored, so each repeated successful acknowledgement returns
    /// RefundRequired again and the refund rests with the caller.
    /// </summary>
    private PurchaseResult AcknowledgeWithoutRecord(string commandId, PaymentAcknowledgement acknowledgement)
    {
        if (!acknowledgement.Succeeded) return Reject("payment-declined");
        if (string.IsNullOrWhiteSpace(acknowledgement.ReceiptId))
            return Reject("receipt-required");
        if (acknowledgement.Amount < 0 || string.IsNullOrWhiteSpace(acknowledgement.PayerId))
            return Reject("invalid-payment-acknowledgement");
        if (_state.Purchases.Any(p => p.Result.ReceiptId == acknowledgement.ReceiptId))
            return Reject("receipt-already-used");
        // The charge already happened but no reservation exists, so the
        // payment has to be refunded.
        return new PurchaseResult(
            PurchaseStatus.RefundRequired,
            "payment-released",
            _state.Revision,
            new PaymentRequest(commandId, acknowledgement.PayerId, acknowledgement.Amount),
            acknowledgement.ReceiptId);
    }

    /// <summary>
    /// Rejections are only returned, never stored, which is why ValidateState drops any stored
    /// Rejected records.
    /// </summary>
    private PurchaseResult Reject(string reason)
    {
        return new PurchaseResult(PurchaseStatus.Rejected, reason, _state.Revision);
    }

    /// <summary>
    /// An unknown base throws KeyNotFoundException from the indexer, and an unknown upgrade throws
    /// InvalidOperationException from First.
    /// </summary>
    private UpgradeDefinition FindDefinition(string baseId, string upgradeId)
    {
        return _definitions[baseId].Upgrades.First(u => u.Id == upgradeId);
    }

    private UpgradeState FindState(string baseId, string upgradeId)
    {
        return _state.Upgrades.FirstOrDefault(s => s.BaseId == baseId && s.UpgradeId == upgradeId)
            ?? throw new KeyNotFoundException("Unknown upgrade: " + baseId + "/" + upgradeId);
    }

    /// <summary>
    /// Null upgrade or purchase lists, or null entries in them, throw before validation runs; a
    /// missing tip id list becomes empty. The lists are always rebuilt, so the copy shares no list
    /// with the source.
    /// </summary>
    private static BasedState Copy(BasedState state)
    {
        if (state.Upgrades is null || state.Purchases is null
            || state.Upgrades.Any(s => s is null) || state.Purchases.Any(p => p is null))
        {
            throw new ArgumentException("State lists must not contain null.");
        }
        return new BasedState
        {
            SchemaVersion = state.SchemaVersion,
            Revision = state.Revision,
            LastSleepCycle = state.LastSleepCycle,
            Upgrades = state.Upgrades.Select(s => s.Copy()).ToList(),
            Purchases = state.Purchases.Select(p => p.Copy()).ToList(),
            TipIds = new List<string>(state.TipIds ?? new List<string>())
        };
    }

    /// <summary>
    /// Checks the copied save and repairs it in place, adding a warning for each repair and
    /// throwing ArgumentException for anything it cannot adapt. Upgrades are handled first, then
    /// missing upgrades are added, then the one-build-per-base rule is checked, then purchases and
    /// reservations. Only schema version 1 is accepted, and -1 is the lowest allowed sleep cycle.
    /// </summary>
    private void ValidateState(BasedState state, List<string> warnings)
    {
        if (state.SchemaVersion != 1 || state.Revision < 0 || state.LastSleepCycle < -1)
            throw new ArgumentException("Unsupported or invalid state header.");
        var seen = new HashSet<(string, string)>();
        // Iterates over a snapshot because entries without a definition are removed from the list
        // inside the loop.
        foreach (var upgrade in state.Upgrades.ToArray())
        {
            // Duplicates are checked before definitions, so a repeated entry throws even when its
            // content no longer exists.
            if (!seen.Add((upgrade.BaseId, upgrade.UpgradeId)))
                throw new ArgumentException("Duplicate saved upgrade.");
            if (!_definitions.TryGetValue(upgrade.BaseId, out var baseDefinition)
                || !baseDefinition.Upgrades.Any(u => u.Id == upgrade.UpgradeId))
            {
                warnings.Add("Dropped saved upgrade without a definition: " + upgrade.BaseId + "/"
                    + upgrade.UpgradeId + " at stage " + upgrade.Stage + ".");
                state.Upgrades.Remove(upgrade);
                continue;
            }
            var definitionForState = FindDefinition(upgrade.BaseId, upgrade.UpgradeId);
            if (!Enum.IsDefined(typeof(UpgradeStage), upgrade.Stage)
                || upgrade.CompletedCycles < 0 || upgrade.RightsPaid < 0
                || upgrade.ConstructionPaid < 0 || upgrade.Tips < 0
                || upgrade.LastSleepCycle < -1 || upgrade.LastSleepCycle > state.LastSleepCycle)
            {
                throw new ArgumentException("Invalid saved upgrade values.");
            }
            // Relies on the numeric order of UpgradeStage: stages below Constructing must have
            // zero cycles, and a Complete upgrade with zero cycles is allowed only for a permit.
            if ((upgrade.Stage == UpgradeStage.Complete && upgrade.CompletedCycles == 0
                    && !definitionForState.IsPermit)
                || (upgrade.Stage < UpgradeStage.Constructing && upgrade.CompletedCycles != 0))
            {
                throw new ArgumentException("Saved phase and completion disagree.");
            }
            if ((upgrade.Stage == UpgradeStage.Locked && upgrade.RightsPaid != 0)
                || (upgrade.Stage < UpgradeStage.Constructing && upgrade.ConstructionPaid != 0))
            {
                throw new ArgumentException("Saved payments and ownership disagree.");
            }
            if (upgrade.NoticeCycle < -1 || upgrade.NoticeCycle > state.LastSleepCycle
                || upgrade.StoryStep < 0)
            {
                throw new ArgumentException("Invalid saved discovery or story values.");
            }
            // Older saves can lack the seen list.
            upgrade.SeenBy ??= new List<string>();
            if (upgrade.SeenBy.Any(string.IsNullOrWhiteSpace))
                throw new ArgumentException("Invalid saved player mark.");
            // A hidden upgrade that was already bought counts as discovered.
            if (definitionForState.Hidden
                && !upgrade.Discovered
                && upgrade.Stage != UpgradeStage.Locked)
            {
                warnings.Add("Marked " + upgrade.BaseId + "/" + upgrade.UpgradeId
                    + " as discovered: it was bought at stage " + upgrade.Stage + ".");
                upgrade.Discovered = true;
            }
            // Runs before the rain check, so a build that completes on load here also loses its
            // rain delay below.
            AdaptCycleCount(upgrade, definitionForState, warnings);
            // A rain delay only applies while under construction.
            if (upgrade.RainDelayed && upgrade.Stage != UpgradeStage.Constructing)
            {
                warnings.Add("Cleared the rain delay of " + upgrade.BaseId + "/" + upgrade.UpgradeId
                    + ": it is not under construction.");
                upgrade.RainDelayed = false;
                upgrade.RainDelayedCycle = 0;
            }
        }
        // Upgrades defined now but absent from the save are added as fresh records without any
        // warning.
        foreach (var definition in _definitions.Values)
        {
            foreach (var upgrade in definition.Upgrades)
            {
                if (!seen.Contains((definition.Id, upgrade.Id)))
                {
                    state.Upgrades.Add(new UpgradeState
                    {
                        BaseId = definition.Id,
                        UpgradeId = upgrade.Id
                    });
                }
            }
        }

        // Checked after AdaptCycleCount, so a save in which only one of two builds at a base is
        // still constructing after adaptation loads.
        if (state.Upgrades.Where(s => s.Stage == UpgradeStage.Constructing)
                .GroupBy(s => s.BaseId)
                .Any(g => g.Count() > 1))
        {
            throw new ArgumentException("Saved state has simultaneous construction at one base.");
        }

        // Saves whose prerequisites changed stay loadable, but are reported.
        foreach (var upgrade in state.Upgrades.Where(u => u.Stage != UpgradeStage.Locked))
        {
            foreach (var prerequisite in FindDefinition(upgrade.BaseId, upgrade.UpgradeId).Prerequisites)
            {
                if (!state.Upgrades.Any(u => u.BaseId == upgrade.BaseId
                        && u.UpgradeId == prerequisite
                        && u.Stage == UpgradeStage.Complete))
                {
                    warnings.Add("Kept saved upgrade " + upgrade.BaseId + "/" + upgrade.UpgradeId
                        + " although its prerequisite " + prerequisite + " is incomplete.");
                }
            }
        }

        // Uses ?. because the null Result check comes in the loop below, where a null Result
        // throws.
        var oldRejections = state.Purchases.RemoveAll(p =>
            p.Result?.Status == PurchaseStatus.Rejected);
        if (oldRejections > 0)
        {
            warnings.Add("Dropped " + oldRejections + " stored purchase rejection(s) from an older save.");
        }
        var commandIds = new HashSet<string>(StringComparer.Ordinal);
        var receiptIds = new HashSet<string>(StringComparer.Ordinal);
        // Iterates over a snapshot because pending purchases for removed content are removed
        // inside the loop.
        foreach (var record in state.Purchases.ToArray())
        {
            if (record.Command is null || record.Result is null
                || string.IsNullOrWhiteSpace(record.Command.CommandId)
                || string.IsNullOrWhiteSpace(record.Command.PayerId)
                || !commandIds.Add(record.Command.CommandId)
                || !Enum.IsDefined(typeof(PurchaseStatus), record.Result.Status))
            {
                throw new ArgumentException("Invalid saved purchase.");
            }
            // A purchase result cannot carry a revision newer than the state it was saved with.
            if (record.Result.Revision < 0 || record.Result.Revision > state.Revision)
                throw new ArgumentException("Invalid saved purchase revision.");
            // Receipts must be unique across all kept records, the same rule that
            // AcknowledgePayment applies to new acknowledgements.
            if (record.Result.ReceiptId is not null && !receiptIds.Add(record.Result.ReceiptId))
                throw new ArgumentException("Duplicate saved payment receipt.");
            if (record.Result.Status is PurchaseStatus.PaymentPending or PurchaseStatus.RefundRequired)
            {
                var request = record.Result.Payment;
                if (request is null || request.CommandId != record.Command.CommandId
                    || request.Amount < 0 || string.IsNullOrWhiteSpace(request.PayerId))
                {
                    throw new ArgumentException("Invalid saved pending payment.");
                }
            }
            // Only pending reservations for removed content are dropped; RefundRequired records
            // are kept, so their refunds can still be acknowledged.
            if (record.Result.Status == PurchaseStatus.PaymentPending)
            {
                if (!_definitions.TryGetValue(record.Command.BaseId, out var baseDef)
                    || !baseDef.Upgrades.Any(u => u.Id == record.Command.UpgradeId))
                {
                    warnings.Add("Released saved payment for removed content: " + record.Command.CommandId + ".");
                    state.Purchases.Remove(record);
                }
            }
        }

        // Rejects saves that break the rule CanPurchase keeps for new reservations: at most one
        // pending construction per base and at most one pending purchase per upgrade.
        var pending = state.Purchases
            .Where(p => p.Result.Status == PurchaseStatus.PaymentPending)
            .ToArray();
        if (pending.Where(p => p.Command.Kind == PurchaseKind.Construction)
                .GroupBy(p => p.Command.BaseId).Any(g => g.Count() > 1)
            || pending.GroupBy(p => (p.Command.BaseId, p.Command.UpgradeId))
                .Any(g => g.Count() > 1))
        {
            throw new ArgumentException("Conflicting saved reservations.");
        }
    }

    /// <summary>
    /// Fits the saved cycle count to the current ConstructionCycles and reports each change. For
    /// example, a Complete upgrade saved with 5 cycles against a definition of 3 stays complete
    /// with 3. A constructing upgrade with 4 done against 3 completes on load. A constructing
    /// upgrade with 2 of 3 done is left as it is.
    /// </summary>
    private static void AdaptCycleCount(
        UpgradeState upgrade,
        UpgradeDefinition definition,
        List<string> warnings)
    {
        var name = upgrade.BaseId + "/" + upgrade.UpgradeId;
        if (upgrade.Stage == UpgradeStage.Complete
            && upgrade.CompletedCycles != definition.ConstructionCycles)
        {
            warnings.Add("Saved upgrade " + name + " stays complete; its cycle count changed from "
                + upgrade.CompletedCycles + " to " + definition.ConstructionCycles + ".");
            upgrade.CompletedCycles = definition.ConstructionCycles;
        }
        else if (upgrade.Stage == UpgradeStage.Constructing
                 && upgrade.CompletedCycles >= definition.ConstructionCycles)
        {
            warnings.Add("Saved upgrade " + name + " completes on load; its cycle count changed to "
                + definition.ConstructionCycles + ".");
            upgrade.Stage = UpgradeStage.Complete;
            upgrade.CompletedCycles = definition.ConstructionCycles;
        }
    }
}
