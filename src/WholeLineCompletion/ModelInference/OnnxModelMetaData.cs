/*
 * Model metadata read from JSON; a property absent from the JSON keeps its initializer, such as
 * MaxInputSize 512 and an empty ModelName.
 */
namespace Microsoft.VisualStudio.IntelliCode.WholeLineCompletion.ModelInference
{
    using Newtonsoft.Json;

    public class OnnxModelMetaData
    {
        [JsonProperty("ModelName")]
        public string ModelName = string.Empty;

        [JsonProperty("MaxInputSize")]
        public double MaxInputSize = 512;

        [JsonProperty("LicenseTerm")]
        public string LicenseTerm;

        [JsonProperty("Version")]
        public string Version;

        [JsonProperty("ConfidenceThreshold")]
        public double ConfidenceThreshold;
    }
}
