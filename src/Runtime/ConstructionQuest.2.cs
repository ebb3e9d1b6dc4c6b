using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Based.Content;
using Based.Core;
using Based.UI;
using S1API.Quests;
using S1API.Quests.Constants;
using UnityEngine;

namespace Based.Runtime;

/// <summary>
/// One quest per base shell, in the quest log from the order to the last completed upgrade. Its
/// entries mirror the state of the construction.
/// </summary>
public abstract class ConstructionQuest : Quest
{
    /// <summary>The icon's embedded resource.</summary>
    private const string IconResource = "Based.Assets.quest-icon.png";

    /// <summary>The icon, loaded once: every quest shows the same picture.</summary>
    private static Sprite? _icon;

    /// <summary>Read once; without the icon the quest shows the default icon.</summary>
    private static bool _iconAbsent;

    /// <summary>The id of the base this quest belongs to.</summary>
    protected abstract string BaseId { get; }

    /// <summary>The site of the base.</summary>
    private SiteDefinition Site => Mod.Sites.First(s => s.Base.Id == BaseId);

    /// <summary>The quest title.</summary>
    protected override string Title => Site.Title.T();

    /// <summary>The quest description.</summary>
    protected override string Description =>
        "The crew finishes one stage each night you sleep.".T();

    /// <summary>The quest and its entries start with the quest list.</summary>
    protected override bool AutoBegin => true;

    /// <summary>The quest's own icon, decoded once from the embedded resource; absent: the default icon.</summary>
    protected override Sprite? QuestIcon
    {
        get
        {
            if (_icon != null)
            {
                return _icon;
            }

            // Stops a missing or broken icon from being loaded again, and warned about, on every
            // access.
            if (_iconAbsent)
            {
                return null;
            }

            _icon = LoadIcon();
            _iconAbsent = _icon == null;
            return _icon;
        }
    }

    /// <summary>The icon every quest uses, if it is there: the notices show it too.</summary>
    internal static Sprite? Icon => _icon;

    /// <summary>The rights entry and the phases, in this order.</summary>
    protected override void OnCreated()
    {
        base.OnCreated();
        SiteDefinition site = Site;
        // The rights entry must come first and the phases follow in order. Apply relies on this
        // when it checks for phases + 1 entries and indexes entry i + 1 for phase i.
        AddEntry(site.OrderEntry.T(), site.QuestMarker);
        foreach (ConstructionPhase phase in site.Upgrade.Phases)
        {
            AddEntry(site.PhaseTitles[phase.Id].T(), site.QuestMarker);
        }
    }

    /// <summary>Decodes the embedded icon, or null when it is missing or unreadable.</summary>
    private static Sprite? LoadIcon()
    {
        using Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(IconResource);
        if (stream == null)
        {
            Mod.Warn("Quest icon resource is missing; the quest uses the default icon.");
            return null;
        }

        using MemoryStream memory = new();
        stream.CopyTo(memory);
        byte[] bytes = memory.ToArray();

        // Alpha kept.
        Texture2D texture = new(2, 2, TextureFormat.RGBA32, false);
        texture.filterMode = FilterMode.Bilinear;
        // LoadImage resizes the 2x2 texture to the image's size. On failure the texture is
        // destroyed so it does not linger.
        if (!ImageConversion.LoadImage(texture, bytes, false))
        {
            Mod.Warn("Quest icon could not be decoded; the quest uses the default icon.");
            UnityEngine.Object.Destroy(texture);
            return null;
        }

        // The pivot is centred, at 100 pixels per unit.
        return Sprite.Create(texture,
            new Rect(0, 0, texture.width, texture.height),
            new Vector2(0.5f, 0.5f), 100f);
    }
}
