/*
 * Handles the VerifyiTunesActivated command: it reads a GroupId from JSON, asks
 * ITunesActivationHelper whether activation holds for that group and returns a serialized
 * VerifyiTunesActivatedResponse. Bad input, parse errors and helper exceptions each map to a
 * result value instead of propagating.
 */
using System;
using Evtalor.Logging;
using Newtonsoft.Json;

namespace ValsaRex.ITunes.VerifyiTunesActivated
{
    public class VerifyiTunesActivatedCommand : ICommandInterface
    {
        /// <summary>
        /// Exact, case-sensitive match on VerifyiTunesActivatedCommandName.
        /// </summary>
        public bool Supports(string commandName)
        {
            return commandName == VerifyiTunesActivatedResponse.VerifyiTunesActivatedCommandName;
        }

        public string Process(string json)
        {
            Log.WriteInfo("VerifyiTunesActivatedCommand.Process start");
            var response = new VerifyiTunesActivatedResponse { Error = string.Empty };

            // Empty input gives NoInput, while a parse error below gives Failed.
            if (string.IsNullOrEmpty(json))
            {
                Log.WriteError("VerifyiTunesActivatedCommand.Process input json is null or empty");
                response.Error = "Process: input json is null or empty";
                response.Result = VerifyiTunesActivatedResponse.VerifyiTunesActivatedResult.NoInput;
                return JsonConvert.SerializeObject(response);
            }

            VerifyiTunesActivatedRequest requestObj = null;
            try
            {
                requestObj = JsonConvert.DeserializeObject<VerifyiTunesActivatedRequest>(json);
            }
            catch (Exception e)
            {
                Log.WriteError("VerifyiTunesActivatedCommand.Process exception in JsonConvert.DeserializeObject", e);
                Program.LogException("Exception", e);
                response.Error = string.Format("Process json deserialize exception: {0}. json - {1}", e, json);
                response.Result = VerifyiTunesActivatedResponse.VerifyiTunesActivatedResult.Failed;
                return JsonConvert.SerializeObject(response);
            }

            // A missing GroupId deserializes to 0, so it and any negative value count as NoInput;
            // Error stays empty in this case.
            if (requestObj == null || requestObj.GroupId <= 0)
            {
                Log.WriteError("VerifyiTunesActivatedCommand.Process no input");
                response.Result = VerifyiTunesActivatedResponse.VerifyiTunesActivatedResult.NoInput;
                return JsonConvert.SerializeObject(response);
            }

            try
            {
                // The desktop id is fetched only when not activated; an exception from either call
                // yields Failed, and one from the id lookup overwrites the NotActivated result
                // already set.
                var activated = ITunesActivationHelper.VerifyiTunesActivation(requestObj.GroupId);

                if (!activated)
                {
                    response.Result = VerifyiTunesActivatedResponse.VerifyiTunesActivatedResult.NotActivated;
                    response.ITunesDesktopId = ITunesActivationHelper.GetiTunesDesktopPlayerId();
                }
                else
                {
                    response.Result = VerifyiTunesActivatedResponse.VerifyiTunesActivatedResult.Activated;
                }
            }
            catch (Exception e)
            {
                Log.WriteError("VerifyiTunesActivatedCommand.Process", e);
                response.Result = VerifyiTunesActivatedResponse.VerifyiTunesActivatedResult.Failed;
                response.Error = string.Format("Failed to get iTunes activation. exception: {0}.", e);
            }

            return JsonConvert.SerializeObject(response);
        }
    }
}
