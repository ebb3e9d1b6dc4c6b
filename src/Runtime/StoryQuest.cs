/*
 * Journal quest base for a construction story whose text always comes from the story found by the
 * subclass's base and upgrade ids, translated on each read. It begins on its own and, when
 * created, adds one entry per story step in order, the layout Reconcile expects when it indexes
 * entries by step.
 */
using System.Linq;
using Based.Content;

namespace Based.Runtime
{
    /// <summary>
    /// The journal quest of a construction story: its title, its
    /// description, one entry per step. The text is looked up from the
    /// story each time it is needed.
    /// </summary>
    public abstract class StoryQuest : S1API.Quests.Quest
    {
        /// <summary>
        /// The site's base id and the story's upgrade id; the story is
        /// looked up by them where it is needed.
        /// </summary>
        protected abstract string BaseId { get; }
        protected abstract string UpgradeId { get; }

        /// <summary>
        /// First throws when no site or story matches the ids.
        /// </summary>
        private SiteStory Story => Mod.Sites.First(s => s.Base.Id == BaseId)
            .Stories.First(s => s.UpgradeId == UpgradeId);

        /// <summary>
        /// Translated each time it is read, not copied at construction.
        /// </summary>
        protected override string Title => Based.UI.Text.T(Story.Title);

        protected override string Description => Based.UI.Text.T(Story.Description);

        protected override bool AutoBegin => true;

        protected override UnityEngine.Sprite QuestIcon => ConstructionQuest.Icon;

        protected override void OnCreated()
        {
            base.OnCreated();

            foreach (string step in Story.Steps)
            {
                AddEntry(Based.UI.Text.T(step));
            }
        }
    }
}
