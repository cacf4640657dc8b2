using System.Collections.Generic;
using PeldeFen.Connect.Core;

namespace PeldeFen.Connect.Revit;

/// <summary>
/// The read/export surface that the publish window uses for the open
/// document, keeping Revit types out of the window.
/// </summary>
public interface IPublishModel
{
    // The open model's name and the key its remembered choices go under, and the
    // view/config/phase picker options.
    string ModelName { get; }
    string ModelKey { get; }
    IList<ExportViewOption> Views { get; }
    /// <summary>
    /// This is only a key, not an ExportViewOption, so a caller has to look it up in Views to
    /// preselect the active view.
    /// </summary>
    string ActiveViewKey { get; }
    IList<IfcConfigOption> Configs { get; }
    IList<PhaseOption> Phases { get; }
    /// <summary>
    /// Levels sit among the picker lists but nothing here takes a LevelInfo back, so they serve as
    /// information only.
    /// </summary>
    IList<LevelInfo> Levels { get; }

    // Human-readable text describing a config.
    string DescribeConfig(IfcConfigOption config);

    // The element count for a picked view.
    int CountElements(ExportViewOption view);

    // Reads the document state and the shared coordinates.
    DocumentState ReadDocumentState();

    ProjectCoordinates ReadCoordinates();

    // Exports the `view` to IFC under `folder` with `config` and `phase`.
    IfcExportResult Export(string folder, ExportViewOption view, IfcConfigOption config, PhaseOption phase);
}
