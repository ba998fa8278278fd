/*
 * Plain data for one monitor's diagnosis: its resolution and current rate, a verdict with
 * headline, rate ceilings, causes and fixes; strings and lists start empty rather than null.
 */
using System.Collections.Generic;
using DisplayOS.Core;

namespace OblaLin;

public sealed record Ceiling(
    string Label, int Hz, string Detail, Certainty Certeza, bool Limiting);

public sealed class Diagnosis
{
    public string MonitorId { get; set; } = "";
    public string Monitor { get; set; } = "";
    public int Width { get; set; }
    public int Height { get; set; }
    public double CurrentHz { get; set; }

    public Limiter Verdict { get; set; }
    public string Headline { get; set; } = "";
    public List<Ceiling> Ceilings { get; set; } = new();

    public List<Cause> Causes { get; set; } = new();

    public List<Fix> OtherFixes { get; set; } = new();

    /// <summary>
    /// Null until a best fix is assigned.
    /// </summary>
    public Fix? BestFix { get; set; }
}
