/*
 * Rebuilds a monitor arrangement as clones laid side by side in one row, ordered by old X then Y,
 * with the primary shifted to X 0. SetRotation instead edits one placement in place.
 */
namespace OblaLin;

using System.Collections.Generic;
using System.Linq;
using DisplayOS.Core;

public static class DisplayLayout
{
    public static List<MonitorPlacement> Normalize(IEnumerable<MonitorPlacement> layout)
    {
        var list = layout.Select(Clone).OrderBy(x => x.X).ThenBy(x => x.Y).ToList();
        if (list.Count == 0)
        {
            return list;
        }

        if (!list.Any(x => x.Primary))
        {
            list[0].Primary = true;
        }

        // Monitors are packed edge to edge with no gaps, so widths 1920 and 2560 get X 0 and 1920.
        int cursor = 0;
        foreach (MonitorPlacement item in list)
        {
            item.X = cursor;
            item.Y = 0;
            cursor += item.Width;
        }

        // If the second monitor is primary, the X values become -1920 and 0.
        int primaryX = list.First(x => x.Primary).X;
        foreach (MonitorPlacement item in list)
        {
            item.X -= primaryX;
        }

        return list;
    }

    private static MonitorPlacement Clone(MonitorPlacement v) => new()
    {
        MonitorId = v.MonitorId,
        Name = v.Name,
        X = v.X,
        Y = v.Y,
        Width = v.Width,
        Height = v.Height,
        Hz = v.Hz,
        Rotation = v.Rotation,
        Primary = v.Primary
    };

    public static void SetRotation(MonitorPlacement t, int rotation)
    {
        // Width and height swap only when moving between 90/270 and any other angle, so going from
        // 90 to 270 keeps them as they are.
        bool currentVertical = t.Rotation is 90 or 270;
        bool next = rotation is 90 or 270;
        if (currentVertical != next)
        {
            (t.Width, t.Height) = (t.Height, t.Width);
        }

        t.Rotation = rotation;
    }
}
