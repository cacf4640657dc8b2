using System;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace PeldeFen.Connect.Core
{
    // Een fout met een tekst die zo aan de gebruiker getoond kan worden.
    public class PeldeFenException : Exception
    {
        public PeldeFenException(string message, Exception inner = null) : base(message, inner) { }
    }

    // Het platform antwoordde met een foutstatus.
    public sealed class PeldeFenApiException : PeldeFenException
    {
        public PeldeFenApiException(int status, string detail) : base(Text(status, detail))
        {
            StatusCode = status;
            Detail = detail;
        }

        public int StatusCode { get; }

        public string Detail { get; }

        /// <summary>
        /// A time-out, too many requests or a server error: trying again later may work.
        /// </summary>
        public bool IsTransient => StatusCode == 408 || StatusCode == 429 || StatusCode >= 500;

        /// <summary>
        /// The byte count the platform holds, read from the detail of a refused chunk (409), such as
        /// "offset 0 klopt niet; ontvangen: 1048576"; null when the detail carries none.
        /// </summary>
        public long? Received
        {
            get
            {
                var m = Regex.Match(Detail ?? "", @"(?:received|ontvangen)\D*(\d+)", RegexOptions.IgnoreCase);
                return StatusCode == 409 && m.Success && long.TryParse(m.Groups[1].Value, out var n) ? n : null;
            }
        }

        // Een eigen tekst per soort status, met wat het platform erbij zei.
        private static string Text(int status, string detail)
        {
            string text;
            if (status == 401) text = Tx.T("api.unauthorized");
            else if (status == 403) text = Tx.T("api.forbidden");
            else if (status == 404) text = Tx.T("api.notFound");
            else if (status == 413)
                text = Uploader.ServerLimitMb(detail) is long mb ? Tx.F("api.tooLargeLimit", mb) : Tx.T("api.tooLarge");
            else if (status == 408 || status == 429 || status >= 500) text = Tx.F("api.unavailable", status);
            else text = Tx.F("api.failed", status);
            return string.IsNullOrWhiteSpace(detail) ? text : text + " " + Tx.F("api.detail", detail.Trim());
        }
    }

    // Het platform was niet te bereiken, of antwoordde niet op tijd.
    public sealed class PeldeFenConnectionException : PeldeFenException
    {
        public PeldeFenConnectionException(Exception inner, string message = null)
            : base(message ?? Tx.T("client.noConnection"), inner) { }
    }

    // De proxy van het netwerk liet de verbinding niet door zonder aanmelding.
    public sealed class PeldeFenProxyException : PeldeFenException
    {
        public PeldeFenProxyException(string host, Exception inner = null)
            : base(Tx.F("client.proxy", host ?? "PeldeFen"), inner) { }

        /// <summary>
        /// True for a 407 from the proxy, whether it comes as a status or only in the message of a
        /// failed tunnel.
        /// </summary>
        public static bool IsProxyAuthFailure(HttpRequestException e)
        {
            return e != null && (e.StatusCode == HttpStatusCode.ProxyAuthenticationRequired
                || (e.Message ?? "").IndexOf("407", StringComparison.Ordinal) >= 0);
        }
    }

    // De upload viel steeds weg; de toestand zegt hoe ver het platform is, zodat hervatten daar verder gaat.
    public sealed class UploadInterruptedException : PeldeFenException
    {
        public UploadInterruptedException(UploadState state, Exception inner)
            : base(Tx.T("upload.interrupted"), inner)
        {
            State = state;
        }

        public UploadState State { get; }
    }
}
