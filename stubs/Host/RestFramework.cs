// Stand-in for the host's REST library (Torritix.SupportAssist.Client.RestFramework): a client that does real
// HTTP with HttpClient and the system's certificate trust, and the retry policy the plugin's gateway calls use.
// Bodies and replies go through System.Text.Json. On a non-success status the error is the reply's body (or the
// status number when the body is empty); with no reply at all it is the exception's message.

namespace Torritix.SupportAssist.Client.RestFramework
{
    using System.Text;
    using System.Text.Json;
    using Microsoft.Extensions.DependencyInjection;

    /// <summary>
    /// HTTP verbs the client sends.
    /// </summary>
    public enum EHttpRestVerb
    {
        GET,
        POST
    }

    /// <summary>
    /// Sends requests to the servers. The common headers (ClientVersion, SubClientType, DeviceID) go out as request
    /// headers, null values left out; the error out or ref is empty on success.
    /// </summary>
    public interface IRestClient
    {
        /// <summary>
        /// Sends a JSON body and returns the reply's body.
        /// </summary>
        string PerformAction(EHttpRestVerb verb, string url, Dictionary<string, string> headers, string jsonBody,
            Dictionary<string, string> commonHeaders, out string errorCode);

        /// <summary>
        /// Sends a SOAP envelope as text/xml and returns the reply's body.
        /// </summary>
        string PerformSoapAction(EHttpRestVerb verb, string url, Dictionary<string, string> headers, string xml,
            Dictionary<string, string> commonHeaders, out string errorCode);

        /// <summary>
        /// Sends an object as JSON and returns the reply's body.
        /// </summary>
        string PerformActionAndGetResponseString(EHttpRestVerb verb, string url, Dictionary<string, string> headers,
            object body, Dictionary<string, string> commonHeaders, ref string errorCode);

        /// <summary>
        /// Sends an object as JSON and returns the value of one header of the reply.
        /// </summary>
        string PerformActionAndGetResponseHeader(EHttpRestVerb verb, string url, Dictionary<string, string> headers,
            object body, string headerName, Dictionary<string, string> commonHeaders, ref string errorCode);

        /// <summary>
        /// Sends a GET and returns the JSON reply as T.
        /// </summary>
        T GetResponse<T>(string url, Dictionary<string, string> headers, Dictionary<string, string> commonHeaders,
            out string errorCode);

        /// <summary>
        /// Sends a form-encoded body and returns the JSON reply as T.
        /// </summary>
        T PerformActionForMyAccount<T>(EHttpRestVerb verb, string url, Dictionary<string, string> headers,
            List<KeyValuePair<string, string>> form, Dictionary<string, string> commonHeaders, out string errorResponse);
    }

    /// <summary>
    /// Registers the REST client.
    /// </summary>
    public static class RestClientServiceCollectionExtensions
    {
        public static IServiceCollection AddRestClient(this IServiceCollection services)
        {
            return services.AddSingleton<IRestClient, RestClient>();
        }
    }

    /// <summary>
    /// REST client over HttpClient.
    /// </summary>
    public class RestClient : IRestClient
    {
        private static readonly HttpClient _httpClient = new HttpClient();

        public string PerformAction(EHttpRestVerb verb, string url, Dictionary<string, string> headers, string jsonBody,
            Dictionary<string, string> commonHeaders, out string errorCode)
        {
            return Send(verb, url, headers, new StringContent(jsonBody ?? string.Empty, Encoding.UTF8, "application/json"), commonHeaders, null, out errorCode);
        }

        public string PerformSoapAction(EHttpRestVerb verb, string url, Dictionary<string, string> headers, string xml,
            Dictionary<string, string> commonHeaders, out string errorCode)
        {
            return Send(verb, url, headers, new StringContent(xml ?? string.Empty, Encoding.UTF8, "text/xml"), commonHeaders, null, out errorCode);
        }

        public string PerformActionAndGetResponseString(EHttpRestVerb verb, string url, Dictionary<string, string> headers,
            object body, Dictionary<string, string> commonHeaders, ref string errorCode)
        {
            return Send(verb, url, headers, ToJsonContent(body), commonHeaders, null, out errorCode);
        }

        public string PerformActionAndGetResponseHeader(EHttpRestVerb verb, string url, Dictionary<string, string> headers,
            object body, string headerName, Dictionary<string, string> commonHeaders, ref string errorCode)
        {
            return Send(verb, url, headers, ToJsonContent(body), commonHeaders, headerName, out errorCode);
        }

        public T GetResponse<T>(string url, Dictionary<string, string> headers, Dictionary<string, string> commonHeaders,
            out string errorCode)
        {
            return FromJson<T>(Send(EHttpRestVerb.GET, url, headers, null, commonHeaders, null, out errorCode), ref errorCode);
        }

        public T PerformActionForMyAccount<T>(EHttpRestVerb verb, string url, Dictionary<string, string> headers,
            List<KeyValuePair<string, string>> form, Dictionary<string, string> commonHeaders, out string errorResponse)
        {
            string body = Send(verb, url, headers, new FormUrlEncodedContent(form ?? new List<KeyValuePair<string, string>>()), commonHeaders, null, out errorResponse);
            return FromJson<T>(body, ref errorResponse);
        }

        private static HttpContent ToJsonContent(object body)
        {
            return new StringContent(body == null ? string.Empty : JsonSerializer.Serialize(body, body.GetType()), Encoding.UTF8, "application/json");
        }

        private static T FromJson<T>(string body, ref string errorCode)
        {
            if (body == null)
            {
                return default;
            }

            try
            {
                return JsonSerializer.Deserialize<T>(body);
            }
            catch (JsonException ex)
            {
                errorCode = ex.Message;
                return default;
            }
        }

        /// <summary>
        /// Sends the request; returns the reply's body, or the named reply header when one is given.
        /// </summary>
        private static string Send(EHttpRestVerb verb, string url, Dictionary<string, string> headers, HttpContent content,
            Dictionary<string, string> commonHeaders, string headerName, out string errorCode)
        {
            errorCode = string.Empty;
            try
            {
                using HttpRequestMessage request = new HttpRequestMessage(verb == EHttpRestVerb.GET ? HttpMethod.Get : HttpMethod.Post, url);
                request.Content = content;
                foreach (KeyValuePair<string, string> header in (headers ?? new()).Concat(commonHeaders ?? new()))
                {
                    if (header.Value != null)
                    {
                        request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }

                using HttpResponseMessage response = _httpClient.SendAsync(request).GetAwaiter().GetResult();
                string body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!response.IsSuccessStatusCode)
                {
                    errorCode = string.IsNullOrWhiteSpace(body) ? ((int)response.StatusCode).ToString() : body.Trim();
                    return null;
                }

                if (headerName == null)
                {
                    return body;
                }

                return response.Headers.TryGetValues(headerName, out IEnumerable<string> values) ? values.FirstOrDefault() : null;
            }
            catch (Exception ex)
            {
                errorCode = ex.Message;
                return null;
            }
        }
    }

    /// <summary>
    /// Runs an action and retries it while the options say so.
    /// </summary>
    public static class RetryPolicyManager
    {
        /// <summary>
        /// Runs the action; while attempts remain and RetryWhen holds, calls OnBeginRetry (false stops retrying) and
        /// runs the action again; finally returns OnEndRetry of the last result.
        /// </summary>
        public static Task<T> ExecuteAsync<T>(Func<T> action, Func<RetryOptions<T>, RetryOptions<T>> configure)
        {
            RetryOptions<T> options = configure(new RetryOptions<T>());
            T result = action();
            int retryCount = 0;
            while (retryCount < options.Attempts && options.ShouldRetry(result, retryCount) && options.BeginRetry(result, retryCount + 1))
            {
                retryCount++;
                result = action();
            }

            return Task.FromResult(options.EndRetry(result, retryCount));
        }
    }

    /// <summary>
    /// Settings of a retried action.
    /// </summary>
    public class RetryOptions<T>
    {
        internal int Attempts { get; private set; }

        internal Func<T, int, bool> ShouldRetry { get; private set; } = (result, retryCount) => false;

        internal Func<T, int, bool> BeginRetry { get; private set; } = (result, retryCount) => true;

        internal Func<T, int, T> EndRetry { get; private set; } = (result, retryCount) => result;

        public RetryOptions<T> RetryAttempts(int attempts)
        {
            Attempts = attempts;
            return this;
        }

        public RetryOptions<T> RetryWhen(Func<T, int, bool> condition)
        {
            ShouldRetry = condition;
            return this;
        }

        public RetryOptions<T> OnBeginRetry(Func<T, int, bool> onBeginRetry)
        {
            BeginRetry = onBeginRetry;
            return this;
        }

        public RetryOptions<T> OnEndRetry(Func<T, int, T> onEndRetry)
        {
            EndRetry = onEndRetry;
            return this;
        }
    }
}
