using System.Collections.Generic;
using System.Linq;
using Il2CppScheduleOne.Audio;
using Il2CppScheduleOne.Core.Audio;
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Based.Runtime;

/// <summary>
/// The crew announces a morning's building with a short series of tool sounds. The clips play
/// through their own source on the main game mixer.
/// </summary>
internal static class ConstructionSounds
{
    /// <summary>The base volume, before the player's effects slider.</summary>
    private const float BaseVolume = 0.55f;

    /// <summary>When each hit sounds, in seconds, and which game clip it uses.</summary>
    private static readonly (string Clip, float Time)[] Burst =
    {
        ("Generic smooth hammer impact 1", 0.0f),
        ("Generic smooth hammer impact 2", 0.32f),
        ("Generic smooth hammer impact 3", 0.62f),
        ("Wood impact 1", 1.15f),
        ("Generic smooth hammer impact 2", 1.6f),
        ("Generic smooth hammer impact 1", 1.88f),
        ("Wood impact 2", 2.35f),
    };

    /// <summary>The source the morning's hits play on.</summary>
    private static AudioSource? _source;

    /// <summary>Hits of the current morning, with their time.</summary>
    private static readonly Queue<(AudioClip Clip, float Due)> Pending = new();

    /// <summary>Clears what the last save left (called from <see cref="ConstructionJournal.Reset"/>).</summary>
    internal static void Reset() => Pending.Clear();

    /// <summary>Queues the morning's work: call when a phase finished.</summary>
    internal static void Play()
    {
        // Each distinct name is looked up once. The clips are searched again on every Play, not
        // cached.
        string[] names = Burst.Select(b => b.Clip).Distinct().ToArray();
        // Several loaded clips can share a name. The first one found is used.
        Dictionary<string, AudioClip> clips = Resources.FindObjectsOfTypeAll<AudioClip>()
            .Where(c => c != null && names.Contains(c.name))
            .GroupBy(c => c.name)
            .ToDictionary(g => g.Key, g => g.First());
        string[] missing = names.Where(n => !clips.ContainsKey(n)).ToArray();
        if (missing.Length > 0)
        {
            Mod.Warn("Morning construction sound plays without: " + string.Join(", ", missing));
        }

        // A new burst drops the unplayed hits of the previous one.
        Pending.Clear();
        foreach ((string name, float at) in Burst)
        {
            if (clips.TryGetValue(name, out AudioClip clip))
            {
                // Tick only peeks at the head, so due times must rise in queue order. Burst is
                // listed from 0 to 2.35 s.
                Pending.Enqueue((clip, Time.unscaledTime + at));
            }
        }

        Mod.Log($"Morning construction sound started with {Pending.Count} hits.");
    }

    /// <summary>Plays the hits whose time has come: called from the journal's tick.</summary>
    internal static void Tick()
    {
        // Plays every hit that has come due, several in one frame if the frame came late.
        while (Pending.Count > 0 && Pending.Peek().Due <= Time.unscaledTime)
        {
            AudioClip clip = Pending.Dequeue().Clip;
            AudioSource source = Source();
            // The game sources use the effects slider.
            source.volume = BaseVolume * AudioManager.Instance.GetVolume(EAudioType.Effect, true);
            source.PlayOneShot(clip);
        }
    }

    /// <summary>The permanent construction source, routed to the main game mixer.</summary>
    private static AudioSource Source()
    {
        // Unity's null check also treats a destroyed source as null, so a destroyed source gets
        // rebuilt.
        if (_source != null)
        {
            return _source;
        }

        GameObject holder = new("Based.MorningWork");
        // Kept across scene loads, because the static reference outlives them.
        Object.DontDestroyOnLoad(holder);
        _source = holder.AddComponent<AudioSource>();
        _source.playOnAwake = false;
        _source.spatialBlend = 0; // heard everywhere
        _source.outputAudioMixerGroup = AudioManager.Instance.MainGameMixer;
        return _source;
    }
}
