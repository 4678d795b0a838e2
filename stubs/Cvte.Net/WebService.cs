// Stand-in for the maker's Cvte.Net web service library, which can't be had here: a small working
// replacement with only the members this project calls. It POSTs JSON over HttpClient.
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace Cvte.Net.WebServices
{
    /// <summary>
    /// A request: Url, joined to the service's Host unless it is absolute; the other fields are the body.
    /// </summary>
    public class WebServiceRequest
    {
        [JsonIgnore]
        public string Url { get; set; }
    }

    /// <summary>
    /// A response: Success for a 2xx reply, Message the reply's text or the error's message, Error
    /// the exception that ended the call. A subclass's own fields are filled from the reply's JSON.
    /// </summary>
    public class WebServiceResponse
    {
        [JsonIgnore]
        public bool Success { get; set; }

        [JsonIgnore]
        public Exception Error { get; set; }

        [JsonIgnore]
        public string Message { get; set; }
    }

    public class WebService
    {
        internal static readonly HttpClient Client = new HttpClient();

        private static readonly JsonSerializerOptions ReplyOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        public string Host { get; set; }

        /// <summary>
        /// POSTs the request as JSON: its Body where it has one, else its own fields. Never throws.
        /// </summary>
        public async Task<TResponse> PostAsync<TResponse>(WebServiceRequest request) where TResponse : WebServiceResponse, new()
        {
            try
            {
                var bodyProperty = request.GetType().GetProperty("Body");
                var body = bodyProperty != null
                    ? bodyProperty.GetValue(request) as string ?? string.Empty
                    : JsonSerializer.Serialize(request, request.GetType());
                using var content = new StringContent(body, Encoding.UTF8, "application/json");
                using var reply = await Client.PostAsync(new Uri(new Uri(Host), request.Url), content);
                var text = await reply.Content.ReadAsStringAsync();
                var response = reply.IsSuccessStatusCode ? Parse<TResponse>(text) : new TResponse();
                response.Success = reply.IsSuccessStatusCode;
                response.Message = text;
                return response;
            }
            catch (Exception e)
            {
                return new TResponse { Error = e, Message = e.Message };
            }
        }

        private static TResponse Parse<TResponse>(string text) where TResponse : WebServiceResponse, new()
        {
            try
            {
                return JsonSerializer.Deserialize<TResponse>(text, ReplyOptions) ?? new TResponse();
            }
            catch (JsonException)
            {
                return new TResponse();
            }
        }
    }
}
