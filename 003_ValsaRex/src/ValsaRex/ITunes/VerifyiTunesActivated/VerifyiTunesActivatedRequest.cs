/*
 * Request of the VerifyiTunesActivated command; GroupId must be positive.
 */
using Newtonsoft.Json;

namespace ValsaRex.ITunes.VerifyiTunesActivated
{
    public class VerifyiTunesActivatedRequest
    {
        [JsonProperty(PropertyName = "GroupId")]
        public int GroupId { get; set; }
    }
}
