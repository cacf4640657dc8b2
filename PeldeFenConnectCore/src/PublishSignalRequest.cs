/*
 * Data contract for one progress signal, serialized with the member names and order given. ModelId
 * and Outcome are left out when null.
 */
using System.Runtime.Serialization;

namespace PeldeFen.Connect.Core
{
    // Het voortgangssignaal van één publicatie.
    [DataContract]
    public sealed class PublishSignalRequest
    {
        [DataMember(Name = "runId", Order = 1)]
        public string RunId { get; set; }

        [DataMember(Name = "modelId", Order = 2, EmitDefaultValue = false)]
        public string ModelId { get; set; }

        [DataMember(Name = "modelName", Order = 3)]
        public string ModelName { get; set; }

        /// <summary>
        /// At least 1 as built by PublishRunSignal, counting from 1 in the order of
        /// PublishStepTimes.Names.
        /// </summary>
        [DataMember(Name = "step", Order = 4)]
        public int Step { get; set; }

        [DataMember(Name = "startedAt", Order = 5)]
        public string StartedAt { get; set; }

        /// <summary>
        /// Seconds per step up to the current one, rounded to tenths. As built by PublishRunSignal,
        /// its length equals Step.
        /// </summary>
        [DataMember(Name = "stepSeconds", Order = 6)]
        public double[] StepSeconds { get; set; }

        [DataMember(Name = "outcome", Order = 7, EmitDefaultValue = false)]
        public string Outcome { get; set; }
    }
}
