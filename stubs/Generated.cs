// Stand-in for the game's own types (Il2CppScheduleOne, Il2CppFishNet), further UnityEngine types, and the
// Personnel library, as far as they are not hand-written in the other files here. Members the runs reach
// are typed and do the plain work their callers need (items, inventory, employees, properties, weather,
// notices, trash, sounds); members nothing reaches are typed as their callers use them and keep what
// is set on them.
namespace Il2CppScheduleOne.Interaction
{
    public partial class InteractableObject : UnityEngine.MonoBehaviour
    {
        public enum EInteractableState { Default, Invalid, Disabled, Label }
        public EInteractableState _interactionState { get; set; }
        public string _currentMessage;
        public void SetMessage(string message) => _currentMessage = message;
        public void SetInteractableState(EInteractableState state) => _interactionState = state;
        public global::UnityEngine.Transform displayLocationPoint { get; set; }
        public float MaxInteractionRange { get; set; }
        public bool RequiresUniqueClick { get; set; }
        public bool LimitInteractionAngle { get; set; }
        public int Priority { get; set; }
        public global::UnityEngine.Events.UnityEvent onHovered { get; set; } = new global::UnityEngine.Events.UnityEvent();
        public global::UnityEngine.Events.UnityEvent onInteractStart { get; set; } = new global::UnityEngine.Events.UnityEvent();
    }
}
namespace Il2CppScheduleOne.Doors
{
    public partial class PivotDoor : UnityEngine.MonoBehaviour
    {
        public UnityEngine.Transform DoorTransform { get; set; }
        public float OpenOutwardsAngle { get; set; }
    }
    public partial class SlidingDoor : UnityEngine.MonoBehaviour
    {
        public UnityEngine.Transform ClosedPosition { get; set; }
        public UnityEngine.Transform DoorTransform { get; set; }
        public UnityEngine.Transform OpenPosition { get; set; }
        public UnityEngine.AnimationCurve SlideCurve { get; set; }
        public float SlideDuration { get; set; } = 1f;
    }
}
namespace Il2CppScheduleOne.EntityFramework { public static partial class NamespaceMarker { } }
namespace Il2CppScheduleOne.Weather { public static partial class NamespaceMarker { } }
namespace UnityEngine.AI { public static partial class NamespaceMarker { } }
namespace Il2CppFishNet.Managing.Client { public static partial class NamespaceMarker { } }
namespace Il2CppFishNet.Managing.Connection { public static partial class NamespaceMarker { } }
namespace Il2CppFishNet.Managing.Object { public static partial class NamespaceMarker { } }
namespace Il2CppFishNet.Serializing { public static partial class NamespaceMarker { } }
namespace Il2CppFishNet.Transporting { public static partial class NamespaceMarker { } }
namespace Il2CppScheduleOne.UI.Shop { public static partial class NamespaceMarker { } }
namespace Il2CppScheduleOne.AvatarFramework.Animation { public static partial class NamespaceMarker { } }
namespace Il2CppScheduleOne.Storage { public static partial class NamespaceMarker { } }
namespace Il2CppScheduleOne.Equipping { public static partial class NamespaceMarker { } }
namespace Il2CppScheduleOne.StationFramework { public static partial class NamespaceMarker { } }
namespace S1API.Items.Ingredient { public static partial class NamespaceMarker { } }
namespace Il2CppScheduleOne.Core.Equipping.Framework { public static partial class NamespaceMarker { } }
namespace Il2CppScheduleOne.Persistence.Datas { public static partial class NamespaceMarker { } }
namespace Il2CppScheduleOne.Persistence.Loaders { public static partial class NamespaceMarker { } }
namespace Il2CppScheduleOne.Tiles
{
    /// <summary>A property's tile grid, known by its GUID.</summary>
    public partial class Grid
    {
        public System.Guid GUID { get; set; }
    }
}
namespace S1API.Messaging { public static partial class NamespaceMarker { } }
namespace Il2CppScheduleOne.Variables { public static partial class NamespaceMarker { } }
namespace Il2CppScheduleOne.Vehicles { public static partial class NamespaceMarker { } }
namespace Il2CppScheduleOne.Core.Items.Framework { public static partial class NamespaceMarker { } }
namespace Il2CppScheduleOne.Delivery
{
    public partial class DeliveryInstance : global::Il2CppSystem.Object
    {
        public global::Il2CppInterop.Runtime.EDeliveryStatus Status { get; set; }
        public string DestinationCode { get; set; }
    }
}
namespace Il2CppScheduleOne.Law { public static partial class NamespaceMarker { } }
namespace Il2CppScheduleOne.Levelling { public static partial class NamespaceMarker { } }
namespace Il2CppScheduleOne.Money { public static partial class NamespaceMarker { } }
namespace Il2CppScheduleOne.NPCs.Behaviour { public static partial class NamespaceMarker { } }
namespace Il2CppScheduleOne.ObjectScripts { public static partial class NamespaceMarker { } }
namespace UnityEngine.Audio
{
    public partial class AudioMixerGroup : UnityEngine.Object
    {
    }
}
namespace S1API.AssetBundles { public static partial class NamespaceMarker { } }
namespace Il2CppFishNet.Broadcast { public static partial class NamespaceMarker { } }
namespace Il2CppFishNet.Managing { public static partial class NamespaceMarker { } }
namespace Il2CppScheduleOne.NPCs.Schedules
{
    /// <summary>One entry of an NPC's day schedule.</summary>
    public partial class NPCAction : UnityEngine.MonoBehaviour
    {
        public bool Interrupted { get; private set; }
        public string GetName() => name;
        public void Interrupt() => Interrupted = true;
    }
}
namespace Il2CppScheduleOne.AvatarFramework.Equipping { public static partial class NamespaceMarker { } }
namespace Il2CppScheduleOne.NPCs.Other { public static partial class NamespaceMarker { } }
namespace Il2CppTMPro { public static partial class NamespaceMarker { } }
namespace Il2CppScheduleOne.Tools { public static partial class NamespaceMarker { } }
namespace UnityEngine.Rendering.Universal { public static partial class NamespaceMarker { } }
namespace UnityEngine
{
    public partial struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
    }
}
namespace Il2CppScheduleOne.Quests { public static partial class NamespaceMarker { } }
namespace Il2CppFishNet
{
    public enum Channel { Reliable }
    public partial class EquippableData : UnityEngine.Object
    {
        public global::Il2CppInterop.Runtime.FPEquippedItem FirstPersonEquippedItemPrefab { get; set; }
    }
    public partial class IBroadcast : UnityEngine.MonoBehaviour
    {
    }
    public partial class IEquippedItemHandler : UnityEngine.MonoBehaviour
    {
    }
    public partial class Il2CppImplementsAttribute : System.Attribute
    {
        public Il2CppImplementsAttribute(System.Type a0) { }
    }
}
namespace Il2CppFishNet.Connection
{
}
namespace Il2CppFishNet.Object
{
    public partial class NetworkObject : UnityEngine.MonoBehaviour
    {
        public bool IsSpawned { get; set; }
    }
}
namespace Il2CppInterop.Runtime
{
    public partial class AvatarAnimation
    {
        public bool Crouched { get; private set; }
        public void SetCrouched(bool crouched) => Crouched = crouched;
    }
    public partial class BrickPress
    {
    }
    public partial class BuildManager : UnityEngine.MonoBehaviour
    {
        public UnityEngine.GameObject currentBuildHandler { get; set; }
        public bool isBuilding { get; set; }
    }
    public partial class Cauldron
    {
    }
    public partial class ChemistryStation
    {
    }
    public partial class CurfewManager
    {
        public bool IsCurrentlyActive { get; set; }
    }
    public partial class Customer
    {
        public static global::Il2CppSystem.Collections.Generic.List<Customer> UnlockedCustomers { get; } = new global::Il2CppSystem.Collections.Generic.List<Customer>();
    }
    public partial class Dealer
    {
        public static global::Il2CppSystem.Collections.Generic.List<Dealer> AllPlayerDealers { get; } = new global::Il2CppSystem.Collections.Generic.List<Dealer>();
        public bool IsRecruited { get; set; }
    }
    public partial class DeliveryManager
    {
        public System.Collections.Generic.List<global::Il2CppScheduleOne.Delivery.DeliveryInstance> Deliveries { get; } = new System.Collections.Generic.List<global::Il2CppScheduleOne.Delivery.DeliveryInstance>();
    }
    public partial class DryingRack
    {
    }
    public enum ECartelStatus { Unknown, Truced, Hostile, Truce, Defeated }
    public enum EDeliveryStatus { InTransit, Waiting, Arrived, Completed }
    public enum EDrugType { Marijuana, Methamphetamine, Cocaine, Shrooms }
    public enum EEmployeeType { Botanist, Handler, Chemist, Cleaner }
    public enum EQuality { Trash, Poor, Standard, Premium, Heavenly }
    public partial class FPEquippedItem : UnityEngine.MonoBehaviour
    {
    }
    /// <summary>The game's input: the buttons pressed this frame.</summary>
    public partial class GameInput
    {
        public enum ButtonCode { PrimaryClick, SecondaryClick, Interact }
        public static readonly System.Collections.Generic.HashSet<ButtonCode> Pressed = new System.Collections.Generic.HashSet<ButtonCode>();
        public static bool GetButtonDown(ButtonCode button) => Pressed.Contains(button);
        public static bool IsTyping { get; set; }
    }
    public partial class ItemDefinition : global::UnityEngine.ScriptableObject
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }
    public partial class ItemInstance : global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public ItemDefinition Definition { get; set; }
        public string ID { get; set; }
        public int Quantity { get; set; } = 1;
        public ItemInstance GetCopy(int overrideQuantity = -1) { var copy = (ItemInstance)MemberwiseClone(); if (overrideQuantity >= 0) copy.Quantity = overrideQuantity; return copy; }
    }
    public partial class LabOven
    {
    }
    public enum ERank { Street_Rat, Hoodlum, Peddler, Hustler, Bagman, Enforcer, Shot_Caller, Block_Boss, Underlord, Baron, Kingpin }
    public partial class LevelManager
    {
        public ERank Rank { get; set; }
        public int Tier { get; set; } = 1;
    }
    public partial class MixingStation
    {
    }
    public partial class MoneyManager
    {
        public float LifetimeEarnings { get; set; }
    }
    /// <summary>The game's notices: each one an entry under the container, laid out as the game's are.</summary>
    public partial class NotificationsManager : UnityEngine.MonoBehaviour
    {
        public UnityEngine.RectTransform EntryContainer { get; set; }
        public void SendNotification(string title, string subtitle, UnityEngine.Sprite icon, float duration, bool playSound)
        {
            var entry = new UnityEngine.GameObject("Entry").AddComponent<UnityEngine.RectTransform>();
            entry.sizeDelta = new UnityEngine.Vector2(330f, 60f);
            entry.SetParent(EntryContainer, false);
            var container = new UnityEngine.GameObject("Container").AddComponent<UnityEngine.RectTransform>();
            container.sizeDelta = entry.sizeDelta;
            container.SetParent(entry, false);
            foreach (var (name, text) in new[] { ("Title", title), ("Subtitle", subtitle) })
            {
                var label = new UnityEngine.GameObject(name).AddComponent<TextMeshProUGUI>();
                label.text = text;
                label.transform.SetParent(container, false);
            }
        }
    }
    public partial class OverrideGhostMaterial : UnityEngine.MonoBehaviour
    {
    }
    public partial class PackagingStation
    {
    }
    public partial class PlaceableStorageEntity : global::Il2CppScheduleOne.EntityFramework.BuildableItem
    {
        public StorageEntity StorageEntity { get; set; }
    }
    public partial class StorageEntity : UnityEngine.MonoBehaviour
    {
        public global::Il2CppSystem.Collections.Generic.List<ItemSlot> ItemSlots { get; } = new global::Il2CppSystem.Collections.Generic.List<ItemSlot>();
        public string StorageEntityName { get; set; }
        public string StorageEntitySubtitle { get; set; }
    }
    public partial class ItemSlot : global::Il2CppSystem.Object
    {
        public ItemInstance ItemInstance { get; set; }
        public int Quantity { get; set; }
    }
    public partial class Plant : UnityEngine.MonoBehaviour
    {
        public bool IsFullyGrown { get; set; }
    }
    public partial class Pot : global::Il2CppScheduleOne.EntityFramework.BuildableItem
    {
        public Plant Plant { get; set; }
    }
    public partial class Scene
    {
        /// <summary>The nearest other employee at the property within the range, or null.</summary>
        public static global::Il2CppScheduleOne.Employees.Employee ClosestStaff(global::Il2CppScheduleOne.Employees.Employee speaker, string propertyCode, float range)
        {
            global::Il2CppScheduleOne.Employees.Employee closest = null;
            float best = range;
            foreach (var employee in global::Il2CppScheduleOne.DevUtilities.NetworkSingleton<global::Il2CppScheduleOne.Employees.EmployeeManager>.Instance?.AllEmployees.ToArray() ?? new global::Il2CppScheduleOne.Employees.Employee[0])
            {
                if (employee == null || employee == speaker || employee.Fired || employee.AssignedProperty?.PropertyCode != propertyCode) continue;
                float distance = global::UnityEngine.Vector3.Distance(employee.transform.position, speaker.transform.position);
                if (distance < best) { best = distance; closest = employee; }
            }
            return closest;
        }
    }
    public partial class TextMeshProUGUI : UnityEngine.MonoBehaviour
    {
        public string text { get; set; }
        public global::UnityEngine.RectTransform rectTransform { get; set; }
        public global::UnityEngine.Bounds textBounds { get; set; }
        /// <summary>Eight pixels a character at the notices' font size.</summary>
        public global::UnityEngine.Vector2 GetPreferredValues(string text) => new global::UnityEngine.Vector2((text ?? "").Length * 8f, 20f);
    }
}
namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public partial class AssetLoader
    {
        public static WrappedAssetBundle GetAssetBundleFromStream(string resource, global::System.Reflection.Assembly assembly) => assembly.GetManifestResourceInfo(resource) == null ? null : new WrappedAssetBundle();
    }
    public partial class DialogueNodeData
    {
        public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<global::Il2CppScheduleOne.Dialogue.DialogueChoiceData> choices { get; set; }
        public string DialogueNodeLabel { get; set; }
        public string DialogueText { get; set; }
        public string Guid { get; set; }
        public global::UnityEngine.Vector2 Position { get; set; }
    }
    public partial class GridItemData
    {
        public string GridGUID { get; set; }
        public string GUID { get; set; }
        public global::UnityEngine.Vector2 OriginCoordinate { get; set; }
    }
    /// <summary>Places a saved grid item onto the grid its data names.</summary>
    public partial class GridItemLoader
    {
        public static readonly global::System.Collections.Generic.List<GridItemData> Loaded = new global::System.Collections.Generic.List<GridItemData>();
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual void LoadAndCreate(GridItemData data) => Loaded.Add(data);
    }
    public partial class DynamicSaveData
    {
        public string DataType { get; set; }
        public string BaseData { get; set; }
    }
    public partial class NodeLinkData
    {
    }
    public partial class PropertyData
    {
        public DynamicSaveData[] Objects { get; set; }
        public string PropertyCode { get; set; }
    }
    /// <summary>Reads a property's saved objects.</summary>
    public partial class PropertyLoader
    {
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual void Load(PropertyData propertyData, string containerPath) { }
    }
    /// <summary>Ambient plus directional light, evaluated per normal (lit side only).</summary>
    public partial struct SphericalHarmonicsL2
    {
        private global::UnityEngine.Color _ambient;
        private global::System.Collections.Generic.List<(global::UnityEngine.Vector3, global::UnityEngine.Color)> _lights;
        public void AddAmbientLight(global::UnityEngine.Color color) => _ambient += color;
        public void AddDirectionalLight(global::UnityEngine.Vector3 direction, global::UnityEngine.Color color, float intensity) => (_lights ??= new()).Add((direction.normalized, color * intensity));
        /// <summary>
        /// Unity projects lights onto second-order spherical harmonics, which smooth the result so
        /// the unlit side still gets some light. This stub adds the ambient colour to each
        /// directional light scaled by the clamped dot product. A normal facing away from a light
        /// therefore gets none of that light.
        /// </summary>
        public void Evaluate(global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<global::UnityEngine.Vector3> directions, global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<global::UnityEngine.Color> results)
        {
            for (int i = 0; i < directions.Length; i++)
            {
                var color = _ambient;
                foreach (var (direction, light) in _lights ?? new()) color += light * global::System.Math.Max(0f, global::UnityEngine.Vector3.Dot(directions[i], direction));
                results[i] = color;
            }
        }
    }
    public partial class UniversalAdditionalCameraData
    {
        public bool dithering { get; set; }
    }
    /// <summary>A loaded bundle: the engine's asset format is not read here, so it holds no assets.</summary>
    public partial class WrappedAssetBundle
    {
        public string[] GetAllAssetNames() => new string[0];
        public T LoadAsset<T>(string name) where T : class => null;
        public T[] LoadAllAssets<T>() where T : class => new T[0];
    }
}
namespace Il2CppScheduleOne
{
    public partial class Registry : UnityEngine.MonoBehaviour
    {
        private readonly System.Collections.Generic.Dictionary<string, global::Il2CppInterop.Runtime.ItemDefinition> _items = new System.Collections.Generic.Dictionary<string, global::Il2CppInterop.Runtime.ItemDefinition>(System.StringComparer.OrdinalIgnoreCase);
        public void AddToRegistry(global::Il2CppInterop.Runtime.ItemDefinition item) => _items[item.ID] = item;
        private static Registry Current => global::Il2CppScheduleOne.DevUtilities.Singleton<Registry>.Instance;
        public static global::Il2CppInterop.Runtime.ItemDefinition GetItem(string id) => Current != null && Current._items.TryGetValue(id, out var item) ? item : null;
        public static bool ItemExists(string id) => GetItem(id) != null;
    }
}
namespace Il2CppScheduleOne.Audio
{
    public partial class AudioManager : UnityEngine.MonoBehaviour
    {
        public float GetVolume(global::Il2CppScheduleOne.Core.Audio.EAudioType type, bool scaled = true) => 1f;
        public global::UnityEngine.Audio.AudioMixerGroup MainGameMixer { get; set; } = new global::UnityEngine.Audio.AudioMixerGroup { name = "Main" };
    }
    public partial class RandomIntervalEvent : UnityEngine.MonoBehaviour
    {
        public bool ExecuteOnEnable { get; set; }
        public float MaxInterval { get; set; }
        public float MinInterval { get; set; }
    }
    public partial class RandomizedAudioSourceController : UnityEngine.MonoBehaviour
    {
    }
}
namespace Il2CppScheduleOne.AvatarFramework
{
    public partial class Avatar : UnityEngine.MonoBehaviour
    {
        public global::Il2CppInterop.Runtime.AvatarAnimation Animation { get; set; } = new global::Il2CppInterop.Runtime.AvatarAnimation();
        public AvatarLookController LookController { get; set; } = new AvatarLookController();
        public global::Il2CppScheduleOne.AvatarFramework.Emotions.AvatarEmotionManager EmotionManager { get; set; } = new global::Il2CppScheduleOne.AvatarFramework.Emotions.AvatarEmotionManager();
        public AvatarEquippable CurrentEquippable { get; set; }
    }
    public partial class AvatarLookController : UnityEngine.MonoBehaviour
    {
        public float? IKWeightOverride { get; private set; }
        public void OverrideIKWeight(float weight) => IKWeightOverride = weight;
        public void ResetIKWeight() => IKWeightOverride = null;
        public void OverrideLookTarget(global::UnityEngine.Vector3 target, int priority, bool rotateBody) { }
    }
    public partial class AvatarEquippable : UnityEngine.MonoBehaviour
    {
    }
    public partial class AvatarLayer : UnityEngine.MonoBehaviour
    {
    }
    /// <summary>The registry of idle activities: registered once, broken ones left out for the session.</summary>
    public static partial class IdleActivities
    {
        private static readonly System.Collections.Generic.HashSet<string> Broken = new System.Collections.Generic.HashSet<string>();
        public static System.Collections.Generic.List<IdleActivity> All { get; } = new System.Collections.Generic.List<IdleActivity>();
        public static void Register(IdleActivity activity) { All.RemoveAll(a => a.Id == activity.Id); All.Add(activity); }
        public static bool Usable(IdleActivity activity) => !Broken.Contains(activity.Id);
        public static void Break(IdleActivity activity, string reason) => Broken.Add(activity.Id);
        public static void ResetSession() => Broken.Clear();
    }
    public partial class IdleActivity
    {
        public IdleActivity(string id) { Id = id; }
        public string Id { get; }
        public float Weight { get; set; } = 1f;
        public System.Func<global::Il2CppFishNet.EquippableData> Equippable { get; set; }
        public string EquippableAssetPath { get; set; }
        public string AnimationBool { get; set; }
        public string[] Emotions { get; set; }
        public float EmotionGapMin { get; set; } = 4f;
        public float EmotionGapMax { get; set; } = 8f;
        public float? IkWeight { get; set; } = 0.2f;
        public float MinSeconds { get; set; } = 10f;
        public float MaxSeconds { get; set; } = 30f;
        public System.Func<global::Il2CppScheduleOne.Employees.Employee, bool> Condition { get; set; }
        public System.Action<global::Il2CppScheduleOne.Employees.Employee> OnBegin { get; set; }
        public System.Action<global::Il2CppScheduleOne.Employees.Employee> OnEnd { get; set; }
    }
    public partial class SmokeCigarette : UnityEngine.MonoBehaviour
    {
        public global::Il2CppFishNet.EquippableData _cigarette { get; set; }
    }
}
namespace Il2CppScheduleOne.AvatarFramework.Emotions
{
    public partial class AvatarEmotionManager : UnityEngine.MonoBehaviour
    {
        private static readonly string[] Known = { "Neutral", "Happy", "Sad", "Angry", "Annoyed", "Surprised", "Scared", "Concerned", "Cheery", "Tired" };
        public System.Collections.Generic.Dictionary<string, string> Overrides { get; } = new System.Collections.Generic.Dictionary<string, string>();
        public bool HasEmotion(string emotion) => System.Array.IndexOf(Known, emotion) >= 0;
        public void AddEmotionOverride(string emotion, string label, float duration = 0f, int priority = 0) => Overrides[label] = emotion;
        public void RemoveEmotionOverride(string label) => Overrides.Remove(label);
    }
}
namespace Il2CppScheduleOne.Building
{
    public partial class BuildStart_Surface : UnityEngine.MonoBehaviour
    {
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual SurfaceItem CreateGhostModel(global::Il2CppScheduleOne.ItemFramework.BuildableItemDefinition itemDefinition)
            => new UnityEngine.GameObject("Ghost").AddComponent<SurfaceItem>();
    }
    public partial class BuildUpdate_Surface : UnityEngine.MonoBehaviour
    {
        public global::UnityEngine.GameObject GhostModel { get; set; }
        public global::Il2CppInterop.Runtime.ItemInstance ItemInstance { get; set; }
        public bool validPosition { get; set; }
        public void LateUpdate() { }
    }
    public partial class SurfaceItem : global::Il2CppScheduleOne.EntityFramework.BuildableItem
    {
        /// <summary>What the game runs when an item is placed on a wall.</summary>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual void InitializeSurfaceItem(global::Il2CppInterop.Runtime.ItemInstance instance, string guid, string parentSurfaceGUID, global::UnityEngine.Vector3 relativePosition, global::UnityEngine.Quaternion relativeRotation) { }
    }
}
namespace Il2CppScheduleOne.Cartel
{
    public partial class Cartel : UnityEngine.MonoBehaviour
    {
        public global::Il2CppInterop.Runtime.ECartelStatus Status { get; set; }
    }
}
namespace Il2CppScheduleOne.Core.Audio
{
    public enum EAudioType { FX, Ambient, Footsteps, Voice, Music, SFX }
}
namespace Il2CppScheduleOne.DevUtilities
{
    /// <summary>The game's weather: a sequence of slots from 07:00, each with its transition, length and rain.</summary>
    public partial class EnvironmentManager : NetworkSingleton<EnvironmentManager>
    {
        public WeatherSequence _currentWeatherSequence { get; set; }
        public bool HasActiveWeatherVolumes() => _currentWeatherSequence != null;

        /// <summary>The weather of the slot the time of day falls in, counted from 07:00.</summary>
        public void GetCurrentWeather(out string primary, out string secondary, out float blend)
        {
            primary = secondary = null;
            blend = 0f;
            int time = global::Il2CppScheduleOne.GameTime.TimeManager.Instance?.CurrentTime ?? 700;
            int minute = ((time / 100) * 60 + time % 100 - 420 + 1440) % 1440, start = 0;
            foreach (var entry in _currentWeatherSequence?.WeatherProfiles.ToArray() ?? new WeatherSequenceEntry[0])
            {
                int end = start + entry.TransitionInTime + entry.ActiveTime;
                if (minute < end) { primary = entry.Profile.Name; return; }
                start = end;
            }
        }

        public WeatherProfile GetWeatherProfile(string name) =>
            global::System.Linq.Enumerable.FirstOrDefault(_currentWeatherSequence?.WeatherProfiles.ToArray() ?? new WeatherSequenceEntry[0], e => e.Profile.Name == name)?.Profile;
    }
    public partial class WeatherSequence
    {
        public string Id { get; set; }
        public global::Il2CppSystem.Collections.Generic.List<WeatherSequenceEntry> WeatherProfiles { get; } = new global::Il2CppSystem.Collections.Generic.List<WeatherSequenceEntry>();
    }
    public partial class WeatherSequenceEntry
    {
        public int ActiveTime { get; set; }
        public int TransitionInTime { get; set; }
        public WeatherProfile Profile { get; set; } = new WeatherProfile();
    }
    public partial class WeatherProfile
    {
        public string Name { get; set; }
        public RainSettings RainSettings { get; set; } = new RainSettings();
    }
    public partial class RainSettings
    {
        public bool IsActive { get; set; }
    }
    public partial class Equippable : UnityEngine.MonoBehaviour
    {
    }
    public partial class InteractionCanvas : UnityEngine.MonoBehaviour
    {
        public global::Il2CppInterop.Runtime.TextMeshProUGUI MessageText { get; set; }
        public global::UnityEngine.RectTransform Container { get; set; }
    }
    public enum ItemCategory { Ingredient }
    public partial struct LOD
    {
        public global::UnityEngine.Renderer[] renderers;
    }
    public partial class LODGroup : UnityEngine.MonoBehaviour
    {
        public LOD[] LODs { get; set; } = new LOD[0];
        public LOD[] GetLODs() => LODs;
    }
    /// <summary>S1API's builder of a mix ingredient cloned from a registered item; Build registers the clone.</summary>
    public partial class MixIngredientItemCreator
    {
        private readonly StorableItemDefinition _clone;
        private MixIngredientItemCreator(StorableItemDefinition clone) { _clone = clone; }

        public static MixIngredientItemCreator CloneFrom(string sourceId)
        {
            var source = global::Il2CppScheduleOne.Registry.GetItem(sourceId) as StorableItemDefinition
                ?? throw new System.ArgumentException("no item " + sourceId + " to clone");
            return new MixIngredientItemCreator(UnityEngine.Object.Instantiate(source));
        }

        public MixIngredientItemCreator WithBasicInfo(string id, string name, string description, ItemCategory category)
        {
            _clone.ID = id; _clone.name = id; _clone.Name = name; _clone.Description = description; _clone.Category = category;
            return this;
        }

        public MixIngredientItemCreator WithStoredItem(UnityEngine.GameObject model) { _clone.StoredItem = model.GetComponent<StoredItem>(); return this; }

        public StorableItemDefinition Build()
        {
            global::Il2CppScheduleOne.DevUtilities.Singleton<global::Il2CppScheduleOne.Registry>.Instance.AddToRegistry(_clone);
            return _clone;
        }
    }
    public partial class NetworkSingleton<T> : UnityEngine.MonoBehaviour where T : class
    {
        public static T Instance { get; set; }
        public static bool InstanceExists => Instance != null;
    }
    public partial class ParticleSystemRenderer : UnityEngine.MonoBehaviour
    {
    }
    public partial class PlayerSingleton<T> : UnityEngine.MonoBehaviour where T : class
    {
        public static T Instance { get; set; }
        public static bool InstanceExists => Instance != null;
    }
    public partial class PourableModule : UnityEngine.MonoBehaviour
    {
        public global::UnityEngine.Color LiquidColor { get; set; }
        public global::UnityEngine.Color PourParticlesColor { get; set; }
    }
    public partial class Singleton<T> : UnityEngine.MonoBehaviour where T : class
    {
        public static T Instance { get; set; }
        public static bool InstanceExists => Instance != null;
    }
    public partial class StationItem : UnityEngine.MonoBehaviour
    {
    }
    public partial class StorableItemDefinition : global::Il2CppInterop.Runtime.ItemDefinition
    {
        public global::UnityEngine.Sprite Icon { get; set; }
        public object Category { get; set; }
        public int StackLimit { get; set; } = 10;
        public bool UsableInFilters { get; set; }
        public object legalStatus { get; set; }
        public bool AvailableInDemo { get; set; } = true;
        public object EquipMode { get; set; }
        public Equippable Equippable { get; set; }
        public global::Il2CppFishNet.EquippableData EquippableData { get; set; }
        public object CustomItemUI { get; set; }
        public object CustomInfoContent { get; set; }
        public float BasePurchasePrice { get; set; }
        public object ShopCategories { get; set; }
        public bool RequiresLevelToPurchase { get; set; }
        public object RequiredRank { get; set; }
        public float ResellMultiplier { get; set; } = 0.5f;
        public StoredItem StoredItem { get; set; }
        public float PickpocketDifficultyMultiplier { get; set; } = 1f;
        public StationItem StationItem { get; set; }
        public object CombatUtility { get; set; }
    }
    public partial class StoredItem : UnityEngine.MonoBehaviour
    {
    }
}
namespace Il2CppScheduleOne.Dialogue
{

    public partial class DialogueController : UnityEngine.MonoBehaviour
    {
        public global::Il2CppScheduleOne.Interaction.InteractableObject _interactable { get; set; }
        public System.Collections.Generic.List<DialogueChoice> Choices { get; } = new();
        public void AddDialogueChoice(DialogueChoice choice, int priority = 0) { choice.Priority = priority; Choices.Add(choice); }
        /// <summary>What the game does when the player picks an added choice: its listeners run and its conversation starts.</summary>
        public void Choose(DialogueChoice choice)
        {
            choice.onChoosen.Invoke();
            if (choice.Conversation != null) GetComponent<DialogueHandler>()?.StartDialogue(choice.Conversation);
        }
        public virtual bool CheckChoice(string choiceLabel, out string invalidReason) { invalidReason = ""; return true; }
        public virtual void ModifyChoiceList(string dialogueLabel, ref Il2CppSystem.Collections.Generic.List<DialogueChoiceData> existingChoices) { }
        public partial class DialogueChoice
        {
            public bool Enabled { get; set; } = true;
            public Conversation Conversation { get; set; }
            public int Priority { get; set; }
            public UnityEngine.Events.UnityEvent onChoosen { get; set; } = new UnityEngine.Events.UnityEvent();
            public string ChoiceText { get; set; }
            public string ChoiceLabel { get; set; }
        }
    }
    public partial class DialogueController_Fixer : DialogueController
    {
        public override bool CheckChoice(string choiceLabel, out string invalidReason) => base.CheckChoice(choiceLabel, out invalidReason);
        public override void ModifyChoiceList(string dialogueLabel, ref Il2CppSystem.Collections.Generic.List<DialogueChoiceData> existingChoices) { }
    }
    public partial class DialogueController_Employee : DialogueController
    {
        public override bool CheckChoice(string choiceLabel, out string invalidReason) => base.CheckChoice(choiceLabel, out invalidReason);
        public override void ModifyChoiceList(string dialogueLabel, ref Il2CppSystem.Collections.Generic.List<DialogueChoiceData> existingChoices) { }
    }

    public partial class SaveManager : UnityEngine.MonoBehaviour
    {
        public int Saves { get; private set; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Save() => Saves++;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Save(string saveFolderPath) => Saves++;
    }
}
namespace Il2CppScheduleOne.Economy
{
    public partial class DeadDrop : UnityEngine.MonoBehaviour
    {
        public string DeadDropName { get; set; }
        public static global::Il2CppSystem.Collections.Generic.List<DeadDrop> DeadDrops { get; } = new global::Il2CppSystem.Collections.Generic.List<DeadDrop>();
        public global::Il2CppInterop.Runtime.StorageEntity Storage { get; set; }
    }
    public partial class StorageEntityInteractable : UnityEngine.MonoBehaviour
    {
    }
    public partial class StorageMenu : UnityEngine.MonoBehaviour
    {
        public void Close() => IsOpen = false;
        public static StorageMenu Instance { get; set; }
        public static bool InstanceExists => Instance != null;
        public bool IsOpen { get; set; }
        public global::Il2CppInterop.Runtime.TextMeshProUGUI TitleLabel { get; set; }
        public global::Il2CppInterop.Runtime.TextMeshProUGUI SubtitleLabel { get; set; }
    }
    public partial class Supplier : UnityEngine.MonoBehaviour
    {
        public SupplierStash Stash { get; set; }
    }
    public partial class SupplierStash : UnityEngine.MonoBehaviour
    {
        public global::Il2CppScheduleOne.Interaction.InteractableObject IntObj { get; set; }
        public global::Il2CppInterop.Runtime.StorageEntity Storage { get; set; }
    }
}
namespace Il2CppScheduleOne.Employees
{
    public partial class Botanist : UnityEngine.MonoBehaviour
    {
    }
    public partial class Chemist : UnityEngine.MonoBehaviour
    {
    }
    public partial class Cleaner : UnityEngine.MonoBehaviour
    {
    }
    public partial class WaitOutsideBehaviour : UnityEngine.Behaviour { public bool Active { get; set; } public global::UnityEngine.Transform IdlePoint { get; set; } }
    public partial class Employee : UnityEngine.MonoBehaviour
    {
        public global::Il2CppInterop.Runtime.EEmployeeType EmployeeType { get; set; }
        public string FirstName { get; set; }
        public bool PaidForToday { get; set; }
        public int TicksSinceLastWork { get; set; }
        public WaitOutsideBehaviour WaitOutside { get; set; }
        public bool Initialized { get; set; } = true;
        public global::Il2CppFishNet.IEquippedItemHandler Equip_Networked(global::Il2CppFishNet.EquippableData data) => data == null ? null : new global::Il2CppFishNet.IEquippedItemHandler();
        public global::Il2CppScheduleOne.AvatarFramework.AvatarEquippable SetEquippable_Networked_Return(global::Il2CppFishNet.Connection.NetworkConnection conn, string assetPath) => string.IsNullOrEmpty(assetPath) ? null : new global::Il2CppScheduleOne.AvatarFramework.AvatarEquippable();
        public void SetAnimationBool_Networked(global::Il2CppFishNet.Connection.NetworkConnection conn, string id, bool value) { }
        public void Unequip(global::Il2CppFishNet.IEquippedItemHandler handler) { }
        public global::Il2CppScheduleOne.Property.Property AssignedProperty { get; set; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual void AssignProperty(global::Il2CppScheduleOne.Property.Property prop) => AssignedProperty = prop;
        private global::Il2CppScheduleOne.AvatarFramework.Avatar _avatar;
        /// <summary>The character model on the NPC's own object.</summary>
        public global::Il2CppScheduleOne.AvatarFramework.Avatar Avatar
        {
            get => _avatar ??= gameObject.GetComponent<global::Il2CppScheduleOne.AvatarFramework.Avatar>() ?? gameObject.AddComponent<global::Il2CppScheduleOne.AvatarFramework.Avatar>();
            set => _avatar = value;
        }
        public float DailyWage { get; set; } = 200f;
        public global::Il2CppScheduleOne.Dialogue.DialogueHandler DialogueHandler { get; set; }
        public bool Fired { get; set; }
        public global::System.Guid GUID { get; set; } = global::System.Guid.NewGuid();
        public bool IsConscious { get; set; } = true;
        public global::Il2CppScheduleOne.NPCs.NPCMovement Movement { get; set; }
    }
    public partial class EmployeeManager : UnityEngine.MonoBehaviour
    {
        public global::Il2CppSystem.Collections.Generic.List<Employee> AllEmployees { get; } = new global::Il2CppSystem.Collections.Generic.List<Employee>();
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual void CreateEmployee_Server(global::Il2CppScheduleOne.Property.Property property, global::Il2CppInterop.Runtime.EEmployeeType type) { }
    }
    public partial class Packager : UnityEngine.MonoBehaviour
    {
    }
}
namespace Il2CppScheduleOne.GameTime
{
    public enum EDay { Monday, Tuesday, Wednesday, Thursday, Friday, Saturday, Sunday }
    public partial class TimeManager : UnityEngine.MonoBehaviour
    {
        public int CurrentTime { get; set; } = 700;
        public int ElapsedDays { get; set; }
        public EDay CurrentDay => (EDay)(ElapsedDays % 7);
        public static int GetMinSumFrom24HourTime(int time) => time / 100 * 60 + time % 100;
        public static TimeManager Instance { get; set; }
        public static bool InstanceExists => Instance != null;
    }
}
namespace Il2CppScheduleOne.ItemFramework
{
    public partial class BuildableItemDefinition : global::Il2CppScheduleOne.DevUtilities.StorableItemDefinition
    {
        public global::Il2CppScheduleOne.EntityFramework.BuildableItem BuiltItem { get; set; }
        public EBuildSoundType BuildSoundType { get; set; }
        public global::Il2CppInterop.Runtime.ItemInstance GetDefaultInstance(int quantity) => new global::Il2CppInterop.Runtime.ItemInstance { Definition = this, ID = ID, Quantity = quantity };
        public enum EBuildSoundType { None, Wood, Metal }
    }
}
namespace Il2CppScheduleOne.Map
{
    public partial class Ladder : UnityEngine.MonoBehaviour
    {
        public global::UnityEngine.Vector3 LadderSize { get; set; }
        public ManholeCover LinkedManholeCover { get; set; }
        public OffMeshLink OffMeshLink { get; set; }
    }
    public enum EMapRegion { Northtown, Westville, Downtown, Docks, Suburbia, Uptown }
    public partial class Map : UnityEngine.MonoBehaviour
    {
        /// <summary>The map's regions as bands from west to east.</summary>
        public EMapRegion GetRegionFromPosition(global::UnityEngine.Vector3 position) => (EMapRegion)global::System.Math.Clamp((int)((position.x + 180f) / 60f), 0, 5);
    }
    public partial class OffMeshLink : UnityEngine.MonoBehaviour
    {
    }
    public partial class ManholeCover : UnityEngine.MonoBehaviour
    {
    }
}
namespace Il2CppScheduleOne.NPCs
{
    /// <summary>An NPC's walking: a NavMesh agent on the NPC's own object.</summary>
    public partial class NPCMovement : UnityEngine.MonoBehaviour
    {
        public global::UnityEngine.AI.NavMeshAgent _agent { get; set; }
        public bool IsMoving => _agent != null && _agent.hasPath;
        public void Warp(global::UnityEngine.Vector3 position) { if (_agent != null) _agent.Warp(position); else transform.position = position; }
        public void Stop() => _agent?.ResetPath();
        public void FacePoint(global::UnityEngine.Vector3 point, float lerpTime = 0.5f) { }
        public void SetDestination(global::UnityEngine.Vector3 position, object callback, float maximumDistanceForSuccess, float cacheMaxDistSqr) { }
    }
    public partial class NPC : UnityEngine.MonoBehaviour
    {
        public global::Il2CppFishNet.IEquippedItemHandler Equip_Networked(global::Il2CppFishNet.EquippableData data) => data == null ? null : new global::Il2CppFishNet.IEquippedItemHandler();
        /// <summary>Sets the bool on the NPC's animator.</summary>
        public void SetAnimationBool_Networked(global::Il2CppFishNet.Connection.NetworkConnection conn, string id, bool value) => GetComponentInChildren<global::UnityEngine.Animator>()?.SetBool(id, value);
        public void SetAnimationTrigger_Networked(global::Il2CppFishNet.Connection.NetworkConnection conn, string id) { }
        public string EquippablePath { get; private set; }
        public void SetEquippable_Client(global::Il2CppFishNet.Connection.NetworkConnection conn, string assetPath) => EquippablePath = assetPath;
        public void SetVisible(bool visible, bool network) => isVisible = visible;
        public void Unequip(global::Il2CppFishNet.IEquippedItemHandler handler) { }
        private global::Il2CppScheduleOne.AvatarFramework.Avatar _avatar;
        /// <summary>The character model on the NPC's own object.</summary>
        public global::Il2CppScheduleOne.AvatarFramework.Avatar Avatar
        {
            get => _avatar ??= gameObject.GetComponent<global::Il2CppScheduleOne.AvatarFramework.Avatar>() ?? gameObject.AddComponent<global::Il2CppScheduleOne.AvatarFramework.Avatar>();
            set => _avatar = value;
        }
        public string ID { get; set; }
        public bool isVisible { get; set; } = true;
        public NPCMovement Movement { get; set; }
    }
    public partial class NPCScheduleManager : UnityEngine.MonoBehaviour
    {
        public void DisableSchedule() => ScheduleEnabled = false;
        public global::Il2CppScheduleOne.NPCs.Schedules.NPCAction ActiveAction { get; set; }
        public bool ScheduleEnabled { get; set; } = true;
    }
}
namespace Il2CppScheduleOne.Persistence
{
    public partial class TrashContentData : UnityEngine.MonoBehaviour
    {
    }
}
namespace Il2CppScheduleOne.PlayerScripts
{
    public partial class HotbarSlot
    {
        public global::Il2CppInterop.Runtime.ItemInstance ItemInstance { get; set; }
        public int Quantity { get; set; }
        public void ChangeQuantity(int change) { Quantity += change; if (Quantity <= 0) { Quantity = 0; ItemInstance = null; } }
    }
    public partial class Player : UnityEngine.MonoBehaviour
    {
        public string PlayerName { get; set; }
        public static Player Local { get; set; }
        public global::Il2CppFishNet.Connection.NetworkConnection Connection { get; set; }
        public HotbarSlot[] _inventory { get; set; }
        public PlayerCrimeData CrimeData { get; set; } = new PlayerCrimeData();
        public int EquippedItemSlotIndex { get; set; } = -1;
        public bool IsInVehicle { get; set; }
        public global::UnityEngine.Transform MimicCamera { get; set; }
        public string PlayerCode { get; set; }
        public static global::Il2CppSystem.Collections.Generic.List<Player> PlayerList { get; } = new global::Il2CppSystem.Collections.Generic.List<Player>();
    }
    public partial class PlayerCrimeData
    {
        public int MinsSinceLastArrested { get; set; } = 10000;
    }
    public partial class PlayerCamera : UnityEngine.MonoBehaviour
    {
        public global::UnityEngine.Camera Camera { get; set; }
        public System.Collections.Generic.List<string> ActiveUIElements { get; } = new System.Collections.Generic.List<string>();
        public void StartCameraShake(float intensity, float duration, bool decreaseOverTime) { }
        public System.Collections.Generic.List<string> activeUIElements => ActiveUIElements;
    }
    /// <summary>The player's hotbar: eight slots, an item instance each, one of them equipped.</summary>
    public partial class PlayerInventory : UnityEngine.MonoBehaviour
    {
        public PlayerInventory() { for (int i = 0; i < 8; i++) hotbarSlots.Add(new HotbarSlot()); }
        public global::System.Collections.Generic.List<global::Il2CppScheduleOne.PlayerScripts.HotbarSlot> hotbarSlots { get; } = new global::System.Collections.Generic.List<global::Il2CppScheduleOne.PlayerScripts.HotbarSlot>();
        public global::UnityEngine.Transform EquipContainer { get; set; }
        public int EquippedItemSlotIndex { get; set; } = -1;
        public global::Il2CppInterop.Runtime.ItemInstance EquippedItem => EquippedItemSlotIndex >= 0 ? hotbarSlots[EquippedItemSlotIndex].ItemInstance : null;
        public bool CanItemFitInInventory(global::Il2CppInterop.Runtime.ItemInstance item, int quantity = 1) => item != null && hotbarSlots.Exists(s => s.ItemInstance == null);
        public void AddItemToInventory(global::Il2CppInterop.Runtime.ItemInstance item)
        {
            var slot = hotbarSlots.Find(s => s.ItemInstance == null) ?? throw new System.InvalidOperationException("no free slot");
            slot.ItemInstance = item;
            slot.Quantity = item.Quantity;
        }
        public int GetAmountOfItem(string id)
        {
            int count = 0;
            foreach (var slot in hotbarSlots) if (slot.ItemInstance != null && slot.ItemInstance.ID == id) count += slot.Quantity;
            return count;
        }
    }
}
namespace Il2CppScheduleOne.Product
{
    public partial class ProductDefinition : global::Il2CppInterop.Runtime.ItemDefinition
    {
        public global::Il2CppInterop.Runtime.EDrugType DrugType { get; set; }
        public float MarketValue { get; set; }
    }
    public partial class ProductItemInstance : global::Il2CppInterop.Runtime.ItemInstance
    {
        public global::Il2CppInterop.Runtime.EQuality Quality { get; set; }
        public int Amount { get; set; } = 1;
    }
    public partial class ProductManager : UnityEngine.MonoBehaviour
    {
        public System.Collections.Generic.List<global::Il2CppInterop.Runtime.ItemDefinition> ValidMixIngredients { get; } = new System.Collections.Generic.List<global::Il2CppInterop.Runtime.ItemDefinition>();
        public static global::Il2CppSystem.Collections.Generic.List<ProductDefinition> DiscoveredProducts { get; } = new global::Il2CppSystem.Collections.Generic.List<ProductDefinition>();
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Start() { }
    }
}
namespace Il2CppScheduleOne.Property
{
    public partial class Property : UnityEngine.MonoBehaviour
    {
        public global::System.Collections.Generic.List<global::Il2CppScheduleOne.EntityFramework.BuildableItem> BuildableItems { get; } = new global::System.Collections.Generic.List<global::Il2CppScheduleOne.EntityFramework.BuildableItem>();
        public global::UnityEngine.Transform SpawnPoint { get; set; }
        public string PropertyName { get; set; }
        public string PropertyCode { get; set; }
        public static global::Il2CppSystem.Collections.Generic.List<Property> OwnedProperties { get; } = new global::Il2CppSystem.Collections.Generic.List<Property>();
        public static global::Il2CppSystem.Collections.Generic.List<Property> Properties { get; } = new global::Il2CppSystem.Collections.Generic.List<Property>();
        public int EmployeeCapacity { get; set; }
        public global::UnityEngine.Transform[] EmployeeIdlePoints { get; set; }
        public global::Il2CppSystem.Collections.Generic.List<global::Il2CppScheduleOne.Employees.Employee> Employees { get; } = new global::Il2CppSystem.Collections.Generic.List<global::Il2CppScheduleOne.Employees.Employee>();
        /// <summary>The property's own grid first, then the grids that world states add.</summary>
        public global::Il2CppSystem.Collections.Generic.List<global::Il2CppScheduleOne.Tiles.Grid> Grids { get; } = new global::Il2CppSystem.Collections.Generic.List<global::Il2CppScheduleOne.Tiles.Grid> { new global::Il2CppScheduleOne.Tiles.Grid { GUID = global::System.Guid.NewGuid() } };
        public LoadingDock[] LoadingDocks { get; set; } = new LoadingDock[0];
        public global::UnityEngine.Transform NPCSpawnPoint { get; set; }
    }
    /// <summary>A loading dock; its bay number is a projected decal below it.</summary>
    public partial class LoadingDock : UnityEngine.MonoBehaviour
    {
    }
    public partial class PropertyManager : UnityEngine.MonoBehaviour
    {
        public Property GetProperty(string code) => global::System.Linq.Enumerable.FirstOrDefault(Property.Properties.ToArray(), p => p != null && p.PropertyCode == code);
    }
}
namespace Il2CppScheduleOne.Trash
{
    public partial class Rigidbody : UnityEngine.MonoBehaviour
    {
        public bool isKinematic { get; set; }
        public bool IsSleeping() => false;
        public void WakeUp() { }
    }
    public partial class TrashItem : UnityEngine.MonoBehaviour
    {
        public string ID { get; set; }
    }
    public partial class TrashManager : UnityEngine.MonoBehaviour
    {
        public TrashItem CreateTrashBag(string id, global::UnityEngine.Vector3 position, global::UnityEngine.Quaternion rotation, object content, global::UnityEngine.Vector3 initialVelocity, string guid) => CreateTrashItem(id, position, rotation, initialVelocity, guid);
        public TrashItem CreateTrashItem(string id, global::UnityEngine.Vector3 position, global::UnityEngine.Quaternion rotation, global::UnityEngine.Vector3 initialVelocity, string guid)
        {
            var item = new global::UnityEngine.GameObject(id).AddComponent<TrashItem>();
            item.ID = id;
            item.transform.position = position;
            item.transform.rotation = rotation;
            _trashItems.Add(item);
            return item;
        }
        public System.Collections.Generic.List<global::UnityEngine.Component> _trashItems { get; } = new System.Collections.Generic.List<global::UnityEngine.Component>();
    }
}
namespace Il2CppScheduleOne.UI.Phone.ContactsApp
{
    public partial class ContactsApp : UnityEngine.MonoBehaviour
    {
    }
}
namespace Il2CppScheduleOne.UI.Phone
{
    public partial class JournalApp : UnityEngine.MonoBehaviour
    {
        public global::UnityEngine.Sprite AppIcon { get; set; }
        public static JournalApp Instance => global::Il2CppScheduleOne.DevUtilities.PlayerSingleton<JournalApp>.Instance;
    }
}
namespace Personnel
{
    /// <summary>The Personnel library's registry of NPC definitions, which S1API's custom NPCs take by id.</summary>
    public static partial class API
    {
        private static readonly System.Collections.Generic.Dictionary<string, global::Personnel.Model.NpcDef> Definitions = new System.Collections.Generic.Dictionary<string, global::Personnel.Model.NpcDef>();
        public static bool Register(global::Personnel.Model.NpcDef definition)
        {
            if (definition == null || string.IsNullOrEmpty(definition.Id) || Definitions.ContainsKey(definition.Id)) return false;
            Definitions[definition.Id] = definition;
            return true;
        }
        public static bool TryGet(string id, out global::Personnel.Model.NpcDef definition) => Definitions.TryGetValue(id ?? "", out definition);
        public static bool ApplyAppearance(global::Il2CppScheduleOne.AvatarFramework.Avatar avatar, global::Personnel.Model.NpcDef definition) => avatar != null && definition?.Appearance != null;
    }
    public partial class BoneDistortion : UnityEngine.MonoBehaviour
    {
        public global::UnityEngine.Vector3 Scale { get; set; } = global::UnityEngine.Vector3.one;
    }
    public partial class NpcLayer : UnityEngine.MonoBehaviour
    {
        public string Path { get; set; }
        public global::UnityEngine.Color Tint { get; set; }
    }
    public partial class NpcSupplier : UnityEngine.MonoBehaviour
    {
        public global::System.Collections.Generic.List<string> Items { get; set; }
        public string StashDeadDrop { get; set; }
    }
    /// <summary>A custom NPC whose definition Personnel holds under DefId.</summary>
    public abstract partial class PersonnelNpc : global::S1API.Entities.NPC
    {
        protected PersonnelNpc() : base(null) { ID = DefId; gameObject.name = DefId; }
        protected virtual string DefId { get; set; }
    }
}
namespace Personnel.Model
{
    public partial class NpcAppearance
    {
        public global::System.Collections.Generic.List<global::Personnel.NpcLayer> Accessories { get; set; }
        public global::System.Collections.Generic.List<global::Personnel.NpcLayer> BodyLayers { get; set; }
        public global::System.Collections.Generic.Dictionary<string, global::Personnel.BoneDistortion> Distortion { get; set; }
        public global::UnityEngine.Color EyeBallTint { get; set; }
        public float EyebrowScale { get; set; }
        public float EyebrowThickness { get; set; }
        public global::System.Collections.Generic.List<global::Personnel.NpcLayer> FaceLayers { get; set; }
        public float Gender { get; set; }
        public global::UnityEngine.Color HairColor { get; set; }
        public string HairPath { get; set; }
        public float Height { get; set; }
        public float LeftEyeBottom { get; set; }
        public global::UnityEngine.Color LeftEyeLidColor { get; set; }
        public float LeftEyeTop { get; set; }
        public float PupilDilation { get; set; }
        public float RightEyeBottom { get; set; }
        public global::UnityEngine.Color RightEyeLidColor { get; set; }
        public float RightEyeTop { get; set; }
        public global::UnityEngine.Color SkinColor { get; set; }
        public float Weight { get; set; }
    }
    public partial class NpcBehavior
    {
        public float Aggression { get; set; }
        public string Conversation { get; set; }
        public float MaxHealth { get; set; }
        public float Scale { get; set; }
    }
    public partial class NpcContact
    {
        public bool MapMarker { get; set; }
        public bool Visible { get; set; }
    }
    public partial class NpcDef
    {
        public global::Personnel.Model.NpcAppearance Appearance { get; set; }
        public global::Personnel.Model.NpcBehavior Behavior { get; set; }
        public global::Personnel.Model.NpcContact Contact { get; set; }
        public string DisplayName { get; set; }
        public string Id { get; set; }
        public string SaveId { get; set; }
        public string Source { get; set; }
        public global::Personnel.Model.NpcSpawn Spawn { get; set; }
        public global::Personnel.NpcSupplier Supplier { get; set; }
    }
    public partial class NpcSpawn
    {
        public bool Auto { get; set; }
        public bool Physical { get; set; }
        public global::UnityEngine.Vector3 Position { get; set; }
        public string Region { get; set; }
    }
}
namespace S1API.Entities
{
    public partial class LandVehicle : UnityEngine.MonoBehaviour
    {
        public bool IsPlayerOwned { get; set; }
        public string VehicleName { get; set; }
    }
    public partial class LoadingScreen : UnityEngine.MonoBehaviour
    {
        public static LoadingScreen Instance { get; set; }
        public bool IsOpen { get; set; }
    }
    public partial class LoadManager : UnityEngine.MonoBehaviour
    {
        public static LoadManager Instance { get; set; }
        public bool IsGameLoaded { get; set; }
    }
    public partial class VariableDatabase : UnityEngine.MonoBehaviour
    {
        private readonly System.Collections.Generic.Dictionary<string, string> _values = new System.Collections.Generic.Dictionary<string, string>();
        public void SetVariableValue(string variableName, string value) => _values[variableName] = value;
        public T GetValue<T>(string variableName) => _values.TryGetValue(variableName, out var value) ? (T)System.Convert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture) : default;
    }
}
namespace UnityEngine
{
    public partial class BoxCollider
    {
        /// <summary>The box in world space (unrotated), as the physics queries here see it.</summary>
        public Bounds bounds => new Bounds(transform.position + center, Vector3.Scale(size, transform.lossyScale));
    }
    public enum HumanBodyBones { Hips, Spine, Chest, Neck, Head }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public partial class AnimationCurve
    {
        private readonly System.Collections.Generic.List<Keyframe> _keys = new System.Collections.Generic.List<Keyframe>();
        public AnimationCurve(params Keyframe[] keys) { _keys.AddRange(keys); _keys.Sort((a, b) => a.time.CompareTo(b.time)); }
        public int length => _keys.Count;
        /// <summary>The value at the time, straight between the keys around it.</summary>
        public float Evaluate(float time)
        {
            // Unity evaluates a curve as a Hermite spline shaped by each key's in and out
            // tangents. This stub joins neighbouring keys with straight lines, and its Keyframe
            // has no tangents at all. Before the first key and after the last, the end values are
            // held. For example, keys (0, 0) and (1, 10) give 5 at time 0.5 whatever tangents
            // Unity would apply.
            if (_keys.Count == 0) return 0f;
            if (time <= _keys[0].time) return _keys[0].value;
            for (int i = 1; i < _keys.Count; i++)
                if (time <= _keys[i].time) return Mathf.Lerp(_keys[i - 1].value, _keys[i].value, (time - _keys[i - 1].time) / (_keys[i].time - _keys[i - 1].time));
            return _keys[_keys.Count - 1].value;
        }
    }
    public partial struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }
    public partial struct Color
    {
        public float maxColorComponent => System.Math.Max(r, System.Math.Max(g, b));
    }
    public static partial class ImageConversion
    {
        /// <summary>Takes a PNG: the texture gets the image's size from its header; other data is refused.</summary>
        public static bool LoadImage(Texture2D texture, byte[] data, bool markNonReadable)
        {
            byte[] png = { 137, 80, 78, 71, 13, 10, 26, 10 };
            // Unity's LoadImage decodes the pixels of PNG and JPG data and resizes the texture to
            // match. This stub accepts only data that begins with the PNG signature and then sets
            // only width and height from the header. It does not decode pixels, and it returns
            // false for JPG data that Unity would load.
            if (texture == null || data == null || data.Length < 24 || !System.Linq.Enumerable.SequenceEqual(System.Linq.Enumerable.Take(data, 8), png)) return false;
            texture.width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            texture.height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
    }
    public partial class Light : UnityEngine.MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public float innerSpotAngle { get; set; }
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public float spotAngle { get; set; } = 30f;
        public LightType type { get; set; }
    }
    public enum LightShadows { Hard, None }
    public enum LightType { Point, Spot }
    /// <summary>A shader and the property values set on it; a property counts as there once it is set.</summary>
    public partial class Material : UnityEngine.Object
    {
        private readonly System.Collections.Generic.Dictionary<string, object> _values = new System.Collections.Generic.Dictionary<string, object>();
        public System.Collections.Generic.HashSet<string> Keywords { get; } = new System.Collections.Generic.HashSet<string>();
        public Material() { }
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue; globalIlluminationFlags = source.globalIlluminationFlags;
            foreach (var value in source._values) _values[value.Key] = value.Value;
            Keywords.UnionWith(source.Keywords);
        }
        private T Get<T>(string name) => _values.TryGetValue(name, out var value) && value is T typed ? typed : default;
        public void EnableKeyword(string keyword) => Keywords.Add(keyword);
        public bool HasProperty(string name) => _values.ContainsKey(name);
        public Color GetColor(string name) => Get<Color>(name);
        public void SetColor(string name, Color value) => _values[name] = value;
        public float GetFloat(string name) => Get<float>(name);
        public void SetFloat(string name, float value) => _values[name] = value;
        public Texture GetTexture(string name) => Get<Texture>(name);
        public void SetTexture(string name, Texture value) => _values[name] = value;
        public void SetTextureOffset(string name, Vector2 value) => _values[name + "_ST.offset"] = value;
        public void SetTextureScale(string name, Vector2 value) => _values[name + "_ST.scale"] = value;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }
        public global::UnityEngine.Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public int renderQueue { get; set; }
        public Shader shader { get; set; }
    }

    public partial struct Matrix4x4
    {
        public Vector4 GetColumn(int index) { var axis = index == 3 ? t : q * Vector3.Scale(s, index == 0 ? Vector3.right : index == 1 ? Vector3.up : Vector3.forward); return new Vector4(axis.x, axis.y, axis.z, index == 3 ? 1f : 0f); }
        public Quaternion rotation => q;
    }
    public partial class MeshFilter
    {
        public Mesh sharedMesh { get; set; }
    }
    public partial class MeshRenderer
    {
    }
    public partial struct Quaternion
    {
        public static Quaternion FromToRotation(Vector3 from, Vector3 to)
        {
            var axis = Vector3.Cross(from, to);
            float angle = Vector3.Angle(from, to);
            return axis.sqrMagnitude < 1e-10f ? (angle > 90f ? AngleAxis(180f, Vector3.up) : identity) : AngleAxis(angle, axis);
        }
    }
    public partial class Renderer
    {
        private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();
        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(_block);
        public void SetPropertyBlock(MaterialPropertyBlock properties) => _block.CopyFrom(properties);
        /// <summary>The mesh this renderer draws.</summary>
        protected virtual Mesh DrawnMesh => GetComponent<MeshFilter>()?.sharedMesh;
        /// <summary>The drawn mesh's box in world space; an empty box at the object without a mesh.</summary>
        public Bounds bounds
        {
            get
            {
                var mesh = DrawnMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                var local = mesh.bounds;
                var world = new Bounds(transform.TransformPoint(local.min), Vector3.zero);
                for (int corner = 1; corner < 8; corner++)
                    world.Encapsulate(transform.TransformPoint(new Vector3((corner & 1) == 0 ? local.min.x : local.max.x, (corner & 2) == 0 ? local.min.y : local.max.y, (corner & 4) == 0 ? local.min.z : local.max.z)));
                return world;
            }
        }
        public global::UnityEngine.Rendering.LightProbeUsage lightProbeUsage { get; set; }
        public Transform probeAnchor { get; set; }
        public global::UnityEngine.Rendering.ShadowCastingMode shadowCastingMode { get; set; } = global::UnityEngine.Rendering.ShadowCastingMode.On;
        public Material sharedMaterial { get => sharedMaterials != null && sharedMaterials.Length > 0 ? sharedMaterials[0] : null; set => sharedMaterials = new[] { value }; }
        public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Material> sharedMaterials { get; set; } = new Material[0];
    }
    /// <summary>The render pipeline's shaders that the game ships.</summary>
    public partial class Shader : UnityEngine.Object
    {
        private static readonly System.Collections.Generic.Dictionary<string, Shader> Shipped = new System.Collections.Generic.Dictionary<string, Shader>();
        public static Shader Find(string name)
        {
            // Unity's Shader.Find returns null for any name that is not an included shader. Here
            // every name with the Universal Render Pipeline prefix gets a shader, created on first
            // request and cached, even if no such shader exists. Every other name gives null.
            if (name == null || !name.StartsWith("Universal Render Pipeline/")) return null;
            if (!Shipped.TryGetValue(name, out var shader)) Shipped[name] = shader = new Shader { name = name };
            return shader;
        }
        /// <summary>
        /// Unity reports whether the shader can run on the current hardware; this stub always
        /// reports true.
        /// </summary>
        public bool isSupported => true;
    }
    public partial class SkinnedMeshRenderer
    {
        /// <summary>
        /// Unity writes the skinned, posed vertices into the given mesh. This stub leaves the mesh
        /// untouched.
        /// </summary>
        public void BakeMesh(Mesh mesh, bool useScale) { }
        public global::UnityEngine.Transform[] bones { get; set; }
        public global::UnityEngine.Transform rootBone { get; set; }
        public Mesh sharedMesh { get; set; }
        protected override Mesh DrawnMesh => sharedMesh;
        public bool updateWhenOffscreen { get; set; }
    }
    public partial class Sprite : UnityEngine.Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// Unity's sprite keeps the given rect, pivot and pixels-per-unit. This stub keeps only the
        /// texture and ignores the other three arguments.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) => new Sprite { texture = texture };
    }
    public partial class Texture : UnityEngine.Object
    {
        public int anisoLevel { get; set; } = 1;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int height { get; set; }
        public int width { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }
    public partial class Texture2D : Texture
    {
        /// <summary>
        /// The texture format and mip-chain flag are ignored here, unlike Unity, which allocates
        /// the texture with them.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { this.width = width; this.height = height; }
    }
    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public partial class Transform
    {
        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            var turn = Quaternion.AngleAxis(angle, axis);
            position = point + turn * (position - point);
            rotation = turn * rotation;
        }
    }
    public partial struct Vector2
    {
        public Vector2 normalized => magnitude > 1e-5f ? this / magnitude : zero;
    }
    public partial struct Vector3
    {
        public static Vector3 negativeInfinity => new Vector3(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity);
        public static Vector3 positiveInfinity => new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
    }
}
namespace UnityEngine.Events
{
    // As in the interop layer, a managed System.Action converts to the engine's delegate type.
    public sealed class UnityAction
    {
        private readonly System.Action _call;
        public UnityAction(System.Action call) { _call = call; }
        public static implicit operator UnityAction(System.Action call) => call == null ? null : new UnityAction(call);
        public void Invoke() => _call();
    }
    public partial class UnityEvent
    {
        private readonly System.Collections.Generic.List<UnityAction> _listeners = new System.Collections.Generic.List<UnityAction>();
        public void AddListener(UnityAction call) => _listeners.Add(call);
        /// <summary>
        /// In Unity, UnityAction is a delegate, so removing a listener matches by target and
        /// method. Here each implicit conversion from System.Action creates a new wrapper, and
        /// List.Remove compares wrappers by reference. A listener added from an Action is therefore
        /// removed only by passing the same wrapper instance, not by converting the same Action
        /// again.
        /// </summary>
        public void RemoveListener(UnityAction call) => _listeners.Remove(call);
        public void RemoveAllListeners() => _listeners.Clear();
        public void Invoke() { foreach (var call in _listeners.ToArray()) call.Invoke(); }
    }
}
namespace UnityEngine.Rendering
{
    public enum LightProbeUsage { BlendProbes, CustomProvided, Off }
    public enum ShadowCastingMode { Off, On }
    public partial struct SubMeshDescriptor
    {
        public Bounds bounds { get; set; }
        public int indexCount { get; set; }
    }
}

namespace Il2CppScheduleOne.EntityFramework
{
    public partial class BuildableItem : UnityEngine.MonoBehaviour
    {
        public global::UnityEngine.BoxCollider BoundingCollider { get; set; }
        public bool IsDestroyed => destroyed;
    }
}
namespace UnityEngine
{
    public partial class Mesh : UnityEngine.Object
    {
        public void RecalculateBounds()
        {
            var box = vertices.Length == 0 ? default : new Bounds(vertices[0], Vector3.zero);
            foreach (var vertex in vertices) box.Encapsulate(vertex);
            bounds = box;
        }
        public Bounds bounds { get; set; }
        public Vector3[] normals { get; set; } = new Vector3[0];
        public int[] triangles { get; set; } = new int[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public int vertexCount => vertices.Length;
        public Vector3[] vertices { get; set; } = new Vector3[0];
        /// <summary>
        /// A Unity mesh can hold several submeshes. This stub always reports one, and GetSubMesh
        /// ignores its index and describes the whole mesh.
        /// </summary>
        public int subMeshCount => 1;
        public global::UnityEngine.Rendering.SubMeshDescriptor GetSubMesh(int index) => new global::UnityEngine.Rendering.SubMeshDescriptor { bounds = bounds, indexCount = triangles.Length };
    }
}
namespace UnityEngine
{
    public partial class Mesh : UnityEngine.Object
    {
        public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Matrix4x4> bindposes { get; set; } = new Matrix4x4[0];
    }
}
namespace UnityEngine
{
    public partial class AudioSource : UnityEngine.MonoBehaviour
    {
        public System.Collections.Generic.List<AudioClip> Played { get; } = new System.Collections.Generic.List<AudioClip>();
        /// <summary>
        /// Unity plays the clip. This stub only appends it to Played and never changes isPlaying.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) => Played.Add(clip);
        public bool playOnAwake { get; set; }
        public float spatialBlend { get; set; }
        public float volume { get; set; }
    }
}
namespace UnityEngine
{
    public partial class AudioSource : UnityEngine.MonoBehaviour
    {
        public float maxDistance { get; set; }
        public float minDistance { get; set; }
        public float pitch { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
    }
}
namespace UnityEngine
{
    public partial class AudioClip : UnityEngine.MonoBehaviour
    {
        public int channels { get; set; } = 2;
        public int frequency { get; set; } = 44100;
        public float length { get; set; }
    }
}
namespace UnityEngine
{
    public partial class Animator : UnityEngine.MonoBehaviour
    {
        /// <summary>The bone of the humanoid rig: the child named after it, anywhere below the animator.</summary>
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => System.Linq.Enumerable.FirstOrDefault(transform.Walk(), t => t.name == humanBoneId.ToString());
    }
}
namespace Il2CppScheduleOne.EntityFramework
{
    public partial class BuildableItem : UnityEngine.MonoBehaviour
    {
        public bool Outlined { get; private set; }
        public string GetManagementName() => gameObject.name;
        public void HideOutline() => Outlined = false;
        public void ShowOutline(global::UnityEngine.Color color) => Outlined = true;
    }
}
namespace Il2CppScheduleOne.Quests
{
    public enum EQuestState { Inactive, Active, Completed, Failed, Expired, Cancelled }
    /// <summary>The game's own quest list, which S1API's quests are entered into by title.</summary>
    public partial class Quest : UnityEngine.MonoBehaviour
    {
        public static readonly System.Collections.Generic.List<Quest> Quests = new System.Collections.Generic.List<Quest>();
        public string title { get; set; }
        public EQuestState State { get; set; }
        public static Quest GetQuest(string questTitle) => Quests.Find(q => q.title == questTitle);
        public void Cancel(bool network) => State = EQuestState.Cancelled;
    }
}
namespace Personnel
{
    public partial class PersonnelNpc : global::S1API.Entities.NPC
    {
        private SupplierRole _supplier;
        /// <summary>The NPC's supplier role, from its Personnel definition.</summary>
        public SupplierRole Supplier => _supplier ??= new SupplierRole { IsSupplier = API.TryGet(DefId, out var definition) && definition.Supplier != null };
    }
    public partial class SupplierRole
    {
        public bool IsSupplier { get; set; }
        public bool IsUnlocked { get; private set; }
        public bool DeliveriesEnabled => IsUnlocked;
        public void Unlock() => IsUnlocked = true;
    }
}
namespace UnityEngine
{
    /// <summary>The animator's parameters and, per layer, the clips it plays and the state's time.</summary>
    public partial class Animator : UnityEngine.MonoBehaviour
    {
        private readonly System.Collections.Generic.Dictionary<int, bool> _bools = new System.Collections.Generic.Dictionary<int, bool>();
        public System.Collections.Generic.List<AnimatorClipInfo[]> LayerClips { get; } = new System.Collections.Generic.List<AnimatorClipInfo[]>();
        public System.Collections.Generic.List<AnimatorStateInfo> LayerStates { get; } = new System.Collections.Generic.List<AnimatorStateInfo>();
        /// <summary>
        /// Unity's StringToHash gives a fixed id for each name. string.GetHashCode can differ
        /// between processes on .NET Core, so the ids here are consistent only within one run. Such
        /// ids cannot be stored, and they do not match Unity's values.
        /// </summary>
        public static int StringToHash(string name) => name.GetHashCode();
        public bool GetBool(int id) => _bools.TryGetValue(id, out bool value) && value;
        public void SetBool(string name, bool value) => _bools[StringToHash(name)] = value;
        public int layerCount => LayerClips.Count;
        public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<AnimatorClipInfo> GetCurrentAnimatorClipInfo(int layerIndex) => LayerClips[layerIndex];
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => layerIndex < LayerStates.Count ? LayerStates[layerIndex] : default;
    }
    public partial struct AnimatorClipInfo
    {
        public AnimationClip clip { get; set; }
        public float weight { get; set; }
    }
    public partial struct AnimatorStateInfo
    {
        public float normalizedTime { get; set; }
    }
    public partial class AnimationClip : UnityEngine.Object
    {
    }
    public partial class AudioSource : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Nothing here sets this to true, so a source never reports playing, unlike Unity after
        /// Play.
        /// </summary>
        public bool isPlaying { get; private set; }
        public void Stop() => isPlaying = false;
        public float dopplerLevel { get; set; }
        public bool loop { get; set; }
        public global::UnityEngine.Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
    }
    public partial class Mesh : UnityEngine.Object
    {
        public bool isReadable { get; set; } = true;
    }
}
namespace UnityEngine.Events
{

}

namespace UnityEngine
{
    public partial class Camera : Behaviour
    {
        /// <summary>
        /// Unity projects the point through the camera into pixel coordinates. This stub returns
        /// the position unchanged, and ScreenToWorldPoint below does the same in reverse.
        /// </summary>
        public global::UnityEngine.Vector3 WorldToScreenPoint(global::UnityEngine.Vector3 position) => position;
        public global::UnityEngine.Vector3 ScreenToWorldPoint(global::UnityEngine.Vector3 position) => position;
        /// <summary>No renderer runs here: a render draws nothing.</summary>
        public void Render() { }
        public bool allowHDR { get; set; }
        public bool allowMSAA { get; set; }
        public Color backgroundColor { get; set; }
        public CameraClearFlags clearFlags { get; set; }
        public float farClipPlane { get; set; } = 1000f;
        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera main => System.Linq.Enumerable.FirstOrDefault(FindObjectsOfType<Camera>(), c => c.isActiveAndEnabled && c.CompareTag("MainCamera"));
        /// <summary>
        /// Unity's camera starts with a near clip plane of 0.3; here it starts at zero.
        /// </summary>
        public float nearClipPlane { get; set; }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; }
        public global::UnityEngine.RenderTexture targetTexture { get; set; }
    }
    public enum CameraClearFlags { Skybox, SolidColor, Depth, Nothing }
    public partial class Canvas : Behaviour
    {
        public float planeDistance { get; set; }
        public RenderMode renderMode { get; set; }
        public global::UnityEngine.Camera worldCamera { get; set; }
    }
    public partial class RectTransform : Transform
    {
        public Vector2 anchorMax { get; set; }
        public Vector2 anchorMin { get; set; }
        public Vector2 offsetMax { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; }
        /// <summary>
        /// Unity's rect also depends on the anchors. This stub uses only sizeDelta and the pivot,
        /// which matches Unity only when anchorMin equals anchorMax. For example, a size of 330 by
        /// 60 with the default pivot gives a rect from (-165, -30), 330 wide and 60 high.
        /// </summary>
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
    }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public partial class RenderTexture : Texture
    {
        /// <summary>
        /// The depth, format and read-write mode are ignored here, unlike Unity, which allocates
        /// the texture with them.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) { this.width = width; this.height = height; }
        public bool autoGenerateMips { get; set; } = true;
        public bool useMipMap { get; set; }
    }
    public enum RenderTextureFormat { ARGB32, Default }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum AnisotropicFiltering { Disable, Enable, ForceEnable }
    public enum MaterialGlobalIlluminationFlags { None, RealtimeEmissive, BakedEmissive, EmissiveIsBlack = 4 }
    /// <summary>Per-renderer values drawn over the materials': here the light probe's coefficients.</summary>
    public partial class MaterialPropertyBlock
    {
        public global::Il2CppInterop.Runtime.InteropTypes.Arrays.SphericalHarmonicsL2[] LightProbes { get; private set; }
        public void CopySHCoefficientArraysFrom(global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<global::Il2CppInterop.Runtime.InteropTypes.Arrays.SphericalHarmonicsL2> lightProbes) => LightProbes = lightProbes;
        internal void CopyFrom(MaterialPropertyBlock other) => LightProbes = other.LightProbes;
    }
    public partial class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
    }
    public partial class QualitySettings
    {
        public static AnisotropicFiltering anisotropicFiltering { get; set; } = AnisotropicFiltering.Enable;
    }
    public partial class RenderSettings
    {
        public static Color ambientEquatorColor { get; set; } = new Color(0.11f, 0.13f, 0.13f);
        public static Color ambientGroundColor { get; set; } = new Color(0.05f, 0.04f, 0.04f);
        public static Color ambientSkyColor { get; set; } = new Color(0.21f, 0.23f, 0.26f);
    }
    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }
    public partial class TextAsset : Object
    {
        public byte[] bytes { get; set; } = new byte[0];
        public string text => global::System.Text.Encoding.UTF8.GetString(bytes);
    }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
}
