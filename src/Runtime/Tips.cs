/*
 * Runs the foreman's tip exchange, in which the player gives cash or hotbar product toward an
 * upgrade that is being built, and the tips lower the litter count. Build turns the running
 * upgrade into an Offer, stores it per base in Offers and writes the dialogue nodes. The handlers
 * that Bind attaches read that stored Offer when a choice is picked. The player pays first, then
 * Submit either counts the tip at once on the host or queues it in Waiting, and Tick resends it
 * until the host acks. A refusal runs the stored refund, and the tip id lets the host count each
 * tip once even when it is sent again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Based.Content;
using Based.UI;
using Newtonsoft.Json;
using S1API.Entities;
using S1API.Entities.Dialogue;
using UnityEngine;

namespace Based.Runtime;

/// <summary>
/// The "Give a tip" choice in the foreman's dialogue: cash in shares of the tip cap, or product from the player's hotbar.
/// </summary>
internal static class Tips
{
    /// <summary>
    /// Prefix that marks tip messages on the shared NativeBus. Each handler ignores payloads that
    /// lack it and strips it before parsing the JSON.
    /// </summary>
    private const string Wire = "BASED-TIP1:";

    /// <summary>
    /// Subscribes once; without the _listening guard, a second call would add the handlers again,
    /// and each message would then be handled twice.
    /// </summary>
    internal static void Listen()
    {
        if (_listening) return;
        NativeBus.HostReceived += ReceiveHost;
        NativeBus.ClientReceived += ReceiveClient;
        _listening = true;
    }

    /// <summary>
    /// Tips still in Waiting lose their refund closures here, so that money or product is gone.
    /// Offers and Bound are emptied too, so the next save builds and binds everything again.
    /// </summary>
    internal static void Reset()
    {
        foreach (var pending in Waiting.Values)
            Mod.Warn($"Tip {pending.Packet.Id} ({pending.What}) had no answer from the host when the save closed; it is not refunded.");
        Waiting.Clear();
        Offers.Clear();
        Bound.Clear();
    }

    /// <summary>
    /// Returns the first site on this base whose upgrade under construction has a positive price. A
    /// free build or an idle site is skipped, and if none qualifies the result is null.
    /// </summary>
    private static (SiteDefinition Site, string UpgradeId)? Target(string baseId)
    {
        foreach (var site in Mod.Sites.Where(s => s.Base.Id == baseId))
        {
            var upgrade = Mod.Constructing(site);
            if (upgrade is not null && site.UpgradeOf(upgrade).ConstructionPrice > 0) return (site, upgrade);
        }
        return null;
    }

    /// <summary>
    /// A price of 5000 gives a cap of round(5000 * 0.1) = 500.
    /// </summary>
    internal static int Cap(SiteDefinition site, string upgradeId)
        => Mathf.RoundToInt(site.UpgradeOf(upgradeId).ConstructionPrice * CapShare);

    /// <summary>
    /// Scales litter down by the share of the cap already tipped. For example, full 20, tips 250
    /// and cap 500 give a share of 0.5, so the result is 10. A cap of 0 leaves the full count, and
    /// tips above the cap clamp to a count of 0.
    /// </summary>
    internal static int LitterCount(SiteDefinition site, string upgradeId, int full, out int tips, out int cap)
    {
        tips = Mod.Engine.GetUpgrade(site.Base.Id, upgradeId).Tips;
        cap = Cap(site, upgradeId);
        var share = cap > 0 ? Mathf.Clamp01((float)tips / cap) : 0f;
        return Mathf.RoundToInt(full * (1f - share));
    }

    /// <summary>
    /// Bound stops one foreman from getting duplicate handlers when this runs again. Handlers are
    /// bound for every possible index, and the Give methods check each index against the current
    /// offer.
    /// </summary>
    internal static void Bind(string baseId, NPC foreman)
    {
        if (!Bound.Add(foreman)) return;
        foreman.Dialogue.OnChoiceSelected(Choice, () => Mod.Log($"The player opened the tip choice at {baseId}."));
        foreman.Dialogue.OnChoiceSelected(ProductChoice, () => Mod.Log($"The player looks for product to tip at {baseId}."));
        foreman.Dialogue.OnChoiceSelected(Never, () => Mod.Log($"The player left the foreman at {baseId} without a tip."));
        for (var index = 0; index < CashShares.Length; index++)
        {
            // The for loop shares one index variable across iterations, so each lambda captures
            // its own copy; otherwise every handler would see the final value.
            var i = index;
            foreman.Dialogue.OnChoiceSelected($"{CashChoice}{index}", () => Contained("cash tip", () => GiveCash(baseId, i)));
        }
        for (var index = 0; index < MaxProducts; index++)
        {
            var i = index;
            foreman.Dialogue.OnChoiceSelected($"{ItemChoice}{index}", () => Contained("product tip", () => GiveProduct(baseId, i)));
        }
        Mod.Log($"Tip choices bound to the foreman at {baseId}.");
    }

    /// <summary>The entry node: just the line when there is nothing to tip, the tip choices otherwise.</summary>
    internal static void Build(string baseId, DialogueContainerBuilder builder, string line)
    {
        // The offer is a snapshot taken when the dialogue is built. Its Total, Amounts and
        // Products are not refreshed before the player chooses.
        var offer = MakeOffer(baseId, out var why);
        if (offer is null)
        {
            // Removing the old offer makes a later cash or product choice for this base warn and
            // do nothing, instead of paying against stale numbers.
            Offers.Remove(baseId);
            builder.AddNode("ENTRY", line);
            Mod.Log($"Foreman at {baseId} offers no tip choice: {why}.");
            return;
        }
        Offers[baseId] = offer;
        builder.AddNode("ENTRY", line, choices =>
        {
            choices.Add(Choice, Text.T("Give a tip"), TipNode).Add(Never, Text.T("Never mind."));
        });
        // When the player has no affordable cash amount and no product, the TIP node offers only
        // "Never mind."
        var any = offer.Amounts.Length > 0 || offer.Products.Length > 0;
        builder.AddNode(TipNode,
            any ? Text.T("What did you have in mind?") : Text.T("Come back when you have some cash."),
            choices =>
            {
                for (var index = 0; index < offer.Amounts.Length; index++)
                    choices.Add($"{CashChoice}{index}", Text.T("${0} in cash", offer.Amounts[index]), Thanks(offer, offer.Amounts[index]));
                if (offer.Products.Length > 0) choices.Add(ProductChoice, Text.T("Some product"), ProductNode);
                choices.Add(Never, Text.T("Never mind."));
            });
        if (offer.Products.Length > 0)
            builder.AddNode(ProductNode, Text.T("What have you got?"), choices =>
            {
                for (var index = 0; index < offer.Products.Length; index++)
                {
                    var product = offer.Products[index];
                    choices.Add($"{ItemChoice}{index}", Text.T("{0}x {1} (worth ${2})", product.Units, product.Name, product.Value), Thanks(offer, product.Value));
                }
                choices.Add(Never, Text.T("Never mind."));
            });
        builder.AddNode(PartNode, Text.T("Thanks. We'll tidy up a bit."));
        builder.AddNode(FullNode, Text.T("Thanks. We'll leave the place clean."));
        Mod.Log($"Foreman at {baseId} offers a tip for {offer.Label}: ${offer.Total} of ${offer.Cap} given, cash {(offer.Amounts.Length > 0 ? string.Join("/", offer.Amounts.Select(a => $"${a}")) : "none")}, product {(offer.Products.Length > 0 ? string.Join(", ", offer.Products.Select(p => $"{p.Units}x {p.ItemId} ${p.Value}")) : "none")}.");
    }

    /// <summary>Which thank-you node a tip leads to: reaching the cap gets the full one, anything short the partial one.</summary>
    private static string Thanks(Offer offer, int amount)
        => offer.Total + amount < offer.Cap ? PartNode : FullNode;

    private static Offer? MakeOffer(string baseId, out string why)
    {
        var target = Target(baseId);
        if (target is null)
        {
            why = "no paid build runs";
            return null;
        }
        var (site, upgradeId) = target.Value;
        var cap = Cap(site, upgradeId);
        var total = Mod.Engine.GetUpgrade(site.Base.Id, upgradeId).Tips;
        if (cap <= 0)
        {
            why = "the build has no price";
            return null;
        }
        if (total >= cap)
        {
            why = $"the crew already got ${total} of ${cap} for {upgradeId}";
            return null;
        }
        // With cap 500 and total 300, left is 200. The shares give min(200,125), min(200,250) and
        // min(200,500), so the amounts are 125 and 200 after Distinct, and any amount above the
        // player's cash is then dropped.
        var left = cap - total;
        var cash = S1API.Money.Money.GetCashBalance();
        var amounts = CashShares.Select(s => Math.Min(left, Mathf.RoundToInt(cap * s))).Where(a => a > 0 && a <= cash).Distinct().ToArray();
        why = "";
        return new Offer { Site = site, UpgradeId = upgradeId, Cap = cap, Total = total, Amounts = amounts, Products = ProductsFor(left) };
    }

    /// <summary>The hotbar stacks worth cash, capped at <see cref="MaxProducts"/> so the menu stays readable.</summary>
    private static ProductOffer[] ProductsFor(int left)
    {
        var inventory = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerInventory>.Instance;
        var found = new List<ProductOffer>();
        if (inventory == null)
        {
            Mod.Warn("Tip product list empty: the player inventory is not ready.");
            return found.ToArray();
        }
        // Scans the hotbar slots in order and stops once MaxProducts stacks have been found.
        for (var index = 0; index < inventory.hotbarSlots.Count && found.Count < MaxProducts; index++)
        {
            var slot = inventory.hotbarSlots[index];
            var item = slot?.ItemInstance;
            if (item is null) continue;
            var product = item.TryCast<Il2CppScheduleOne.Product.ProductItemInstance>();
            var definition = item.Definition?.TryCast<Il2CppScheduleOne.Product.ProductDefinition>();
            if (product is null || definition == null || item.Quantity <= 0) continue;
            // An Amount below 1 counts as a pack of 1, so every unit has a positive size.
            var pack = Math.Max(1, product.Amount);
            var each = definition.MarketValue * pack * ProductFactor;
            if (each <= 0f) continue;
            // Takes enough units to cover the amount left, but never more than the stack holds.
            // For example, left 200 with each unit worth 20 * 1 * 1.5 = 30 gives ceil(6.67) = 7
            // units worth 210. A stack of 3 gives 3 units worth 90.
            var units = Math.Clamp(Mathf.CeilToInt(left / each), 1, item.Quantity);
            found.Add(new ProductOffer(slot, item.ID, definition.Name, units, Mathf.RoundToInt(units * each), definition.MarketValue, pack));
        }
        return found.ToArray();
    }

    /// <summary>Pay a cash tip: deduct first, then agree with the host, so a refusal hands the money back instead of minting it.</summary>
    private static void GiveCash(string baseId, int index)
    {
        // Also covers a choice that was bound for an index the current offer has no amount for.
        if (!Offers.TryGetValue(baseId, out var offer) || index >= offer.Amounts.Length)
        {
            Mod.Warn($"Cash tip {index} at {baseId} chosen without a matching offer; nothing paid.");
            return;
        }
        PayCash(offer, offer.Amounts[index]);
    }

    private static void PayCash(Offer offer, int amount)
    {
        // The balance is checked again because cash can change between building the offer and
        // picking the choice.
        var balance = S1API.Money.Money.GetCashBalance();
        if (balance < amount)
        {
            Mod.Warn($"Cash tip of ${amount} for {offer.Label} not paid: the player has ${balance}.");
            return;
        }
        S1API.Money.Money.ChangeCashBalance(-amount);
        Mod.Log($"Cash tip of ${amount} for {offer.Label} paid; cash {balance} -> {S1API.Money.Money.GetCashBalance()}.");
        Submit(offer, amount, $"${amount} cash", () =>
        {
            S1API.Money.Money.ChangeCashBalance(amount);
            Mod.Log($"Cash tip of ${amount} refunded; cash {S1API.Money.Money.GetCashBalance()}.");
        });
    }

    /// <summary>Pay with a hotbar stack: remove first, then agree, so a refusal puts a copy of it back.</summary>
    private static void GiveProduct(string baseId, int index)
    {
        if (!Offers.TryGetValue(baseId, out var offer) || index >= offer.Products.Length)
        {
            Mod.Warn($"Product tip {index} at {baseId} chosen without a matching offer; nothing taken.");
            return;
        }
        PayProduct(offer, offer.Products[index]);
    }

    private static void PayProduct(Offer offer, ProductOffer product)
    {
        var instance = product.Slot.ItemInstance;
        // The slot is checked again by item id and quantity, because the hotbar may have changed
        // since the offer was built.
        if (instance is null || instance.ID != product.ItemId || instance.Quantity < product.Units)
        {
            Mod.Warn($"Product tip of {product.Units}x {product.ItemId} for {offer.Label} not taken: the slot changed since the offer.");
            return;
        }
        // The only copy of the item is about to leave the savegame: hand it back if the tip never happens.
        var refund = instance.GetCopy(product.Units);
        product.Slot.ChangeQuantity(-product.Units);
        Mod.Log($"Product tip of {product.Units}x {product.ItemId} worth ${product.Value} (market price ${product.Price.ToString("0.##", CultureInfo.InvariantCulture)} x {product.Pack} per unit x {ProductFactor.ToString(CultureInfo.InvariantCulture)}) for {offer.Label} taken from the inventory.");
        Submit(offer, product.Value, $"{product.Units}x {product.ItemId}", () =>
        {
            var inventory = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerInventory>.Instance;
            // If the refund does not fit or the inventory is not ready, the copy is logged as lost
            // and not placed anywhere else.
            if (inventory != null && inventory.CanItemFitInInventory(refund, refund.Quantity))
            {
                inventory.AddItemToInventory(refund);
                Mod.Log($"Product tip of {product.Units}x {product.ItemId} refunded to the inventory.");
            }
            else Mod.Error($"Product tip of {product.Units}x {product.ItemId} could not be refunded: no room in the inventory.");
        });
    }

    /// <summary>Hand a tip to the host for counting; the host and single-player count it on the way through.</summary>
    private static void Submit(Offer offer, int amount, string what, Action refund)
    {
        var packet = new TipPacket { Kind = "tip", Id = Guid.NewGuid().ToString("N"), BaseId = offer.Site.Base.Id, UpgradeId = offer.UpgradeId, Amount = amount };
        // On the host the tip is counted at once under the pseudo-peer -1, and a refusal is
        // refunded right away.
        if (NativeBus.IsHost)
        {
            if (!Apply(-1, packet)) refund();
            return;
        }
        // A new Pending has NextSend 0, so the Tick call just below sends it at once.
        Waiting[packet.Id] = new Pending { Packet = packet, Refund = refund, What = what };
        Mod.Log($"Tip {packet.Id} of ${amount} ({what}) for {offer.Label} goes to the host.");
        Tick();
    }

    internal static void Tick()
    {
        // Only clients have tips waiting for an answer. Each one is resent every ResendInterval
        // seconds of unscaled time until ReceiveClient removes it on the ack.
        if (NativeBus.IsHost || Waiting.Count == 0) return;
        var now = Time.unscaledTime;
        foreach (var pending in Waiting.Values.Where(p => now >= p.NextSend).ToArray())
        {
            pending.NextSend = now + ResendInterval;
            pending.Sends++;
            NativeBus.SendToHost(Wire + JsonConvert.SerializeObject(pending.Packet));
            if (pending.Sends > 1) Mod.Log($"Tip {pending.Packet.Id} sent to the host again ({pending.Sends}).");
        }
    }

    /// <summary>Count an incoming tip once: the tip id is the dedup key, and a repeat still gets its answer.</summary>
    private static bool Apply(int peer, TipPacket packet)
    {
        var who = peer < 0 ? "the host" : $"peer {peer}";
        var where = $"{packet.BaseId}/{packet.UpgradeId}";
        var result = Mod.Engine.AddTip(packet.Id, packet.BaseId, packet.UpgradeId, packet.Amount);
        // The duplicate check comes before the Applied check, so a resent tip the host already
        // counted reports success. This keeps the client from refunding a payment that did count.
        if (result.Reason == "duplicate")
        {
            Mod.Log($"Tip {packet.Id} from {who} arrived again; it counted already.");
            return true;
        }
        if (!result.Applied)
        {
            Mod.Warn($"Tip {packet.Id} of ${packet.Amount} from {who} for {where} refused: {result.Reason}.");
            return false;
        }
        Mod.Changed();
        var site = Mod.Sites.FirstOrDefault(s => s.Base.Id == packet.BaseId);
        var total = Mod.Engine.GetUpgrade(packet.BaseId, packet.UpgradeId).Tips;
        Mod.Log($"Tip {packet.Id} of ${packet.Amount} from {who} counted for {where}: ${total}{(site is null ? "" : $" of ${Cap(site, packet.UpgradeId)}")} in tips; revision {result.Revision}.");
        return true;
    }

    private static void ReceiveHost(int peer, string payload)
    {
        if (!payload.StartsWith(Wire, StringComparison.Ordinal)) return;
        try
        {
            // A malformed packet throws, gets no ack, and so stays in the client's Waiting queue,
            // which keeps resending it.
            var packet = JsonConvert.DeserializeObject<TipPacket>(payload[Wire.Length..]) ?? throw new InvalidOperationException("Empty tip packet.");
            if (packet.Kind != "tip") throw new InvalidOperationException($"Unexpected tip packet kind '{packet.Kind}'.");
            var accepted = Apply(peer, packet);
            var reason = accepted ? "counted" : "refused";
            // The ack reuses the tip id so the client can match it to its Waiting entry.
            NativeBus.SendToPeer(peer, Wire + JsonConvert.SerializeObject(new TipPacket { Kind = "ack", Id = packet.Id, Accepted = accepted, Reason = reason }));
        }
        catch (Exception error)
        {
            Mod.Warn($"Rejected tip message from peer {peer}: {error.Message}");
        }
    }

    private static void ReceiveClient(string payload)
    {
        // The host also ignores answers here, since it never queues tips.
        if (NativeBus.IsHost || !payload.StartsWith(Wire, StringComparison.Ordinal)) return;
        try
        {
            var packet = JsonConvert.DeserializeObject<TipPacket>(payload[Wire.Length..]) ?? throw new InvalidOperationException("Empty tip answer.");
            if (packet.Kind != "ack") throw new InvalidOperationException($"Unexpected tip answer kind '{packet.Kind}'.");
            // An unknown id is dropped. For example, a second ack that arrives after a resend
            // finds the tip already removed.
            if (!Waiting.Remove(packet.Id, out var pending))
            {
                Mod.Log($"Tip answer {packet.Id} ignored: no open tip with that id.");
                return;
            }
            if (packet.Accepted)
                Mod.Log($"Tip {packet.Id} ({pending.What}) counted by the host after {pending.Sends} send(s).");
            else
            {
                Mod.Warn($"Tip {packet.Id} ({pending.What}) refused by the host; it goes back to the player.");
                pending.Refund();
            }
        }
        catch (Exception error)
        {
            Mod.Warn($"Rejected tip answer from the host: {error.Message}");
        }
    }

    private static void Contained(string what, Action action)
    {
        // Logs any exception from a choice handler instead of letting it escape the dialogue
        // callback.
        try { action(); } catch (Exception error) { Mod.Error($"The {what} failed: {error}"); }
    }

    internal const string Choice = "based_tip";
    internal const string ProductChoice = "based_tip_product";
    internal const string Never = "based_tip_never";
    private const string CashChoice = "based_tip_cash_";
    private const string ItemChoice = "based_tip_item_";
    private const string TipNode = "TIP";
    private const string ProductNode = "PRODUCT";
    private const string PartNode = "THANKS_PART";
    private const string FullNode = "THANKS_FULL";
    /// <summary>The share of the cap each cash option stands for.</summary>
    private static readonly float[] CashShares = { 0.25f, 0.5f, 1f };
    /// <summary>A stack is worth this much more than its market value.</summary>
    private const float ProductFactor = 1.5f;
    /// <summary>The tip cap in money: a tenth of the upgrade's construction price.</summary>
    private const float CapShare = 0.1f;
    /// <summary>
    /// Seconds between resends of a tip that has no answer, measured in unscaled time.
    /// </summary>
    private const float ResendInterval = 3f;
    /// <summary>The most hotbar stacks the product menu offers.</summary>
    private const int MaxProducts = 4;

    /// <summary>
    /// Foremen that already carry tip handlers.
    /// </summary>
    private static readonly HashSet<NPC> Bound = new();
    /// <summary>
    /// Latest offer per base id, written by Build and read by GiveCash and GiveProduct.
    /// </summary>
    private static readonly Dictionary<string, Offer> Offers = new(StringComparer.Ordinal);
    /// <summary>
    /// Client tips awaiting a host answer, keyed by tip id.
    /// </summary>
    private static readonly Dictionary<string, Pending> Waiting = new(StringComparer.Ordinal);
    private static bool _listening;

    /// <summary>
    /// Snapshot of one base's tip state at dialogue build time. Cap is in money and Total is what
    /// was tipped then.
    /// </summary>
    private sealed class Offer
    {
        internal SiteDefinition Site = null!;
        internal string Label => $"{Site.Base.Id}/{UpgradeId}";
        internal string UpgradeId = "";
        internal int Cap;
        internal int Total;
        internal int[] Amounts = Array.Empty<int>();
        internal ProductOffer[] Products = Array.Empty<ProductOffer>();
    }

    /// <summary>One hotbar stack the crew would take, with the worth it adds to a cap it fits inside.</summary>
    private sealed record ProductOffer(
        Il2CppScheduleOne.PlayerScripts.HotbarSlot Slot, string ItemId, string Name, int Units, int Value, float Price, int Pack);

    /// <summary>
    /// Client-side record of an unanswered tip: the packet to resend, the refund to run on refusal,
    /// a label for logs, and the resend schedule.
    /// </summary>
    private sealed class Pending
    {
        internal TipPacket Packet = null!;
        internal Action Refund = null!;
        internal string What = "";
        internal float NextSend;
        internal int Sends;
    }

    /// <summary>
    /// One message type carries both kinds. A "tip" request fills BaseId, UpgradeId and Amount,
    /// while an "ack" fills Id, Accepted and Reason.
    /// </summary>
    internal sealed class TipPacket
    {
        public string Kind { get; set; } = "";
        public string Id { get; set; } = "";
        public string BaseId { get; set; } = "";
        public string UpgradeId { get; set; } = "";
        public int Amount { get; set; }
        public bool Accepted { get; set; }
        public string Reason { get; set; } = "";
    }
}
