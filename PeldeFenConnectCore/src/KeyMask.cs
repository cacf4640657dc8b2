using System;

namespace PeldeFen.Connect.Core
{
    // Kort, gemaskeerd overzicht van een API-sleutel: alleen het begin, de sleutel zelf nooit.
    public static class KeyMask
    {
        public static string Mask(string key)
        {
            if (string.IsNullOrEmpty(key)) return "";
            key = key.Trim();
            // Keys of up to 8 characters show at most 4, and longer keys show 8. For example,
            // "abcdefghij" becomes "abcdefgh…".
            return (key.Length <= 8 ? key.Substring(0, Math.Min(4, key.Length)) : key.Substring(0, 8)) + "…";
        }
    }
}
