/*
 * Gathers what the publish window needs from a Revit document once, in the constructor: a model
 * name and key, the 3D views that are not templates, the IFC export configurations stored in the
 * file, the phases, and the levels marked as building storeys. Each read goes through Safe, which
 * logs a failure and returns a fallback, so one failed read still leaves the other lists filled.
 * The view, configuration and phase lists get a default entry at index 0 after reading, so each
 * has at least that entry. Later calls (counting, document state, coordinates, describing a
 * configuration, exporting) go back to the stored document, and element counts are cached per view
 * key. IfcConfigurations scans DataStorage elements for entities that carry IFC export settings
 * and turns them into options.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using PeldeFen.Connect.Core;

namespace PeldeFen.Connect.Revit
{
    /// <summary>
    /// Revit-kant van het publicatievenster. Het venster zelf kent geen Revit — het krijgt de modelnaam, deze opties,
    /// het aantal elementen en het verzoek "exporteer nu". Elk onderdeel van het model wordt apart gelezen, zodat een
    /// onleesbaar niveau of overzicht niet het hele venster onbruikbaar maakt.
    /// </summary>
    public sealed class RevitPublishModel : IPublishModel
    {
        private readonly Document _doc;
        /// <summary>
        /// Element counts per view key, filled on demand by CountElements and never cleared, so a
        /// count stays as first computed for the life of this object.
        /// </summary>
        private readonly Dictionary<string, int> _counts = new Dictionary<string, int>();

        public RevitPublishModel(Document doc)
        {
            _doc = doc;
            ModelName = IfcExporter.ModelName(doc);
            // Preference order is the central model path, then the file path when it is not blank,
            // then the title. The title is also used if reading throws.
            ModelKey = Safe("modelsleutel", () =>
            {
                var central = IfcExporter.CentralPath(doc);
                if (central != null) return central;
                if (!String.IsNullOrWhiteSpace(doc.PathName)) return doc.PathName;
                return doc.Title;
            }, doc.Title);

            // Templates are left out. The remaining views are keyed by UniqueId and sorted by
            // name, ignoring case under the current culture.
            var views = Safe("3D-views", () =>
                new FilteredElementCollector(doc).OfClass(typeof(View3D))
                    .Cast<View3D>()
                    .Where(v => !v.IsTemplate)
                    .Select(v => new ExportViewOption { Key = v.UniqueId, Name = v.Name })
                    .OrderBy(v => v.Name, StringComparer.CurrentCultureIgnoreCase)
                    .ToList(), new List<ExportViewOption>());
            // Inserted after the Safe call, so the whole-model option is present even when reading
            // the 3D views failed.
            views.Insert(0, ExportViewOption.WholeModel());
            Views = views;

            // Null unless the active view is a 3D view that is not a template.
            ActiveViewKey = Safe("actieve view", () => doc.ActiveView is View3D v && !v.IsTemplate ? v.UniqueId : null, null);

            var configs = Safe("IFC-configuraties", () => IfcConfigurations.Read(doc), new List<IfcConfigOption>());
            configs.Insert(0, IfcConfigOption.Standard());
            Configs = configs;

            var phases = Safe("fases", () => doc.Phases.Cast<Phase>()
                .Select(p => new PhaseOption { Key = IfcExporter.IdText(p.Id), Name = p.Name }).ToList(), new List<PhaseOption>());
            // Placed first whether or not reading the phases succeeded.
            phases.Insert(0, new PhaseOption { Key = "", Name = Tx.T("phase.default") });
            Phases = phases;

            Levels = Safe("niveaus", () => ReadLevels(doc), new List<LevelInfo>());
        }

        public String ModelName { get; }
        public String ModelKey { get; }
        public IList<ExportViewOption> Views { get; }
        public String ActiveViewKey { get; }
        public IList<IfcConfigOption> Configs { get; }
        public IList<PhaseOption> Phases { get; }
        public IList<LevelInfo> Levels { get; }

        public Int32 CountElements(ExportViewOption view)
        {
            // A null view counts as the whole model and shares its cache slot. Counting the whole
            // model twice therefore calls the exporter only once.
            var key = view?.Key ?? ExportViewOption.WholeModelKey;
            if (_counts.TryGetValue(key, out var cached)) return cached;
            // View() throws if the 3D view has been deleted. In that case nothing is cached and
            // the exception reaches the caller.
            var count = IfcExporter.CountElements(_doc, View(view));
            _counts[key] = count;
            return count;
        }

        public DocumentState ReadDocumentState()
        {
            // Null when reading fails or when Revit returns no document version.
            return Safe("documentversie", () =>
            {
                var dv = Document.GetDocumentVersion(_doc);
                return dv == null ? null : new DocumentState
                {
                    VersionGuid = dv.VersionGUID.ToString(),
                    NumberOfSaves = dv.NumberOfSaves,
                    IsModified = _doc.IsModified,
                };
            }, null);
        }

        public ProjectCoordinates ReadCoordinates()
        {
            return Safe("projectlocatie", () =>
            {
                // Position of the project origin (XYZ.Zero) in the active project location. Any
                // failure gives null.
                var p = _doc.ActiveProjectLocation.GetProjectPosition(XYZ.Zero);
                return ProjectCoordinates.FromRevit(p.Angle, p.EastWest, p.NorthSouth, p.Elevation);
            }, null);
        }

        public String DescribeConfig(IfcConfigOption config)
        {
            // A null config or the standard option gets a fixed description without reading the
            // document.
            if (config == null || config.IsStandard) return Tx.T("config.standardDescription");
            var version = IfcExporter.ParseVersion(config.Get("IFCVersion"));
            String phase = null;
            // The phase name is looked up only when the configuration names a phase. A missing
            // element leaves phase null through ?.Name.
            var fromConfig = IfcExporter.PhaseFromConfig(_doc, config);
            if (fromConfig != null)
                phase = Safe("fase", () => _doc.GetElement(fromConfig)?.Name, null);
            // Version text is passed only when ParseVersion produced a value. The third argument
            // is always null here.
            return config.Describe(version == null ? null : IfcExporter.VersionName(version.Value), phase, null);
        }

        public IfcExportResult Export(String folder, ExportViewOption view, IfcConfigOption config, PhaseOption phase)
        {
            // A phase key that does not parse, or no longer points to a Phase element, becomes
            // null, so no stale id is passed to the exporter.
            var phaseKey = phase == null || phase.IsDefault ? null : IfcExporter.ParseId(phase.Key);
            if (phaseKey != null && !(_doc.GetElement(phaseKey) is Phase)) phaseKey = null;
            return IfcExporter.Export(_doc, folder, View(view), config, phaseKey);
        }

        private View3D View(ExportViewOption option)
        {
            // Null stands for the whole model and is passed straight on to IfcExporter.
            if (option == null || option.IsWholeModel) return null;
            var v = _doc.GetElement(option.Key) as View3D;
            // A view deleted since the list was built raises a translated error that names the
            // view.
            if (v == null) throw new PeldeFenException(Tx.F("view.gone", option.Name));
            return v;
        }

        private static List<LevelInfo> ReadLevels(Document doc)
        {
            var result = new List<LevelInfo>();
            foreach (var level in new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>())
            {
                // Levels whose building-storey parameter is an integer 0 are skipped. A missing or
                // non-integer parameter keeps the level.
                var notToBeExported = level.get_Parameter(BuiltInParameter.LEVEL_IS_BUILDING_STORY);
                if (notToBeExported != null
                    && notToBeExported.StorageType == StorageType.Integer
                    && notToBeExported.AsInteger() == 0)
                    continue;

                String ifcName = null;
                // Only the first parameter named IfcName (case-insensitive) is used. If it is not
                // a non-blank string, IfcName stays null even when a later parameter has the same
                // name.
                foreach (Parameter p in level.Parameters)
                {
                    var defName = p.Definition?.Name;
                    if (defName == null || !String.Equals(defName, "IfcName", StringComparison.OrdinalIgnoreCase)) continue;
                    if (p.StorageType == StorageType.String && p.HasValue && !String.IsNullOrWhiteSpace(p.AsString()))
                        ifcName = p.AsString();
                    break;
                }
                result.Add(new LevelInfo { Name = level.Name, IfcName = ifcName });
            }
            return result;
        }

        /// <summary>
        /// Any exception from read is logged with the given label and turned into the fallback
        /// value.
        /// </summary>
        private static T Safe<T>(String what, Func<T> read, T fallback)
        {
            try
            {
                return read();
            }
            catch (Exception e)
            {
                ConnectLog.Error("model lezen (" + what + ")", e);
                return fallback;
            }
        }
    }

    /// <summary>
    /// Leest de IFC-exportconfiguraties die als DataStorage-elementen in het bestand bewaard zijn.
    /// </summary>
    internal static class IfcConfigurations
    {
        /// <summary>Schema's die altijd als IFC-configuratie gelden, ongeacht hun naam.</summary>
        private static readonly HashSet<Guid> KnownSchemas = new HashSet<Guid>
        {
            new Guid("A1E672E5-AC88-4933-A019-F9068402CFA7"),
            new Guid("DCB88B13-594F-44F6-8F5D-AE9477305AC4"),
            new Guid("DCB88B13-594F-44F6-8F5D-AE9477305AC3"),
            new Guid("C2A3E6FE-CE51-4F35-8FF1-20C34567B687"),
        };

        /// <summary>
        /// Walks every DataStorage element and each schema on it, and collects options from
        /// readable entities. The results are then deduplicated with IfcConfigReader.Distinct. The
        /// log gets either the names found or counts that show why none were found.
        /// </summary>
        public static List<IfcConfigOption> Read(Document doc)
        {
            var found = new List<IfcConfigOption>();
            // total counts DataStorage elements, unreadable counts schemas that are missing or not
            // readable, and candidates counts schemas recognised as configurations. These three
            // feed only the "none found" log line.
            int total = 0, unreadable = 0, candidates = 0;
            // A set, so a schema used on many elements is listed once in the log.
            var tried = new HashSet<Guid>();

            // De DataStorage-elementen van het bestand.
            foreach (var storage in new FilteredElementCollector(doc).OfClass(typeof(DataStorage))
                                        .Cast<DataStorage>())
            {
                total++;
                IList<Guid> guids;
                // Een DataStorage-element waarvan de schema's niet op te vragen zijn, slaan we over.
                try { guids = storage.GetEntitySchemaGuids(); } catch (Exception) { continue; }

                foreach (var guid in guids)
                {
                    tried.Add(guid);
                    try
                    {
                        var schema = Schema.Lookup(guid);
                        // Counted per element and schema, so one unreadable schema on three
                        // elements adds 3.
                        if (schema == null || !schema.ReadAccessGranted()) { unreadable++; continue; }

                        // Een configuratie herkennen we aan een bekend schema of aan de schemanaam; andere schema's
                        // tellen alleen mee als ze een IFCVersion-veld hebben.
                        bool isConfig = KnownSchemas.Contains(guid)
                            || (schema.SchemaName ?? "").IndexOf("IFCExportConfiguration", StringComparison.OrdinalIgnoreCase) >= 0;
                        if (isConfig) candidates++;
                        var entity = storage.GetEntity(schema);
                        // An entity with no valid data for this schema on this element is skipped.
                        if (entity == null || !entity.IsValid()) continue;
                        var config = FromEntity(schema, entity);
                        // Schemas not recognised as configurations are still accepted when their
                        // fields yield an IFCVersion value.
                        if (config != null && (isConfig || config.Get("IFCVersion") != null)) found.Add(config);
                    }
                    catch (Exception e)
                    {
                        // A failure on one schema is logged, and the loop continues with the next
                        // schema.
                        ConnectLog.Error("IFC-configuratie lezen", e, "Schema " + guid + " overgeslagen.");
                    }
                }
            }

            var distinct = IfcConfigReader.Distinct(found);
            if (distinct.Count > 0)
            {
                ConnectLog.Info("IFC-configuraties", String.Join(", ", distinct.Select(c => c.Name + " (" + c.Source + ")")));
            }
            else
            {
                // Lists at most ten of the tried GUIDs, followed by an ellipsis when there are
                // more.
                ConnectLog.Info("IFC-configuraties", "Geen gevonden. " + total + " DataStorage-elementen, " + tried.Count + " schema-GUID's"
                    + (tried.Count > 0 ? " (" + String.Join(", ", tried.Take(10)) + (tried.Count > 10 ? ", …" : "") + ")" : "")
                    + ", " + candidates + " van revit-ifc, " + unreadable + " niet leesbaar.");
            }
            return distinct;
        }

        /// <summary>
        /// Een entity lezen: een map-veld of een JSON-tekst levert de configuratie direct op; anders worden de losse
        /// enkelvoudige velden verzameld. Array-velden worden niet uitgelezen.
        /// </summary>
        private static IfcConfigOption FromEntity(Schema schema, Entity entity)
        {
            var pairs = new List<KeyValuePair<String, String>>();
            foreach (var field in schema.ListFields())
            {
                // The first non-empty string-to-string map ends the search. A value starting with
                // "{" that parses as JSON wins; otherwise the map itself becomes the option. Pairs
                // gathered from earlier fields are dropped, and later fields are not read.
                if (field.ContainerType == ContainerType.Map && field.KeyType == typeof(String) && field.ValueType == typeof(String))
                {
                    var map = entity.Get<IDictionary<String, String>>(field);
                    if (map == null || map.Count == 0) continue;
                    return map.Values.Where(v => v != null && v.TrimStart().StartsWith("{")).Select(IfcConfigReader.FromJson)
                              .FirstOrDefault(c => c != null) ?? IfcConfigReader.FromMap(map, "map");
                }
                if (field.ContainerType == ContainerType.Simple)
                {
                    var text = ReadSimple(entity, field);
                    if (text == null) continue;
                    // JSON text in a single field is returned at once. If it does not parse, it is
                    // kept as an ordinary field value.
                    if (text.TrimStart().StartsWith("{"))
                    {
                        var config = IfcConfigReader.FromJson(text);
                        if (config != null) return config;
                    }
                    pairs.Add(new KeyValuePair<String, String>(field.FieldName, text));
                }
            }
            // Null when no simple field gave a value, for example a schema with only array fields.
            return pairs.Count == 0 ? null : IfcConfigReader.FromMap(pairs, "velden");
        }

        /// <summary>
        /// Turns one simple field into text: integers in invariant culture, booleans as lower-case
        /// true or false. An invalid ElementId or any other value type gives null, which FromEntity
        /// skips.
        /// </summary>
        private static String ReadSimple(Entity entity, Field field)
        {
            var t = field.ValueType;
            if (t == typeof(String)) return entity.Get<String>(field);
            if (t == typeof(Boolean)) return entity.Get<Boolean>(field) ? "true" : "false";
            if (t == typeof(Int32)) return entity.Get<Int32>(field).ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (t == typeof(Int16)) return entity.Get<Int16>(field).ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (t == typeof(Guid)) return entity.Get<Guid>(field).ToString();
            if (t == typeof(ElementId))
            {
                var id = entity.Get<ElementId>(field);
                return id != null && id != ElementId.InvalidElementId ? IfcExporter.IdText(id) : null;
            }
            return null;
        }
    }
}
