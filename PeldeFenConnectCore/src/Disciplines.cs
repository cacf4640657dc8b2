using System;
using System.Linq;

namespace PeldeFen.Connect.Core
{
    // De disciplines van het platform: de waarden zijn Nederlands, de namen volgen de gekozen taal.
    public static class Disciplines
    {
        public static readonly string[] Canonical =
            { "architectuur", "constructie", "installaties", "elektra", "infra", "landschap" };

        // De naam in de huidige taal; onbekende tekst blijft zoals hij is, leeg geeft null.
        public static string Display(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            var known = Canonical.FirstOrDefault(c => string.Equals(c, value.Trim(), StringComparison.OrdinalIgnoreCase));
            return known == null ? value : Tx.T("discipline." + known);
        }

        /// <summary>
        /// The value whose name in nl, en or de matches without regard to case; else the trimmed text,
        /// and null for blank text.
        /// </summary>
        public static string ToCanonical(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            var t = text.Trim();
            return Canonical.FirstOrDefault(c => string.Equals(c, t, StringComparison.OrdinalIgnoreCase)
                       || Taal.Supported.Any(l => string.Equals(Tx.Get(l, "discipline." + c), t, StringComparison.OrdinalIgnoreCase)))
                   ?? t;
        }
    }
}
