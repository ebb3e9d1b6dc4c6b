/*
 * Finds the strongest joint-rotation spikes in a sampled clip and plays crack sounds at those
 * times through one shared 3D audio source. Moments turns per-frame bone rotations into sorted
 * times. Begin stores them, loads the sounds once and attaches the source to the character. Tick,
 * fed the playback time, plays each stored time already reached. All state is static, so only one
 * motion is tracked at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Based.Runtime;
using HarmonyLib;
using MelonLoader;
using UnityEngine;

namespace Based.Content.MotelRoom;

/// <summary>
///     Vance's bone snap: up to eight crack sounds from the bundle, played at the
///     crack moments of the chosen motion as read from its clip. Begin arms the
///     moments, Tick plays them against the playback clock, End closes the motion.
///     Pitch and volume are jittered per crack.
/// </summary>
internal static class MotelVanceCracks {
    private const int MaxCracks = 5;
    private const int MaxBundleSounds = 8;
    const float MinGap = .22f;

    /// <summary>
    /// Matched by case-sensitive substring, so names such as "LeftUpperArm" or "Spine1" count and
    /// bones matching none are ignored.
    /// </summary>
    private static readonly string[] Joints = ["Spine", "Neck", "Leg", "Shoulder", "Arm", "Hips"];

    /// <summary>
    /// Set on the first load attempt even when nothing is found, so a failed load is not retried.
    /// </summary>
    private static bool _soundsTried;
    private static readonly List<AudioClip> Sounds = [];
    private static AudioSource _source;

    private static float[] _moments = [];
    private static int _next;
    private static int _played;
    private static bool _running;
    private static string _motion = "";

    /// <summary>
    ///     Crack moments of a clip: frame-to-frame rotation delta summed over the
    ///     joints that actually move (spine, neck, legs, shoulders, arms, hips), local
    ///     maxima, strongest MaxCracks kept with at least MinGap between them,
    ///     chronological.
    /// </summary>
    internal static float[] Moments(string[] bones, Quaternion[] rotations, int frames, float fps) {
        var n = bones.Length;
        var active = Enumerable.Range(0, n)
            .Where(b => Joints.Any(j => bones[b].Contains(j))).ToArray();
        if (frames < 3 || active.Length == 0) return Array.Empty<float>();
        // Rotations are frame-major, with bone b of frame f at f*n+b; delta[0] stays 0 because
        // frame 0 has no predecessor.
        var delta = new float[frames];
        for (var f = 1; f < frames; f++)
            foreach (var b in active)
                delta[f] += Quaternion.Angle(rotations[(f - 1) * n + b], rotations[f * n + b]);
        var peaks = new List<(int frame, float value)>();
        // The >= on the left and > on the right pick the last frame of a plateau: for deltas
        // 0,3,5,5,2 only frame 3 is a peak.
        for (var f = 1; f < frames - 1; f++)
            if (delta[f] > 0 && delta[f] >= delta[f - 1] && delta[f] > delta[f + 1])
                peaks.Add((f, delta[f]));
        var kept = new List<float>();
        // Greedy, strongest first: at 30 fps, peaks at frames 10 and 15 are 0.17 s apart, under
        // MinGap, so the weaker one is dropped.
        foreach (var (frame, _) in peaks.OrderByDescending(p => p.value)) {
            var at = frame / fps;
            if (kept.All(c => Mathf.Abs(c - at) >= MinGap)) kept.Add(at);
            if (kept.Count == MaxCracks) break;
        }
        kept.Sort();
        return kept.ToArray();
    }

    internal static void Begin(string motion, float[] moments, Transform at) {
        // A motion still running is closed as interrupted before the new one takes over the shared
        // state.
        if (_running) End(true);
        LoadSounds();
        // Returns with _running false, so Tick plays nothing for this motion.
        if (Sounds.Count == 0) {
            Mod.Warn("Vance bone cracks: no sound to play, " + motion + " stays silent.");
            return;
        }
        if (_source == null) {
            _source = new GameObject("Based_VanceCracks").AddComponent<AudioSource>();
            _source.playOnAwake = false;
            _source.spatialBlend = 1f;
            _source.minDistance = 1f;
            _source.maxDistance = 12f;
            _source.rolloffMode = AudioRolloffMode.Logarithmic;
            _source.volume = .8f;
        }
        // Parenting at zero local offset makes the 3D sound follow the character; the same source
        // is reused across motions.
        _source.transform.SetParent(at, false);
        _source.transform.localPosition = Vector3.zero;

        _motion = motion;
        _moments = moments;
        _next = _played = 0;
        _running = true;
        Mod.Log($"Vance bone cracks: {moments.Length} timed for {motion} at " +
                $"{string.Join(", ", moments.Select(m => m.ToString("0.00")))} s " +
                $"({Sounds.Count} crack sounds).");
    }

    internal static void Tick(float time) {
        if (!_running || _source == null) return;
        // Moments must be ascending and in the same seconds as time; every moment passed since the
        // previous tick plays here, so a long frame fires several at once.
        while (_next < _moments.Length && _moments[_next] <= time) {
            var sound = Sounds[UnityEngine.Random.Range(0, Sounds.Count)];
            _source.pitch = UnityEngine.Random.Range(.88f, 1.12f);
            _source.PlayOneShot(sound, UnityEngine.Random.Range(.75f, 1f));
            _next++;
            _played++;
        }
    }

    internal static void End(bool interrupted = false) {
        if (!_running) return;
        _running = false;
        Mod.Log($"Vance bone cracks: {_played} played during {_motion}" +
                (interrupted ? " (cut short by the next motion)" : "") + ".");
    }

    /// <summary>
    /// Sounds and the load flag survive this, so only the source is rebuilt on the next Begin.
    /// </summary>
    internal static void Reset() {
        _running = false;
        if (_source != null) UnityEngine.Object.Destroy(_source.gameObject);
        _source = null;
    }

    private static void LoadSounds() {
        if (_soundsTried) return;
        _soundsTried = true;
        for (var i = 1; i <= MaxBundleSounds; i++) {
            var clip = TalreTiaAssets.Audio("vance_crack_" + i);
            // Names are numbered from 1 and the first missing one ends the scan, so names after a
            // gap are never loaded.
            if (clip == null) break;
            Sounds.Add(clip);
        }
        Mod.Log($"Vance bone cracks: {Sounds.Count} crack sound(s) from the bundle.");
    }
}
