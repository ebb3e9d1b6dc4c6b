/*
 * Turns game state into named true-or-false facts and fill-in values for worker chatter, and
 * raises events when the world moves on between looks. Register hands every fact and placeholder
 * to ChatterRegistry, which evaluates them against a ChatterContext (speaker, base code, watching
 * player). Poll is driven with a time in seconds: it compares rank, discovered products, arrests,
 * pay, construction cycles, deliveries and harvests against what it saw last time and raises an
 * event when one moves forward. Reset clears all carried state so the first poll afterwards only
 * records baselines. Risky reads go through Guard, which switches a failing read off until
 * ResetWorld.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Cartel;
using Il2CppScheduleOne.Core;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Law;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI;
using Based.Content;
using Based.Core;
using Based.Persistence;
using Based.UI;
using UnityEngine;

namespace Based.Runtime;

/// <summary>
/// Facts and placeholders for chatter lines.
///
/// Everything this file does, it does from places the game already keeps: the
/// level manager, the money manager, the property list, the crime data. No
/// hook is taken and nothing patched, so a game update that reworks one of
/// those fails a fact, not the game.
/// </summary>
internal static partial class ChatterFacts
{
    // state carried between polls

    private static int _rank = -1;
    /// <summary>
    /// Rank, tier and product count start at -1, which Poll reads as "not seen yet", so the first
    /// poll records a baseline instead of raising an event.
    /// </summary>
    private static int _tier = -1;
    private static int _products = -1;
    /// <summary>
    /// Minutes since each player's last arrest, keyed by player code, then name, then list index; a
    /// drop between polls signals a new arrest.
    /// </summary>
    private static readonly Dictionary<string, int> _arrestMinutes = new(StringComparer.Ordinal);
    /// <summary>
    /// Whether each employee, keyed by native pointer, was paid at the previous poll, so only a
    /// false-to-true change raises "pay".
    /// </summary>
    private static readonly Dictionary<nint, bool> _paid = new();
    /// <summary>
    /// Total completed construction cycles per base at the last poll, keyed by property id.
    /// </summary>
    private static readonly Dictionary<string, int> _cycles = new(StringComparer.Ordinal);
    /// <summary>
    /// Game minute at which construction last moved on at each base; base.built reads it for two
    /// game days (2,880 minutes).
    /// </summary>
    private static readonly Dictionary<string, double> _builtAt = new(StringComparer.Ordinal);
    /// <summary>
    /// NaN means no new product or arrest has been seen this session; mix.new checks it before
    /// subtracting.
    /// </summary>
    private static double _newProductAt = double.NaN;
    private static double _arrestedAt = double.NaN;

    // polling

    private const float PollEvery = 2f;
    /// <summary>
    /// Seconds a storage summary is reused before the property's storage is walked again.
    /// </summary>
    private const float StorageEvery = 30f;
    private static float _nextPoll;

    /// <summary>Forgets everything carried between polls.</summary>
    internal static void Reset()
    {
        // Zero lets the very next Poll run whatever time it is given.
        _nextPoll = 0f;
        _rank = _tier = _products = -1;
        _arrestMinutes.Clear();
        _paid.Clear();
        _cycles.Clear();
        _builtAt.Clear();
        _storage.Clear();
        _newProductAt = _arrestedAt = double.NaN;
        // Also clears the broken-read list, so reads that Guard switched off are tried again.
        ResetWorld();
    }

    // registration

    internal static void Register()
    {
        // money

        Register("cash.broke", C => Cash(C) is { } c && c < 100f);
        Register("cash.low", C => Cash(C) is { } c && c < 1_000f);
        Register("cash.high", C => Cash(C) is { } c && c > 10_000f);
        Register("cash.rich", C => Cash(C) is { } c && c > 100_000f);
        // Online reads the balance by reflection and yields 0 when it can't, so this is false
        // rather than failing when the member is absent.
        Register("bank.high", C => Online() > 50_000f);
        // When there is no money manager, the null-conditional makes the comparison false.
        Register("lifetime.huge", C => Money()?.LifetimeEarnings > 1_000_000f);

        // rank

        Register("rank.low", C => RankIndex() is { } r && r >= 0 && r <= 3);
        Register("rank.mid", C => RankIndex() is { } r && r >= 4 && r <= 7);
        Register("rank.high", C => RankIndex() is { } r && r >= 8);

        // trouble

        Register("police.pursuit", C => AnyPlayer(p => PursuitLevel(p) > 0));
        // 1,440 minutes is one in-game day; any player counts, not only the watcher.
        Register("police.recentarrest", C => AnyPlayer(p => p.CrimeData != null && p.CrimeData.MinsSinceLastArrested < 1_440));
        Register("curfew", C => NetworkSingleton<CurfewManager>.Instance?.IsCurrentlyActive ?? false);
        // CartelStatus returns -1 without a cartel, which matches none of the three statuses.
        Register("cartel.hostile", C => CartelStatus() == (int)ECartelStatus.Hostile);
        Register("cartel.truce", C => CartelStatus() == (int)ECartelStatus.Truce);
        Register("cartel.defeated", C => CartelStatus() == (int)ECartelStatus.Defeated);
        // If the customer list is null the lifted comparison is false, so neither few nor many
        // holds.
        Register("customers.few", C => Customer.UnlockedCustomers?.Count < 10);
        Register("customers.many", C => Customer.UnlockedCustomers?.Count > 40);
        Register("dealers.none", C => RecruitedDealers() == 0);
        Register("dealers.some", C => RecruitedDealers() > 0);

        // what the bases store

        Register("product.weed", C => Storage(C).DrugType == (int)EDrugType.Marijuana);
        Register("product.meth", C => Storage(C).DrugType == (int)EDrugType.Methamphetamine);
        Register("product.cocaine", C => Storage(C).DrugType == (int)EDrugType.Cocaine);
        Register("product.shrooms", C => Storage(C).DrugType == (int)EDrugType.Shrooms);
        Register("product.none", C => Storage(C).Product == null);
        Register("quality.high", C => Storage(C).Quality >= (int)EQuality.Premium);
        // The lower bound of 0 keeps the -1 "nothing stored" default from counting as poor
        // quality.
        Register("quality.low", C => Storage(C).Quality is >= 0 and <= (int)EQuality.Poor);
        // True for one game day after Poll saw the discovered-product count rise.
        Register("mix.new", C => !double.IsNaN(_newProductAt) && GameMinutes() - _newProductAt < 1_440);

        // which base, what is happening

        Register("base.motel", C => C.PropertyCode == "motelroom");
        Register("base.sweatshop", C => C.PropertyCode == "sweatshop");
        Register("base.bungalow", C => C.PropertyCode == "bungalow");
        Register("base.barn", C => C.PropertyCode == "barn");
        Register("base.docks", C => C.PropertyCode == "dockswarehouse");
        Register("base.storage", C => C.PropertyCode == "storageunit");
        // Any base code outside the six listed above is "other"; KnownBases must stay in step with
        // them.
        Register("base.other", C => !KnownBases.Contains(C.PropertyCode));
        Register("base.built", C => _builtAt.TryGetValue(C.PropertyCode, out var at) && GameMinutes() - at < 2_880);
        Register("base.crowded", C => StaffAt(C) >= 6);
        Register("base.alone", C => StaffAt(C) == 1);
        Register("base.stations.many", C => Storage(C).Stations >= 10);

        // who is speaking

        Register("role.botanist", C => C.Speaker.EmployeeType == EEmployeeType.Botanist);
        Register("role.packager", C => C.Speaker.EmployeeType == EEmployeeType.Handler);
        Register("role.handler", C => C.Speaker.EmployeeType == EEmployeeType.Handler);
        Register("role.chemist", C => C.Speaker.EmployeeType == EEmployeeType.Chemist);
        Register("role.cleaner", C => C.Speaker.EmployeeType == EEmployeeType.Cleaner);
        Register("paid", C => C.Speaker.PaidForToday);
        Register("unpaid", C => !C.Speaker.PaidForToday);
        // An unpaid worker always has an issue; a paid one only after at least five ticks without
        // work and with a non-zero WorkIssues count read by reflection.
        Register("work.issue", C => !C.Speaker.PaidForToday || (C.Speaker.TicksSinceLastWork >= 5 && WorkIssueCount(C.Speaker) > 0));
        Register("waiting", C => C.Speaker.WaitOutside != null && C.Speaker.WaitOutside.Active);
        Register("working", C => C.Speaker.WaitOutside == null || !C.Speaker.WaitOutside.Active);

        // when and how

        Register("time.morning", C => Hour() is >= 6 and < 11);
        Register("time.day", C => Hour() is >= 11 and < 18);
        Register("time.evening", C => Hour() is >= 18 and < 22);
        Register("time.night", C => Hour() is >= 22 or < 6);
        // Day defaults to -1 without a time manager, so none of the day facts hold then; 0 is
        // Monday, 4 Friday, 5 and 6 the weekend.
        Register("day.weekend", C => Day() is 5 or 6);
        Register("day.monday", C => Day() == 0);
        Register("day.friday", C => Day() == 4);
        Register("rain", Raining);

        // where

        foreach (var name in Regions)
        {
            // Each lambda keeps its own copy of the region name. The id is lowercased
            // ("region.northtown") but the comparison uses the original casing, ordinal, against
            // the map's region name.
            var region = name;
            Register("region." + region.ToLowerInvariant(), C => string.Equals(RegionOf(C), region, StringComparison.Ordinal));
        }

        // the player

        Register("player.weapon", C => HeldKind(C) == "weapon");
        Register("player.product", C => HeldKind(C) == "product");
        // Any non-empty hand is an item, so a weapon or product also satisfies this.
        Register("player.item", C => HeldKind(C) is "item" or "weapon" or "product");
        Register("player.empty", C => HeldKind(C) == "empty");
        Register("player.vehicle", C => C.Watcher != null && InVehicle(C.Watcher));
        Register("boss.starer", C => ChatterSave.StarerBases.Contains(C.PropertyCode));
        Register("watchers.two", C => ChatterDirector.WatchersAt(C.PropertyCode) >= 2);

        // placeholders

        Register("name", C => C.Speaker.FirstName);
        // A colleague already stored in the context cache is reused so one line names the same
        // person throughout; otherwise one is picked now.
        Register("colleague", C => C.Cache.TryGetValue("colleague", out var cached) ? cached as string : Colleague(C));
        Register("boss", C => C.Watcher?.PlayerName ?? Il2CppScheduleOne.PlayerScripts.Player.Local?.PlayerName);
        // The owned-property list is copied to an array before LINQ searches it; null when the
        // base isn't owned.
        Register("base", C => Il2CppScheduleOne.Property.Property.OwnedProperties?.ToArray().FirstOrDefault(p => p != null && p.PropertyCode == C.PropertyCode)?.PropertyName);
        Register("otherbase", OtherBase);
        Register("region", RegionOf);
        Register("product", C => Storage(C).Product);
        // Wage is rounded to whole dollars, for example 199.6 becomes "$200".
        Register("wage", C => "$" + Math.Round((double)C.Speaker.DailyWage).ToString("0", CultureInfo.InvariantCulture));
        Register("cash", C => Cash(C) is { } c ? Short(c) : null);
        Register("rank", C => RankName());
        Register("item", HeldName);
    }

    /// <summary>
    /// Facts are registered under the owner tag "based".
    /// </summary>
    internal static void Register(string id, Func<ChatterContext, bool> fact) => ChatterRegistry.RegisterFact(id, fact, "based");

    internal static void Register(string id, Func<ChatterContext, string?> value) => ChatterRegistry.RegisterPlaceholder(id, value, "based");

    /// <summary>One look at the world, rate-limited inside a poll that is itself rate-limited.</summary>
    internal static void Poll(float now)
    {
        if (now < _nextPoll)
            return;
        _nextPoll = now + PollEvery;

        // Read once so every event raised in this pass is stamped with the same game minute.
        var minutes = GameMinutes();

        var levels = NetworkSingleton<LevelManager>.Instance;
        if (levels != null)
        {
            var rank = (int)levels.Rank;
            var tier = levels.Tier;
            // A rank-up is a higher rank, or the same rank with a higher tier; skipped while _rank
            // is still -1 from the first poll or a reset.
            if (_rank >= 0 && (rank > _rank || (rank == _rank && tier > _tier)))
            {
                Mod.Log($"Chatter: rank up to {levels.Rank} {tier}.");
                ChatterDirector.RaiseEverywhere("rankup", 1_440f);
            }
            _rank = rank;
            _tier = tier;
        }

        // -1 when the list is missing, which neither raises an event nor overwrites the last good
        // count.
        var products = ProductManager.DiscoveredProducts?.Count ?? -1;
        if (_products >= 0 && products > _products)
        {
            _newProductAt = minutes;
            Mod.Log($"Chatter: a new product was discovered ({products} now).");
            ChatterDirector.RaiseEverywhere("newmix", 1_440f);
        }
        if (products >= 0)
            _products = products;

        var players = Il2CppScheduleOne.PlayerScripts.Player.PlayerList;
        for (var i = 0; players != null && i < players.Count; i++)
        {
            var player = players[i];
            var crime = player?.CrimeData;
            if (player == null || crime == null)
                continue;

            var key = player.PlayerCode ?? player.PlayerName ?? i.ToString(CultureInfo.InvariantCulture);
            var since = crime.MinsSinceLastArrested;
            // An arrest resets the counter, so a drop from, say, 900 to 5 minutes is read as a
            // fresh arrest; the under-60 check stops a small backwards move of a long count from
            // counting.
            if (_arrestMinutes.TryGetValue(key, out var previous) && since < previous && since < 60)
            {
                _arrestedAt = minutes;
                Mod.Log($"Chatter: {player.PlayerName} was arrested.");
                ChatterDirector.RaiseEverywhere("arrested", 1_440f);
            }
            _arrestMinutes[key] = since;
        }

        var employees = NetworkSingleton<EmployeeManager>.Instance;
        if (employees?.AllEmployees != null)
        {
            var enumerator = employees.AllEmployees.GetEnumerator();
            while (enumerator.MoveNext())
            {
                var employee = enumerator.Current;
                if (employee == null || employee.AssignedProperty == null)
                    continue;

                var paid = employee.PaidForToday;
                // Raised only for the worker's own base, and only after this worker was seen
                // unpaid; the first sighting just records.
                if (_paid.TryGetValue(employee.Pointer, out var was) && paid && !was)
                {
                    Mod.Log($"Chatter: {employee.FirstName} was paid at {employee.AssignedProperty.PropertyCode}.");
                    ChatterDirector.Raise(employee.AssignedProperty.PropertyCode, "pay", 600f);
                }
                _paid[employee.Pointer] = paid;
            }
        }

        // Construction is the Based engine's own clock: a cycle completing is
        // something a base has moved on by.

        foreach (var site in Mod.Sites)
        {
            // Cycles are summed over every upgrade of the site, so progress on any one of them
            // raises "build".
            var done = 0;
            foreach (var definition in site.Base.Upgrades)
            {
                var state = Mod.Engine.GetUpgrade(site.Base.Id, definition.Id);
                if (state != null)
                    done += state.CompletedCycles;
            }
            var code = site.Base.PropertyId;
            // A base seen for the first time only stores its total.
            if (_cycles.TryGetValue(code, out var previousCycles) && done > previousCycles)
            {
                _builtAt[code] = minutes;
                Mod.Log($"Chatter: construction moved on at {code}.");
                ChatterDirector.Raise(code, "build", 600f);
            }
            _cycles[code] = done;
        }

        // Deliveries and harvests are checked from here, behind their own slower gate.
        PollWorld(now);
    }

    // reads

    private static MoneyManager? Money() => NetworkSingleton<MoneyManager>.Instance;

    /// <summary>
    /// The online balance is found by name as a property or, failing that, a field, and converted
    /// to float; 0 when the manager or member is missing.
    /// </summary>
    private static float Online()
    {
        var money = Money();
        if (money == null)
            return 0f;

        var member = (MemberInfo?)money.GetType().GetProperty("onlineBalance") ?? money.GetType().GetField("onlineBalance");
        var value = member switch
        {
            PropertyInfo p => p.GetValue(money),
            FieldInfo f => f.GetValue(money),
            _ => null
        };
        return value == null ? 0f : Convert.ToSingle(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The watcher's cash; only the local player's purse is known on this machine, so null for
    /// anyone else.
    /// </summary>
    private static float? Cash(ChatterContext context) =>
        context.Watcher != null && Il2CppScheduleOne.PlayerScripts.Player.Local != null
        && context.Watcher.Pointer == Il2CppScheduleOne.PlayerScripts.Player.Local.Pointer
            ? S1API.Money.Money.GetCashBalance()
            : null;

    /// <summary>
    /// A player is busy while the police are after them or, for the local player, while any
    /// screen (phone, menu, dialogue) holds the camera.
    /// </summary>
    internal static bool PlayerBusy(Il2CppScheduleOne.PlayerScripts.Player player) =>
        PursuitLevel(player) > 0
        || Il2CppScheduleOne.PlayerScripts.Player.Local != null
        && player.Pointer == Il2CppScheduleOne.PlayerScripts.Player.Local.Pointer
        && PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerCamera>.Instance is { } camera
        && camera.activeUIElements.Count > 0;

    private static int? RankIndex()
    {
        var levels = NetworkSingleton<LevelManager>.Instance;
        return levels == null ? null : (int)levels.Rank;
    }

    private static string? RankName()
    {
        var levels = NetworkSingleton<LevelManager>.Instance;
        // Underscores in the enum name become spaces for use in a spoken line.
        return levels == null ? null : levels.Rank.ToString().Replace('_', ' ');
    }

    /// <summary>
    /// The pursuit level is read by reflection; 0 without crime data or without the property, so an
    /// absent member means "no pursuit".
    /// </summary>
    private static int PursuitLevel(Il2CppScheduleOne.PlayerScripts.Player player)
    {
        var crime = player.CrimeData;
        if (crime == null)
            return 0;

        var level = crime.GetType().GetProperty("CurrentPursuitLevel")?.GetValue(crime);
        return level == null ? 0 : Convert.ToInt32(level, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Null entries in the player list are skipped; stops at the first player the test accepts.
    /// </summary>
    private static bool AnyPlayer(Func<Il2CppScheduleOne.PlayerScripts.Player, bool> test)
    {
        var players = Il2CppScheduleOne.PlayerScripts.Player.PlayerList;
        for (var i = 0; players != null && i < players.Count; i++)
        {
            var player = players[i];
            if (player != null && test(player))
                return true;
        }
        return false;
    }

    private static int CartelStatus()
    {
        var cartel = NetworkSingleton<Il2CppScheduleOne.Cartel.Cartel>.Instance;
        return cartel == null ? -1 : (int)cartel.Status;
    }

    /// <summary>
    /// Counts only dealers marked recruited; 0 when the list is null, which makes dealers.none
    /// true.
    /// </summary>
    private static int RecruitedDealers()
    {
        var dealers = Dealer.AllPlayerDealers;
        var count = 0;
        for (var i = 0; dealers != null && i < dealers.Count; i++)
            if (dealers[i] != null && dealers[i].IsRecruited)
                count++;
        return count;
    }

    /// <summary>
    /// Reads WorkIssues and then its Count by reflection; any missing step gives 0.
    /// </summary>
    private static int WorkIssueCount(Il2CppScheduleOne.Employees.Employee employee)
    {
        var issues = employee.GetType().GetProperty("WorkIssues")?.GetValue(employee);
        var count = issues?.GetType().GetProperty("Count")?.GetValue(issues);
        return count == null ? 0 : Convert.ToInt32(count, CultureInfo.InvariantCulture);
    }

    private static int Hour() => NetworkSingleton<TimeManager>.Instance is { } time ? time.CurrentTime / 100 : 12;

    private static int Day() => NetworkSingleton<TimeManager>.Instance is { } time ? (int)time.CurrentDay : -1;

    /// <summary>Minutes since the game began, for the few things that are not read from the clock.</summary>
    internal static double GameMinutes()
    {
        var time = NetworkSingleton<TimeManager>.Instance;
        if (time == null)
            return 0d;

        var hour = time.CurrentTime;
        return time.ElapsedDays * 1_440d + (hour / 100) * 60 + hour % 100;
    }

    /// <summary>
    /// Counts employees assigned to the context's base who aren't fired, speaker included, so a
    /// lone worker counts 1.
    /// </summary>
    private static int StaffAt(ChatterContext context)
    {
        var employees = NetworkSingleton<EmployeeManager>.Instance;
        var count = 0;
        if (employees?.AllEmployees != null)
        {
            var enumerator = employees.AllEmployees.GetEnumerator();
            while (enumerator.MoveNext())
            {
                var e = enumerator.Current;
                if (e != null && !e.Fired && e.AssignedProperty != null && e.AssignedProperty.PropertyCode == context.PropertyCode)
                    count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Returns the first name of a colleague near the speaker within 15 units, or null when no one
    /// qualifies.
    /// </summary>
    private static string? Colleague(ChatterContext context)
    {
        var employees = NetworkSingleton<EmployeeManager>.Instance;
        if (employees?.AllEmployees == null)
            return null;

        // Scene's read first: a crew member standing at the same base in the
        // room, not merely assigned to it. Empty both before the scene has
        // taken things and when nobody of yours is close.

        var close = Scene.ClosestStaff(context.Speaker, context.PropertyCode, 15f);
        if (close != null)
            return close.FirstName;

        // Nobody close. Otherwise that is where the scene knows the speaker
        // actually is, so no personnel file can be cast as a presence: say
        // no one rather than stand a name in a room it just looked into.

        if (context.Speaker is { Initialized: true })
            return null;

        // The assignment list: who is at the base, whether anyone looked or no.

        Il2CppScheduleOne.Employees.Employee? picked = null;
        // Starts at the 15-unit limit, so only employees closer than that can be picked; the
        // nearest wins.
        float best = 15f;

        var position = context.Speaker.transform.position;
        var enumerator = employees.AllEmployees.GetEnumerator();
        while (enumerator.MoveNext())
        {
            var e = enumerator.Current;
            // The speaker is excluded by native pointer, along with fired workers and those
            // assigned elsewhere.
            if (e == null || e.Pointer == context.Speaker.Pointer || e.Fired || e.AssignedProperty == null || e.AssignedProperty.PropertyCode != context.PropertyCode)
                continue;
            var distance = Vector3.Distance(e.transform.position, position);
            if (distance < best)
            {
                best = distance;
                picked = e;
            }
        }
        return picked?.FirstName;
    }

    /// <summary>An owned property that is not the bark's own, by name.</summary>
    private static string? OtherBase(ChatterContext context)
    {
        // Returns the name of a random owned property other than the speaker's, skipping unnamed
        // ones; null when there is none.
        var properties = Il2CppScheduleOne.Property.Property.OwnedProperties;
        var names = new List<string>();
        for (var i = 0; properties != null && i < properties.Count; i++)
        {
            var p = properties[i];
            if (p != null && p.PropertyCode != context.PropertyCode && !string.IsNullOrEmpty(p.PropertyName))
                names.Add(p.PropertyName!);
        }
        // The upper bound of the integer Range is exclusive, so every index in the list can be
        // chosen.
        return names.Count == 0 ? null : names[UnityEngine.Random.Range(0, names.Count)];
    }

    /// <summary>
    /// Compacts money for speech: 1,234,567 gives "$1.2M", 12,345 gives "$12k", and 456.7 gives
    /// "$457".
    /// </summary>
    private static string Short(float value) => value >= 1_000_000f
        ? "$" + (value / 1_000_000f).ToString("0.#", CultureInfo.InvariantCulture) + "M"
        : value >= 1_000f
            ? "$" + (value / 1_000f).ToString("0", CultureInfo.InvariantCulture) + "k"
            : "$" + Math.Round(value).ToString("0", CultureInfo.InvariantCulture);

    /// <summary>
    /// At is the Time.time of the read; DrugType and Quality stay -1 when no product was found.
    /// </summary>
    private sealed class StorageSummary
    {
        internal float At;
        internal string? Product;
        internal int DrugType = -1;
        internal int Quality = -1;
        internal int Stations;
    }

    /// <summary>
    /// Storage summaries per base code, reused for StorageEvery seconds.
    /// </summary>
    private static readonly Dictionary<string, StorageSummary> _storage = new(StringComparer.Ordinal);
    private static readonly HashSet<string> KnownBases = new(StringComparer.Ordinal)
    {
        "motelroom", "sweatshop", "bungalow", "barn", "dockswarehouse", "storageunit"
    };
    private static readonly string[] Regions = { "Northtown", "Westville", "Downtown", "Docks", "Suburbia", "Uptown" };

    /// <summary>
    /// The summary is stored before it is filled, so a base with no owned property or buildables
    /// still gets a cached empty summary until it expires.
    /// </summary>
    private static StorageSummary Storage(ChatterContext context)
    {
        var now = Time.time;
        if (_storage.TryGetValue(context.PropertyCode, out var cached) && now - cached.At < StorageEvery)
            return cached;

        var summary = new StorageSummary { At = now };
        _storage[context.PropertyCode] = summary;

        // OwnedProperties is an Il2Cpp list; it is copied before it is searched.

        var property = Il2CppScheduleOne.Property.Property.OwnedProperties?.ToArray().FirstOrDefault(p => p != null && p.PropertyCode == context.PropertyCode);
        if (property?.BuildableItems == null)
            return summary;

        // The most plentiful product in the property's storage: what the crew
        // is making, read off the stored products rather than the mix.

        var counts = new Dictionary<string, (int Count, string Name, int Drug, int Quality)>(StringComparer.Ordinal);
        var buildables = property.BuildableItems;
        var enumerator = buildables.GetEnumerator();
        while (enumerator.MoveNext())
        {
            var buildable = enumerator.Current;
            if (buildable == null)
                continue;

            // Stations are counted whether or not they also hold storage.
            if (IsStation(buildable))
                summary.Stations++;

            var storage = buildable.TryCast<PlaceableStorageEntity>()?.StorageEntity;
            var slots = storage?.ItemSlots;
            if (slots == null)
                continue;

            var slotEnumerator = slots.GetEnumerator();
            while (slotEnumerator.MoveNext())
            {
                var slot = slotEnumerator.Current;
                var product = slot?.ItemInstance?.TryCast<ProductItemInstance>();
                if (product == null)
                    continue;

                var definition = product.Definition?.TryCast<ProductDefinition>();
                if (definition == null)
                    continue;

                var id = product.ID;
                counts.TryGetValue(id, out var tally);
                // On the first slot of an id the tally is the default, count 0, so the sum starts
                // from the slot's quantity.
                counts[id] = (tally.Count + slot!.Quantity, definition.Name, (int)definition.DrugType, (int)product.Quality);
            }
        }

        if (counts.Count > 0)
        {
            // The id with the largest total wins; ties go to whichever comes first in dictionary
            // order.
            var top = counts.Values.OrderByDescending(t => t.Count).First();
            summary.Product = top.Name;
            summary.DrugType = top.Drug;
            summary.Quality = top.Quality;
        }
        return summary;
    }

    /// <summary>
    /// A buildable counts as a station when it casts to any one of the eight listed types.
    /// </summary>
    private static bool IsStation(BuildableItem buildable)
        => buildable.TryCast<PackagingStation>() != null
           || buildable.TryCast<MixingStation>() != null
           || buildable.TryCast<ChemistryStation>() != null
           || buildable.TryCast<Pot>() != null
           || buildable.TryCast<DryingRack>() != null
           || buildable.TryCast<LabOven>() != null
           || buildable.TryCast<Cauldron>() != null
           || buildable.TryCast<BrickPress>() != null;

    // World events, read by polling rather than by hooks.

    // The delivery and harvest reads iterate game lists. One pass that goes
    // wrong is dropped for the session, for that machine only.

    private static readonly HashSet<nint> _arrived = new();
    /// <summary>
    /// Whether each pot, by native pointer, held a fully grown plant at the last pass.
    /// </summary>
    private static readonly Dictionary<nint, bool> _ripe = new();
    /// <summary>
    /// Region name cached per base code.
    /// </summary>
    private static readonly Dictionary<string, string> _regions = new(StringComparer.Ordinal);
    /// <summary>
    /// Names of reads Guard has switched off after a failure.
    /// </summary>
    private static readonly HashSet<string> _broken = new(StringComparer.Ordinal);

    private static void ResetWorld()
    {
        _nextWorld = 0f;
        _arrived.Clear();
        _ripe.Clear();
        _regions.Clear();
        _broken.Clear();
    }

    /// <summary>
    /// Runs a read and returns its result; after the first exception under a given name it logs
    /// once and returns the fallback for that name until ResetWorld.
    /// </summary>
    private static T Guard<T>(string what, T fallback, Func<T> read)
    {
        if (_broken.Contains(what))
            return fallback;
        try
        {
            return read();
        }
        catch (Exception ex)
        {
            _broken.Add(what);
            Mod.Warn($"Chatter: reading {what} failed and stays off this session: {ex.Message}");
            return fallback;
        }
    }

    private const float WorldEvery = 10f;
    private static float _nextWorld;

    private static void PollWorld(float now)
    {
        if (now < _nextWorld)
            return;
        _nextWorld = now + WorldEvery;

        // Deliveries and harvests are guarded separately, so one failing leaves the other running.
        _ = Guard("deliveries", 0, () => { PollDeliveries(); return 0; });
        _ = Guard("harvests", 0, () => { PollHarvests(); return 0; });
    }

    private static void PollDeliveries()
    {
        var deliveries = NetworkSingleton<DeliveryManager>.Instance?.Deliveries;
        for (var i = 0; deliveries != null && i < deliveries.Count; i++)
        {
            var delivery = deliveries[i];
            // Any status at or past Arrived counts, so a delivery first seen after arrival is
            // still announced once.
            if (delivery == null || delivery.Status < EDeliveryStatus.Arrived)
                continue;

            // HashSet.Add returns false for a pointer already announced.
            if (!_arrived.Add(delivery.Pointer))
                continue;

            Mod.Log($"Chatter: a delivery arrived at {delivery.DestinationCode}.");
            ChatterDirector.Raise(delivery.DestinationCode, "delivery", 600f);
        }
    }

    private static void PollHarvests()
    {
        // A pot that held a fully grown plant and now holds none is a harvest,
        // whether or not someone happened to be at the property when it came off.

        var properties = Il2CppScheduleOne.Property.Property.OwnedProperties;
        for (var i = 0; properties != null && i < properties.Count; i++)
        {
            var property = properties[i];
            if (property?.BuildableItems == null)
                continue;

            var any = false;
            var buildables = property.BuildableItems;
            var enumerator = buildables.GetEnumerator();
            while (enumerator.MoveNext())
            {
                // Only pots are checked; every other buildable is skipped.
                var pot = enumerator.Current?.TryCast<Pot>();
                if (pot == null)
                    continue;

                var ripe = pot.Plant != null && pot.Plant.IsFullyGrown;
                // A pot seen for the first time, or not ripe last pass, can't count; one or more
                // harvests at a property raise a single event.
                if (_ripe.TryGetValue(pot.Pointer, out var was) && was && pot.Plant == null)
                    any = true;
                _ripe[pot.Pointer] = ripe;
            }

            if (any)
            {
                Mod.Log($"Chatter: a plant was harvested at {property.PropertyCode}.");
                ChatterDirector.Raise(property.PropertyCode, "harvest", 600f);
            }
        }
    }

    // Weather and region. A base's region is read once and kept, since it does
    // not change; the weather is read each time it is asked for.

    private static bool Raining(ChatterContext context) => Guard(
        "weather",
        false,
        () =>
        {
            // Looked up on NPC, not on the speaker's concrete class.

            var method = typeof(NPC).GetMethod("GetCurrentWeatherConditionsForEnitty", BindingFlags.Public | BindingFlags.Instance)
                ?? throw new MissingMethodException("NPC.GetCurrentWeatherConditionsForEnitty");

            var conditions = method.Invoke(context.Speaker, null);
            if (conditions == null)
                return false;

            static float Value(string name, object source)
                => Convert.ToSingle(source.GetType().GetProperty(name)?.GetValue(source) ?? 0f);

            // Either rain or storm above 0.4 counts as raining; a missing property reads as 0.
            return Value("Rainy", conditions) > 0.4f || Value("Stormy", conditions) > 0.4f;
        });

    private static string? RegionOf(ChatterContext context)
    {
        // Only successful reads are cached; a null map returns null without caching, so the next
        // call tries again.
        if (_regions.TryGetValue(context.PropertyCode, out var cached))
            return cached;

        return Guard(
            "region",
            (string?)null,
            () =>
            {
                var map = Singleton<Il2CppScheduleOne.Map.Map>.Instance;
                if (map == null)
                    return null;

                // The speaker's position is the fallback; the base's spawn point replaces it when
                // the property is owned and has one.
                var position = context.Speaker.transform.position;
                var properties = Il2CppScheduleOne.Property.Property.OwnedProperties;
                for (var i = 0; properties != null && i < properties.Count; i++)
                    if (properties[i] != null && properties[i].PropertyCode == context.PropertyCode && properties[i].SpawnPoint != null)
                        position = properties[i].SpawnPoint.position;

                var region = map.GetRegionFromPosition(position).ToString();
                _regions[context.PropertyCode] = region;
                return region;
            });
    }

    // the player. A watcher's hand is their own game state, which this peer
    // reads directly only for the local player; for anyone else the reaction
    // layer keeps the last value it was told, and says nothing about it until
    // one has arrived.

    private static bool _toldUnknownHand;

    /// <summary>The item in the player's hand, or null for an empty hand; false when it is not knowable here.</summary>
    private static bool TryHeld(Il2CppScheduleOne.PlayerScripts.Player player, out ItemInstance? item)
    {
        // The lambda writes found as it runs; it is copied to the out parameter after the guard
        // returns.
        ItemInstance? found = null;
        var knowable = Guard(
            "held item",
            false,
            () =>
            {
                // EquippedItemSlotIndex is synced and public; _inventory is
                // private and on a remote player never holds what they hold.

                var index = player.EquippedItemSlotIndex;
                // A negative index means nothing is equipped: knowable, with an empty hand.
                if (index < 0)
                    return true;

                var inventory = player._inventory;
                // An inventory that is missing or too short for the index is reported as not
                // knowable, not as empty.
                if (inventory == null || index >= inventory.Length)
                    return false;

                found = inventory[index]?.ItemInstance;
                return true;
            });

        item = found;

        // If the read is switched off after a failure, Guard's fallback also lands here as not
        // knowable.
        if (!knowable && !_toldUnknownHand)
        {
            _toldUnknownHand = true;
            Mod.Log("Chatter: the hand of a remote player is unknown on this peer; lines about held items skip them.");
        }

        return knowable;
    }

    /// <summary>
    /// The watcher's hand, from whichever source can say: their own game
    /// state where knowable, otherwise the client's last report of it.
    /// </summary>
    private static bool Hand(Il2CppScheduleOne.PlayerScripts.Player player, out string kind, out string name)
    {
        if (TryHeld(player, out var item))
        {
            (kind, name) = Classify(item);
            return true;
        }

        // Only when this peer can't see the hand is the last remote report asked for.
        return StaffReactions.TryRemoteHand(player, out kind, out name);
    }

    /// <summary>
    /// Unlike Hand, an unknowable hand is reported as empty with no remote fallback.
    /// </summary>
    internal static (string Kind, string Name) LocalHand(Il2CppScheduleOne.PlayerScripts.Player player)
        => TryHeld(player, out var item) ? Classify(item) : ("empty", "");

    /// <summary>
    /// Sorts a held item into empty, product, weapon or item, paired with its display name.
    /// </summary>
    private static (string Kind, string Name) Classify(ItemInstance? item)
    {
        if (item == null)
            return ("empty", "");

        var name = item.Definition?.Name ?? "";

        // Products are checked first, so a product's id is never tested against the weapon words.
        if (item.TryCast<ProductItemInstance>() != null)
            return ("product", name);

        var id = (item.ID ?? string.Empty).ToLowerInvariant();
        foreach (var word in WeaponWords)
            if (id.Contains(word.Replace(" ", string.Empty)))
                return ("weapon", name);

        return ("item", name);
    }

    private static readonly string[] WeaponWords =
    {
        "revolver", "m1911", "pistol", "shotgun", "rifle", "bat", "machete", "knife", "fryingpan", "frying pan", "taser"
    };

    private static string? HeldKind(ChatterContext context) => context.Watcher != null && Hand(context.Watcher, out var kind, out _) ? kind : null;

    internal static bool HoldsWeapon(Il2CppScheduleOne.PlayerScripts.Player player)
        => Hand(player, out var kind, out _) && kind == "weapon";

    private static string? HeldName(ChatterContext context)
        => context.Watcher != null && Hand(context.Watcher, out _, out var name) && !string.IsNullOrEmpty(name) ? name : null;

    // sight lines

    /// <summary>Where a player's eye is and which way it points.</summary>
    internal static (Vector3 Eye, Vector3 Forward) View(Il2CppScheduleOne.PlayerScripts.Player player)
    {
        // The local player's camera when present; otherwise the mimic camera;
        // failing that, head height above the body.

        if (Il2CppScheduleOne.PlayerScripts.Player.Local != null
            && player.Pointer == Il2CppScheduleOne.PlayerScripts.Player.Local.Pointer
            && Camera.main != null)
            return (Camera.main.transform.position, Camera.main.transform.forward);

        var mimic = player.MimicCamera;
        if (mimic != null)
            return (mimic.position, mimic.forward);

        // Last resort: 1.6 units above the player's position, looking along the body's forward.
        return (player.transform.position + Vector3.up * 1.6f, player.transform.forward);
    }

    internal static bool InVehicle(Il2CppScheduleOne.PlayerScripts.Player player) => player.IsInVehicle;

    /// <summary>
    /// One 16-slot hit buffer shared by every LineOfSight call; a ray reports at most 16 hits.
    /// </summary>
    private static readonly Il2CppStructArray<RaycastHit> _hits = new(16);

    /// <summary>Whether a clear line runs from the eye to the head, ignoring the two people standing either end of it.</summary>
    internal static bool LineOfSight(Vector3 eye, Vector3 head, Il2CppScheduleOne.Employees.Employee employee, Il2CppScheduleOne.PlayerScripts.Player player)
    {
        var delta = head - eye;
        var length = delta.magnitude;
        // Eye and head effectively at the same point count as in sight.
        if (length < 0.01f)
            return true;

        // The ray stops 0.2 units short of the head, hits every layer and ignores trigger
        // colliders.
        var count = Physics.RaycastNonAlloc(eye, delta / length, _hits, length - 0.2f, ~0, QueryTriggerInteraction.Ignore);
        for (var i = 0; i < count; i++)
        {
            var hit = _hits[i];
            var transform = hit.collider != null ? hit.collider.transform : null;
            if (transform == null)
                continue;
            // Hits on any collider under the employee's or the player's transform are ignored; any
            // other hit blocks the line.
            if (transform.IsChildOf(employee.transform) || transform.IsChildOf(player.transform))
                continue;
            return false;
        }
        return true;
    }
}
