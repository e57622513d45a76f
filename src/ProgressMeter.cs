using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace RenvaZa.Setup;

/// <summary>
/// Turns Windows Installer PROGRESS messages ("1: 0 2: 1500 3: 0 4: 0") into the share of the bar,
/// 0 to end. Field 1 is the kind: 0 resets with the total ticks (2), the direction (3, 1 for
/// backward) and whether the execution script is being built (4, 1 then); 1 is action info; 2
/// reports ticks done; 3 adds ticks to the total. The value never goes back.
/// </summary>
public class ProgressMeter
{
    static readonly Regex Field = new(@"(\d+):\s*(-?\d+)");

    readonly double _end;
    long _total, _done;
    bool _backward, _building;

    public ProgressMeter(double end) => _end = end;

    public double Value { get; private set; }

    public double Feed(string progress)
    {
        var fields = new Dictionary<int, long>();
        foreach (Match m in Field.Matches(progress ?? ""))
            fields[int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)] =
                long.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
        fields.TryGetValue(2, out var ticks);

        switch (fields.TryGetValue(1, out var kind) ? kind : -1)
        {
            case 0:
                _total = ticks;
                _backward = fields.TryGetValue(3, out var direction) && direction == 1;
                _building = fields.TryGetValue(4, out var building) && building == 1;
                _done = _backward ? _total : 0;
                break;
            case 2:
                _done = Math.Clamp(_done + (_backward ? -ticks : ticks), 0, _total);
                break;
            case 3:
                _total += ticks;
                break;
        }

        if (!_building && _total > 0)
            Set(_end * _done / _total);
        return Value;
    }

    /// <summary>
    /// Pins the bar at value; a lower value than it shows is ignored.
    /// </summary>
    public void Set(double value) => Value = Math.Max(Value, value);
}
