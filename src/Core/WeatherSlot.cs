using System.Collections.Generic;

namespace Based.Core;

/// <summary>One slot of a weather queue.</summary>
/// <remarks>
/// The slot first transitions in for <see cref="TransitionInTime"/> weather minutes,
/// then holds for <see cref="ActiveTime"/> more.
/// </remarks>
public readonly record struct WeatherSlot(int ActiveTime, int TransitionInTime, bool Rains);

/// <summary>
/// Pure day-window math over a weather queue.
/// </summary>
public static class RainWindow
{
    /// <summary>Weather minutes per day.</summary>
    public const int DayMinutes = 1440;

    private const int DayStartMinute = 7 * 60;

    /// <summary>
    /// The minute of the weather day a wall-clock time falls in, where minute
    /// zero is 07:00. Times before 7 belong to the end of the weather day,
    /// so they wrap around by <see cref="DayMinutes"/>.
    /// </summary>
    public static int MinuteOfWeatherDay(int time24)
    {
        // 06:30 gives 390 - 420 = -30, wrapped to 1410; 09:15 gives 135.
        int inDay = (time24 / 100) * 60 + time24 % 100 - DayStartMinute;
        return time24 >= 700 ? inDay : inDay + DayMinutes;
    }

    /// <summary>
    /// True when the queue rains anywhere the half-open weather range
    /// <paramref name="fromMinute"/>..<paramref name="toMinute"/> overlaps.
    /// A raining slot counts from the end of its transition in until its end.
    /// </summary>
    public static bool Rains(IReadOnlyList<WeatherSlot> slots, int fromMinute, int toMinute)
    {
        // Slots run back to back from weather minute 0.
        int start = 0;
        foreach (var slot in slots)
        {
            int end = start + slot.ActiveTime + slot.TransitionInTime;
            // A raining slot covers [start + transition, end); with transition 30 and active 60
            // from 0, rain spans 30..90, so the range 0..30 does not count.
            if (slot.Rains && fromMinute < end && toMinute > start + slot.TransitionInTime) return true;
            start = end;
        }
        return false;
    }
}
