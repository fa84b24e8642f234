/*
 * Formats seconds as durations and dates by splitting them with the unit lengths from the game's
 * date formatter.
 */
using System;

namespace Alarmy;

public static class TimeText
{
    /// <summary>A duration, from the game's own calendar: years, days and time of day.</summary>
    public static string Remaining(double seconds)
    {
        var sign = seconds < 0 ? "-" : "";
        // The sign is taken off first so Split works on a positive value; e.g. -90 seconds is
        // formatted from 90 with a leading "-".
        Split(Math.Abs(seconds), out var y, out var d, out var h, out var m, out var s);
        // The width of a day is the game's own, not a fixed number of seconds.
        return $"{sign}{y}y, {d}d, {h:00}:{m:00}:{s:00}";
    }

    /// <summary>A universal time as a date, with years and days counted from one.</summary>
    public static string Date(double universalTime)
    {
        Split(universalTime, out var y, out var d, out var h, out var m, out var s);
        // Years and days are shifted by one for display, so time zero reads as Year 1, Day 1.
        return $"Year {y + 1}, Day {d + 1} - {h}h{m}m, {s}s";
    }

    /// <summary>Splits seconds into the units of the game's calendar.</summary>
    public static void Split(double seconds, out long years, out long days, out long hours, out long minutes, out long secs)
    {
        // The cast truncates the fraction; each unit is then the quotient of what the larger units
        // leave, so every part stays below the next unit's size.
        var t = (long)seconds;
        var f = KSPUtil.dateTimeFormatter;
        years = t / f.Year;
        t %= f.Year;
        days = t / f.Day;
        t %= f.Day;
        hours = t / f.Hour;
        t %= f.Hour;
        minutes = t / f.Minute;
        secs = t % f.Minute;
    }
}
