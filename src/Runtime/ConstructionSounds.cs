/*
 * Play resolves the clip names once, then queues each found hit with its due time. Tick has to be
 * called repeatedly, each frame, to play hits as they come due. Reset drops any unplayed hits.
 * Times use unscaled time, so changes to the game's time scale do not stretch the burst.
 */
using System.Collections.Generic;
using System.Linq;
using Il2CppScheduleOne.Audio;
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;
using UnityEngine.Audio;

namespace Based.Runtime
{
    /// <summary>
    /// The morning construction sound: a short burst of hammer and wood impacts, played
    /// through one non-spatial source on the game's mixer at the game's SFX volume. The
    /// clips are looked up by name among the loaded audio clips; missing ones are skipped.
    /// </summary>
    internal static class ConstructionSounds
    {
        private static readonly (string Clip, float At)[] Burst =
        {
            ("Generic smooth hammer impact 1", 0.00f),
            ("Generic smooth hammer impact 2", 0.32f),
            ("Generic smooth hammer impact 3", 0.62f),
            ("Wood impact 1", 1.15f),
            ("Generic smooth hammer impact 2", 1.60f),
            ("Generic smooth hammer impact 1", 1.88f),
            ("Wood impact 2", 2.35f),
        };
        private const float BaseVolume = 0.55f;

        /// <summary>
        /// Burst is listed in ascending time, so the queue stays sorted and Tick only needs to look
        /// at its head.
        /// </summary>
        private static readonly Queue<(AudioClip Clip, float At)> Pending = new Queue<(AudioClip, float)>();
        private static AudioSource _source;

        internal static void Reset()
        {
            Pending.Clear();
        }

        internal static void Play()
        {
            var names = Burst.Select(b => b.Clip).Distinct().ToArray();
            // This scans every loaded clip; when several share a name, the first one found is
            // used.
            var clips = Resources.FindObjectsOfTypeAll<AudioClip>()
                .Where(c => c != null && names.Contains(c.name))
                .GroupBy(c => c.name)
                .ToDictionary(g => g.Key, g => g.First());
            var missing = names.Where(n => !clips.ContainsKey(n)).ToArray();
            if (missing.Length > 0)
                Mod.Warn("Morning construction sound plays without: " + string.Join(", ", missing));

            // Calling Play again discards any hits still waiting from an earlier burst.
            Pending.Clear();
            foreach (var hit in Burst)
            {
                if (clips.TryGetValue(hit.Clip, out var clip))
                    Pending.Enqueue((clip, Time.unscaledTime + hit.At));
            }

            Mod.Log($"Morning construction sound started with {Pending.Count} hits.");
        }

        internal static void Tick()
        {
            // Several hits that come due within one frame all play in that same call.
            while (Pending.Count > 0 && Pending.Peek().At <= Time.unscaledTime)
            {
                var (clip, _) = Pending.Dequeue();
                var source = Source();
                // Volume is reapplied on each hit, so a change to the SFX setting takes effect
                // partway through the burst.
                source.volume = BaseVolume * Singleton<AudioManager>.Instance.GetVolume(Il2CppScheduleOne.Core.Audio.EAudioType.SFX, true);
                source.PlayOneShot(clip);
            }
        }

        private static AudioSource Source()
        {
            if (_source != null) return _source;
            var host = new GameObject("Based.MorningWork");
            // The source is created on first use and kept across scene loads, so later bursts
            // reuse it.
            UnityEngine.Object.DontDestroyOnLoad(host);
            _source = host.AddComponent<AudioSource>();
            _source.playOnAwake = false;
            _source.spatialBlend = 0f;
            _source.outputAudioMixerGroup = Singleton<AudioManager>.Instance.MainGameMixer;
            return _source;
        }
    }
}
