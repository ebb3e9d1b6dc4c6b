/*
 * Bind builds a one-node Conversation holding the line, registers it with the NPC's
 * DialogueHandler, and adds a choice to the DialogueController that opens it. Choosing it also
 * calls the caller's callback with the line. Each call adds another conversation and choice, so
 * binding twice shows the choice twice.
 */
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.NPCs;
using Il2CppSystem.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace Based.Runtime
{
    /// <summary>
    /// The missing-mods notice: a dialogue choice on an NPC that shows one line and hands
    /// it to the caller when chosen. Returns false when the NPC is not there.
    /// </summary>
    internal static class MissingModsNotice
    {
        private const int ChoicePriority = 55;

        internal static bool Bind(string npcId, string containerId, string choiceText, string line, Action<string> chosen)
        {
            var npc = NPCManager.GetNPC(npcId);
            if (npc == null) return false;
            var payload = npc.gameObject.GetComponentInChildren<DialogueController>(true);
            var source = npc.gameObject.GetComponentInChildren<DialogueHandler>(true);
            // An NPC that exists without a dialogue controller or handler throws, unlike an absent
            // NPC, which returns false.
            if (payload == null || source == null) throw new InvalidOperationException(npcId + " has no dialogue controller or handler.");

            var container = ScriptableObject.CreateInstance<Conversation>();
            container.name = containerId;
            // The single ENTRY node has no choices and there are no node links, so the
            // conversation shows the line and ends; SetAllowExit lets the player leave it.
            var nodes = new List<DialogueNodeData>();
            nodes.Add(new DialogueNodeData
            {
                Guid = Guid.NewGuid().ToString(),
                DialogueNodeLabel = "ENTRY",
                DialogueText = line,
                Position = Vector2.zero,
                choices = new Il2CppReferenceArray<DialogueChoiceData>(0),
            });
            container.DialogueNodeData = nodes;
            container.NodeLinks = new List<NodeLinkData>();
            container.SetAllowExit(true);
            source.dialogueContainers.Add(container);

            var dialogueChoice = new DialogueController.DialogueChoice
            {
                ChoiceText = choiceText,
                Enabled = true,
                Conversation = container,
                Priority = ChoicePriority,
                onChoosen = new UnityEvent(),
            };
            // The lambda captures the line, so the callback receives exactly the text this choice
            // shows.
            dialogueChoice.onChoosen.AddListener((UnityAction)new Action(() => chosen(line)));
            payload.AddDialogueChoice(dialogueChoice, ChoicePriority);
            return true;
        }
    }
}
