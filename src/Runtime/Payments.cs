using System.Text.Json;
using Based.Core;
using Based.UI;
using MelonLoader;

namespace Based.Runtime;

/// <summary>
/// Payments for base upgrades. The host authorizes a purchase before any cash
/// moves, the paying player debits its own cash and acknowledges, and the host
/// applies or asks for a refund. Every attempt is kept in a local journal so a
/// crash or lost packet never silently pays or skips a payment.
/// </summary>
public static class Payments
{
    /// <summary>
    /// Every payment packet starts with this marker; both receive handlers ignore any payload
    /// without it, so other traffic on the same bus passes through untouched.
    /// </summary>
    private const string Prefix = "BASED-PAY1:";

    /// <summary>Settled entries kept for a while: the journal is only there for
    /// crashes, and an append-only file would grow for as long as Based is installed.</summary>
    private static readonly TimeSpan SettledEntryLifetime = TimeSpan.FromDays(30);
    /// <summary>
    /// Pruning keeps at most this many settled entries, and drops any settled entry older than the
    /// lifetime even when fewer remain. Unresolved entries are never pruned.
    /// </summary>
    private const int KeptSettledEntries = 50;

    /// <summary>How long a host waits for a player who said hello and then vanished,
    /// before releasing the reservation. Reconnects land well inside this.</summary>
    private static readonly TimeSpan AbsentPayerGrace = TimeSpan.FromSeconds(60);
    private static UpgradeEngine? _engine;
    private static Action? _stateChanged;
    /// <summary>Raised on the buyer's machine when the host confirms a purchase.</summary>
    public static event Action<PurchaseCommand>? PurchaseApplied;
    private static bool _wired;
    private static string _lastTickFailure = "";
    private static string _session = "";
    private static string _status = "";
    private static List<PaymentJournalEntry> _journal = [];
    /// <summary>
    /// Keyed by command ID. Resends of an entry are spaced at least ResendInterval apart by this
    /// timestamp, so a Tick every frame does not flood the host.
    /// </summary>
    private static readonly Dictionary<string, DateTime> LastSent = [];
    /// <summary>
    /// Command IDs already warned about as long-waiting; HashSet.Add returning false keeps the
    /// warning to one per command.
    /// </summary>
    private static readonly HashSet<string> WarnedWaiting = [];
    private static readonly TimeSpan ResendInterval = TimeSpan.FromSeconds(3);
    private const string InsufficientCashDetail = "Insufficient local cash.";
    /// <summary>
    /// Upper bound assumed for the cash balance; a refund's expected readback is clamped to it so a
    /// capped balance is not taken for a failed credit.
    /// </summary>
    private const float CashCap = 999_999_999f;
    private static bool _loaded;
    private static bool _journalBlocked;
    private static bool _journalWriteFailed;
    private static DateTime _nextJournalRetry;
    private static readonly TimeSpan JournalRetryInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Per command: the last send failure text and how many times in a row it repeated, used to
    /// thin out the warning log.
    /// </summary>
    private static readonly Dictionary<string, (string Detail, int Count)> SendFailures = [];
    /// <summary>
    /// Host only, keyed by command ID: the time the payer was last seen connected, or first seen
    /// absent. It starts the grace clock for ReleaseAbandonedPayments.
    /// </summary>
    private static readonly Dictionary<string, DateTime> PayerLastSeen = [];
    private static readonly TimeSpan ReleaseScanInterval = TimeSpan.FromSeconds(1);
    private static DateTime _nextReleaseScan;

    /// <summary>Second opinion of the base layer (placement + construction gate),
    /// consulted before the host starts taking payment. Set by Main.</summary>
    public static Func<PurchaseCommand, string>? ValidatePurchase { get; set; }

    /// <summary>
    /// Journal trouble outranks everything else, then an unacknowledged reconciliation in the
    /// current session, and only then the last ordinary status line.
    /// </summary>
    public static string StatusText => _journalBlocked || _journalWriteFailed
        ? Text.T("The payment journal is unavailable.")
        : _journal.Any(NeedsAttention) ? Text.T("A payment could not be confirmed.") : _status;
    public static string JournalPath => Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, "Based", "payment-journal.json");
    private static bool JournalUnavailable => _journalBlocked || _journalWriteFailed;

    /// <summary>
    /// May run more than once. The handler swap keeps the engine's migration warning subscribed
    /// exactly once. The journal loads only on the first call. The bus handlers are hooked only
    /// once through _wired.
    /// </summary>
    public static void Initialize(UpgradeEngine engine, Action stateChanged)
    {
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
        _stateChanged = stateChanged ?? throw new ArgumentNullException(nameof(stateChanged));
        // Unsubscribing first makes a repeated Initialize with the same engine add no second
        // handler.
        _engine.MigrationWarning -= LogMigrationWarning;
        _engine.MigrationWarning += LogMigrationWarning;
        LoadJournal();
        if (_wired) return;
        NativeBus.HostReceived += OnHostPacket;
        NativeBus.ClientReceived += OnClientPacket;
        _wired = true;
    }

    /// <summary>
    /// An empty ID leaves the session as it was, so an open payment is never orphaned by a blank
    /// save ID. Setting the same ID again changes nothing.
    /// </summary>
    public static void SetSession(string saveId)
    {
        if (string.IsNullOrWhiteSpace(saveId)) { MelonLogger.Warning("[Based/Pay] session unchanged: the save ID is empty."); return; }
        if (_session == saveId) return;
        _session = saveId;
        // Resend timing and absence tracking belong to the old session; clearing them lets the new
        // session resend at once and restart every grace clock.
        LastSent.Clear();
        PayerLastSeen.Clear();
        // Unknown cash outcomes are deliberately retained. A reload may wait
        // for the host, but it must not throw away the client's own proof.
        _status = _journal.Any(e => e.SessionId == saveId && IsOpen(e))
            ? Text.T("An unconfirmed payment is being retried.")
            : "";
        MelonLogger.Msg($"[Based/Pay] session set: {saveId}");
    }

    /// <summary>
    /// Client-side entry point: records the wish, debits only after the host answers
    /// BASED-PAY1:authorize, reports the debit, and expects the host to apply.
    /// </summary>
    public static string Request(PurchaseKind kind, string baseId, string upgradeId)
    {
        // Refusals reach the caller unchanged with their player-facing text. Any other failure is
        // logged and wrapped into one generic message.
        try
        {
        EnsureReady();
        var payer = NativeBus.LocalPlayerId;
        if (string.IsNullOrWhiteSpace(payer)) throw Refuse("the local player has no ID", "The paying player is not available.");
        // At most one open entry per payer, base, upgrade and kind in the session; a second click
        // while the first is pending is refused, not sent twice.
        if (_journal.Any(e =>
                e.SessionId == _session
                && e.Command.PayerId == payer
                && e.Command.BaseId == baseId
                && e.Command.UpgradeId == upgradeId
                && e.Command.Kind == kind
                && IsOpen(e)))
            throw Refuse($"an open payment exists for {baseId}/{upgradeId}", "This purchase already has an open payment.");
        var command = new PurchaseCommand(Guid.NewGuid().ToString("N"), baseId, upgradeId, kind, payer);
        var entry = new PaymentJournalEntry { SessionId = _session, Command = command, State = LocalPaymentState.Requested, CreatedUtc = Clock() };
        _journal.Add(entry);
        // The request must be on disk before it is sent. If the write fails, the in-memory entry
        // is removed again, so memory and file never disagree about a sent request.
        if (!PersistJournal()) { _journal.Remove(entry); throw Refuse("the request could not be journaled", "The payment journal is unavailable."); }
        _status = Text.T("Checking the payment with the host.");
        Send(entry);
        return command.CommandId;
        }
        catch (PurchaseRefused) { throw; }
        catch (Exception ex) { MelonLogger.Error($"[Based/Pay] purchase request failed: {ex}"); throw new InvalidOperationException(Text.T("The purchase could not be started."), ex); }
    }

    /// <summary>Test seam: injectable clock.</summary>
    internal static Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;

    // --- periodic work: journal retry, reservation release, client resend -----

    public static void Tick()
    {
        // Runs periodically. The journal write retry happens even while disconnected. Releasing
        // reservations and resending need a connection.
        try
        {
            if (_engine is null || string.IsNullOrEmpty(_session)) return;
            // After a failed write, PersistJournal is retried at most every JournalRetryInterval;
            // success clears the blocked state.
            if (_journalWriteFailed && Clock() >= _nextJournalRetry) PersistJournal();

            if (!NativeBus.IsConnected) return;
            ReleaseAbandonedPayments();
            ResendOpenEntries();
            _lastTickFailure = "";
        }
        catch (Exception ex)
        {
            // One bad entry must not halt payment retries for the whole session,
            // but the same failure is logged only once in a row.
            var failure = ex.GetType().Name + ": " + ex.Message;
            if (failure != _lastTickFailure) MelonLogger.Error($"[Based/Pay] tick failed; payment retries continue: {ex}");
            _lastTickFailure = failure;
        }
    }

    /// <summary>
    /// Clears the status line only when nothing in this session is still open, so a pending message
    /// is not hidden.
    /// </summary>
    public static void ClearSettledStatus()
    {
        if (!_journal.Any(e => e.SessionId == _session && IsOpen(e))) _status = "";
    }

    /// <summary>
    /// A save session is over. The journal keeps the entries for the next one.
    /// </summary>
    public static void ResetForMenu()
    {
        // Open entries survive the return to the menu; they are retried when the same save session
        // is set again.
        var unresolved = _journal.Count(e => e.SessionId == _session && IsOpen(e));
        if (unresolved > 0) MelonLogger.Warning($"[Based/Pay] menu entered with {unresolved} open payment(s); journal retained.");
        _session = "";
        LastSent.Clear();
        PayerLastSeen.Clear();
        _status = "";
    }

    private static void LogMigrationWarning(string message) => MelonLogger.Warning($"[Based/Save] {message}");

    /// <summary>
    /// Marks a refusal whose message is already localized for the player, so Request can pass it
    /// through without wrapping.
    /// </summary>
    private sealed class PurchaseRefused(string playerText) : InvalidOperationException(playerText);

    private static PurchaseRefused Refuse(string logReason, string playerKey)
    {
        MelonLogger.Warning($"[Based/Pay] purchase refused: {logReason}.");
        return new(Text.T(playerKey));
    }

    private static void EnsureReady()
    {
        if (_engine is null) throw Refuse("payments are not initialized", "Payments are not ready yet.");
        if (string.IsNullOrEmpty(_session)) throw Refuse("no save session is set", "Payments are not ready yet.");
        if (JournalUnavailable) throw Refuse("the journal is unavailable", "The payment journal is unavailable.");
        if (!NativeBus.Start() || !NativeBus.IsConnected) throw Refuse("the transport is not connected", "The payment connection is not ready.");
    }

    /// <summary>
    /// Settled and Declined are final outcomes; ReconcileRequired is neither open nor settled. It
    /// waits for a person and is never resent or pruned.
    /// </summary>
    private static bool IsSettled(PaymentJournalEntry entry) => entry.State is LocalPaymentState.Settled or LocalPaymentState.Declined;
    private static bool IsOpen(PaymentJournalEntry entry) => !IsSettled(entry) && entry.State != LocalPaymentState.ReconcileRequired;
    /// <summary>
    /// Only reconciliation entries of the current session raise the banner, and only until a later
    /// settled purchase of the same item clears it.
    /// </summary>
    private static bool NeedsAttention(PaymentJournalEntry entry) => entry.SessionId == _session && entry.State == LocalPaymentState.ReconcileRequired && !entry.AttentionCleared;

    /// <summary>
    /// A host reason that contains a space is shown as it stands, as free text; any other unknown
    /// code becomes the generic host decline.
    /// </summary>
    private static string ReasonText(string reason) => reason switch
    {
        "refunded" => Text.T("Payment refunded."),
        "payment-declined" => Text.T("Not enough cash."),
        "cancelled-before-payment" => Text.T("Purchase cancelled."),
        "save-session-mismatch" => Text.T("This payment belongs to a different save."),
        "prerequisite-incomplete" => Text.T("Finish the previous upgrade first."),
        "rights-already-owned" => Text.T("The rights are already owned."),
        "construction-unavailable" => Text.T("Construction cannot be ordered right now."),
        "construction-active" => Text.T("Construction is already running here."),
        "purchase-pending" => Text.T("Another payment for this is still open."),
        "invalid-purchase-kind" or "unknown-base" or "unknown-upgrade" => Text.T("This upgrade is not available."),
        _ => reason.Contains(' ') ? reason : Text.T("The host declined this purchase.")
    };

    /// <summary>
    /// Re-announce every open entry of the local player. All legs are idempotent
    /// (duplicates carry the same command and receipt and change nothing twice).
    /// </summary>
    private static void ResendOpenEntries()
    {
        // Only the local player's own open entries are resent; another payer's entries are never
        // announced from this machine.
        var local = NativeBus.LocalPlayerId;
        foreach (var entry in _journal.Where(e => e.SessionId == _session && e.Command.PayerId == local && IsOpen(e)).ToArray())
        {
            // While the journal cannot be written, a request that has not been answered is not
            // pushed further. Later legs keep resending because their cash already moved or was
            // declined.
            if (JournalUnavailable && entry.State == LocalPaymentState.Requested) continue;
            if (!LastSent.TryGetValue(entry.Command.CommandId, out var last) || Clock() - last >= ResendInterval)
            {
                // These entries are deliberately kept: ownership of a payment must not be guessed.
                if (entry.CreatedUtc != default && Clock() - entry.CreatedUtc > TimeSpan.FromSeconds(15) && WarnedWaiting.Add(entry.Command.CommandId))
                    MelonLogger.Warning($"[Based/Pay] awaiting host settlement; journal retained: {entry.Command.CommandId}");
                Send(entry);
            }
        }
    }
    /// <summary>
    /// A hosting player whose client said hello and then vanished holds a pending
    /// reservation nobody can use. Released after a grace period; reconnects land
    /// well inside it. Per-command, because one absent payer must not cancel
    /// purchases belonging to another player still in the session.
    /// </summary>
    private static void ReleaseAbandonedPayments()
    {
        // Host only, and at most one scan per ReleaseScanInterval.
        if (!NativeBus.IsHost || _engine is null || Clock() < _nextReleaseScan) return;
        _nextReleaseScan = Clock() + ReleaseScanInterval;
        var pending = _engine.PendingPurchases();
        // Absence records for commands no longer pending are dropped, so the map cannot grow
        // without bound.
        foreach (var stale in PayerLastSeen.Keys.Where(id => pending.All(p => p.Command.CommandId != id)).ToArray()) PayerLastSeen.Remove(stale);
        if (pending.Count == 0 || string.IsNullOrEmpty(NativeBus.LocalPlayerId)) return;
        var now = Clock();
        foreach (var record in pending)
        {
            var id = record.Command.CommandId;
            // A connected payer, or a first sighting, only records the current time. The grace
            // clock therefore starts at the first scan that finds the payer gone, not when the
            // purchase began. Example: absent at second 10 is released at the first scan from
            // second 70 onward.
            if (NativeBus.IsPlayerConnected(record.Command.PayerId) || !PayerLastSeen.TryGetValue(id, out var absentSince))
            { PayerLastSeen[id] = now; continue; }
            if (now - absentSince < AbsentPayerGrace) continue;
            _engine.ReleasePurchase(id);
            PayerLastSeen.Remove(id);
            MelonLogger.Warning($"[Based/Pay] released reservation of absent payer {record.Command.PayerId}: {id}");
            NotifyStateChanged();
        }
    }

    /// <summary>
    /// The packet type follows from the local state. Declined and PaymentDeclined both send a
    /// negative ack so the host can undo its reservation. Every other state sends nothing.
    /// </summary>
    private static void Send(PaymentJournalEntry entry)
    {
        var op = entry.State switch
        {
            LocalPaymentState.Requested => "request",
            LocalPaymentState.Debited => "ack",
            LocalPaymentState.Refunded => "refund-ack",
            LocalPaymentState.Declined => "ack",
            LocalPaymentState.PaymentDeclined => "ack",
            _ => null
        };
        if (op is null) { MelonLogger.Warning($"[Based/Pay] nothing to send for {entry.Command.CommandId} in state {entry.State}."); return; }
        var packet = new PaymentPacket { Op = op, SessionId = entry.SessionId, Command = entry.Command };
        switch (entry.State)
        {
            case LocalPaymentState.Debited:
                packet.Acknowledgement = new PaymentAcknowledgement(true, entry.ReceiptId, entry.Command.PayerId, entry.Amount);
                break;
            case LocalPaymentState.Refunded:
                packet.ReceiptId = entry.ReceiptId;
                break;
            case LocalPaymentState.Declined or LocalPaymentState.PaymentDeclined:
                packet.Acknowledgement = new PaymentAcknowledgement(false, "", entry.Command.PayerId, 0);
                break;
        }
        // Stamped before the send, so a failing transport is also retried no faster than
        // ResendInterval.
        LastSent[entry.Command.CommandId] = Clock();
        try
        {
            NativeBus.SendToHost(Encode(packet));
            if (SendFailures.Remove(entry.Command.CommandId))
                MelonLogger.Msg($"[Based/Pay] transport send recovered; settlement still requires host acknowledgement: {entry.Command.CommandId}");
        }
        catch (Exception ex)
        {
            // The entry stays in the journal and the next resend tries again.
            // Say so instead of leaving a silently-dead purchase.
            var failure = ex.GetType().Name + ": " + ex.Message;
            var failures = SendFailures.TryGetValue(entry.Command.CommandId, out var current) ? current : (Detail: "", Count: 0);
            var count = failures.Detail == failure ? failures.Count + 1 : 1;
            SendFailures[entry.Command.CommandId] = (failure, count);
            // Identical failures are logged on the 1st, 20th, 40th and later multiples; a changed
            // failure text starts the count again at 1.
            if (count == 1 || count % 20 == 0)
                MelonLogger.Warning($"[Based/Pay] send failed; payment retained: {entry.Command.CommandId} attempts={count} {ex.GetType().Name}: {ex.Message}");
        }
    }

    // --- host side: ask before debit ------------------------------------------

    private static void OnHostPacket(int peer, string payload)
    {
        // Packets without the marker belong to something else and are ignored without a log.
        if (!payload.StartsWith(Prefix, StringComparison.Ordinal)) return;
        if (!NativeBus.IsHost) { MelonLogger.Warning("[Based/Pay] ignored a host-bound payment packet on a client."); return; }
        if (_engine is null) { MelonLogger.Warning("[Based/Pay] ignored a payment packet before initialization."); return; }
        var packet = Decode(payload);
        if (packet.Command is null) throw new ArgumentException("Payment packet has no command.");
        // The payer in the packet must equal the player bound to the sending connection, so no
        // peer can pay or acknowledge for someone else.
        var authenticated = NativeBus.PeerPlayerId(peer);
        if (string.IsNullOrWhiteSpace(authenticated) || authenticated != packet.Command.PayerId)
        { MelonLogger.Warning("[Based/Pay] rejected payment with a payer outside its authenticated connection."); return; }
        if (string.IsNullOrEmpty(_session))
        {
            // The host has not loaded its own save yet (timing). A "rejected" reply
            // here would be journaled by the client and end the retry for good.
            MelonLogger.Warning($"[Based/Pay] host save session is not known yet; the client retries: {packet.Command.CommandId}");
            return;
        }
        if (packet.SessionId != _session)
        {
            MelonLogger.Warning($"[Based/Pay] payment from another save session: {packet.Command.CommandId}");
            Reply(peer, packet.Command, new PurchaseResult(PurchaseStatus.Rejected, "save-session-mismatch", _engine.Revision, null, null));
            return;
        }
        var existing = _engine.FindPurchase(packet.Command.CommandId);
        // The same ID with a different command body is refused rather than treated as a resend.
        if (existing is not null && existing.Command != packet.Command)
        {
            MelonLogger.Warning($"[Based/Pay] command ID conflict: {packet.Command.CommandId}");
            Reply(peer, packet.Command, new PurchaseResult(PurchaseStatus.Rejected, "command-id-conflict", _engine.Revision, null, null));
            return;
        }
        // Taken before handling so a change notification is raised only when the engine state
        // actually moved.
        var revisionBefore = _engine.Revision;
        var versionBefore = _engine.PurchaseVersion;
        PurchaseResult? result = packet.Op switch
        {
            "request" when existing is not null => _engine.BeginPurchase(packet.Command), // idempotent resend
            "request" => ValidatePurchase?.Invoke(packet.Command) is { } refused
                ? new PurchaseResult(PurchaseStatus.Rejected, refused, _engine.Revision, null, null)
                : _engine.BeginPurchase(packet.Command),
            "ack" => AcknowledgeOrCancel(packet, existing, authenticated),
            "refund-ack" => _engine.AcknowledgeRefund(packet.Command.CommandId, packet.ReceiptId),
            _ => throw new ArgumentException($"Unknown Based payment operation: {packet.Op}")
        };
        // A null result means the packet was dropped, for example an acknowledgement from the
        // wrong payer, and gets no reply.
        if (result is null) return;
        // A clean refusal changes nothing, so nobody else needs a redraw.
        if (_engine.Revision != revisionBefore || _engine.PurchaseVersion != versionBefore) NotifyStateChanged();
        Reply(peer, packet.Command, result);
    }

    private static PurchaseResult? AcknowledgeOrCancel(PaymentPacket packet, PurchaseRecord? existing, string payer)
    {
        var acknowledgement = packet.Acknowledgement;
        // The ack's payer must be the authenticated sender; other acks are dropped without a
        // reply.
        if (acknowledgement is null || acknowledgement.PayerId != payer)
        {
            MelonLogger.Warning("[Based/Pay] rejected acknowledgement without matching host authorization.");
            return null;
        }
        // The base may have changed while the payer was paying; check it again
        // before the paid reservation is accepted.
        if (acknowledgement.Succeeded && existing is not null && existing.Result.Status == PurchaseStatus.Authorized
            && ValidatePurchase?.Invoke(packet.Command) is not null)
            _engine!.CancelPurchase(packet.Command.CommandId);
        // Called even after a cancel, so the engine answers the paid ack of a cancelled
        // reservation itself, presumably with a refund request.
        var result = _engine!.AcknowledgePayment(packet.Command.CommandId, acknowledgement);
        if (existing is null)
            MelonLogger.Warning($"[Based/Pay] acknowledgement without a reservation answered with {result.Reason}: {packet.Command.CommandId}");
        return result;
    }

    private static void NotifyStateChanged()
    {
        // A failing UI handler must not break payment handling.
        try { _stateChanged?.Invoke(); }
        catch (Exception ex) { MelonLogger.Error($"[Based/Pay] state change handler failed: {ex}"); }
    }

    private static void Reply(int peer, PurchaseCommand command, PurchaseResult result)
    {
        // The status picks the client handler: authorize starts the debit, refund credits cash
        // back, and result closes or settles the entry.
        var opPayload = result.Status switch { PurchaseStatus.Authorized => "authorize", PurchaseStatus.RefundRequired => "refund", _ => "result" };
        // The requester's link can die while the host is answering. Its journal
        // keeps the attempt and resends; never let one bad send escape the
        // packet handler.
        try { NativeBus.SendToPeer(peer, Encode(new PaymentPacket { Op = opPayload, SessionId = _session, Command = command, Result = result })); }
        catch (Exception ex) { MelonLogger.Warning($"[Based/Pay] reply to peer {peer} failed; the client retries: {ex.GetType().Name}: {ex.Message}"); }
    }

    private static void OnClientPacket(string payload)
    {
        if (!payload.StartsWith(Prefix, StringComparison.Ordinal)) return;
        var packet = Decode(payload);
        if (packet.Command is null || packet.Result is null) throw new ArgumentException("Incomplete host payment packet.");
        // Matches on ID and full command body, so a forged or mismatched result cannot touch
        // another entry.
        var entry = _journal.Find(e => e.Command.CommandId == packet.Command.CommandId && e.Command == packet.Command);
        if (entry is null) { MelonLogger.Warning("[Based/Pay] ignored host payment result without a local request."); return; }
        // An answer from another save must settle the entry rather than leave
        // the attempt open forever.
        if (packet.SessionId != entry.SessionId || packet.SessionId != _session) { SettleForeignSession(entry); return; }
        // The entry may be a different player's entry kept in this journal, for example from a
        // shared install; this machine never moves cash for it.
        if (entry.Command.PayerId != NativeBus.LocalPlayerId)
        { MelonLogger.Warning($"[Based/Pay] ignored host payment result for another player: {entry.Command.CommandId}"); return; }
        switch (packet.Op)
        {
            case "authorize": OnAuthorize(entry, packet.Result); break;
            case "refund": OnRefund(entry, packet.Result); break;
            case "result": OnResult(entry, packet.Result); break;
            default: throw new ArgumentException($"Unknown host payment operation: {packet.Op}");
        }
    }
    /// <summary>
    /// The host answered from a save this entry does not belong to. Before any
    /// cash moved, settle the attempt as foreign; with cash already out, freeze
    /// for reconciliation so the debit is paid back by hand, never silently.
    /// </summary>
    private static void SettleForeignSession(PaymentJournalEntry entry)
    {
        MelonLogger.Warning($"[Based/Pay] host answered from another save for {entry.Command.CommandId} in state {entry.State}.");
        switch (entry.State)
        {
            case LocalPaymentState.Requested:
            case LocalPaymentState.Refunded:
            case LocalPaymentState.PaymentDeclined:
                entry.State = LocalPaymentState.Declined;
                entry.Detail = "Host answered from a different save.";
                PersistJournal();
                _status = Text.T("This payment belongs to a different save.");
                break;
            case LocalPaymentState.DebitStarted:
            case LocalPaymentState.Debited:
            case LocalPaymentState.RefundStarted:
                MarkReconcile(entry, "Payment answer belongs to a different save.");
                break;
            default:
                break; // Settled/Declined/ReconcileRequired: already accounted for.
        }
    }

    private static void OnAuthorize(PaymentJournalEntry entry, PurchaseResult result)
    {
        // Only a fresh request debits. A repeated authorize after the debit falls through and
        // re-sends the ack with the same receipt, so cash moves once.
        if (entry.State == LocalPaymentState.Requested)
        {
            var request = result.Payment;
            // A negative amount would credit cash through the debit call, so such an authorization
            // is declined like any mismatch.
            if (request is null || request.CommandId != entry.Command.CommandId || request.PayerId != entry.Command.PayerId || request.Amount < 0)
            {
                MelonLogger.Error($"[Based/Pay] host authorization does not match purchase {entry.Command.CommandId}; declining it.");
                entry.State = LocalPaymentState.PaymentDeclined;
                entry.Detail = "Host authorization did not match this purchase.";
                PersistJournal();
            }
            else Debit(entry, request.Amount);
        }
        // Debit can leave the entry Debited or PaymentDeclined, or reconciliation; only the first
        // two, and Declined, are answered.
        if (entry.State is LocalPaymentState.Debited or LocalPaymentState.PaymentDeclined or LocalPaymentState.Declined)
        {
            // Always answer once IN the decline case: the host rolls back on a
            // "declined" ack, and silence here would strand the host's reservation.
            Send(entry);
            return;
        }
        MelonLogger.Msg($"[Based/Pay] authorization needs no answer in state {entry.State}: {entry.Command.CommandId}");
    }
    private static void OnRefund(PaymentJournalEntry entry, PurchaseResult result)
    {
        // Only a confirmed debit is refunded. Once Refunded, repeats only re-send the refund ack,
        // so the credit happens once.
        if (entry.State == LocalPaymentState.Debited) Refund(entry, result);
        if (entry.State == LocalPaymentState.Refunded) { Send(entry); return; }
        MelonLogger.Warning($"[Based/Pay] refund request not carried out in state {entry.State}: {entry.Command.CommandId}");
    }
    private static void OnResult(PaymentJournalEntry entry, PurchaseResult result)
    {
        if (result.Status == PurchaseStatus.Applied)
        {
            // An applied result without a proven local debit is frozen for a person to look at
            // instead of being counted as paid.
            if (entry.State is not LocalPaymentState.Debited and not LocalPaymentState.Settled and not LocalPaymentState.ReconcileRequired)
            {
                MarkReconcile(entry, "Host applied purchase without a confirmed local debit.");
                return;
            }
            // A host confirmation can settle an entry under reconciliation because the host's own
            // record shows the payment took effect.
            if (entry.State == LocalPaymentState.ReconcileRequired) MelonLogger.Msg($"[Based/Pay] host applied a payment under reconciliation: {entry.Command.CommandId}");
            bool confirmed = entry.State == LocalPaymentState.Settled;
            entry.State = LocalPaymentState.Settled;
            _status = Text.T("Payment confirmed.");
            if (!confirmed) PurchaseApplied?.Invoke(entry.Command);
            ClearOlderAttention(entry);
            PersistJournal();
            return;
        }
        if (result.Status != PurchaseStatus.Rejected)
        {
            MelonLogger.Warning($"[Based/Pay] ignored result status {result.Status} for {entry.Command.CommandId}");
            return;
        }
        switch (entry.State)
        {
            // Cash has already left without a refund offer; it is frozen rather than declined so
            // the debit is not forgotten.
            case LocalPaymentState.Debited:
                MarkReconcile(entry, $"Host rejected a locally debited payment without refund authorization: {result.Reason}");
                break;
            case LocalPaymentState.Settled:
            case LocalPaymentState.ReconcileRequired:
                MelonLogger.Warning($"[Based/Pay] rejection {result.Reason} ignored in state {entry.State}: {entry.Command.CommandId}");
                break;
            default:
                MelonLogger.Msg($"[Based/Pay] purchase closed: {entry.Command.CommandId} {result.Reason}");
                // The host's payment-declined reason shows "not enough cash" only when the local
                // check found that. Other local declines, such as a journal fault, show a neutral
                // text.
                var insufficientCash = result.Reason == "payment-declined" && entry.Detail != InsufficientCashDetail;
                entry.State = LocalPaymentState.Declined;
                _status = insufficientCash ? Text.T("The purchase could not be started.") : ReasonText(result.Reason);
                PersistJournal();
                break;
        }
    }

    /// <summary>
    /// A settled purchase hides the attention banner of earlier unresolved
    /// entries for the same purchase; the entries themselves stay in the journal.
    /// </summary>
    private static void ClearOlderAttention(PaymentJournalEntry settled)
    {
        foreach (var other in _journal.Where(e => e != settled && NeedsAttention(e)
            && e.Command.PayerId == settled.Command.PayerId && e.Command.BaseId == settled.Command.BaseId
            && e.Command.UpgradeId == settled.Command.UpgradeId && e.Command.Kind == settled.Command.Kind))
        {
            other.AttentionCleared = true;
            MelonLogger.Warning($"[Based/Pay] banner closed by a later purchase; unresolved entry kept in the journal: {other.Command.CommandId}");
        }
    }

    private static void Debit(PaymentJournalEntry entry, int amount)
    {
        // The state changes without a write because the journal cannot hold it; the negative ack
        // still reaches the host from memory.
        if (JournalUnavailable)
        {
            MelonLogger.Error($"[Based/Pay] debit declined because the journal is unavailable: {entry.Command.CommandId}");
            entry.State = LocalPaymentState.PaymentDeclined;
            entry.Detail = "Payment journal unavailable.";
            return;
        }
        var before = S1API.Money.Money.GetCashBalance();
        // A NaN or infinite balance is treated like too little cash; nothing is debited.
        if (!float.IsFinite(before) || before < amount)
        {
            MelonLogger.Msg($"[Based/Pay] debit declined; cash {before} for amount {amount}: {entry.Command.CommandId}");
            entry.State = LocalPaymentState.PaymentDeclined;
            entry.Detail = InsufficientCashDetail;
            _status = Text.T("Not enough cash.");
            PersistJournal();
            return;
        }
        entry.Amount = amount;
        entry.Before = before;
        // The expected balance is stored before the change, so the readback and any later
        // reconciliation can compare against it. Example: 1000 cash and amount 250 gives After
        // 750.
        entry.After = before - amount;
        // A fresh receipt per debit; only a refund naming this receipt may credit cash back.
        entry.ReceiptId = Guid.NewGuid().ToString("N");
        entry.State = LocalPaymentState.DebitStarted;
        // The intent must be durable before money moves; on write failure the
        // host sees a decline and nothing was debited.
        if (!PersistJournal())
        {
            entry.State = LocalPaymentState.PaymentDeclined;
            entry.Amount = 0;
            entry.ReceiptId = "";
            entry.Detail = "Payment journal could not record the debit.";
            return;
        }
        try
        {
            S1API.Money.Money.ChangeCashBalance(-amount, true, true);
            var after = S1API.Money.Money.GetCashBalance();
            // Tolerates float rounding only; any other difference means the game did not move
            // exactly this amount.
            if (Math.Abs(after - entry.After) > 0.01f)
            {
                MarkReconcile(entry, $"Cash debit readback {after} differed from the expected {entry.After}.");
                return;
            }
        }
        catch (Exception ex)
        {
            // One failed debit must mark THIS purchase for manual reconciliation
            // instead of escaping into the client's receive path.
            MarkReconcile(entry, $"Debit failed: {ex.GetType().Name}: {ex.Message}", ex);
            return;
        }
        entry.State = LocalPaymentState.Debited;
        PersistJournal();
        _status = Text.T("Cash deducted, waiting for the host.");
        MelonLogger.Msg($"[Based/Pay] debited {amount}: {entry.Command.CommandId}");
    }

    private static void Refund(PaymentJournalEntry entry, PurchaseResult result)
    {
        // Only an answer that names THIS debit's receipt, amount and payer may
        // credit cash; every other shape goes to reconciliation.
        if (result.ReceiptId != entry.ReceiptId || result.Payment?.Amount != entry.Amount || result.Payment.PayerId != entry.Command.PayerId)
        {
            MarkReconcile(entry, "Refund does not match the confirmed debit receipt.");
            return;
        }
        var before = S1API.Money.Money.GetCashBalance();
        if (!float.IsFinite(before)) { MarkReconcile(entry, "Cash balance unavailable for refund."); return; }
        entry.RefundBefore = before;
        // The expected balance after the refund is capped at the cash cap.
        entry.RefundAfter = Math.Min(before + entry.Amount, CashCap);
        entry.State = LocalPaymentState.RefundStarted;
        // Without a durable RefundStarted record, no cash moves. The entry returns to Debited so
        // the host's next refund message tries again.
        if (!PersistJournal()) { MelonLogger.Warning($"[Based/Pay] refund postponed until the journal can record it: {entry.Command.CommandId}"); entry.State = LocalPaymentState.Debited; return; }
        try
        {
            S1API.Money.Money.ChangeCashBalance(entry.Amount, true, true);
            var after = S1API.Money.Money.GetCashBalance();
            // Only a shortfall is frozen. A higher balance can come from other income at the same
            // moment and is accepted with a warning.
            if (after < entry.RefundAfter - 0.01f)
            {
                MarkReconcile(entry, $"Cash refund readback {after} is below the expected {entry.RefundAfter}.");
                return;
            }
            if (after > entry.RefundAfter + 0.01f)
                MelonLogger.Warning($"[Based/Pay] refund readback {after} is above the expected {entry.RefundAfter}; accepted: {entry.Command.CommandId}");
            if (before + entry.Amount > CashCap)
                MelonLogger.Warning($"[Based/Pay] refund clipped by the cash cap at {CashCap}: {entry.Command.CommandId}");
        }
        catch (Exception ex)
        {
            MarkReconcile(entry, $"Refund failed: {ex.GetType().Name}: {ex.Message}", ex);
            return;
        }
        entry.State = LocalPaymentState.Refunded;
        PersistJournal();
        MelonLogger.Msg($"[Based/Pay] refunded {entry.Amount}: {entry.Command.CommandId}");
    }
    /// <summary>
    /// Always writes the journal, so a frozen entry survives a restart even when nothing else is
    /// written.
    /// </summary>
    private static void MarkReconcile(PaymentJournalEntry entry, string detail, Exception? cause = null)
    {
        entry.State = LocalPaymentState.ReconcileRequired;
        entry.Detail = detail;
        MelonLogger.Error($"[Based/Pay] reconciliation required for {entry.Command.CommandId}: {detail}; journal={JournalPath}{(cause is null ? "" : " " + cause)}");
        PersistJournal();
    }

    private static void LoadJournal()
    {
        // Loaded once per process; a second Initialize must not overwrite entries that were
        // changed in memory.
        if (_loaded) return;
        _loaded = true;
        var backup = JournalPath + ".bak";
        // With neither file present, the journal starts empty. With only the backup, the primary
        // counts as lost and recovery goes through the backup.
        if (!File.Exists(JournalPath) && !File.Exists(backup)) return;
        try
        {
            if (!File.Exists(JournalPath)) throw new FileNotFoundException("Journal is missing but a backup exists.", JournalPath);
            _journal = ReadJournal(JournalPath);
            // A started cash change whose result was never recorded may or may not have happened,
            // so it is frozen, never retried.
            foreach (var entry in _journal.Where(e => e.State is LocalPaymentState.DebitStarted or LocalPaymentState.RefundStarted))
                FreezeForReconcile(entry, "Process stopped during a cash change; it is unknown whether the cash moved.");
            MelonLogger.Msg($"[Based/Pay] journal loaded: {_journal.Count} entries.");
            PersistJournal();
        }
        catch (Exception ex)
        {
            MelonLogger.Error($"[Based/Pay] journal load failed; trying the backup: {JournalPath} {ex}");
            try
            {
                var recovered = ReadJournal(backup);
                // The unreadable primary is kept aside as .corrupt for manual repair before the
                // next write replaces it.
                if (File.Exists(JournalPath)) File.Move(JournalPath, JournalPath + ".corrupt", true);
                _journal = recovered;
                // The backup can lag one write behind, so every open entry in it may already have
                // moved further; all are frozen.
                foreach (var entry in _journal.Where(IsOpen))
                    FreezeForReconcile(entry, "Recovered from the journal backup, which can be one step behind.");
                MelonLogger.Warning($"[Based/Pay] journal recovered from backup: {_journal.Count} entries.");
                PersistJournal();
            }
            catch (Exception backupEx)
            {
                // From here on PersistJournal refuses to write and Request refuses purchases, so
                // the unreadable files stay as they are.
                _journalBlocked = true;
                MelonLogger.Error($"[Based/Pay] journal backup unusable; purchases blocked until the file is repaired: {backup} {backupEx}");
            }
        }
    }

    private static List<PaymentJournalEntry> ReadJournal(string path)
    {
        var loaded = JsonSerializer.Deserialize<List<PaymentJournalEntry>>(File.ReadAllText(path)) ?? throw new InvalidDataException("Journal is null.");
        // A journal with an unknown state, negative amount, missing IDs or duplicate command IDs
        // counts as corrupt as a whole, not in part.
        if (loaded.Any(e => e is null || e.Command is null || !Enum.IsDefined(typeof(LocalPaymentState), e.State) || e.Amount < 0 || string.IsNullOrWhiteSpace(e.SessionId) || string.IsNullOrWhiteSpace(e.Command.CommandId))
            || loaded.GroupBy(e => e.Command.CommandId).Any(g => g.Count() != 1))
            throw new InvalidDataException("Journal identities are invalid.");
        return loaded;
    }

    /// <summary>Cash or player state cannot be proven after the process stopped: never retry automatically.</summary>
    private static void FreezeForReconcile(PaymentJournalEntry entry, string detail)
    {
        MelonLogger.Warning($"[Based/Pay] payment needs reconciliation after {entry.State}: {entry.Command.CommandId} {detail}");
        entry.State = LocalPaymentState.ReconcileRequired;
        entry.Detail = detail;
    }

    private static bool PersistJournal()
    {
        // A journal that never loaded is not "empty": writing now would replace
        // everything an operator might still recover with a file holding only
        // the current session's entries.
        if (_journalBlocked)
        {
            MelonLogger.Warning("[Based/Pay] journal write skipped; the journal on disk could not be read.");
            return false;
        }
        try
        {
            PruneJournal();
            Directory.CreateDirectory(Path.GetDirectoryName(JournalPath)!);
            // Writing to a temporary file and swapping it in means a crash leaves either the old
            // or the new complete file, never half of one.
            var temporary = JournalPath + ".tmp";
            using (var file = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(file, _journal, new JsonSerializerOptions { WriteIndented = true });
                // Flush(true) pushes the bytes to disk before the swap, so the replace never
                // points at data that is still buffered.
                file.Flush(true);
            }
            // .bak is the one-step-behind copy that makes the journal survive a
            // torn write of the primary (LoadJournal reads it as a fallback).
            if (File.Exists(JournalPath)) File.Replace(temporary, JournalPath, JournalPath + ".bak");
            else File.Move(temporary, JournalPath);
            if (_journalWriteFailed) MelonLogger.Msg($"[Based/Pay] journal write recovered: {JournalPath}");
            _journalWriteFailed = false;
            return true;
        }
        catch (Exception ex)
        {
            // Logged only on the first failure in a row; the retry time is reset on every failure.
            if (!_journalWriteFailed) MelonLogger.Error($"[Based/Pay] journal write failed; purchases blocked until it recovers: {JournalPath} {ex}");
            _journalWriteFailed = true;
            _nextJournalRetry = Clock() + JournalRetryInterval;
            return false;
        }
    }

    private static void PruneJournal()
    {
        // Keep unresolved entries and recent history; only old settled ones go.
        var cutoff = Clock() - SettledEntryLifetime;
        // Settled entries, newest first: whatever lies beyond the first 50, or is older than 30
        // days, is dropped. An entry without a time, which sorts as oldest, is removed.
        var remove = _journal.Where(IsSettled).OrderByDescending(e => e.CreatedUtc)
            .Where((e, index) => index >= KeptSettledEntries || e.CreatedUtc < cutoff).ToHashSet();
        if (remove.Count == 0) return;
        _journal.RemoveAll(remove.Contains);
        foreach (var entry in remove)
        {
            LastSent.Remove(entry.Command.CommandId);
            // A new session must not inherit a recycled command ID's resend
            // timing, warning suppression or failure count.
            WarnedWaiting.Remove(entry.Command.CommandId);
            SendFailures.Remove(entry.Command.CommandId);
        }
        MelonLogger.Msg($"[Based/Pay] pruned {remove.Count} settled journal entries.");
    }

    private static string Encode(PaymentPacket packet) => Prefix + JsonSerializer.Serialize(packet);
    /// <summary>
    /// Strips the marker before parsing; a payload that is not JSON throws out to the caller.
    /// </summary>
    private static PaymentPacket Decode(string packet) => JsonSerializer.Deserialize<PaymentPacket>(packet[Prefix.Length..]) ?? throw new ArgumentException("Payment packet is null.");
}
