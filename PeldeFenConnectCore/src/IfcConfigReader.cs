using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace PeldeFen.Connect.Core
{
    // Leest een exportconfiguratie: uit de inhoud van een `.cfg`-bestand, een plat JSON-object,
    // of uit losse naam/waarde-paren. Een configuratie zonder naam doet niet mee.
    public static class IfcConfigReader
    {
        // Leest de inhoud van een `.cfg`; null als het geen object is.
        public static IfcConfigOption FromJson(string json)
        {
            List<KeyValuePair<string, string>> settings = ParseObject(json);
            return settings == null ? null : Build(settings, "json");
        }

        // Zet losse naam/waarde-paren om, met dezelfde regels als FromJson.
        public static IfcConfigOption FromMap(IEnumerable<KeyValuePair<string, string>> map, string source = "map")
        {
            if (map == null) return null;
            // Pairs with a null key are dropped here, so they never reach Settings, where every
            // key is assumed to be set.
            return Build(map.Where(kv => kv.Key != null).ToList(), source);
        }

        // Een config zonder naam doet niet mee.
        private static IfcConfigOption Build(List<KeyValuePair<string, string>> settings, string source)
        {
            // Only the first "Name" key counts, matched without regard to case. With no such key,
            // FirstOrDefault gives a default pair whose Value is null, so the config is skipped.
            string name = settings.FirstOrDefault(kv => string.Equals(kv.Key, "Name", StringComparison.OrdinalIgnoreCase)).Value;
            if (string.IsNullOrWhiteSpace(name)) return null;
            return new IfcConfigOption { Name = name.Trim(), Source = source, Settings = settings };
        }

        // Schrapt dubbele namen, zonder onderscheid van hoofd- of kleine letters; bij een botsing
        // gaat een uit JSON gelezen configuratie voor.
        public static List<IfcConfigOption> Distinct(IEnumerable<IfcConfigOption> configs)
        {
            return (configs ?? Enumerable.Empty<IfcConfigOption>())
                .Where(c => c != null && !string.IsNullOrWhiteSpace(c.Name))
                .GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.OrderBy(c => c.Source == "json" ? 0 : 1).First())
                .OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        // De platte object-sleutels, of null als het JSON geen object is.
        public static List<KeyValuePair<string, string>> ParseObject(string json)
        {
            // Arrays, scalars and blank input are turned away before parsing, so they never reach
            // the reader's exception path.
            if (string.IsNullOrWhiteSpace(json) ||
                json.TrimStart().Length == 0 || json.TrimStart()[0] != '{') return null;

            XElement xml;
            try
            {
                using (XmlDictionaryReader reader = JsonReaderWriterFactory.CreateJsonReader(
                    Encoding.UTF8.GetBytes(json), XmlDictionaryReaderQuotas.Max))
                    xml = XElement.Load(reader);
            }
            catch (Exception) { return null; }

            if ((string)xml.Attribute("type") != "object") return null;

            var settings = new List<KeyValuePair<string, string>>();
            foreach (XElement member in xml.Elements())
            {
                // The JSON reader puts member names that cannot be XML element names in an `item`
                // attribute. Other names are encoded into the element name, so they are decoded
                // back.
                string key = (string)member.Attribute("item") ?? XmlConvert.DecodeName(member.Name.LocalName);
                string type = (string)member.Attribute("type") ?? "string";
                string value;
                switch (type)
                {
                    case "null": value = null; break;
                    case "object": case "array": value = ToJson(member); break;
                    // Numbers and booleans keep their text as written; for example, true stays
                    // "true".
                    default: value = member.Value; break; // string en number
                }
                settings.Add(new KeyValuePair<string, string>(key, value));
            }
            return settings;
        }

        // Schrijft een genest object of array terug als JSON-tekst; van de attributen gaat alleen
        // het `type` mee.
        private static string ToJson(XElement e)
        {
            // The JSON writer needs the top element to be named "root", so the member's children
            // are moved under a new element with that name.
            var root = new XElement("root",
                e.Attributes().Where(a => a.Name.LocalName == "type"),
                e.Nodes());
            using (var stream = new System.IO.MemoryStream())
            {
                // The writer must be disposed before ToArray so all of its output is in the
                // stream. ownsStream is false so the stream is still readable afterwards.
                using (XmlDictionaryWriter w = JsonReaderWriterFactory.CreateJsonWriter(stream, Encoding.UTF8, ownsStream: false))
                    root.WriteTo(w);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
    }
}
