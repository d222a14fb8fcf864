/*
 * Turns a one-based page selection such as "1-3,5" into zero-based indices, clamped to the
 * document's pages. A blank selection selects every page.
 */
using System.Globalization;

namespace RalmeRex.Core.Printing;

/// <summary>"1-3,5" → zero-based indices.</summary>
public static class PageRange
{
    public static IReadOnlyList<int> Resolve(string? ranges, int pageCount)
    {
        if (string.IsNullOrWhiteSpace(ranges))
            return Enumerable.Range(0, pageCount).ToList();

        var indices = new List<int>();
        foreach (var part in ranges.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var dash = part.IndexOf('-', StringComparison.Ordinal);
            int from, to;
            if (dash < 0)
                from = to = int.Parse(part, CultureInfo.InvariantCulture);
            else
            {
                var a = part[..dash].Trim();
                var b = part[(dash + 1)..].Trim();
                // An open end takes the first or last page: "-2" means pages 1-2, and "4-" runs to
                // pageCount.
                from = a.Length == 0 ? 1 : int.Parse(a, CultureInfo.InvariantCulture);
                to = b.Length == 0 ? pageCount : int.Parse(b, CultureInfo.InvariantCulture);
            }

            // Pages outside the document are dropped rather than rejected: with pageCount 4, "3-9"
            // gives indices 2 and 3. Overlapping parts repeat indices, in the order they were
            // requested.
            for (var p = Math.Max(1, from); p <= Math.Min(pageCount, to); p++)
                indices.Add(p - 1);
        }

        return indices;
    }
}
