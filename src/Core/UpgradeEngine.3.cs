/*
 * Tracks upgrade progress per base and the payment flow that drives it. BeginPurchase stores a
 * pending record with a payment request. AcknowledgePayment then either applies it, advancing the
 * upgrade's stage, or marks it RefundRequired; cancel, release and refund calls remove or settle
 * records. AdvanceSleep moves constructing upgrades towards completion. All state lives in _state
 * behind the single _gate lock: Revision counts changes to upgrade state, while _purchaseVersion
 * counts every change to the purchase list. Export copies the state, and RestoreState validates
 * and migrates a saved copy before swapping it in.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Based.Core;

public sealed class UpgradeEngine
{
    /// <summary>
    /// Every mutating method first checks CanMutate and returns a "host-required" rejection when it
    /// is false.
    /// </summary>
    readonly IAuthority _authority;
    readonly Dictionary<string, BaseDefinition> _definitions;
    /// <summary>
    /// Guards _state and _purchaseVersion; every public read and write takes this lock, directly or
    /// through WithState.
    /// </summary>
    readonly object _gate = new();
    BasedState _state = new();
    /// <summary>
    /// Bumped whenever the purchase list or a record's result changes, including when Revision does
    /// not move, such as on cancellation or refund marking.
    /// </summary>
    long _purchaseVersion;
    /// <summary>
    /// Raised by RestoreState once per migration note, after the lock is released.
    /// </summary>
    public event Action<string>? MigrationWarning;

    public UpgradeEngine(IEnumerable<BaseDefinition> definitions, IAuthority authority)
    {
        _authority = authority ?? throw new ArgumentNullException(nameof(authority));
        // Entries are looked up by base id throughout, and each value's Id is used as the base id
        // when states are built.
        _definitions = DefinitionRegistry.Create(definitions);
        // Seeds _state with one fresh UpgradeState per defined upgrade, so FindState succeeds for
        // every defined pair.
        Reset();
    }

    /// <summary>
    /// Builds a new array on each call, so callers get a snapshot that later changes do not touch.
    /// </summary>
    public IReadOnlyList<BaseDefinition> Definitions => Array.AsReadOnly(_definitions.Values.ToArray());
    public long Revision { get { lock (_gate) return _state.Revision; } }
    public long PurchaseVersion { get { lock (_gate) return _purchaseVersion; } }

    /// <summary>
    /// Returns a copy, so callers cannot change engine state through it; an unknown pair throws
    /// KeyNotFoundException.
    /// </summary>
    public UpgradeState GetUpgrade(string baseId, string upgradeId) { lock (_gate) return FindState(baseId, upgradeId).Copy(); }
    public string? CurrentPhase(string baseId, string upgradeId)
    {
        lock (_gate)
        {
            var state = FindState(baseId, upgradeId);
            // Picks the last phase, in list order, whose threshold has been reached. Example:
            // phases at 0, 2 and 5 cycles with CompletedCycles 3 give the phase at 2. Any stage
            // other than Constructing yields null.
            return state.Stage == UpgradeStage.Constructing
                ? FindDefinition(baseId, upgradeId).Phases.LastOrDefault(p => p.AfterSleepCycles <= state.CompletedCycles)?.Id
                : null;
        }
    }
    public IReadOnlyList<AppliedEffect> CompletedEffects(string baseId) => WithState<IReadOnlyList<AppliedEffect>>(() =>
    {
        // Checked up front so an unknown base throws rather than returning an empty list.
        if (!_definitions.ContainsKey(baseId)) throw new KeyNotFoundException($"Unknown base: {baseId}");
        // Each effect of each completed upgrade at this base becomes its own AppliedEffect, tagged
        // with its base and upgrade ids.
        return [.. _state.Upgrades
            .Where(s => s.BaseId == baseId && s.Stage == UpgradeStage.Complete)
            .SelectMany(s => FindDefinition(s.BaseId, s.UpgradeId).Effects
                .Select(e => new AppliedEffect(s.BaseId, s.UpgradeId, e)))];
    });

    public PurchaseResult BeginPurchase(PurchaseCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        lock (_gate)
        {
            if (!_authority.CanMutate) return Reject("host-required");
            if (string.IsNullOrWhiteSpace(command.CommandId) || string.IsNullOrWhiteSpace(command.PayerId))
            {
                return Reject("invalid-command");
            }

            // Command ids make the call idempotent: resending an equal command returns its stored
            // result, and reusing the id for a different command is rejected.
            var existing = _state.Purchases.Find(p => p.Command.CommandId == command.CommandId);
            if (existing != null) return existing.Command == command ? existing.Result : Reject("command-id-conflict");
            // Drops this payer's own still-pending reservation for the same upgrade, so a retry
            // under a new command id replaces it instead of hitting "purchase-pending" below.
            if (_state.Purchases.RemoveAll(p => p.Result.Status == PurchaseStatus.PaymentPending
                && p.Command.PayerId == command.PayerId && p.Command.BaseId == command.BaseId
                && p.Command.UpgradeId == command.UpgradeId) > 0)
            {
                _purchaseVersion++;
            }
            // Runs with the reservation check, so another payer's pending purchase for this
            // upgrade, or any pending construction at this base, blocks a new one.
            var reason = CanPurchase(command, checkReservation: true);
            if (reason != null) return Reject(reason);

            var definition = FindDefinition(command.BaseId, command.UpgradeId);
            // The price follows the kind: Rights costs RightsPrice and anything else costs
            // ConstructionPrice.
            var amount = command.Kind == PurchaseKind.Rights ? definition.RightsPrice : definition.ConstructionPrice;
            // The result carries the current Revision and no receipt; Revision itself does not
            // change until payment is applied.
            var result = new PurchaseResult(PurchaseStatus.PaymentPending, "payment-required", _state.Revision,
                new PaymentRequest(command.CommandId, command.PayerId, amount), null);
            _state.Purchases.Add(new PurchaseRecord { Command = command, Result = result });
            _purchaseVersion++;
            return result;
        }
    }

    public PurchaseResult AcknowledgePayment(string commandId, PaymentAcknowledgement acknowledgement)
    {
        ArgumentNullException.ThrowIfNull(acknowledgement);
        lock (_gate)
        {
            if (!_authority.CanMutate) return Reject("host-required");
            var record = _state.Purchases.Find(p => p.Command.CommandId == commandId);
            // A payment for an unknown command id is still validated and answered with a refund
            // result, but nothing is stored.
            if (record == null) return AcknowledgeWithoutRecord(commandId, acknowledgement);
            // Returns the settled result on repeat acknowledgements, which makes them idempotent.
            if (record.Result.Status != PurchaseStatus.PaymentPending) return record.Result;

            var request = record.Result.Payment!;
            // A failed payment removes the reservation; a record that was cancelled earlier
            // reports "cancelled-before-payment" instead of "payment-declined".
            if (!acknowledgement.Succeeded)
            {
                var declined = Reject(record.Result.Reason == "cancellation-requested"
                    ? "cancelled-before-payment" : "payment-declined");
                _state.Purchases.Remove(record);
                _purchaseVersion++;
                return declined;
            }
            // These checks reject without touching the record, so it stays pending and a corrected
            // acknowledgement can follow.
            if (string.IsNullOrWhiteSpace(acknowledgement.ReceiptId)) return Reject("receipt-required");
            if (acknowledgement.Amount < 0 || string.IsNullOrWhiteSpace(acknowledgement.PayerId)) return Reject("invalid-payment-acknowledgement");
            // The record itself is excluded, so only another record holding the same receipt
            // blocks this one.
            if (_state.Purchases.Any(p => !ReferenceEquals(p, record)
                && p.Result.ReceiptId == acknowledgement.ReceiptId))
            {
                return Reject("receipt-already-used");
            }

            // Checked in order: cancellation, then payer, then amount, then current eligibility
            // without the reservation check, since this record is itself the reservation. The
            // first failure decides the reason.
            var reason = record.Result.Reason == "cancellation-requested"
                ? "cancelled-after-payment"
                : acknowledgement.PayerId != request.PayerId ? "payer-mismatch"
                : acknowledgement.Amount != request.Amount ? "amount-mismatch"
                : CanPurchase(record.Command, false);
            if (reason != null)
            {
                // The refund request records the payer and amount actually received, which can
                // differ from the original request, along with the receipt that AcknowledgeRefund
                // must match.
                record.Result = new PurchaseResult(PurchaseStatus.RefundRequired, reason, _state.Revision,
                    new PaymentRequest(commandId, acknowledgement.PayerId, acknowledgement.Amount), acknowledgement.ReceiptId);
                _purchaseVersion++;
                return record.Result;
            }

            // Only a fully valid payment reaches here. The stage moves on and the paid amount is
            // stored from the request, which equals the acknowledged amount.
            var state = FindState(record.Command.BaseId, record.Command.UpgradeId);
            if (record.Command.Kind == PurchaseKind.Rights)
            {
                state.RightsPaid = request.Amount;
                state.Stage = UpgradeStage.RightsOwned;
            }
            else
            {
                state.ConstructionPaid = request.Amount;
                state.Stage = UpgradeStage.Constructing;
                // Syncs the upgrade's cycle marker with the engine's, so LastSleepCycle never
                // exceeds the header value that ValidateState checks.
                state.LastSleepCycle = _state.LastSleepCycle;
            }
            // Revision moves only when upgrade state changes; the applied result carries the new
            // value.
            _state.Revision++;
            _purchaseVersion++;
            record.Result = new PurchaseResult(PurchaseStatus.Applied, "applied", _state.Revision, request, acknowledgement.ReceiptId);
            return record.Result;
        }
    }

    public PurchaseResult CancelPurchase(string commandId)
    {
        lock (_gate)
        {
            if (!_authority.CanMutate) return Reject("host-required");
            var record = _state.Purchases.Find(p => p.Command.CommandId == commandId);
            if (record == null) return Reject("unknown-command");
            if (record.Result.Status != PurchaseStatus.PaymentPending) return record.Result;
            // Leaves the reservation in place and only marks it, so a payment already in flight is
            // still settled by AcknowledgePayment as declined or as refund-required.
            record.Result = record.Result with { Reason = "cancellation-requested" };
            _purchaseVersion++;
            return record.Result;
        }
    }

    public PurchaseResult ReleasePurchase(string commandId)
    {
        lock (_gate)
        {
            if (!_authority.CanMutate) return Reject("host-required");
            var record = _state.Purchases.Find(p => p.Command.CommandId == commandId);
            if (record == null) return Reject("unknown-command");
            // Only pending records can be released; applied or refund-required records are
            // returned unchanged.
            if (record.Result.Status != PurchaseStatus.PaymentPending) return record.Result;

            _state.Purchases.Remove(record);
            _purchaseVersion++;
            return Reject("payment-released");
        }
    }

    public PurchaseRecord? FindPurchase(string commandId)
        => WithState(() => _state.Purchases.Find(p => p.Command.CommandId == commandId)?.Copy());

    /// <summary>
    /// Returns copies of records still awaiting payment; refund-required ones are not included.
    /// </summary>
    public IReadOnlyList<PurchaseRecord> PendingPurchases() => WithState<IReadOnlyList<PurchaseRecord>>(() => [.. _state.Purchases
        .Where(p => p.Result.Status == PurchaseStatus.PaymentPending).Select(p => p.Copy())]);

    public PurchaseResult AcknowledgeRefund(string commandId, string receiptId)
    {
        lock (_gate)
        {
            if (!_authority.CanMutate) return Reject("host-required");
            var record = _state.Purchases.Find(p => p.Command.CommandId == commandId);
            // A missing record is treated as already refunded, so repeating a completed refund
            // returns the same reason.
            if (record == null) return Reject("refunded");
            if (record.Result.Status != PurchaseStatus.RefundRequired) return record.Result;

            // The receipt must match the one stored when the refund was required, or the record
            // stays in place.
            if (record.Result.ReceiptId != receiptId) return Reject("receipt-mismatch");

            _state.Purchases.Remove(record);
            _purchaseVersion++;
            // The returned result keeps the refund's payment details and receipt, but the record
            // is gone, so later lookups find nothing.
            return record.Result with { Status = PurchaseStatus.Rejected, Reason = "refunded" };
        }
    }

    public TransitionResult AdvanceSleep(long cycle)
    {
        lock (_gate)
        {
            if (!_authority.CanMutate) return new TransitionResult(false, "host-required", _state.Revision);
            if (cycle < 0) return new TransitionResult(false, "invalid-cycle", _state.Revision);
            // Cycles must strictly increase, so each cycle is processed once. Skipping ahead still
            // counts as one cycle: going from 2 to 5 adds 1 to CompletedCycles, not 3.
            if (cycle <= _state.LastSleepCycle)
            {
                return new TransitionResult(false, "cycle-already-processed", _state.Revision);
            }

            _state.LastSleepCycle = cycle;
            foreach (var state in _state.Upgrades.Where(s => s.Stage == UpgradeStage.Constructing))
            {
                // Example: ConstructionCycles 3 and CompletedCycles 2 become 3, which reaches the
                // target and marks the upgrade Complete.
                state.CompletedCycles++;
                state.LastSleepCycle = cycle;
                if (state.CompletedCycles >= FindDefinition(state.BaseId, state.UpgradeId).ConstructionCycles)
                    state.Stage = UpgradeStage.Complete;
            }
            // Revision rises on each accepted cycle, even when no upgrade is under construction.
            _state.Revision++;
            return new TransitionResult(true, "sleep-processed", _state.Revision);
        }
    }

    public BasedState ExportState() => WithState(() => Copy(_state));
    /// <summary>
    /// The copy leaves out purchase records, so it holds upgrade progress only.
    /// </summary>
    public BasedState ExportSnapshot() => WithState(() =>
    {
        var snapshot = Copy(_state);
        snapshot.Purchases.Clear();
        return snapshot;
    });

    public void RestoreState(BasedState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        var warnings = new List<string>();
        lock (_gate)
        {
            // Validation works on a copy and the swap happens only when it passes, so a thrown
            // ArgumentException leaves the current state untouched.
            var copy = Copy(state);
            ValidateState(copy, warnings);
            _state = copy;
            // Restoring replaces the purchase list, so watchers of PurchaseVersion are signalled.
            _purchaseVersion++;
        }
        // Raised outside the lock, so handler code does not run while _gate is held.
        foreach (var warning in warnings) MigrationWarning?.Invoke(warning);
    }

    public void Reset() => WithState(() =>
        _state = new BasedState
        {
            Upgrades = [.. _definitions.Values.SelectMany(b => b.Upgrades.Select(u => new UpgradeState { BaseId = b.Id, UpgradeId = u.Id }))]
        });

    /// <summary>
    /// Wraps the action as a function so both forms share the one locking path.
    /// </summary>
    void WithState(Action action) { ArgumentNullException.ThrowIfNull(action); WithState(() => { action(); return true; }); }
    T WithState<T>(Func<T> action) { ArgumentNullException.ThrowIfNull(action); lock (_gate) return action(); }

    string? CanPurchase(PurchaseCommand command, bool checkReservation)
    {
        if (!_definitions.TryGetValue(command.BaseId, out var baseDef)) return "unknown-base";
        var upgrade = baseDef.Upgrades.FirstOrDefault(u => u.Id == command.UpgradeId);
        if (upgrade == null) return "unknown-upgrade";
        if (!Enum.IsDefined(command.Kind)) return "invalid-purchase-kind";
        var state = FindState(command.BaseId, command.UpgradeId);
        // Every prerequisite at the same base must be Complete; an id with no state throws from
        // FindState.
        if (upgrade.Prerequisites.Any(p => FindState(command.BaseId, p).Stage != UpgradeStage.Complete))
            return "prerequisite-incomplete";
        // A zero rights price makes the upgrade an incentive: rights cannot be bought, and
        // construction may start straight from Locked.
        var incentive = upgrade.RightsPrice == 0;
        if (command.Kind == PurchaseKind.Rights && incentive) return "rights-not-sold";
        if (command.Kind == PurchaseKind.Rights && state.Stage != UpgradeStage.Locked) return "rights-already-owned";
        if (command.Kind == PurchaseKind.Construction && state.Stage != UpgradeStage.RightsOwned
            && !(incentive && state.Stage == UpgradeStage.Locked)) return "construction-unavailable";
        // Only one construction may run per base at a time, whichever upgrade it is.
        if (command.Kind == PurchaseKind.Construction && _state.Upgrades.Any(s => s.BaseId == command.BaseId && s.Stage == UpgradeStage.Constructing)) return "construction-active";
        if (checkReservation && _state.Purchases.Any(p =>
            p.Result.Status == PurchaseStatus.PaymentPending && p.Command.BaseId == command.BaseId
            && (p.Command.UpgradeId == command.UpgradeId
                || (command.Kind == PurchaseKind.Construction && p.Command.Kind == PurchaseKind.Construction))))
            return "purchase-pending";
        return null;
    }

    PurchaseResult AcknowledgeWithoutRecord(string commandId, PaymentAcknowledgement acknowledgement)
    {
        if (!acknowledgement.Succeeded) return Reject("payment-declined");
        if (string.IsNullOrWhiteSpace(acknowledgement.ReceiptId)) return Reject("receipt-required");
        if (acknowledgement.Amount < 0 || string.IsNullOrWhiteSpace(acknowledgement.PayerId)) return Reject("invalid-payment-acknowledgement");
        // Unlike the stored path, no record is excluded here, so any stored receipt match rejects.
        if (_state.Purchases.Any(p => p.Result.ReceiptId == acknowledgement.ReceiptId))
            return Reject("receipt-already-used");
        return new PurchaseResult(PurchaseStatus.RefundRequired, "payment-released", _state.Revision,
            new PaymentRequest(commandId, acknowledgement.PayerId, acknowledgement.Amount), acknowledgement.ReceiptId);
    }

    /// <summary>
    /// Rejections carry the current Revision and no payment or receipt.
    /// </summary>
    PurchaseResult Reject(string reason) => new(PurchaseStatus.Rejected, reason, _state.Revision, null, null);
    UpgradeDefinition FindDefinition(string baseId, string upgradeId) =>
        _definitions[baseId].Upgrades.First(u => u.Id == upgradeId);
    UpgradeState FindState(string baseId, string upgradeId) =>
        _state.Upgrades.FirstOrDefault(s => s.BaseId == baseId && s.UpgradeId == upgradeId)
        ?? throw new KeyNotFoundException($"Unknown upgrade: {baseId}/{upgradeId}");
    static BasedState Copy(BasedState state)
    {
        // Null lists or null entries are refused before copying, and the copy is built from each
        // element's own Copy().
        if (state.Upgrades == null || state.Purchases == null || state.Upgrades.Any(s => s == null) || state.Purchases.Any(p => p == null))
            throw new ArgumentException("State lists must not contain null.");
        return new BasedState
        {
            SchemaVersion = state.SchemaVersion,
            Revision = state.Revision,
            LastSleepCycle = state.LastSleepCycle,
            Upgrades = [.. state.Upgrades.Select(s => s.Copy())],
            Purchases = [.. state.Purchases.Select(p => p.Copy())]
        };
    }

    void ValidateState(BasedState state, List<string> warnings)
    {
        // Only schema version 1 is accepted; -1 is the lowest LastSleepCycle allowed, which lets
        // cycle 0 follow it.
        if (state.SchemaVersion != 1 || state.Revision < 0 || state.LastSleepCycle < -1)
            throw new ArgumentException("Unsupported or invalid state header.");
        var seen = new HashSet<(string, string)>();
        // Iterates over an array copy because entries without a definition are removed from the
        // list inside the loop.
        foreach (var upgrade in state.Upgrades.ToArray())
        {
            // Each pair is added before the definition check, so duplicates throw even when the
            // pair is unknown.
            if (!seen.Add((upgrade.BaseId, upgrade.UpgradeId))) throw new ArgumentException("Duplicate saved upgrade.");
            if (!_definitions.TryGetValue(upgrade.BaseId, out var baseDef)
                || !baseDef.Upgrades.Any(u => u.Id == upgrade.UpgradeId))
            {
                warnings.Add($"Dropped saved upgrade without a definition: {upgrade.BaseId}/{upgrade.UpgradeId} at stage {upgrade.Stage}.");
                state.Upgrades.Remove(upgrade);
                continue;
            }
            var definition = FindDefinition(upgrade.BaseId, upgrade.UpgradeId);
            if (!Enum.IsDefined(upgrade.Stage) || upgrade.CompletedCycles < 0 || upgrade.RightsPaid < 0
                || upgrade.ConstructionPaid < 0 || upgrade.LastSleepCycle < -1 || upgrade.LastSleepCycle > state.LastSleepCycle)
                throw new ArgumentException("Invalid saved upgrade values.");
            // Complete needs at least one cycle, and stages before Constructing must have none.
            if (upgrade.Stage == UpgradeStage.Complete && upgrade.CompletedCycles == 0
                || upgrade.Stage < UpgradeStage.Constructing && upgrade.CompletedCycles != 0)
                throw new ArgumentException("Saved phase and completion disagree.");
            // Locked upgrades cannot have rights payments, and construction money requires
            // Constructing or later.
            if (upgrade.Stage == UpgradeStage.Locked && upgrade.RightsPaid != 0 || upgrade.Stage < UpgradeStage.Constructing && upgrade.ConstructionPaid != 0)
                throw new ArgumentException("Saved payments and ownership disagree.");
            AdaptCycleCount(upgrade, definition, warnings);
        }
        // Upgrades defined since the save was made get fresh default states, so FindState works
        // for every definition.
        foreach (var baseDef in _definitions.Values)
            foreach (var upgrade in baseDef.Upgrades)
                if (!seen.Contains((baseDef.Id, upgrade.Id))) state.Upgrades.Add(new UpgradeState { BaseId = baseDef.Id, UpgradeId = upgrade.Id });
        if (state.Upgrades.Where(s => s.Stage == UpgradeStage.Constructing).GroupBy(s => s.BaseId).Any(g => g.Count() > 1))
            throw new ArgumentException("Saved state has simultaneous construction at one base.");
        // Missing prerequisites only produce a warning; the saved progress is kept.
        foreach (var upgrade in state.Upgrades.Where(u => u.Stage != UpgradeStage.Locked))
            foreach (var prerequisite in FindDefinition(upgrade.BaseId, upgrade.UpgradeId).Prerequisites)
                if (!state.Upgrades.Any(u => u.BaseId == upgrade.BaseId && u.UpgradeId == prerequisite && u.Stage == UpgradeStage.Complete))
                    warnings.Add($"Kept saved upgrade {upgrade.BaseId}/{upgrade.UpgradeId} although its prerequisite {prerequisite} is incomplete.");
        // Rejections are never stored by the live engine, so any found in a save are dropped.
        var rejected = state.Purchases.RemoveAll(p => p.Result?.Status == PurchaseStatus.Rejected);
        if (rejected > 0) warnings.Add($"Dropped {rejected} stored purchase rejection(s) from an older save.");
        var commandIds = new HashSet<string>(StringComparer.Ordinal);
        var receiptIds = new HashSet<string>(StringComparer.Ordinal);
        // Uses an array copy because pending purchases for removed content are taken out during
        // the loop.
        foreach (var record in state.Purchases.ToArray())
        {
            if (record.Command == null || record.Result == null || string.IsNullOrWhiteSpace(record.Command.CommandId)
                || string.IsNullOrWhiteSpace(record.Command.PayerId) || !commandIds.Add(record.Command.CommandId)
                || !Enum.IsDefined(record.Result.Status))
                throw new ArgumentException("Invalid saved purchase.");
            // A result cannot reference a revision later than the state's own.
            if (record.Result.Revision < 0 || record.Result.Revision > state.Revision)
                throw new ArgumentException("Invalid saved purchase revision.");
            if (record.Result.ReceiptId != null && !receiptIds.Add(record.Result.ReceiptId))
                throw new ArgumentException("Duplicate saved payment receipt.");
            // Pending and refund-required records both need a well-formed payment tied to their
            // own command id.
            if (record.Result.Status is PurchaseStatus.PaymentPending or PurchaseStatus.RefundRequired)
            {
                var payment = record.Result.Payment;
                if (payment == null || payment.CommandId != record.Command.CommandId
                    || payment.Amount < 0 || string.IsNullOrWhiteSpace(payment.PayerId))
                    throw new ArgumentException("Invalid saved pending payment.");
            }
            if (record.Result.Status == PurchaseStatus.PaymentPending
                && (!_definitions.TryGetValue(record.Command.BaseId, out var purchaseBase)
                    || !purchaseBase.Upgrades.Any(u => u.Id == record.Command.UpgradeId)))
            {
                warnings.Add($"Released saved payment for removed content: {record.Command.CommandId}.");
                state.Purchases.Remove(record);
            }
        }
        // Applies the same limits as CanPurchase: at most one pending construction per base, and
        // one pending purchase per upgrade.
        var pending = state.Purchases.Where(p => p.Result.Status == PurchaseStatus.PaymentPending).ToArray();
        if (pending.Where(p => p.Command.Kind == PurchaseKind.Construction).GroupBy(p => p.Command.BaseId).Any(g => g.Count() > 1)
            || pending.GroupBy(p => (p.Command.BaseId, p.Command.UpgradeId)).Any(g => g.Count() > 1))
            throw new ArgumentException("Conflicting saved reservations.");
    }

    static void AdaptCycleCount(UpgradeState upgrade, UpgradeDefinition definition, List<string> warnings)
    {
        var name = $"{upgrade.BaseId}/{upgrade.UpgradeId}";
        // Example: a Complete upgrade saved with 5 cycles under a definition now needing 3 stays
        // Complete and is set to 3.
        if (upgrade.Stage == UpgradeStage.Complete && upgrade.CompletedCycles != definition.ConstructionCycles)
        {
            warnings.Add($"Saved upgrade {name} stays complete; its cycle count changed from {upgrade.CompletedCycles} to {definition.ConstructionCycles}.");
            upgrade.CompletedCycles = definition.ConstructionCycles;
        }
        else if (upgrade.Stage == UpgradeStage.Constructing && upgrade.CompletedCycles >= definition.ConstructionCycles)
        {
            warnings.Add($"Saved upgrade {name} completes on load; its cycle count changed to {definition.ConstructionCycles}.");
            upgrade.Stage = UpgradeStage.Complete;
            upgrade.CompletedCycles = definition.ConstructionCycles;
        }
    }
}
