/*
 * Reply to the hash check: a list pairing each content hash, sent as key, with the segment id the
 * server holds for it, sent as value.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Uploader
{
    [System.Serializable]
    class SegmentIdElement
    {
        [JsonProperty(PropertyName = "key", Required = Required.Always)]
        public string sha256;
        [JsonProperty(PropertyName = "value")]
        public long segmentId;
    };

    [System.Serializable]
    class SegmentIds
    {
        public List<SegmentIdElement> segment_ids = null;
    };
}
