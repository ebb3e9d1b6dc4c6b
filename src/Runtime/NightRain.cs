using System;
using System.Collections.Generic;
using Based.Core;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Weather;

namespace Based.Runtime
{
    /// <summary>
    /// Whether it rains from tonight until seven: the host samples the answer at sleep start
    /// from the current weather sequence and clock, and it is taken once afterwards.
    /// </summary>
    static class NightRain
    {
        /// <summary>
        /// Null means there is no sample. SleepStarted sets it on the host and Take consumes it.
        /// </summary>
        private static bool? _sampled;

        /// <summary>
        /// For example "sampled=True" or "sampled=none".
        /// </summary>
        internal static string Describe() => "sampled=" + (_sampled?.ToString() ?? "none");

        /// <summary>Sleep start: sample the condition from the host's schedule.</summary>
        internal static void SleepStarted()
        {
            // Cleared first, so last night's sample never survives a skipped or failed check.
            _sampled = null;
            if (!NativeBus.IsHost)
            {
                Mod.Log("Rain check skipped at sleep start: only the host decides.");
                return;
            }
            try
            {
                _sampled = Sample(out var detail);
                Mod.Log("Rain check at sleep start: "
                    + (_sampled.Value ? "it rains tonight" : "it stays dry tonight") + "; " + detail + ".");
            }
            catch (Exception e)
            {
                // _sampled stays null because the assignment never happened, so Take then reports
                // false.
                Mod.Warn("Rain check at sleep start failed; the night counts as dry: " + e.Message);
            }
        }

        /// <summary>The sleep-start sample, or `source` explains why there is none.</summary>
        internal static bool Take(out string source)
        {
            // This is a one-shot read: a second Take returns false with the no-sample reason.
            var sampled = _sampled;
            _sampled = null;
            if (sampled is null)
            {
                source = "no sample from the sleep start";
                return false;
            }
            source = "sampled at sleep start";
            return sampled.Value;
        }

        /// <summary>The condition right now: whether the rainy slots of the current weather
        /// sequence cover the time from now until seven.</summary>
        private static bool Sample(out string detail)
        {
            // Missing managers or data count as dry, not as an error.
            if (!NetworkSingleton<EnvironmentManager>.InstanceExists) { detail = "no environment manager"; return false; }
            if (!NetworkSingleton<TimeManager>.InstanceExists) { detail = "no time manager"; return false; }
            var sequence = NetworkSingleton<EnvironmentManager>.Instance._currentWeatherSequence;
            if (sequence == null) { detail = "no current weather sequence"; return false; }
            var profiles = sequence.WeatherProfiles;
            if (profiles is null) { detail = "sequence " + sequence.Id + " has no slots"; return false; }

            var slots = new List<WeatherSlot>(profiles.Count);
            for (var i = 0; i < profiles.Count; i++)
            {
                var item = profiles[i];
                // A null entry becomes a zero-length dry slot, so slot positions still match the
                // sequence.
                slots.Add(new WeatherSlot(item?.ActiveTime ?? 0, item?.TransitionInTime ?? 0,
                    item?.Profile?.RainSettings?.IsActive == true));
            }
            var sleepStart = NetworkSingleton<TimeManager>.Instance.CurrentTime;
            var seven = RainWindow.MinuteOfWeatherDay(sleepStart);
            // The "0000" format pads to four digits, so 45 prints as "0045".
            detail = "sequence " + sequence.Id + ", " + slots.Count + " slots, from " + sleepStart.ToString("0000") + " to 0700";
            // 1440 is the number of minutes in a day (24 × 60).
            return RainWindow.Rains(slots, seven, 1440);
        }
    }
}
