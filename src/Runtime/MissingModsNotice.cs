/*
 * Builds a one-node conversation holding the notice line and offers it as a choice in an NPC's
 * existing dialogue. Bind looks up the NPC and takes the dialogue controller and handler from its
 * children, inactive ones included. It registers the new conversation with the handler, then adds
 * a choice pointing at that conversation whose listener hands the line to the caller's callback.
 */
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.NPCs;
using UnityEngine;
using UnityEngine.Events;
using DevGuid = System.Guid;

namespace Based.Runtime;

/// <summary>
/// Adds the missing-mods notice as a dialogue choice on an NPC.
/// </summary>
internal static class MissingModsNotice
{
    /// <summary>Priority of the added dialogue choice.</summary>
    private const int ChoicePriority = 55;

    /// <summary>Registers a dialogue choice on a named NPC; false when the NPC is absent.</summary>
    internal static bool Bind(string npcId, string containerId, string choiceText, string line, Action<string> chosen)
    {
        // A missing NPC is an expected case and returns false, whereas an NPC without dialogue
        // components throws.
        NPC? npc = NPCManager.GetNPC(npcId);
        if (npc == null)
            return false;

        DialogueController? controller = npc.gameObject.GetComponentInChildren<DialogueController>(true);
        DialogueHandler? handler = npc.gameObject.GetComponentInChildren<DialogueHandler>(true);
        if (controller == null || handler == null)
            throw new InvalidOperationException($"{npcId} has no dialogue controller or handler.");

        // Each call creates a new conversation and a new choice, so binding twice adds the choice
        // twice.
        Conversation container = ScriptableObject.CreateInstance<Conversation>();
        container.name = containerId;
        Il2CppSystem.Collections.Generic.List<DialogueNodeData> nodes = new();
        // The single node holds the line, offers no choices and has no links leading out of it;
        // SetAllowExit lets the player leave the conversation.
        nodes.Add(new DialogueNodeData
        {
            Guid = DevGuid.NewGuid().ToString(),
            DialogueNodeLabel = "ENTRY",
            DialogueText = line,
            Position = Vector2.zero,
            choices = new Il2CppReferenceArray<DialogueChoiceData>(0)
        });
        container.DialogueNodeData = nodes;
        container.NodeLinks = new Il2CppSystem.Collections.Generic.List<NodeLinkData>();
        container.SetAllowExit(true);
        handler.dialogueContainers.Add(container);

        var choice = new DialogueController.DialogueChoice
        {
            ChoiceText = choiceText,
            Enabled = true,
            Conversation = container,
            Priority = ChoicePriority,
            onChoosen = new UnityEvent()
        };
        // The Action is cast to UnityAction so it can be added as a listener through the interop;
        // when the choice is picked, the callback receives the notice line.
        choice.onChoosen.AddListener((UnityAction)new Action(() => chosen(line)));

        controller.AddDialogueChoice(choice, ChoicePriority);
        return true;
    }
}
