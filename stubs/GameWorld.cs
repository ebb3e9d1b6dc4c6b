// Stand-in for the running game at the moment a save is loaded in the Main scene: the network
// session (this machine as host, or as a client of another host), the loaded flags, the local
// player, the game's properties (each with its own grid and its loading docks) and the NPCs the mod
// talks to, each with its dialogue components.
// A host of the mod (the example or a test) calls Load as the game would have done by then.
using System.Linq;
using Il2CppFishNet;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Managing;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using GameProperty = Il2CppScheduleOne.Property.Property;

namespace Il2CppScheduleOne
{
    /// <summary>
    /// Load builds the world in a fixed order: a network manager whose host flag makes this machine
    /// the server, with client id 0 as host and 1 otherwise; a local player bound to that
    /// connection, with its camera, inventory and phone apps; the five properties, each given as
    /// many loading docks as DockList names, each dock with a decal whose material name carries its
    /// number from 1, so the sweatshop and motel room get none; the managers, impact clips and
    /// notifications; registry items; and the NPCs, each given movement, dialogue parts and one
    /// registry entry. The load flag is set last. Own adds a property once and throws on an unknown
    /// code.
    /// </summary>
    public static class GameWorld
    {
        /// <summary>The game's NPCs that the mod looks up by id.</summary>
        public static readonly string[] NpcIds = { "ray_hoffman", "ming", "donna_martin" };

        /// <summary>The game's properties by code and name.</summary>
        public static readonly (string Code, string Name)[] PropertyList =
        {
            ("bungalow", "Bungalow"), ("sweatshop", "Sweatshop"), ("motelroom", "Motel Room"), ("storageunit", "Storage Unit"), ("barn", "Barn"),
        };

        /// <summary>The properties' loading docks, numbered 1, 2, … by the decal on each bay.</summary>
        public static readonly (string Code, int Docks)[] DockList = { ("bungalow", 1), ("storageunit", 1), ("barn", 2) };

        public static void Load(bool host = true)
        {
            var network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            network.IsServer = host;
            network.IsClient = true;
            network.ClientManager.Connection = new GameObject("Connection").AddComponent<NetworkConnection>();
            network.ClientManager.Connection.ClientId = host ? 0 : 1;
            InstanceFinder.NetworkManager = network;

            var player = new GameObject("Player").AddComponent<Player>();
            player.PlayerName = "Player";
            player.PlayerCode = host ? "76561190000000001" : "76561190000000002";
            player.Connection = network.ClientManager.Connection;
            Player.Local = player;
            Player.PlayerList.Add(player);
            DevUtilities.PlayerSingleton<PlayerCamera>.Instance = player.gameObject.AddComponent<PlayerCamera>();
            DevUtilities.PlayerSingleton<PlayerInventory>.Instance = player.gameObject.AddComponent<PlayerInventory>();
            DevUtilities.PlayerSingleton<UI.Phone.JournalApp>.Instance = player.gameObject.AddComponent<UI.Phone.JournalApp>();
            DevUtilities.PlayerSingleton<UI.Phone.ContactsApp.ContactsApp>.Instance = player.gameObject.AddComponent<UI.Phone.ContactsApp.ContactsApp>();

            foreach (var (code, name) in PropertyList)
            {
                var property = new GameObject(name).AddComponent<GameProperty>();
                property.PropertyCode = code;
                property.PropertyName = name;
                property.LoadingDocks = Enumerable.Range(1, DockList.FirstOrDefault(d => d.Code == code).Docks).Select(number =>
                {
                    var dock = new GameObject("Loading Dock").AddComponent<Il2CppScheduleOne.Property.LoadingDock>();
                    dock.transform.SetParent(property.transform, false);
                    var decal = new GameObject("Decal").AddComponent<UnityEngine.Rendering.Universal.DecalProjector>();
                    decal.transform.SetParent(dock.transform, false);
                    decal.material = new Material { name = "Loading dock decal mat " + number };
                    return dock;
                }).ToArray();
                GameProperty.Properties.Add(property);
            }
            DevUtilities.Singleton<Il2CppScheduleOne.Property.PropertyManager>.Instance = new GameObject("PropertyManager").AddComponent<Il2CppScheduleOne.Property.PropertyManager>();
            GameTime.TimeManager.Instance = DevUtilities.NetworkSingleton<GameTime.TimeManager>.Instance = new GameObject("TimeManager").AddComponent<GameTime.TimeManager>();
            DevUtilities.NetworkSingleton<S1API.Entities.VariableDatabase>.Instance = new GameObject("VariableDatabase").AddComponent<S1API.Entities.VariableDatabase>();
            new GameObject("DialogueCanvas").AddComponent<UI.DialogueCanvas>();
            DevUtilities.NetworkSingleton<Trash.TrashManager>.Instance = new GameObject("TrashManager").AddComponent<Trash.TrashManager>();
            DevUtilities.Singleton<Audio.AudioManager>.Instance = new GameObject("AudioManager").AddComponent<Audio.AudioManager>();
            // The game's impact sounds that are loaded with the scene.
            foreach (string clip in new[] { "Generic smooth hammer impact 1", "Generic smooth hammer impact 2", "Generic smooth hammer impact 3", "Wood impact 1", "Wood impact 2" })
                new GameObject(clip).AddComponent<AudioClip>();
            var notices = new GameObject("Notifications").AddComponent<Il2CppInterop.Runtime.NotificationsManager>();
            notices.EntryContainer = new GameObject("Entries").AddComponent<RectTransform>();
            DevUtilities.Singleton<Il2CppInterop.Runtime.NotificationsManager>.Instance = notices;

            // The game's items that the mod clones: wall artworks, friendly notes and mix ingredients.
            var registry = DevUtilities.Singleton<Registry>.Instance = new GameObject("Registry").AddComponent<Registry>();
            foreach (string id in new[] { "artworklines", "artworkmillie" })
            {
                var artwork = ScriptableObject.CreateInstance<ItemFramework.BuildableItemDefinition>();
                artwork.ID = artwork.name = id;
                artwork.BuiltItem = new GameObject(id).AddComponent<Building.SurfaceItem>();
                registry.AddToRegistry(artwork);
            }
            foreach (string id in new[] { "friendlynote1", "motoroil", "paracetamol", "donut" })
            {
                var item = ScriptableObject.CreateInstance<DevUtilities.StorableItemDefinition>();
                item.ID = item.name = id;
                registry.AddToRegistry(item);
            }

            foreach (string id in NpcIds)
                if (S1API.Entities.NPC.Get(id) == null) new S1API.Entities.NPC(id);
            S1API.Entities.NPC.SpawnCustomNpcs();
            foreach (var npc in S1API.Entities.NPC.All)
            {
                var game = npc.gameObject.GetComponent<NPC>() ?? npc.gameObject.AddComponent<NPC>();
                game.ID = npc.ID;
                game.Movement ??= npc.gameObject.AddComponent<NPCMovement>();
                game.Movement._agent ??= npc.gameObject.AddComponent<UnityEngine.AI.NavMeshAgent>();
                (npc.gameObject.GetComponent<Il2CppFishNet.Object.NetworkObject>() ?? npc.gameObject.AddComponent<Il2CppFishNet.Object.NetworkObject>()).IsSpawned = true;
                if (npc.gameObject.GetComponent<DialogueHandler>() == null) npc.gameObject.AddComponent<DialogueHandler>();
                var controller = npc.gameObject.GetComponent<DialogueController>() ?? npc.gameObject.AddComponent<DialogueController>();
                controller._interactable ??= npc.gameObject.AddComponent<Interaction.InteractableObject>();
                if (!NPCManager.NPCRegistry.Contains(game)) NPCManager.NPCRegistry.Add(game);
            }

            S1API.Entities.LoadManager.Instance = new GameObject("LoadManager").AddComponent<S1API.Entities.LoadManager>();
            S1API.Entities.LoadManager.Instance.IsGameLoaded = true;
        }

        /// <summary>The player buys a property.</summary>
        public static void Own(string code)
        {
            var property = GameProperty.Properties.ToArray().First(p => p.PropertyCode == code);
            if (!GameProperty.OwnedProperties.Contains(property)) GameProperty.OwnedProperties.Add(property);
        }
    }
}
