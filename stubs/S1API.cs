// Working replacement for S1API (an outside modding library of the game), written from its
// callers in this project: NPC lookup and dialogue choices, the player's money, owned
// properties, the sleep events, saveables and quests. Only the members the mod calls exist.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace S1API.Entities.Dialogue
{
    public sealed class ChoiceList
    {
        public List<(string Label, string Text, string Target)> Items { get; } = new List<(string, string, string)>();
        public ChoiceList Add(string label, string text, string target = null) { Items.Add((label, text, target)); return this; }
    }

    public sealed class DialogueNode
    {
        public string Label { get; set; }
        public string Text { get; set; }
        public ChoiceList Choices { get; } = new ChoiceList();
    }

    public sealed class DialogueContainerBuilder
    {
        public List<DialogueNode> Nodes { get; } = new List<DialogueNode>();
        public bool AllowExit { get; private set; }

        public DialogueContainerBuilder AddNode(string label, string text, Action<ChoiceList> choices = null)
        {
            var node = new DialogueNode { Label = label, Text = text };
            choices?.Invoke(node.Choices);
            Nodes.Add(node);
            return this;
        }

        public DialogueContainerBuilder SetAllowExit(bool allow) { AllowExit = allow; return this; }
    }

    public sealed class NPCDialogue
    {
        private readonly NPC _npc;
        private readonly Dictionary<string, List<Action>> _choiceHandlers = new Dictionary<string, List<Action>>();
        private readonly List<Action> _conversationStart = new List<Action>();
        private bool _inProgress;
        internal NPCDialogue(NPC npc) { _npc = npc; }
        public Dictionary<string, DialogueContainerBuilder> Containers { get; } = new Dictionary<string, DialogueContainerBuilder>();
        public string ContainerOnInteract { get; private set; }
        private Il2CppScheduleOne.Dialogue.DialogueHandler Handler => _npc.gameObject.GetComponent<Il2CppScheduleOne.Dialogue.DialogueHandler>();
        public bool IsDialogueInProgress => _inProgress || (Handler?.IsDialogueInProgress ?? false);

        /// <summary>Builds the container and registers it with the NPC's game dialogue as a conversation of that name.</summary>
        public void BuildAndRegisterContainer(string id, Action<DialogueContainerBuilder> build)
        {
            var builder = new DialogueContainerBuilder();
            build?.Invoke(builder);
            Containers[id] = builder;
            var handler = Handler;
            if (handler == null) return;
            var conversation = UnityEngine.ScriptableObject.CreateInstance<Il2CppScheduleOne.Dialogue.Conversation>();
            conversation.name = id;
            conversation.SetAllowExit(builder.AllowExit);
            foreach (var node in builder.Nodes)
                conversation.DialogueNodeData.Add(new Il2CppInterop.Runtime.InteropTypes.Arrays.DialogueNodeData
                {
                    Guid = Guid.NewGuid().ToString(), DialogueNodeLabel = node.Label, DialogueText = node.Text,
                    choices = node.Choices.Items.Select(c => new Il2CppScheduleOne.Dialogue.DialogueChoiceData { Guid = Guid.NewGuid().ToString(), ChoiceLabel = c.Label, ChoiceText = c.Text }).ToArray(),
                });
            for (int i = handler.dialogueContainers.Count - 1; i >= 0; i--)
                if (handler.dialogueContainers[i].name == id) handler.dialogueContainers.RemoveAt(i);
            handler.dialogueContainers.Add(conversation);
        }

        public bool UseContainerOnInteract(string id)
        {
            if (!Containers.ContainsKey(id)) return false;
            ContainerOnInteract = id;
            return true;
        }

        public void OnChoiceSelected(string choiceLabel, Action handler)
        {
            if (!_choiceHandlers.TryGetValue(choiceLabel, out var handlers)) _choiceHandlers[choiceLabel] = handlers = new List<Action>();
            handlers.Add(handler);
        }

        public void OnConversationStart(Action handler) => _conversationStart.Add(handler);

        /// <summary>What the game does when the player talks to the NPC.</summary>
        public void StartConversation()
        {
            _inProgress = true;
            foreach (var handler in _conversationStart.ToArray()) handler();
        }

        /// <summary>What the game does when the player clicks a choice.</summary>
        public void SelectChoice(string choiceLabel)
        {
            if (_choiceHandlers.TryGetValue(choiceLabel, out var handlers))
                foreach (var handler in handlers.ToArray()) handler();
        }

        public void End() { _inProgress = false; ContainerOnInteract = null; Handler?.EndDialogue(); }
    }
}

namespace S1API.Entities
{
    using S1API.Entities.Dialogue;

    public sealed class NPCMovement
    {
        private readonly NPC _npc;
        internal NPCMovement(NPC npc) { _npc = npc; }
        public void Stop() { }
        public void Warp(Vector3 position) => _npc.Position = position;
        public void FacePoint(Vector3 point, float lerpTime = 0.5f) { }
    }

    public sealed class NPCRelationship
    {
        public bool IsUnlocked { get; set; }
    }

    public class NPC
    {
        public static List<NPC> All { get; } = new List<NPC>();
        public static bool CustomNpcsReady { get; set; } = true;
        public static NPC Get(string id) => All.FirstOrDefault(npc => npc.ID == id);

        /// <summary>
        /// What S1API does when a save loads: every concrete NPC class of the loaded mods gets its
        /// one instance.
        /// </summary>
        public static void SpawnCustomNpcs()
        {
            foreach (var type in AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => { try { return a.GetTypes(); } catch { return Type.EmptyTypes; } })
                .Where(t => typeof(NPC).IsAssignableFrom(t) && t != typeof(NPC) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null))
            {
                if (All.Any(npc => npc.GetType() == type)) continue;
                Activator.CreateInstance(type);
            }
        }

        public NPC() : this(null) { }
        public NPC(string id)
        {
            ID = id;
            gameObject = new GameObject(id ?? GetType().Name);
            Dialogue = new NPCDialogue(this);
            Movement = new NPCMovement(this);
            All.Add(this);
        }

        public string ID { get; protected set; }
        public GameObject gameObject { get; }
        public Transform Transform => gameObject.transform;
        public Vector3 Position { get => gameObject.transform.position; set => gameObject.transform.position = value; }
        public bool IsConscious { get; set; } = true;
        public NPCDialogue Dialogue { get; }
        public NPCMovement Movement { get; }
        public NPCRelationship Relationship { get; } = new NPCRelationship();
        public List<string> TextMessages { get; } = new List<string>();

        /// <summary>
        /// This only records the text; responses, responseDelay and network are ignored, whereas
        /// S1API delivers the message to the player's phone.
        /// </summary>
        public void SendTextMessage(string text, object responses = null, float responseDelay = 1f, bool network = true) => TextMessages.Add(text);
    }
}

namespace S1API.Money
{
    public static class Money
    {
        private static float _cash;
        public static List<(string Name, float Amount, float Quantity, string Note)> OnlineTransactions { get; } = new List<(string, float, float, string)>();

        public static float GetCashBalance() => _cash;
        /// <summary>
        /// This only adds amount to a field and ignores both flags, whereas S1API changes the cash
        /// the player holds in the game.
        /// </summary>
        public static void ChangeCashBalance(float amount, bool visualizeChange = true, bool playCashSound = false) => _cash += amount;
        public static void CreateOnlineTransaction(string transactionName, float unitAmount, float quantity, string transactionNote)
            => OnlineTransactions.Add((transactionName, unitAmount, quantity, transactionNote));
    }
}

namespace S1API.Property
{
    public sealed class PropertyWrapper
    {
        internal PropertyWrapper(Il2CppScheduleOne.Property.Property property) { Property = property; }
        public Il2CppScheduleOne.Property.Property Property { get; }
        public string PropertyCode => Property.PropertyCode;
        public string PropertyName => Property.PropertyName;
    }

    public static class PropertyManager
    {
        public static List<PropertyWrapper> GetOwnedProperties()
            => Il2CppScheduleOne.Property.Property.OwnedProperties.ToArray().Where(p => p != null).Select(p => new PropertyWrapper(p)).ToList();
    }
}

namespace S1API.GameTime
{
    public static class TimeManager
    {
        public static event Action OnSleepStart;
        public static event Action<int> OnSleepEnd;
        public static int ElapsedDays { get; private set; }

        /// <summary>What the game does when the player sleeps through a night.</summary>
        public static void Sleep(int minutesSlept = 480)
        {
            OnSleepStart?.Invoke();
            ElapsedDays++;
            var variables = Il2CppScheduleOne.DevUtilities.NetworkSingleton<S1API.Entities.VariableDatabase>.Instance;
            variables?.SetVariableValue("Sleep_Count", (variables.GetValue<float>("Sleep_Count") + 1).ToString(System.Globalization.CultureInfo.InvariantCulture));
            OnSleepEnd?.Invoke(minutesSlept);
        }
    }
}

namespace S1API.Internal.Abstraction
{
    public enum SaveableLoadOrder { BeforeBaseGame, AfterBaseGame }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class SaveableFieldAttribute : Attribute
    {
        public SaveableFieldAttribute(string saveName) { SaveName = saveName; }
        public string SaveName { get; }
    }

    /// <summary>
    /// The save side: each [SaveableField] member is written as JSON under its name, and read back
    /// into the member on load.
    /// </summary>
    public abstract class Saveable
    {
        public virtual SaveableLoadOrder LoadOrder => SaveableLoadOrder.AfterBaseGame;
        protected virtual void OnCreated() { }
        protected virtual void OnLoaded() { }
        protected virtual void OnSaved() { }

        private IEnumerable<(string Name, System.Reflection.FieldInfo Field)> Fields()
            => GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
                .Select(f => (f.GetCustomAttributes(typeof(SaveableFieldAttribute), true).FirstOrDefault() as SaveableFieldAttribute, f))
                .Where(x => x.Item1 != null).Select(x => (x.Item1.SaveName, x.f));

        public void CreateNew() => OnCreated();

        public Dictionary<string, string> Save()
        {
            var data = new Dictionary<string, string>();
            foreach (var (name, field) in Fields()) data[name] = Newtonsoft.Json.JsonConvert.SerializeObject(field.GetValue(this));
            OnSaved();
            return data;
        }

        public void Load(Dictionary<string, string> data)
        {
            foreach (var (name, field) in Fields())
                if (data.TryGetValue(name, out var json)) field.SetValue(this, Newtonsoft.Json.JsonConvert.DeserializeObject(json, field.FieldType));
            OnLoaded();
        }
    }
}

namespace S1API.Saveables
{
    using S1API.Internal.Abstraction;

    /// <summary>
    /// What S1API does with the mods' saveables: when a save loads, every Saveable class of the
    /// loaded mods gets one instance, loaded from the save's data or created new; saving collects
    /// each instance's fields by class name.
    /// </summary>
    public static class Saves
    {
        public static readonly List<Saveable> Loaded = new List<Saveable>();

        public static void Load(Dictionary<string, Dictionary<string, string>> data = null)
        {
            // Quests belong to the save that was open before.
            S1API.Quests.QuestManager.Quests.Clear();
            Il2CppScheduleOne.Quests.Quest.Quests.Clear();
            Loaded.Clear();
            foreach (var type in AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => { try { return a.GetTypes(); } catch { return Type.EmptyTypes; } })
                .Where(t => typeof(Saveable).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null))
            {
                var saveable = (Saveable)Activator.CreateInstance(type);
                Loaded.Add(saveable);
                if (data != null && data.TryGetValue(type.FullName, out var fields)) saveable.Load(fields);
                else saveable.CreateNew();
            }
        }

        public static Dictionary<string, Dictionary<string, string>> Save() => Loaded.ToDictionary(s => s.GetType().FullName, s => s.Save());
    }
}

namespace S1API.Quests.Constants
{
    public enum QuestState { Inactive, Active, Completed, Failed, Expired, Cancelled }
}

namespace S1API.Quests
{
    using S1API.Quests.Constants;

    public sealed class QuestEntry
    {
        public string Title { get; set; }
        public Vector3? POIPosition { get; set; }
        public QuestState State { get; private set; }
        public void SetState(QuestState state) => State = state;
        public void Begin() => State = QuestState.Active;
        public void Complete() => State = QuestState.Completed;
    }

    public abstract class Quest
    {
        protected virtual string Title => GetType().Name;
        protected virtual string Description => "";
        protected virtual bool AutoBegin => true;
        protected virtual Sprite QuestIcon => null;
        public string Name => Title;
        public QuestState State { get; private set; }
        public List<QuestEntry> QuestEntries { get; } = new List<QuestEntry>();

        protected virtual void OnCreated() { }

        protected QuestEntry AddEntry(string title, Vector3? poiPosition = null)
        {
            var entry = new QuestEntry { Title = title, POIPosition = poiPosition };
            QuestEntries.Add(entry);
            return entry;
        }

        internal Il2CppScheduleOne.Quests.Quest S1Quest { get; private set; }
        internal Sprite Icon { get; private set; }

        public void Begin() { State = QuestState.Active; S1Quest.State = Il2CppScheduleOne.Quests.EQuestState.Active; }
        public void Complete() { State = QuestState.Completed; S1Quest.State = Il2CppScheduleOne.Quests.EQuestState.Completed; }

        internal void Create()
        {
            S1Quest = new Il2CppScheduleOne.Quests.Quest { title = Title };
            Icon = QuestIcon;
            Il2CppScheduleOne.Quests.Quest.Quests.Add(S1Quest);
            OnCreated();
            if (AutoBegin) Begin();
        }
    }

    public static class QuestManager
    {
        public static List<Quest> Quests { get; } = new List<Quest>();

        public static Quest CreateQuest(Type questType)
        {
            var quest = (Quest)Activator.CreateInstance(questType, true);
            Quests.Add(quest);
            quest.Create();
            return quest;
        }

        public static Quest GetQuestByName(string questName) => Quests.FirstOrDefault(q => q.Name == questName);
    }
}

namespace S1API.Items
{
    public sealed class ItemDefinition
    {
        internal ItemDefinition(Il2CppInterop.Runtime.ItemDefinition definition) { Definition = definition; }
        public Il2CppInterop.Runtime.ItemDefinition Definition { get; }
        public string ID => Definition.ID;
        public string Name { get => Definition.Name; set => Definition.Name = value; }
        public string Description { get => Definition.Description; set => Definition.Description = value; }
    }

    public static class ItemManager
    {
        public static ItemDefinition GetItemDefinition(string itemID)
        {
            var definition = Il2CppScheduleOne.Registry.GetItem(itemID);
            return definition == null ? null : new ItemDefinition(definition);
        }
    }
}
