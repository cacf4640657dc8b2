/*
 * Looks up UI texts by key for a language. Each supported language has one table, read lazily from
 * an embedded .resx resource the first time it is used. A key missing in the requested language
 * falls back to the default language and then to the key itself, so lookups never throw for an
 * unknown key. T and F use the current language; Format formats with that language's culture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace PeldeFen.Connect.Core
{
    public static class Tx
    {
        /// <summary>
        /// One Lazy per supported language, so each resource is parsed at most once and only when
        /// first needed.
        /// </summary>
        static readonly Dictionary<string, Lazy<Dictionary<string, string>>> Tables =
            Taal.Supported.ToDictionary(l => l, l => new Lazy<Dictionary<string, string>>(() => Load(l)));

        public static string T(string key) => Get(Taal.Current, key);

        public static string F(string key, params object[] args) => Format(Taal.Current, key, args);

        /// <summary>
        /// A null args array is replaced by an empty one, so a text without placeholders formats to
        /// itself.
        /// </summary>
        public static string Format(string lang, string key, params object[] args) =>
            string.Format(Taal.CultureFor(lang), Get(lang, key), args ?? new object[0]);

        /// <summary>
        /// For example, a key missing in the requested table but present in the default one returns
        /// the default text; a key missing everywhere is returned unchanged.
        /// </summary>
        public static string Get(string lang, string key)
        {
            // A null key gives an empty string.
            if (key == null) return "";
            var l = Taal.Normalize(lang) ?? Taal.Default;
            if (Table(l).TryGetValue(key, out var v)) return v;
            if (l != Taal.Default && Table(Taal.Default).TryGetValue(key, out v)) return v;
            return key;
        }

        public static IReadOnlyDictionary<string, string> Table(string lang) => Tables[Taal.Normalize(lang) ?? Taal.Default].Value;

        public static string ResourceName(string lang) => "PeldeFen.Connect.Core.Lang.Teksten." + lang + ".resx";

        static Dictionary<string, string> Load(string lang)
        {
            // A missing resource gives an empty table, so every lookup for that language falls
            // back.
            using (var s = typeof(Tx).Assembly.GetManifestResourceStream(ResourceName(lang)))
                return s == null ? new Dictionary<string, string>() : Parse(XDocument.Load(s));
        }

        // ResXResourceWriter na .resx: <data name=".." xml:space="preserve"><value>..</value></data>
        public static Dictionary<string, string> Parse(XDocument doc)
        {
            // Ordinal comparison makes keys case-sensitive.
            var d = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var e in doc.Root?.Elements("data") ?? Enumerable.Empty<XElement>())
            {
                var n = (string)e.Attribute("name");
                // Entries with a type attribute hold non-string resources and are skipped, as are
                // entries without a name.
                if (string.IsNullOrEmpty(n) || e.Attribute("type") != null) continue;
                // For a repeated name, the last entry wins; a missing value element becomes an
                // empty string.
                d[n] = (string)e.Element("value") ?? "";
            }
            return d;
        }
    }
}
