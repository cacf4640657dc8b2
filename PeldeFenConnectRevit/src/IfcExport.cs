/*
 * Exports a Revit document to an IFC file in a given folder and returns where it landed and with
 * which schema, view and configuration. Export follows one of two paths: a non-standard config
 * builds its options from the config's settings and gets a single attempt, while the standard path
 * tries IFC4 Reference View and then IFC2x3 CV2 with fixed options until one yields a file. Every
 * attempt goes through Run, which clears old .ifc files, opens a transaction, applies
 * PropertyFlags to the in-session IFC parameter template, exports, restores the template and rolls
 * the transaction back. Failures reach the caller as PeldeFenException with a translated message.
 * The remaining helpers parse phase ids and versions and derive the file name from the model name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using PeldeFen.Connect.Core;

namespace PeldeFen.Connect.Revit
{
    /// <summary>
    /// OnlyTriangulation is set true only by the standard path, which is also the only path that
    /// adds the UseOnlyTriangulation option itself.
    /// </summary>
    public sealed class IfcExportResult
    {
        public string FilePath { get; set; }              // volledig pad, ter bevestiging
        public string Schema { get; set; }                // leesbare schemaversie
        public string ViewName { get; set; }              // null bij het gehele model
        public string ConfigName { get; set; }
        public bool OnlyTriangulation { get; set; }
    }

    /// <summary>
    /// IFC-export: 3D-weergave zetten, exporteren, controleren of er een geldig bestand is.
    /// </summary>
    public static class IfcExporter
    {
        /// <summary>
        /// StandardOptions sets this key to "true"; on the config path it appears only if the
        /// config's own exporter options contain it.
        /// </summary>
        public const string OnlyTriangulationOption = "UseOnlyTriangulation";

        /// <summary>
        /// Counts non-type elements in the view, or in the whole document when the view is null or
        /// a template; any exception is logged and returns 0, so 0 can mean either an empty scope
        /// or a failure.
        /// </summary>
        public static int CountElements(Document doc, View3D view)
        {
            try
            {
                var collector = view != null && !view.IsTemplate
                    ? new FilteredElementCollector(doc, view.Id)
                    : new FilteredElementCollector(doc);
                return collector.WhereElementIsNotElementType().GetElementCount();
            }
            catch (Exception ex) { ConnectLog.Error("elementen tellen", ex); return 0; }
        }

        /// <summary>Exporteert en geeft het geldige bestand terug. Faalt with PeldeFenException.</summary>
        public static IfcExportResult Export(Document doc, string folder, View3D view, IfcConfigOption config, ElementId phaseId)
        {
            // Any .ifc already in this folder is deleted by Run before each attempt.
            Directory.CreateDirectory(folder);
            string baseName = SafeFileName(ModelName(doc));
            if (view != null && view.IsTemplate) view = null;        // een sjabloon geeft geen geldige 3D-weergave
            // For example, a model name " Tower A.rvt " becomes "Tower A" through SafeFileName,
            // giving "Tower A.ifc".
            string fileName = baseName + ".ifc";
            // A non-standard config gets no fallback to the standard versions: a null path and an
            // exception both end in PeldeFenException naming the config.
            if (config != null && !config.IsStandard)
            {
                Exception configFault = null;
                try
                {
                    string schemaName;
                    var options = ConfigOptions(doc, config, phaseId, out schemaName);
                    string path = Run(doc, folder, fileName, options, view, PropertyFlags.FromConfig(config));
                    if (path != null)
                        return new IfcExportResult { FilePath = path, Schema = schemaName,
                            ViewName = view != null ? view.Name : null, ConfigName = config.Name };
                }
                catch (Exception ex) { configFault = ex; }
                throw new PeldeFenException(configFault != null
                    ? Tx.F("export.configFailedWith", config.Name, configFault.Message)
                    : Tx.F("export.configFailed", config.Name), configFault);
            }
            // Keeps only the most recent exception; if IFC4RV throws and IFC2x3 then returns null
            // without throwing, the message still reports the IFC4RV error.
            Exception last = null;
            // The order matters: IFC4 Reference View is tried first, and IFC2x3 CV2 is used only
            // when that attempt fails.
            foreach (var version in new[] { IFCVersion.IFC4RV, IFCVersion.IFC2x3CV2 })
            {
                try
                {
                    string path = Run(doc, folder, fileName, StandardOptions(version, phaseId), view, PropertyFlags.Standard);
                    if (path != null)
                        return new IfcExportResult { FilePath = path, Schema = VersionName(version),
                            ViewName = view != null ? view.Name : null,
                            ConfigName = IfcConfigOption.StandardName, OnlyTriangulation = true };
                }
                catch (Exception ex) { last = ex; }
            }
            throw new PeldeFenException(last != null ? Tx.F("export.failedWith", last.Message) : Tx.T("export.failed"), last);
        }

        /// <summary>
        /// Fixed standard options: base quantities on, no wall or column splitting, no space
        /// boundaries, common and internal Revit property sets, rooms in view, and triangulated
        /// geometry only.
        /// </summary>
        private static IFCExportOptions StandardOptions(IFCVersion version, ElementId phaseId)
        {
            var options = new IFCExportOptions
            {
                FileVersion = version,
                ExportBaseQuantities = true,
                WallAndColumnSplitting = false,
                SpaceBoundaryLevel = 0,
            };
            options.AddOption("ExportInternalRevitPropertySets", "true");
            options.AddOption("ExportIFCCommonPropertySets", "true");
            options.AddOption("ExportRoomsInView", "true");
            options.AddOption("IncludeSiteElevation", "false");
            options.AddOption("ExportPartsAsBuildingElements", "false");
            options.AddOption(OnlyTriangulationOption, "true");
            // A phase is added only for a real id; without one the exporter chooses the phase
            // itself.
            if (phaseId != null && phaseId != ElementId.InvalidElementId)
                options.AddOption("ActivePhaseId", IdText(phaseId));
            return options;
        }

        internal static IFCExportOptions ConfigOptions(Document doc, IfcConfigOption config, ElementId phaseOverride, out string schema)
        {
            var options = new IFCExportOptions();
            // A missing or unparsable IFCVersion falls back to IFC2x3 CV2, and schema reports the
            // version actually used.
            var version = ParseVersion(config.Get("IFCVersion"));         // gemeld; aanname is IFC2x3 CV2.0
            options.FileVersion = version ?? IFCVersion.IFC2x3CV2;
            schema = VersionName(options.FileVersion);
            int? levels = config.GetInt("SpaceBoundaries");
            // Values outside 0 to 2 are ignored, leaving the exporter's default boundary level in
            // place.
            if (levels.HasValue && levels.Value >= 0 && levels.Value <= 2) options.SpaceBoundaryLevel = levels.Value;
            bool? baseq = config.GetBool("ExportBaseQuantities");
            if (baseq.HasValue) options.ExportBaseQuantities = baseq.Value;
            bool? split = config.GetBool("SplitWallsAndColumns");
            if (split.HasValue) options.WallAndColumnSplitting = split.Value;

            // Keys are compared case-insensitively, so a later key differing only in case
            // overwrites an earlier one, and the ActivePhaseId set below replaces the config's
            // value whatever its casing.
            var pairs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in config.ExporterOptions()) pairs[kv.Key] = kv.Value;
            // De 3D-weergave is fase-gebonden; een losse fase wint van de instelling.
            ElementId phase = phaseOverride != null && phaseOverride != ElementId.InvalidElementId
                ? phaseOverride
                : PhaseFromConfig(doc, config);
            // When neither the override nor the config names a Phase element, any ActivePhaseId
            // already in the config's exporter options is passed on unchanged.
            if (phase != null) pairs["ActivePhaseId"] = IdText(phase);
            foreach (var kv in pairs) options.AddOption(kv.Key, kv.Value);
            return options;
        }

        /// <summary>Het uitgekozen actieve-fase-id uit een config (als element, niet als getal).</summary>
        internal static ElementId PhaseFromConfig(Document doc, IfcConfigOption config)
        {
            // Returns the id only when it parses as a positive number and the document element
            // with that id is a Phase; otherwise, or on an exception, it returns null.
            ElementId id = ParseId(config == null ? null : config.Get("ActivePhaseId"));
            if (id == null) return null;
            try { return doc.GetElement(id) is Phase ? id : null; } catch (Exception) { return null; }
        }

        internal static IFCVersion? ParseVersion(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            IFCVersion v;
            // Matching ignores case and surrounding spaces; IsDefined rejects numeric text such as
            // "999", which TryParse accepts even when no member has that value.
            if (Enum.TryParse(value.Trim(), true, out v) && Enum.IsDefined(typeof(IFCVersion), v)) return v;
            return null;
        }

        public static string VersionName(IFCVersion v)
        {
            switch (v)
            {
                case IFCVersion.IFC4RV: return "IFC4 Reference View";
                case IFCVersion.IFC4DTV: return "IFC4 Design Transfer View";
                case IFCVersion.IFC2x3CV2: return "IFC2x3 Coordination View 2.0";
                // Versions without a readable name fall back to the enum member name.
                default: return v.ToString();
            }
        }

        /// <summary>Ruimt de map op, exporteert en geeft het volledige pad terug (null bij mislukking).
        /// Slaat de eigenschappen tijdelijk op het sjabloon toe volgens het uitgekozen blok en zet ze daarna terug.</summary>
        private static string Run(Document doc, string folder, string fileName, IFCExportOptions opt, View3D view, PropertyFlags props)
        {
            // Clearing the folder means the fallback lookup below can only find a file from this
            // export; an error deleting a locked file propagates to Export's catch.
            foreach (string stale in Directory.GetFiles(folder, "*.ifc")) File.Delete(stale);
            // FilterViewId limits the export to what the view shows; without a view the whole
            // model is exported.
            if (view != null) opt.FilterViewId = view.Id;
            bool done;
            // Geen subtransactie: de transactie wordt na de export altijd teruggedraaid.
            using (var write = new Transaction(doc, Tx.T("export.transaction")))
            {
                // Template changes happen inside this transaction, and the finally rolls it back
                // whenever it is still started, so the document is left unchanged whether Export
                // succeeds or throws.
                write.Start();
                try
                {
                    // restore is null when the template could not be set; the export still runs
                    // with the template as it was.
                    Action restore = props.ApplyToTemplate(doc);
                    try { done = doc.Export(folder, fileName, opt); }
                    finally { if (restore != null) restore(); }
                }
                finally { if (write.GetStatus() == TransactionStatus.Started) write.RollBack(); }
            }
            string path = Path.Combine(folder, fileName);
            // If the exporter wrote under another name, the first .ifc in the cleared folder is
            // taken instead.
            if (!File.Exists(path)) path = Directory.GetFiles(folder, "*.ifc").FirstOrDefault();
            // A result needs the export call to return true and a non-empty file; otherwise null
            // is returned, which Export treats as a failed attempt.
            return done && path != null && new FileInfo(path).Length > 0 ? path : null;
        }

        /// <summary>
        /// Invariant culture keeps group separators out of the id, so 12345 becomes "12345".
        /// </summary>
        public static string IdText(ElementId id) { return id.Value.ToString(CultureInfo.InvariantCulture); }

        /// <summary>Een element-id uit tekst; null bij ontbreken of als hij geen positieve getal is.</summary>
        public static ElementId ParseId(string text)
        {
            long value;
            // For example, " 42 " gives ElementId 42, while "0", "-1", "abc" and null all give
            // null.
            if (!long.TryParse((text ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) || value <= 0)
                return null;
            return new ElementId(value);
        }

        /// <summary>Modelnaam voor het bestand: zonder .rvt en geschoond van tekens die op schijf ongeldig zijn.</summary>
        public static string SafeFileName(string title)
        {
            // For example, "a/b.rvt" becomes "a_b". Trailing dots and spaces are trimmed, names
            // are cut to 100 characters, and an empty result becomes "model".
            string name = (title ?? "").Trim();
            if (name.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase)) name = name.Substring(0, name.Length - 4);
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            name = name.Trim(' ', '.');
            if (name.Length > 100) name = name.Substring(0, 100);
            return name.Length == 0 ? "model" : name;
        }

        /// <summary>Modelnaam zoals zij op de schijf staat: van het centrale model als dat er is, anders van de titel.</summary>
        public static string ModelName(Document doc)
        {
            // Prefers the central model's path so the file is named after the central model, then
            // the document title, then "Model" when FromPath returns null.
            string path = CentralPath(doc);
            string name = path != null ? ModelNames.FromPath(path) : null;
            return name ?? ModelNames.FromPath(doc.Title) ?? "Model";
        }

        /// <summary>Pad van het centrale model (null bij niet-werkset of losgemaakt).</summary>
        public static string CentralPath(Document doc)
        {
            try
            {
                // Non-workshared and detached documents have no central path; any error while
                // reading it is logged and gives null.
                if (doc.IsWorkshared && !doc.IsDetached)
                {
                    ModelPath cp = doc.GetWorksharingCentralModelPath();
                    if (cp != null) return ModelPathUtils.ConvertModelPathToUserVisiblePath(cp);
                }
            }
            catch (Exception ex) { ConnectLog.Error("modelnaam", ex, "Naam van het centrale model niet te lezen; titel gebruikt."); }
            return null;
        }
    }

    /// <summary>
    /// Welke eigenschapsgroepen het IFC-bestand krijgt (blok IFC-eigenschappen). Bij het standaardblok
    /// Revit-parameters, IFC-eigenschapssets en basishoeveelheden aan; bij een ander blok volgens dat blok.
    /// </summary>
    internal sealed class PropertyFlags
    {
        public bool RevitParameters { get; private set; }
        public bool CommonPropertySets { get; private set; }
        public bool BaseQuantities { get; private set; }
        public bool MaterialParameters { get; private set; }
        public bool Schedules { get; private set; }

        /// <summary>
        /// Returns a new instance each time, with material parameters and schedules off.
        /// </summary>
        public static PropertyFlags Standard { get { return new PropertyFlags { RevitParameters = true, CommonPropertySets = true, BaseQuantities = true }; } }

        public static PropertyFlags FromConfig(IfcConfigOption config)
        {
            // A missing key, or a null config, turns Revit parameters and common property sets on
            // and everything else off.
            return new PropertyFlags
            {
                RevitParameters = config?.GetBool("ExportInternalRevitPropertySets") ?? true,
                CommonPropertySets = config?.GetBool("ExportIFCCommonPropertySets") ?? true,
                BaseQuantities = config?.GetBool("ExportBaseQuantities") ?? false,
                MaterialParameters = config?.GetBool("ExportMaterialPsets") ?? false,
                Schedules = config?.GetBool("ExportSchedulesAsPsets") ?? false,
            };
        }

        /// <summary>Zet deze eigenschappen op het sjabloon en geeft het terugzetten terug (null bij mislukking).</summary>
        public Action ApplyToTemplate(Document doc)
        {
            try
            {
                IFCParameterTemplate template = IFCParameterTemplate.GetOrCreateInSessionTemplate(doc);
                if (template == null) return null;
                // All five old values are saved so the returned action can restore them exactly.
                bool oldRevit = template.ExportRevitElementParameters;
                bool oldIfc = template.ExportIFCCommonPropertySets;
                bool oldQuant = template.ExportIFCBaseQuantities;
                bool oldMat = template.ExportRevitMaterialParameters;
                bool oldSched = template.ExportRevitSchedules;
                string oldValue = "Revit " + oldRevit + ", IFC " + oldIfc + ", hoeveelheden " + oldQuant;
                template.ExportRevitElementParameters = RevitParameters;
                template.ExportIFCCommonPropertySets = CommonPropertySets;
                template.ExportIFCBaseQuantities = BaseQuantities;
                template.ExportRevitMaterialParameters = MaterialParameters;
                template.ExportRevitSchedules = Schedules;
                ConnectLog.Info("export", "Eigenschappensjabloon Revit 2026 (tijdelijk): was " + oldValue
                    + "; nu Revit " + RevitParameters + ", IFC " + CommonPropertySets + ", hoeveelheden " + BaseQuantities + ".");
                // The restore action catches and logs its own errors, so it cannot throw out of
                // Run's finally.
                return () => { try
                {
                    template.ExportRevitElementParameters = oldRevit;
                    template.ExportIFCCommonPropertySets = oldIfc;
                    template.ExportIFCBaseQuantities = oldQuant;
                    template.ExportRevitMaterialParameters = oldMat;
                    template.ExportRevitSchedules = oldSched;
                }
                catch (Exception terug) { ConnectLog.Error("eigenschappensjabloon terugzetten", terug); } };
            }
            catch (Exception ex)
            {
                ConnectLog.Error("eigenschappensjabloon", ex, "Export gaat door; controleer of de eigenschappen in PeldeFen staan.");
                // Returning null lets the export go ahead with the template unchanged.
                return null;
            }
        }
    }
}
