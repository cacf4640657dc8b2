using System;
using System.IO;
using System.Text;

namespace PeldeFen.Connect.Core
{
    // Bewaart de instellingen als bestand in het persoonlijke profiel, buiten de modelbestanden om.
    public static class SettingsStore
    {
        public static string DefaultPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PeldeFen", "connect.json"); }
        }

        public static ConnectSettings Load(string path = null)
        {
            path = path ?? DefaultPath;
            try
            {
                if (File.Exists(path))
                {
                    // A null result from deserializing is replaced by defaults.
                    var settings = Json.Deserialize<ConnectSettings>(File.ReadAllText(path, Encoding.UTF8)) ?? new ConnectSettings();
                    // This runs before the migration so that a host filled in from an old Server
                    // is also migrated.
                    if (settings.HasApiKey && string.IsNullOrEmpty(settings.ApiKeyHost))
                        settings.ApiKeyHost = ServerAddress.HostOf(settings.Server);
                    // Een verouderd adres wordt omgezet en meteen bewaard.
                    if (MigrateRetiredAddress(settings))
                    {
                        try { Save(settings, path); }
                        catch (Exception) { } // opslaan mag mislukken: de omgezette instelling blijft in gebruik
                    }
                    return settings;
                }
            }
            catch (Exception) { } // gebroken bestand: opnieuw instellen is de uitweg
            // A missing file, or any error while reading or migrating, gives default settings.
            return new ConnectSettings();
        }

        // Zet het verouderde adres en de daarmee bewaarde sleutel om naar het huidige adres.
        // Geeft `true` terug als er iets gewijzigd is, zodat Load het terugschrijft.
        public static bool MigrateRetiredAddress(ConnectSettings s)
        {
            if (s == null) return false;
            bool changed = false;
            if (ServerAddress.IsRetiredHost(ServerAddress.HostOf(s.Server)))
            {
                s.Server = "https://app.peldefen.example";
                changed = true;
            }
            if (s.HasApiKey && ServerAddress.IsRetiredHost(s.ApiKeyHost))
            {
                s.ApiKeyHost = ServerAddress.HostOf("https://app.peldefen.example");
                changed = true;
            }
            return changed;
        }

        public static void Save(ConnectSettings settings, string path = null)
        {
            path = path ?? DefaultPath;
            // This creates the folder on the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var tmp = path + ".tmp";
            // UTF8Encoding(false) writes no byte order mark.
            File.WriteAllText(tmp, Json.Serialize(settings), new UTF8Encoding(false));
            if (File.Exists(path))
            {
                // Eerst een vervanging in één stap, zodat een onderbreking geen half bestand achterlaat.
                try { File.Replace(tmp, path, null); return; }
                // Lukt vervangen niet, dan verwijderen en verplaatsen.
                catch (Exception e) when (e is IOException
                                          || e is UnauthorizedAccessException
                                          || e is PlatformNotSupportedException) { }
                // This fallback takes two steps. Between Delete and Move there is no file at the
                // path, and Load would return defaults.
                File.Delete(path);
            }
            // File.Move throws if the target exists, which is why the existing file is deleted
            // first.
            File.Move(tmp, path);
        }
    }
}
