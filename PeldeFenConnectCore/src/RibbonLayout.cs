using System;

namespace PeldeFen.Connect.Core
{
    // De vaste namen van de lint: panel, tabblad en knoppen.
    public static class RibbonLayout
    {
        public const string PanelName = "PeldeFen Connect";

        // Het oude eigen tabblad.
        public const string RetiredTabName = "PeldeFen";

        public const string PublishButton = "PeldeFenPublish";
        public const string SettingsButton = "PeldeFenSettings";

        // De handleiding, in de gekozen taal.
        public static string HelpUrl(string lang)
        {
            // Normalize accepts language names and regional codes such as "en-US". Null, or
            // anything it does not recognise, gets the Dutch page.
            switch (Taal.Normalize(lang))
            {
                case "en": return "https://peldefen.example/en/downloads.html#handleiding";
                case "de": return "https://peldefen.example/de/downloads.html#handleiding";
                default: return "https://peldefen.example/downloads.html#handleiding";
            }
        }
    }
}
