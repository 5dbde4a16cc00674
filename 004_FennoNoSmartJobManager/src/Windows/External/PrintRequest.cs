/*
 * JSON shape of a print request that MessagingManager reads from the PrintRequest channel. The
 * JsonProperty names fix the wire keys, so renaming a C# property leaves them unchanged.
 */
using Newtonsoft.Json;

namespace FennoNo.SmartJobManager.Windows.External
{
    public class PrintRequest
    {
        [JsonProperty("FbJob")]
        public bool FbJob { get; set; }

        [JsonProperty("jobName")]
        public string JobName { get; set; }

        [JsonProperty("pageCount")]
        public int PageCount { get; set; }

        [JsonProperty("colorCount")]
        public int ColorCount { get; set; }

        [JsonProperty("paper")]
        public int Paper { get; set; }

        /// <summary>
        /// Null when the key is absent or null.
        /// </summary>
        [JsonProperty("duplex")]
        public bool? Duplex { get; set; }

        [JsonProperty("copies")]
        public int Copies { get; set; }
    }

}
