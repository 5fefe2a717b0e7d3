/*
 * Converts cedi text to whole pesewas (hundredths) and back, so amounts are stored as long
 * integers.
 */
using System.Globalization;

namespace GaldeRio.Services;

public static class Money
{
    /// <summary>
    /// Strips "GHS" or "GH₵" in any case, then tries the current culture and then the invariant
    /// one, first without group separators and then with them, so "12.50" is twelve cedis fifty
    /// even where the dot groups thousands. Empty, unparseable, negative and too large input fail.
    /// Example: "GHS 12.345" is 1234.5 hundredths, which rounds away from zero to 1235.
    /// </summary>
    public static bool TryParsePesewas(string? input, out long pesewas)
    {
        pesewas = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        var clean = input.Trim().Replace("GHS", "", StringComparison.OrdinalIgnoreCase)
                                 .Replace("GH₵", "", StringComparison.OrdinalIgnoreCase)
                                 .Trim();
        var noGroups = NumberStyles.Number & ~NumberStyles.AllowThousands;
        if (!decimal.TryParse(clean, noGroups, CultureInfo.CurrentCulture, out var value) &&
            !decimal.TryParse(clean, noGroups, CultureInfo.InvariantCulture, out value) &&
            !decimal.TryParse(clean, NumberStyles.Number, CultureInfo.CurrentCulture, out value) &&
            !decimal.TryParse(clean, NumberStyles.Number, CultureInfo.InvariantCulture, out value))
            return false;
        if (value < 0 || value > long.MaxValue / 100m) return false;
        pesewas = decimal.ToInt64(decimal.Round(value * 100m, 0, MidpointRounding.AwayFromZero));
        return true;
    }

    public static string Format(long pesewas) => $"GHS {pesewas / 100m:0.00}";
    public static decimal ToDecimal(long pesewas) => pesewas / 100m;
}
