using System.Collections.Generic;
using Evtalor.Logging;
using Newtonsoft.Json;

namespace ValsaRex.EvtalorReadyDevices.CancelTransfer
{
    /// <summary>
    /// Handles the CancelTransfer command by recording the requested ASIN in a process-wide list
    /// that transfer code polls.
    /// </summary>
    public class CancelTransferCommand : ICommandInterface
    {
        public bool Supports(string commandName)
        {
            return commandName == CancelTransferResponse.CancelTransferCommandName;
        }

        /// <summary>
        /// Every path returns a serialized response and none throws: empty input or an empty ASIN
        /// gives NoInput, bad JSON gives Failed.
        /// </summary>
        public string Process(string json)
        {
            Log.WriteInfo(nameof(CancelTransferCommand) + ".Process start");

            var response = new CancelTransferResponse
            {
                Error = string.Empty
            };
            // Checked before deserializing, so an empty body reports NoInput rather than Failed.
            if (string.IsNullOrEmpty(json))
            {
                Log.WriteError(nameof(CancelTransferCommand) + ".Process input json is null or empty");
                response.Error = "Process: input json is null or empty";
                response.Result = CancelTransferResponse.CancelTransferResult.NoInput;

                return JsonConvert.SerializeObject(response);
            }

            CancelTransferRequest request;
            try
            {
                request = JsonConvert.DeserializeObject<CancelTransferRequest>(json);
            }
            catch (System.Exception e)
            {
                Log.WriteError(nameof(CancelTransferCommand) + ".Process exception in JsonConvert.DeserializeObject", e);

                Program.LogException("Exception", e);
                // The error text includes the full exception and the raw input JSON, so the
                // response can grow with the input.
                response.Error = $"Process json deserialize exception: {e}. json - {json}";
                response.Result = CancelTransferResponse.CancelTransferResult.Failed;

                return JsonConvert.SerializeObject(response);
            }

            // The literal "null" deserializes to a null request, which reports NoInput too.
            if (string.IsNullOrEmpty(request?.Asin))
            {
                Log.WriteError(nameof(CancelTransferCommand) + ".Process asin is null or empty");
                response.Error = "Process: asin is null or empty";
                response.Result = CancelTransferResponse.CancelTransferResult.NoInput;

                return JsonConvert.SerializeObject(response);
            }

            // Adding an ASIN that is already listed has no effect, so repeated cancel requests are
            // reported as Success.
            AddAsinToCancelTransferList(request.Asin);

            response.Result = CancelTransferResponse.CancelTransferResult.Success;

            return JsonConvert.SerializeObject(response);
        }

        // Static data to manage list of ASINs to cancel its transfer to the device
        private static readonly List<string> AsinsToCancelTransferList = new List<string>();

        // Adds the given ASIN to the list of ASINs to cancel the transfer
        private static void AddAsinToCancelTransferList(string asin)
        {
            // The list is static and shared by all threads, so every access takes this same lock.
            lock (AsinsToCancelTransferList)
            {
                if (AsinsToCancelTransferList.Contains(asin) == false)
                {
                    AsinsToCancelTransferList.Add(asin);
                }
            }
        }

        // Removes the given ASIN from the list of ASINs to cancel the transfer
        // This function should be called right before actual transfer of an ASIN starts
        public static bool RemoveAsinFromCancelTransferList(string asin)
        {
            // Returns false when the ASIN was not listed, meaning no cancel was pending for it.
            lock (AsinsToCancelTransferList)
            {
                return AsinsToCancelTransferList.Remove(asin);
            }
        }

        // Gets a value indicating whether the given ASIN is in the cancel request list
        // This function should be periodically called after the transfer is started to check if the cancellation request is sent by the main app
        public static bool IsAsinInCancelTransferList(string asin)
        {
            lock (AsinsToCancelTransferList)
            {
                // A check only; it leaves the ASIN in the list, so it keeps reporting true until
                // it is removed.
                return AsinsToCancelTransferList.Contains(asin);
            }
        }
    }
}
