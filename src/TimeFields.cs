/*
 * A row of five text fields, one per calendar unit, that reads and writes a time in seconds using
 * the unit lengths of the game's date formatter. Any edit raises Changed, while setting Seconds
 * fills the fields without raising it. In absolute mode the year and day fields are shown one
 * higher, so a date reads from year one, day one.
 */
using System;
using UnityEngine.UIElements;
// KSPUtil ships from the game's Assembly-CSharp, no using needed.

namespace Alarmy;

/// <summary>
///     A duration or date edited as one field per unit: years, days, hours, minutes and seconds.
/// </summary>
public class TimeFields : VisualElement
{
    /// <summary>
    /// Fields in order years, days, hours, minutes, seconds; Seconds indexes them by that position.
    /// </summary>
    private readonly TextField[] _boxes = new TextField[5];
    private readonly bool _absolute;
    public event Action Changed;

    /// <param name="absolute">
    ///     Whether the value is a date, whose years and days count from one, rather than a duration.
    /// </param>
    public TimeFields(bool absolute)
    {
        _absolute = absolute;
        style.flexDirection = FlexDirection.Row;
        style.alignItems = Align.Center;
        string[] units = { "y", "d", "h", "m", "s" };
        for (var i = 0; i < _boxes.Length; i++)
        {
            var box = new TextField();
            box.style.width = 52;
            // Fires on every change of any field, so listeners see each keystroke.
            box.RegisterValueChangedCallback(_ => Changed?.Invoke());
            _boxes[i] = box;
            Add(box);
            Add(new Label(units[i]));
        }
    }

    public double Seconds
    {
        get
        {
            // Example in absolute mode: years "2" and days "3" with zero time give 1 * Year + 2 *
            // Day seconds.
            var d = KSPUtil.dateTimeFormatter;
            var a = _absolute ? 1 : 0;
            // The field holds KSP's numbering, one more in every absolute unit, so anything below
            // that year is left at zero rather than at a negative offset; a relative field starts
            // at zero and keeps all of its range.
            return (Number(0, a) - a) * (double)d.Year + (Number(1, a) - a) * (double)d.Day +
                   Number(2, 0) * (double)d.Hour + Number(3, 0) * (double)d.Minute + Number(4, 0);
        }
        set
        {
            // Split truncates fractional seconds, so a value set and read back loses its fraction.
            TimeText.Split(value, out var y, out var d, out var h, out var m, out var s);
            var a = _absolute ? 1 : 0;
            _boxes[0].SetValueWithoutNotify((y + a).ToString());
            _boxes[1].SetValueWithoutNotify((d + a).ToString());
            _boxes[2].SetValueWithoutNotify(h.ToString());
            _boxes[3].SetValueWithoutNotify(m.ToString());
            _boxes[4].SetValueWithoutNotify(s.ToString());
        }
    }

    private long Number(int box, int minimum)
    {
        // A blank, unparsable or too-small entry reads as minimum: zero for a duration, one for an
        // absolute year or day, which then counts as zero after the offset.
        return long.TryParse(_boxes[box].value, out var n) && n >= minimum ? n : minimum;
    }
}
