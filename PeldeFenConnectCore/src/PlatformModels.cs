/*
 * Defines the data contracts that map the platform's JSON messages onto .NET objects for a
 * DataContract serializer: the user, projects with their models, model versions, and the requests
 * and replies of a chunked upload. Each DataMember Name is the exact JSON key, so a key spelled
 * differently is skipped when reading and the property keeps its default. Only two members hold
 * logic: DisplayName adds the discipline text from Disciplines.Display, and IsFinished treats the
 * status strings "klaar" and "fout" as final, comparing them exactly and case-sensitively.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PeldeFen.Connect.Core
{
    // De berichten van het platform, met de JSON-namen die het platform gebruikt.
    [DataContract]
    public sealed class UserInfo
    {
        [DataMember(Name = "name")] public string Name { get; set; }
        /// <summary>
        /// A long, so limits above 2 GiB fit; a reply without this key leaves it 0.
        /// </summary>
        [DataMember(Name = "maxUploadBytes")] public long MaxUploadBytes { get; set; }
    }

    [DataContract]
    public sealed class ProjectInfo
    {
        [DataMember(Name = "id")] public string Id { get; set; }
        [DataMember(Name = "name")] public string Name { get; set; }
        [DataMember(Name = "canPublish")] public bool CanPublish { get; set; }
        /// <summary>
        /// Only filled when one project is asked for.
        /// </summary>
        [DataMember(Name = "models", EmitDefaultValue = false)] public List<ModelInfo> Models { get; set; }
    }

    [DataContract]
    public sealed class ModelInfo
    {
        [DataMember(Name = "id")] public string Id { get; set; }
        [DataMember(Name = "name")] public string Name { get; set; }
        [DataMember(Name = "discipline", EmitDefaultValue = false)] public string Discipline { get; set; }
        /// <summary>
        /// EmitDefaultValue false means a null Latest is left out when the object is written,
        /// rather than sent as null.
        /// </summary>
        [DataMember(Name = "latest", EmitDefaultValue = false)] public VersionInfo Latest { get; set; }

        // De naam in de modellijst, met de discipline in de gekozen taal.
        public string DisplayName
        {
            get
            {
                // When Display gives null the name stands alone; otherwise a model named "Hal"
                // whose discipline text is "X" shows as "Hal (X)".
                var discipline = Disciplines.Display(Discipline);
                return discipline == null ? Name : Name + " (" + discipline + ")";
            }
        }
    }

    [DataContract]
    public sealed class VersionInfo
    {
        [DataMember(Name = "id")] public string Id { get; set; }
        [DataMember(Name = "number")] public int Number { get; set; }
        [DataMember(Name = "status")] public string Status { get; set; }
        [DataMember(Name = "statusText", EmitDefaultValue = false)] public string StatusText { get; set; }
        [DataMember(Name = "error", EmitDefaultValue = false)] public string Error { get; set; }
        [DataMember(Name = "contentWarning", EmitDefaultValue = false)] public string ContentWarning { get; set; }

        // Klaar of fout: de verwerking is voorbij.
        public bool IsFinished => Status == "klaar" || Status == "fout";
    }

    [DataContract]
    public sealed class UploadInitRequest
    {
        /// <summary>
        /// Order fixes the written sequence as fileName, size, meta; without it the serializer
        /// would order the members alphabetically.
        /// </summary>
        [DataMember(Name = "fileName", Order = 1)] public string FileName { get; set; }
        [DataMember(Name = "size", Order = 2)] public long Size { get; set; }
        [DataMember(Name = "meta", Order = 3)] public PublishMeta Meta { get; set; }
    }

    [DataContract]
    public sealed class UploadInitResponse
    {
        [DataMember(Name = "uploadId")] public string UploadId { get; set; }
        [DataMember(Name = "chunkSize")] public long ChunkSize { get; set; }
        [DataMember(Name = "maxChunk")] public long MaxChunk { get; set; }
        [DataMember(Name = "maxUpload")] public long MaxUpload { get; set; }
        /// <summary>
        /// Nullable, unlike the other numbers: a reply without size reads as null instead of 0, so
        /// an unknown size can be told apart from an empty file.
        /// </summary>
        [DataMember(Name = "size")] public long? Size { get; set; }
        /// <summary>
        /// The byte count the upload already holds, which is where sending can continue.
        /// </summary>
        [DataMember(Name = "received")] public long Received { get; set; }
    }

    [DataContract]
    public sealed class ChunkResponse
    {
        [DataMember(Name = "received")] public long Received { get; set; }
    }

    // Wat de ingedrukte knop doet na de controle vooraf.
    public enum PublishGateResult
    {
        /// <summary>
        /// Go is value 0, the enum's default, so an unset PublishGateResult reads as Go.
        /// </summary>
        Go,
        Unchanged,
        Blocked,
    }
}
