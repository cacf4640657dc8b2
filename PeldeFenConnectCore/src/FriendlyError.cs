using System;
using System.Collections.Generic;

namespace PeldeFen.Connect.Core
{
    // Fouten zoals de gebruiker ze te zien krijgt, en de technische keten voor het detailvak.
    public static class FriendlyError
    {
        public static string Message(Exception exception)
        {
            if (exception is PeldeFenException)
                return exception.Message;
            return Tx.F("error.unexpected", exception?.Message ?? "");
        }

        /// <summary>
        /// Each exception of the chain on its own line: type, HTTP status and message.
        /// </summary>
        public static string Details(Exception exception)
        {
            var lines = new List<string>();
            for (var e = exception; e != null; e = e.InnerException)
                lines.Add(e.GetType().Name + (e is PeldeFenApiException api ? " (HTTP " + api.StatusCode + ")" : "") + ": " + e.Message);
            return string.Join(Environment.NewLine, lines);
        }
    }
}
