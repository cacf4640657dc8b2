using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace PeldeFen.Connect.Core
{
    // De taal van de lint: Nederlands, Engels of Duits. Wat niet herkend wordt, valt terug op
    // Nederlands.
    public static class Taal
    {
        public const string Default = "nl";

        public const string PresetFileName = "taal.txt";

        public static readonly string[] Supported = { "nl", "en", "de" };

        /// <summary>
        /// volatile lets readers on other threads see the latest value without taking a lock.
        /// </summary>
        private static volatile string _current = Default;

        public static string Current { get { return _current; } }

        public static CultureInfo Culture { get { return CultureFor(_current); } }

        // Maakt van een taalcode of taalnaam een van de ondersteunde codes; null als het geen
        // ondersteunde taal is.
        public static string Normalize(string code)
        {
            // A preset file saved with a byte order mark can start with U+FEFF. Trim does not
            // remove that character, so it is stripped separately.
            var waarde = (code ?? "").Trim().TrimStart('\uFEFF').ToLowerInvariant();
            if (waarde.Length == 0)
                return null;
            switch (waarde)
            {
                case "nederlands":
                case "dutch":
                case "niederländisch":
                    return Default;
                case "english":
                case "engels":
                case "englisch":
                    return "en";
                case "duits":
                case "deutsch":
                case "german":
                    return "de";
            }
            // Regional codes are cut to two letters, so "en-GB" gives "en" and "de_AT" gives "de".
            // "fr-FR" gives "fr", which is then rejected.
            if (waarde.Length > 2 && (waarde[2] == '-' || waarde[2] == '_'))
                waarde = waarde.Substring(0, 2);
            return Supported.Contains(waarde) ? waarde : null;
        }

        // Volgorde: 1. de waarde in het instellingenbestand, 2. het taalbestand in de
        // installatiemap, 3. anders Nederlands.
        public static string Resolve(string setting, string preset)
        {
            // A setting that is not recognised falls through to the preset, not straight to Dutch.
            return Normalize(setting) ?? Normalize(preset) ?? Default;
        }

        // De map waarin het taalbestand gezocht wordt: die van deze assembly.
        public static string PresetFolder
        {
            get
            {
                // This returns null when the assembly's folder cannot be determined.
                try { return Path.GetDirectoryName(typeof(Taal).Assembly.Location); }
                catch (Exception) { return null; } // de assembly heeft niet altijd een bestandslocatie
            }
        }

        // De eerste code uit het taalbestand; null als er geen bestand of geen bruikbare regel is.
        public static string ReadPreset(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder))
                return null;
            try
            {
                var path = Path.Combine(folder, PresetFileName);
                if (!File.Exists(path))
                    return null;
                foreach (var regel in File.ReadAllLines(path, Encoding.UTF8))
                {
                    var code = regel.Trim().TrimStart('\uFEFF');
                    if (code.Length == 0 || code.StartsWith("#", StringComparison.Ordinal))
                        continue;            // lege regels en een `#`-commentaar worden overgeslagen
                    // Only the first usable line counts. An unknown code there gives null even if
                    // later lines are valid.
                    return Normalize(code);  // een onbekende code wordt null
                }
            }
            catch (Exception) { } // onleesbaar bestand: alsof het er niet is
            return null;
        }

        // Stelt de taal in bij het starten en geeft de gekozen waarde terug.
        public static string Initialize(ConnectSettings settings, string presetFolder = null)
        {
            // The preset file is read again on every call.
            var chosen = Resolve(settings?.Language, ReadPreset(presetFolder ?? PresetFolder));
            Set(chosen);
            return chosen;
        }

        // Waar de gekozen waarde vandaan komt, voor de logregel.
        public static string SourceOf(string setting, string preset)
        {
            // The checks must follow the same order as Resolve, so the log names the source that
            // actually won.
            if (Normalize(setting) != null)
                return "setting";
            if (Normalize(preset) != null)
                return PresetFileName;
            return "default";
        }

        // Een regel voor het log: de gekozen taal en waar die vandaan komt.
        public static string Describe(ConnectSettings settings, string presetFolder = null)
        {
            var folder = presetFolder ?? PresetFolder;
            var preset = ReadPreset(folder);
            var setting = settings?.Language;
            return Resolve(setting, preset) + " (" + SourceOf(setting, preset)
                + "; connect.json=" + (Normalize(setting) ?? "-")
                + ", " + PresetFileName + "=" + (preset ?? "-") + " in " + (folder ?? "?") + ")";
        }

        // Stelt de taal opnieuw in; geeft true terug als die daardoor veranderd is.
        public static bool Refresh(ConnectSettings settings, string presetFolder = null)
        {
            var old = _current;
            Initialize(settings, presetFolder);
            // This works because Set changes _current only when the language differs.
            return old != _current;
        }

        // De te bewaren waarde als de gebruiker `selected` kiest; null als er niets anders te
        // bewaren is dan wat al getoond wordt.
        public static string ChoiceToSave(string shown, string selected)
        {
            var gekozen = Normalize(selected);
            if (gekozen == null)
                return null;
            // An unrecognised shown value counts as Dutch, so choosing Nederlands in that case
            // saves nothing.
            return gekozen == (Normalize(shown) ?? Default) ? null : gekozen;
        }

        // Gemeld na elke taalwissel.
        public static event Action Changed;

        public static void Set(string code)
        {
            // An unknown code switches to Dutch; the call is not ignored.
            var gekozen = Normalize(code) ?? Default;
            if (gekozen == _current)
                return;
            _current = gekozen;
            // _current has already changed when handlers run. A handler that throws is logged, and
            // any handlers after it in the list do not run.
            try { Changed?.Invoke(); }
            catch (Exception ex) { ConnectLog.Error("taal wisselen", ex); }
        }

        // De cultuur voor datums en getallen in deze taal.
        public static CultureInfo CultureFor(string code)
        {
            switch (Normalize(code))
            {
                // English uses British formats for dates and numbers.
                case "en": return CultureInfo.GetCultureInfo("en-GB");
                case "de": return CultureInfo.GetCultureInfo("de-DE");
                default: return CultureInfo.GetCultureInfo("nl-NL");
            }
        }

        // De naam van de taal in die taal zelf, voor de keuzelijst.
        public static string NativeName(string code)
        {
            switch (Normalize(code))
            {
                case "en": return "English";
                case "de": return "Deutsch";
                default: return "Nederlands";
            }
        }
    }
}
