using System.Runtime.Serialization;

namespace PeldeFen.Connect.Core
{
    // De voorinstelling van één model: de keuzes die bij dat model horen, zodat ze terugkomen als
    // het model weer verschijnt.
    [DataContract]
    public sealed class ModelPrefs
    {
        // De identiteit van het model.
        [DataMember(Name = "key", Order = 1)]
        public string Key { get; set; }

        /// <summary>
        /// Every member after key is left out of the file when null and comes back as null. The
        /// JSON names, not the property names, are what the file stores.
        /// </summary>
        [DataMember(Name = "viewKey", Order = 2, EmitDefaultValue = false)]
        public string ViewKey { get; set; }

        [DataMember(Name = "viewName", Order = 3, EmitDefaultValue = false)]
        public string ViewName { get; set; }

        /// <summary>
        /// The file uses "config". Renaming the property is harmless, but changing this name makes
        /// existing files lose the value.
        /// </summary>
        [DataMember(Name = "config", Order = 4, EmitDefaultValue = false)]
        public string ConfigName { get; set; }

        [DataMember(Name = "phase", Order = 5, EmitDefaultValue = false)]
        public string PhaseKey { get; set; }

        // De laatste uitkomst, onthouden met de keuze die daaraan hoort.
        [DataMember(Name = "lastElements", Order = 6, EmitDefaultValue = false)]
        public int? LastElements { get; set; }

        [DataMember(Name = "lastView", Order = 7, EmitDefaultValue = false)]
        public string LastViewName { get; set; }

        [DataMember(Name = "lastExportSeconds", Order = 8, EmitDefaultValue = false)]
        public double? LastExportSeconds { get; set; }
    }
}
