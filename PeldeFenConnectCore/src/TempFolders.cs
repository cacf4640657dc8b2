using System;
using System.IO;

namespace PeldeFen.Connect.Core
{
    // Tijdelijke mappen voor de export, onder een eigen PeldeFen-map in de tijdelijke map van de gebruiker.
    public static class TempFolders
    {
        private static string Root => Path.Combine(Path.GetTempPath(), "PeldeFen");

        public static TempFolder Create()
        {
            var path = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return new TempFolder(path);
        }

        /// <summary>
        /// Removes what earlier runs left; a folder whose files are still in use stays.
        /// </summary>
        public static void CleanupAll()
        {
            try
            {
                if (!Directory.Exists(Root)) return;
                foreach (var dir in Directory.GetDirectories(Root))
                {
                    try { Directory.Delete(dir, true); }
                    catch (Exception) { } // in gebruik: de volgende keer
                }
            }
            catch (Exception ex) { ConnectLog.Error("tijdelijke mappen", ex); }
        }
    }

    public sealed class TempFolder : IDisposable
    {
        internal TempFolder(string path) { Path = path; }

        public string Path { get; }

        public void Dispose()
        {
            try { if (Directory.Exists(Path)) Directory.Delete(Path, true); }
            catch (Exception ex) { ConnectLog.Error("tijdelijke map", ex, Path); }
        }
    }
}
