using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace PeldeFen.Connect.Core
{
    // JSON van en naar de [DataContract]-klassen, zonder externe bibliotheek.
    public static class Json
    {
        static readonly DataContractJsonSerializerSettings Settings =
            new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true };

        /// <summary>
        /// Serializes with the runtime type of the value, so the JSON names of its data members are used.
        /// </summary>
        public static string Serialize(object value)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(value.GetType(), Settings).WriteObject(stream, value);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// Throws on text that is not JSON of this shape; callers wrap the failure themselves.
        /// </summary>
        public static T Deserialize<T>(string json)
        {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json ?? "")))
                return (T)new DataContractJsonSerializer(typeof(T), Settings).ReadObject(stream);
        }

        // Het `detail` uit een foutantwoord van het platform; null bij elk ander antwoord.
        public static string TryDetail(string body)
        {
            if (string.IsNullOrWhiteSpace(body) || body.TrimStart()[0] != '{') return null;
            try
            {
                var detail = Deserialize<ErrorBody>(body)?.Detail;
                return string.IsNullOrWhiteSpace(detail) ? null : detail;
            }
            catch (Exception) { return null; } // geen tekst als detail, of geen JSON
        }
    }
}
