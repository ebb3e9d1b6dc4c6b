// Stand-in for the game's dialogue and NPC registry (Il2CppScheduleOne.Dialogue, NPCManager): an NPC's
// handler keeps its conversations and the one in progress, its controller keeps the added choices and
// builds the choice list of a node, and the canvas is where a node with its choices is displayed.
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using ChoiceList = Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Dialogue.DialogueChoiceData>;

namespace Il2CppScheduleOne.Dialogue
{
    public partial class Conversation : UnityEngine.ScriptableObject
    {
        public Il2CppSystem.Collections.Generic.List<DialogueNodeData> DialogueNodeData { get; set; } = new();
        public Il2CppSystem.Collections.Generic.List<NodeLinkData> NodeLinks { get; set; } = new();
        public bool AllowExit { get; private set; } = true;
        public void SetAllowExit(bool allow) => AllowExit = allow;
    }

    public partial class DialogueChoiceData : Il2CppSystem.Object
    {
        public string Guid { get; set; }
        public string ChoiceLabel { get; set; }
        public string ChoiceText { get; set; }
        public DialogueChoiceData GetCopy() => new DialogueChoiceData { Guid = Guid, ChoiceLabel = ChoiceLabel, ChoiceText = ChoiceText };
    }

    public partial class DialogueHandler : UnityEngine.MonoBehaviour
    {
        public Il2CppSystem.Collections.Generic.List<Conversation> dialogueContainers { get; set; } = new();
        public UnityEngine.Events.UnityEvent onConversationStart { get; set; } = new UnityEngine.Events.UnityEvent();
        public Conversation CurrentConversation { get; private set; }
        public bool IsDialogueInProgress => CurrentConversation != null;

        public void StartDialogue(Conversation conversation)
        {
            CurrentConversation = conversation;
            onConversationStart.Invoke();
            ShowNode(conversation?.DialogueNodeData.ToArray().FirstOrDefault(n => n.DialogueNodeLabel == "ENTRY"));
        }

        /// <summary>Builds the node's choice list through the NPC's controller and displays it.</summary>
        public virtual void ShowNode(Il2CppInterop.Runtime.InteropTypes.Arrays.DialogueNodeData node)
        {
            if (node == null) return;
            var choices = new ChoiceList();
            foreach (var choice in node.choices ?? new Il2CppReferenceArray<DialogueChoiceData>(0)) choices.Add(choice);
            GetComponent<DialogueController>()?.ModifyChoiceList(node.DialogueNodeLabel, ref choices);
            UnityEngine.Object.FindObjectOfType<Il2CppScheduleOne.UI.DialogueCanvas>()?.DisplayDialogueNode(this, node, node.DialogueText, choices);
        }

        public void EndDialogue() => CurrentConversation = null;

        /// <summary>The speech bubble over the NPC: its text until it times out.</summary>
        public string WorldspaceText { get; private set; }
        public void ShowWorldspaceDialogue(string text, float duration) => WorldspaceText = text;

        /// <summary>The player's click that moves the conversation on: it ends a one-node one.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual void ContinueSubmitted() => EndDialogue();
    }

    public partial class ControlledDialogueHandler : DialogueHandler
    {
        public virtual void ModifyChoiceList(string dialogueLabel, ref ChoiceList existingChoices) { }
    }

    public partial class NPCEvent_LocationDialogue : UnityEngine.MonoBehaviour
    {
        public Conversation DialogueOverride { get; set; }
    }
}

namespace Il2CppScheduleOne.UI
{
    public partial class DialogueCanvas : UnityEngine.MonoBehaviour
    {
        public List<string> Shown { get; } = new();
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void DisplayDialogueNode(Il2CppScheduleOne.Dialogue.DialogueHandler diag, Il2CppInterop.Runtime.InteropTypes.Arrays.DialogueNodeData node, string dialogueText, ChoiceList choices)
        {
            Shown.Clear();
            foreach (var choice in choices) Shown.Add(choice.ChoiceLabel);
        }
    }
}

namespace Il2CppScheduleOne.NPCs
{
    public static partial class NPCManager
    {
        public static Il2CppSystem.Collections.Generic.List<NPC> NPCRegistry { get; } = new();
        public static NPC GetNPC(string id) => NPCRegistry.ToArray().FirstOrDefault(npc => npc != null && npc.ID == id);
    }
}
