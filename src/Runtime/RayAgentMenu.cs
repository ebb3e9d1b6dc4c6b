/*
 * Decides whether Based's expansion entry may join a dialogue choice list, and logs each refusal
 * only once per key. Accepts checks, in order, that the controller is the one Based bound and the
 * node is ENTRY. It then checks that the NPC above the controller has the id ray_hoffman. Last,
 * the handler's current conversation must not be the dialogue override of one of that NPC's
 * location events. Reset empties the report set so the messages can appear again.
 */
using System;
using System.Collections.Generic;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Schedules;

namespace Based.Runtime;

internal static class RayAgentMenu
{
    /// <summary>
    /// Keys already reported. They include the caller's what text, so each kind of entry gets its
    /// own once-only messages.
    /// </summary>
    private static readonly HashSet<string> Reported = new();

    internal static void Reset() { Reported.Clear(); }

    /// <summary>
    /// Whether Based's entry goes into the choice list being built: only into the opening node of
    /// Ray's own controller that the entry was bound to, and not while a conversation of his
    /// schedule stands in for his menu.
    /// </summary>
    internal static bool Accepts(string what, DialogueController? ours, DialogueController? controller, string nodeLabel)
    {
        // Controllers are compared by Pointer, the native object address, not by managed
        // reference.
        if (ours == null || controller == null || controller.Pointer != ours.Pointer || nodeLabel != "ENTRY")
        {
            return false;
        }
        if (!IsRay(controller))
        {
            Once("not-ray:" + what, what + " left out: the bound controller is no longer Ray's.", true);
            return false;
        }
        Conversation? active = controller.GetComponent<DialogueHandler>()?.CurrentConversation;
        if (active != null && IsScheduleOverride(controller, active))
        {
            Once("override:" + what, what + " left out while Ray's schedule holds his conversation.", false);
            return false;
        }
        return true;
    }

    private static bool IsRay(DialogueController controller)
    {
        NPC? npc = controller.GetComponentInParent<NPC>();
        if (npc == null)
        {
            return false;
        }
        try
        {
            // A failure while reading the id counts as not Ray and is logged once under the fixed
            // key ray-id.
            return npc.ID == "ray_hoffman";
        }
        catch (Exception ex)
        {
            Once("ray-id", "An NPC's id could not be read while checking for Ray's menu: " + ex.Message, true);
            return false;
        }
    }

    private static bool IsScheduleOverride(DialogueController controller, Conversation active)
    {
        NPC? npc = controller.GetComponentInParent<NPC>();
        if (npc == null)
        {
            return false;
        }
        // Inactive children are included (true), so override events on disabled objects still
        // match the active conversation.
        foreach (var locationDialogue in npc.GetComponentsInChildren<NPCEvent_LocationDialogue>(true))
        {
            if (locationDialogue.DialogueOverride != null && locationDialogue.DialogueOverride.Pointer == active.Pointer)
            {
                return true;
            }
        }
        return false;
    }

    private static void Once(string key, string line, bool warn)
    {
        if (!Reported.Add(key))
        {
            return;
        }
        if (warn)
        {
            Mod.Warn(line);
            return;
        }
        Mod.Log(line);
    }
}
