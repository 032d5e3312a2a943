// Stand-in for the engine's web requests (namespace UnityEngine.Networking): real HTTP requests to
// the URL given, made in the background; isDone turns true when a request ends.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class WWWForm
    {
        internal readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();

        public void AddField(string fieldName, string value) => fields.Add(new KeyValuePair<string, string>(fieldName, value));
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public string text { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        private static readonly HttpClient Client = new HttpClient();
        private readonly HttpRequestMessage _request;
        private volatile bool _isDone;

        public DownloadHandler downloadHandler { get; } = new DownloadHandler();
        public bool isDone => _isDone;
        public bool isNetworkError { get; private set; }
        public bool isHttpError { get; private set; }
        public string error { get; private set; }

        private UnityWebRequest(HttpRequestMessage request)
        {
            _request = request;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(new HttpRequestMessage(HttpMethod.Get, uri));

        public static UnityWebRequest Post(string uri, WWWForm formData) =>
            new UnityWebRequest(new HttpRequestMessage(HttpMethod.Post, uri) { Content = new FormUrlEncodedContent(formData.fields) });

        /// <summary>
        /// Content headers have no place on a request without a body; they are dropped.
        /// </summary>
        public void SetRequestHeader(string name, string value) => _request.Headers.TryAddWithoutValidation(name, value);

        /// <summary>
        /// Returns nothing in this stub, unlike the engine, which returns an asynchronous
        /// operation, so callers can only poll isDone.
        /// </summary>
        public void SendWebRequest()
        {
            Task.Run(async () =>
            {
                try
                {
                    using var response = await Client.SendAsync(_request);
                    downloadHandler.text = await response.Content.ReadAsStringAsync();
                    if ((int) response.StatusCode >= 400)
                    {
                        isHttpError = true;
                        error = "HTTP/1.1 " + (int) response.StatusCode + " " + response.ReasonPhrase;
                    }
                }
                catch (Exception e)
                {
                    isNetworkError = true;
                    error = e.Message;
                }

                _isDone = true;
            });
        }

        public void Dispose() => _request.Dispose();
    }
}
