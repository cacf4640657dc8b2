using PeldeFen.Connect.Core;

namespace PeldeFen.Connect.Revit
{
    /// <summary>Een projectmodel in de keuzelijst op de startpagina, met zijn actuele versie als dat al bekend is.</summary>
    public sealed class ModelChoice
    {
        public ModelChoice(ModelInfo m)
        {
            Model = m;
        }

        public ModelInfo Model { get; }
        /// <summary>
        /// Adds the version suffix only when the latest version is already known.
        /// </summary>
        public string Label => Model.DisplayName + (Model.Latest != null ? Tx.F("publish.currentVersion", Model.Latest.Number) : "");
    }
}
