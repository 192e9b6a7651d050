/*
 * Response of the VerifyiTunesActivated command. ITunesDesktopId is set only for NotActivated and
 * is written as a base64 string, or as null otherwise.
 */
using Newtonsoft.Json;

namespace ValsaRex.ITunes.VerifyiTunesActivated
{
    public class VerifyiTunesActivatedResponse
    {
        public const string VerifyiTunesActivatedCommandName = "VerifyiTunesActivated";

        [JsonProperty(PropertyName = "Result")]
        public VerifyiTunesActivatedResult Result { get; set; }

        [JsonProperty(PropertyName = "ITunesDesktopId")]
        public byte[] ITunesDesktopId { get; set; }

        [JsonProperty(PropertyName = "Error")]
        public string Error { get; set; }

        public enum VerifyiTunesActivatedResult
        {
            Activated,
            Failed,
            NoInput,
            NotActivated
        }
    }
}
