using System;

namespace PeldeFen.Connect.Core
{
    // Het adres van het PeldeFen-platform zoals de instellingen het bewaren.
    public static class ServerAddress
    {
        /// <summary>
        /// The platform's former host; settings that still name it are moved to the current address.
        /// </summary>
        public const string RetiredHost = "platform.peldefen.example";

        // Zonder schema wordt het https; http en https blijven zoals ze zijn, zonder slash aan het eind.
        public static string Normalize(string address)
        {
            var text = (address ?? "").Trim();
            if (text.Length == 0)
                throw new PeldeFenException(Tx.T("server.empty"));
            var uri = Parse(text);
            if (uri == null)
                throw new PeldeFenException(Tx.F("server.invalid", text));
            return uri.GetLeftPart(UriPartial.Path).TrimEnd('/');
        }

        // De host in kleine letters; null als het adres niet te lezen is.
        public static string HostOf(string address)
        {
            return Parse((address ?? "").Trim())?.Host.ToLowerInvariant();
        }

        public static bool IsRetiredHost(string host)
        {
            return string.Equals((host ?? "").Trim(), RetiredHost, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Null for blank text, for schemes other than http and https, and for an address without a host.
        /// </summary>
        private static Uri Parse(string text)
        {
            if (text.Length == 0) return null;
            if (text.IndexOf("://", StringComparison.Ordinal) < 0) text = "https://" + text;
            return Uri.TryCreate(text, UriKind.Absolute, out var uri)
                   && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                   && uri.Host.Length > 0 ? uri : null;
        }
    }
}
