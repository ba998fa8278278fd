/*
 * Rebuilds a saved layout with fresh modes. Each slot is copied and given its monitor's best or
 * fastest mode, with rotation applied, and then the whole set goes through
 * DisplayLayout.Normalize.
 */
namespace OblaLin;

using System;
using System.Collections.Generic;
using System.Linq;
using DisplayOS.Core;

public static class LayoutTemplate
{
    public static List<MonitorPlacement> Build(IReadOnlyList<MonitorInfo> monitors, IReadOnlyList<MonitorPlacement> layout, bool fastest)
    {
        var result = new List<MonitorPlacement>();
        foreach (MonitorPlacement slot in layout)
        {
            MonitorInfo? m = monitors.FirstOrDefault(x => x.Id == slot.MonitorId);
            MonitorPlacement copy = new()
            {
                MonitorId = slot.MonitorId,
                Name = slot.Name,
                X = slot.X,
                Y = slot.Y,
                Width = slot.Width,
                Height = slot.Height,
                Hz = slot.Hz,
                Rotation = slot.Rotation,
                Primary = slot.Primary
            };

            DisplayMode? mode = m is null ? null : fastest ? FastestMode(m) : ModeCatalog.BestMode(m);
            // Slots whose monitor is absent or has no usable mode keep their stored size and rate.
            if (mode is not null)
            {
                bool vertical = slot.Rotation is 90 or 270;
                copy.Width = vertical ? mode.Height : mode.Width;
                copy.Height = vertical ? mode.Width : mode.Height;
                copy.Hz = mode.Hz;
            }

            result.Add(copy);
        }

        return DisplayLayout.Normalize(result);
    }

    public static DisplayMode? FastestMode(MonitorInfo m)
    {
        DisplayMode? floor = ModeCatalog.BestMode(m);
        if (floor is null)
        {
            return null;
        }

        // FastestMode searches sizes within 3% of the best mode's aspect ratio and at least 720
        // tall. It takes the highest top rate (rates[0], since the rates are sorted descending),
        // prefers larger area on ties, and falls back to the best mode.
        double target = (double)floor.Width / floor.Height;
        return ModeCatalog.GroupModes(m.Modes)
            .Where(g => Math.Abs((double)g.w / g.h - target) / target <= 0.03 && g.h >= 720)
            .Select(g => new DisplayMode(g.w, g.h, g.rates[0], Bpp: 32))
            .OrderByDescending(x => x.Hz)
            .ThenByDescending(x => (long)x.Width * x.Height)
            .FirstOrDefault()
            ?? floor;
    }
}
