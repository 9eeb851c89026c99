/*
 * Reply to a segment upload; segment_id is required.
 */
using Newtonsoft.Json;

namespace Uploader
{
    [System.Serializable]
    class SegmentId
    {
        [JsonProperty(Required = Required.Always)]
        public long segment_id;  //server response
    }
}
