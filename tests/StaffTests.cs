/*
 * Tests staff features in the started game: staff rooms that raise a property's employee capacity,
 * workers speaking chatter lines, reactions sent to every player, the player's own chatter packs,
 * and staff checks for the NavMesh and idle behaviour. Before Fresh, the constructor installs a
 * new EmployeeManager and empties every property's employee list. Hire builds a minimal employee
 * and registers it on both sides. Most results are read from the worker's state or the logger
 * after a number of half-second frames.
 */
using Based.Core;
using Based.Runtime;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Employees;
using MelonLoader;
using S1API.Money;
using UnityEngine;
using Xunit;
using GameProperty = Il2CppScheduleOne.Property.Property;

namespace Based.Tests;

/// <summary>Staff rooms and staff life, worker chatter, and the missing-mods notice.</summary>
[Collection("started")]
public class StaffTests
{
    private readonly Started _started;
    public StaffTests(Started started)
    {
        _started = started;
        NetworkSingleton<EmployeeManager>.Instance = new GameObject("EmployeeManager").AddComponent<EmployeeManager>();
        foreach (var property in GameProperty.Properties.ToArray()) property.Employees.Clear();
        _started.Fresh();
    }

    private static GameProperty Property(string code) => GameProperty.Properties.ToArray().First(p => p.PropertyCode == code);

    /// <summary>
    /// Gives the employee a dialogue handler, movement and a NavMeshAgent. It then adds the
    /// employee to both the manager's AllEmployees and the property's Employees, so it is counted
    /// from either side.
    /// </summary>
    private static Employee Hire(string code, Vector3 at)
    {
        var manager = NetworkSingleton<EmployeeManager>.Instance;
        var employee = new GameObject("Employee").AddComponent<Employee>();
        employee.FirstName = "Bob";
        employee.DialogueHandler = employee.gameObject.AddComponent<Il2CppScheduleOne.Dialogue.DialogueHandler>();
        employee.Movement = employee.gameObject.AddComponent<Il2CppScheduleOne.NPCs.NPCMovement>();
        employee.Movement._agent = employee.gameObject.AddComponent<UnityEngine.AI.NavMeshAgent>();
        employee.transform.position = at;
        employee.AssignProperty(Property(code));
        manager.AllEmployees.Add(employee);
        Property(code).Employees.Add(employee);
        return employee;
    }

    [Fact]
    public void AFinishedStaffRoomRaisesTheLimitAndPutsItBackWhenLowered()
    {
        var motel = Started.Site("donna.motelroom");
        var property = Property("motelroom");
        // Capacity starts at 1. After the staff room is finished it is above 1, with at least that
        // many idle points, and setting it back to 1 is undone within one frame.
        property.EmployeeCapacity = 1;
        Started.Order(motel, motel.UpgradeId, "motelroom");
        _started.Nights(motel.Upgrade.ConstructionCycles);
        int raised = property.EmployeeCapacity;
        Assert.True(raised > 1);
        Assert.True(property.EmployeeIdlePoints.Length >= raised);
        property.EmployeeCapacity = 1;
        _started.Frames(1);
        Assert.Equal(raised, property.EmployeeCapacity);
    }

    [Fact]
    public void AWorkerSpeaksALineFromThePacksToThePlayerWhoArrivesAndLooks()
    {
        GameWorld.Own("sweatshop");
        // The worker stands 5 units from the player at the origin. Thirty frames are fifteen
        // seconds of game time, after which the worker's world-space text is the sweatshop
        // greeting.
        var worker = Hire("sweatshop", new Vector3(0f, 0f, 5f));
        Il2CppScheduleOne.PlayerScripts.Player.Local.transform.position = Vector3.zero;
        _started.Frames(30);
        Assert.Equal("Hey boss, welcome to Sweatshop.", worker.DialogueHandler.WorldspaceText);
    }

    [Fact]
    public void AReactionOfTheHostReachesEveryPlayerAndShowsOnTheWorker()
    {
        var worker = Hire("sweatshop", new Vector3(0f, 0f, 5f));
        // A guest with client id 4 is added to the player list and the server's clients. Emote
        // sets the override on the worker and queues a based/react: message on the guest's
        // connection, and the guest is removed in finally.
        var guest = new GameObject("Guest").AddComponent<Il2CppScheduleOne.PlayerScripts.Player>();
        guest.PlayerCode = "guest";
        guest.Connection = new GameObject("Guest connection").AddComponent<Il2CppFishNet.Connection.NetworkConnection>();
        guest.Connection.ClientId = 4;
        Il2CppScheduleOne.PlayerScripts.Player.PlayerList.Add(guest);
        Il2CppFishNet.InstanceFinder.ServerManager.Clients[4] = guest.Connection;
        try
        {
            StaffReactions.Emote(worker, "Happy", 3f);
            Assert.Contains(worker.Avatar.EmotionManager.Overrides.Values, e => e == "Happy");
            Assert.Contains(guest.Connection.Outbox, m => m.StartsWith("based/react:") && m.Contains("Happy"));
        }
        finally
        {
            Il2CppScheduleOne.PlayerScripts.Player.PlayerList.Remove(guest);
            Il2CppFishNet.InstanceFinder.ServerManager.Clients.Remove(4);
        }
    }

    [Fact]
    public void APlayersOwnPackIsLoadedAndABrokenOneIsReportedNotFatal()
    {
        // The fixture wrote mine.json and a truncated broken.json. The good pack's line is loaded,
        // the broken one is only logged, and the engine still exists.
        Assert.True(ChatterRegistry.Lines.ContainsKey("mine.hello"));
        Assert.Contains(MelonLogger.Log, l => l.Contains("player pack broken.json not loaded"));
        Assert.NotNull(Mod.Engine);
    }

    [Fact]
    public void AnEmployeeStandingOffTheNavMeshIsWarpedBackOnIt()
    {
        GameWorld.Own("sweatshop");
        var worker = Hire("sweatshop", new Vector3(3f, 0f, 3f));
        // The agent is marked off the NavMesh; within 20 frames the staff check warps the worker
        // back and logs the move.
        worker.Movement._agent.isOnNavMesh = false;
        _started.Frames(20);
        Assert.Contains(MelonLogger.Log, l => l.Contains("Staff check: moved Bob") && l.Contains("on the NavMesh now: True"));
        Assert.True(worker.Movement._agent.isOnNavMesh);
    }

    [Fact]
    public void AFreeEmployeePicksAnIdleActivityAfterSettling()
    {
        GameWorld.Own("sweatshop");
        var worker = Hire("sweatshop", new Vector3(3f, 0f, 3f));
        // With WaitOutside active, 200 frames (a hundred seconds) pass before the idle animations
        // are expected in the log.
        worker.WaitOutside = worker.gameObject.AddComponent<WaitOutsideBehaviour>();
        worker.WaitOutside.Active = true;
        _started.Frames(200);
        Assert.Contains(MelonLogger.Log, l => l.Contains("Idle animations running: Bob started"));
    }
}
