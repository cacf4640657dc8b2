/*
 * Checks that SetApiKey stores the key in the file only in protected form, together with its host,
 * and that reading it back is tied to that host. Flipping one bit of the protected bytes must make
 * the key unreadable, reported with the keyUnreadable text.
 */
using System;
using System.IO;
using Xunit;

namespace PeldeFen.Connect.Core.Tests
{
    public class StoredKeyTests
    {
        [Fact]
        public void KeyIsStoredProtectedForItsServerAndReadBack()
        {
            var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "connect.json");
            var settings = new ConnectSettings { Server = "http://127.0.0.1:5080" };
            // The key is trimmed and bound to the host of the given server.
            settings.SetApiKey(" viq_geheim ", settings.Server);
            SettingsStore.Save(settings, path);
            Assert.DoesNotContain("viq_geheim", File.ReadAllText(path));

            var loaded = SettingsStore.Load(path);
            Assert.Equal("127.0.0.1", loaded.ApiKeyHost);
            Assert.Equal("viq_geheim", loaded.GetApiKeyFor("http://127.0.0.1:5080/"));

            var other = Assert.Throws<PeldeFenException>(() => loaded.GetApiKeyFor("https://app.peldefen.example"));
            Assert.Equal(Tx.F("settings.keyOtherHost", "127.0.0.1", "app.peldefen.example"), other.Message);

            // Changing the last byte must make reading fail instead of returning other text.
            var bytes = Convert.FromBase64String(loaded.ApiKeyProtected);
            bytes[bytes.Length - 1] ^= 1;
            loaded.ApiKeyProtected = Convert.ToBase64String(bytes);
            Assert.Equal(Tx.T("settings.keyUnreadable"), Assert.Throws<PeldeFenException>(() => loaded.GetApiKey()).Message);
        }
    }
}
