/*
 * Parses typed megahertz text into hertz only if it falls inside an allowed band and outside the
 * excluded segments, and formats hertz back as megahertz with three decimals and a Russian decimal
 * comma.
 */
using System.Globalization;

namespace GarbeVan;

/// <summary>Допустимые диапазоны частот модема MMDVM.</summary>
public static class Freq
{
    private static readonly (long from, long to)[] Bands = [(144_000_000, 148_000_000), (420_000_000, 475_000_000)];
    private static readonly (long from, long to)[] Banned = [(145_800_000, 146_000_000), (435_000_000, 438_000_000)];
    public const string RangesText = "Можно от 144 до 148 МГц и от 420 до 475 МГц, кроме спутниковых участков 145,8-146 и 435-438 МГц, на них модем MMDVM не работает.";

    public static long? Parse(string text)
    {
        // The comma becomes a dot, so "433,5" parses under the invariant culture as 433.5.
        var t = text.Trim().Replace(" ", "").Replace(',', '.');
        if (t.EndsWith("мгц", StringComparison.OrdinalIgnoreCase)) t = t[..^3];
        if (!decimal.TryParse(t, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var mhz)) return null;
        var hz = (long)Math.Round(mhz * 1_000_000m);
        // Band upper edges are exclusive, so "148" (148000000 Hz) is rejected.
        if (!Bands.Any(b => hz >= b.from && hz < b.to)) return null;
        // Excluded edges are inclusive, so both "145,8" and "146" return null.
        if (Banned.Any(b => hz >= b.from && hz <= b.to)) return null;
        return hz;
    }

    public static string Format(long hz) => (hz / 1_000_000m).ToString("0.000", CultureInfo.GetCultureInfo("ru-RU"));
}
