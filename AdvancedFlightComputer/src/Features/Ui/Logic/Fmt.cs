using System;
using System.Globalization;
using System.Linq;

namespace AdvancedFlightComputer.Features.Ui.Logic;

// The one home for formatting the panel puts onto a number: the units, the rounding and
// the shape of a time. Several windows show the same quantity, and a value that printed
// one digit in one place and two in another read as a different number, so this happens
// once rather than by convention. Culture-invariant so a comma-decimal locale no longer
// prints "12,3 m" where "12.3 m" is meant.
//
// Below the seconds-only limit of two minutes a time is shown in seconds alone; longer
// spans switch to minutes and seconds, then hours and minutes, then days and hours.
internal static class Fmt
{
    public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private const double SecondsOnlyLimit = 120.0;
    private const double DistanceKmFrom = 10000.0;

    public static string Time(double seconds)
    {
        if (!double.IsFinite(seconds))
        {
            return "N/A";
        }

        var sign = seconds < 0 ? "-" : "";
        var s = Math.Abs(seconds);
        if (s < SecondsOnlyLimit)
        {
            return $"{sign}{s.ToString("F0", Inv)} s";
        }

        var total = (long)s;
        if (total < 3600)
        {
            return $"{sign}{(total / 60).ToString(Inv)}m {(total % 60).ToString("00", Inv)}s";
        }

        if (total < 86400)
        {
            return $"{sign}{(total / 3600).ToString(Inv)}h {(total % 3600 / 60).ToString("00", Inv)}m";
        }

        var days = total / 86400;
        var hours = total % 86400 / 3600;
        return $"{sign}{days.ToString(Inv)}d" + (hours > 0 ? $" {hours.ToString(Inv)}h" : "");
    }

    // Below the seconds-only limit seconds take one decimal. Used where one second is
    // the whole budget being judged.
    public static string TimeFine(double seconds)
    {
        return !double.IsFinite(seconds) || Math.Abs(seconds) >= SecondsOnlyLimit ? Time(seconds) : $"{seconds.ToString("F1", Inv)} s";
    }

    // Drops the seconds between a minute and an hour, rounded to the whole minute; outside
    // that span the full clock is shown.
    public static string TimeShort(double seconds)
    {
        var minutes = Math.Round(Math.Abs(seconds) / 60.0);
        return Math.Abs(seconds) >= 60.0 && minutes < 60.0
            ? $"{(seconds < 0 ? "-" : "")}{((long)minutes).ToString(Inv)}m"
            : Time(seconds);
    }

    public static string Dv(double ms) => $"{ms.ToString("F1", Inv)} m/s";
    public static string DvWhole(double ms) => $"{ms.ToString("F0", Inv)} m/s";
    public static string Speed(double ms) => $"{ms.ToString("F1", Inv)} m/s";
    public static string Distance(double meters) => !(Math.Abs(meters) < DistanceKmFrom) ? $"{(meters / 1000.0).ToString("F1", Inv)} km" : $"{meters.ToString("F0", Inv)} m";
    public static string Height(double meters) => Math.Abs(meters) < 100 ? Meters(meters) : Distance(meters);
    public static string Meters(double meters) => $"{meters.ToString("F1", Inv)} m";
    public static string Km(double km) => $"{km.ToString("F0", Inv)} km";
    public static string KmFine(double km) => $"{km.ToString("F1", Inv)} km";
    public static string Orbit(double peKm, double apKm) => $"{peKm.ToString("F0", Inv)} x {apKm.ToString("F0", Inv)} km";
    public static string Deg(double degrees) => $"{degrees.ToString("F1", Inv)} deg";
    public static string LatLon(double latDeg, double lonDeg) => $"lat {latDeg.ToString("F3", Inv)}, lon {lonDeg.ToString("F3", Inv)}";
    public static string Percent(double fraction) => $"{(fraction * 100.0).ToString("F0", Inv)} %";
    public static string Tons(double kg) => $"{(kg / 1000.0).ToString("F1", Inv)} t";
    public static string Kg(double kg) => $"{kg.ToString("F0", Inv)} kg";
    public static string Mass(double kg) => !(Math.Abs(kg) < 1000) ? Tons(kg) : Kg(kg);

    // Settings texts carry their own unit (s, m, h, d), attached or as the next word; a
    // bare number is seconds.
    public static bool TryParseTime(string text, out double seconds)
    {
        seconds = 0;
        var parts = (text ?? "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            return false;
        }

        var any = false;
        for (var i = 0; i < parts.Length; i++)
        {
            var part = parts[i];
            var digits = part.Length;
            while (digits > 0 && char.IsLetter(part[digits - 1]))
            {
                digits--;
            }

            var unit = part[digits..];
            if (unit.Length == 0 && i + 1 < parts.Length && parts[i + 1].All(char.IsLetter))
            {
                unit = parts[++i];
            }

            if (!double.TryParse(part.AsSpan(0, digits), NumberStyles.Float, Inv, out var n) || n < 0 || !double.IsFinite(n))
            {
                return false;
            }

            var scale = unit.ToLowerInvariant() switch
            {
                "" or "s" => 1.0,
                "m" => 60.0,
                "h" => 3600.0,
                "d" => 86400.0,
                _ => double.NaN,
            };
            if (double.IsNaN(scale))
            {
                return false;
            }

            seconds += n * scale;
            any = true;
        }

        return any;
    }

    // A value with its digits fixed, for the charts whose axes were written by hand, so
    // the label column keeps its width. Rounded to what is shown first, so a value that
    // prints as zero has no sign and never shows as "-0.00".
    public static string Fixed(double value, int digits)
    {
        var r = Math.Round(value, digits);
        return (r == 0 ? 0 : r).ToString($"F{digits.ToString(Inv)}", Inv);
    }

    public static string Kpa(double pascal) => $"{(pascal / 1000.0).ToString("F1", Inv)} kPa";
    public static string Mn(double newton) => $"{(newton / 1e6).ToString("F2", Inv)} MN";

    // A unitless number in the panel's two-decimal form, where a fixed digit count is
    // the whole format: T/W, Isp.
    public static string Ratio(double value) => value.ToString("F2", Inv);

    // Capitalises the first letter of a text that starts lower case; any other text is
    // returned as it is.
    public static string Sentence(string text) =>
        string.IsNullOrEmpty(text) || !char.IsLower(text[0]) ? text : $"{char.ToUpperInvariant(text[0])}{text[1..]}";
}
