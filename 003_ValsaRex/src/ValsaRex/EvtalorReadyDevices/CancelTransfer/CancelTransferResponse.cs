/*
 * Request and response shapes that CancelTransferCommand deserializes from JSON and serializes
 * back.
 */
namespace ValsaRex.EvtalorReadyDevices.CancelTransfer
{
    public class CancelTransferRequest
    {
        public string Asin { get; set; }
    }

    public class CancelTransferResponse
    {
        public enum CancelTransferResult
        {
            Success,
            Failed,
            NoInput
        }

        /// <summary>
        /// nameof yields "CancelTransfer", the name CancelTransferCommand.Supports compares
        /// against.
        /// </summary>
        public const string CancelTransferCommandName = nameof(CancelTransfer);

        public CancelTransferResult Result { get; set; }

        public string Error { get; set; }
    }
}
