using System.Net.Http;
using System.Text;

namespace SELRIVEX.Communication.Web
{
    /// <summary>
    /// Plain HTTP calls.
    /// </summary>
    public static class WebClient
    {
        private static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// Sends the request with that method to url + path, with body as JSON when it is not
        /// null, and returns the response body.
        /// </summary>
        public static string Call(string url, string path, string method, string body)
        {
            using (var request = new HttpRequestMessage(new HttpMethod(method), url + path))
            {
                if (body != null)
                {
                    request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                }

                using (var response = client.Send(request))
                {
                    return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                }
            }
        }
    }
}
