/*
 * Groups display modes of 24 bpp or more by size and picks a default mode from those groups.
 */
namespace OblaLin;

using System.Collections.Generic;
using System.Linq;
using DisplayOS.Core;

public static class ModeCatalog
{
    public static List<(int w, int h, List<int> rates)> GroupModes(IEnumerable<DisplayMode> modes)
    {
        // Sizes come largest area first, wider first on ties. Each size's rates are distinct and
        // descending, so rates[0] is its fastest rate.
        return modes.Where(x => x.Bpp >= 24)
            .GroupBy(x => (x.Width, x.Height))
            .Select(g => (g.Key.Width, g.Key.Height, rates: g.Select(x => x.Hz).Distinct().OrderByDescending(r => r).ToList()))
            .OrderByDescending(x => (long)x.Width * x.Height)
            .ThenByDescending(x => x.Width)
            .ToList();
    }

    public static DisplayMode? BestMode(MonitorInfo m)
    {
        var groups = GroupModes(m.Modes);
        if (groups.Count == 0)
        {
            return null;
        }

        DisplayMode? native = m.Edid?.Native;
        var chosen = native is not null
            ? groups.FirstOrDefault(x => x.w == native.Width && x.h == native.Height)
            : default;

        // If there is no EDID native mode, or the native size is not among the groups, rates stays
        // null and the largest size is used instead.
        if (chosen.rates is null)
        {
            chosen = groups[0];
        }

        return new DisplayMode(chosen.w, chosen.h, chosen.rates![0], Bpp: 32);
    }

    public static bool Supports(MonitorInfo m, int w, int h, int k)
    {
        return m.Modes.Any(x => x.Width == w && x.Height == h && x.Hz == k);
    }
}
