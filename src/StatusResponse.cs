using Newtonsoft.Json;

namespace Uploader
{
    /// <summary>
    /// Server error body. None of its fields is required, so absent ones keep their defaults.
    /// </summary>
    [System.Serializable]
    class StatusResponseError
    {
        [JsonProperty]
        public string message;          //Error message to be shown to the end user. This field is always present.

        [JsonProperty]
        public string type;             //Error type. This field is always present.

        [JsonProperty]
        public int code;                //Error code. This field is always present.

        [JsonProperty]
        public int error_subcode;       //Detailed error code to differentiate the same error.

        [JsonProperty]
        public string error_user_title; //[optional] Error title to be shown to the end user. This title can change the language to match that of the user.

        [JsonProperty]
        public string error_user_msg;   //[optional] Error message to be shown to the end user. This message can change the language to match that of the user.

        [JsonProperty]
        public string fbtrace_id;       //Internal support identifier. When reporting a bug related to the returned error, include this value.
    }


    [System.Serializable]
    class StatusResponse
    {
        /// <summary>
        /// Defaults to false when absent, so a reply without it counts as failure.
        /// </summary>
        [JsonProperty]
        public bool success;  //server response
        //Failure
        [JsonProperty]
        public StatusResponseError error;

        public override string ToString()
        {
            // Shows the error when one is present, otherwise the success flag.
            return (error == null) ? "[StatusResponse] success = " + success : "[StatusResponse] ERROR #" + error.code + " " + error.message + " type " + error.type + ")";
        }
    }
}
