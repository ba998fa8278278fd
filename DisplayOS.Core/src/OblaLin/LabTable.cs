/*
 * Builds a test table for one monitor. A link analysis supplies the native size and a clock limit,
 * and up to six candidate resolutions are gathered. Each resolution gets a row of refresh-rate
 * cells, classified against its listed modes, the link limit and the monitor limit, and tagged
 * with a saved test result.
 */
using DisplayOS.Core;
using DisplayOS.Core.Monitors;
using DisplayOS.Core.Unlock;
using DisplayOS.Core.Plataforma;
namespace OblaLin;

using System;
using System.Collections.Generic;
using System.Linq;

public static class LabTable
{
    public static readonly int[] Rates = { 60, 75, 85, 100, 110, 112, 120, 144, 155, 160, 165, 170, 175, 180, 200, 240 };

    public static List<LabRow> Build(MonitorInfo monitor, AdapterInfo adapter, IReadOnlyList<LabTestResult> evidences)
    {
        var l = new List<LabRow>();
        RefreshUnlockAnalysis d = ConnectionLimits.Plan(monitor, adapter, true);
        // Zero means no link limit is known, and in that case later steps skip every unlisted
        // rate.
        long cableMax = d.Link?.MaxClockHz ?? 0;
        int monitorMax = d.MonitorMaxHz;
        int nw = d.Width;
        int nh = d.Height;

        if (nw <= 0 || nh <= 0)
        {
            return l;
        }

        double target = (double)nw / nh;
        var sizes = new List<(int w, int h)> { (nw, nh) };

        foreach ((int w2, int h2) in monitor.Modes.Select(x => (x.Width, x.Height)).Distinct())
        {
            int w = w2, h = h2;
            // Each listed size is oriented like the native size before its aspect ratio is
            // compared, within 3%.
            if ((w > h) != (nw > nh))
            {
                (w, h) = (h, w);
            }

            if (Math.Abs((double)w / h - target) / target <= 0.03 && w <= nw)
            {
                sizes.Add((w, h));
            }
        }

        foreach ((int w, int h, _) in ConnectionLimits.LowerResolutions(monitor, adapter))
        {
            sizes.Add((w, h));
        }

        // Only the six largest distinct sizes by pixel area are kept.
        sizes = sizes.Distinct().OrderByDescending(x => (long)x.w * x.h).Take(6).ToList();
        int current = (int)Math.Round(monitor.Hz);
        // The live size is swapped when the monitor is vertical, so it can match the candidate
        // sizes.
        int activeW = monitor.Vertical ? monitor.Height : monitor.Width;
        int activeH = monitor.Vertical ? monitor.Width : monitor.Height;

        foreach ((int w, int h) in sizes)
        {
            var listed = monitor.ListedModes(w, h).ToHashSet();
            int listedMax = listed.DefaultIfEmpty(0).Max();
            int linkMax = cableMax > 0
                ? TimingFormulas.LowestLockedRefresh(w, h, cableMax, TimingFormulas.CvtRb2, 500)
                : 0;

            // Standard rates go up to 25 Hz past the largest of linkMax, listedMax and 60. For
            // example, listedMax 144 and linkMax 165 allow up to 190, so 180 is the last standard
            // rate, and every listed rate of at least 50 is added.
            var rates = Rates.Where(r => r <= Math.Max(Math.Max(linkMax, listedMax), 60) + 25)
                .Concat(listed.Where(r => r >= 50))
                .Distinct()
                .OrderBy(r => r)
                .ToList();

            var cells = new List<LabCell>();
            foreach (int k in rates)
            {
                int px = (int)Math.Round(TimingFormulas.CvtRb2(w, h, k).PixelClockHz / 1e6);
                ModeStatus status;

                if (w == activeW && h == activeH && k == current)
                {
                    status = ModeStatus.Ativo;
                }
                else if (listed.Contains(k))
                {
                    status = ModeStatus.Disponivel;
                }
                else if (k <= listedMax)
                {
                    continue;
                }
                else if (cableMax > 0 && k > linkMax)
                {
                    status = ModeStatus.AcimaDoCabo;
                }
                else if (cableMax == 0)
                {
                    continue;
                }
                else
                {
                    status = monitorMax > 0 && k > monitorMax ? ModeStatus.AcimaDoMonitor : ModeStatus.Destravavel;
                }

                // Takes the first matching result that is not a measurement, so the order of the
                // list decides which test counts.
                LabTestResult ev = evidences.FirstOrDefault(e => e.MonitorId == monitor.Id && e.Width == w && e.Height == h && e.Hz == k && e.Outcome != TestOutcome.Medicao);
                cells.Add(new LabCell(k, status, px, ev?.Outcome, ev?.At));
            }

            // Reachable is the highest rate among active or listed cells and among unlockable
            // cells whose last outcome is not Aceito, or 0 if there are none.
            int reachable = cells.Where(c => c.Status is ModeStatus.Disponivel or ModeStatus.Ativo ||
                    c.Status == ModeStatus.Destravavel && c.LastTest is not (TestOutcome.Aceito))
                .Select(c => c.Hz)
                .DefaultIfEmpty(0)
                .Max();

            l.Add(new LabRow(w, h, w == nw && h == nh, listedMax, linkMax, reachable, cells));
        }

        return l;
    }
}
