/*
 * Makes blocking HTTP requests through one shared HttpClient and returns the status code with the
 * body text. Get, Post and Put all go through Send, which adds an optional UTF-8 JSON body and the
 * caller's headers, then waits for the reply.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;

namespace LevitonDecoraDriver.Helpers
{
    /// <summary>
    /// Blocking HTTP calls with JSON bodies. A network failure throws; HTTP errors come back as a
    /// response.
    /// </summary>
    public static class CrestronHttpClient
    {
        /// <summary>
        /// The client is shared by every call; a request that takes over 30 seconds throws
        /// TaskCanceledException.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        public static HttpResponse Get(string url, IDictionary<string, string> headers)
        {
            return Send(HttpMethod.Get, url, null, headers);
        }

        public static HttpResponse Post(string url, string body, IDictionary<string, string> headers)
        {
            return Send(HttpMethod.Post, url, body, headers);
        }

        public static HttpResponse Put(string url, string body, IDictionary<string, string> headers)
        {
            return Send(HttpMethod.Put, url, body, headers);
        }

        private static HttpResponse Send(HttpMethod method, string url, string body, IDictionary<string, string> headers)
        {
            using (var request = new HttpRequestMessage(method, url))
            {
                if (body != null)
                    request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                if (headers != null)
                    foreach (var header in headers)
                        request.Headers.TryAddWithoutValidation(header.Key, header.Value);

                // Blocking on the task throws the inner exception itself rather than an
                // AggregateException; the body is read before the response is disposed.
                using (var response = Client.SendAsync(request).GetAwaiter().GetResult())
                {
                    var text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    return new HttpResponse((int)response.StatusCode, text);
                }
            }
        }
    }

    public class HttpResponse
    {
        public HttpResponse(int statusCode, string body)
        {
            StatusCode = statusCode;
            Body = body;
        }

        public int StatusCode { get; }
        public string Body { get; }
        /// <summary>
        /// Only 2xx counts as success, e.g. 204 yes, 304 no.
        /// </summary>
        public bool IsSuccess => StatusCode >= 200 && StatusCode < 300;
        public bool IsUnauthorized => StatusCode == 401;
    }
}
