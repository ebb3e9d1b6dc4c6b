/*
 * Checks both starts that the Started fixture performs, without resetting it. NoticeChoices holds
 * every dialogue choice recorded during the start without the required mods, and the vendors'
 * entries there must be present. After the start with the mods, four sites exist, every build of
 * each is RightsMissing, and Ming offers the plan with its opening line.
 */
using Based.Content;
using Based.Core;
using Il2CppScheduleOne.Dialogue;
using Xunit;

namespace Based.Tests;

[Collection("started")]
public class StartTests
{
    private readonly Started _started;
    public StartTests(Started started) { _started = started; }

    [Fact]
    public void WithoutTheRequiredModsTheVendorsNameThemInTheirDialogue()
    {
        Assert.Contains("ming: I want to expand the room.", _started.NoticeChoices);
        Assert.Contains("donna_martin: I want to expand the room.", _started.NoticeChoices);
    }

    [Fact]
    public void WithTheRequiredModsTheEngineKnowsEverySiteAndTheVendorsOfferThePlan()
    {
        Assert.Equal(4, Mod.Sites.Count);
        foreach (SiteDefinition site in Mod.Sites)
            foreach (string id in site.BuildIds)
                Assert.Equal(UpgradeStage.RightsMissing, Mod.Engine.GetUpgrade(site.Base.Id, id).Stage);
        var ming = S1API.Entities.NPC.Get("ming").gameObject.GetComponent<DialogueController>();
        Assert.Contains(ming.Choices, c => c.ChoiceText == "I want to expand the room."
            && c.Conversation.DialogueNodeData[0].DialogueText == "Oh yes, very good! Bigger room, yes? Here is the plan.");
    }
}
