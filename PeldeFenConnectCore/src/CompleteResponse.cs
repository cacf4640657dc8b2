using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace PeldeFen.Connect.Core
{
    /// <summary>
    /// Wat de server terugstuurt na het afronden van een publicatie: het model, de versie en of er niets veranderd was.
    /// </summary>
    [DataContract]
    public sealed class CompleteResponse
    {
        [DataMember(Name = "model")] public ModelInfo Model { get; set; }

        [DataMember(Name = "version")] public VersionInfo Version { get; set; }
        /// <summary>
        /// A missing "unchanged" reads as false; when written, false is left out.
        /// </summary>
        [DataMember(Name = "unchanged", EmitDefaultValue = false)] public bool Unchanged { get; set; }
    }

    /// <summary>
    /// De tekst die na het publiceren getoond wordt — versie, modelnaam en eventueel de waarschuwing, samengevoegd tot één
    /// regel.
    /// </summary>
    public static class PublishResultText
    {
        /// <summary>
        /// De tekst bij "al op het platform": versienummer en modelnaam, met een eventuele waarschuwing achteraan.
        /// <paramref name="ok"/> is waar als er geen waarschuwing is.
        /// </summary>
        public static string Unchanged(CompleteResponse done, bool hasComment, out bool ok)
        {
            // A missing version or model passes nulls into the text.
            var head = Tx.F(hasComment ? "result.unchangedWithComment" : "result.unchanged",
                            done?.Version?.Number, done?.Model?.Name);
            var warning = done?.Version?.ContentWarning;
            ok = string.IsNullOrWhiteSpace(warning);
            // A null or whitespace warning gives ok true and only the head. Otherwise the trimmed
            // warning is added.
            return ok ? head : Tx.F("result.withWarning", head, warning.Trim());
        }
    }

    [DataContract]
    internal sealed class ErrorBody
    {
        [DataMember(Name = "detail")] public string Detail { get; set; }
    }

    // ---------------- de controle vooraf ----------------

    /// <summary>Wat de knop gekozen heeft en gemeten, mee naar het platform.</summary>
    public sealed class PublishMeta
    {
        public string ModelId { get; set; }
        public string Name { get; set; }
        public string Discipline { get; set; }
        public string Comment { get; set; }
        public string Fingerprint { get; set; }
        public bool DocumentModified { get; set; }
        public ProjectCoordinates Coordinates { get; set; }
        public string CoordinateOverride { get; set; }
    }

    /// <summary>De toestand van het document waarop de vingerafdruk berekend wordt.</summary>
    public sealed class DocumentState
    {
        public string VersionGuid { get; set; }
        public int NumberOfSaves { get; set; }
        public bool IsModified { get; set; }
    }

    /// <summary>Projectcoördinaten in graden en millimeters.</summary>
    [DataContract]
    public sealed class ProjectCoordinates
    {
        /// <summary>
        /// Exact millimetres per international foot: 10 ft becomes 3048 mm, and π/2 rad becomes
        /// 90°.
        /// </summary>
        private const double MmPerFoot = 304.8;

        [DataMember(Name = "angle", Order = 1)] public double Angle { get; set; }
        [DataMember(Name = "eastWest", Order = 2)] public double EastWest { get; set; }
        [DataMember(Name = "northSouth", Order = 3)] public double NorthSouth { get; set; }
        [DataMember(Name = "elevation", Order = 4)] public double Elevation { get; set; }

        /// <summary>Van radialen en voet (Revit) naar graden en millimeters.</summary>
        public static ProjectCoordinates FromRevit(double angleRadians, double eastWestFeet, double northSouthFeet, double elevationFeet)
            => new ProjectCoordinates
            {
                Angle      = angleRadians * 180d / System.Math.PI,
                EastWest   = eastWestFeet * MmPerFoot,
                NorthSouth = northSouthFeet * MmPerFoot,
                Elevation  = elevationFeet * MmPerFoot,
            };

        /// <summary>
        /// The invariant culture keeps a decimal point whatever the user's language. The angle
        /// keeps up to four decimals and the distances one.
        /// </summary>
        public override string ToString()
            => string.Format(CultureInfo.InvariantCulture,
                             "hoek {0:0.####}°, oost-west {1:0.#} mm, noord-zuid {2:0.#} mm, hoogte {3:0.#} mm",
                             Angle, EastWest, NorthSouth, Elevation);
    }

    /// <summary>
    /// SHA-256 over documentversie, aantal keren opgeslagen, gewijzigd-vlag, overzicht, voorinstelling en fase;
    /// null zonder versie-GUID.
    /// </summary>
    public static class PublishFingerprint
    {
        public static string Compute(DocumentState state, string viewKey, IfcConfigOption config, string phaseKey)
        {
            // Without a version GUID there is no fingerprint. The null is then left out of the
            // check request because Fingerprint does not emit default values.
            if (state == null || string.IsNullOrEmpty(state.VersionGuid))
                return null;
            // The hashed text is these seven lines joined by "\n" in this fixed order, starting
            // with the constant "1". Changing the order, a label or that constant changes every
            // fingerprint, so none will match one computed before. The GUID is lower-cased so its
            // casing never changes the hash.
            var text = string.Join("\n", new[]
            {
                "1",
                state.VersionGuid.ToLowerInvariant(),
                state.NumberOfSaves.ToString(CultureInfo.InvariantCulture),
                state.IsModified ? "gewijzigd" : "opgeslagen",
                viewKey ?? "",
                ConfigKey(config),
                phaseKey ?? "",
            });
            // This is the lower-case hex of the 32-byte digest, always 64 characters.
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text))
                                        .Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
        }

        private static string ConfigKey(IfcConfigOption c)
        {
            // A null preset and the standard preset give the same text, so both yield the same
            // fingerprint.
            if (c == null || c.IsStandard)
                return "standaard";
            return c.Name + "\u0001" + string.Join("\u0001",
                c.Settings.OrderBy(kv => kv.Key, System.StringComparer.Ordinal).Select(kv => kv.Key + "=" + kv.Value));
        }
    }

    [DataContract]
    public sealed class PublishCheckRequest
    {
        /// <summary>
        /// Order fixes the member order in the JSON. Null members are omitted, but DocumentModified
        /// is always written, false included.
        /// </summary>
        [DataMember(Name = "modelId", Order = 1, EmitDefaultValue = false)] public string ModelId { get; set; }
        [DataMember(Name = "discipline", Order = 2, EmitDefaultValue = false)] public string Discipline { get; set; }
        [DataMember(Name = "fingerprint", Order = 3, EmitDefaultValue = false)] public string Fingerprint { get; set; }
        [DataMember(Name = "documentModified", Order = 4)] public bool DocumentModified { get; set; }
        [DataMember(Name = "coordinates", Order = 5, EmitDefaultValue = false)] public ProjectCoordinates Coordinates { get; set; }
    }

    /// <summary>De versie die al op het platform staat.</summary>
    [DataContract]
    public sealed class UnchangedInfo
    {
        [DataMember(Name = "modelId")] public string ModelId { get; set; }
        [DataMember(Name = "modelName")] public string ModelName { get; set; }
        [DataMember(Name = "versionId")] public string VersionId { get; set; }
        [DataMember(Name = "number")] public int Number { get; set; }
    }

    /// <summary>Het oordeel van het platform over de coördinaten.</summary>
    [DataContract]
    public sealed class CoordinateCheck
    {
        [DataMember(Name = "status")] public string Status { get; set; }
        [DataMember(Name = "blocked")] public bool Blocked { get; set; }
        [DataMember(Name = "message")] public string Message { get; set; }
        [DataMember(Name = "canOverride")] public bool CanOverride { get; set; }
    }

    [DataContract]
    public sealed class PublishCheckResponse
    {
        [DataMember(Name = "unchanged")] public UnchangedInfo Unchanged { get; set; }
        [DataMember(Name = "coordinates")] public CoordinateCheck Coordinates { get; set; }
    }

    public static class PublishGate
    {
        public static async System.Threading.Tasks.Task<PublishCheckResponse> AskAsync(
            PeldeFenClient client, string projectId, PublishMeta meta, System.Threading.CancellationToken ct)
        {
            // A blank model id is sent as null and is therefore omitted from the JSON.
            var req = new PublishCheckRequest
            {
                // Zonder model-id gaat de discipline mee.
                ModelId     = string.IsNullOrWhiteSpace(meta.ModelId) ? null : meta.ModelId,
                Discipline  = string.IsNullOrWhiteSpace(meta.ModelId) ? Uploader.Cut(meta.Discipline, 60) : null,
                Fingerprint = meta.Fingerprint,
                DocumentModified = meta.DocumentModified,
                Coordinates      = meta.Coordinates,
            };
            // Only connection errors and the API errors filtered below are swallowed; every other
            // API error reaches the caller.
            try
            {
                return await client.CheckPublishAsync(projectId, req, ct).ConfigureAwait(false);
            }
            catch (PeldeFenConnectionException ex)
            {
                ConnectLog.Error("controle vooraf", ex, "Overgeslagen.");
                return null;
            }
            catch (PeldeFenApiException ex) when (ex.IsTransient || IsOlderServer(ex))
            {
                // Tijdelijke fout of een server zonder dit eindpunt: de controle vervalt, het publiceren gaat door.
                ConnectLog.Error("controle vooraf", ex, "Overgeslagen.");
                return null;
            }
        }

        /// <summary>
        /// Een 404 met "Not Found": de server kent dit eindpunt nog niet.
        /// </summary>
        private static bool IsOlderServer(PeldeFenApiException e)
            => e.StatusCode == 404 && e.Detail == "Not Found";

        /// <summary>
        /// Beslist wat de ingedrukte knop doet met het oordeel van de server. Zonder oordeel gaat het door; een
        /// ongewijzigd model stopt tenzij <paramref name="publishAnyway"/>; geblokkeerde coördinaten stoppen tenzij er
        /// een <paramref name="overrideReason"/> is.
        /// </summary>
        public static PublishGateResult Decide(PublishCheckResponse check, bool publishAnyway, string overrideReason)
        {
            // With no answer, because the check was skipped or returned null, publishing is never
            // stopped.
            if (check == null)
                return PublishGateResult.Go;
            // Unchanged is tested before the coordinates, so an unchanged model reports Unchanged
            // even when its coordinates are blocked. publishAnyway only passes this step, not the
            // coordinate block.
            if (check.Unchanged != null && !publishAnyway)
                return PublishGateResult.Unchanged;
            // A reason of only whitespace counts as none.
            if (check.Coordinates != null && check.Coordinates.Blocked
                && string.IsNullOrWhiteSpace(overrideReason))
                return PublishGateResult.Blocked;
            return PublishGateResult.Go;
        }
    }

    // ---------------- uitwisselbestand — de keuzes van de uploaddialoog ----------------

    /// <summary>
    /// Een 3D-overzicht van het model. <see cref="Key"/> is de identiteit; <see cref="Name"/> de weergavenaam.
    /// </summary>
    public sealed class ExportViewOption
    {
        /// <summary>De sleutel voor "het hele model".</summary>
        public const string WholeModelKey = "*";
        /// <summary>De naam waaronder dit vak vroeger gekozen werd; zie <see cref="DisplayName"/>.</summary>
        internal const string LegacyWholeModelName = "hele model";
        public string Key { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// The comparison with "*" is exact, so a key with spaces around it is not the whole model.
        /// </summary>
        public bool IsWholeModel => Key == WholeModelKey;
        /// <summary>Tekst die het gekozen overzicht in de regel bij de rij toont.</summary>
        public string Label => IsWholeModel ? Tx.T("view.wholeModelLabel") : Name;

        /// <summary>Het vak voor "het hele model gaat mee".</summary>
        public static ExportViewOption WholeModel() => new ExportViewOption { Key = WholeModelKey, Name = Tx.T("view.wholeModel") };

        /// <summary>
        /// De weergavenaam van een bewaarde keuze: de sleutel of de oude naam van "het hele model" wordt herleid tot de
        /// vertaalde tekst, al het andere blijft zoals het is.
        /// </summary>
        public static string DisplayName(string remembered) => remembered == null ? null
            : remembered.Trim() == WholeModelKey
              || string.Equals(remembered.Trim(), LegacyWholeModelName, System.StringComparison.OrdinalIgnoreCase)
                ? Tx.T("view.wholeModelLower") : remembered;
    }

    /// <summary>Fase waarin het model wordt geëxporteerd. Leeg: de standaard.</summary>
    public sealed class PhaseOption
    {
        public string Key { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// A null or empty key is the default phase.
        /// </summary>
        public bool IsDefault => string.IsNullOrEmpty(Key);
        public string Label => IsDefault ? Tx.T("phase.defaultLabel") : Name;
    }

    /// <summary>
    /// Het 3D-overzicht waarmee een uitwisselbestand vooringevuld wordt, met de reden in één zin.
    /// </summary>
    public sealed class DefaultView
    {
        public ExportViewOption Option { get; set; }
        public string Reason { get; set; }
    }

    /// <summary>
    /// <see cref="PickDefault"/> bepaalt welk 3D-overzicht in de uitwisselbestand-dialoog vooringevuld wordt, op volgorde:
    /// het bewaarde overzicht, dan een overzicht waarvan de naam een van de <see cref="ExportViewHints"/> bevat, dan het
    /// actieve overzicht, dan "hele model".
    /// </summary>
    public static class ExportChoices
    {
        /// <summary>Naamdelen waaraan een exportoverzicht herkend wordt.</summary>
        public static readonly string[] ExportViewHints = { "PeldeFen", "IFC", "Dalux" };

        public static DefaultView PickDefault(
            System.Collections.Generic.IList<ExportViewOption> options, ModelPrefs prefs, string activeViewKey)
        {
            // A null list is treated as empty, which always ends in the whole-model option.
            options = options ?? new System.Collections.Generic.List<ExportViewOption>();

            // Eerst op sleutel, dan op naam (niet voor "hele model").
            if (prefs != null)
            {
                // The key match can return the whole-model option when that key was stored. The
                // name match is case-insensitive and never returns it.
                var match = options.FirstOrDefault(o => !string.IsNullOrEmpty(prefs.ViewKey) && o.Key == prefs.ViewKey)
                         ?? options.FirstOrDefault(o => !o.IsWholeModel && !string.IsNullOrEmpty(prefs.ViewName)
                                                        && string.Equals(o.Name, prefs.ViewName, System.StringComparison.OrdinalIgnoreCase));
                if (match != null)
                    return new DefaultView { Option = match, Reason = Tx.T("view.reasonSame") };
            }

            // Hints are tried in array order, so a view matching "PeldeFen" wins over one matching
            // "IFC" wherever it sits in the list. Within one hint the first option in list order
            // wins, and a null name counts as empty.
            foreach (var hint in ExportViewHints)
            {
                var hit = options.FirstOrDefault(o => !o.IsWholeModel && !((o.Name ?? "").IndexOf(hint, System.StringComparison.OrdinalIgnoreCase) < 0));
                if (hit != null) return new DefaultView { Option = hit, Reason = Tx.F("view.reasonName", hint) };
            }

            var active = options.FirstOrDefault(o => !o.IsWholeModel && o.Key == activeViewKey);
            if (active != null)
                return new DefaultView { Option = active, Reason = Tx.T("view.reasonActive") };

            // If the list has no whole-model option, a new one is made. Its Reason stays null.
            var whole = options.FirstOrDefault(o => o.IsWholeModel) ?? ExportViewOption.WholeModel();
            return new DefaultView { Option = whole, Reason = null };
        }
    }

    /// <summary>
    /// Telling van de geëxporteerde elementen en de waarschuwing bij een grote daling ten opzichte van de vorige keer.
    /// </summary>
    public static class ElementCheck
    {
        /// <summary>
        /// 0.3 puts the warning threshold at 70 % of the previous count. With 1000 before, 699
        /// warns and 700 does not. No previous count, or one of 0, never warns.
        /// </summary>
        public const double WarnDrop = 0.3;

        public static string N(int n) => n.ToString("N0", Taal.Culture);

        public static string Elements(int n) => Tx.F(n == 1 ? "count.one" : "count.many", N(n));

        /// <summary>Het aantal bij de exportkeuze, met de vorige telling erachter als die er is.</summary>
        public static string CountText(int now, int? previous)
        {
            var t = Elements(now);
            // A previous count of 0 or null is not shown.
            return previous is int p && p > 0 ? Tx.F("count.withPrevious", t, N(p)) : t;
        }

        /// <summary>Minder dan 70 % van de vorige telling.</summary>
        public static bool IsBigDrop(int now, int? previous)
            => previous is int p && p > 0 && now >= 0 && now < p * (1 - WarnDrop);

        /// <summary>De waarschuwing bij een grote daling; null als er geen is.</summary>
        public static string DropWarning(int now, int? previous, string previousView)
        {
            if (!IsBigDrop(now, previous))
                return null;
            // With 1000 before and 250 now this gives 75. Math.Round rounds halves to even, so
            // 12.5 becomes 12. The result is at least 30 because only big drops reach this line.
            var percent = (int)System.Math.Round(100d * (previous.Value - now) / previous.Value);
            var view = string.IsNullOrWhiteSpace(previousView) ? "" : Tx.F("drop.fromView", ExportViewOption.DisplayName(previousView));
            return Tx.F("drop.warning", percent, N(now), N(previous.Value), view);
        }
    }

    /// <summary>
    /// Een verdieping uit het model. <see cref="IfcName"/> is de alternatieve naam voor de export; leeg: dan geldt
    /// <see cref="Name"/>.
    /// </summary>
    public sealed class LevelInfo
    {
        public string Name { get; set; }
        public string IfcName { get; set; }
    }

    /// <summary>Verdiepingen die bij de export dezelfde naam krijgen.</summary>
    public sealed class LevelNameClash
    {
        /// <summary>De gedeelde naam.</summary>
        public string IfcName { get; set; }
        /// <summary>Waar als minstens één van de verdiepingen een alternatieve naam heeft.</summary>
        public bool ViaParameter { get; set; }
        public System.Collections.Generic.List<string> Levels { get; set; } = new System.Collections.Generic.List<string>();
    }

    /// <summary>
    /// Levels without a usable name are left out of Clashes, so they never clash. A whitespace-only
    /// alternative name falls back to the own name. In a clash the shared name comes from the first
    /// level of the group, and groups of equal size keep the order in which their names first
    /// appear.
    /// </summary>
    public static class LevelNames
    {
        /// <summary>
        /// De naam waaronder de verdieping geëxporteerd wordt: de alternatieve naam als die er is, anders de eigen naam.
        /// </summary>
        public static string ExportName(LevelInfo l)
            => l == null ? null : ((l.IfcName ?? "").Trim().Length > 0 ? l.IfcName : (l.Name ?? "")).Trim();

        /// <summary>
        /// Groepen verdiepingen die bij de export dezelfde naam krijgen (hoofdletters-ongevoelig), de grootste eerst.
        /// </summary>
        public static System.Collections.Generic.List<LevelNameClash> Clashes(
            System.Collections.Generic.IEnumerable<LevelInfo> levels)
            => (levels ?? System.Linq.Enumerable.Empty<LevelInfo>())
                .Where(l => l != null && ExportName(l).Length > 0)
                .GroupBy(ExportName, System.StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1)
                .Select(g => new LevelNameClash
                {
                    IfcName = g.First().IfcName != null && g.First().IfcName.Trim().Length > 0 ? g.First().IfcName.Trim() : g.Key,
                    Levels = g.Select(l => (l.Name ?? "").Trim()).ToList(),
                    ViaParameter = g.Any(l => !string.IsNullOrWhiteSpace(l.IfcName)),
                })
                .OrderByDescending(c => c.Levels.Count)
                .ToList();

        /// <summary>
        /// De melding met de lijst van botsende verdiepingen; null als er geen zijn.
        /// </summary>
        public static string Warning(System.Collections.Generic.IList<LevelNameClash> clashes)
        {
            if (clashes == null || clashes.Count == 0)
                return null;
            var sb = new System.Text.StringBuilder();
            // One clash lists at most three level names through List. Several clashes show only
            // the first four, with a different text when there are more.
            if (clashes.Count == 1)
            {
                var c = clashes[0];
                sb.Append(Tx.F("levels.one", c.Levels.Count, c.IfcName, List(c.Levels))).Append(' ');
            }
            else
            {
                var some = string.Join(", ", clashes.Take(4).Select(c => Tx.F("levels.manyItem", c.IfcName, c.Levels.Count)));
                sb.Append(Tx.F(clashes.Count > 4 ? "levels.manyAndMore" : "levels.many", some)).Append(' ');
            }
            sb.Append(Tx.T("levels.oneStorey")).Append(' ');
            // The advice to rename through the parameter appears as soon as one clash involves an
            // alternative name.
            sb.Append(clashes.Any(c => c.ViaParameter) ? Tx.T("levels.viaParameter") : Tx.T("levels.rename"));
            return sb.ToString();
        }

        /// <summary>
        /// Five names give the first three plus the count 2.
        /// </summary>
        private static string List(System.Collections.Generic.IList<string> names)
            => names.Count <= 3 ? string.Join(", ", names) : Tx.F("levels.listMore", string.Join(", ", names.Take(3)), names.Count - 3);
    }

    // ---------------- IFC-voorinstelling ----------------

    /// <summary>
    /// Een IFC-voorinstelling: een naam, een herkomst en de ruwe sleutel-waardeparen.
    /// </summary>
    public sealed class IfcConfigOption
    {
        /// <summary>
        /// The standard preset carries this name, but Label shows the translated text instead.
        /// </summary>
        public const string StandardName = "PeldeFen-standaard";

        public string Name { get; set; }

        /// <summary>Waarvandaan de voorinstelling gekomen is; leeg bij de standaard.</summary>
        public string Source { get; set; }

        /// <summary>
        /// Standard depends only on empty Settings and a null Source, not on Name. A preset with a
        /// Source but no settings is not standard.
        /// </summary>
        public bool IsStandard => Settings.Count == 0 && Source == null;
        public string Label => IsStandard ? Tx.T("config.standard") : Name;

        /// <summary>De keuze "geen eigen voorinstelling".</summary>
        public static IfcConfigOption Standard() => new IfcConfigOption { Name = IfcConfigOption.StandardName };

        /// <summary>De ruwe waarde bij die sleutel (ordinaal, hoofdletters-ongevoelig); null bij ontbreken.</summary>
        public string Get(string key)
        {
            // With duplicate keys that differ only in case, the first pair wins.
            foreach (var kv in Settings)
                if (string.Equals(kv.Key, key, System.StringComparison.OrdinalIgnoreCase))
                    return kv.Value;
            return null;
        }

        /// <summary>
        /// De waarde als logische waarde ("True"/"False" of "1"/"0"); null bij ontbreken of onleesbaar.
        /// </summary>
        public bool? GetBool(string key)
        {
            var v = Get(key);
            if (v == null)
                return null;
            // bool.TryParse ignores case and surrounding whitespace. "1" and "0" must match
            // exactly, so " 1" gives null.
            if (bool.TryParse(v, out var b))
                return b;
            if (v == "1")
                return true;
            if (v == "0")
                return false;
            return null;
        }

        /// <summary>De waarde als geheel getal; null bij ontbreken of onleesbaar.</summary>
        public int? GetInt(string key)
        {
            // A missing key passes null, which fails to parse and gives null. A leading sign and
            // surrounding whitespace are accepted.
            return int.TryParse(Get(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : null;
        }

        /// <summary>
        /// De sleutels die niet in <see cref="Handled"/> of <see cref="Skipped"/> staan en een waarde hebben.
        /// </summary>
        public System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> ExporterOptions()
        {
            // Settings is only read when the result is enumerated. Empty values are kept and only
            // null ones dropped; both sets compare keys case-insensitively.
            return System.Linq.Enumerable.Where(Settings, kv => !Handled.Contains(kv.Key) && !Skipped.Contains(kv.Key) && kv.Value != null);
        }

        /// <summary>
        /// De naam van het classificatiesysteem uit <c>ClassificationSettings</c>; null als die ontbreekt of leeg is.
        /// </summary>
        public string ClassificationName
        {
            get
            {
                var raw = Get("ClassificationSettings");
                if (string.IsNullOrWhiteSpace(raw))
                    return null;
                var entries = IfcConfigReader.ParseObject(raw);
                // Unlike Get, the last matching entry wins here because the loop does not stop.
                string inner = null;
                if (entries != null)
                    foreach (var kv in entries)
                        if (string.Equals(kv.Key, "ClassificationName", System.StringComparison.OrdinalIgnoreCase))
                            inner = kv.Value;
                return !string.IsNullOrWhiteSpace(inner) ? inner.Trim() : null;
            }
        }

        /// <summary>
        /// Eén regel met versie, classificatie, eigen parameters en psets (met bestand), fase en hoeveelheden.
        /// </summary>
        public string Describe(string versionName, string phaseName, System.Func<string, bool> fileExists = null)
        {
            // The existence check can be passed in; without one the file system is asked.
            var exists = fileExists ?? System.IO.File.Exists;
            var parts = new System.Collections.Generic.List<string>();
            if (!string.IsNullOrWhiteSpace(versionName))
                parts.Add(versionName);
            var cls = ClassificationName;
            if (cls != null)
                parts.Add(Tx.F("config.classification", cls));
            // Comparing with true treats a missing or unreadable flag as off.
            if (GetBool("ExportUserDefinedParameterMapping") == true)
                parts.Add(FilePart(Tx.T("config.ownParameters"), Get("ExportUserDefinedParameterMappingFileName"), exists));
            if (GetBool("ExportUserDefinedPsets") == true)
                parts.Add(FilePart(Tx.T("config.ownPsets"), Get("ExportUserDefinedPsetsFileName"), exists));
            if (!string.IsNullOrWhiteSpace(phaseName))
                parts.Add(Tx.F("config.phase", phaseName));
            if (GetBool("ExportBaseQuantities") == true)
                parts.Add(Tx.T("config.quantities"));
            return string.Join(" · ", parts);
        }

        private static string FilePart(string what, string path, System.Func<string, bool> fileExists)
        {
            if (string.IsNullOrWhiteSpace(path))
                return what;
            var name = System.IO.Path.GetFileName(path.Trim());
            bool exists;
            // Any exception from the existence check counts as a missing file.
            try { exists = fileExists(path.Trim()); } catch (System.Exception) { exists = false; }
            return exists ? Tx.F("config.file", what, name) : Tx.F("config.fileMissing", what, name);
        }

        public List<KeyValuePair<string, string>> Settings { get; set; } = new List<KeyValuePair<string, string>>();

        /// <summary>Sleutels die apart behandeld worden en niet als exportoptie meegaan.</summary>
        public static readonly System.Collections.Generic.HashSet<string> Handled =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
            {
                "IFCVersion", "SpaceBoundaries", "ExportBaseQuantities", "SplitWallsAndColumns", "ActivePhaseId",
            };

        /// <summary>Sleutels die nooit als exportoptie meegaan.</summary>
        public static readonly HashSet<string> Skipped =
            new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
            {
                "Name", "IsBuiltIn", "IsInSession",
                "VisibleElementsOfCurrentView", "ExportLinkedFiles", "ActiveViewId",
                "FileVersionDescription", "IFCFileType",
            };
    }
}
