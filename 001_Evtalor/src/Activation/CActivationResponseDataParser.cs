using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace Evtalor.Activation
{
    /// <summary>
    /// Parses the licence server's text reply. The reply is a run of "(key=value)" fields, followed
    /// by binary signature records.
    /// </summary>
    internal class CActivationResponseDataParser
    {
        private byte[] response_data;
        /// <summary>
        /// Each lookup consumes this text up to and including the matched field, so fields must be
        /// read in the order the server sends them.
        /// </summary>
        private string s_response_data;
        /// <summary>
        /// Count of characters consumed so far. It is used as the byte offset where the binary
        /// signatures start.
        /// </summary>
        int pos = 0;

        /// <summary>
        /// Only 70-byte signatures are accepted; any other signature_size makes process return
        /// null.
        /// </summary>
        static int SIGNATUE_SIZE = 70;

        internal CActivationResponseDataParser(byte[] response_data)
        {
            this.response_data = response_data;
            this.s_response_data = Encoding.UTF8.GetString(response_data, 0, response_data.Length);
        }

        /// <summary>
        /// A evtalor_error field anywhere in the reply is turned into an exception before any
        /// other field is read.
        /// </summary>
        private void checkForErrors()
        {
            string error = extractValue("evtalor_error");
            if (null != error)
            {
                throw new CActivationException(getActivationError(error));
            }
        }

        /// <summary>
        /// Returns the signatures packed back to back, slot_count * 70 bytes, or null if a field is
        /// missing or malformed. If slot_count is 0, it returns an empty array.
        /// </summary>
        internal byte[] process()
        {
            checkForErrors();

            int version = extractValueInt("version");
            if (version == -1)
                return null;

            int slot_count = extractValueInt("filled_slot_count");
            if (slot_count == -1)
                return null;

            int size = extractValueInt("signature_size");
            if (size != SIGNATUE_SIZE)
                return null;

            // Each slot must contribute a slot field and then a group_id field. These must be read
            // here to move the cursor past them.
            int i = 0;
            for (; i < slot_count; i++)
            {
                int slot = extractValueInt("slot");
                if (slot == -1)
                    return null;
                int group_id = extractValueInt("group_id");
            }

            int total_data_available = response_data.Length - pos;
            // Each record needs one byte more than the signature. For example, 3 slots need at
            // least 3 * 71 = 213 bytes after the text fields.
            if (total_data_available < slot_count * (size + 1))
                return null;
            byte[] signatures = new byte[slot_count * size];

            MemoryStream stm = new MemoryStream(response_data, 0, response_data.Length, true);
            stm.Seek(pos, SeekOrigin.Current);
            for(i=0;i<slot_count;i++)
            {
                if (stm.Length - stm.Position < size)
                    break;
                stm.Read(signatures,i* size, size);
                // Skip the one byte that ends each record.
                stm.Seek(1, SeekOrigin.Current);
            }
            return signatures;

        }

        private string extractValue(string key)
        {
            // Matches the first "(key=" still unconsumed. A value runs up to the next ')', so it
            // cannot contain ')'.
            string section = "(" + key + "=";
            int startPos = s_response_data.IndexOf(section);
            if (startPos != -1)
            {
                int endPos = s_response_data.IndexOf(")", startPos);
                if (endPos != -1)
                {
                    var str = s_response_data.Substring(startPos + section.Length, endPos - startPos - section.Length);
                    // A single newline after ')' is consumed as well, so it is not counted as
                    // signature data.
                    if (endPos + 1 < s_response_data.Length && s_response_data[endPos + 1] == '\n') endPos++;
                    s_response_data = s_response_data.Substring(endPos + 1);
                    pos += endPos+1;
                    return str;
                }
            }
            return null;
        }
        private int extractValueInt(string key)
        {
            var val = extractValue(key);
            if (null == val)
                return -1;
            // The unsigned form of -1 also counts as "absent", the same as a missing or
            // non-numeric value.
            if (val.Equals("4294967295", StringComparison.OrdinalIgnoreCase))
                return -1;
            int intval;
            if (!int.TryParse(val, out intval))
                return -1;
            return intval;
        }
#pragma warning disable 0168
        /// <summary>
        /// Entries are checked in order with Contains. A code that contains another code's name
        /// therefore matches whichever comes first. Unknown codes give null.
        /// </summary>
        private static string getActivationErrorResFromString(string error)
        {
            try
            {
                if (error.Contains("NO_GROUP_ID"))
                    return AAXSDKRT.Resources.NO_GROUP_ID;
                else if (error.Contains("DB_CONNECT_ERROR"))
                    return AAXSDKRT.Resources.DB_CONNECT_ERROR;
                else if (error.Contains("NO_ACCOUNT_ERROR"))
                    return AAXSDKRT.Resources.NO_ACCOUNT_ERROR;
                else if (error.Contains("BAD_LOGIN_ERROR"))
                    return AAXSDKRT.Resources.BAD_LOGIN_ERROR;
                else if (error.Contains("PURCHASE_AUTHORIZATION"))
                    return AAXSDKRT.Resources.PURCHASE_AUTHORIZATION;
                else if (error.Contains("PLAYER_NOT_REGISTERED"))
                    return AAXSDKRT.Resources.PLAYER_NOT_REGISTERED;
                else if (error.Contains("PLAYER_ALREADY_REGISTERED"))
                    return AAXSDKRT.Resources.PLAYER_ALREADY_REGISTERED;
                else if (error.Contains("EXCEEDED_HARDWARE_REGISTRATION_LIMIT"))
                    return AAXSDKRT.Resources.EXCEEDED_HARDWARE_REGISTRATION_LIMIT;
                else if (error.Contains("EXCEEDED_PDA_REGISTRATION_LIMIT"))
                    return AAXSDKRT.Resources.EXCEEDED_PDA_REGISTRATION_LIMIT;
                else if (error.Contains("EXCEEDED_SOFTWARE_REGISTRATION_LIMIT"))
                    return AAXSDKRT.Resources.EXCEEDED_SOFTWARE_REGISTRATION_LIMIT;
                else if (error.Contains("PLAYER_REGISTERED_OTHER_USER"))
                    return AAXSDKRT.Resources.PLAYER_REGISTERED_OTHER_USER;
                else if (error.Contains("SIGNATURE_GENERATION_FAILURE1"))
                    return AAXSDKRT.Resources.SIGNATURE_GENERATION_FAILURE1;
                else if (error.Contains("SIGNATURE_GENERATION_FAILURE2"))
                    return AAXSDKRT.Resources.SIGNATURE_GENERATION_FAILURE2;
                else if (error.Contains("ACTIVATION_LIMIT_MSG"))
                    return AAXSDKRT.Resources.ACTIVATION_LIMIT_MSG;
                else if (error.Contains("INVALID_PLAYER_ID"))
                    return AAXSDKRT.Resources.INVALID_PLAYER_ID;
                else
                {
                    return null;
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Cannot find resource for " + error + ": Exception " + ex.ToString());
                return null;
            }
        }
#pragma warning restore 0168
        /// <summary>
        /// Falls back to the raw server text when no localized message exists.
        /// </summary>
        protected string getActivationError(string error)
        {
            string desc = null;
            Debug.WriteLine("activation error: " + error);
            desc = getActivationErrorResFromString(error);
            if (null != desc) return desc;
            else return error;
        }

    }
}
