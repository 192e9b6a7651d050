using System;
using System.Globalization;

namespace Evtalor.Activation
{
    public class CEvtalorActivation
    {
        const string player_type = "evtalorair";
        const string player_manuf = "Evtalor,WinPhone";
        const string activation_server = "https://www.evtalor.com/cgi-bin/licensemgr.cgi";
        
        /// <summary>
        /// Reads pairs of hex digits into a fixed 20-byte buffer, zero-padded. For example, "0A1B"
        /// becomes 0A 1B followed by 18 zero bytes, which encodes as 28 base64 characters. More
        /// than 40 hex digits, or a non-hex pair, ends up as the wrapping exception.
        /// </summary>
        internal string  base64EncodeDeviceID(string strDeviceID)
        {
        
            try
            {
                byte [] tmp = new byte[20];
                for (int i = 0; i < strDeviceID.Length / 2; i++)
                {
                    String str = strDeviceID.Substring(2*i, 2);
                    tmp[i] = Convert.ToByte(str, 16); 
                }
                String returnStr = Convert.ToBase64String(tmp);
                return returnStr;
            }
            catch (Exception e)
            {
                throw new Exception("Error in base64Encode" + e.Message);
            }
         }

        /// <summary>
        /// Builds the GET URL for registering or de-registering this device. The register flag
        /// chooses the action.
        /// </summary>
        public String CreateActivationRequest(String username,
                                                    String password,
                                                    byte[] deviceID,
                                                    String device_model,
                                                    bool register)
        {
            // Since deviceid can be max 20 bytes, in case string length is too long, use only first 20 bytes.
            var deviceid = new byte[20];
            // Longer IDs are cut to 20 bytes. Shorter ones are zero-padded.
            var len = Math.Min(deviceID.Length, 20); 
            Buffer.BlockCopy(deviceID, 0, deviceid, 0, len); 

            // Convert to hexa string, android takes hexbinary only
            string szDeviceID = "";
            for (int i = 0; i < deviceid.Length; i++)
            {
                szDeviceID += string.Format(CultureInfo.InvariantCulture, "{0:X2}", deviceid[i]);
            }

            // User-supplied values are percent-escaped so that characters such as '&' or '+'
            // cannot break the query string. The constants are sent as they are.
            String request_string =
                activation_server +
                "?action=" + (register ? "register" : "de-register") +
                "&player_id=" + Uri.EscapeDataString(System.Convert.ToBase64String(deviceID)) +       // AMPL-1279 (Shib WP): added Uri.EscapeDataString()
                "&user_alias=" + Uri.EscapeDataString(username)  +      // AMPL-1279 (Shib WP): added Uri.EscapeDataString()
                "&password=" + Uri.EscapeDataString(password) +
                "&domain=www.evtalor.com" +
                "&player_type=" + player_type +
                "&license_type=individual" +
                "&license_name=" +
                "&player_slots=8" +
                "&player_manuf=" + player_manuf +
                "&client_code=generic" +
                "&player_model=" + Uri.EscapeDataString(device_model);                                // AMPL-1279 (Shib WP): added Uri.EscapeDataString()
            return request_string;
        }

        /// <summary>
        /// Returns null or throws CActivationException, as CActivationResponseDataParser.process
        /// does.
        /// </summary>
        public byte[] ParseActivationResponse(byte[] response)
        {
            CActivationResponseDataParser parser = new CActivationResponseDataParser(response);
            return parser.process();
        }
    }
}
