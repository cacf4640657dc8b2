using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;

namespace PeldeFen.Connect.Core
{
    // De door de plugin onthouden instellingen. De API-sleutel wordt hier versleuteld bewaard en
    // hoort bij het adres waarvoor hij is ingevuld.
    [DataContract]
    public sealed class ConnectSettings
    {
        /// <summary>
        /// The Order values set the member order in the file. apiKeyHost has Order 6, so it is
        /// written after models, not next to the key.
        /// </summary>
        [DataMember(Name = "server", Order = 1)]
        public string Server { get; set; } = "https://app.peldefen.example";

        /// <summary>
        /// Holds Base64 of the DPAPI output. It is left out of the file when null.
        /// </summary>
        [DataMember(Name = "apiKeyProtected", Order = 2, EmitDefaultValue = false)]
        public string ApiKeyProtected { get; set; }

        // Op welk adres die sleutel thuishoort; ontbreekt hij, oude instellingen, dan geldt hij
        // voor het adres waarop hij is opgeslagen.
        [DataMember(Name = "apiKeyHost", Order = 6, EmitDefaultValue = false)]
        public string ApiKeyHost { get; set; }

        [DataMember(Name = "lastProjectId", Order = 3, EmitDefaultValue = false)]
        public string LastProjectId { get; set; }

        [DataMember(Name = "exportSecondsPer1000", Order = 4, EmitDefaultValue = false)]
        public double? ExportSecondsPer1000 { get; set; }

        [DataMember(Name = "models", Order = 5, EmitDefaultValue = false)]
        public List<ModelPrefs> Models { get; set; }

        // Hoeveel modellen onthouden worden; de oudste vallen af.
        public const int MaxRememberedModels = 50;

        // De taal van de lint. Leeg betekent geen eigen keuze, zie Taal.
        [DataMember(Name = "language", Order = 7, EmitDefaultValue = false)]
        public string Language { get; set; }

        /// <summary>
        /// An empty string counts as no key.
        /// </summary>
        public bool HasApiKey { get { return !string.IsNullOrEmpty(ApiKeyProtected); } }

        // De sleutel hoort alleen bij het adres waarop hij is ingevuld.
        public bool ApiKeyMatches(string server)
        {
            string host = ServerAddress.HostOf(server);
            // A server with no readable host never matches, and neither does a key with no host.
            return HasApiKey && host != null &&
                string.Equals(ApiKeyHost, host, StringComparison.OrdinalIgnoreCase);
        }

        // De sleutel voor dit adres. Hoort hij bij een ander adres, dan volgt een melding in
        // plaats van de afwijzing door het verkeerde adres.
        public string GetApiKeyFor(string server)
        {
            if (!HasApiKey)
                return null;
            // This throws instead of returning null, so a key stored for another address is never
            // sent here.
            if (!ApiKeyMatches(server))
                throw new PeldeFenException(Tx.F("settings.keyOtherHost",
                    ApiKeyHost ?? Tx.T("settings.otherAddress"), ServerAddress.HostOf(server) ?? Tx.T("settings.thisAddress")), null);
            return GetApiKey();
        }

        // De eerder gebruikte waarden van zo'n model; null bij een model dat nog niet gezien is,
        // of bij een sleutel zonder model.
        public ModelPrefs PrefsFor(string modelKey)
        {
            if (string.IsNullOrWhiteSpace(modelKey) || Models == null)
                return null;
            // The lookup key is trimmed and compared without regard to case. RememberFor stores
            // keys trimmed, so the two line up.
            return Models.FirstOrDefault(m => m != null &&
                string.Equals(m.Key, modelKey.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        // De voorinstellingen van dit model, zo nodig nieuw. Vooraan in de lijst, en de oudste
        // vallen af zodra er te veel zijn.
        public ModelPrefs RememberFor(string modelKey)
        {
            modelKey = (modelKey ?? "").Trim();
            ModelPrefs prefs = PrefsFor(modelKey) ?? new ModelPrefs { Key = modelKey };
            if (Models == null)
                Models = new List<ModelPrefs>();
            // Removing by reference and then inserting at index 0 moves an existing entry to the
            // front without duplicating it. Null entries are cleared at the same time.
            Models.RemoveAll(m => m == null || ReferenceEquals(m, prefs));
            Models.Insert(0, prefs);
            // For example, with 51 entries the last one, which is the least recently used, is
            // removed.
            if (Models.Count > MaxRememberedModels)
                Models.RemoveRange(MaxRememberedModels, Models.Count - MaxRememberedModels);
            return prefs;
        }

        public string GetApiKey()
        {
            if (!HasApiKey) return null;
            try { return Encoding.UTF8.GetString(Dpapi.Unprotect(Convert.FromBase64String(ApiKeyProtected))); }
            catch (Exception ex) { throw new PeldeFenException(Tx.T("settings.keyUnreadable"), ex); }
        }

        public void SetApiKey(string key, string server = null)
        {
            key = (key ?? "").Trim();
            // A null or whitespace-only key clears both the stored key and its host.
            ApiKeyProtected = key.Length == 0 ? null :
                Convert.ToBase64String(Dpapi.Protect(Encoding.UTF8.GetBytes(key)));
            // The host comes from the given server, or from Server when none is given.
            ApiKeyHost = key.Length == 0 ? null : ServerAddress.HostOf(server ?? Server);
        }
    }
}
