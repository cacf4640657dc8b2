using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace PeldeFen.Connect.Core
{
    /// <summary>How far Revit's export is, read from its status bar.</summary>
    public sealed class ExportStatus
    {
        public int Done { get; set; }
        public int Total { get; set; }
        /// <summary>0 to 100.</summary>
        public int Percent => (int)Math.Max(0, Math.Min(100, 100L * Done / Total));
    }

    // Hoe lang de export duurt: wat Revit ervan laat zien, wat de vorige keer leerde en hoe dat in tekst staat.
    public static class ExportEstimate
    {
        // Een getal met of zonder duizendtallen (1.234, 1,234, 1 234), dan "van", "of", "von" of "/", dan nog een.
        private static readonly Regex Counts = new Regex(
            @"(\d{1,3}(?:[.,\u00A0\u202F ]\d{3})+|\d+)\s*(?:of|van|von|/)\s*(\d{1,3}(?:[.,\u00A0\u202F ]\d{3})+|\d+)",
            RegexOptions.IgnoreCase);

        public static string HangNotice => Tx.T("estimate.hang");

        // De tellingen uit de statusbalk; null zonder tellingen of bij een totaal van 0.
        public static ExportStatus ParseStatus(string text)
        {
            var m = Counts.Match(text ?? "");
            if (!m.Success || !int.TryParse(Digits(m.Groups[1].Value), out var done)
                || !int.TryParse(Digits(m.Groups[2].Value), out var total) || total == 0)
                return null;
            return new ExportStatus { Done = done, Total = total };
        }

        private static string Digits(string s) => Regex.Replace(s, @"\D", "");

        /// <summary>"m:ss", and "h:mm:ss" from an hour on.</summary>
        public static string Clock(TimeSpan elapsed)
        {
            if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
            return elapsed.TotalHours >= 1
                ? ((int)elapsed.TotalHours).ToString(CultureInfo.InvariantCulture) + elapsed.ToString(@"\:mm\:ss", CultureInfo.InvariantCulture)
                : elapsed.ToString(@"m\:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>A short duration: "45 s", "3 min 20 s", "1 h 5 min".</summary>
        public static string Duration(TimeSpan span)
        {
            var s = (long)Math.Max(0, Math.Round(span.TotalSeconds));
            if (s < 60) return s + " s";
            if (s < 3600) return s / 60 + " min" + (s % 60 > 0 ? " " + s % 60 + " s" : "");
            return s / 3600 + " h" + (s % 3600 / 60 > 0 ? " " + s % 3600 / 60 + " min" : "");
        }

        // De verwachte duur bij dit aantal elementen; null als iets onbekend is.
        public static TimeSpan? Expected(int elements, double? secondsPer1000)
        {
            if (elements <= 0 || !(secondsPer1000 > 0)) return null;
            return TimeSpan.FromSeconds(elements / 1000d * secondsPer1000.Value);
        }

        /// <summary>
        /// The first measurement counts as it is; later ones are averaged with the earlier rate.
        /// </summary>
        public static double? Learn(double? secondsPer1000, int elements, double seconds)
        {
            if (elements <= 0) return secondsPer1000;
            var measured = seconds * 1000d / elements;
            return secondsPer1000 is double earlier ? (earlier + measured) / 2 : measured;
        }

        public static int Percent(TimeSpan elapsed, TimeSpan expected)
        {
            if (expected <= TimeSpan.Zero) return 99;
            return (int)Math.Max(0, Math.Min(99, 100 * elapsed.TotalSeconds / expected.TotalSeconds));
        }

        public static string Remaining(TimeSpan elapsed, TimeSpan expected)
        {
            return elapsed >= expected ? Tx.T("estimate.longer") : Tx.F("estimate.remaining", Duration(expected - elapsed));
        }

        // "De vorige export duurde …"; null als dat niet bekend is.
        public static string PreviousText(double? seconds)
        {
            return seconds > 0 ? Tx.F("estimate.previous", Duration(TimeSpan.FromSeconds(seconds.Value))) : null;
        }
    }
}
