using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Evtalor.Common
{
    /// <summary>
    /// Sends the front end's web requests, retrying a few times when the server can't be reached
    /// or answers with a server error.
    /// </summary>
    public static class RequestHelper
    {
        private const int Attempts = 3;
        private static readonly HttpClient Client = new HttpClient();

        public class HttpRequestParameters
        {
            public string Url { get; set; }
            public Windows.Web.Http.HttpMethod Method { get; set; }
            /// <summary>The request's name, for the log.</summary>
            public string Name { get; set; }
            /// <summary>Whether the request needs the signed-in user's credentials.</summary>
            public bool Authenticated { get; set; }
        }

        /// <summary>
        /// Returns the last reply, or null when no attempt got one.
        /// </summary>
        public static async Task<HttpResponseMessage> SendRequestWithRetry(HttpRequestParameters parameters)
        {
            HttpResponseMessage response = null;
            for (int attempt = 1; attempt <= Attempts; attempt++)
            {
                try
                {
                    response = await Client.SendAsync(new HttpRequestMessage(new HttpMethod(parameters.Method.Method), parameters.Url));
                    if ((int)response.StatusCode < 500)
                        return response;
                }
                catch (Exception e)
                {
                    Evtalor.Logging.Log.WriteError($"RequestHelper: {parameters.Name} attempt {attempt} failed", e);
                }
                if (attempt < Attempts)
                    await Task.Delay(500 * attempt);
            }
            return response;
        }

        /// <summary>
        /// The reply's body, or null when there was no successful reply.
        /// </summary>
        public static async Task<byte[]> ReadByteResponse(HttpResponseMessage response)
        {
            if (response == null || !response.IsSuccessStatusCode)
                return null;
            return await response.Content.ReadAsByteArrayAsync();
        }
    }
}
