using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace PeldeFen.Connect.Core
{
    // Het logboek van de plugin: wat er gebeurde, met tijd, per onderdeel. Schrijven mag nooit iets stoppen.
    public static class ConnectLog
    {
        private static readonly object Gate = new object();

        // Het programma waarin de plugin draait, bijvoorbeeld "Revit 2026".
        public static string Host { get; set; }

        public static string DefaultPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PeldeFen", "connect.log"); }
        }

        public static void Info(string area, string text)
        {
            Write("INFO", area, text);
        }

        public static void Error(string area, Exception exception, string text = null)
        {
            Write("FOUT", area, (string.IsNullOrWhiteSpace(text) ? "" : text + " ") + exception);
        }

        private static void Write(string level, string area, string text)
        {
            try
            {
                var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                    + " " + level + (Host != null ? " [" + Host + "]" : "") + " " + area + ": " + text + Environment.NewLine;
                var path = DefaultPath;
                // Eén schrijver tegelijk, zodat regels van verschillende draden niet door elkaar lopen.
                lock (Gate)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.AppendAllText(path, line, new UTF8Encoding(false));
                }
            }
            catch (Exception) { } // zonder logboek werkt de plugin gewoon door
        }
    }
}
