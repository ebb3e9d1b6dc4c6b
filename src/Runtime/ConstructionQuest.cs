/*
 * Each subclass names its site through BaseId and can name an upgrade; Site and Page are looked up
 * again on every read, and Site throws if no loaded site has that id. The title and entry texts
 * come from the site's quest page and pass through the translation helper. The icon is loaded
 * lazily and cached in statics that all quests share.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Based.Content;
using S1API.Quests;
using S1API.Quests.Constants;
using UnityEngine;

namespace Based.Runtime
{
    /// <summary>
    /// One quest per upgrade: an order entry and one entry per construction phase, all
    /// marked at the site. The quest icon is loaded once from an embedded resource.
    /// </summary>
    public abstract class ConstructionQuest : Quest
    {
        private const string IconResource = "Based.Assets.quest-icon.png";
        private static Sprite _icon;
        private static bool _iconAbsent;

        protected abstract string BaseId { get; }

        protected virtual string UpgradeId => null;

        private SiteDefinition Site => Mod.Sites.First(s => s.Base.Id == BaseId);
        private SiteQuest Page => Site.Quest(UpgradeId ?? Site.UpgradeId);

        protected override string Title => Based.UI.Text.T(Page.Title);
        protected override string Description => Based.UI.Text.T("The crew finishes one stage each night you sleep.");
        protected override bool AutoBegin => true;
        protected override Sprite QuestIcon
        {
            get
            {
                // A failed load sets _iconAbsent, so later reads return null at once instead of
                // retrying the resource every time.
                if (_icon != null) return _icon;
                if (_iconAbsent) return null;
                _icon = LoadIcon();
                _iconAbsent = _icon == null;
                return _icon;
            }
        }

        /// <summary>
        /// This stays null until some quest has read QuestIcon.
        /// </summary>
        internal static Sprite Icon => _icon;

        protected override void OnCreated()
        {
            base.OnCreated();
            var site = Site;
            var page = Page;
            // The order entry comes first, then one entry per phase in the upgrade's phase order,
            // all pointing at the same site marker.
            AddEntry(Based.UI.Text.T(page.OrderEntry), site.QuestMarker);
            foreach (var phase in site.UpgradeOf(page.UpgradeId).Phases)
                AddEntry(Based.UI.Text.T(site.PhaseTitles[phase.Id]), site.QuestMarker);
        }

        private static Sprite LoadIcon()
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(IconResource))
            {
                if (stream == null)
                {
                    Mod.Warn("Quest icon resource is missing; the quest uses the default icon.");
                    return null;
                }
                using (var memory = new MemoryStream())
                {
                    stream.CopyTo(memory);
                    var data = memory.ToArray();
                    // The 2x2 size is only a placeholder; LoadImage resizes the texture to the
                    // decoded image.
                    var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
                    if (!ImageConversion.LoadImage(texture, data, false))
                    {
                        Mod.Warn("Quest icon could not be decoded; the quest uses the default icon.");
                        UnityEngine.Object.Destroy(texture);
                        return null;
                    }
                    // The sprite covers the whole texture with a centred pivot at 100 pixels per
                    // unit.
                    return Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
                }
            }
        }
    }
}
