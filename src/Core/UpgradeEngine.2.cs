/*
 * Tracks, for every upgrade of every defined base, its purchase stage, construction progress, rain
 * delay and tips, and runs the two-step payment flow that moves an upgrade forward. A purchase
 * starts as a PaymentPending reservation from BeginPurchase. AcknowledgePayment then applies it,
 * turns it into a refund obligation, or drops it, while CancelPurchase, ReleasePurchase and
 * AcknowledgeRefund settle the other outcomes. AdvanceSleep counts construction cycles until an
 * upgrade completes, skipping a cycle marked by DelayForRain. Every public member works on one
 * shared state under one lock, and mutations are refused unless the authority reports CanMutate;
 * RestoreState validates and migrates a saved state before swapping it in.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Based.Core;

public sealed class UpgradeEngine
{
    /// <summary>
    /// Guards _state and _purchaseVersion; C# locks are reentrant, so DelayForRain can call
    /// IsOpenToRain while already holding it.
    /// </summary>
    private readonly object _gate = new();
    private readonly IAuthority _authority;
    private readonly Dictionary<string, BaseDefinition> _definitions;
    /// <summary>
    /// Replaced wholesale by Reset and RestoreState; its Revision rises on each accepted sleep,
    /// rain delay, tip change and applied purchase.
    /// </summary>
    private BasedState _state = new();
    /// <summary>
    /// Counts changes to the purchase list or to a record's result, apart from Revision, so
    /// pending, cancelled, released or refunded purchases are observable even when no upgrade
    /// changed.
    /// </summary>
    private long _purchaseVersion;

    /// <summary>
    /// Upper bound for a single AddTip amount.
    /// </summary>
    private const int MaxTip = 1_000_000;
    /// <summary>
    /// Size of the tip id ledger; older ids beyond this count are dropped, so duplicates are only
    /// recognised among the most recent 64.
    /// </summary>
    private const int MaxTipIds = 64;

    /// <summary>
    /// Raised by RestoreState once per migration warning, after the new state is in place.
    /// </summary>
    public event Action<string>? MigrationWarning;

    public UpgradeEngine(IEnumerable<BaseDefinition> definitions, IAuthority authority)
    {
        _authority = authority ?? throw new ArgumentNullException(nameof(authority));
        _definitions = DefinitionRegistry.Create(definitions);
        // Fills the state with one UpgradeState per defined upgrade, so FindState succeeds for
        // every registered pair from the start.
        Reset();
    }

    /// <summary>
    /// Builds a fresh array of the registered base definitions on each access and wraps it
    /// read-only.
    /// </summary>
    public IReadOnlyList<BaseDefinition> Definitions
        => Array.AsReadOnly([.. _definitions.Values]);

    public long Revision
    {
        get { lock (_gate) return _state.Revision; }
    }

    public long PurchaseVersion
    {
        get { lock (_gate) return _purchaseVersion; }
    }

    public UpgradeState GetUpgrade(string baseId, string upgradeId)
    {
        // Returns the result of Copy rather than the stored instance; FindState throws
        // KeyNotFoundException for an unknown pair.
        lock (_gate) return FindState(baseId, upgradeId).Copy();
    }

    public string? CurrentPhase(string baseId, string upgradeId)
    {
        lock (_gate)
        {
            var state = FindState(baseId, upgradeId);
            // Only a construction in progress has a phase.
            if (state.Stage != UpgradeStage.Constructing) return null;

            var definition = FindDefinition(baseId, upgradeId);
            // Picks the last phase in list order whose threshold has been reached: with phases at
            // 0, 2 and 4 cycles and three completed cycles, the one at 2 is returned; null when
            // none qualifies.
            return definition.Phases.LastOrDefault(p => p.AfterSleepCycles <= state.CompletedCycles)?.Id;
        }
    }

    public IReadOnlyList<AppliedEffect> CompletedEffects(string baseId)
    {
        lock (_gate)
        {
            // An unknown base throws; a known base with nothing complete yields an empty list.
            if (!_definitions.ContainsKey(baseId)) throw new KeyNotFoundException("Unknown base: " + baseId);

            // Each completed upgrade contributes one AppliedEffect per effect in its definition;
            // ToArray materialises the result while the lock is held.
            return _state.Upgrades
                .Where(s => s.BaseId == baseId && s.Stage == UpgradeStage.Complete)
                .SelectMany(s => FindDefinition(s.BaseId, s.UpgradeId).Effects
                    .Select(e => new AppliedEffect(s.BaseId, s.UpgradeId, e)))
                .ToArray();
        }
    }

    public PurchaseResult BeginPurchase(PurchaseCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        lock (_gate)
        {
            if (!_authority.CanMutate) return Reject("host-required");
            if (string.IsNullOrWhiteSpace(command.CommandId) || string.IsNullOrWhiteSpace(command.PayerId))
                return Reject("invalid-command");

            // A repeated command id returns the stored result when the new command equals the
            // stored one by ==, so a retried request gets the same answer; a different command
            // under the same id is refused.
            var existing = _state.Purchases.Find(p => p.Command.CommandId == command.CommandId);
            if (existing is not null)
                return existing.Command == command ? existing.Result : Reject("command-id-conflict");

            // A new request for the same base and upgrade relinquishes an unpaid attempt.
            if (_state.Purchases.RemoveAll(p => p.Result.Status == PurchaseStatus.PaymentPending
                && p.Command.PayerId == command.PayerId && p.Command.BaseId == command.BaseId
                && p.Command.UpgradeId == command.UpgradeId) > 0)
                _purchaseVersion++;

            // The removal above stands even when this check rejects the new command. The check
            // runs with the reservation test, since a new purchase must not overlap a pending one.
            var reason = CanPurchase(command, checkReservation: true);
            if (reason is not null) return Reject(reason);

            var definition = FindDefinition(command.BaseId, command.UpgradeId);
            // The price is fixed now from the definition and later compared with the acknowledged
            // amount.
            var amount = command.Kind == PurchaseKind.Rights ? definition.RightsPrice : definition.ConstructionPrice;
            // The pending result carries the current Revision and a PaymentRequest keyed by the
            // command id; no upgrade state changes until payment is acknowledged.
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
            // An acknowledgement for an unknown command id never changes upgrade state.
            if (record is null) return AcknowledgeWithoutRecord(commandId, acknowledgement);
            // Settled records return their stored result, so a repeated acknowledgement gets the
            // same outcome without changing anything.
            if (record.Result.Status != PurchaseStatus.PaymentPending) return record.Result;

            // A PaymentPending record carries its PaymentRequest: BeginPurchase creates it with
            // one, CancelPurchase keeps it through with, and ValidateState requires it on restore.
            var pending = record.Result.Payment!;
            // A failed payment removes the reservation, and the reason tells whether a
            // cancellation had been requested.
            if (!acknowledgement.Succeeded)
            {
                var result = Reject(record.Result.Reason == "cancellation-requested" ? "cancelled-before-payment" : "payment-declined");
                _state.Purchases.Remove(record);
                _purchaseVersion++;
                return result;
            }

            // These rejections leave the record pending, so a corrected acknowledgement can still
            // follow.
            if (string.IsNullOrWhiteSpace(acknowledgement.ReceiptId)) return Reject("receipt-required");
            if (acknowledgement.Amount < 0 || string.IsNullOrWhiteSpace(acknowledgement.PayerId))
                return Reject("invalid-payment-acknowledgement");
            // A receipt may settle only one purchase; this record's own receipt is excluded from
            // the search.
            if (_state.Purchases.Any(p => !ReferenceEquals(p, record) && p.Result.ReceiptId == acknowledgement.ReceiptId))
                return Reject("receipt-already-used");

            // The first matching reason wins: a requested cancellation, then payer, then amount,
            // then the purchase rules rechecked without the reservation test, which would
            // otherwise match this record itself.
            var reason = record.Result.Reason == "cancellation-requested"
                ? "cancelled-after-payment"
                : acknowledgement.PayerId != pending.PayerId ? "payer-mismatch"
                : acknowledgement.Amount != pending.Amount ? "amount-mismatch"
                : CanPurchase(record.Command, checkReservation: false);
            // Money was taken but cannot be applied, so the record becomes RefundRequired with the
            // received payer, amount and receipt, and stays until AcknowledgeRefund.
            if (reason is not null)
            {
                record.Result = new PurchaseResult(PurchaseStatus.RefundRequired, reason, _state.Revision,
                    new PaymentRequest(commandId, acknowledgement.PayerId, acknowledgement.Amount), acknowledgement.ReceiptId);
                _purchaseVersion++;
                return record.Result;
            }

            var upgrade = FindState(record.Command.BaseId, record.Command.UpgradeId);
            if (record.Command.Kind == PurchaseKind.Rights)
            {
                // A permit has no construction step, so buying its rights completes it directly.
                upgrade.RightsPaid = pending.Amount;
                upgrade.Stage = FindDefinition(record.Command.BaseId, record.Command.UpgradeId).IsPermit
                    ? UpgradeStage.Complete : UpgradeStage.RightsOwned;
            }
            else
            {
                upgrade.ConstructionPaid = pending.Amount;
                // Construction starts at the engine's last processed sleep cycle with any leftover
                // rain delay cleared; CompletedCycles is left as it is.
                upgrade.Stage = UpgradeStage.Constructing;
                upgrade.LastSleepCycle = _state.LastSleepCycle;
                upgrade.RainDelayed = false;
                upgrade.RainDelayedCycle = 0;
            }

            // Applying a purchase advances both Revision and _purchaseVersion, and the Applied
            // result records the new revision.
            _state.Revision++;
            _purchaseVersion++;
            record.Result = new PurchaseResult(PurchaseStatus.Applied, "applied", _state.Revision, pending, acknowledgement.ReceiptId);
            return record.Result;
        }
    }

    public PurchaseResult CancelPurchase(string commandId)
    {
        lock (_gate)
        {
            if (!_authority.CanMutate) return Reject("host-required");
            var record = _state.Purchases.Find(p => p.Command.CommandId == commandId);
            if (record is null) return Reject("unknown-command");
            if (record.Result.Status != PurchaseStatus.PaymentPending) return record.Result;

            // Cancellation is only a marker while payment is pending; the record stays until
            // AcknowledgePayment turns it into cancelled-before-payment or a
            // cancelled-after-payment refund, or until it is released.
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
            if (record is null) return Reject("unknown-command");
            // Only a pending record can be released; settled ones report their stored result.
            if (record.Result.Status != PurchaseStatus.PaymentPending) return record.Result;

            // Removing the record frees the reservation; a later acknowledgement for this id goes
            // through AcknowledgeWithoutRecord.
            _state.Purchases.Remove(record);
            _purchaseVersion++;
            return Reject("payment-released");
        }
    }

    public PurchaseRecord? FindPurchase(string commandId)
    {
        // Returns the Copy of the record, or null when the id is unknown.
        lock (_gate) return _state.Purchases.Find(p => p.Command.CommandId == commandId)?.Copy();
    }

    public IReadOnlyList<PurchaseRecord> PendingPurchases()
    {
        lock (_gate)
        {
            return _state.Purchases.Where(p => p.Result.Status == PurchaseStatus.PaymentPending)
                .Select(p => p.Copy()).ToArray();
        }
    }

    public PurchaseResult AcknowledgeRefund(string commandId, string receiptId)
    {
        lock (_gate)
        {
            if (!_authority.CanMutate) return Reject("host-required");
            var record = _state.Purchases.Find(p => p.Command.CommandId == commandId);
            // A missing record reads as already refunded, so repeating this call after success, or
            // for a refund from AcknowledgeWithoutRecord, which stores nothing, returns refunded.
            if (record is null) return Reject("refunded");
            if (record.Result.Status != PurchaseStatus.RefundRequired) return record.Result;
            // The refund must name the receipt stored with the record.
            if (record.Result.ReceiptId != receiptId) return Reject("receipt-mismatch");

            _state.Purchases.Remove(record);
            _purchaseVersion++;
            // The returned result keeps the stored payment and receipt but reports Rejected with
            // reason refunded.
            return record.Result with { Status = PurchaseStatus.Rejected, Reason = "refunded" };
        }
    }

    public TransitionResult AdvanceSleep(long cycle)
    {
        lock (_gate)
        {
            if (!_authority.CanMutate) return new TransitionResult(false, "host-required", _state.Revision);
            if (cycle < 0) return new TransitionResult(false, "invalid-cycle", _state.Revision);
            // Cycles must strictly increase; a repeated or older cycle is refused so progress is
            // counted once per cycle.
            if (cycle <= _state.LastSleepCycle) return new TransitionResult(false, "cycle-already-processed", _state.Revision);

            _state.LastSleepCycle = cycle;
            foreach (var upgrade in _state.Upgrades.Where(s => s.Stage == UpgradeStage.Constructing))
            {
                // Each construction records the cycle even when it is skipped for rain.
                upgrade.LastSleepCycle = cycle;
                // Only a delay registered for exactly this cycle skips the increment: with
                // LastSleepCycle 4 and a delay at 5, AdvanceSleep(5) leaves the count unchanged,
                // but jumping straight to 6 counts normally.
                if (upgrade.RainDelayed && upgrade.RainDelayedCycle == cycle) continue;

                // One call adds at most one cycle, however many cycle numbers were passed over.
                upgrade.CompletedCycles++;
                var definition = FindDefinition(upgrade.BaseId, upgrade.UpgradeId);
                // Example: with ConstructionCycles 3 and two cycles done, this call reaches 3,
                // completes the upgrade and clears its rain delay.
                if (upgrade.CompletedCycles >= definition.ConstructionCycles)
                {
                    upgrade.Stage = UpgradeStage.Complete;
                    upgrade.RainDelayed = false;
                    upgrade.RainDelayedCycle = 0;
                }
            }

            // Revision rises on every accepted call, even when nothing was under construction.
            _state.Revision++;
            return new TransitionResult(true, "sleep-processed", _state.Revision);
        }
    }

    public bool IsOpenToRain(string baseId, string upgradeId)
    {
        lock (_gate)
        {
            var state = FindState(baseId, upgradeId);
            if (state.Stage != UpgradeStage.Constructing) return false;

            var definition = FindDefinition(baseId, upgradeId);
            // The last reached phase decides; before any phase applies, the definition's order-day
            // flag does.
            return definition.Phases.LastOrDefault(p => p.AfterSleepCycles <= state.CompletedCycles)?.OpenToRain
                ?? definition.OpenToRainOnOrderDay;
        }
    }

    public TransitionResult DelayForRain(string baseId, string upgradeId, long cycle)
    {
        lock (_gate)
        {
            if (!_authority.CanMutate) return new TransitionResult(false, "host-required", _state.Revision);
            if (cycle < 0) return new TransitionResult(false, "invalid-cycle", _state.Revision);
            // A delay must target a cycle not yet processed, since AdvanceSleep only checks it
            // when that exact cycle arrives.
            if (cycle <= _state.LastSleepCycle) return new TransitionResult(false, "cycle-already-processed", _state.Revision);

            var upgrade = FindState(baseId, upgradeId);
            if (upgrade.Stage != UpgradeStage.Constructing) return new TransitionResult(false, "not-constructing", _state.Revision);
            if (upgrade.RainDelayed) return new TransitionResult(false, "already-delayed", _state.Revision);
            // The nested call takes the same lock again, which the reentrant lock permits.
            if (!IsOpenToRain(baseId, upgradeId)) return new TransitionResult(false, "not-open-to-rain", _state.Revision);

            upgrade.RainDelayed = true;
            // The flag and cycle stay set until completion or a new construction purchase clears
            // them.
            upgrade.RainDelayedCycle = cycle;
            _state.Revision++;
            return new TransitionResult(true, "rain-delayed", _state.Revision);
        }
    }

    // Tips are never gated by construction phases; they are accepted only while construction is active. The
    // ledger of already-spoken ids deduplicates a bonus chat so connected clients that recorded overlapping
    // evidence converge on one host total.
    public TransitionResult AddTip(string? tipId, string baseId, string upgradeId, int amount)
    {
        lock (_gate)
        {
            if (!_authority.CanMutate) return new TransitionResult(false, "host-required", _state.Revision);
            // The id is required so the ledger below can deduplicate; amounts must lie between 1
            // and 1,000,000.
            if (string.IsNullOrEmpty(tipId) || amount <= 0 || amount > MaxTip)
                return new TransitionResult(false, "invalid-amount", _state.Revision);
            if (_state.TipIds.Contains(tipId)) return new TransitionResult(false, "duplicate", _state.Revision);

            // Unknown pairs are reported as a result here instead of letting FindState throw.
            if (!_definitions.TryGetValue(baseId, out var definition)
                || !definition.Upgrades.Any(u => u.Id == upgradeId))
                return new TransitionResult(false, "unknown-upgrade", _state.Revision);

            var upgrade = FindState(baseId, upgradeId);
            if (upgrade.Stage != UpgradeStage.Constructing) return new TransitionResult(false, "not-constructing", _state.Revision);

            // The sum is taken in long and saturates: tips of 2,147,000,000 plus 1,000,000 become
            // int.MaxValue instead of overflowing.
            upgrade.Tips = (int)Math.Min(int.MaxValue, (long)upgrade.Tips + amount);
            _state.TipIds.Add(tipId);
            // Keeps only the newest 64 ids by removing from the front; with 65 ids the first one
            // is dropped.
            if (_state.TipIds.Count > MaxTipIds) _state.TipIds.RemoveRange(0, _state.TipIds.Count - MaxTipIds);
            _state.Revision++;
            return new TransitionResult(true, "tipped", _state.Revision);
        }
    }

    public TransitionResult SetTips(string baseId, string upgradeId, int total)
    {
        lock (_gate)
        {
            if (!_authority.CanMutate) return new TransitionResult(false, "host-required", _state.Revision);
            if (total < 0) return new TransitionResult(false, "invalid-amount", _state.Revision);
            // Overwrites the total without checking the stage; an unknown pair throws
            // KeyNotFoundException.
            FindState(baseId, upgradeId).Tips = total;
            _state.Revision++;
            return new TransitionResult(true, "tips-set", _state.Revision);
        }
    }

    public BasedState ExportState()
    {
        // Returns a Copy, including pending and refund purchase records.
        lock (_gate) return Copy(_state);
    }

    // What a client receives: the state without payment records.
    public BasedState ExportSnapshot()
    {
        lock (_gate)
        {
            var snapshot = Copy(_state);
            // Clearing the copy leaves the engine's own purchase records intact.
            snapshot.Purchases.Clear();
            return snapshot;
        }
    }

    public void RestoreState(BasedState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        var warnings = new List<string>();
        lock (_gate)
        {
            // Validation works on a copy and throws before the assignment on bad input, so a
            // failed restore leaves the current state in place.
            var candidate = Copy(state);
            ValidateState(candidate, warnings);
            _state = candidate;
            // Revision is not bumped here; the restored state brings its own.
            _purchaseVersion++;
        }
        // Warnings are raised after the lock is released, so handlers do not run while holding the
        // gate.
        foreach (var warning in warnings) MigrationWarning?.Invoke(warning);
    }

    public void Reset()
    {
        lock (_gate)
        {
            // Replaces the whole state with a new BasedState whose Upgrades list holds one fresh
            // UpgradeState per defined upgrade; _purchaseVersion is left unchanged.
            _state = new BasedState
            {
                Upgrades = _definitions.Values.SelectMany(b => b.Upgrades
                    .Select(u => new UpgradeState { BaseId = b.Id, UpgradeId = u.Id })).ToList()
            };
        }
    }

    /// <summary>
    /// Returns null when the command may proceed, otherwise the first failing reason code, checked
    /// from definition lookup through stage rules to reservations.
    /// </summary>
    private string? CanPurchase(PurchaseCommand command, bool checkReservation)
    {
        if (!_definitions.TryGetValue(command.BaseId, out var definition)) return "unknown-base";
        var upgrade = definition.Upgrades.FirstOrDefault(u => u.Id == command.UpgradeId);
        if (upgrade is null) return "unknown-upgrade";
        if (!Enum.IsDefined(command.Kind)) return "invalid-purchase-kind";

        var state = FindState(command.BaseId, command.UpgradeId);
        // Every prerequisite, looked up within the same base, must be Complete.
        if (upgrade.Prerequisites.Any(p => FindState(command.BaseId, p).Stage != UpgradeStage.Complete))
            return "prerequisite-incomplete";

        // A rights price of 0 means rights are not sold: construction may then start straight from
        // Locked.
        var rightsFree = upgrade.RightsPrice == 0;
        if (command.Kind == PurchaseKind.Rights && rightsFree) return "rights-not-sold";
        if (command.Kind == PurchaseKind.Rights && state.Stage != UpgradeStage.Locked) return "rights-already-owned";
        if (command.Kind == PurchaseKind.Construction && upgrade.IsPermit) return "permit-has-no-construction";
        // Construction needs RightsOwned, or Locked when rights are free; a Locked upgrade with a
        // rights price of 5 is refused here.
        if (command.Kind == PurchaseKind.Construction && state.Stage != UpgradeStage.RightsOwned
            && (!rightsFree || state.Stage != UpgradeStage.Locked)) return "construction-unavailable";
        // Only one construction may run per base at a time.
        if (command.Kind == PurchaseKind.Construction && _state.Upgrades.Any(s =>
            s.BaseId == command.BaseId && s.Stage == UpgradeStage.Constructing)) return "construction-active";

        // A pending purchase reserves its upgrade against any other purchase, and a pending
        // construction reserves the base against any other construction.
        if (checkReservation && _state.Purchases.Any(p => p.Result.Status == PurchaseStatus.PaymentPending
            && p.Command.BaseId == command.BaseId && (p.Command.UpgradeId == command.UpgradeId
            || (command.Kind == PurchaseKind.Construction && p.Command.Kind == PurchaseKind.Construction))))
            return "purchase-pending";

        return null;
    }

    // An acknowledgement for a purchase without a record is never applied; a valid receipt is returned as a refund.
    private PurchaseResult AcknowledgeWithoutRecord(string commandId, PaymentAcknowledgement acknowledgement)
    {
        if (!acknowledgement.Succeeded) return Reject("payment-declined");
        if (string.IsNullOrWhiteSpace(acknowledgement.ReceiptId)) return Reject("receipt-required");
        if (acknowledgement.Amount < 0 || string.IsNullOrWhiteSpace(acknowledgement.PayerId))
            return Reject("invalid-payment-acknowledgement");
        // Unlike AcknowledgePayment there is no record to exclude, so any stored receipt match
        // counts as reuse.
        if (_state.Purchases.Any(p => p.Result.ReceiptId == acknowledgement.ReceiptId))
            return Reject("receipt-already-used");
        // The refund result is returned but not stored, and _purchaseVersion does not change.
        return new PurchaseResult(PurchaseStatus.RefundRequired, "payment-released", _state.Revision,
            new PaymentRequest(commandId, acknowledgement.PayerId, acknowledgement.Amount), acknowledgement.ReceiptId);
    }

    /// <summary>
    /// Rejections carry the current Revision but no payment or receipt.
    /// </summary>
    private PurchaseResult Reject(string reason) => new(PurchaseStatus.Rejected, reason, _state.Revision, null, null);

    /// <summary>
    /// Throws when the base or upgrade is not registered; callers check first or pass pairs taken
    /// from the state built from the definitions.
    /// </summary>
    private UpgradeDefinition FindDefinition(string baseId, string upgradeId)
        => _definitions[baseId].Upgrades.First(u => u.Id == upgradeId);

    /// <summary>
    /// An unmatched pair throws KeyNotFoundException.
    /// </summary>
    private UpgradeState FindState(string baseId, string upgradeId)
        => _state.Upgrades.FirstOrDefault(s => s.BaseId == baseId && s.UpgradeId == upgradeId)
            ?? throw new KeyNotFoundException("Unknown upgrade: " + baseId + "/" + upgradeId);

    private static BasedState Copy(BasedState state)
    {
        // Null lists or entries are refused before copying; a missing TipIds list becomes empty.
        if (state.Upgrades is null || state.Purchases is null
            || state.Upgrades.Any(s => s is null) || state.Purchases.Any(p => p is null))
            throw new ArgumentException("State lists must not contain null.");

        return new BasedState
        {
            SchemaVersion = state.SchemaVersion,
            Revision = state.Revision,
            LastSleepCycle = state.LastSleepCycle,
            Upgrades = state.Upgrades.Select(s => s.Copy()).ToList(),
            Purchases = state.Purchases.Select(p => p.Copy()).ToList(),
            TipIds = [.. state.TipIds ?? []],
        };
    }


    private void ValidateState(BasedState state, List<string> warnings)
    {
        // Only schema version 1 is accepted, and -1 is the lowest allowed sleep cycle.
        if (state.SchemaVersion != 1 || state.Revision < 0 || state.LastSleepCycle < -1)
            throw new ArgumentException("Unsupported or invalid state header.");

        var unique = new HashSet<(string, string)>();
        // Iterates a snapshot because upgrades without a definition are removed from the list
        // inside the loop.
        foreach (var upgrade in state.Upgrades.ToArray())
        {
            // A duplicate pair throws even when the pair has no definition.
            if (!unique.Add((upgrade.BaseId, upgrade.UpgradeId))) throw new ArgumentException("Duplicate saved upgrade.");

            // Upgrades whose base or upgrade definition is gone are dropped with a warning instead
            // of failing the restore.
            if (!_definitions.TryGetValue(upgrade.BaseId, out var _) ||
                !_definitions[upgrade.BaseId].Upgrades.Any(u => u.Id == upgrade.UpgradeId))
            {
                warnings.Add("Dropped saved upgrade without a definition: " + upgrade.BaseId + "/" + upgrade.UpgradeId
                    + " at stage " + upgrade.Stage + ".");
                state.Upgrades.Remove(upgrade);
                continue;
            }

            var def = FindDefinition(upgrade.BaseId, upgrade.UpgradeId);
            if (!Enum.IsDefined(upgrade.Stage) || upgrade.CompletedCycles < 0 || upgrade.RightsPaid < 0
                || upgrade.ConstructionPaid < 0 || upgrade.Tips < 0
                || upgrade.LastSleepCycle < -1 || upgrade.LastSleepCycle > state.LastSleepCycle)
                throw new ArgumentException("Invalid saved upgrade values.");
            // Complete with no cycles is only allowed for permits, and stages ordered before
            // Constructing must have zero cycles.
            if (upgrade.Stage == UpgradeStage.Complete && upgrade.CompletedCycles == 0 && !def.IsPermit
                || upgrade.Stage < UpgradeStage.Constructing && upgrade.CompletedCycles != 0)
                throw new ArgumentException("Saved phase and completion disagree.");
            // A Locked upgrade holds no rights payment, and nothing before Constructing holds a
            // construction payment.
            if (upgrade.Stage == UpgradeStage.Locked && upgrade.RightsPaid != 0
                || upgrade.Stage < UpgradeStage.Constructing && upgrade.ConstructionPaid != 0)
                throw new ArgumentException("Saved payments and ownership disagree.");

            // Runs before the rain check so that a construction completed here also has its delay
            // cleared.
            AdaptCycleCount(upgrade, def, warnings);

            if (upgrade.RainDelayed && upgrade.Stage != UpgradeStage.Constructing)
            {
                warnings.Add("Cleared the rain delay of " + upgrade.BaseId + "/" + upgrade.UpgradeId
                    + ": it is not under construction.");
                upgrade.RainDelayed = false;
                upgrade.RainDelayedCycle = 0;
            }
        }

        // Every defined upgrade missing from the save is added in its default state, so FindState
        // works for all of them after restore.
        foreach (var definition in _definitions.Values)
            foreach (var upgrade in definition.Upgrades)
                if (!unique.Contains((definition.Id, upgrade.Id)))
                    state.Upgrades.Add(new UpgradeState { BaseId = definition.Id, UpgradeId = upgrade.Id });

        // Applies the one-construction-per-base rule after adaptation, so upgrades completed on
        // load no longer count.
        if (state.Upgrades.Where(s => s.Stage == UpgradeStage.Constructing).GroupBy(s => s.BaseId).Any(g => g.Count() > 1))
            throw new ArgumentException("Saved state has simultaneous construction at one base.");
        // Broken prerequisites only produce a warning; the upgrade keeps its saved stage.
        foreach (var upgrade in state.Upgrades.Where(u => u.Stage != UpgradeStage.Locked))
            foreach (var prerequisite in FindDefinition(upgrade.BaseId, upgrade.UpgradeId).Prerequisites)
                if (!state.Upgrades.Any(u => u.BaseId == upgrade.BaseId && u.UpgradeId == prerequisite
                    && u.Stage == UpgradeStage.Complete))
                    warnings.Add("Kept saved upgrade " + upgrade.BaseId + "/" + upgrade.UpgradeId
                        + " although its prerequisite " + prerequisite + " is incomplete.");

        // Rejections are terminal, never active reservations; dropping those from older saves keeps them loadable.
        var droppedTerminal = state.Purchases.RemoveAll(p => p.Result?.Status == PurchaseStatus.Rejected);
        if (droppedTerminal > 0)
            warnings.Add("Dropped " + droppedTerminal + " stored purchase rejection(s) from an older save.");

        // Command ids and receipts must be unique across the saved records, compared ordinally.
        var commands = new HashSet<string>(StringComparer.Ordinal);
        var receipts = new HashSet<string>(StringComparer.Ordinal);
        foreach (var record in state.Purchases.ToArray())
        {
            if (record.Command is null || record.Result is null
                || string.IsNullOrWhiteSpace(record.Command.CommandId) || string.IsNullOrWhiteSpace(record.Command.PayerId)
                || !commands.Add(record.Command.CommandId) || !Enum.IsDefined(record.Result.Status))
                throw new ArgumentException("Invalid saved purchase.");
            // A purchase cannot carry a revision later than the state's own.
            if (record.Result.Revision < 0 || record.Result.Revision > state.Revision)
                throw new ArgumentException("Invalid saved purchase revision.");
            if (record.Result.ReceiptId is not null && !receipts.Add(record.Result.ReceiptId))
                throw new ArgumentException("Duplicate saved payment receipt.");
            // Pending and refund records need a payment request tied to the same command id.
            if (record.Result.Status is PurchaseStatus.PaymentPending or PurchaseStatus.RefundRequired)
            {
                var request = record.Result.Payment;
                if (request is null || request.CommandId != record.Command.CommandId
                    || request.Amount < 0 || string.IsNullOrWhiteSpace(request.PayerId))
                    throw new ArgumentException("Invalid saved pending payment.");
            }
            if (record.Result.Status == PurchaseStatus.PaymentPending)
            {
                // A pending reservation for removed content is dropped with a warning; refund
                // records are kept so the refund can still be settled.
                if (!_definitions.TryGetValue(record.Command.BaseId, out var _) ||
                    !_definitions[record.Command.BaseId].Upgrades.Any(u => u.Id == record.Command.UpgradeId))
                {
                    warnings.Add("Released saved payment for removed content: " + record.Command.CommandId + ".");
                    state.Purchases.Remove(record);
                }
            }
        }
        // Reapplies the reservation rule of CanPurchase to what remains: at most one pending
        // construction per base and one pending purchase per upgrade.
        var activeReservations = state.Purchases
            .Where(p => p.Result.Status == PurchaseStatus.PaymentPending).ToArray();
        if (activeReservations.Where(p => p.Command.Kind == PurchaseKind.Construction)
                .GroupBy(p => p.Command.BaseId).Any(g => g.Count() > 1)
            || activeReservations.GroupBy(p => (p.Command.BaseId, p.Command.UpgradeId)).Any(g => g.Count() > 1))
            throw new ArgumentException("Conflicting saved reservations.");
    }

    // Adapts a saved cycle count to the registered definition: a complete upgrade stays complete, and a
    // construction whose count already reaches the goal completes on load. Tips are stored separately.
    private static void AdaptCycleCount(UpgradeState upgrade, UpgradeDefinition definition, List<string> warnings)
    {
        var where = upgrade.BaseId + "/" + upgrade.UpgradeId;
        // Example: a complete upgrade saved with 3 cycles against a definition of 5 is set to 5
        // and stays complete.
        if (upgrade.Stage == UpgradeStage.Complete && upgrade.CompletedCycles != definition.ConstructionCycles)
        {
            warnings.Add("Saved upgrade " + where + " stays complete; its cycle count changed from "
                + upgrade.CompletedCycles + " to " + definition.ConstructionCycles + ".");
            upgrade.CompletedCycles = definition.ConstructionCycles;
        }
        else if (upgrade.Stage == UpgradeStage.Constructing && upgrade.CompletedCycles >= definition.ConstructionCycles)
        {
            warnings.Add("Saved upgrade " + where + " completes on load; its cycle count changed to "
                + definition.ConstructionCycles + ".");
            // Example: a construction saved with 6 cycles against a definition of 4 becomes
            // Complete with 4 cycles.
            upgrade.Stage = UpgradeStage.Complete;
            upgrade.CompletedCycles = definition.ConstructionCycles;
        }
    }
}
