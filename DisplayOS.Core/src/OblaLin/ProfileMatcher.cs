/*
 * Pairs saved window entries with open windows. Every pair is scored, and then the best-scoring
 * pairs are taken greedily so each side is used at most once.
 */
namespace OblaLin;

using System;
using System.Collections.Generic;
using System.Linq;

public static class ProfileMatcher
{
    public static int Score(WindowItem reg, OpenWindow open)
    {
        if (!string.Equals(reg.Process, open.Process, StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        // A matching process (case-insensitive) gives 10, an exact class name adds 5, and the
        // title adds 40 if exact or else 30 times the token overlap, truncated. An overlap of 0.5
        // adds 15.
        int score = 10;
        if (!string.IsNullOrEmpty(reg.ClassName) && reg.ClassName == open.ClassName) score += 5;
        if (!string.IsNullOrEmpty(reg.Title) && !string.IsNullOrEmpty(open.Title))
        {
            score += reg.Title == open.Title ? 40 : (int)(30 * TitleOverlap(reg.Title, open.Title));
        }

        return score;
    }

    public static double TitleOverlap(string? a, string? b)
    {
        var ta = Tokenize(a);
        var tb = Tokenize(b);
        // Overlap is shared tokens over the larger set, so "Inbox - Mail" and "Mail - Drafts"
        // share 1 of 2 tokens, giving 0.5.
        return ta.Count == 0 || tb.Count == 0 ? 0 : (double)ta.Intersect(tb).Count() / Math.Max(ta.Count, tb.Count);
    }

    public static List<(WindowItem Reg, OpenWindow Open)> Match(IReadOnlyList<WindowItem> saved, IReadOnlyList<OpenWindow> open)
    {
        var scored = new List<(int score, int ri, int oi)>();
        for (int ri = 0; ri < saved.Count; ri++)
        {
            for (int oi = 0; oi < open.Count; oi++)
            {
                int score = Score(saved[ri], open[oi]);
                if (score > 0) scored.Add((score, ri, oi));
            }
        }

        var usedR = new HashSet<int>();
        var usedO = new HashSet<int>();
        var result = new List<(WindowItem, OpenWindow)>();
        // Ties go to the earlier saved entry, and then to the earlier open window, because the
        // sort is stable.
        foreach ((_, int ri, int oi) in scored.OrderByDescending(a => a.score).ThenBy(a => a.ri))
        {
            if (usedR.Contains(ri) || usedO.Contains(oi)) continue;
            usedR.Add(ri);
            usedO.Add(oi);
            result.Add((saved[ri], open[oi]));
        }

        return result;
    }

    /// <summary>
    /// Lowercases the text, splits it on the listed separators and drops one-character tokens.
    /// </summary>
    internal static HashSet<string> Tokenize(string? text) => text.ToLowerInvariant().Split(new[] { ' ', '-', '—', '|', '·', ':', '(', ')' }, StringSplitOptions.RemoveEmptyEntries).Where(a => a.Length > 1).ToHashSet();
}
