/*
 * Reply to session creation; session_id is required.
 */
using Newtonsoft.Json;

namespace Uploader
{
    [System.Serializable]
    class SessionId
    {
        [JsonProperty(Required = Required.Always)]
        public long session_id;  //server response
    }
}
