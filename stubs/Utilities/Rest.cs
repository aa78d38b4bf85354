// Stand-in for the host's REST framework: IRestClient over HttpClient, for real.
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;

namespace Torritix.DordeTor.Client.RestFramework
{
    public enum EHttpRestVerb
    {
        Post,
        Put
    }

    public interface IRestClient
    {
        /// <summary>Sends the JSON body; returns the response body, <paramref name="error"/> empty on success.</summary>
        string PerformAction(EHttpRestVerb verb, string url, IDictionary<string, string> headers, string body, IDictionary<string, string> customHeaders, out string error);

        /// <summary>Sends <paramref name="body"/> serialized to JSON; returns the response body, <paramref name="error"/> empty on success.</summary>
        string PerformActionAndGetResponseString(EHttpRestVerb verb, string url, IDictionary<string, string> headers, object body, IDictionary<string, string> customHeaders, out string error);
    }

    public class RestClient : IRestClient
    {
        private readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        public string PerformAction(EHttpRestVerb verb, string url, IDictionary<string, string> headers, string body, IDictionary<string, string> customHeaders, out string error)
        {
            var request = new HttpRequestMessage(new HttpMethod(verb.ToString().ToUpperInvariant()), url)
            {
                Content = new StringContent(body ?? string.Empty, Encoding.UTF8, "application/json")
            };
            foreach (var header in (headers ?? new Dictionary<string, string>()).Concat(customHeaders ?? new Dictionary<string, string>()))
            {
                if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            try
            {
                using HttpResponseMessage response = _httpClient.Send(request);
                using var reader = new StreamReader(response.Content.ReadAsStream());
                string responseBody = reader.ReadToEnd();
                error = response.IsSuccessStatusCode ? string.Empty : $"{(int)response.StatusCode} {response.ReasonPhrase} {responseBody}".Trim();
                return responseBody;
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is InvalidOperationException)
            {
                error = ex.Message;
                return null;
            }
        }

        public string PerformActionAndGetResponseString(EHttpRestVerb verb, string url, IDictionary<string, string> headers, object body, IDictionary<string, string> customHeaders, out string error)
        {
            string json = body == null ? string.Empty : JsonSerializer.Serialize(body, body.GetType());
            return PerformAction(verb, url, headers, json, customHeaders, out error);
        }
    }

    public static class RestClientServiceCollectionExtensions
    {
        public static IServiceCollection AddRestClient(this IServiceCollection services)
        {
            return services.AddSingleton<IRestClient, RestClient>();
        }
    }
}
